/*
 * Adds and computes the chart's oscillator and overlay indicators, draws indicator lines,
 * hit-tests position lines and manages live trade markers. Each Add method records a config entry,
 * raises IndicatorChanged, computes one value per candle, stores the values and colour in
 * dictionaries under a key built from the indicator and its period, usually raises
 * OscillatorAdded, then requests a redraw. DrawIndicators later reads those same dictionaries for
 * the visible viewport range. Position lines are guarded by a lock because they can be set off the
 * UI thread, and redraws for them are posted to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.PriceStyles;

namespace GARVARIA.UI.Chart;

/// <summary>
/// Professional stock chart control with standard features.
/// Simple viewport mapping: Time (X) × Price (Y) → Pixels (X, Y)
/// </summary>
public partial class StockChart : Control
{
    #region Custom Indicator Methods

    /// <summary>
    /// Adds Chaikin Oscillator to chart.
    /// </summary>
    public void AddChaikinOscillator(int fastPeriod = 3, int slowPeriod = 10, Color? color = null)
    {
        // Too few candles for the slow period adds nothing: no config, no event, no redraw.
        if (Candles.Count < slowPeriod) return;
        // Deduplicates on type alone, so a second call with other periods keeps the first config
        // but overwrites the stored values under the same key.
        if (!_indicatorConfigs.Any(c => c.Type == "Chaikin"))
            _indicatorConfigs.Add(("Chaikin", fastPeriod, slowPeriod, 0, 0));
        // Raised even when the config already existed, so listeners are notified on every
        // successful call.
        IndicatorChanged?.Invoke();

        var values = GARVARIA.UI.Chart.Indicators.ChaikinOscillatorIndicator.Calculate(Candles, fastPeriod, slowPeriod);
        var indicatorColor = color ?? Colors.Blue;

        _indicatorData["Chaikin"] = values;
        _indicatorColors["Chaikin"] = indicatorColor;
        OscillatorAdded?.Invoke("Chaikin Oscillator", values, indicatorColor);
        InvalidateVisual();
    }

    /// <summary>
    /// Adds Price Rate of Change (ROC) to chart.
    /// </summary>
    public void AddPriceROC(int period = 14, Color? color = null)
    {
        // ROC needs one bar beyond the period to compare against.
        if (Candles.Count < period + 1) return;
        // Configs are deduplicated by type and period, so ROC 14 and ROC 20 can coexist under keys
        // "ROC_14" and "ROC_20".
        if (!_indicatorConfigs.Any(c => c.Type == "ROC" && c.Period == period))
            _indicatorConfigs.Add(("ROC", period, 0, 0, 0));
        IndicatorChanged?.Invoke();

        var values = GARVARIA.UI.Chart.Indicators.ROCIndicator.Calculate(
            Candles.Select(c => c.Close).ToArray(), period);
        var indicatorColor = color ?? Colors.Orange;

        _indicatorData[$"ROC_{period}"] = values;
        _indicatorColors[$"ROC_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"ROC ({period})", values, indicatorColor);
        InvalidateVisual();
    }

    /// <summary>
    /// Adds Aroon indicator to chart.
    /// </summary>
    public void AddAroon(int period = 14, Color? upColor = null, Color? downColor = null)
    {
        if (Candles.Count < period + 1) return;
        if (!_indicatorConfigs.Any(c => c.Type == "Aroon" && c.Period == period))
            _indicatorConfigs.Add(("Aroon", period, 0, 0, 0));
        IndicatorChanged?.Invoke();

        var aroonUp = new double[Candles.Count];
        var aroonDown = new double[Candles.Count];

        // Bars before period-1 have no full window and stay 0.
        for (int i = period - 1; i < Candles.Count; i++)
        {
            var highs = Candles.Skip(i - period + 1).Take(period).ToList();
            var lows = Candles.Skip(i - period + 1).Take(period).ToList();
            // IndexOf returns the first matching candle, so on equal highs the earliest bar in the
            // window wins.
            var maxIdx = highs.IndexOf(highs.MaxBy(c => c.High));
            var minIdx = lows.IndexOf(lows.MinBy(c => c.Low));
            // The expression reduces to (maxIdx + 1) / period * 100. Example with period 14: a
            // high on the newest bar (maxIdx 13) gives 100, a high on the oldest bar (maxIdx 0)
            // gives about 7.14.
            aroonUp[i] = (double)(period - (period - 1 - maxIdx)) / period * 100;
            aroonDown[i] = (double)(period - (period - 1 - minIdx)) / period * 100;
        }

        var upColorValue = upColor ?? Colors.Green;
        var downColorValue = downColor ?? Colors.Red;

        _indicatorData[$"AroonUp_{period}"] = aroonUp;
        _indicatorData[$"AroonDown_{period}"] = aroonDown;
        _indicatorColors[$"AroonUp_{period}"] = upColorValue;
        _indicatorColors[$"AroonDown_{period}"] = downColorValue;

        // The series passed to OscillatorAdded is the average of up and down, while the separate
        // up and down arrays are only stored in the dictionaries.
        var values = new double[Candles.Count];
        for (int i = 0; i < aroonUp.Length; i++)
            values[i] = (aroonUp[i] + aroonDown[i]) / 2;

        // The combined series is announced with the up colour.
        OscillatorAdded?.Invoke($"Aroon ({period})", values, upColorValue);
        InvalidateVisual();
    }

    /// <summary>
    /// Adds Aroon Oscillator to chart.
    /// </summary>
    public void AddAroonOscillator(int period = 14, Color? color = null)
    {
        if (Candles.Count < period + 1) return;
        if (!_indicatorConfigs.Any(c => c.Type == "AroonOsc" && c.Period == period))
            _indicatorConfigs.Add(("AroonOsc", period, 0, 0, 0));
        IndicatorChanged?.Invoke();

        var aroonUp = new double[Candles.Count];
        var aroonDown = new double[Candles.Count];

        // Same window scan as AddAroon, with leading entries left at 0.
        for (int i = period - 1; i < Candles.Count; i++)
        {
            var highs = Candles.Skip(i - period + 1).Take(period).ToList();
            var lows = Candles.Skip(i - period + 1).Take(period).ToList();
            var maxIdx = highs.IndexOf(highs.MaxBy(c => c.High));
            var minIdx = lows.IndexOf(lows.MinBy(c => c.Low));
            aroonUp[i] = (double)(period - (period - 1 - maxIdx)) / period * 100;
            aroonDown[i] = (double)(period - (period - 1 - minIdx)) / period * 100;
        }

        var values = new double[Candles.Count];
        for (int i = 0; i < aroonUp.Length; i++)
            values[i] = aroonUp[i] - aroonDown[i];

        var indicatorColor = color ?? Colors.Blue;
        _indicatorData[$"AroonOsc_{period}"] = values;
        _indicatorColors[$"AroonOsc_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"Aroon Osc ({period})", values, indicatorColor);
        InvalidateVisual();
    }

    /// <summary>
    /// Adds Chaikin Volatility Index to chart.
    /// </summary>
    public void AddChaikinVolatility(int period = 10, int smoothPeriod = 10, Color? color = null)
    {
        // The guard covers both the smoothing seed at index smoothPeriod-1 and the first percent
        // change at index period.
        if (Candles.Count < Math.Max(period + 1, smoothPeriod)) return;
        if (!_indicatorConfigs.Any(c => c.Type == "ChaikinVol" && c.Period == period))
            _indicatorConfigs.Add(("ChaikinVol", period, smoothPeriod, 0, 0));
        IndicatorChanged?.Invoke();

        var highLowDiff = new double[Candles.Count];
        // Per-bar range from high to low, before any smoothing.
        for (int i = 0; i < Candles.Count; i++)
            highLowDiff[i] = Candles[i].High - Candles[i].Low;

        var smoothedDiff = new double[Candles.Count];
        // The smoothing uses smoothPeriod, which is also stored in the config and shown in the
        // label.
        var multiplier = 2.0 / (smoothPeriod + 1);
        // The exponential smoothing is seeded with the plain average of the first smoothPeriod ranges.
        // Entries before smoothPeriod-1 stay 0.
        smoothedDiff[smoothPeriod - 1] = highLowDiff.Take(smoothPeriod).Average();
        for (int i = smoothPeriod; i < Candles.Count; i++)
            smoothedDiff[i] = (highLowDiff[i] - smoothedDiff[i - 1]) * multiplier + smoothedDiff[i - 1];

        var values = new double[Candles.Count];
        for (int i = period; i < Candles.Count; i++)
        {
            // Percent change of the smoothed range from period bars back. A zero earlier value
            // (still before the seed) gives 0 instead of a division by zero. Example: 2.0 period
            // bars back and 2.2 now gives 10.
            if (smoothedDiff[i - period] != 0)
                values[i] = (smoothedDiff[i] - smoothedDiff[i - period]) / smoothedDiff[i - period] * 100;
            else
                values[i] = 0;
        }

        var indicatorColor = color ?? Colors.Purple;
        _indicatorData[$"ChaikinVol_{period}"] = values;
        _indicatorColors[$"ChaikinVol_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"Chaikin Vol ({period},{smoothPeriod})", values, indicatorColor);
        InvalidateVisual();
    }

    /// <summary>
    /// Adds Williams A/D indicator to chart.
    /// </summary>
    public void AddWilliamsAccumulationDistribution(Color? color = null)
    {
        // Two candles are required even though the loop itself would also run on one.
        if (Candles.Count < 2) return;
        if (!_indicatorConfigs.Any(c => c.Type == "WilliamsAD"))
            _indicatorConfigs.Add(("WilliamsAD", 0, 0, 0, 0));
        IndicatorChanged?.Invoke();

        var values = new double[Candles.Count];
        double adValue = 0;

        for (int i = 0; i < Candles.Count; i++)
        {
            var current = Candles[i];
            // The first bar uses its own close as the previous close, so its close equals
            // prevClose and it adds nothing.
            double prevClose = i > 0 ? Candles[i - 1].Close : current.Close;
            // True range widens the bar to include the previous close.
            double trueRange = Math.Max(current.High, prevClose) - Math.Min(current.Low, prevClose);

            if (trueRange > 0)
            {
                // Example: previous close 10, bar low 9.5, high 11, close 10.8 adds 10.8 - 9.5 =
                // 1.3. An unchanged close adds nothing and carries the running total forward.
                if (current.Close > prevClose)
                    adValue += current.Close - Math.Min(current.Low, prevClose);
                else if (current.Close < prevClose)
                    adValue += current.Close - Math.Max(current.High, prevClose);
            }

            // Cumulative total at this bar.
            values[i] = adValue;
        }

        var indicatorColor = color ?? Colors.Cyan;
        _indicatorData["WilliamsAD"] = values;
        _indicatorColors["WilliamsAD"] = indicatorColor;
        OscillatorAdded?.Invoke("Williams A/D", values, indicatorColor);
        InvalidateVisual();
    }

    /// <summary>
    /// Adds FrAMA (Fractal Adaptive Moving Average) to chart.
    /// </summary>
    public void AddFrAMA(int period = 20, Color? color = null)
    {
        if (Candles.Count < period) return;
        if (!_indicatorConfigs.Any(c => c.Type == "FrAMA" && c.Period == period))
            _indicatorConfigs.Add(("FrAMA", period, 0, 0, 0));
        IndicatorChanged?.Invoke();

        // Stored without raising OscillatorAdded, so it is only drawn through DrawIndicators.
        var values = GARVARIA.UI.Chart.Indicators.FramaIndicator.Calculate(Candles, period);

        _indicatorData[$"FrAMA_{period}"] = values;
        _indicatorColors[$"FrAMA_{period}"] = color ?? Colors.Yellow;
        InvalidateVisual();
    }

    /// <summary>
    /// Adds OsMA oscillator to chart.
    /// </summary>
    public void AddOsMA(int fastPeriod = 12, int slowPeriod = 26, int signalPeriod = 9, Color? color = null)
    {
        if (Candles.Count < slowPeriod) return;
        // Unlike the others, the periods go into the later tuple slots with Period 0, and the
        // type-only check keeps the first call's periods in the config.
        if (!_indicatorConfigs.Any(c => c.Type == "OsMA"))
            _indicatorConfigs.Add(("OsMA", 0, fastPeriod, slowPeriod, signalPeriod));
        IndicatorChanged?.Invoke();

        var values = GARVARIA.UI.Chart.Indicators.OsMAIndicator.Calculate(
            Candles.Select(c => c.Close).ToArray(), fastPeriod, slowPeriod, signalPeriod);
        var indicatorColor = color ?? Colors.Purple;

        _indicatorData["OsMA"] = values;
        _indicatorColors["OsMA"] = indicatorColor;
        OscillatorAdded?.Invoke("OsMA", values, indicatorColor);
        InvalidateVisual();
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Returns the candles transformed by the active PriceStyle: Renko bricks converted back into
    /// candles, or Heikin-Ashi candles. Any other style, or an empty series, returns the original
    /// list.
    /// </summary>
    private IReadOnlyList<Candle> GetStyledCandles()
    {
        if (Candles.Count == 0) return Candles;

        return PriceStyle switch
        {
            PriceStyle.Renko => RenkoCalculator.ToCandles(
                RenkoCalculator.Calculate(Candles.ToList(), 0.001)),
            PriceStyle.HeikinAshi => HeikinAshiCalculator.Calculate(Candles.ToList()),
            _ => Candles
        };
    }

    /// <summary>
    /// Fixed-point with PriceDigits decimals and invariant culture. Example: PriceDigits 5 turns
    /// 1.2345 into "1.23450".
    /// </summary>
    private string FormatPrice(double price)
    {
        return price.ToString($"F{PriceDigits}", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The timestamp is milliseconds since the Unix epoch, shown in local time with invariant month
    /// names and two spaces before the time, for example "5.Mar  14:03:09".
    /// </summary>
    private static string FormatTime(long timestamp)
    {
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
        return dt.ToString("d.MMM  HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    #endregion

    #region Indicator Drawing

    private void DrawIndicators(DrawingContext context, Rect chartRect)
    {
        // Nothing to draw without stored series or candles.
        if (_indicatorData.Count == 0 || Candles.Count == 0) return;

        // Clamps the viewport to the candle range so indexing stays in bounds.
        int startIdx = Math.Max(0, _viewport.StartIndex);
        int endIdx = Math.Min(Candles.Count, _viewport.EndIndex);
        var theme = ChartTheme ?? ChartTheme.Dark;

        foreach (var kvp in _indicatorData)
        {
            var name = kvp.Key;
            var values = kvp.Value;

            if (values == null || values.Length == 0) continue;
            // Series without a registered colour are skipped.
            if (!_indicatorColors.TryGetValue(name, out var color)) continue;

            var brush = GetOrCreateIndicatorBrush(color);

            // Keys starting with "BB_" go through the band path, and every other key is drawn as a
            // plain line.
            if (name.StartsWith("BB_"))
                DrawBollingerBand(context, chartRect, startIdx, endIdx, name, values, theme);
            else
                DrawIndicatorLine(context, chartRect, startIdx, endIdx, name, values, brush);
        }
    }

    private void DrawIndicatorLine(DrawingContext context, Rect chartRect, int startIdx, int endIdx,
        string name, double[] values, IBrush brush)
    {
        // A series shorter than the visible end index is not drawn at all, instead of being drawn
        // partly.
        if (values == null || values.Length < endIdx) return;

        var points = new List<Point>();
        var theme = ChartTheme ?? ChartTheme.Dark;

        for (int i = startIdx; i < endIdx; i++)
        {
            var value = values[i];
            // NaN and infinite values are skipped, and the line joins the surrounding points
            // directly across the gap.
            if (double.IsNaN(value) || double.IsInfinity(value)) continue;

            double x = _viewport.IndexToX(i, chartRect.Width, theme.YScaleWidth);
            double y = _viewport.PriceToY(value, chartRect.Height);

            // Points outside the chart's vertical bounds are dropped rather than clipped.
            if (y >= chartRect.Top && y <= chartRect.Bottom)
                points.Add(new Point(x, y));
        }

        // A line needs at least two points.
        if (points.Count < 2) return;

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Open figure, so the path is stroked and not filled.
            ctx.BeginFigure(points[0], false);
            for (int i = 1; i < points.Count; i++)
                ctx.LineTo(points[i]);
        }

        context.DrawGeometry(null, GetOrCreateIndicatorPen(brush), geometry);
    }

    /// <summary>
    /// Resolves the band's colour itself, falling back to LightBlue, and then draws it as a normal
    /// indicator line.
    /// </summary>
    private void DrawBollingerBand(DrawingContext context, Rect chartRect, int startIdx, int endIdx,
        string name, double[] values, ChartTheme theme)
    {
        var brush = GetOrCreateIndicatorBrush(_indicatorColors.GetValueOrDefault(name, Colors.LightBlue));
        DrawIndicatorLine(context, chartRect, startIdx, endIdx, name, values, brush);
    }

    #endregion

    #region Position Line Hit Testing

    /// <summary>
    /// Returns the position line nearest to pixelY within PositionLineHitThresholdPx, or null.
    /// </summary>
    private PositionOverlayLine? HitTestPositionLine(double pixelY, double chartHeight)
    {
        List<PositionOverlayLine> lines;
        lock (_positionLinesLock)
        {
            if (_positionLines.Count == 0) return null;
            // Copies under the lock so the distance scan runs without holding it.
            lines = _positionLines.ToList();
        }

        PositionOverlayLine? closest = null;
        double closestDist = double.MaxValue;

        foreach (var line in lines)
        {
            double lineY = _viewport.PriceToY(line.Price, chartHeight);
            double dist = Math.Abs(pixelY - lineY);
            // The strict less-than keeps the earlier line when two lines are equally close.
            if (dist <= PositionLineHitThresholdPx && dist < closestDist)
            {
                closest = line;
                closestDist = dist;
            }
        }

        return closest;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Replaces all position lines under the lock. The redraw is posted to the UI thread, so this
    /// can be called from other threads.
    /// </summary>
    public void SetPositionLines(IEnumerable<PositionOverlayLine> lines)
    {
        lock (_positionLinesLock)
        {
            _positionLines.Clear();
            _positionLines.AddRange(lines);
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(InvalidateVisual);
    }

    /// <summary>
    /// Same locking and posted redraw as SetPositionLines.
    /// </summary>
    public void ClearPositionLines()
    {
        lock (_positionLinesLock) { _positionLines.Clear(); }
        Avalonia.Threading.Dispatcher.UIThread.Post(InvalidateVisual);
    }

    public void ToggleDarvasBoxes()
    {
        _showDarvasBoxes = !_showDarvasBoxes;
        // Resetting the cache and its candle count forces the boxes to be rebuilt on the next
        // render.
        _darvasBoxCache = null;
        _darvasCacheCandleCount = 0;
        InvalidateVisual();
    }

    public void ToggleTickVolumes()
    {
        ShowTickVolumes = !ShowTickVolumes;
        InvalidateVisual();
    }

    public void ToggleTradeLevels()
    {
        ShowPositionLines = !ShowPositionLines;
        InvalidateVisual();
    }

    #endregion

    #region Trade History Public API

    /// <summary>
    /// Read-only view of the flag set by SetTradeHistory and cleared by ClearTradeHistory.
    /// </summary>
    public bool ShowTradeHistory => _showTradeHistory;

    /// <summary>
    /// Sets trade history data to display on the chart.
    /// </summary>
    public void SetTradeHistory(List<TradeHistoryItem> items)
    {
        // Replaces the existing markers and turns the display on.
        _tradeHistoryItems.Clear();
        _tradeHistoryItems.AddRange(items);
        _showTradeHistory = true;
        InvalidateVisual();
    }

    /// <summary>
    /// Clears all trade history markers from the chart.
    /// </summary>
    public void ClearTradeHistory()
    {
        // Empties the markers and turns the display off, which also makes the live trade methods
        // ignore updates.
        _tradeHistoryItems.Clear();
        _showTradeHistory = false;
        InvalidateVisual();
    }

    /// <summary>
    /// Adds a single live trade entry marker to the chart in real-time.
    /// </summary>
    public void AddLiveTradeEntry(
        string symbolName,
        double openPrice,
        bool isBuy,
        double amount,
        BriveTra.Core.Models.ValueObject.TicketId positionTicket)
    {
        // Live entries are accepted only while history is shown and the symbol matches, ignoring
        // case.
        if (!_showTradeHistory) return;
        if (!string.Equals(Symbol, symbolName, StringComparison.OrdinalIgnoreCase)) return;

        // Avoid duplicate entries for the same ticket
        if (_tradeHistoryItems.Any(t => t.IsOpenPosition && t.PositionTicket == positionTicket))
            return;

        // The entry is placed on the newest candle, or on index 0 when there are no candles.
        int lastCandleIndex = Candles.Count > 0 ? Candles.Count - 1 : 0;

        var item = new TradeHistoryItem
        {
            OpenCandleIndex = lastCandleIndex,
            CloseCandleIndex = -1,
            OpenPrice = openPrice,
            ClosePrice = 0,
            IsBuy = isBuy,
            Amount = amount,
            ProfitLoss = 0,
            IsOpenPosition = true,
            PositionTicket = positionTicket,
            SymbolName = symbolName
        };

        _tradeHistoryItems.Add(item);
        InvalidateVisual();
    }

    /// <summary>
    /// Completes a live trade with exit data.
    /// </summary>
    public void CompleteLiveTradeExit(
        string symbolName,
        double closePrice,
        BriveTra.Core.Models.ValueObject.TicketId positionTicket)
    {
        if (!_showTradeHistory) return;
        if (!string.Equals(Symbol, symbolName, StringComparison.OrdinalIgnoreCase)) return;

        // The exit is placed on the newest candle, or on index 0 when there are no candles.
        int lastCandleIndex = Candles.Count > 0 ? Candles.Count - 1 : 0;

        // Only the first open item with this ticket is closed.
        var item = _tradeHistoryItems.FirstOrDefault(t =>
            t.IsOpenPosition && t.PositionTicket == positionTicket);

        // An unknown ticket changes nothing, although a redraw is still requested.
        if (item != null)
        {
            item.CloseCandleIndex = lastCandleIndex;
            item.ClosePrice = closePrice;
            item.IsOpenPosition = false;
        }

        InvalidateVisual();
    }

    #endregion


        /// <summary>
        /// Flipped only by ToggleTradeLevels.
        /// </summary>
        public bool ShowPositionLines { get; private set; }
        /// <summary>
        /// Flipped only by ToggleTickVolumes.
        /// </summary>
        public bool ShowTickVolumes { get; private set; }
}
