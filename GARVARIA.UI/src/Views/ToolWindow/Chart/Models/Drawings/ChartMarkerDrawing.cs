/*
 * Draws a dashed vertical marker at one X position that spans the Y range on screen, with a small
 * downward triangle near the top and an optional label. Only _xPosition is kept in
 * AxisLineDrawingSettings.Position. UpdateEndpoints derives the top and bottom points from the
 * current axis limits whenever the marker renders or shows its control points, so they follow
 * panning and zooming. Dragging a handle or moving the marker changes only X, and hit testing
 * measures horizontal pixel distance alone.
 */
using System;
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using Color = ScottPlot.Color;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings
{
    public class ChartMarkerDrawing : SelectableDrawingObject
    {
        /// <summary>
        /// Derived from _xPosition and the visible Y range; they are recomputed rather than stored
        /// or edited.
        /// </summary>
        private Coordinates _bottomPoint;
        private Coordinates _topPoint;
        private double _xPosition;

        public ChartMarkerDrawing(double xPosition)
            : base("ChartMarker", new AxisLineDrawingSettings
            {
                Name = "Chart Marker",
                Position = xPosition,
                Color = new Color(138, 43, 226, 255),
                Text = null // This will prevent text from showing the shortcut key
            })
        {
            _xPosition = xPosition;
            // With no plot yet, the endpoints fall back to Y 0 and 100 until the first render
            // recomputes them.
            UpdateEndpoints(null); // Initialize with default endpoints
        }

        /// <summary>
        /// Places top and bottom at the same X; StartPoint receives the top and EndPoint the
        /// bottom.
        /// </summary>
        private void UpdateEndpoints(AvaPlot? avaPlot)
        {
            if (avaPlot != null)
            {
                // Get the current axis limits to create endpoints that span the visible area
                var limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
                _topPoint = new Coordinates(_xPosition, limits.Top); // Close to top
                _bottomPoint = new Coordinates(_xPosition, limits.Bottom); // Close to bottom
            }
            else
            {
                // Fallback to reasonable defaults
                _topPoint = new Coordinates(_xPosition, 100);
                _bottomPoint = new Coordinates(_xPosition, 0);
            }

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

        /// <summary>
        /// Start and End are treated alike: newPosition.Y is dropped, and the endpoints are
        /// recomputed at the next render or control-point display.
        /// </summary>
        public override void UpdateControlPoint(ControlPointType pointType, Coordinates newPosition)
        {
            // For vertical lines, only update the X position
            _xPosition = newPosition.X;

            // Update drawing settings
            if (DrawingSettings is AxisLineDrawingSettings axisSettings) axisSettings.Position = _xPosition;
        }

        /// <summary>
        /// deltaY is ignored, so a vertical drag does not change the marker.
        /// </summary>
        public override void Move(double deltaX, double deltaY)
        {
            _xPosition += deltaX;

            // Update drawing settings
            if (DrawingSettings is AxisLineDrawingSettings axisSettings) axisSettings.Position = _xPosition;
        }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // Update endpoints based on current chart view - BEFORE creating the line
            UpdateEndpoints(avaPlot);

            // Create vertical line
            var line = avaPlot.Plot.Add.VerticalLine(_xPosition);
            line.Axes.YAxis = avaPlot.Plot.Axes.Right;

            // Set line properties directly
            line.LinePattern = LinePattern.Dashed;

            Plottable = line;
            ApplySettings();

            // Keep the dashed pattern after applying settings
            if (Plottable is VerticalLine verticalLine) verticalLine.LinePattern = LinePattern.Dashed;

            // Add down arrow near the end point
            var limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
            // The triangle sits 2% of the visible height below the top edge; e.g. limits of 100 to
            // 200 give Y 198.
            var arrowY = limits.Top - limits.VerticalSpan * 0.02; // Position below the top
            var arrow = avaPlot.Plot.Add.Scatter(new[] { _xPosition }, new[] { arrowY });
            arrow.Axes.YAxis = avaPlot.Plot.Axes.Right;
            arrow.Color = DrawingSettings.Color;
            arrow.MarkerSize = 10;
            arrow.MarkerShape = MarkerShape.FilledTriangleDown;
            arrow.LineWidth = 0;

            // Store the arrow as an additional part using a temporary list
            if (AdditionalParts == null)
            {
                var tempList = new List<IPlottable>();
                AdditionalParts = tempList;
            }

            // An existing AdditionalParts list is reused and appended to rather than replaced.
            AdditionalParts.Add(arrow);

            // Add text label on the line if present
            if (DrawingSettings is AxisLineDrawingSettings axisSettings &&
                !string.IsNullOrEmpty(axisSettings.Text))
            {
                // The placeholder "Add text" appears only while the marker is selected or hovered,
                // and then at 40% alpha; any other text is always shown in full colour.
                var isTextDefault = axisSettings.Text == "Add text";

                if (IsSelected || IsHovered || !isTextDefault)
                {
                    var textY = (limits.Top + limits.Bottom) / 2; // Position in middle of chart
                    var pixelSize = avaPlot.Plot.LastRender.DataRect;
                    // Converts a 5-pixel gap into data units so the label clears the line at any
                    // zoom; e.g. a 500-pixel-wide data area showing 50 units gives an offset of
                    // 0.5. It reads the data area from the previous render.
                    var coordinateOffset = 5 / pixelSize.Width * limits.HorizontalSpan;

                    var text = avaPlot.Plot.Add.Text(axisSettings.Text, _xPosition + coordinateOffset, textY);
                    text.Axes.YAxis = avaPlot.Plot.Axes.Right;

                    var color = axisSettings.TextColor ?? axisSettings.Color;
                    text.LabelFontColor = isTextDefault ? color.WithAlpha(0.4) : color;
                    text.LabelAlignment = Alignment.MiddleLeft; // Align text to the left of the line
                    AdditionalParts.Add(text);
                }
            }
        }

        /// <summary>
        /// Measures only horizontal distance in pixels, so every point at the marker's X scores 0
        /// whatever its Y. E.g. with left limit 0, span 100, width 500 and data area left 50, point
        /// X 20 maps to 150 and the line at 22 maps to 160, giving 10.
        /// </summary>
        public override double GetDistanceToPoint(Coordinates point, AvaPlot avaPlot)
        {
            var limits = avaPlot.Plot.Axes.GetLimits(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Right);
            var dataRect = avaPlot.Plot.LastRender.DataRect;

            // Before any render with a real data area, returns MaxValue so the marker cannot be
            // hit; this also avoids dividing by a zero width.
            if (dataRect.Width == 0 || dataRect.Height == 0) return double.MaxValue;

            // Convert X positions to pixels
            var pointPixelX = dataRect.Left + (point.X - limits.Left) / limits.HorizontalSpan * dataRect.Width;
            var lineX = dataRect.Left + (_xPosition - limits.Left) / limits.HorizontalSpan * dataRect.Width;

            // Return horizontal distance in pixels
            return Math.Abs(pointPixelX - lineX);
        }

        protected override void ShowSelectionHighlight(AvaPlot avaPlot)
        {
            if (Plottable is VerticalLine verticalLine)
            {
                verticalLine.LineWidth = DrawingSettings.Thickness * 1.5f;
                verticalLine.Color = DrawingSettings.Color.WithAlpha(1.0);
            }
        }

        /// <summary>
        /// Handles are cyan circles at the top and bottom of the visible span. Existing handles are
        /// removed first so repeated calls do not stack, and a locked drawing shows none.
        /// </summary>
        protected internal override void ShowControlPoints(AvaPlot avaPlot)
        {
            HideControlPoints(avaPlot);

            if (DrawingSettings.IsLocked) return;

            // Ensure endpoints are up to date before showing control points
            UpdateEndpoints(avaPlot);

            _controlPointMarkers = new List<Scatter>();

            var startMarker = avaPlot.Plot.Add.Scatter(new[] { _topPoint.X }, new[] { _topPoint.Y });
            startMarker.Axes.YAxis = avaPlot.Plot.Axes.Right;
            startMarker.Color = Colors.Cyan;
            startMarker.MarkerSize = 12;
            startMarker.MarkerShape = MarkerShape.FilledCircle;
            startMarker.LineWidth = 2;
            _controlPointMarkers.Add(startMarker);

            var endMarker = avaPlot.Plot.Add.Scatter(new[] { _bottomPoint.X }, new[] { _bottomPoint.Y });
            endMarker.Axes.YAxis = avaPlot.Plot.Axes.Right;
            endMarker.Color = Colors.Cyan;
            endMarker.MarkerSize = 12;
            endMarker.MarkerShape = MarkerShape.FilledCircle;
            endMarker.LineWidth = 2;
            _controlPointMarkers.Add(endMarker);
        }

        /// <summary>
        /// Sets X only; the marker is not redrawn here.
        /// </summary>
        public void UpdatePositions(double newXPosition)
        {
            _xPosition = newXPosition;

            // Update drawing settings
            if (DrawingSettings is AxisLineDrawingSettings axisSettings) axisSettings.Position = _xPosition;
        }
    }
}
