/*
 * Draws one or more numeric series as an oscillator pane. The pane has a title bar with the
 * current values and settings/close buttons, a clipped plotting canvas with a transparent
 * crosshair canvas on top, and a y-axis canvas. Data arrives through Initialize, InitializeFull,
 * UpdateValues, UpdateSeriesValues and SynchronizeXAxis, which call Redraw. Redraw finds the value
 * range of every series over the shared start/end index window, pads it, and rebuilds all shapes.
 * The drawing helpers map values to pixels through ValueToY, so they rely on the range and chart
 * size that Redraw sets first. Pointer moves draw the crosshair and raise events with the x pixel
 * and the value under the cursor, and resizes are coalesced by a short timer before redrawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;

namespace GARVARIA.UI.Chart.Oscillators;

public class OscillatorPane : UserControl
{
    /// <summary>
    /// Pixel height of the title bar row; it also sizes both title buttons and is the first row
    /// definition of the root grid.
    /// </summary>
    private const double TitleBarHeight = 22;
    private const double YAxisWidth = 65;
    /// <summary>
    /// TopPadding and BottomPadding are subtracted from the canvas height to get drawHeight, so the
    /// padded value range never touches the canvas edges.
    /// </summary>
    private const double TopPadding = 4;
    private const double BottomPadding = 4;
    /// <summary>
    /// Target passed to CalculateNiceStep; the number of grid lines drawn varies around it, because
    /// the step is rounded to 1, 2, 5 or 10 times a power of ten.
    /// </summary>
    private const int DesiredGridLines = 4;
    private const int RedrawDebounceMs = 20;

    private Canvas? _canvas;
    /// <summary>
    /// Shares column 0 with _canvas and receives all pointer input; it is cleared separately, so
    /// crosshair moves do not rebuild the chart.
    /// </summary>
    private Canvas? _crosshairCanvas;
    private TextBlock? _currentValueText;
    private Canvas? _yAxisCanvas;
    private TextBlock? _titleText;

    private double _chartAreaHeight;
    private double _chartAreaWidth;
    /// <summary>
    /// A value of -1 means no position: DrawCrosshair draws nothing while X is negative and omits
    /// the horizontal line while Y is outside the chart height.
    /// </summary>
    private double _crosshairX = -1;
    private double _crosshairY = -1;
    private bool _crosshairVisible;
    /// <summary>
    /// Exclusive end of the visible index window; when both it and _startIndex are zero or
    /// negative, Redraw shows every value.
    /// </summary>
    private int _endIndex;
    private string _name = "";
    private readonly List<OscillatorReferenceLine> _referenceLines = new();

    private DispatcherTimer? _redrawDebounceTimer;
    private bool _redrawPending;
    private readonly List<OscillatorSeries> _series = new();
    private bool _showZeroLine = true;

    private int _startIndex;
    private string _parameterText = "";
    /// <summary>
    /// _visibleMin and _visibleMax hold the padded range from the last successful Redraw; ValueToY,
    /// the grid, the axis and the crosshair value all read them.
    /// </summary>
    private double _visibleMax;
    private double _visibleMin;

    public OscillatorPane()
    {
        InitializeComponent();
    }

    public event EventHandler? OnCloseRequested;

    public event EventHandler? OnSettingsRequested;

    public event System.Action<double>? CrosshairMoved;

    public event System.Action<double>? CrosshairYMoved;

    public event System.Action? CrosshairLeft;

    public event System.Action<double>? WheelScrolled;

    private void InitializeComponent()
    {
        var titleBar = new Grid
        {
            Height = TitleBarHeight,
            Background = new SolidColorBrush(Color.Parse("#1A1A1A")),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto")
        };

        _titleText = new TextBlock
        {
            Text = "Oscillator",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            Foreground = new SolidColorBrush(Color.Parse("#AAAAAA"))
        };
        Grid.SetColumn(_titleText, 0);
        titleBar.Children.Add(_titleText);

        _currentValueText = new TextBlock
        {
            Text = "",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            Foreground = Brushes.White
        };
        Grid.SetColumn(_currentValueText, 1);
        titleBar.Children.Add(_currentValueText);

        var settingsButton = new Button
        {
            Content = "⚙",
            Width = TitleBarHeight,
            Height = TitleBarHeight,
            FontSize = 11,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = new SolidColorBrush(Color.Parse("#777777")),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        settingsButton.Click += (_, _) => OnSettingsRequested?.Invoke(this, EventArgs.Empty);
        Grid.SetColumn(settingsButton, 3);
        titleBar.Children.Add(settingsButton);

        var closeButton = new Button
        {
            Content = "✕",
            Width = TitleBarHeight,
            Height = TitleBarHeight,
            FontSize = 10,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = new SolidColorBrush(Color.Parse("#777777")),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        closeButton.Click += (_, _) => OnCloseRequested?.Invoke(this, EventArgs.Empty);
        Grid.SetColumn(closeButton, 4);
        titleBar.Children.Add(closeButton);

        var contentGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*," + YAxisWidth)
        };

        _canvas = new Canvas
        {
            Background = new SolidColorBrush(Color.Parse("#131722")),
            ClipToBounds = true
        };
        Grid.SetColumn(_canvas, 0);
        contentGrid.Children.Add(_canvas);

        _crosshairCanvas = new Canvas
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,
            IsHitTestVisible = true
        };
        Grid.SetColumn(_crosshairCanvas, 0);
        contentGrid.Children.Add(_crosshairCanvas);

        _yAxisCanvas = new Canvas
        {
            Background = new SolidColorBrush(Color.Parse("#131722")),
            ClipToBounds = true,
            Width = YAxisWidth
        };
        Grid.SetColumn(_yAxisCanvas, 1);
        contentGrid.Children.Add(_yAxisCanvas);

        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitions(TitleBarHeight + ",*")
        };
        Grid.SetRow(titleBar, 0);
        Grid.SetRow(contentGrid, 1);
        rootGrid.Children.Add(titleBar);
        rootGrid.Children.Add(contentGrid);
        Content = rootGrid;

        _canvas.SizeChanged += (_, _) => DebouncedRedraw();

        _crosshairCanvas.PointerMoved += OnPointerMoved;
        _crosshairCanvas.PointerExited += OnPointerExited;
        _crosshairCanvas.PointerWheelChanged += OnPointerWheelChanged;
    }

    /// <summary>
    /// Replaces all series with a single line series, clears the parameter text, and chooses
    /// reference lines and the zero line from the name. If the canvas has no size yet, Redraw draws
    /// nothing, and the SizeChanged handler redraws once layout gives it a size.
    /// </summary>
    public void Initialize(string name, double[] values, Color lineColor)
    {
        _name = name;
        _parameterText = "";

        _series.Clear();
        _series.Add(new OscillatorSeries
        {
            Name = name,
            Values = values,
            LineColor = lineColor,
            RenderMode = OscillatorRenderMode.Line
        });

        ConfigureReferenceLines(name);
        UpdateTitleText();
        Redraw();
    }

    /// <summary>
    /// Unlike Initialize, the reference lines and zero line come only from the arguments; the name
    /// does not affect them. The given lists are copied into the pane's own lists, so later changes
    /// to those lists are not seen.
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
        if (referenceLines != null) _referenceLines.AddRange(referenceLines);

        UpdateTitleText();
        Redraw();
    }

    /// <summary>
    /// Only the values and color of the first series change, and a default series is added when
    /// there is none; the render mode and other settings stay as they were.
    /// </summary>
    public void UpdateValues(double[] values, Color lineColor)
    {
        if (_series.Count == 0) _series.Add(new OscillatorSeries());
        _series[0].Values = values;
        _series[0].LineColor = lineColor;
        Redraw();
    }

    /// <summary>
    /// An index outside the current series list is ignored without a redraw.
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
    /// The indices are stored as given and clamped inside Redraw; passing 0 and 0 shows the whole
    /// data.
    /// </summary>
    public void SynchronizeXAxis(int startIndex, int endIndex)
    {
        _startIndex = startIndex;
        _endIndex = endIndex;
        Redraw();
    }

    /// <summary>
    /// The previous Y position is kept, so a horizontal line drawn earlier stays where it was until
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

    public void HideCrosshair()
    {
        _crosshairVisible = false;
        _crosshairX = -1;
        _crosshairY = -1;
        _crosshairCanvas?.Children.Clear();
    }

    /// <summary>
    /// Matching is by substring on the upper-cased name, and the first branch wins. For example,
    /// "Stochastic RSI" contains RSI, so it gets the 30/70/50 lines rather than 20/80. The zero
    /// line is shown only for names that match neither branch.
    /// </summary>
    private void ConfigureReferenceLines(string name)
    {
        _referenceLines.Clear();
        _showZeroLine = false;

        var upper = name.ToUpperInvariant();

        if (upper.Contains("RSI") || upper.Contains("MFI") || upper.Contains("DEMARKER"))
        {
            _referenceLines.Add(new OscillatorReferenceLine { Value = 30, ColorHex = "#444444", IsDashed = true, Label = "30" });
            _referenceLines.Add(
                new OscillatorReferenceLine { Value = 70, ColorHex = "#444444", IsDashed = true, Label = "70" });
            _referenceLines.Add(
                new OscillatorReferenceLine { Value = 50, ColorHex = "#333333", IsDashed = true });
        }
        else if (upper.Contains("STOCHASTIC") || upper.Contains("WILLIAMS"))
        {
            _referenceLines.Add(
                new OscillatorReferenceLine { Value = 20, ColorHex = "#444444", IsDashed = true, Label = "20" });
            _referenceLines.Add(
                new OscillatorReferenceLine { Value = 80, ColorHex = "#444444", IsDashed = true, Label = "80" });
        }
        else
        {
            _showZeroLine = true;
        }
    }

    private void UpdateTitleText()
    {
        if (_titleText == null) return;
        _titleText.Text = _name + _parameterText;
    }

    /// <summary>
    /// Builds one formatted value per series, separated by two spaces. Non-finite values are left
    /// out, so there can be fewer parts than series. The text color always comes from the first
    /// series.
    /// </summary>
    private void UpdateCurrentValueLabel()
    {
        if (_currentValueText == null || _series.Count == 0) return;

        var parts = new List<string>();

        foreach (var series in _series)
        {
            if (series.Values.Length == 0) continue;

            // The value shown is the last one in the window, at _endIndex - 1, or the last element
            // when no window is set, clamped to the series. For example, _endIndex 150 on a
            // 100-value series reads index 99.
            var idx = Math.Clamp(_endIndex > 0 ? _endIndex - 1 : series.Values.Length - 1, 0, series.Values.Length - 1);
            var value = series.Values[idx];

            if (!double.IsNaN(value) && !double.IsInfinity(value))
                parts.Add(FormatValue(value));
        }

        _currentValueText.Text = string.Join("  ", parts);

        if (_series.Count > 0)
            _currentValueText.Foreground = new SolidColorBrush(_series[0].LineColor);
    }

    /// <summary>
    /// Each call restarts the timer, so one redraw runs about 20 ms after the last of a burst of
    /// resize events. The timer is created once, and its Tick handler stops it so it fires only
    /// once per burst.
    /// </summary>
    private void DebouncedRedraw()
    {
        _redrawPending = true;

        if (_redrawDebounceTimer == null)
        {
            _redrawDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(RedrawDebounceMs)
            };
            _redrawDebounceTimer.Tick += (_, _) =>
            {
                _redrawDebounceTimer.Stop();
                if (_redrawPending)
                {
                    _redrawPending = false;
                    Redraw();
                }
            };
        }

        _redrawDebounceTimer.Stop();
        _redrawDebounceTimer.Start();
    }

    /// <summary>
    /// Both canvases are cleared before any check. An early return (no size, no series, an empty
    /// window, or no finite value) therefore leaves the pane blank rather than stale.
    /// </summary>
    private void Redraw()
    {
        if (_canvas == null) return;

        _canvas.Children.Clear();
        _yAxisCanvas?.Children.Clear();

        _chartAreaWidth = _canvas.Bounds.Width;
        _chartAreaHeight = _canvas.Bounds.Height;

        if (_chartAreaWidth <= 0 || _chartAreaHeight <= 0 || _series.Count == 0)
            return;

        var startIndex = _startIndex;
        var endIndex = _endIndex;

        // The window is clamped to the longest series; shorter series stop drawing at their own
        // length.
        var maxLength = _series.Max(s => s.Values.Length);
        if (startIndex <= 0 && endIndex <= 0)
        {
            startIndex = 0;
            endIndex = maxLength;
        }

        startIndex = Math.Max(0, startIndex);
        endIndex = Math.Min(maxLength, endIndex);
        if (startIndex >= endIndex) return;

        // These start at their extreme opposites, so if they are still unchanged after the scan,
        // no finite value lies in the window.
        _visibleMin = double.MaxValue;
        _visibleMax = double.MinValue;

        foreach (var series in _series)
            for (var i = startIndex; i < Math.Min(endIndex, series.Values.Length); i++)
            {
                var v = series.Values[i];
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                if (v < _visibleMin) _visibleMin = v;
                if (v > _visibleMax) _visibleMax = v;
            }

        if (_visibleMin == double.MaxValue) return;

        // Widens the range so the reference lines stay on screen. For example, RSI values between
        // 40 and 60 give a range of 30 to 70.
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

        // A flat series would give zero range and a division by zero in ValueToY, so the range
        // falls back to 1. For example, all values of 5 with no zero line or reference lines
        // become 4.92 to 5.08 after the 8% padding on each side.
        var range = _visibleMax - _visibleMin;
        if (range < 0.0000000001) range = 1;
        _visibleMin -= range * 0.08;
        _visibleMax += range * 0.08;

        var drawHeight = _chartAreaHeight - TopPadding - BottomPadding;
        var visibleCount = endIndex - startIndex;
        // Each index gets an equal horizontal slot; for example, a 400 px canvas with 100 visible
        // values gives 4 px per value.
        var barWidth = _chartAreaWidth / Math.Max(1, visibleCount);

        // The drawing order sets the stacking: grid lines, then reference and zero lines, then
        // histograms, then lines on top.
        DrawGridLines(drawHeight);
        DrawVerticalGridLines(barWidth, visibleCount);
        DrawReferenceLines(drawHeight);

        if (_showZeroLine) DrawHorizontalLine(0, "#888888", false, drawHeight, thickness: 1.2);

        foreach (var series in _series)
        {
            var end = Math.Min(endIndex, series.Values.Length);

            if (series.RenderMode is OscillatorRenderMode.Histogram or OscillatorRenderMode.LineAndHistogram)
                DrawHistogram(series, startIndex, end, visibleCount, barWidth, drawHeight);

            if (series.RenderMode is OscillatorRenderMode.Line or OscillatorRenderMode.LineAndHistogram)
                DrawLine(series, startIndex, end, visibleCount, barWidth, drawHeight);
        }

        DrawYAxis(drawHeight);
        UpdateCurrentValueLabel();

        if (_crosshairVisible) DrawCrosshair();
    }

    /// <summary>
    /// Maps values linearly, with _visibleMax at TopPadding and _visibleMin at TopPadding +
    /// drawHeight. For example, with a range of 0 to 100 and drawHeight 92, the value 70 maps to 4
    /// + 0.3 * 92 = 31.6.
    /// </summary>
    private double ValueToY(double value, double drawHeight)
    {
        return TopPadding + (_visibleMax - value) / (_visibleMax - _visibleMin) * drawHeight;
    }

    /// <summary>
    /// Each point sits at the centre of its value's slot. Non-finite values are skipped, so the
    /// line bridges gaps, and fewer than two finite points draws nothing. The figure is opened
    /// unfilled, so only the stroke shows.
    /// </summary>
    private void DrawLine(OscillatorSeries series, int startIdx, int endIdx,
        int visibleCount, double barWidth, double drawHeight)
    {
        if (_canvas == null) return;

        var points = new List<Point>();
        for (var i = 0; i < visibleCount; i++)
        {
            var idx = startIdx + i;
            if (idx >= series.Values.Length) break;
            var v = series.Values[idx];
            if (double.IsNaN(v) || double.IsInfinity(v)) continue;
            points.Add(new Point((i + 0.5) * barWidth, ValueToY(v, drawHeight)));
        }

        if (points.Count < 2) return;

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(points[0], false);
            for (var i = 1; i < points.Count; i++)
                ctx.LineTo(points[i]);
        }

        var path = new Path
        {
            Data = geometry,
            Stroke = new SolidColorBrush(series.LineColor),
            StrokeThickness = series.LineThickness
        };

        _canvas.Children.Add(path);
    }

    /// <summary>
    /// Bars grow from the y of zero, up for values of 0 or more and down for negatives. When zero
    /// lies outside the range, that y is off the canvas and the clipped canvas cuts the bars.
    /// </summary>
    private void DrawHistogram(OscillatorSeries series, int startIdx, int endIdx,
        int visibleCount, double barWidth, double drawHeight)
    {
        if (_canvas == null) return;

        var zeroY = ValueToY(0, drawHeight);
        // With a 4 px slot, 15% is 0.6, so the gap becomes 1 px: the bar is 3 px wide and starts
        // 0.5 px into its slot.
        var gap = Math.Max(1.0, barWidth * 0.15);

        for (var i = 0; i < visibleCount; i++)
        {
            var idx = startIdx + i;
            if (idx >= series.Values.Length) break;
            var v = series.Values[idx];
            if (double.IsNaN(v) || double.IsInfinity(v)) continue;

            var x = i * barWidth + gap / 2;
            var w = Math.Max(1, barWidth - gap);
            var barY = ValueToY(v, drawHeight);
            var isPositive = v >= 0;
            var top = isPositive ? barY : zeroY;
            // A minimum height of half a pixel keeps values at or near zero visible as a thin bar.
            var h = Math.Max(0.5, Math.Abs(barY - zeroY));

            var rect = new Rectangle
            {
                Width = w,
                Height = h,
                Fill = new SolidColorBrush(isPositive ? series.HistogramPositiveColor : series.HistogramNegativeColor)
            };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, top);
            _canvas.Children.Add(rect);
        }
    }

    /// <summary>
    /// Lines fall on multiples of the nice step at or above the minimum. For example, a padded
    /// range of -8 to 108 gives step 20, and lines at 0, 20, …, 100.
    /// </summary>
    private void DrawGridLines(double drawHeight)
    {
        if (_canvas == null) return;

        var range = _visibleMax - _visibleMin;
        var valueStep = CalculateNiceStep(range, DesiredGridLines);
        var niceMin = Math.Ceiling(_visibleMin / valueStep) * valueStep;

        for (var v = niceMin; v <= _visibleMax; v += valueStep)
        {
            var y = ValueToY(v, drawHeight);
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

    private void DrawVerticalGridLines(double barWidth, int visibleCount)
    {
        if (_canvas == null || visibleCount <= 0) return;

        // Integer division aims at about ten lines; for example, 95 visible values give a step of
        // 9, with lines at slots 0, 9, 18 and so on.
        var step = Math.Max(1, visibleCount / 10);
        for (var i = 0; i < visibleCount; i += step)
        {
            var x = (i + 0.5) * barWidth;
            if (x < 0 || x > _chartAreaWidth) continue;

            _canvas.Children.Add(new Line
            {
                StartPoint = new Point(x, 0),
                EndPoint = new Point(x, _chartAreaHeight),
                Stroke = new SolidColorBrush(Color.Parse("#1A1A1A")),
                StrokeThickness = 0.5
            });
        }
    }

    private void DrawReferenceLines(double drawHeight)
    {
        foreach (var refLine in _referenceLines)
            DrawHorizontalLine(refLine.Value, refLine.ColorHex, refLine.IsDashed, drawHeight, thickness: 0.7);
    }

    /// <summary>
    /// Lines whose y falls outside the canvas are skipped; dashed lines use 4 px on and 3 px off.
    /// </summary>
    private void DrawHorizontalLine(double value, string colorHex, bool isDashed,
        double drawHeight, double thickness)
    {
        if (_canvas == null) return;

        var y = ValueToY(value, drawHeight);
        if (y < 0 || y > _chartAreaHeight) return;

        var line = new Line
        {
            StartPoint = new Point(0, y),
            EndPoint = new Point(_chartAreaWidth, y),
            Stroke = new SolidColorBrush(Color.Parse(colorHex)),
            StrokeThickness = thickness
        };

        if (isDashed)
            line.StrokeDashArray = new AvaloniaList<double>
            {
                4, 3
            };

        _canvas.Children.Add(line);
    }

    private void DrawYAxis(double drawHeight)
    {
        if (_yAxisCanvas == null) return;
        _yAxisCanvas.Children.Clear();

        _yAxisCanvas.Children.Add(new Line
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, _chartAreaHeight),
            Stroke = new SolidColorBrush(Color.Parse("#2A2A2A")),
            StrokeThickness = 1
        });

        var range = _visibleMax - _visibleMin;
        // Uses the same step and start as DrawGridLines, so each label lines up with a horizontal
        // grid line. Labels within 5 px of the top or bottom edge are skipped so they are not cut
        // off.
        var step = CalculateNiceStep(range, DesiredGridLines);
        var niceMin = Math.Ceiling(_visibleMin / step) * step;

        for (var v = niceMin; v <= _visibleMax; v += step)
        {
            var y = ValueToY(v, drawHeight);
            if (y < 5 || y > _chartAreaHeight - 5) continue;

            var label = new TextBlock
            {
                Text = FormatValue(v),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.Parse("#888888"))
            };
            Canvas.SetLeft(label, 4);
            Canvas.SetTop(label, y - 7);
            _yAxisCanvas.Children.Add(label);
        }

        // Labelled reference lines also get an axis label in their own color, drawn after the tick
        // labels.
        foreach (var refLine in _referenceLines)
        {
            if (string.IsNullOrEmpty(refLine.Label)) continue;

            var y = ValueToY(refLine.Value, drawHeight);
            if (y < 5 || y > _chartAreaHeight - 5) continue;

            var label = new TextBlock
            {
                Text = refLine.Label,
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.Parse(refLine.ColorHex))
            };
            Canvas.SetLeft(label, 4);
            Canvas.SetTop(label, y - 6);
            _yAxisCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// The position is read relative to _canvas; the overlay shares its grid cell, so the
    /// coordinates match. The value is the inverse of ValueToY, so other panes can be synchronized
    /// by pixel X and by value.
    /// </summary>
    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_canvas == null) return;
        var pos = e.GetPosition(_canvas);
        _crosshairX = pos.X;
        _crosshairY = pos.Y;
        _crosshairVisible = true;
        DrawCrosshair();

        var drawHeight = _chartAreaHeight - TopPadding - BottomPadding;
        var value = _visibleMax - (pos.Y - TopPadding) / drawHeight * (_visibleMax - _visibleMin);

        CrosshairMoved?.Invoke(pos.X);
        CrosshairYMoved?.Invoke(value);
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _crosshairVisible = false;
        _crosshairCanvas?.Children.Clear();
        CrosshairLeft?.Invoke();
    }

    /// <summary>
    /// Marking the event handled stops the wheel from also scrolling enclosing controls; the delta
    /// is only forwarded.
    /// </summary>
    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        WheelScrolled?.Invoke(e.Delta.Y);
        e.Handled = true;
    }

    /// <summary>
    /// Rebuilds the overlay on every call. The vertical line appears whenever the crosshair is
    /// visible with a non-negative X; the horizontal line and the value label need Y within the
    /// chart height.
    /// </summary>
    private void DrawCrosshair()
    {
        if (_crosshairCanvas == null || !_crosshairVisible || _crosshairX < 0) return;

        _crosshairCanvas.Children.Clear();

        _crosshairCanvas.Children.Add(new Line
        {
            StartPoint = new Point(_crosshairX, 0),
            EndPoint = new Point(_crosshairX, _chartAreaHeight),
            Stroke = new SolidColorBrush(Color.Parse("#555555")),
            StrokeThickness = 0.7,
            StrokeDashArray = new AvaloniaList<double>
            {
                3, 3
            }
        });

        if (_crosshairY >= 0 && _crosshairY <= _chartAreaHeight)
        {
            _crosshairCanvas.Children.Add(new Line
            {
                StartPoint = new Point(0, _crosshairY),
                EndPoint = new Point(_chartAreaWidth, _crosshairY),
                Stroke = new SolidColorBrush(Color.Parse("#555555")),
                StrokeThickness = 0.7,
                StrokeDashArray = new AvaloniaList<double>
                {
                    3, 3
                }
            });

            var drawHeight = _chartAreaHeight - TopPadding - BottomPadding;
            // Same inverse mapping as in OnPointerMoved, so the label shows the value at the
            // cursor's height.
            var v = _visibleMax - (_crosshairY - TopPadding) / drawHeight * (_visibleMax - _visibleMin);
            var formatted = FormatValue(v);

            var priceLabel = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#2962FF")),
                Padding = new Thickness(4, 2, 4, 2),
                CornerRadius = new CornerRadius(2),
                Child = new TextBlock
                {
                    Text = formatted,
                    FontSize = 10,
                    Foreground = Brushes.White
                }
            };
            Canvas.SetLeft(priceLabel, _chartAreaWidth + 2);
            Canvas.SetTop(priceLabel, _crosshairY - 8);
            _crosshairCanvas.Children.Add(priceLabel);
        }
    }

    /// <summary>
    /// Rounds range / desiredTicks to 1, 2, 5 or 10 times its power of ten. For example, a range of
    /// 116 gives a rough step of 29, which normalizes to 2.9 and becomes 20; a range of 1.16 gives
    /// 0.2. A non-positive range or tick count returns 1.
    /// </summary>
    private static double CalculateNiceStep(double range, int desiredTicks)
    {
        if (range <= 0 || desiredTicks <= 0) return 1;

        var roughStep = range / desiredTicks;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
        var normalized = roughStep / magnitude;
        double niceNormalized;
        if (normalized <= 1.5)
            niceNormalized = 1;
        else if (normalized <= 3)
            niceNormalized = 2;
        else if (normalized <= 7)
            niceNormalized = 5;
        else
            niceNormalized = 10;

        return niceNormalized * magnitude;
    }

    /// <summary>
    /// Fewer decimals for larger magnitudes; for example, 56.78 becomes "56.8" and 0.5 becomes
    /// "0.5000". ToString uses the current culture, so the decimal separator can vary.
    /// </summary>
    private static string FormatValue(double value)
    {
        var absValue = Math.Abs(value);
        if (absValue >= 1000) return value.ToString("F0");
        if (absValue >= 10) return value.ToString("F1");
        if (absValue >= 1) return value.ToString("F2");
        if (absValue >= 0.01) return value.ToString("F4");
        return value.ToString("F6");
    }
}
