/*
 * Tests RestApiClient against a LocalListener whose handler records the request or scripts the
 * reply. The cases cover the bearer header and JSON bodies, the two ways a 400 reply reaches the
 * caller, a retried 503, and a refused connection.
 */
using System.Net;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using Xunit;

namespace Tests.BriveTraInfrastructure;

public class RestApiClientTests
{
    /// <summary>
    /// Sets the retry count and zeroes the delay, so retries happen without waiting; the default of
    /// 3 attempts leaves room for the single retry the 503 test needs.
    /// </summary>
    private static RestApiClient CreateClient(string baseUrl, int attempts = 3)
    {
        var config = HttpConfig.CreateDefault(baseUrl);
        config.MaxRetryAttempts = attempts;
        config.RetryDelay = TimeSpan.Zero;
        return new RestApiClient(config);
    }

    [Fact]
    public async Task PostSendsBearerTokenAndReadsCamelCaseBody()
    {
        string? authorization = null, path = null, body = null;
        using var server = new LocalListener(async context =>
        {
            authorization = context.Request.Headers["Authorization"];
            path = context.Request.Url!.AbsolutePath;
            // The handler stores these values before it replies, so they are set by the time
            // PostAsync returns.
            body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            await LocalListener.ReplyAsync(context, 200, "{\"accountId\":5001,\"balance\":100.5,\"equity\":101.25}");
        });
        // A base URL ending in a slash joined to a path starting with one must still give the
        // single-slash path asserted below.
        using var client = CreateClient(server.HttpUrl + "/");
        client.SetAuthToken("tok-1");

        var summary = await client.PostAsync<object, AccountSummary>("/api/Accounts/Summary", new { Id = 5001 });

        Assert.Equal("Bearer tok-1", authorization);
        Assert.Equal("/api/Accounts/Summary", path);
        // The request body keeps the anonymous type's PascalCase name, while the camelCase names
        // in the reply still map onto AccountSummary, including the number wrapped as AccountId.
        Assert.Equal("{\"Id\":5001}", body);
        Assert.Equal(5001UL, summary.AccountId.Value);
        Assert.Equal(100.5, summary.Balance);
        Assert.Equal(101.25, summary.Equity);
    }

    [Fact]
    public async Task ServerErrorIsKeptByWithStatusAndThrownByPlainForm()
    {
        const string error = "{\"code\":\"NOT_ENOUGH_MARGIN\",\"message\":\"Not enough free margin.\"}";
        using var server = new LocalListener(context => LocalListener.ReplyAsync(context, 400, error));
        using var client = CreateClient(server.HttpUrl);

        // The WithStatus form returns the 400 as a result carrying the status and raw body, with
        // Data null. The plain form below throws HttpRequestException, and its message includes
        // the server's message field.
        var result = await client.PostWithStatusAsync<object, AccountSummary>("/api/MarketOrders/New", new { Amount = 1 });
        Assert.False(result.IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, result.StatusCode);
        Assert.Equal(error, result.RawContent);
        Assert.Null(result.Data);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(
            () => client.PostAsync<object, AccountSummary>("/api/MarketOrders/New", new { Amount = 1 }));
        Assert.Equal(HttpStatusCode.BadRequest, ex.StatusCode);
        Assert.Contains("Not enough free margin.", ex.Message);
    }

    [Fact]
    public async Task TransientStatusIsRetried()
    {
        var calls = 0;
        // The first call answers 503 with an empty body and later calls answer 200 with the JSON
        // string "ok". Ending at 2 calls shows exactly one retry and no call after the success.
        using var server = new LocalListener(context => Interlocked.Increment(ref calls) == 1
            ? LocalListener.ReplyAsync(context, 503, "")
            : LocalListener.ReplyAsync(context, 200, "\"ok\""));
        using var client = CreateClient(server.HttpUrl);

        var reply = await client.GetAsync<string>("/api/WebSocket/Unsubscribe?accountId=1");

        Assert.Equal("ok", reply);
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task ConnectionRefusedThrows()
    {
        // FreePort gives a port with nothing listening, and one attempt makes the refusal surface
        // without retries.
        using var client = CreateClient($"http://127.0.0.1:{LocalListener.FreePort()}", attempts: 1);

        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync<string>("/api/ServerTime"));
    }
}
