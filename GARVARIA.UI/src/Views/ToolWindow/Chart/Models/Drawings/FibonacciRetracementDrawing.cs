/*
 * Draws a Fibonacci retracement between two anchor points as horizontal level lines, optional text
 * labels and optional end markers, all on the bottom X axis and right Y axis. The anchors are kept
 * in three places that must stay in step: the private fields, the base StartPoint and EndPoint,
 * and the FibonacciDrawingSettings. UpdateControlPoint, Move and UpdatePositions each write all
 * three. InternalRender rebuilds every plottable from the settings on each call and records them
 * so that Remove can take them off the plot. GetDistanceToPoint hit-tests against the level lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;

public class FibonacciRetracementDrawing : SelectableDrawingObject
{
    /// <summary>
    /// Second anchor; its Y is the price of level 1.0.
    /// </summary>
    private ScottPlot.Coordinates _endPoint;
    /// <summary>
    /// Plottables created by the latest InternalRender; the first becomes Plottable, and Remove
    /// detaches all of them from the plot.
    /// </summary>
    private List<IPlottable> _fibonacciParts = [];
    /// <summary>
    /// First anchor; its Y is the price of level 0.0.
    /// </summary>
    private ScottPlot.Coordinates _startPoint;

    /// <summary>
    /// Seeds the settings with the standard levels from 0 (start price) to 1 (end price), blue
    /// lines and every label part switched on, then copies the anchors into the fields and base
    /// properties so they match the settings.
    /// </summary>
    public FibonacciRetracementDrawing(ScottPlot.Coordinates start, ScottPlot.Coordinates end) : base("FibonacciRetracement", new FibonacciDrawingSettings
    {
        Name = "Fibonacci Retracement",
        StartPoint = start,
        EndPoint = end,
        Color = Colors.Blue,
        Levels = [0.0, 0.236, 0.382, 0.500, 0.618, 0.786, 1.0],
        ShowLevelLabels = true,
        ShowPercentages = true,
        ShowPrices = true
    })
    {
        _startPoint = start;
        _endPoint = end;
        StartPoint = start;
        EndPoint = end;
    }

    /// <summary>
    /// Exposes the two anchors as Start and End handles; a new dictionary is built on each call, so
    /// editing it does not move the drawing.
    /// </summary>
    public override Dictionary<ControlPointType, ScottPlot.Coordinates> GetControlPoints()
    {
        return new Dictionary<ControlPointType, ScottPlot.Coordinates>
        {
            { ControlPointType.Start, _startPoint },
            { ControlPointType.End, _endPoint }
        };
    }

    /// <summary>
    /// Moves one anchor, then writes both anchors back to the settings; a point type other than
    /// Start or End changes no anchor but still rewrites the settings with the current values.
    /// </summary>
    public override void UpdateControlPoint(ControlPointType pointType, ScottPlot.Coordinates newPosition)
    {
        switch (pointType)
        {
            case ControlPointType.Start:
                _startPoint = newPosition;
                StartPoint = newPosition;
                break;
            case ControlPointType.End:
                _endPoint = newPosition;
                EndPoint = newPosition;
                break;
        }

        // Update settings
        if (DrawingSettings is FibonacciDrawingSettings fibSettings)
        {
            fibSettings.StartPoint = _startPoint;
            fibSettings.EndPoint = _endPoint;
        }
    }

    /// <summary>
    /// Shifts both anchors by the same data-space delta, so the price range and every level move
    /// together; anchors at Y 100 and 200 moved by deltaY 5 give levels from 105 to 205.
    /// </summary>
    public override void Move(double deltaX, double deltaY)
    {
        _startPoint = new ScottPlot.Coordinates(_startPoint.X + deltaX, _startPoint.Y + deltaY);
        _endPoint = new ScottPlot.Coordinates(_endPoint.X + deltaX, _endPoint.Y + deltaY);
        StartPoint = _startPoint;
        EndPoint = _endPoint;

        if (DrawingSettings is FibonacciDrawingSettings fibSettings)
        {
            fibSettings.StartPoint = _startPoint;
            fibSettings.EndPoint = _endPoint;
        }
    }

    protected override void InternalRender(AvaPlot avaPlot)
    {
        // A fresh list on each render, so AdditionalParts and Remove refer only to the plottables
        // this call adds.
        _fibonacciParts = new List<IPlottable>();
        var fibSettings = (FibonacciDrawingSettings)DrawingSettings;
        var plot = avaPlot.Plot;

        // Calculate price range
        var priceRange = _endPoint.Y - _startPoint.Y;

        // Get visible x-axis range
        var xAxisLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        // With ExtendLevels the lines span the whole visible X range of the bottom axis; otherwise
        // they run only between the two anchor X values, whichever is smaller.
        var xMin = fibSettings.ExtendLevels ? xAxisLimits.Left : Math.Min(_startPoint.X, _endPoint.X);
        var xMax = fibSettings.ExtendLevels ? xAxisLimits.Right : Math.Max(_startPoint.X, _endPoint.X);

        // Draw horizontal lines for each level
        foreach (var level in fibSettings.Levels)
        {
            // Interpolates from start price to end price: with start Y 100 and end Y 200, level
            // 0.618 gives 100 + 100 × 0.618 = 161.8. If the end is below the start, the range is
            // negative and the levels step downward.
            var priceLevel = _startPoint.Y + priceRange * level;
            // A missing CustomLevelColors map, or a level with no entry in it, falls back to the
            // drawing colour; the lookup uses an exact double key, so the key must equal the level
            // value.
            var levelColor = fibSettings.CustomLevelColors?.ContainsKey(level) == true
                ? fibSettings.CustomLevelColors[level]
                : fibSettings.Color;

            // Each level is a two-point scatter with markers off, which draws a flat segment from
            // xMin to xMax.
            var line = plot.Add.Scatter(
                new[] { xMin, xMax },
                new[] { priceLevel, priceLevel }
            );

            line.Color = levelColor.WithAlpha(fibSettings.Opacity);
            line.LineWidth = fibSettings.Thickness;
            line.LineStyle.Pattern = fibSettings.LinePattern;
            line.MarkerShape = MarkerShape.None;
            line.Axes.YAxis = plot.Axes.Right;
            _fibonacciParts.Add(line);

            // Add level label with percentage and/or price
            if (fibSettings.ShowLevelLabels)
            {
                var labelParts = new List<string>();
                if (fibSettings.ShowPercentages)
                {
                    // P1 formats the fraction as a percentage with one decimal, so 0.618 reads as
                    // 61.8 followed by the current culture's percent sign.
                    labelParts.Add($"{level:P1}");
                }

                if (fibSettings.ShowPrices)
                {
                    // F5 prints the price with five decimals, for example (161.80000).
                    labelParts.Add($"({priceLevel:F5})");
                }

                // With both parts switched off, no text plottable is created even though
                // ShowLevelLabels is on.
                if (labelParts.Count > 0)
                {
                    var label = string.Join(" ", labelParts);

                    // Labels sit at the right end of each line, left-aligned and shifted 5 pixels
                    // right so they clear the line's end.
                    var text = plot.Add.Text(label, xMax, priceLevel);
                    text.Axes.YAxis = plot.Axes.Right;
                    text.LabelFontColor = fibSettings.TextColor ?? levelColor;
                    text.LabelFontSize = 9;
                    text.LabelAlignment = ScottPlot.Alignment.MiddleLeft;
                    text.OffsetX = 5;
                    _fibonacciParts.Add(text);
                }
            }
        }

        // Add start and end markers
        if (fibSettings.ShowStartMarker)
        {
            var startMarker = plot.Add.Scatter(
                new[] { _startPoint.X },
                new[] { _startPoint.Y }
            );
            startMarker.Axes.YAxis = plot.Axes.Right;
            startMarker.Color = fibSettings.Color;
            startMarker.MarkerSize = fibSettings.MarkerSize;
            startMarker.MarkerShape = fibSettings.StartMarkerShape;
            // Zero line width leaves only the marker at the anchor.
            startMarker.LineWidth = 0;
            _fibonacciParts.Add(startMarker);
        }

        if (fibSettings.ShowEndMarker)
        {
            var endMarker = plot.Add.Scatter(
                new[] { _endPoint.X },
                new[] { _endPoint.Y }
            );
            endMarker.Axes.YAxis = plot.Axes.Right;
            endMarker.Color = fibSettings.Color;
            endMarker.MarkerSize = fibSettings.MarkerSize;
            endMarker.MarkerShape = fibSettings.EndMarkerShape;
            endMarker.LineWidth = 0;
            _fibonacciParts.Add(endMarker);
        }

        // The first part is the line for the first level in Levels; with no levels and no markers,
        // Plottable becomes null.
        Plottable = _fibonacciParts.FirstOrDefault();
        // AdditionalParts holds every part, including the one also stored in Plottable.
        AdditionalParts = _fibonacciParts;
    }

    /// <summary>
    /// Returns the smallest distance to any level segment. Each segment is measured only between
    /// the two anchor X values, whatever ExtendLevels says. With an empty Levels list the result is
    /// double.MaxValue.
    /// </summary>
    public override double GetDistanceToPoint(ScottPlot.Coordinates point, AvaPlot avaPlot)
    {
        // Fibonacci retracement is a composite of multiple lines, calculate distance to nearest level
        var fibSettings = (FibonacciDrawingSettings)DrawingSettings;
        var priceRange = _endPoint.Y - _startPoint.Y;
        var minDistance = double.MaxValue;

        foreach (var level in fibSettings.Levels)
        {
            var priceLevel = _startPoint.Y + priceRange * level;
            var p1 = new ScottPlot.Coordinates(_startPoint.X, priceLevel);
            var p2 = new ScottPlot.Coordinates(_endPoint.X, priceLevel);
            var distance = DistanceToLineSegment(point, p1, p2, avaPlot);
            if (distance < minDistance)
            {
                minDistance = distance;
            }
        }

        return minDistance;
    }

    /// <summary>
    /// Detaches every part from the last render, clears the list, then lets the base do its own
    /// cleanup.
    /// </summary>
    public override void Remove(AvaPlot avaPlot)
    {
        foreach (var part in _fibonacciParts)
        {
            avaPlot.Plot.Remove(part);
        }

        _fibonacciParts.Clear();
        base.Remove(avaPlot);
    }

    /// <summary>
    /// Replaces both anchors in one call, keeping fields, base properties and settings in step.
    /// </summary>
    public void UpdatePositions(ScottPlot.Coordinates newStart, ScottPlot.Coordinates newEnd)
    {
        _startPoint = newStart;
        _endPoint = newEnd;
        StartPoint = newStart;
        EndPoint = newEnd;

        // Update settings to persist the changes
        if (DrawingSettings is FibonacciDrawingSettings fibSettings)
        {
            fibSettings.StartPoint = _startPoint;
            fibSettings.EndPoint = _endPoint;
        }
    }
}
