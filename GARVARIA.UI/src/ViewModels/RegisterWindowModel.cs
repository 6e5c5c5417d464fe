/*
 * Lets a user pick a server, then either open a demo account there or sign in to an existing one.
 * CompanySearchResult wraps each company with its name and host domain. RegisterWindowModel tracks
 * the page in CurrentStep: Next and Back move between steps 0 and 2, and a created demo jumps to
 * step 3. Typing in the server search refilters the company list, and ServerName resolves to the
 * picked company or the typed text. Both paths log in through LoginWindowModel.LoginToServerAsync,
 * and events ask the view to save, close or report success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using BriveTra.Account.DemoAccounts;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// One company in the server search of the Open Account window.
/// </summary>
public sealed class CompanySearchResult
{
    public CompanySearchResult(CompanyInfo company)
    {
        Company = company;
        Name = company.CompanyName;
        // HostOf yields null for a missing or relative URL, so the API base URL is tried next and
        // an empty string ends the chain.
        Domain = HostOf(company.WebsiteUrl) ?? HostOf(company.ApiBaseUrl) ?? string.Empty;
    }

    public CompanyInfo Company { get; }
    public string Name { get; }
    public string Domain { get; }

    /// <summary>
    /// The company's logo; none is fetched, so the card shows its empty frame.
    /// </summary>
    public Bitmap? LogoBitmap => null;

    /// <summary>
    /// Only text that parses as an absolute URI gives a host; null, empty or relative text gives
    /// null.
    /// </summary>
    private static string? HostOf(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : null;
}

/// <summary>
/// The Open Account window: pick a server (step 0), a demo or an existing account (step 1), fill
/// the demo form or the existing account's login (step 2), and for a demo see the new
/// credentials (step 3). Both ways end with a login on the chosen server.
/// </summary>
public partial class RegisterWindowModel : ViewModelBase
{
    /// <summary>
    /// Deposits a demo account can start with.
    /// </summary>
    public static IReadOnlyList<ulong> DemoDeposits { get; } = new ulong[] { 1000, 5000, 10000, 50000, 100000 };

    /// <summary>
    /// Ranges from 0 to 3. Next and Back keep it within 0 to 2, and only CreateDemoAccountAsync
    /// sets 3.
    /// </summary>
    [ObservableProperty] private int _currentStep;
    // The server of the current (or last) session is offered first.
    [ObservableProperty] private string _serverSearchText = AuthenticationService.Instance.LastKnownServer ?? Brand.DefaultServer;
    [ObservableProperty] private CompanySearchResult? _selectedCompany;
    [ObservableProperty] private bool _isDemoAccount = true;
    [ObservableProperty] private bool _isConnectExisting;

    [ObservableProperty] private string _firstName = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _phoneNumber = string.Empty;
    [ObservableProperty] private PhoneCountry? _selectedPhoneCountry;
    [ObservableProperty] private string _countryInputText = string.Empty;
    [ObservableProperty] private ulong _deposit = 10000;
    [ObservableProperty] private bool _useHedge = true;
    [ObservableProperty] private bool _agreeTerms;

    [ObservableProperty] private string _login = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _investorPassword = string.Empty;
    [ObservableProperty] private string _accountName = string.Empty;
    [ObservableProperty] private bool _isPasswordMasked = true;
    [ObservableProperty] private bool _isInvestorPasswordMasked = true;
    [ObservableProperty] private bool _rememberMe = true;

    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// The server's reply for the created demo, kept for the email and account id in the saved text
    /// and dropped by Cleanup.
    /// </summary>
    private DemoAccountResponse? _createdAccount;

    public RegisterWindowModel()
    {
        // The list is filled at once from what the repository already holds. The load is not
        // awaited, and it refreshes the list again once it completes.
        RefreshCompanyResults();
        _ = LoadCompaniesAsync();
    }

    public event EventHandler? SaveTxtRequested;
    public event EventHandler? RegistrationCompleted;
    public event EventHandler? CloseRequested;

    public ObservableCollection<CompanySearchResult> CompanyResults { get; } = new();

    public IReadOnlyList<PhoneCountry> PhoneCountries => PhoneCountry.All;

    /// <summary>
    /// The server name the account belongs to: the picked company, else the typed name.
    /// </summary>
    public string ServerName => SelectedCompany?.Name ?? ServerSearchText?.Trim() ?? string.Empty;

    /// <summary>
    /// A demo account can be opened wherever the server name leads to an address.
    /// </summary>
    public bool IsDemoAvailable => !string.IsNullOrEmpty(AccountsManagerService.Instance.GetServerUrl(ServerName));

    public string DisplayPassword => IsPasswordMasked ? Mask(Password) : Password;
    public string DisplayInvestorPassword => IsInvestorPasswordMasked ? Mask(InvestorPassword) : InvestorPassword;

    partial void OnServerSearchTextChanged(string value)
    {
        // A picked company is dropped as soon as the text differs from its name, so ServerName
        // falls back to the typed text. When OnSelectedCompanyChanged sets the same name, the
        // selection is kept.
        if (SelectedCompany != null && !string.Equals(SelectedCompany.Name, value, StringComparison.OrdinalIgnoreCase))
            SelectedCompany = null;
        RefreshCompanyResults();
        // ServerName and IsDemoAvailable are computed from these fields, so their changes are
        // raised here by hand.
        OnPropertyChanged(nameof(ServerName));
        OnPropertyChanged(nameof(IsDemoAvailable));
    }

    partial void OnSelectedCompanyChanged(CompanySearchResult? value)
    {
        // Setting the text runs OnServerSearchTextChanged, which keeps the selection because the
        // names match and refilters the list to that name. Clearing the selection leaves the typed
        // text as it is.
        if (value != null)
            ServerSearchText = value.Name;
        OnPropertyChanged(nameof(ServerName));
        OnPropertyChanged(nameof(IsDemoAvailable));
    }

    partial void OnPasswordChanged(string value) => OnPropertyChanged(nameof(DisplayPassword));
    partial void OnIsPasswordMaskedChanged(bool value) => OnPropertyChanged(nameof(DisplayPassword));
    partial void OnInvestorPasswordChanged(string value) => OnPropertyChanged(nameof(DisplayInvestorPassword));
    partial void OnIsInvestorPasswordMaskedChanged(bool value) => OnPropertyChanged(nameof(DisplayInvestorPassword));

    [RelayCommand]
    private void Next()
    {
        ErrorMessage = string.Empty;
        // With a demo chosen on step 1, Next stays on the page while the server name resolves to
        // no address.
        if (CurrentStep == 1 && IsDemoAccount && !IsDemoAvailable)
            return;
        // Step 2 is the last one Next reaches. From step 2 it does nothing, because the form's own
        // commands move on.
        if (CurrentStep < 2)
            CurrentStep++;
    }

    [RelayCommand]
    private void Back()
    {
        ErrorMessage = string.Empty;
        // The credentials of a created demo stay on their page; there is no way back to the form.
        if (CurrentStep > 0 && CurrentStep < 3)
            CurrentStep--;
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void SaveTxt() => SaveTxtRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Opens a demo account on the chosen server and shows its credentials.
    /// </summary>
    [RelayCommand]
    public async Task CreateDemoAccountAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // The client is disposed when the method leaves, whether the call succeeded or threw.
            var url = AccountsManagerService.Instance.GetServerUrl(ServerName);
            using var apiClient = new RestApiClient(HttpConfig.CreateDefault(url));
            var request = new DemoAccountRequest
            {
                Name = FirstName.Trim(),
                Email = Email.Trim(),
                Country = SelectedPhoneCountry?.CountryName ?? CountryInputText.Trim(),
                Address = Address.Trim(),
                Phone = (SelectedPhoneCountry?.DialCode ?? string.Empty) + PhoneNumber.Trim(),
                Deposit = Deposit
            };

            var created = await new DemoAccountService(apiClient).CreateDemoAccountAsync(request);
            // A null reply is shown as an error and leaves the window on the form page.
            if (created == null)
            {
                ErrorMessage = "The server did not create the account.";
                return;
            }

            // The new credentials go into Login and Password so that LoginToAccountAsync signs in
            // with them. Step 3 shows them to the user.
            _createdAccount = created;
            Login = created.UserName;
            Password = created.Password;
            InvestorPassword = created.InvestorPassword;
            AccountName = request.Name;
            CurrentStep = 3;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Logs in with the new demo account or the existing one, then reports the registration done.
    /// </summary>
    [RelayCommand]
    public async Task LoginToAccountAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Only the login is trimmed; the password is passed exactly as typed. If the login
            // fails, the error is shown and the window stays open.
            await LoginWindowModel.LoginToServerAsync(Login.Trim(), Password, ServerName, RememberMe);
            RegistrationCompleted?.Invoke(this, EventArgs.Empty);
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
    /// Returns the login, password and server, plus the investor password only when it is not
    /// empty. The server line has no trailing newline.
    /// </summary>
    public string GetClipboardCredentialsText()
    {
        var text = new StringBuilder();
        text.AppendLine($"Login: {Login}");
        text.AppendLine($"Password: {Password}");
        if (!string.IsNullOrEmpty(InvestorPassword))
            text.AppendLine($"Investor password: {InvestorPassword}");
        text.Append($"Server: {ServerName}");
        return text.ToString();
    }

    public string GetCredentialsSuggestedFileName() => $"{Brand.Product}-{Login}-credentials.txt";

    public string GetAllCredentialsText()
    {
        var text = new StringBuilder();
        text.AppendLine($"{Brand.DisplayName} - demo account");
        // Uses the local clock at the moment of saving, not the time the account was created.
        text.AppendLine($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}");
        text.AppendLine();
        if (!string.IsNullOrEmpty(AccountName))
            text.AppendLine($"Name: {AccountName}");
        if (_createdAccount != null)
        {
            text.AppendLine($"Email: {_createdAccount.Email}");
            text.AppendLine($"Account: {_createdAccount.AccountID}");
        }
        // AppendLine supplies the final newline that GetClipboardCredentialsText leaves off.
        text.AppendLine(GetClipboardCredentialsText());
        return text.ToString();
    }

    /// <summary>
    /// Drops the passwords held for display when the window closes.
    /// </summary>
    public void Cleanup()
    {
        // The fields are set through their properties so that DisplayPassword and
        // DisplayInvestorPassword raise changes and the shown text empties too.
        Password = string.Empty;
        InvestorPassword = string.Empty;
        _createdAccount = null;
    }

    private async Task LoadCompaniesAsync()
    {
        try
        {
            await CompaniesRepository.Instance.EnsureLoadedAsync();
            // Refilters with the current search text. A failed load is swallowed and leaves the
            // list as the constructor built it.
            RefreshCompanyResults();
        }
        catch (Exception)
        {
        }
    }

    private void RefreshCompanyResults()
    {
        var search = ServerSearchText?.Trim() ?? string.Empty;
        // An empty search lists every active company; otherwise a name must contain the text,
        // ignoring case. Each refresh builds new result objects, so a previously selected item is
        // not among them by reference.
        var matches = CompaniesRepository.Instance.GetActiveCompanies()
            .Where(c => search.Length == 0 || c.CompanyName.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Select(c => new CompanySearchResult(c))
            .ToList();

        // The bound collection is cleared and refilled in place because the property has no
        // setter.
        CompanyResults.Clear();
        foreach (var match in matches)
            CompanyResults.Add(match);
    }

    /// <summary>
    /// Draws one bullet per character, so the masked text keeps the length, e.g. an eight-character
    /// password shows eight bullets.
    /// </summary>
    private static string Mask(string value) => new('\u25CF', value.Length);
}
