/*
 * Holds the candle series and live price state for one chart view and keeps it in step with a
 * ChartDataService, toolbar timeframe actions and incoming ticks. InitializeBridgeConnection
 * subscribes to the data service's reload events, AttachChart links a StockChart through a weak
 * reference and restores saved viewport state, and LoadCandles turns raw OHLC data into the
 * filtered Candles collection. ApplyRealTick then extends the last candle or starts a new one.
 * Instances register in a static list so only one chart at a time is active and reacts to toolbar
 * actions. The _suppressStateSave flag keeps programmatic reloads from saving viewport changes,
 * and Dispose detaches every subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Domain.Models;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.StockModels;
using GARVARIA.UI.Views.ToolWindow.Chart;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Chart;

public partial class StockChartViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Guards _allInstances and the cross-instance writes to _isActiveChart done in the
    /// IsActiveChart setter.
    /// </summary>
    private static readonly object _activeChartLock = new();
    /// <summary>
    /// Weak references, so the registry itself does not keep view models alive; dead entries are
    /// pruned in the IsActiveChart setter and in Dispose.
    /// </summary>
    private static readonly List<WeakReference<StockChartViewModel>> _allInstances = new();

    /// <summary>
    /// The constructor subscribes to this shared bridge, so the bridge holds a delegate to this
    /// instance until Dispose removes it.
    /// </summary>
    private readonly IChartToolbarBridge _bridge;
    /// <summary>
    /// Length of one candle in milliseconds, derived from Interval by GetIntervalMs; int.MaxValue
    /// marks the monthly interval, which turns off bucket rollover in ApplyRealTick.
    /// </summary>
    private int _candleIntervalMs;
    private ChartDataService _chartDataService;
    /// <summary>
    /// Working copy of the newest candle that ticks update; each update is mirrored into
    /// Candles[^1].
    /// </summary>
    private Candle _currentCandle;
    private long _currentCandleTime;
    private double _currentPrice;
    /// <summary>
    /// Once true, LoadCandles no longer applies _pendingUserState on its own.
    /// </summary>
    private bool _initialStateApplied;
    private bool _isActiveChart;
    /// <summary>
    /// Reentrancy guard so only one load-more-history request runs at a time.
    /// </summary>
    private bool _isLoadingMoreHistory;
    [ObservableProperty] private bool _isStreaming;
    [ObservableProperty] private bool _isWaitingUpdate;
    [ObservableProperty] private bool _isNoAccess;
    [ObservableProperty] private double _lastAsk;
    [ObservableProperty] private double _lastPrice;
    /// <summary>
    /// Weak, so this view model does not keep the chart view alive.
    /// </summary>
    private WeakReference<StockChart>? _chartRef;
    /// <summary>
    /// Viewport state to apply after the next load. It comes from the saved-state service, from a
    /// capture taken just before a reload, or from the latest user viewport change.
    /// </summary>
    private ChartUserState _pendingUserState;
    /// <summary>
    /// Set by DisableSavedViewStateRestore; makes AttachChart skip loading saved state.
    /// </summary>
    private bool _skipSavedViewStateRestore;
    [ObservableProperty] private double _priceChange;
    /// <summary>
    /// True while candles or state are applied by code, so OnChartViewportChanged ignores the
    /// resulting viewport events instead of saving them as user choices.
    /// </summary>
    private bool _suppressStateSave;
    private SymbolId _symbolId;
    /// <summary>
    /// Bumped for each timeframe change; an async completion whose id no longer matches is stale,
    /// and it neither applies data nor reverts the period.
    /// </summary>
    private int _timeframeRequestId;

    /// <summary>
    /// Numeric period code (ChangeInterval maps "1m" to 1 up to "1mn" to 9) used as the key for
    /// GetChartData and for filtering data service events.
    /// </summary>
    public int CurrentPeriod { get; private set; } = 1;

    /// <summary>
    /// Registers the instance and subscribes to the toolbar bridge; Dispose must be called to undo
    /// both.
    /// </summary>
    public StockChartViewModel(string symbol = "EURUSD", string interval = "1m")
    {
        Symbol = symbol;
        Interval = interval;
        _candleIntervalMs = GetIntervalMs(interval);

        _bridge = ChartToolbarBridge.Instance;
        _bridge.OnToolbarAction += HandleToolbarAction;

        lock (_activeChartLock)
        {
            _allInstances.Add(new WeakReference<StockChartViewModel>(this));
        }
    }

    /// <summary>
    /// loadExternalData is not used; this simply delegates to the two-argument constructor.
    /// </summary>
    public StockChartViewModel(string symbol, string interval, bool loadExternalData)
        : this(symbol, interval) { }

    /// <summary>
    /// Only becoming active has a side effect. The setter then clears the flag on every other live
    /// instance through the field, with no change notification, and deactivating one chart leaves
    /// the others untouched.
    /// </summary>
    public bool IsActiveChart
    {
        get => _isActiveChart;
        set
        {
            if (_isActiveChart == value) return;
            _isActiveChart = value;

            if (value)
            {
                lock (_activeChartLock)
                {
                    // Walks backwards so RemoveAt does not shift entries that are still to be
                    // visited.
                    for (var i = _allInstances.Count - 1; i >= 0; i--)
                    {
                        if (!_allInstances[i].TryGetTarget(out var instance))
                        {
                            _allInstances.RemoveAt(i);
                            continue;
                        }
                        if (!ReferenceEquals(instance, this) && instance._isActiveChart)
                            instance._isActiveChart = false;
                    }
                }
            }
        }
    }

    public SymbolId SymbolId => _symbolId;

    #region Cleanup & Bridge

    /// <summary>
    /// Unsubscribes from the bridge, the data service and the attached chart, then removes this
    /// instance and any collected ones from the registry.
    /// </summary>
    public void Dispose()
    {
        _bridge.OnToolbarAction -= HandleToolbarAction;

        if (_chartDataService != null)
        {
            _chartDataService.CandlesRefreshed -= OnDataServiceCandlesRefreshed;
            _chartDataService.InitialLoadCompleted -= OnDataServiceInitialLoadCompleted;
        }

        if (_chartRef != null && _chartRef.TryGetTarget(out var chart))
        {
            chart.ViewportChanged -= OnChartViewportChanged;
            chart.LoadMoreHistoryRequested -= OnLoadMoreHistoryRequested;
        }

        lock (_activeChartLock)
        {
            for (var i = _allInstances.Count - 1; i >= 0; i--)
            {
                if (!_allInstances[i].TryGetTarget(out var instance) || ReferenceEquals(instance, this))
                    _allInstances.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Must run before timeframe changes, history loading or forced reloads do anything; those all
    /// return early while _chartDataService is null or the symbol id is invalid. The old service's
    /// handlers are removed first, so reconnecting does not leave two services driving this chart.
    /// </summary>
    public void InitializeBridgeConnection(ChartDataService chartDataService, SymbolId symbolId, int period)
    {
        if (_chartDataService != null)
        {
            _chartDataService.CandlesRefreshed -= OnDataServiceCandlesRefreshed;
            _chartDataService.InitialLoadCompleted -= OnDataServiceInitialLoadCompleted;
        }

        _chartDataService = chartDataService;
        _symbolId = symbolId;
        CurrentPeriod = period;

        _chartDataService.CandlesRefreshed += OnDataServiceCandlesRefreshed;
        _chartDataService.InitialLoadCompleted += OnDataServiceInitialLoadCompleted;
    }

    /// <summary>
    /// Matches events by period and by symbol name (case-insensitive), not by the symbolId
    /// argument. It reads the data on the calling thread, posts the reload to the UI thread and
    /// swallows any exception.
    /// </summary>
    private void OnDataServiceCandlesRefreshed(SymbolId symbolId, string symbolName, int period)
    {
        try
        {
            if (period != CurrentPeriod)
                return;

            if (!string.Equals(symbolName, Symbol, StringComparison.OrdinalIgnoreCase))
                return;

            if (_chartDataService == null)
                return;

            var ohlcData = _chartDataService.GetChartData(Symbol, CurrentPeriod);
            if (ohlcData == null || ohlcData.Count == 0)
                return;

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                ReloadCandlesPreservingUserView(ohlcData);
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Same filtering as CandlesRefreshed, but after the reload it also forces a chart redraw.
    /// </summary>
    private void OnDataServiceInitialLoadCompleted(SymbolId symbolId, string symbolName, int period)
    {
        try
        {
            if (period != CurrentPeriod)
                return;

            if (!string.Equals(symbolName, Symbol, StringComparison.OrdinalIgnoreCase))
                return;

            if (_chartDataService == null)
                return;

            var ohlcData = _chartDataService.GetChartData(Symbol, CurrentPeriod);
            if (ohlcData == null || ohlcData.Count == 0)
                return;

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                ReloadCandlesPreservingUserView(ohlcData);

                if (_chartRef != null && _chartRef.TryGetTarget(out var chart))
                    chart.Refresh();
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Captures the chart's current viewport before replacing candles so the user's zoom and scroll
    /// survive the reload. If the capture returns null, the previous pending state is used instead.
    /// BeginPreserveView must come before LoadCandles.
    /// </summary>
    private void ReloadCandlesPreservingUserView(List<OHLCData> ohlcData)
    {
        StockChart chart = null;

        if (_chartRef != null && _chartRef.TryGetTarget(out var c))
        {
            chart = c;
            var earlyState = chart.CaptureUserState();
            if (earlyState != null)
                _pendingUserState = earlyState;

            chart.BeginPreserveView();
        }

        try
        {
            // Set before LoadCandles and cleared in finally, so viewport events raised by the
            // reload or by ApplyUserState are not persisted, even if loading throws.
            _suppressStateSave = true;
            LoadCandles(ohlcData);

            if (chart != null && _pendingUserState != null)
                chart.ApplyUserState(_pendingUserState);
        }
        finally
        {
            _suppressStateSave = false;
        }
    }

    /// <summary>
    /// Ignores actions that map to no period (negative), charts that are not active, the period
    /// already shown, and charts without a connected data service. The switch runs fire-and-forget.
    /// </summary>
    private void HandleToolbarAction(object sender, ChartToolbarEventArgs e)
    {
        var newPeriod = TimeframeRegistry.GetPeriodFromAction(e.Action);
        if (newPeriod < 0) return;

        if (!_isActiveChart)
            return;

        if (CurrentPeriod == newPeriod)
            return;

        if (_chartDataService == null || !_symbolId.IsValid)
            return;

        _ = ChangeTimeframeAsync(newPeriod);
    }

    /// <summary>
    /// Saves the current viewport and switches period and interval optimistically. It then loads
    /// 500 candles and, if this is still the latest request, applies them on the UI thread and
    /// raises OnTimeframeChanged. A failed or empty load reverts to the old period.
    /// </summary>
    private async Task ChangeTimeframeAsync(int newPeriod)
    {
        var oldPeriod = CurrentPeriod;
        if (oldPeriod == newPeriod)
            return;

        // Example: two quick switches get ids 1 and 2; when load 1 finishes, 1 != 2, so it returns
        // without touching CurrentPeriod or Candles.
        var requestId = ++_timeframeRequestId;

        if (_chartRef != null && _chartRef.TryGetTarget(out var chart))
        {
            var state = chart.CaptureUserState();
            if (state != null)
                ChartUserStateService.Instance.SaveDebounced(Symbol, state);
        }
        // Lifted in the finally block only by the latest request, so a superseded request cannot
        // re-enable saving while a newer switch is still loading.
        _suppressStateSave = true;

        try
        {
            try
            {
                // Set before the await so that data service events for the new period pass the
                // period filter and events for the old one are dropped.
                CurrentPeriod = newPeriod;
                var newInterval = PeriodToIntervalString(newPeriod);
                Interval = newInterval;
                _candleIntervalMs = GetIntervalMs(newInterval);

                var loaded = await _chartDataService.LoadLastCandlesAsync(
                    _symbolId, Symbol, newPeriod, 500, false);

                if (requestId != _timeframeRequestId)
                    return;

                if (loaded)
                {
                    var ohlcData = _chartDataService.GetChartData(Symbol, newPeriod);
                    if (ohlcData != null && ohlcData.Count > 0)
                    {
                        var savedState = ChartUserStateService.Instance.Get(Symbol);
                        _pendingUserState = savedState;

                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            ApplyTimeframeChangeOnUiThread(ohlcData, savedState);
                        });

                        OnTimeframeChanged?.Invoke(newPeriod);
                    }
                    else
                    {
                        // The load reported success but produced no data, so the old period,
                        // interval and candle length are restored.
                        CurrentPeriod = oldPeriod;
                        Interval = PeriodToIntervalString(oldPeriod);
                        _candleIntervalMs = GetIntervalMs(Interval);
                    }
                }
                else
                {
                    CurrentPeriod = oldPeriod;
                    Interval = PeriodToIntervalString(oldPeriod);
                    _candleIntervalMs = GetIntervalMs(Interval);
                }
            }
            catch (Exception)
            {
                // Reverts only if still the latest request, so an older failing switch cannot undo
                // a newer one.
                if (requestId == _timeframeRequestId)
                {
                    CurrentPeriod = oldPeriod;
                    Interval = PeriodToIntervalString(oldPeriod);
                    _candleIntervalMs = GetIntervalMs(Interval);
                }
            }
        }
        finally
        {
            if (requestId == _timeframeRequestId)
                _suppressStateSave = false;
        }
    }

    /// <summary>
    /// Must run on the UI thread. The view is only pinned and restored when saved state exists for
    /// the symbol; otherwise the chart keeps its default positioning for the new data.
    /// </summary>
    private void ApplyTimeframeChangeOnUiThread(List<OHLCData> ohlcData, ChartUserState newTfState)
    {
        StockChart chart = null;
        if (_chartRef != null && _chartRef.TryGetTarget(out var c))
            chart = c;

        if (chart != null && newTfState != null)
            chart.BeginPreserveView();

        LoadCandles(ohlcData);

        if (chart != null && newTfState != null)
            chart.ApplyUserState(newTfState);
    }

    /// <summary>
    /// Raised with the new period code after a successful switch and after
    /// ForceReloadCurrentIntervalAsync.
    /// </summary>
    public event Action<int> OnTimeframeChanged;

    /// <summary>
    /// Call before AttachChart or loading. Marking the initial state as applied also stops
    /// LoadCandles from restoring anything later.
    /// </summary>
    public void DisableSavedViewStateRestore()
    {
        _skipSavedViewStateRestore = true;
        _pendingUserState = null;
        _initialStateApplied = true;
    }

    #endregion

    #region Chart Attachment & User State

    /// <summary>
    /// Removing before adding keeps each handler attached once if the same chart is attached again.
    /// If candles are already loaded, saved state is applied now; otherwise LoadCandles applies it
    /// after the first load.
    /// </summary>
    public void AttachChart(StockChart chart)
    {
        if (chart == null) return;
        _chartRef = new WeakReference<StockChart>(chart);

        _pendingUserState = _skipSavedViewStateRestore
            ? null
            : ChartUserStateService.Instance.Get(Symbol);

        chart.ViewportChanged -= OnChartViewportChanged;
        chart.ViewportChanged += OnChartViewportChanged;

        chart.LoadMoreHistoryRequested -= OnLoadMoreHistoryRequested;
        chart.LoadMoreHistoryRequested += OnLoadMoreHistoryRequested;

        if (Candles.Count > 0 && _pendingUserState != null)
            ApplySavedStateToChart(chart);
    }

    /// <summary>
    /// async void event handler, so every exception is caught here. It fetches 500 older candles,
    /// then reloads the whole series on the UI thread and tells the chart how many candles were
    /// prepended so the visible range does not jump.
    /// </summary>
    private async void OnLoadMoreHistoryRequested()
    {
        try
        {
            if (_isLoadingMoreHistory) return;
            if (_chartDataService == null || !_symbolId.IsValid) return;
            if (Candles.Count == 0) return;
            _isLoadingMoreHistory = true;

            try
            {
                var currentPeriod = CurrentPeriod;
                // Taken before loading. Example: 500 shown and GetChartData now returns 800 gives
                // newRange 300 for BeginPreserveViewForPrepend.
                var existingCount = Candles.Count;

                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // the collection update below goes through the dispatcher.
                var refreshed = await _chartDataService
                    .LoadMoreCandlesAsync(_symbolId, Symbol, currentPeriod, 500)
                    .ConfigureAwait(false);

                if (refreshed.Count == 0) return;

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Discards the result if the timeframe changed while the history was loading.
                    if (CurrentPeriod != currentPeriod) return;
                    if (_chartDataService == null) return;

                    var ohlcData = _chartDataService.GetChartData(Symbol, currentPeriod);
                    if (ohlcData == null || ohlcData.Count <= existingCount) return;

                    var newRange = ohlcData.Count - existingCount;
                    if (newRange <= 0) return;

                    StockChart chart = null;
                    if (_chartRef != null && _chartRef.TryGetTarget(out var c))
                        chart = c;

                    chart?.BeginPreserveViewForPrepend(newRange);

                    _suppressStateSave = true;
                    try
                    {
                        LoadCandles(ohlcData);
                    }
                    finally
                    {
                        _suppressStateSave = false;
                    }
                });
            }
            finally
            {
                // Reset on every path, including the early return for an empty result.
                _isLoadingMoreHistory = false;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Saves the viewport after user-driven changes. Example: 300 candles with start 0 and end 300
    /// shows the whole series and is not saved, so a fit-all view does not overwrite a saved zoom.
    /// </summary>
    private void OnChartViewportChanged(int start, int end, double minPrice, double maxPrice)
    {
        if (_suppressStateSave) return;

        if (_chartRef == null || !_chartRef.TryGetTarget(out var chart))
            return;

        if (string.IsNullOrEmpty(Symbol) || chart.Candles.Count == 0)
            return;

        var totalCandles = chart.Candles.Count;
        if (start <= 0 && end >= totalCandles)
            return;

        var state = chart.CaptureUserState();
        if (state == null) return;

        _pendingUserState = state;
        ChartUserStateService.Instance.SaveDebounced(Symbol, state);
    }

    /// <summary>
    /// Saving is suppressed while applying, so the viewport event from ApplyUserState is not
    /// written back. Marks the initial restore as done.
    /// </summary>
    private void ApplySavedStateToChart(StockChart chart)
    {
        if (_pendingUserState == null) return;

        try
        {
            _suppressStateSave = true;
            chart.ApplyUserState(_pendingUserState);
            _initialStateApplied = true;
        }
        finally
        {
            _suppressStateSave = false;
        }
    }

    #endregion

    #region Statics & Conversions

    public static string PeriodToIntervalString(int period) =>
        TimeframeRegistry.GetIntervalString(period);

    public static string PeriodToLabel(int period) =>
        TimeframeRegistry.GetLabel(period);

    /// <summary>
    /// Example: "15m" gives 15*60*1000 = 900000 and "4h" gives 14400000. "1w" is 604800000, which
    /// still fits in an int. "1mn" returns the int.MaxValue marker. Empty or unrecognised strings
    /// fall back to one minute.
    /// </summary>
    private static int GetIntervalMs(string interval)
    {
        if (string.IsNullOrEmpty(interval))
            return 60 * 1000;

        if (interval == "1d")
            return 24 * 60 * 60 * 1000;

        if (interval == "1w")
            return 7 * 24 * 60 * 60 * 1000;

        if (interval == "1mn")
            return int.MaxValue;

        if (interval.EndsWith("m") && int.TryParse(interval[..^1], out var minutes))
            return minutes * 60 * 1000;

        if (interval.EndsWith("h") && int.TryParse(interval[..^1], out var hours))
            return hours * 60 * 60 * 1000;

        return 60 * 1000;
    }

    /// <summary>
    /// Floors to the start of the bucket: 125000 with a 60000 interval gives 120000. A non-positive
    /// interval returns the timestamp unchanged.
    /// </summary>
    private static long AlignToCandleStart(long timestampMs, long intervalMs)
    {
        if (intervalMs <= 0)
            return timestampMs;

        return timestampMs / intervalMs * intervalMs;
    }

    /// <summary>
    /// Falls back to one minute when the interval length is not positive.
    /// </summary>
    private long GetEffectiveIntervalMs() => _candleIntervalMs > 0 ? _candleIntervalMs : 60 * 1000;

    #endregion

    #region Commands

    [RelayCommand]
    public void StartStreaming()
    {
        IsStreaming = true;
    }

    [RelayCommand]
    public void StopStreaming()
    {
        IsStreaming = false;
    }

    [RelayCommand]
    public void ToggleStreaming()
    {
        if (IsStreaming)
            StopStreaming();
        else
            StartStreaming();
    }

    [ObservableProperty]
    private Models.ChartTheme _theme = Models.ChartTheme.Dark;

    [RelayCommand]
    public void SetDarkTheme() => Theme = Models.ChartTheme.Dark;

    [RelayCommand]
    public void SetLightTheme() => Theme = Models.ChartTheme.Light;

    /// <summary>
    /// Unknown strings map to period 1. With a connected data service and a different period, the
    /// async switch updates Interval itself. Otherwise only the Interval property changes and no
    /// data is reloaded; for example, "2m" while on period 1 just sets Interval to "2m".
    /// </summary>
    [RelayCommand]
    public void ChangeInterval(string newInterval)
    {
        var newPeriod = newInterval switch
        {
            "1m" => 1,
            "5m" => 2,
            "15m" => 3,
            "30m" => 4,
            "1h" => 5,
            "4h" => 6,
            "1d" => 7,
            "1w" => 8,
            "1mn" => 9,
            _ => 1
        };

        if (_chartDataService != null && _symbolId.IsValid && newPeriod != CurrentPeriod)
        {
            _ = ChangeTimeframeAsync(newPeriod);
            return;
        }

        Interval = newInterval;
    }

    /// <summary>
    /// Reloads the current period with the last flag set to true, keeps the user's view, and raises
    /// OnTimeframeChanged with the same period. It does not check _timeframeRequestId.
    /// </summary>
    public async Task ForceReloadCurrentIntervalAsync()
    {
        if (_chartDataService == null || !_symbolId.IsValid) return;

        var requestedPeriod = CurrentPeriod;
        var loaded = await _chartDataService.LoadLastCandlesAsync(
            _symbolId, Symbol, requestedPeriod, 500, true);
        if (!loaded) return;

        var ohlcData = _chartDataService.GetChartData(Symbol, requestedPeriod);
        if (ohlcData == null || ohlcData.Count == 0) return;

        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            ReloadCandlesPreservingUserView(ohlcData);
            OnTimeframeChanged?.Invoke(requestedPeriod);
        });
    }

    #endregion

    #region Candle Management & Ticks

    /// <summary>
    /// Replaces Candles with a new collection instead of mutating it, resets the tick state from
    /// the last candle, clears the waiting flag once data arrives, and applies pending user state
    /// only until the first successful restore.
    /// </summary>
    public void LoadCandles(List<OHLCData> ohlcData)
    {
        // When the symbol cache reports the symbol as unavailable, nothing is loaded and the chart
        // shows the no-access state.
        if (IsSymbolUnavailableOnCurrentServer())
        {
            IsNoAccess = true;
            IsWaitingUpdate = false;
            return;
        }

        IsNoAccess = false;

        // Captured before the collection is replaced, so only a load into an empty chart triggers
        // the extra Refresh.
        bool needsColorInit = Candles.Count == 0;

        var sanitized = SanitizeAndConvertCandles(ohlcData);
        Candles = new ObservableCollection<Candle>(sanitized);

        if (needsColorInit && sanitized.Count > 0 && _chartRef != null && _chartRef.TryGetTarget(out var chart))
            chart.Refresh();

        if (Candles.Count > 0)
        {
            _currentCandle = Candles[^1];
            _currentCandleTime = AlignToCandleStart(_currentCandle.Time, GetEffectiveIntervalMs());
            _currentPrice = _currentCandle.Close;
            LastPrice = _currentPrice;
        }

        if (IsWaitingUpdate && sanitized.Count > 0)
        {
            IsWaitingUpdate = false;
        }

        if (!_initialStateApplied && _pendingUserState != null && Candles.Count > 0)
        {
            if (_chartRef != null && _chartRef.TryGetTarget(out var c))
                ApplySavedStateToChart(c);
        }
    }

    /// <summary>
    /// Drops candles with a non-finite or non-positive price or with High below Low, widens High
    /// and Low to cover the body, sorts by time, keeps one candle per timestamp and, with 20 or
    /// more candles, removes price outliers. Example: O 1.10, C 1.12, H 1.11, L 1.09 becomes H
    /// 1.12.
    /// </summary>
    private static List<Candle> SanitizeAndConvertCandles(List<OHLCData> ohlcData)
    {
        var sanitized = new List<Candle>(ohlcData.Count);
        for (var i = 0; i < ohlcData.Count; i++)
        {
            var src = ohlcData[i];

            var dtOpen = src.Open;
            var dtHigh = src.High;
            var dtLow = src.Low;
            var dtClose = src.Close;

            if (!double.IsFinite(dtOpen) || (dtOpen <= 0) ||
                !double.IsFinite(dtHigh) || (dtHigh <= 0) ||
                !double.IsFinite(dtLow) || (dtLow <= 0) ||
                !double.IsFinite(dtClose) || (dtClose <= 0))
                continue;

            if (dtHigh < dtLow)
                continue;

            var bodyTop = dtOpen >= dtClose ? dtOpen : dtClose;
            var bodyBottom = dtOpen <= dtClose ? dtOpen : dtClose;

            if (dtHigh < bodyTop) dtHigh = bodyTop;
            if (dtLow > bodyBottom) dtLow = bodyBottom;

            // DateTimeOffset(DateTime) takes its offset from src.Time.Kind, so unspecified or
            // local times are converted as local time.
            sanitized.Add(new Candle(
                new DateTimeOffset(src.Time).ToUnixTimeMilliseconds(),
                dtOpen, dtHigh, dtLow, dtClose,
                src.Volume));
        }

        // Zero or one candle needs no sorting, deduplication or outlier check.
        if (sanitized.Count <= 1)
            return sanitized;

        sanitized.Sort((a, b) => a.Time.CompareTo(b.Time));

        var deduped = new List<Candle>(sanitized.Count);
        for (var i = 0; i < sanitized.Count; i++)
        {
            // Of several candles sharing a timestamp, the one that ends up last after sorting is
            // kept.
            if (deduped.Count > 0 && deduped[^1].Time == sanitized[i].Time)
            {
                deduped[^1] = sanitized[i];
                continue;
            }

            deduped.Add(sanitized[i]);
        }

        if (deduped.Count >= 20)
        {
            var closes = new double[deduped.Count];
            for (var i = 0; i < deduped.Count; i++)
                closes[i] = deduped[i].Close;

            Array.Sort(closes);
            // The middle element after sorting; for an even count this is the upper of the two
            // middle values.
            var median = closes[closes.Length / 2];

            if (median > 0)
            {
                // Any candle with a price outside half to double the median close is dropped.
                // Example: median 1.10 keeps prices from 0.55 to 2.20.
                var lowerBound = median * 0.5;
                var upperBound = median * 2.0;

                var filtered = new List<Candle>(deduped.Count);
                var outlierCount = 0;

                for (var i = 0; i < deduped.Count; i++)
                {
                    var c = deduped[i];
                    if (c.Open < lowerBound || c.Open > upperBound ||
                        c.High < lowerBound || c.High > upperBound ||
                        c.Low < lowerBound || c.Low > upperBound ||
                        c.Close < lowerBound || c.Close > upperBound)
                    {
                        outlierCount++;
                        continue;
                    }
                    filtered.Add(c);
                }

                // With no outliers the deduplicated list is returned as is.
                if (outlierCount > 0)
                    return filtered;
            }
        }

        return deduped;
    }

    /// <summary>
    /// Returns false when the service is missing, the cache is empty or the lookup throws, so
    /// unknown availability never blocks loading.
    /// </summary>
    private bool IsSymbolUnavailableOnCurrentServer()
    {
        try
        {
            var cache = App.Services?.GetService(typeof(SymbolCacheService)) as SymbolCacheService;
            if (cache == null)
                return false;

            if (cache.Count == 0)
                return false;

            return !cache.IsSymbolAvailable(Symbol);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Updates IsNoAccess from the symbol cache without reloading candles. It does nothing while
    /// the cache is missing or empty and sets properties only when they change.
    /// </summary>
    public void RefreshAvailabilityState()
    {
        SymbolCacheService cache = null;
        try
        {
            cache = App.Services?.GetService(typeof(SymbolCacheService)) as SymbolCacheService;
        }
        catch
        {
        }

        if (cache == null || cache.Count == 0)
            return;

        var isAvailable = cache.IsSymbolAvailable(Symbol);
        if (isAvailable)
        {
            if (IsNoAccess)
                IsNoAccess = false;
            return;
        }

        if (!IsNoAccess)
        {
            IsNoAccess = true;
            IsWaitingUpdate = false;
        }
    }

    /// <summary>
    /// Convenience overload that passes an ask of 0 and 5 digits.
    /// </summary>
    public void ApplyRealTick(double bid, DateTime tickTime)
    {
        ApplyRealTick(bid, 0, 5, tickTime);
    }

    /// <summary>
    /// An empty tick symbol or an empty chart symbol counts as a match; otherwise an exact match is
    /// tried first, then a match after MarketWatchPriceLookup.Normalize.
    /// </summary>
    private bool IsTickForThisSymbol(string tickSymbol)
    {
        if (string.IsNullOrEmpty(tickSymbol))
            return true;

        if (string.IsNullOrEmpty(Symbol))
            return true;

        if (string.Equals(tickSymbol, Symbol, StringComparison.Ordinal))
            return true;

        var normalizedTick = MarketWatchPriceLookup.Normalize(tickSymbol);
        var normalizedChart = MarketWatchPriceLookup.Normalize(Symbol);

        return string.Equals(normalizedTick, normalizedChart, StringComparison.Ordinal);
    }

    public void ApplyRealTick(double bid, double ask, int digits, DateTime tickTime)
    {
        ApplyRealTick(Symbol, bid, ask, digits, tickTime);
    }

    /// <summary>
    /// Ignored while waiting for data or without access. Bids that are not positive, or more than a
    /// factor of 2 away from the last close, are rejected: close 1.10 and bid 2.30 gives ratio
    /// 2.09. LastPrice, LastAsk and digits update even when there are no candles yet.
    /// </summary>
    public void ApplyRealTick(string tickSymbol, double bid, double ask, int digits, DateTime tickTime)
    {
        if (!IsTickForThisSymbol(tickSymbol))
            return;

        if (IsWaitingUpdate || IsNoAccess)
            return;

        if (bid <= 0)
            return;

        if (Candles.Count > 0 && _currentCandle.Close > 0)
        {
            var priceRatio = bid / _currentCandle.Close;
            if (priceRatio < 0.5 || priceRatio > 2.0)
                return;
        }

        _currentPrice = bid;
        LastPrice = _currentPrice;
        LastAsk = ask;
        SymbolDigits = digits;

        if (Candles.Count == 0) return;

        var isNewCandle = false;
        var intervalMs = GetEffectiveIntervalMs();

        // The monthly marker int.MaxValue skips rollover, so monthly candles only ever extend.
        if (intervalMs > 0 && intervalMs < int.MaxValue && _currentCandle.Time > 0)
        {
            long tickMs;
            try
            {
                tickMs = new DateTimeOffset(tickTime).ToUnixTimeMilliseconds();
            }
            catch
            {
                // With tickMs 0 the rollover test below cannot pass for a positive bucket time, so
                // the tick just updates the current candle.
                tickMs = 0;
            }

            var currentBucket = _currentCandle.Time;
            if (tickMs >= currentBucket + intervalMs)
            {
                // Skips empty intervals. Example: bucket 120000, interval 60000, tick 305000 gives
                // 3 steps and a new start of 300000, with no candles made for the gap.
                var stepsAhead = (tickMs - currentBucket) / intervalMs;
                var newBucketStart = currentBucket + stepsAhead * intervalMs;
                // The new candle opens at the previous close and its Volume counts ticks, starting
                // at 1.
                var open = _currentCandle.Close > 0 ? _currentCandle.Close : _currentPrice;

                _currentCandle = new Candle(
                    newBucketStart,
                    open,
                    Math.Max(open, _currentPrice),
                    Math.Min(open, _currentPrice),
                    _currentPrice,
                    1);

                isNewCandle = true;
            }
        }

        if (!isNewCandle)
        {
            // Same bucket: High and Low stretch to include the bid, Close becomes the bid and
            // Volume gains one tick.
            _currentCandle = _currentCandle with
            {
                High = Math.Max(_currentCandle.High, _currentPrice),
                Low = Math.Min(_currentCandle.Low, _currentPrice),
                Close = _currentPrice,
                Volume = _currentCandle.Volume + 1
            };
        }

        _currentCandleTime = _currentCandle.Time;

        var updatedCandle = _currentCandle;

        // The candle is computed on the calling thread, but the bound collection is changed only
        // on the UI thread; a local copy is captured for the posted delegate.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            ApplyTickToCollection(updatedCandle, isNewCandle);
        }
        else
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                ApplyTickToCollection(updatedCandle, isNewCandle);
            });
        }
    }

    /// <summary>
    /// If the last candle in the collection already has this bucket time or a later one, for
    /// example after a reload, it is overwritten instead of appended, so no duplicate bucket is
    /// added.
    /// </summary>
    private void ApplyTickToCollection(Candle candle, bool isNewCandle)
    {
        if (Candles.Count == 0) return;

        if (isNewCandle)
        {
            var lastInCollection = Candles[^1];
            if (lastInCollection.Time >= candle.Time)
            {
                Candles[^1] = candle;
            }
            else
            {
                Candles.Add(candle);
            }
        }
        else
        {
            Candles[^1] = candle;
        }
    }
    #endregion

    #region Observable Properties

    /// <summary>
    /// Replaced as a whole by LoadCandles, which raises a property change; ticks update it in
    /// place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Candle> _candles = new();

    [ObservableProperty]
    private string _interval = "1m";

    [ObservableProperty]
    private string _symbol = "EURUSD";

    /// <summary>
    /// Overwritten with the digits value of each tick that is applied.
    /// </summary>
    [ObservableProperty]
    private int _symbolDigits = 2;

    #endregion
}
