using BriveTra.Client.TradeClient;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests.BriveTraClient;

/// <summary>
/// The SDK keeps process-wide singletons (tick service, symbol repository, balance, hub manager),
/// so the tests that drive a real client run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StandInCollection
{
    public const string Name = "BriveTra client against the stand-in";
}

/// <summary>
/// Starts the trading server stand-in in-process on a free 127.0.0.1 port and builds the client
/// the way 008 BriveTraClientService.Initialize builds it.
/// </summary>
public sealed class StandInClient : IAsyncDisposable
{
    public const string User = "5001";
    public const string Password = "Trader#1";

    private StandInClient(WebApplication server, string baseUrl)
    {
        Server = server;
        BaseUrl = baseUrl;
        Client = Build(baseUrl);
    }

    public WebApplication Server { get; }
    public string BaseUrl { get; }
    public BriveTra.Client.TradeClient.BriveTraClient Client { get; }

    /// <param name="configure">Runs on the server before it starts, e.g. to add a middleware.</param>
    public static async Task<StandInClient> StartAsync(bool login = true, string? settingsFile = null, Action<WebApplication>? configure = null)
    {
        var server = TradingServer.StandIn.Create("http://127.0.0.1:0", settingsFile);
        configure?.Invoke(server);
        await server.StartAsync();
        var session = new StandInClient(server, server.Urls.First());
        if (login)
        {
            var response = await session.Client.LoginAsync(User, Password).WaitAsync(TimeSpan.FromSeconds(30));
            Assert.NotNull(response);
        }
        return session;
    }

    public static BriveTra.Client.TradeClient.BriveTraClient Build(string baseUrl) =>
        ClientBuilder.CreateDefault()
            .WithBaseUrl(baseUrl)
            .WithLogging(true)
            .WithAutoReconnect(true)
            .Build();

    /// <summary>Polls until the condition holds; fails the test after the timeout.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition, string what, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting for {what}");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (Client.IsAuthenticated)
                await Client.LogoutAsync().WaitAsync(TimeSpan.FromSeconds(15));
        }
        catch
        {
            // A test that logged out or broke the session itself leaves nothing to log out.
        }
        Client.Dispose();
        await Server.StopAsync();
        await Server.DisposeAsync();
    }
}
