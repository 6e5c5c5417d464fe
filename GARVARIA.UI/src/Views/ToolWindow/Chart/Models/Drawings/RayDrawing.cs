/*
 * Draws a ray from a start point through a direction point and cuts it off where it leaves the
 * visible area of the bottom and right axes. Both points are kept in the fields, the base
 * StartPoint and EndPoint, and the LineDrawingSettings, and every edit writes all three.
 * GetExtendedPoint turns the current axis limits into the far end of the ray. Both InternalRender
 * and GetDistanceToPoint use it, so the drawn segment and the hit-tested segment come from the
 * same view.
 */
using System;
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Avalonia;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;

public class RayDrawing : SelectableDrawingObject
{
    /// <summary>
    /// Any point on the ray beyond the start; only its direction from the start matters when
    /// drawing.
    /// </summary>
    private ScottPlot.Coordinates _directionPoint;
    private ScottPlot.Coordinates _startPoint;

    public RayDrawing(ScottPlot.Coordinates start, ScottPlot.Coordinates direction) : base("Ray", new LineDrawingSettings
    {
        Name = "Ray",
        StartPoint = start,
        EndPoint = direction,
        Color = Colors.Orange
    })
    {
        _startPoint = start;
        _directionPoint = direction;
        StartPoint = start;
        EndPoint = direction;
    }

    public override Dictionary<ControlPointType, Coordinates> GetControlPoints()
    {
        return new Dictionary<ControlPointType, Coordinates>
        {
            { ControlPointType.Start, _startPoint },
            { ControlPointType.End, _directionPoint }
        };
    }

    /// <summary>
    /// Moves one of the two defining points, then writes both back to the settings; another point
    /// type only rewrites the settings.
    /// </summary>
    public override void UpdateControlPoint(ControlPointType pointType, Coordinates newPosition)
    {
        switch (pointType)
        {
            case ControlPointType.Start:
                _startPoint = newPosition;
                StartPoint = newPosition;
                break;
            case ControlPointType.End:
                _directionPoint = newPosition;
                EndPoint = newPosition;
                break;
        }

        if (DrawingSettings is LineDrawingSettings settings)
        {
            settings.StartPoint = _startPoint;
            settings.EndPoint = _directionPoint;
        }
    }

    public override void Move(double deltaX, double deltaY)
    {
        _startPoint = new ScottPlot.Coordinates(_startPoint.X + deltaX, _startPoint.Y + deltaY);
        _directionPoint = new ScottPlot.Coordinates(_directionPoint.X + deltaX, _directionPoint.Y + deltaY);
        StartPoint = _startPoint;
        EndPoint = _directionPoint;

        if (DrawingSettings is LineDrawingSettings settings)
        {
            settings.StartPoint = _startPoint;
            settings.EndPoint = _directionPoint;
        }
    }

    protected override void InternalRender(AvaPlot avaPlot)
    {
        var limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
        var extendedPoint = GetExtendedPoint(limits);

        // Drawn as a two-point scatter from the start to the point where the ray meets the edge of
        // the view.
        Plottable = avaPlot.Plot.Add.Scatter(
            new[] { _startPoint.X, extendedPoint.X },
            new[] { _startPoint.Y, extendedPoint.Y }
        );
        ((ScottPlot.Plottables.Scatter)Plottable).Axes.YAxis = avaPlot.Plot.Axes.Right;

        ApplySettings();

        // Add text annotation if text is present
        if (DrawingSettings is LineDrawingSettings settings &&
            !string.IsNullOrEmpty(settings.Text) &&
            !(settings.Text == "Add text" && !IsSelected))
        {
            // The caption sits halfway along the visible part of the ray, so it moves when the
            // view is panned or zoomed; the placeholder text Add text is shown only while the ray
            // is selected.
            var midX = (_startPoint.X + extendedPoint.X) / 2;
            var midY = (_startPoint.Y + extendedPoint.Y) / 2;
            var text = avaPlot.Plot.Add.Text(settings.Text, midX, midY);
            text.Axes.YAxis = avaPlot.Plot.Axes.Right;
            text.LabelFontColor = settings.TextColor ?? settings.Color;
            text.LabelAlignment = Alignment.UpperCenter;

            AdditionalParts ??= [];
            AdditionalParts.Add(text);
        }
    }

    public override double GetDistanceToPoint(Coordinates point, AvaPlot avaPlot)
    {
        // Calculate distance to extended ray
        var limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
        var extendedPoint = GetExtendedPoint(limits);

        // Hit testing uses the same clipped segment that is drawn, so parts of the ray outside the
        // view cannot be hit.
        return DistanceToLineSegment(point, _startPoint, extendedPoint, avaPlot);
    }

    /// <summary>
    /// Returns where the ray leaves the given limits. It first runs the ray to the left or right
    /// edge, depending on the sign of dx. If the Y there falls outside the view, the point is
    /// pulled back along the ray to the top or bottom edge.
    /// </summary>
    private Coordinates GetExtendedPoint(AxisLimits limits)
    {
        // Calculate direction vector
        var dx = _directionPoint.X - _startPoint.X;
        var dy = _directionPoint.Y - _startPoint.Y;

        // A near-zero X step counts as vertical: the ray goes up to Top when dy is positive and
        // otherwise down to Bottom.
        if (Math.Abs(dx) < 1e-9) // Vertical ray
        {
            return new Coordinates(_startPoint.X, dy > 0 ? limits.Top : limits.Bottom);
        }

        var slope = dy / dx;

        // Check which boundary the ray hits first
        double xBoundary;
        if (dx > 0)
        {
            xBoundary = limits.Right;
        }
        else
        {
            xBoundary = limits.Left;
        }

        var yAtBoundary = _startPoint.Y + slope * (xBoundary - _startPoint.X);

        // Check if Y is within bounds
        var clampedY = Math.Max(limits.Bottom, Math.Min(limits.Top, yAtBoundary));
        // For example, start (0, 0), direction (1, 2) and limits X 0 to 10, Y 0 to 5: Y at X 10 is
        // 20, clamped to 5, and X is solved back as 0 + 5 / 2 = 2.5, giving (2.5, 5). A zero slope
        // keeps the edge X because there is no X to solve for.
        if (clampedY != yAtBoundary && slope != 0)
        {
            xBoundary = _startPoint.X + (clampedY - _startPoint.Y) / slope;
        }
        yAtBoundary = clampedY;

        return new Coordinates(xBoundary, yAtBoundary);
    }


    /// <summary>
    /// Replaces both defining points in one call, keeping fields, base properties and settings in
    /// step.
    /// </summary>
    public void UpdatePositions(ScottPlot.Coordinates newStart, ScottPlot.Coordinates newDirection)
    {
        _startPoint = newStart;
        _directionPoint = newDirection;
        StartPoint = newStart;
        EndPoint = newDirection;

        // Update settings to persist the changes
        if (DrawingSettings is LineDrawingSettings lineSettings)
        {
            lineSettings.StartPoint = _startPoint;
            lineSettings.EndPoint = _directionPoint;
        }
    }
}
