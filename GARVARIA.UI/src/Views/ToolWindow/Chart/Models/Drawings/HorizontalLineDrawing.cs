/*
 * Draws a horizontal price line on the right Y axis across the visible X range, with an optional
 * text caption and two edge handles for selection. Only the Y position is real state. The left and
 * right endpoints are derived from the current axis limits by UpdateEndpoints, which runs on each
 * render and whenever handles are shown. Edits through UpdateControlPoint, Move or UpdatePositions
 * change only the Y value and the settings' Position. Hit testing compares vertical pixel
 * distances.
 */
using System;
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Avalonia;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;

public class HorizontalLineDrawing : SelectableDrawingObject
{
    /// <summary>
    /// Handle positions at the visible left and right edges; they are recomputed from the axis
    /// limits, not stored by edits.
    /// </summary>
    private ScottPlot.Coordinates _leftPoint;
    private ScottPlot.Coordinates _rightPoint;
    /// <summary>
    /// Price of the line on the right axis, and the single value every edit changes.
    /// </summary>
    private double _yPosition;

    public HorizontalLineDrawing(double yPosition) : base("HorizontalLine", new AxisLineDrawingSettings
    {
        Name = "Horizontal Line",
        Position = yPosition,
        Color = Colors.Blue
    })
    {
        _yPosition = yPosition;
        // No plot is available yet, so the endpoints take a placeholder X span of 0 to 100 until
        // the first render.
        UpdateEndpoints(null);
    }

    private void UpdateEndpoints(AvaPlot avaPlot)
    {
        if (avaPlot != null)
        {
            // Uses the bottom X axis and right Y axis, the same pair the line is drawn on.
            var limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
            _leftPoint = new ScottPlot.Coordinates(limits.Left, _yPosition);
            _rightPoint = new ScottPlot.Coordinates(limits.Right, _yPosition);
        }
        else
        {
            // Default range if no axis available
            _leftPoint = new ScottPlot.Coordinates(0, _yPosition);
            _rightPoint = new ScottPlot.Coordinates(100, _yPosition);
        }

        StartPoint = _leftPoint;
        EndPoint = _rightPoint;
    }

    public override Dictionary<ControlPointType, Coordinates> GetControlPoints()
    {
        return new Dictionary<ControlPointType, Coordinates>
        {
            { ControlPointType.Start, _leftPoint },
            { ControlPointType.End, _rightPoint }
        };
    }

    public override void UpdateControlPoint(ControlPointType pointType, Coordinates newPosition)
    {
        // Either handle sets the line's price to the dragged point's Y and ignores its X; the
        // endpoints refresh only at the next render or ShowControlPoints.
        _yPosition = newPosition.Y;
        if (DrawingSettings is AxisLineDrawingSettings settings)
        {
            settings.Position = _yPosition;
        }
    }

    public override void Move(double deltaX, double deltaY)
    {
        // Horizontal line only moves vertically
        _yPosition += deltaY;
        if (DrawingSettings is AxisLineDrawingSettings settings)
        {
            settings.Position = _yPosition;
        }
    }

    protected override void InternalRender(AvaPlot avaPlot)
    {
        // Refreshes the endpoints first so the caption is centred on the current visible range.
        UpdateEndpoints(avaPlot);

        // Create the horizontal line plottable
        Plottable = avaPlot.Plot.Add.HorizontalLine(_yPosition);
        ((ScottPlot.Plottables.HorizontalLine)Plottable).Axes.YAxis = avaPlot.Plot.Axes.Right;

        // Apply base settings (color, thickness, etc.)
        ApplySettings();

        // Add text annotation if text is present
        if (DrawingSettings is AxisLineDrawingSettings settings &&
            !string.IsNullOrEmpty(settings.Text) &&
            !(settings.Text == "Add text" && !IsSelected))
        {
            // The caption goes at the horizontal middle of the view and hangs below the line
            // through UpperCenter alignment; the placeholder text Add text is shown only while the
            // line is selected.
            var textX = (_leftPoint.X + _rightPoint.X) / 2;
            var text = avaPlot.Plot.Add.Text(settings.Text, textX, _yPosition);
            text.Axes.YAxis = avaPlot.Plot.Axes.Right;
            text.LabelFontColor = settings.TextColor ?? settings.Color;
            text.Alignment = ScottPlot.Alignment.UpperCenter;

            AdditionalParts ??= [];
            AdditionalParts.Add(text);
        }
    }

    public override double GetDistanceToPoint(Coordinates point, AvaPlot avaPlot)
    {
        // Get the data area in pixel coordinates
        var limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
        // DataRect from the last render gives the pixel box of the data area; before any render it
        // can be empty.
        var dataRect = avaPlot.Plot.LastRender.DataRect;

        if (dataRect.Width == 0 || dataRect.Height == 0)
        {
            // An empty data area makes the line impossible to hit.
            return double.MaxValue;
        }

        // Convert Y coordinates to pixel space for accurate hit testing
        // Plot Y-axis is inverted (0 at bottom), pixel Y-axis points down
        var pointYPixel = dataRect.Top + (limits.Top - point.Y) / limits.VerticalSpan * dataRect.Height;
        // Maps both prices to pixels with the same formula, so only their difference counts. With
        // limits 100 to 110 over a 200-pixel area, a point at 105 lands 100 pixels below the top
        // and the line at 104 lands 120 pixels below, giving a distance of 20.
        var lineYPixel = dataRect.Top + (limits.Top - _yPosition) / limits.VerticalSpan * dataRect.Height;

        // Return vertical pixel distance (since it's a horizontal line)
        return Math.Abs(pointYPixel - lineYPixel);
    }

    protected override void ShowSelectionHighlight(AvaPlot avaPlot)
    {
        if (Plottable is ScottPlot.Plottables.HorizontalLine line)
        {
            // Selection makes the line half again as thick and fully opaque.
            line.LineWidth = DrawingSettings.Thickness * 1.5f;
            line.Color = DrawingSettings.Color.WithAlpha(1.0);
        }
    }

    internal protected override void ShowControlPoints(AvaPlot avaPlot)
    {
        // Clearing earlier markers first keeps repeated calls from stacking duplicates; a locked
        // drawing ends up with no handles at all.
        HideControlPoints(avaPlot);

        // Don't show control points for locked drawings
        if (DrawingSettings.IsLocked)
        {
            return;
        }

        // Recomputes the handles from the current view so they sit at the visible edges.
        UpdateEndpoints(avaPlot);

        _controlPointMarkers = new List<ScottPlot.Plottables.Scatter>();

        // Show control point at left end
        var leftMarker = avaPlot.Plot.Add.Scatter(
            new[] { _leftPoint.X },
            new[] { _leftPoint.Y }
        );
        leftMarker.Axes.YAxis = avaPlot.Plot.Axes.Right;
        leftMarker.Color = Colors.Cyan;
        leftMarker.MarkerSize = 12;
        leftMarker.MarkerShape = MarkerShape.OpenCircle;
        leftMarker.LineWidth = 2;
        _controlPointMarkers.Add(leftMarker);

        // Show control point at right end
        var rightMarker = avaPlot.Plot.Add.Scatter(
            new[] { _rightPoint.X },
            new[] { _rightPoint.Y }
        );
        rightMarker.Axes.YAxis = avaPlot.Plot.Axes.Right;
        rightMarker.Color = Colors.Cyan;
        rightMarker.MarkerSize = 12;
        rightMarker.MarkerShape = MarkerShape.OpenCircle;
        rightMarker.LineWidth = 2;
        _controlPointMarkers.Add(rightMarker);
    }

    /// <summary>
    /// Sets a new price directly and keeps the settings' Position in step.
    /// </summary>
    public void UpdatePositions(double newYPosition)
    {
        _yPosition = newYPosition;
        if (DrawingSettings is AxisLineDrawingSettings settings)
        {
            settings.Position = _yPosition;
        }
    }
}
