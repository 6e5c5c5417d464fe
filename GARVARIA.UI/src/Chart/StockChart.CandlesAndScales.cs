/*
 * Draws the chart's main layers: the grid and its tick marks, the candle series in one of several
 * styles, the price and time scales, the scale separators, the crosshair with its axis labels, and
 * an overlay that measures between two points. Every draw method turns data into pixels through
 * the shared _viewport, using IndexToX for candle positions and PriceToY for prices. Candle
 * indices are clamped to the viewport's start and end. Methods read their pens and brushes from
 * fields and return early when the ones they need are null. Grid ticks and Y-scale labels both
 * take their spacing from CalculateNicePriceStep.
 */
global using Avalonia;
global using Avalonia.Media;
global using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart;

public partial class StockChart : Avalonia.Controls.Control
{
    /// <summary>
    /// Builds the cached pens and brushes in one pass. DrawGrid calls it when _gridTickPen is still
    /// null, so that one null check stands for the whole set.
    /// </summary>
    private void InitializeCachedRenderResources()
    {
        // Used both as the stroke width of most pens here and as the opacity argument of every
        // brush. The two dashed Darvas edge pens are the exception, with a width of 2.0.
        const double oneDp = 1.0;

        _gridTickPen = new Pen(new SolidColorBrush(Color.Parse("#FFFFFF"), oneDp), oneDp);
        _scaleSeparatorPen = new Pen(new SolidColorBrush(Color.Parse("#FFFFFF"), oneDp), oneDp);
        _yScaleBackgroundBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00), oneDp);
        _xScaleBackgroundBrush = new SolidColorBrush(Color.FromArgb(0x1B, 0x00, 0x00, 0x00), oneDp);
        _priceLabelBrush = new SolidColorBrush(Color.Parse("#BABABA"), oneDp);
        _crosshairLabelBrush = new SolidColorBrush(Color.Parse("#363A45"), oneDp);
        _shiftDashedPen = new Pen(new SolidColorBrush(Color.Parse("#444444"), oneDp), oneDp) { DashStyle = DashStyle.Dash };
        _shiftMarkerBrush = new SolidColorBrush(Color.Parse("#777777"), oneDp);
        _shiftMarkerActiveBrush = new SolidColorBrush(Color.Parse("#FFFFFF"), oneDp);
        _bidLineBrush = new SolidColorBrush(Color.Parse("#778899"), oneDp);
        // The bid and ask pens wrap the same brush instances that are stored in the brush fields
        // beside them.
        _bidLinePen = new Pen(_bidLineBrush, oneDp);
        _askLineBrush = new SolidColorBrush(Color.Parse("#FF0000"), oneDp);
        _askLinePen = new Pen(_askLineBrush, oneDp);
        _darvasTopBrush = new SolidColorBrush(Color.Parse("#2196F3"), oneDp);
        _darvasBottomBrush = new SolidColorBrush(Color.Parse("#FF9800"), oneDp);
        _darvasFillBrush = new SolidColorBrush(Color.FromArgb(30, 33, 150, 243), oneDp);
        _darvasTopPen = new Pen(_darvasTopBrush, 2.0) { DashStyle = DashStyle.Dash };
        _darvasBottomPen = new Pen(_darvasBottomBrush, 2.0) { DashStyle = DashStyle.Dash };
        _darvasBorderPen = new Pen(_darvasTopBrush, oneDp);
    }

    /// <summary>
    /// Grid lines are spaced GridCellPx apart, starting one cell in from the top and left, so no
    /// line lands on the chart's own top or left edge. A tick under the bottom edge is drawn for
    /// each vertical grid position even when ShowGrid is false. Price ticks to the right of the
    /// chart follow the nice price step, not the cell spacing.
    /// </summary>
    private void DrawGrid(DrawingContext context, Rect chartRect, ChartTheme theme)
    {
        // Without _gridPen nothing is drawn at all, not even the tick marks that ignore ShowGrid.
        if (_gridPen is null)
        {
            return;
        }

        if (_gridTickPen is null)
        {
            InitializeCachedRenderResources();
        }

        var tickPen = _gridTickPen!;
        // GridCellPx must be positive: both loops below advance by it and would never end
        // otherwise.
        var cellPx = GridCellPx;

        // The loop stops strictly before Bottom. With Top 0, Bottom 100 and a 40 px cell, lines
        // land at 40 and 80.
        for (var y = chartRect.Top + cellPx; y < chartRect.Bottom; y += cellPx)
        {
            if (ShowGrid)
            {
                context.DrawLine(_gridPen, new Point(chartRect.Left, y), new Point(chartRect.Right, y));
            }
        }

        // Time grid with tick marks
        for (var x = chartRect.Left + cellPx; x < chartRect.Right; x += cellPx)
        {
            if (ShowGrid)
            {
                context.DrawLine(_gridPen, new Point(x, chartRect.Top), new Point(x, chartRect.Bottom));
            }

            // A 4 px tick hangs below the chart's bottom edge into the time scale area.
            context.DrawLine(tickPen, new Point(x, chartRect.Bottom), new Point(x, chartRect.Bottom + 4));
        }

        // Price tick marks with nice rounded steps
        var step = CalculateNicePriceStep(_viewport.PriceRange, chartRect.Height);

        // Rounds the minimum price up to the first multiple of step. For example, min 101.3 with
        // step 0.5 gives 101.5, then ticks fall at 102.0, 102.5 and so on, up to MaxPrice
        // inclusive.
        var startPrice = Math.Ceiling(_viewport.MinPrice / step) * step;
        for (var price = startPrice; price <= _viewport.MaxPrice; price += step)
        {
            var y = _viewport.PriceToY(price, chartRect.Height);
            // Only prices whose y falls inside the chart's vertical span get a tick.
            if (y >= chartRect.Top && y <= chartRect.Bottom)
            {
                context.DrawLine(tickPen, new Point(chartRect.Right, y), new Point(chartRect.Right + 4, y));
            }
        }
    }

    /// <summary>
    /// Picks the drawing style from SeriesType and hands it the list from GetStyledCandles; all
    /// indices below refer to that list. Candle, StockHLC, Indicator and any unlisted type all go
    /// through DrawCandlestickChart.
    /// </summary>
    private void DrawCandles(DrawingContext context, Rect chartRect, ChartTheme theme)
    {
        if (Candles.Count == 0)
        {
            return;
        }

        // These three pens are the ones the candle and bar styles stroke with. The fill brushes
        // are not checked here, although DrawCandlestickChart dereferences them.
        if (_wickPen is null || _bullishPen is null || _bearishPen is null)
        {
            return;
        }

        var styledCandles = GetStyledCandles();

        switch (SeriesType)
        {
            case SeriesType.Line:
                DrawLineChart(context, chartRect, theme, styledCandles);
                break;
            case SeriesType.Area:
                DrawAreaChart(context, chartRect, theme, styledCandles);
                break;
            case SeriesType.Bar:
                DrawBarChart(context, chartRect, theme, styledCandles);
                break;
            case SeriesType.Candle:
            case SeriesType.StockHLC:
            case SeriesType.Indicator:
            default:
                DrawCandlestickChart(context, chartRect, theme, styledCandles);
                break;
        }
    }

    /// <summary>
    /// Each candle gets a wick and a body 60% as wide as BarSpacing. For example, a spacing of 10
    /// gives a body 6 px wide, centred on the candle's x from IndexToX.
    /// </summary>
    private void DrawCandlestickChart(DrawingContext context, Rect chartRect, ChartTheme theme, IReadOnlyList<Candle> candles)
    {
        var startIndex = Math.Max(0, _viewport.StartIndex);
        // The viewport's index range can run past the data, so the end index is capped at the list
        // length.
        var endIndex = Math.Min(candles.Count, _viewport.EndIndex);
        var bodyWidth = _viewport.BarSpacing * 0.6;
        var halfBodyWidth = bodyWidth / 2;
        if (halfBodyWidth < 1)
        {
            halfBodyWidth = 1;
        }

        var wickPen = _wickPen!;
        var bullishFillBrush = _bullishFillBrush!;
        var bearishFillBrush = _bearishFillBrush!;
        var bullishPen = _bullishPen!;
        var bearishPen = _bearishPen!;

        for (var index = startIndex; index < endIndex; index++)
        {
            var candle = candles[index];
            var x = _viewport.IndexToX(index, chartRect.Width, theme.YScaleWidth);

            var openY = _viewport.PriceToY(candle.Open, chartRect.Height);
            var closeY = _viewport.PriceToY(candle.Close, chartRect.Height);
            var highY = _viewport.PriceToY(candle.High, chartRect.Height);
            var lowY = _viewport.PriceToY(candle.Low, chartRect.Height);

            // A candle with equal open and close counts as bullish.
            var isBullish = candle.Close >= candle.Open;
            var bodyTop = Math.Min(openY, closeY);
            var bodyBottom = Math.Max(openY, closeY);

            // Screen y grows downward, so a high above the body has a smaller y. The wick is drawn
            // only where it extends past the body.
            if (highY < bodyTop)
            {
                context.DrawLine(wickPen, new Point(x, highY), new Point(x, bodyTop));
            }

            if (lowY > bodyBottom)
            {
                context.DrawLine(wickPen, new Point(x, bodyBottom), new Point(x, lowY));
            }

            var bodyHeight = bodyBottom - bodyTop;
            // Bodies are given at least 2 px so flat candles stay visible. A bullish body grows
            // down from its top, and a bearish one grows up from its bottom. For example, open
            // equal to close at y 50 gives a bullish body from 50 to 52.
            if (bodyHeight < 2)
            {
                bodyHeight = 2;
                if (isBullish)
                {
                    bodyBottom = bodyTop + 2;
                }
                else
                {
                    bodyTop = bodyBottom - 2;
                }
            }

            var bodyRect = new Rect(x - halfBodyWidth, bodyTop, bodyWidth, bodyHeight);
            if (isBullish)
            {
                context.DrawRectangle(bullishFillBrush, bullishPen, bodyRect);
            }
            else
            {
                context.DrawRectangle(bearishFillBrush, bearishPen, bodyRect);
            }
        }
    }

    /// <summary>
    /// Draws OHLC bars: a vertical line from high to low, an open tick to the left and a close tick
    /// to the right, all stroked with the bullish or bearish pen. Tick length is 30% of the spacing
    /// with a 2 px floor, so a spacing of 10 gives 3 and a spacing of 4 gives 2.
    /// </summary>
    private void DrawBarChart(DrawingContext context, Rect chartRect, ChartTheme theme, IReadOnlyList<Candle> candles)
    {
        var startIndex = Math.Max(0, _viewport.StartIndex);
        var endIndex = Math.Min(candles.Count, _viewport.EndIndex);
        var barWidth = _viewport.BarSpacing;
        var halfTick = Math.Max(2, barWidth * 0.3);

        var bullishPen = _bullishPen!;
        var bearishPen = _bearishPen!;

        for (var index = startIndex; index < endIndex; index++)
        {
            var candle = candles[index];
            var x = _viewport.IndexToX(index, chartRect.Width, theme.YScaleWidth);

            var openY = _viewport.PriceToY(candle.Open, chartRect.Height);
            var closeY = _viewport.PriceToY(candle.Close, chartRect.Height);
            var highY = _viewport.PriceToY(candle.High, chartRect.Height);
            var lowY = _viewport.PriceToY(candle.Low, chartRect.Height);

            var brush = candle.Close >= candle.Open ? bullishPen : bearishPen;

            context.DrawLine(brush, new Point(x, highY), new Point(x, lowY));
            context.DrawLine(brush, new Point(x - halfTick, openY), new Point(x, openY));
            context.DrawLine(brush, new Point(x, closeY), new Point(x + halfTick, closeY));
        }
    }

    /// <summary>
    /// Joins close prices across the visible range with a 1.5 px line built from _bullishBrush. At
    /// least two visible candles are needed to form a segment.
    /// </summary>
    private void DrawLineChart(DrawingContext context, Rect chartRect, ChartTheme theme, IReadOnlyList<Candle> candles)
    {
        var startIndex = Math.Max(0, _viewport.StartIndex);
        var endIndex = Math.Min(candles.Count, _viewport.EndIndex);

        if (endIndex - startIndex < 2)
        {
            return;
        }

        var points = new List<Point>(endIndex - startIndex);
        for (var index = startIndex; index < endIndex; index++)
        {
            var candle = candles[index];
            var x = _viewport.IndexToX(index, chartRect.Width, theme.YScaleWidth);
            var y = _viewport.PriceToY(candle.Close, chartRect.Height);
            points.Add(new Point(x, y));
        }

        if (points.Count < 2)
        {
            return;
        }

        var pen = new Pen(_bullishBrush, 1.5);
        var geometry = new StreamGeometry();
        using (var gctx = geometry.Open())
        {
            // Passing false for isFilled makes this a stroke-only figure that is left open.
            gctx.BeginFigure(points[0], false);
            for (var i = 1; i < points.Count; i++)
            {
                gctx.LineTo(points[i]);
            }
        }

        context.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Draws the same close-price line as DrawLineChart, then fills the area beneath it. The fill
    /// colour comes from the ChartTheme property, falling back to ChartTheme.Dark when that is
    /// null, rather than from the theme argument.
    /// </summary>
    private void DrawAreaChart(DrawingContext context, Rect chartRect, ChartTheme theme, IReadOnlyList<Candle> candles)
    {
        var startIndex = Math.Max(0, _viewport.StartIndex);
        var endIndex = Math.Min(candles.Count, _viewport.EndIndex);

        if (endIndex - startIndex < 2)
        {
            return;
        }

        var points = new List<Point>(endIndex - startIndex);
        for (var index = startIndex; index < endIndex; index++)
        {
            var candle = candles[index];
            var x = _viewport.IndexToX(index, chartRect.Width, theme.YScaleWidth);
            var y = _viewport.PriceToY(candle.Close, chartRect.Height);
            points.Add(new Point(x, y));
        }

        if (points.Count < 2)
        {
            return;
        }

        // Line
        var pen = new Pen(_bullishBrush, 1.5);
        var geometry = new StreamGeometry();
        using (var gctx = geometry.Open())
        {
            gctx.BeginFigure(points[0], false);
            for (var i = 1; i < points.Count; i++)
            {
                gctx.LineTo(points[i]);
            }
        }
        context.DrawGeometry(null, pen, geometry);

        // Fill
        var fillColor = (ChartTheme ?? ChartTheme.Dark).BullishColor;
        // An alpha of 50 out of 255 gives a fill of roughly 20% opacity, so grid lines show
        // through.
        var fillBrush = new SolidColorBrush(Color.FromArgb(50, fillColor.R, fillColor.G, fillColor.B));

        var fillGeometry = new StreamGeometry();
        using (var gctx = fillGeometry.Open())
        {
            // The fill polygon starts on the chart's bottom edge directly below the first point.
            // It rises to the first point, follows the line, then drops to the bottom below the
            // last point.
            gctx.BeginFigure(new Point(points[0].X, chartRect.Bottom), true);
            gctx.LineTo(points[0]);
            for (var i = 1; i < points.Count; i++)
            {
                gctx.LineTo(points[i]);
            }
            gctx.LineTo(new Point(points[points.Count - 1].X, chartRect.Bottom));
            // Closing the figure adds the bottom edge back to the starting corner, which completes
            // the filled shape.
            gctx.EndFigure(true);
        }
        context.DrawGeometry(fillBrush, null, fillGeometry);
    }

    /// <summary>
    /// Draws price labels at multiples of the nice step. Each label is right-aligned against
    /// YScaleRightPadding and vertically centred on its price's y. PriceToY receives the scale's
    /// height, so labels line up with the grid ticks when the scale and the chart are equally tall.
    /// </summary>
    private void DrawYScale(DrawingContext context, Rect scaleRect, ChartTheme theme)
    {
        if (_scaleBrush is null)
        {
            return;
        }

        // A collapsed scale area has no room for labels, so it is skipped before any background is
        // painted.
        if (scaleRect.Width <= 0 || scaleRect.Height <= 0)
        {
            return;
        }

        // Background
        context.DrawRectangle(_yScaleBgBrush, null, scaleRect);

        var textBrush = _scaleBrush;
        var step = CalculateNicePriceStep(_viewport.PriceRange, scaleRect.Height);

        var startPrice = Math.Ceiling(_viewport.MinPrice / step) * step;
        // A non-positive effective font size means none was set, so the fallback is 11.
        var fontSize = _effPriceFontSize > 0 ? _effPriceFontSize : 11;

        // Clip to scale area so labels near edges don't overflow
        using (context.PushClip(scaleRect))
        {
            for (var price = startPrice; price <= _viewport.MaxPrice; price += step)
            {
                var y = _viewport.PriceToY(price, scaleRect.Height);
                // Keeps labels 6 px inside the edges so their half-height above and below y is not
                // cut off by the clip.
                if (y >= scaleRect.Top + 6 && y <= scaleRect.Height - 6)
                {
                    var text = new FormattedText(
                        FormatPrice(price),
                        global::System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        _manropeTypeface,
                        fontSize,
                        textBrush);

                    // With Right 500 and a label 40 px wide, the label starts at 460 minus the
                    // padding. It is pushed back to Left + 2 if it would start further left.
                    var x = scaleRect.Right - text.Width - YScaleRightPadding;
                    // Keep the label from starting left of the scale area
                    if (x < scaleRect.Left + 2)
                    {
                        x = scaleRect.Left + 2;
                    }
                    context.DrawText(text, new Point(x, y - text.Height / 2));
                }
            }
        }
    }

    /// <summary>
    /// Labels only candles whose local time falls on a boundary of the label interval. Each label
    /// is centred under its candle, and a label closer than minLabelSpacing to the previous drawn
    /// one is skipped. Times come from Candles directly, not from the styled list.
    /// </summary>
    private void DrawXScale(DrawingContext context, Rect scaleRect, ChartTheme theme)
    {
        if (!ShowXAxis)
        {
            return;
        }

        if (_scaleBrush is null || Candles.Count == 0)
        {
            return;
        }

        // Background
        context.DrawRectangle(_xScaleBgBrush, null, scaleRect);

        var textBrush = _scaleBrush;
        var fontSize = _effTimeFontSize > 0 ? _effTimeFontSize : 11;

        var startIndex = Math.Max(0, _viewport.StartIndex);
        var endIndex = Math.Min(Candles.Count, _viewport.EndIndex);

        var intervalMinutes = GetLabelIntervalMinutes(Interval, scaleRect.Width);
        var format = GetTimeFormat(Interval);

        // Narrow scales drop the date part to make room. For example, an "1h" chart with a scale
        // 200 px wide shows "HH:mm" only.
        if (scaleRect.Width < 240 && format == "dd MMM HH:mm")
        {
            format = "HH:mm";
        }

        if (scaleRect.Width < 180 && format == "dd MMM yyyy")
        {
            format = "dd MMM";
        }

        // Minimum spacing proportional to font size -- prevents overlap at small clusters
        var minLabelSpacing = Math.Max(40.0, fontSize * 6.5);
        // Starting at MinValue makes the spacing test pass for the first boundary found.
        var lastLabelX = double.MinValue;

        // Indices past the end of the cached local times fall back to converting the candle's
        // Unix-millisecond time on the spot.
        EnsureLocalTimeCache();

        for (var index = startIndex; index < endIndex; index++)
        {
            var dt = index < _localTimeCache.Length ? _localTimeCache[index] : DateTimeOffset.FromUnixTimeMilliseconds(Candles[index].Time).LocalDateTime;
            if (!IsTimeBoundary(dt, intervalMinutes))
            {
                continue;
            }

            var x = _viewport.IndexToX(index, scaleRect.Width, theme.YScaleWidth);
            // Boundaries whose x falls outside the scale's width are skipped. They do not count
            // toward label spacing.
            if (x < 0 || x > scaleRect.Width)
            {
                continue;
            }

            // Collision avoidance: skip label if too close to previous one
            if (x - lastLabelX < minLabelSpacing)
            {
                continue;
            }

            // Invariant culture keeps month names independent of the user's locale. Price labels,
            // by contrast, use the current culture.
            var text = new FormattedText(
                dt.ToString(format),
                global::System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                _manropeTypeface,
                fontSize,
                textBrush);

            context.DrawText(text, new Point(x - text.Width / 2, scaleRect.Top + (scaleRect.Height - text.Height) / 2));
            lastLabelX = x;
        }
    }

    /// <summary>
    /// Maps the interval code to the spacing between time labels in minutes; any code not listed
    /// gets 30.
    /// </summary>
    private static int GetLabelIntervalMinutes(string interval, double chartWidth)
    {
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
    /// Intervals of one day and longer show the year instead of the time of day. Unlisted codes get
    /// the intraday format.
    /// </summary>
    private static string GetTimeFormat(string interval)
    {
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
    /// Decides whether a local time starts a new label period. An interval of 1440 or more is
    /// answered by the first check, which requires midnight. Shorter intervals test minutes since
    /// midnight: with 60, 14:00 gives 840 % 60 = 0 and qualifies, while 10:30 gives 630 % 60 = 30
    /// and does not.
    /// </summary>
    private static bool IsTimeBoundary(DateTime dt, int intervalMinutes)
    {
        if (intervalMinutes >= 1440)
        {
            // Daily or above: beginning of each day (midnight)
            return dt.Hour == 0 && dt.Minute == 0;
        }

        if (intervalMinutes >= 10080)
        {
            // Weekly or above: Monday midnight
            return dt.DayOfWeek == DayOfWeek.Monday && dt.Hour == 0;
        }

        // For sub-day intervals: check if it aligns with the interval
        return (dt.Hour * 60 + dt.Minute) % intervalMinutes == 0;
    }

    /// <summary>
    /// Draws the borders between the chart and its scales along the bottom and right edges. It
    /// relies on _scaleSeparatorPen, which InitializeCachedRenderResources creates.
    /// </summary>
    private void DrawScaleSeparators(DrawingContext context, Rect chartRect)
    {
        context.DrawLine(
            _scaleSeparatorPen,
            new Point(chartRect.Left, chartRect.Bottom),
            new Point(chartRect.Right, chartRect.Bottom));
        context.DrawLine(
            _scaleSeparatorPen,
            new Point(chartRect.Right, chartRect.Bottom),
            new Point(chartRect.Right, chartRect.Top));
    }

    /// <summary>
    /// Draws a vertical line at the hovered candle and a horizontal line at CrosshairPrice. It then
    /// adds a price label box in the Y scale just right of the chart and a time label box just
    /// below it. A negative _crosshairIndex means nothing is hovered.
    /// </summary>
    private void DrawCrosshair(DrawingContext context, Rect chartRect, ChartTheme theme)
    {
        if (_crosshairPen is null || _crosshairIndex < 0)
        {
            return;
        }

        var x = _viewport.IndexToX(_crosshairIndex, chartRect.Width, theme.YScaleWidth);
        var y = _viewport.PriceToY(CrosshairPrice, chartRect.Height);

        // Crosshair lines
        context.DrawLine(_crosshairPen, new Point(x, chartRect.Top), new Point(x, chartRect.Bottom));
        context.DrawLine(_crosshairPen, new Point(chartRect.Left, y), new Point(chartRect.Right, y));

        var crosshairLabelBrush = _crosshairLabelBrush;

        // Price label on Y-axis
        var crosshairFontSize = _effCrosshairFontSize > 0 ? _effCrosshairFontSize : 9;

        var label = FormatPrice(CrosshairPrice);
        var labelText = new FormattedText(
            label,
            global::System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            _manropeTypeface,
            crosshairFontSize,
            Brushes.White);

        // Each size falls back from the effective value to the theme value, then to a fixed
        // default (52 wide, 16 high), whenever the earlier value is not positive.
        var scaleWidth = _effYScaleWidth > 0 ? _effYScaleWidth : theme.YScaleWidth > 0 ? theme.YScaleWidth : 52;
        var scaleHeight = _effXScaleHeight > 0 ? _effXScaleHeight : theme.XScaleHeight > 0 ? theme.XScaleHeight : 16;

        var labelRectWidth = Math.Min(scaleWidth, Math.Max(labelText.Width + 6, scaleWidth));
        var labelRectHeight = Math.Max(scaleHeight, labelText.Height + 4);
        var labelRectX = chartRect.Right;
        // The price box is centred on y but kept inside the chart's vertical span. For a chart
        // from 0 to 400 with a 16 px box and y 395, the result is min(387, 384) = 384.
        var labelRectY = Math.Max(chartRect.Top, Math.Min(y - labelRectHeight / 2, chartRect.Bottom - labelRectHeight));

        var labelRect = new Rect(labelRectX, labelRectY, labelRectWidth, labelRectHeight);
        context.DrawRectangle(crosshairLabelBrush, null, labelRect, 2, 2);
        context.DrawText(labelText, new Point(
            labelRect.Left + (labelRect.Width - labelText.Width) / 2,
            labelRect.Top + (labelRect.Height - labelText.Height) / 2));

        // Time label on X-axis
        if (_crosshairIndex >= 0 && _crosshairIndex < Candles.Count)
        {
            var candle = Candles[_crosshairIndex];
            var timeLabel = FormatTime(candle.Time);
            var timeLabelText = new FormattedText(
                timeLabel,
                global::System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                _manropeTypeface,
                crosshairFontSize,
                Brushes.White);

            // The time box is at least 48 px wide, with 6 px of padding on each side of the text.
            var timeRectWidth = Math.Max(48, timeLabelText.Width + 12);
            var timeRectHeight = Math.Max(scaleHeight, timeLabelText.Height + 4);
            // Centres the time box on x, then clamps it so it neither starts left of the chart nor
            // ends past its right edge.
            var timeRectX = Math.Max(chartRect.Left, Math.Min(x - timeRectWidth / 2, chartRect.Right - timeRectWidth));
            var timeRectY = chartRect.Bottom;

            var timeRect = new Rect(timeRectX, timeRectY, timeRectWidth, timeRectHeight);
            context.DrawRectangle(crosshairLabelBrush, null, timeRect, 2, 2);
            context.DrawText(timeLabelText, new Point(
                timeRect.Left + (timeRect.Width - timeLabelText.Width) / 2,
                timeRect.Top + (timeRect.Height - timeLabelText.Height) / 2));
        }
    }

    /// <summary>
    /// Draws crosshair lines at the measurement's end point and a dashed line from start to end. It
    /// marks the start with a dot and places a box that shows the end price, bar count, points and
    /// percent change. Both indices must be non-negative for anything to be drawn.
    /// </summary>
    private void DrawCrosshairMeasurement(DrawingContext context, Rect chartRect, ChartTheme theme)
    {
        if (_measureStartIndex < 0 || _measureEndIndex < 0)
        {
            return;
        }

        if (_crosshairPen is null)
        {
            return;
        }

        var x1 = _viewport.IndexToX(_measureStartIndex, chartRect.Width, theme.YScaleWidth);
        var y1 = _viewport.PriceToY(_measureStartPrice, chartRect.Height);
        var x2 = _viewport.IndexToX(_measureEndIndex, chartRect.Width, theme.YScaleWidth);
        var y2 = _viewport.PriceToY(_measureEndPrice, chartRect.Height);

        var crosshairPen = _crosshairPen;

        // Crosshair at measurement endpoint
        context.DrawLine(crosshairPen, new Point(x2, chartRect.Top), new Point(x2, chartRect.Bottom));
        context.DrawLine(crosshairPen, new Point(chartRect.Left, y2), new Point(chartRect.Right, y2));

        // Measurement line
        var measurePen = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255), 1);
        var measurePenObj = new Pen(measurePen, 1) { DashStyle = DashStyle.Dash };
        context.DrawLine(measurePenObj, new Point(x1, y1), new Point(x2, y2));

        // Start marker
        context.DrawEllipse(measurePen, null, new Point(x1, y1), 3, 3);

        // Measurement info
        var barsCount = Math.Abs(_measureEndIndex - _measureStartIndex);
        var priceDiff = _measureEndPrice - _measureStartPrice;
        // Points scale the absolute price change by the symbol's digits, so a move of 0.00123 on
        // EURUSD (5) gives 123 points and a move of 0.150 on USDJPY (3) gives 150.
        var points = (int)Math.Round(Math.Abs(priceDiff) * Math.Pow(10, PriceDigits));
        // The change is taken relative to the start price and shown as an absolute value to one
        // decimal. A start of 100 and an end of 103 gives 3.0. A zero start price yields 0 instead
        // of dividing by zero.
        var percent = _measureStartPrice != 0 ? priceDiff / _measureStartPrice * 100 : 0;

        var priceText = FormatPrice(_measureEndPrice);
        // Invariant culture keeps a dot as the decimal separator in the percent figure.
        var infoText = new FormattedText(
            $"Price {priceText}  bars {barsCount}  Points {points}  - %{Math.Abs(percent):F1}",
            global::System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            _manropeTypeface,
            11,
            Brushes.White);

        var boxPadding = 6.0;
        var boxWidth = infoText.Width + boxPadding * 2;
        var boxHeight = infoText.Height + boxPadding;

        // The box sits up and to the right of the end point. It moves to the left side if it would
        // overflow the right edge and below the point if it would pass the top. Finally it is
        // pinned 4 px inside the left edge if it still starts outside.
        var boxX = x2 + 12;
        var boxY = y2 - boxHeight - 8;

        // Keep within chart bounds
        if (boxX + boxWidth > chartRect.Right)
        {
            boxX = x2 - boxWidth - 12;
        }
        if (boxY < chartRect.Top)
        {
            boxY = y2 + 8;
        }
        if (boxX < chartRect.Left)
        {
            boxX = chartRect.Left + 4;
        }

        var boxBrush = new SolidColorBrush(Color.FromArgb(40, 40, 44, 52), 1);
        var boxRect = new Rect(boxX, boxY, boxWidth, boxHeight);
        context.DrawRectangle(boxBrush, null, boxRect, 4, 4);
        context.DrawText(infoText, new Point(boxX + boxPadding, boxY + boxPadding / 2));
    }

}
