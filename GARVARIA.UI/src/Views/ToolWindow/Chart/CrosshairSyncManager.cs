/*
 * Draws a synchronized crosshair across a main price chart, a shared X-axis strip and any number
 * of oscillator panes, all driven by pointer events on those charts. Pointer movement over any
 * subscribed chart converts the pixel to plot coordinates, stores the X and the hovered chart, and
 * redraws a dashed vertical line at that X on every chart. A horizontal line with a value label
 * appears only on the chart under the pointer. Line objects are created lazily, kept in fields and
 * reused, and hiding only toggles their visibility. Nothing is drawn until SetEnabled(true) is
 * called, because every pointer handler returns early while disabled.
 */
using Avalonia.Input;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.Infrastructure.Services;
using Color = ScottPlot.Color;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart
{
    public class CrosshairSyncManager
    {
        /// <summary>
        /// Optional; without it the vertical line labels are empty strings.
        /// </summary>
        private ChartController _chartController;

        /// <summary>
        /// Chart that last received a move or enter event; RefreshAllCrosshairs and
        /// SyncCrosshairToCurrentPosition use it as the source chart and do nothing while it is
        /// null.
        /// </summary>
        private ScottPlot.Avalonia.AvaPlot _hoveredChart;

        /// <summary>
        /// Defaults to false, so all pointer handlers ignore input until SetEnabled(true).
        /// </summary>
        private bool _isEnabled;

        /// <summary>
        /// Registered panes, kept free of duplicate charts by AddOscillatorChart so each chart's
        /// handlers are attached once.
        /// </summary>
        private readonly List<(ScottPlot.Avalonia.AvaPlot chart, OscillatorPaneControl pane)> _oscillatorCharts =
            new List<(ScottPlot.Avalonia.AvaPlot chart, OscillatorPaneControl pane)>();

        /// <summary>
        /// Crosshair lines per oscillator chart, filled on first draw and removed together with the
        /// chart in RemoveOscillatorChart.
        /// </summary>
        private readonly Dictionary<ScottPlot.Avalonia.AvaPlot, (VerticalLine vLine, HorizontalLine hLine)> _oscillatorCrosshairs =
            new Dictionary<ScottPlot.Avalonia.AvaPlot, (VerticalLine vLine, HorizontalLine hLine)>();

        private ScottPlot.Avalonia.AvaPlot _mainChart;
        /// <summary>
        /// Null until the first draw on the main chart; the lines it holds belong to that chart's
        /// Plot.
        /// </summary>
        private (VerticalLine vLine, HorizontalLine hLine)? _mainCrosshair;
        private SharedAxisControl _sharedAxisControl;
        /// <summary>
        /// The shared axis only ever gets a vertical line here, because UpdateAllCrosshairs passes
        /// NaN and false for it.
        /// </summary>
        private (VerticalLine vLine, HorizontalLine hLine)? _sharedAxisCrosshair;
        /// <summary>
        /// Last X in plot coordinates, shared by every chart so all vertical lines line up.
        /// </summary>
        private double _currentX;

        public void SetMainChart(ScottPlot.Avalonia.AvaPlot mainChart)
        {
            // Unsubscribe from old chart
            if (_mainChart != null)
            {
                // Removing handlers before re-adding means passing the same chart twice leaves
                // exactly one subscription per event.
                _mainChart.PointerMoved -= OnChartPointerMoved;
                _mainChart.PointerEntered -= OnChartPointerEntered;
                _mainChart.PointerExited -= OnChartPointerExited;
            }

            // Lines created on a different chart's Plot cannot be reused here, so a new chart
            // forces fresh lines on the next draw; the same chart keeps its lines.
            if (_mainChart != mainChart)
                _mainCrosshair = null;
            _mainChart = mainChart;

            // Subscribe to new chart
            _mainChart.PointerMoved += OnChartPointerMoved;
            _mainChart.PointerEntered += OnChartPointerEntered;
            _mainChart.PointerExited += OnChartPointerExited;
        }

        public void SetSharedAxisControl(SharedAxisControl sharedAxisControl)
        {
            // Only the plot returned at this moment is subscribed; UpdateAllCrosshairs and
            // HideAllCrosshairs call GetPlot again each time.
            _sharedAxisControl = sharedAxisControl;

            // Subscribe to shared axis chart events
            var sharedChart = _sharedAxisControl.GetPlot();
            if (sharedChart != null)
            {
                sharedChart.PointerMoved += OnChartPointerMoved;
                sharedChart.PointerEntered += OnChartPointerEntered;
                sharedChart.PointerExited += OnChartPointerExited;
            }
        }

        // ✅ Controller is needed to convert X index -> DateTime for crosshair label
        public void SetChartController(ChartController controller)
        {
            _chartController = controller;
        }

        public void AddOscillatorChart(ScottPlot.Avalonia.AvaPlot chart, OscillatorPaneControl pane)
        {
            // A chart already in the list is ignored, so repeated calls add no extra handlers.
            if (_oscillatorCharts.Any(x => x.chart == chart)) return;

            _oscillatorCharts.Add((chart, pane));

            // Subscribe to events
            chart.PointerMoved += OnChartPointerMoved;
            chart.PointerEntered += OnChartPointerEntered;
            chart.PointerExited += OnChartPointerExited;
        }

        public void RemoveOscillatorChart(ScottPlot.Avalonia.AvaPlot chart)
        {
            // When no entry matches, FirstOrDefault yields the default tuple with both members
            // null, which the next check rejects.
            var item = _oscillatorCharts.FirstOrDefault(x => x.chart == chart);
            if (item.chart != null || item.pane != null)
            {
                _oscillatorCharts.Remove(item);

                // Unsubscribe
                chart.PointerMoved -= OnChartPointerMoved;
                chart.PointerEntered -= OnChartPointerEntered;
                chart.PointerExited -= OnChartPointerExited;

                // Remove crosshair
                if (_oscillatorCrosshairs.TryGetValue(chart, out var crosshair))
                {
                    // Lines are taken off the plot itself rather than hidden, since the chart
                    // leaves this manager's control.
                    if (crosshair.vLine != null)
                        chart.Plot.Remove(crosshair.vLine);
                    if (crosshair.hLine != null)
                        chart.Plot.Remove(crosshair.hLine);

                    _oscillatorCrosshairs.Remove(chart);
                }
            }
        }

        /// <summary>
        /// Entering a chart only records it as hovered; nothing is drawn until the first move
        /// event.
        /// </summary>
        private void OnChartPointerEntered(object sender, PointerEventArgs e)
        {
            if (!_isEnabled || !(sender is ScottPlot.Avalonia.AvaPlot chart))
                return;

            _hoveredChart = chart;
        }

        private void OnChartPointerExited(object sender, PointerEventArgs e)
        {
            // Exits while disabled are ignored, which is safe because SetEnabled(false) already
            // hid everything.
            if (!_isEnabled || !(sender is ScottPlot.Avalonia.AvaPlot chart))
                return;

            // Only hide if this is the currently hovered chart
            if (_hoveredChart == chart)
            {
                _hoveredChart = null;
                HideAllCrosshairs();
            }
        }

        private void OnChartPointerMoved(object sender, PointerEventArgs e)
        {
            if (!_isEnabled || !(sender is ScottPlot.Avalonia.AvaPlot chart))
                return;

            // Position is taken relative to the sender so the pixel matches that chart's own data
            // area.
            var position = e.GetPosition(chart);
            var coordinates = PixelToCoordinates(chart, position);

            _currentX = coordinates.X;
            _hoveredChart = chart;

            // Update ALL charts with the same X position
            UpdateAllCrosshairs(chart, coordinates);
        }

        /// <summary>
        /// Rebuilds colors from the current theme on every call, so a theme switch takes effect on
        /// the next pointer move without recreating state.
        /// </summary>
        private void UpdateAllCrosshairs(ScottPlot.Avalonia.AvaPlot sourceChart, Coordinates sourceCoords)
        {
            bool isDark = ThemeService.Instance.IsDarkMode;
            // Crosshair line color: yellow-ish like TradingView
            var lineColor = isDark
                ? Color.FromHex("#FFFF00").WithAlpha(0.7)
                : Color.FromHex("#AA9700").WithAlpha(0.7);
            var labelBgColor = isDark ? Color.FromHex("#333333") : Color.FromHex("#E0E0E0");
            var labelTextColor = isDark ? Colors.White : Colors.Black;

            // 1. Main chart
            if (_mainChart != null)
            {
                // The main chart gets the source Y and a horizontal line only when it is the chart
                // under the pointer; otherwise NaN keeps its horizontal line hidden.
                UpdateChartCrosshair(_mainChart, ref _mainCrosshair, _currentX,
                    sourceChart == _mainChart ? sourceCoords.Y : double.NaN,
                    sourceChart == _mainChart,
                    lineColor, labelBgColor, labelTextColor);
            }

            // 2. X Axis chart — chỉ vẽ vertical line
            if (_sharedAxisControl != null)
            {
                var sharedChart = _sharedAxisControl.GetPlot();
                if (sharedChart != null)
                {
                    // The shared axis strip only carries the vertical line and its time label.
                    UpdateChartCrosshair(sharedChart, ref _sharedAxisCrosshair, _currentX, double.NaN, false,
                        lineColor, labelBgColor, labelTextColor);
                }
            }

            // 3. Oscillator charts — horizontal line only on the hovered pane
            foreach (var chart in _oscillatorCharts.Select(x => x.chart).ToList())
            {
                (VerticalLine vLine, HorizontalLine hLine)? crosshair = _oscillatorCrosshairs.ContainsKey(chart)
                    ? _oscillatorCrosshairs[chart]
                    : (null, null);

                UpdateChartCrosshair(chart, ref crosshair, _currentX,
                    sourceChart == chart ? sourceCoords.Y : double.NaN,
                    sourceChart == chart,
                    lineColor, labelBgColor, labelTextColor);

                // Writes the possibly newly created lines back, since the local copy was passed by
                // ref rather than the dictionary entry.
                if (crosshair.HasValue)
                {
                    _oscillatorCrosshairs[chart] = crosshair.Value;
                }
            }
        }

        /// <summary>
        /// Updates one chart in place, creating each line on first use and otherwise moving the
        /// existing one; the ref tuple carries new lines back to the caller.
        /// </summary>
        private void UpdateChartCrosshair(ScottPlot.Avalonia.AvaPlot chart, ref (VerticalLine vLine, HorizontalLine hLine)? crosshair, double x, double y, bool showHorizontal,
            ScottPlot.Color lineColor, ScottPlot.Color labelBgColor, ScottPlot.Color labelTextColor)
        {
            // Holding the plot's Sync lock keeps a concurrent render from reading the plottables
            // while lines are added or changed.
            lock (chart.Plot.Sync)
            {
                // Get time label for X axis position
                string timeLabel = GetTimeLabelForPosition(x);

                // Update or create vertical line (luôn hiển thị)
                if (crosshair?.vLine == null)
                {
                    var vLine = chart.Plot.Add.VerticalLine(x);
                    vLine.LineColor = lineColor;
                    vLine.LineWidth = 1;
                    vLine.LinePattern = LinePattern.Dashed;
                    vLine.LabelFontSize = 9;
                    vLine.LabelFontColor = labelTextColor;
                    vLine.LabelBackgroundColor = labelBgColor;
                    vLine.LabelAlignment = Alignment.LowerRight;
                    // ✅ Label hiển thị ở trục X (dưới biểu đồ), không phải trục Y
                    vLine.LabelOppositeAxis = false;
                    vLine.LabelPadding = 3;
                    vLine.Text = timeLabel;
                    // After this branch the tuple always holds a vertical line, so the following
                    // .Value accesses cannot hit a null tuple.
                    crosshair = (vLine, crosshair?.hLine);
                }
                else
                {
                    crosshair.Value.vLine.X = x;
                    crosshair.Value.vLine.Text = timeLabel;
                }

                // Always shown, undoing any earlier HideAllCrosshairs.
                crosshair.Value.vLine.IsVisible = true;

                // Update or create horizontal line (only on the source chart)
                if (showHorizontal && !double.IsNaN(y))
                {
                    // Reached only on the source chart with a real Y; NaN from the other charts
                    // skips straight to hiding.
                    if (crosshair?.hLine == null)
                    {
                        var hLine = chart.Plot.Add.HorizontalLine(y);
                        hLine.LineColor = lineColor;
                        hLine.LineWidth = 1;
                        hLine.LinePattern = LinePattern.Dashed;
                        // Binding to the right axis matches PixelToCoordinates, which reads Y from
                        // the right axis, so the line sits exactly at the pointer.
                        hLine.Axes.YAxis = chart.Plot.Axes.Right; // Let Line Axis update so label shows at right
                        hLine.LabelFontSize = 9;
                        hLine.LabelFontColor = labelTextColor;
                        hLine.LabelBackgroundColor = labelBgColor;
                        hLine.LabelAlignment = Alignment.MiddleRight;
                        hLine.LabelOppositeAxis = true;
                        hLine.LabelPadding = 3;
                        crosshair = (crosshair?.vLine, hLine);
                    }
                    else
                    {
                        crosshair.Value.hLine.Y = y;
                    }

                    // Five decimals with padding spaces, e.g. y = 1.2345678 gives " 1.23457 ".
                    crosshair.Value.hLine.Text = $" {y:F5} ";
                    crosshair.Value.hLine.IsVisible = true;
                }
                else
                {
                    // Hides a horizontal line left over from when this chart was the source, e.g.
                    // after the pointer moves from the main chart onto an oscillator.
                    if (crosshair.Value.hLine != null)
                    {
                        crosshair.Value.hLine.IsVisible = false;
                    }
                }
            }

            // Refresh is called after the lock is released so the render does not run while this
            // method still holds Sync.
            chart.Refresh();
        }

        /// <summary>
        /// Lines are hidden, not removed, so the next move reuses them; charts with no lines yet
        /// are skipped.
        /// </summary>
        private void HideAllCrosshairs()
        {
            // Main chart
            if (_mainChart != null && _mainCrosshair.HasValue)
            {
                lock (_mainChart.Plot.Sync)
                {
                    if (_mainCrosshair.Value.vLine != null)
                        _mainCrosshair.Value.vLine.IsVisible = false;
                    if (_mainCrosshair.Value.hLine != null)
                        _mainCrosshair.Value.hLine.IsVisible = false;
                }
                _mainChart.Refresh();
            }

            // Shared X axis chart
            if (_sharedAxisControl != null && _sharedAxisCrosshair.HasValue)
            {
                var sharedChart = _sharedAxisControl.GetPlot();
                if (sharedChart != null)
                {
                    lock (sharedChart.Plot.Sync)
                    {
                        if (_sharedAxisCrosshair.Value.vLine != null)
                            _sharedAxisCrosshair.Value.vLine.IsVisible = false;
                        if (_sharedAxisCrosshair.Value.hLine != null)
                            _sharedAxisCrosshair.Value.hLine.IsVisible = false;
                    }
                    sharedChart.Refresh();
                }
            }

            // Oscillator charts
            foreach (var (chart, crosshair) in _oscillatorCrosshairs)
            {
                lock (chart.Plot.Sync)
                {
                    if (crosshair.vLine != null)
                        crosshair.vLine.IsVisible = false;
                    if (crosshair.hLine != null)
                        crosshair.hLine.IsVisible = false;
                }
                chart.Refresh();
            }
        }

        /// <summary>
        /// Maps a plot X to a bar index by rounding, e.g. 12.6 becomes bar 13, then formats that
        /// bar's time.
        /// </summary>
        private string GetTimeLabelForPosition(double x)
        {
            try
            {
                // No controller, no data, an index outside the bars, or any exception all yield an
                // empty label.
                if (_chartController == null) return "";

                var chartData = _chartController.GetChartData();
                if (chartData == null || chartData.Count == 0) return "";

                // Negative X or X past the last bar falls outside the range check and gives "".
                int index = (int)Math.Round(x);
                if (index >= 0 && index < chartData.Count)
                {
                    // A period of 60 or more shows the date only; smaller periods such as 15 show
                    // day, month and time.
                    var dt = chartData[index].Time;
                    // Format depends on current timeframe
                    if (_chartController.CurrentPeriod >= 60) // H1+ : 04 Apr 2024
                        return dt.ToString("dd MMM yyyy");
                    else // M1-M30 : 04 Apr 08:30
                        return dt.ToString("dd MMM HH:mm");
                }
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// Uses the bottom and right axes so X matches the bar index and Y matches the horizontal
        /// line's right-axis label.
        /// </summary>
        private Coordinates PixelToCoordinates(ScottPlot.Avalonia.AvaPlot chart, Avalonia.Point point)
        {
            var pixel = new Pixel((float)point.X, (float)point.Y);
            return chart.Plot.GetCoordinates(pixel, chart.Plot.Axes.Bottom, chart.Plot.Axes.Right);
        }

        public void SetEnabled(bool enabled)
        {
            // Turning off hides the lines at once; turning on draws nothing until the next pointer
            // move.
            _isEnabled = enabled;
            if (!enabled)
            {
                HideAllCrosshairs();
            }
        }

        /// <summary>
        /// Redraws at the stored X with the hovered chart as source; since Y is passed as 0, that
        /// chart's horizontal line is placed at 0 with label " 0.00000 ".
        /// </summary>
        public void RefreshAllCrosshairs()
        {
            // Re-vẽ crosshair tại vị trí _currentX hiện tại (dùng sau khi LoadHistoryDataAsync xóa sạch drawings)
            if (!_isEnabled || _hoveredChart == null) return;
            // Any exception during the redraw is swallowed, so a failed redraw leaves the
            // crosshair as it was.
            try
            {
                var coords = new ScottPlot.Coordinates(_currentX, 0);
                UpdateAllCrosshairs(_hoveredChart, coords);
            }
            catch (System.Exception) { /* ignore */ }
        }

        /// Called when switching symbol: force re-draw crosshair at current X on the new chart.
        /// Uses _currentX (last known X from previous symbol). Does nothing if disabled or no position yet.
        public void SyncCrosshairToCurrentPosition()
        {
            // Same redraw as RefreshAllCrosshairs, including Y = 0 on the hovered chart's
            // horizontal line.
            if (!_isEnabled || _hoveredChart == null) return;
            try
            {
                var coords = new ScottPlot.Coordinates(_currentX, 0);
                UpdateAllCrosshairs(_hoveredChart, coords);
            }
            catch (System.Exception) { /* ignore */ }
        }

        /// <summary>
        /// Hides lines before forgetting them, so they stay on their plots but invisible;
        /// _isEnabled, _currentX and _sharedAxisCrosshair keep their values.
        /// </summary>
        public void Clear()
        {
            // Hide crosshairs
            HideAllCrosshairs();

            // Remove event handlers
            if (_mainChart != null)
            {
                _mainChart.PointerMoved -= OnChartPointerMoved;
                _mainChart.PointerEntered -= OnChartPointerEntered;
                _mainChart.PointerExited -= OnChartPointerExited;
            }

            // Each registered oscillator chart loses its three handlers before the list is
            // emptied.
            foreach (var (chart, pane) in _oscillatorCharts)
            {
                chart.PointerMoved -= OnChartPointerMoved;
                chart.PointerEntered -= OnChartPointerEntered;
                chart.PointerExited -= OnChartPointerExited;
            }

            // With the main chart and hovered chart cleared, later refresh or sync calls return
            // early until new charts are set and hovered.
            _mainChart = null;
            _mainCrosshair = null;
            _oscillatorCharts.Clear();
            _oscillatorCrosshairs.Clear();
            _hoveredChart = null;
        }
    }
}
