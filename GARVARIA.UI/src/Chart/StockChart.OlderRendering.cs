/*
 * Draws several overlays of the candle chart control: trade-entry and trade-exit markers, a volume
 * histogram, Darvas boxes, and position lines with drag previews and hover tooltips. It also
 * declares the control's styled properties. Every drawing method maps candle indices to X and
 * prices to Y through the shared _viewport, and most limit their work to the visible index range.
 * Darvas boxes are computed once per candle count and cached in fields. Trade items are changed by
 * CompleteLiveTradeExit, which then requests a redraw. Position lines are copied under a lock
 * before they are drawn.
 */
using Avalonia;
using Avalonia.LogicalTree;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart
{
    /// <summary>
    /// منحنی سهام تخصصی با قابلیت نمایش داده های مالی از جمله شمع های ژاپنی
    /// </summary>
    public partial class StockChart : Control
    {
        /// <summary>
        /// Exposes Candles through a read-only list type. The result is the same collection object,
        /// not a copy made here.
        /// </summary>
        private IReadOnlyList<Candle> GetCandlesSnapshot() => Candles;

        /// <summary>
        /// Viewport changes that arrive while _isRendering is set neither invalidate the visual nor
        /// raise ViewportChanged. Otherwise a viewport adjustment made during a render pass would
        /// schedule another render and notify listeners mid-frame.
        /// </summary>
        private void ViewportModel_ViewportChanged(object? sender, EventArgs e)
        {
            if (!_isRendering)
            {
                InvalidateVisual();
                // Listeners receive the new visible index range and price range in one call, after
                // the redraw has been requested.
                ViewportChanged?.Invoke(_viewport.StartIndex, _viewport.EndIndex, _viewport.MinPrice, _viewport.MaxPrice);
            }
        }

        /// <summary>
        /// Draws triangles at trade entries and exits. For closed trades it also draws a line
        /// joining them. Each trade's candle indices and prices are mapped to screen points through
        /// _viewport.
        /// </summary>
        private void DrawTradeHistory(DrawingContext context, Rect chartRect)
        {
            if (_tradeHistoryItems.Count == 0 || Candles.Count == 0)
                return;

            var theme = ChartTheme ?? ChartTheme.Dark;
            // The visible range is clamped to the candle list. Trades whose marker indices fall
            // outside it are skipped, or have only their visible marker drawn.
            int startIdx = Math.Max(0, _viewport.StartIndex);
            int endIdx = Math.Min(Candles.Count, _viewport.EndIndex);

            var buyMarkerBrush = new SolidColorBrush(Color.Parse("#2196F3"), 1.0);
            var sellMarkerBrush = new SolidColorBrush(Color.Parse("#EF5350"), 1.0);
            var closedLinePen = new Avalonia.Media.Pen(sellMarkerBrush, 1.0, new DashStyle(new[] { 4.0, 3.0 }, 0));
            var positionLinePen = new Avalonia.Media.Pen(sellMarkerBrush, 1.5);

            // Half-width is half the bar spacing, held between 5 and 10 px. For example, spacing 8
            // gives 4, which is raised to 5; spacing 30 gives 15, which is cut to 10. Each
            // triangle's base is 1.2 times this value wide.
            double candleHalfWidth = Math.Max(5.0, Math.Min(10.0, _viewport.BarSpacing * 0.5));

            foreach (var item in _tradeHistoryItems)
            {
                // An open position has only an entry, so only one triangle at the open candle is
                // drawn, and only when that candle is in view.
                if (item.IsOpenPosition)
                {
                    if (item.OpenCandleIndex < startIdx || item.OpenCandleIndex > endIdx) continue;

                    var openX = _viewport.IndexToX(item.OpenCandleIndex, chartRect.Width, theme.YScaleWidth);
                    var openY = _viewport.PriceToY(item.OpenPrice, chartRect.Height);

                    var brush = item.IsBuy ? buyMarkerBrush : sellMarkerBrush;
                    double triY = item.IsBuy ? openY : openY;
                    // For a buy, the base lies below the apex, so the triangle points up. For a
                    // sell, the base lies above, so it points down.
                    double baseY = item.IsBuy ? openY + candleHalfWidth : openY - candleHalfWidth;

                    var openTriangle = new StreamGeometry();
                    using (var ctx = openTriangle.Open())
                    {
                        ctx.BeginFigure(new Point(openX, triY), true);
                        ctx.LineTo(new Point(openX - candleHalfWidth * 0.6, baseY));
                        ctx.LineTo(new Point(openX + candleHalfWidth * 0.6, baseY));
                        ctx.EndFigure(true);
                    }
                    context.DrawGeometry(brush, null, openTriangle);
                }
                else
                {
                    // A closed trade is skipped only when both its open and close indices are left
                    // of the view, or both are right of it. A trade that spans the view still gets
                    // its connecting line.
                    if (item.CloseCandleIndex < startIdx && item.OpenCandleIndex < startIdx) continue;
                    if (item.OpenCandleIndex > endIdx && item.CloseCandleIndex > endIdx) continue;

                    var openX = _viewport.IndexToX(item.OpenCandleIndex, chartRect.Width, theme.YScaleWidth);
                    var openY = _viewport.PriceToY(item.OpenPrice, chartRect.Height);
                    
                    var closeX = _viewport.IndexToX(item.CloseCandleIndex, chartRect.Width, theme.YScaleWidth);
                    var closeY = _viewport.PriceToY(item.ClosePrice, chartRect.Height);

                    IBrush openBrush, closeBrush;
                    double openTriY, openBaseY, closeTriY, closeBaseY;

                    // The exit marker uses the opposite colour and direction of the entry. A buy
                    // opens with an upward triangle in the buy brush and closes with a downward
                    // one in the sell brush; a sell is the mirror image.
                    if (item.IsBuy)
                    {
                        openBrush = buyMarkerBrush;
                        closeBrush = sellMarkerBrush;
                        openTriY = openY;
                        openBaseY = openY + candleHalfWidth;
                        closeTriY = closeY;
                        closeBaseY = closeY - candleHalfWidth;
                    }
                    else
                    {
                        openBrush = sellMarkerBrush;
                        closeBrush = buyMarkerBrush;
                        openTriY = openY;
                        openBaseY = openY - candleHalfWidth;
                        closeTriY = closeY;
                        closeBaseY = closeY + candleHalfWidth;
                    }

                    // Draw Open Triangle
                    if (item.OpenCandleIndex >= startIdx && item.OpenCandleIndex <= endIdx)
                    {
                        var openTriangle = new StreamGeometry();
                        using (var ctx = openTriangle.Open())
                        {
                            ctx.BeginFigure(new Point(openX, openTriY), true);
                            ctx.LineTo(new Point(openX - candleHalfWidth * 0.6, openBaseY));
                            ctx.LineTo(new Point(openX + candleHalfWidth * 0.6, openBaseY));
                            ctx.EndFigure(true);
                        }
                        context.DrawGeometry(openBrush, null, openTriangle);
                    }

                    // Draw Close Triangle
                    if (item.CloseCandleIndex >= startIdx && item.CloseCandleIndex <= endIdx)
                    {
                        var closeTriangle = new StreamGeometry();
                        using (var ctx = closeTriangle.Open())
                        {
                            ctx.BeginFigure(new Point(closeX, closeTriY), true);
                            ctx.LineTo(new Point(closeX - candleHalfWidth * 0.6, closeBaseY));
                            ctx.LineTo(new Point(closeX + candleHalfWidth * 0.6, closeBaseY));
                            ctx.EndFigure(true);
                        }
                        context.DrawGeometry(closeBrush, null, closeTriangle);
                    }

                    // Draw connecting line
                    var pen = item.PositionTicket.IsValid ? positionLinePen : closedLinePen;
                    // The line runs from apex to apex. It is drawn even when one end is off
                    // screen. A solid pen is used when the trade still has a valid position
                    // ticket, and a dashed pen otherwise.
                    context.DrawLine(pen, new Point(openX, openTriY), new Point(closeX, closeTriY));
                }
            }
        }

        /// <summary>
        /// Returns the index of the last candle whose Time is at or before the given moment. It
        /// returns -1 when there are no candles or the moment precedes the first candle. Candles
        /// must be sorted by ascending time for the binary search to hold.
        /// </summary>
        public int FindCandleIndexByTime(DateTime dateTime)
        {
            if (Candles.Count == 0) return -1;

            // DateTime to Unix Ms (UTC)
            var ms = new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeMilliseconds();

            // Binary search on sorted Candles (ascending time)
            int left = 0;
            // Example: times 1000, 2000, 3000 and ms 2500. Mid 1 (2000 ≤ 2500) records 1 and moves
            // left to 2. Mid 2 (3000 > 2500) moves right to 1. The loop ends and 1 is returned.
            int right = Candles.Count - 1;
            int closestIndex = -1;

            while (left <= right)
            {
                int mid = (left + right) / 2;
                // On a match the search keeps going to the right. When several candles share the
                // same time, the highest such index is returned.
                if (Candles[mid].Time <= ms)
                {
                    closestIndex = mid;
                    left = mid + 1; // Search later candles
                }
                else
                {
                    right = mid - 1; // Search earlier candles
                }
            }

            return closestIndex;
        }

        // --- Tick Volume histogram (bottom 25%) ---
        private void DrawTickVolumes(DrawingContext context, Rect chartRect, ChartTheme theme)
        {
            // Draws one bar per visible candle in the bottom quarter of the chart. Bar heights are
            // scaled to the largest value in view.
            if (Candles.Count == 0) return;
            int startIdx = Math.Max(0, _viewport.StartIndex);
            int endIdx = Math.Min(Candles.Count, _viewport.EndIndex);
            // The upper bound is exclusive here, so an empty or inverted visible range draws
            // nothing.
            if (endIdx <= startIdx) return;

            // Detect volume
            bool hasVolume = false;
            double maxVol = 0;
            for (int i = startIdx; i < endIdx; i++)
            {
                double v = Candles[i].Volume;
                if (v > 0) hasVolume = true;
                if (v > maxVol) maxVol = v;
            }
            // When no visible candle has positive volume, the high–low range is used as the bar
            // value. The chart still shows relative activity for data without volume.
            if (!hasVolume)
            {
                maxVol = 0;
                for (int i = startIdx; i < endIdx; i++)
                {
                    double range = Candles[i].High - Candles[i].Low;
                    if (range > maxVol) maxVol = range;
                }
            }
            // If every value is zero, nothing is drawn, which also avoids dividing by zero below.
            if (maxVol <= 0) return;

            // Example: a 400 px tall chart gives a 100 px area. A candle with volume 50 against a
            // maximum of 200 gets a 25 px bar rising from the chart bottom.
            double areaHeight = chartRect.Height * 0.25;
            double areaBottom = chartRect.Bottom;

            double spacing = _viewport.BarSpacing;
            // Bar width is 30% of bar spacing, but never below 1 px. Bars are centred on the
            // candle's X.
            double barW = Math.Max(1, spacing * 0.3);
            
            double barHalfW = barW / 2;

            var upVolBrush = new SolidColorBrush(Color.FromArgb(100, 38, 166, 154), 1); // TradingView buy volume (#26a69a) with transparency
            var downVolBrush = new SolidColorBrush(Color.FromArgb(100, 239, 83, 80), 1); // TradingView sell volume (#ef5350) with transparency

            for (int i = startIdx; i < endIdx; i++)
            {
                var candle = Candles[i];
                double vol = hasVolume ? candle.Volume : (candle.High - candle.Low);
                // Candles with zero value are left out instead of being raised to the 1 px
                // minimum.
                if (vol <= 0) continue;

                double x = _viewport.IndexToX(i, chartRect.Width, theme.YScaleWidth);
                double barH = (vol / maxVol) * areaHeight;
                if (barH < 1) barH = 1; // Ensure at least 1px visible height
                double y = areaBottom - barH;

                // A candle that closes at or above its open uses the rising-volume brush; any
                // other candle uses the falling one.
                var brush = candle.Close >= candle.Open ? upVolBrush : downVolBrush;
                context.DrawRectangle(brush, null, new Rect(x - barHalfW, y, barW, barH));
            }
        }

        /// <summary>
        /// Calculate Darvas Box indexes which rarely change, save to cache, and only recalculate when data quantity changes.
        /// </summary>
        private List<(int StartIdx, int EndIdx, double BoxTop, double BoxBottom, bool IsActive)> GetDarvasBoxes()
        {
            // The cache is reused whenever the candle count is unchanged. An edit that keeps the
            // count, such as an update to the last candle, returns the earlier boxes.
            if (_darvasBoxCache != null && _darvasCacheCandleCount == Candles.Count)
                return _darvasBoxCache;

            var boxes = new List<(int StartIdx, int EndIdx, double BoxTop, double BoxBottom, bool IsActive)>();

            // With fewer than 10 candles, an empty list is cached, so later calls return it
            // without scanning.
            if (Candles.Count < 10)
            {
                _darvasBoxCache = boxes;
                _darvasCacheCandleCount = Candles.Count;
                return boxes;
            }

            // State of the box being tracked. boxBottom starts at double.MaxValue so the first low
            // always lies below it. barsSinceTopUpdate counts bars without a new top or a lowered
            // bottom.
            double boxTop = 0.0;
            double boxBottom = double.MaxValue;
            int boxStartIdx = 0;
            bool hasActive = false;
            int barsSinceTopUpdate = 0;

            // The scan starts at 5 because a top needs five earlier candles to compare against.
            for (int i = 5; i < Candles.Count; i++)
            {
                if (!hasActive)
                {
                    bool isTopFormed = true;
                    for (int k = 1; k <= 5; k++)
                    {
                        // A top forms only when this high is strictly above each of the previous
                        // five highs. A tie with any of them rejects the bar.
                        if (Candles[i].High <= Candles[i - k].High) { isTopFormed = false; break; }
                    }
                    if (isTopFormed)
                    {
                        boxTop = Candles[i].High;
                        boxBottom = Candles[i].Low;
                        boxStartIdx = i;
                        hasActive = true;
                        barsSinceTopUpdate = 0;
                    }
                }
                else
                {
                    // A higher high closes the current box at the previous bar and immediately
                    // starts a new box at this bar. The two boxes therefore sit next to each other
                    // without a gap.
                    if (Candles[i].High > boxTop)
                    {
                        boxes.Add((boxStartIdx, i - 1, boxTop, boxBottom, true));
                        boxTop = Candles[i].High;
                        boxBottom = Candles[i].Low;
                        boxStartIdx = i;
                        barsSinceTopUpdate = 0;
                    }
                    else if (Candles[i].Low < boxBottom && barsSinceTopUpdate < 3)
                    {
                        boxBottom = Candles[i].Low;
                        barsSinceTopUpdate = 0;
                    }
                    else
                    {
                        barsSinceTopUpdate++;
                    }

                    // Once the counter reaches 3 boxBottom is no longer lowered above, so this
                    // condition holds when a later low breaks boxBottom and closes the box.
                    if (Candles[i].Low < boxBottom && barsSinceTopUpdate >= 3)
                    {
                        // The breaking bar itself is included as the box's last index. A new box
                        // can start only when a later bar forms a fresh five-bar top.
                        boxes.Add((boxStartIdx, i, boxTop, boxBottom, true));
                        hasActive = false;
                        boxTop = 0.0;
                        boxBottom = double.MaxValue;
                    }
                }
            }

            // A box still open at the last candle runs to the end of the data. It is stored with
            // the last flag false, while completed boxes carry true.
            if (hasActive)
            {
                boxes.Add((boxStartIdx, Candles.Count - 1, boxTop, boxBottom, false));
            }

            _darvasBoxCache = boxes;
            _darvasCacheCandleCount = Candles.Count;
            return boxes;
        }

        /// <summary>
        /// Draw Darvas Box.
        /// </summary>
        private void DrawDarvasBoxes(DrawingContext context, Rect chartRect)
        {
            // This matches the minimum in GetDarvasBoxes, so short data returns before the cache
            // is touched.
            if (Candles.Count < 10) return;

            // Render resources are created on first use when the top pen is still null. The
            // null-forgiving reads below depend on the pens and brushes being set by then.
            if (_darvasTopPen == null) InitializeCachedRenderResources();

            var theme = ChartTheme ?? ChartTheme.Dark;
            int startIdx = Math.Max(0, _viewport.StartIndex);
            int endIdx = Math.Min(Candles.Count, _viewport.EndIndex);

            var boxes = GetDarvasBoxes();
            if (boxes.Count == 0) return;

            // Binary search first visible box: Item2 (EndIdx) >= startIdx
            int lo = 0, hi = boxes.Count - 1, firstVisible = boxes.Count;
            // Boxes are appended in scan order, so their end indices never decrease. This allows a
            // binary search for the first box ending at or after the visible start. Example: end
            // indices 10, 30, 50 with start 25 give firstVisible = 1.
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (boxes[mid].EndIdx >= startIdx) { firstVisible = mid; hi = mid - 1; }
                else lo = mid + 1;
            }

            // Use cached pen instances — no per-frame allocation
            var topPen = _darvasTopPen!;
            var bottomPen = _darvasBottomPen!;
            var borderPen = _darvasBorderPen!;
            var fillBrush = _darvasFillBrush!;
            var topBrush = _darvasTopBrush!;
            var bottomBrush = _darvasBottomBrush!;

            double boxHalfWidth = _viewport.BarSpacing * 0.5;
            double maxYZoomFactor = MaxYZoomFactor;

            for (int bi = firstVisible; bi < boxes.Count; bi++)
            {
                var box = boxes[bi];
                // Start indices also increase along the list. Once a box starts after the visible
                // end, no later box can be visible.
                if (box.StartIdx > endIdx) break;

                int visualStart = Math.Max(box.StartIdx, startIdx);
                int visualEnd = Math.Min(box.EndIdx, endIdx);

                // The box is clipped to the visible indices, then widened by half a bar on each
                // side so it covers the full width of its edge candles.
                double boxLeftX = _viewport.IndexToX(visualStart, chartRect.Width, theme.YScaleWidth) - boxHalfWidth;
                double boxRightX = _viewport.IndexToX(visualEnd, chartRect.Width, theme.YScaleWidth) + boxHalfWidth;
                double topY = _viewport.PriceToY(box.BoxTop, chartRect.Height);
                double bottomYVal = _viewport.PriceToY(box.BoxBottom, chartRect.Height);

                // The box is then clipped to the chart rectangle. A box pushed completely outside
                // it ends up with zero or negative size and is skipped.
                boxLeftX = Math.Max(boxLeftX, chartRect.Left);
                boxRightX = Math.Min(boxRightX, chartRect.Right);
                topY = Math.Max(topY, chartRect.Top);
                bottomYVal = Math.Min(bottomYVal, chartRect.Bottom);

                if (boxRightX <= boxLeftX || bottomYVal <= topY) continue;

                // Filled background with border
                context.DrawRectangle(fillBrush, borderPen, new Rect(boxLeftX, topY, boxRightX - boxLeftX, bottomYVal - topY));

                context.DrawLine(topPen, new Point(boxLeftX, topY), new Point(boxRightX, topY));
                context.DrawLine(bottomPen, new Point(boxLeftX, bottomYVal), new Point(boxRightX, bottomYVal));

                // Price labels are drawn only when the box is at least MaxYZoomFactor pixels wide
                // and its left edge is more than 60 px from the right edge of the chart, which
                // leaves room for the text.
                if (boxRightX - boxLeftX >= maxYZoomFactor && boxLeftX >= chartRect.Left && boxLeftX < chartRect.Right - 60)
                {
                    var topText = new FormattedText($"▲ {box.BoxTop:F2}", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _manropeTypeface, 10, topBrush);
                    context.DrawText(topText, new Point(boxLeftX + 4, topY + 2));

                    var bottomText = new FormattedText($"▼ {box.BoxBottom:F2}", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _manropeTypeface, 10, bottomBrush);
                    context.DrawText(bottomText, new Point(boxLeftX + 4, bottomYVal - 14));
                }
            }
        }

        /// <summary>
        /// Candle data the chart draws. The drawing code here indexes it by position and reads
        /// Time, Open, High, Low, Close and Volume.
        /// </summary>
        public static readonly StyledProperty<ObservableCollection<Candle>> CandlesProperty =
           AvaloniaProperty.Register<StockChart, ObservableCollection<Candle>>(nameof(Candles));

        /// <summary>
        /// Drawing methods fall back to ChartTheme.Dark when this is null.
        /// </summary>
        public static readonly StyledProperty<ChartTheme> ChartThemeProperty =
           AvaloniaProperty.Register<StockChart, ChartTheme>(nameof(ChartTheme));

        /// <summary>
        /// نام سمبل برای نمایش در نمودار
        /// </summary>
        public static readonly StyledProperty<string> SymbolProperty =
            AvaloniaProperty.Register<StockChart, string>(nameof(Symbol), "EURUSD");

        /// <summary>
        /// نوع قیمت برای چارت کندل
        /// </summary>
        public static readonly StyledProperty<PriceStyle> PriceStyleProperty =
            AvaloniaProperty.Register<StockChart, PriceStyle>(nameof(PriceStyle), PriceStyle.Standard);

        /// <summary>
        /// نوع نمودار نمایشی
        /// </summary>
        public static readonly StyledProperty<SeriesType> SeriesTypeProperty =
            AvaloniaProperty.Register<StockChart, SeriesType>(nameof(SeriesType), SeriesType.Candle);

        /// <summary>
        /// متن اطلاعات OHLC نمایش داده شده در گوشه سمت چپ بالای چارت
        /// </summary>
        public static readonly StyledProperty<string> OhlcInfoTextProperty =
            AvaloniaProperty.Register<StockChart, string>(nameof(OhlcInfoText), "");

        /// <summary>
        /// Ask price, defaulting to 0.
        /// </summary>
        public static readonly StyledProperty<double> AskPriceProperty =
           AvaloniaProperty.Register<StockChart, double>(nameof(AskPrice), 0);
        /// <summary>
        /// Interval text, defaulting to "1m".
        /// </summary>
        public static readonly StyledProperty<string> IntervalProperty =
           AvaloniaProperty.Register<StockChart, string>(nameof(Interval), "1m");


        /// <summary>
        /// Whether the X axis is shown; it defaults to true.
        /// </summary>
        public static readonly StyledProperty<bool> ShowXAxisProperty =
           AvaloniaProperty.Register<StockChart, bool>(nameof(ShowXAxis), true);


        /// <summary>
        /// Whether the grid is shown; it defaults to true.
        /// </summary>
        public static readonly StyledProperty<bool> ShowGridProperty =
         AvaloniaProperty.Register<StockChart, bool>(nameof(ShowGrid), true);

  
        /// <summary>
        /// تعداد اعشار قیمت
        /// </summary>
        public static readonly StyledProperty<int> PriceDigitsProperty =
          AvaloniaProperty.Register<StockChart, int>(nameof(PriceDigits), 2);

        /// <summary>
        /// Waiting-update flag, defaulting to false.
        /// </summary>
        public static readonly StyledProperty<bool> IsWaitingUpdateProperty =
        AvaloniaProperty.Register<StockChart, bool>(nameof(IsWaitingUpdate), false);

        /// <summary>
        /// Marks a tracked open trade as closed at the latest candle and the given price.
        /// DrawTradeHistory then draws its exit triangle and connecting line.
        /// </summary>
        public void CompleteLiveTradeExit(string symbolName, double closePrice, BriveTra.Core.Models.ValueObject.TicketId positionTicket)
        {
            // Notices are ignored when trade history is hidden or when they are for a different
            // symbol.
            if (!_showTradeHistory) return;
            if (!string.Equals(this.Symbol, symbolName, StringComparison.OrdinalIgnoreCase)) return;

            // The exit is placed on the last candle. With no candles, index 0 is used.
            var closeCandleIndex = Candles.Count > 0 ? Candles.Count - 1 : 0;

            // Only the first open item with a matching ticket is closed. A notice with no match
            // changes no data but still triggers a redraw.
            var matchedItem = _tradeHistoryItems.FirstOrDefault(t => t.IsOpenPosition && t.PositionTicket == positionTicket);
            if (matchedItem != null)
            {
                matchedItem.CloseCandleIndex = closeCandleIndex;
                matchedItem.ClosePrice = closePrice;
                matchedItem.IsOpenPosition = false;
            }

            InvalidateVisual();
        }
        /// <summary>
        /// Draws entry, stop-loss and take-profit lines across the chart. It also draws a preview
        /// of the line being dragged, and a tooltip for a hovered stop-loss or take-profit line.
        /// </summary>
        private void DrawPositionLines(DrawingContext context, Rect chartRect, Rect yScaleRect)
        {
            if (!ShowPositionLines)
            {
                return;
            }

            List<PositionOverlayLine> linesCopy;
            // The list is copied inside the lock, so the loop below draws from a snapshot without
            // holding the lock while rendering.
            lock (_positionLinesLock)
            {
                if (_positionLines.Count == 0) return;
                linesCopy = _positionLines.ToList();
            }

            // draw dragged position line
            if (_isPositionLineDragging && _draggedPositionLine != null && _positionLineDragActivated)
            {
                double dragY = _viewport.PriceToY(_draggedPositionLinePrice, chartRect.Height);
                if (dragY >= chartRect.Top - 10 && dragY <= chartRect.Bottom + 10)
                {
                    bool isEntryDrag = (_draggedPositionLine!.LineType == PositionOverlayLineType.EntryPrice);

                    Color dragColor;
                    string dragLabel;

                    // Dragging a pending order's entry shows a plain move label in the line's own
                    // colour.
                    if (isEntryDrag && _draggedPositionLine.IsPendingOrder)
                    {
                        dragColor = Avalonia.Media.Color.Parse(_draggedPositionLine.ColorHex);
                        dragLabel = $"→ {FormatPrice(_draggedPositionLinePrice)}";
                    }
                    else if (isEntryDrag)
                    {
                        // Dragging an open position's entry previews a new exit level, labelled TP
                        // or SL by direction. Example: a buy opened at 100 and dragged to 102
                        // gives +2, which is profit, so TP. The same drag on a sell is labelled
                        // SL.
                        var priceDiff = _draggedPositionLinePrice - _draggedPositionLineOriginalPrice;
                        bool isProfit = (_draggedPositionLine.IsBuy && priceDiff > 0) || (!_draggedPositionLine.IsBuy && priceDiff < 0);
                        dragColor = isProfit ? Avalonia.Media.Color.Parse("#26A69A") : Avalonia.Media.Color.Parse("#EF5350");
                        dragLabel = isProfit ? $"TP {FormatPrice(_draggedPositionLinePrice)}" : $"SL {FormatPrice(_draggedPositionLinePrice)}";
                    }
                    else
                    {
                        dragColor = Avalonia.Media.Color.Parse(_draggedPositionLine.ColorHex);
                        dragLabel = $"{(_draggedPositionLine.LineType == PositionOverlayLineType.TakeProfit ? "TP" : "SL")} {FormatPrice(_draggedPositionLinePrice)}";
                    }

                    var dashPen = new Avalonia.Media.Pen(new SolidColorBrush(dragColor, 1.0), 1.2)
                    {
                        DashStyle = DashStyle.Dash
                    };
                    context.DrawLine(dashPen, new Point(chartRect.Left, dragY), new Point(chartRect.Right, dragY));

                    // draw price label on the right side
                    var labelText = new FormattedText(dragLabel,
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        _manropeTypeface, 10, Brushes.White);
                    var labelBrush = new SolidColorBrush(dragColor, 1.0);
                    // The label box sits against the right edge of the chart, 16 px tall and
                    // centred on the line, with 4 px padding around the text.
                    var labelRect = new Rect(chartRect.Right - labelText.Width - 12, dragY - 8, labelText.Width + 8, 16);
                    context.DrawRectangle(labelBrush, null, labelRect, 2, 2);
                    context.DrawText(labelText, new Point(labelRect.Left + 4, labelRect.Top + (labelRect.Height - labelText.Height) / 2));
                }
            }

            foreach (var line in linesCopy)
            {
                // Only a dragged stop-loss or take-profit line is dimmed at its old price. During
                // an entry drag the entry line stays fully opaque.
                bool isBeingDraggedLine = _isPositionLineDragging &&
                                           _draggedPositionLine != null &&
                                           _positionLineDragActivated &&
                                           line.Ticket == _draggedPositionLine.Ticket &&
                                           line.LineType == _draggedPositionLine.LineType &&
                                           _draggedPositionLine.LineType != PositionOverlayLineType.EntryPrice;

                double y = _viewport.PriceToY(line.Price, chartRect.Height);
                // show lines which are off screen as well (partially)
                if (y < chartRect.Top - 10 || y > chartRect.Bottom + 10) continue;

                var color = Avalonia.Media.Color.Parse(line.ColorHex);
                double baseOpacity = isBeingDraggedLine ? 0.35 : 1.0;
                var brush = new SolidColorBrush(color, baseOpacity);
                // Entry lines use a thicker stroke than stop-loss and take-profit lines; both use
                // the same dash pattern.
                var pen = line.LineType != PositionOverlayLineType.EntryPrice
                    ? new Avalonia.Media.Pen(brush, 0.5) { DashStyle = new DashStyle(new[] { 12.0, 3.0, 4.0, 3.0 }, 0) }
                    : new Avalonia.Media.Pen(brush, 0.9) { DashStyle = new DashStyle(new[] { 12.0, 3.0, 4.0, 3.0 }, 0) };

                context.DrawLine(pen, new Point(chartRect.Left, y), new Point(chartRect.Right, y));

                if (line.LineType == PositionOverlayLineType.EntryPrice)
                {
                    var labelText = new FormattedText(line.Label, System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, _manropeTypeface, 10, Brushes.White);
                    double labelX = chartRect.Left + 6;
                    // For a buy, the entry label sits above the line; for a sell, it sits below.
                    double labelY = line.IsBuy ? y - labelText.Height - 2 : y + 2;

                    context.DrawText(labelText, new Point(labelX, labelY));
                }

                if (line.LineType == PositionOverlayLineType.StopLoss || line.LineType == PositionOverlayLineType.TakeProfit)
                {
                    var titleLabel = line.LineType == PositionOverlayLineType.TakeProfit ? "TP" : "SL";
                    var titleText = new FormattedText(titleLabel + " @ " + FormatPrice(line.Price),
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        _manropeTypeface, 10, new SolidColorBrush(color, 1.0));

                    double titleX = chartRect.Left + 6;
                    double titleY = y - titleText.Height - 2;
                    context.DrawText(titleText, new Point(titleX, titleY));
                }
            }

            // Draw hover tooltip for SL/TP lines
            var hovered = _hoveredPositionLine;
            // The tooltip is shown only for stop-loss or take-profit lines, only when a provider
            // is set, and never during a drag.
            if (hovered != null
                && (hovered.LineType == PositionOverlayLineType.StopLoss
                    || hovered.LineType == PositionOverlayLineType.TakeProfit)
                && PositionLineHoverInfoProvider != null
                && !_isPositionLineDragging)
            {
                string? info = null;
                // Any exception from the provider is swallowed, and no tooltip is drawn for that
                // frame.
                try { info = PositionLineHoverInfoProvider(hovered.Ticket, hovered.LineType, hovered.Price); }
                catch { /* provider must never crash render loop */ }

                if (!string.IsNullOrWhiteSpace(info))
                {
                    double ly = _viewport.PriceToY(hovered.Price, chartRect.Height);
                    if (ly >= chartRect.Top - 10 && ly <= chartRect.Bottom + 10)
                    {
                        var tooltipColor = Avalonia.Media.Color.Parse(hovered.ColorHex);
                        var tooltipText = new FormattedText(info,
                            System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            _manropeTypeface, 11, Brushes.White);

                        const double padX = 8;
                        const double padY = 4;
                        double tooltipW = tooltipText.Width + padX * 2;
                        double tooltipH = tooltipText.Height + padY * 2;

                        // center tooltip horizontally around pointer, clamp inside chart
                        double tx = Math.Clamp(_hoveredPointerPos.X - tooltipW / 2, chartRect.Left + 2, chartRect.Right - tooltipW - 2);
                        // place above line by default; if no room, place below
                        double ty = ly - tooltipH - 4;
                        // Within 2 px of the top, the tooltip moves 4 px below the line instead of
                        // above it.
                        if (ty < chartRect.Top + 2)
                            ty = ly + 4;

                        var tooltipBrush = new SolidColorBrush(tooltipColor, 1.0);
                        context.DrawRectangle(tooltipBrush, null, new Rect(tx, ty, tooltipW, tooltipH), 3, 3);
                        context.DrawText(tooltipText, new Point(tx + padX, ty + padY));
                    }
                }
            }
        }

        /// <summary>
        /// Raises AlertLineDragCompleted with the alert id and final price, if anyone has
        /// subscribed.
        /// </summary>
        private void InvokeAlertLineDragCompleted(ulong alertId, double newPrice)
        {
            AlertLineDragCompleted?.Invoke(alertId, newPrice);
        }

        /// <summary>
        /// Out-of-range indices produce an empty string, so axis code can pass any index safely.
        /// </summary>
        private string GetDateText(int idx)
        {
            if (idx < 0 || idx >= Candles.Count) return string.Empty;
            return FormatDateTime(Candles[idx].Time);
        }
    }
}
