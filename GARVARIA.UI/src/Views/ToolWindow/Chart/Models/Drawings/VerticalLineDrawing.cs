/*
 * Represents a selectable vertical line at a single X position. Its two control points are derived
 * rather than stored independently. They sit at that X on the top and bottom of the visible range
 * of the bottom and right axes, or at Y 100 and 0 before a plot is known. They are recomputed on
 * each render and each time control points are shown. Editing a control point or moving the line
 * changes only X, and the new X is mirrored into the AxisLineDrawingSettings position.
 */
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using SP = ScottPlot.Plottables;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;

public class VerticalLineDrawing : SelectableDrawingObject
{
    private Coordinates _bottomPoint;
    private Coordinates _topPoint;
    /// <summary>
    /// The line's only real position state; the top and bottom points are recomputed from it.
    /// </summary>
    private double _xPosition;

    public VerticalLineDrawing(double xPosition)
        : base("VerticalLine", new AxisLineDrawingSettings
        {
            Name = "Vertical Line",
            Position = xPosition,
            Color = Colors.Brown
        })
    {
        _xPosition = xPosition;
        UpdateEndpoints();
    }

    private void UpdateEndpoints(AvaPlot? avaPlot = null)
    {
        if (avaPlot != null)
        {
            var limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
            _topPoint = new Coordinates(_xPosition, limits.Top);
            _bottomPoint = new Coordinates(_xPosition, limits.Bottom);
        }
        else
        {
            // Default values for when plot is not available
            _topPoint = new Coordinates(_xPosition, 100);
            _bottomPoint = new Coordinates(_xPosition, 0);
        }

        // Start is the top and End is the bottom, as in GetControlPoints.
        StartPoint = _topPoint;
        EndPoint = _bottomPoint;
    }

    public override Dictionary<ControlPointType, Coordinates> GetControlPoints()
    {
        return new Dictionary<ControlPointType, Coordinates>
        {
            { ControlPointType.Start, _topPoint },
            { ControlPointType.End, _bottomPoint }
        };
    }

    public override void UpdateControlPoint(ControlPointType pointType, Coordinates newPosition)
    {
        // Neither the dragged point nor the new Y matters; both points follow the new X.
        _xPosition = newPosition.X;
        if (DrawingSettings is AxisLineDrawingSettings axisSettings) axisSettings.Position = _xPosition;
    }

    public override void Move(double deltaX, double deltaY)
    {
        // For vertical lines, we only allow horizontal movement
        _xPosition += deltaX;
        if (DrawingSettings is AxisLineDrawingSettings axisSettings) axisSettings.Position = _xPosition;
    }

    protected override void InternalRender(AvaPlot avaPlot)
    {
        // The endpoints are refreshed from the current view before the line is added.
        UpdateEndpoints(avaPlot);

        Plottable = avaPlot.Plot.Add.VerticalLine(_xPosition);
        ((AxisLine)Plottable).Axes.YAxis = avaPlot.Plot.Axes.Right;
        ApplySettings();

        if (DrawingSettings is AxisLineDrawingSettings
            {
                Text: not null and not "" and { Length: > 0 } text
            } settings)
        {
            // The "Add text" placeholder shows only while the line is selected or hovered; any
            // other text always shows.
            var rendersText = IsSelected || IsHovered || text != "Add text";

            if (rendersText)
            {
                var axisLimits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
                var verticalMiddle = (axisLimits.Top + axisLimits.Bottom) / 2;

                var dataPixelRect = avaPlot.Plot.LastRender.DataRect;
                // Converts a 5-pixel gap into data units. With a 500 px data area and a horizontal
                // span of 100, the text starts 1 unit to the right of the line. The size comes
                // from LastRender, meaning the previous render.
                var xOffset = 5 / dataPixelRect.Width * axisLimits.HorizontalSpan;

                var textPlottable = avaPlot.Plot.Add.Text(settings.Text, _xPosition + xOffset, verticalMiddle);
                textPlottable.Axes.YAxis = avaPlot.Plot.Axes.Right;
                // The text color falls back to the line color when none is set; the placeholder is
                // drawn at 40% opacity.
                var color = settings.TextColor ?? settings.Color;
                if (text == "Add text")
                    textPlottable.LabelFontColor = color.WithAlpha(0.4);
                else
                    textPlottable.LabelFontColor = color;
                textPlottable.LabelAlignment = Alignment.MiddleLeft;

                // The list is created on first use.
                AdditionalParts ??= [];
                AdditionalParts.Add(textPlottable);
            }
        }
    }

    public override double GetDistanceToPoint(Coordinates point, AvaPlot avaPlot)
    {
        var limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
        var pixelRect = avaPlot.Plot.LastRender.DataRect;

        // Convert both x coordinates to pixels
        var xPx = pixelRect.Left + (point.X - limits.Left) / limits.HorizontalSpan * pixelRect.Width;
        var lineXPx = pixelRect.Left + (_xPosition - limits.Left) / limits.HorizontalSpan * pixelRect.Width;

        // Safeguard against division by zero or other errors
        if (pixelRect.Width == 0 || pixelRect.Height == 0) return double.MaxValue;

        return Math.Abs(xPx - lineXPx);
    }

    protected override void ShowSelectionHighlight(AvaPlot avaPlot)
    {
        if (Plottable is SP.VerticalLine line)
        {
            // When selected, the line is drawn at 1.5 times its set thickness and fully opaque.
            line.LineWidth = DrawingSettings.Thickness * 1.5f;
            line.Color = DrawingSettings.Color.WithAlpha(1.0);
        }
    }

    protected internal override void ShowControlPoints(AvaPlot avaPlot)
    {
        HideControlPoints(avaPlot); // Clear any existing control points

        // Locked drawings show no handles; the earlier hide still removes any old ones.
        if (DrawingSettings.IsLocked) return;
        // The handles are placed at the current view's top and bottom edges.
        UpdateEndpoints(avaPlot);

        _controlPointMarkers = [];

        // Add start point marker
        var startMarker = avaPlot.Plot.Add.Scatter((double[])[_topPoint.X], [_topPoint.Y]);
        startMarker.Axes.YAxis = avaPlot.Plot.Axes.Right;
        startMarker.Color = Colors.Cyan;
        startMarker.MarkerSize = 12;
        startMarker.MarkerShape = MarkerShape.FilledCircle;
        startMarker.LineWidth = 2;
        _controlPointMarkers.Add(startMarker);

        // Add end point marker
        var endMarker = avaPlot.Plot.Add.Scatter((double[])[_bottomPoint.X], [_bottomPoint.Y]);
        endMarker.Axes.YAxis = avaPlot.Plot.Axes.Right;
        endMarker.Color = Colors.Cyan;
        endMarker.MarkerSize = 12;
        endMarker.MarkerShape = MarkerShape.FilledCircle;
        endMarker.LineWidth = 2;
        _controlPointMarkers.Add(endMarker);
    }


    /// <summary>
    /// Has the same effect as UpdateControlPoint, for callers that only have the new X.
    /// </summary>
    public void UpdatePositions(double newXPosition)
    {
        _xPosition = newXPosition;
        if (DrawingSettings is AxisLineDrawingSettings axisSettings) axisSettings.Position = _xPosition;
    }
}
