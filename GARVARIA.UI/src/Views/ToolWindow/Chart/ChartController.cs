/*
 * Restores a chart's per-timeframe state and creates drawing handlers for a chart tab. The
 * constructor builds the handler manager, zoom handler and persistence services, subscribes to
 * toolbar actions, and registers one handler per drawing mode; the handlers share this
 * controller's drawing lists. LoadTimeframeStateAsync reads storage keyed by a composite id built
 * from the symbol (or the tab id) and the period. It clears and recreates drawings, recalculates
 * and renders saved indicators, then applies a saved chart type and axis limits. Storage reads and
 * indicator calculation run on the calling context, while plot changes are marshalled to the
 * Avalonia UI thread. GenerateDrawingName keeps a running number for each drawing type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using GARVARIA.Domain.DTOs;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Application.Services;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Infrastructure.Rendering;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow.Chart.Handlers;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;
using GARVARIA.UI.Services;
using BriveTra.Core.Models.ValueObject;
using Account = BriveTra.Account;
using Domain = GARVARIA.Domain.Models;

namespace GARVARIA.UI.Views.ToolWindow.Chart
{
    public partial class ChartController
    {
        #region Fields

        private readonly IChartToolbarBridge _bridge;
        private readonly ChartHandlerManager _handlerManager;
        private readonly IndicatorPersistenceService _indicatorPersistenceService;
        private readonly DrawingPersistenceService _persistenceService;
        private readonly ZoomHandler _zoomHandler;
        private AvaPlot? _avaPlot;
        private BackgroundIndicatorService? _backgroundIndicatorService;
        private CandlestickPlot? _candlestickPlot;
        private ChartDataService? _chartDataService;

        /// <summary>
        /// Never read or written by any member in this document.
        /// </summary>
        private List<IPlottable> _chartPlottables = new();
        private bool _crosshairEnabled;
        private List<OHLCData>? _currentChartData;
        private IPlottable? _currentChartPlot;
        private ChartDisplayType _currentChartType = ChartDisplayType.Candlestick;
        private int _currentPeriod = 1; // Default 1 minute
        /// <summary>
        /// Running count for each drawing-type string, used by GenerateDrawingName. Keys are
        /// compared exactly, so "TrendLine" and "Trendline" count separately. Nothing here resets
        /// the counts, so numbering continues for the life of the controller, across symbol and
        /// timeframe changes.
        /// </summary>
        private readonly Dictionary<string, int> _drawingCounters = new();
        private IndicatorCacheService? _indicatorCacheService;
        private IndicatorManagerViewModel? _indicatorManager;

        private IIndicatorRenderer? _indicatorRenderer;
        private System.Threading.Timer? _indicatorRenderTimer;
        private IndicatorSaveCoalescer? _indicatorSaveCoalescer;
        private IndicatorService? _indicatorService;
        private System.Threading.Timer? _indicatorUpdateTimer;
        /// <summary>
        /// Marked volatile so a write on one thread is seen by reads on another without a lock; the
        /// same holds for the flag further down.
        /// </summary>
        private volatile bool _isChangingChartType = false;
        private bool _isDeletingDrawing = false;
        private bool _isLoadingIndicators = false;
        private bool _isModeEnabled;
        private DateTime _lastCandleTime = DateTime.MinValue;
        private DateTime _lastIndicatorRender = DateTime.MinValue;
        private DateTime _lastIndicatorUpdate = DateTime.MinValue;
        private OscillatorPaneManager? _oscillatorPaneManager;
        private object? _ownerChartView;
        private bool _pendingIndicatorUpdate = false;
        private ChartRenderCoalescer? _renderCoalescer;
        private DrawingSelectionManager? _selectionManager;
        private bool _stickyCandleEnabled; // Sticky mode enabled for candle data
        private bool _stickyTickEnabled; // Sticky mode enabled for tick data
        private volatile bool _waitingForNewCandleAfterChartTypeChange = false;
        private const int INDICATOR_RENDER_THROTTLE_MS = 0; // No throttling - instant updates
        private const int INDICATOR_UPDATE_THROTTLE_MS = 0; // No throttling - instant updates
        /// <summary>
        /// Subfolder of the app data folder where LoadTimeframeStateAsync looks for
        /// "&lt;compositeId&gt;.meta.json" files holding chart type and axis limits.
        /// </summary>
        private const string TIMEFRAME_CACHE_FOLDER = "timeframe_cache";
        private const double CHART_SHIFT_PERCENTAGE = 0.20;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Field and property initializers run before this body, so DrawingObjects and
        /// SelectableDrawings already exist when RegisterHandlers hands them to the handlers.
        /// _handlerManager must be created before RegisterHandlers is called. The toolbar
        /// subscription is made here and never removed in this code.
        /// </summary>
        public ChartController(IChartToolbarBridge bridge)
        {
            _bridge = bridge;

            // Initialize handler manager and all drawing handlers
            _handlerManager = new ChartHandlerManager(bridge);
            _zoomHandler = new ZoomHandler(bridge);

            // Initialize persistence services
            _persistenceService = new DrawingPersistenceService();
            _indicatorPersistenceService = new IndicatorPersistenceService();

            // Subscribe to toolbar actions
            _bridge.OnToolbarAction += HandleToolbarAction;

            // Register all drawing mode handlers
            RegisterHandlers();
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Handlers receive these exact list instances in RegisterHandlers, so the properties are
        /// getter-only. Code must clear and refill them in place, as LoadTimeframeStateAsync does,
        /// and never replace them, or the handlers would keep working on stale lists.
        /// </summary>
        public List<DrawingObject> DrawingObjects { get; } = new();
        public List<SelectableDrawingObject> SelectableDrawings { get; } = new();
        public bool IsAutoScrollEnabled { get; private set; } = true; // New: Controls auto scroll logic
        public bool IsChartShiftEnabled { get; private set; } = true;
        /// <summary>
        /// Used only when CurrentSymbol is empty, as the fallback key for timeframe storage.
        /// </summary>
        public string? CurrentTabId { get; private set; }

        /// <summary>
        /// Identifies this chart instance, e.g. as the tab id for data loaded into its plot.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public SymbolId CurrentSymbolId { get; private set; }
        public string? CurrentSymbol { get; private set; }
        public bool KeepDrawing { get; set; }

        public DrawingMode CurrentDrawingMode { get; private set; }

        /// <summary>
        /// Assigning the value it already holds does nothing. A real change starts the workspace
        /// save, but that call is not awaited, so the setter returns before the save finishes.
        /// </summary>
        public int CurrentPeriod
        {
            get => _currentPeriod;
            private set
            {
                if (_currentPeriod != value)
                {
                    _currentPeriod = value;

                    // Persist timeframe change to workspace (throttled, background)
                    SaveCurrentTabToWorkspaceAsync();
                }
            }
        }

        /// <summary>
        /// Read-only, yet LoadTimeframeStateAsync can overwrite the backing field from a meta file,
        /// so the value may change without any setter or event.
        /// </summary>
        public ChartDisplayType CurrentChartType => _currentChartType;

        #endregion Properties

        #region Timeframe State Management

        /// <summary>
        /// Wraps SaveIndicatorsAsync and discards any exception, so a caller awaiting this never
        /// learns that a save failed.
        /// </summary>
        private async Task _indicatorPersistence_service_adapter_SaveIndicatorsAsync(string compositeId, List<Domain.Models.Indicators.IndicatorInstance> instances)
        {
            try
            {
                await _indicatorPersistenceService.SaveIndicatorsAsync(compositeId, instances);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the timeframe's complete state including indicators, drawings, chart type and chart limits.
        /// </summary>
        public async Task LoadTimeframeStateAsync(int period)
        {
            // A storage key needs either a symbol or a tab id; with neither there is nothing to
            // look up.
            if (string.IsNullOrEmpty(CurrentSymbol) && string.IsNullOrEmpty(CurrentTabId)) return;
            // Every restore step below removes from or adds to this plot, so without it there is
            // nothing to restore into.
            if (_avaPlot == null) return;

            // Any exception below ends the restore silently, leaving whatever was already restored
            // in place. For example, drawings may be replaced while the indicators and limits stay
            // as they were.
            try
            {
                // Keyed by symbol first, so two tabs showing the same symbol at the same period
                // read the same stored state.
                string compositeId = GetTimeframeCompositeId(CurrentTabId, period);

                // Load and restore drawings (using timeframe-specific composite ID)
                var drawingDtos = await _persistence_service_adapter_LoadDrawingsAsync(compositeId);
                // Existing drawings are removed before the new ones are mapped. The adapter
                // returns an empty list on failure, so a failed load clears the chart's drawings
                // and restores none. The ToList copies mean the loops do not depend on whether
                // Remove changes the lists.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _selectionManager?.DeselectAll(_avaPlot);
                    // Clear and remove existing selectable drawings
                    foreach (var d in SelectableDrawings.ToList())
                    {
                        d.Remove(_avaPlot);
                    }
                    SelectableDrawings.Clear();

                    // Clear drawing objects
                    foreach (var d in DrawingObjects.ToList())
                    {
                        d.Remove(_avaPlot);
                    }
                    DrawingObjects.Clear();

                    foreach (var dto in drawingDtos)
                    {
                        // A null result is skipped without error. Restored drawings go only into
                        // SelectableDrawings, so DrawingObjects stays empty after a restore.
                        var drawing = DrawingMapper.FromDto(dto, _avaPlot, _currentChartData);
                        if (drawing != null)
                        {
                            SelectableDrawings.Add(drawing);
                        }
                    }

                    // Requests a coalesced redraw instead of refreshing directly.
                    _renderCoalescer?.RequestUpdate();
                });

                // Load and restore indicators (using timeframe-specific composite ID)
                var indicators = await _indicatorPersistenceService.LoadIndicatorsAsync(compositeId);
                // The old indicators are cleared only when the stored list is non-empty and all
                // three services are set. Switching to a timeframe with no saved indicators
                // therefore keeps the indicators currently on the chart.
                if (indicators.Count > 0 && _indicatorManager != null && _indicatorService != null
                    && _indicatorRenderer != null)
                {
                    _indicatorManager.ClearAll();
                    _indicatorRenderer.ClearAll(_avaPlot.Plot);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _oscillatorPaneManager?.ClearAndResetAllPanes();
                    });

                    // ToDictionary throws if two definitions share a Type. The outer catch would
                    // then end the restore after drawings, skipping indicators and limits.
                    var allIndicators = _indicatorService.GetAllDefinitions().ToDictionary(d => d.Type, d => d);
                    // Track which ones successfully produce chart data so we can surface results on the UI thread
                    var processed = new List<(IndicatorInstance inst, IndicatorDefinition def)>();

                    foreach (var inst in indicators)
                    {
                        // Saved instances whose type has no definition are dropped without notice.
                        if (allIndicators.TryGetValue(inst.Type, out var definition))
                        {
                            // Recalculate indicator (compute values and markers off the UI thread)
                            try
                            {
                                // With no chart data the instance is still kept, but not
                                // recalculated, so it renders with whatever values it already
                                // holds.
                                if (_currentChartData != null && _currentChartData.Count > 0)
                                {
                                    _indicatorService.CalculateIndicator(inst, _currentChartData);
                                }

                                // Reached only if calculation did not throw; an instance whose
                                // calculation fails is skipped, and the rest continue.
                                processed.Add((inst, definition));
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // Create UI objects and render from the UI thread to avoid Avalonia thread violations
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Non-overlay indicators get an oscillator pane before they are registered
                        // and rendered. Overlays go straight to the main plot. Rendering holds
                        // Plot.Sync so a draw of the plot cannot run while plottables are being
                        // added.
                        foreach (var (inst, definition) in processed)
                        {
                            if (!definition.IsOverlay && _oscillatorPaneManager != null)
                            {
                                _oscillatorPaneManager.AddOrUpdateOscillator(inst, definition);
                            }

                            _indicatorManager.AddIndicator(inst, definition);
                            
                            lock (_avaPlot.Plot.Sync)
                            {
                                _indicatorRenderer.Render(inst, definition, _avaPlot.Plot);
                            }
                        }

                        _renderCoalescer?.RequestUpdate();
                    });
                }

  
                // Resolves to <AppData>/<brand folder>/timeframe_cache/<compositeId>.meta.json.
                // The Create option creates only the base app data folder if it is missing. With
                // no file, the chart type and current limits stay as they are.
                string metaPath = Path.Combine(
                                Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                                Domain.Branding.Brand.AppDataFolder,
                                TIMEFRAME_CACHE_FOLDER),
                                compositeId + ".meta.json");
                if (File.Exists(metaPath))
                {
                    if (_avaPlot != null)
                    {
                        // Restore chart limits
                        try
                        {
                            // The meta file may hold an optional ChartType and the four limits
                            // XMin, XMax, YMin and YMax. The limits are applied only when all four
                            // are present.
                            var metaJson = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(metaPath)).RootElement;
                            if (metaJson.TryGetProperty("ChartType", out var ct))
                            {
                                // ChartType may be stored as a name or as a number. A number is
                                // turned into text, and Enum.Parse accepts numeric text, so 0
                                // gives the enum value 0. An unknown name throws, and because the
                                // limits share this try, they are then skipped too.
                                var ctStr = ct.ValueKind == System.Text.Json.JsonValueKind.String ? ct.GetString() : ct.GetInt32().ToString();
                                var restoredType = (ChartDisplayType)Enum.Parse(typeof(ChartDisplayType), ctStr ?? "Candlestick");
                                // Only the field is set here. No plot is rebuilt for the restored
                                // type within this method.
                                _currentChartType = restoredType;
                            }
                            if (metaJson.TryGetProperty("XMin", out var xMinEl) &&
                                    metaJson.TryGetProperty("XMax", out var xMaxEl) &&
                                    metaJson.TryGetProperty("YMin", out var yMinEl) &&
                                    metaJson.TryGetProperty("YMax", out var yMaxEl))
                            {
                                // GetDouble throws on a non-numeric value, which the surrounding
                                // catch swallows, so no limits are applied.
                                double xMin = xMinEl.GetDouble();
                                double xMax = xMaxEl.GetDouble();
                                double yMin = yMinEl.GetDouble();
                                double yMax = yMaxEl.GetDouble();

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    lock (_avaPlot.Plot.Sync)
                                    {
                                        // AutoScale(false) fits the axes to the data now (false: X is
                                        // not inverted); the saved limits set below replace that fit.
                                        _avaPlot.Plot.Axes.AutoScale(false);
                                        // The Y range is applied to the right axis, paired with
                                        // the bottom X axis.
                                        _avaPlot.Plot.Axes.SetLimits(xMin, xMax, yMin, yMax, _avaPlot.Plot.Axes.Bottom, _avaPlot.Plot.Axes.Right);
                                    }

                                    // Refreshes immediately rather than through the coalescer, so
                                    // the restored limits appear at once. The refresh is outside
                                    // the lock, which covers only the axis changes.
                                    _avaPlot.Refresh();
                                });
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The symbol wins over the tab id. Characters that are invalid in file names become
        /// underscores, so symbol "EUR/USD" with period 5 gives "EUR_USD_TF5". When no symbol is
        /// set, tabId must be non-null, because Split is called on it.
        /// </summary>
        private string GetTimeframeCompositeId(string tabId, int period)
        {
            if (!string.IsNullOrEmpty(CurrentSymbol))
            {
                // Make the symbol name safe for use as a file name
                string safeSymbol = string.Join("_", CurrentSymbol.Split(Path.GetInvalidFileNameChars()));
                return $"{safeSymbol}_TF{period}";
            }

            string safeTabId = string.Join("_", tabId.Split(Path.GetInvalidFileNameChars()));
            return $"{safeTabId}_TF{period}";
        }

        /// <summary>
        /// Returns an empty list on any failure. The caller cannot tell "no saved drawings" from
        /// "load failed".
        /// </summary>
        private async Task<List<DrawingStateDto>> _persistence_service_adapter_LoadDrawingsAsync(string compositeId)
        {
            try
            {
                return await _persistenceService.LoadDrawingsAsync(compositeId);
            }
            catch(Exception)
            {
                return new List<DrawingStateDto>();
            }
        }

        #endregion Timeframe State Management

        #region Initialization

        /// <summary>
        /// Only stores the reference; nothing else in this file reads it.
        /// </summary>
        public void SetCandlestickPlot(CandlestickPlot candlestickPlot)
        {
            _candlestickPlot = candlestickPlot;
        }

        #endregion Initialization

        #region Events

        public event Action<DrawingMode>? OnDrawingModeChanged;
        public event Action<string>? OnSymbolLoaded;
        /// <summary>
        /// Invoking a multicast Func&lt;Task&gt; returns only the last subscriber's task, so
        /// awaiting the call does not wait for earlier subscribers.
        /// </summary>
        public event Func<Task>? OnLoginRequested; // Event to request login/connection
        public event Action? OnAppearanceChanged; // Notify when appearance settings change (grid, ranges, etc.)
        public event Action<int>? OnTimeframeChanged; // Notify when timeframe changes (e.g., 1, 5, 15 minutes)

        #endregion Events

        #region Handler Registration

        /// <summary>
        /// Each drawing mode gets one handler. TrendLine, HorizontalLine and both label modes also
        /// receive DrawingObjects; the others get only SelectableDrawings. Most shape modes share
        /// TwoPointDrawingHandler, which takes a factory that builds the drawing from its start and
        /// end points plus a type string. Some strings differ from the enum names, such as
        /// "StdDevChannel" and "ElliottCorrective".
        /// </summary>
        private void RegisterHandlers()
        {
            // Register all drawing mode handlers
            _handlerManager.RegisterHandler(DrawingMode.TrendLine,
                new TrendLineHandler(_bridge, DrawingObjects, SelectableDrawings, this, "Add text")); _handlerManager.RegisterHandler(DrawingMode.HorizontalLine,
                new HorizontalLineHandler(_bridge, DrawingObjects, SelectableDrawings, this, "Add text"));
            _handlerManager.RegisterHandler(DrawingMode.VerticalLine,
                new VerticalLineHandler(_bridge, SelectableDrawings, this, "Add text"));
            _handlerManager.RegisterHandler(DrawingMode.ArrowedLine,
                new ArrowedLineHandler(_bridge, SelectableDrawings, this, "Add text"));
            _handlerManager.RegisterHandler(DrawingMode.Ray,
                new RayHandler(_bridge, SelectableDrawings, this, "Add text"));
            _handlerManager.RegisterHandler(DrawingMode.FibonacciRetracement,
                new FibonacciRetracementHandler(_bridge, SelectableDrawings, this, "Add text"));
            _handlerManager.RegisterHandler(DrawingMode.FibonacciProjection,
                new FibonacciProjectionHandler(_bridge, SelectableDrawings, this, "Add text"));
            _handlerManager.RegisterHandler(DrawingMode.FibonacciChannel,
                new FibonacciChannelHandler(_bridge, SelectableDrawings, this, "Add text"));
            _handlerManager.RegisterHandler(DrawingMode.FibonacciFan,
                new FibonacciFanHandler(_bridge, SelectableDrawings, this, "Add text"));
            // AddText and AddLabel use the same handler class and differ only in the two strings
            // passed to it.
            _handlerManager.RegisterHandler(DrawingMode.AddText,
                new LabelHandler(_bridge, DrawingObjects, SelectableDrawings, this, "Text", "Text"));
            _handlerManager.RegisterHandler(DrawingMode.AddLabel,
                new LabelHandler(_bridge, DrawingObjects, SelectableDrawings, this, "Label", "Label"));
            _handlerManager.RegisterHandler(DrawingMode.ChartMarker,
    new ChartMarkerHandler(_bridge, SelectableDrawings, this));

            // ✅ Two-point generic drawings (shared mouse logic)
            _handlerManager.RegisterHandler(DrawingMode.CycleLine,
                new TwoPointDrawingHandler(_bridge, SelectableDrawings,
                    (start, end) => new CycleLineDrawing(start, end),
                    "CycleLine", this));

            _handlerManager.RegisterHandler(DrawingMode.AndrewsPitchfork,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new AndrewsPitchforkDrawing(start, end),
        "AndrewsPitchfork", this));

            _handlerManager.RegisterHandler(DrawingMode.Ellipse,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new EllipseDrawing(start, end),
        "Ellipse", this));

            _handlerManager.RegisterHandler(DrawingMode.Triangle,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new TriangleDrawing(start, end),
        "Triangle", this));

            _handlerManager.RegisterHandler(DrawingMode.Rectangle,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new RectangleDrawing(start, end),
        "Rectangle", this));

            _handlerManager.RegisterHandler(DrawingMode.ElliottMotive,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new ElliottMotiveDrawing(start, end),
        "ElliottMotive", this));

            _handlerManager.RegisterHandler(DrawingMode.ElliottCorrectiveWave,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
    (start, end) => new ElliottCorrectiveDrawing(start, end),
        "ElliottCorrective", this));

            _handlerManager.RegisterHandler(DrawingMode.FibonacciArcs,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new FibonacciArcsDrawing(start, end),
        "FibonacciArcs", this));

            _handlerManager.RegisterHandler(DrawingMode.FibonacciTimeZone,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new FibonacciTimeZoneDrawing(start, end),
        "FibonacciTimeZone", this));

            _handlerManager.RegisterHandler(DrawingMode.GannFan,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new GannFanDrawing(start, end),
        "GannFan", this));

            _handlerManager.RegisterHandler(DrawingMode.GannGrid,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new GannGridDrawing(start, end),
        "GannGrid", this));

            _handlerManager.RegisterHandler(DrawingMode.GannLine,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new GannLineDrawing(start, end),
        "GannLine", this));

            // The type string here is an abbreviation of the mode name; it is passed exactly as
            // written.
            _handlerManager.RegisterHandler(DrawingMode.StandardDeviationChannel,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new StandardDeviationChannelDrawing(start, end),
        "StdDevChannel", this));

            _handlerManager.RegisterHandler(DrawingMode.LinearRegressionChannel,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new LinearRegressionChannelDrawing(start, end),
        "LinearRegChannel", this));

            _handlerManager.RegisterHandler(DrawingMode.TrendlineByAngle,
    new TwoPointDrawingHandler(_bridge, SelectableDrawings,
        (start, end) => new TrendlineByAngleDrawing(start, end),
        "TrendlineByAngle", this));
        }

        #endregion Handler Registration

        #region Drawing Tools

        /// <summary>
        /// The regex inserts a space only where a lowercase letter is followed by an uppercase one.
        /// "FibonacciRetracement" becomes "Fibonacci Retracement", while a run of capitals like
        /// "ABCLine" is left unchanged. The counter is keyed by the raw input, not the friendly
        /// text.
        /// </summary>
        public string GenerateDrawingName(string drawingType)
        {
            // Convert enum name to friendly format: "TrendLine" -> "Trend Line"
            string friendlyType = Regex.Replace(drawingType, "([a-z])([A-Z])", "$1 $2");

            // Increment counter for this drawing type
            if (!_drawingCounters.ContainsKey(drawingType))
            {
                // Starting at 0 and incrementing before use makes the first name of each type end
                // in 1.
                _drawingCounters[drawingType] = 0;
            }
            _drawingCounters[drawingType]++;

            return $"{friendlyType} {_drawingCounters[drawingType]}";
        }

        #endregion Drawing Tools
    }
}
