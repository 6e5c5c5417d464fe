/*
 * Five chart drawing tools that turn two or three anchors (bar index plus price) into
 * Fibonacci-level geometry on an Avalonia DrawingContext. Each Draw and HitTest call converts the
 * stored anchors to pixels through ChartViewport.IndexToX and PriceToY, and nothing is cached
 * between calls, so the same conversion always feeds both rendering and hit testing. Retracements
 * and Projection turn each level ratio into a price and draw a horizontal line. Fan, Channel and
 * Arcs apply the ratios to pixel distances between the converted anchors. ReadAnchorIndices and
 * WriteAnchorIndices expose the anchor bar indices in a fixed order, and every write reads them
 * back in that same order.
 */
using System;
using Avalonia;
using Avalonia.Media;
using System.Globalization;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing
{
    /// <summary>
    /// Standard Fibonacci Retracement
    /// </summary>
    public class FibonacciRetracements : DrawingObject
    {
        /// <summary>
        /// Ratios of the Start-to-End move: 0 lands on StartPrice, 1.0 on EndPrice, and 1.272 and
        /// 1.618 fall beyond EndPrice on the far side of the move.
        /// </summary>
        public static readonly double[] DefaultLevels = { 0, 0.236, 0.382, 0.5, 0.618, 0.786, 1.0, 1.272, 1.618 };

        public FibonacciRetracements(int startIndex, double startPrice, int endIndex, double endPrice)
        {
            ObjectType = "FibonacciRetracements";
            Description = "Fibonacci Retracements";
            StartIndex = startIndex;
            StartPrice = startPrice;
            EndIndex = endIndex;
            EndPrice = endPrice;
        }

        /// <summary>
        /// Anchors are kept as bar index and price, not pixels, so a viewport change moves the
        /// drawing with the data without these values being updated.
        /// </summary>
        public int StartIndex { get; set; }
        public double StartPrice { get; set; }
        public int EndIndex { get; set; }
        public double EndPrice { get; set; }
        public bool ShowLabels { get; set; } = true;
        public bool ShowPrices { get; set; } = true;

        /// <summary>
        /// Starts as the same array instance as DefaultLevels, so writing one element changes every
        /// instance still on the default; assign a new array to customise one drawing.
        /// </summary>
        public double[] Levels { get; set; } = DefaultLevels;

        /// <summary>
        /// Order is Start, then End, and WriteAnchorIndices reads back that same order, so the
        /// array passed in needs at least two entries; prices are not touched by either method.
        /// </summary>
        protected override int[] ReadAnchorIndices() => new[] { StartIndex, EndIndex };
        protected override void WriteAnchorIndices(int[] indices)
        {
            StartIndex = indices[0];
            EndIndex = indices[1];
        }

        /// <summary>
        /// Invisible drawings return before any conversion; otherwise the level lines and labels
        /// are drawn first, then the trend line, then the selection handles on top.
        /// </summary>
        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double x1 = viewport.IndexToX(StartIndex, chartWidth);
            double x2 = viewport.IndexToX(EndIndex, chartWidth);
            // Signed, so a falling move (EndPrice below StartPrice) places the positive levels
            // below StartPrice; with Start 100 and End 110, level 0.618 gives 100 + 10 * 0.618 =
            // 106.18.
            double priceRange = EndPrice - StartPrice;

            // Pen, brush and typeface are built fresh on every Draw call from the current
            // LineColor and LineWeight, so property changes show on the next render.
            var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
            var brush = new SolidColorBrush(LineColor);
            var typeface = new Typeface("Segoe UI");

            foreach (var level in Levels)
            {
                double price = StartPrice + (priceRange * level);
                double y = viewport.PriceToY(price, chartHeight);

                // A level whose y falls outside 0..chartHeight is skipped entirely, label
                // included, while the remaining levels are still drawn.
                if (y >= 0 && y <= chartHeight)
                {
                    // Draw horizontal line (only between extremes for retracements)
                    context.DrawLine(pen, new Point(Math.Min(x1, x2), y), new Point(Math.Max(x1, x2), y));

                    if (ShowLabels || ShowPrices)
                    {
                        // For level 0.618 at price 106.18 this builds "61.8% (106.18000)"; with
                        // ShowLabels off the text keeps its leading space, as " (106.18000)", and
                        // the decimal separator follows CurrentCulture.
                        string label = "";
                        if (ShowLabels) label = $"{level * 100:F1}%";
                        if (ShowPrices) label += $" ({price:F5})";

                        var formattedText = new FormattedText(
                            label,
                            CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            typeface,
                            10,
                            brush);

                        // The label is placed 5 pixels right of the rightmost anchor and raised by
                        // half its height, so its middle sits on the level line.
                        context.DrawText(formattedText, new Point(Math.Max(x1, x2) + 5, y - formattedText.Height / 2));
                    }
                }
            }

            // Draw trend line
            double anchorY = viewport.PriceToY(StartPrice, chartHeight);
            // The trend line is drawn whether or not either anchor lies on the canvas, unlike the
            // level lines above.
            double anchorEndY = viewport.PriceToY(EndPrice, chartHeight);
            
            // One pixel thicker than the level lines so the A-to-B leg stands out from them.
            var yellowPen = new Pen(new SolidColorBrush(LineColor), LineWeight + 1);
            context.DrawLine(yellowPen, new Point(x1, anchorY), new Point(x2, anchorEndY));

            if (IsSelected) DrawSelectionHandles(context, x1, anchorY, x2, anchorEndY);
        }

        /// <summary>
        /// Each handle is an 8 by 8 red square centred on an anchor's pixel position.
        /// </summary>
        private void DrawSelectionHandles(DrawingContext context, double x1, double y1, double x2, double y2)
        {
            var brush = new SolidColorBrush(Colors.Red);
            double size = 4;
            context.DrawRectangle(brush, null, new Rect(x1 - size, y1 - size, size * 2, size * 2));
            context.DrawRectangle(brush, null, new Rect(x2 - size, y2 - size, size * 2, size * 2));
        }

        /// <summary>
        /// This two-stage test first rejects points outside the anchors' horizontal span widened by
        /// 10 pixels on each side, then accepts the first level line within 5 pixels vertically.
        /// </summary>
        public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            double x1 = viewport.IndexToX(StartIndex, chartWidth);
            double x2 = viewport.IndexToX(EndIndex, chartWidth);

            if (point.X < Math.Min(x1, x2) - 10 || point.X > Math.Max(x1, x2) + 10)
                return false;

            double priceRange = EndPrice - StartPrice;

            foreach (var level in Levels)
            {
                double price = StartPrice + (priceRange * level);
                double y = viewport.PriceToY(price, chartHeight);

                // Strictly under 5 pixels: with a level at y 200, a point at y 204.9 hits and one
                // at y 205 does not.
                if (Math.Abs(point.Y - y) < 5)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Fibonacci Fan
    /// </summary>
    public class FibonacciFan : DrawingObject
    {
        /// <summary>
        /// These ratios scale the pixel rise between the two anchors rather than a price, so each
        /// fan ray's slope is a fraction of the base line's slope.
        /// </summary>
        public static readonly double[] DefaultLevels = { 0.382, 0.500, 0.618 };

        public FibonacciFan(int startIndex, double startPrice, int endIndex, double endPrice)
        {
            ObjectType = "FibonacciFan";
            Description = "Fibonacci Fan";
            StartIndex = startIndex;
            StartPrice = startPrice;
            EndIndex = endIndex;
            EndPrice = endPrice;
        }

        public int StartIndex { get; set; }
        public double StartPrice { get; set; }
        public int EndIndex { get; set; }
        public double EndPrice { get; set; }

        public double[] Levels { get; set; } = DefaultLevels;

        protected override int[] ReadAnchorIndices() => new[] { StartIndex, EndIndex };
        protected override void WriteAnchorIndices(int[] indices)
        {
            StartIndex = indices[0];
            EndIndex = indices[1];
        }

        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double x1 = viewport.IndexToX(StartIndex, chartWidth);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            double x2 = viewport.IndexToX(EndIndex, chartWidth);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);

            // One pen serves both the base line and every fan ray.
            var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);

            // Draw base line
            context.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));

            // Draw fan lines
            double dx = x2 - x1;
            // Screen-space deltas, so dy is negative when EndPrice plots above StartPrice.
            double dy = y2 - y1;

            foreach (var level in Levels)
            {
                // yEnd is the ray's y at the end anchor's x; with y1 200, dy -100 and level 0.382
                // it is 161.8. When dx is zero the check below skips every ray, leaving only the
                // base line.
                double yEnd = (y1 + dy * level);
                // A ray runs to the left edge (x 0) when the end anchor is left of the start, and
                // to chartWidth otherwise, including the dx-zero case, which is skipped anyway.
                double xEnd = dx < 0 ? 0 : chartWidth; // Extend to the edge on the end anchor's side

                // Calculate y at xEnd assuming line continues
                // slope m = (yEnd - y1) / (dx)
                // yAtEdge = y1 + m * (xEnd - x1)
                if (dx == 0) continue;
                double slope = (yEnd - y1) / dx;
                // The ray is extended to the chart edge on the end anchor's side. With x1 0, dx
                // 100 and chartWidth 600, the slope is -0.5 and yAtEdge is -100. Points
                // off-canvas are left for the renderer to clip.
                double yAtEdge = y1 + slope * (xEnd - x1);
                
                // Draw from start to the chart edge
                context.DrawLine(pen, new Point(x1, y1), new Point(xEnd, yAtEdge));
            }

            // Selection handles go on the two anchors only, not on the ray ends.
            if (IsSelected) DrawSelectionHandles(context, x1, y1, x2, y2);
        }

        private void DrawSelectionHandles(DrawingContext context, double x1, double y1, double x2, double y2)
        {
            var brush = new SolidColorBrush(Colors.Red);
            double size = 4;
            context.DrawRectangle(brush, null, new Rect(x1 - size, y1 - size, size * 2, size * 2));
            context.DrawRectangle(brush, null, new Rect(x2 - size, y2 - size, size * 2, size * 2));
        }

         /// <summary>
         /// Only a square box of plus or minus 10 pixels around the start anchor counts; clicks on
         /// the rays, the base line or the end anchor do not register.
         /// </summary>
         public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            double x1 = viewport.IndexToX(StartIndex, chartWidth);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            
            return Math.Abs(point.X - x1) < 10 && Math.Abs(point.Y - y1) < 10;
        }
    }

    /// <summary>
    /// Fibonacci Projection
    /// </summary>
    public class FibonacciProjection : DrawingObject
    {
        /// <summary>
        /// Ratios of the A-to-B price move, measured off from the third anchor C; 0 lands on
        /// ThirdPrice itself.
        /// </summary>
        public static readonly double[] DefaultLevels = { 0.000, 0.618, 1.000, 1.618, 2.618 };

        /// <summary>
        /// With only two anchors, C is set equal to B, so levels are measured from EndPrice and the
        /// B-to-C leg has zero length.
        /// </summary>
        public FibonacciProjection(int startIndex, double startPrice, int endIndex, double endPrice)
        {
            ObjectType = "FibonacciProjection";
            Description = "Fibonacci Projection";
            StartIndex = startIndex;
            StartPrice = startPrice;
            EndIndex = endIndex;
            EndPrice = endPrice;
            ThirdIndex = endIndex;
            ThirdPrice = endPrice;
        }

        public FibonacciProjection(int startIndex, double startPrice, int endIndex, double endPrice, int thirdIndex, double thirdPrice)
        {
            ObjectType = "FibonacciProjection";
            Description = "Fibonacci Projection";
            StartIndex = startIndex;
            StartPrice = startPrice;
            EndIndex = endIndex;
            EndPrice = endPrice;
            ThirdIndex = thirdIndex;
            ThirdPrice = thirdPrice;
        }

        public int StartIndex { get; set; }
        public double StartPrice { get; set; }
        public int EndIndex { get; set; }
        public double EndPrice { get; set; }
        public int ThirdIndex { get; set; }
        public double ThirdPrice { get; set; }
        public bool ShowLabels { get; set; } = true;
        public bool ShowPrices { get; set; } = true;

        public double[] Levels { get; set; } = DefaultLevels;

        /// <summary>
        /// Order is Start, End, Third, and WriteAnchorIndices needs an array of at least three
        /// entries in that order.
        /// </summary>
        protected override int[] ReadAnchorIndices() => new[] { StartIndex, EndIndex, ThirdIndex };
        protected override void WriteAnchorIndices(int[] indices)
        {
            StartIndex = indices[0];
            EndIndex = indices[1];
            ThirdIndex = indices[2];
        }

        /// <summary>
        /// Draws the A-B and B-C legs, then one horizontal level line per visible ratio from C's x
        /// to the right edge, a thin connector from C to each, labels, and always-visible anchor
        /// markers.
        /// </summary>
        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double x1 = viewport.IndexToX(StartIndex, chartWidth);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            double x2 = viewport.IndexToX(EndIndex, chartWidth);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);
            double x3 = viewport.IndexToX(ThirdIndex, chartWidth);
            double y3 = viewport.PriceToY(ThirdPrice, chartHeight);

            var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
            var labelColor = new SolidColorBrush(LineColor);
            var typeface = new Typeface("Segoe UI");

            // Draw A-B line
            context.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
            // Draw B-C line
            context.DrawLine(pen, new Point(x2, y2), new Point(x3, y3));

            // Signed, so a falling A-to-B move projects the positive levels downward from C.
            double range = EndPrice - StartPrice;
            
            // Determine projection start point (at X3)
            double startX = Math.Min(x3, chartWidth); 
            // Every level line ends at the right edge of the chart.
            double extendX = chartWidth;

            foreach (var level in Levels)
            {
                // With A 100, B 110 and C 105, level 1.618 gives 105 + 10 * 1.618 = 121.18.
                double price = ThirdPrice + (range * level);
                double y = viewport.PriceToY(price, chartHeight);

                // As in Retracements, a level off the vertical range is skipped, connector and
                // label included.
                if (y >= 0 && y <= chartHeight)
                {
                    // The 100% level, matched within 0.001, gets a pen one pixel heavier so a full
                    // repeat of the A-to-B move stands out.
                    var currentPen = Math.Abs(level - 1.0) < 0.001 
                        ? new Pen(new SolidColorBrush(LineColor), LineWeight + 1) 
                        : pen;

                    context.DrawLine(currentPen, new Point(startX, y), new Point(extendX, y));
                    
                    // Thin line back to origin C
                    var dashPen = new Pen(new SolidColorBrush(LineColor), 0.5); 
                    // Each connector runs from C's pixel position to the left end of its level
                    // line, which shares C's x unless C is past the right edge.
                    context.DrawLine(dashPen, new Point(x3, y3), new Point(startX, y));

                    if (ShowLabels || ShowPrices)
                    {
                        string label = "";
                        if (ShowLabels) label = $"{level * 100:F1}%";
                        if (ShowPrices) label += $" ({price:F5})";
                        
                        var formattedText = new FormattedText(
                            label,
                            CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            typeface,
                            10,
                            labelColor);
                        
                        // The label is right-aligned 5 pixels inside the chart edge and sits 2
                        // pixels above its line rather than centred on it.
                        context.DrawText(formattedText, new Point(extendX - formattedText.Width - 5, y - formattedText.Height - 2));
                    }
                }
            }

             // Handles
            var brush = new SolidColorBrush(LineColor);
            // Drawn whenever the drawing is visible, selected or not: a filled circle at A, a
            // filled square at B and an outlined circle at C.
            context.DrawEllipse(brush, null, new Point(x1, y1), 4, 4);
            context.DrawRectangle(brush, null, new Rect(x2 - 4, y2 - 4, 8, 8)); // Middle handle
            context.DrawEllipse(null, new Pen(brush), new Point(x3, y3), 4, 4); // Last handle

            // When selected, the red squares are drawn over those markers.
            if (IsSelected) DrawSelectionHandles(context, x1, y1, x2, y2, x3, y3);
        }

        private void DrawSelectionHandles(DrawingContext context, double x1, double y1, double x2, double y2, double x3, double y3)
        {
            var brush = new SolidColorBrush(Colors.Red);
            double size = 4;
            context.DrawRectangle(brush, null, new Rect(x1 - size, y1 - size, size * 2, size * 2));
            context.DrawRectangle(brush, null, new Rect(x2 - size, y2 - size, size * 2, size * 2));
            context.DrawRectangle(brush, null, new Rect(x3 - size, y3 - size, size * 2, size * 2));
        }

         /// <summary>
         /// Only the three anchors are targets, each within a circle of radius under 10 pixels; the
         /// lines and labels do not respond to clicks.
         /// </summary>
         public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            double x1 = viewport.IndexToX(StartIndex, chartWidth);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            double x2 = viewport.IndexToX(EndIndex, chartWidth);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);
            double x3 = viewport.IndexToX(ThirdIndex, chartWidth);
            double y3 = viewport.PriceToY(ThirdPrice, chartHeight);
            
            if (Dist(point, x1, y1) < 10) return true;
            if (Dist(point, x2, y2) < 10) return true;
            if (Dist(point, x3, y3) < 10) return true;
            
            return false;
        }

        /// <summary>
        /// Plain Euclidean distance in pixels between the point and (x, y).
        /// </summary>
        private static double Dist(Point p, double x, double y)
        {
            return Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));
        }
    }

    /// <summary>
    /// Fibonacci Channel
    /// </summary>
    public class FibonacciChannel : DrawingObject
    {
        /// <summary>
        /// Signed ratios of C's perpendicular distance from line A-B: 0 is the A-B line itself, 1.0
        /// passes through C, and negative values fall on the opposite side of A-B from C.
        /// </summary>
        public static readonly double[] DefaultLevels = { -0.618, -0.382, 0.000, 0.382, 0.618, 1.000, 1.618 };

        public FibonacciChannel(int startIndex, double startPrice, int endIndex, double endPrice)
        {
            ObjectType = "FibonacciChannel";
            Description = "Fibonacci Channel";
            StartIndex = startIndex;
            StartPrice = startPrice;
            EndIndex = endIndex;
            EndPrice = endPrice;
            // Without a third anchor, C defaults to 10 bars after B, at a price 10% of the move
            // beyond B; with Start 100 and End 110 that is 111.
            ThirdIndex = endIndex + 10; // default offset
            ThirdPrice = endPrice + (endPrice - startPrice) * 0.1; 
        }

        public FibonacciChannel(int startIndex, double startPrice, int endIndex, double endPrice, int thirdIndex, double thirdPrice)
        {
            ObjectType = "FibonacciChannel";
            Description = "Fibonacci Channel";
            StartIndex = startIndex;
            StartPrice = startPrice;
            EndIndex = endIndex;
            EndPrice = endPrice;
            ThirdIndex = thirdIndex;
            ThirdPrice = thirdPrice;
        }

        public int StartIndex { get; set; }
        public double StartPrice { get; set; }
        public int EndIndex { get; set; }
        public double EndPrice { get; set; }
        public int ThirdIndex { get; set; }
        public double ThirdPrice { get; set; }
        public bool ShowLabels { get; set; } = true;
        public bool ShowPrices { get; set; } = true;

        public double[] Levels { get; set; } = DefaultLevels;

        /// <summary>
        /// Order is Start, End, Third, matching WriteAnchorIndices, which reads three entries.
        /// </summary>
        protected override int[] ReadAnchorIndices() => new[] { StartIndex, EndIndex, ThirdIndex };
        protected override void WriteAnchorIndices(int[] indices)
        {
            StartIndex = indices[0];
            EndIndex = indices[1];
            ThirdIndex = indices[2];
        }

        /// <summary>
        /// Builds a unit direction along A-B and its perpendicular, measures C's signed distance
        /// along that perpendicular, and draws one copy of A-B per level shifted by a multiple of
        /// that distance.
        /// </summary>
        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double x1 = viewport.IndexToX(StartIndex, chartWidth);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            double x2 = viewport.IndexToX(EndIndex, chartWidth);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);
            double x3 = viewport.IndexToX(ThirdIndex, chartWidth);
            double y3 = viewport.PriceToY(ThirdPrice, chartHeight);

            var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
            var labelColor = new SolidColorBrush(LineColor);
            var typeface = new Typeface("Segoe UI");

            // Calculate perpendicular vector for width
            double dx = x2 - x1;
            double dy = y2 - y1;
            // Pixel length of A-B, used both to normalise the direction and to size the
            // extensions.
            double len = Math.Sqrt(dx * dx + dy * dy);
            
            // When A and B land within 0.001 pixels of each other this returns before anything is
            // drawn, handles and selection handles included.
            if (len < 0.001) return; // Avoid divide by zero

            // Unit vector along A-B; with A (0, 0) and B (100, 0) it is (1, 0).
            double ux = dx / len;
            double uy = dy / len;
            
            // Perpendicular vector (-uy, ux)
            double px = -uy;
            // Rotating (ux, uy) by 90 degrees gives a unit normal; for the (1, 0) example it is
            // (0, 1).
            double py = ux;
            
            // Project 3rd point onto perpendicular line from A
            // Vector A->P3
            double vx = x3 - x1;
            // The offset from A to C, in pixels.
            double vy = y3 - y1;
            
            // Dot product to find width distance
            double widthDist = vx * px + vy * py;

            foreach (var level in Levels)
            {
                // offset amount
                double offset = widthDist * level;
                
                // Shift the line by offset along perpendicular
                // Points: A + offset * P, B + offset * P
                
                double offX = offset * px;
                double offY = offset * py;
                
                // The shifted copies of A and B; the label below is placed from the unextended B
                // copy.
                double startX = x1 + offX;
                double startY = y1 + offY;
                double endX = x2 + offX;
                double endY = y2 + offY;

                // Extend line
                double extLen = len * 2;
                
                // Levels 0 (the A-B line) and 1.0 (the line through C), matched within 0.001, get
                // the heavier pen.
                var currentPen = Math.Abs(level) < 0.001 ? new Pen(new SolidColorBrush(LineColor), LineWeight + 1) : 
                                (Math.Abs(level - 1) < 0.001 ? new Pen(new SolidColorBrush(LineColor), LineWeight + 1) : pen);
                                
                // Each line is stretched by twice the A-B length past both ends, so it spans five
                // times the A-B length in total.
                context.DrawLine(currentPen, new Point(startX - ux * extLen, startY - uy * extLen), 
                                             new Point(endX + ux * extLen, endY + uy * extLen));

                // Channel labels show only the percentage; ShowPrices is not read here.
                if (ShowLabels)
                {
                    string label = $"{level * 100:F1}%";
                    // The text is drawn 5 pixels right of the shifted B point, centred vertically
                    // on it.
                    var formattedText = new FormattedText(
                        label,
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        10,
                        labelColor);
                        
                    // Place label near end point
                    context.DrawText(formattedText, new Point(endX + 5, endY - formattedText.Height / 2));
                }
            }

             // Handles
            var brush = new SolidColorBrush(LineColor);
            // These markers appear whenever the drawing is visible; selection adds red squares on
            // top.
            context.DrawEllipse(brush, null, new Point(x1, y1), 4, 4);
            context.DrawRectangle(brush, null, new Rect(x2 - 4, y2 - 4, 8, 8)); // Middle is square
            context.DrawEllipse(null, new Pen(brush), new Point(x3, y3), 4, 4); // 3rd point outlined

            if (IsSelected) DrawSelectionHandles(context, x1, y1, x2, y2, x3, y3);
        }

         private void DrawSelectionHandles(DrawingContext context, double x1, double y1, double x2, double y2, double x3, double y3)
        {
            var brush = new SolidColorBrush(Colors.Red);
            double size = 4;
            context.DrawRectangle(brush, null, new Rect(x1 - size, y1 - size, size * 2, size * 2));
            context.DrawRectangle(brush, null, new Rect(x2 - size, y2 - size, size * 2, size * 2));
            context.DrawRectangle(brush, null, new Rect(x3 - size, y3 - size, size * 2, size * 2));
        }

         /// <summary>
         /// Only the three anchors are targets, each within a circle of radius under 10 pixels; the
         /// channel lines do not respond to clicks.
         /// </summary>
         public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            double x1 = viewport.IndexToX(StartIndex, chartWidth);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            double x2 = viewport.IndexToX(EndIndex, chartWidth);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);
            double x3 = viewport.IndexToX(ThirdIndex, chartWidth);
            double y3 = viewport.PriceToY(ThirdPrice, chartHeight);
            
            if (Dist(point, x1, y1) < 10) return true;
            if (Dist(point, x2, y2) < 10) return true;
            if (Dist(point, x3, y3) < 10) return true;
            
            return false;
        }

         private static double Dist(Point p, double x, double y)
        {
            return Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));
        }
    }

    /// <summary>
    /// Fibonacci Arcs
    /// </summary>
    public class FibonacciArcs : DrawingObject
    {
        /// <summary>
        /// Ratios of the pixel distance from A to B, each giving one circle's radius.
        /// </summary>
        public static readonly double[] DefaultLevels = { 0.382, 0.500, 0.618 };

        public FibonacciArcs(int startIndex, double startPrice, int endIndex, double endPrice)
        {
            ObjectType = "FibonacciArcs";
            Description = "Fibonacci Arcs";
            StartIndex = startIndex;
            StartPrice = startPrice;
            EndIndex = endIndex;
            EndPrice = endPrice;
        }

        public int StartIndex { get; set; }
        public double StartPrice { get; set; }
        public int EndIndex { get; set; }
        public double EndPrice { get; set; }

        public double[] Levels { get; set; } = DefaultLevels;

        /// <summary>
        /// Order is Start, then End; WriteAnchorIndices needs at least two entries.
        /// </summary>
        protected override int[] ReadAnchorIndices() => new[] { StartIndex, EndIndex };
        protected override void WriteAnchorIndices(int[] indices)
        {
            StartIndex = indices[0];
            EndIndex = indices[1];
        }

        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double x1 = viewport.IndexToX(StartIndex, chartWidth);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            double x2 = viewport.IndexToX(EndIndex, chartWidth);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);

            var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
            context.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));

            // Pixel distance between the anchors, so the circles resize with zoom and with the
            // chart's aspect ratio rather than with price.
            double dist = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));

            foreach (var level in Levels)
            {
                // With dist 200, level 0.5 gives radius 100; full circles are drawn, each centred
                // on B, not A.
                double r = dist * level;
                // Draw circle centered at end point
                var ellipse = new EllipseGeometry(new Rect(x2 - r, y2 - r, r * 2, r * 2));
                // A null brush leaves the circles unfilled, so the candles under them stay
                // visible.
                context.DrawGeometry(null, pen, ellipse);
            }

             // Selection handles go on the two anchors.
             if (IsSelected) DrawSelectionHandles(context, x1, y1, x2, y2);
        }

        private void DrawSelectionHandles(DrawingContext context, double x1, double y1, double x2, double y2)
        {
            var brush = new SolidColorBrush(Colors.Red);
            double size = 4;
            context.DrawRectangle(brush, null, new Rect(x1 - size, y1 - size, size * 2, size * 2));
            context.DrawRectangle(brush, null, new Rect(x2 - size, y2 - size, size * 2, size * 2));
        }

         /// <summary>
         /// Only a square box of plus or minus 10 pixels around the end anchor B counts; the start
         /// anchor, the line and the circles do not register.
         /// </summary>
         public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
             double x2 = viewport.IndexToX(EndIndex, chartWidth);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);
            
            return Math.Abs(point.X - x2) < 10 && Math.Abs(point.Y - y2) < 10;
        }
    }
}
