using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart;

/// <summary>
/// StockChart's state: the field declarations (moved here from StockChart.OlderCore.cs, whose methods
/// repeat older copies of StockChart.cs's) and the render throttle.
/// </summary>
public partial class StockChart
{

    private const long MinRenderIntervalTicks = 2000000L;
    private const int RenderThrottleIntervalMs = 200;
    private readonly List<PositionOverlayLine> _positionLines;
    private readonly object _positionLinesLock;
    private readonly List<TradeHistoryItem> _tradeHistoryItems;
    private bool _isRendering;
    private long _lastRenderTicks;
    private bool _renderRequested;
    private DispatcherTimer? _renderThrottleTimer;
    private bool _showTradeHistory;
    private readonly List<(string Type, int Period, double P1, double P2, double P3)> _indicatorConfigs;
    private readonly ChartViewport _viewport;
    private readonly List<DrawingObject> _drawingObjects;
    private readonly Dictionary<string, double[]> _indicatorData;
    private readonly Dictionary<string, Color> _indicatorColors;
    private IBrush? _backgroundBrush;
    private IBrush? _gridBrush;
    private IBrush? _bullishBrush;
    private IBrush? _bearishBrush;
    private IBrush? _bullishFillBrush;
    private IBrush? _bearishFillBrush;
    private IBrush? _wickBrush;
    private IBrush? _scaleBrush;
    private IBrush? _crosshairBrush;
    private IPen? _gridPen;
    private IPen? _wickPen;
    private IPen? _bullishPen;
    private IPen? _bearishPen;
    private IPen? _crosshairPen;
    private Point _lastMousePosition;
    private bool _isPanning;
    private bool _showCrosshair;
    private bool _crosshairMeasureDragging;
    private int _measureStartIndex;
    private double _measureStartPrice;
    private int _measureEndIndex;
    private double _measureEndPrice;
    private bool _showDarvasBoxes;
    private IBrush? _darvasTopBrush;
    private IBrush? _darvasBottomBrush;
    private IBrush? _darvasFillBrush;
    private IPen? _darvasTopPen;
    private IPen? _darvasBottomPen;
    private IPen? _darvasBorderPen;
    private List<(int StartIdx, int TopIdx, double Top, double Bottom, bool InTrend)>? _darvasBoxCache;
    private int _darvasCacheCandleCount;
    private int _crosshairIndex;
    private bool _isYAxisDragging;
    private double _yAxisDragStartY;
    private double _yAxisDragStartMinPrice;
    private double _yAxisDragStartMaxPrice;
    private double _autoScaleRange;
    private const double MinYZoomFactor = 0.05;
    private const double MaxYZoomFactor = 30.0;
    private bool _preserveViewOnNextCandlesAssignment;
    private bool _preserveViewForPrepend;
    private int _preserveViewPrependShift;
    private const int LoadMoreHistoryThreshold = 5;
    private const int LoadMoreHistoryCooldownMs = 800;
    private System.DateTime _lastLoadMoreHistoryRequest;
    private bool _isXAxisDragging;
    private double _xAxisDragStartX;
    private int _xAxisDragStartStartIndex;
    private int _xAxisDragStartEndIndex;
    private const int MinVisibleCandles = 5;
    private const int MaxVisibleCandles = 5000;

    private bool _isManualBarSpacing;
    private bool _isAutoScrollEnabled;
    private bool _isChartShiftEnabled;
    private bool _isShiftMarkerDragging;
    private double _shiftDragStartX;
    private int _shiftDragStartBars;
    private double _shiftMarkerDragX;
    private int _shiftDragVisibleCount;
    private const double ShiftMarkerSize = 7.0;
    private const int MinShiftBars = 0;
    private const int MaxShiftBars = 200;
    private bool _isPositionLineDragging;
    private PositionOverlayLine? _draggedPositionLine;
    private double _draggedPositionLinePrice;
    private double _draggedPositionLineOriginalPrice;
    private const double PositionLineHitThresholdPx = 6.0;
    private const double PositionLineDragThresholdPx = 3.0;
    private Point _positionLineDragStartPoint;
    private bool _positionLineDragActivated;
    private PositionOverlayLine? _hoveredPositionLine;
    private Point _hoveredPointerPos;
    private bool _needsRender;
    private Typeface _typeface;
    private Typeface _manropeTypeface;
    private double _effYScaleWidth;
    private double _effXScaleHeight;
    private double _effPriceFontSize;
    private double _effTimeFontSize;
    private double _effCrosshairFontSize;
    private double _effShiftMargin;
    private Size _effLastBounds;
    private double _effLastMaxPrice;
    private double _effLastMinPrice;

    private IPen? _gridTickPen;
    private IPen? _scaleSeparatorPen;
    private IBrush? _yScaleBackgroundBrush;
    private IBrush? _xScaleBackgroundBrush;
    private IBrush? _priceLabelBrush;
    private IBrush? _crosshairLabelBrush;
    private IPen? _shiftDashedPen;
    private IBrush? _shiftMarkerBrush;
    private IBrush? _shiftMarkerActiveBrush;
    private readonly Dictionary<uint, SolidColorBrush> _indicatorBrushCache;
    private readonly Dictionary<IBrush, Pen> _indicatorPenCache;
    private IBrush? _bidLineBrush;
    private IPen? _bidLinePen;
    private IBrush? _askLineBrush;
    private IPen? _askLinePen;
    private const double ShiftMarkerRightMargin = 70.0;
    private const double ShiftMarkerDragRightMargin = 70.0;
    private const double ShiftMarkerLeftOffset = 0.0;
    private readonly System.Collections.Generic.Dictionary<string, IndicatorConfigSnapshot> _indicatorVisuals;

    private void ThrottledInvalidateVisual()
    {
        if (ShouldSkipInvalidate()) return;

        // Stopwatch timestamps are in Stopwatch.Frequency units, not TimeSpan ticks, so the
        // 2,000,000 threshold is 200 ms only where the frequency is 10 MHz; where it differs the
        // gap changes in proportion.
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // A call after the gap has passed invalidates at once. A call inside the gap is deferred
        // to a single timer tick, so a burst of calls produces at most one extra redraw.
        if (now - _lastRenderTicks >= GetEffectiveMinRenderIntervalTicks())
        {
            _lastRenderTicks = now;
            _renderRequested = false;
            InvalidateVisual();
        }
        else
        {
            _renderRequested = true;
            if (_renderThrottleTimer == null)
            {
                // The timer is created lazily on first need and reused afterwards. It is a
                // one-shot that stops itself on each tick and is restarted only by a later
                // deferred request.
                _renderThrottleTimer = new DispatcherTimer(Avalonia.Threading.DispatcherPriority.Render);
                _renderThrottleTimer.Interval = System.TimeSpan.FromMilliseconds(16);
                _renderThrottleTimer.Tick += (_, _) =>
                {
                    _renderThrottleTimer?.Stop();
                    if (_renderRequested)
                    {
                        _renderRequested = false;
                        // The timestamp is refreshed here as well, so an immediate call right
                        // after a deferred redraw is itself deferred instead of doubling up.
                        _lastRenderTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                        InvalidateVisual();
                    }
                };
            }
            // Restarting only when the timer is stopped keeps the pending tick at its first
            // schedule; later requests do not push it further back.
            if (!_renderThrottleTimer.IsEnabled)
                _renderThrottleTimer.Start();
        }
    }

    // Fixed sizes and steps of the chart.
    private const double YScaleRightPadding = 10.0;
    private const double GridCellPx = 50.0;
    private const double ZoomStepRatio = 0.8;
    private const int MaxZoomMinVisibleCandles = 20;
    private const int DefaultVisibleCandles = 100;
    private const string GenericIndicatorPrefix = "Generic:";

    private int _zoomBaselineVisible = DefaultVisibleCandles;
    private bool _isRecalculatingIndicators;
    private readonly Dictionary<string, int> _recalcOscillatorEmitCounters = new();
    private DateTime[] _localTimeCache = Array.Empty<DateTime>();
    private bool _localTimeCacheDirty = true;
    private IBrush? _yScaleBgBrush;
    private IBrush? _xScaleBgBrush;
    private readonly Dictionary<string, string> _genericIndicatorDisplayNames = new();
    private readonly Dictionary<string, string> _genericOscillatorPaneNames = new();

    /// <summary>Zoom-in step of the toolbar's zoom buttons (0 = baseline, 5 = closest).</summary>
    public int ZoomInStep { get; private set; }

    /// <summary>Price under the crosshair, drawn as the crosshair's price tag.</summary>
    public double CrosshairPrice { get; private set; }

    /// <summary>Set by the host while its drawing tools panel is open; the chart's context menu stays closed then.</summary>
    public bool IsDrawingPanelOpen { get; set; }

    private bool _isDrawingMode => _drawingManager.CurrentMode != ChartDrawingMode.None;

    /// <summary>Hover text for a position line: (ticket, line type, price) -> text, or null for none.</summary>
    public Func<ulong, PositionOverlayLineType, double, string?>? PositionLineHoverInfoProvider { get; set; }

    /// <summary>Service that calculates the registered (generic) indicators.</summary>
    public GARVARIA.Application.Services.IndicatorService? IndicatorService { get; set; }

    /// <summary>Context menu of a right-clicked drawing.</summary>
    public ContextMenu DrawingContextMenu { get; } = new();

    public StockChart()
    {
        _positionLines = new List<PositionOverlayLine>();
        _positionLinesLock = new object();
        _tradeHistoryItems = new List<TradeHistoryItem>();
        _indicatorConfigs = new List<(string Type, int Period, double P1, double P2, double P3)>();
        _viewport = new ChartViewport();
        _drawingObjects = new List<DrawingObject>();
        _indicatorData = new Dictionary<string, double[]>();
        _indicatorColors = new Dictionary<string, Color>();
        _indicatorBrushCache = new Dictionary<uint, SolidColorBrush>();
        _indicatorPenCache = new Dictionary<IBrush, Pen>();
        _indicatorVisuals = new Dictionary<string, IndicatorConfigSnapshot>();
        _typeface = new Typeface(FontFamily.Default);
        _manropeTypeface = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold);

        // Trade levels start shown, as the context menu's checked "Trade Levels" and the chart
        // options say.
        ShowPositionLines = true;
        // Auto scroll and chart shift start on, as the context menu's checked items and the options'
        // Reset say.
        _isAutoScrollEnabled = true;
        _isChartShiftEnabled = true;
        Focusable = true;
        ClipToBounds = true;
        ContextRequested += OnChartContextRequested;
        ContextRequested += OnContextRequestedSuppressOverPositionLine;
        SizeChanged += OnChartSizeChanged;
        DoubleTapped += OnChartDoubleTapped;
        _viewport.ViewportChanged += Viewport_ViewportChanged;
        _drawingManager.AlertLineDragCompleted += OnAlertLineDragCompleted;
        _drawingManager.CandlesProvider = GetCandles;
        DrawingManager.PriceLabelProvider = GetYAxisString;
        DrawingManager.TimeLabelProvider = GetXAxisString;

        Candles ??= new ObservableCollection<Candle>();
        InitializeDefaultData();
        UpdateCachedResources();
        InitializeCachedRenderResources();
    }

    /// <summary>
    /// Menu of a right-clicked drawing: lock/unlock, bring to front, send to back, delete, delete all.
    /// </summary>
    private List<MenuItem> BuildChartContextMenuItems(DrawingObject drawing)
    {
        var items = new List<MenuItem>();
        void Add(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => { action(); InvalidateVisual(); };
            items.Add(item);
        }
        Add(drawing.IsLocked ? "Unlock" : "Lock", () => drawing.IsLocked = !drawing.IsLocked);
        Add("Bring to Front", () => BringDrawingToFront(drawing));
        Add("Send to Back", () => SendDrawingToBack(drawing));
        Add("Delete", () => RemoveDrawing(drawing));
        Add("Delete All Drawings", ClearDrawingObjects);
        return items;
    }

    private void PopulateContextMenuHeaders(List<MenuItem> items)
    {
        DrawingContextMenu.ItemsSource = items;
        DrawingContextMenu.PlacementTarget = this;
        DrawingContextMenu.Placement = PlacementMode.Pointer;
    }
}
