/*
 * Draws candle data and chart overlays onto an Avalonia DrawingContext: candlesticks, OHLC bars, a
 * close-price line or filled area, the price and time scales, the crosshair with its labels, a
 * measurement overlay, the bid and ask marker lines, and the chart-shift marker. Every method
 * turns candle indices and prices into pixels through the shared _viewport (IndexToX and
 * PriceToY), so all layers line up with the same scroll and zoom state. The pens, brushes,
 * typeface and effective font sizes they use come from fields. The series renderers take the
 * candle list as a parameter, while the scale, crosshair, bid and shift code read the Candles
 * property directly. GetShiftMarkerRect and GetYScaleRect rebuild the plot and scale rectangles
 * from Bounds for code outside the render path, and ClampYAxisRange limits a proposed vertical
 * range through its ref arguments.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.Rendering;

namespace GARVARIA.UI.Chart;

public partial class StockChart : Control
{
    #region --- Render: Candlestick ---

    /// <summary>
    /// Draws one candle per visible index, with a wick above and below a filled body; the fill and
    /// border pens are picked by direction.
    /// </summary>
    private void DrawCandlestickChart(DrawingContext context, Rect chartRect, ChartTheme theme, IReadOnlyList<Candle> candles)
    {
        // The viewport range is clamped to the list bounds, so a viewport scrolled past the data
        // only draws the candles that exist.
        int start = Math.Max(0, _viewport.StartIndex);
        int end = Math.Min(candles.Count, _viewport.EndIndex);
        // The body takes 60% of the bar slot: with BarSpacing 10 the body is 6 px wide and
        // bodyHalf is 3.
        double bodyWidth = _viewport.BarSpacing * 0.6;
        double bodyHalf = bodyWidth / 2.0;
        // bodyHalf is floored at 1 px so very tight zoom still gives each body a visible left
        // offset; bodyWidth itself is not floored.
        if (bodyHalf < 1.0) bodyHalf = 1.0;

        var wickPen = _wickPen;
        var bullishBodyFill = _bullishFillBrush;
        var bearishBodyFill = _bearishFillBrush;
        var bullishBorderPen = _bullishPen;
        var bearishBorderPen = _bearishPen;
        for (int i = start; i < end; i++)
        {
            var candle = candles[i];
            double x = _viewport.IndexToX(i, chartRect.Width, theme.YScaleWidth);
            double yOpen = _viewport.PriceToY(candle.Open, chartRect.Height);
            double yClose = _viewport.PriceToY(candle.Close, chartRect.Height);
            double yHigh = _viewport.PriceToY(candle.High, chartRect.Height);
            double yLow = _viewport.PriceToY(candle.Low, chartRect.Height);

            // A candle that closes exactly at its open counts as bullish and gets the bullish
            // colours.
            bool isBullish = candle.Close >= candle.Open;

            // Body edges come from min and max of the open and close y values, so the direction of
            // the candle does not matter here. Each wick segment is drawn only when the high or
            // low lies outside the body, which avoids zero-length lines.
            double bodyTop = Math.Min(yOpen, yClose);
            double bodyBottom = Math.Max(yOpen, yClose);

            // Fitil
            if (yHigh < bodyTop)
                context.DrawLine(wickPen, new Point(x, yHigh), new Point(x, bodyTop));
            if (yLow > bodyBottom)
                context.DrawLine(wickPen, new Point(x, bodyBottom), new Point(x, yLow));

            double height = bodyBottom - bodyTop;
            // Bodies thinner than 2 px are forced to 2 px. A bullish doji grows downward from its
            // top and a bearish one grows upward from its bottom. For example, a bearish body
            // spanning 100 to 100.5 becomes 98.5 to 100.5. The rectangle uses bodyTop and height,
            // so only the bearish branch moves the rectangle.
            if (height < 2)
            {
                height = 2;
                // Doji — yopilish mantiqasi saqlanadi
                if (isBullish)
                    bodyBottom = bodyTop + 2;
                else
                    bodyTop = bodyBottom - 2;
            }

            // Body
            var bodyRect = new Rect(x - bodyHalf, bodyTop, bodyWidth, height);
            // Fill and border are chosen together, so a candle never mixes bullish fill with a
            // bearish border.
            if (isBullish)
                context.DrawRectangle(bullishBodyFill, bullishBorderPen, bodyRect);
            else
                context.DrawRectangle(bearishBodyFill, bearishBorderPen, bodyRect);
        }
    }

    #endregion

    #region --- Render: Bar ---

    /// <summary>
    /// Draws OHLC bars: a vertical high-low line, an open tick to the left and a close tick to the
    /// right, all in one pen chosen by direction.
    /// </summary>
    private void DrawBarChart(DrawingContext context, Rect chartRect, ChartTheme theme, IReadOnlyList<Candle> candles)
    {
        int start = Math.Max(0, _viewport.StartIndex);
        int end = Math.Min(candles.Count, _viewport.EndIndex);

        double barSpacing = _viewport.BarSpacing;
        // The tick length is 30% of the bar spacing with a 2 px floor. Spacing 10 gives 3 px
        // ticks, and spacing 4 gives 2 px.
        double barWidth = Math.Max(2, barSpacing * 0.3);

        var bullishPen = _bullishPen;
        var bearishPen = _bearishPen;
        for (int i = start; i < end; i++)
        {
            var candle = candles[i];
            double x = _viewport.IndexToX(i, chartRect.Width, theme.YScaleWidth);
            double yOpen = _viewport.PriceToY(candle.Open, chartRect.Height);
            double yClose = _viewport.PriceToY(candle.Close, chartRect.Height);
            double yHigh = _viewport.PriceToY(candle.High, chartRect.Height);
            double yLow = _viewport.PriceToY(candle.Low, chartRect.Height);

            // As with candlesticks, close equal to open uses the bullish pen.
            var pen = candle.Close >= candle.Open ? bullishPen : bearishPen;

            // Vertical line
            context.DrawLine(pen, new Point(x, yHigh), new Point(x, yLow));
            // Open horizontal
            context.DrawLine(pen, new Point(x - barWidth, yOpen), new Point(x, yOpen));
            // Close horizontal
            context.DrawLine(pen, new Point(x, yClose), new Point(x + barWidth, yClose));
        }
    }

    #endregion

    #region --- Render: Line ---

    /// <summary>
    /// Joins the close prices of the visible candles into one open polyline, stroked 1.5 px in the
    /// bullish brush.
    /// </summary>
    private void DrawLineChart(DrawingContext context, Rect chartRect, ChartTheme theme, IReadOnlyList<Candle> candles)
    {
        int start = Math.Max(0, _viewport.StartIndex);
        int end = Math.Min(candles.Count, _viewport.EndIndex);
        // A polyline needs at least two points, so a view with zero or one candle draws nothing.
        if (end - start < 2) return;

        var points = new List<Point>(end - start);
        for (int i = start; i < end; i++)
        {
            var candle = candles[i];
            double x = _viewport.IndexToX(i, chartRect.Width, theme.YScaleWidth);
            double y = _viewport.PriceToY(candle.Close, chartRect.Height);
            points.Add(new Point(x, y));
        }

        if (points.Count < 2) return;

        var pen = new Pen(_bullishBrush, 1.5);
        // All points go into one StreamGeometry figure, so the whole line is drawn with a single
        // DrawGeometry call. The figure is left unfilled (second BeginFigure argument false).
        var geometry = new StreamGeometry();
        using (var streamContext = geometry.Open())
        {
            streamContext.BeginFigure(points[0], false);
            for (int i = 1; i < points.Count; i++)
            {
                streamContext.LineTo(points[i]);
            }
        }
        context.DrawGeometry(null, pen, geometry);
    }

    #endregion

    #region --- Render: Area ---

    /// <summary>
    /// Draws the close-price line like DrawLineChart and then a translucent polygon between that
    /// line and the bottom edge of the chart.
    /// </summary>
    private void DrawAreaChart(DrawingContext context, Rect chartRect, ChartTheme theme, IReadOnlyList<Candle> candles)
    {
        int start = Math.Max(0, _viewport.StartIndex);
        int end = Math.Min(candles.Count, _viewport.EndIndex);
        if (end - start < 2) return;

        var points = new List<Point>(end - start);
        for (int i = start; i < end; i++)
        {
            var candle = candles[i];
            double x = _viewport.IndexToX(i, chartRect.Width, theme.YScaleWidth);
            double y = _viewport.PriceToY(candle.Close, chartRect.Height);
            points.Add(new Point(x, y));
        }

        if (points.Count < 2) return;

        // Draw area outline
        var pen = new Pen(_bullishBrush, 1.5);
        var lineGeometry = new StreamGeometry();
        using (var lineContext = lineGeometry.Open())
        {
            lineContext.BeginFigure(points[0], false);
            for (int i = 1; i < points.Count; i++)
            {
                lineContext.LineTo(points[i]);
            }
        }
        context.DrawGeometry(null, pen, lineGeometry);

        // Fill area
        var areaBrushValue = (ChartTheme ?? ChartTheme.Dark).BullishColor;
        // The fill reuses the theme's bullish RGB at alpha 50 of 255, about 20% opacity. It falls
        // back to the Dark theme when ChartTheme is null.
        var areaBrush = new SolidColorBrush(Color.FromArgb(50, areaBrushValue.R, areaBrushValue.G, areaBrushValue.B));

        var areaGeometry = new StreamGeometry();
        using (var areaContext = areaGeometry.Open())
        {
            // The polygon starts at the bottom edge under the first point, climbs to it, follows
            // every close, drops to the bottom under the last point and is closed. This makes the
            // shaded region exactly the area below the line. The fill is drawn after the outline.
            areaContext.BeginFigure(new Point(points[0].X, chartRect.Bottom), true);
            areaContext.LineTo(points[0]);
            for (int i = 1; i < points.Count; i++)
            {
                areaContext.LineTo(points[i]);
            }
            areaContext.LineTo(new Point(points[points.Count - 1].X, chartRect.Bottom));
            areaContext.EndFigure(true);
        }
        context.DrawGeometry(areaBrush, null, areaGeometry);
    }

    #endregion

    #region --- Render: Scales ---

    /// <summary>
    /// Draws the price labels in the right-hand scale strip at evenly spaced round prices between
    /// the viewport's min and max price.
    /// </summary>
    private void DrawYScale(DrawingContext context, Rect scaleRect, ChartTheme theme)
    {
        // Nothing is drawn until _scaleBrush exists, and a zero-sized strip is also skipped.
        if (_scaleBrush is null)
        {
            return;
        }
        if (scaleRect.Width <= 0 || scaleRect.Height <= 0) return;

        // Y-scale background
        var bgColor = theme.BackgroundColor;
        // The strip background is the theme background at alpha 128, so the plot behind it stays
        // partly visible.
        var yScaleBrush = new SolidColorBrush(Color.FromArgb(128, bgColor.R, bgColor.G, bgColor.B));
        context.DrawRectangle(yScaleBrush, null, scaleRect);

        var textBrush = new SolidColorBrush(theme.ScaleTextColor);

        double priceRange = _viewport.PriceRange;
        // CalculateNicePriceStep picks the label step from the visible price range and the strip
        // height.
        double step = CalculateNicePriceStep(priceRange, scaleRect.Height);

        // The first label is the smallest multiple of step at or above MinPrice. For example,
        // MinPrice 1.2345 with step 0.005 gives ceil(246.9) = 247, so the first label is 1.235.
        double startPrice = Math.Ceiling(_viewport.MinPrice / step) * step;

        double fontSize = _effPriceFontSize > 0 ? _effPriceFontSize : 11;
        // The clip stays pushed until the method returns, so labels never paint outside the strip.
        using var clip = context.PushClip(scaleRect);
        for (double price = startPrice; price <= _viewport.MaxPrice; price += step)
        {
            double y = _viewport.PriceToY(price, scaleRect.Height);
            // Labels within 6 px of the top or bottom of the strip are skipped so they are not cut
            // in half by the edge.
            if (y < scaleRect.Top + 6 || y > scaleRect.Height - 6)
                continue;

            string label = FormatPrice(price);
            double size = fontSize;
            var text = new FormattedText(label,
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                _manropeTypeface, size, textBrush);

            // Fit narrow scales
            if (text.Width > scaleRect.Width - 6 && text.Width > 0)
            {
                // Labels wider than the strip minus 6 px are shrunk proportionally, but never
                // below 6.5 pt. For example, a 60 px label in a 52 px strip gives a ratio of
                // 46/60, so 11 pt becomes about 8.4 pt.
                double ratio = (scaleRect.Width - 6) / text.Width;
                size = Math.Max(6.5, size * ratio);
                text = new FormattedText(label,
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    _manropeTypeface, size, textBrush);
            }

            // Labels are right-aligned 4 px from the strip's right edge, pulled back to 2 px from
            // its left edge if still too wide, and centred vertically on the price's y.
            double x = scaleRect.Right - text.Width - 4;
            if (x < scaleRect.Left + 2)
            {
                x = scaleRect.Left + 2;
            }
            context.DrawText(text, new Point(x, y - text.Height / 2));
        }
    }

    /// <summary>
    /// Draws time labels under the plot only at candles that fall on a round time boundary for the
    /// current Interval. Labels closer than a minimum spacing to the previous label are dropped.
    /// </summary>
    private void DrawXScale(DrawingContext context, Rect scaleRect, ChartTheme theme)
    {
        if (!ShowXAxis) return;
        if (_scaleBrush is null)
        {
            return;
        }
        if (Candles.Count == 0) return;

        // X-scale background
        var bgColor = theme.BackgroundColor;
        // The background is the theme background at alpha 200, more opaque than the Y strip.
        var xScaleBrush = new SolidColorBrush(Color.FromArgb(200, bgColor.R, bgColor.G, bgColor.B));
        context.DrawRectangle(xScaleBrush, null, scaleRect);

        var textBrush = new SolidColorBrush(theme.ScaleTextColor);

        // Belgilangan font size (user setting) dan foydalanamiz
        double fontSize = _effTimeFontSize > 0 ? _effTimeFontSize : 11;

        int start = Math.Max(0, _viewport.StartIndex);
        int end = Math.Min(Candles.Count, _viewport.EndIndex);

        // Interval ga qarab label formatlari
        int intervalMinutes = GetLabelIntervalMinutes(Interval, scaleRect.Width);
        // The label format depends only on Interval. The two checks below shorten it when the
        // strip is narrow.
        string timeFormat = GetTimeFormat(Interval);

        // Narrow scales get shorter labels
        if (scaleRect.Width < 240 && timeFormat == "dd MMM HH:mm")
            timeFormat = "HH:mm";
        // Below 240 px, intraday labels lose the date. Below 180 px, daily and longer labels lose
        // the year.
        if (scaleRect.Width < 180 && timeFormat == "dd MMM yyyy")
            timeFormat = "dd MMM";

        // Responsive step width — fontSize ga proporsional
        double minSpacing = Math.Max(40, fontSize * 6.5);

        // Collision detection
        double lastX = double.MinValue;

        // minSpacing is the larger of 40 px and 6.5 times the font size: 71.5 px at 11 pt. lastX
        // starts at double.MinValue, so the first boundary that passes the other checks is always
        // labelled.
        for (int i = start; i < end; i++)
        {
            var candle = Candles[i];
            // Candle.Time is read as Unix milliseconds and shown in the machine's local time zone,
            // so boundaries follow local midnight and local hours.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(candle.Time).LocalDateTime;

            // Check if this is a new time boundary
            bool isNewBoundary = IsTimeBoundary(dt, intervalMinutes);

            if (!isNewBoundary) continue;

            // X is computed against the scale strip's width, which is why the visibility test
            // below uses 0 to scaleRect.Width.
            double x = _viewport.IndexToX(i, scaleRect.Width, theme.YScaleWidth);
            if (x < 0 || x > scaleRect.Width) continue;

            // Collision check — skip if too close to last label
            if (x - lastX < minSpacing) continue;

            // Labels use InvariantCulture, so month abbreviations do not change with the user's
            // locale.
            string label = dt.ToString(timeFormat);
            var text = new FormattedText(label,
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                _manropeTypeface, fontSize, textBrush);

            context.DrawText(text, new Point(x - text.Width / 2, scaleRect.Top + (scaleRect.Height - text.Height) / 2));
            // lastX only advances when a label is actually drawn, so spacing is measured from the
            // last visible label.
            lastX = x;
        }
    }

    /// <summary>
    /// Interval ga qarab label orasidagi minimal minut.
    /// </summary>
    private static int GetLabelIntervalMinutes(string interval, double chartWidth)
    {
        // Maps the Interval code to the minutes between time labels. For example, "1m" candles are
        // labelled every 5 minutes and "1h" candles every 2 hours. Unknown codes use 30 minutes.
        return interval switch
        {
            "1m" => 5,
            "5m" => 15,
            "15m" => 30,
            "30m" => 60,
            "1h" => 120,
            "4h" => 240,
            "1d" => 1440,
            "1w" => 10080,
            "1mn" => 43200,
            _ => 30
        };
    }

    /// <summary>
    /// Interval ga qarab time format.
    /// </summary>
    private static string GetTimeFormat(string interval)
    {
        // Intraday intervals and unknown codes get day, month and time. "1d", "1w" and "1mn" get
        // day, month and year.
        return interval switch
        {
            "1m" => "dd MMM HH:mm",
            "5m" => "dd MMM HH:mm",
            "15m" => "dd MMM HH:mm",
            "30m" => "dd MMM HH:mm",
            "1h" => "dd MMM HH:mm",
            "4h" => "dd MMM HH:mm",
            "1d" => "dd MMM yyyy",
            "1w" => "dd MMM yyyy",
            "1mn" => "dd MMM yyyy",
            _ => "dd MMM HH:mm"
        };
    }

    /// <summary>
    /// Berilgan vaqt time boundary ga tushaganini tekshirish.
    /// </summary>
    private static bool IsTimeBoundary(DateTime dt, int intervalMinutes)
    {
        // Steps of a day or more label only candles whose local time is exactly midnight, so this
        // branch also handles weekly and monthly steps.
        if (intervalMinutes >= 1440) // 1d yoki kattaroq
        {
            return dt.Hour == 0 && dt.Minute == 0;
        }
        if (intervalMinutes >= 10080) // 1w yoki kattaroq
        {
            return dt.DayOfWeek == DayOfWeek.Monday && dt.Hour == 0;
        }
        // Intraday — interval ga mos keluvchi vaqt
        return (dt.Hour * 60 + dt.Minute) % intervalMinutes == 0;
    }

    /// <summary>
    /// Draws the lines along the bottom and right edges of the plot, where the time and price
    /// scales meet it.
    /// </summary>
    private void DrawScaleSeparators(DrawingContext context, Rect chartRect)
    {
        var pen = _scaleSeparatorPen;

        // Bottom separator
        context.DrawLine(pen,
            new Point(chartRect.Left, chartRect.Bottom),
            new Point(chartRect.Right, chartRect.Bottom));
        // Right separator
        context.DrawLine(pen,
            new Point(chartRect.Right, chartRect.Bottom),
            new Point(chartRect.Right, chartRect.Top));
    }

    #endregion

    #region --- Render: Crosshair ---

    /// <summary>
    /// Draws crosshair lines through the hovered candle and CrosshairPrice, with a price tag in the
    /// Y scale and a time tag in the X scale.
    /// </summary>
    private void DrawCrosshair(DrawingContext context, Rect chartRect, ChartTheme theme)
    {
        // A negative _crosshairIndex means no crosshair is active.
        if (_crosshairPen is null || _crosshairIndex < 0) return;

        double x = _viewport.IndexToX(_crosshairIndex, chartRect.Width, theme.YScaleWidth);
        double y = _viewport.PriceToY(CrosshairPrice, chartRect.Height);

        // Vertikal chiziq
        context.DrawLine(_crosshairPen,
            new Point(x, chartRect.Top),
            new Point(x, chartRect.Bottom));

        // Horizontal chiziq
        context.DrawLine(_crosshairPen,
            new Point(chartRect.Left, y),
            new Point(chartRect.Right, y));

        // Price label (right)
        var priceText = FormatPrice(CrosshairPrice);
        // Each size falls back to a fixed value when its effective field is not positive: 9 pt
        // font, then the theme width or 52 px, then the theme height or 16 px.
        var priceFontSize = _effCrosshairFontSize > 0 ? _effCrosshairFontSize : 9d;
        var effYScaleWidth = _effYScaleWidth > 0 ? _effYScaleWidth
            : theme.YScaleWidth > 0 ? theme.YScaleWidth : 52d;
        var effXScaleHeight = _effXScaleHeight > 0 ? _effXScaleHeight
            : theme.XScaleHeight > 0 ? theme.XScaleHeight : 16d;
        var priceLabel = new FormattedText(priceText,
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            _manropeTypeface, priceFontSize, Brushes.White);

        // The tag is at least as tall as the X scale, and taller if the text plus 4 px needs it.
        double labelHeight = Math.Max(effXScaleHeight, priceLabel.Height + 4);
        double availablePriceLabelWidth = effYScaleWidth;
        // Because the inner Math.Max is never below the available width, this expression always
        // equals effYScaleWidth, so the tag fills the full scale width.
        double priceLabelWidth = Math.Min(availablePriceLabelWidth, Math.Max(priceLabel.Width + 6, availablePriceLabelWidth));
        double priceLabelX = chartRect.Right;
        // The tag is centred on the crosshair y but clamped so it stays within the plot's vertical
        // extent.
        double priceLabelY = Math.Clamp(y - labelHeight / 2, chartRect.Top, chartRect.Bottom - labelHeight);

        var priceRect = new Rect(priceLabelX, priceLabelY, priceLabelWidth, labelHeight);
        context.DrawRectangle(_crosshairLabelBrush, null, priceRect, 2, 2);

        context.DrawText(
            priceLabel,
            new Point(
                priceRect.Left + (priceRect.Width - priceLabel.Width) / 2,
                priceRect.Top + (priceRect.Height - priceLabel.Height) / 2));

        // Time label (bottom)
        if (_crosshairIndex >= 0 && _crosshairIndex < Candles.Count)
        {
            // The index check above skips the time tag when the crosshair sits beyond the last
            // candle, for example in the shifted empty area.
            var candle = Candles[_crosshairIndex];
            var timeText = FormatTime(candle.Time);
            var timeLabel = new FormattedText(timeText,
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                _manropeTypeface, priceFontSize, Brushes.White);

            // The time tag is at least 48 px wide with 6 px padding per side. It is clamped
            // horizontally inside the plot and placed directly under its bottom edge.
            double labelWidth = Math.Max(48, timeLabel.Width + 12);
            double timeLabelY = Math.Max(effXScaleHeight, timeLabel.Height + 4);
            double timeLabelX = Math.Clamp(x - labelWidth / 2, chartRect.Left, chartRect.Right - labelWidth);
            double timeLabelYPos = chartRect.Bottom;

            var timeRect = new Rect(timeLabelX, timeLabelYPos, labelWidth, timeLabelY);
            context.DrawRectangle(_crosshairLabelBrush, null, timeRect, 2, 2);

            context.DrawText(
                timeLabel,
                new Point(
                    timeRect.Left + (timeRect.Width - timeLabel.Width) / 2,
                    timeRect.Top + (timeRect.Height - timeLabel.Height) / 2));
        }
    }

    /// <summary>
    /// Draws a measurement between a start anchor and the current end point: full crosshair lines
    /// at the end, a dashed diagonal, a dot at the start, and a box with price, bar count, points
    /// and percent.
    /// </summary>
    private void DrawCrosshairMeasurement(DrawingContext context, Rect chartRect, ChartTheme theme)
    {
        // Both indices must be set (non-negative) before anything is drawn.
        if (_measureStartIndex < 0 || _measureEndIndex < 0) return;
        if (_crosshairPen is null) return;

        double sx = _viewport.IndexToX(_measureStartIndex, chartRect.Width, theme.YScaleWidth);
        double sy = _viewport.PriceToY(_measureStartPrice, chartRect.Height);
        double ex = _viewport.IndexToX(_measureEndIndex, chartRect.Width, theme.YScaleWidth);
        double ey = _viewport.PriceToY(_measureEndPrice, chartRect.Height);

        var pen = _crosshairPen;

        // End marker and full crosshair lines
        context.DrawLine(pen, new Point(ex, chartRect.Top), new Point(ex, chartRect.Bottom));
        context.DrawLine(pen, new Point(chartRect.Left, ey), new Point(chartRect.Right, ey));

        var lineBrush = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255), 1);
        var arrowPen = new Pen(lineBrush, 1) { DashStyle = DashStyle.Dash };

        // Diagonal measurement line
        context.DrawLine(arrowPen, new Point(sx, sy), new Point(ex, ey));

        // Anchor dot
        context.DrawEllipse(lineBrush, null, new Point(sx, sy), 3, 3);

        // barCount is the absolute index distance, so measuring backwards still gives a positive
        // count.
        int barCount = Math.Abs(_measureEndIndex - _measureStartIndex);
        double priceDiff = _measureEndPrice - _measureStartPrice;
        // Points are the price difference in units of the last price digit. For example, a
        // difference of 0.00123 with PriceDigits 5 gives 123.
        int points = (int)Math.Round(Math.Abs(priceDiff) * Math.Pow(10, PriceDigits));
        // Percent is relative to the start price and is 0 when the start price is 0, which avoids
        // division by zero. The label prints its absolute value, so the direction is not shown.
        double percent = _measureStartPrice != 0
            ? (priceDiff / _measureStartPrice) * 100
            : 0;

        string priceText = FormatPrice(_measureEndPrice);
        var text = new FormattedText(
            $"Price {priceText}  bars {barCount}  Points {points}  - %{Math.Abs(percent):F1}",
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            _manropeTypeface, 11d, Brushes.White);

        double pad = 6;
        double boxWidth = text.Width + pad * 2;
        double boxHeight = text.Height + pad;
        // The box is first placed 12 px right of and 8 px above the end point. It flips left of
        // the point if it would cross the right edge and below it if it would cross the top.
        double boxX = ex + 12;
        double boxY = ey - boxHeight - 8;

        if (boxX + boxWidth > chartRect.Right)
            boxX = ex - boxWidth - 12;
        if (boxY < chartRect.Top)
            boxY = ey + 8;

        // After the left flip, a box that would still start left of the plot is pinned 4 px inside
        // the left edge.
        if (boxX < chartRect.Left)
            boxX = chartRect.Left + 4;

        var boxBrush = new SolidColorBrush(Color.FromArgb(220, 40, 44, 52), 1);
        var boxRect = new Rect(boxX, boxY, boxWidth, boxHeight);
        context.DrawRectangle(boxBrush, null, boxRect, 4, 4);
        context.DrawText(text, new Point(boxX + pad, boxY + pad / 2));
    }

    #endregion

    #region --- Bid & Ask Price Lines ---

    /// <summary>
    /// Draws a horizontal line at the last candle's close, used as the bid, with an arrow-shaped
    /// price tag whose tip points into the plot and whose body sits over the Y scale.
    /// </summary>
    private void DrawBidPriceLine(DrawingContext context, Rect chartRect, Rect yScaleRect, ChartTheme theme)
    {
        if (Candles.Count == 0) return;

        // The bid is always the last candle's close, whatever range is scrolled into view.
        var lastCandle = Candles[^1];
        double price = lastCandle.Close;

        var lineBrush = _bidLineBrush;
        var linePen = _bidLinePen;

        double y = _viewport.PriceToY(price, chartRect.Height);
        // Nothing is drawn when the price is off the visible plot, so no tag floats at the edge.
        if (y < chartRect.Top || y > chartRect.Bottom)
        {
            return;
        }

        // Full chart line
        context.DrawLine(linePen, new Point(chartRect.Left, y), new Point(chartRect.Right, y));

        // The tag font is one point larger than the crosshair font, or 10 pt when that is unset.
        var priceFontSizeValue = _effCrosshairFontSize > 0 ? _effCrosshairFontSize + 1 : 10;
        var priceText = new FormattedText(FormatPrice(price),
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            _manropeTypeface, priceFontSizeValue, Brushes.White);

        // For example, a 12 px text height gives a 16 px tag and an 8.8 px arrow. The arrow is
        // 0.55 of the height, kept between 6 and 10 px.
        double height = Math.Max(12, priceText.Height + 4);
        double arrowWidth = Math.Clamp(height * 0.55, 6, 10);
        double radius = 2;

        double width = priceText.Width + 8;
        // The tag's total width is the arrow plus the text with 8 px padding, capped at the scale
        // width plus the arrow and never below the arrow plus 12 px.
        double availableWidth = Math.Max(arrowWidth + 12, yScaleRect.Width + arrowWidth);
        double totalWidth = Math.Min(arrowWidth + width, availableWidth);
        // Shifting left by arrowWidth puts the arrow tip inside the plot and starts the
        // rectangular body at the scale's left edge.
        double arrowTemplateLeft = yScaleRect.Left - arrowWidth;
        double top = y - height / 2;

        // Arrow-shaped bid label.
        var geometry = new StreamGeometry();
        using (var glyph = geometry.Open())
        {
            double left = arrowTemplateLeft;
            double t = top;
            double r = arrowTemplateLeft + totalWidth;
            double b = top + height;
            double mid = y;

            // The outline runs clockwise: along the top, a 2 px rounded top-right corner, down the
            // right edge, a rounded bottom-right corner, back along the bottom, then diagonally to
            // the tip at the price's y. Closing the figure draws the upper diagonal back to the
            // start.
            glyph.BeginFigure(new Point(left + arrowWidth, t), true);
            glyph.LineTo(new Point(r - radius, t));
            glyph.ArcTo(new Point(r, t + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            glyph.LineTo(new Point(r, b - radius));
            glyph.ArcTo(new Point(r - radius, b), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            glyph.LineTo(new Point(left + arrowWidth, b));
            glyph.LineTo(new Point(left, mid));
            glyph.EndFigure(true);
        }

        context.DrawGeometry(lineBrush, null, geometry);

        // Text is centred in the body width computed from the text, not in the possibly capped
        // totalWidth.
        double textX = arrowTemplateLeft + arrowWidth + (width - priceText.Width) / 2;
        double textY = top + (height - priceText.Height) / 2;

        context.DrawText(priceText, new Point(textX, textY));
    }

    /// <summary>
    /// Draws the ask line and tag in the same shape and layout as the bid tag, using the ask brush
    /// and pen.
    /// </summary>
    private void DrawAskPriceLine(DrawingContext context, Rect chartRect, Rect yScaleRect)
    {
        double inputAskPrice = AskPrice;
        // A non-positive AskPrice means there is no ask to show. An empty series leaves no bid to
        // compare against.
        if (inputAskPrice <= 0 || Candles.Count == 0) return;

        // Ask line is always kept above the bid price
        var lastCandle = Candles[^1];
        // The bid used for the comparison is the last candle's close, the same value
        // DrawBidPriceLine shows.
        double bidPrice = lastCandle.Close;
        double price = inputAskPrice;
        // An ask at or below the bid is mirrored above it by the same distance. For example, bid
        // 1.1000 and ask 1.0998 draw at 1.1002.
        if (price <= bidPrice)
        {
            double spread = Math.Abs(price - bidPrice);
            if (spread <= 0)
            {
                // When ask equals bid, the gap becomes one unit of the last price digit, using at
                // least one decimal: PriceDigits 5 gives 0.00001 and PriceDigits 0 gives 0.1.
                spread = Math.Pow(10, -Math.Max(PriceDigits, 1));
            }
            price = bidPrice + spread;
        }

        var lineBrush = _askLineBrush;
        var linePen = _askLinePen;

        // After that adjustment, the line is skipped only when the ask is outside the visible
        // plot.
        double y = _viewport.PriceToY(price, chartRect.Height);
        if (y < chartRect.Top || y > chartRect.Bottom) return;

        // Full chart line
        context.DrawLine(linePen, new Point(chartRect.Left, y), new Point(chartRect.Right, y));

        var priceFontSizeValue = _effCrosshairFontSize > 0 ? _effCrosshairFontSize + 1 : 10;
        var priceText = new FormattedText(FormatPrice(price),
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            _manropeTypeface, priceFontSizeValue, Brushes.White);

        double height = Math.Max(12, priceText.Height + 4);
        double arrowWidth = Math.Clamp(height * 0.55, 6, 10);
        double radius = 2;
        double width = priceText.Width + 8;
        double availableWidth = Math.Max(arrowWidth + 12, yScaleRect.Width + arrowWidth);
        double totalWidth = Math.Min(arrowWidth + width, availableWidth);
        double arrowTemplateLeft = yScaleRect.Left - arrowWidth;
        double top = y - height / 2;

        // Arrow-shaped ask label.
        var geometry = new StreamGeometry();
        using (var glyph = geometry.Open())
        {
            double left = arrowTemplateLeft;
            double t = top;
            double r = arrowTemplateLeft + totalWidth;
            double b = top + height;
            double mid = y;

            glyph.BeginFigure(new Point(left + arrowWidth, t), true);
            glyph.LineTo(new Point(r - radius, t));
            glyph.ArcTo(new Point(r, t + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            glyph.LineTo(new Point(r, b - radius));
            glyph.ArcTo(new Point(r - radius, b), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            glyph.LineTo(new Point(left + arrowWidth, b));
            glyph.LineTo(new Point(left, mid));
            glyph.EndFigure(true);
        }

        context.DrawGeometry(lineBrush, null, geometry);

        double textX = arrowTemplateLeft + arrowWidth + (width - priceText.Width) / 2;
        double textY = top + (height - priceText.Height) / 2;

        context.DrawText(priceText, new Point(textX, textY));
    }

    #endregion

    #region --- Chart Shift ---

    /// <summary>
    /// Returns the x of the last candle, but never less than 10 px inside the plot's left edge.
    /// With no candles it returns 70 px left of the plot's right edge.
    /// </summary>
    private double GetShiftMarkerX(Rect chartRect)
    {
        if (Candles.Count == 0)
        {
            return chartRect.Right - 70;
        }

        var theme = ChartTheme ?? ChartTheme.Dark;
        int lastIndex = Candles.Count - 1;
        return Math.Max(
            _viewport.IndexToX(lastIndex, chartRect.Width, theme.YScaleWidth) - 0,
            chartRect.Left + 10
        );
    }

    /// <summary>
    /// Draws the downward-pointing triangle on the top edge that marks the chart-shift position.
    /// While it is dragged, the marker follows the pointer and a dashed line shows where it
    /// currently rests.
    /// </summary>
    private void DrawChartShift(DrawingContext context, Rect chartRect)
    {
        if (Candles.Count == 0) return;

        // Drag paytida marker cursor pozitsiyasiga suriladi
        double markerX;
        // While dragging, the marker follows _shiftMarkerDragX but stays between 10 px inside the
        // left edge and 70 px inside the right edge.
        if (_isShiftMarkerDragging)
        {
            double clampMin = chartRect.Left + 10;
            double clampMax = chartRect.Right - 70;
            markerX = Math.Clamp(_shiftMarkerDragX, clampMin, clampMax);
        }
        else
        {
            markerX = GetShiftMarkerX(chartRect);
        }

        // A marker outside the plot, for example when the last candle is scrolled off to the
        // right, is not drawn.
        if (markerX < chartRect.Left || markerX > chartRect.Right)
        {
            return;
        }

        // While dragging, the current shift position is shown as a dashed line
        if (_isShiftMarkerDragging)
        {
            // The dashed line is drawn at the resting position from GetShiftMarkerX, not at the
            // dragged x, so both positions are visible during a drag.
            double currentX = GetShiftMarkerX(chartRect);
            context.DrawLine(_shiftDashedPen, new Point(currentX, chartRect.Top), new Point(currentX, chartRect.Bottom));
        }

        // Timeline marker: active brush while dragging
        IBrush markerBrush = _isShiftMarkerDragging ? _shiftMarkerActiveBrush : _shiftMarkerBrush;
        var triangleGeometry = new StreamGeometry();
        using (var glyph = triangleGeometry.Open())
        {
            // The triangle is 14 px wide and 8.4 px tall, hanging from the top edge with its point
            // at markerX.
            glyph.BeginFigure(new Point(markerX - 7, chartRect.Top), true);
            glyph.LineTo(new Point(markerX + 7, chartRect.Top));
            glyph.LineTo(new Point(markerX, chartRect.Top + 8.4));
            glyph.EndFigure(true);
        }
        context.DrawGeometry(markerBrush, null, triangleGeometry);
    }

    /// <summary>
    /// Returns the hit area of the shift marker in control coordinates, built from Bounds rather
    /// than from a render pass. With no candles it returns the default zero-sized Rect.
    /// </summary>
    private Rect GetShiftMarkerRect()
    {
        var theme = ChartTheme ?? ChartTheme.Dark;
        EnsureAxisMetrics(theme);
        double yScaleWidth = EffectiveYScaleWidth;
        double xScaleHeight = EffectiveXScaleHeight;
        // The plot is the control bounds minus the Y-scale width on the right and the X-scale
        // height at the bottom. EnsureAxisMetrics runs first, before the effective sizes are read,
        // the same order GetYScaleRect uses.
        var mainRect = new Rect(0, 0, Bounds.Width - yScaleWidth, Bounds.Height - xScaleHeight);
        if (Candles.Count == 0)
        {
            return default;
        }

        double x = GetShiftMarkerX(mainRect);
        // The 22 by 18.5 px box starts 11 px left of the marker x, so it covers the 14 px triangle
        // with 4 px of slack on the left and more on the right and below.
        return new Rect(x - 7 - 4, mainRect.Top, 22, 18.5);
    }

    /// <summary>
    /// The viewport's end index may run ChartShiftBars past the last candle, leaving empty bars on
    /// the right.
    /// </summary>
    private int MaxEndIndex => Candles.Count + ChartShiftBars;

    #endregion

    #region --- Helpers ---

    /// <summary>
    /// Keeps a proposed vertical range between _autoScaleRange times MinYZoomFactor and
    /// _autoScaleRange times MaxYZoomFactor, resizing it around its own midpoint. For example, if
    /// minRange is 1, a range of 4.8 to 5.2 becomes 4.5 to 5.5.
    /// </summary>
    private void ClampYAxisRange(ref double newMin, ref double newMax)
    {
        // Without a positive auto-scale range, there is no reference to clamp against, so the
        // range is left unchanged.
        if (_autoScaleRange <= 0) return;
        double range = newMax - newMin;
        double minRange = _autoScaleRange * MinYZoomFactor;
        double maxRange = _autoScaleRange * MaxYZoomFactor;
        if (range < minRange)
        {
            double center = (newMin + newMax) / 2.0;
            newMin = center - minRange / 2.0;
            newMax = center + minRange / 2.0;
        }
        else if (range > maxRange)
        {
            double center = (newMin + newMax) / 2.0;
            newMin = center - maxRange / 2.0;
            newMax = center + maxRange / 2.0;
        }
    }

    /// <summary>
    /// Returns the price-scale strip: full Y-scale width at the right edge of the control, from the
    /// top down to the top of the X scale.
    /// </summary>
    private Rect GetYScaleRect()
    {
        var theme = ChartTheme ?? ChartTheme.Dark;
        EnsureAxisMetrics(theme);
        double yScaleWidth = EffectiveYScaleWidth;
        double xScaleHeight = EffectiveXScaleHeight;
        return new Rect(Bounds.Width - yScaleWidth, 0, yScaleWidth, Bounds.Height - xScaleHeight);
    }

    #endregion
}
