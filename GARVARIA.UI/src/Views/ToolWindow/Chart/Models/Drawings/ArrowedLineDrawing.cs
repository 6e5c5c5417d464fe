/*
 * Draws a straight arrow between two data-space points on a ScottPlot chart and keeps it editable.
 * The start and end live in private fields, and every mutator copies them into the base
 * StartPoint/EndPoint properties and into ArrowDrawingSettings, so the three copies stay equal.
 * InternalRender rebuilds all plottables from those fields on the bottom and right axes: a scatter
 * line as the main Plottable, optional end markers, a pixel-sized arrow head at the end point and
 * an optional midpoint label. The extra plottables are collected in _arrowParts so that Remove can
 * take them off the plot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using Color = ScottPlot.Color;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings
{
    public class ArrowedLineDrawing : SelectableDrawingObject
    {
        /// <summary>
        /// Plottables created besides the main line on the last render; a new list replaces it at
        /// the start of each InternalRender, and Remove empties it.
        /// </summary>
        private List<IPlottable> _arrowParts = new List<IPlottable>();
        private Coordinates _endPoint;
        private Coordinates _startPoint;

        public ArrowedLineDrawing(Coordinates start, Coordinates end)
            : base("Arrow", new ArrowDrawingSettings
            {
                Name = "Arrowed Line",
                StartPoint = start,
                EndPoint = end,
                Color = Colors.Red
            })
        {
            _startPoint = start;
            _endPoint = end;

            // Mirrors the fields into the base properties so that both hold the same endpoints
            // from construction on.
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
        /// Moves only the endpoint named by pointType; any other control point type leaves both
        /// points as they are but still rewrites the settings from the current fields.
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
                    _endPoint = newPosition;
                    EndPoint = newPosition;
                    break;
            }

            // Update drawing settings
            if (DrawingSettings is ArrowDrawingSettings arrowSettings)
            {
                arrowSettings.StartPoint = _startPoint;
                arrowSettings.EndPoint = _endPoint;
            }
        }

        /// <summary>
        /// Translates both endpoints by the same data-space delta, so length and direction are
        /// kept; e.g. start (1,2) and end (4,6) moved by (0.5,-1) become (1.5,1) and (4.5,5).
        /// </summary>
        public override void Move(double deltaX, double deltaY)
        {
            _startPoint = new Coordinates(_startPoint.X + deltaX, _startPoint.Y + deltaY);
            _endPoint = new Coordinates(_endPoint.X + deltaX, _endPoint.Y + deltaY);
            StartPoint = _startPoint;
            EndPoint = _endPoint;

            // Update drawing settings
            if (DrawingSettings is ArrowDrawingSettings arrowSettings)
            {
                arrowSettings.StartPoint = _startPoint;
                arrowSettings.EndPoint = _endPoint;
            }
        }

        /// <summary>
        /// Must run after the fields hold their final positions, because every plottable built here
        /// reads them.
        /// </summary>
        protected override void InternalRender(AvaPlot avaPlot)
        {
            // A fresh list is made rather than the old one cleared, so the list handed to
            // AdditionalParts on the previous render is left untouched.
            _arrowParts = new List<IPlottable>();

            // Create main line
            var line = avaPlot.Plot.Add.Scatter(
                new[] { _startPoint.X, _endPoint.X },
                new[] { _startPoint.Y, _endPoint.Y });
            // Every part goes on the right Y axis, matching the axis pair that DrawArrowHead uses
            // for its pixel conversions.
            line.Axes.YAxis = avaPlot.Plot.Axes.Right;

            Plottable = line;
            // Settings are applied once Plottable points to the new line; the marker shape is set
            // afterwards, so the line is drawn without vertex markers whatever the settings hold.
            ApplySettings();

            // Set marker shape to none for lines and hide default markers
            line.MarkerShape = MarkerShape.None;

            // Direct cast: rendering relies on the settings given to the constructor still being
            // ArrowDrawingSettings.
            var arrowSettings = (ArrowDrawingSettings)DrawingSettings;

            // Create start marker if enabled
            if (arrowSettings.ShowStartMarker)
            {
                var startMarker = avaPlot.Plot.Add.Scatter(
                    new[] { _startPoint.X },
                    new[] { _startPoint.Y });
                startMarker.Axes.YAxis = avaPlot.Plot.Axes.Right;
                startMarker.Color = arrowSettings.Color;
                startMarker.MarkerSize = arrowSettings.MarkerSize;
                startMarker.MarkerShape = arrowSettings.StartMarkerShape;
                startMarker.LineWidth = 0;
                _arrowParts.Add(startMarker);
            }

            // Create arrow head
            var arrowHead = DrawArrowHead(
                avaPlot, _endPoint.X, _endPoint.Y, _startPoint.X, _startPoint.Y,
                arrowSettings.Color, arrowSettings.Thickness,
                arrowSettings.ArrowHeadSize,
                arrowSettings.ArrowHeadAngle,
                arrowSettings.FillArrowHead);

            // The tip is the end point and the base is the start point, so the head points away
            // from the start and toward the end.
            if (arrowHead is not null) _arrowParts.Add(arrowHead);

            // Create end marker if enabled
            if (arrowSettings.ShowEndMarker)
            {
                var endMarker = avaPlot.Plot.Add.Scatter(
                    new[] { _endPoint.X },
                    new[] { _endPoint.Y });
                endMarker.Axes.YAxis = avaPlot.Plot.Axes.Right;
                endMarker.Color = arrowSettings.Color;
                // The end marker is drawn 2 units larger than the start marker, so a MarkerSize of
                // 8 gives 10.
                endMarker.MarkerSize = arrowSettings.MarkerSize + 2;
                endMarker.MarkerShape = arrowSettings.EndMarkerShape;
                endMarker.LineWidth = 0;
                _arrowParts.Add(endMarker);
            }

            // Add text if provided
            if (!string.IsNullOrEmpty(arrowSettings.Text))
                // Don't show "Add text" when not selected
                if (arrowSettings.Text != "Add text" || IsSelected)
                {
                    // The label anchors at the segment midpoint, e.g. (2,10) and (6,20) give
                    // (4,15), with the label's top centre on that point.
                    var midX = (_startPoint.X + _endPoint.X) / 2;
                    var midY = (_startPoint.Y + _endPoint.Y) / 2;
                    var text = avaPlot.Plot.Add.Text(arrowSettings.Text, midX, midY);
                    text.Axes.YAxis = avaPlot.Plot.Axes.Right;
                    // TextColor falls back to the line colour when it is null.
                    text.LabelFontColor = arrowSettings.TextColor ?? arrowSettings.Color;
                    text.LabelAlignment = Alignment.UpperCenter;
                    _arrowParts.Add(text);
                }

            // Store additional parts for add to plot
            AdditionalParts = _arrowParts;

        }

        /// <summary>
        /// Builds a triangle whose shape is fixed in screen pixels. Both endpoints are converted to
        /// pixels, the barbs are laid out there with arrowHeadSize as a pixel length and
        /// arrowHeadAngle in degrees on each side of the shaft, and the barb tips are converted
        /// back to data coordinates for the polygon. The head therefore keeps its look at any axis
        /// scale, but it must be rebuilt whenever the view changes.
        /// </summary>
        private IPlottable? DrawArrowHead(AvaPlot avaPlot, double tipX, double tipY,
            double baseX, double baseY, Color color, float lineWidth,
            double arrowHeadSize, double arrowHeadAngle, bool fillArrowHead)
        {
            var plot = avaPlot.Plot;

            // Use the passed arrow head size directly
            var arrowHeadLength = arrowHeadSize;
            var arrowHeadAngleRad = arrowHeadAngle * Math.PI / 180;

            // Get pixel coordinates
            var tipPixel = plot.GetPixel(new Coordinates(tipX, tipY), plot.Axes.Bottom, plot.Axes.Right);
            var basePixel = plot.GetPixel(new Coordinates(baseX, baseY), plot.Axes.Bottom, plot.Axes.Right);

            // Calculate the angle of the line in pixel space
            var angle = Math.Atan2(tipPixel.Y - basePixel.Y, tipPixel.X - basePixel.X);

            // Calculate arrow head points in pixel space
            var arrowHeadX1 = tipPixel.X - arrowHeadLength * Math.Cos(angle - arrowHeadAngleRad);
            // Each barb steps back from the tip along the shaft direction rotated by minus or plus
            // the head angle; e.g. a shaft at angle 0 with size 10 and 30 degrees puts both barbs
            // at tip.X − 8.66, with Y offsets of +5 and −5 pixels.
            var arrowHeadY1 = tipPixel.Y - arrowHeadLength * Math.Sin(angle - arrowHeadAngleRad);
            var arrowHeadX2 = tipPixel.X - arrowHeadLength * Math.Cos(angle + arrowHeadAngleRad);
            var arrowHeadY2 = tipPixel.Y - arrowHeadLength * Math.Sin(angle + arrowHeadAngleRad);

            // Convert back to coordinates
            var arrowHead1 = plot.GetCoordinates(new Pixel((float)arrowHeadX1, (float)arrowHeadY1), plot.Axes.Bottom,
                plot.Axes.Right);
            var arrowHead2 = plot.GetCoordinates(new Pixel((float)arrowHeadX2, (float)arrowHeadY2), plot.Axes.Bottom,
                plot.Axes.Right);

            // Extract X and Y values from coordinates
            var arrowHead1X = arrowHead1.X;
            var arrowHead1Y = arrowHead1.Y;
            var arrowHead2X = arrowHead2.X;
            var arrowHead2Y = arrowHead2.Y;

            // Create arrow head polygon with proper coordinate system
            var arrowHeadPoints = new[]
            {
                new Coordinates(tipX, tipY),
                new Coordinates(arrowHead1X, arrowHead1Y),
                new Coordinates(arrowHead2X, arrowHead2Y)
            };
            // Vertices are the tip and then both barbs; the tip uses the exact data point rather
            // than a pixel round trip.
            var arrowHeadPolygon = plot.Add.Polygon(arrowHeadPoints);
            arrowHeadPolygon.Axes.YAxis = plot.Axes.Right;

            // Apply fill and outline settings
            if (fillArrowHead)
                arrowHeadPolygon.FillStyle.Color = color;
            else
                // Make it transparent but still show the outline
                arrowHeadPolygon.FillStyle.Color = Colors.Transparent;

            // The outline width follows the shaft thickness, so the head and the line match.
            arrowHeadPolygon.LineStyle.Color = color;
            arrowHeadPolygon.LineStyle.Width = lineWidth;

            return arrowHeadPolygon;
        }

        /// <summary>
        /// Hit testing treats the arrow as the plain segment from start to end; the head, markers
        /// and label are not considered.
        /// </summary>
        public override double GetDistanceToPoint(Coordinates point, AvaPlot avaPlot)
        {
            return DistanceToLineSegment(point, _startPoint, _endPoint, avaPlot);
        }

        /// <summary>
        /// The extra parts are removed from the plot and the list is emptied before the base Remove
        /// runs.
        /// </summary>
        public override void Remove(AvaPlot avaPlot)
        {
            // Remove all components
            foreach (var part in _arrowParts)
                avaPlot.Plot.Remove(part);
            _arrowParts.Clear();

            base.Remove(avaPlot);
        }

        /// <summary>
        /// Sets both endpoints at once, in the same three places as UpdateControlPoint; nothing is
        /// redrawn until the next render.
        /// </summary>
        public void UpdatePositions(Coordinates newStart, Coordinates newEnd)
        {
            _startPoint = newStart;
            _endPoint = newEnd;
            StartPoint = newStart;
            EndPoint = newEnd;

            // Update drawing settings
            if (DrawingSettings is ArrowDrawingSettings arrowSettings)
            {
                arrowSettings.StartPoint = _startPoint;
                arrowSettings.EndPoint = _endPoint;
            }
        }
    }
}
