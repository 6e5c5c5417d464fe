/*
 * Lets the user place a Fibonacci fan with two presses on an AvaPlot. The first press stores the
 * start point. Pointer moves then redraw a gray dotted preview from that start toward the cursor.
 * The second press replaces the preview with a FibonacciFanDrawing, which is rendered, added to
 * the shared selectable-drawings list and reported to the bridge. Preview plottables are kept in
 * one list, and the plot they were drawn on is remembered, so Deactivate and Reset can remove them
 * without being handed a plot. Both pointer handlers do nothing while the handler is inactive.
 */
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers
{
    /// <summary>
    /// Handles Fibonacci fan drawing requiring two clicks (start and end).
    /// </summary>
    public class FibonacciFanHandler : ChartActionHandlerBase
    {
        /// <summary>
        /// Optional. When null, drawings get the fixed name "Fibonacci Fan" and the handler is
        /// never switched back to mouse mode after a drawing.
        /// </summary>
        private readonly ChartController _chartController;
        /// <summary>
        /// Shared list that each finished drawing is appended to, so whoever passed it in sees
        /// every addition.
        /// </summary>
        private readonly List<SelectableDrawingObject> _selectableDrawings;
        private readonly string _text;
        /// <summary>
        /// Presses in the current drawing: 0 waits for the start point, and 1 means the start is
        /// stored and moves draw the preview. The second press sets it back to 0.
        /// </summary>
        private int _clickCount = 0;
        private double _startX, _startY;
        /// <summary>
        /// Every plottable added for the current preview, so CleanupPreview removes exactly these
        /// and leaves the rest of the plot alone.
        /// </summary>
        private readonly List<IPlottable> _previewParts = [];
        /// <summary>
        /// Plot the preview was last drawn on. Deactivate and Reset use it because they receive no
        /// plot.
        /// </summary>
        private AvaPlot _previewPlot;

        public FibonacciFanHandler(
            IChartToolbarBridge bridge,
            List<SelectableDrawingObject> selectableDrawings,
            ChartController chartController = null, string text = null)
            : base(bridge)
        {
            _selectableDrawings = selectableDrawings;
            _chartController = chartController;
            _text = text;
        }

        public override void Activate()
        {
            base.Activate();
            _clickCount = 0;
            _startX = _startY = 0;
            CleanupPreview(null);
        }

        /// <summary>
        /// Removes any preview left on the last preview plot and refreshes that plot so the gray
        /// lines disappear at once.
        /// </summary>
        public override void Deactivate()
        {
            CleanupPreview(_previewPlot);
            _previewPlot?.Refresh();
            base.Deactivate();
        }

        /// <summary>
        /// base.Reset calls Deactivate virtually, so this class's Deactivate runs too and the
        /// handler ends inactive. That second cleanup finds the list already empty.
        /// </summary>
        public override void Reset()
        {
            _clickCount = 0;
            CleanupPreview(_previewPlot);
            _previewPlot?.Refresh();
            base.Reset();
        }

        public override bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot)
        {
            if (!IsActive) return false;

            // A count above 2 cannot arise, because the second press always resets it.
            _clickCount++;

            if (_clickCount == 1)
            {
                // First click - start point
                _startX = coords.X;
                _startY = coords.Y;

                return true;
            }
            else if (_clickCount == 2)
            {
                // Second click - end point, draw final drawing
                CleanupPreview(avaPlot);

                // GenerateDrawingName is used only when a controller was supplied; otherwise the
                // fixed name is used.
                var name = _chartController?.GenerateDrawingName("FibonacciFan") ?? "Fibonacci Fan";
                var drawing = new FibonacciFanDrawing(new Coordinates(_startX, _startY), new Coordinates(coords.X, coords.Y));
                // Name and text are applied only when the settings are FibonacciDrawingSettings;
                // otherwise the drawing keeps its defaults.
                if (drawing.DrawingSettings is FibonacciDrawingSettings settings)
                {
                    settings.Name = name;
                    settings.Text = _text;
                }

                drawing.Render(avaPlot);
                _selectableDrawings.Add(drawing);

                // Notify the bridge that drawing is completed
                Bridge.NotifyChartState(ChartState.DrawingCompleted);

                // Back to 0 so the next press starts a new fan, which matters when the handler
                // stays active under KeepDrawing.
                _clickCount = 0;

                avaPlot.Refresh();

                // Handle KeepDrawing mode
                if (_chartController != null && !_chartController.KeepDrawing)
                {
                    // Leaves fan mode unless KeepDrawing is set. With no controller the handler
                    // stays active for another fan.
                    _chartController.ResetToMouseMode();
                }

                return true;
            }

            return false;
        }

        public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
        {
            // The preview runs only between the two presses, when the start exists and the end is
            // still the cursor.
            if (!IsActive || _clickCount != 1) return false;

            // Clean up previous preview
            CleanupPreview(avaPlot);

            // Draw preview lines
            _previewPlot = avaPlot;
            DrawFibonacciFanPreview(avaPlot, _startX, _startY, coords.X, coords.Y);

            avaPlot.Refresh();
            return true;
        }

        public override bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot)
        {
            return false;
        }

        /// <summary>
        /// Removes the tracked parts from the given plot under its Sync lock and empties the list.
        /// A null plot removes nothing and keeps the list. It never refreshes, so callers refresh
        /// afterwards.
        /// </summary>
        private void CleanupPreview(AvaPlot avaPlot)
        {
            if (avaPlot == null) return;

            lock (avaPlot.Plot.Sync)
            {
                foreach (var part in _previewParts)
                {
                    avaPlot.Plot.Remove(part);
                }
                _previewParts.Clear();
            }
        }

        private void DrawFibonacciFanPreview(AvaPlot avaPlot, double startX, double startY, double endX, double endY)
        {
            // All additions happen under the plot's Sync lock, so a render holding the same lock
            // never sees a half-built preview.
            lock (avaPlot.Plot.Sync)
            {
                var plt = avaPlot.Plot;
                // Limits of the bottom and right axes. The fan lines run to the visible right
                // edge, so their length depends on the current zoom.
                var limits = plt.Axes.GetLimits(plt.Axes.Bottom, plt.Axes.Right);

                // Fibonacci levels
                var fanLevels = new double[] { 0.236, 0.382, 0.500, 0.618, 0.786 };

                // Calculate change in X and Y
                var deltaX = endX - startX;
                var deltaY = endY - startY;

                // Draw base trendline
                var baseLine = plt.Add.Scatter(new[] { startX, endX }, new[] { startY, endY });
                baseLine.Color = Colors.Gray.WithAlpha(0.7);
                baseLine.LineWidth = 2;
                baseLine.LineStyle.Pattern = LinePattern.Dotted;
                baseLine.MarkerShape = MarkerShape.None;
                // Every preview part is bound to the right Y axis, the same axis used for the
                // limits, so coordinates match that axis' scale.
                baseLine.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(baseLine);

                // Draw fan lines from start point
                foreach (var level in fanLevels)
                {
                    // Calculate Y at right edge using ratio
                    var rightX = limits.Right;
                    // Each fan line passes through the start with slope level × deltaY / deltaX,
                    // extended to the right edge. Example: start (0, 100), end (10, 200) and right
                    // edge 20 give ratio 2, so level 0.5 gives rightY = 100 + 100 × 0.5 × 2 = 200.
                    // With deltaX 0 the ratio falls back to 1, so rightY is startY + deltaY ×
                    // level.
                    var ratio = deltaX != 0 ? (rightX - startX) / deltaX : 1;
                    var rightY = startY + deltaY * level * ratio;

                    var fanLine = plt.Add.Scatter(new[] { startX, rightX }, new[] { startY, rightY });
                    fanLine.Color = Colors.Gray.WithAlpha(0.5);
                    fanLine.LineWidth = 1;
                    fanLine.LineStyle.Pattern = LinePattern.Dotted;
                    fanLine.MarkerShape = MarkerShape.None;
                    fanLine.Axes.YAxis = plt.Axes.Right;
                    _previewParts.Add(fanLine);

                    // Add label
                    var label = $"{level:P1}";
                    // The label is the level as a percent with one decimal (P1, current culture),
                    // e.g. 61.8% for 0.618 in en-US. It sits at the line's right end.
                    var text = plt.Add.Text(label, rightX, rightY);
                    text.Axes.YAxis = plt.Axes.Right;
                    text.LabelFontColor = Colors.Gray;
                    text.LabelFontSize = 9;
                    text.LabelAlignment = Alignment.MiddleLeft;
                    _previewParts.Add(text);
                }

                // Add end level (100%)
                var endText = plt.Add.Text("100.0%", endX, endY);
                // The base line itself is the 100% level, so its label sits at the end point
                // rather than at the right edge.
                endText.Axes.YAxis = plt.Axes.Right;
                endText.LabelFontColor = Colors.Gray;
                endText.LabelFontSize = 9;
                endText.LabelAlignment = Alignment.MiddleLeft;
                _previewParts.Add(endText);

                // Add marker for start point
                var startMarker = plt.Add.Scatter(new[] { startX }, new[] { startY });
                startMarker.Color = Colors.Gray;
                startMarker.MarkerSize = 10;
                startMarker.MarkerShape = MarkerShape.FilledCircle;
                startMarker.LineWidth = 0;
                startMarker.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(startMarker);

                // Add marker for end point
                var endMarker = plt.Add.Scatter(new[] { endX }, new[] { endY });
                endMarker.Color = Colors.Gray;
                endMarker.MarkerSize = 8;
                endMarker.MarkerShape = MarkerShape.OpenCircle;
                endMarker.LineWidth = 0;
                endMarker.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(endMarker);
            }
        }
    }
}
