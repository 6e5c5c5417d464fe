/*
 * Lets the user place a Fibonacci projection with three presses on an AvaPlot: points A and B mark
 * a base move, and point C is where the projection starts. Between presses, pointer moves redraw a
 * gray preview. After A it shows a guide line to the cursor. After B it shows the A–B and B–cursor
 * lines plus horizontal extension levels measured from the cursor. The third press replaces the
 * preview with a FibonacciProjectionDrawing, which is rendered, added to the shared
 * selectable-drawings list and reported to the bridge. Preview plottables and the plot they were
 * drawn on are remembered, so they can be removed without a plot argument.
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
    /// Handles Fibonacci projection drawing requiring three clicks (start, end, and projection point).
    /// </summary>
    public class FibonacciProjectionHandler : ChartActionHandlerBase
    {
        /// <summary>
        /// Optional. When null, drawings get the fixed name "Fibonacci Projection" and the handler
        /// stays in projection mode after each drawing.
        /// </summary>
        private readonly ChartController _chartController;
        /// <summary>
        /// Shared list that each finished drawing is appended to.
        /// </summary>
        private readonly List<SelectableDrawingObject> _selectableDrawings;
        private readonly string _text;
        /// <summary>
        /// Presses in the current drawing: 0 waits for A, 1 has A, and 2 has A and B. The third
        /// press draws and sets it back to 0.
        /// </summary>
        private int _clickCount = 0;
        /// <summary>
        /// Point A from the first press and, below, point B from the second. Both are zeroed on
        /// Activate and are only read once the press count shows they were set.
        /// </summary>
        private double _pointAx, _pointAy;
        private double _pointBx, _pointBy;
        /// <summary>
        /// Every plottable added for the current preview, so CleanupPreview removes only these from
        /// the plot.
        /// </summary>
        private readonly List<IPlottable> _previewParts = [];
        /// <summary>
        /// Plot the preview was last drawn on. CleanupPreview falls back to it when called with
        /// null.
        /// </summary>
        private AvaPlot _previewPlot;

        public FibonacciProjectionHandler(
            IChartToolbarBridge bridge,
            List<SelectableDrawingObject> selectableDrawings,
            ChartController chartController = null, string text = null)
            : base(bridge)
        {
            _selectableDrawings = selectableDrawings;
            _chartController = chartController;
            _text = text;
        }

        /// <summary>
        /// CleanupPreview(null) uses the remembered preview plot and refreshes it, so a preview
        /// left from earlier disappears when the tool is reactivated.
        /// </summary>
        public override void Activate()
        {
            base.Activate();
            _clickCount = 0;
            _pointAx = _pointAy = _pointBx = _pointBy = 0;
            CleanupPreview(null);
        }

        /// <summary>
        /// Passing null makes CleanupPreview find the remembered plot and do the refresh itself.
        /// </summary>
        public override void Deactivate()
        {
            CleanupPreview(null);
            base.Deactivate();
        }

        /// <summary>
        /// base.Reset calls Deactivate virtually, so this class's Deactivate also runs: cleanup
        /// repeats on an empty list, the plot refreshes again and IsActive ends false.
        /// </summary>
        public override void Reset()
        {
            _clickCount = 0;
            CleanupPreview(null);
            base.Reset();
        }

        public override bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot)
        {
            if (!IsActive) return false;

            // The count decides which point this press sets; values above 3 cannot arise because
            // the third press resets it.
            _clickCount++;

            if (_clickCount == 1)
            {
                // First click - point A
                _pointAx = coords.X;
                _pointAy = coords.Y;
                return true;
            }
            else if (_clickCount == 2)
            {
                // Second click - point B
                _pointBx = coords.X;
                _pointBy = coords.Y;
                return true;
            }
            else if (_clickCount == 3)
            {
                // Third click - point C, draw final drawing
                CleanupPreview(avaPlot);

                // Generate auto name
                var name = _chartController?.GenerateDrawingName("FibonacciProjection") ?? "Fibonacci Projection";
                // A and B come from the stored fields, and C is taken straight from this press.
                var drawing = new FibonacciProjectionDrawing(new Coordinates(_pointAx, _pointAy), new Coordinates(_pointBx, _pointBy), new Coordinates(coords.X, coords.Y));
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
                // Back to 0 so the next press starts a new projection, which matters when
                // KeepDrawing keeps the handler active.
                _clickCount = 0;
                avaPlot.Refresh();

                // Handle KeepDrawing mode
                if (_chartController != null && !_chartController.KeepDrawing)
                {
                    // Leaves projection mode unless KeepDrawing is set.
                    _chartController.ResetToMouseMode();
                }
                return true;
            }

            return false;
        }

        public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
        {
            // No preview until A is placed. After A or B, each move removes and rebuilds the whole
            // preview.
            if (!IsActive || _clickCount == 0) return false;

            // Clean up previous preview
            _previewPlot = avaPlot;
            // A non-null plot here means CleanupPreview does not refresh. The single refresh comes
            // after the new preview is drawn.
            CleanupPreview(avaPlot);

            // Draw preview lines
            if (_clickCount == 1)
            {
                // Only A exists, so the cursor stands in for B.
                DrawLinePreview(avaPlot, _pointAx, _pointAy, coords.X, coords.Y);
            }
            else if (_clickCount == 2)
            {
                // A and B are fixed, so the cursor stands in for C and the levels follow it.
                DrawProjectionPreview(avaPlot, _pointAx, _pointAy, _pointBx, _pointBy, coords.X, coords.Y);
            }

            avaPlot.Refresh();
            return true;
        }

        public override bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot)
        {
            return false;
        }

        /// <summary>
        /// A null argument means use the remembered preview plot and refresh it here, because
        /// Activate, Deactivate and Reset don't refresh themselves. With an explicit plot, the
        /// caller refreshes. If neither plot exists, nothing happens and the list is kept.
        /// </summary>
        private void CleanupPreview(AvaPlot avaPlot)
        {
            bool refresh = avaPlot == null;
            avaPlot ??= _previewPlot;
            if (avaPlot == null) return;

            lock (avaPlot.Plot.Sync)
            {
                foreach (var part in _previewParts)
                {
                    avaPlot.Plot.Remove(part);
                }
                _previewParts.Clear();
            }
            if (refresh) avaPlot.Refresh();
        }

        /// <summary>
        /// Preview after A only: a dotted guide from A to the cursor, with a filled marker at A and
        /// an open one at the cursor.
        /// </summary>
        private void DrawLinePreview(AvaPlot avaPlot, double startX, double startY, double endX, double endY)
        {
            lock (avaPlot.Plot.Sync)
            {
                var plt = avaPlot.Plot;

                // Draw guide line
                var guideLine = plt.Add.Scatter(new[] { startX, endX }, new[] { startY, endY });
                guideLine.Color = Colors.Gray.WithAlpha(0.5);
                guideLine.LineWidth = 1;
                guideLine.LineStyle.Pattern = LinePattern.Dotted;
                guideLine.MarkerShape = MarkerShape.None; // Remove dots from guide line
                guideLine.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(guideLine);

                // Add markers for start and end points
                var startMarker = plt.Add.Scatter((double[])[startX], [startY]);
                startMarker.Color = Colors.Gray;
                startMarker.MarkerSize = 8;
                startMarker.MarkerShape = MarkerShape.FilledCircle;
                startMarker.LineWidth = 0;
                startMarker.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(startMarker);

                var endMarker = plt.Add.Scatter((double[])[endX], [endY]);
                endMarker.Color = Colors.Gray;
                endMarker.MarkerSize = 8;
                endMarker.MarkerShape = MarkerShape.OpenCircle;
                endMarker.LineWidth = 0;
                endMarker.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(endMarker);
            }
        }

        /// <summary>
        /// Builds the three-point preview under the plot's Sync lock, so a render taking the same
        /// lock never sees it half built.
        /// </summary>
        private void DrawProjectionPreview(AvaPlot avaPlot, double pointAx, double pointAy, double pointBx, double pointBy, double pointCx, double pointCy)
        {
            lock (avaPlot.Plot.Sync)
            {
                // Only the vertical size of the A→B move is projected: each level is drawn at C.y
                // + (B.y − A.y) × level across the visible width. With A.y 100, B.y 150 and the
                // cursor at y 120, the move is 50 and the levels land at 120, 150.9, 170, 200.9
                // and 250.9. The X positions of A and B only affect the two move lines and the
                // markers.
                var plt = avaPlot.Plot;

                // Draw line from A to B (base move)
                var moveLine = plt.Add.Scatter(new[] { pointAx, pointBx }, new[] { pointAy, pointBy });
                moveLine.Color = Colors.Gray.WithAlpha(0.3);
                moveLine.LineWidth = 1;
                moveLine.LineStyle.Pattern = LinePattern.Dotted;
                moveLine.MarkerShape = MarkerShape.None; // Remove dots from move line
                moveLine.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(moveLine);

                // Draw line from B to C
                var moveLine2 = plt.Add.Scatter(new[] { pointBx, pointCx }, new[] { pointBy, pointCy });
                moveLine2.Color = Colors.Gray.WithAlpha(0.3);
                moveLine2.LineWidth = 1;
                moveLine2.LineStyle.Pattern = LinePattern.Dotted;
                moveLine2.MarkerShape = MarkerShape.None; // Remove dots from move line
                moveLine2.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(moveLine2);

                // Calculate the move distance (same as A-B)
                var moveY = pointBy - pointAy;

                // Calculate Fibonacci extension levels from point C
                var extensionLevels = new double[] { 0.0, 0.618, 1.0, 1.618, 2.618 };

                // Get the visible axis limits
                var limits = plt.Axes.GetLimits(plt.Axes.Bottom, plt.Axes.Right);

                // Add horizontal lines for each extension level at Fibonacci distances from point C
                foreach (var level in extensionLevels)
                {
                    // Calculate target Y based on A-B movement from C
                    var targetY = pointCy + moveY * level;

                    // Draw horizontal preview line across the visible range
                    var line = plt.Add.Scatter(
                        new[] { limits.Left, limits.Right },
                        new[] { targetY, targetY }
                    );
                    // Each level line spans the left-to-right limits of the bottom axis, so its
                    // extent reflects the zoom at the time of this move.
                    line.Color = Colors.Gray.WithAlpha(0.5);
                    line.LineWidth = 1;
                    line.LineStyle.Pattern = LinePattern.Dotted;
                    line.MarkerShape = MarkerShape.None; // Remove dots from projection lines
                    line.Axes.YAxis = plt.Axes.Right;
                    _previewParts.Add(line);

                    // Add label
                    var label = $"{level:P1}";
                    // The label shows the level with one decimal, e.g. 161.8% for 1.618 in en-US,
                    // placed at the right edge of the visible range.
                    var text = plt.Add.Text(label, limits.Right, targetY);
                    text.Axes.YAxis = plt.Axes.Right;
                    text.LabelFontColor = Colors.Gray;
                    text.LabelFontSize = 9;
                    text.LabelAlignment = Alignment.MiddleLeft;
                    _previewParts.Add(text);
                }

                // Add markers for all three points
                var pointAMarker = plt.Add.Scatter((double[])[pointAx], [pointAy]);
                pointAMarker.Color = Colors.Gray;
                pointAMarker.MarkerSize = 8;
                pointAMarker.MarkerShape = MarkerShape.FilledCircle;
                pointAMarker.LineWidth = 0;
                pointAMarker.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(pointAMarker);

                // B gets a square marker so it stands apart from A (filled circle) and the cursor
                // point C (open circle).
                var pointBMarker = plt.Add.Scatter((double[])[pointBx], [pointBy]);
                pointBMarker.Color = Colors.Gray;
                pointBMarker.MarkerSize = 8;
                pointBMarker.MarkerShape = MarkerShape.FilledSquare;
                pointBMarker.LineWidth = 0;
                pointBMarker.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(pointBMarker);

                var pointCMarker = plt.Add.Scatter((double[])[pointCx], [pointCy]);
                pointCMarker.Color = Colors.Gray;
                pointCMarker.MarkerSize = 8;
                pointCMarker.MarkerShape = MarkerShape.OpenCircle;
                pointCMarker.LineWidth = 0;
                pointCMarker.Axes.YAxis = plt.Axes.Right;
                _previewParts.Add(pointCMarker);
            }
        }
    }
}
