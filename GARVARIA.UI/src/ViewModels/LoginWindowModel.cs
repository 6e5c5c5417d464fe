using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BriveTra.Core.Models.Account.Authentication;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Domain.Branding;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The login form: user, password and server, optionally remembered. A login goes through
/// BriveTraClientService to the server, then AuthenticationService holds the session and
/// AccountsManagerService keeps the remembered account for the next start.
/// </summary>
public partial class LoginWindowModel : ViewModelBase
{
    [ObservableProperty] private string _login = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _server = Brand.DefaultServer;
    [ObservableProperty] private bool _rememberMe = true;
    [ObservableProperty] private string _errorMessage = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private bool _isBusy;

    public LoginWindowModel()
    {
        // Saved servers are offered at once; company names join them once loaded.
        foreach (var server in AccountsManagerService.Instance.GetAllServers())
            AddServer(server);
        if (string.IsNullOrEmpty(Server))
            Server = Servers.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Raised once a login ends: true after a successful login.
    /// </summary>
    public event Action<bool>? OnLoginCompleted;

    /// <summary>
    /// Server names to pick from: the companies' names and the servers of saved accounts.
    /// </summary>
    public ObservableCollection<string> Servers { get; } = new();

    public string Title => Brand.DisplayName;

    /// <summary>
    /// Fills the form with the last remembered account and logs in with it; if that login fails
    /// the form stays filled for the user.
    /// </summary>
    public async Task LoadSavedCredentialsAsync()
    {
        try
        {
            await CompaniesRepository.Instance.EnsureLoadedAsync();
            foreach (var company in CompaniesRepository.Instance.GetActiveCompanyNames())
                AddServer(company);
        }
        catch (Exception)
        {
        }

        var accounts = AccountsManagerService.Instance;
        var last = accounts.GetLastActiveAccount();
        if (last == null)
            return;

        Login = last.Login;
        Password = accounts.DecryptPassword(last.Password);
        Server = last.Server;
        RememberMe = true;

        IsBusy = true;
        try
        {
            if (await accounts.AutoLoginAsync())
                OnLoginCompleted?.Invoke(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanLogin() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await LoginToServerAsync(Login, Password, Server?.Trim() ?? string.Empty, RememberMe);
            OnLoginCompleted?.Invoke(true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            AuthenticationService.Instance.NotifyLoginFailed(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Logs in on the named server (its address as AccountsManagerService resolves it), opens the
    /// session in AuthenticationService and, when asked, remembers the account.
    /// </summary>
    public static async Task LoginToServerAsync(string login, string password, string server, bool remember)
    {
        var url = AccountsManagerService.Instance.GetServerUrl(server);
        var clientService = BriveTraClientService.Instance;
        var authentication = AuthenticationService.Instance;
        // The session running now: replacing the client below ends it, so a failed login logs it
        // in again.
        var (runningLogin, runningPassword) = clientService.IsConnectedAndAuthenticated
            ? authentication.GetCredentials()
            : default;
        var runningServer = authentication.SelectedServer;

        // LoginAsync keeps an existing client's address, so a client built for another server, or
        // one still holding a session, is replaced by a fresh one.
        if (clientService.IsInitialized &&
            (clientService.IsConnectedAndAuthenticated ||
             !string.Equals(clientService.CurrentBaseUrl, url, StringComparison.OrdinalIgnoreCase)))
        {
            await clientService.ReinitializeAsync(url);
        }

        LoginResponse response;
        try
        {
            response = await clientService.LoginAsync(login, password, url);
        }
        catch when (runningLogin != null && runningPassword != null && runningServer != null)
        {
            // An automated re-login: the panels keep their data and the layout stays as it is.
            authentication.IsReLogging = true;
            try
            {
                await LoginToServerAsync(runningLogin, runningPassword, runningServer, false);
            }
            catch
            {
            }
            finally
            {
                authentication.IsReLogging = false;
            }
            throw;
        }

        authentication.Login(response, server);
        authentication.SetCredentials(login, password);

        if (remember)
            AccountsManagerService.Instance.AddOrUpdateAccount(response, server, login, password);
    }

    private void AddServer(string? server)
    {
        if (!string.IsNullOrWhiteSpace(server) && !Servers.Contains(server, StringComparer.OrdinalIgnoreCase))
            Servers.Add(server);
    }
}
