/*
 * Draws a trend line as a straight segment between two chart points on the right Y axis, with
 * optional markers and a caption at its middle. The points are held in the fields, the base
 * StartPoint and EndPoint, and the LineDrawingSettings. Dragging a handle updates only the moved
 * end, while Move and UpdatePositions update both ends. Hit testing measures to the same segment
 * that is drawn.
 */
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Avalonia;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;

public class TrendLineDrawing : SelectableDrawingObject
{
    /// <summary>
    /// End of the segment, also exposed as the End handle.
    /// </summary>
    private ScottPlot.Coordinates _endPoint;
    private ScottPlot.Coordinates _startPoint;

    /// <summary>
    /// Colour and marker options keep the settings' defaults; only the name and points are set
    /// here.
    /// </summary>
    public TrendLineDrawing(ScottPlot.Coordinates start, ScottPlot.Coordinates end) : base("TrendLine", new LineDrawingSettings
    {
        Name = "Trend Line",
        StartPoint = start,
        EndPoint = end
    })
    {
        _startPoint = start;
        _endPoint = end;
        StartPoint = start;
        EndPoint = end;
    }

    public override Dictionary<ControlPointType, Coordinates> GetControlPoints()
    {
        return new Dictionary<ControlPointType, Coordinates>
        {
            { ControlPointType.Start, _startPoint },
            { ControlPointType.End, _endPoint }
        };
    }

    /// <summary>
    /// Only the dragged end is written to the settings, and the other end keeps its stored value;
    /// other point types change nothing.
    /// </summary>
    public override void UpdateControlPoint(ControlPointType pointType, Coordinates newPosition)
    {
        switch (pointType)
        {
            case ControlPointType.Start:
                _startPoint = newPosition;
                StartPoint = newPosition;
                if (DrawingSettings is LineDrawingSettings startSettings)
                {
                    startSettings.StartPoint = newPosition;
                }

                break;
            case ControlPointType.End:
                _endPoint = newPosition;
                EndPoint = newPosition;
                if (DrawingSettings is LineDrawingSettings endSettings)
                {
                    endSettings.EndPoint = newPosition;
                }

                break;
        }
    }

    public override void Move(double deltaX, double deltaY)
    {
        // Both ends shift by the same delta, so slope and length stay unchanged.
        _startPoint = new ScottPlot.Coordinates(_startPoint.X + deltaX, _startPoint.Y + deltaY);
        _endPoint = new ScottPlot.Coordinates(_endPoint.X + deltaX, _endPoint.Y + deltaY);
        StartPoint = _startPoint;
        EndPoint = _endPoint;

        if (DrawingSettings is LineDrawingSettings settings)
        {
            settings.StartPoint = _startPoint;
            settings.EndPoint = _endPoint;
        }
    }

    protected override void InternalRender(AvaPlot avaPlot)
    {
        // Drawn as a two-point scatter, which is what lets markers appear at the ends.
        Plottable = avaPlot.Plot.Add.Scatter(
            new[] { _startPoint.X, _endPoint.X },
            new[] { _startPoint.Y, _endPoint.Y }
        );
        ((ScottPlot.Plottables.Scatter)Plottable).Axes.YAxis = avaPlot.Plot.Axes.Right;

        ApplySettings();

        // Configure markers if available
        if (DrawingSettings is LineDrawingSettings settings)
        {
            var scatter = (ScottPlot.Plottables.Scatter)Plottable;

            // Apply marker style - only use start marker shape as MarkerShape is singular
            scatter.MarkerShape = settings.ShowStartMarker || settings.ShowEndMarker
                ? settings.StartMarkerShape
                : MarkerShape.None;
            scatter.MarkerSize = settings.MarkerSize;

            // Add text annotation if text is present
            if (!string.IsNullOrEmpty(settings.Text) && !(settings.Text == "Add text" && !IsSelected))
            {
                // The caption sits at the segment's midpoint, hanging below it: ends (0, 10) and
                // (4, 20) put it at (2, 15). The placeholder text Add text is shown only while the
                // line is selected.
                var midX = (_startPoint.X + _endPoint.X) / 2;
                var midY = (_startPoint.Y + _endPoint.Y) / 2;
                var text = avaPlot.Plot.Add.Text(settings.Text, midX, midY);
                text.Axes.YAxis = avaPlot.Plot.Axes.Right;
                text.LabelFontColor = settings.TextColor ?? settings.Color;
                text.LabelAlignment = Alignment.UpperCenter;

                AdditionalParts ??= [];
                AdditionalParts.Add(text);
            }
        }
    }

    public override double GetDistanceToPoint(Coordinates point, AvaPlot avaPlot)
    {
        // Measures with the base segment distance between the two stored ends.
        return DistanceToLineSegment(point, _startPoint, _endPoint, avaPlot);
    }

    /// <summary>
    /// Replaces both ends in one call, writing them to the fields, base properties and settings.
    /// </summary>
    public void UpdatePositions(ScottPlot.Coordinates newStart, ScottPlot.Coordinates newEnd)
    {
        _startPoint = newStart;
        _endPoint = newEnd;
        StartPoint = newStart;
        EndPoint = newEnd;

        // Update settings to persist the changes
        if (DrawingSettings is LineDrawingSettings lineSettings)
        {
            lineSettings.StartPoint = _startPoint;
            lineSettings.EndPoint = _endPoint;
        }
    }
}
