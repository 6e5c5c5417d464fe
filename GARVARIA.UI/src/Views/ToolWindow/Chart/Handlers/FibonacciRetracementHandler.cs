/*
 * Lets the user place a Fibonacci retracement with two presses on an AvaPlot. The first press
 * stores the start anchor. Pointer moves then draw gray dotted horizontal levels between that
 * anchor and the cursor across the visible width. The second press replaces the preview with a
 * FibonacciRetracementDrawing, which is rendered, added to the shared selectable-drawings list and
 * reported to the bridge. Preview plottables and the plot they live on are remembered, so
 * Deactivate and Reset can clear them.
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
    /// Handles Fibonacci retracement drawing requiring two clicks.
    /// </summary>
    public class FibonacciRetracementHandler : ChartActionHandlerBase
    {
        /// <summary>
        /// Optional. When null, the fixed name "Fibonacci Retracement" is used and mouse mode is
        /// never restored.
        /// </summary>
        private readonly ChartController _chartController;
        private readonly List<SelectableDrawingObject> _selectableDrawings;
        private readonly string _text;
        /// <summary>
        /// Presses in the current drawing: 0 waits for the start, and 1 means the start is stored
        /// and moves draw the preview. The second press sets it back to 0.
        /// </summary>
        private int _clickCount = 0;
        private double _startX, _startY; // Start anchor
        /// <summary>
        /// Every plottable added for the current preview, so CleanupPreview removes only these.
        /// </summary>
        private readonly List<IPlottable> _previewParts = [];
        private AvaPlot _previewPlot; // Plot that currently holds the preview parts

        public FibonacciRetracementHandler(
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
        /// Clears the preview from the plot it was drawn on and refreshes, because CleanupPreview
        /// itself never refreshes.
        /// </summary>
        public override void Deactivate()
        {
            CleanupPreview(_previewPlot);
            _previewPlot?.Refresh();
            base.Deactivate();
        }

        /// <summary>
        /// base.Reset calls Deactivate virtually, so cleanup and refresh run a second time and the
        /// handler ends inactive.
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

                // GenerateDrawingName is used only when a controller was supplied.
                var name = _chartController?.GenerateDrawingName("FibonacciRetracement") ?? "Fibonacci Retracement";
                var drawing = new FibonacciRetracementDrawing(new Coordinates(_startX, _startY), new Coordinates(coords.X, coords.Y));
                if (drawing.DrawingSettings is FibonacciDrawingSettings settings)
                {
                    settings.Name = name;
                    settings.Text = _text;
                }

                drawing.Render(avaPlot);
                _selectableDrawings.Add(drawing);

                // Notify the bridge that drawing is completed
                Bridge.NotifyChartState(ChartState.DrawingCompleted);

                // Back to 0 so a later press starts a new retracement when KeepDrawing leaves the
                // handler active.
                _clickCount = 0;

                avaPlot.Refresh();

                // Handle KeepDrawing mode
                if (_chartController != null && !_chartController.KeepDrawing)
                {
                    // Leaves retracement mode unless KeepDrawing is set.
                    _chartController.ResetToMouseMode();
                }
            }

            return false;
        }

        public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
        {
            // The preview runs only between the two presses.
            if (!IsActive || _clickCount != 1) return false;

            // Update preview lines during mouse movement
            CleanupPreview(avaPlot);
            // Recorded after the old parts are removed, so Deactivate and Reset know which plot
            // holds the new ones.
            _previewPlot = avaPlot;

            DrawFibonacciPreview(avaPlot, _startX, _startY, coords.X, coords.Y);
            avaPlot.Refresh();
            return true;
        }

        public override bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot)
        {
            return false; // Release is handled in click counting
        }

        /// <summary>
        /// Removes the tracked parts under the plot's Sync lock and empties the list. A null plot
        /// removes nothing and keeps the list.
        /// </summary>
        private void CleanupPreview(AvaPlot avaPlot)
        {
            if (avaPlot == null) return;

            lock (avaPlot.Plot.Sync)
            {
                // Remove any existing preview parts
                foreach (var part in _previewParts)
                {
                    avaPlot.Plot.Remove(part);
                }

                _previewParts.Clear();
            }
        }

        private void DrawFibonacciPreview(AvaPlot avaPlot, double startX, double startY, double endX, double endY)
        {
            lock (avaPlot.Plot.Sync)
            {
                // Level 0 falls on the start price and 1.0 on the end price, with the others
                // between. Start y 100 and end y 200 put 0.382 at 138.2 and 0.618 at 161.8. With
                // the end below the start, the levels run downward.
                var levels = new double[] { 0.0, 0.236, 0.382, 0.5, 0.618, 0.786, 1.0 };
                var deltaY = endY - startY;
                var plt = avaPlot.Plot;
                // Limits of the bottom and right axes set the width of each level line, so the
                // preview follows the current zoom.
                var limits = plt.Axes.GetLimits(plt.Axes.Bottom, plt.Axes.Right);
                var xMin = limits.Left;
                var xMax = limits.Right;
                foreach (var level in levels)
                {
                    var yValue = startY + deltaY * level;
                    var levelLine = plt.Add.Scatter(new[] { xMin, xMax }, new[] { yValue, yValue });
                    levelLine.Color = Colors.Gray.WithAlpha(0.5);
                    levelLine.LineWidth = 1;
                    levelLine.LineStyle.Pattern = LinePattern.Dotted;
                    levelLine.MarkerShape = MarkerShape.None;
                    levelLine.Axes.YAxis = plt.Axes.Right;
                    _previewParts.Add(levelLine);

                    // Add label
                    var label = $"{level:P1}";
                    // The label shows the level with one decimal at the right edge, e.g. 38.2% for
                    // 0.382 in en-US.
                    var text = plt.Add.Text(label, xMax, yValue);
                    text.Axes.YAxis = plt.Axes.Right;
                    text.LabelFontColor = Colors.Gray;
                    text.LabelFontSize = 9;
                    text.LabelAlignment = Alignment.MiddleLeft;
                    _previewParts.Add(text);
                }
                // The filled marker is the start anchor; the open marker below follows the cursor.
                var startPoint = plt.Add.Scatter((double[])[startX], [startY]);
                startPoint.Color = Colors.Gray;
                startPoint.MarkerSize = 8;
                startPoint.MarkerShape = MarkerShape.FilledCircle;
                startPoint.LineWidth = 0;
                startPoint.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(startPoint);

                var endPoint = plt.Add.Scatter((double[])[endX], [endY]);
                endPoint.Color = Colors.Gray;
                endPoint.MarkerSize = 8;
                endPoint.MarkerShape = MarkerShape.OpenCircle;
                endPoint.LineWidth = 0;
                endPoint.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(endPoint);
            }
        }
    }
}
