/*
 * Draws the chart overlays: trade-history markers, tick-volume bars, Darvas boxes, and position
 * lines with a drag preview and hover tooltip. It also maps a time to a candle index. Each drawing
 * method clamps to the viewport's StartIndex/EndIndex (capped at Candles.Count) and converts with
 * _viewport.IndexToX and PriceToY. Darvas boxes are computed by GetDarvasBoxes, cached by candle
 * count, and read by DrawDarvasBoxes. That method's binary search needs the boxes in scan order,
 * with non-decreasing start and end. Position lines are copied under _positionLinesLock before
 * drawing, so the lock is not held while rendering.
 */
using Avalonia;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart;

public partial class StockChart
{
    /// <summary>
    /// Draw trade history markers on the chart
    /// </summary>
    private void DrawTradeHistory(DrawingContext context, Rect chartRect)
    {
        if (_tradeHistoryItems.Count == 0 || Candles.Count == 0)
            return;

        // The theme supplies YScaleWidth, which IndexToX needs. Without a set theme, the Dark
        // theme's value is used.
        var theme = ChartTheme ?? ChartTheme.Dark;
        int visibleStart = Math.Max(0, _viewport.StartIndex);
        int visibleEnd = Math.Min(Candles.Count, _viewport.EndIndex);

        // Colors
        var buyColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#2196F3"));
        var sellColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#EF5350"));
        var dashedPen = new Pen(sellColor, 1) { DashStyle = new Avalonia.Media.DashStyle(new double[] { 4, 3 }, 0) };
        var solidPen = new Pen(sellColor, 1.5);

        // Marker size follows bar spacing but stays at least 5 px and at most 10 px.
        // For example, a spacing of 8 gives 4, so 5 is used.
        double markerSize = Math.Max(5, Math.Min(10, _viewport.BarSpacing * 0.5));

        foreach (var item in _tradeHistoryItems)
        {
            if (item.IsOpenPosition)
            {
                // Open position: triangle marker at the open candle
                if (item.OpenCandleIndex < visibleStart || item.OpenCandleIndex > visibleEnd)
                    continue;

                // An open position has only an entry, so it gets a single triangle with its apex
                // at the open price.
                double x = _viewport.IndexToX(item.OpenCandleIndex, chartRect.Width, theme.YScaleWidth);
                double y = _viewport.PriceToY(item.OpenPrice, chartRect.Height);

                // Triangle: Buy=up (blue), Sell=down (red)
                IBrush fill;
                double y1, y2;
                if (item.IsBuy)
                {
                    fill = buyColor;
                    y1 = y; y2 = y + markerSize;  // Up-pointing triangle below price
                }
                else
                {
                    fill = sellColor;
                    y1 = y; y2 = y - markerSize;  // Down-pointing triangle above price
                }
                // Triangle with its apex at (x, y1) and a base 1.2 × markerSize wide at y2. For
                // markerSize 10 the base runs from x−6 to x+6.
                var geom = new StreamGeometry();
                using (var ctx2 = geom.Open())
                {
                    ctx2.BeginFigure(new Point(x, y1), true);
                    ctx2.LineTo(new Point(x - markerSize * 0.6, y2));
                    ctx2.LineTo(new Point(x + markerSize * 0.6, y2));
                    ctx2.EndFigure(true);
                }
                context.DrawGeometry(fill, null, geom);
                // Open positions get no close marker or connecting line.
                continue;
            }

            // History trade: draw open marker, horizontal line, close marker
            bool showOpen = item.OpenCandleIndex >= visibleStart || item.CloseCandleIndex >= visibleStart;
            bool showClose = item.OpenCandleIndex <= visibleEnd || item.CloseCandleIndex <= visibleEnd;

            if (!showOpen || !showClose)
                continue;

            double openX = _viewport.IndexToX(item.OpenCandleIndex, chartRect.Width, theme.YScaleWidth);
            double openY = _viewport.PriceToY(item.OpenPrice, chartRect.Height);
            // Close coordinates are computed even when the close candle is off-screen, because the
            // connecting line still needs both ends.
            double closeX = _viewport.IndexToX(item.CloseCandleIndex, chartRect.Width, theme.YScaleWidth);
            double closeY = _viewport.PriceToY(item.ClosePrice, chartRect.Height);

            // Triangle markers: Buy=up triangle at open@below, down triangle at close@above
            //                    Sell=down triangle at open@above, up triangle at close@below
            IBrush entryFill, exitFill;
            double entryPt1, entryPt2, exitPt1, exitPt2;
            if (item.IsBuy)
            {
                entryFill = buyColor; exitFill = sellColor;
                entryPt1 = openY; entryPt2 = openY + markerSize; // Up-pointing below price
                exitPt1 = closeY; exitPt2 = closeY - markerSize; // Down-pointing above price
            }
            else
            {
                entryFill = sellColor; exitFill = buyColor;
                entryPt1 = openY; entryPt2 = openY - markerSize; // Down-pointing above price
                exitPt1 = closeY; exitPt2 = closeY + markerSize; // Up-pointing below price
            }

            // Open triangle
            if (item.OpenCandleIndex >= visibleStart && item.OpenCandleIndex <= visibleEnd)
            {
                var geom = new StreamGeometry();
                using (var ctx2 = geom.Open())
                {
                    ctx2.BeginFigure(new Point(openX, entryPt1), true);
                    ctx2.LineTo(new Point(openX - markerSize * 0.6, entryPt2));
                    ctx2.LineTo(new Point(openX + markerSize * 0.6, entryPt2));
                    ctx2.EndFigure(true);
                }
                context.DrawGeometry(entryFill, null, geom);
            }

            // Close triangle
            if (item.CloseCandleIndex >= visibleStart && item.CloseCandleIndex <= visibleEnd)
            {
                var geom = new StreamGeometry();
                using (var ctx2 = geom.Open())
                {
                    ctx2.BeginFigure(new Point(closeX, exitPt1), true);
                    ctx2.LineTo(new Point(closeX - markerSize * 0.6, exitPt2));
                    ctx2.LineTo(new Point(closeX + markerSize * 0.6, exitPt2));
                    ctx2.EndFigure(true);
                }
                context.DrawGeometry(exitFill, null, geom);
            }

            // Line connecting open and close prices
            var linePen = item.PositionTicket.IsValid ? solidPen : dashedPen;
            // The line joins the two triangle apexes, which sit at the open and close prices. It
            // is solid when PositionTicket.IsValid and dashed otherwise.
            context.DrawLine(linePen, new Point(openX, entryPt1), new Point(closeX, exitPt1));
        }
    }

    /// <summary>
    /// Binary search for the candle index whose time matches or is the closest before dateTime.
    /// Returns -1 if chart has no candles.
    /// </summary>
    public int FindCandleIndexByTime(DateTime dateTime)
    {
        // Besides an empty chart, -1 is also returned when dateTime is earlier than the first
        // candle.
        if (Candles.Count == 0) return -1;

        // Convert DateTime to epoch ms (candle Time is epoch ms)
        long targetMs = new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeMilliseconds();

        // Binary search for closest preceding candle
        int lo = 0, hi = Candles.Count - 1, result = -1;
        // The search assumes candles are sorted by ascending Time. result always holds the last
        // index seen whose Time <= targetMs. For times [100, 200, 300] and a target of 250: mid=1
        // gives result=1 and lo=2; mid=2 is too late, so hi=1 and the loop ends, returning 1.
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            long midTime = Candles[mid].Time;
            if (midTime <= targetMs)
            {
                result = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return result;
    }

    /// <summary>
    /// Draw tick volume bars at the bottom of the chart area
    /// </summary>
    private void DrawTickVolumes(DrawingContext context, Rect chartRect, ChartTheme theme)
    {
        if (Candles.Count == 0) return;

        int visibleStart = Math.Max(0, _viewport.StartIndex);
        int visibleEnd = Math.Min(Candles.Count, _viewport.EndIndex);
        // An empty or inverted visible range draws nothing.
        if (visibleEnd <= visibleStart) return;

        // Find max volume in visible range
        double maxVolume = 0;
        bool hasVolume = false;
        // One pass finds the largest visible volume and whether any visible candle has positive
        // volume.
        for (int i = visibleStart; i < visibleEnd; i++)
        {
            double vol = Candles[i].Volume;
            if (vol > 0) hasVolume = true;
            if (vol > maxVolume) maxVolume = vol;
        }

        // If no volume data, use range (high - low) as proxy for activity
        if (!hasVolume)
        {
            maxVolume = 0;
            for (int i = visibleStart; i < visibleEnd; i++)
            {
                double range = Candles[i].High - Candles[i].Low;
                if (range > maxVolume) maxVolume = range;
            }
        }

        // If every value is zero, nothing is drawn, which also avoids dividing by zero below.
        if (maxVolume <= 0) return;

        // Volume area occupies bottom 25% of chart rect
        double volumeAreaHeight = chartRect.Height * 0.25;
        double volumeBottom = chartRect.Bottom;
        double barSpacing = _viewport.BarSpacing;
        // Bars are 30% of the bar spacing and at least 1 px wide, centred on the candle. A spacing
        // of 10 gives a 3 px bar from x−1.5 to x+1.5.
        double barWidth = Math.Max(1, barSpacing * 0.3);
        double halfBar = barWidth / 2;

        // Both brushes have alpha 100 of 255, so the bars stay translucent over the candles.
        var bullBrush = new SolidColorBrush(Avalonia.Media.Color.FromArgb(100, 38, 166, 154), 1.0);
        var bearBrush = new SolidColorBrush(Avalonia.Media.Color.FromArgb(100, 239, 83, 80), 1.0);

        for (int i = visibleStart; i < visibleEnd; i++)
        {
            var candle = Candles[i];
            double vol = hasVolume ? candle.Volume : (candle.High - candle.Low);
            if (vol <= 0) continue;

            double x = _viewport.IndexToX(i, chartRect.Width, theme.YScaleWidth);
            // Heights scale linearly to the largest visible value. With volume 50, max 200 and an
            // area of 100 px, the bar is 25 px. Any positive value shows at least 1 px.
            double barHeight = (vol / maxVolume) * volumeAreaHeight;
            if (barHeight < 1) barHeight = 1;

            double y = volumeBottom - barHeight;
            // Colour follows the candle's direction. A candle with Close equal to Open counts as
            // bullish.
            var brush = candle.Close >= candle.Open ? bullBrush : bearBrush;

            var rect = new Rect(x - halfBar, y, barWidth, barHeight);
            context.DrawRectangle(brush, null, rect);
        }
    }

    /// <summary>
    /// Darvas Box detection based on local highs and lows.
    /// Returns boxes as (startIndex, endIndex, top, bottom, isUpBreakout).
    /// </summary>
    private List<(int start, int end, double top, double bottom, bool isUpBreakout)> GetDarvasBoxes()
    {
        // The cache stays valid as long as Candles.Count equals the count it was built from.
        if (_darvasBoxCache != null && _darvasCacheCandleCount == Candles.Count)
            return _darvasBoxCache;

        var boxes = new List<(int start, int end, double top, double bottom, bool isUpBreakout)>();
        // Fewer than 10 candles gives an empty list, which is cached like any other result.
        if (Candles.Count < 10)
        {
            _darvasBoxCache = boxes;
            _darvasCacheCandleCount = Candles.Count;
            return boxes;
        }

        // Find a local top, then track the box until price breaks out above its top or below its bottom.

        double lastBoxTop = 0;
        double lastBoxBottom = double.MaxValue;
        int boxStart = 0;
        bool inBox = false;
        int reversalCounter = 0;

        // Starting at 5 keeps i−5 in range for the lookback below.
        for (int i = 5; i < Candles.Count; i++)
        {
            if (!inBox)
            {
                // Look for a local extreme (simple: i is higher high than previous 5 candles)
                bool isExtreme = true;
                // A candle opens a box only if its High is strictly above each of the previous
                // five Highs. A tie with any of them disqualifies it.
                for (int k = 1; k <= 5; k++)
                {
                    if (Candles[i].High <= Candles[i - k].High)
                    {
                        isExtreme = false;
                        break;
                    }
                }

                if (isExtreme)
                {
                    // The box starts as the extreme candle's own High/Low range.
                    lastBoxTop = Candles[i].High;
                    lastBoxBottom = Candles[i].Low;
                    boxStart = i;
                    inBox = true;
                    reversalCounter = 0;
                }
            }
            else
            {
                // We are inside a potential box. Track price action.
                if (Candles[i].High > lastBoxTop)
                {
                    // Breakout upwards! Confirm the box.
                    boxes.Add((boxStart, i - 1, lastBoxTop, lastBoxBottom, true));

                    // Reset for potential new box
                    lastBoxTop = Candles[i].High;
                    // The breakout candle starts the next box right away and inBox stays true, so
                    // back-to-back breakouts give adjacent boxes.
                    lastBoxBottom = Candles[i].Low;
                    boxStart = i;
                    reversalCounter = 0;
                }
                else if (Candles[i].Low < lastBoxBottom && reversalCounter < 3)
                {
                    // New local low while inside box - reset box bottom and reversal counter
                    lastBoxBottom = Candles[i].Low;
                    // The bottom can only move down while fewer than 3 quiet bars have passed
                    // since the box opened or last changed.
                    reversalCounter = 0;
                }
                else
                {
                    // A bar with a lower low after 3 quiet bars also lands here, raising the
                    // counter to 4 so the check below closes the box.
                    reversalCounter++;
                }

                // If we have a lower low and some reversal duration has passed (e.g. 3 bars), close the box.
                if (Candles[i].Low < lastBoxBottom && reversalCounter >= 3)
                {
                    // A box closed by a downside break still stores true in isUpBreakout. Only the
                    // trailing open box stores false.
                    boxes.Add((boxStart, i, lastBoxTop, lastBoxBottom, true));
                    inBox = false;
                    // Resetting top and bottom sends the scan back to looking for a fresh five-bar
                    // high from the next candle.
                    lastBoxTop = 0;
                    lastBoxBottom = double.MaxValue;
                }
            }
        }

        // A box still open after the last candle is extended to it.
        if (inBox)
        {
            // Current open box
            boxes.Add((boxStart, Candles.Count - 1, lastBoxTop, lastBoxBottom, false));
        }

        _darvasBoxCache = boxes;
        _darvasCacheCandleCount = Candles.Count;
        return boxes;
    }

    /// <summary>
    /// Draw Darvas Box consolidation boxes with breakout labels.
    /// </summary>
    private void DrawDarvasBoxes(DrawingContext context, Rect chartRect)
    {
        // Same threshold as GetDarvasBoxes, so a chart too short for boxes returns before the
        // render resources are touched.
        if (Candles.Count < 10)
            return;

        // Initialize cached resources lazily
        if (_darvasTopPen == null)
            InitializeCachedRenderResources();

        var theme = ChartTheme ?? ChartTheme.Dark;
        int visibleStart = Math.Max(0, _viewport.StartIndex);
        int visibleEnd = Math.Min(Candles.Count, _viewport.EndIndex);

        var boxes = GetDarvasBoxes();
        if (boxes.Count == 0) return;

        // Binary search: skip boxes that end before visible range
        int bStart = 0, bEnd = boxes.Count - 1, startIdx = boxes.Count;
        // Finds the first box whose end is at or after visibleStart. If none qualifies, startIdx
        // stays at boxes.Count and the loop below draws nothing.
        while (bStart <= bEnd)
        {
            int mid = (bStart + bEnd) >> 1;
            if (boxes[mid].end >= visibleStart) { startIdx = mid; bEnd = mid - 1; }
            else bStart = mid + 1;
        }

        // Cached render resources
        var topPen = _darvasTopPen;
        var bottomPen = _darvasBottomPen;
        var borderPen = _darvasBorderPen;
        var fillBrush = _darvasFillBrush;
        var topBrush = _darvasTopBrush;
        var bottomBrush = _darvasBottomBrush;
        // Boxes extend half a bar past their first and last candles so they enclose those candles.
        // A bar spacing of 8 adds 4 px on each side.
        double maxRightEdge = _viewport.BarSpacing * 0.5;
        double textMinWidth = 30.0;

        for (int b = startIdx; b < boxes.Count; b++)
        {
            var box = boxes[b];

            // Boxes are in ascending start order, so once one starts after the view, every later
            // one does too.
            if (box.start > visibleEnd)
                break;

            // Box edges are clamped to the visible indices before conversion, so off-screen parts
            // are not drawn.
            int x1Idx = Math.Max(box.start, visibleStart);
            int x2Idx = Math.Min(box.end, visibleEnd);

            double x1 = _viewport.IndexToX(x1Idx, chartRect.Width, theme.YScaleWidth) - maxRightEdge;
            double x2 = _viewport.IndexToX(x2Idx, chartRect.Width, theme.YScaleWidth) + maxRightEdge;

            double y1 = _viewport.PriceToY(box.top, chartRect.Height);
            double y2 = _viewport.PriceToY(box.bottom, chartRect.Height);

            // Clamp to chart rect visible area
            x1 = Math.Max(x1, chartRect.Left);
            x2 = Math.Min(x2, chartRect.Right);
            y1 = Math.Max(y1, chartRect.Top);
            y2 = Math.Min(y2, chartRect.Bottom);

            // The box is skipped when clamping leaves no width or height, or when the top price
            // maps at or below the bottom price.
            if (x2 <= x1 || y2 <= y1)
                continue;

            var rect = new Rect(x1, y1, x2 - x1, y2 - y1);

            // Draw box fill
            context.DrawRectangle(fillBrush, borderPen, rect);

            // Top segment
            context.DrawLine(topPen, new Point(x1, y1), new Point(x2, y1));

            // Bottom segment
            context.DrawLine(bottomPen, new Point(x1, y2), new Point(x2, y2));

            // Label near left top
            if (x2 - x1 >= textMinWidth && x1 >= chartRect.Left && x1 < chartRect.Right - 60)
            {
                // Format prices
                string topLabel = $"▲ {box.top:F2}";
                string bottomLabel = $"▼ {box.bottom:F2}";

                // Price labels are drawn only when the box is at least 30 px wide and its left
                // edge is more than 60 px from the chart's right edge. Prices show two decimals,
                // so a top of 101.5 reads "▲ 101.50".
                var topFt = new FormattedText(topLabel,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    _manropeTypeface,
                    10,
                    topBrush);
                context.DrawText(topFt, new Point(x1 + 4, y1 + 2));

                var botFt = new FormattedText(bottomLabel,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    _manropeTypeface,
                    10,
                    bottomBrush);
                // The bottom label sits 14 px above the bottom edge so its text stays inside the
                // box.
                context.DrawText(botFt, new Point(x1 + 4, y2 - 14));
            }
        }
    }

    /// <summary>
    /// Draws position entry, SL and TP overlay lines on the chart.
    /// </summary>
    private void DrawPositionLines(DrawingContext context, Rect chartRect, Rect yScaleRect)
    {
        if (!ShowPositionLines)
            return;

        // Lines are copied under the lock, so drawing runs without holding it and later list
        // changes do not affect this pass.
        List<PositionOverlayLine> localLines;
        lock (_positionLinesLock)
        {
            if (_positionLines.Count == 0)
                return;
            localLines = [.. _positionLines];
        }

        // The preview appears only once the drag is activated. It is drawn at the dragged price,
        // while the original line is drawn dimmed below.
        if (_isPositionLineDragging && _draggedPositionLine is not null && _positionLineDragActivated)
        {
            double draggedY = _viewport.PriceToY(_draggedPositionLinePrice, chartRect.Height);
            // Lines are kept up to 10 px past the top and bottom so a line just
            // outside the area still shows.
            if (draggedY >= chartRect.Top - 10 && draggedY <= chartRect.Bottom + 10)
            {
                // There are three label cases: a pending order's entry, an open position's entry
                // being moved, and an SL or TP line.
                bool isPendingEntry = _draggedPositionLine.LineType == PositionOverlayLineType.EntryPrice &&
                                      _draggedPositionLine.IsPendingOrder;
                bool isEntryModification = _draggedPositionLine.LineType == PositionOverlayLineType.EntryPrice &&
                                           !_draggedPositionLine.IsPendingOrder;

                Avalonia.Media.Color draggedColor;
                string draggedLabel;
                if (isPendingEntry)
                {
                    // Pending orders show "→ price" indicating where the order would be triggered
                    draggedColor = Avalonia.Media.Color.Parse(_draggedPositionLine.ColorHex);
                    draggedLabel = $"→ {FormatPrice(_draggedPositionLinePrice)}";
                }
                else if (isEntryModification)
                {
                    // Entry price modification — compute SL/TP profit/loss
                    double deltaPrice = _draggedPositionLinePrice - _draggedPositionLineOriginalPrice;
                    // The direction of the move from the original price decides the label. A buy
                    // moved from 100 to 102 has delta +2 and becomes a green "TP". A sell moved
                    // the same way becomes a red "SL". A delta of 0 counts as "SL".
                    bool isProfit = (_draggedPositionLine.IsBuy && deltaPrice > 0) ||
                                    (!_draggedPositionLine.IsBuy && deltaPrice < 0);
                    draggedColor = isProfit ? Avalonia.Media.Color.Parse("#26A69A") : Avalonia.Media.Color.Parse("#EF5350");
                    draggedLabel = isProfit ? $"TP {FormatPrice(_draggedPositionLinePrice)}" : $"SL {FormatPrice(_draggedPositionLinePrice)}";
                }
                else
                {
                    draggedColor = Avalonia.Media.Color.Parse(_draggedPositionLine.ColorHex);
                    draggedLabel = $"{(_draggedPositionLine.LineType == PositionOverlayLineType.TakeProfit ? "TP" : "SL")} {FormatPrice(_draggedPositionLinePrice)}";
                }

                var draggedPen = new Pen(new SolidColorBrush(draggedColor), 1.2)
                {
                    DashStyle = DashStyle.Dash
                };
                context.DrawLine(draggedPen, new Point(chartRect.Left, draggedY), new Point(chartRect.Right, draggedY));

                var draggedText = new FormattedText(
                    draggedLabel,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    _manropeTypeface, 10, Avalonia.Media.Brushes.White);

                var bgBrush = new SolidColorBrush(draggedColor);
                // The label is 16 px tall and centred on the line, with its right edge 4 px inside
                // the chart. A 40 px text gives a box from Right−52 to Right−4.
                var textRect = new Rect(chartRect.Right - draggedText.Width - 12, draggedY - 8, draggedText.Width + 8, 16);
                context.DrawRectangle(bgBrush, null, textRect, 2, 2);
                context.DrawText(draggedText, new Point(textRect.Left + 4, textRect.Top + (textRect.Height - draggedText.Height) / 2.0));
            }
        }

        foreach (var line in localLines)
        {
            // Only SL/TP lines are dimmed while dragged; the original entry line keeps full
            // opacity. Matching uses both Ticket and LineType.
            bool isBeingDragged = _isPositionLineDragging &&
                                 _draggedPositionLine is not null &&
                                 _positionLineDragActivated &&
                                 line.Ticket == _draggedPositionLine.Ticket &&
                                 line.LineType == _draggedPositionLine.LineType &&
                                 line.LineType != PositionOverlayLineType.EntryPrice;

            double y = _viewport.PriceToY(line.Price, chartRect.Height);

            if (y < chartRect.Top - 10 || y > chartRect.Bottom + 10)
                continue;

            var color = Avalonia.Media.Color.Parse(line.ColorHex);

            double opacity = isBeingDragged ? 0.35 : 1.0;
            var brush = new SolidColorBrush(color, opacity);
            // Entry lines use a thicker pen than SL/TP lines; all use the same dash-dot pattern.
            var dashedPen = line.LineType == PositionOverlayLineType.EntryPrice
                ? new Pen(brush, 0.9) { DashStyle = new Avalonia.Media.DashStyle(new double[] { 12, 3, 4, 3 }, 0) }
                : new Pen(brush, 0.5) { DashStyle = new Avalonia.Media.DashStyle(new double[] { 12, 3, 4, 3 }, 0) };

            context.DrawLine(dashedPen, new Point(chartRect.Left, y), new Point(chartRect.Right, y));

            if (line.LineType == PositionOverlayLineType.EntryPrice)
            {
                var lbl = new FormattedText(line.Label,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    _manropeTypeface, 10, Avalonia.Media.Brushes.White);
                double lx = chartRect.Left + 6;
                // Entry labels sit above the line for buys and below it for sells.
                double ly = line.IsBuy ? y - lbl.Height - 2 : y + 2;
                context.DrawText(lbl, new Point(lx, ly));
            }

            if (line.LineType == PositionOverlayLineType.StopLoss ||
                line.LineType == PositionOverlayLineType.TakeProfit)
            {
                var lbl = new FormattedText(
                    $"{(line.LineType == PositionOverlayLineType.TakeProfit ? "TP" : "SL")} @ {FormatPrice(line.Price)}",
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    _manropeTypeface, 10, new SolidColorBrush(color, 1.0));
                double lx = chartRect.Left + 6;
                // SL/TP labels always sit just above their line.
                double ly = y - lbl.Height - 2;
                context.DrawText(lbl, new Point(lx, ly));
            }
        }

        var hovered = _hoveredPositionLine;
        // Hover tooltips are only for SL and TP lines.
        if (hovered is null || hovered.LineType != PositionOverlayLineType.StopLoss && hovered.LineType != PositionOverlayLineType.TakeProfit)
        {
            return;
        }

        // No tooltip is shown during any drag, activated or not, or when no provider is set.
        if (PositionLineHoverInfoProvider is null || _isPositionLineDragging)
        {
            return;
        }

        string? hoverInfo = null;
        // Exceptions from the provider are swallowed and treated as no text, just like an empty or
        // whitespace result.
        try
        {
            hoverInfo = PositionLineHoverInfoProvider(hovered.Ticket, hovered.LineType, hovered.Price);
        }
        catch
        {
            // ignore provider errors
        }
        if (string.IsNullOrWhiteSpace(hoverInfo))
        {
            return;
        }

        double hoverY = _viewport.PriceToY(hovered.Price, chartRect.Height);
        if (hoverY < chartRect.Top - 10 || hoverY > chartRect.Bottom + 10)
        {
            return;
        }

        var hoverBorderColors = Avalonia.Media.Color.Parse(hovered.ColorHex);

        var hoverText = new FormattedText(
            hoverInfo,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            _manropeTypeface,
            11, Avalonia.Media.Brushes.White);

        double hoverWidth = hoverText.Width + 16;
        double hoverHeight = hoverText.Height + 8;
        // The tooltip is centred on the pointer and kept 2 px inside the chart. If the chart is
        // narrower than the tooltip, it starts at the left edge.
        double hoverX = Math.Max(chartRect.Left + 2, Math.Min(_hoveredPointerPos.X - hoverWidth / 2,
            chartRect.Right - hoverWidth - 2));
        // The tooltip sits 4 px above the line. If that would cross 2 px below the chart top, it
        // moves 4 px below the line instead. With hoverY 20, a height of 24 and a top of 0, 20−28
        // = −8, so it is placed at 24.
        double hoverTopY = hoverY - hoverHeight - 4;
        if (hoverTopY < chartRect.Top + 2)
        {
            hoverTopY = hoverY + 4;
        }

        // The tooltip background uses the line's own colour behind white text.
        var hoverBrush = new SolidColorBrush(hoverBorderColors, 1.0);

        context.DrawRectangle(hoverBrush, null,
            new Rect(hoverX, hoverTopY, hoverWidth, hoverHeight),
            3, 3);
        context.DrawText(hoverText, new Point(hoverX + 8, hoverTopY + 4));
    }
}
