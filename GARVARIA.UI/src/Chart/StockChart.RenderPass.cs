/*
 * Draws the stock chart and handles its drawing objects. Render fixes the axis sizes (cached in
 * the _eff* fields by EnsureAxisMetrics), splits the control into the plot area, the price scale
 * and the time scale, and, unless the user set them by hand, recomputes bar spacing, the
 * right-hand shift and the auto-scaled price range on _viewport. It then paints layers in a fixed
 * back-to-front order and finishes with optional overlays. The other methods hit-test drawings
 * against their on-screen boxes, remove drawings or change their z-order, and zoom the time range
 * during an axis drag that starts in Begin, updates and stops in End.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart;

public partial class StockChart : Control
{
    /// <summary>
    /// Converts the drawing's anchors from bar index and price into pixels of a w-by-h area and
    /// tests px against a padded box or a band around them. The first matching case wins, so a more
    /// specific type must stay above any broader type it derives from.
    /// </summary>
    private bool GetDrawingBoundsContains(DrawingObject d, Point px, double w, double h)
    {
        switch (d)
        {
            case HorizontalLine hLine:
                {
                    double y = _viewport.PriceToY(hLine.Price, h);
                    // The horizontal line is hit anywhere across the width within 10 px
                    // vertically: a price at y=200 accepts px.Y from 190 to 210.
                    return Math.Abs(px.Y - y) <= 10;
                }
            case AlertLine aLine:
                {
                    double y = _viewport.PriceToY(aLine.Price, h);
                    // Alert lines are only grabbed near their right end: with w=800 the X must
                    // also lie between 730 and 800.
                    return Math.Abs(px.Y - y) <= 10 && px.X >= w - 70 && px.X <= w;
                }
            case VerticalLine vLine:
                {
                    double x = _viewport.IndexToX(vLine.BarIndex, w, 0);
                    return Math.Abs(px.X - x) <= 10;
                }
            case ChartMarkerLine cmLine:
                {
                    double x = _viewport.IndexToX(cmLine.BarIndex, w, 0);
                    return Math.Abs(px.X - x) <= 10;
                }
            case TrendLine tLine:
                {
                    double x1 = _viewport.IndexToX(tLine.StartIndex, w, 0), y1 = _viewport.PriceToY(tLine.StartPrice, h);
                    double x2 = _viewport.IndexToX(tLine.EndIndex, w, 0), y2 = _viewport.PriceToY(tLine.EndPrice, h);
                    // This tests the padded bounding box, not the distance to the segment. On a
                    // steep diagonal, points far from the line but inside its box still count.
                    // Example: x1=100, x2=50 gives a box starting at 44 that is 62 px wide.
                    return new Rect(Math.Min(x1, x2) - 6, Math.Min(y1, y2) - 6, Math.Abs(x2 - x1) + 12, Math.Abs(y2 - y1) + 12).Contains(px);
                }
            case RayLine rLine:
                {
                    double x1 = _viewport.IndexToX(rLine.StartIndex, w, 0), y1 = _viewport.PriceToY(rLine.StartPrice, h);
                    double x2 = _viewport.IndexToX(rLine.EndIndex, w, 0), y2 = _viewport.PriceToY(rLine.EndPrice, h);
                    return new Rect(Math.Min(x1, x2) - 6, Math.Min(y1, y2) - 6, Math.Abs(x2 - x1) + 12, Math.Abs(y2 - y1) + 12).Contains(px);
                }
            case RectangleDrawing rect:
                {
                    double x1 = _viewport.IndexToX(rect.StartIndex, w, 0), y1 = _viewport.PriceToY(rect.StartPrice, h);
                    double x2 = _viewport.IndexToX(rect.EndIndex, w, 0), y2 = _viewport.PriceToY(rect.EndPrice, h);
                    return new Rect(Math.Min(x1, x2) - 6, Math.Min(y1, y2) - 6, Math.Abs(x2 - x1) + 12, Math.Abs(y2 - y1) + 12).Contains(px);
                }
            case EllipseDrawing ellipse:
                {
                    double x1 = _viewport.IndexToX(ellipse.StartIndex, w, 0), y1 = _viewport.PriceToY(ellipse.StartPrice, h);
                    double x2 = _viewport.IndexToX(ellipse.EndIndex, w, 0), y2 = _viewport.PriceToY(ellipse.EndPrice, h);
                    return new Rect(Math.Min(x1, x2) - 6, Math.Min(y1, y2) - 6, Math.Abs(x2 - x1) + 12, Math.Abs(y2 - y1) + 12).Contains(px);
                }
            case FibonacciRetracements fib:
                {
                    double x1 = _viewport.IndexToX(fib.StartIndex, w, 0), y1 = _viewport.PriceToY(fib.StartPrice, h);
                    double x2 = _viewport.IndexToX(fib.EndIndex, w, 0), y2 = _viewport.PriceToY(fib.EndPrice, h);
                    // The width is stretched to reach the right edge whenever that is farther than
                    // the second anchor: x1=100, x2=300, w=800 gives max(200, 700)+12 = 712 px.
                    return new Rect(Math.Min(x1, x2) - 6, Math.Min(y1, y2) - 6, Math.Max(Math.Abs(x2 - x1), w - Math.Min(x1, x2)) + 12, Math.Abs(y2 - y1) + 12).Contains(px);
                }
            case FibonacciFan fan:
                {
                    double x1 = _viewport.IndexToX(fan.StartIndex, w, 0), y1 = _viewport.PriceToY(fan.StartPrice, h);
                    double x2 = _viewport.IndexToX(fan.EndIndex, w, 0), y2 = _viewport.PriceToY(fan.EndPrice, h);
                    return new Rect(Math.Min(x1, x2) - 6, Math.Min(y1, y2) - 6, Math.Abs(x2 - x1) + 12, Math.Abs(y2 - y1) + 12).Contains(px);
                }
            case FibonacciProjection proj:
                {
                    double x1 = _viewport.IndexToX(proj.StartIndex, w, 0), y1 = _viewport.PriceToY(proj.StartPrice, h);
                    double x2 = _viewport.IndexToX(proj.EndIndex, w, 0), y2 = _viewport.PriceToY(proj.EndPrice, h);
                    double x3 = _viewport.IndexToX(proj.ThirdIndex, w, 0), y3 = _viewport.PriceToY(proj.ThirdPrice, h);
                    double minX = Math.Min(x1, Math.Min(x2, x3)), maxX = Math.Max(x1, Math.Max(x2, x3));
                    double minY = Math.Min(y1, Math.Min(y2, y3)), maxY = Math.Max(y1, Math.Max(y2, y3));
                    // Three anchors form the box, and it is extended to the right edge the same
                    // way as the retracement.
                    return new Rect(minX - 6, minY - 6, Math.Max(maxX - minX, w - minX) + 12, maxY - minY + 12).Contains(px);
                }
            case FibonacciChannel ch:
                {
                    double x1 = _viewport.IndexToX(ch.StartIndex, w, 0), y1 = _viewport.PriceToY(ch.StartPrice, h);
                    double x2 = _viewport.IndexToX(ch.EndIndex, w, 0), y2 = _viewport.PriceToY(ch.EndPrice, h);
                    double x3 = _viewport.IndexToX(ch.ThirdIndex, w, 0), y3 = _viewport.PriceToY(ch.ThirdPrice, h);
                    double minX = Math.Min(x1, Math.Min(x2, x3)), maxX = Math.Max(x1, Math.Max(x2, x3));
                    double minY = Math.Min(y1, Math.Min(y2, y3)), maxY = Math.Max(y1, Math.Max(y2, y3));
                    return new Rect(minX - 6, minY - 6, Math.Max(maxX - minX, w - minX) + 12, maxY - minY + 12).Contains(px);
                }
            case AdvancedTwoPointDrawing tpDrawing:
                {
                    double x1 = _viewport.IndexToX(tpDrawing.StartIndex, w, 0), y1 = _viewport.PriceToY(tpDrawing.StartPrice, h);
                    double x2 = _viewport.IndexToX(tpDrawing.EndIndex, w, 0), y2 = _viewport.PriceToY(tpDrawing.EndPrice, h);
                    return new Rect(Math.Min(x1, x2) - 6, Math.Min(y1, y2) - 6, Math.Abs(x2 - x1) + 12, Math.Abs(y2 - y1) + 12).Contains(px);
                }
            case TextLabel txt:
                {
                    double x = _viewport.IndexToX(txt.BarIndex, w, 0), y = _viewport.PriceToY(txt.Price, h);
                    // Text labels use a fixed 80x40 px box centred on the anchor, whatever the
                    // text length.
                    return new Rect(x - 40, y - 20, 80, 40).Contains(px);
                }
            case FreeHandDrawing free:
                {
                    // Without this early return an empty stroke would leave the min/max at
                    // double.MaxValue/MinValue and build a meaningless rectangle.
                    if (free.DataPoints.Count == 0) return false;
                    double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
                    foreach (var p in free.DataPoints)
                    {
                        // Freehand points store a fractional bar index in X, which is rounded to
                        // the nearest bar before conversion.
                        double x = _viewport.IndexToX((int)Math.Round(p.X), w, 0), y = _viewport.PriceToY(p.Y, h);
                        if (x < minX) minX = x; if (x > maxX) maxX = x;
                        if (y < minY) minY = y; if (y > maxY) maxY = y;
                    }
                    // Math.Max(1, …) keeps a single point or a perfectly straight stroke at least
                    // 13 px wide or tall after padding.
                    return new Rect(minX - 6, minY - 6, Math.Max(1, maxX - minX) + 12, Math.Max(1, maxY - minY) + 12).Contains(px);
                }
            default:
                // Drawing types without a case here can never be hit.
                return false;
        }
    }

    /// <summary>
    /// A null drawing returns false. The chart is only redrawn when the manager actually removed
    /// something.
    /// </summary>
    public bool RemoveDrawing(DrawingObject drawing)
    {
        if (drawing == null) return false;
        bool removed = _drawingManager.Remove(drawing);
        if (removed) InvalidateVisual();
        return removed;
    }
    public int RemoveAllSelectedDrawings()
    {
        // The manager reports how many selected drawings it removed, and a redraw happens only if
        // that count is non-zero.
        int count = _drawingManager.RemoveAllSelected();
        if (count > 0) InvalidateVisual();
        return count;
    }
    public int RemoveAllDrawings()
    {
        // The returned count covers both the manager's drawings and _drawingObjects. It is taken
        // before either collection is cleared.
        int count = _drawingManager.Drawings.Count + _drawingObjects.Count;
        if (count == 0) return 0;
        _drawingManager.ClearAll();
        _drawingObjects.Clear();
        InvalidateVisual();
        return count;
    }

    public void BringDrawingToFront(DrawingObject drawing)
    {
        if (drawing == null) return;
        // The scan starts at 1, so the result is at least 2 even when every ZOrder is lower. The
        // drawing's own ZOrder is part of the scan, so calling this again on the topmost drawing
        // keeps raising it (5, then 6, then 7).
        int maxZ = 1;
        foreach (var d in _drawingManager.Drawings) if (d.ZOrder > maxZ) maxZ = d.ZOrder;
        drawing.ZOrder = maxZ + 1;
        InvalidateVisual();
    }

    public void SendDrawingToBack(DrawingObject drawing)
    {
        if (drawing == null) return;
        // The scan starts at 0, so a drawing sent to the back gets at most -1 and ends up below
        // every drawing at ZOrder 0 or above.
        int minZ = 0;
        foreach (var d in _drawingManager.Drawings) if (d.ZOrder < minZ) minZ = d.ZOrder;
        drawing.ZOrder = minZ - 1;
        InvalidateVisual();
    }

    /// <summary>
    /// Computes font sizes, the price-scale width, the time-scale height and the shift margin.
    /// Results are cached against the control size and the viewport price range and rebuilt only
    /// when one of those changes.
    /// </summary>
    private void EnsureAxisMetrics(ChartTheme theme)
    {
        var bounds = Bounds.Size;
        // Below 10 px in either dimension nothing is computed, and callers fall back to the
        // theme's sizes.
        if (bounds.Width < 10 || bounds.Height < 10) return;

        double maxP = _viewport.MaxPrice, minP = _viewport.MinPrice;
        // _effYScaleWidth > 0 marks that the metrics were computed at least once. Prices are
        // compared with a 1e-9 tolerance so tiny floating-point drift does not trigger a
        // re-measure.
        if (_effYScaleWidth > 0 && bounds == _effLastBounds && Math.Abs(maxP - _effLastMaxPrice) < 1e-9 && Math.Abs(minP - _effLastMinPrice) < 1e-9)
        {
            return;
        }

        _effLastBounds = bounds;
        _effLastMaxPrice = maxP;
        _effLastMinPrice = minP;

        double baseFont = theme.FontSize > 0 ? theme.FontSize : 11.0;
        _effPriceFontSize = baseFont;
        // The time-axis font follows the width: 800 px gives 800/80 = 10, which is kept within 7.5
        // and the base font size.
        _effTimeFontSize = Math.Clamp(bounds.Width / 80.0, 7.5, baseFont);
        _effCrosshairFontSize = Math.Min(11.0, baseFont);

        // A zero price would give a very short label, so a fixed eight-digit sample stands in for
        // it.
        string SampleFor(double v) => v == 0 ? "99999.99" : FormatPrice(v);
        string sampleMax = SampleFor(maxP), sampleMin = SampleFor(minP);
        // The longer of the max and min price labels decides the width. On equal length the max
        // label is used.
        string sampleText = sampleMax.Length >= sampleMin.Length ? sampleMax : sampleMin;

        char[] arr = sampleText.ToCharArray();
        for (int i = 0; i < arr.Length; i++)
        {
            // Every digit becomes '8' so the measured width does not depend on which digits the
            // current prices happen to contain.
            if (char.IsDigit(arr[i])) arr[i] = '8';
        }
        string width8Sample = new string(arr);

        // The sample is measured at the larger of the price font and the crosshair font plus 1, so
        // the crosshair's price tag also fits the scale.
        double maxFontSz = Math.Max(_effPriceFontSize, _effCrosshairFontSize + 1.0);
        var ft = new FormattedText(
            width8Sample,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            _manropeTypeface,
            maxFontSz,
            Brushes.Black);

        // The width is the rounded-up text width plus 4 px plus YScaleRightPadding, and never less
        // than 28 px.
        double textW = Math.Max(28.0, Math.Ceiling(ft.Width) + 4.0 + YScaleRightPadding);
        _effYScaleWidth = textW;
        // The time-axis height is the time font plus 8, rounded up and kept within 14–28 px (a
        // font of 10 gives 18). It is 0 when the X axis is hidden.
        _effXScaleHeight = ShowXAxis ? Math.Clamp(Math.Ceiling(_effTimeFontSize + 8.0), 14.0, 28.0) : 0;
        // The shift margin is 8% of the width, kept within 24–70 px: 800 px gives 64.
        _effShiftMargin = Math.Clamp(bounds.Width * 0.08, 24.0, 70.0);
    }

    private double EffectiveYScaleWidth
    {
        // Falls back to the theme's YScaleWidth when the metrics could not be computed because the
        // control is too small.
        get { EnsureAxisMetrics(ChartTheme ?? ChartTheme.Dark); return _effYScaleWidth > 0 ? _effYScaleWidth : (ChartTheme ?? ChartTheme.Dark).YScaleWidth; }
    }

    public double GetEffectiveYScaleWidth() => EffectiveYScaleWidth;

    // -- XAxis Dragging --
    public void BeginExternalXAxisDrag(double startX)
    {
        // Records the pointer X and the viewport range when the drag starts. Each update is then
        // measured from this snapshot, so the zoom does not compound between move events.
        _isXAxisDragging = true;
        _xAxisDragStartX = startX;
        _xAxisDragStartStartIndex = _viewport.StartIndex;
        _xAxisDragStartEndIndex = _viewport.EndIndex;
    }

    public void UpdateExternalXAxisDrag(double currentX)
    {
        if (!_isXAxisDragging) return;

        double deltaX = currentX - _xAxisDragStartX;
        // The zoom is exponential in the drag distance. Dragging 200 px right gives e^-1 ≈ 0.37,
        // fewer candles, a zoom in. Dragging 200 px left gives about 2.72, a zoom out. The factor
        // is limited to 0.1–10.
        double zoomFactor = Math.Exp(-deltaX / 200.0);
        zoomFactor = Math.Clamp(zoomFactor, 0.1, 10.0);

        int originalVisibleCandles = _xAxisDragStartEndIndex - _xAxisDragStartStartIndex;
        // Example: 100 candles at drag start and a 200 px drag to the right give (int)(100 ×
        // 0.368) = 36, which is then clamped to the allowed candle counts.
        int newVisibleCandles = (int)(originalVisibleCandles * zoomFactor);
        newVisibleCandles = Math.Clamp(newVisibleCandles, MinVisibleCandles, MaxVisibleCandles);

        // The right edge stays at the end index from drag start and only the left edge moves,
        // never below index 0.
        int newStart = Math.Max(0, _xAxisDragStartEndIndex - newVisibleCandles);
        _viewport.StartIndex = newStart;
        _viewport.EndIndex = _xAxisDragStartEndIndex;

        InvalidateVisual();
    }

    public void EndExternalXAxisDrag()
    {
        // Only the flag is cleared. The zoomed range stays on the viewport.
        _isXAxisDragging = false;
    }

    private double EffectiveXScaleHeight
    {
        // Returns 0 when the X axis is hidden. Otherwise it uses the computed height, or the
        // theme's height if none was computed.
        get { EnsureAxisMetrics(ChartTheme ?? ChartTheme.Dark); return ShowXAxis ? (_effXScaleHeight > 0 ? _effXScaleHeight : (ChartTheme ?? ChartTheme.Dark).XScaleHeight) : 0; }
    }

    private double EffectiveShiftMargin
    {
        // Uses 70 px when no margin has been computed.
        get { EnsureAxisMetrics(ChartTheme ?? ChartTheme.Dark); return _effShiftMargin > 0 ? _effShiftMargin : 70.0; }
    }

    public override void Render(DrawingContext context)
    {
        // Paints the whole control. Later layers cover earlier ones, so moving a call changes what
        // is drawn on top.
        base.Render(context);
        // The label providers are shared by all charts: each chart points them at its own candles
        // and digits before drawing.
        DrawingManager.PriceLabelProvider = GetYAxisString;
        DrawingManager.TimeLabelProvider = GetXAxisString;
        var bounds = Bounds;
        // The label providers are set before this size check, so they are in place even when
        // nothing is painted.
        if (bounds.Width < 10 || bounds.Height < 10)
            return;

        // Brushes are created lazily on the first render, or again after the cached background
        // brush is cleared.
        if (_backgroundBrush == null)
            UpdateCachedResources();

        // The finally block resets this flag even if a drawing step throws.
        _isRendering = true;
        try
        {
            var theme = ChartTheme ?? ChartTheme.Dark;
            EnsureAxisMetrics(theme);
            double effectiveYScaleWidth = _effYScaleWidth > 0 ? _effYScaleWidth : theme.YScaleWidth;
            double effectiveXScaleHeight = ShowXAxis ? (_effXScaleHeight > 0 ? _effXScaleHeight : theme.XScaleHeight) : 0;

            // The plot area sits at the origin, the price scale in a right-hand column and the
            // time scale in a bottom strip. Example: 800x600 with a 60 px scale and an 18 px strip
            // gives a 740x582 plot area.
            var chartRect = new Rect(0, 0, bounds.Width - effectiveYScaleWidth, bounds.Height - effectiveXScaleHeight);
            var yScaleRect = new Rect(bounds.Width - effectiveYScaleWidth, 0, effectiveYScaleWidth, bounds.Height - effectiveXScaleHeight);
            var xScaleRect = new Rect(0, bounds.Height - effectiveXScaleHeight, bounds.Width - effectiveYScaleWidth, effectiveXScaleHeight);

            double shiftMargin = _effShiftMargin > 0 ? _effShiftMargin : 70.0;

            context.DrawRectangle(_backgroundBrush, null, bounds);

            if (Candles.Count > 0)
            {
                // The viewport's end index can pass the last candle because of the right-hand
                // shift, so both ends are clamped to real candles.
                int startIdx = Math.Max(0, _viewport.StartIndex);
                int endIdx = Math.Min(Candles.Count, _viewport.EndIndex);
                int visibleCount = endIdx - startIdx;

                int actualVisibleCount = _viewport.VisibleCandleCount;
                // The viewport's own count may include empty bars past the last candle. If it is
                // below 1, the clamped candle count is used instead.
                if (actualVisibleCount < 1) actualVisibleCount = visibleCount;

                if (visibleCount > 0)
                {
                    // Example: 740 px over 100 bars gives 7.4 px per bar. It is stored clamped to
                    // 0.5–50 unless the user fixed the spacing.
                    double barSpacing = chartRect.Width / actualVisibleCount;
                    if (!_isManualBarSpacing)
                    {
                        _viewport.SetBarSpacingSilent(Math.Clamp(barSpacing, 0.5, 50.0));
                    }

                    // Dynamic Shift computation
                    if (_isChartShiftEnabled && !_isShiftMarkerDragging && !ChartShiftManuallySet && barSpacing > 0 && !_isManualBarSpacing)
                    {
                        // Enough empty bars are reserved to fill the shift margin: 64 px at 7.4 px
                        // per bar gives ceil(8.65) = 9.
                        int neededShift = (int)Math.Ceiling(shiftMargin / barSpacing);
                        if (neededShift != ChartShiftBars)
                        {
                            int oldEndIndex = _viewport.EndIndex;
                            ChartShiftBars = Math.Clamp(neededShift, MinShiftBars, MaxShiftBars);
                            int maxEndIndex = Candles.Count + ChartShiftBars;
                            // The range is slid right only when the view was within two bars of
                            // the latest candle. A view scrolled back into history keeps its
                            // position.
                            if (oldEndIndex >= Candles.Count - 2)
                            {
                                int currentVisible = _viewport.EndIndex - _viewport.StartIndex;
                                _viewport.EndIndex = maxEndIndex;
                                _viewport.StartIndex = Math.Max(0, maxEndIndex - currentVisible);
                                // Changes made while rendering are not forwarded, so the new
                                // range is announced once this pass is over.
                                Dispatcher.UIThread.Post(BroadcastViewport);
                            }

                            // Moving the end index can change the visible bar count, so the
                            // spacing is recomputed to fit the new count.
                            actualVisibleCount = _viewport.VisibleCandleCount;
                            if (actualVisibleCount > 0)
                            {
                                barSpacing = chartRect.Width / actualVisibleCount;
                                _viewport.SetBarSpacingSilent(Math.Clamp(barSpacing, 0.5, 50.0));
                            }
                        }
                    }



                    // Auto-scale Y Axis
                    if (!IsManualYScale)
                    {
                        // The close of the middle visible candle is the reference price. Candles
                        // whose low or high falls outside 0.2×–5× of it are treated as outliers
                        // and skipped: with a reference of 100, a high of 600 (6.0×) is ignored.
                        double referencePrice = 0;
                        int visVlStart = endIdx - startIdx;
                        if (visVlStart > 0)
                        {
                            var centerCandle = Candles[startIdx + visVlStart / 2];
                            referencePrice = centerCandle.Close;
                        }

                        double minPrice = double.MaxValue;
                        double maxPrice = double.MinValue;
                        for (int i = startIdx; i < endIdx; i++)
                        {
                            var candle = Candles[i];
                            // A reference of zero or less turns the outlier filter off.
                            if (referencePrice > 0)
                            {
                                double lowRounded = candle.Low / referencePrice;
                                double highRounded = candle.High / referencePrice;
                                if (lowRounded < 0.2 || lowRounded > 5.0 || highRounded < 0.2 || highRounded > 5.0)
                                    continue;
                            }

                            if (candle.Low < minPrice) minPrice = candle.Low;
                            if (candle.High > maxPrice) maxPrice = candle.High;
                        }

                        // If no candle survived, or the range is flat, a ±1% band around the
                        // reference is used. With a reference of 0 this gives an empty range,
                        // which the next check widens.
                        if (minPrice >= maxPrice)
                        {
                            minPrice = referencePrice * 0.99;
                            maxPrice = referencePrice * 1.01;
                        }

                        double rawRange = maxPrice - minPrice;
                        // Keeps the range from collapsing to nothing, which would leave no
                        // vertical scale to draw with.
                        if (rawRange < 1e-5) rawRange = 0.001;
                        // Adds 10% of the range on each side: a 90–110 range gets 2 of padding and
                        // becomes 88–112, with _autoScaleRange set to 24.
                        double padding = rawRange * 0.1;

                        _viewport.SetPriceRangeSilent(minPrice - padding, maxPrice + padding);
                        _autoScaleRange = maxPrice + padding - (minPrice - padding);
                    }
                }
            }

            // The grid is drawn before the clip is pushed.
            DrawGrid(context, chartRect, theme);

            // Everything up to the finally block is clipped to the plot area, so candles, drawings
            // and indicators cannot spill onto the scales.
            var chartClip = context.PushClip(chartRect);
            try
            {
                if (ShowTickVolumes)
                    DrawTickVolumes(context, chartRect, theme);
                DrawCandles(context, chartRect, theme);
                _drawingManager.RenderAll(context, _viewport, chartRect.Width, chartRect.Height);
                DrawIndicators(context, chartRect);
                if (_showDarvasBoxes)
                    DrawDarvasBoxes(context, chartRect);
                if (_showTradeHistory)
                    DrawTradeHistory(context, chartRect);
            }
            finally
            {
                // Disposing pops the clip, so the scales drawn next are not cut off.
                chartClip.Dispose();
            }

            // Draw scales
            DrawYScale(context, yScaleRect, theme);
            DrawXScale(context, xScaleRect, theme);

            // Draw separator lines between chart and scales
            DrawScaleSeparators(context, chartRect);

            // Draw axis labels translated into chart coordinates
            var axisStateForAxis = context.PushTransform(Matrix.CreateTranslation(chartRect.X, chartRect.Y));
            try
            {
                _drawingManager.RenderAxisLabels(context, _viewport, chartRect.Width, chartRect.Height);
            }
            finally
            {
                axisStateForAxis.Dispose();
            }

            // Price lines and the shift marker come after the scales, so their tags can sit on top
            // of the price scale.
            DrawBidPriceLine(context, chartRect, yScaleRect, theme);
            DrawAskPriceLine(context, chartRect, yScaleRect);
            DrawPositionLines(context, chartRect, yScaleRect);
            DrawChartShift(context, chartRect);

            // Draw Crosshair
            if (_showCrosshair && _crosshairIndex >= 0)
                DrawCrosshair(context, chartRect, theme);

            // The measurement overlay is drawn only while a measure drag is active and has a start
            // bar.
            if (_crosshairMeasureDragging && _measureStartIndex >= 0)
                DrawCrosshairMeasurement(context, chartRect, theme);

            // The no-access overlay takes precedence: when both flags are set, only it is drawn.
            if (IsNoAccess)
            {
                DrawNoAccessOverlay(context, chartRect, theme);
            }
            else if (IsWaitingUpdate)
            {
                DrawWaitingUpdateOverlay(context, chartRect, theme);
            }
        }
        finally
        {
            _isRendering = false;
        }
    }

    /// <summary>
    /// Fills the plot area with the opaque background colour, hiding the chart below it. The
    /// message and the interval label are then stacked with a 6 px gap and centred as one block.
    /// </summary>
    private void DrawWaitingUpdateOverlay(DrawingContext context, Rect chartRect, ChartTheme theme)
    {
        // Opaque background
        var bgColor = theme.BackgroundColor;
        var bgBrush = new SolidColorBrush(Color.FromArgb(255, bgColor.R, bgColor.G, bgColor.B));
        context.DrawRectangle(bgBrush, null, chartRect);

        // Large semi-bold centered text
        var typeface = new Typeface("Segoe UI", FontStyle.Normal, FontWeight.SemiBold);
        // The font scales with the plot width, kept within 14–28: 740 px gives 33.6, which is
        // clamped to 28.
        double baseSize = Math.Max(14.0, Math.Min(28.0, chartRect.Width / 22.0));
        var textColor = theme.ScaleTextColor;
        var textBrush = new SolidColorBrush(textColor);
        var formattedText = new FormattedText("Waiting for update", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, baseSize, textBrush);

        // Display Interval label below the main text
        string intervalLabel = FormatIntervalLabel(Interval);
        var typefaceInterval = new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Medium);
        // The interval text is 80% of the main size, at least 11, and drawn with alpha 170 so it
        // appears dimmer than the message.
        double intervalFontSize = Math.Max(11.0, baseSize * 0.8);
        var intervalColor = Color.FromArgb(170, textColor.R, textColor.G, textColor.B);
        var intervalBrush = new SolidColorBrush(intervalColor);
        var intervalFormatted = new FormattedText(intervalLabel, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typefaceInterval, intervalFontSize, intervalBrush);

        double totalH = formattedText.Height + 6.0 + intervalFormatted.Height;
        double textY = chartRect.Y + (chartRect.Height - totalH) / 2.0;

        // Center horizontally
        double textX = chartRect.X + (chartRect.Width - formattedText.Width) / 2.0;
        context.DrawText(formattedText, new Point(textX, textY));

        // Center interval text horizontally
        double intervalX = chartRect.X + (chartRect.Width - intervalFormatted.Width) / 2.0;
        context.DrawText(intervalFormatted, new Point(intervalX, textY + formattedText.Height + 6.0));
    }

    /// <summary>
    /// Unlike the waiting overlay, this covers the whole control, scales included, with a
    /// semi-transparent (alpha 150) fill, so the chart stays faintly visible.
    /// </summary>
    private void DrawNoAccessOverlay(DrawingContext context, Rect chartRect, ChartTheme theme)
    {
        // Semi-transparent background fully covering the control
        var backgroundRect = new Rect(0, 0, Bounds.Width, Bounds.Height);
        var bgColor = theme.BackgroundColor;
        var bgBrush = new SolidColorBrush(Color.FromArgb(150, bgColor.R, bgColor.G, bgColor.B));
        context.DrawRectangle(bgBrush, null, backgroundRect);

        // Large Bold Centered Text
        var typeface = new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Bold);
        // The font is a tenth of the control width, kept within 30–72: 800 px gives 80, which is
        // clamped to 72.
        double baseSize = Math.Max(30.0, Math.Min(72.0, backgroundRect.Width / 10.0));

        var textColor = theme.ScaleTextColor;
        var textBrush = new SolidColorBrush(Color.FromArgb(102, textColor.R, textColor.G, textColor.B));
        var formattedText = new FormattedText("No Access Chart", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, baseSize, textBrush)
        {
            TextAlignment = TextAlignment.Center,
            MaxTextWidth = Math.Max(40.0, backgroundRect.Width - (Math.Max(24.0, backgroundRect.Width * 0.06) * 2.0)) // Centered with slight padding
        };

        // The side padding is max(24, 6% of width). The text is centred inside a box that starts
        // at this X and is MaxTextWidth wide: 800 px gives a padding of 48 and a 704 px box.
        double textX = backgroundRect.X + (Math.Max(24.0, backgroundRect.Width * 0.06));
        double textY = backgroundRect.Y + (backgroundRect.Height - formattedText.Height) / 2.0;
        context.DrawText(formattedText, new Point(textX, textY));
    }

    private static string FormatIntervalLabel(string interval)
    {
        // Attempt to map common MT4/MT5 style intervals to form M1/M15, etc.
        if (string.IsNullOrWhiteSpace(interval)) return string.Empty;
        // The match ignores case and surrounding spaces. Unknown values come back trimmed and
        // upper-cased, for example "2h" becomes "2H", and null or blank input gives an empty
        // string.
        string normalized = interval.Trim();
        switch (normalized.ToLowerInvariant())
        {
            case "1m": return "M1";
            case "5m": return "M5";
            case "15m": return "M15";
            case "30m": return "M30";
            case "1h": return "H1";
            case "4h": return "H4";
            case "1d": return "D1";
            case "1w": return "W1";
            case "mn":
            case "1mn":
            case "1month": return "MN";
            default: return normalized.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Picks a 1-2-5 grid step that is never smaller than the raw step, so lines end up at least
    /// about 22 px apart. Example: range 10 over 440 px gives 20 lines and a raw step of 0.5. The
    /// magnitude is 0.1 and the normalized value is 5, so the step is 0.5.
    /// </summary>
    private static double CalculateNicePriceStep(double priceRange, double chartHeight)
    {
        if (priceRange <= 0 || chartHeight < 1) return 1.0;
        double minPixelsBetweenLines = 22.0;
        // At least 3 lines are assumed, even on very short charts.
        double maxLines = Math.Max(3.0, chartHeight / minPixelsBetweenLines);
        double rawStep = priceRange / maxLines;

        // The normalized value is always in [1, 10). For example, range 7 over 300 px gives a raw
        // step of about 0.513, which normalizes to 5.13 and rounds up to 10 × 0.1 = 1.0.
        double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(rawStep)));
        double normalized = rawStep / magnitude;

        double niceStep;
        if (normalized <= 1.0)
            niceStep = 1.0 * magnitude;
        else if (normalized <= 2.0)
            niceStep = 2.0 * magnitude;
        else if (normalized <= 5.0)
            niceStep = 5.0 * magnitude;
        else
            niceStep = 10.0 * magnitude;

        return niceStep;
    }

    // -- Cache: Indicators --
    private SolidColorBrush GetOrCreateIndicatorBrush(Color color)
    {
        // Brushes are keyed by the colour's packed ARGB value, so each distinct colour creates one
        // brush that is reused across renders.
        uint hash = color.ToUInt32();
        if (!_indicatorBrushCache.TryGetValue(hash, out var brush))
        {
            brush = new SolidColorBrush(color);
            _indicatorBrushCache[hash] = brush;
        }
        return brush;
    }

    private Pen GetOrCreateIndicatorPen(IBrush brush)
    {
        // Pens are keyed by the brush object and always 1.5 px wide. A brush from the cache above
        // therefore maps to a single pen.
        if (!_indicatorPenCache.TryGetValue(brush, out var pen))
        {
            pen = new Pen(brush, 1.5);
            _indicatorPenCache[brush] = pen;
        }
        return pen;
    }
}
