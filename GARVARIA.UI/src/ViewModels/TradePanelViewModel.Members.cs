/*
 * Holds the trade panel's rows, footer figures and commands, and ties them to the session. The
 * constructor shares Positions with PositionLineService and creates the commands. It also
 * subscribes to login and logout, so each login reloads the rows or resubscribes and a real logout
 * clears the panel. InitializeAsync loads the rows once per account and server. The load methods
 * throw on a failed response and apply results on the UI thread. Closing goes through
 * CloseSinglePositionAsync, and Dispose stops the timer and drops the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Session;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Trading;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The state, bindings and commands of the trade panel that its other pieces and the view use:
/// the row collections, the footer figures, the panel's tab and the row commands.
/// </summary>
public partial class TradePanelViewModel
{
    private const int RetryDelayMs = 1000;
    /// <summary>
    /// Profit color is used at zero or above and loss color below; see TotalProfitColor.
    /// </summary>
    private const string ColorProfit = "#1E88E5";
    private const string ColorLoss = "#E53935";

    private bool _isDisposed;
    private bool _isPausedForContextMenu;
    private List<SLTPOrder> _rawSltpOrders = new();
    private readonly HashSet<TicketId> _limitTriggeredTickets = new();
    private System.Timers.Timer? _uiUpdateTimer;

    private double _balance;
    private double _credit;
    private double _equity;
    private double _usedMargin;
    private double _freeMargin;
    private double _marginLevel;
    private double _profit;
    private double _holdingsValue;

    private bool _hasPendingFooterUpdate;
    private DateTime _lastFooterUpdateTime = DateTime.MinValue;
    private bool _isLiquidating;
    private DateTime _lastStopOutBreachUtc = DateTime.MinValue;
    private double _lastStopOutBreachMarginLevel;
    private double _lastStopOutBreachEquity;

    private bool _positionsLoaded;
    private bool _ordersLoaded;
    private bool _sltpLoaded;
    /// <summary>
    /// Together with _loadedAccountScopeKey, this lets InitializeAsync skip the load when the rows
    /// already belong to the signed-in account and server.
    /// </summary>
    private bool _initialDataLoaded;
    private string? _loadedAccountScopeKey;
    private bool _isUpdatingPositions;
    private bool _isUpdatingPendingOrders;
    private bool _isUpdatingSLTPOrders;

    [ObservableProperty] private bool _isMarginCallWarning;
    [ObservableProperty] private TerminalTab _activeTab = TerminalTab.Trade;
    [ObservableProperty] private bool _isAutoGridEnabled = true;
    [ObservableProperty] private bool _isSearchVisible;
    [ObservableProperty] private bool _isPinned;
    [ObservableProperty] private string _selectedCurrency = "USD";

    public TradePanelViewModel()
    {
        HistoryViewModel = new HistoryViewModel { Parent = this };
        // The line service gets this same collection instance, so it sees row changes as they
        // happen.
        PositionLineService.Instance.Positions = Positions;
        Positions.CollectionChanged += (_, e) =>
        {
            OnPropertyChanged(nameof(HasPositions));
            // Lines of positions that are gone leave the charts when their rows go, by any path.
            if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Reset)
                PositionLineService.Instance.ForcePositionsUpdatedImmediate();
        };

        ToggleSearchCommand = new RelayCommand(() => IsSearchVisible = !IsSearchVisible);
        TogglePinCommand = new RelayCommand(() => IsPinned = !IsPinned);
        ClearStopLossCommand = new AsyncRelayCommand<PositionViewModel?>(p => ClearStopLossAsync(p!));
        ClearTakeProfitCommand = new AsyncRelayCommand<PositionViewModel?>(p => ClearTakeProfitAsync(p!));
        DeletePositionCommand = new AsyncRelayCommand<PositionViewModel?>(p => DeletePositionAsync(p!));
        DeletePendingOrderCommand = new AsyncRelayCommand<PendingOrderViewModel?>(o => DeletePendingOrderAsync(o!));
        // Tab names parse case-insensitively, so "trade" selects TerminalTab.Trade; unknown names
        // and null leave the tab unchanged.
        SwitchTabCommand = new RelayCommand<string?>(tab =>
        {
            if (Enum.TryParse<TerminalTab>(tab, true, out var parsed))
                ActiveTab = parsed;
        });

        // The session events belong to the client of one login: subscribe again after each
        // login (a login to another account also reloads the rows, as InitializeAsync does; an
        // automated re-login only subscribes), and empty the panel when the session ends.
        AuthenticationService.Instance.OnLoginSucceeded += response =>
        {
            if (AuthenticationService.Instance.IsReLogging)
                SubscribeToEvents();
            else
                _ = InitializeAsync();
        };
        AuthenticationService.Instance.OnLogout += () =>
        {
            if (!AuthenticationService.Instance.IsReLogging)
                ClearAllData();
        };
        // Manager bus events and the UI update timer start with the panel itself, whether or not
        // anyone is logged in.
        SubscribeToManagerBusEvents();
        StartUIUpdateTimer();
    }

    public ObservableCollection<PositionViewModel> Positions { get; } = new();
    public ObservableCollection<PendingOrderViewModel> PendingOrders { get; } = new();
    public ObservableCollection<SLTPOrderViewModel> SLTPOrders { get; } = new();

    /// <summary>
    /// Announced from the Positions CollectionChanged handler above, because it is computed.
    /// </summary>
    public bool HasPositions => Positions.Count > 0;

    /// <summary>The History tool's view model; it reads the account through this panel.</summary>
    public HistoryViewModel HistoryViewModel { get; }

    /// <summary>Exposure per currency and cash per currency (the Exposure tab's lists).</summary>
    public ObservableCollection<string> ExposureCategories { get; } = new();
    public ObservableCollection<string> CashCategories { get; } = new();

    /// <summary>Raised with a column name and whether it is shown (panel menu → Columns).</summary>
    public event Action<string, bool>? ColumnVisibilityChanged;

    /// <summary>The columns shown or hidden through that menu this session; a rebuilt panel view and menu take them.</summary>
    public Dictionary<string, bool> ColumnVisibility { get; } = new();

    /// <summary>
    /// The state is recorded before the event fires, so a handler and a view built later read the
    /// same value.
    /// </summary>
    public void RaiseColumnVisibilityChanged(string column, bool visible)
    {
        ColumnVisibility[column] = visible;
        ColumnVisibilityChanged?.Invoke(column, visible);
    }

    public RelayCommand ToggleSearchCommand { get; }
    public RelayCommand TogglePinCommand { get; }
    public AsyncRelayCommand<PositionViewModel?> ClearStopLossCommand { get; }
    public AsyncRelayCommand<PositionViewModel?> ClearTakeProfitCommand { get; }
    public AsyncRelayCommand<PositionViewModel?> DeletePositionCommand { get; }
    public AsyncRelayCommand<PendingOrderViewModel?> DeletePendingOrderCommand { get; }
    public RelayCommand<string?> SwitchTabCommand { get; }

    // ── Footer ───────────────────────────────────────────────────────

    public double Balance { get => _balance; set => SetProperty(ref _balance, value); }
    public double Credit { get => _credit; set => SetProperty(ref _credit, value); }
    public double Equity { get => _equity; set => SetProperty(ref _equity, value); }
    public double UsedMargin { get => _usedMargin; set => SetProperty(ref _usedMargin, value); }
    public double FreeMargin { get => _freeMargin; set => SetProperty(ref _freeMargin, value); }
    public double MarginLevel { get => _marginLevel; set => SetProperty(ref _marginLevel, value); }
    public double HoldingsValue { get => _holdingsValue; set => SetProperty(ref _holdingsValue, value); }

    public double Profit
    {
        get => _profit;
        set
        {
            // SetProperty returns true only on a real change, so TotalProfitColor is announced
            // again only then.
            if (SetProperty(ref _profit, value))
                OnPropertyChanged(nameof(TotalProfitColor));
        }
    }

    /// <summary>
    /// Zero counts as profit: 0 and 12.5 give the profit color, and -0.01 gives the loss color.
    /// </summary>
    public string TotalProfitColor => _profit >= 0 ? ColorProfit : ColorLoss;

    /// <summary>
    /// Goes through the setters, so the footer bindings and the status bar's balance and equity
    /// text see each reset.
    /// </summary>
    private void ResetFooterValues()
    {
        Balance = 0;
        Credit = 0;
        Equity = 0;
        UsedMargin = 0;
        FreeMargin = 0;
        MarginLevel = 0;
        Profit = 0;
        HoldingsValue = 0;
        IsMarginCallWarning = false;
    }

    // ── Start ────────────────────────────────────────────────────────

    /// <summary>
    /// Called when the panel is shown: joins the session events and loads the rows unless the
    /// start already did. Returns whether an account is signed in.
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        // Returns false, with nothing subscribed, when no account is signed in or no client
        // exists.
        if (!AuthenticationService.Instance.IsAuthenticated || BriveTraClientService.Instance.Client == null)
            return false;

        // Subscribing happens on every call, whether or not the rows are reloaded.
        SubscribeToEvents();
        if (!_initialDataLoaded || _loadedAccountScopeKey != GetCurrentAccountScopeKey())
        {
            // The key and flag are set before the await, so a second call during the load finds
            // them set and does not start another load.
            _loadedAccountScopeKey = GetCurrentAccountScopeKey();
            _initialDataLoaded = true;
            await LoadInitialDataAsync();
        }
        return true;
    }

    /// <summary>Account and server the rows were loaded for, e.g. "5001@http://127.0.0.1:5080".</summary>
    private static string GetCurrentAccountScopeKey()
    {
        return $"{SessionContextManager.Instance.AccountId}@{BriveTraClientService.Instance.CurrentBaseUrl}";
    }

    private void OnTradePanelRefreshRequested() => _ = RefreshAllDataAsync();

    private async Task LoadPositionsAsync(BriveTraClient client)
    {
        var response = await client.Trading.GetAllPositionsAsync();
        // A missing or failed response becomes an InvalidOperationException carrying the server
        // message, so callers see failures as exceptions.
        if (response == null || !response.Success)
            throw new InvalidOperationException(response?.Message ?? "No response to the positions request");

        // A successful response with no data counts as an empty list.
        var latest = response.Data?.ToList() ?? new List<BriveTra.Core.Models.Trading.Positions.Position>();
        // The collections are changed on the UI thread, and SL/TP data from cached orders is
        // applied right after the positions update.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            UpdatePositionsData(latest);
            PopulateSLTPFromCachedOrders();
        });
    }

    private async Task LoadPendingOrdersAsync(BriveTraClient client)
    {
        var response = await client.Trading.GetAllPendingOrdersAsync();
        if (response == null || !response.Success)
            throw new InvalidOperationException(response?.Message ?? "No response to the pending orders request");

        // Orders with an invalid Id are dropped before the merge.
        var latest = response.Data?.Where(o => o.Id.IsValid).ToList() ?? new List<PendingOrder>();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // First removes rows that are absent from the response, working from a ToList copy
            // because the collection changes. Existing rows are then updated in place and new ones
            // added. For example, rows 1 and 2 with a response of 2 and 3 leave row 2 updated and
            // row 3 added.
            foreach (var gone in PendingOrders.Where(p => latest.All(o => o.Id != p.Ticket)).ToList())
                PendingOrders.Remove(gone);
            foreach (var order in latest)
            {
                var existing = PendingOrders.FirstOrDefault(p => p.Ticket == order.Id);
                if (existing != null)
                    existing.Update(order);
                else
                    PendingOrders.Add(new PendingOrderViewModel(order));
            }
            // Chart lines of pending orders are refreshed once, after the whole merge.
            PositionLineService.Instance.NotifyPendingOrdersUpdated();
        });
    }

    // ── Closing ──────────────────────────────────────────────────────

    /// <summary>
    /// Closes one position in full at market (row ✕ and the menu's Close Position).
    /// </summary>
    public async Task DeletePositionAsync(PositionViewModel position)
    {
        // A null row passed as the command parameter ends here.
        if (position == null)
            return;
        // The validator may refuse the close; then nothing is sent and nothing is logged here.
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(position.SymbolId, TradeOperation.Close, position.Lots, position.Symbol))
            return;

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
        {
            Journal.Add(JournalSource.Trading, "Close Position aborted: client not initialized");
            return;
        }

        Journal.Add(JournalSource.Trading, $"Close Position requested for {position.Symbol} #{position.Ticket}");
        // Sound failures are swallowed so they cannot affect the close result. A success also
        // starts a refresh from the server without awaiting it.
        if (await CloseSinglePositionAsync(client, position))
        {
            try { SoundService.Instance.PlaySound(SoundType.PositionClose); } catch { }
            _ = RefreshPositionsFromApiAsync();
        }
        else
        {
            try { SoundService.Instance.PlaySound(SoundType.Error); } catch { }
        }
    }

    public Task CloseProfitablePositionsAsync() => CloseWhereAsync("Close Profitable Positions", p => p.ProfitValue > 0);

    public Task CloseLosingPositionsAsync() => CloseWhereAsync("Close Losing Positions", p => p.ProfitValue < 0);

    private async Task CloseWhereAsync(string operation, Func<PositionViewModel, bool> filter)
    {
        // Copied so the set stays fixed while successful closes remove rows from Positions.
        var positions = Positions.Where(filter).ToList();
        if (positions.Count == 0)
        {
            Journal.Add(JournalSource.Trading, $"{operation}: no positions to close");
            return;
        }

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
        {
            Journal.Add(JournalSource.Trading, $"{operation} aborted: client not initialized");
            return;
        }

        // All closes run at once. Each catches its own exceptions and returns false, so WhenAll
        // does not throw for a failed close.
        bool[] results = await Task.WhenAll(positions.Select(p => CloseSinglePositionAsync(client, p)));
        int closed = results.Count(r => r);
        // E.g. 5 matching positions with 3 closed logs "✅ Close Profitable Positions: 3/5 closed,
        // 2 failed"; when all close, the failure part is left off.
        Journal.Add(JournalSource.Trading, $"✅ {operation}: {closed}/{positions.Count} closed" + (closed < positions.Count ? $", {positions.Count - closed} failed" : ""));
        TradeOperationGuard.ReportResult(operation, true, closed > 0, closed == positions.Count ? null : "Some positions were not closed", $"{closed}/{positions.Count} positions closed");
        _ = RefreshPositionsFromApiAsync();
    }

    /// <summary>
    /// Sends the market close of the whole position; on success the row leaves the panel.
    /// </summary>
    private async Task<bool> CloseSinglePositionAsync(BriveTraClient client, PositionViewModel position)
    {
        try
        {
            var result = await client.Trading.CloseMarketOrderAsync(new CloseMarketOrderRequest
            {
                AccountId = SessionContextManager.Instance.AccountId,
                PositionId = position.Ticket,
                Amount = position.Lots
            });
            // A null result counts as a failure, just like Success being false.
            if (result?.Success != true)
            {
                Journal.Add(JournalSource.Trading, $"❌ Close failed for {position.Symbol} #{position.Ticket}: {result?.Message}");
                return false;
            }

            Journal.Add(JournalSource.Trading, $"✅ Closed {position.Symbol} #{position.Ticket} (vol {position.Volume})");
            // The row is removed on the UI thread, which owns Positions; its CollectionChanged
            // handler then updates the chart lines.
            await Dispatcher.UIThread.InvokeAsync(() => Positions.Remove(position));
            RequestFooterUpdate();
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from the request are logged and turned into false.
            Journal.Add(JournalSource.Trading, $"❌ Close exception for #{position.Ticket}: {ex.Message}");
            return false;
        }
    }

    public void Dispose()
    {
        // Repeated calls return here, so the timer and subscriptions are released only once.
        if (_isDisposed)
            return;
        _isDisposed = true;
        _uiUpdateTimer?.Stop();
        _uiUpdateTimer?.Dispose();
        UnsubscribeFromEvents();
        UnsubscribeFromManagerBusEvents();
        HistoryViewModel.Dispose();
    }
}
