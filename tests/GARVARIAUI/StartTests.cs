/*
 * Tests the login and account windows' view models against a local trading server. A new server is
 * started on a free port for each test, and ApiBaseUrl points there. Afterwards the session is
 * logged out and the server stopped. The cases are a form login, a remembered account's automatic
 * login on the next start, a wrong password, a failed account switch that must keep the running
 * session, and demo account creation and login.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.Branding;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI;
using GARVARIA.UI.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests.GARVARIAUI;

// The login path runs through process-wide singletons, so these tests run one after another.
[CollectionDefinition("GARVARIAUI", DisableParallelization = true)]
public class GarvariaUiCollection
{
}

[Collection("GARVARIAUI")]
public class StartTests : IAsyncLifetime
{
    /// <summary>
    /// This is assigned in InitializeAsync. xUnit makes a new instance for each test and calls that
    /// method before the test runs.
    /// </summary>
    private WebApplication _server = null!;

    public async Task InitializeAsync()
    {
        _server = TradingServer.StandIn.Create("http://127.0.0.1:0");
        await _server.StartAsync();
        Brand.SetRuntimeOverride("ApiBaseUrl", _server.Urls.First());
    }

    public async Task DisposeAsync()
    {
        // Errors from the logout are ignored, so the server is still stopped when no session is
        // open.
        try { await BriveTraClientService.Instance.LogoutAsync(); } catch { }
        AuthenticationService.Instance.Logout();
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task Login_form_opens_the_session_on_the_configured_server()
    {
        var model = new LoginWindowModel { Login = "5001", Password = "Trader#1", Server = "Stand-in", RememberMe = false };
        bool? completed = null;
        model.OnLoginCompleted += ok => completed = ok;

        await model.LoginCommand.ExecuteAsync(null);

        // A successful login leaves ErrorMessage empty, not null.
        Assert.Empty(model.ErrorMessage);
        Assert.True(completed);
        Assert.True(AuthenticationService.Instance.IsAuthenticated);
        Assert.Equal("Stand-in", AuthenticationService.Instance.SelectedServer);
        Assert.Equal(("5001", "Trader#1"), AuthenticationService.Instance.GetCredentials());
    }

    [Fact]
    public async Task Remembered_account_logs_in_by_itself_on_the_next_start()
    {
        // RememberMe is set so the credentials are saved for the next model to find.
        var first = new LoginWindowModel { Login = "5001", Password = "Trader#1", Server = "Stand-in", RememberMe = true };
        await first.LoginCommand.ExecuteAsync(null);
        await BriveTraClientService.Instance.LogoutAsync();
        Assert.False(AuthenticationService.Instance.IsAuthenticated);

        var next = new LoginWindowModel();
        bool? completed = null;
        next.OnLoginCompleted += ok => completed = ok;

        // Loading the saved credentials both fills the form and logs in. The completion event
        // reports it.
        await next.LoadSavedCredentialsAsync();

        Assert.True(completed);
        Assert.Equal("5001", next.Login);
        Assert.Equal("Stand-in", next.Server);
        Assert.True(AuthenticationService.Instance.IsAuthenticated);
    }

    [Fact]
    public async Task Wrong_password_shows_the_failure_and_keeps_the_form()
    {
        var model = new LoginWindowModel { Login = "5001", Password = "wrong", Server = "Stand-in", RememberMe = false };
        bool? completed = null;
        model.OnLoginCompleted += ok => completed = ok;

        await model.LoginCommand.ExecuteAsync(null);

        // On failure the completion event is never raised, so the value stays null.
        Assert.Null(completed);
        Assert.NotEmpty(model.ErrorMessage);
        Assert.False(AuthenticationService.Instance.IsAuthenticated);
        // The form must leave its busy state so the user can try again.
        Assert.False(model.IsBusy);
    }

    [Fact]
    public async Task Failed_account_switch_leaves_the_running_session_whole()
    {
        // The first session is opened directly, without a form.
        await LoginWindowModel.LoginToServerAsync("5001", "Trader#1", "Stand-in", false);

        // File → Login to trade Account with 5003 and a wrong password.
        var wizard = new RegisterWindowModel { ServerSearchText = "Stand-in", Login = "5003", Password = "wrong", RememberMe = false };
        await wizard.LoginToAccountAsync();

        Assert.NotEmpty(wizard.ErrorMessage);
        Assert.Equal(("5001", "Trader#1"), AuthenticationService.Instance.GetCredentials());
        // An order placed through the existing client proves the first session still works after
        // the failed switch.
        var order = await BriveTraClientService.Instance.Client!.Trading.OpenMarketOrderAsync(
            new NewMarketOrderRequest(EnSideType.Buy, 0.1, new SymbolId(4)));
        Assert.True(order.Success, order.Message);
    }

    [Fact]
    public async Task Open_account_creates_a_demo_account_that_logs_in()
    {
        // The form is filled with every field the demo account needs, including a German phone
        // country and terms accepted.
        var model = new RegisterWindowModel
        {
            ServerSearchText = "Stand-in",
            IsDemoAccount = true,
            FirstName = "Dana Weber",
            Email = "dana@example.com",
            Address = "1 Main Street",
            SelectedPhoneCountry = PhoneCountry.All.First(c => c.IsoCode == "DE"),
            PhoneNumber = "301234567",
            AgreeTerms = true,
            RememberMe = false
        };
        var completed = false;
        model.RegistrationCompleted += (_, _) => completed = true;

        await model.CreateDemoAccountAsync();

        Assert.Empty(model.ErrorMessage);
        // Step 3 is the step reached once the account is created.
        Assert.Equal(3, model.CurrentStep);
        Assert.Equal("Dana Weber", model.AccountName);
        Assert.NotEmpty(model.Login);
        // The credentials text shown to the user must include the generated password.
        Assert.Contains(model.Password, model.GetAllCredentialsText());

        // The new account's login and password are used to log in.
        await model.LoginToAccountAsync();

        Assert.True(completed);
        Assert.True(AuthenticationService.Instance.IsAuthenticated);
        Assert.Equal(model.Login, AuthenticationService.Instance.GetCredentials().username);
    }

    [Fact]
    public async Task Demo_form_without_a_name_shows_the_services_message()
    {
        // The form has no name but does have an e-mail and accepted terms, so the failure must
        // come from the missing name.
        var model = new RegisterWindowModel { ServerSearchText = "Stand-in", Email = "dana@example.com", AgreeTerms = true };

        await model.CreateDemoAccountAsync();

        // The form must not move on to step 3, and the error must mention "name", compared without
        // case.
        Assert.NotEqual(3, model.CurrentStep);
        Assert.Contains("name", model.ErrorMessage, StringComparison.OrdinalIgnoreCase);
    }
}
