/*
 * Keeps the status bar text in step with sign-in and with the trade panel. The constructor wires
 * three sources. Changes to connection health update the offline flag in StatusBarStateAccessor.
 * Authentication changes rebuild the server and account text. Balance or Equity changes on the
 * panel reformat the money. Authentication and panel events are posted to the UI thread before the
 * bound text changes, and the money text stays blank while signed out.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Threading;
using BriveTra.Core.Interfaces.Connections;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services.Trading;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// State shown in the main window's status bar: the connection health (through
/// ConnectionStatusViewModel), the server and account of the signed-in user, and the account's
/// balance and equity as the trade panel keeps them up to date. The disconnected state is published through
/// StatusBarStateAccessor, which the trade request validator reads.
/// </summary>
public partial class StatusBarViewModel : ObservableObject
{
    [ObservableProperty] private string _serverName = string.Empty;
    [ObservableProperty] private string _accountText = string.Empty;
    [ObservableProperty] private string _balanceText = string.Empty;
    [ObservableProperty] private string _equityText = string.Empty;

    private readonly TradePanelViewModel _tradePanel;

    public StatusBarViewModel(TradePanelViewModel tradePanel)
    {
        _tradePanel = tradePanel;
        Connection = new ConnectionStatusViewModel();
        Connection.PropertyChanged += OnConnectionPropertyChanged;
        // The flag is also seeded here, so it is correct before the first health change arrives.
        StatusBarStateAccessor.IsDisconnected = Connection.HealthStatus == ConnectionHealthStatus.Offline;

        AuthenticationService.Instance.OnAuthenticationChanged += () => Dispatcher.UIThread.Post(RefreshAccount);
        _tradePanel.PropertyChanged += OnTradePanelPropertyChanged;
        RefreshAccount();
    }

    public ConnectionStatusViewModel Connection { get; }

    private void OnConnectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only HealthStatus changes touch the flag; changes to other connection properties are
        // ignored.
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
        // With a full name the text reads "UserName (FullName)"; without one it is the user name
        // alone.
        AccountText = string.IsNullOrEmpty(auth.FullName)
            ? auth.UserName ?? string.Empty
            : $"{auth.UserName} ({auth.FullName})";
        ShowMoney();
    }

    private void OnTradePanelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TradePanelViewModel.Balance) or nameof(TradePanelViewModel.Equity))
            Dispatcher.UIThread.Post(ShowMoney);
    }

    private void ShowMoney()
    {
        // A panel change posted after sign-out must not refill the money text that RefreshAccount
        // blanked.
        if (!AuthenticationService.Instance.IsAuthenticated)
            return;
        // N2 with the invariant culture groups thousands with commas, so 12345.6 shows as
        // "12,345.60".
        BalanceText = _tradePanel.Balance.ToString("N2", CultureInfo.InvariantCulture);
        EquityText = _tradePanel.Equity.ToString("N2", CultureInfo.InvariantCulture);
    }
}
