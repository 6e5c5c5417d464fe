using Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.StockModels;

namespace GARVARIA.UI.Chart.Drawing
{
    public abstract class DrawingObject
    {
        /// <summary>Unique id, generated on construction.</summary>
        public string Key { get; set; } = Guid.NewGuid().ToString();

        public string ObjectType { get; protected set; } = "Unknown";
        public string Description { get; set; } = "";

        /// <summary>
        /// Free-text, user-assigned name. Distinct from <see cref="Description"/>
        /// (a fixed category like "Horizontal Line"); empty means "no custom name".
        /// </summary>
        public string Name { get; set; } = "";

        public Color LineColor { get; set; } = Colors.Red;
        public double LineWeight { get; set; } = 1.0;
        public int LineStyle { get; set; } = 0;
        public bool IsVisible { get; set; } = true;
        public bool IsSelected { get; set; } = false;
        public bool IsLocked { get; set; } = false;
        public int ZOrder { get; set; } = 1;

        /// <summary>
        /// When true, the drawing renders on every timeframe. When false, only on
        /// the timeframes included in <see cref="VisibleTimeframes"/>.
        /// </summary>
        public bool ShowOnAllTimeframes { get; set; } = true;

        /// <summary>
        /// The timeframe labels (e.g. "M1", "H1") a drawing is shown on when
        /// <see cref="ShowOnAllTimeframes"/> is false. Defaults to all timeframes.
        /// </summary>
        public HashSet<string> VisibleTimeframes { get; } = new(TimeframeRegistry.AllLabels);
        public Point[] Points { get; protected set; } = Array.Empty<Point>();

        /// <summary>
        /// When true, this drawing is meant to be drawn in the chart's
        /// background layer instead of the foreground pass.
        /// </summary>
        public bool DrawAsBackground { get; set; } = false;

        /// <summary>
        /// When true, the drawing should not show the chart's selection style
        /// even if it is selected.
        /// </summary>
        public bool DisableSelection { get; set; } = false;

        public abstract void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight);
        public abstract bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight);
        public const double HitTolerance = 8.0;

        /// <summary>
        /// Draws the axis "badge" annotations (price badge on the right margin,
        /// time badge on the bottom time-axis row) that mark this drawing's
        /// level. Subclasses override to opt in: a horizontal-line drawing
        /// surfaces a price badge; a vertical-line one a time badge.
        /// </summary>
        public virtual void DrawAxisLabels(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight) { }

        // ----------------------------------------------------------------
        // Time-anchor capture & re-resolution (timeframe persistence).
        //
        // Index-space anchors (BarIndex, StartIndex/EndIndex, etc.) are exact
        // for the timeframe the drawing was made on, but on a different
        // timeframe the same index points at a different bar. So the bar's
        // open-time is remembered as well as its index, and on restore the
        // new candle set is searched for the bar nearest that time.
        //
        // AnchorTimesMs[] parallels the index anchors exposed by
        // ReadAnchorIndices. Allocated on first CaptureTimeAnchors so a
        // price-only drawing with no index anchors stays empty.
        // ----------------------------------------------------------------

        /// <summary>
        /// Per-anchor Unix-milliseconds open-time, in the same order as the
        /// indices returned by <see cref="ReadAnchorIndices"/>.
        /// Empty (length 0) means "no anchors" and a no-op on restore.
        /// </summary>
        public long[] AnchorTimesMs { get; set; } = Array.Empty<long>();

        /// <summary>
        /// Fills <see cref="AnchorTimesMs"/> from the drawing's current
        /// anchor indices and the given candle list.
        /// </summary>
        public void CaptureTimeAnchors(IReadOnlyList<Candle> candles)
        {
            // Price-only drawings have no index anchors, so AnchorTimesMs stays empty.
            var indices = ReadAnchorIndices();
            if (indices.Length == 0) return;
            // Reuses the existing array when the anchor count matches, otherwise reallocates so
            // the two stay parallel.
            if (AnchorTimesMs.Length != indices.Length)
                AnchorTimesMs = new long[indices.Length];
            for (int i = 0; i < indices.Length; i++)
                AnchorTimesMs[i] = TimeAt(candles, indices[i]);
        }

        /// <summary>
        /// Re-resolves this drawing's index anchors against a new candle list,
        /// using the captured <see cref="AnchorTimesMs"/>. No-op when there are
        /// no captured time anchors matching the index anchors.
        /// </summary>
        public void RealignToCandles(IReadOnlyList<Candle> candles)
        {
            var indices = ReadAnchorIndices();
            // A length mismatch means the times were never captured for this shape, so the indices
            // are left as they are.
            if (indices.Length == 0 || AnchorTimesMs.Length != indices.Length) return;
            bool changed = false;
            for (int i = 0; i < indices.Length; i++)
            {
                long t = AnchorTimesMs[i];
                // A time of 0 (or less) was captured from an empty candle list and means "no
                // anchor"; that index is kept.
                if (t <= 0) continue;
                int resolved = IndexAtTime(candles, t);
                if (resolved != indices[i])
                {
                    // The indices array is a fresh copy from ReadAnchorIndices, so it is only
                    // written back through WriteAnchorIndices.
                    indices[i] = resolved;
                    changed = true;
                }
            }
            // Writes back only when at least one anchor moved.
            if (changed) WriteAnchorIndices(indices);
        }

        /// <summary>
        /// Returns the open-time (Unix-ms) of the candle at <paramref name="index"/>,
        /// clamping to the first/last bar when the index is out of range. Returns
        /// 0 for an empty candle list — <see cref="AnchorTimesMs"/> consumers
        /// treat 0 as "no anchor".
        /// </summary>
        protected static long TimeAt(IReadOnlyList<Candle> candles, int index)
        {
            if (candles == null || candles.Count == 0) return 0;
            // Out-of-range indices clamp to the nearest bar rather than throwing; index -3 gives
            // the first bar's time.
            if (index <= 0) return candles[0].Time;
            if (index >= candles.Count) return candles[candles.Count - 1].Time;
            return candles[index].Time;
        }

        /// <summary>
        /// Binary-search the candle list for the bar whose Time is nearest
        /// <paramref name="timeMs"/>; on a tie the later bar wins.
        /// </summary>
        protected static int IndexAtTime(IReadOnlyList<Candle> candles, long timeMs)
        {
            // Returns 0 both for an empty list and for a "no anchor" time; callers skip
            // non-positive times beforehand.
            if (candles == null || candles.Count == 0 || timeMs <= 0) return 0;
            // Times outside the candle range clamp to the first or last bar.
            if (timeMs <= candles[0].Time) return 0;
            // Relies on candles being sorted by ascending Time.
            if (timeMs >= candles[candles.Count - 1].Time) return candles.Count - 1;
            int lo = 0;
            int hi = candles.Count - 1;
            // Lower-bound search: lo ends at the first bar whose Time is >= timeMs.
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (candles[mid].Time < timeMs) lo = mid + 1; else hi = mid;
            }
            // Compares with the bar before; strict "<" means an equal distance keeps the later
            // bar. With times 100 and 200 and timeMs 150, index of 200 wins.
            if (lo > 0)
            {
                long prev = Math.Abs(candles[lo - 1].Time - timeMs);
                long curr = Math.Abs(candles[lo].Time - timeMs);
                if (prev < curr) return lo - 1;
            }
            return lo;
        }

        /// <summary>
        /// Returns this drawing's index-space anchors in the same order as
        /// <see cref="AnchorTimesMs"/>. Empty array = no anchors (a price-only
        /// drawing). Subclasses whose geometry is index-based override.
        /// </summary>
        protected virtual int[] ReadAnchorIndices() => Array.Empty<int>();

        /// <summary>
        /// Replaces the index-space anchors with the supplied array, which the
        /// caller has built from <see cref="ReadAnchorIndices"/>' shape with
        /// updated values. No-op on price-only drawings.
        /// </summary>
        protected virtual void WriteAnchorIndices(int[] indices) { }
    }

    /// <summary>
    /// Price-only drawing: no index anchors, so it is unaffected by timeframe realignment.
    /// </summary>
    public class HorizontalLine : DrawingObject
    {
        public double Price { get; set; }

        public HorizontalLine(double price)
        {
            ObjectType = "HorizontalLine";
            Description = "Horizontal Line";
            Price = price;
            Points = new[] { new Point(0, price) };
        }

        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double y = viewport.PriceToY(Price, chartHeight);
            // Skipped entirely when the level is outside the plot area; its badge is skipped the
            // same way in DrawAxisLabels.
            if (y < 0 || y > chartHeight) return;

            var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
            context.DrawLine(pen, new Point(0, y), new Point(chartWidth, y));

            if (IsSelected)
            {
                DrawSelectionHandles(context, chartWidth, y);
            }
        }

        /// <summary>
        /// Draws a flush-right price badge in the right price-axis margin at the
        /// line's price level (see <see cref="DrawingLabelHelper.DrawPriceBadge"/>).
        /// </summary>
        public override void DrawAxisLabels(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;
            double y = viewport.PriceToY(Price, chartHeight);
            if (y < 0 || y > chartHeight) return;
            DrawingLabelHelper.DrawPriceBadge(context, chartWidth, chartHeight, y, Price, LineColor);
        }

        private void DrawSelectionHandles(DrawingContext context, double chartWidth, double y)
        {
            var handleBrush = new SolidColorBrush(Colors.Red);
            double handleSize = 4;

            context.DrawRectangle(handleBrush, null,
                new Rect(0, y - handleSize, handleSize * 2, handleSize * 2));

            context.DrawRectangle(handleBrush, null,
                new Rect(chartWidth - handleSize * 2, y - handleSize, handleSize * 2, handleSize * 2));
        }

        public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            double y = viewport.PriceToY(Price, chartHeight);
            // Matches at any X, since the line spans the full width.
            return Math.Abs(point.Y - y) <= HitTolerance;
        }
    }

    /// <summary>
    /// Short dashed stroke with a bell glyph at the right edge, marking a price alert level.
    /// </summary>
    public class AlertLine : DrawingObject
    {
        // Geometry constants used by both Draw() and HitTest() so the two routines
        // can never drift apart when one of them is tweaked.
        private const double LineLength  = 40;   // px, length of the horizontal stroke at the right edge
        private const double BellSize    = 10;   // px, space reserved for the bell glyph left of the stroke

        public double Price { get; set; }
        public ulong AlertId { get; set; }

        public AlertLine(double price, ulong alertId = 0)
        {
            ObjectType = "AlertLine";
            Description = "Alert Line";
            Price = price;
            AlertId = alertId;
            LineColor = Color.Parse("#FF9800");
            LineWeight = 1.5;
            Points = new[] { new Point(0, price) };
        }

        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double y = viewport.PriceToY(Price, chartHeight);
            // Keeps drawing while the bell is only partly off the plot, so the glyph doesn't pop
            // out at the edge.
            if (y < -BellSize || y > chartHeight + BellSize) return;

            // Stroke on the RIGHT edge — a dashed horizontal segment that ends at
            // the chart's right edge.
            var segX2 = chartWidth;
            var segX1 = chartWidth - LineLength;

            var dashStyle = new DashStyle(new double[] { 6, 3 }, 0);
            // The last argument is the pen's miter limit.
            var pen = new Pen(new SolidColorBrush(LineColor), LineWeight, dashStyle, PenLineCap.Flat, PenLineJoin.Miter, BellSize);
            context.DrawLine(pen, new Point(segX1, y), new Point(segX2, y));

            // Bell glyph left of the segment: a half-dome with a tiny ringer dot
            // hanging below.
            double segMidMidX = segX1 - BellSize - 4;
            var brush = new SolidColorBrush(LineColor);

            // Flat bottom edge, short sides, then an arc across the top.
            var dome = new StreamGeometry();
            using (var ctxGeo = dome.Open())
            {
                ctxGeo.BeginFigure(new Point(segMidMidX - 5, y), isFilled: true);
                ctxGeo.LineTo(new Point(segMidMidX + 5, y));
                ctxGeo.LineTo(new Point(segMidMidX + 4, y - 6));
                // Arc radius 5 bridges the two side tops 8 px apart to form the dome.
                ctxGeo.ArcTo(new Point(segMidMidX - 4, y - 6), new Size(5, 5), 0, false, SweepDirection.CounterClockwise);
                ctxGeo.EndFigure(isClosed: true);
            }
            context.DrawGeometry(brush, null, dome);
            // Ringer dot hanging below the dome.
            context.DrawEllipse(brush, null, new Point(segMidMidX, y + 2), 1.5, 1.5);

            if (IsSelected)
            {
                var handleBrush = new SolidColorBrush(Colors.Red);

                // Handles on the segment's two endpoints.
                context.DrawRectangle(handleBrush, null, new Rect(segX1 - 3, y - 3, 6, 6));
                context.DrawRectangle(handleBrush, null, new Rect(segX2 - 3, y - 3, 6, 6));
            }
        }

        public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            double y = viewport.PriceToY(Price, chartHeight);
            // Hit-test the segment on the right edge together with the space of the
            // bell to its left.
            double segX1 = chartWidth - LineLength - BellSize - 8;
            double segX2 = chartWidth;
            // Strict 6 px vertical band, narrower than HitTolerance used by full-width lines.
            return Math.Abs(point.Y - y) < 6 && point.X >= segX1 && point.X <= segX2;
        }
    }

    public class VerticalLine : DrawingObject
    {
        public int BarIndex { get; set; }

        public VerticalLine(int barIndex)
        {
            ObjectType = "VerticalLine";
            Description = "Vertical Line";
            BarIndex = barIndex;
        }

        /// <summary>
        /// Single index anchor, so the line follows its bar's time across timeframes.
        /// </summary>
        protected override int[] ReadAnchorIndices() => new[] { BarIndex };
        protected override void WriteAnchorIndices(int[] indices) => BarIndex = indices[0];

        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double x = viewport.IndexToX(BarIndex, chartWidth, 0);
            // An off-screen bar draws nothing; the badge has the same guard.
            if (x < 0 || x > chartWidth) return;

            var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
            context.DrawLine(pen, new Point(x, 0), new Point(x, chartHeight));

            if (IsSelected)
            {
                var handleBrush = new SolidColorBrush(LineColor);
                var handlePen = new Pen(Brushes.White, 1);
                context.DrawEllipse(handleBrush, handlePen, new Point(x, 0), 4, 4);
                context.DrawEllipse(handleBrush, handlePen, new Point(x, chartHeight), 4, 4);
            }
        }

        /// <summary>
        /// Draws a centered time badge on the time-axis row at the vertical
        /// line's bar position (see <see cref="DrawingLabelHelper.DrawTimeBadge"/>).
        /// </summary>
        public override void DrawAxisLabels(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;
            double x = viewport.IndexToX(BarIndex, chartWidth, 0);
            if (x < 0 || x > chartWidth) return;
            DrawingLabelHelper.DrawTimeBadge(context, chartWidth, chartHeight, x, BarIndex, LineColor);
        }

        public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            double x = viewport.IndexToX(BarIndex, chartWidth, 0);
            // Matches at any Y, since the line spans the full height.
            return Math.Abs(point.X - x) <= HitTolerance;
        }
    }

    /// <summary>
    /// Purple dashed chart marker line (a VERTICAL line at a bar index — the
    /// marker names a point on the time axis, never a price).
    /// </summary>
    public class ChartMarkerLine : DrawingObject
    {
        /// <summary>The bar index the marker sits on (time-axis position).</summary>
        public int BarIndex { get; set; }

        public ChartMarkerLine(int barIndex)
        {
            ObjectType = "ChartMarkerLine";
            Description = "Chart Marker";
            BarIndex = barIndex;
            LineColor = DefaultColor;
        }

        /// <summary>
        /// Same single-anchor realignment as VerticalLine.
        /// </summary>
        protected override int[] ReadAnchorIndices() => new[] { BarIndex };
        protected override void WriteAnchorIndices(int[] indices) => BarIndex = indices[0];

        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double x = viewport.IndexToX(BarIndex, chartWidth, 0);
            if (x < 0 || x > chartWidth) return;

            var pen = new Pen(new SolidColorBrush(LineColor), 1.5,
                new DashStyle(new[] { 7.0, 4.0 }, 0));
            context.DrawLine(pen, new Point(x, 0), new Point(x, chartHeight));

            if (IsSelected)
            {
                // A small square on the line's middle marks it as selected.
                var brush = new SolidColorBrush(LineColor);
                context.DrawRectangle(brush, null,
                    new Rect(x - 4, chartHeight / 2 - 4, 8, 8));
            }
        }

        public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            double x = viewport.IndexToX(BarIndex, chartWidth, 0);
            return Math.Abs(point.X - x) <= HitTolerance;
        }

        private static readonly Color DefaultColor = Color.Parse("#9B59B6");
    }

    /// <summary>
    /// Trend line (a diagonal line through two anchors), optionally extended
    /// to the left and/or right edge of the chart.
    /// </summary>
    public class TrendLine : DrawingObject
    {
        /// <summary>Bar index of the line's start anchor.</summary>
        public int StartIndex { get; set; }
        /// <summary>Price value at the line's start anchor.</summary>
        public double StartPrice { get; set; }
        /// <summary>Bar index of the line's end anchor.</summary>
        public int EndIndex { get; set; }
        /// <summary>Price value at the line's end anchor.</summary>
        public double EndPrice { get; set; }
        /// <summary>When true, the line extends past EndIndex to the right
        /// edge of the chart.</summary>
        public bool ExtendRight { get; set; }
        /// <summary>When true, the line extends past StartIndex to the left
        /// edge of the chart.</summary>
        public bool ExtendLeft { get; set; }

        public TrendLine(int startIndex, double startPrice, int endIndex, double endPrice)
        {
            ObjectType = "TrendLine";
            Description = "Trend Line";
            StartIndex = startIndex;
            StartPrice = startPrice;
            EndIndex = endIndex;
            EndPrice = endPrice;
        }

        /// <summary>
        /// Start and end are realigned separately; the prices are left untouched.
        /// </summary>
        protected override int[] ReadAnchorIndices() => new[] { StartIndex, EndIndex };
        protected override void WriteAnchorIndices(int[] indices) { StartIndex = indices[0]; EndIndex = indices[1]; }

        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double x1 = viewport.IndexToX(StartIndex, chartWidth, 0);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            double x2 = viewport.IndexToX(EndIndex, chartWidth, 0);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);

            var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);

            if (ExtendRight || ExtendLeft)
            {
                // Infinite or NaN when both anchors share an X (same bar); the extensions then go
                // astray.
                double slope = (y2 - y1) / (x2 - x1);
                if (ExtendLeft)
                {
                    double lx = 0;
                    // Extrapolates back along the slope to x = 0.
                    double ly = y1 - slope * (x1 - lx);
                    context.DrawLine(pen, new Point(lx, ly), new Point(x1, y1));
                }
                if (ExtendRight)
                {
                    double rx = chartWidth;
                    // Extrapolates forward along the slope to chartWidth.
                    double ry = y2 + slope * (rx - x2);
                    context.DrawLine(pen, new Point(x2, y2), new Point(rx, ry));
                }
            }

            // The segment between the anchors is drawn whether or not the line is extended.
            context.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));

            if (IsSelected)
            {
                DrawSelectionHandles(context, x1, y1, x2, y2);
            }
        }

        private void DrawSelectionHandles(DrawingContext context, double x1, double y1, double x2, double y2)
        {
            var handleBrush = new SolidColorBrush(Colors.Red);
            double handleSize = 4;

            context.DrawRectangle(handleBrush, null,
                new Rect(x1 - handleSize, y1 - handleSize, handleSize * 2, handleSize * 2));

            context.DrawRectangle(handleBrush, null,
                new Rect(x2 - handleSize, y2 - handleSize, handleSize * 2, handleSize * 2));
        }

        public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            double x1 = viewport.IndexToX(StartIndex, chartWidth, 0);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            double x2 = viewport.IndexToX(EndIndex, chartWidth, 0);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);

            // Hit-tests only the anchor segment, not the extended parts.
            return DistanceFromPointToLine(point.X, point.Y, x1, y1, x2, y2) <= HitTolerance;
        }

        private static double DistanceFromPointToLine(double px, double py, double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            double lengthSquared = dx * dx + dy * dy;

            // Degenerate segment (both anchors at the same point): distance to that point.
            if (lengthSquared == 0)
                return Math.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1));

            // Projection parameter clamped to [0,1] so distance is to the segment, not the
            // infinite line.
            double t = Math.Max(0, Math.Min(1, ((px - x1) * dx + (py - y1) * dy) / lengthSquared));
            double projX = x1 + t * dx;
            double projY = y1 + t * dy;

            return Math.Sqrt((px - projX) * (px - projX) + (py - projY) * (py - projY));
        }
    }

    /// <summary>
    /// Rectangle drawing (a box between two diagonal corners). The corners are
    /// normalised with min/max, so callers don't need to worry about which
    /// corner is which. The outline uses LineColor + LineWeight inherited from
    /// DrawingObject; the interior uses <see cref="FillColor"/>.
    /// </summary>
    public class RectangleDrawing : DrawingObject
    {
        /// <summary>Bar index of the first corner.</summary>
        public int StartIndex { get; set; }
        /// <summary>Price value at the first corner.</summary>
        public double StartPrice { get; set; }
        /// <summary>Bar index of the second corner.</summary>
        public int EndIndex { get; set; }
        /// <summary>Price value at the second corner.</summary>
        public double EndPrice { get; set; }

        /// <summary>
        /// The rectangle's interior fill — a translucent blue by default.
        /// </summary>
        public Color FillColor { get; set; } = Color.FromArgb(50, 100, 100, 255);

        public RectangleDrawing(int startIndex, double startPrice, int endIndex, double endPrice)
        {
            ObjectType = "Rectangle";
            Description = "Rectangle";
            StartIndex = startIndex;
            StartPrice = startPrice;
            EndIndex = endIndex;
            EndPrice = endPrice;
        }

        /// <summary>
        /// Both corners realign by time, so the box keeps its time span on a new timeframe.
        /// </summary>
        protected override int[] ReadAnchorIndices() => new[] { StartIndex, EndIndex };
        protected override void WriteAnchorIndices(int[] indices) { StartIndex = indices[0]; EndIndex = indices[1]; }

        public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            if (!IsVisible) return;

            double x1 = viewport.IndexToX(StartIndex, chartWidth, 0);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            double x2 = viewport.IndexToX(EndIndex, chartWidth, 0);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);

            // Min/Abs normalise the corners, so any drag direction gives a positive-size
            // rectangle.
            var rect = new Rect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));

            var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
            var brush = new SolidColorBrush(FillColor);
            context.DrawRectangle(brush, pen, rect);
        }

        public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        {
            double x1 = viewport.IndexToX(StartIndex, chartWidth, 0);
            double y1 = viewport.PriceToY(StartPrice, chartHeight);
            double x2 = viewport.IndexToX(EndIndex, chartWidth, 0);
            double y2 = viewport.PriceToY(EndPrice, chartHeight);

            // Inclusive bounds: the whole interior hits, not only the outline.
            return point.X >= Math.Min(x1, x2) && point.X <= Math.Max(x1, x2) &&
                   point.Y >= Math.Min(y1, y2) && point.Y <= Math.Max(y1, y2);
        }
    }
}
