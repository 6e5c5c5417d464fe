/*
 * Lets the user drop a horizontal line on an AvaPlot with a single press. While the handler is
 * active, pointer moves show a gray dotted preview line at the cursor's Y on the right axis. A
 * press removes that preview, renders a HorizontalLineDrawing at the press's Y, adds it to the
 * shared selectable-drawings list and tells the bridge the drawing is done. One preview line and
 * its plot are tracked, so deactivation can remove the line.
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
    /// Handles drawing horizontal lines on the chart.
    /// </summary>
    public class HorizontalLineHandler : ChartActionHandlerBase
    {
        /// <summary>
        /// Optional. Without it the name is "Horizontal Line" and the handler stays active after
        /// each line.
        /// </summary>
        private readonly ChartController _chartController;
        private readonly List<SelectableDrawingObject> _selectableDrawings;
        private readonly string _text;
        /// <summary>
        /// The only preview plottable, or null when none is on a plot.
        /// </summary>
        private HorizontalLine _previewLine = null;
        private AvaPlot _previewPlot = null;

        public HorizontalLineHandler(
            IChartToolbarBridge bridge,
            List<DrawingObject> drawingObjects,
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
            CleanupPreview(null);
        }

        /// <summary>
        /// Reset is not overridden: the base Reset calls this method, so it too clears the preview.
        /// </summary>
        public override void Deactivate()
        {
            CleanupPreview(_previewPlot);
            _previewPlot?.Refresh();
            base.Deactivate();
        }

        /// <summary>
        /// Each press while active completes a drawing; there is no multi-press state.
        /// </summary>
        public override bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot)
        {
            if (!IsActive) return false;

            CleanupPreview(avaPlot);

            // Generate auto name
            var name = _chartController?.GenerateDrawingName("HorizontalLine") ?? "Horizontal Line";
            var drawing = new HorizontalLineDrawing(coords.Y);
            if (drawing.DrawingSettings is AxisLineDrawingSettings settings)
            {
                settings.Name = name;
                settings.Text = _text;
                // Price gets the same Y the drawing was created with, so settings and drawing
                // agree.
                settings.Price = coords.Y;
            }
            drawing.Render(avaPlot);
            _selectableDrawings.Add(drawing);

            // Notify the bridge that drawing is completed
            Bridge.NotifyChartState(ChartState.DrawingCompleted);

            avaPlot.Refresh();

            // Handle KeepDrawing mode
            if (_chartController == null || !_chartController.KeepDrawing)
            {
                // Mouse mode is restored unless KeepDrawing is on. With no controller the
                // null-conditional call does nothing.
                _chartController?.ResetToMouseMode();
            }

            return true;
        }

        public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
        {
            if (!IsActive) return false;

            // Holding Sync across removal and re-adding keeps a render from seeing the old line
            // gone before the new one exists. CleanupPreview takes the same lock again, which C#
            // allows on the same thread.
            lock (avaPlot.Plot.Sync)
            {
                // Update preview line position
                CleanupPreview(avaPlot);
                _previewLine = avaPlot.Plot.Add.HorizontalLine(coords.Y);
                _previewLine.Color = Colors.Gray;
                _previewLine.LineWidth = 2;
                _previewLine.LinePattern = LinePattern.Dotted;
                _previewLine.Axes.YAxis = avaPlot.Plot.Axes.Right;
                _previewPlot = avaPlot;
            }

            avaPlot.Refresh();
            return true;
        }

        public override bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot)
        {
            return false; // Release is handled in OnPointerPressed
        }

        private void CleanupPreview(AvaPlot avaPlot)
        {
            // Needs both a tracked line and a plot. Clearing _previewLine makes repeat calls do
            // nothing.
            if (_previewLine != null && avaPlot != null)
            {
                lock (avaPlot.Plot.Sync)
                {
                    avaPlot.Plot.Remove(_previewLine);
                    _previewLine = null;
                }
            }
        }
    }
}
