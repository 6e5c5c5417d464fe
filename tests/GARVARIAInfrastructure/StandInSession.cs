using BriveTra.Core.Models.Account.Authentication;
using GARVARIA.Domain.Branding;
using GARVARIA.Infrastructure.Services;
using Microsoft.AspNetCore.Builder;

namespace Tests.GARVARIAInfrastructure;

/// <summary>
/// The stand-in trading server started in-process on a free 127.0.0.1 port, with the program's
/// server setting (Brand.ApiBaseUrl) pointed at it.
/// </summary>
internal sealed class StandInSession : IAsyncDisposable
{
    public WebApplication App { get; }
    public string BaseUrl { get; }

    private StandInSession(WebApplication app, string baseUrl)
    {
        App = app;
        BaseUrl = baseUrl;
    }

    public static async Task<StandInSession> StartAsync()
    {
        var app = TradingServer.StandIn.Create("http://127.0.0.1:0");
        await app.StartAsync();
        var baseUrl = app.Urls.First();
        Brand.SetRuntimeOverride("ApiBaseUrl", baseUrl);
        return new StandInSession(app, baseUrl);
    }

    /// <summary>
    /// Logs in the way the program does: a fresh client on the server the setting names, then the
    /// session state in AuthenticationService.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string user = "5001", string password = "Trader#1")
    {
        var url = AccountsManagerService.Instance.GetServerUrl("Stand-in");
        await BriveTraClientService.Instance.ReinitializeAsync(url);
        var response = await BriveTraClientService.Instance.LoginAsync(user, password, url);
        AuthenticationService.Instance.Login(response, "Stand-in");
        return response;
    }

    public async ValueTask DisposeAsync()
    {
        try { await BriveTraClientService.Instance.LogoutAsync(); } catch { }
        AuthenticationService.Instance.Logout();
        await StopAsync();
        await App.DisposeAsync();
    }

    /// <summary>
    /// Stops the server without waiting for the client's open streams to close by themselves.
    /// </summary>
    public async Task StopAsync()
    {
        using var hurry = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await App.StopAsync(hurry.Token);
    }
}
