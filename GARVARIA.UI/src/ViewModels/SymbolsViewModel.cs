/*
 * Keeps a market-watch grid of instruments in step with a live quote feed and a per-user saved
 * display list. Incoming ticks are only queued on the trade client's event thread. A 16 ms timer
 * drains the queue, keeps a batch in order or collapses it to one tick per instrument, and posts
 * it to the UI thread, where ApplyTickBatch updates rows, price tracking, charts and the clock.
 * Other timers refresh clock text, mark rows stale after 15 seconds and clear flash colors once
 * their deadlines pass. A login runs disconnect, session reset and initialization in that order. A
 * generation counter makes timers and posted work from a stopped tick processor exit without
 * effect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Services;
using GARVARIA.Domain.DTOs;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.Services;
using BriveTra.Account.Parameters;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Common;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Utilities.TimeConverters;

namespace GARVARIA.UI.ViewModels;

public partial class SymbolsViewModel : ObservableObject
{
    private const string ActiveTimeColor = "#2196F3";
    private const string DefaultIconBg = "#909090";
    private const long ColorResetDelayTicks = 500 * TimeSpan.TicksPerMillisecond;
    /// <summary>
    /// A flash deadline is UtcNow.Ticks plus this delay. One tick is 100 ns, so 1000 ms is
    /// 10,000,000 ticks.
    /// </summary>
    private const long IconResetDelayTicks = 1000 * TimeSpan.TicksPerMillisecond;
    /// <summary>
    /// CheckPauseWatchdog lifts a pause that has lasted at least this long, so a pause that is
    /// never resumed cannot freeze the grid.
    /// </summary>
    private const int PauseMaxDurationMs = 5000;

    /// <summary>
    /// Ordinal keys. TryMarkSubViewActivated returns true only the first time a key is seen, until
    /// ResetSubViewActivation removes it.
    /// </summary>
    private readonly HashSet<string> _activatedSubViews = new(StringComparer.Ordinal);
    /// <summary>
    /// The broker's full instrument catalog, keyed by id. LoadAllApiSymbolsAsync fills it, and it
    /// feeds search, default seeding, ShowAllSymbolsAsync and the total in the count text.
    /// </summary>
    private readonly Dictionary<SymbolId, Symbol> _allApiSymbols = new();
    /// <summary>
    /// Index from id to the row object held in Symbols. Every add or remove in the shown code
    /// changes both together, so duplicate checks can use this dictionary instead of scanning the
    /// collection.
    /// </summary>
    private readonly Dictionary<SymbolId, MarketSymbol> _byId = new();
    private readonly Dictionary<SymbolId, long> _colorResetTimestamps = new();
    /// <summary>
    /// Deadline in UtcNow ticks after which the color reset timer restores a row's icon and name
    /// flash backgrounds. ApplyTickBatch writes it and the reset timer removes expired entries.
    /// </summary>
    private readonly Dictionary<SymbolId, long> _iconResetTimestamps = new();
    private readonly SymbolDisplayListPersistenceService _persistenceService;
    private readonly SymbolCacheService _symbolCacheService;
    /// <summary>
    /// Reused drain buffers. Only ProcessTickQueue touches them, while it holds the
    /// _tickDrainInFlight gate.
    /// </summary>
    private readonly List<MarketTickQuote> _tickBatchBuffer = new(capacity: 256);
    private readonly Dictionary<SymbolId, MarketTickQuote> _coalescedTickBuffer = new(capacity: 256);
    /// <summary>
    /// Written by OnTickReceived on the client's thread and read by ProcessTickQueue on timer
    /// threads, hence a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<MarketTickQuote> _tickQueue = new();
    /// <summary>
    /// Ids of rows currently scrolled into view. IsInViewport reads it to choose between notifying
    /// setters and silent setters.
    /// </summary>
    private readonly HashSet<SymbolId> _viewportVisibleSymbolIds = new();
    /// <summary>
    /// Ids of every instrument in the display list, whether scrolled into view or not.
    /// ApplyTickBatch ignores ticks for ids outside this set unless a chart is open for that
    /// instrument.
    /// </summary>
    private readonly HashSet<SymbolId> _visibleIds = new();
    private bool _apiSymbolsLoaded;
    /// <summary>
    /// Shared handle to the catalog load, so concurrent callers await the same load instead of
    /// starting a second one.
    /// </summary>
    private Task? _apiSymbolsLoadingTask;
    private Timer? _autoArrangeDebounceTimer;
    private string _cachedDefaultTextColor = "#000000";
    private string _cachedGreenColor = "#22C55E";
    private string _cachedRedColor = "#EF4444";
    private System.Timers.Timer? _colorResetTimer;
    private SymbolDisplayListDto? _displayList;
    private Task? _displayListLoadingTask;
    private bool _isConnected;
    /// <summary>
    /// Volatile because timer callbacks on pool threads read these flags while UI-thread code
    /// writes them.
    /// </summary>
    private volatile bool _isPanelVisible = true;
    private volatile bool _isPaused;
    private bool _isUpdatingColumns;
    private string? _lastLiveTimeText;
    /// <summary>
    /// Server time truncated to whole seconds. ServerTime and the title are rewritten only when
    /// this value changes.
    /// </summary>
    private long _lastServerTimeSecondsTicks;
    private string _lastServerTimeText = string.Empty;
    private System.Timers.Timer? _liveTimeTimer;
    private long _pauseStartedTicks;
    private System.Timers.Timer? _serverTimeTimer;
    private System.Timers.Timer? _staleTickTimer;
    private EventHandler<MarketTickQuote>? _tickHandler;
    private long _tickProcessedCount;
    private System.Timers.Timer? _tickProcessorTimer;
    /// <summary>
    /// 0 or 1 gate. It is set when a drain starts and cleared once the UI thread has applied the
    /// batch, so at most one batch waits on the dispatcher at a time.
    /// </summary>
    private int _tickDrainInFlight;
    /// <summary>
    /// Incremented on each start and stop of the tick processor. Timer callbacks and posted batches
    /// carry the value they were created with and return when it no longer matches.
    /// </summary>
    private int _tickProcessorGeneration;
    private long _coalescedTickCount;
    private long _lastBacklogWarningTicks;
    private long _tickReceivedCount;
    private volatile int _viewportFirstIndex;
    /// <summary>
    /// Together with the inactive tracking flag, this means every row counts as in view until
    /// UpdateViewportVisibility is first called.
    /// </summary>
    private volatile int _viewportLastIndex = int.MaxValue;
    private volatile bool _viewportTrackingActive;

    /// <summary>
    /// A drain of up to this many ticks is applied in arrival order. Any larger drain is collapsed
    /// to the latest tick per instrument.
    /// </summary>
    private const int MaxRawTicksPerUiBatch = 512;
    /// <summary>
    /// LogTickBacklogIfNeeded acts only on drains of at least this many ticks.
    /// </summary>
    private const int BacklogWarningThreshold = 2000;


    /// <summary>
    /// Changes are debounced in OnAutoArrangeChanged before ColumnsChanged is raised.
    /// </summary>
    [ObservablePropertyAttribute]
    private bool _autoArrange = true;

    [ObservablePropertyAttribute]
    private bool _backgroundCellsHighlight = true;

    [ObservablePropertyAttribute]
    private MarketSymbol? _currentSelectedSymbol;

    [ObservablePropertyAttribute]
    private bool _isSearchVisible;

    [ObservablePropertyAttribute]
    private string _marketWatchTitle = "Market Watch";

    [ObservablePropertyAttribute]
    private ObservableCollection<SymbolSuggestion> _searchSuggestions = new();

    /// <summary>
    /// Each change rebuilds SearchSuggestions through OnSearchSymbolInputChanged.
    /// </summary>
    [ObservablePropertyAttribute]
    private string _searchSymbolInput = string.Empty;

    [ObservablePropertyAttribute]
    private string _serverTime = DateTime.Now.ToString("HH:mm:ss");

    [ObservablePropertyAttribute]
    private bool _showGrid = true;

    /// <summary>
    /// Mirrored onto the High and Low column options by OnShowHighLowChanged.
    /// </summary>
    [ObservablePropertyAttribute]
    private bool _showHighLow;

    [ObservablePropertyAttribute]
    private bool _showTime = true;

    /// <summary>
    /// Shown as "listed/catalog total", for example "12/850". UpdateSymbolCounts writes it.
    /// </summary>
    [ObservablePropertyAttribute]
    private string _symbolCountText = "0/0";

    /// <summary>
    /// The order matters. Column options and events are set up first, and a placeholder empty list
    /// is created so that any method running before the saved list arrives still finds a non-null
    /// list. Then the session and theme events are hooked and the three clock timers started. The
    /// persistence client id is set before the background load starts, because the saved list is
    /// chosen by that id. If a session already exists, InitializeAsync starts at once.
    /// </summary>
    public SymbolsViewModel(
        ChartDataService chartDateService,
        DailyPriceTrackerService priceTrackerService,
        SymbolCacheService symbolCacheService)
    {
        // Bid, Ask, Time, Spread and Daily Change start checked. All other columns start hidden
        // until the user ticks them.
        ColumnOptions = new ObservableCollection<ColumnOption>
        {
            new(MarketWatchColumn.Bid, "Bid")
            {
                IsChecked = true
            },
            new(MarketWatchColumn.Ask, "Ask")
            {
                IsChecked = true
            },
            new(MarketWatchColumn.High, "High"),
            new(MarketWatchColumn.Low, "Low"),
            new(MarketWatchColumn.Time, "Time")
            {
                IsChecked = true
            },
            new(MarketWatchColumn.Spread, "Spread")
            {
                IsChecked = true
            },
            new(MarketWatchColumn.Volume, "Volume"),
            new(MarketWatchColumn.DailyChange, "Daily Change")
            {
                IsChecked = true
            },
            new(MarketWatchColumn.Source, "Source"),
            new(MarketWatchColumn.TickSize, "Tick Size"),
            new(MarketWatchColumn.TickValue, "Tick Value"),
            new(MarketWatchColumn.FaceValue, "Face Value"),
            new(MarketWatchColumn.AccruedInterest, "Accrued Interest"),
            new(MarketWatchColumn.InitialMargin, "Initial margin"),
            new(MarketWatchColumn.MaintenanceMargin, "Maintenance margin"),
            new(MarketWatchColumn.InitialBuyMargin, "Initial Buy margin"),
            new(MarketWatchColumn.InitialSellMargin, "Initial Sell margin"),
            new(MarketWatchColumn.LowerLimit, "Lower Limit"),
            new(MarketWatchColumn.UpperLimit, "Upper Limit"),
            new(MarketWatchColumn.SettlementPrice, "Settlement Price"),
            new(MarketWatchColumn.VolumeHigh, "Volume High"),
            new(MarketWatchColumn.VolumeLow, "Volume Low"),
            new(MarketWatchColumn.Deals, "Deals"),
            new(MarketWatchColumn.DealsVolume, "Deals Volume"),
            new(MarketWatchColumn.Turnover, "Turnover"),
            new(MarketWatchColumn.OpenInterest, "Open Interest"),
            new(MarketWatchColumn.BuyOrders, "Buy Orders"),
            new(MarketWatchColumn.BuyVolume, "Buy Volume"),
            new(MarketWatchColumn.SellOrders, "Sell Orders"),
            new(MarketWatchColumn.SellVolume, "Sell Volume"),
            new(MarketWatchColumn.OpenPrice, "Open Price"),
            new(MarketWatchColumn.ClosePrice, "Close Price"),
            new(MarketWatchColumn.AverageWeightedPrice, "Average Weighted Price"),
            new(MarketWatchColumn.Volatility, "Volatility"),
            new(MarketWatchColumn.TheoreticalPrice, "Theoretical Price"),
            new(MarketWatchColumn.Delta, "Delta"),
            new(MarketWatchColumn.Theta, "Theta"),
            new(MarketWatchColumn.Gamma, "Gamma"),
            new(MarketWatchColumn.Vega, "Vega"),
            new(MarketWatchColumn.Rho, "Rho"),
            new(MarketWatchColumn.Omega, "Omega"),
            new(MarketWatchColumn.Sensitivity, "Sensitivity")
        };

        Symbols = new BulkObservableCollection<MarketSymbol>();

        ChartDataService = chartDateService;
        PriceTrackerService = priceTrackerService;
        _symbolCacheService = symbolCacheService;
        _persistenceService = new SymbolDisplayListPersistenceService();

        // Wired after ColumnOptions exists, so every option above raises ColumnsChanged when its
        // IsChecked flips.
        WireColumnOptionEvents();

        _displayList = new SymbolDisplayListDto
        {
            Symbols = new List<SymbolDisplayItemDto>(),
            LastUpdated = DateTime.UtcNow
        };

        AuthenticationService.Instance.OnAuthenticationChanged += OnAuthenticationChanged;

        ThemeService.Instance.ThemeChanged += OnThemeChanged;

        InitializeServerTimeTimer();
        InitializeStaleTickTimer();
        InitializeLiveTimeTimer();

        // The user id becomes null when no user is known, so the persistence service may fall back
        // to a list that is not tied to any user.
        _persistenceService.SetClientId(
            AuthenticationService.Instance.UserId?.ToString() ?? null,
            AuthenticationService.Instance.SelectedServer);

        // The task is kept so that InitializeAsync and ResetDisplayListAsync can wait for the
        // saved list before using or replacing it.
        _displayListLoadingTask = LoadDisplayListInBackgroundAsync();

        // Not awaited. The constructor returns at once, and InitializeAsync catches its own
        // exceptions.
        if (AuthenticationService.Instance.IsAuthenticated)
            InitializeAsync();
    }

    public ObservableCollection<ColumnOption> ColumnOptions { get; }
    public ChartDataService ChartDataService { get; }
    public DailyPriceTrackerService PriceTrackerService { get; }

    public BulkObservableCollection<MarketSymbol> Symbols { get; }

    /// <summary>
    /// Raised whenever any column's IsChecked changes, and after the auto-arrange debounce fires.
    /// </summary>
    public event Action? ColumnsChanged;

    /// <summary>
    /// Subscribes one handler per option at construction. Options added to ColumnOptions later
    /// would not raise ColumnsChanged.
    /// </summary>
    private void WireColumnOptionEvents()
    {
        foreach (var col in ColumnOptions)
        {
            col.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(ColumnOption.IsChecked))
                    ColumnsChanged?.Invoke();
            };
        }
    }

    /// <summary>
    /// Copies instrument terms from a catalog entry onto a row and derives a few figures. It marks
    /// the row fresh, so the stale timer leaves it alone for the next 15 seconds. It also runs off
    /// the UI thread in ShowAllSymbolsAsync, but there only on rows not yet in Symbols.
    /// </summary>
    private void EnrichMarketSymbolFromApi(MarketSymbol ms, Symbol apiSymbol)
    {
        ms.TickSize = apiSymbol.TickSize;
        ms.OpenPrice = apiSymbol.Open;
        ms.ClosePrice = apiSymbol.Close;
        ms.SettlementPrice = apiSymbol.Settlement;
        // Falls back to the instrument name when the contract name is null.
        ms.Source = apiSymbol.ContractName ?? apiSymbol.Name;
        ms.Last = apiSymbol.Last;
        // A default quote time leaves the row's existing time text unchanged.
        if (apiSymbol.LastQuoteTime != default)
            ms.TimeText = apiSymbol.LastQuoteTime.ToString("HH:mm:ss:ff");

        ms.LastTickReceivedUtc = DateTime.UtcNow;
        ms.TimeColor = ActiveTimeColor;

        // Daily change is the bid against the open; each later bid moves it (SetBidFast).
        if (MarketSymbol.DailyChangeOf(apiSymbol.Bid, apiSymbol.Open) is { } dailyChange)
            ms.DailyChange = dailyChange;

        // A failing parameter lookup is swallowed, so the row still receives every other field
        // below.
        try
        {
            var parameters = ParametersCache.Instance.GetSymbolParameters(apiSymbol.Id);
            if (parameters != null)
            {
                ms.InitialMargin = parameters.InitialMargin;
                ms.MaintenanceMargin = parameters.MaintenanceMargin;
                ms.InitialBuyMargin = parameters.InitialMargin;
                ms.InitialSellMargin = parameters.InitialMargin;
            }
        }
        catch (Exception)
        {
        }

        // For example, tick size 0.00001 with contract size 100000 gives a tick value of 1. A zero
        // in either input leaves the earlier value.
        if (apiSymbol.TickSize > 0 && apiSymbol.ContractSize > 0)
            ms.TickValue = apiSymbol.TickSize * apiSymbol.ContractSize;

        ms.FaceValue = apiSymbol.ContractSize;

        // Zero from the catalog is treated as "no value", so the limits are only set from positive
        // highs and lows.
        if (apiSymbol.High > 0) ms.UpperLimit = apiSymbol.High;
        if (apiSymbol.Low > 0) ms.LowerLimit = apiSymbol.Low;

        // Plain mean of four prices, computed only when all four are positive. For example, open
        // 1.10, close 1.12, high 1.13 and low 1.09 give 4.44 / 4 = 1.11.
        if (apiSymbol.Open > 0 && apiSymbol.Close > 0 && apiSymbol.High > 0 && apiSymbol.Low > 0)
            ms.AverageWeightedPrice = (apiSymbol.Open + apiSymbol.Close + apiSymbol.High + apiSymbol.Low) / 4.0;

        // Range as a percentage of the midpoint. For example, high 1.13 and low 1.09 give a
        // midpoint of 1.11 and 0.04 / 1.11 × 100 ≈ 3.60.
        if (apiSymbol.High > 0 && apiSymbol.Low > 0)
        {
            var midPoint = (apiSymbol.High + apiSymbol.Low) / 2.0;
            if (midPoint > 0)
                ms.Volatility = (apiSymbol.High - apiSymbol.Low) / midPoint * 100.0;
        }
    }



    /// <summary>
    /// Both click events carry the instrument name and id of the clicked row.
    /// </summary>
    public event Action<string, SymbolId>? OnSymbolDoubleClicked;
    public event Action<string, SymbolId>? OnSymbolSingleClicked;

    /// <summary>
    /// Every second, posts to the UI thread and sets ServerTime and the title. The GMT-offset clock
    /// is used when one is set, otherwise the server clock.
    /// </summary>
    private void InitializeServerTimeTimer()
    {
        _serverTimeTimer = new System.Timers.Timer(1000);
        _serverTimeTimer.Elapsed += (sender, e) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                var serverTime = TimeZoneManager.Instance.HasGmtOffset()
                    ? TimeZoneManager.Instance.GetCurrentGmtOffsetTime()
                    : TimeZoneManager.Instance.GetCurrentServerTime();
                ServerTime = serverTime.ToString("HH:mm:ss");
                MarketWatchTitle = $"Market Watch - {ServerTime}";
            });
        };
        _serverTimeTimer.Start();
    }

    /// <summary>
    /// Every 2 seconds, paints the time cell of rows whose last tick is more than 15 seconds old.
    /// For example, a tick 20 s ago is painted and one 10 s ago is skipped. Rows that never
    /// received a tick keep a default timestamp and are skipped.
    /// </summary>
    private void InitializeStaleTickTimer()
    {
        _staleTickTimer = new System.Timers.Timer(2000);
        _staleTickTimer.Elapsed += (_, _) =>
            Dispatcher.UIThread.Post(() =>
            {
                var utcNow = DateTime.UtcNow;
                var staleThreshold = TimeSpan.FromSeconds(15);
                foreach (var ms in Symbols)
                {
                    if (ms.LastTickReceivedUtc == default ||
                        utcNow - ms.LastTickReceivedUtc <= staleThreshold) continue;
                    // Rows in view use the notifying setter. Rows out of view use the silent
                    // setter, and ForceRefreshAllProperties pushes the color to the binding when
                    // the row scrolls in.
                    if (IsInViewport(ms.SymbolId))
                    {
                        // Comparing first avoids raising a change notification every 2 seconds for
                        // rows already painted.
                        if (ms.TimeColor != "#DD0000")
                            ms.TimeColor = "#DD0000";
                    }
                    else
                    {
                        ms.SetTimeColorSilent("#DD0000");
                    }
                }
            });
        _staleTickTimer.Start();
    }

    /// <summary>
    /// Every 50 ms at Background priority, writes the current clock with hundredths into the time
    /// cell of each row that has ticked within 15 seconds. Rows show a running clock between ticks.
    /// </summary>
    private void InitializeLiveTimeTimer()
    {
        _liveTimeTimer = new System.Timers.Timer(50);
        _liveTimeTimer.Elapsed += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                var utcNow = DateTime.UtcNow;
                var staleThreshold = TimeSpan.FromSeconds(15);

                var serverTime = TimeZoneManager.Instance.HasGmtOffset()
                    ? TimeZoneManager.Instance.GetCurrentGmtOffsetTime()
                    : TimeZoneManager.Instance.GetCurrentServerTime();
                var newText = serverTime.ToString("HH:mm:ss:ff");

                // Skips the row loop when the text has not changed since the last run, for example
                // when queued posts run back to back within the same hundredth.
                if (newText == _lastLiveTimeText)
                    return;
                _lastLiveTimeText = newText;

                foreach (var ms in Symbols)
                {
                    // Stale rows and rows that never ticked keep the time of their last quote,
                    // matching the stale color the stale timer paints.
                    if (ms.LastTickReceivedUtc == default ||
                        utcNow - ms.LastTickReceivedUtc > staleThreshold)
                        continue;
                    if (IsInViewport(ms.SymbolId))
                    {
                        ms.TimeText = newText;
                    }
                    else
                    {
                        ms.SetTimeTextSilent(newText);
                    }
                }
            }, DispatcherPriority.Background);
        };
        _liveTimeTimer.Start();
    }

    /// <summary>
    /// Offset = server UTC minus local UTC. For example, server 12:00:02 against local 12:00:00
    /// stores +2 s. The GMT offset is then set, and the title is updated at once instead of waiting
    /// up to a second for the timer. Any failure is swallowed, and TimeZoneManager keeps whatever
    /// offsets it already had.
    /// </summary>
    private async Task FetchAndSetServerTimeOffsetAsync()
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null) return;

            var serverTime = await client.GetServerTimeAsync();
            if (serverTime?.ServerUtc is not null)
            {
                var offset = serverTime.ServerUtc.Value - DateTime.UtcNow;
                TimeZoneManager.Instance.SetServerTimeOffset(offset);
            }

            await FetchAndSetGmtOffsetAsync();

            var time = TimeZoneManager.Instance.HasGmtOffset()
                ? TimeZoneManager.Instance.GetCurrentGmtOffsetTime()
                : TimeZoneManager.Instance.GetCurrentServerTime();
            ServerTime = time.ToString("HH:mm:ss");
            MarketWatchTitle = $"Market Watch - {ServerTime}";
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Prefers the cached general parameters and asks the account API only when the cache has none.
    /// When neither yields parameters, no GMT offset is set.
    /// </summary>
    private async Task FetchAndSetGmtOffsetAsync()
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null) return;

            var generalParams = ParametersCache.Instance.GetGeneralParameters();
            if (generalParams == null)
                generalParams = await client.Account.GetGeneralParametersAsync();
            if (generalParams != null)
            {
                TimeZoneManager.Instance.SetGmtOffset(generalParams.GMTOffset);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// On failure the list is replaced with an empty one, so later code never sees a null list from
    /// a failed load.
    /// </summary>
    private async Task LoadDisplayListInBackgroundAsync()
    {
        try
        {
            _displayList = await _persistenceService.LoadDisplayListAsync();
            RebuildVisibleIds();
            UpdateSymbolCounts();
        }
        catch (Exception)
        {
            _displayList = new SymbolDisplayListDto
            {
                Symbols = new List<SymbolDisplayItemDto>(),
                LastUpdated = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Moves onto the UI thread before touching rows, since rows are bound to the grid.
    /// </summary>
    private void OnThemeChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var symbol in Symbols)
                symbol.UpdateDefaultColors();
        });
    }

    public MarketSymbol? GetCurrentSelectedSymbol()
    {
        return CurrentSelectedSymbol;
    }

    /// <summary>
    /// Selects the row first, so handlers of the event can already read CurrentSelectedSymbol.
    /// </summary>
    public void HandleSymbolDoubleClick(MarketSymbol symbol, MarketSymbol? currentSelectedSymbol)
    {
        CurrentSelectedSymbol = symbol;
        OnSymbolDoubleClicked?.Invoke(symbol.Symbol, symbol.SymbolId);
    }

    public void HandleSymbolSingleClick(MarketSymbol symbol)
    {
        CurrentSelectedSymbol = symbol;
        OnSymbolSingleClicked?.Invoke(symbol.Symbol, symbol.SymbolId);
    }

    /// <summary>
    /// Ticks drained while paused are discarded in ApplyTickBatch, not replayed later. The start
    /// time is stored before the flag is raised, so the watchdog never sees the flag with a missing
    /// start time.
    /// </summary>
    public void PauseUpdates()
    {
        Interlocked.Exchange(ref _pauseStartedTicks, DateTime.UtcNow.Ticks);
        _isPaused = true;
    }

    public void ResumeUpdates()
    {
        Interlocked.Exchange(ref _pauseStartedTicks, 0);
        _isPaused = false;
    }

    /// <summary>
    /// Called from every tick-processor timer callback. For example, a pause started at T is lifted
    /// by the first callback at or after T + 5000 ms.
    /// </summary>
    private void CheckPauseWatchdog()
    {
        if (!_isPaused) return;

        var pauseStarted = Interlocked.Read(ref _pauseStartedTicks);
        if (pauseStarted == 0) return;

        var elapsedMs = (DateTime.UtcNow.Ticks - pauseStarted) / TimeSpan.TicksPerMillisecond;
        if (elapsedMs < PauseMaxDurationMs) return;

        Interlocked.Exchange(ref _pauseStartedTicks, 0);
        _isPaused = false;
    }

    /// <summary>
    /// A call with false returns at once. Only a call with true while the stored flag is false
    /// reaches the branches below, which clear the pause and restart the timers. Each start is
    /// wrapped on its own, so one failing timer does not keep the others stopped.
    /// </summary>
    public void SetPanelVisible(bool visible)
    {
        if (!visible) return;
        if (_isPanelVisible == visible) return;
        _isPanelVisible = visible;

        if (!visible)
        {
            _isPaused = true;
            try { _tickProcessorTimer?.Stop(); } catch { }
            try { _liveTimeTimer?.Stop(); } catch { }
            try { _staleTickTimer?.Stop(); } catch { }
            try { _serverTimeTimer?.Stop(); } catch { }
            try { _colorResetTimer?.Stop(); } catch { }
        }
        else
        {
            _isPaused = false;
            try { _tickProcessorTimer?.Start(); } catch { }
            try { _liveTimeTimer?.Start(); } catch { }
            try { _staleTickTimer?.Start(); } catch { }
            try { _serverTimeTimer?.Start(); } catch { }
            try { _colorResetTimer?.Start(); } catch { }
        }
    }

    public bool TryMarkSubViewActivated(string subViewKey)
    {
        return _activatedSubViews.Add(subViewKey);
    }

    public void ResetSubViewActivation(string subViewKey)
    {
        _activatedSubViews.Remove(subViewKey);
    }

    /// <summary>
    /// Both calls are fire-and-forget, and their exceptions are handled inside them.
    /// </summary>
    private void OnAuthenticationChanged()
    {
        if (AuthenticationService.Instance.IsAuthenticated)
        {
            HandleLoginAsync();
        }
        else if (!AuthenticationService.Instance.IsAuthenticated && _isConnected)
        {
            DisconnectAsync();
        }
    }

    /// <summary>
    /// The order matters. DisconnectAsync clears _isConnected, without which InitializeAsync would
    /// return at once. The reset switches the saved list to the new user before InitializeAsync
    /// subscribes to it.
    /// </summary>
    private async Task HandleLoginAsync()
    {
        try
        {
            if (_isConnected)
            {
                await DisconnectAsync();
            }

            await ResetSessionStateAsync();

            await InitializeAsync();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[SymbolsViewModel] Error handling login: {ex.Message}");
        }
    }

    /// <summary>
    /// The persistence client id is switched first, so the reload picks up the new user's list.
    /// _displayList is set to null so nothing uses the previous user's list while rows are cleared
    /// on the UI thread and the new list loads.
    /// </summary>
    private async Task ResetSessionStateAsync()
    {
        var userIdForReset = AuthenticationService.Instance.UserId?.ToString();
        var serverForReset = AuthenticationService.Instance.SelectedServer;
        _persistenceService.SetClientId(userIdForReset, serverForReset);

        _displayList = null;
        _allApiSymbols.Clear();
        _apiSymbolsLoaded = false;
        _apiSymbolsLoadingTask = null;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Symbols.Clear();
            _byId.Clear();
            PriceTrackerService.Clear();
        });

        _displayListLoadingTask = LoadDisplayListInBackgroundAsync();
        await _displayListLoadingTask;
    }

    /// <summary>
    /// _isConnected is set first so overlapping calls return early, and it is set back to false if
    /// any step throws. Steps run in order: clock offsets; up to 3 s waiting for the saved list;
    /// catalog load; seeding defaults into an empty list; hooking ticks; checking the list against
    /// the broker; subscribing; building rows.
    /// </summary>
    private async Task InitializeAsync()
    {
        if (_isConnected)
            return;

        try
        {
            _isConnected = true;

            await FetchAndSetServerTimeOffsetAsync();

            if (_displayListLoadingTask != null && !_displayListLoadingTask.IsCompleted)
            {
                // After 3 seconds it carries on with whatever list is current, possibly the empty
                // placeholder from the constructor.
                await Task.WhenAny(_displayListLoadingTask, Task.Delay(TimeSpan.FromSeconds(3)));
            }

            if (!_apiSymbolsLoaded && _apiSymbolsLoadingTask == null)
            {
                // Runs on the thread pool, so the catalog fetch does not hold up the rest of
                // initialization.
                _apiSymbolsLoadingTask = Task.Run(async () => { await LoadAllApiSymbolsAsync(); });
            }

            // Defaults are seeded only into an empty list, and only if the catalog arrives within
            // 2 seconds. A slower catalog leaves the list empty for this session.
            if (_displayList != null && _displayList.Symbols.Count == 0 && _apiSymbolsLoadingTask != null)
            {
                var completed =
                    await Task.WhenAny(_apiSymbolsLoadingTask, Task.Delay(TimeSpan.FromSeconds(2)));
                if (completed == _apiSymbolsLoadingTask && _allApiSymbols.Count > 0)
                {
                    await AddDefaultSymbolsAsync();
                    RebuildVisibleIds();
                }
            }

            // Stored so DisconnectAsync can remove this exact delegate from the client's event.
            _tickHandler = OnTickReceived;

            var client = BriveTraClientService.Instance.Client;
            if (client == null)
                return;

            // The handler is attached before the processor starts. Early ticks wait in the queue
            // until the first 16 ms drain.
            client.MarketData.TickReceived += _tickHandler;
            StartTickProcessor();

            // Validation comes before subscribing, so subscriptions use the ids the broker
            // currently reports.
            await ValidateDisplayListAgainstBrokerAsync();

            if (_displayList != null)
            {
                foreach (var symbol in _displayList.Symbols)
                    client.MarketData.SubscribeToSymbol(symbol.SymbolId);
            }

            // Runs after subscribing. Rows that early ticks have already created are enriched
            // rather than duplicated.
            await LoadInitialSymbolStateAsync();
        }
        catch (Exception)
        {
            _isConnected = false;
        }
    }

    /// <summary>
    /// Every alias is tried in turn, so one group can add more than one instrument when several
    /// aliases match different names. Exact case-insensitive matches are preferred. Otherwise the
    /// first name that starts with, ends with or contains the alias is used. For example, a broker
    /// listing only "EURUSD.m" still gets it from the alias "EURUSD".
    /// </summary>
    private async Task AddDefaultSymbolsAsync()
    {
        if (_displayList == null) return;

        var defaultSymbolNames = new[]
        {
            new[] { "EURUSD", "EUR/USD", "EUR.USD", "EUR-USD" },
            new[] { "AUDUSD", "AUD/USD", "AUD.USD", "AUD-USD" },
            new[] { "GBPUSD", "GBP/USD", "GBP.USD", "GBP-USD" },
            new[] { "XAUUSD", "XAU/USD", "GOLD", "XAU.USD" },
            new[] { "BTCUSD", "BTC/USD", "BTCUSDT", "BTC.USD" },
            new[] { "USDCHF", "USD/CHF", "USD.CHF", "USD-CHF" },
            new[] { "USDCAD", "USD/CAD", "USD.CAD", "USD-CAD" },
            new[] { "DJI", "US30", "DJ30", "DJIA", "WALL30", "WS30", "DOWJONES", "DOW30" },
            new[] { "SPX500", "SP500", "S&P500", "SPX", "US500", "US500.cash", "SPX.USD", "SP" },
            new[] { "XRPUSD", "XRP/USD", "XRPUSDT", "XRP.USD" }
        }.SelectMany(g => g).ToArray();

        foreach (var symbolName in defaultSymbolNames)
        {
            var apiSymbol = _allApiSymbols.Values.FirstOrDefault(s =>
                s.Name.Equals(symbolName, StringComparison.OrdinalIgnoreCase));

            if (apiSymbol == null)
                apiSymbol = _allApiSymbols.Values.FirstOrDefault(s =>
                    s.Name.StartsWith(symbolName, StringComparison.OrdinalIgnoreCase) ||
                    s.Name.EndsWith(symbolName, StringComparison.OrdinalIgnoreCase) ||
                    s.Name.Contains(symbolName, StringComparison.OrdinalIgnoreCase));

            if (apiSymbol != null)
            {
                // The existence check keeps an instrument matched by several aliases from being
                // added twice.
                if (!_persistenceService.SymbolExists(apiSymbol.Id, _displayList))
                {
                    await _persistenceService.AddSymbolAsync(apiSymbol.Id, apiSymbol.Name, _displayList);
                }
            }
        }
    }

    /// <summary>
    /// The tick processor stops first, so no posted batch writes into rows while they are cleared.
    /// The tick handler is removed, rows and price tracking are cleared on the UI thread, and the
    /// catalog is dropped so the next session reloads it. _isConnected is cleared in finally, so a
    /// failure still allows a later InitializeAsync.
    /// </summary>
    private async Task DisconnectAsync()
    {
        try
        {
            StopTickProcessor();

            var client = BriveTraClientService.Instance.Client;
            if (client != null && _tickHandler != null)
                client.MarketData.TickReceived -= _tickHandler;
            _tickHandler = null;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Symbols.Clear();
                _byId.Clear();
                PriceTrackerService.Clear();
            });

            _allApiSymbols.Clear();
            _apiSymbolsLoaded = false;
            _apiSymbolsLoadingTask = null;
        }
        catch (Exception)
        {
        }
        finally
        {
            _isConnected = false;
        }
    }

    /// <summary>
    /// Checks each saved entry against the broker's catalog by case-insensitive name. When the
    /// catalog repeats a name, the last entry wins. Entries with no name or no match are dropped.
    /// Entries whose id or exact spelling differs, for example "eurusd" saved against a broker's
    /// "EURUSD", are rewritten to the broker's values. The list is saved only when something
    /// changed, and any failure leaves it as it was.
    /// </summary>
    private async Task ValidateDisplayListAgainstBrokerAsync()
    {
        if (_displayList == null || _displayList.Symbols.Count == 0)
            return;

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return;

        try
        {
            var result = await client.MarketData.GetAllSymbolsAsync();
            if (result == null || !result.Success || result.Data == null)
            {
                return;
            }

            // Uses the result directly when it is already a collection, so it is enumerated only
            // once.
            var apiSymbols = result.Data as ICollection<Symbol> ?? result.Data.ToList();
            if (apiSymbols.Count == 0)
            {
                return;
            }

            var lookupByName = new Dictionary<string, Symbol>(StringComparer.OrdinalIgnoreCase);
            foreach (var apiSymbol in apiSymbols)
                lookupByName[apiSymbol.Name] = apiSymbol;

            var originalSymbols = _displayList.Symbols;
            var validatedSymbols = new List<SymbolDisplayItemDto>();
            var hasChanges = false;

            foreach (var displayItem in originalSymbols)
            {
                Symbol? apiSymbol = null;

                if (!string.IsNullOrEmpty(displayItem.SymbolName))
                {
                    lookupByName.TryGetValue(displayItem.SymbolName, out apiSymbol);
                }

                if (apiSymbol == null)
                {
                    hasChanges = true;
                    continue;
                }

                if (!apiSymbol.Id.Equals(displayItem.SymbolId) ||
                    !string.Equals(apiSymbol.Name, displayItem.SymbolName, StringComparison.Ordinal))
                {
                    hasChanges = true;
                    displayItem.SymbolId = apiSymbol.Id;
                    displayItem.SymbolName = apiSymbol.Name;
                }

                validatedSymbols.Add(displayItem);
            }

            if (hasChanges)
            {
                _displayList.Symbols = validatedSymbols;
                RebuildVisibleIds();
                UpdateSymbolCounts();
                await _persistenceService.SaveDisplayListAsync(_displayList);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Fetches the whole catalog again and builds rows only for listed ids, on the UI thread. Each
    /// new row's bid seeds price tracking and chart data.
    /// </summary>
    private async Task LoadInitialSymbolStateAsync()
    {
        if (_displayList == null) return;

        // The id set is taken before the awaited fetch, so entries added to the list during the
        // fetch get no row from this call.
        var displayListIds = _displayList.Symbols.Select(s => s.SymbolId).ToHashSet();

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
        {
            return;
        }

        var result = await client.MarketData.GetAllSymbolsAsync();
        if (result == null || !result.Success || result.Data == null) return;

        var symbols = result.Data as ICollection<Symbol> ?? result.Data.ToList();
        if (symbols.Count == 0) return;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var symbol in symbols)
            {
                if (!displayListIds.Contains(symbol.Id)) continue;
                // A row the first ticks already made gets the instrument's terms and daily change.
                if (_byId.TryGetValue(symbol.Id, out var existing))
                {
                    EnrichMarketSymbolFromApi(existing, symbol);
                    continue;
                }

                var symbolName = symbol.Name;
                var marketSymbol = new MarketSymbol
                {
                    Symbol = symbol.Name,
                    SymbolId = symbol.Id,
                    Bid = (double)symbol.Bid,
                    Ask = (double)symbol.Ask,
                    High = (double)symbol.High,
                    Low = (double)symbol.Low,
                    Digits = symbol.Digits,
                    ContractSize = (double)symbol.ContractSize
                };
                EnrichMarketSymbolFromApi(marketSymbol, symbol);

                Symbols.Add(marketSymbol);
                _byId[symbol.Id] = marketSymbol;
                PriceTrackerService.UpdatePrice(symbolName, marketSymbol.SymbolId, marketSymbol.Bid, marketSymbol.Ask, null);
                ChartDataService.AddTick(symbolName, marketSymbol.Bid, 1, "bid");
            }
        });
    }

    /// <summary>
    /// Replaces the catalog contents and sets the loaded flag only after the dictionary is filled,
    /// so readers never see the flag with a half-built catalog.
    /// </summary>
    private async Task LoadAllApiSymbolsAsync()
    {
        if (_apiSymbolsLoaded) return;

        var client = BriveTraClientService.Instance.Client;
        if (client == null) return;

        try
        {
            var result = await client.MarketData.GetAllSymbolsAsync();
            if (result?.Success != true || result.Data == null) return;

            var apiSymbols = result.Data as ICollection<Symbol> ?? result.Data.ToList();

            _allApiSymbols.Clear();
            foreach (var symbol in apiSymbols) _allApiSymbols[symbol.Id] = symbol;

            _apiSymbolsLoaded = true;
            UpdateSymbolCounts();
        }
        catch (Exception)
        {
            _apiSymbolsLoaded = false;
        }
    }

    /// <summary>
    /// Serves from the catalog when the id is cached. Otherwise it fetches the full catalog and
    /// scans it for the id. Only the found entry is cached, and a miss or any failure returns null.
    /// </summary>
    public async Task<Symbol?> GetSymbolByIdAsync(SymbolId id)
    {
        try
        {
            if (_allApiSymbols.Count > 0)
                if (_allApiSymbols.TryGetValue(id, out var cachedSymbol))
                    return cachedSymbol;

            var client = BriveTraClientService.Instance.Client;
            if (client == null) return null;

            var result = await client.MarketData.GetAllSymbolsAsync();
            if (result?.Success != true || result.Data == null) return null;

            var symbol = result.Data.FirstOrDefault(s => s.Id.Equals(id));

            if (symbol != null) _allApiSymbols[symbol.Id] = symbol;

            return symbol;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Suggestions are cleared first, so blank input leaves the list empty. Until the catalog has
    /// entries, only the two fixed TEST1 and TEST2 suggestions can match, and a catalog load is
    /// started if none is running. Once loaded, up to 10 catalog names containing the input,
    /// case-insensitively and in dictionary order, are offered. The fixed entries are appended if
    /// they match, and the total is capped at 10. For example, "usd" matches "EURUSD".
    /// </summary>
    private void UpdateSearchSuggestions(string input)
    {
        SearchSuggestions.Clear();

        if (string.IsNullOrWhiteSpace(input)) return;

        var testSymbols = new[]
        {
            new SymbolSuggestion("TEST1", "Test Symbol 1"), new SymbolSuggestion("TEST2", "Test Symbol 2")
        };

        if (_allApiSymbols.Count == 0 && !_apiSymbolsLoaded)
        {
            foreach (var testSymbol in testSymbols)
                if (testSymbol.Name.ToUpperInvariant().Contains(input.ToUpperInvariant()))
                    SearchSuggestions.Add(testSymbol);

            if (_apiSymbolsLoadingTask == null)
                _apiSymbolsLoadingTask = LoadAllApiSymbolsAsync();

            return;
        }

        if (_allApiSymbols.Count == 0 && _apiSymbolsLoadingTask is { IsCompleted: false })
        {
            foreach (var testSymbol in testSymbols)
                if (testSymbol.Name.ToUpperInvariant().Contains(input.ToUpperInvariant()))
                    SearchSuggestions.Add(testSymbol);
            return;
        }

        var searchTerm = input.ToUpperInvariant();
        var symbolSuggestions = _allApiSymbols.Values
            .Where(s => s.Name.ToUpperInvariant().Contains(searchTerm))
            .Take(10)
            .Select(s => new SymbolSuggestion(s.Name, s.Description))
            .ToList();

        foreach (var testSymbol in testSymbols)
            if (testSymbol.Name.ToUpperInvariant().Contains(searchTerm) &&
                !symbolSuggestions.Any(m => m.Name == testSymbol.Name))
                symbolSuggestions.Add(testSymbol);

        symbolSuggestions = symbolSuggestions.Take(10).ToList();

        foreach (var suggestion in symbolSuggestions)
            SearchSuggestions.Add(suggestion);
    }

    /// <summary>
    /// Waits up to 15 seconds for the catalog, then accepts only an exact case-insensitive name
    /// match. An instrument already listed is just selected and the search is cleared. Otherwise it
    /// is saved, the id sets are rebuilt, it is subscribed, and a row is built on the UI thread.
    /// </summary>
    public async Task AddSymbolToDisplayListAsync(string symbolName)
    {
        if (string.IsNullOrWhiteSpace(symbolName))
            return;

        if (_displayList == null)
            return;

        if (!_apiSymbolsLoaded)
        {
            if (_apiSymbolsLoadingTask == null)
                _apiSymbolsLoadingTask = LoadAllApiSymbolsAsync();

            try
            {
                await Task.WhenAny(_apiSymbolsLoadingTask, Task.Delay(TimeSpan.FromSeconds(15)));
            }
            catch (Exception)
            {
            }
        }

        if (_allApiSymbols.Count == 0)
            return;

        var apiSymbol = _allApiSymbols.Values.FirstOrDefault(s =>
            s.Name.Equals(symbolName, StringComparison.OrdinalIgnoreCase));

        if (apiSymbol == null)
            return;

        if (_persistenceService.SymbolExists(apiSymbol.Id, _displayList))
        {
            if (_byId.TryGetValue(apiSymbol.Id, out var existingSymbol))
                HandleSymbolSingleClick(existingSymbol);
            SearchSymbolInput = string.Empty;
            SearchSuggestions.Clear();
            return;
        }

        await _persistenceService.AddSymbolAsync(apiSymbol.Id, apiSymbol.Name, _displayList);

        RebuildVisibleIds();

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return;

        client.MarketData.SubscribeToSymbol(apiSymbol.Id);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A tick that arrived after subscribing may have created the row already. This check
            // on the UI thread prevents a second row.
            if (_byId.ContainsKey(apiSymbol.Id))
                return;

            var marketSymbol = new MarketSymbol
            {
                Symbol = apiSymbol.Name,
                SymbolId = apiSymbol.Id,
                Bid = (double)apiSymbol.Bid,
                Ask = (double)apiSymbol.Ask,
                High = (double)apiSymbol.High,
                Low = (double)apiSymbol.Low,
                Digits = apiSymbol.Digits,
                ContractSize = (double)apiSymbol.ContractSize
            };
            EnrichMarketSymbolFromApi(marketSymbol, apiSymbol);

            Symbols.Add(marketSymbol);
            _byId[apiSymbol.Id] = marketSymbol;
            PriceTrackerService.UpdatePrice(marketSymbol.Symbol, marketSymbol.SymbolId, marketSymbol.Bid, marketSymbol.Ask, null);
            ChartDataService.AddTick(marketSymbol.Symbol, marketSymbol.Bid, 1, "bid");
        });

        SearchSymbolInput = string.Empty;
        SearchSuggestions.Clear();
    }

    /// <summary>
    /// Requires a client. An unsubscribe failure is ignored, so the row and the saved entry are
    /// still removed.
    /// </summary>
    public async Task RemoveSymbolFromDisplayListAsync(SymbolId symbolId)
    {
        if (_displayList == null)
            return;

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return;

        try
        {
            client.MarketData.UnsubscribeFromSymbol(symbolId);
        }
        catch (Exception)
        {
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var marketSymbol = Symbols.FirstOrDefault(s => s.SymbolId == symbolId);
            if (marketSymbol != null)
            {
                Symbols.Remove(marketSymbol);
                _byId.Remove(symbolId);
            }
        });

        await _persistenceService.RemoveSymbolAsync(symbolId, _displayList);
        RebuildVisibleIds();
    }

    /// <summary>
    /// Waits for any pending saved-list load first, so that load cannot finish later and overwrite
    /// the reset. It then unsubscribes everything, saves an empty list, clears the grid, waits for
    /// the catalog without a timeout, reseeds the defaults, and subscribes and builds rows for
    /// them.
    /// </summary>
    public async Task ResetDisplayListAsync()
    {
        if (_displayListLoadingTask != null && !_displayListLoadingTask.IsCompleted)
        {
            try
            {
                await _displayListLoadingTask;
            }
            catch (Exception)
            {
            }
        }

        // Falls back to the listed-id set when there is no list object.
        var symbolIdsToUnsubscribe = _displayList?.Symbols.Select(x => x.SymbolId).ToList()
                                     ?? _visibleIds.ToList();

        var client = BriveTraClientService.Instance.Client;
        if (client != null)
        {
            foreach (var symbolId in symbolIdsToUnsubscribe)
            {
                try
                {
                    client.MarketData.UnsubscribeFromSymbol(symbolId);
                }
                catch (Exception)
                {
                }
            }
        }

        _displayList = new SymbolDisplayListDto
        {
            Symbols = new List<SymbolDisplayItemDto>(),
            LastUpdated = DateTime.UtcNow
        };
        // The empty list is saved before the grid is cleared, so the saved state matches the reset
        // even if a later step fails.
        await _persistenceService.ClearAllSymbolsAsync(_displayList);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Symbols.Clear();
            _byId.Clear();
            SearchSuggestions.Clear();
            CurrentSelectedSymbol = null;
            SearchSymbolInput = string.Empty;
            PriceTrackerService.Clear();
            _visibleIds.Clear();
            // Clearing the in-view set means IsInViewport returns false for every row until the
            // view reports its range again, once tracking is active.
            _viewportVisibleSymbolIds.Clear();
            SymbolCountText = $"0/{_allApiSymbols.Count}";
        });

        if (!_apiSymbolsLoaded)
        {
            if (_apiSymbolsLoadingTask == null)
                _apiSymbolsLoadingTask = LoadAllApiSymbolsAsync();

            try
            {
                await _apiSymbolsLoadingTask;
            }
            catch (Exception)
            {
            }
        }

        if (_allApiSymbols.Count > 0)
        {
            await AddDefaultSymbolsAsync();
        }

        RebuildVisibleIds();

        // Subscriptions and row building happen only when defaults were found in the catalog.
        if (client != null && _displayList.Symbols.Count > 0)
        {
            foreach (var symbolInfo in _displayList.Symbols)
            {
                client.MarketData.SubscribeToSymbol(symbolInfo.SymbolId);
            }

            await LoadInitialSymbolStateAsync();
        }

        UpdateSymbolCounts();
    }

    /// <summary>
    /// Does nothing when the list is empty or there is no client. With restoreDefaults false the
    /// list is left without the defaults. Otherwise the defaults are seeded, subscribed and given
    /// rows as in ResetDisplayListAsync.
    /// </summary>
    public async Task HideAllSymbolsAsync(bool restoreDefaults = true)
    {
        if (_displayList == null || _displayList.Symbols.Count == 0)
            return;

        var symbolIdsToUnsubscribe = _displayList.Symbols.Select(x => x.SymbolId).ToList();

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return;

        foreach (var symbolId in symbolIdsToUnsubscribe)
        {
            try
            {
                client.MarketData.UnsubscribeFromSymbol(symbolId);
            }
            catch
            {
            }
        }

        await _persistenceService.ClearAllSymbolsAsync(_displayList);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Symbols.Clear();
            _byId.Clear();
            CurrentSelectedSymbol = null;
            PriceTrackerService.Clear();
        });

        if (!_apiSymbolsLoaded)
        {
            if (_apiSymbolsLoadingTask == null)
                _apiSymbolsLoadingTask = LoadAllApiSymbolsAsync();

            try { await _apiSymbolsLoadingTask; }
            catch { }
        }

        if (restoreDefaults && _allApiSymbols.Count > 0)
        {
            await AddDefaultSymbolsAsync();
        }

        RebuildVisibleIds();

        if (_displayList.Symbols.Count > 0)
        {
            foreach (var symbolInfo in _displayList.Symbols)
            {
                client.MarketData.SubscribeToSymbol(symbolInfo.SymbolId);
            }

            await LoadInitialSymbolStateAsync();
        }

        UpdateSymbolCounts();
    }

    /// <summary>
    /// Adds every catalog instrument that has no row yet. Rows are built and enriched on the thread
    /// pool with silent setters, because they are not bound yet. All ids are then saved, rows are
    /// added to the grid in chunks of 10 at Background priority, and subscriptions go out in
    /// batches of 10 with 25 ms gaps. Price tracking and chart data are seeded in a background task
    /// that is not awaited.
    /// </summary>
    public async Task ShowAllSymbolsAsync()
    {
        var sw = Stopwatch.StartNew();

        if (_displayList == null)
        {
            _displayList = new SymbolDisplayListDto
            {
                Symbols = new List<SymbolDisplayItemDto>(),
                LastUpdated = DateTime.UtcNow
            };
        }

        if (!_apiSymbolsLoaded)
        {
            if (_apiSymbolsLoadingTask == null)
                _apiSymbolsLoadingTask = LoadAllApiSymbolsAsync();

            try
            {
                await _apiSymbolsLoadingTask;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ShowAllSymbolsAsync] Failed to load symbols: {ex.Message}");
                return;
            }
        }

        if (_allApiSymbols.Count == 0)
        {
            Debug.WriteLine($"[ShowAllSymbolsAsync] API returned 0 symbols");
            return;
        }

        // Snapshot taken before the background build, so the worker never reads _byId while the UI
        // thread changes it.
        var existingIds = new HashSet<SymbolId>(_byId.Keys);

        Debug.WriteLine($"[ShowAllSymbolsAsync] Found {_allApiSymbols.Count} symbols from API");
        Debug.WriteLine($"[ShowAllSymbolsAsync] {existingIds.Count} symbols already exist");

        var symbolsToAdd = await Task.Run(() =>
        {
            var list = new List<(MarketSymbol, Symbol)>(_allApiSymbols.Count);
            foreach (var apiSymbol in _allApiSymbols.Values)
            {
                if (existingIds.Contains(apiSymbol.Id)) continue;

                var marketSymbol = new MarketSymbol();
                marketSymbol.SetValuesWithoutNotification(
                    apiSymbol.Name,
                    apiSymbol.Id,
                    apiSymbol.Bid,
                    apiSymbol.Ask,
                    apiSymbol.High,
                    apiSymbol.Low,
                    apiSymbol.Digits,
                    apiSymbol.ContractSize);
                EnrichMarketSymbolFromApi(marketSymbol, apiSymbol);

                list.Add((marketSymbol, apiSymbol));
            }

            return list;
        });

        Debug.WriteLine($"[ShowAllSymbolsAsync] Prepared {symbolsToAdd.Count} symbols");

        var symbolTuples = _allApiSymbols.Values.Select(s => (s.Id, s.Name));
        await Task.Run(async () =>
        {
            await _persistenceService.BulkAddSymbolsAsync(symbolTuples, _displayList);
        });

        Debug.WriteLine($"[ShowAllSymbolsAsync] Saved {symbolTuples.Count()} symbols to config");

        RebuildVisibleIds();

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
        {
            Debug.WriteLine($"[ShowAllSymbolsAsync] WARNING: No trade client available");
            return;
        }

        if (symbolsToAdd.Count > 0)
        {
            // For example, 1,000 new rows means 100 separate dispatcher posts, which keeps the UI
            // responsive between chunks.
            await AddSymbolsIncrementallyAsync(symbolsToAdd, 10);
        }

        var symbolsToSubscribe = _displayList.Symbols
            .Select(s => s.SymbolId)
            .ToList();
        // Subscribes every listed id, including ones already subscribed earlier in the session.
        await SubscribeSymbolsThrottledAsync(symbolsToSubscribe, 10, 25);

        _ = Task.Run(() =>
        {
            foreach (var (marketSymbol, _) in symbolsToAdd)
            {
                PriceTrackerService.UpdatePrice(marketSymbol.Symbol, marketSymbol.SymbolId, marketSymbol.Bid, marketSymbol.Ask, null);
                ChartDataService.AddTick(marketSymbol.Symbol, marketSymbol.Bid, 1, "bid");
            }
        });

        sw.Stop();
        Debug.WriteLine($"[ShowAllSymbolsAsync] Total execution time: {sw.ElapsedMilliseconds}ms");
    }

    /// <summary>
    /// Adds rows to Symbols and _byId in chunks, awaiting each UI post before queuing the next. Ids
    /// already present are skipped, since ticks may have created rows between the snapshot and this
    /// call. For example, 25 items with chunk size 10 give the ranges [0,10), [10,20) and [20,25).
    /// A non-positive chunk size becomes 50.
    /// </summary>
    private async Task AddSymbolsIncrementallyAsync(
        IReadOnlyList<(MarketSymbol MarketSymbol, Symbol ApiSymbol)> symbolsToAdd,
        int chunkSize = 50)
    {
        if (symbolsToAdd.Count == 0)
            return;

        if (chunkSize <= 0)
            chunkSize = 50;

        for (var chunkIndex = 0; chunkIndex < symbolsToAdd.Count; chunkIndex += chunkSize)
        {
            // Start and end are copied into locals, so each posted lambda captures its own range
            // rather than the shared loop variable.
            var start = chunkIndex;
            var end = Math.Min(chunkIndex + chunkSize, symbolsToAdd.Count);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                for (var index = start; index < end; index++)
                {
                    var marketSymbol = symbolsToAdd[index].MarketSymbol;
                    if (_byId.ContainsKey(marketSymbol.SymbolId))
                        continue;

                    _byId[marketSymbol.SymbolId] = marketSymbol;
                    Symbols.Add(marketSymbol);
                }
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Sends subscriptions in batches, pausing between batches but not after the last one. For
    /// example, 25 ids with a batch size of 10 give three batches and two 25 ms pauses. A
    /// non-positive batch size becomes 50.
    /// </summary>
    private async Task SubscribeSymbolsThrottledAsync(
        IReadOnlyList<SymbolId> symbolIds,
        int batchSize = 50,
        int gapMs = 25)
    {
        if (symbolIds.Count == 0)
            return;

        if (batchSize <= 0)
            batchSize = 50;

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return;

        for (var batchStart = 0; batchStart < symbolIds.Count; batchStart += batchSize)
        {
            var end = Math.Min(batchStart + batchSize, symbolIds.Count);
            for (var index = batchStart; index < end; index++)
                client.MarketData.SubscribeToSymbol(symbolIds[index]);

            if (end < symbolIds.Count)
                await Task.Delay(gapMs);
        }
    }

    /// <summary>
    /// Builds rows for listed instruments that have none, enriching them on the thread pool, and
    /// adds them in one AddRange at Send priority. Unlike LoadInitialSymbolStateAsync, it does not
    /// enrich rows that already exist.
    /// </summary>
    private async Task LoadInitialSymbolStateBatchAsync()
    {
        var sw = Stopwatch.StartNew();

        if (_displayList == null)
            return;

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return;

        var result = await client.MarketData.GetAllSymbolsAsync();
        if (result == null || !result.Success || result.Data == null)
            return;

        var symbols = result.Data as ICollection<Symbol> ?? result.Data.ToList();
        if (symbols.Count == 0)
            return;

        var displayListIds = new HashSet<SymbolId>(_displayList.Symbols.Select(s => s.SymbolId));

        var existingIds = new HashSet<SymbolId>(_byId.Keys);

        var newSymbols = await Task.Run(() =>
        {
            var list = new List<MarketSymbol>(symbols.Count);
            foreach (var symbol in symbols)
                if (displayListIds.Contains(symbol.Id) && !existingIds.Contains(symbol.Id))
                {
                    var marketSymbol = new MarketSymbol();
                    marketSymbol.SetValuesWithoutNotification(
                        symbol.Name,
                        symbol.Id,
                        symbol.Bid,
                        symbol.Ask,
                        symbol.High,
                        symbol.Low,
                        symbol.Digits,
                        symbol.ContractSize);
                    EnrichMarketSymbolFromApi(marketSymbol, symbol);
                    list.Add(marketSymbol);
                }

            return list;
        });

        if (newSymbols.Count == 0)
            return;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Filters again on the UI thread, because ticks may have created some of these rows
            // after the background build.
            var uiItems = newSymbols.Where(ms => !_byId.ContainsKey(ms.SymbolId)).ToList();
            if (uiItems.Count > 0)
            {
                foreach (var ms in uiItems)
                {
                    _byId[ms.SymbolId] = ms;
                }

                Symbols.AddRange(uiItems);
            }
        }, DispatcherPriority.Send);

        // Not awaited, and Parallel.ForEach calls the price tracker and chart service from several
        // threads at once.
        _ = Task.Run(() =>
        {
            Parallel.ForEach(newSymbols, ms =>
            {
                PriceTrackerService.UpdatePrice(ms.Symbol, ms.SymbolId, ms.Bid, ms.Ask, null);
                ChartDataService.AddTick(ms.Symbol, ms.Bid, 1, "bid");
            });
        });

        sw.Stop();
        Debug.WriteLine(
            $"[LoadInitialSymbolStateBatchAsync] {sw.ElapsedMilliseconds}ms for {newSymbols.Count} symbols");
    }

    /// <summary>
    /// Caches the theme colors, so tick handling and color resets read fields instead of calling
    /// the theme service per tick. StartTickProcessor subscribes this method to theme changes.
    /// </summary>
    private void RefreshCachedColors()
    {
        _cachedGreenColor = ThemeService.Instance.GetGreenColor();
        _cachedRedColor = ThemeService.Instance.GetRedColor();
        _cachedDefaultTextColor = ThemeService.Instance.GetDefaultTextColor();
    }

    /// <summary>
    /// Every 100 ms at Background priority, restores default colors on rows whose deadline has
    /// passed. Expired ids are collected and removed after each loop, including ids whose row no
    /// longer exists. A flash set at time t therefore ends on the first pass at or after its
    /// deadline, up to about 100 ms late plus dispatcher delay.
    /// </summary>
    private void InitializeColorResetTimer()
    {
        _colorResetTimer = new System.Timers.Timer(100);
        _colorResetTimer.Elapsed += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                var now = DateTime.UtcNow.Ticks;
                var defaultColor = _cachedDefaultTextColor;
                List<SymbolId>? toRemove = null;

                foreach (var (id, resetTicks) in _colorResetTimestamps)
                {
                    if (now < resetTicks) continue;
                    if (_byId.TryGetValue(id, out var ms))
                    {
                        ms.BidColor = defaultColor;
                        ms.AskColor = defaultColor;
                        ms.HighColor = defaultColor;
                        ms.LowColor = defaultColor;
                    }

                    (toRemove ??= new List<SymbolId>()).Add(id);
                }

                if (toRemove != null)
                {
                    foreach (var id in toRemove)
                        _colorResetTimestamps.Remove(id);
                }

                toRemove = null;
                foreach (var (id, resetTicks) in _iconResetTimestamps)
                {
                    if (now < resetTicks) continue;
                    if (_byId.TryGetValue(id, out var ms))
                    {
                        ms.SymbolIconBackground = DefaultIconBg;
                        ms.SymbolNameFlashBackground = "Transparent";
                    }

                    (toRemove ??= new List<SymbolId>()).Add(id);
                }

                if (toRemove != null)
                {
                    foreach (var id in toRemove)
                        _iconResetTimestamps.Remove(id);
                }
            }, DispatcherPriority.Background);
        };
        _colorResetTimer.Start();
    }

    /// <summary>
    /// Runs on the client's thread and does no UI work. The tick is only queued and counted.
    /// </summary>
    private void OnTickReceived(object? sender, MarketTickQuote tick)
    {
        _tickQueue.Enqueue(tick);
        Interlocked.Increment(ref _tickReceivedCount);
    }

    /// <summary>
    /// Theme colors are refreshed before the first drain can read them. The generation value
    /// captured here is passed to every timer callback. About 16 ms gives roughly 60 drains per
    /// second.
    /// </summary>
    private void StartTickProcessor()
    {
        RefreshCachedColors();
        InitializeColorResetTimer();
        ThemeService.Instance.ThemeChanged += RefreshCachedColors;

        var generation = Interlocked.Increment(ref _tickProcessorGeneration);
        _tickProcessorTimer = new System.Timers.Timer(16);
        _tickProcessorTimer.Elapsed += (_, _) => ProcessTickQueue(generation);
        _tickProcessorTimer.Start();
    }

    /// <summary>
    /// Runs on timer threads. It exits when its generation is outdated, when the queue is empty, or
    /// when a previous batch is still waiting on the UI thread. In that last case ticks keep piling
    /// up, and the next drain is more likely to be collapsed. latestTick is the last tick dequeued
    /// overall and drives the server clock, whether or not the batch is collapsed.
    /// </summary>
    private void ProcessTickQueue(int generation)
    {
        if (generation != Volatile.Read(ref _tickProcessorGeneration))
            return;

        CheckPauseWatchdog();

        if (_tickQueue.IsEmpty) return;

        // Acquires the gate atomically. Only one drain may be in flight until the UI thread
        // releases it.
        if (Interlocked.CompareExchange(ref _tickDrainInFlight, 1, 0) != 0)
            return;

        try
        {
            var batch = _tickBatchBuffer;
            batch.Clear();
            _coalescedTickBuffer.Clear();

            var drained = 0;
            var usedCoalesce = false;
            MarketTickQuote? latestTick = null;

            while (_tickQueue.TryDequeue(out var t))
            {
                drained++;
                latestTick = t;

                if (!usedCoalesce && drained <= MaxRawTicksPerUiBatch)
                {
                    batch.Add(t);
                    continue;
                }

                // On the first tick past the raw limit, the ticks gathered so far are moved into
                // the per-instrument dictionary, keeping the last one for each id. For example,
                // 700 queued ticks for 3 instruments become a snapshot of 3 ticks, with 697
                // counted as coalesced.
                if (!usedCoalesce)
                {
                    usedCoalesce = true;
                    foreach (var q in batch)
                        _coalescedTickBuffer[q.SymbolId] = q;
                    batch.Clear();
                }

                _coalescedTickBuffer[t.SymbolId] = t;
            }

            // The queue can be emptied between the IsEmpty check and the dequeue, for example by
            // StopTickProcessor. The gate is released here because nothing will be posted.
            if (drained == 0 || latestTick == null)
            {
                Interlocked.Exchange(ref _tickDrainInFlight, 0);
                return;
            }

            // An array copy is taken because both buffers are reused by the next drain while this
            // batch waits on the dispatcher.
            MarketTickQuote[] snapshot;
            if (usedCoalesce)
            {
                snapshot = _coalescedTickBuffer.Values.ToArray();
                var coalescedAway = drained - snapshot.Length;
                Interlocked.Add(ref _coalescedTickCount, coalescedAway);
                LogTickBacklogIfNeeded(drained, snapshot.Length, coalescedAway);
            }
            else
            {
                snapshot = batch.ToArray();
            }

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // A batch posted before StopTickProcessor ran is dropped here, so it cannot
                    // write into rows of a new session.
                    if (generation != Volatile.Read(ref _tickProcessorGeneration))
                        return;

                    ApplyTickBatch(snapshot, latestTick);
                    Interlocked.Add(ref _tickProcessedCount, snapshot.Length);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"ProcessTickQueue error: {ex.Message}");
                }
                finally
                {
                    // The gate is released only after the batch is applied, so the 16 ms timer
                    // never stacks batches on the dispatcher.
                    Interlocked.Exchange(ref _tickDrainInFlight, 0);
                }
            }, DispatcherPriority.Render);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ProcessTickQueue] Failed to schedule UI update: {ex.Message}");
            Interlocked.Exchange(ref _tickDrainInFlight, 0);
        }
    }

    /// <summary>
    /// For drains of at least 2000 ticks, stores the current time at most once every 10 seconds.
    /// For example, two large drains 4 s apart update the stored time only once.
    /// </summary>
    private void LogTickBacklogIfNeeded(int drained, int rendered, int coalesced)
    {
        if (drained < BacklogWarningThreshold)
            return;

        var now = DateTime.UtcNow.Ticks;
        var previous = Interlocked.Read(ref _lastBacklogWarningTicks);
        if (previous != 0 && now - previous < TimeSpan.TicksPerSecond * 10)
            return;

        Interlocked.Exchange(ref _lastBacklogWarningTicks, now);
    }
    
    /// <summary>
    /// The generation is bumped first, so pending timer callbacks and posted batches become no-ops.
    /// The gate is reset so a later StartTickProcessor can drain. The queue is emptied so ticks
    /// from this session cannot appear in the next one.
    /// </summary>
    private void StopTickProcessor()
    {
        Interlocked.Increment(ref _tickProcessorGeneration);
        Interlocked.Exchange(ref _tickDrainInFlight, 0);

        _tickProcessorTimer?.Stop();
        _tickProcessorTimer?.Dispose();
        _tickProcessorTimer = null;

        _colorResetTimer?.Stop();
        _colorResetTimer?.Dispose();
        _colorResetTimer = null;

        ThemeService.Instance.ThemeChanged -= RefreshCachedColors;

        while (_tickQueue.TryDequeue(out _))
        {
        }

        _tickBatchBuffer.Clear();
        _coalescedTickBuffer.Clear();
    }

    /// <summary>
    /// Runs on the UI thread. A paused batch is dropped whole. Each batch resets the server offset
    /// from the latest tick's timestamp, and the title changes only when the whole second changes.
    /// Each tick then takes one of several paths: ignored; forwarded only to charts; used to create
    /// a missing row; applied to an in-view row with notifications; or applied silently to an
    /// out-of-view row.
    /// </summary>
    private void ApplyTickBatch(MarketTickQuote[] ticks, MarketTickQuote latestTick)
    {
        if (_isPaused)
        {
            return;
        }

        var greenColor = _cachedGreenColor;

        var nowUtc = DateTime.UtcNow;
        var nowTicks = nowUtc.Ticks;

        if (latestTick.Timestamp != default)
        {
            var offset = latestTick.Timestamp - nowUtc;
            TimeZoneManager.Instance.SetServerTimeOffset(offset);
        }

        DateTime serverTime;
        if (!TimeZoneManager.Instance.HasGmtOffset())
            serverTime = latestTick.Timestamp != default
                ? latestTick.Timestamp
                : TimeZoneManager.Instance.GetCurrentServerTime();
        else
            serverTime = TimeZoneManager.Instance.GetCurrentGmtOffsetTime();

        // Truncates to the second. For example, 12:00:01.73 and 12:00:01.99 both give 12:00:01, so
        // the second batch leaves the title alone.
        var nowSecond = serverTime.Ticks - (serverTime.Ticks % TimeSpan.TicksPerSecond);
        if (nowSecond != _lastServerTimeSecondsTicks)
        {
            _lastServerTimeSecondsTicks = nowSecond;
            _lastServerTimeText = serverTime.ToString("HH:mm:ss");
            ServerTime = _lastServerTimeText;
            MarketWatchTitle = $"Market Watch - {_lastServerTimeText}";
        }

        string? cachedTimeText = null;
        long cachedTimeHundredths = 0;

        for (var i = 0; i < ticks.Length; i++)
        {
            var tick = ticks[i];

            // When the symbol cache holds any entries, ticks for ids it does not know are skipped.
            // An empty cache lets every tick through.
            if (_symbolCacheService.Count > 0)
                if (!_symbolCacheService.TryGetSymbolById(tick.SymbolId, out _))
                    continue;

            var isInViewport = _visibleIds.Contains(tick.SymbolId);
            var hasCharts = ChartViewModelRegistry.Instance.HasRegisteredCharts(tick.SymbolName);

            if (!isInViewport && !hasCharts)
                continue;

            // For an instrument that is not listed but has an open chart, the tick goes to charts
            // and the tick channel only, with no row. Digits come from the cache, or 5 when it has
            // no entry.
            if (!isInViewport && hasCharts)
            {
                var digits = 5;
                if (_symbolCacheService.TryGetSymbolById(tick.SymbolId, out var cachedSymbolData) &&
                    cachedSymbolData != null)
                    digits = cachedSymbolData.Digits;

                ChartViewModelRegistry.Instance.DispatchTick(
                    tick.SymbolName, tick.Bid, tick.Ask, digits,
                    tick.Timestamp != default ? tick.Timestamp : TimeZoneManager.Instance.GetCurrentServerTime());
                TickChannelService.Instance.PublishTick(tick.SymbolName, tick.Bid, tick.Ask);
                continue;
            }

            // A listed instrument can tick before its row exists. In that case the row is built
            // from the tick, and the catalog terms arrive later through EnrichMarketSymbolFromApi.
            if (!_byId.TryGetValue(tick.SymbolId, out var symbol))
            {
                var newSymbol = new MarketSymbol
                {
                    Symbol = tick.SymbolName,
                    SymbolId = tick.SymbolId,
                    Bid = tick.Bid,
                    Ask = tick.Ask,
                    High = tick.High,
                    Low = tick.Low,
                    TimeText = tick.Timestamp != default ? tick.Timestamp.ToString("HH:mm:ss:ff") : "",
                    TimeColor = greenColor,
                    LastTickReceivedUtc = nowUtc
                };
                if (_symbolCacheService.TryGetSymbolById(tick.SymbolId, out var cachedSymbol) &&
                    cachedSymbol != null)
                {
                    newSymbol.Digits = cachedSymbol.Digits;
                    newSymbol.ContractSize = cachedSymbol.ContractSize;
                }

                Symbols.Add(newSymbol);
                _byId[tick.SymbolId] = newSymbol;
                PriceTrackerService.UpdatePrice(newSymbol.Symbol, newSymbol.SymbolId, newSymbol.Bid, newSymbol.Ask, null);
                ChartDataService.AddTick(newSymbol.Symbol, newSymbol.Bid, 1, "bid");
                continue;
            }

            var inViewport = IsInViewport(tick.SymbolId);
            var priceChanged = false;

            // Rows created from ticks may hold too few digits. The cached digit count replaces
            // them when the row has 2 or fewer and the cache has more.
            if (symbol.Digits <= 2 && _symbolCacheService.TryGetSymbolById(tick.SymbolId, out var cachedSymDigit) && cachedSymDigit != null && cachedSymDigit.Digits > 2)
            {
                symbol.Digits = cachedSymDigit.Digits;
            }

            if (inViewport)
            {
                // BeginUpdate and EndUpdate bracket the fast setters below, so the row can publish
                // its changes together.
                symbol.BeginUpdate();

                if (tick.Timestamp != default)
                {
                    // 100,000 ticks is 10 ms, so this truncates to the hundredth of a second. For
                    // example, ticks at 12:00:01.123 and 12:00:01.128 share one formatted string,
                    // and ticks within the same hundredth reuse it across the batch.
                    var ticks100 = tick.Timestamp.Ticks;
                    var centiTicks = ticks100 - (ticks100 % 100000);
                    if (cachedTimeText == null || centiTicks != cachedTimeHundredths)
                    {
                        cachedTimeText = tick.Timestamp.ToString("HH:mm:ss:ff");
                        cachedTimeHundredths = centiTicks;
                    }

                    if (!string.Equals(symbol.TimeText, cachedTimeText, StringComparison.Ordinal))
                        symbol.SetTimeTextFast(cachedTimeText);
                }

                symbol.SetLastTickReceivedUtcFast(nowUtc);

                // Direction is taken before SetBidFast overwrites the old bid. For example,
                // 1.10000 to 1.10005 is up and sets the rising flash and direction 1. Each change
                // pushes the icon reset deadline 1 s ahead.
                if (tick.Bid != symbol.Bid)
                {
                    priceChanged = true;
                    var isUp = tick.Bid > symbol.Bid;
                    symbol.SetSymbolIconBackgroundFast(isUp ? "#22C55E" : "#EF4444");
                    symbol.SetSymbolNameFlashBackgroundFast(isUp ? "#3D22C55E" : "#3DEF4444");
                    symbol.SetPriceDirectionFast(isUp ? 1 : -1);
                    symbol.SetBidFast(tick.Bid);
                    symbol.SetLastFast(tick.Bid);
                    // A stored high or low of zero counts as unset, so the first tick always sets
                    // it.
                    if (symbol.BidHigh == 0 || tick.Bid > symbol.BidHigh)
                        symbol.SetBidHighFast(tick.Bid);
                    if (symbol.BidLow == 0 || tick.Bid < symbol.BidLow)
                        symbol.SetBidLowFast(tick.Bid);

                    _iconResetTimestamps[tick.SymbolId] = nowTicks + IconResetDelayTicks;
                }

                if (tick.Ask != symbol.Ask)
                {
                    priceChanged = true;
                    symbol.SetAskFast(tick.Ask);
                    if (symbol.AskHigh == 0 || tick.Ask > symbol.AskHigh)
                        symbol.SetAskHighFast(tick.Ask);
                    if (symbol.AskLow == 0 || tick.Ask < symbol.AskLow)
                        symbol.SetAskLowFast(tick.Ask);
                }

                // Session high and low are optional on a tick, and are applied only when present
                // and different.
                if (tick.High is not null && tick.High.Value != symbol.High)
                    symbol.SetHighFast(tick.High.Value);
                if (tick.Low is not null && tick.Low.Value != symbol.Low)
                    symbol.SetLowFast(tick.Low.Value);

                symbol.SetTimeColorFast(ActiveTimeColor);
                symbol.EndUpdate();
            }
            else
            {
                // Computed before the silent update, because afterwards the row's prices already
                // equal the tick's.
                priceChanged = tick.Bid != symbol.Bid || tick.Ask != symbol.Ask;

                symbol.UpdatePriceSilent(
                    tick.Bid,
                    tick.Ask,
                    tick.High,
                    tick.Low,
                    nowUtc);

                if (tick.Timestamp != default)
                    symbol.SetTimeTextSilent(tick.Timestamp.ToString("HH:mm:ss:ff"));

                symbol.SetTimeColorSilent(ActiveTimeColor);
            }

            // Only real price changes reach price tracking, charts and the tick channel, using the
            // row's values after the update.
            if (priceChanged)
            {
                PriceTrackerService.UpdatePrice(symbol.Symbol, symbol.SymbolId, symbol.Bid, symbol.Ask, null);
                ChartDataService.AddTick(symbol.Symbol, symbol.Bid, 1, "bid");

                ChartViewModelRegistry.Instance.DispatchTick(
                    symbol.Symbol, symbol.Bid, symbol.Ask, symbol.Digits,
                    tick.Timestamp != default ? tick.Timestamp : TimeZoneManager.Instance.GetCurrentServerTime());
                TickChannelService.Instance.PublishTick(symbol.Symbol, symbol.Bid, symbol.Ask);
            }
        }
    }

    #region Viewport Management

    /// <summary>
    /// Takes an inclusive index range, skipping negative indexes and stopping at the end of
    /// Symbols. Rows newly in view get ForceRefreshAllProperties, which pushes values written
    /// silently while they were off screen. For example, moving from rows 10–29 to 15–34 refreshes
    /// only rows 30–34.
    /// </summary>
    public void UpdateViewportVisibility(int firstVisibleIndex, int lastVisibleIndex)
    {
        _viewportFirstIndex = firstVisibleIndex;
        _viewportLastIndex = lastVisibleIndex;
        _viewportTrackingActive = true;

        var newVisibleIds = new HashSet<SymbolId>();
        for (var i = firstVisibleIndex; i <= lastVisibleIndex && i < Symbols.Count; i++)
        {
            if (i >= 0) newVisibleIds.Add(Symbols[i].SymbolId);
        }

        var searchQueue = new List<MarketSymbol>();
        foreach (var id in newVisibleIds)
        {
            if (_viewportVisibleSymbolIds.Contains(id)) continue;
            if (_byId.TryGetValue(id, out var ms))
                searchQueue.Add(ms);
        }

        _viewportVisibleSymbolIds.Clear();
        foreach (var id in newVisibleIds)
            _viewportVisibleSymbolIds.Add(id);

        foreach (var ms in searchQueue)
            ms.ForceRefreshAllProperties();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool IsInViewport(SymbolId symbolId)
    {
        if (!_viewportTrackingActive)
            return true;
        return _viewportVisibleSymbolIds.Contains(symbolId);
    }

    /// <summary>
    /// Rebuilds the listed-id set from the display list and refreshes the count text. A null list
    /// leaves the set empty, so ApplyTickBatch then ignores every tick that has no open chart.
    /// </summary>
    private void RebuildVisibleIds()
    {
        _visibleIds.Clear();
        if (_displayList?.Symbols == null) return;
        foreach (var cfg in _displayList.Symbols) _visibleIds.Add(cfg.SymbolId);
        UpdateSymbolCounts();
    }

    #endregion

    #region UI Updates

    /// <summary>
    /// Skipped when no user is authenticated. The text is built on the calling thread from both
    /// counts and posted to the UI thread. For example, 12 listed out of 850 gives "12/850".
    /// </summary>
    private void UpdateSymbolCounts()
    {
        if (!AuthenticationService.Instance.IsAuthenticated)
            return;

        try
        {
            var shownCount = _displayList?.Symbols.Count ?? 0;
            var totalCount = _allApiSymbols.Count;

            var text = $"{shownCount}/{totalCount}";

            Dispatcher.UIThread.Post(() => { SymbolCountText = text; }, DispatcherPriority.Background);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// After 500 ms, sets the named color property to the theme's default text color on the UI
    /// thread. Names not in the switch change nothing.
    /// </summary>
    private async Task ResetColorAsync(MarketSymbol symbol, string propertyName)
    {
        await Task.Delay(500);

        Dispatcher.UIThread.Post(() =>
        {
            var normalColor = ThemeService.Instance.GetDefaultTextColor();
            switch (propertyName)
            {
                case nameof(symbol.AskColor):
                    symbol.AskColor = normalColor;
                    break;
                case nameof(symbol.BidColor):
                    symbol.BidColor = normalColor;
                    break;
                case nameof(symbol.HighColor):
                    symbol.HighColor = normalColor;
                    break;
                case nameof(symbol.LowColor):
                    symbol.LowColor = normalColor;
                    break;
            }
        });
    }

    /// <summary>
    /// After 1 s, restores the default icon background on the UI thread.
    /// </summary>
    private async Task ResetIconColorAsync(MarketSymbol symbol)
    {
        await Task.Delay(1000);

        Dispatcher.UIThread.Post(() => { symbol.SymbolIconBackground = DefaultIconBg; });
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// The session event is unhooked before stopping, so a login arriving during disposal cannot
    /// restart the processor. DisconnectAsync is not awaited, so its UI-thread clearing may finish
    /// after Dispose returns.
    /// </summary>
    public void Dispose()
    {
        AuthenticationService.Instance.OnAuthenticationChanged -= OnAuthenticationChanged;

        StopTickProcessor();

        _serverTimeTimer?.Stop();
        _serverTimeTimer?.Dispose();

        _staleTickTimer?.Stop();
        _staleTickTimer?.Dispose();

        _liveTimeTimer?.Stop();
        _liveTimeTimer?.Dispose();

        DisconnectAsync();
    }

    #endregion

    #region Property Changes

    /// <summary>
    /// While a debounce is pending, further changes are ignored rather than restarting the wait.
    /// For example, toggles at 0 ms and 300 ms produce one ColumnsChanged about 1000 ms after the
    /// first. The one-shot timer posts to the UI thread, and the flag is cleared in finally there,
    /// or at once if posting throws.
    /// </summary>
    partial void OnAutoArrangeChanged(bool value)
    {
        if (_isUpdatingColumns)
            return;

        _isUpdatingColumns = true;
        _autoArrangeDebounceTimer?.Dispose();
        _autoArrangeDebounceTimer = new Timer(_ =>
        {
            try
            {
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        ColumnsChanged?.Invoke();
                    }
                    finally
                    {
                        _isUpdatingColumns = false;
                    }
                }, DispatcherPriority.Background);
            }
            catch
            {
                _isUpdatingColumns = false;
            }
        }, null, 1000, Timeout.Infinite);
    }

    partial void OnSearchSymbolInputChanged(string value)
    {
        UpdateSearchSuggestions(value);
    }

    /// <summary>
    /// Sets both options, and each IsChecked change raises ColumnsChanged through its wired
    /// handler, so one toggle can raise the event twice.
    /// </summary>
    partial void OnShowHighLowChanged(bool value)
    {
        var highOption = ColumnOptions.FirstOrDefault(o => o.Key == MarketWatchColumn.High);
        var lowOption = ColumnOptions.FirstOrDefault(o => o.Key == MarketWatchColumn.Low);
        if (highOption != null)
            highOption.IsChecked = value;
        if (lowOption != null)
            lowOption.IsChecked = value;
    }

    /// <summary>
    /// The Time option's own handler raises ColumnsChanged when its value actually changes.
    /// </summary>
    partial void OnShowTimeChanged(bool value)
    {
        var timeOption = ColumnOptions.FirstOrDefault(o => o.Key == MarketWatchColumn.Time);
        if (timeOption != null)
            timeOption.IsChecked = value;
    }

    #endregion
}
