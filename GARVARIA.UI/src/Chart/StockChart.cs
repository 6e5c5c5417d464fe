using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Indicators;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.Oscillators;
using GARVARIA.UI.ViewModels;
using Avalonia.Threading;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Rendering;

namespace GARVARIA.UI.Chart;

/// <summary>
/// High-performance stock chart control optimized for fast tick-by-tick updates.
/// Directly renders DrawingContext without DrawingImage conversion overhead.
/// </summary>
public partial class StockChart : Control
{

    /// <summary>
    /// Minimum interval between render frames (in Stopwatch timestamp units).
    /// Scales with the number of registered chart panels so that more panels
    /// render less often.
    /// </summary>
    private static long GetEffectiveMinRenderIntervalTicks()
    {
        // Returns a step function of the registered chart count: 1 panel gives the shortest
        // interval, and more than 8 gives the longest. Each step shortens the per-panel redraw
        // rate so the total redraw load stays bounded.
        int n = ChartViewModelRegistry.Instance.TotalRegisteredCount;
        if (n <= 1) return 2_000_000;
        if (n <= 2) return 3_300_000;
        if (n <= 4) return 5_000_000;
        if (n <= 8) return 10_000_000;
        return 20_000_000;
    }

    private static string FormatDateTime(long timestamp)
    {
        // Direct computation is faster than caching for double-based crosshair positions
        // because the input is never exactly equal to a cached value (floating point).
        // The real cost was string allocation, which is addressed by render throttle.
        var dateTime = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
        return dateTime.ToString("yyyy.MM.dd HH:mm");
    }

    /// <summary>
    /// C.1 DD-2 Section 4.4: ContextRequested override.
    /// Handles right-click context menu per DD-2 Section 4.4.
    /// </summary>
    private void OnChartContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        Point position;
        try
        {
            // Keyboard-triggered context requests may carry no pointer position; those are
            // ignored.
            if (!e.TryGetPosition(this, out position)) return;

            // 2 GA-9: ContextRequested now fires for all right-clicks (before was Tapped with IsRightButton filter)
            // Check if drawing panel or draw mode — suppress context menu if entering draw mode
            if (IsDrawingPanelOpen || _isDrawingMode)
            {
                return;
            }

            var theme = ChartTheme ?? ChartTheme.Dark;
            EnsureAxisMetrics(theme);
            double scaleMarginRight = EffectiveYScaleWidth;
            double scaleAreaHeight = EffectiveXScaleHeight;
            var scaleRect = new Rect(0, 0, Bounds.Width - scaleMarginRight, Bounds.Height - scaleAreaHeight);

            // Only show context menu within the scale area
            if (!scaleRect.Contains(position))
                return;

            double index = _viewport.XToIndex(position.X, scaleRect.Width, scaleMarginRight);
            double price = _viewport.YToPrice(position.Y, scaleRect.Height);

            // 6 GA-17: Drawing hit test for context menu — shows drawing-specific menu
            var hit = HitTestDrawingForContextMenu(index, price, scaleRect.Width, scaleRect.Height);
            if (hit != null)
            {
                // Show drawing context menu with options: Remove, Lock/Unlock, HideAll, Delete
                var items = BuildChartContextMenuItems(hit);
                if (items.Count > 0)
                {
                    // Put the items into the drawing menu and open it at the pointer
                    PopulateContextMenuHeaders(items);
                    DrawingContextMenu.Open(this);
                }
                // Marked handled even when the menu has no items, so a drawing hit never falls
                // through to another context menu. A miss leaves the event unhandled.
                e.Handled = true;
                return;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"StockChart: OnChartContextRequested failed ({ex.GetType().Name}): {ex.Message}");
        }
    }

    private void OnChartSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Invalidate effective Y-scale width cache (computed from Bounds.Width)
        _effYScaleWidth = -1;
        _effLastBounds = default;

        // Preserve relative zoom level when container resizes.
        // AvaloniaUI container layout jitter can cause rapid size toggling (e.g., ±1px),
        // so we preserve the candle count (zoom level) rather than absolute bars-from-right,
        // keeping the right edge anchored to the newest candle as the container resizes.
        if (Candles.Count > 0)
        {
            // The span is floored at 1 so a zero-width viewport still produces EndIndex >
            // StartIndex after re-anchoring.
            int candleCount = Math.Max(1, _viewport.EndIndex - _viewport.StartIndex);
            int targetEnd = Candles.Count + ChartShiftBars;

            // Only snap to right if the viewport was already at the right edge (within 2 bars).
            // This prevents jitter when resizing while scrolled back in history.
            if (_viewport.EndIndex >= Candles.Count - 2)
            {
                _viewport.EndIndex = targetEnd;
                _viewport.StartIndex = Math.Max(0, _viewport.EndIndex - candleCount);
            }
        }

        // Always force immediate invalidation — size changes are user-initiated, not tick-driven
        _lastRenderTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        InvalidateVisual();
    }

    /// <summary>
    /// C.1 DD-1 Section 3.6: KeyDown event handler.
    /// Handles keyboard shortcuts:
    /// - Backspace: Remove last drawing (DrawingCommand.RemoveLast per DF#34)
    /// - Delete: Remove selected drawing
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        switch (e.Key)
        {
            case Key.Back:
                // Backspace: Undo last drawing (DF#34)
                if (_drawingManager.RemoveLast())
                {
                    InvalidateVisual();
                    e.Handled = true;
                }
                break;
            case Key.Delete:
                // Delete is consumed only when a selection exists.
                if (_drawingManager.SelectedDrawing != null)
                {
                    _drawingManager.RemoveSelected();
                    InvalidateVisual();
                    e.Handled = true;
                }
                break;
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    // MULTI-OSCILLATOR SUPPORT (OSC-MULTI Phase 1)
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Event raised when a multi-series oscillator is added.
    /// The chart page handles creating the OscillatorPanelViewModel.
    /// </summary>
    public event System.Action<string, string, List<OscillatorSeries>, List<OscillatorReferenceLine>, bool>? MultiSeriesOscillatorAdded;

    // Skip rendering while the chart is hidden or too small to draw
    private bool ShouldSkipInvalidate()
    {
        // Skip invalidation if chart is not visible or too small to render
        if (!IsEffectivelyVisible) return true;
        if (Bounds.Width < 1 || Bounds.Height < 1) return true;

        return false;
    }


    /// <summary>
    /// Returns true when there are no candles or the viewport's right edge reaches the latest candle.
    /// Used to suppress per-tick re-render while the user is scrolled into history.
    /// </summary>
    private bool IsLatestCandleVisible()
    {
        // With no candles there is nothing to scroll away from, so tick renders are never
        // suspended.
        if (Candles.Count == 0) return true;
        // EndIndex is exclusive-style and may exceed the count by the chart shift. Any end at or
        // beyond Count - 1 counts as showing the latest bar.
        return _viewport.EndIndex >= Candles.Count - 1;
    }

    /// <summary>
    /// Per-tick re-render guard.
    /// Returns true when the viewport's right edge is NOT at the latest candle, i.e. the user has
    /// scrolled into history.
    /// Calling InvalidateVisual in this state does nothing meaningful — the latest candle
    /// is not even drawn — but it drives Avalonia's bitmap-resample path which manifests
    /// as periodic flicker on multi-panel charts during sustained tick storms.
    /// </summary>
    private bool ShouldSuspendTickRender()
    {
        return !IsLatestCandleVisible();
    }

    /// <summary>
    /// Handle double-tap events to lock/unlock drawings (Shift+DoubleClick).
    /// </summary>
    private void OnChartDoubleTapped(object? sender, TappedEventArgs e)
    {
        var position = e.GetPosition(this);
        var yScaleRect = GetYScaleRect();

        // Double-click on Y-scale resets to automatic scaling
        if (yScaleRect.Contains(position))
        {
            IsManualYScale = false;
            InvalidateVisual();
            return;
        }

        var theme = ChartTheme ?? ChartTheme.Dark;
        double scaleMarginRight = EffectiveYScaleWidth;
        double scaleAreaHeight = EffectiveXScaleHeight;
        var rect = new Rect(0, 0, Bounds.Width - scaleMarginRight, Bounds.Height - scaleAreaHeight);

        // Check if double-click is on a position overlay line for close action
        if (rect.Contains(position))
        {
            // Position and order lines are tested before drawings, so a line overlapping a drawing
            // always triggers the position action.
            var posLine = HitTestPositionLine(position.Y, rect.Height);
            if (posLine != null)
            {
                // Raise close position event via existing PositionLineDoubleClicked event
                PositionLineDoubleClicked?.Invoke(this, new PositionLineDoubleClickedEventArgs
                {
                    Ticket = posLine.Ticket,
                    LineType = posLine.LineType,
                    Price = posLine.Price,
                    IsBuy = posLine.IsBuy,
                    IsPendingOrder = posLine.IsPendingOrder
                });
                e.Handled = true;
                return;
            }

            // Drawing lock/unlock with Shift+DoubleClick
            double index = _viewport.XToIndex(position.X, rect.Width, theme.YScaleWidth);
            double price = _viewport.YToPrice(position.Y, rect.Height);

            var drawing = HitTestDrawing(index, price, rect.Width, rect.Height);
            if (drawing != null)
            {
                // Shift+double-click toggles the lock even on a locked drawing, which is the only
                // way here to unlock one.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    // Toggle lock state per DD-1 DF#35
                    drawing.IsLocked = !drawing.IsLocked;

                    // Auto-select unlocked drawing, deselect locked one
                    if (drawing.IsLocked)
                    {
                        _drawingManager.DeselectAll();
                    }
                    else
                    {
                        _drawingManager.DeselectAll();
                        drawing.IsSelected = true;
                    }

                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }

                // Normal double-click selects unlocked drawing
                if (!drawing.IsLocked)
                {
                    _drawingManager.AddToSelection(drawing);
                    InvalidateVisual();
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// These are placeholder bounds until candles arrive; the CandlesProperty handler replaces
    /// them.
    /// </summary>
    private void InitializeDefaultData()
    {
        _viewport.StartIndex = 0;
        _viewport.EndIndex = DefaultVisibleCandles;
        _viewport.MinPrice = 0;
        _viewport.MaxPrice = 100000;
    }

    private void UpdateCachedResources()
    {
        var theme = ChartTheme ?? ChartTheme.Dark;

        _backgroundBrush = new SolidColorBrush(theme.BackgroundColor);
        _gridBrush = new SolidColorBrush(theme.GridColor);
        _bullishBrush = new SolidColorBrush(theme.BullishColor);
        _bearishBrush = new SolidColorBrush(theme.BearishColor);
        _bullishFillBrush = new SolidColorBrush(theme.BullishFillColor);
        _bearishFillBrush = new SolidColorBrush(theme.BearishFillColor);
        _wickBrush = new SolidColorBrush(theme.WickColor);
        _scaleBrush = new SolidColorBrush(theme.ScaleTextColor);
        _crosshairBrush = new SolidColorBrush(theme.CrosshairColor);

        // Axis background brushes
        var bgColor = theme.BackgroundColor;
        _xScaleBgBrush = new SolidColorBrush(Color.FromArgb(200, bgColor.R, bgColor.G, bgColor.B));
        _yScaleBgBrush = new SolidColorBrush(Color.FromArgb(128, bgColor.R, bgColor.G, bgColor.B));

        _gridPen = new Pen(_gridBrush, 1);

        // Price line pens per DF#76-77
        _wickPen = new Pen(_wickBrush, theme.WickWidth);
        _bullishPen = new Pen(_bullishBrush, 1);
        _bearishPen = new Pen(_bearishBrush, 1);

        _crosshairPen = new Pen(_crosshairBrush, 1)
        {
            DashStyle = DashStyle.Dash
        };
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ChartThemeProperty)
        {
            UpdateCachedResources();
            InvalidateVisual();
            return;
        }

        if (change.Property == AskPriceProperty)
        {
            // Suspend the per-tick render when the user has scrolled into history.
            // OnCandlesCollectionChanged applies the same guard, which prevents flicker
            // on multi-panel charts during sustained tick storms.
            if (!ShouldSuspendTickRender())
            {
                ThrottledInvalidateVisual();
            }
            return;
        }

        if (change.Property == IntervalProperty
            || change.Property == PriceStyleProperty
            || change.Property == SeriesTypeProperty)
        {
            InvalidateVisual();
            return;
        }

        if (change.Property == ShowXAxisProperty || change.Property == ShowGridProperty)
        {
            InvalidateVisual();
            return;
        }

        if (change.Property == IsWaitingUpdateProperty)
        {
            InvalidateVisual();
            return;
        }

        if (change.Property == IsNoAccessProperty)
        {
            InvalidateVisual();
            return;
        }

        // The handler moves from the old collection to the new one, so replaced collections no
        // longer drive redraws.
        if (change.Property == CandlesProperty)
        {
            // Unsubscribe from old collection
            if (change.OldValue is ObservableCollection<Candle> oldCandles)
            {
                oldCandles.CollectionChanged -= OnCandlesCollectionChanged;
            }

            // Subscribe to new collection
            if (change.NewValue is ObservableCollection<Candle> newCandles)
            {
                newCandles.CollectionChanged += OnCandlesCollectionChanged;
                _localTimeCacheDirty = true;

                if (newCandles.Count > 0)
                {
                    // A prepend takes priority over the preserve-view flag. If both are set, only
                    // the prepend flag is cleared here, so the other one stays pending for the
                    // next assignment.
                    if (_preserveViewForPrepend)
                    {
                        // Prepend (chunked lazy load): preserve viewport visual position by
                        // shifting start/end by the count of inserted bars. This keeps the
                        // user's chart exactly where they were looking, even though the
                        // collection grew by N bars at the start.
                        int shift = _preserveViewPrependShift;
                        // Clear the prepend flag and shift before using them so they apply to this
                        // one assignment only. A later assignment then falls through to the normal
                        // branches.
                        _preserveViewForPrepend = false;
                        _preserveViewPrependShift = 0;

                        // Rebuild the zoom from the current visible span, with a floor of 10 bars
                        // so a collapsed viewport still yields a usable width. Example: start 200,
                        // end 260, shift 500 gives start 700, end 760.
                        int candleCount = Math.Max(10, _viewport.EndIndex - _viewport.StartIndex);
                        int newStart = _viewport.StartIndex + shift;
                        int newEnd = newStart + candleCount;
                        // The right edge may extend ChartShiftBars past the last candle. When
                        // shifting by the prepended count overshoots that limit, pin the end there
                        // and pull the start back by the same span, floored at 0.
                        int maxEnd = newCandles.Count + ChartShiftBars;
                        if (newEnd > maxEnd)
                        {
                            newEnd = maxEnd;
                            newStart = Math.Max(0, newEnd - candleCount);
                        }
                        _viewport.StartIndex = newStart;
                        _viewport.EndIndex = newEnd;
                    }
                    else if (_preserveViewOnNextCandlesAssignment)
                    {
                        _preserveViewOnNextCandlesAssignment = false;
                        // Shift the viewport right by maintaining the exact same candle count (zoom level)
                        int candleCount = Math.Max(10, _viewport.EndIndex - _viewport.StartIndex);
                        int targetEnd = newCandles.Count + ChartShiftBars;
                        _viewport.EndIndex = targetEnd;
                        _viewport.StartIndex = Math.Max(0, targetEnd - candleCount);
                    }
                    else
                    {
                        // Default viewport
                        int visibleCount = DefaultVisibleCandles;
                        int targetEnd = newCandles.Count + ChartShiftBars;
                        _viewport.EndIndex = targetEnd;
                        _viewport.StartIndex = Math.Max(0, targetEnd - visibleCount);

                        // A fresh data set without either preserve flag resets the manual Y scale
                        // and chart shift, so the new series starts auto-scaled.
                        IsManualYScale = false;
                        ChartShiftManuallySet = false;
                    }

                    // Realign any drawings (e.g. trendlines drawn before history arrived)
                    // so their stored double Time/Price reflect the now-historical timestamps.
                    _drawingManager.RealignAllToCandles(newCandles);

                    if (_indicatorConfigs.Count > 0)
                    {
                        RecalculateIndicators();
                    }
                }
            }
            InvalidateVisual();
        }
    }

    private void OnCandlesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Replace keeps the count and the candle times in the local-time cache, so only the
        // other actions mark the cache dirty.
        bool isReplace = e.Action == NotifyCollectionChangedAction.Replace;
        if (!isReplace)
        {
            _localTimeCacheDirty = true;
        }

        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            int count = Candles.Count;
            // Auto-scroll follows new bars when it is enabled or when the right edge is within 2
            // bars of the end. A user scrolled further back keeps their position. The visible span
            // is kept, so an Add at count 500 with span 80 and shift 5 gives start 425, end 505.
            if (_isAutoScrollEnabled || _viewport.EndIndex >= count - 2)
            {
                // The span is taken before EndIndex moves. Reading it afterwards would measure the
                // new end against the old start.
                int rangeVisible = _viewport.EndIndex - _viewport.StartIndex;
                int maxEnd = count + ChartShiftBars;
                _viewport.EndIndex = maxEnd;
                _viewport.StartIndex = Math.Max(0, maxEnd - rangeVisible);
            }

            // Recalculate indicators for the new candle(s)
            RecalculateIndicators();
        }
        else if (isReplace)
        {
            // A Replace (in-place tick update) does not change the count, so the viewport moves
            // only when auto-scroll is on and the right edge has drifted from count +
            // ChartShiftBars.
            if (_isAutoScrollEnabled)
            {
                int targetEnd = Candles.Count + ChartShiftBars;
                if (_viewport.EndIndex != targetEnd)
                {
                    int rangeVisible = _viewport.EndIndex - _viewport.StartIndex;
                    _viewport.EndIndex = targetEnd;
                    _viewport.StartIndex = Math.Max(0, targetEnd - rangeVisible);
                }
            }
        }

        // If currently rendering, don't invalidate.
        // Replace (ticks) is throttled; other actions force full visual invalidation.
        if (_isRendering) return;

        if (isReplace)
        {
            // While the user has scrolled into history, the latest candle is off-canvas
            // (right side) and an auto-growing Replace would only animate invisible pixels.
            // Rendering it anyway drives Avalonia's bitmap-resample path and, on multi-panel
            // charts during sustained tick storms, the flicker rate rises with panel count.
            if (!ShouldSuspendTickRender())
            {
                ThrottledInvalidateVisual();
            }
        }
        else
        {
            // Non-tick changes (Add, Remove, Reset, Move) bypass the throttle so structural
            // changes always draw.
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Ensure local-time cache is populated for all candles.
    /// Avoids repeated FromUnixTimeMilliseconds conversions in render path.
    /// </summary>
    private void EnsureLocalTimeCache()
    {
        int count = Candles.Count;
        // Rebuilds only when marked dirty or when the array length no longer matches the count. A
        // Replace does not dirty the cache, so the times from the last full build are reused.
        if (!_localTimeCacheDirty && _localTimeCache.Length == count)
            return;

        // The array is reallocated only on a size change; otherwise the existing array is
        // overwritten in place.
        if (_localTimeCache.Length != count)
            _localTimeCache = new DateTime[count];

        for (int i = 0; i < count; i++)
        {
            _localTimeCache[i] = DateTimeOffset.FromUnixTimeMilliseconds(Candles[i].Time).LocalDateTime;
        }

        _localTimeCacheDirty = false;
    }

    /// <summary>
    /// Recalculate all indicators based on current candle data.
    /// Uses _indicatorConfigs to determine which indicators to recalculate.
    /// </summary>
    private void RecalculateIndicators()
    {
        // With no candles or no configured indicators, the existing _indicatorData is left
        // untouched and no redraw is requested.
        if (Candles.Count == 0) return;
        if (_indicatorConfigs.Count == 0) return;

        // Iterate over a snapshot, because the Add* calls may modify _indicatorConfigs during the
        // loop.
        var configs = _indicatorConfigs.ToList();

        // All series are cleared before rebuilding, so an indicator whose Add* call throws or
        // bails out disappears from the chart rather than showing stale values.
        _indicatorData.Clear();
        _indicatorColors.Clear();

        // Reset oscillator emit counters before the recalculation burst.
        _isRecalculatingIndicators = true;
        _recalcOscillatorEmitCounters.Clear();

        try {

        foreach (var (name, period, param1, param2, param3) in configs)
        {
            try
            {
                switch (name)
                {
                    case "SMA":
                        AddSMA(period, VisualColor(name));
                        break;

                    case "EMA":
                        AddEMA(period, VisualColor(name));
                        break;

                    case "TEMA":
                        AddTEMA(period, VisualColor(name));
                        break;

                    case "DEMA":
                        AddDEMA(period, VisualColor(name));
                        break;

                    case "WMA":
                        AddWMA(period, VisualColor(name));
                        break;

                    case "AMA":
                        AddAMA(period, (int)param1, (int)param2, VisualColor(name));
                        break;

                    case "VIDYA":
                        AddVIDYA(period, (int)param1, VisualColor(name));
                        break;

                    case "Alligator":
                        AddAlligator();
                        break;

                    case "Volume":
                        AddVolume(VisualColor(name));
                        break;

                    case "BB":
                        AddBollingerBands(period, param1, VisualColor(name));
                        break;

                    case "Envelopes":
                        AddEnvelopes(period, param1, VisualColor(name));
                        break;

                    case "RSI":
                        AddRSI(period);
                        break;

                    case "MACD":
                        AddMACD((int)param1, (int)param2, (int)param3);
                        break;

                    case "STOCH":
                        AddStochastic(period, (int)param1);
                        break;

                    case "CCI":
                        AddCCI(period);
                        break;

                    case "ATR":
                        AddATR(period);
                        break;

                    case "TRIX":
                        AddTRIX(period);
                        break;

                    // ADX and ADXW share one calculation.
                    case "ADX":
                    case "ADXW":
                        AddADX(period);
                        break;

                    case "Ichimoku":
                        AddIchimoku(period, (int)param1, (int)param2);
                        break;

                    case "ParabolicSAR":
                        AddParabolicSAR(param1, param2, VisualColor(name));
                        break;

                    case "FrAMA":
                        AddFrAMA(period, VisualColor(name));
                        break;

                    case "Momentum":
                        AddMomentum(period);
                        break;

                    case "ROC":
                        AddPriceROC(period);
                        break;

                    case "StdDev":
                        AddStdDev(period);
                        break;

                    case "WilliamsR":
                        AddWilliamsR(period);
                        break;

                    case "DeMarker":
                        AddDeMarker(period);
                        break;

                    case "MFI":
                        AddMFI(period);
                        break;

                    case "OBV":
                        AddOBV();
                        break;

                    case "AO":
                        AddAwesomeOscillator();
                        break;

                    case "AC":
                        AddAcceleratorOscillator();
                        break;

                    case "ForceIndex":
                        AddForceIndex(period);
                        break;

                    case "GatorOscillator":
                        AddGatorOscillator();
                        break;

                    case "Fractals":
                        AddFractals();
                        break;

                    case "BearsPower":
                        AddBearsPower(period);
                        break;

                    case "BullsPower":
                        AddBullsPower(period);
                        break;

                    case "RVI":
                        AddRVI(period);
                        break;

                    case "Chaikin":
                        AddChaikinOscillator(period, (int)param1);
                        break;

                    case "AD":
                        AddAccumulationDistribution();
                        break;

                    case "OsMA":
                        AddOsMA((int)param1, (int)param2, (int)param3);
                        break;

                    case "Aroon":
                        AddAroon(period);
                        break;

                    case "AroonOsc":
                        AddAroonOscillator(period);
                        break;

                    case "ChaikinVol":
                        AddChaikinVolatility(period, (int)param1);
                        break;

                    case "WilliamsAD":
                        AddWilliamsAccumulationDistribution();
                        break;

                    case "MarketFacilitationIndex":
                        AddMarketFacilitationIndex();
                        break;

                    default:
                        // Names not matched above are passed to the generic registry only when it
                        // recognises them; anything else is silently ignored.
                        if (IsGenericIndicatorName(name))
                            AddRegisteredIndicator(GetGenericIndicatorType(name));
                        break;
                }
            }
            catch (Exception) { }
        }

        } finally {
            _isRecalculatingIndicators = false;
            _recalcOscillatorEmitCounters.Clear();
        }

        InvalidateVisual();
    }

    private void RecalculateMomentum(int period)
    {
        // Needs period + 1 closes because each value compares against the close period bars
        // earlier.
        if (Candles.Count < period + 1) return;
        var closes = Candles.Select(c => c.Close).ToArray();
        var momentum = MomentumIndicator.Calculate(closes, period);
        _indicatorData[$"Momentum_{period}"] = momentum;
        _indicatorColors[$"Momentum_{period}"] = Colors.Cyan;
    }

    private void RecalculateROC(int period)
    {
        if (Candles.Count < period + 1) return;
        var closes = Candles.Select(c => c.Close).ToArray();
        var roc = ROCIndicator.Calculate(closes, period);
        _indicatorData[$"ROC_{period}"] = roc;
        _indicatorColors[$"ROC_{period}"] = Colors.Magenta;
    }

    private void RecalculateStdDev(int period)
    {
        if (Candles.Count < period) return;
        var closes = Candles.Select(c => c.Close).ToArray();
        var stdDev = StandardDeviationIndicator.Calculate(closes, period);
        _indicatorData[$"StdDev_{period}"] = stdDev;
        _indicatorColors[$"StdDev_{period}"] = Colors.Gray;
    }

    private void RecalculateWilliamsR(int period)
    {
        if (Candles.Count < period) return;
        var williamsRData = WilliamsRIndicator.Calculate(Candles, period);
        _indicatorData[$"WilliamsR_{period}"] = williamsRData;
        _indicatorColors[$"WilliamsR_{period}"] = Colors.Magenta;
    }

    private void RecalculateDeMarker(int period)
    {
        if (Candles.Count < period + 1) return;
        var deMarkerData = DeMarkerIndicator.Calculate(Candles, period);
        _indicatorData[$"DeMarker_{period}"] = deMarkerData;
        _indicatorColors[$"DeMarker_{period}"] = Colors.Yellow;
    }

    private void RecalculateMFI(int period)
    {
        if (Candles.Count < period + 1) return;
        var mfiData = MFIIndicator.Calculate(Candles, period);
        _indicatorData[$"MFI_{period}"] = mfiData;
        _indicatorColors[$"MFI_{period}"] = Colors.Orange;
    }

    private void RecalculateOBV()
    {
        if (Candles.Count == 0) return;
        var obvData = OBVIndicator.Calculate(Candles);
        _indicatorData["OBV"] = obvData;
        _indicatorColors["OBV"] = Colors.Blue;
    }

    private void RecalculateAD()
    {
        if (Candles.Count == 0) return;
        var adData = AccumDistributionIndicator.Calculate(Candles);
        _indicatorData["AD"] = adData;
        _indicatorColors["AD"] = Colors.Cyan;
    }

    private void RecalculateAO()
    {
        // 34 bars is the minimum this check requires before calculating.
        if (Candles.Count < 34) return;
        var aoData = AwesomeOscillatorIndicator.Calculate(Candles);
        _indicatorData["AO"] = aoData;
        _indicatorColors["AO"] = Colors.Green;
    }

    private void RecalculateAC()
    {
        if (Candles.Count < 34) return;
        var acData = AcceleratorOscillatorIndicator.Calculate(Candles);
        _indicatorData["AC"] = acData;
        _indicatorColors["AC"] = Colors.Red;
    }

    private void RecalculateForceIndex(int period)
    {
        if (Candles.Count < 2) return;
        var forceData = ForceIndexIndicator.Calculate(Candles, period);
        _indicatorData[$"ForceIndex_{period}"] = forceData;
        _indicatorColors[$"ForceIndex_{period}"] = Colors.Blue;
    }

    private void RecalculateGatorOscillator()
    {
        if (Candles.Count < 34) return;
        var gatorData = GatorOscillatorIndicator.Calculate(Candles);
        _indicatorData["Gator_Upper"] = gatorData.Upper;
        _indicatorData["Gator_Lower"] = gatorData.Lower;
        _indicatorColors["Gator_Upper"] = Colors.Green;
        _indicatorColors["Gator_Lower"] = Colors.Red;
    }

    private void RecalculateFractals()
    {
        // Five bars are needed for at least one complete fractal window.
        if (Candles.Count < 5) return;
        var fractalsData = FractalsIndicator.Calculate(Candles);
        _indicatorData["Fractals"] = fractalsData;
        _indicatorColors["Fractals"] = Colors.Green;
    }

    private void RecalculateBearsPower(int period)
    {
        if (Candles.Count < period) return;
        var bearsData = BearsPowerIndicator.Calculate(Candles, period);
        _indicatorData[$"BearsPower_{period}"] = bearsData;
        _indicatorColors[$"BearsPower_{period}"] = Colors.Red;
    }

    private void RecalculateBullsPower(int period)
    {
        if (Candles.Count < period) return;
        var bullsData = BullsPowerIndicator.Calculate(Candles, period);
        _indicatorData[$"BullsPower_{period}"] = bullsData;
        _indicatorColors[$"BullsPower_{period}"] = Colors.Green;
    }

    private void RecalculateRVI(int period)
    {
        if (Candles.Count < period + 1) return;
        var rviData = RVIIndicator.Calculate(Candles, period);
        _indicatorData[$"RVI_{period}"] = rviData;
        _indicatorColors[$"RVI_{period}"] = Colors.Green;
    }

    private void RecalculateChaikin(int fastPeriod, int slowPeriod)
    {
        // Only the slow period is checked; it is assumed to be the longer of the two.
        if (Candles.Count < slowPeriod) return;
        var chaikinData = ChaikinOscillatorIndicator.Calculate(Candles, fastPeriod, slowPeriod);
        _indicatorData["Chaikin"] = chaikinData;
        _indicatorColors["Chaikin"] = Colors.Blue;
    }
}
