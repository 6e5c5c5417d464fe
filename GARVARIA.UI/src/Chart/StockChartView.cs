/*
 * Builds the layout of one chart view, binds the chart to its view model and starts an
 * asynchronous first load of candles. The first non-empty candle set restores the saved options,
 * indicators, alert lines and drawings, and from then on drawing edits request saves. Position and
 * pending-order events redraw the trade lines on the UI thread, and dragging or double-clicking
 * those lines sends the change back to trading. Toolbar actions arrive through a shared bridge and
 * are tried in order: fixed commands first, then drawing tools, then indicators. Dispose detaches
 * the view from the singletons that outlive it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Threading;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.Oscillators;
using GARVARIA.UI.Services;
using GARVARIA.UI.Views.ToolWindow.Chart;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Chart;

/// <summary>
/// One chart window's content: the StockChart "MainChart" with its oscillator panes below it,
/// driven by a StockChartViewModel that loads candles through ChartDataService and takes live ticks
/// from the tick registry. While it is the active chart it carries out the chart toolbar's and
/// menus' actions (chart type, zoom, drawing tools, indicators, scrolling).
/// </summary>
public partial class StockChartView : UserControl, IDisposable
{
    /// <summary>
    /// Number of most recent candles asked for on the first load; older history is not requested
    /// here.
    /// </summary>
    private const int InitialCandleCount = 500;

    /// <summary>
    /// Holds the oscillator panes and sits in the third row of the root grid. The pane manager adds
    /// panes into it and sizes it.
    /// </summary>
    private readonly Grid _oscillatorContainer = new();
    /// <summary>
    /// Maps each oscillator name to the Guid of its pane. Names compare ordinally, so "RSI" and
    /// "rsi" are separate keys. Adding a name that is already present reuses its pane.
    /// </summary>
    private readonly Dictionary<string, Guid> _paneIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared toolbar bridge. Every open chart receives the same actions from it, so this view must
    /// check that it is the active chart.
    /// </summary>
    private readonly ChartToolbarBridge _bridge = ChartToolbarBridge.Instance;
    /// <summary>
    /// Stays null until the first candles arrive. The drawing handlers use ?. so they do nothing
    /// before then.
    /// </summary>
    private StockChartDrawingAutoSaver? _drawingAutoSaver;
    /// <summary>
    /// Set on the first non-empty candle load, so later reloads (refresh, interval change) do not
    /// add the saved drawings a second time.
    /// </summary>
    private bool _drawingsLoaded;
    /// <summary>
    /// Checked by asynchronous and posted callbacks that may run after the view has been closed.
    /// </summary>
    private bool _disposed;

    public StockChartView(string chartId, string symbolName, SymbolId symbolId, int period)
    {
        ChartId = chartId;
        ViewModel = new StockChartViewModel(symbolName, StockChartViewModel.PeriodToIntervalString(period));
        // The bindings below name only a path, so they resolve against this DataContext, which the
        // chart inherits from the view.
        DataContext = ViewModel;

        StockChart = new StockChart { Name = "MainChart" };
        StockChart.Bind(StockChart.CandlesProperty, new Binding(nameof(StockChartViewModel.Candles)));
        StockChart.Bind(StockChart.SymbolProperty, new Binding(nameof(StockChartViewModel.Symbol)));
        StockChart.Bind(StockChart.IntervalProperty, new Binding(nameof(StockChartViewModel.Interval)));
        StockChart.Bind(StockChart.AskPriceProperty, new Binding(nameof(StockChartViewModel.LastAsk)));
        StockChart.Bind(StockChart.PriceDigitsProperty, new Binding(nameof(StockChartViewModel.SymbolDigits)));
        StockChart.Bind(StockChart.IsWaitingUpdateProperty, new Binding(nameof(StockChartViewModel.IsWaitingUpdate)));
        StockChart.Bind(StockChart.IsNoAccessProperty, new Binding(nameof(StockChartViewModel.IsNoAccess)));
        StockChart.Bind(StockChart.ChartThemeProperty, new Binding(nameof(StockChartViewModel.Theme)));
        StockChart.IndicatorService = App.Services?.GetService<GARVARIA.Application.Services.IndicatorService>();

        var toolbar = new ChartToolbar();
        toolbar.ScreenshotClicked += async (_, _) => await SaveScreenshotAsync();
        toolbar.SettingsClicked += (_, _) => OpenChartOptions();

        // Three rows: toolbar (Auto), chart (*), oscillator panes (Auto).
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        root.Children.Add(toolbar);
        // The chart sits at the origin of its own panel, so a picture of it (RenderTargetBitmap,
        // which keeps a visual's offset in its parent) starts at its top left corner.
        var chartPanel = new Panel { Children = { StockChart } };
        Grid.SetRow(chartPanel, 1);
        root.Children.Add(chartPanel);
        Grid.SetRow(_oscillatorContainer, 2);
        root.Children.Add(_oscillatorContainer);
        Content = root;

        var names = new NameScope();
        // A name scope of its own lets lookups of "MainChart" by name find this chart inside this
        // view.
        NameScope.SetNameScope(this, names);
        names.Register("MainChart", StockChart);

        // The manager receives the chart row and the pane row definitions so it can share the
        // height between them. It must exist before WireOscillators, which dereferences it with !.
        OscillatorPaneManager = new StockChartOscillatorPaneManager(_oscillatorContainer, root.RowDefinitions[1], root.RowDefinitions[2]);
        WireOscillators();

        IntegrationService = new ChartIntegrationService(StockChart, ViewModel);
        IntegrationService.RegisterWithTickRegistry(symbolName);

        ViewModel.AttachChart(StockChart);
        ViewModel.PropertyChanged += (_, e) =>
        {
            // An empty candle list does not count as loaded. OnCandlesLoaded itself runs its
            // restore work only once.
            if (e.PropertyName == nameof(StockChartViewModel.Candles) && ViewModel.Candles.Count > 0)
                OnCandlesLoaded();
        };

        StockChart.PositionLineDragCompleted += OnPositionLineDragCompleted;
        StockChart.PositionLineDoubleClicked += OnPositionLineDoubleClicked;
        StockChart.PositionLineRightClicked += OnPositionLineRightClicked;
        PositionLineService.Instance.PositionsUpdated += OnPositionsUpdated;
        PositionLineService.Instance.PendingOrdersUpdated += OnPendingOrdersUpdated;
        // Reads the current pending orders once at start-up, so the lines appear without waiting
        // for the first change event.
        OnPendingOrdersUpdated();

        StockChart.ContextRequested += OnChartMenuRequested;
        // A finished drawing ends the toolbars' drawing mode (unless keep-drawing is on).
        StockChart.DrawingManager.DrawingCompleted += () => _bridge.NotifyChartState(ChartState.DrawingCompleted);
        // A finished measurement ends crosshair mode: the toolbars' Cross button goes off, Cursor on.
        StockChart.CrosshairMeasureDeactivated += () =>
        {
            _bridge.NotifyChartState(ChartState.ModeChanged, new { Action = "MouseCrossHair", Enabled = false });
            _bridge.NotifyChartState(ChartState.ModeChanged, new { Action = "MouseCursor", Enabled = true });
        };

        _bridge.OnToolbarAction += OnToolbarAction;
        MdiChartService.Instance.ActiveWindowChanged += OnActiveWindowChanged;
        // Panes may take at most 60% of the view's height. Example: a 900 px high view leaves 540
        // px to share among the panes.
        SizeChanged += (_, e) => OscillatorPaneManager.SetAvailableHeight(e.NewSize.Height * 0.6);
        // A chart detached into its own window becomes the active chart when that window is.
        AttachedToVisualTree += (_, _) =>
        {
            // Applies only when this view is the whole content of a top-level Window, not when it
            // is hosted inside an MdiWindow.
            if (TopLevel.GetTopLevel(this) is Window window && ReferenceEquals(window.Content, this))
                window.Activated += (_, _) => ViewModel.IsActiveChart = true;
        };

        // Runs without being awaited. LoadAsync catches its own exceptions, because nothing here
        // would observe them.
        _ = LoadAsync(symbolId, period);
    }

    public string ChartId { get; }
    public StockChart StockChart { get; }
    public StockChartViewModel ViewModel { get; }
    public ChartIntegrationService? IntegrationService { get; private set; }
    public StockChartOscillatorPaneManager? OscillatorPaneManager { get; private set; }

    /// <summary>Loads the first candles of the symbol and period from the server through ChartDataService.</summary>
    private async Task LoadAsync(SymbolId symbolId, int period)
    {
        // Without the service nothing is loaded and the chart stays empty.
        var dataService = App.Services?.GetService<ChartDataService>();
        if (dataService == null)
            return;
        ViewModel.InitializeBridgeConnection(dataService, symbolId, period);
        // Shows the waiting state before the request starts.
        ViewModel.IsWaitingUpdate = true;
        // Prices keep the symbol's own decimals from the start; ticks keep them current.
        var symbol = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(symbolId);
        // A cached value of 0 or less leaves the view model's current digits unchanged.
        if (symbol != null && symbol.Digits > 0)
            ViewModel.SymbolDigits = symbol.Digits;
        try
        {
            var loaded = await dataService.LoadLastCandlesAsync(symbolId, ViewModel.Symbol, period, InitialCandleCount, false);
            // A failed load yields null, so the UI step below leaves the candles unchanged.
            var data = loaded ? dataService.GetChartData(ViewModel.Symbol, period) : null;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The view may have been disposed while the request was awaited.
                if (_disposed)
                    return;
                if (data != null && data.Count > 0)
                {
                    ViewModel.LoadCandles(data);
                    // Shows the newest candles after loading.
                    StockChart.ScrollToEnd();
                }
            });
        }
        catch (Exception ex)
        {
            // Load failures are only logged, and the waiting state set above is not cleared here.
            Console.WriteLine($"[StockChartView] Loading {ViewModel.Symbol} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The saved indicators and drawings are put back once, on the first candles: indicators are
    /// calculated on them and drawings are anchored to them.
    /// </summary>
    private void OnCandlesLoaded()
    {
        // Later candle changes return at once, so options, indicators, alert subscriptions and
        // drawings are restored exactly once.
        if (_drawingsLoaded)
            return;
        _drawingsLoaded = true;
        if (Services.ChartUserStateService.Instance.Get(ViewModel.Symbol)?.Options is { } savedOptions)
        {
            // The chart's current settings are read first and the saved ones are merged over them.
            // Settings missing from the saved state keep the chart's present values.
            var options = new ChartOptionsViewModel();
            options.LoadFromChart(StockChart, ViewModel);
            options.MergeFromState(savedOptions);
            options.ApplyToChart(StockChart, ViewModel);
        }
        // Indicator persistence is attached only now, once candles exist to calculate the
        // indicators on.
        StockChartIndicatorPersistence.Attach(this, ChartId);
        StockChart.AlertLineDragCompleted += OnAlertLineDragCompleted;
        if (App.Services?.GetService<ViewModels.AlertsViewModel>() is { } alertsList)
            alertsList.Alerts.CollectionChanged += OnAlertsListChanged;
        RefreshAlertLines();
        var manager = StockChart.DrawingManager;
        // The flag is raised around the loop that adds the stored drawings and lowered right after
        // it.
        manager.IsLoadingFromPersistence = true;
        foreach (var drawing in StockChartDrawingPersistenceService.Load(ChartId))
            manager.AddDrawing(drawing);
        manager.IsLoadingFromPersistence = false;
        // Candles is non-null here because this method runs only after a non-empty candle list
        // arrived.
        manager.RealignAllToCandles(StockChart.Candles!);
        StockChart.InvalidateVisual();
        // The saver is created after the stored drawings are already in place.
        _drawingAutoSaver = new StockChartDrawingAutoSaver(ChartId, StockChart);
        // Moving a drawing (pointer release) and deleting one (Delete/Backspace) change the saved set too.
        StockChart.AddHandler(PointerReleasedEvent, (_, _) =>
        {
            // A release with no drawing selected changes no drawing, so nothing is saved.
            if (StockChart.DrawingManager.SelectedDrawing != null)
                _drawingAutoSaver?.RequestSave();
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        StockChart.DrawingContextMenu.Closed += (_, _) => _drawingAutoSaver?.RequestSave();
        StockChart.AddHandler(KeyUpEvent, (_, e) =>
        {
            if (e.Key is Avalonia.Input.Key.Delete or Avalonia.Input.Key.Back)
                _drawingAutoSaver?.RequestSave();
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>The open positions of this chart's symbol as entry, SL and TP lines.</summary>
    private void OnPositionsUpdated()
    {
        if (_disposed)
            return;
        // Position events may come from another thread. The call reposts itself to the UI thread
        // and runs there, checking _disposed again.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(OnPositionsUpdated);
            return;
        }
        // Position lines and pending-order lines are built for this chart's symbol only, then set
        // together in one call, replacing the previous lines.
        var lines = PositionLineTrading.BuildLines(PositionLineService.Instance.Positions, ViewModel.Symbol, ViewModel.SymbolId);
        lines.AddRange(PositionLineTrading.BuildPendingLines(_pendingOrders, ViewModel.Symbol, ViewModel.SymbolId));
        StockChart.SetPositionLines(lines);
    }

    /// <summary>
    /// Replaced as a whole on each successful read, never changed in place. If a read fails, the
    /// last list is kept.
    /// </summary>
    private List<BriveTra.Core.Models.Trading.Orders.PendingOrder> _pendingOrders = new();

    /// <summary>The account's pending orders are read again when they change, then drawn with the positions.</summary>
    private async void OnPendingOrdersUpdated()
    {
        // async void event handler, so every failure has to be caught here.
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client != null)
            {
                var response = await client.Trading.GetAllPendingOrdersAsync();
                // If the response is unsuccessful or has no data, the previous list stays as it
                // is.
                if (response?.Success == true && response.Data != null)
                    _pendingOrders = response.Data.ToList();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[StockChartView] Reading pending orders failed: {ex.Message}");
        }
        // Redraws in every case, with the new orders or with the ones kept from before.
        OnPositionsUpdated();
    }

    private async void OnPositionLineDragCompleted(object? sender, PositionLineDragCompletedEventArgs e)
    {
        try
        {
            // A pending-order drag is applied as an order change only when the ticket is found in
            // the current list; otherwise the drag goes through the position path.
            var order = e.IsPendingOrder ? _pendingOrders.FirstOrDefault(o => o.Id.Value == e.Ticket) : null;
            bool applied = order != null
                ? await PositionLineTrading.ApplyPendingDragAsync(e, order)
                : await PositionLineTrading.ApplyDragAsync(e);
            // A pending change that was applied triggers a fresh read of the orders, which also
            // redraws. A change that was not applied redraws from the current data, moving the
            // dragged line back.
            if (order != null && applied)
                OnPendingOrdersUpdated();
            else if (!applied)
                OnPositionsUpdated();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[StockChartView] SL/TP change for #{e.Ticket} failed: {ex.Message}");
            // On error the lines are redrawn from the current data, so the line does not stay
            // where it was dropped.
            OnPositionsUpdated();
        }
    }

    private async void OnPositionLineDoubleClicked(object? sender, PositionLineDoubleClickedEventArgs e)
    {
        try
        {
            // Double-clicking a pending-order line does nothing; only position lines close the
            // position.
            if (!e.IsPendingOrder)
                await PositionLineTrading.CloseAsync(e.Ticket);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[StockChartView] Closing #{e.Ticket} failed: {ex.Message}");
        }
    }

    private void WireOscillators()
    {
        var panes = OscillatorPaneManager!;
        // A single-series oscillator gets the pane already mapped to its name, or a new Guid. The
        // id the manager returns is stored back in the map.
        StockChart.OscillatorAdded += (name, values, color) =>
        {
            _paneIds[name] = panes.AddOrUpdateOscillator(PaneId(name), name, values, color);
            SyncPanesToChart();
        };
        // Multi-series oscillators follow the same name-to-pane rule and carry levels and a zero
        // line as well.
        StockChart.MultiSeriesOscillatorAdded += (name, parameters, series, levels, zeroLine) =>
        {
            _paneIds[name] = panes.AddOrUpdateFullOscillator(PaneId(name), name, parameters, series, levels, zeroLine);
            SyncPanesToChart();
        };
        StockChart.OscillatorRemoved += name =>
        {
            // "ALL" is a special name that empties both the map and every pane.
            if (name == "ALL")
            {
                _paneIds.Clear();
                panes.ClearAll();
            }
            else if (_paneIds.Remove(name, out var id))
            {
                panes.RemoveOscillator(id);
            }
        };
        StockChart.IndicatorChanged += ApplyPaneVisuals;
        // When a pane is closed from its own UI, the name is found by reverse lookup. An unknown
        // id gives the default pair with a null key, and the method returns.
        panes.OscillatorClosed += id =>
        {
            var name = _paneIds.FirstOrDefault(kv => kv.Value == id).Key;
            if (name == null)
                return;
            _paneIds.Remove(name);
            // Removes the indicator from the chart as well, so chart and panes stay in step.
            StockChart.RemoveOscillatorInstanceByPaneName(name);
        };
        // Every viewport change copies the chart's visible X range to all panes.
        StockChart.ViewportChanged += (start, end, _, _) => panes.SynchronizeXAxis(start, end);
    }

    /// <summary>A new pane shows the same candles as the chart above it.</summary>
    private void SyncPanesToChart()
    {
        var (start, end) = StockChart.GetVisibleXRange();
        OscillatorPaneManager?.SynchronizeXAxis(start, end);
    }

    /// <summary>
    /// Example: the first "RSI" gets a fresh Guid; a later update of "RSI" finds the stored Guid
    /// and updates that same pane.
    /// </summary>
    private Guid PaneId(string name) => _paneIds.TryGetValue(name, out var id) ? id : Guid.NewGuid();

    private void ApplyPaneVisuals()
    {
        if (OscillatorPaneManager == null)
            return;
        // Each indicator snapshot is passed to the pane manager so pane visuals follow the chart's
        // indicator settings.
        foreach (var snapshot in StockChart.GetIndicatorSnapshot())
            OscillatorPaneManager.ApplyVisualizationFromSnapshot(snapshot);
    }

    private void OnActiveWindowChanged(object? sender, Controls.MdiWindow? window)
    {
        // Only ever sets the flag to true; this handler never clears it.
        if (window != null && ReferenceEquals(window.Content, this))
            ViewModel.IsActiveChart = true;
    }

    /// <summary>
    /// Toolbar and menu actions reach every chart; only the active one acts on them. Timeframe
    /// actions are handled by the view model itself.
    /// </summary>
    private void OnToolbarAction(object? sender, ChartToolbarEventArgs e)
    {
        // The active check runs before marshalling, so inactive charts never post work to the UI
        // thread.
        if (_disposed || !_bridge.IsActiveChart(this))
            return;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The posted call enters this method again and repeats the disposed and active checks
            // on the UI thread.
            Dispatcher.UIThread.Post(() => OnToolbarAction(sender, e));
            return;
        }
        try
        {
            // Only a true result triggers a redraw.
            if (HandleToolbarAction(e.Action))
                StockChart.InvalidateVisual();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[StockChartView] {e.Action} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns true when the chart changed and needs a redraw. Actions not matched here go on to
    /// the drawing tools, then to the indicators.
    /// </summary>
    private bool HandleToolbarAction(ChartToolbarAction action)
    {
        var chart = StockChart;
        switch (action)
        {
            case ChartToolbarAction.ZoomIn: chart.StepZoomIn(); return true;
            case ChartToolbarAction.ZoomOut: chart.StepZoomOut(); return true;
            // Resets the zoom step and scrolls back to the newest candle.
            case ChartToolbarAction.ZoomReset: chart.ResetZoomStep(); chart.ScrollToEnd(); return true;
            case ChartToolbarAction.CandlestickChart:
                // The plain series types reset PriceStyle to Standard, which also turns Heikin
                // Ashi off.
                chart.PriceStyle = PriceStyle.Standard; chart.SeriesType = SeriesType.Candle; return true;
            case ChartToolbarAction.BarChart:
                chart.PriceStyle = PriceStyle.Standard; chart.SeriesType = SeriesType.Bar; return true;
            case ChartToolbarAction.LineChart:
                chart.PriceStyle = PriceStyle.Standard; chart.SeriesType = SeriesType.Line; return true;
            case ChartToolbarAction.AreaChart:
                chart.PriceStyle = PriceStyle.Standard; chart.SeriesType = SeriesType.Area; return true;
            case ChartToolbarAction.HeikinAshiChart:
                // Heikin Ashi is drawn as candles with a different price style.
                chart.SeriesType = SeriesType.Candle; chart.PriceStyle = PriceStyle.HeikinAshi; return true;
            case ChartToolbarAction.Mouse:
            case ChartToolbarAction.EditMode:
                chart.DrawingManager.ResetMode(); return true;
            case ChartToolbarAction.Crosshair:
                // Toggles crosshair measuring from its current state.
                chart.SetCrosshairMeasureMode(!chart.IsCrosshairMeasureMode); return true;
            case ChartToolbarAction.ClearDrawings:
                chart.RemoveAllDrawings(); _drawingAutoSaver?.RequestSave(); return true;
            case ChartToolbarAction.RemoveReadings:
                chart.RemoveAllDrawings(); _drawingAutoSaver?.RequestSave(); return true;
            case ChartToolbarAction.AutoScroll:
            case ChartToolbarAction.StickyCandle:
                // Two actions share one toggle. Switching it on also jumps to the newest candle.
                chart.IsAutoScrollEnabled = !chart.IsAutoScrollEnabled;
                if (chart.IsAutoScrollEnabled) chart.ScrollToEnd();
                return true;
            case ChartToolbarAction.ChartShift:
            case ChartToolbarAction.StickyTick:
                // Toggles the shift and always scrolls to the end, whether it was switched on or
                // off.
                chart.IsChartShiftEnabled = !chart.IsChartShiftEnabled; chart.ScrollToEnd(); return true;
            case ChartToolbarAction.ShiftLeft:
                chart.ScrollToEnd(); return true;
            case ChartToolbarAction.DarvasBoxes: chart.ToggleDarvasBoxes(); return true;
            case ChartToolbarAction.NewPosition:
                TradingWindowManager.Instance.ShowNewTradeWindow(ViewModel.Symbol, ViewModel.SymbolId, ViewModel.LastPrice, ViewModel.LastAsk);
                // Only a trade window opens; the chart is not redrawn.
                return false;
            case ChartToolbarAction.NewOrder:
                TradingWindowManager.Instance.ShowPendingOrderWindow(ViewModel.Symbol, ViewModel.SymbolId, ViewModel.LastPrice, ViewModel.LastAsk);
                return false;
            case ChartToolbarAction.Refresh:
                // The reload runs without being awaited, and the redraw happens at once.
                _ = ViewModel.ForceReloadCurrentIntervalAsync(); return true;
        }

        if (DrawingModeFor(action) is { } mode)
        {
            var manager = chart.DrawingManager;
            // Choosing the active tool a second time turns drawing mode off.
            if (manager.CurrentMode == mode)
                manager.ResetMode();
            else
                manager.SetMode(mode);
            return true;
        }

        // Whatever is neither a command nor a drawing tool is treated as a possible indicator.
        return AddIndicator(action);
    }

    /// <summary>
    /// Maps a toolbar action to the drawing mode of the same name, or returns null when the action
    /// is not a drawing tool.
    /// </summary>
    private static ChartDrawingMode? DrawingModeFor(ChartToolbarAction action) => action switch
    {
        ChartToolbarAction.TrendLine => ChartDrawingMode.TrendLine,
        ChartToolbarAction.HorizontalLine => ChartDrawingMode.HorizontalLine,
        ChartToolbarAction.VerticalLine => ChartDrawingMode.VerticalLine,
        ChartToolbarAction.ArrowedLine => ChartDrawingMode.ArrowedLine,
        ChartToolbarAction.Ray => ChartDrawingMode.Ray,
        ChartToolbarAction.FibonacciRetracement => ChartDrawingMode.FibonacciRetracement,
        ChartToolbarAction.FibonacciProjection => ChartDrawingMode.FibonacciProjection,
        ChartToolbarAction.FibonacciChannel => ChartDrawingMode.FibonacciChannel,
        ChartToolbarAction.FibonacciFan => ChartDrawingMode.FibonacciFan,
        ChartToolbarAction.FreeHand => ChartDrawingMode.FreeHand,
        ChartToolbarAction.AddText => ChartDrawingMode.AddText,
        ChartToolbarAction.AddLabel => ChartDrawingMode.AddLabel,
        ChartToolbarAction.ChartMarker => ChartDrawingMode.ChartMarker,
        ChartToolbarAction.CycleLine => ChartDrawingMode.CycleLine,
        ChartToolbarAction.AndrewsPitchfork => ChartDrawingMode.AndrewsPitchfork,
        ChartToolbarAction.Ellipse => ChartDrawingMode.Ellipse,
        ChartToolbarAction.Triangle => ChartDrawingMode.Triangle,
        ChartToolbarAction.Rectangle => ChartDrawingMode.Rectangle,
        ChartToolbarAction.ElliottCorrectiveWave => ChartDrawingMode.ElliottCorrectiveWave,
        ChartToolbarAction.ElliottMotive => ChartDrawingMode.ElliottMotive,
        ChartToolbarAction.FibonacciArcs => ChartDrawingMode.FibonacciArcs,
        ChartToolbarAction.FibonacciTimeZone => ChartDrawingMode.FibonacciTimeZone,
        ChartToolbarAction.GannFan => ChartDrawingMode.GannFan,
        ChartToolbarAction.GannGrid => ChartDrawingMode.GannGrid,
        ChartToolbarAction.GannLine => ChartDrawingMode.GannLine,
        ChartToolbarAction.StandardDeviationChannel => ChartDrawingMode.StandardDeviationChannel,
        ChartToolbarAction.LinearRegressionChannel => ChartDrawingMode.LinearRegressionChannel,
        ChartToolbarAction.TrendlineByAngle => ChartDrawingMode.TrendlineByAngle,
        _ => null
    };

    /// <summary>
    /// The chart's own indicators for those it draws itself; every other indicator of the menus is
    /// calculated by the IndicatorService (the same type names the legacy chart uses).
    /// </summary>
    private bool AddIndicator(ChartToolbarAction action)
    {
        var chart = StockChart;
        switch (action)
        {
            case ChartToolbarAction.AddVolumes:
            case ChartToolbarAction.AddVolume: chart.AddVolume(); return true;
            // Moving average and RSI use period 14, CCI uses 14, and MACD uses 12, 26 and 9. The
            // other built-in indicators use the chart's own defaults.
            case ChartToolbarAction.AddMovingAverage: chart.AddSMA(14); return true;
            case ChartToolbarAction.AddBollingerBands: chart.AddBollingerBands(); return true;
            case ChartToolbarAction.AddRelativeStrengthIndex: chart.AddRSI(14); return true;
            case ChartToolbarAction.AddCommodityChannelIndex: chart.AddCCI(14); return true;
            case ChartToolbarAction.AddMACD: chart.AddMACD(12, 26, 9); return true;
            case ChartToolbarAction.AddAdaptiveMovingAverage: chart.AddAMA(); return true;
            case ChartToolbarAction.AddADX:
            case ChartToolbarAction.AddAverageDirectionalMovementIndex: chart.AddADX(); return true;
            case ChartToolbarAction.AddParabolicSAR: chart.AddParabolicSAR(); return true;
            case ChartToolbarAction.AddWilliamsPercentRange: chart.AddWilliamsR(); return true;
            case ChartToolbarAction.AddVariableIndexDynamicAverage: chart.AddVIDYA(); return true;
            case ChartToolbarAction.AddTripleExponentialMovingAverage: chart.AddTEMA(); return true;
            case ChartToolbarAction.AddTripleExponentialAverage: chart.AddTRIX(); return true;
            case ChartToolbarAction.AddDoubleExponentialMovingAverage: chart.AddDEMA(); return true;
            case ChartToolbarAction.AddEnvelopes: chart.AddEnvelopes(); return true;
            case ChartToolbarAction.AddFractalAdaptiveMovingAverage: chart.AddFrAMA(); return true;
            case ChartToolbarAction.AddIchimokuKinkoHyo: chart.AddIchimoku(); return true;
            case ChartToolbarAction.AddStandardDeviation: chart.AddStdDev(); return true;
            case ChartToolbarAction.AddAverageTrueRange: chart.AddATR(); return true;
            case ChartToolbarAction.AddBearsPower: chart.AddBearsPower(); return true;
            case ChartToolbarAction.AddBullsPower: chart.AddBullsPower(); return true;
            case ChartToolbarAction.AddChaikinOscillator: chart.AddChaikinOscillator(); return true;
            case ChartToolbarAction.AddDeMarker: chart.AddDeMarker(); return true;
            case ChartToolbarAction.AddForceIndex: chart.AddForceIndex(); return true;
            case ChartToolbarAction.AddMomentum: chart.AddMomentum(); return true;
            case ChartToolbarAction.AddMovingAverageOfOscillator: chart.AddOsMA(); return true;
            case ChartToolbarAction.AddRelativeVigorIndex: chart.AddRVI(); return true;
            case ChartToolbarAction.AddStochasticOscillator: chart.AddStochastic(); return true;
            case ChartToolbarAction.AddAccumulationDistribution: chart.AddAccumulationDistribution(); return true;
            case ChartToolbarAction.AddMoneyFlowIndex: chart.AddMFI(); return true;
            case ChartToolbarAction.AddOnBalanceVolume: chart.AddOBV(); return true;
            case ChartToolbarAction.AddAcceleratorOscillator: chart.AddAcceleratorOscillator(); return true;
            case ChartToolbarAction.AddAlligator: chart.AddAlligator(); return true;
            case ChartToolbarAction.AddAwesomeOscillator: chart.AddAwesomeOscillator(); return true;
            case ChartToolbarAction.AddFractals: chart.AddFractals(); return true;
            case ChartToolbarAction.AddGatorOscillator: chart.AddGatorOscillator(); return true;
            case ChartToolbarAction.AddMarketFacilitationIndex: chart.AddMarketFacilitationIndex(); return true;
            case ChartToolbarAction.AddPriceROC: chart.AddPriceROC(); return true;
            case ChartToolbarAction.AddAroon: chart.AddAroon(); return true;
            case ChartToolbarAction.AddAroonOscillator: chart.AddAroonOscillator(); return true;
            case ChartToolbarAction.AddChaikinVolatility: chart.AddChaikinVolatility(); return true;
            case ChartToolbarAction.AddWilliamsAccumulationDistribution: chart.AddWilliamsAccumulationDistribution(); return true;
        }

        // The indicator type is the enum name without its "Add" prefix; names without that prefix
        // are not indicators and give false.
        var name = action.ToString();
        if (!name.StartsWith("Add", StringComparison.Ordinal))
            return false;
        // Example: AddFoo becomes "Foo". The Wilder ADX action is mapped to "ADXW" instead of the
        // name after its prefix.
        var type = action switch
        {
            ChartToolbarAction.AddAverageDirectionalMovementIndexWilder => "ADXW",
            _ => name.Substring(3)
        };
        // The result decides whether the chart is redrawn.
        return chart.AddRegisteredIndicator(type, chart.IndicatorService);
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
            return;
        // Set first, so callbacks that were already posted or awaited stop at their _disposed
        // checks.
        _disposed = true;
        // These sources are singletons that outlive the view; unsubscribing lets the view be
        // collected and stops its handlers from running.
        _bridge.OnToolbarAction -= OnToolbarAction;
        PositionLineService.Instance.PositionsUpdated -= OnPositionsUpdated;
        PositionLineService.Instance.PendingOrdersUpdated -= OnPendingOrdersUpdated;
        MdiChartService.Instance.ActiveWindowChanged -= OnActiveWindowChanged;
        if (App.Services?.GetService<ViewModels.AlertsViewModel>() is { } alertsList)
            alertsList.Alerts.CollectionChanged -= OnAlertsListChanged;
        IntegrationService?.Dispose();
        _menuViewModel?.Dispose();
        ViewModel.Dispose();
    }
}
