/*
 * Draws one of several two-anchor chart figures, chosen by Mode. The anchors are stored as a bar
 * index and a price and are turned into pixels through the viewport on every Draw call, then a
 * switch picks the figure. The Gann fan, Fibonacci arcs and triangle are delegated to separate
 * drawing objects built fresh on each call. The other modes draw their lines directly, and the two
 * channel modes also read closes through CandlesProvider. Hit testing measures distance only to
 * the straight segment between the two anchors, whatever figure is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// The two-click analysis tools (cycle lines, Andrews pitchfork, triangle, Elliott waves, Fibonacci
/// arcs and time zones, Gann fan/grid/line, standard-deviation and regression channels, trendline by
/// angle): one drawing type whose Mode decides the figure laid between its two anchors.
/// </summary>
public class AdvancedTwoPointDrawing : DrawingObject
{
    /// <summary>
    /// Multiples of the anchor spacing used by the time-zone mode; the values rise, so drawing
    /// stops at the first one that falls off the chart.
    /// </summary>
    private static readonly int[] FibonacciNumbers = { 1, 2, 3, 5, 8, 13, 21, 34, 55, 89 };

    /// <summary>
    /// Mode cannot change afterwards; ObjectType and Description both take the mode's name.
    /// </summary>
    public AdvancedTwoPointDrawing(ChartDrawingMode mode, int startIndex, double startPrice, int endIndex, double endPrice)
    {
        Mode = mode;
        ObjectType = mode.ToString();
        Description = mode.ToString();
        StartIndex = startIndex;
        StartPrice = startPrice;
        EndIndex = endIndex;
        EndPrice = endPrice;
    }

    public ChartDrawingMode Mode { get; }
    public int StartIndex { get; set; }
    public double StartPrice { get; set; }
    public int EndIndex { get; set; }
    public double EndPrice { get; set; }

    /// <summary>The chart's candles, for the channels computed from closes.</summary>
    public Func<IReadOnlyList<Candle>>? CandlesProvider { get; set; }

    /// <summary>
    /// The order is start then end, so WriteAnchorIndices reads index 0 as the start and index 1 as
    /// the end and needs at least two entries.
    /// </summary>
    protected override int[] ReadAnchorIndices() => new[] { StartIndex, EndIndex };
    protected override void WriteAnchorIndices(int[] indices) { StartIndex = indices[0]; EndIndex = indices[1]; }

    public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        if (!IsVisible) return;
        // Pixels are recomputed on every call, so panning and zooming move the figure with the
        // candles.
        double x1 = viewport.IndexToX(StartIndex, chartWidth), y1 = viewport.PriceToY(StartPrice, chartHeight);
        double x2 = viewport.IndexToX(EndIndex, chartWidth), y2 = viewport.PriceToY(EndPrice, chartHeight);
        var brush = new SolidColorBrush(LineColor);
        var pen = new Pen(brush, LineWeight);
        // Dashed lines are 4 px drawn and 3 px blank.
        var dashed = new Pen(brush, LineWeight, new DashStyle(new[] { 4.0, 3.0 }, 0));

        switch (Mode)
        {
            case ChartDrawingMode.GannFan:
                // The fan gets only the start anchor and a direction, rising when EndPrice >=
                // StartPrice; the end bar index is not passed.
                new GannFan(StartIndex, StartPrice, EndPrice >= StartPrice) { LineColor = LineColor, LineWeight = LineWeight }
                    .Draw(context, viewport, chartWidth, chartHeight);
                break;
            case ChartDrawingMode.FibonacciArcs:
                new FibonacciArcs(StartIndex, StartPrice, EndIndex, EndPrice) { LineColor = LineColor, LineWeight = LineWeight }
                    .Draw(context, viewport, chartWidth, chartHeight);
                break;
            case ChartDrawingMode.Triangle:
                // The third vertex sits at the start bar and the end price, which makes a
                // right-angle corner; the vertices are given as index and price, not pixels.
                new TriangleDrawing(new Point(StartIndex, StartPrice), new Point(EndIndex, EndPrice), new Point(StartIndex, EndPrice))
                    { LineColor = LineColor, LineWeight = LineWeight }
                    .Draw(context, viewport, chartWidth, chartHeight);
                break;
            case ChartDrawingMode.CycleLine:
            {
                double step = Math.Abs(x2 - x1);
                // Below 2 px the step could be zero and the loop below would never advance, so a
                // single solid line is drawn instead.
                if (step < 2) { context.DrawLine(pen, new Point(x1, 0), new Point(x1, chartHeight)); break; }
                // Lines repeat rightward only, starting from the leftmost anchor; with x1 = 100
                // and x2 = 130, lines fall at 100, 130, 160 and so on.
                double start = Math.Min(x1, x2);
                for (double x = start; x <= chartWidth; x += step)
                    context.DrawLine(dashed, new Point(x, 0), new Point(x, chartHeight));
                break;
            }
            case ChartDrawingMode.FibonacciTimeZone:
            {
                double unit = Math.Max(1, Math.Abs(x2 - x1));
                context.DrawLine(pen, new Point(x1, 0), new Point(x1, chartHeight));
                foreach (var f in FibonacciNumbers)
                {
                    // The sign sends the zones toward the second anchor, and equal x counts as
                    // rightward. With x1 = 100 and x2 = 120 the unit is 20, giving lines at 120,
                    // 140, 160, 200 and 260.
                    double x = x1 + f * unit * Math.Sign(x2 - x1 == 0 ? 1 : x2 - x1);
                    if (x < 0 || x > chartWidth) break;
                    context.DrawLine(dashed, new Point(x, 0), new Point(x, chartHeight));
                    DrawText(context, f.ToString(CultureInfo.InvariantCulture), new Point(x + 2, 2), brush);
                }
                break;
            }
            case ChartDrawingMode.GannLine:
            case ChartDrawingMode.TrendlineByAngle:
            {
                context.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
                // The dashed extension runs to the chart edge on the side of the second anchor; it
                // is skipped when the span is 0.5 px or less, because the slope would blow up.
                if (Math.Abs(x2 - x1) > 0.5)
                {
                    double slope = (y2 - y1) / (x2 - x1);
                    double ex = x2 >= x1 ? chartWidth : 0;
                    context.DrawLine(dashed, new Point(x2, y2), new Point(ex, y2 + slope * (ex - x2)));
                }
                // y1 - y2 is used because screen y grows downward; a segment 10 px right and 10 px
                // up is labelled 45.0°.
                double angle = Math.Atan2(y1 - y2, x2 - x1) * 180 / Math.PI;
                DrawText(context, angle.ToString("0.0", CultureInfo.InvariantCulture) + "°", new Point(x2 + 4, y2 - 14), brush);
                break;
            }
            case ChartDrawingMode.GannGrid:
            {
                double dx = x2 - x1, dy = y2 - y1;
                if (Math.Abs(dx) < 2) break;
                double cell = Math.Abs(dx);
                // This gives 41 origins, one cell apart along the first anchor's horizontal. From
                // each origin two lines run 40 times the anchor vector, one with the vertical part
                // mirrored, which forms a lattice.
                for (int k = -20; k <= 20; k++)
                {
                    double ox = x1 + k * cell;
                    context.DrawLine(dashed, new Point(ox, y1), new Point(ox + 40 * dx, y1 + 40 * dy));
                    context.DrawLine(dashed, new Point(ox, y1), new Point(ox + 40 * dx, y1 - 40 * dy));
                }
                context.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
                break;
            }
            case ChartDrawingMode.AndrewsPitchfork:
            {
                // Pivot at the first anchor, median line through the second, prongs half the move
                // above and below it.
                double half = (y2 - y1) / 2;
                double ex = x2 >= x1 ? chartWidth : 0;
                double slope = Math.Abs(x2 - x1) > 0.5 ? (y2 - y1) / (x2 - x1) : 0;
                // All three lines are shifted by the same slope to the same edge x, which keeps
                // them parallel.
                double Ey(double baseY) => baseY + slope * (ex - x2);
                context.DrawLine(pen, new Point(x1, y1), new Point(ex, Ey(y2)));
                context.DrawLine(pen, new Point(x2, y2 - half), new Point(ex, Ey(y2 - half)));
                context.DrawLine(pen, new Point(x2, y2 + half), new Point(ex, Ey(y2 + half)));
                context.DrawLine(dashed, new Point(x2, y2 - half), new Point(x2, y2 + half));
                break;
            }
            case ChartDrawingMode.ElliottMotive:
                // Labels are spaced evenly in x, and each level is the share of the anchors'
                // vertical rise reached at that point.
                DrawWaves(context, x1, y1, x2, y2, new[] { "1", "2", "3", "4", "5" }, new[] { 0.4, 0.25, 0.8, 0.6, 1.0 }, pen, brush);
                break;
            case ChartDrawingMode.ElliottCorrectiveWave:
                DrawWaves(context, x1, y1, x2, y2, new[] { "A", "B", "C" }, new[] { 0.6, 0.3, 1.0 }, pen, brush);
                break;
            case ChartDrawingMode.StandardDeviationChannel:
            case ChartDrawingMode.LinearRegressionChannel:
                DrawChannel(context, viewport, chartWidth, chartHeight, pen, dashed);
                break;
            default:
                context.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
                break;
        }

        // Selection handles mark only the two anchors, as 8 px squares centred on them.
        if (IsSelected)
        {
            var handle = new SolidColorBrush(Colors.Red);
            context.DrawRectangle(handle, null, new Rect(x1 - 4, y1 - 4, 8, 8));
            context.DrawRectangle(handle, null, new Rect(x2 - 4, y2 - 4, 8, 8));
        }
    }

    /// <summary>Waves from the first anchor to the second; each point at its share of the run and rise.</summary>
    private static void DrawWaves(DrawingContext context, double x1, double y1, double x2, double y2,
        string[] labels, double[] levels, IPen pen, IBrush brush)
    {
        var prev = new Point(x1, y1);
        for (int i = 0; i < labels.Length; i++)
        {
            // With three labels the points fall at one third, two thirds and the full run.
            double x = x1 + (x2 - x1) * (i + 1) / labels.Length;
            double y = y1 + (y2 - y1) * levels[i];
            var p = new Point(x, y);
            context.DrawLine(pen, prev, p);
            // When the second anchor is higher on screen the label goes above the point, otherwise
            // below it.
            DrawText(context, labels[i], new Point(x - 3, y + (y2 < y1 ? -16 : 2)), brush);
            prev = p;
        }
    }

    /// <summary>
    /// Least-squares line of the closes between the anchors, with bands at the largest distance of a
    /// close from it (regression channel) or at two standard deviations (standard deviation channel).
    /// </summary>
    private void DrawChannel(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight, IPen pen, IPen dashed)
    {
        int from = Math.Min(StartIndex, EndIndex), to = Math.Max(StartIndex, EndIndex);
        var candles = CandlesProvider?.Invoke();
        double a = StartPrice, b = 0, width = 0;
        if (candles != null && candles.Count > 0)
        {
            // Clamping only happens when candles exist; without them the range keeps the raw
            // anchor indices.
            from = Math.Clamp(from, 0, candles.Count - 1);
            to = Math.Clamp(to, 0, candles.Count - 1);
        }
        int n = to - from + 1;
        if (candles != null && candles.Count > 0 && n >= 2)
        {
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            for (int i = from; i <= to; i++)
            {
                // x is counted from the first bar, so the intercept a is the fitted price at from.
                double x = i - from, y = candles[i].Close;
                sx += x; sy += y; sxx += x * x; sxy += x * y;
            }
            // This is the ordinary least-squares slope. For closes 1, 2 and 3: sx = 3, sy = 6, sxx
            // = 5 and sxy = 8, so b = (24 - 18) / (15 - 9) = 1 and a = (6 - 3) / 3 = 1.
            b = (n * sxy - sx * sy) / (n * sxx - sx * sx);
            a = (sy - b * sx) / n;
            double sq = 0, max = 0;
            for (int i = from; i <= to; i++)
            {
                double d = candles[i].Close - (a + b * (i - from));
                sq += d * d;
                max = Math.Max(max, Math.Abs(d));
            }
            // The standard-deviation channel uses twice the RMS of the residuals; the regression
            // channel uses the largest absolute residual, so every close lies inside it.
            width = Mode == ChartDrawingMode.StandardDeviationChannel ? 2 * Math.Sqrt(sq / n) : max;
        }
        else
        {
            // Without candles the line simply joins the anchors from the lower-index one; width
            // stays 0, so both bands lie on that line.
            b = to == from ? 0 : (EndPrice - StartPrice) / (EndIndex - StartIndex);
            a = StartIndex <= EndIndex ? StartPrice : EndPrice;
        }

        double X(int i) => viewport.IndexToX(i, chartWidth);
        double Y(double price) => viewport.PriceToY(price, chartHeight);
        // p0 and p1 are the fitted prices at the first and last bar of the range.
        double p0 = a, p1 = a + b * (to - from);
        context.DrawLine(pen, new Point(X(from), Y(p0)), new Point(X(to), Y(p1)));
        context.DrawLine(dashed, new Point(X(from), Y(p0 + width)), new Point(X(to), Y(p1 + width)));
        context.DrawLine(dashed, new Point(X(from), Y(p0 - width)), new Point(X(to), Y(p1 - width)));
    }

    private static void DrawText(DrawingContext context, string text, Point at, IBrush brush)
    {
        // Labels use the default typeface at size 11, laid out left to right.
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, brush);
        context.DrawText(ft, at);
    }

    public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        double x1 = viewport.IndexToX(StartIndex, chartWidth), y1 = viewport.PriceToY(StartPrice, chartHeight);
        double x2 = viewport.IndexToX(EndIndex, chartWidth), y2 = viewport.PriceToY(EndPrice, chartHeight);
        double dx = x2 - x1, dy = y2 - y1, len2 = dx * dx + dy * dy;
        // t is the projection of the point onto the segment, clamped to [0, 1] so the nearest
        // point stays between the anchors; when the anchors coincide, the distance is measured to
        // the start anchor.
        double t = len2 == 0 ? 0 : Math.Clamp(((point.X - x1) * dx + (point.Y - y1) * dy) / len2, 0, 1);
        double px = x1 + t * dx, py = y1 + t * dy;
        return Math.Sqrt((point.X - px) * (point.X - px) + (point.Y - py) * (point.Y - py)) <= HitTolerance;
    }
}
