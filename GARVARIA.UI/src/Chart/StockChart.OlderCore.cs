/*
 * Handles the chart's pointer, keyboard, resize and property-change events, rebuilds the theme's
 * brushes and pens, and keeps the viewport's candle range in step with the bound candle
 * collection. Position-line, drawing and axis hit tests turn pointer positions into selection
 * changes, lock toggles or a PositionLineDoubleClicked event. Candle assignments and collection
 * edits move StartIndex/EndIndex, most often to pin the right edge at Candles.Count +
 * ChartShiftBars. Indicator state lives in _indicatorData and _indicatorColors under string keys
 * such as "Momentum_14". RecalculateIndicators clears both and rebuilds them from
 * _indicatorConfigs, and the Recalculate* helpers each write one or two entries.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Interactivity;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Models;
using Avalonia.Platform;
using GARVARIA.UI.Chart.Rendering;
using GARVARIA.UI.Chart.Indicators;
using GARVARIA.UI.Chart.Oscillators;
using GARVARIA.UI.Chart.ViewModels;
using GARVARIA.UI.Chart.Views;

namespace GARVARIA.UI.Chart;

public partial class StockChart : Control
{
    /// <summary>
    /// Owns the chart's drawings and their selection; the key handlers, double-tap handler and
    /// Candles assignment all modify drawings through it.
    /// </summary>
    private readonly DrawingManager _drawingManager;
    /// <summary>
    /// Converts Unix milliseconds to the machine's local time and formats it with minute precision,
    /// so seconds and milliseconds are dropped from the text.
    /// </summary>
    private static string FormatDateTime(long timestamp)
    {
        var date = System.DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
        return date.ToString("yyyy.MM.dd HH:mm");
    }
    /// <summary>
    /// Marks the context request handled only when it lands inside the plot area on a drawing;
    /// clicks on either axis strip or on empty chart space are left unhandled. Any exception is
    /// caught, so the event also stays unhandled on failure.
    /// </summary>
    private void OnChartContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        try
        {
            if (!e.TryGetPosition(this, out var pos)) return;
            var theme = ChartTheme ?? ChartTheme.Dark;
            EnsureAxisMetrics(theme);
            double yScaleWidth = EffectiveYScaleWidth;
            double xScaleHeight = EffectiveXScaleHeight;
            // The plot area starts at the origin and excludes the Y scale strip on the right and
            // the X scale strip at the bottom; for example, an 800x600 control with a 60-wide Y
            // scale and a 20-high X scale gives a 740x580 plot rect.
            var chartBounds = new Rect(0, 0, Bounds.Width - yScaleWidth, Bounds.Height - xScaleHeight);
            if (!chartBounds.Contains(pos)) return;
            // The hit test works in data space, so the pixel is turned into a fractional candle
            // index and a price before the drawings are checked.
            double candleIndex = _viewport.XToIndex(pos.X, chartBounds.Width, yScaleWidth);
            double price = _viewport.YToPrice(pos.Y, chartBounds.Height);
            var hit = HitTestDrawingForContextMenu(candleIndex, price, chartBounds.Width, chartBounds.Height);
            if (hit != null)
            {
                // Setting Handled stops further routing of this context request to handlers that
                // skip handled events.
                e.Handled = true;
            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Setting the cached Y scale width to -1 and clearing the last bounds forces the effective
    /// axis sizes to be measured again after a resize.
    /// </summary>
    private void OnChartSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
    {
        _effYScaleWidth = -1;
        _effLastBounds = default;
        if (Candles.Count > 0)
        {
            // Math.Max keeps the width at one bar or more, even when the viewport is collapsed or
            // inverted.
            int visibleCount = Math.Max(1, _viewport.EndIndex - _viewport.StartIndex);
            int rightEdge = Candles.Count + ChartShiftBars;
            // The view is re-anchored only when it already shows the newest candles (EndIndex
            // within two bars of the last index). For example, with Count 500, ChartShiftBars 5,
            // Start 380 and End 499, the width is 119, so End becomes 505 and Start 386.
            if (_viewport.EndIndex >= Candles.Count - 2)
            {
                _viewport.EndIndex = rightEdge;
                _viewport.StartIndex = Math.Max(0, rightEdge - visibleCount);
            }
        }
        // The repaint goes through the throttled path rather than calling InvalidateVisual
        // directly.
        ThrottledInvalidateVisual();
    }

    /// <summary>
    /// Backspace removes the most recent drawing and Delete removes the selected one. The event is
    /// marked handled only when something was removed, so other keys and no-op presses keep
    /// routing.
    /// </summary>
    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.Key)
        {
            case Key.Back:
                if (_drawingManager.RemoveLast())
                {
                    InvalidateVisual();
                    e.Handled = true;
                }
                break;
            case Key.Delete:
                if (_drawingManager.SelectedDrawing != null)
                {
                    _drawingManager.RemoveSelected();
                    InvalidateVisual();
                    e.Handled = true;
                }
                break;
        }
    }
    public event Action<string, string, List<GARVARIA.UI.Chart.Oscillators.OscillatorSeries>, List<GARVARIA.UI.Chart.Oscillators.OscillatorReferenceLine>, bool>? MultiSeriesOscillatorAdded;

    /// <summary>
    /// Checks targets in a fixed order. A tap on the Y scale returns it to automatic scaling.
    /// Inside the plot area, a position line takes precedence over a drawing. Taps on the X scale
    /// strip do nothing.
    /// </summary>
    private void OnChartDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        var pos = e.GetPosition(this);
        var yScaleRect = GetYScaleRect();
        if (yScaleRect.Contains(pos))
        {
            IsManualYScale = false;
            InvalidateVisual();
            return;
        }
        var theme = ChartTheme ?? ChartTheme.Dark;
        double yScaleWidth = EffectiveYScaleWidth;
        double xScaleHeight = EffectiveXScaleHeight;
        var chartBounds = new Rect(0, 0, Bounds.Width - yScaleWidth, Bounds.Height - xScaleHeight);
        if (chartBounds.Contains(pos))
        {
            // Only the Y coordinate is passed, so a position line matches on vertical position
            // alone, anywhere across the plot width.
            var hitLine = HitTestPositionLine(pos.Y, chartBounds.Height);
            if (hitLine != null)
            {
                // The event carries a copy of the hit line's ticket, type, price, side and pending
                // flag. Returning right after stops a drawing under the same point from also
                // reacting.
                PositionLineDoubleClicked?.Invoke(this, new PositionLineDoubleClickedEventArgs
                {
                    Ticket = hitLine.Ticket,
                    LineType = hitLine.LineType,
                    Price = hitLine.Price,
                    IsBuy = hitLine.IsBuy,
                    IsPendingOrder = hitLine.IsPendingOrder
                });
                e.Handled = true;
                return;
            }
            double candleIndex = _viewport.XToIndex(pos.X, chartBounds.Width, yScaleWidth);
            double price = _viewport.YToPrice(pos.Y, chartBounds.Height);
            var hitDrawing = HitTestDrawing(candleIndex, price, chartBounds.Width, chartBounds.Height);
            if (hitDrawing != null)
            {
                // With Shift held, the tap toggles the lock. Locking clears every selection, and
                // unlocking clears the others and selects only this drawing.
                bool shiftHeld = (e.KeyModifiers & KeyModifiers.Shift) != 0;
                if (shiftHeld)
                {
                    hitDrawing.IsLocked = !hitDrawing.IsLocked;
                    if (hitDrawing.IsLocked)
                    {
                        _drawingManager.DeselectAll();
                    }
                    else
                    {
                        _drawingManager.DeselectAll();
                        hitDrawing.IsSelected = true;
                    }
                    InvalidateVisual();
                    e.Handled = true;
                }
                else if (!hitDrawing.IsLocked)
                {
                    _drawingManager.AddToSelection(hitDrawing);
                    InvalidateVisual();
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// Gives the viewport a starting window of 100 bars from index 0 and a price range of 0 to
    /// 100000, used until candles arrive.
    /// </summary>
    private void InitializeDefaultData()
    {
        _viewport.StartIndex = 0;
        _viewport.EndIndex = 100;
        _viewport.MinPrice = 0.0;
        _viewport.MaxPrice = 100000.0;
    }

    /// <summary>
    /// Rebuilds every cached brush and pen from the current theme, falling back to the dark theme
    /// when none is set. The brushes are created first because the pens are built from them. Only
    /// the wick pen takes its width from the theme; the grid, candle and crosshair pens are one
    /// unit wide.
    /// </summary>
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
        // Create pen basa standard
        _gridPen = new Pen(_gridBrush, 1);
        _wickPen = new Pen(_wickBrush, theme.WickWidth);
        _bullishPen = new Pen(_bullishBrush, 1);
        _bearishPen = new Pen(_bearishBrush, 1);
        _crosshairPen = new Pen(_crosshairBrush, 1)
        {
            DashStyle = DashStyle.Dash
        };
    }

    /// <summary>
    /// Most properties only trigger a repaint. A theme change first rebuilds the cached resources,
    /// and a Candles change also rewires the collection handler and repositions the viewport.
    /// </summary>
    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == ChartThemeProperty)
        {
            UpdateCachedResources();
            InvalidateVisual();
        }
        else if (change.Property == IntervalProperty)
        {
            InvalidateVisual();
        }
        else if (change.Property == AskPriceProperty)
        {
            InvalidateVisual();
        }
        else if (change.Property == PriceStyleProperty)
        {
            InvalidateVisual();
        }
        else if (change.Property == SeriesTypeProperty)
        {
            InvalidateVisual();
        }
        else if (change.Property == ShowXAxisProperty)
        {
            InvalidateVisual();
        }
        else if (change.Property == ShowGridProperty)
        {
            InvalidateVisual();
        }
        else if (change.Property == IsWaitingUpdateProperty)
        {
            InvalidateVisual();
        }
        else if (change.Property == CandlesProperty)
        {
            // Detaching from the replaced collection stops its later edits from moving this
            // chart's viewport.
            if (change.OldValue is ObservableCollection<Candle> oldCol)
                oldCol.CollectionChanged -= OnCandlesCollectionChanged;
            if (change.NewValue is ObservableCollection<Candle> newCol)
            {
                newCol.CollectionChanged += OnCandlesCollectionChanged;
                if (newCol.Count > 0)
                {
                    // Three viewport modes apply, checked in this order. A pending prepend shifts
                    // the window by the number of inserted bars so the same candles stay on
                    // screen. A one-shot preserve flag keeps the zoom width but jumps to the right
                    // edge. Otherwise the default view is shown. Both flags are cleared when used.
                    if (_preserveViewForPrepend)
                    {
                        int shift = _preserveViewPrependShift;
                        _preserveViewForPrepend = false;
                        _preserveViewPrependShift = 0;
                        // The window is held to at least 10 bars. For example, with Start 0, End
                        // 80, shift 200, 1200 candles and ChartShiftBars 5, the new range is
                        // 200..280, which stays under the limit of 1205.
                        int visibleCount = Math.Max(10, _viewport.EndIndex - _viewport.StartIndex);
                        int newStart = _viewport.StartIndex + shift;
                        int newEnd = newStart + visibleCount;
                        int rightLimit = newCol.Count + ChartShiftBars;
                        // If the shifted window passes the right limit, it is pushed back so it
                        // ends at the limit while keeping its width.
                        if (newEnd > rightLimit)
                        {
                            newEnd = rightLimit;
                            newStart = Math.Max(0, newEnd - visibleCount);
                        }
                        _viewport.StartIndex = newStart;
                        _viewport.EndIndex = newEnd;
                    }
                    else if (_preserveViewOnNextCandlesAssignment)
                    {
                        _preserveViewOnNextCandlesAssignment = false;
                        int visibleCount = Math.Max(10, _viewport.EndIndex - _viewport.StartIndex);
                        int rightEdge = newCol.Count + ChartShiftBars;
                        _viewport.EndIndex = rightEdge;
                        _viewport.StartIndex = Math.Max(0, rightEdge - visibleCount);
                    }
                    else
                    {
                        // A fresh assignment shows the last 100 bars plus the shift margin and
                        // resets manual Y scaling and the manual-shift flag. ChartShiftBars is
                        // read before that flag is cleared.
                        const int defaultVisibleBars = 100;
                        int rightEdge = newCol.Count + ChartShiftBars;
                        _viewport.EndIndex = rightEdge;
                        _viewport.StartIndex = Math.Max(0, rightEdge - defaultVisibleBars);
                        IsManualYScale = false;
                        ChartShiftManuallySet = false;
                    }
                    // Drawings are realigned to the new candles, and indicators are recalculated
                    // only if at least one is configured.
                    _drawingManager.RealignAllToCandles(newCol);
                    if (_indicatorConfigs.Count > 0)
                        RecalculateIndicators();
                }
            }
            // A repaint is requested even when the new value is null or empty, so the chart
            // redraws without candles.
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Add actions follow the right edge while keeping the current width, but only when auto-scroll
    /// is on or the view ends within two bars of the new last index; indicators are then
    /// recalculated. Replace actions only re-pin the edge under auto-scroll. Other actions just
    /// repaint.
    /// </summary>
    private void OnCandlesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        bool isReplace = e.Action == NotifyCollectionChangedAction.Replace;
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            var newCol = Candles;
            int newCount = newCol.Count;
            // For example, when the count rises to 501 with End 504 and ChartShiftBars 5, 504 >=
            // 499, so End becomes 506 and Start moves up by two.
            if (_isAutoScrollEnabled || _viewport.EndIndex >= newCount - 2)
            {
                int visibleCount = _viewport.EndIndex - _viewport.StartIndex;
                int rightEdge = newCount + ChartShiftBars;
                _viewport.EndIndex = rightEdge;
                _viewport.StartIndex = Math.Max(0, rightEdge - visibleCount);
            }
            RecalculateIndicators();
        }
        else if (isReplace)
        {
            if (_isAutoScrollEnabled)
            {
                var col = Candles;
                int rightEdge = col.Count + ChartShiftBars;
                if (_viewport.EndIndex != rightEdge)
                {
                    int visibleCount = _viewport.EndIndex - _viewport.StartIndex;
                    _viewport.EndIndex = rightEdge;
                    _viewport.StartIndex = Math.Max(0, rightEdge - visibleCount);
                }
            }
        }
        // Viewport changes above are applied even during a render, but no new invalidation is
        // requested while _isRendering is set.
        if (_isRendering) return;
        // Replace actions repaint through the throttled path; all other actions repaint
        // immediately.
        if (isReplace)
            ThrottledInvalidateVisual();
        else
            InvalidateVisual();
    }

    /// <summary>
    /// Does nothing when there are no candles or no configured indicators. Each config tuple is
    /// dispatched by type name to its Add* method. Names with no case are skipped, and an exception
    /// from one indicator is caught so the remaining ones still run. One repaint follows the whole
    /// pass.
    /// </summary>
    private void RecalculateIndicators()
    {
        if (Candles.Count == 0)
            return;
        if (_indicatorConfigs.Count == 0)
            return;
        // The loop runs over a copy, so changes to _indicatorConfigs made while the Add* methods
        // run do not disturb the iteration.
        var configs = _indicatorConfigs.ToList();
        // Entries from earlier passes do not survive; only what the Add* methods write during this
        // pass remains.
        _indicatorData.Clear();
        _indicatorColors.Clear();
        foreach (var (type, period, p1, p2, p3) in configs)
        {
            try
            {
                switch (type)
                {
                    case "SMA":
                        AddSMA(period);
                        break;
                    case "EMA":
                        AddEMA(period);
                        break;
                    case "TEMA":
                        AddTEMA(period);
                        break;
                    case "DEMA":
                        AddDEMA(period);
                        break;
                    case "WMA":
                        AddWMA(period);
                        break;
                    case "BB":
                        AddBollingerBands(period, p1);
                        break;
                    case "Envelopes":
                        AddEnvelopes(period, p1);
                        break;
                    case "RSI":
                        AddRSI(period);
                        break;
                    case "MACD":
                        // MACD and OsMA take their three lengths from p1..p3 and ignore period.
                        // The int cast truncates, so 12.9 becomes 12.
                        AddMACD((int)p1, (int)p2, (int)p3);
                        break;
                    case "STOCH":
                        AddStochastic(period, (int)p1);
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
                    // Both names go to the same AddADX call with the same period.
                    case "ADX":
                    case "ADXW":
                        AddADX(period);
                        break;
                    case "Ichimoku":
                        AddIchimoku(period, (int)p1, (int)p2);
                        break;
                    case "ParabolicSAR":
                        // Parabolic SAR is the one case that passes p1 and p2 uncast, as doubles,
                        // and it does not use period.
                        AddParabolicSAR(p1, p2);
                        break;
                    case "FrAMA":
                        AddFrAMA(period);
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
                    case "Chaikin":
                        AddChaikinOscillator(period, (int)p1);
                        break;
                    case "AD":
                        AddAccumulationDistribution();
                        break;
                    case "OsMA":
                        AddOsMA((int)p1, (int)p2, (int)p3);
                        break;
                    case "Aroon":
                        AddAroon(period);
                        break;
                    case "AroonOsc":
                        AddAroonOscillator(period);
                        break;
                    case "ChaikinVol":
                        AddChaikinVolatility(period, (int)p1);
                        break;
                    case "WilliamsAD":
                        AddWilliamsAccumulationDistribution();
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Requires period + 1 closes. With period 10 that means 11 candles, and the result is stored
    /// under "Momentum_10", replacing any earlier array under that key. With too few candles, any
    /// existing entry is left untouched.
    /// </summary>
    private void RecalculateMomentum(int period)
    {
        if (Candles.Count < period + 1) return;
        var closes = Candles.Select(c => c.Close).ToArray();
        var momentum = MomentumIndicator.Calculate(closes, period);
        _indicatorData[$"Momentum_{period}"] = momentum;
        _indicatorColors[$"Momentum_{period}"] = Colors.Cyan;
    }

    /// <summary>
    /// Follows the same pattern as Momentum, with its own key prefix and color, and requires period
    /// + 1 candles.
    /// </summary>
    private void RecalculateROC(int period)
    {
        if (Candles.Count < period + 1) return;
        var closes = Candles.Select(c => c.Close).ToArray();
        var roc = ROCIndicator.Calculate(closes, period);
        _indicatorData[$"ROC_{period}"] = roc;
        _indicatorColors[$"ROC_{period}"] = Colors.Magenta;
    }

    /// <summary>
    /// Requires only period candles, one fewer than the Momentum and ROC helpers.
    /// </summary>
    private void RecalculateStdDev(int period)
    {
        if (Candles.Count < period) return;
        var closes = Candles.Select(c => c.Close).ToArray();
        var stdDev = StandardDeviationIndicator.Calculate(closes, period);
        _indicatorData[$"StdDev_{period}"] = stdDev;
        _indicatorColors[$"StdDev_{period}"] = Colors.Gray;
    }

    /// <summary>
    /// Passes the full candle collection instead of closes alone, and requires period candles.
    /// </summary>
    private void RecalculateWilliamsR(int period)
    {
        if (Candles.Count < period) return;
        var wpr = WilliamsRIndicator.Calculate(Candles, period);
        _indicatorData[$"WilliamsR_{period}"] = wpr;
        _indicatorColors[$"WilliamsR_{period}"] = Colors.Magenta;
    }

    /// <summary>
    /// Passes the full candle collection and requires period + 1 candles before calculating.
    /// </summary>
    private void RecalculateDeMarker(int period)
    {
        if (Candles.Count < period + 1) return;
        var dem = DeMarkerIndicator.Calculate(Candles, period);
        _indicatorData[$"DeMarker_{period}"] = dem;
        _indicatorColors[$"DeMarker_{period}"] = Colors.Yellow;
    }

    /// <summary>
    /// Requires period + 1 candles; the result is stored under "MFI_" followed by the period.
    /// </summary>
    private void RecalculateMFI(int period)
    {
        if (Candles.Count < period + 1) return;
        var mfi = MFIIndicator.Calculate(Candles, period);
        _indicatorData[$"MFI_{period}"] = mfi;
        _indicatorColors[$"MFI_{period}"] = Colors.Orange;
    }

    /// <summary>
    /// Has no period, so it uses the fixed key "OBV" and runs as soon as one candle exists.
    /// </summary>
    private void RecalculateOBV()
    {
        if (Candles.Count == 0) return;
        var obv = OBVIndicator.Calculate(Candles);
        _indicatorData["OBV"] = obv;
        _indicatorColors["OBV"] = Colors.Blue;
    }

    /// <summary>
    /// Uses the fixed key "AD" and, like OBV, needs only a non-empty candle collection.
    /// </summary>
    private void RecalculateAD()
    {
        if (Candles.Count == 0) return;
        var ad = AccumDistributionIndicator.Calculate(Candles);
        _indicatorData["AD"] = ad;
        _indicatorColors["AD"] = Colors.Cyan;
    }

    /// <summary>
    /// Returns without changes below 34 candles, so any AO entry from an earlier call stays in
    /// place.
    /// </summary>
    private void RecalculateAO()
    {
        if (Candles.Count < 34) return;
        var values = AwesomeOscillatorIndicator.Calculate(Candles);
        _indicatorData["AO"] = values;
        _indicatorColors["AO"] = Colors.Green;
    }

    /// <summary>
    /// Uses the same 34-candle minimum as AO and stores its result under the fixed key "AC".
    /// </summary>
    private void RecalculateAC()
    {
        if (Candles.Count < 34) return;
        var values = AcceleratorOscillatorIndicator.Calculate(Candles);
        _indicatorData["AC"] = values;
        _indicatorColors["AC"] = Colors.Red;
    }

    /// <summary>
    /// Needs two candles no matter what period is given; the period only affects the calculation
    /// and the key.
    /// </summary>
    private void RecalculateForceIndex(int period)
    {
        if (Candles.Count < 2) return;
        var values = ForceIndexIndicator.Calculate(Candles, period);
        _indicatorData[$"ForceIndex_{period}"] = values;
        _indicatorColors[$"ForceIndex_{period}"] = Colors.Blue;
    }

    /// <summary>
    /// Writes two series, "Gator_Upper" and "Gator_Lower", each with its own color, from one
    /// calculation result.
    /// </summary>
    private void RecalculateGatorOscillator()
    {
        if (Candles.Count < 34) return;
        var data = GatorOscillatorIndicator.Calculate(Candles);
        _indicatorData["Gator_Upper"] = data.Upper;
        _indicatorData["Gator_Lower"] = data.Lower;
        _indicatorColors["Gator_Upper"] = Colors.Green;
        _indicatorColors["Gator_Lower"] = Colors.Red;
    }

    /// <summary>
    /// Needs five candles. The returned array is stored under the single key "Fractals".
    /// </summary>
    private void RecalculateFractals()
    {
        if (Candles.Count < 5) return;
        double[] ups = FractalsIndicator.Calculate(Candles);
        _indicatorData["Fractals"] = ups;
        _indicatorColors["Fractals"] = Colors.Green;
    }
}
