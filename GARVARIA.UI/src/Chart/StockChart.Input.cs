using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.Drawing;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Avalonia.Controls;

namespace GARVARIA.UI.Chart;

public partial class StockChart
{
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // Crosshair-Measure beenden
        if (_crosshairMeasureDragging)
        {
            _crosshairMeasureDragging = false;
            // Messmodus nach dem Loslassen sofort beenden; die Toolbar wird per Event informiert.
            IsCrosshairMeasureMode = false;
            _measureStartIndex = -1;
            _measureEndIndex = -1;
            e.Pointer.Capture(null);
            Cursor = Cursor.Default;
            InvalidateVisual();
            CrosshairMeasureDeactivated?.Invoke();
            return;
        }

        // Drag of position line beenden
        if (_draggedPositionLine != null)
        {
            // These values are copied before the fields are reset below. The event further down
            // needs the values from the drag that just ended.
            var line = _draggedPositionLine;
            var hadActivation = _positionLineDragActivated;
            var newPrice = _draggedPositionLinePrice;
            var originalPrice = _draggedPositionLineOriginalPrice;

            _draggedPositionLine = null;
            _isPositionLineDragging = false;
            _positionLineDragActivated = false;
            e.Pointer.Capture(null);
            Cursor = Cursor.Default;

            // Event auslösen, wenn der Preis tatsächlich verändert wurde.
            // Ein Drag der Entry-Linie einer Market-Position erzeugt eine neue TakeProfit- bzw. StopLoss-Linie.
            if (hadActivation && Math.Abs(newPrice - originalPrice) > 0.00001)
            {
                var isEntryPrice  = line.LineType == PositionOverlayLineType.EntryPrice;
                var isPendingOrder = line.IsPendingOrder;
                // Nur fuer Market-Positionen entsteht eine neue TP/SL-Linie.
                PositionOverlayLineType? createdType = null;
                // Only the entry line of a market position creates a new line. For pending orders
                // the entry line itself is moved.
                if (isEntryPrice && !isPendingOrder)
                {
                    // BUY: TP liegt ueber Entry, SL darunter
                    // SELL: umgekehrt
                    var delta = newPrice - originalPrice;
                    // For example, on a buy entry at 1.1000 dragged to 1.1050, delta is positive,
                    // so the new line is a TakeProfit.
                    if (line.IsBuy)
                    {
                        createdType = delta > 0 ? PositionOverlayLineType.TakeProfit : PositionOverlayLineType.StopLoss;
                    }
                    else
                    {
                        createdType = delta > 0 ? PositionOverlayLineType.StopLoss : PositionOverlayLineType.TakeProfit;
                    }
                }

                PositionLineDragCompleted?.Invoke(this, new PositionLineDragCompletedEventArgs
                {
                    Ticket = line.Ticket,
                    LineType = line.LineType,
                    OriginalPrice = originalPrice,
                    NewPrice = newPrice,
                    IsBuy = line.IsBuy,
                    // Bei IsCreatingNewLine=true wird keine bestehende Linie geaendert,
                    // sondern eine neue TP/SL-Linie mit dem geaenderten Preisniveau angelegt.
                    IsCreatingNewLine = isEntryPrice && !isPendingOrder,
                    CreatedLineType = createdType,
                    IsPendingOrder = isPendingOrder
                });
            }
            InvalidateVisual();
            return;
        }

        // DrawingManager-Lasso beenden
        if (_drawingManager.OnPointerReleased())
        {
            InvalidateVisual();
            e.Pointer.Capture(null);
            return;
        }

        // The drag flags are sampled before they are cleared, because the notification and cursor
        // logic below depend on them.
        var wasShiftDragging = _isShiftMarkerDragging;
        var wasYAxisDragging = _isYAxisDragging; // Subscriber-Notification erst, wenn die Geste endet
        var wasAnyDrag = _isPanning || _isYAxisDragging || _isXAxisDragging || _isShiftMarkerDragging;
        _isPanning = false;
        _isYAxisDragging = false;
        _isXAxisDragging = false;
        _isShiftMarkerDragging = false;
        e.Pointer.Capture(null);

        // Shift-Wert bei Markerverschiebung manuell gesetzt → nicht mehr automatisch überschreiben
        if (wasShiftDragging)
        {
            ChartShiftManuallySet = true;
            InvalidateVisual();
        }

        // Wenn ein Drag stattfand, Subscriber benachrichtigen
        if (wasYAxisDragging || wasShiftDragging)
            NotifyUserViewChanged();

        // After a drag the cursor is recomputed from where the pointer now is, so an axis resize
        // cursor persists only while the pointer is still over an axis.
        if (wasAnyDrag)
        {
            var pos = e.GetPosition(this);
            var yRect = GetYScaleRect();
            var xRect = GetXScaleRect();

            if (yRect.Contains(pos))
                Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
            else if (xRect.Contains(pos))
                Cursor = new Cursor(StandardCursorType.SizeWestEast);
            else
                Cursor = Cursor.Default;
        }
    }


    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        var theme = ChartTheme ?? Models.ChartTheme.Dark;
        var chartWidth = GetChartRect().Width;
        // Wheel gestures have three meanings by position and modifiers: over the Y scale they zoom
        // price, with Shift or Ctrl they zoom time, and otherwise they scroll time.
        var pos = e.GetPosition(this);
        var yScaleRect = GetYScaleRect();

        if (yScaleRect.Contains(pos))
        {
            // Y-Achse Zoom
            var zoomFactor = e.Delta.Y > 0 ? 0.9 : 1.1;
            var range = _viewport.MaxPrice - _viewport.MinPrice;
            var center = (_viewport.MinPrice + _viewport.MaxPrice) / 2;
            var newRange = range * zoomFactor;
            var newMin = center - newRange / 2;
            var newMax = center + newRange / 2;
            ClampYAxisRange(ref newMin, ref newMax);
            _viewport.SetPriceRangeSilent(newMin, newMax);
            // Once the user zooms the price axis, auto-Y fitting is switched off until something
            // resets IsManualYScale.
            IsManualYScale = true;
            InvalidateVisual();
            NotifyUserViewChanged();
            e.Handled = true;
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ||
                 e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Zoom X
            var currentVisible = Math.Max(1, _viewport.EndIndex - _viewport.StartIndex);

            // Anzahl sichtbarer Kerzen direkt ändern.
            int newVisible;
            if (e.Delta.Y > 0)
                newVisible = Math.Max(MaxZoomMinVisibleCandles, (int)Math.Round(currentVisible * ZoomStepRatio));
            else
                newVisible = Math.Min(MaxVisibleCandles, (int)Math.Round(currentVisible / ZoomStepRatio));

            // At a limit the wheel event is still marked handled, so it does not bubble to a
            // parent scroll viewer.
            if (newVisible == currentVisible) { e.Handled = true; return; }

            // Fokus-Index unter dem Mauszeiger — Viewport so positionieren, dass das
            // Zentrum von newVisible auf diesem Index liegt.
            var focusIdx = _viewport.XToIndex(pos.X, chartWidth, theme.YScaleWidth);
            var leftHalf = newVisible / 2;
            // Only the left edge is clamped to 0. The window width stays exactly newVisible.
            _viewport.StartIndex = Math.Max(0, focusIdx - leftHalf);
            _viewport.EndIndex = _viewport.StartIndex + newVisible;
        }
        else
        {
            // Scroll X
            // Delta ist normalerweise 1 pro Scroll-Klick
            var scrollAmount = (int)(e.Delta.Y * -3); // -3 Kerzen pro Klick

            // Falls Delta klein ist (z.B. 0.1 bei sehr feinem Scrollen), trotzdem minimal bewegen
            if (scrollAmount == 0 && e.Delta.Y != 0)
            {
                scrollAmount = e.Delta.Y > 0 ? -1 : 1;
            }

            var newStart = _viewport.StartIndex + scrollAmount;
            var newEnd = _viewport.EndIndex + scrollAmount;

            // Both clamping branches keep the current window width and only pin it to the nearest
            // edge, so scrolling past an edge never shrinks the view.
            if (newStart >= 0 && newEnd <= MaxEndIndex)
            {
                _viewport.SetVisibleRange(newStart, newEnd);
            }
            else if (newStart < 0)
            {
                var range = _viewport.EndIndex - _viewport.StartIndex;
                _viewport.SetVisibleRange(0, range);
            }
            else if (newEnd > MaxEndIndex)
            {
                var range = _viewport.EndIndex - _viewport.StartIndex;
                _viewport.SetVisibleRange(Math.Max(0, MaxEndIndex - range), MaxEndIndex);
            }

            // Nachladen bei Scroll nach links — 800ms-Cooldown verhindert Spam bei schnellem Scrollen
            if (scrollAmount < 0 && _viewport.StartIndex <= 5)
            {
                RequestLoadMoreHistory();
            }
        }

        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _showCrosshair = false;
        _hoveredPositionLine = null;
        Cursor = Cursor.Default;
        InvalidateVisual();
    }

    public ChartCoordinates PixelToCoordinates(Point pixel)
    {
        var chartRect = GetChartRect();
        var index = _viewport.XToIndex(pixel.X, chartRect.Width, EffectiveYScaleWidth);
        var price = _viewport.YToPrice(pixel.Y, chartRect.Height);
        return new ChartCoordinates(index, price);
    }

    public Point CoordinatesToPixel(ChartCoordinates coordinates)
    {
        var chartRect = GetChartRect();
        var x = _viewport.IndexToX((int)coordinates.X, chartRect.Width, EffectiveYScaleWidth);
        var y = _viewport.PriceToY(coordinates.Y, chartRect.Height);
        return new Point(x, y);
    }

    public void Refresh() => InvalidateVisual();

    public (int Start, int End) GetVisibleXRange() => (_viewport.StartIndex, _viewport.EndIndex);

    public (double Min, double Max) GetVisibleYRange() => (_viewport.MinPrice, _viewport.MaxPrice);

    // Zoom In/Out Slider Steps
    public bool CanZoomIn => ZoomInStep < 5 && (_viewport.EndIndex - _viewport.StartIndex) > MaxZoomMinVisibleCandles;
    public bool CanZoomOut
    {
        get
        {
            // Wenn wir hineingezoomt sind (Step > 0), können wir raus.
            if (ZoomInStep > 0) return true;
            
            // Ansonsten schauen wir, ob wir von der aktuellen, nicht im Slider-Step erfassten
            // Breite (zB durch manuelles Mausrad-Zoom) nach außen zoomen können.
            int currentVisible = _viewport.EndIndex - _viewport.StartIndex;
            // The out-zoom limit never drops below 21 candles, even for short series. For example,
            // with 5 candles the limit is still 21.
            int maxAllowed = Math.Min(MaxVisibleCandles, Math.Max(CandleCount, 21));
            return currentVisible < maxAllowed;
        }
    }

    // Explicit max/min properties for the UI to display
    public int MaxZoomInVisibleCandles => MaxZoomMinVisibleCandles;
    public int MaxZoomOutVisibleCandles => Math.Min(MaxVisibleCandles, Math.Max(CandleCount, 21));

    private int ZoomTargetForStep(int step)
    {
        // step: 0 = Baseline, 1-5 = schrittweise hineinzoomen, 5 = maximaler Zoom.
        if (step <= 0) return Math.Max(21, _zoomBaselineVisible);
        if (step >= 5) return MaxZoomMinVisibleCandles;

        // Exponentiell von der Baseline bis 20 Kerzen.
        int anchor = Math.Max(21, _zoomBaselineVisible);
        // Geometric interpolation from the baseline toward 20 candles over five steps. For
        // example, with an anchor of 100 and step 1, the ratio is 0.2^0.2 ≈ 0.725, which gives 72
        // candles. Step 2 gives about 53.
        double ratio = Math.Pow(20.0 / anchor, step / 5.0);
        return Math.Max(MaxZoomMinVisibleCandles, (int)Math.Round(anchor * ratio));
    }

    private void ApplyZoomTarget(int newVisible)
    {
        // Zoom steps keep the current centre index. Enforcing the minimum width is left to
        // SetVisibleXRange.
        int center = (_viewport.StartIndex + _viewport.EndIndex) / 2;
        int start = center - (newVisible / 2);
        SetVisibleXRange(start, start + newVisible);
    }

    public void StepZoomIn()
    {
        if (!CanZoomIn) return;
        if (ZoomInStep == 0)
            _zoomBaselineVisible = Math.Max(21, _viewport.EndIndex - _viewport.StartIndex);
        ZoomInStep++;
        ApplyZoomTarget(ZoomTargetForStep(ZoomInStep));
    }

    public void StepZoomOut()
    {
        if (ZoomInStep > 0)
        {
            ZoomInStep--;
            ApplyZoomTarget(ZoomTargetForStep(ZoomInStep));
        }
        else
        {
            // Raus von der aktuellen, nicht im Slider gemappten Ansicht (Mausrad-Zoom)
            int currentVisible = _viewport.EndIndex - _viewport.StartIndex;
            int maxAllowed = MaxZoomOutVisibleCandles; // Berücksichtigt CandleCount
            if (currentVisible >= maxAllowed) return;

            // The +1 guarantees progress when rounding currentVisible / ZoomStepRatio would give
            // back the same width. Storing the result as baseline keeps step 0 at this new width.
            int targetVisible = Math.Min(maxAllowed, Math.Max(currentVisible + 1, (int)Math.Round(currentVisible / ZoomStepRatio)));
            _zoomBaselineVisible = targetVisible;
            ApplyZoomTarget(targetVisible);
        }
    }

    public void ResetZoomStep()
    {
        ZoomInStep = 0;
        _zoomBaselineVisible = DefaultVisibleCandles;
    }

    /// <summary>Pixel-Width einer Kerze (= BarSpacing).</summary>
    public double BarSpacing => _viewport.BarSpacing;

    /// <summary>Zeitstempel der momentan letzten sichtbaren Kerze — Anker fuer Reload-Wiederherstellung.</summary>
    public long GetAnchorTimestampMs()
    {
        int n = Candles.Count;
        if (n == 0) return 0;
        // EndIndex can lie beyond the last candle because of the right margin (ChartShiftBars), so
        // it is clamped into the data. An empty series yields 0, which FindNearestCandleIndex
        // treats as "latest".
        int idx = Math.Clamp(_viewport.EndIndex - 1, 0, n - 1);
        return Candles[idx].Time;
    }

    // Markiert den nächsten Candles-Wechsel als View-erhaltend (Init-Reload).
    public void BeginPreserveView()
    {
        _preserveViewOnNextCandlesAssignment = true;
    }

    /// <summary>
    /// Reiht addedCount Kerzen vor der aktuellen Liste ein (Lazy-History) und haelt den Viewport stabil.
    /// Kerzen-Indizes verschieben sich um addedCount; ohne Shift wuerde der Viewport auf alte Daten zeigen
    /// und das Laden weiterer History sofort erneut ausgeloest (Scroll-Feedback-Loop).
    /// </summary>
    public void BeginPreserveViewForPrepend(int addedCount)
    {
        // Non-positive counts leave any pending prepend shift untouched.
        if (addedCount <= 0) return;
        _preserveViewForPrepend = true;
        _preserveViewPrependShift = addedCount;
    }

    public event Action? LoadMoreHistoryRequested;

    /// <summary>
    /// Lädt weitere Historie — aber höchstens alle 800ms, damit schnelles Scrollen
    /// nicht pro Event einen Nachlade-Request auslöst.
    /// </summary>
    private void RequestLoadMoreHistory()
    {
        var now = DateTime.UtcNow;
        // Calls within 800 ms of the last accepted request are dropped, not queued.
        if ((now - _lastLoadMoreHistoryRequest).TotalMilliseconds < LoadMoreHistoryCooldownMs) return;
        _lastLoadMoreHistoryRequest = now;
        LoadMoreHistoryRequested?.Invoke();
    }

    // Notifiziert Subscriber, dass der Viewport sich durch eine Benutzereingabe geändert hat.
    private void NotifyUserViewChanged()
    {
        // Waehrend des Renderns keine Subscriber aufrufen.
        if (_isRendering) return;
        ViewportChanged?.Invoke(_viewport.StartIndex, _viewport.EndIndex, _viewport.MinPrice, _viewport.MaxPrice);
    }

    public void BroadcastViewport()
    {
        ViewportChanged?.Invoke(_viewport.StartIndex, _viewport.EndIndex, _viewport.MinPrice, _viewport.MaxPrice);
    }

    public void ApplyUserState(GARVARIA.UI.Chart.Services.ChartUserState state)
    {
        // Without candles there is nothing to anchor indices to, so the saved state is ignored
        // entirely, not deferred.
        if (state == null || Candles.Count == 0) return;
        int count = Candles.Count;

        _isAutoScrollEnabled  = state.IsAutoScrollEnabled;
        // ChartShiftBars zuerst setzen
        ChartShiftBars        = Math.Max(0, state.ChartShiftBars);
        ChartShiftManuallySet = state.ChartShiftManuallySet;

        if (state.BarSpacing > 0)
            _viewport.SetBarSpacingSilent(state.BarSpacing);

        // Slider-/Zoom-Zustand: Step + Baseline uebernehmen.
        ZoomInStep = Math.Clamp(state.ZoomInStep, 0, 5);
        // A saved baseline at or below the minimum zoom width is treated as invalid and replaced
        // by the default.
        _zoomBaselineVisible = state.ZoomBaselineVisible > MaxZoomMinVisibleCandles
            ? state.ZoomBaselineVisible
            : DefaultVisibleCandles;

        if (state.IsAutoScrollEnabled)
        {
            // Rechter Rand an letzte Kerze verankern (plus ChartShiftBars Platz rechts).
            int desiredVisible = Math.Max(10, state.VisibleCandleCount);
            int end   = count + ChartShiftBars;
            int start = Math.Max(0, end - desiredVisible);
            _viewport.EndIndex   = end;
            _viewport.StartIndex = start;
        }
        else
        {
            // User hatte in die Vergangenheit gescrollt — Zeitstempel-Anker wiederherstellen.
            int anchorIdx = FindNearestCandleIndex(state.AnchorTimestampMs);
            int desiredVisible = Math.Max(10, state.VisibleCandleCount);
            // The right edge is one past the anchor candle plus the margin, but never beyond the
            // live end. For example, with 500 candles, a shift of 5 and the anchor at index 299,
            // end = min(505, 305) = 305.
            int end = Math.Min(count + ChartShiftBars, anchorIdx + 1 + ChartShiftBars);
            int start = Math.Max(0, end - desiredVisible);
            _viewport.EndIndex = end;
            _viewport.StartIndex = start;
        }

        // Manueller Y-Zoom: gespeicherten Preisbereich mit den sichtbaren Kerzen abgleichen.
        // Passt er nicht zu den Daten oder ist er viel zu weit, wird auf Auto-Y zurueckgefallen.
        bool manualY = state.IsManualYScale && state.MaxPrice > state.MinPrice;
        if (manualY)
        {
            int startIdx = Math.Max(0, _viewport.StartIndex);
            int endIdx = Math.Min(Candles.Count, _viewport.EndIndex);
            if (startIdx < endIdx)
            {
                double dataMin = double.MaxValue, dataMax = double.MinValue;
                for (int i = startIdx; i < endIdx; i++)
                {
                    var c = Candles[i];
                    if (c.Low < dataMin) dataMin = c.Low;
                    if (c.High > dataMax) dataMax = c.High;
                }
                if (dataMin < dataMax)
                {
                    double dataRange = dataMax - dataMin;
                    double savedRange = state.MaxPrice - state.MinPrice;
                    // The saved range is rejected if it cuts off visible data or is more than 6
                    // times the data span. For example, data of 100..110 rejects any saved range
                    // wider than 60.
                    if (state.MinPrice > dataMin || state.MaxPrice < dataMax ||
                        (dataRange > 0 && savedRange > dataRange * 6))
                        manualY = false;
                }
            }
        }

        if (manualY)
        {
            _viewport.SetPriceRangeSilent(state.MinPrice, state.MaxPrice);
            IsManualYScale = true;
        }
        else
        {
            IsManualYScale = false;
        }

        InvalidateVisual();
    }

    public GARVARIA.UI.Chart.Services.ChartUserState? CaptureUserState()
    {
        if (Candles.Count == 0) return null;
        return new GARVARIA.UI.Chart.Services.ChartUserState
        {
            AnchorTimestampMs    = GetAnchorTimestampMs(),
            VisibleCandleCount   = Math.Max(10, _viewport.EndIndex - _viewport.StartIndex),
            ChartShiftBars       = ChartShiftBars,
            ChartShiftManuallySet= ChartShiftManuallySet,
            IsAutoScrollEnabled  = _isAutoScrollEnabled,
            IsManualYScale       = IsManualYScale,
            MinPrice             = IsManualYScale ? _viewport.MinPrice : 0,
            MaxPrice             = IsManualYScale ? _viewport.MaxPrice : 0,
            BarSpacing           = _viewport.BarSpacing,
            ZoomInStep           = ZoomInStep,
            ZoomBaselineVisible  = _zoomBaselineVisible,
        };
    }

    /// <summary>
    /// Sucht den Bar-Index für einen Zeitstempel per Binary search (O(log n)).
    /// Bei targetMs &lt;= 0 letzte Kerze, sonst erste Kerze &gt;= target; gibt es keine, die letzte Kerze.
    /// </summary>
    private int FindNearestCandleIndex(long targetMs)
    {
        int n = Candles.Count;
        // With no candles the result is 0. Callers must not index Candles with it.
        if (n == 0) return 0;
        if (targetMs <= 0) return n - 1;
        // Lower-bound-Search: erste Kerze mit Time >= target
        int lo = 0, hi = n - 1;
        while (lo < hi)
        {
            // This is a lower-bound search. For times 10, 20, 30 and target 25, it ends at lo = 2.
            // A target later than every candle returns the last index.
            int mid = (lo + hi) >> 1;
            if (Candles[mid].Time < targetMs) lo = mid + 1;
            else hi = mid;
        }
        if (Candles[lo].Time < targetMs) return n - 1;
        return lo;
    }

    public bool IsAutoScrollEnabled
    {
        get => _isAutoScrollEnabled;
        set
        {
            // Nur bei tatsaechlicher Aenderung reagieren.
            if (_isAutoScrollEnabled == value) return;
            _isAutoScrollEnabled = value;
            if (value) ScrollToEnd();
            // User-Aenderung: Subscriber informieren
            NotifyUserViewChanged();
        }
    }

    public bool IsChartShiftEnabled
    {
        get => _isChartShiftEnabled;
        set
        {
            _isChartShiftEnabled = value;
            // Empty space = desired gap between last candle and right chart edge (never the zoom breadth).
            if (value)
            {
                // Enabling keeps an existing margin of 10 or more. Otherwise it uses 20.
                if (ChartShiftBars < 10) ChartShiftBars = 20;
                ChartShiftManuallySet = false;
            }
            else
            {
                ChartShiftBars = 0;
            }

            // Update view if we are near the end
            if (Candles.Count > 0)
            {
                int visibleBars = _viewport.EndIndex - _viewport.StartIndex;
                int newEnd = Candles.Count + ChartShiftBars;
                
                // If user was at the very end, keep them there
                if (_viewport.EndIndex >= Candles.Count - 2)
                {
                    _viewport.EndIndex = newEnd;
                    _viewport.StartIndex = Math.Max(0, newEnd - visibleBars);
                }
            }

            InvalidateVisual();
        }
    }

    public void ScrollToEnd()
    {
        if (Candles.Count == 0) return;
        
        var visibleBars = _viewport.EndIndex - _viewport.StartIndex;
        // A collapsed window falls back to the default width, not to a zero-width view at the end.
        if (visibleBars < 1) visibleBars = DefaultVisibleCandles;

        var end = Candles.Count + ChartShiftBars;
        var start = Math.Max(0, end - visibleBars);

        _viewport.StartIndex = start;
        _viewport.EndIndex = end;
        InvalidateVisual();
    }

    public void SetVisibleXRange(int start, int end)
    {
        // Enforce minimum zoom if we have enough data
        if (CandleCount >= MaxZoomMinVisibleCandles && (end - start) < MaxZoomMinVisibleCandles)
        {
            var center = (start + end) / 2;
            // The enforced window starts 10 before the computed centre and is exactly
            // MaxZoomMinVisibleCandles wide.
            start = center - 10;
            end = start + MaxZoomMinVisibleCandles;
        }

        _viewport.StartIndex = start;
        _viewport.EndIndex = end;
        InvalidateVisual();
    }

    public void SetVisibleYRange(double min, double max)
    {
        _viewport.MinPrice = min;
        _viewport.MaxPrice = max;
        InvalidateVisual();
    }

    public void SetFixedYRange(double? min, double? max)
    {
        // Invalid or inverted bounds, including either side null, switch back to auto-Y rather
        // than being ignored.
        if (min.HasValue && max.HasValue && max.Value > min.Value)
        {
            _viewport.SetPriceRangeSilent(min.Value, max.Value);
            IsManualYScale = true;
        }
        else
        {
            IsManualYScale = false;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Expliziter Bar-Abstand pro Kerze (0.5 bis 50). Die Anzahl sichtbarer Kerzen ergibt sich
    /// aus der Chartbreite; der rechte Rand bleibt erhalten.
    /// `null` hebt den festen Abstand auf.
    /// </summary>
    public void SetFixedBarSpacing(double? pointsPerBar)
    {
        if (pointsPerBar.HasValue && pointsPerBar.Value > 0)
        {
            // A spacing of 0 or less means "not fixed". Positive values are clamped into 0.5..50.
            _viewport.BarSpacing = Math.Clamp(pointsPerBar.Value, 0.5, 50.0);
            _isManualBarSpacing = true;
            double chartWidthForFit = Math.Max(10.0, GetChartRect().Width);
            // For example, a chart 800 wide at a spacing of 8 shows 100 bars. At least 5 bars are
            // always shown.
            int visibleBars = Math.Max(MinVisibleCandles, (int)(chartWidthForFit / _viewport.BarSpacing));
            // Rechter Rand wie ankommend behalten (kein Absprung nach links).
            int anchorEnd = _viewport.EndIndex > 0 ? _viewport.EndIndex : Candles.Count + ChartShiftBars;
            _viewport.StartIndex = Math.Max(0, anchorEnd - visibleBars);
            _viewport.EndIndex = anchorEnd;
        }
        else
        {
            _isManualBarSpacing = false;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Aktiviert/deaktiviert den Crosshair-Messmodus.
    /// Legt das Maus-Zeiger-Icon entsprechend auf Kreuz oder Normal.
    /// </summary>
    public void SetCrosshairMeasureMode(bool enabled)
    {
        IsCrosshairMeasureMode = enabled;
        _crosshairMeasureDragging = false;
        _measureStartIndex = -1;
        _measureEndIndex = -1;
        if (enabled)
            Cursor = new Cursor(StandardCursorType.Cross);
        else
            Cursor = Cursor.Default;
        InvalidateVisual();
    }

    /// <summary>
    /// Wird ausgelöst, wenn der Crosshair-Mess-Modus nach einem Loslassen automatisch beendet wird
    /// (vom Chart selbst durch OnPointerReleased ausgelöst).
    /// Die Toolbar-Seite setzt dann ihren Toggle-Button-Zustand zurück.
    /// </summary>
    public event Action? CrosshairMeasureDeactivated;
    #region Public API

    /// <summary>
    /// Chart-Bounds in Bildschirmkoordinaten
    /// </summary>
    public Rect ChartBounds => GetChartRect();

    /// <summary>
    /// Anzahl der Kerzen
    /// </summary>
    public int CandleCount => Candles?.Count ?? 0;

    /// <summary>
    /// Neuen Candle hinzufügen
    /// </summary>
    public void AddCandle(Candle candle)
    {
         // Dispatch to UI Thread safely to allow collection modification
         Dispatcher.UIThread.Post(() => 
         {
             Candles.Add(candle);
             
             // Auto-scroll logic
             if (_isAutoScrollEnabled || (_viewport.EndIndex >= Candles.Count - 1))
             {
                 var visibleBars = _viewport.EndIndex - _viewport.StartIndex;
                 // Shift wirkt nur als Leerraum rechts von der letzten Kerze — nie als zusätzlicher
                 // Fensterinhalt.
                 var newEnd = Candles.Count + ChartShiftBars;
                 _viewport.EndIndex = newEnd;
                 _viewport.StartIndex = Math.Max(0, newEnd - visibleBars);
             }

             if (!ShouldSuspendTickRender())
                 InvalidateVisual();
         });
    }

    /// <summary>
    /// Letzte Kerze aktualisieren
    /// </summary>
    public void UpdateLastCandle(Candle candle)
    {
        Dispatcher.UIThread.Post(() => 
        {
            if (Candles.Count > 0)
            {
                Candles[Candles.Count - 1] = candle;

                // Bei gleicher Kerzenanzahl keinen Auto-Scroll anstossen, wenn das Ende bereits
                // stimmt — sonst wuerden bei jedem Tick identische Werte neu gesetzt.
                var targetEnd = Candles.Count + ChartShiftBars;
                // Without auto-scroll, the viewport moves only when it sits at the end but its
                // edge differs from the target, so repeated ticks do not rewrite identical values.
                if (_isAutoScrollEnabled ||
                    (_viewport.EndIndex >= Candles.Count - 1 && _viewport.EndIndex != targetEnd))
                {
                    var visibleBars = _viewport.EndIndex - _viewport.StartIndex;
                    _viewport.EndIndex = targetEnd;
                    _viewport.StartIndex = Math.Max(0, targetEnd - visibleBars);
                }
                // Kein Rendern, solange das Tick-Rendering ausgesetzt ist.
                if (!ShouldSuspendTickRender())
                    InvalidateVisual();
            }
        });
    }

    /// <summary>
    /// Kerzendaten setzen
    /// </summary>
    public void SetCandles(IEnumerable<Candle> candles)
    {
        Dispatcher.UIThread.Post(() => 
        {
            // A new collection is assigned rather than cleared in place. Any preserve-view flags
            // are applied by the Candles assignment path.
            Candles = new ObservableCollection<Candle>(candles);
        });
    }

    public static bool IsGenericIndicatorName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name.StartsWith(GenericIndicatorPrefix, StringComparison.Ordinal);

    public static string GetGenericIndicatorType(string name) =>
        IsGenericIndicatorName(name) ? name[GenericIndicatorPrefix.Length..] : name;

    /// <summary>
    /// Übersetzt einen User-facing `PaneName` (z. B. KST Oscillator#2 oder Force Index)
    /// in den tatsächlichen internen `_indicatorConfigs`-Schlüssel.
    /// <para/>
    /// Vergleicht den Kern-Namen (ohne '(Params)' und '#n'-Suffix) mit Config-Namen,
    /// Pane-Aliasen und Display-Namen generischer Indikatoren.
    /// </summary>
    public string? ResolveIndicatorNameForOscillatorPane(string? paneName)
    {
        if (string.IsNullOrWhiteSpace(paneName)) return null;
        string coreName = ExtractOscillatorPaneCoreName(paneName);
        // The first matching config wins, so the order of _indicatorConfigs decides ties.
        foreach (var (name, _, _, _, _) in _indicatorConfigs)
        {
            if (IsOscillatorPaneMatch(name, paneName, coreName)) return name;
        }
        return null;
    }

    private bool IsOscillatorPaneMatch(string configName, string paneName, string coreName)
    {
        // The full pane name is tried first, then the core name, then aliases.
        if (string.Equals(configName, paneName, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(configName, coreName, StringComparison.OrdinalIgnoreCase)) return true;

        if (IsGenericIndicatorName(configName))
        {
            if (_genericOscillatorPaneNames.TryGetValue(configName, out var aliasPaneBase)
                && string.Equals(aliasPaneBase, coreName, StringComparison.OrdinalIgnoreCase))
                return true;
            if (_genericIndicatorDisplayNames.TryGetValue(configName, out var displayName)
                && string.Equals(displayName, coreName, StringComparison.OrdinalIgnoreCase))
                return true;
            string genericType = GetGenericIndicatorType(configName);
            return string.Equals(genericType, coreName, StringComparison.OrdinalIgnoreCase);
        }

        // Built-in config keys differ from their pane titles. Each key matches only its own title,
        // compared without regard to case.
        return configName switch
        {
            "STOCH" => coreName.Equals("Stochastic", StringComparison.OrdinalIgnoreCase),
            "WilliamsR" => coreName.Equals("Williams %R", StringComparison.OrdinalIgnoreCase),
            "AD" => coreName.Equals("A/D", StringComparison.OrdinalIgnoreCase),
            "ForceIndex" => coreName.Equals("Force Index", StringComparison.OrdinalIgnoreCase),
            "GatorOscillator" => coreName.Equals("Gator", StringComparison.OrdinalIgnoreCase),
            "BearsPower" => coreName.Equals("Bears Power", StringComparison.OrdinalIgnoreCase),
            "BullsPower" => coreName.Equals("Bulls Power", StringComparison.OrdinalIgnoreCase),
            "Chaikin" => coreName.Equals("Chaikin Oscillator", StringComparison.OrdinalIgnoreCase),
            "AroonOsc" => coreName.Equals("Aroon Osc", StringComparison.OrdinalIgnoreCase),
            "ChaikinVol" => coreName.Equals("Chaikin Vol", StringComparison.OrdinalIgnoreCase),
            "WilliamsAD" => coreName.Equals("Williams A/D", StringComparison.OrdinalIgnoreCase),
            "MarketFacilitationIndex" => coreName.Equals("Market Facilitation Index", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>
    /// Entfernt „(Params)“ (ab der ersten „(“) und ein anhängendes numerisches „#2“-Suffix.
    /// </summary>
    private static string ExtractOscillatorPaneCoreName(string paneName)
    {
        var coreName = paneName;
        int parenStart = coreName.IndexOf('(');
        // The index is tested > 0, so a name beginning with '(' is kept whole. For example, "Force
        // Index(13)" becomes "Force Index".
        if (parenStart > 0) coreName = coreName[..parenStart];
        coreName = coreName.Trim();
        int hashIdx = coreName.LastIndexOf('#');
        if (hashIdx > 0)
        {
            var suffix = coreName[(hashIdx + 1)..].Trim();
            // Only all-digit suffixes are stripped. "KST Oscillator#2" becomes "KST Oscillator",
            // while "A#b" stays as it is.
            if (suffix.Length > 0 && suffix.All(char.IsDigit))
                coreName = coreName[..hashIdx].Trim();
        }
        return coreName.Trim();
    }

    private static string ToGenericIndicatorName(string indicatorType) =>
        GenericIndicatorPrefix + indicatorType;

    /// <summary>
    /// Zum Zeitstempel scrollen
    /// </summary>
    public void ScrollToTime(long timestamp)
    {
        // This is a linear scan to the first candle at or after the timestamp, and that candle is
        // centred in the view. If every candle is earlier, the view does not move.
        for (int i = 0; i < Candles.Count; i++)
        {
            if (Candles[i].Time >= timestamp)
            {
                var visible = _viewport.EndIndex - _viewport.StartIndex;
                var halfVisible = visible / 2;
                _viewport.StartIndex = Math.Max(0, i - halfVisible);
                _viewport.EndIndex = _viewport.StartIndex + visible;
                InvalidateVisual();
                break;
            }
        }
    }
    /// <summary>
    /// Zeichenobjekt hinzufügen
    /// </summary>
    public void AddDrawingObject(DrawingObject drawingObject)
    {
        _drawingObjects.Add(drawingObject);
        InvalidateVisual();
    }

    /// <summary>
    /// Zeichenobjekt entfernen
    /// </summary>
    public bool RemoveDrawingObject(string key)
    {
        // Only the first object with that key is removed. Duplicates stay.
        var obj = _drawingObjects.FirstOrDefault(d => d.Key == key);
        if (obj != null)
        {
            _drawingObjects.Remove(obj);
            InvalidateVisual();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Alle Zeichenobjekte löschen
    /// </summary>
    public void ClearDrawingObjects()
    {
        _drawingObjects.Clear();
        InvalidateVisual();
    }

    /// <summary>
    /// Horizontale Linie hinzufügen
    /// </summary>
    public void AddHorizontalLine(double price, Color? color = null)
    {
        var line = new HorizontalLine(price)
        {
            LineColor = color ?? Colors.Yellow
        };
        // Horizontal and alert lines go to the drawing manager, while Fibonacci retracements go to
        // _drawingObjects. ClearDrawingObjects therefore does not remove these lines.
        _drawingManager.AddDrawing(line);
        InvalidateVisual();
    }

    /// <summary>
    /// Preis-Alert als horizontale Linie hinzufügen.
    /// </summary>
    public void AddAlertLine(double price, Color? color = null, ulong alertId = 0)
    {
        var line = new AlertLine(price, alertId);
        if (color.HasValue) line.LineColor = color.Value;
        _drawingManager.AddDrawing(line);
        InvalidateVisual();
    }

    /// <summary>
    /// Fibonacci Retracements hinzufügen
    /// </summary>
    public void AddFibonacciRetracements(int startIndex, double startPrice, 
        int endIndex, double endPrice, Color? color = null)
    {
        var fib = new FibonacciRetracements(startIndex, startPrice, endIndex, endPrice)
        {
            LineColor = color ?? Colors.Yellow
        };
        AddDrawingObject(fib);
    }

    #endregion


    // Chart shift state — property needed by MainWindow for persistence
    public int ChartShiftBars { get; private set; }

    /// <summary>True when the user has explicitly dragged the shift marker to a non-zero position.</summary>
    public bool ChartShiftManuallySet { get; private set; }

    public bool IsManualYScale { get; private set; } = false;

    public bool IsCrosshairMeasureMode { get; private set; } = false;
}
