/*
 * Draws a Fibonacci fan on a ScottPlot chart hosted in Avalonia: a base line from a start point to
 * an end point, plus one ray per configured level that runs from the start point to the right edge
 * of the visible area, with a slope equal to the level times the base line's slope. The two
 * anchors are kept in three places: the private fields, the base StartPoint/EndPoint and the
 * FibonacciDrawingSettings, and each mutator writes all three. InternalRender rebuilds the
 * plottables from the fields and the current axis limits, and records the ends of the first and
 * last rays so GetControlPoints can offer them as extra handles. Dragging those handles rewrites
 * the first or last level, GetDistanceToPoint hit-tests the same geometry, and Remove deletes the
 * plottables from the latest render.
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
    public class FibonacciFanDrawing : SelectableDrawingObject
    {
        /// <summary>
        /// Anchor of the fan: the base line and every ray start here.
        /// </summary>
        private ScottPlot.Coordinates _startPoint;
        private ScottPlot.Coordinates _endPoint;
        /// <summary>
        /// Plottables added by the latest InternalRender; replaced by a fresh list on each render
        /// and emptied by Remove.
        /// </summary>
        private List<IPlottable> _fibonacciParts = new();
        /// <summary>
        /// Right-edge end of the first level's ray, null until a render has run with at least one
        /// level; reset and recomputed on every render, so it reflects that render's axis limits.
        /// </summary>
        private ScottPlot.Coordinates? _firstFanLineEnd;
        /// <summary>
        /// Right-edge end of the last level's ray; with a single level it holds the same point as
        /// the first.
        /// </summary>
        private ScottPlot.Coordinates? _lastFanLineEnd;

        /// <summary>
        /// Starts with five default levels, labels showing percentages but not prices, and no
        /// channel fill; the same points go into the settings, the fields and the base properties.
        /// </summary>
        public FibonacciFanDrawing(ScottPlot.Coordinates start, ScottPlot.Coordinates end)
            : base("FibonacciFan", new FibonacciDrawingSettings
            {
                Name = "Fibonacci Fan",
                StartPoint = start,
                EndPoint = end,
                Color = Colors.Orange,
                Levels = new List<double> { 0.236, 0.382, 0.5, 0.618, 0.786 },
                ShowLevelLabels = true,
                ShowPercentages = true,
                ShowPrices = false,
                FillChannels = false
            })
        {
            _startPoint = start;
            _endPoint = end;

            // Set the base class properties
            StartPoint = start;
            EndPoint = end;
        }

        /// <summary>
        /// Start and End are always present; Custom1 and Custom2 appear only after InternalRender
        /// has stored ray ends, so before the first render the dictionary has two entries.
        /// </summary>
        public override Dictionary<ControlPointType, ScottPlot.Coordinates> GetControlPoints()
        {
            var points = new Dictionary<ControlPointType, ScottPlot.Coordinates>
            {
                { ControlPointType.Start, _startPoint },
                { ControlPointType.End, _endPoint }
            };

            // Add control points for the first and last fan lines
            if (_firstFanLineEnd.HasValue)
            {
                points[ControlPointType.Custom1] = _firstFanLineEnd.Value; // For first fan line
            }

            if (_lastFanLineEnd.HasValue)
            {
                points[ControlPointType.Custom2] = _lastFanLineEnd.Value; // For last fan line
            }

            return points;
        }

        /// <summary>
        /// Start and End move an anchor; Custom1 and Custom2 turn the dragged position back into a
        /// level value. The handle's X is expressed as a multiple t of the base line's run dx, and
        /// the level is the rise from the start divided by dy·t, clamped to 0..1. Example: start
        /// (0,100), end (10,200), handle dragged to (30,250): t = 3, level = 150 / (100·3) = 0.5.
        /// </summary>
        public override void UpdateControlPoint(ControlPointType pointType, ScottPlot.Coordinates newPosition)
        {
            var settings = (FibonacciDrawingSettings)DrawingSettings;

            switch (pointType)
            {
                case ControlPointType.Start:
                    _startPoint = newPosition;
                    // Also update the base class StartPoint
                    StartPoint = newPosition;
                    break;

                case ControlPointType.End:
                    _endPoint = newPosition;
                    // Also update the base class EndPoint
                    EndPoint = newPosition;
                    break;

                case ControlPointType.Custom1: // First fan line endpoint
                    // Recalculate the first fan level based on the new position
                    if (settings.Levels.Count > 0)
                    {
                        double dx = _endPoint.X - _startPoint.X;
                        double dy = _endPoint.Y - _startPoint.Y;

                        // A vertical base line has no run to measure against, so the drag is
                        // ignored and the level keeps its value.
                        if (Math.Abs(dx) > 0.0001)
                        {
                            // t is how many base-line runs the handle lies right of the start;
                            // negative when it is left of the start.
                            double newFirstLevel = (newPosition.X - _startPoint.X) / dx;

                            // Keep within reasonable bounds
                            if (Math.Abs(newFirstLevel) > 0.0001)
                            {
                                // Reached only when t is not near zero; a handle on the start's X
                                // would make the divisor vanish, so that drag is ignored.
                                double newRatio = (newPosition.Y - _startPoint.Y) / (dy * newFirstLevel);
                                // Clamping limits a dragged ray to between the horizontal through
                                // the start (0) and the base line's own slope (1).
                                newRatio = Math.Max(0, Math.Min(1, newRatio));

                                // Update first Fibonacci level
                                settings.Levels[0] = newRatio;
                            }
                        }
                    }
                    break;

                // Same calculation as Custom1, written to the last level; with only one level both
                // handles edit index 0.
                case ControlPointType.Custom2: // Last fan line endpoint
                    // Recalculate the last fan level based on the new position
                    if (settings.Levels.Count > 0)
                    {
                        double dx = _endPoint.X - _startPoint.X;
                        double dy = _endPoint.Y - _startPoint.Y;

                        if (Math.Abs(dx) > 0.0001)
                        {
                            double newLastLevel = (newPosition.X - _startPoint.X) / dx;

                            // Keep within reasonable bounds
                            if (Math.Abs(newLastLevel) > 0.0001)
                            {
                                double newRatio = (newPosition.Y - _startPoint.Y) / (dy * newLastLevel);
                                newRatio = Math.Max(0, Math.Min(1, newRatio));

                                // Update last Fibonacci level
                                settings.Levels[settings.Levels.Count - 1] = newRatio;
                            }
                        }
                    }
                    break;
            }

            // Update settings
            if (DrawingSettings is FibonacciDrawingSettings fibSettings)
            {
                // Runs after every handle type, level handles included, so the settings hold the
                // current anchors after any drag.
                fibSettings.StartPoint = _startPoint;
                fibSettings.EndPoint = _endPoint;
            }
        }

        /// <summary>
        /// Shifts both anchors by the same data-space offset, which keeps the base slope and thus
        /// every ray's slope; the stored ray ends stay stale until the next render recomputes them.
        /// </summary>
        public override void Move(double deltaX, double deltaY)
        {
            _startPoint = new ScottPlot.Coordinates(_startPoint.X + deltaX, _startPoint.Y + deltaY);
            _endPoint = new ScottPlot.Coordinates(_endPoint.X + deltaX, _endPoint.Y + deltaY);

            // Update the StartPoint and EndPoint of the base class
            StartPoint = _startPoint;
            EndPoint = _endPoint;

            // Update drawing settings
            if (DrawingSettings is FibonacciDrawingSettings settings)
            {
                settings.StartPoint = _startPoint;
                settings.EndPoint = _endPoint;
            }
        }

        /// <summary>
        /// Rebuilds every plottable from scratch. Each ray ends at the visible right edge: scale is
        /// how many base-line runs fit between the start and that edge, so the end Y is start.Y +
        /// dy·ratio·scale. Example: start (0,100), end (10,200), right edge 30, ratio 0.5: scale 3,
        /// end Y 250. A zero dx falls back to scale 1, giving end Y start.Y + dy·ratio at the right
        /// edge.
        /// </summary>
        protected override void InternalRender(AvaPlot avaPlot)
        {
            _fibonacciParts = new List<IPlottable>();
            var settings = (FibonacciDrawingSettings)DrawingSettings;

            // Get plot boundaries
            var plot = avaPlot.Plot;
            // Limits are read against the right Y axis because every plottable here is attached to
            // that axis.
            AxisLimits limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);

            // Calculate base line components
            double dx = _endPoint.X - _startPoint.X;
            double dy = _endPoint.Y - _startPoint.Y;

            // Reset fan line endpoints (for control point creation)
            _firstFanLineEnd = null;
            _lastFanLineEnd = null;

            // Create base line
            var baseLine = plot.Add.Scatter(new[] { _startPoint.X, _endPoint.X },
                                          new[] { _startPoint.Y, _endPoint.Y });
            baseLine.Color = settings.Color.WithAlpha(settings.Opacity);
            // The base line is drawn 1.5 times thicker than the rays.
            baseLine.LineWidth = settings.Thickness * 1.5f;
            baseLine.LineStyle.Pattern = settings.LinePattern;
            baseLine.MarkerShape = MarkerShape.None;
            baseLine.Axes.YAxis = plot.Axes.Right;
            _fibonacciParts.Add(baseLine);

            // Add end point label (100%)
            if (settings.ShowLevelLabels && settings.ShowPercentages)
            {
                // Marks the end point as 100%, the base line itself; shown only when labels and
                // percentages are both on.
                var startLabel = plot.Add.Text("100.0%", _endPoint.X, _endPoint.Y);
                startLabel.Axes.YAxis = plot.Axes.Right;
                startLabel.LabelFontColor = settings.TextColor ?? settings.Color;
                startLabel.LabelStyle.FontSize = 9;
                startLabel.LabelStyle.Alignment = Alignment.MiddleLeft;
                startLabel.OffsetX = 5;
                _fibonacciParts.Add(startLabel);
            }

            // Create Fibonacci fan levels
            for (int j = 0; j < settings.Levels.Count; j++)
            {
                double ratio = settings.Levels[j];

                // Calculate where the line extends to (at right edge of visible area)
                double rightEndX = limits.Right;
                double scale = dx != 0 ? (rightEndX - _startPoint.X) / dx : 1;
                double rightEndY = _startPoint.Y + dy * ratio * scale;

                // Store fan line endpoints for control point creation
                var fanEndPoint = new ScottPlot.Coordinates(rightEndX, rightEndY);
                // The first and last passes store their ray ends as drag handles; with one level
                // the same pass stores both.
                if (j == 0)
                {
                    _firstFanLineEnd = fanEndPoint;
                }
                if (j == settings.Levels.Count - 1)
                {
                    _lastFanLineEnd = fanEndPoint;
                }

                // Determine color (use custom color if available)
                ScottPlot.Color levelColor = settings.CustomLevelColors?.ContainsKey(ratio) == true
                    ? settings.CustomLevelColors[ratio]
                    : settings.Color;

                // Create fan line
                var fanLine = plot.Add.Scatter(new[] { _startPoint.X, rightEndX },
                                             new[] { _startPoint.Y, rightEndY });
                // levelColor was looked up in CustomLevelColors by the exact ratio value, so a
                // level rewritten by a handle drag falls back to settings.Color unless a color is
                // stored under the new value.
                fanLine.Color = levelColor.WithAlpha(settings.Opacity);
                fanLine.LineWidth = settings.Thickness;
                fanLine.LineStyle.Pattern = settings.LinePattern;
                fanLine.MarkerShape = MarkerShape.None;
                fanLine.Axes.YAxis = plot.Axes.Right;
                _fibonacciParts.Add(fanLine);

                // Add level labels
                if (settings.ShowLevelLabels)
                {
                    var labels = new List<string>();

                    if (settings.ShowPercentages)
                    {
                        // P1 renders the ratio as a percentage with one decimal, so 0.618 shows as
                        // 61.8%, spaced per the current culture.
                        labels.Add($"{ratio:P1}");
                    }

                    if (settings.ShowPrices)
                    {
                        // The price shown is the ray's Y at the right edge, to five decimals, not
                        // a value at the end point.
                        labels.Add($"({rightEndY:F5})");
                    }

                    if (labels.Count > 0)
                    {
                        string labelText = string.Join(" ", labels);
                        var label = plot.Add.Text(labelText, rightEndX, rightEndY);
                        label.Axes.YAxis = plot.Axes.Right;
                        label.LabelFontColor = settings.TextColor ?? levelColor;
                        label.LabelStyle.FontSize = 9;
                        label.LabelStyle.Alignment = Alignment.MiddleLeft;
                        label.OffsetX = 5;
                        _fibonacciParts.Add(label);
                    }
                }
            }

            // Fill channels between fan lines
            if (settings.FillChannels && settings.Levels.Count > 0)
            {
                // Fill from start to first fan line
                double firstRatio = settings.Levels[0];
                // The first fill is a four-point polygon through the start, the end, the first
                // ray's right end and the right edge at the start's height; every fill uses
                // settings.Color at alpha 0.1, not the per-level colors.
                double rightEndX = limits.Right;
                double scale = dx != 0 ? (rightEndX - _startPoint.X) / dx : 1;
                double rightEndY = _startPoint.Y + dy * firstRatio * scale;

                // Create polygon for the first channel
                var firstChannelFill = settings.Color.WithAlpha(0.1);
                var firstTriangle = plot.Add.Polygon(
                    new[] { _startPoint.X, _endPoint.X, rightEndX, rightEndX },
                    new[] { _startPoint.Y, _endPoint.Y, rightEndY, _startPoint.Y }
                );
                firstTriangle.FillColor = firstChannelFill;
                firstTriangle.LineWidth = 0;
                firstTriangle.Axes.YAxis = plot.Axes.Right;
                _fibonacciParts.Add(firstTriangle);

                // Fill between other fan lines
                for (int j = 0; j < settings.Levels.Count - 1; j++)
                {
                    // Each further fill is a triangle from the start to the right ends of two
                    // neighbouring levels in list order, so n levels give n−1 triangles, reusing
                    // the scale computed for the first fill.
                    double ratio1 = settings.Levels[j];
                    double ratio2 = settings.Levels[j + 1];

                    double y1 = _startPoint.Y + dy * ratio1 * scale;
                    double y2 = _startPoint.Y + dy * ratio2 * scale;

                    var channelFill = settings.Color.WithAlpha(0.1);
                    var channelPoly = plot.Add.Polygon(
                        new[] { _startPoint.X, rightEndX, rightEndX },
                        new[] { _startPoint.Y, y1, y2 }
                    );
                    channelPoly.FillColor = channelFill;
                    channelPoly.LineWidth = 0;
                    channelPoly.Axes.YAxis = plot.Axes.Right;
                    _fibonacciParts.Add(channelPoly);
                }
            }

            // Add start marker
            if (settings.ShowStartMarker)
            {
                var startMarker = plot.Add.Scatter(new[] { _startPoint.X }, new[] { _startPoint.Y });
                startMarker.Axes.YAxis = plot.Axes.Right;
                startMarker.Color = settings.Color;
                // The start marker is 1.5 times the configured marker size; the end marker uses
                // the size as is.
                startMarker.MarkerSize = settings.MarkerSize * 1.5f;
                startMarker.MarkerShape = settings.StartMarkerShape;
                startMarker.LineWidth = 0;
                _fibonacciParts.Add(startMarker);
            }

            // Add end marker
            if (settings.ShowEndMarker)
            {
                var endMarker = plot.Add.Scatter(new[] { _endPoint.X }, new[] { _endPoint.Y });
                endMarker.Axes.YAxis = plot.Axes.Right;
                endMarker.Color = settings.Color;
                endMarker.MarkerSize = settings.MarkerSize;
                endMarker.MarkerShape = settings.EndMarkerShape;
                endMarker.LineWidth = 0;
                _fibonacciParts.Add(endMarker);
            }

            // The base line is added unconditionally and first, so Plottable is never null here;
            // AdditionalParts gets the whole list, base line included.
            Plottable = _fibonacciParts.FirstOrDefault();
            AdditionalParts = _fibonacciParts;
        }

        /// <summary>
        /// Returns the smallest distance from the point to the base line segment or to any ray,
        /// each ray rebuilt to the current right edge as in InternalRender; the base line keeps the
        /// result finite even with no levels.
        /// </summary>
        public override double GetDistanceToPoint(ScottPlot.Coordinates point, AvaPlot avaPlot)
        {
            var settings = (FibonacciDrawingSettings)DrawingSettings;

            // Get boundaries
            AxisLimits limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);

            double dx = _endPoint.X - _startPoint.X;
            double dy = _endPoint.Y - _startPoint.Y;

            double minDistance = double.MaxValue;

            // Check distance to base line
            double baseLinedist = DistanceToLineSegment(point, _startPoint, _endPoint, avaPlot);
            if (baseLinedist < minDistance) minDistance = baseLinedist;

            // Check distance to each fan line
            foreach (var ratio in settings.Levels)
            {
                double rightEndX = limits.Right;
                double scale = dx != 0 ? (rightEndX - _startPoint.X) / dx : 1;
                double rightEndY = _startPoint.Y + dy * ratio * scale;

                var fanEndPoint = new ScottPlot.Coordinates(rightEndX, rightEndY);
                double dist = DistanceToLineSegment(point, _startPoint, fanEndPoint, avaPlot);

                if (dist < minDistance) minDistance = dist;
            }

            return minDistance;
        }

        /// <summary>
        /// Removes the plottables of the latest render from the plot, then lets the base class do
        /// its own removal.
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
        /// Replaces both anchors at once and syncs the base properties and settings like Move; ray
        /// ends and drawn lines change only when InternalRender runs again.
        /// </summary>
        public void UpdatePositions(ScottPlot.Coordinates newStart, ScottPlot.Coordinates newEnd)
        {
            _startPoint = newStart;
            _endPoint = newEnd;

            // Update base properties
            StartPoint = newStart;
            EndPoint = newEnd;

            // Update drawing settings
            if (DrawingSettings is FibonacciDrawingSettings settings)
            {
                settings.StartPoint = _startPoint;
                settings.EndPoint = _endPoint;
            }
        }
    }

}
