/*
 * Lets the user place an arrowed line on a ScottPlot Avalonia chart with two clicks. The first
 * press stores the start point. Pointer moves then redraw a gray dotted line, arrowhead and end
 * marker that follow the cursor. The second press removes that preview, builds an
 * ArrowedLineDrawing with a generated name and the optional text, renders it, adds it to the
 * shared selectable-drawings list and notifies the bridge. Preview plottables are kept in one list
 * and removed under the plot's Sync lock, and the last plot previewed on is remembered so
 * Deactivate and Reset can clear it.
 */
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;
using Polygon = ScottPlot.Plottables.Polygon;
using Scatter = ScottPlot.Plottables.Scatter;
using Color = ScottPlot.Color;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers;

public class ArrowedLineHandler(
    IChartToolbarBridge bridge,
    List<SelectableDrawingObject> selectableDrawings,
    ChartController? chartController = null,
    string? text = null)
    : ChartActionHandlerBase(bridge)
{
    /// <summary>
    /// Arrowhead side length in pixels rather than data units, so the head keeps its on-screen size
    /// at any zoom.
    /// </summary>
    private const double ArrowHeadSize = 15;
    /// <summary>
    /// Angle between each arrowhead side and the shaft; DrawArrowHead converts it to radians.
    /// </summary>
    private const double ArrowHeadAngle = 30; // Degrees

    private readonly ChartController? _chartController = chartController;
    private readonly List<SelectableDrawingObject> _selectableDrawings = selectableDrawings;
    /// <summary>
    /// Every plottable added for the current preview, so a single cleanup pass removes them all
    /// before the next redraw or on exit.
    /// </summary>
    private readonly List<IPlottable> _previewParts = [];
    private readonly string? _text = text;
    /// <summary>
    /// 0 means the handler is waiting for the start point, and 1 means the start is set and
    /// previews follow the pointer. It returns to 0 once the line is placed.
    /// </summary>
    private int _clickCount;
    private double _startX;
    private double _startY;
    /// <summary>
    /// Set by DrawArrowPreview so that Deactivate and Reset can remove a preview even though they
    /// receive no plot.
    /// </summary>
    private AvaPlot? _previewPlot;

    public override void Activate()
    {
        base.Activate();
        // Activating again discards a half-finished line from an earlier activation.
        _clickCount = 0;
        _startX = _startY = 0;
        CleanupPreview(null);
    }

    public override void Deactivate()
    {
        CleanupPreview(_previewPlot);
        _previewPlot?.Refresh();
        base.Deactivate();
    }

    public override void Reset()
    {
        _clickCount = 0;
        CleanupPreview(_previewPlot);
        _previewPlot?.Refresh();
        base.Reset();
    }

    public override bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot)
    {
        if (!IsActive)
            return false;

        _clickCount++;

        if (_clickCount == 1)
        {
            // First click - set start point
            _startX = coords.X;
            _startY = coords.Y;
            // The click is reported as handled, but nothing is drawn until the pointer moves.
            return true;
        }

        if (_clickCount == 2)
        {
            // Second click - finish line
            CleanupPreview(avaPlot);

            // The name falls back to a fixed label when no controller was supplied.
            var name = _chartController?.GenerateDrawingName("ArrowedLine") ?? "Arrowed Line";
            var arrowedLine = new ArrowedLineDrawing(
                new Coordinates(_startX, _startY),
                new Coordinates(coords.X, coords.Y)
            );
            // Name and Text are copied only when the settings are ArrowDrawingSettings; any other
            // settings type keeps its defaults.
            if (arrowedLine.DrawingSettings is ArrowDrawingSettings settings)
            {
                settings.Name = name;
                settings.Text = _text;
            }

            arrowedLine.Render(avaPlot);
            _selectableDrawings.Add(arrowedLine);
            
            Bridge.NotifyChartState(ChartState.DrawingCompleted);
            
            // Resetting to 0 lets the next press start a new line while the tool stays active.
            _clickCount = 0;
            avaPlot.Refresh();

            // The tool is left after one line unless the controller keeps drawing; with no
            // controller the tool stays active.
            if (_chartController is { KeepDrawing: false })
                _chartController.ResetToMouseMode();
        }

        // The completing click returns false, the same as a click while inactive.
        return false;
    }

    public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
    {
        // Previews are drawn only between the first and second click.
        if (!IsActive || _clickCount != 1)
            return false;

        // The previous frame's parts are removed first, so exactly one preview is on the plot.
        CleanupPreview(avaPlot);

        DrawArrowPreview(avaPlot, _startX, _startY, coords.X, coords.Y);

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

        // Holding the plot's Sync lock keeps the removal from overlapping a render that reads the
        // plottable list.
        lock (avaPlot.Plot.Sync)
        {
            foreach (var part in _previewParts)
                avaPlot.Plot.Remove(part);

            _previewParts.Clear();
        }
    }

    private void DrawArrowPreview(AvaPlot avaPlot,
        double startX, double startY, double endX, double endY)
    {
        _previewPlot = avaPlot;
        lock (avaPlot.Plot.Sync)
        {
            // Draw the line
            var line = avaPlot.Plot.Add.Scatter((double[])[startX, endX], [startY, endY]);
            line.Color = Colors.Gray;
            line.LineWidth = 2;
            line.LineStyle.Pattern = LinePattern.Dotted;
            line.MarkerShape = MarkerShape.None;
            // Preview parts use the right Y axis, matching the bottom/right axis pair that
            // DrawArrowHead uses for its pixel conversions.
            line.Axes.YAxis = avaPlot.Plot.Axes.Right;
            _previewParts.Add(line);

            // Draw the arrow head at the end
            var arrowHead = DrawArrowHead(avaPlot, endX, endY, startX, startY,
                Colors.Gray, 2, true);
            if (arrowHead != null)
                _previewParts.Add(arrowHead);

            // Show points
            var startMarker = avaPlot.Plot.Add.Scatter((double[])[endX], [endY]);
            startMarker.Color = Colors.Gray;
            startMarker.MarkerSize = 8;
            startMarker.MarkerShape = MarkerShape.OpenCircle;
            startMarker.LineWidth = 0;
            startMarker.Axes.YAxis = avaPlot.Plot.Axes.Right;
            _previewParts.Add(startMarker);
        }
    }

    private IPlottable? DrawArrowHead(AvaPlot avaPlot, double tipX, double tipY,
        double baseX, double baseY, Color color, float lineWidth, bool isPreview)
    {
        var plot = avaPlot.Plot;

        var arrowSize = ArrowHeadSize;
        // For example, 30 degrees becomes about 0.5236 radians.
        var arrowAngle = ArrowHeadAngle * Math.PI / 180; // Convert to radians

        // Calculate the angle of the line
        var pixelTip = plot.GetPixel(new Coordinates(tipX, tipY),
            plot.Axes.Bottom, plot.Axes.Right);
        var pixelBase = plot.GetPixel(new Coordinates(baseX, baseY),
            plot.Axes.Bottom, plot.Axes.Right);

        // The angle is taken in pixel space, so the head looks symmetric on screen whatever the
        // axis scales are. Pixel Y grows downward, which does not affect a symmetric head.
        var lineAngle = Math.Atan2(pixelTip.Y - pixelBase.Y, pixelTip.X - pixelBase.X);

        // Calculate arrow head points in pixel coordinates
        var arrowLeftX = pixelTip.X - arrowSize * Math.Cos(lineAngle - arrowAngle);
        var arrowLeftY = pixelTip.Y - arrowSize * Math.Sin(lineAngle - arrowAngle);

        var arrowRightX = pixelTip.X - arrowSize * Math.Cos(lineAngle + arrowAngle);
        var arrowRightY = pixelTip.Y - arrowSize * Math.Sin(lineAngle + arrowAngle);

        // Convert back to data coordinates
        var leftCoord = plot.GetCoordinates(new Pixel((float)arrowLeftX, (float)arrowLeftY),
            plot.Axes.Bottom, plot.Axes.Right);
        var rightCoord = plot.GetCoordinates(new Pixel((float)arrowRightX, (float)arrowRightY),
            plot.Axes.Bottom, plot.Axes.Right);

        // The side points are converted back to data coordinates on the same axes, so the triangle
        // lines up with the tip, which is given in data units.
        var arrowLeftDataX = leftCoord.X;
        var arrowLeftDataY = leftCoord.Y;
        var arrowRightDataX = rightCoord.X;
        var arrowRightDataY = rightCoord.Y;


        // Create triangle for arrow head
        var arrowPolygon = plot.Add.Polygon(
        [
            new Coordinates(tipX, tipY),
            new Coordinates(arrowLeftDataX, arrowLeftDataY),
            new Coordinates(arrowRightDataX, arrowRightDataY)
        ]);
        arrowPolygon.Axes.YAxis = plot.Axes.Right;

        // A preview head gets a half-transparent fill and a dotted outline; otherwise the fill and
        // outline use the full color.
        if (isPreview)
        {
            arrowPolygon.FillStyle.Color = color.WithAlpha(0.5);
            arrowPolygon.LineStyle.Color = color;
            arrowPolygon.LineStyle.Width = lineWidth;
            arrowPolygon.LineStyle.Pattern = LinePattern.Dotted;
        }
        else
        {
            arrowPolygon.FillStyle.Color = color;
            arrowPolygon.LineStyle.Color = color;
            arrowPolygon.LineStyle.Width = lineWidth;
        }

        return arrowPolygon;
    }
}
