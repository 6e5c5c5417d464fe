/*
 * Plots one or more indicator series in a chart pane, with its own vertical value axis, reference
 * lines, a crosshair and user-placed lines. The horizontal window comes from outside through
 * SynchronizeXAxis. Values and styling come in through Initialize, InitializeFull and the
 * Update/Set methods. Each of these ends in Redraw, which clears the plot canvas, recomputes the
 * value range and draws everything again. Redraw caches the canvas size and
 * _visibleMin/_visibleMax, and ValueToY, PixelToData, hit testing and the crosshair all read those
 * cached values, so they reflect the last completed Redraw. A transparent overlay canvas takes all
 * pointer input and drives three things: crosshair events sent outward, creating and dragging
 * drawings, and (on the axis column) manual vertical zoom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace GARVARIA.UI.Chart.Oscillators;

public class OscillatorPane : UserControl
{
    private Grid? _chartGrid;
    /// <summary>
    /// Holds every plotted shape; Redraw clears and refills it, so nothing added here survives the
    /// next redraw.
    /// </summary>
    private Canvas? _canvas;
    private TextBlock? _titleText;
    private TextBlock? _currentValueText;
    /// <summary>
    /// Transparent overlay above the plot that receives all pointer input and holds only the
    /// crosshair lines and value badge; its children are cleared by DrawCrosshair and
    /// HideCrosshair, separately from Redraw.
    /// </summary>
    private Canvas? _crosshairCanvas;
    private Canvas? _yAxisCanvas;
    private Border? _topSeparator;
    private MenuItem? _propertiesMenuItem;

    /// <summary>
    /// Canvas size cached by Redraw; PixelToData returns null while either is zero, which is the
    /// case before the first layout.
    /// </summary>
    private double _chartAreaWidth;
    private double _chartAreaHeight;
    /// <summary>
    /// Visible bar window with an exclusive end, set by SynchronizeXAxis; when both are zero or
    /// negative Redraw shows the whole data length.
    /// </summary>
    private int _startIndex;
    private int _endIndex;
    /// <summary>
    /// Value range of the last Redraw, including the 8% padding in auto mode; it maps values to
    /// pixels and back.
    /// </summary>
    private double _visibleMin;
    private double _visibleMax;

    private bool _crosshairVisible;
    /// <summary>
    /// A value of -1 means no position: DrawCrosshair skips drawing when X is negative, and a Y
    /// outside the canvas suppresses the horizontal line and badge.
    /// </summary>
    private double _crosshairX = -1;
    private double _crosshairY = -1;

    private string _name = "";
    private string _parameterText = "";
    /// <summary>
    /// Besides drawing the zero line, this also pulls 0 into the auto-scaled range.
    /// </summary>
    private bool _showZeroLine = true;
    private readonly List<OscillatorSeries> _series = new();
    private readonly List<OscillatorReferenceLine> _referenceLines = new();
    private readonly List<OscillatorPaneDrawing> _drawings = new();

    /// <summary>
    /// Used only by the vertical grid lines; the horizontal grid lines have their own fixed color.
    /// </summary>
    private Color _gridColor = Color.Parse("#1A1A1A");
    private bool _showGrid = true;
    /// <summary>
    /// When positive, replaces the pane's own bar width as the horizontal distance between vertical
    /// grid lines.
    /// </summary>
    private double _gridBarSpacing;

    private const double TitleBarHeight = 22;
    private const double DefaultYAxisWidth = 65;
    /// <summary>
    /// The plotting height is the canvas height minus TopPadding and BottomPadding; every
    /// value/pixel conversion uses that reduced height.
    /// </summary>
    private const double TopPadding = 4;
    private const double BottomPadding = 4;
    /// <summary>
    /// Target number of horizontal grid intervals passed to CalculateNiceStep; the actual count
    /// depends on the rounded step.
    /// </summary>
    private const int DesiredGridLines = 4;

    /// <summary>
    /// Non-null while the pane waits for clicks to place a drawing of this type; cleared once a
    /// drawing is finished or cancelled.
    /// </summary>
    private OscillatorDrawingType? _drawingMode;
    /// <summary>
    /// Holds a trendline after its first click and until its second; horizontal and vertical lines
    /// never stay here.
    /// </summary>
    private OscillatorPaneDrawing? _drawingInProgress;
    /// <summary>
    /// Last pointer pixel while a trendline is half placed; DrawUserDrawings turns it into the
    /// preview end point.
    /// </summary>
    private Point? _drawingPreviewEnd;
    private OscillatorPaneDrawing? _selectedDrawing;
    private bool _isDraggingHandle;
    /// <summary>
    /// One of the SelectedHandle_* constants; ApplyDragMove switches on it.
    /// </summary>
    private string _activeHandle = "";
    /// <summary>
    /// Press position and the drawing's original endpoints, captured on press, so a body drag
    /// offsets from the original position instead of adding up per-move deltas.
    /// </summary>
    private Point _dragStartPixel;
    private (int Index, double Value) _dragStartAnchor;
    private (int Index, double Value) _dragEndAnchor;

    /// <summary>
    /// When set, Redraw uses _manualMin/_manualMax as the range, with no padding and no inclusion
    /// of reference lines or zero.
    /// </summary>
    private bool _manualYScale;
    private double _manualMin;
    private double _manualMax;
    private double _yAxisWidth = DefaultYAxisWidth;
    private bool _yAxisDragging;
    /// <summary>
    /// Pointer Y and visible range at the moment an axis drag starts; every move rescales from
    /// these, not from the previous move.
    /// </summary>
    private double _yAxisDragStartY;
    private double _yAxisDragStartMin;
    private double _yAxisDragStartMax;

    /// <summary>
    /// Handle identifiers returned by HitTestDrawings; the empty string means no handle.
    /// </summary>
    private const string SelectedHandle_None = "";
    private const string SelectedHandle_Start = "start";
    private const string SelectedHandle_End = "end";
    private const string SelectedHandle_Body = "body";

    /// <summary>
    /// Same text as the title: the name followed directly by the parameter text, with no separator
    /// added.
    /// </summary>
    public string PaneName => _name + _parameterText;

    public OscillatorPane()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the visual tree in code as a two-column grid, plot in column 0 and value axis in
    /// column 1. Children added later render on top, so the overlay canvas, added after the plot
    /// and both text blocks, receives the pointer. The text blocks are not hit-testable. The
    /// separator spans both columns. The axis column starts at DefaultYAxisWidth and only
    /// SetYAxisWidth changes it. Size changes of the plot canvas trigger Redraw, which is how the
    /// first real drawing happens after layout.
    /// </summary>
    private void InitializeComponent()
    {
        _chartGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"*,{_yAxisWidth}")
        };

        _canvas = new Canvas
        {
            Background = new SolidColorBrush(Color.Parse("#000000")),
            ClipToBounds = true
        };
        Grid.SetColumn(_canvas, 0);
        _chartGrid.Children.Add(_canvas);

        _titleText = new TextBlock
        {
            Text = "Oscillator",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(4, 2, 0, 0),
            Foreground = new SolidColorBrush(Color.Parse("#CCCCCC")),
            IsHitTestVisible = false
        };
        Grid.SetColumn(_titleText, 0);
        _chartGrid.Children.Add(_titleText);

        _currentValueText = new TextBlock
        {
            Text = "",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = Brushes.White,
            IsHitTestVisible = false
        };
        Grid.SetColumn(_currentValueText, 0);
        _chartGrid.Children.Add(_currentValueText);

        _crosshairCanvas = new Canvas
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,
            IsHitTestVisible = true
        };
        Grid.SetColumn(_crosshairCanvas, 0);
        _chartGrid.Children.Add(_crosshairCanvas);

        _yAxisCanvas = new Canvas
        {
            Background = new SolidColorBrush(Color.Parse("#000000")),
            ClipToBounds = true,
            Width = _yAxisWidth
        };
        Grid.SetColumn(_yAxisCanvas, 1);
        _chartGrid.Children.Add(_yAxisCanvas);

        _topSeparator = new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#3A3A3A")),
            BorderThickness = new Thickness(0, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Height = 1,
            IsHitTestVisible = false
        };
        Grid.SetColumn(_topSeparator, 0);
        Grid.SetColumnSpan(_topSeparator, 2);
        _chartGrid.Children.Add(_topSeparator);

        Content = _chartGrid;

        _canvas.SizeChanged += (_, _) => Redraw();

        _crosshairCanvas.PointerMoved += OnPointerMoved;
        _crosshairCanvas.PointerExited += OnPointerExited;
        _crosshairCanvas.PointerWheelChanged += OnPointerWheelChanged;
        _crosshairCanvas.PointerPressed += OnPanePointerPressed;
        _crosshairCanvas.PointerReleased += OnPanePointerReleased;

        _yAxisCanvas.PointerPressed += OnYAxisPointerPressed;
        _yAxisCanvas.PointerMoved += OnYAxisPointerMoved;
        _yAxisCanvas.PointerReleased += OnYAxisPointerReleased;
        _yAxisCanvas.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);

        BuildContextMenu();
    }

    /// <summary>
    /// Attaches the right-click menu to the overlay canvas. Indicator items only raise events for a
    /// listener to act on; drawing items switch the pane into placement mode or change the drawing
    /// list.
    /// </summary>
    private void BuildContextMenu()
    {
        if (_crosshairCanvas is null) return;
        var menu = new ContextMenu();

        // Kept in a field so UpdatePropertiesMenuLabel can rename it when the indicator name
        // changes.
        _propertiesMenuItem = new MenuItem { Header = "Indicator Properties..." };
        _propertiesMenuItem.Click += (_, _) => OnSettingsRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(_propertiesMenuItem);

        var deleteItem = new MenuItem { Header = "Delete Indicator" };
        deleteItem.Click += (_, _) => OnCloseRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(deleteItem);

        menu.Items.Add(new Separator());

        var trendlineItem = new MenuItem { Header = "Draw Trendline" };
        // Choosing a draw item only arms the mode; the drawing is created by the following left
        // click(s) in OnPanePointerPressed.
        trendlineItem.Click += (_, _) => SetDrawingMode(OscillatorDrawingType.Trendline);
        menu.Items.Add(trendlineItem);

        var hLineItem = new MenuItem { Header = "Draw Horizontal Line" };
        hLineItem.Click += (_, _) => SetDrawingMode(OscillatorDrawingType.HorizontalLine);
        menu.Items.Add(hLineItem);

        var vLineItem = new MenuItem { Header = "Draw Vertical Line" };
        vLineItem.Click += (_, _) => SetDrawingMode(OscillatorDrawingType.VerticalLine);
        menu.Items.Add(vLineItem);

        menu.Items.Add(new Separator());

        var deleteSelectedItem = new MenuItem { Header = "Delete Selected" };
        // Removes the current selection, if any, and raises DrawingsChanged so the change can be
        // persisted.
        deleteSelectedItem.Click += (_, _) =>
        {
            if (_selectedDrawing is not null)
            {
                _drawings.Remove(_selectedDrawing);
                _selectedDrawing = null;
                _activeHandle = SelectedHandle_None;
                DrawingsChanged?.Invoke();
                Redraw();
            }
        };
        menu.Items.Add(deleteSelectedItem);

        var clearDrawingsItem = new MenuItem { Header = "Clear All Drawings" };
        // Also cancels any half-placed trendline; nothing happens, not even a redraw, when the
        // list is already empty.
        clearDrawingsItem.Click += (_, _) =>
        {
            if (_drawings.Count > 0)
            {
                _drawings.Clear();
                _selectedDrawing = null;
                CancelInProgressDrawing();
                DrawingsChanged?.Invoke();
                Redraw();
            }
        };
        menu.Items.Add(clearDrawingsItem);

        var cancelDrawingItem = new MenuItem { Header = "Cancel Drawing" };
        cancelDrawingItem.Click += (_, _) => CancelInProgressDrawing();
        menu.Items.Add(cancelDrawingItem);

        _crosshairCanvas.ContextMenu = menu;
        // Sets the label once the menu exists, since UpdateTitleText may not have run yet.
        UpdatePropertiesMenuLabel();
    }

    /// <summary>
    /// Example: with _name "RSI" the item reads "RSI Properties..."; an empty name falls back to
    /// the generic label.
    /// </summary>
    private void UpdatePropertiesMenuLabel()
    {
        if (_propertiesMenuItem is null) return;
        if (string.IsNullOrEmpty(_name))
            _propertiesMenuItem.Header = "Indicator Properties...";
        else
            _propertiesMenuItem.Header = $"{_name} Properties...";
    }

    /// <summary>
    /// CrosshairMoved carries the pointer X in plot-canvas pixels, CrosshairYMoved carries the
    /// pointer height converted to data units, and WheelScrolled carries the wheel's vertical
    /// delta.
    /// </summary>
    public event EventHandler? OnCloseRequested;
    public event EventHandler? OnSettingsRequested;
    public event Action<double>? CrosshairMoved;
    public event Action<double>? CrosshairYMoved;
    public event Action? CrosshairLeft;
    public event Action<double>? WheelScrolled;

    /// <summary>
    /// Sets up a single line series and chooses reference lines and zero line from the name through
    /// ConfigureReferenceLines. Any parameter text from an earlier InitializeFull is dropped.
    /// </summary>
    public void Initialize(string name, double[] values, Color lineColor)
    {
        _name = name;
        _parameterText = "";
        _series.Clear();
        _series.Add(new OscillatorSeries { Name = name, Values = values, LineColor = lineColor, RenderMode = OscillatorRenderMode.Line });
        ConfigureReferenceLines(name);
        UpdateTitleText();
        Redraw();
    }

    /// <summary>
    /// Unlike Initialize, the caller supplies the reference lines and zero-line flag, and no name
    /// matching happens. The list is copied but the series objects are shared, so later
    /// UpdateSeriesValues or SetSeriesStyle calls change the caller's objects as well.
    /// </summary>
    public void InitializeFull(string name, string parameterText, List<OscillatorSeries> series,
        List<OscillatorReferenceLine>? referenceLines = null, bool showZeroLine = true)
    {
        _name = name;
        _parameterText = parameterText;
        _showZeroLine = showZeroLine;
        _series.Clear();
        _series.AddRange(series);
        _referenceLines.Clear();
        if (referenceLines is not null)
            _referenceLines.AddRange(referenceLines);
        UpdateTitleText();
        Redraw();
    }

    /// <summary>
    /// Replaces values and color of the first series, creating a default series if there is none;
    /// other series are left as they are.
    /// </summary>
    public void UpdateValues(double[] values, Color lineColor)
    {
        if (_series.Count == 0)
            _series.Add(new OscillatorSeries());

        _series[0].Values = values;
        _series[0].LineColor = lineColor;
        Redraw();
    }

    /// <summary>
    /// An out-of-range index is ignored, and no redraw happens in that case.
    /// </summary>
    public void UpdateSeriesValues(int seriesIndex, double[] values)
    {
        if (seriesIndex >= 0 && seriesIndex < _series.Count)
        {
            _series[seriesIndex].Values = values;
            Redraw();
        }
    }

    /// <summary>
    /// The end is exclusive; for example (100, 150) shows bars 100 to 149. Passing (0, 0) returns
    /// to showing all data.
    /// </summary>
    public void SynchronizeXAxis(int startIndex, int endIndex)
    {
        _startIndex = startIndex;
        _endIndex = endIndex;
        Redraw();
    }

    /// <summary>
    /// Stores all three values every time but redraws only when one of them changed; bar spacings
    /// closer than 0.001 count as equal.
    /// </summary>
    public void SetGridStyle(double barSpacing, Color gridColor, bool showGrid)
    {
        bool changed = Math.Abs(barSpacing - _gridBarSpacing) > 0.001 ||
                       gridColor != _gridColor ||
                       showGrid != _showGrid;
        _gridBarSpacing = barSpacing;
        _gridColor = gridColor;
        _showGrid = showGrid;
        if (changed) Redraw();
    }

    /// <summary>
    /// Ignores non-positive widths and changes under half a pixel. It resizes the axis column and
    /// its canvas but does not redraw, so the axis labels are rebuilt at the next Redraw.
    /// </summary>
    public void SetYAxisWidth(double width)
    {
        if (width <= 0 || Math.Abs(width - _yAxisWidth) < 0.5) return;
        _yAxisWidth = width;
        if (_chartGrid is not null && _chartGrid.ColumnDefinitions.Count >= 2)
        {
            _chartGrid.ColumnDefinitions[1].Width = new GridLength(width);
        }

        if (_yAxisCanvas is not null)
        {
            _yAxisCanvas.Width = width;
        }
    }

    /// <summary>
    /// The same background brush is given to both the plot and the axis canvas.
    /// </summary>
    public void SetBackgroundColor(Color background, Color separator)
    {
        var brush = new SolidColorBrush(background);
        if (_canvas is not null)
            _canvas.Background = brush;
        if (_yAxisCanvas is not null)
            _yAxisCanvas.Background = brush;
        if (_topSeparator is not null)
            _topSeparator.BorderBrush = new SolidColorBrush(separator);
    }

    public void SetTopSeparatorVisible(bool visible)
    {
        if (_topSeparator is not null)
            _topSeparator.IsVisible = visible;
    }

    /// <summary>
    /// Keeps the previous Y, so a horizontal line and badge stay at the last height until
    /// HideCrosshair resets Y to -1.
    /// </summary>
    public void ShowCrosshairAt(double xPixel)
    {
        _crosshairX = xPixel;
        _crosshairVisible = true;
        DrawCrosshair();
    }

    public void ShowCrosshairAt(double xPixel, double yPixel)
    {
        _crosshairX = xPixel;
        _crosshairY = yPixel;
        _crosshairVisible = true;
        DrawCrosshair();
    }

    /// <summary>
    /// Resets both coordinates, so a later ShowCrosshairAt(x) without Y draws only the vertical
    /// line.
    /// </summary>
    public void HideCrosshair()
    {
        _crosshairVisible = false;
        _crosshairX = -1;
        _crosshairY = -1;
        _crosshairCanvas?.Children.Clear();
    }

    /// <summary>
    /// Arming a mode discards any half-placed trendline; the cross cursor signals that the next
    /// click places a point.
    /// </summary>
    public void SetDrawingMode(OscillatorDrawingType mode)
    {
        _drawingMode = mode;
        _drawingInProgress = null;
        _drawingPreviewEnd = null;
        if (_crosshairCanvas is not null)
            _crosshairCanvas.Cursor = new Cursor(StandardCursorType.Cross);
    }

    public void CancelInProgressDrawing()
    {
        _drawingMode = null;
        _drawingInProgress = null;
        _drawingPreviewEnd = null;
        if (_crosshairCanvas is not null)
            _crosshairCanvas.Cursor = Cursor.Default;
        Redraw();
    }

    /// <summary>
    /// Returns field-by-field copies, so callers can change the result without affecting the pane's
    /// drawings.
    /// </summary>
    public IReadOnlyList<OscillatorPaneDrawing> GetDrawings()
    {
        return _drawings.Select(d => new OscillatorPaneDrawing
        {
            Type = d.Type,
            StartIndex = d.StartIndex,
            StartValue = d.StartValue,
            EndIndex = d.EndIndex,
            EndValue = d.EndValue,
            ColorHex = d.ColorHex,
            Thickness = d.Thickness,
            IsDashed = d.IsDashed
        }).ToList();
    }

    /// <summary>
    /// Stores the given objects themselves, not copies, and draws them on the next redraw.
    /// </summary>
    public void SetDrawings(IEnumerable<OscillatorPaneDrawing> drawings)
    {
        _drawings.Clear();
        if (drawings is not null)
            _drawings.AddRange(drawings);
        Redraw();
    }

    /// <summary>
    /// Chooses reference lines by case-insensitive substring match on the name, checked in order.
    /// Example: "StochasticRSI" contains "RSI", so it gets 30/70/50 and never reaches the
    /// Stochastic branch with 20/80. Only a name that matches neither branch gets the zero line.
    /// </summary>
    private void ConfigureReferenceLines(string name)
    {
        _referenceLines.Clear();
        _showZeroLine = false;

        string upper = name.ToUpperInvariant();
        if (upper.Contains("RSI") || upper.Contains("MFI") || upper.Contains("DEMARKER"))
        {
            _referenceLines.Add(new OscillatorReferenceLine { Value = 30, ColorHex = "#444444", IsDashed = true, Label = "30" });
            _referenceLines.Add(new OscillatorReferenceLine { Value = 70, ColorHex = "#444444", IsDashed = true, Label = "70" });
            _referenceLines.Add(new OscillatorReferenceLine { Value = 50, ColorHex = "#333333", IsDashed = true });
            return;
        }

        if (upper.Contains("STOCHASTIC") || upper.Contains("WILLIAMS"))
        {
            _referenceLines.Add(new OscillatorReferenceLine { Value = 20, ColorHex = "#444444", IsDashed = true, Label = "20" });
            _referenceLines.Add(new OscillatorReferenceLine { Value = 80, ColorHex = "#444444", IsDashed = true, Label = "80" });
            return;
        }

        _showZeroLine = true;
    }

    /// <summary>
    /// Names starting with MACD get a white title; all others use the light grey that
    /// InitializeComponent starts with.
    /// </summary>
    private void UpdateTitleText()
    {
        if (_titleText is null) return;
        _titleText.Text = _name + _parameterText;
        _titleText.Foreground = _name.StartsWith("MACD", StringComparison.OrdinalIgnoreCase)
            ? new SolidColorBrush(Color.Parse("#FFFFFF"))
            : new SolidColorBrush(Color.Parse("#CCCCCC"));
        UpdatePropertiesMenuLabel();
    }

    /// <summary>
    /// Shows one value per series at the last visible bar, left of the axis and right of the title.
    /// Series that are empty, or whose value there is NaN or infinite, are skipped, as is a MACD
    /// histogram. Example: _endIndex 120 and a 100-long series give index 119, clamped to 99. With
    /// no window set (_endIndex 0) the last element is used.
    /// </summary>
    private void UpdateCurrentValueLabel()
    {
        if (_currentValueText is null || _series.Count == 0) return;

        var parts = new List<string>();
        foreach (var series in _series)
        {
            if (series.Values.Length == 0)
                continue;

            // The MACD histogram series is left out of the value label
            if (_name.StartsWith("MACD", StringComparison.OrdinalIgnoreCase) && series.RenderMode == OscillatorRenderMode.Histogram)
                continue;

            int endIndex = _endIndex > 0 ? _endIndex - 1 : series.Values.Length - 1;
            endIndex = Math.Clamp(endIndex, 0, series.Values.Length - 1);
            double lastValue = series.Values[endIndex];
            if (double.IsNaN(lastValue) || double.IsInfinity(lastValue))
                continue;

            parts.Add(FormatValue(lastValue));
        }

        _currentValueText.Text = string.Join("  ", parts);

        // Places the values 6 px after the measured title, on top of the title's own 4 px left
        // margin, so they follow the title text even when its length changes.
        double titleWidth = MeasureTitleWidth();
        _currentValueText.Margin = new Thickness(4 + titleWidth + 6, 2, 0, 0);

        if (_name.StartsWith("MACD", StringComparison.OrdinalIgnoreCase))
            _currentValueText.Foreground = new SolidColorBrush(Color.Parse("#FFFFFF"));
        else if (_series.Count > 0)
            _currentValueText.Foreground = new SolidColorBrush(_series[0].LineColor);
    }

    /// <summary>
    /// Measures the title with the block's own typeface, size and culture; trailing spaces count
    /// toward the width.
    /// </summary>
    private double MeasureTitleWidth()
    {
        if (_titleText is null) return 0;
        return new FormattedText(
            _titleText.Text ?? string.Empty,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(_titleText.FontFamily ?? FontFamily.Default),
            _titleText.FontSize,
            _titleText.Foreground).WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Rebuilds the pane. It clears both canvases, reads the canvas size, resolves the bar window,
    /// sets the value range (manual, or the data range widened by reference lines, zero and 8%
    /// padding), then draws layers in z-order and refreshes the axis, value label and crosshair. It
    /// stops early, leaving the canvases empty, when the canvas has no size, there are no series,
    /// the window is empty, or no finite value is visible.
    /// </summary>
    private void Redraw()
    {
        if (_canvas is null) return;
        _canvas.Children.Clear();
        _yAxisCanvas?.Children.Clear();

        _chartAreaWidth = _canvas.Bounds.Width;
        _chartAreaHeight = _canvas.Bounds.Height;
        if (_chartAreaWidth <= 0 || _chartAreaHeight <= 0 || _series.Count == 0)
            return;

        int dataStart = _startIndex;
        int dataEnd = _endIndex;
        int maxLength = _series.Max(s => s.Values.Length);
        // Both bounds at zero or below means no window was set, so the full length of the longest
        // series is shown.
        if (dataStart <= 0 && dataEnd <= 0)
        {
            dataStart = 0;
            dataEnd = maxLength;
        }

        // Example: start 90, end 130 with 100 values gives safeEnd 130 and endIndex 100. The data
        // stops at bar 100, but the width is still split into 40 bars, so the last 10 slots stay
        // empty.
        dataStart = Math.Max(0, dataStart);
        int safeEnd = Math.Max(dataStart, dataEnd);
        int endIndex = Math.Min(maxLength, safeEnd);
        if (dataStart >= endIndex) return;

        if (_manualYScale)
        {
            _visibleMin = _manualMin;
            _visibleMax = _manualMax;
        }
        else
        {
            // Sentinels that any finite value replaces; if they survive the scan, no drawable
            // value is in view.
            _visibleMin = double.MaxValue;
            _visibleMax = double.MinValue;

            foreach (var series in _series)
            {
                int seriesEnd = Math.Min(endIndex, series.Values.Length);
                for (int i = dataStart; i < seriesEnd; i++)
                {
                    var value = series.Values[i];
                    if (double.IsNaN(value) || double.IsInfinity(value)) continue;
                    if (value < _visibleMin) _visibleMin = value;
                    if (value > _visibleMax) _visibleMax = value;
                }
            }

            if (_visibleMin == double.MaxValue) return;

            // Reference lines widen the range so they stay on screen even when the data never
            // reaches them.
            foreach (var line in _referenceLines)
            {
                if (line.Value < _visibleMin) _visibleMin = line.Value;
                if (line.Value > _visibleMax) _visibleMax = line.Value;
            }

            if (_showZeroLine)
            {
                if (0 < _visibleMin) _visibleMin = 0;
                if (0 > _visibleMax) _visibleMax = 0;
            }

            // A flat series would give zero height, so a range below 1e-10 is treated as 1: values
            // all at 5 become 4.92 to 5.08.
            double range = _visibleMax - _visibleMin;
            if (range < 1e-10) range = 1;

            // Example: RSI values from 20 to 80 with lines at 30, 50, 70 already inside give range
            // 60, so the view is 15.2 to 84.8.
            _visibleMin -= range * 0.08;
            _visibleMax += range * 0.08;
        }

        double drawHeight = _chartAreaHeight - TopPadding - BottomPadding;
        // Uses safeEnd, not the data-clamped end, so the bar width matches the requested window
        // even past the end of the data.
        int visibleCount = safeEnd - dataStart;
        double barWidth = _chartAreaWidth / Math.Max(1, visibleCount);

        // Children render in the order added: grid first, then reference and zero lines, then
        // series, then user drawings on top.
        DrawGridLines(drawHeight);
        DrawVerticalGridLines(barWidth, visibleCount);
        DrawReferenceLines(drawHeight);
        if (_showZeroLine)
            DrawHorizontalLine(0, "#888888", false, drawHeight, 1.2);

        foreach (var series in _series)
        {
            int seriesEnd = Math.Min(endIndex, series.Values.Length);
            // LineAndHistogram draws the bars first so the line is painted over them.
            if (series.RenderMode is OscillatorRenderMode.Histogram or OscillatorRenderMode.LineAndHistogram)
                DrawHistogram(series, dataStart, seriesEnd, visibleCount, barWidth, drawHeight);
            if (series.RenderMode is OscillatorRenderMode.Line or OscillatorRenderMode.LineAndHistogram)
                DrawLine(series, dataStart, seriesEnd, visibleCount, barWidth, drawHeight);
        }

        DrawUserDrawings(dataStart, barWidth, drawHeight);
        DrawYAxis(drawHeight);
        UpdateCurrentValueLabel();

        // The overlay is not cleared by Redraw, so the crosshair is redrawn to match the new size
        // and range.
        if (_crosshairVisible)
            DrawCrosshair();
    }

    /// <summary>
    /// Draws saved drawings, then, while a trendline is half placed, a yellow dashed preview. The
    /// preview runs from the stored start to the pointer converted to data units; if that
    /// conversion fails, it stays at the start point.
    /// </summary>
    private void DrawUserDrawings(int startIdx, double barWidth, double drawHeight)
    {
        if (_canvas is null) return;

        foreach (var d in _drawings)
        {
            DrawSingleDrawing(d, startIdx, barWidth, drawHeight, isPreview: false);
        }

        if (_drawingInProgress is not null && _drawingPreviewEnd is not null)
        {
            var previewEnd = _drawingPreviewEnd.Value;
            var preview = new OscillatorPaneDrawing
            {
                Type = _drawingInProgress.Type,
                StartIndex = _drawingInProgress.StartIndex,
                StartValue = _drawingInProgress.StartValue,
                EndIndex = _drawingInProgress.EndIndex,
                EndValue = _drawingInProgress.EndValue,
                ColorHex = "#FFD54F",
                Thickness = 1,
                IsDashed = true
            };

            var dataPos = PixelToData(previewEnd.X, previewEnd.Y);
            if (dataPos is not null)
            {
                preview.EndIndex = dataPos.Value.Index;
                preview.EndValue = dataPos.Value.Value;
            }

            DrawSingleDrawing(preview, startIdx, barWidth, drawHeight, isPreview: true);
        }
    }

    /// <summary>
    /// Converts a drawing's bar index to the bar's center: x = (index - startIdx + 0.5) * barWidth.
    /// For example index 105, startIdx 100 and 8 px bars give 44. A color that fails to parse falls
    /// back to yellow. Selected, non-preview drawings get handles: two for a trendline, one at the
    /// start point for the other types.
    /// </summary>
    private void DrawSingleDrawing(OscillatorPaneDrawing d, int startIdx, double barWidth, double drawHeight, bool isPreview)
    {
        if (_canvas is null) return;

        double startX = (d.StartIndex - startIdx + 0.5) * barWidth;
        double startY = ValueToY(d.StartValue, drawHeight);
        double endX = (d.EndIndex - startIdx + 0.5) * barWidth;
        double endY = ValueToY(d.EndValue, drawHeight);

        Color c;
        try { c = Color.Parse(d.ColorHex); }
        catch { c = Color.Parse("#FFFF00"); }
        var colorBrush = new SolidColorBrush(c);

        AvaloniaList<double>? dashes = (d.IsDashed || isPreview) ? new AvaloniaList<double> { 4, 3 } : null;

        switch (d.Type)
        {
            case OscillatorDrawingType.Trendline:
                _canvas.Children.Add(new Line
                {
                    StartPoint = new Point(startX, startY),
                    EndPoint = new Point(endX, endY),
                    Stroke = colorBrush,
                    StrokeThickness = d.Thickness,
                    StrokeDashArray = dashes
                });
                break;

            // Only the start value matters; the line spans the full plot width.
            case OscillatorDrawingType.HorizontalLine:
                _canvas.Children.Add(new Line
                {
                    StartPoint = new Point(0, startY),
                    EndPoint = new Point(_chartAreaWidth, startY),
                    Stroke = colorBrush,
                    StrokeThickness = d.Thickness,
                    StrokeDashArray = dashes
                });
                break;

            // Runs from the top of the canvas to the bottom of the drawing area, excluding the
            // bottom padding.
            case OscillatorDrawingType.VerticalLine:
                _canvas.Children.Add(new Line
                {
                    StartPoint = new Point(startX, 0),
                    EndPoint = new Point(startX, drawHeight + TopPadding),
                    Stroke = colorBrush,
                    StrokeThickness = d.Thickness,
                    StrokeDashArray = dashes
                });
                break;
        }

        if (!isPreview && d == _selectedDrawing)
        {
            DrawHandle(startX, startY);
            if (d.Type == OscillatorDrawingType.Trendline)
                DrawHandle(endX, endY);
        }
    }

    /// <summary>
    /// Draws a 9 px square whose center is offset 4.5 px from the corner, so it sits centered on
    /// the given point.
    /// </summary>
    private void DrawHandle(double x, double y)
    {
        if (_canvas is null) return;
        var fill = new SolidColorBrush(Color.Parse("#FFFFFF"), 1.0);
        var stroke = new SolidColorBrush(Color.Parse("#1976D2"), 1.0);
        var handle = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 9,
            Height = 9,
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = 1.5
        };
        Canvas.SetLeft(handle, x - 4.5);
        Canvas.SetTop(handle, y - 4.5);
        _canvas.Children.Add(handle);
    }

    /// <summary>
    /// Linear map with _visibleMax at TopPadding and _visibleMin at TopPadding + drawHeight.
    /// Example: range 0 to 100 and drawHeight 92 put value 25 at 4 + 0.75 * 92 = 73. PixelToData
    /// and the pointer handlers use the inverse.
    /// </summary>
    private double ValueToY(double value, double drawHeight) =>
        TopPadding + (_visibleMax - value) / (_visibleMax - _visibleMin) * drawHeight;

    /// <summary>
    /// Builds one polyline through the bar centers. Non-finite values are left out and the line
    /// joins their neighbours across the gap. Fewer than two drawable points draw nothing. The loop
    /// stops at the series end even if the window is longer.
    /// </summary>
    private void DrawLine(OscillatorSeries series, int startIdx, int endIdx, int visibleCount, double barWidth, double drawHeight)
    {
        if (_canvas is null) return;

        var points = new List<Point>();
        for (int j = 0; j < visibleCount; j++)
        {
            int i = startIdx + j;
            if (i >= series.Values.Length) break;
            double value = series.Values[i];
            if (double.IsNaN(value) || double.IsInfinity(value)) continue;
            points.Add(new Point((j + 0.5) * barWidth, ValueToY(value, drawHeight)));
        }

        if (points.Count < 2) return;

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(points[0], false);
            for (int i = 1; i < points.Count; i++)
                context.LineTo(points[i]);
        }

        _canvas.Children.Add(new Path
        {
            Data = geometry,
            Stroke = new SolidColorBrush(series.LineColor),
            StrokeThickness = series.LineThickness
        });
    }

    /// <summary>
    /// Draws one bar per visible value from the zero level. MACD panes use a thin vertical stroke
    /// of 24% of the bar width, kept between 1.4 and 2.6 px, always in the positive color. Other
    /// panes use filled rectangles colored by sign.
    /// </summary>
    private void DrawHistogram(OscillatorSeries series, int startIdx, int endIdx, int visibleCount, double barWidth, double drawHeight)
    {
        if (_canvas is null) return;

        double zeroY = ValueToY(0, drawHeight);
        bool isMacd = _name.StartsWith("MACD", StringComparison.OrdinalIgnoreCase);

        for (int j = 0; j < visibleCount; j++)
        {
            int i = startIdx + j;
            if (i >= series.Values.Length) break;
            double value = series.Values[i];
            if (double.IsNaN(value) || double.IsInfinity(value)) continue;

            double y = ValueToY(value, drawHeight);

            if (isMacd)
            {
                double x = (j + 0.5) * barWidth;
                double strokeWidth = Math.Max(1.4, Math.Min(2.6, barWidth * 0.24));
                _canvas.Children.Add(new Line
                {
                    StartPoint = new Point(x, zeroY),
                    EndPoint = new Point(x, y),
                    Stroke = new SolidColorBrush(series.HistogramPositiveColor),
                    StrokeThickness = strokeWidth
                });
            }
            else
            {
                // Example with 10 px bars: padding 1.5, rectangle at j*10 + 0.75, width 8.5. The
                // 0.5 px minimum height keeps zero values visible.
                double padding = Math.Max(1, barWidth * 0.15);
                double x = j * barWidth + padding / 2;
                double width = Math.Max(1, barWidth - padding);
                bool positive = value >= 0;
                double top = positive ? y : zeroY;
                double height = Math.Max(0.5, Math.Abs(y - zeroY));

                var rect = new Avalonia.Controls.Shapes.Rectangle
                {
                    Width = width,
                    Height = height,
                    Fill = new SolidColorBrush(positive ? series.HistogramPositiveColor : series.HistogramNegativeColor)
                };
                Canvas.SetLeft(rect, x);
                Canvas.SetTop(rect, top);
                _canvas.Children.Add(rect);
            }
        }
    }

    /// <summary>
    /// Horizontal grid lines at round multiples of the step from CalculateNiceStep. Example: range
    /// 15.2 to 84.8 gives step 20 and lines at 20, 40, 60, 80. These lines do not depend on
    /// _showGrid and use their own fixed color.
    /// </summary>
    private void DrawGridLines(double drawHeight)
    {
        if (_canvas is null) return;

        double step = CalculateNiceStep(_visibleMax - _visibleMin, DesiredGridLines);
        double start = Math.Ceiling(_visibleMin / step) * step;

        for (double v = start; v <= _visibleMax; v += step)
        {
            double y = ValueToY(v, drawHeight);
            if (y < 0 || y > _chartAreaHeight) continue;

            _canvas.Children.Add(new Line
            {
                StartPoint = new Point(0, y),
                EndPoint = new Point(_chartAreaWidth, y),
                Stroke = new SolidColorBrush(Color.Parse("#1A1A1A")),
                StrokeThickness = 0.5
            });
        }
    }

    /// <summary>
    /// Draws a line through about every tenth visible bar. Example: 45 visible bars give step 4,
    /// lines at bars 0, 4, 8 and so on, each at the bar center i * spacing + spacing / 2. Lines
    /// past the plot width are skipped.
    /// </summary>
    private void DrawVerticalGridLines(double barWidth, int visibleCount)
    {
        if (_canvas is null || visibleCount <= 0) return;
        if (!_showGrid) return;

        double spacing = _gridBarSpacing > 0 ? _gridBarSpacing : barWidth;
        int step = Math.Max(1, visibleCount / 10);
        var color = new SolidColorBrush(_gridColor);

        for (int i = 0; i < visibleCount; i += step)
        {
            double x = i * spacing + spacing / 2;
            if (x < 0 || x > _chartAreaWidth) continue;

            _canvas.Children.Add(new Line
            {
                StartPoint = new Point(x, 0),
                EndPoint = new Point(x, _chartAreaHeight),
                Stroke = color,
                StrokeThickness = 1
            });
        }
    }

    private void DrawReferenceLines(double drawHeight)
    {
        foreach (var line in _referenceLines)
            DrawHorizontalLine(line.Value, line.ColorHex, line.IsDashed, drawHeight, 0.7);
    }

    /// <summary>
    /// Skips the line entirely when its value maps outside the canvas, which is only possible in
    /// manual scale mode or with a very small canvas.
    /// </summary>
    private void DrawHorizontalLine(double value, string colorHex, bool isDashed, double drawHeight, double thickness)
    {
        if (_canvas is null) return;

        double y = ValueToY(value, drawHeight);
        if (y < 0 || y > _chartAreaHeight) return;

        var line = new Line
        {
            StartPoint = new Point(0, y),
            EndPoint = new Point(_chartAreaWidth, y),
            Stroke = new SolidColorBrush(Color.Parse(colorHex)),
            StrokeThickness = thickness
        };

        if (isDashed)
            line.StrokeDashArray = new AvaloniaList<double> { 4, 3 };

        _canvas.Children.Add(line);
    }

    /// <summary>
    /// Draws the axis border and labels at the same round values as the horizontal grid lines, then
    /// labels for reference lines that have a Label, in their own color. Labels within 5 px of the
    /// top or bottom edge are skipped, and each is shifted up to sit roughly centered on its level.
    /// </summary>
    private void DrawYAxis(double drawHeight)
    {
        if (_yAxisCanvas is null) return;
        _yAxisCanvas.Children.Clear();

        _yAxisCanvas.Children.Add(new Line
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, _chartAreaHeight),
            Stroke = new SolidColorBrush(Color.Parse("#2A2A2A")),
            StrokeThickness = 1
        });

        double step = CalculateNiceStep(_visibleMax - _visibleMin, DesiredGridLines);
        double start = Math.Ceiling(_visibleMin / step) * step;

        for (double v = start; v <= _visibleMax; v += step)
        {
            double y = ValueToY(v, drawHeight);
            if (y < 5 || y > _chartAreaHeight - 5) continue;

            var label = new TextBlock
            {
                Text = FormatValue(v),
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.Parse("#888888"))
            };
            Canvas.SetLeft(label, 4);
            Canvas.SetTop(label, y - 7);
            _yAxisCanvas.Children.Add(label);
        }

        foreach (var line in _referenceLines)
        {
            if (string.IsNullOrEmpty(line.Label)) continue;
            double y = ValueToY(line.Value, drawHeight);
            if (y < 5 || y > _chartAreaHeight - 5) continue;

            var label = new TextBlock
            {
                Text = line.Label,
                FontSize = 8,
                Foreground = new SolidColorBrush(Color.Parse(line.ColorHex))
            };
            Canvas.SetLeft(label, 4);
            Canvas.SetTop(label, y - 6);
            _yAxisCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// A handle drag takes priority, then the preview of a half-placed trendline; only otherwise is
    /// the crosshair drawn and its position raised. The Y value uses the inverse of ValueToY: with
    /// range 0 to 100 and drawHeight 92, Y 73 gives 25.
    /// </summary>
    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_canvas is null) return;
        var pos = e.GetPosition(_canvas);
        _crosshairX = pos.X;
        _crosshairY = pos.Y;
        _crosshairVisible = true;

        if (_isDraggingHandle && _selectedDrawing is not null)
        {
            ApplyDragMove(pos);
            return;
        }

        // While a trendline is half drawn, the pointer moves only the preview end, and Redraw
        // shows it; CrosshairMoved is not raised during this.
        if (_drawingInProgress is not null)
        {
            _drawingPreviewEnd = pos;
            Redraw();
            return;
        }

        DrawCrosshair();

        double drawHeight = _chartAreaHeight - TopPadding - BottomPadding;
        double value = _visibleMax - (pos.Y - TopPadding) / drawHeight * (_visibleMax - _visibleMin);
        CrosshairMoved?.Invoke(pos.X);
        CrosshairYMoved?.Invoke(value);
    }

    /// <summary>
    /// Right click opens the context menu directly and consumes the event. With a draw mode armed,
    /// a left click places a point: horizontal and vertical lines finish on the first click,
    /// trendlines on the second. Otherwise the click hit-tests drawings to start a drag, or clears
    /// the current selection when nothing was hit.
    /// </summary>
    private void OnPanePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(_crosshairCanvas).Properties;
        if (props.IsRightButtonPressed)
        {
            var menu = _crosshairCanvas?.ContextMenu;
            if (menu is not null)
            {
                menu.PlacementTarget = _crosshairCanvas;
                menu.Open(_crosshairCanvas!);
            }
            e.Handled = true;
            return;
        }

        if (!props.IsLeftButtonPressed) return;

        var pos = e.GetPosition(_canvas);

        if (_drawingMode is not null)
        {
            var dataPos = PixelToData(pos.X, pos.Y);
            // A click where the pixel cannot be converted, before layout or with an empty window,
            // is ignored and the mode stays armed.
            if (dataPos is null) return;

            var (idx, val) = dataPos.Value;
            if (_drawingInProgress is null)
            {
                _drawingInProgress = new OscillatorPaneDrawing
                {
                    Type = _drawingMode.Value,
                    StartIndex = idx,
                    StartValue = val,
                    EndIndex = idx,
                    EndValue = val
                };

                if (_drawingMode == OscillatorDrawingType.HorizontalLine ||
                    _drawingMode == OscillatorDrawingType.VerticalLine)
                {
                    _drawings.Add(_drawingInProgress);
                    FinishDrawingSession();
                }
            }
            else
            {
                _drawingInProgress.EndIndex = idx;
                _drawingInProgress.EndValue = val;
                _drawings.Add(_drawingInProgress);
                FinishDrawingSession();
            }
            e.Handled = true;
            return;
        }

        var hit = HitTestDrawings(pos);
        if (hit.Drawing is not null)
        {
            _selectedDrawing = hit.Drawing;
            _activeHandle = hit.HandleType;
            _isDraggingHandle = true;
            _dragStartPixel = pos;
            _dragStartAnchor = (hit.Drawing.StartIndex, hit.Drawing.StartValue);
            _dragEndAnchor = (hit.Drawing.EndIndex, hit.Drawing.EndValue);
            // Capturing the pointer keeps move and release events coming to the overlay while the
            // drag leaves the pane.
            e.Pointer.Capture(_crosshairCanvas);
            Redraw();
            e.Handled = true;
        }
        else if (_selectedDrawing is not null)
        {
            _selectedDrawing = null;
            _activeHandle = SelectedHandle_None;
            Redraw();
        }
    }

    /// <summary>
    /// Checks drawings from last to first so the most recently added one wins where they overlap.
    /// Trendline endpoints (within 6 px) are tested before any body (within 5 px), so a click near
    /// an end drags that end instead of moving the whole line. Bar geometry comes from _startIndex
    /// and _endIndex directly.
    /// </summary>
    private (OscillatorPaneDrawing? Drawing, string HandleType) HitTestDrawings(Point pos)
    {
        const double tol = 6.0;
        int startIdx = _startIndex;
        int visibleCount = Math.Max(1, _endIndex - _startIndex);
        double barWidth = _chartAreaWidth / visibleCount;
        double drawHeight = _chartAreaHeight - TopPadding - BottomPadding;

        for (int i = _drawings.Count - 1; i >= 0; i--)
        {
            var d = _drawings[i];
            double sx = (d.StartIndex - startIdx + 0.5) * barWidth;
            double sy = ValueToY(d.StartValue, drawHeight);
            double ex = (d.EndIndex - startIdx + 0.5) * barWidth;
            double ey = ValueToY(d.EndValue, drawHeight);

            if (d.Type == OscillatorDrawingType.Trendline)
            {
                if (Distance(pos, new Point(sx, sy)) <= tol)
                    return (d, SelectedHandle_Start);
                if (Distance(pos, new Point(ex, ey)) <= tol)
                    return (d, SelectedHandle_End);
            }

            switch (d.Type)
            {
                case OscillatorDrawingType.Trendline:
                    if (DistanceToSegment(pos, new Point(sx, sy), new Point(ex, ey)) <= tol - 1)
                        return (d, SelectedHandle_Body);
                    break;
                case OscillatorDrawingType.HorizontalLine:
                    if (Math.Abs(pos.Y - sy) <= tol - 1)
                        return (d, SelectedHandle_Body);
                    break;
                case OscillatorDrawingType.VerticalLine:
                    if (Math.Abs(pos.X - sx) <= tol - 1)
                        return (d, SelectedHandle_Body);
                    break;
            }
        }

        return (null, SelectedHandle_None);
    }

    private static double Distance(Point a, Point b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Projects p onto segment ab and clamps the position to the segment, so points beyond an end
    /// are measured to that end. Example: a (0,0), b (10,0), p (15,3) gives t 1.5 clamped to 1 and
    /// distance about 5.83. A zero-length segment falls back to the distance to a.
    /// </summary>
    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double lenSq = dx * dx + dy * dy;
        if (lenSq < 0.000000001) return Distance(p, a);
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
        t = Math.Clamp(t, 0, 1);
        Point proj = new Point(a.X + t * dx, a.Y + t * dy);
        return Distance(p, proj);
    }

    /// <summary>
    /// Leaves draw mode after a single drawing, restores the cursor and reports the change.
    /// </summary>
    private void FinishDrawingSession()
    {
        _drawingInProgress = null;
        _drawingPreviewEnd = null;
        _drawingMode = null;
        if (_crosshairCanvas is not null)
            _crosshairCanvas.Cursor = Cursor.Default;
        DrawingsChanged?.Invoke();
        Redraw();
    }

    /// <summary>
    /// Raised after a drawing is added, deleted or cleared, and once at the end of each drag, not
    /// on each pointer move.
    /// </summary>
    public event Action? DrawingsChanged;

    /// <summary>
    /// Ends a drag and releases capture; the drawing stays selected so its handles stay visible.
    /// </summary>
    private void OnPanePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_isDraggingHandle)
        {
            _isDraggingHandle = false;
            _activeHandle = SelectedHandle_None;
            e.Pointer.Capture(null);
            DrawingsChanged?.Invoke();
            Redraw();
        }
    }

    /// <summary>
    /// Start and end handles move that point to the pointer's data position. A body drag converts
    /// both the press pixel and the current pixel with the current scale and adds their difference
    /// to the endpoints saved at press. Example: press at bar 50 value 40, pointer now at bar 53
    /// value 45, so both endpoints shift by 3 bars and +5.
    /// </summary>
    private void ApplyDragMove(Point currentPixel)
    {
        if (_selectedDrawing is null) return;
        var dataPos = PixelToData(currentPixel.X, currentPixel.Y);
        if (dataPos is null) return;
        var (idx, val) = dataPos.Value;

        switch (_activeHandle)
        {
            case SelectedHandle_Start:
                _selectedDrawing.StartIndex = idx;
                _selectedDrawing.StartValue = val;
                break;
            case SelectedHandle_End:
                _selectedDrawing.EndIndex = idx;
                _selectedDrawing.EndValue = val;
                break;
            case SelectedHandle_Body:
            {
                var startPos = PixelToData(_dragStartPixel.X, _dragStartPixel.Y);
                if (startPos is not null)
                {
                    var (sIdx, sVal) = startPos.Value;
                    int deltaIdx = idx - sIdx;
                    double deltaVal = val - sVal;
                    _selectedDrawing.StartIndex = _dragStartAnchor.Index + deltaIdx;
                    _selectedDrawing.StartValue = _dragStartAnchor.Value + deltaVal;
                    _selectedDrawing.EndIndex = _dragEndAnchor.Index + deltaIdx;
                    _selectedDrawing.EndValue = _dragEndAnchor.Value + deltaVal;
                }
                break;
            }
        }
        Redraw();
    }

    /// <summary>
    /// Saves the range in view, padding included, so the drag scales from what the user sees.
    /// </summary>
    private void OnYAxisPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(_yAxisCanvas).Properties;
        if (!props.IsLeftButtonPressed) return;

        var pos = e.GetPosition(_yAxisCanvas);
        _yAxisDragging = true;
        _yAxisDragStartY = pos.Y;
        _yAxisDragStartMin = _visibleMin;
        _yAxisDragStartMax = _visibleMax;
        e.Pointer.Capture(_yAxisCanvas);
        e.Handled = true;
    }

    /// <summary>
    /// Zooms around the middle of the starting range by exp(dy / 150), limited to 0.1 to 10;
    /// dragging down widens the range and dragging up narrows it. Example: 0 to 100 dragged down
    /// 150 px gives factor e, so -85.9 to 185.9. The pane stays in manual mode after release.
    /// </summary>
    private void OnYAxisPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_yAxisDragging) return;

        var pos = e.GetPosition(_yAxisCanvas);
        double scaleFactor = Math.Clamp(Math.Exp((pos.Y - _yAxisDragStartY) / 150), 0.1, 10);

        double center = (_yAxisDragStartMin + _yAxisDragStartMax) / 2;
        double halfRange = (_yAxisDragStartMax - _yAxisDragStartMin) / 2 * scaleFactor;

        _manualYScale = true;
        _manualMin = center - halfRange;
        _manualMax = center + halfRange;
        Redraw();
    }

    private void OnYAxisPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_yAxisDragging) return;

        _yAxisDragging = false;
        e.Pointer.Capture(null);
    }

    /// <summary>
    /// Returns to auto scaling, which also brings back padding and inclusion of reference lines and
    /// zero.
    /// </summary>
    public void ResetYAxisScale()
    {
        _manualYScale = false;
        Redraw();
    }

    /// <summary>
    /// Null color or thickness leaves that setting unchanged; thickness is kept at 0.5 or more.
    /// </summary>
    public void SetSeriesStyle(int seriesIndex, Color? color, double? thickness, bool? isDashed)
    {
        if (seriesIndex < 0 || seriesIndex >= _series.Count) return;
        var s = _series[seriesIndex];
        if (color.HasValue) s.LineColor = color.Value;
        if (thickness.HasValue) s.LineThickness = Math.Max(0.5, thickness.Value);
        Redraw();
    }

    public void SetReferenceLines(IEnumerable<OscillatorReferenceLine>? lines)
    {
        _referenceLines.Clear();
        if (lines is not null)
        {
            _referenceLines.AddRange(lines);
        }
        Redraw();
    }

    /// <summary>
    /// Manual mode needs both bounds with max above min; anything else, such as (50, 50) or a null
    /// bound, switches back to auto scaling.
    /// </summary>
    public void SetManualScale(double? min, double? max)
    {
        if (min is not null && max is not null && max.Value > min.Value)
        {
            _manualMin = min.Value;
            _manualMax = max.Value;
            _manualYScale = true;
        }
        else
        {
            _manualYScale = false;
        }
        Redraw();
    }

    /// <summary>
    /// Inverse of the drawing mapping. The bar is x / barWidth truncated toward zero, so with 8 px
    /// bars x 44 is local bar 5. Neither index nor value is clamped, so points beyond the data or
    /// the visible range are still returned. It returns null when the canvas has no size or the
    /// window is empty.
    /// </summary>
    private (int Index, double Value)? PixelToData(double xPixel, double yPixel)
    {
        if (_chartAreaWidth <= 0 || _chartAreaHeight <= 0) return null;

        int startIdx = _startIndex;
        int visibleCount = _endIndex - startIdx;
        if (visibleCount <= 0) return null;

        double barWidth = _chartAreaWidth / visibleCount;
        int localIdx = (int)(xPixel / barWidth);
        int absoluteIdx = startIdx + localIdx;

        double drawHeight = _chartAreaHeight - TopPadding - BottomPadding;
        if (drawHeight <= 0) return null;

        double value = _visibleMax - (yPixel - TopPadding) / drawHeight * (_visibleMax - _visibleMin);
        return (absoluteIdx, value);
    }

    /// <summary>
    /// Hides the crosshair but keeps its coordinates.
    /// </summary>
    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _crosshairVisible = false;
        _crosshairCanvas?.Children.Clear();
        CrosshairLeft?.Invoke();
    }

    /// <summary>
    /// Passes the wheel's vertical delta on and marks the event handled, so the pane does not act
    /// on the wheel itself.
    /// </summary>
    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        WheelScrolled?.Invoke(e.Delta.Y);
        e.Handled = true;
    }

    /// <summary>
    /// Redraws the overlay from the stored coordinates. The vertical line appears whenever the
    /// crosshair is visible, while the horizontal line and value badge need a Y inside the canvas.
    /// The badge text uses the same pixel-to-value formula as PixelToData.
    /// </summary>
    private void DrawCrosshair()
    {
        if (_crosshairCanvas is null || !_crosshairVisible || _crosshairX < 0) return;

        _crosshairCanvas.Children.Clear();

        _crosshairCanvas.Children.Add(new Line
        {
            StartPoint = new Point(_crosshairX, 0),
            EndPoint = new Point(_crosshairX, _chartAreaHeight),
            Stroke = new SolidColorBrush(Color.Parse("#555555")),
            StrokeThickness = 0.7,
            StrokeDashArray = new AvaloniaList<double> { 3, 3 }
        });

        if (_crosshairY >= 0 && _crosshairY <= _chartAreaHeight)
        {
            _crosshairCanvas.Children.Add(new Line
            {
                StartPoint = new Point(0, _crosshairY),
                EndPoint = new Point(_chartAreaWidth, _crosshairY),
                Stroke = new SolidColorBrush(Color.Parse("#555555")),
                StrokeThickness = 0.7,
                StrokeDashArray = new AvaloniaList<double> { 3, 3 }
            });

            double drawHeight = _chartAreaHeight - TopPadding - BottomPadding;
            string priceText = FormatValue(_visibleMax - (_crosshairY - TopPadding) / drawHeight * (_visibleMax - _visibleMin));
            var badge = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#2962FF")),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(4, 2, 4, 2),
                Child = new TextBlock
                {
                    Text = priceText,
                    FontSize = 9,
                    Foreground = Brushes.White
                }
            };
            Canvas.SetLeft(badge, _chartAreaWidth + 2);
            Canvas.SetTop(badge, _crosshairY - 8);
            _crosshairCanvas.Children.Add(badge);
        }
    }

    /// <summary>
    /// Rounds range / desiredTicks to 1, 2, 5 or 10 times a power of ten. Example: range 100 and 4
    /// ticks give rough 25, fraction 2.5, so step 20; range 7 gives rough 1.75 and step 2. A
    /// non-positive range yields 1.
    /// </summary>
    private static double CalculateNiceStep(double range, int desiredTicks)
    {
        if (range <= 0 || desiredTicks <= 0) return 1;
        double rough = range / desiredTicks;
        double power10 = Math.Pow(10, Math.Floor(Math.Log10(rough)));
        double fraction = rough / power10;

        double nice;
        if (fraction <= 1.5) nice = 1;
        else if (fraction <= 3) nice = 2;
        else if (fraction <= 7) nice = 5;
        else nice = 10;

        return nice * power10;
    }

    /// <summary>
    /// Picks the number of decimals from the magnitude, using the current culture's separator:
    /// 1234.4 gives "1234", 55.27 gives "55.3", 3.14159 gives "3.14", 0.123456 gives "0.1235", and
    /// smaller values get six decimals.
    /// </summary>
    private static string FormatValue(double value)
    {
        double abs = Math.Abs(value);
        if (abs >= 1000) return value.ToString("F0");
        if (abs >= 10) return value.ToString("F1");
        if (abs >= 1) return value.ToString("F2");
        if (abs >= 0.01) return value.ToString("F4");
        return value.ToString("F6");
    }
}
