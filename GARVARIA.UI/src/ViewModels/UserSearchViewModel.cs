using System.Collections.ObjectModel;
using Avalonia.Threading;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The User Search window: the signed-in client's trading accounts (from the server, with balance
/// and equity) and the other accounts saved on this machine, searchable by ID, name, group or
/// server, and a card for the account in use. The balances refresh every few seconds while the
/// window is open.
/// </summary>
public class UserSearchViewModel : ViewModelBase, IDisposable
{
    private static readonly TimeSpan LiveRefreshInterval = TimeSpan.FromSeconds(5);

    private readonly List<AccountItemViewModel> _allAccounts = new();
    private DispatcherTimer? _liveTimer;
    private bool _refreshing;
    private bool _disposed;

    private string _searchText = string.Empty;
    private bool _isLoading;
    private string _statusText = string.Empty;
    private string _currentAccountName = "—";
    private string _currentAccountType = "—";
    private string _currentLogin = "—";
    private string _currentServer = "—";
    private string _currentBalance = "—";
    private string _currentEquity = "—";
    private string _currentGroup = "—";

    public ObservableCollection<AccountItemViewModel> FilteredAccounts { get; } = new();

    public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value ?? string.Empty); }
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string CurrentAccountName { get => _currentAccountName; private set => SetProperty(ref _currentAccountName, value); }
    public string CurrentAccountType { get => _currentAccountType; private set => SetProperty(ref _currentAccountType, value); }
    public string CurrentLogin { get => _currentLogin; private set => SetProperty(ref _currentLogin, value); }
    public string CurrentServer { get => _currentServer; private set => SetProperty(ref _currentServer, value); }
    public string CurrentBalance { get => _currentBalance; private set => SetProperty(ref _currentBalance, value); }
    public string CurrentEquity { get => _currentEquity; private set => SetProperty(ref _currentEquity, value); }
    public string CurrentGroup { get => _currentGroup; private set => SetProperty(ref _currentGroup, value); }

    public async Task LoadDataAsync()
    {
        IsLoading = true;
        StatusText = "Loading accounts...";
        try
        {
            await RefreshAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void StartLiveRefresh()
    {
        if (_disposed || _liveTimer != null)
            return;
        _liveTimer = new DispatcherTimer { Interval = LiveRefreshInterval };
        _liveTimer.Tick += async (_, _) =>
        {
            if (_refreshing)
                return;
            await RefreshAsync();
        };
        _liveTimer.Start();
    }

    /// <summary>
    /// Shows the accounts whose ID, name, group, type or server contains the search text
    /// (all of them for an empty text).
    /// </summary>
    public void ExecuteSearch()
    {
        var text = SearchText.Trim();
        var matches = _allAccounts.Where(a => text.Length == 0
            || Contains(a.Login, text) || Contains(a.Name, text) || Contains(a.Group, text)
            || Contains(a.AccountType, text) || Contains(a.Server, text)).ToList();

        FilteredAccounts.Clear();
        foreach (var account in matches)
            FilteredAccounts.Add(account);

        StatusText = matches.Count == 0
            ? (text.Length == 0 ? "No accounts" : $"No account matches '{text}'")
            : $"{matches.Count} of {_allAccounts.Count} account(s)";
    }

    private static bool Contains(string? value, string text) =>
        value != null && value.Contains(text, StringComparison.OrdinalIgnoreCase);

    private async Task RefreshAsync()
    {
        _refreshing = true;
        try
        {
            var clientService = BriveTraClientService.Instance;
            var client = clientService.Client;
            var session = client?.Session;
            var saved = AccountsManagerService.Instance.GetAllAccounts();
            var activeSaved = AccountsManagerService.Instance.GetActiveAccount();
            var serverName = activeSaved?.Server ?? HostOf(clientService.CurrentBaseUrl);

            var accounts = new List<AccountItemViewModel>();
            if (client != null && session?.ClientId is { } clientId)
            {
                var list = await client.Account.GetAccessibleAccountsV2Async(clientId);
                var details = await client.Account.GetAccountsDetailsV2Async(clientId);
                foreach (var account in list)
                {
                    var detail = details.FirstOrDefault(d => d.AccountId.Value == account.Id.Value);
                    var login = account.Id.Value.ToString();
                    var credential = saved.FirstOrDefault(c => c.Login == login);
                    accounts.Add(new AccountItemViewModel
                    {
                        Login = login,
                        AccountType = account.DemoAccount ? "Demo" : "Real",
                        Group = account.TradingType.ToString(),
                        Currency = string.Empty,
                        Name = detail?.FullName ?? credential?.FullName ?? string.Empty,
                        Server = credential?.Server ?? serverName,
                        Balance = detail != null ? detail.Balance.ToString("N2") : "—",
                        Equity = detail?.Equity is { } equity ? equity.ToString("N2") : "—",
                        LastLogin = FormatLogin(credential),
                        IsActive = !account.Locked
                    });
                }
            }

            // Saved accounts of other clients or servers, known only from this machine.
            foreach (var credential in saved.Where(c => accounts.All(a => a.Login != c.Login)))
            {
                accounts.Add(new AccountItemViewModel
                {
                    Login = credential.Login,
                    AccountType = "Saved",
                    Group = string.Empty,
                    Currency = string.Empty,
                    Name = credential.FullName ?? string.Empty,
                    Server = credential.Server,
                    Balance = "—",
                    Equity = "—",
                    LastLogin = FormatLogin(credential),
                    IsActive = false
                });
            }

            _allAccounts.Clear();
            _allAccounts.AddRange(accounts);

            var current = session?.AccountId is { } accountId
                ? accounts.FirstOrDefault(a => a.Login == accountId.Value.ToString())
                : null;
            CurrentAccountName = current?.Name is { Length: > 0 } name ? name : session?.Username ?? "—";
            CurrentAccountType = current?.AccountType ?? (client == null ? "Not logged in" : "—");
            CurrentLogin = current?.Login ?? session?.AccountId?.Value.ToString() ?? "—";
            CurrentServer = client == null ? "—" : current?.Server ?? serverName;
            CurrentBalance = current?.Balance ?? "—";
            CurrentEquity = current?.Equity ?? "—";
            CurrentGroup = current?.Group ?? "—";

            ExecuteSearch();
        }
        catch (Exception ex)
        {
            StatusText = $"Could not load the accounts: {ex.Message}";
        }
        finally
        {
            _refreshing = false;
        }
    }

    private static string HostOf(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "—";

    private static string FormatLogin(AccountCredential? credential) =>
        credential == null || credential.LastLoginTime == default
            ? string.Empty
            : credential.LastLoginTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public void Dispose()
    {
        _disposed = true;
        _liveTimer?.Stop();
        _liveTimer = null;
    }
}

/// <summary>
/// One account card of the User Search list.
/// </summary>
public class AccountItemViewModel : ViewModelBase
{
    private bool _isExpanded = true;

    public string Login { get; init; } = string.Empty;
    public string AccountType { get; init; } = string.Empty;
    public string Group { get; init; } = string.Empty;
    public string Currency { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Server { get; init; } = string.Empty;
    public string Balance { get; init; } = string.Empty;
    public string Equity { get; init; } = string.Empty;
    public string LastLogin { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    public bool IsInactive => !IsActive;
    public bool HasLastLogin => !string.IsNullOrEmpty(LastLogin);

    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
}
