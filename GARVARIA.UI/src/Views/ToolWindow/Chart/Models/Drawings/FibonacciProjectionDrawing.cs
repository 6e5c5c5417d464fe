/*
 * Draws a Fibonacci projection from three points A, B and C: horizontal lines at C's height plus
 * the vertical move from A to B times each configured level, with optional A-B and B-C connecting
 * lines, level labels and point markers. The points live in the private fields, in the settings as
 * start, middle and end, and, for A and C only, in the base StartPoint and EndPoint; each mutator
 * updates all of them. InternalRender rebuilds every plottable from the fields and the visible
 * axis limits, GetDistanceToPoint hit-tests the level heights, and Remove deletes the parts of the
 * latest render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Avalonia;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings
{
    public class FibonacciProjectionDrawing : SelectableDrawingObject
    {
        /// <summary>
        /// A and B enter the levels only through their Y values; C's Y sets the 0 level and C's X
        /// sets where non-extended lines begin.
        /// </summary>
        private ScottPlot.Coordinates _pointA;
        private ScottPlot.Coordinates _pointB;
        private ScottPlot.Coordinates _pointC;
        /// <summary>
        /// Plottables from the latest render, removed by Remove.
        /// </summary>
        private List<IPlottable> _fibonacciParts = new();

        /// <summary>
        /// Defaults to seven levels starting at 0, so one line sits at C's own height until the
        /// levels change, with both percentages and prices labelled.
        /// </summary>
        public FibonacciProjectionDrawing(ScottPlot.Coordinates pointA, ScottPlot.Coordinates pointB, ScottPlot.Coordinates pointC)
            : base("FibonacciProjection", new FibonacciDrawingSettings
            {
                Name = "Fibonacci Projection",
                StartPoint = pointA,
                MiddlePoint = pointB,
                EndPoint = pointC,
                Color = Colors.Blue,
                Levels = new List<double> { 0, 0.618, 1.0, 1.618, 2.618, 3.618, 4.236 },
                ShowLevelLabels = true,
                ShowPercentages = true,
                ShowPrices = true,
                ShowConnectingLines = false
            })
        {
            _pointA = pointA;
            _pointB = pointB;
            _pointC = pointC;

            StartPoint = pointA;
            EndPoint = pointC;
        }

        /// <summary>
        /// Three handles, one per point, available before any render because they come straight
        /// from the fields.
        /// </summary>
        public override Dictionary<ControlPointType, ScottPlot.Coordinates> GetControlPoints()
        {
            return new Dictionary<ControlPointType, ScottPlot.Coordinates>
            {
                { ControlPointType.Start, _pointA },
                { ControlPointType.Middle, _pointB },
                { ControlPointType.End, _pointC }
            };
        }

        public override void UpdateControlPoint(ControlPointType pointType, ScottPlot.Coordinates newPosition)
        {
            switch (pointType)
            {
                case ControlPointType.Start:
                    _pointA = newPosition;
                    StartPoint = newPosition;
                    break;

                // B has no counterpart among the base properties, so only the field and the
                // settings record it.
                case ControlPointType.Middle:
                    _pointB = newPosition;
                    break;

                case ControlPointType.End:
                    _pointC = newPosition;
                    EndPoint = newPosition;
                    break;
            }

            // Update settings
            if (DrawingSettings is FibonacciDrawingSettings settings)
            {
                settings.StartPoint = _pointA;
                settings.MiddlePoint = _pointB;
                settings.EndPoint = _pointC;
            }
        }

        /// <summary>
        /// Moves all three points by the same offset; B.Y − A.Y is unchanged, so the levels keep
        /// their spacing and shift with C.
        /// </summary>
        public override void Move(double deltaX, double deltaY)
        {
            _pointA = new ScottPlot.Coordinates(_pointA.X + deltaX, _pointA.Y + deltaY);
            _pointB = new ScottPlot.Coordinates(_pointB.X + deltaX, _pointB.Y + deltaY);
            _pointC = new ScottPlot.Coordinates(_pointC.X + deltaX, _pointC.Y + deltaY);

            // Update base properties
            StartPoint = _pointA;
            EndPoint = _pointC;

            // Update settings
            if (DrawingSettings is FibonacciDrawingSettings settings)
            {
                settings.StartPoint = _pointA;
                settings.MiddlePoint = _pointB;
                settings.EndPoint = _pointC;
            }
        }

        /// <summary>
        /// Each level sits at C.Y + (B.Y − A.Y)·ratio. Example: A.Y 100, B.Y 150, C.Y 120: ratio
        /// 1.618 gives 120 + 50·1.618 = 200.9, ratio 0 gives 120. A B below A makes the distance
        /// negative and projects the levels downward.
        /// </summary>
        protected override void InternalRender(AvaPlot avaPlot)
        {
            _fibonacciParts = new List<IPlottable>();
            var settings = (FibonacciDrawingSettings)DrawingSettings;

            // Get plot boundaries
            var plot = avaPlot.Plot;

            // Calculate the base distance (A to B)
            double distanceAB = _pointB.Y - _pointA.Y;

            // Get the axis limits to calculate projections
            AxisLimits limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);

            // Determine the extended X range based on the ExtendLevels setting
            double startX = settings.ExtendLevels ? limits.Left : Math.Min(_pointC.X, limits.Right);
            // With ExtendLevels the lines span the whole visible width; otherwise they run between
            // C.X and the right edge, smaller first, e.g. C.X 50 and right edge 80 give 50 to 80,
            // while C.X 90 gives 80 to 90.
            double endX = settings.ExtendLevels ? limits.Right : Math.Max(_pointC.X, limits.Right);

            // Draw connecting lines if requested
            if (settings.ShowConnectingLines)
            {
                // A to B
                var lineAB = plot.Add.Scatter(
                    new[] { _pointA.X, _pointB.X },
                    new[] { _pointA.Y, _pointB.Y }
                );
                // Connecting lines use a fixed alpha of 0.3 rather than settings.Opacity.
                lineAB.Color = settings.Color.WithAlpha(0.3);
                lineAB.LineWidth = settings.Thickness;
                lineAB.LineStyle.Pattern = settings.LinePattern;
                lineAB.MarkerShape = MarkerShape.None;
                lineAB.Axes.YAxis = plot.Axes.Right;
                _fibonacciParts.Add(lineAB);

                // B to C
                var lineBC = plot.Add.Scatter(
                    new[] { _pointB.X, _pointC.X },
                    new[] { _pointB.Y, _pointC.Y }
                );
                lineBC.Color = settings.Color.WithAlpha(0.3);
                lineBC.LineWidth = settings.Thickness;
                lineBC.LineStyle.Pattern = settings.LinePattern;
                lineBC.MarkerShape = MarkerShape.None;
                lineBC.Axes.YAxis = plot.Axes.Right;
                _fibonacciParts.Add(lineBC);
            }

            // Create Fibonacci projection levels
            foreach (var ratio in settings.Levels)
            {
                // Calculate the projection price at this Fibonacci level
                double projectedPrice = _pointC.Y + distanceAB * ratio;

                // Determine color (use custom color if available)
                ScottPlot.Color levelColor = settings.CustomLevelColors?.ContainsKey(ratio) == true
                    ? settings.CustomLevelColors[ratio]
                    : settings.Color;

                // Create horizontal line at this Fibonacci projection level
                var line = plot.Add.Scatter(
                    new[] { startX, endX },
                    new[] { projectedPrice, projectedPrice }
                );
                // Per-level colors were matched by the exact ratio value; other levels use
                // settings.Color.
                line.Color = levelColor.WithAlpha(settings.Opacity);
                line.LineWidth = settings.Thickness;
                line.LineStyle.Pattern = settings.LinePattern;
                line.MarkerShape = MarkerShape.None;
                line.Axes.YAxis = plot.Axes.Right;
                _fibonacciParts.Add(line);

                // Add level labels
                if (settings.ShowLevelLabels)
                {
                    var labels = new List<string>();

                    if (settings.ShowPercentages)
                    {
                        labels.Add($"{ratio:P1}");
                    }

                    if (settings.ShowPrices)
                    {
                        // The price is the projected level itself to five decimals; the percentage
                        // above is the ratio with one decimal.
                        labels.Add($"({projectedPrice:F5})");
                    }

                    if (labels.Count > 0)
                    {
                        string labelText = string.Join(" ", labels);

                        // Add label at the right end of the line
                        var label = plot.Add.Text(labelText, endX, projectedPrice);
                        // Labels sit at endX, the right end of each line, in both extend modes.
                        label.Axes.YAxis = plot.Axes.Right;
                        label.LabelFontColor = settings.TextColor ?? levelColor;
                        label.LabelStyle.FontSize = 9;
                        label.LabelStyle.Alignment = Alignment.MiddleLeft;
                        label.OffsetX = 5; // Offset a bit to the right
                        _fibonacciParts.Add(label);
                    }
                }
            }

            // Add markers at A, B, and C points if enabled
            if (settings.ShowStartMarker)
            {
                // ShowStartMarker governs both A's marker and B's, with B drawn as an upward
                // triangle; ShowEndMarker governs C alone.
                var startMarker = plot.Add.Scatter(new[] { _pointA.X }, new[] { _pointA.Y });
                startMarker.Axes.YAxis = plot.Axes.Right;
                startMarker.Color = settings.Color;
                startMarker.MarkerSize = settings.MarkerSize;
                startMarker.MarkerShape = settings.StartMarkerShape;
                startMarker.LineWidth = 0;
                _fibonacciParts.Add(startMarker);

                var middleMarker = plot.Add.Scatter(new[] { _pointB.X }, new[] { _pointB.Y });
                middleMarker.Axes.YAxis = plot.Axes.Right;
                middleMarker.Color = settings.Color;
                middleMarker.MarkerSize = settings.MarkerSize;
                middleMarker.MarkerShape = MarkerShape.FilledTriangleUp;
                middleMarker.LineWidth = 0;
                _fibonacciParts.Add(middleMarker);
            }

            if (settings.ShowEndMarker)
            {
                var endMarker = plot.Add.Scatter(new[] { _pointC.X }, new[] { _pointC.Y });
                endMarker.Axes.YAxis = plot.Axes.Right;
                endMarker.Color = settings.Color;
                endMarker.MarkerSize = settings.MarkerSize;
                endMarker.MarkerShape = settings.EndMarkerShape;
                endMarker.LineWidth = 0;
                _fibonacciParts.Add(endMarker);
            }

            // Plottable is the A-B line when connecting lines are on, otherwise the first level
            // line, and null if nothing was drawn.
            Plottable = _fibonacciParts.FirstOrDefault();
            AdditionalParts = _fibonacciParts;
        }

        /// <summary>
        /// Measures to one segment per level from C.X to C.X + 100 in data units, regardless of
        /// ExtendLevels or axis limits, and leaves out the connecting lines; with no levels it
        /// returns double.MaxValue.
        /// </summary>
        public override double GetDistanceToPoint(ScottPlot.Coordinates point, AvaPlot avaPlot)
        {
            var settings = (FibonacciDrawingSettings)DrawingSettings;

            // Calculate distance to each projection line
            double distanceAB = _pointB.Y - _pointA.Y;
            double minDistance = double.MaxValue;

            foreach (var ratio in settings.Levels)
            {
                double projectedPrice = _pointC.Y + distanceAB * ratio;

                // Calculate distance to projected level
                var levelPoint1 = new ScottPlot.Coordinates(_pointC.X, projectedPrice);
                var levelPoint2 = new ScottPlot.Coordinates(_pointC.X + 100, projectedPrice);

                double dist = DistanceToLineSegment(point, levelPoint1, levelPoint2, avaPlot);
                if (dist < minDistance) minDistance = dist;
            }

            return minDistance;
        }

        /// <summary>
        /// Removes the parts of the latest render, then lets the base class do its own removal.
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
        /// Replaces all three points at once and syncs the base properties and settings; the lines
        /// change only when InternalRender runs again.
        /// </summary>
        public void UpdatePositions(ScottPlot.Coordinates newPointA, ScottPlot.Coordinates newPointB, ScottPlot.Coordinates newPointC)
        {
            _pointA = newPointA;
            _pointB = newPointB;
            _pointC = newPointC;

            // Update base properties
            StartPoint = newPointA;
            EndPoint = newPointC;

            // Update drawing settings
            if (DrawingSettings is FibonacciDrawingSettings settings)
            {
                settings.StartPoint = _pointA;
                settings.MiddlePoint = _pointB;
                settings.EndPoint = _pointC;
            }
        }
    }

}
