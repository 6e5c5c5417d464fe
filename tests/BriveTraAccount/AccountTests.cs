using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BriveTra.Account.DemoAccounts;
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using Tests.BriveTraClient;
using Xunit;

namespace Tests.BriveTraAccount;

/// <summary>
/// Joins the collection that turns off parallel runs, because the client SDK keeps process-wide
/// singletons.
/// </summary>
[Collection(StandInCollection.Name)]
public class AccountTests
{
    [Fact]
    public async Task Parameters_ProfileAndHistory_AreLoadedForTheLoggedInAccount()
    {
        await using var s = await StandInClient.StartAsync();
        var account = s.Client.Account;

        var general = await account.GetGeneralParametersAsync();
        Assert.Equal(30, general!.MaximumLiquidationPoint);
        Assert.Equal(12, account.GetCachedSymbolParameters(new SymbolId(1))!.SpreadValue);
        var profile = await account.GetClientV2Async(s.Client.Session.ClientId!.Value);
        Assert.Equal("Anna", profile!.FirstName);
        var history = await account.GetAccountHistory(DateTime.UtcNow.AddYears(-5), DateTime.UtcNow);
        Assert.Contains(history, h => h.Type == EnHistoryType.Deposit && h.AccountId.Value == 5001);
    }

    [Fact]
    public async Task Token_IsRefreshedAutomaticallyBeforeItExpires()
    {
        // Tokens of two minutes are inside the client's two-minute refresh window from the start,
        // so its once-a-minute check refreshes at the first look.
        using var stream = typeof(TradingServer.StandIn).Assembly.GetManifestResourceStream("TradingServer.appsettings.json")!;
        // Copies the server's embedded appsettings.json with TokenMinutes set to 2 into a temp
        // file, which StartAsync hands to StandIn.Create as the settings file.
        var settings = JsonNode.Parse(stream)!;
        settings["TokenMinutes"] = 2;
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, settings.ToJsonString());
        await using var s = await StandInClient.StartAsync(settingsFile: file);
        var before = s.Client.Account.GetCurrentAccessToken();
        string? refreshed = null;
        s.Client.AccessTokenRefreshed += token => refreshed = token;

        // 75 seconds covers one full minute of the refresh check plus a margin.
        await StandInClient.WaitUntilAsync(() => refreshed != null, "the automatic refresh", seconds: 75);

        Assert.NotEqual(before, refreshed);
        Assert.Equal(refreshed, s.Client.Account.GetCurrentAccessToken());
        // A call made with the refreshed token succeeding shows that the server accepts that
        // token.
        Assert.NotEmpty(await s.Client.Account.GetClientSessionsV2Async());
        File.Delete(file);
    }

    [Fact]
    public async Task Sessions_AreListedAndAnotherOneIsDisconnected()
    {
        await using var s = await StandInClient.StartAsync();
        // A second login over plain HTTP, outside the SDK client, opens a second active session
        // for the same user.
        using (var http = new HttpClient())
        {
            var second = await http.PostAsJsonAsync(s.BaseUrl + "/api/v2/client/Auth/Login",
                new { Username = StandInClient.User, Password = StandInClient.Password });
            second.EnsureSuccessStatusCode();
        }

        var sessions = await s.Client.Account.GetClientSessionsV2Async();
        Assert.Equal(2, sessions.Count(x => x.IsActive));
        // The plain HTTP login came after the client's own, so the latest login time picks that
        // other session and not the client's.
        var other = sessions.OrderBy(x => x.LoginTime).Last();

        var result = await s.Client.Account.DisconnectClientSessionV2Async(other.SessionId.ToString());
        Assert.False(string.IsNullOrEmpty(result.Message));
        sessions = await s.Client.Account.GetClientSessionsV2Async();
        Assert.Single(sessions, x => x.IsActive);
    }

    [Fact]
    public async Task ChangePassword_TheNewOneLogsIn_TheOldOneIsRefused()
    {
        await using var s = await StandInClient.StartAsync();

        Assert.True(await s.Client.Account.ChangePasswordAsync(StandInClient.Password, "Changed#42"));
        await s.Client.LogoutAsync();

        // After the change and a logout, the old password must throw AuthenticationException while
        // the new one returns a login response.
        await Assert.ThrowsAsync<AuthenticationException>(() => s.Client.LoginAsync(StandInClient.User, StandInClient.Password));
        Assert.NotNull(await s.Client.LoginAsync(StandInClient.User, "Changed#42"));
    }

    [Fact]
    public async Task DemoAccount_IsCreatedWithoutUserName_AndLogsIn()
    {
        // No login here, because the demo account is created first; DemoAccountService reaches the
        // server through its own RestApiClient.
        await using var s = await StandInClient.StartAsync(login: false);
        using var rest = new RestApiClient(new HttpConfig { BaseUrl = s.BaseUrl });
        var service = new DemoAccountService(rest);

        var demo = await service.CreateDemoAccountAsync(new DemoAccountRequest
        {
            Name = "Dana Demo", Country = "Norway", Address = "Fjordveien 3", Deposit = 2500, Email = "dana@example.org", Phone = "+4712345678"
        });

        Assert.NotNull(demo);
        Assert.NotNull(await s.Client.LoginAsync(demo!.UserName, demo.Password));
        Assert.Equal(demo.AccountID, s.Client.Session.AccountId);
        // The new account's balance equals the requested deposit of 2500.
        Assert.Equal(2500, s.Client.Account.GetAccountBalance().Balance);
    }
}
