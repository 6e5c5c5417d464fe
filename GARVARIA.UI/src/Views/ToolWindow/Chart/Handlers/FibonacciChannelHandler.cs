/*
 * Builds a Fibonacci channel from three presses. The first press fixes point A and the second
 * fixes point B, which together set the base line. The third sets point C, whose distance from
 * that line sets the channel width, and creates a FibonacciChannelDrawing that is rendered, added
 * to the shared selectable drawings and reported to the bridge. Between presses, moving the
 * pointer redraws a preview: a dotted A-to-cursor segment after one press, then the full set of
 * level lines with the cursor as C after two. All preview plottables share one list, which is
 * cleared under the plot's Sync lock before each redraw.
 */
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;
using Polygon = ScottPlot.Plottables.Polygon;
using Scatter = ScottPlot.Plottables.Scatter;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers;

public class FibonacciChannelHandler(
    IChartToolbarBridge bridge,
    List<SelectableDrawingObject> selectableDrawings,
    ChartController? chartController = null,
    string? text = null)
    : ChartActionHandlerBase(bridge)
{
    private readonly ChartController? _chartController = chartController;
    private readonly List<SelectableDrawingObject> _selectableDrawings = selectableDrawings;
    private readonly List<IPlottable> _previewParts = [];
    private readonly string? _text = text;

    /// <summary>
    /// Counts the points placed so far in the current channel (0, 1 or 2). The third press builds
    /// the channel and sets the count back to 0.
    /// </summary>
    private int _clickCount;
    private double _pointAx;
    private double _pointAy;
    private double _pointBx;
    private double _pointBy;
    /// <summary>
    /// Updated on every press and move so that Deactivate and Reset can clear the preview without a
    /// plot argument.
    /// </summary>
    private AvaPlot? _avaPlot;

    public override void Activate()
    {
        base.Activate();
        _clickCount = 0;
        _pointAx = _pointAy = _pointBx = _pointBy = 0;
        CleanupPreview(null);
    }

    public override void Deactivate()
    {
        CleanupPreview(_avaPlot);
        _avaPlot?.Refresh();
        base.Deactivate();
    }

    public override void Reset()
    {
        _clickCount = 0;
        CleanupPreview(_avaPlot);
        _avaPlot?.Refresh();
        base.Reset();
    }

    public override bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot)
    {
        if (!IsActive)
            return false;

        _avaPlot = avaPlot;
        _clickCount++;
        if (_clickCount == 1)
        {
            _pointAx = coords.X;
            _pointAy = coords.Y;
            return true;
        }

        if (_clickCount == 2)
        {
            _pointBx = coords.X;
            _pointBy = coords.Y;
            // Returns true without drawing anything; the channel preview appears on the next move.
            return true;
        }

        if (_clickCount == 3)
        {
            // Third click - create fibonacci channel
            CleanupPreview(avaPlot);

            var name = _chartController?.GenerateDrawingName("FibonacciChannel") ?? "Fibonacci Channel";
            var fibChannel = new FibonacciChannelDrawing(
                new Coordinates(_pointAx, _pointAy),
                new Coordinates(_pointBx, _pointBy),
                new Coordinates(coords.X, coords.Y)
            );
            if (fibChannel.DrawingSettings is FibonacciDrawingSettings settings)
            {
                settings.Name = name;
                settings.Text = _text;
            }

            fibChannel.Render(avaPlot);
            _selectableDrawings.Add(fibChannel);

            Bridge.NotifyChartState(ChartState.DrawingCompleted);

            // Back to 0 so the next press starts a new channel while the tool stays active.
            _clickCount = 0;
            avaPlot.Refresh();
            // The tool is left only when a controller is present and does not keep drawing.
            if (_chartController is { KeepDrawing: false })
                _chartController.ResetToMouseMode();

            return true;
        }

        return false;
    }

    public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
    {
        // No preview is drawn until point A exists.
        if (!IsActive || _clickCount == 0)
            return false;

        _avaPlot = avaPlot;
        // The previous frame's parts are cleared first, so exactly one preview shows.
        CleanupPreview(avaPlot);
        if (_clickCount == 1)
            DrawLinePreview(avaPlot, _pointAx, _pointAy, coords.X, coords.Y);
        else if (_clickCount == 2)
            DrawChannelPreview(avaPlot, _pointAx, _pointAy, _pointBx, _pointBy, coords.X, coords.Y);

        avaPlot.Refresh();

        return true;
    }

    public override bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot)
    {
        return false;
    }

    private void CleanupPreview(AvaPlot? avaPlot)
    {
        if (avaPlot == null)
            return;

        lock (avaPlot.Plot.Sync)
        {
            foreach (var part in _previewParts)
                avaPlot.Plot.Remove(part);

            _previewParts.Clear();
        }
    }

    /// <summary>
    /// Used after one press: draws a faint dotted segment from A to the cursor, a filled marker at
    /// A and an open marker at the cursor.
    /// </summary>
    private void DrawLinePreview(AvaPlot avaPlot,
        double startX, double startY, double endX, double endY)
    {
        lock (avaPlot.Plot.Sync)
        {
            var plot = avaPlot.Plot;
            var line = plot.Add.Scatter((double[])[startX, endX], [startY, endY]);
            line.Color = Colors.Gray.WithAlpha(0.5);
            line.LineWidth = 1;
            line.LineStyle.Pattern = LinePattern.Dotted;
            line.MarkerShape = MarkerShape.None;
            line.Axes.YAxis = plot.Axes.Right;
            _previewParts.Add(line);

            // Show points
            var startMarker = plot.Add.Scatter((double[])[startX], [startY]);
            startMarker.Color = Colors.Gray;
            startMarker.MarkerSize = 8;
            startMarker.MarkerShape = MarkerShape.FilledCircle;
            startMarker.LineWidth = 0;
            startMarker.Axes.YAxis = plot.Axes.Right;
            _previewParts.Add(startMarker);

            var endMarker = plot.Add.Scatter((double[])[endX], [endY]);
            endMarker.Color = Colors.Gray;
            endMarker.MarkerSize = 8;
            endMarker.MarkerShape = MarkerShape.OpenCircle;
            endMarker.LineWidth = 0;
            endMarker.Axes.YAxis = plot.Axes.Right;
            _previewParts.Add(endMarker);
        }
    }

    private void DrawChannelPreview(AvaPlot avaPlot,
        double pointAx, double pointAy, double pointBx, double pointBy,
        double pointCx, double pointCy)
    {
        lock (avaPlot.Plot.Sync)
        {
            var plot = avaPlot.Plot;
            // Level lines span the visible X range on the right Y axis, so the preview fills the
            // current view and is rebuilt on each move.
            var visibleAxis = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);

            double dx = pointBx - pointAx;
            double dy = pointBy - pointAy;

            // This is the perpendicular distance from C to line AB: the absolute cross product
            // divided by the length of AB. For example, A=(0,0), B=(4,0) and C=(1,3) give |0·1 −
            // 4·3 + 4·0 − 0·0| / 4 = 3.
            double distance = Math.Abs(dy * pointCx - dx * pointCy + pointBx * pointAy - pointBy * pointAx)
                              / Math.Sqrt(dx * dx + dy * dy);
            // The sign of the cross product, taken with the direction of dx, puts levels on C's side
            // of the base line, so level 1.0 passes through C.
            var isAbove = (dx * (pointCy - pointAy) - dy * (pointCx - pointAx)) * dx >= 0;
            // Continuing the example, the sign test gives (4·3 − 0·1)·4 = 48 ≥ 0, so the distance
            // stays +3 and the 1.0 line lands at y = 3.
            var newDistance = isAbove ? distance : -distance;

            // Calculate fibonacci levels

            var fibonacciLevels = new[]
            {
                -0.618, -0.382, 0, 0.382, 0.618, 1.0, 1.618
            };

            // Draw channel lines
            double slope = dy / dx;
            // This is the intercept of line AB in y = slope·x + b form; every level line is this
            // line shifted vertically.
            double yIntercept = pointAy - slope * pointAx;

            // Levels are fractions of C's distance. Level 0 is line AB itself, 1.0 passes through
            // C, and negative levels fall on the side opposite C.
            foreach (var level in fibonacciLevels)
            {
                // A perpendicular distance d shifts a line of slope m vertically by d·sqrt(1 +
                // m²). For example, slope 0 and distance 3 give a 0.618 offset of about 1.854,
                // while slope 1 would make it about 2.622.
                var offset = newDistance * level * Math.Sqrt(1 + slope * slope);
                double intercept = yIntercept + offset;

                var lineA = slope * visibleAxis.Left + intercept;
                var lineB = slope * visibleAxis.Right + intercept;

                var fibLine = plot.Add.Scatter(
                    (double[])[visibleAxis.Left, visibleAxis.Right],
                    [lineA, lineB]
                );

                // The base line (level 0) is drawn thicker and less transparent than the other
                // levels.
                fibLine.Color = Colors.Gray.WithAlpha(level == 0 ? 0.7 : 0.5);
                fibLine.LineWidth = level == 0 ? 2 : 1;
                fibLine.LineStyle.Pattern = LinePattern.Dotted;
                fibLine.MarkerShape = MarkerShape.None;
                fibLine.Axes.YAxis = plot.Axes.Right;
                _previewParts.Add(fibLine);

                // Add label
                var labelText = $"{level:P1}";
                // Each label sits at the right edge of the view on its own line. It is formatted
                // as a percentage with one decimal, so 0.618 shows as 61.8%, with spacing set by
                // the culture.
                var label = plot.Add.Text(labelText, visibleAxis.Right, lineB);
                label.Axes.YAxis = plot.Axes.Right;
                label.LabelFontColor = Colors.Gray;
                label.LabelFontSize = 9;
                label.LabelAlignment = Alignment.MiddleLeft;
                _previewParts.Add(label);
            }

            // Draw control points
            var pointA = plot.Add.Scatter((double[])[pointAx], [pointAy]);
            pointA.Color = Colors.Gray;
            pointA.MarkerSize = 8;
            pointA.MarkerShape = MarkerShape.FilledCircle;
            pointA.LineWidth = 0;
            pointA.Axes.YAxis = plot.Axes.Right;
            _previewParts.Add(pointA);

            // B gets a square so it can be told apart from A's filled circle and the cursor's open
            // circle.
            var pointB = plot.Add.Scatter((double[])[pointBx], [pointBy]);
            pointB.Color = Colors.Gray;
            pointB.MarkerSize = 8;
            pointB.MarkerShape = MarkerShape.FilledSquare;
            pointB.LineWidth = 0;
            pointB.Axes.YAxis = plot.Axes.Right;
            _previewParts.Add(pointB);

            var pointC = plot.Add.Scatter((double[])[pointCx], [pointCy]);
            pointC.Color = Colors.Gray;
            pointC.MarkerSize = 8;
            pointC.MarkerShape = MarkerShape.OpenCircle;
            pointC.LineWidth = 0;
            pointC.Axes.YAxis = plot.Axes.Right;
            _previewParts.Add(pointC);
        }
    }
}
