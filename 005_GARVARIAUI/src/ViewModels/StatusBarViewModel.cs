using System.ComponentModel;
using System.Globalization;
using Avalonia.Threading;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Balance;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services.Trading;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// State shown in the main window's status bar: the connection health (through
/// ConnectionStatusViewModel), the server and account of the signed-in user, and the account's
/// balance and equity as the event bus reports them. The disconnected state is published through
/// StatusBarStateAccessor, which the trade request validator reads.
/// </summary>
public partial class StatusBarViewModel : ObservableObject
{
    [ObservableProperty] private string _serverName = string.Empty;
    [ObservableProperty] private string _accountText = string.Empty;
    [ObservableProperty] private string _balanceText = string.Empty;
    [ObservableProperty] private string _equityText = string.Empty;

    public StatusBarViewModel()
    {
        Connection = new ConnectionStatusViewModel();
        Connection.PropertyChanged += OnConnectionPropertyChanged;
        StatusBarStateAccessor.IsDisconnected = Connection.HealthStatus == ConnectionHealthStatus.Offline;

        AuthenticationService.Instance.OnAuthenticationChanged += () => Dispatcher.UIThread.Post(RefreshAccount);
        ManagerEventBus.Instance.AccountSummaryUpdated += (_, summary) => Dispatcher.UIThread.Post(() => ApplySummary(summary));
        RefreshAccount();
    }

    public ConnectionStatusViewModel Connection { get; }

    private void OnConnectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ConnectionStatusViewModel.HealthStatus))
            StatusBarStateAccessor.IsDisconnected = Connection.HealthStatus == ConnectionHealthStatus.Offline;
    }

    private void RefreshAccount()
    {
        var auth = AuthenticationService.Instance;
        if (!auth.IsAuthenticated)
        {
            ServerName = string.Empty;
            AccountText = string.Empty;
            BalanceText = string.Empty;
            EquityText = string.Empty;
            return;
        }

        ServerName = auth.SelectedServer ?? string.Empty;
        AccountText = string.IsNullOrEmpty(auth.FullName)
            ? auth.UserName ?? string.Empty
            : $"{auth.UserName} ({auth.FullName})";
    }

    private void ApplySummary(AccountSummary? summary)
    {
        if (summary == null)
            return;

        BalanceText = summary.Balance.ToString("N2", CultureInfo.InvariantCulture);
        EquityText = (summary.Equity ?? summary.Balance + (summary.FloatingProfitLoss ?? 0)).ToString("N2", CultureInfo.InvariantCulture);
    }
}
