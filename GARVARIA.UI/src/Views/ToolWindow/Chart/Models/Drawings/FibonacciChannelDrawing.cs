/*
 * Draws a Fibonacci channel from three points: A and B set the slope of a base line, and C sets
 * the channel width as its signed perpendicular distance from AB. Each level is a line parallel to
 * AB, offset by width times level, so level 0 is AB itself and level 1 passes through C. Every
 * mutator copies the point fields into FibonacciDrawingSettings. InternalRender rebuilds the
 * lines, labels, fills and markers into _fibonacciParts, which Remove clears, and hit testing
 * repeats the same geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Avalonia;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings
{
    public class FibonacciChannelDrawing : SelectableDrawingObject
    {
        /// <summary>
        /// All plottables from the last render, including the level lines; the first of them also
        /// becomes Plottable.
        /// </summary>
        private List<IPlottable> _fibonacciParts = new List<IPlottable>();
        private Coordinates _pointA; // First point (start)
        private Coordinates _pointB; // Second point (middle - defines line and initial channel)
        private Coordinates _pointC; // Third point (end - defines channel offset)

        public FibonacciChannelDrawing(Coordinates pointA, Coordinates pointB, Coordinates pointC)
            : base("FibonacciChannel", new FibonacciDrawingSettings
            {
                Name = "Fibonacci Channel",
                StartPoint = pointA,
                MiddlePoint = pointB,
                EndPoint = pointC,
                Color = Colors.Purple,
                Levels = new List<double> { -0.618, -0.382, 0.0, 0.382, 0.618, 1.0, 1.618 },
                ShowLevelLabels = true,
                ShowPercentages = true,
                ShowPrices = false,
                ExtendLevels = true,
                FillChannels = false
            })
        {
            _pointA = pointA;
            _pointB = pointB;
            _pointC = pointC;

            StartPoint = pointA;
            // EndPoint tracks B, not C; C is held only in the field and the settings.
            EndPoint = pointB;
        }

        public override Dictionary<ControlPointType, Coordinates> GetControlPoints()
        {
            return new Dictionary<ControlPointType, Coordinates>
            {
                { ControlPointType.Start, _pointA },
                { ControlPointType.Middle, _pointB },
                { ControlPointType.End, _pointC }
            };
        }

        /// <summary>
        /// Moving A or B tilts the whole channel and changes the reference width, because both the
        /// base line and C's distance from it are recomputed at render; moving C changes only the
        /// width.
        /// </summary>
        public override void UpdateControlPoint(ControlPointType pointType, Coordinates newPosition)
        {
            switch (pointType)
            {
                case ControlPointType.Start:
                    _pointA = newPosition;
                    StartPoint = newPosition;
                    break;
                case ControlPointType.Middle:
                    _pointB = newPosition;
                    EndPoint = newPosition;
                    break;
                case ControlPointType.End:
                    _pointC = newPosition;
                    break;
            }

            // Update drawing settings
            if (DrawingSettings is FibonacciDrawingSettings fibSettings)
            {
                fibSettings.StartPoint = _pointA;
                fibSettings.MiddlePoint = _pointB;
                fibSettings.EndPoint = _pointC;
            }
        }

        /// <summary>
        /// Shifting all three points by the same delta keeps both slope and width unchanged.
        /// </summary>
        public override void Move(double deltaX, double deltaY)
        {
            _pointA = new Coordinates(_pointA.X + deltaX, _pointA.Y + deltaY);
            _pointB = new Coordinates(_pointB.X + deltaX, _pointB.Y + deltaY);
            _pointC = new Coordinates(_pointC.X + deltaX, _pointC.Y + deltaY);
            StartPoint = _pointA;
            EndPoint = _pointB;

            // Update drawing settings
            if (DrawingSettings is FibonacciDrawingSettings fibSettings)
            {
                fibSettings.StartPoint = _pointA;
                fibSettings.MiddlePoint = _pointB;
                fibSettings.EndPoint = _pointC;
            }
        }

        /// <summary>
        /// Returns the signed perpendicular distance of C from the infinite line through A and B:
        /// the 2D cross product of AB and AC divided by |AB|. Positive means C lies to the left of
        /// the direction from A to B. E.g. A(0,0), B(10,0), C(5,3) gives (10·3 − 0·5)/10 = 3, and
        /// C(5,−3) gives −3.
        /// </summary>
        private double CalculateChannelWidth()
        {
            // Calculate the distance from point C to the line AB
            var dx = _pointB.X - _pointA.X;
            var dy = _pointB.Y - _pointA.Y;
            var lineLength = Math.Sqrt(dx * dx + dy * dy);

            // When A and B coincide there is no direction, so the width is 0 and every level
            // collapses onto the same line.
            if (lineLength < 1e-10) return 0;

            // Using the formula for distance from point to line
            return (dx * (_pointC.Y - _pointA.Y) - dy * (_pointC.X - _pointA.X)) / lineLength;
        }

        /// <summary>
        /// Returns the line parallel to AB, shifted by offset along the unit normal (−dy, dx)/|AB|
        /// and cut to the X range given. That normal uses the same sign convention as
        /// CalculateChannelWidth, so an offset equal to the width passes through C. E.g. A(0,0),
        /// B(10,0) and offset 1.854 give y = 1.854 from visibleStartX to visibleEndX.
        /// </summary>
        private (Coordinates start, Coordinates end) GetParallelLine(double offset,
            double visibleStartX, double visibleEndX)
        {
            // Calculate perpendicular direction for offset
            var dx = _pointB.X - _pointA.X;
            var dy = _pointB.Y - _pointA.Y;
            var lineLength = Math.Sqrt(dx * dx + dy * dy);

            // When AB is degenerate, falls back to a horizontal line at A's Y across the requested
            // range.
            if (lineLength < 1e-10)
                return (new Coordinates(visibleStartX, _pointA.Y),
                    new Coordinates(visibleEndX, _pointA.Y));

            // Perpendicular unit vector
            var perpX = -dy / lineLength;
            var perpY = dx / lineLength;

            // Offset parallel points
            var offsetX = offset * perpX;
            var offsetY = offset * perpY;

            // Original line points offset
            var p1OffsetX = _pointA.X + offsetX;
            var p1OffsetY = _pointA.Y + offsetY;
            var p2OffsetX = _pointB.X + offsetX;
            var p2OffsetY = _pointB.Y + offsetY;

            // Extend the line to visible area
            if (Math.Abs(p2OffsetX - p1OffsetX) < 1e-10)
                return (new Coordinates(p1OffsetX, p1OffsetY), new Coordinates(p2OffsetX, p2OffsetY));

            // Reached only when the shifted line is not vertical; a vertical one has already been
            // returned unextended, since the slope would divide by zero.
            var slope = (p2OffsetY - p1OffsetY) / (p2OffsetX - p1OffsetX);

            // Calculate Y values at visible X bounds
            var startY = p1OffsetY + slope * (visibleStartX - p1OffsetX);
            // Y at both X bounds along the shifted line; e.g. slope 0.5 through (0,1) gives Y 6 at
            // X 10.
            var endY = p1OffsetY + slope * (visibleEndX - p1OffsetX);

            return (new Coordinates(visibleStartX, startY), new Coordinates(visibleEndX, endY));
        }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // A new list is made each render rather than the old one cleared.
            _fibonacciParts = new List<IPlottable>();

            var settings = (FibonacciDrawingSettings)DrawingSettings;
            var plot = avaPlot.Plot;

            // Calculate the reference channel width (from point C to line AB)
            var referenceChannelWidth = CalculateChannelWidth();

            // Get visible area bounds
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            // With ExtendLevels the lines run across the visible X range; otherwise they span only
            // between the X values of A and B, in either order.
            var visibleStart = settings.ExtendLevels ? limits.Left : Math.Min(_pointA.X, _pointB.X);
            var visibleEnd = settings.ExtendLevels ? limits.Right : Math.Max(_pointA.X, _pointB.X);

            // Create channels for each Fibonacci level
            foreach (var level in settings.Levels)
            {
                // Signed offset for this level; with width 3, level −0.382 gives −1.146, which
                // puts the line on the side of AB opposite C.
                var offsetDistance = referenceChannelWidth * level;

                var (lineStart, lineEnd) = GetParallelLine(offsetDistance, visibleStart, visibleEnd);

                // Determine color for this level
                var levelColor = settings.CustomLevelColors?.ContainsKey(level) == true
                    ? settings.CustomLevelColors[level]
                    : settings.Color;

                // Create the level line
                var line = plot.Add.Scatter(
                    new[] { lineStart.X, lineEnd.X },
                    new[] { lineStart.Y, lineEnd.Y });
                // CustomLevelColors overrides the base colour for a level only when it holds an
                // entry for that exact value; Opacity applies in both cases.
                line.Color = levelColor.WithAlpha(settings.Opacity);
                // Level 0, the AB line itself, is drawn 1.5 times thicker.
                line.LineWidth = level == 0 ? settings.Thickness * 1.5f : settings.Thickness;
                line.LineStyle.Pattern = settings.LinePattern;
                line.MarkerShape = MarkerShape.None;
                line.Axes.YAxis = plot.Axes.Right;
                _fibonacciParts.Add(line);

                // Add level labels if enabled
                if (settings.ShowLevelLabels)
                {
                    var labelParts = new List<string>();

                    // The P1 format multiplies by 100 and keeps one decimal using the current
                    // culture, so 0.618 shows as 61.8 with a percent sign.
                    if (settings.ShowPercentages)
                        labelParts.Add($"{level:P1}");

                    // The price shown is the line's Y at its right end, with five decimals.
                    if (settings.ShowPrices)
                        labelParts.Add($"({lineEnd.Y:F5})");

                    if (labelParts.Count > 0)
                    {
                        var labelText = string.Join(" ", labelParts);
                        // The label anchors at the right end of the drawn line and is nudged 5
                        // pixels further right.
                        var text = plot.Add.Text(labelText, visibleEnd, lineEnd.Y);
                        text.Axes.YAxis = plot.Axes.Right;
                        text.LabelFontColor = settings.TextColor ?? levelColor;
                        text.LabelFontSize = 9;
                        text.LabelAlignment = Alignment.MiddleLeft;
                        text.OffsetX = 5; // Offset to the right
                        _fibonacciParts.Add(text);
                    }
                }

                // Fill between levels if enabled
                if (settings.FillChannels && settings.Levels.Count > 1)
                {
                    // Each band fills from this level to the next entry in the Levels list order,
                    // not to the next higher value; the last entry gets no band.
                    var currentIndex = settings.Levels.IndexOf(level);
                    if (currentIndex < settings.Levels.Count - 1)
                    {
                        var nextLevel = settings.Levels[currentIndex + 1];
                        var nextOffsetDistance = referenceChannelWidth * nextLevel;
                        var (nextLineStart, nextLineEnd) =
                            GetParallelLine(nextOffsetDistance, visibleStart, visibleEnd);

                        // The band uses the level colour at 10% alpha, with no outline.
                        var fillColor = levelColor.WithAlpha(0.1f);

                        // Add filled polygon area between this level and the next
                        var polygon = plot.Add.Polygon(
                            [lineStart.X, lineEnd.X, nextLineEnd.X, nextLineStart.X], [lineStart.Y, lineEnd.Y, nextLineEnd.Y, nextLineStart.Y]
                        );
                        polygon.FillColor = fillColor;
                        polygon.LineWidth = 0;
                        polygon.Axes.YAxis = plot.Axes.Right;
                        _fibonacciParts.Add(polygon);
                    }
                }
            }

            // Add start and middle point markers
            if (settings.ShowStartMarker)
            {
                // ShowStartMarker controls both the A and B markers; B always uses a filled
                // square.
                var markerA = plot.Add.Scatter(new[] { _pointA.X }, new[] { _pointA.Y });
                markerA.Axes.YAxis = plot.Axes.Right;
                markerA.Color = settings.Color;
                markerA.MarkerSize = settings.MarkerSize;
                markerA.MarkerShape = settings.StartMarkerShape;
                markerA.LineWidth = 0;
                _fibonacciParts.Add(markerA);

                var markerB = plot.Add.Scatter(new[] { _pointB.X }, new[] { _pointB.Y });
                markerB.Axes.YAxis = plot.Axes.Right;
                markerB.Color = settings.Color;
                markerB.MarkerSize = settings.MarkerSize;
                markerB.MarkerShape = MarkerShape.FilledSquare;
                markerB.LineWidth = 0;
                _fibonacciParts.Add(markerB);
            }

            // Add end point marker
            if (settings.ShowEndMarker)
            {
                var markerC = plot.Add.Scatter(new[] { _pointC.X }, new[] { _pointC.Y });
                markerC.Axes.YAxis = plot.Axes.Right;
                markerC.Color = settings.Color;
                markerC.MarkerSize = settings.MarkerSize;
                markerC.MarkerShape = settings.EndMarkerShape;
                markerC.LineWidth = 0;
                _fibonacciParts.Add(markerC);
            }

            // Plottable is the first part created, normally the first level line, or null when
            // there are no levels and no markers; that part also stays in AdditionalParts.
            Plottable = _fibonacciParts.FirstOrDefault();
            AdditionalParts = _fibonacciParts;
        }

        /// <summary>
        /// Returns the smallest distance from the point to any level line, or double.MaxValue when
        /// Levels is empty; fill bands, labels and markers are not considered.
        /// </summary>
        public override double GetDistanceToPoint(Coordinates point, AvaPlot avaPlot)
        {
            var settings = (FibonacciDrawingSettings)DrawingSettings;

            var referenceChannelWidth = CalculateChannelWidth();
            var minDistance = double.MaxValue;

            var limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
            // The hit range runs from the smaller of A's X and the left limit to the larger of B's
            // X and the right limit, whatever ExtendLevels is set to.
            var visibleStart = Math.Min(_pointA.X, limits.Left);
            var visibleEnd = Math.Max(_pointB.X, limits.Right);

            foreach (var level in settings.Levels)
            {
                var offsetDistance = referenceChannelWidth * level;
                var (lineStart, lineEnd) = GetParallelLine(offsetDistance, visibleStart, visibleEnd);
                var distance = DistanceToLineSegment(point, lineStart, lineEnd, avaPlot);
                if (distance < minDistance) minDistance = distance;
            }

            return minDistance;
        }

        /// <summary>
        /// Removes every part from the plot and empties the list before the base Remove runs.
        /// </summary>
        public override void Remove(AvaPlot avaPlot)
        {
            // Remove all components
            foreach (var part in _fibonacciParts)
                avaPlot.Plot.Remove(part);
            _fibonacciParts.Clear();

            base.Remove(avaPlot);
        }

        /// <summary>
        /// Replaces all three points at once; the channel is not redrawn here.
        /// </summary>
        public void UpdatePositions(Coordinates newPointA, Coordinates newPointB, Coordinates newPointC)
        {
            _pointA = newPointA;
            _pointB = newPointB;
            _pointC = newPointC;
            StartPoint = newPointA;
            EndPoint = newPointB;

            // Update drawing settings
            if (DrawingSettings is FibonacciDrawingSettings fibSettings)
            {
                fibSettings.StartPoint = _pointA;
                fibSettings.MiddlePoint = _pointB;
                fibSettings.EndPoint = _pointC;
            }
        }
    }
}
