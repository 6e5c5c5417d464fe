/*
 * Builds indicator series from the chart's candles, draws them, and manages price lines for open
 * positions and markers for the trade history. Each Add method records a config tuple in
 * _indicatorConfigs and stores the computed array and its colour in _indicatorData and
 * _indicatorColors under a shared key such as "RVI_10". DrawIndicators later reads those two maps
 * to draw one line per key. Position lines sit behind _positionLinesLock and request repaints
 * through the UI dispatcher, so they can be set from other threads. The trade history list is only
 * extended with live entries while the history display is turned on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GARVARIA.UI.Chart.Indicators;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.PriceStyles;
using GARVARIA.UI.Chart.Renderers;

namespace GARVARIA.UI.Chart
{
    public partial class StockChart : Control
    {
        /// <summary>
        /// The candle-count guard runs first, so with too few candles nothing is recorded or
        /// raised. A config is added once per name and period, but IndicatorChanged still fires and
        /// the data under the same key is replaced on every call, along with a fresh
        /// OscillatorAdded event.
        /// </summary>
        public void AddBearsPower(int period = 13, Color? color = null)
        {
            if (Candles.Count < period) return;
            if (!_indicatorConfigs.Any(c => c.Name == "BearsPower" && c.Period == period))
                _indicatorConfigs.Add(("BearsPower", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var values = Indicators.BearsPowerIndicator.Calculate(Candles, period);
            var c = color ?? Colors.Red;
            _indicatorData[$"BearsPower_{period}"] = values;
            _indicatorColors[$"BearsPower_{period}"] = c;
            OscillatorAdded?.Invoke($"Bears Power ({period})", values, c);
            InvalidateVisual();
        }

        /// <summary>
        /// Follows the same steps as AddBearsPower, but with its own key, label and a green default
        /// colour. With the default period of 13, at least 13 candles are needed.
        /// </summary>
        public void AddBullsPower(int period = 13, Color? color = null)
        {
            if (Candles.Count < period) return;
            if (!_indicatorConfigs.Any(c => c.Name == "BullsPower" && c.Period == period))
                _indicatorConfigs.Add(("BullsPower", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var values = Indicators.BullsPowerIndicator.Calculate(Candles, period);
            var c = color ?? Colors.Green;
            _indicatorData[$"BullsPower_{period}"] = values;
            _indicatorColors[$"BullsPower_{period}"] = c;
            OscillatorAdded?.Invoke($"Bulls Power ({period})", values, c);
            InvalidateVisual();
        }

        /// <summary>
        /// The guard asks for period + 1 candles, so 11 with the default of 10. The computation is
        /// left to RVIIndicator.
        /// </summary>
        public void AddRVI(int period = 10, Color? color = null)
        {
            if (Candles.Count < period + 1) return;
            if (!_indicatorConfigs.Any(c => c.Name == "RVI" && c.Period == period))
                _indicatorConfigs.Add(("RVI", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var values = Indicators.RVIIndicator.Calculate(Candles, period);
            var c = color ?? Colors.Green;
            _indicatorData[$"RVI_{period}"] = values;
            _indicatorColors[$"RVI_{period}"] = c;
            OscillatorAdded?.Invoke($"RVI ({period})", values, c);
            InvalidateVisual();
        }

        /// <summary>
        /// The config check matches on the name alone and the data key is the fixed "Chaikin". A
        /// second call with other periods adds no config, but its values replace the stored series.
        /// Only slowPeriod is checked against the candle count.
        /// </summary>
        public void AddChaikinOscillator(int fastPeriod = 3, int slowPeriod = 10, Color? color = null)
        {
            if (Candles.Count < slowPeriod) return;
            if (!_indicatorConfigs.Any(c => c.Name == "Chaikin"))
                _indicatorConfigs.Add(("Chaikin", fastPeriod, slowPeriod, 0, 0));
            IndicatorChanged?.Invoke();
            var values = Indicators.ChaikinOscillatorIndicator.Calculate(Candles, fastPeriod, slowPeriod);
            var c = color ?? Colors.Blue;
            _indicatorData["Chaikin"] = values;
            _indicatorColors["Chaikin"] = c;
            OscillatorAdded?.Invoke("Chaikin Oscillator", values, c);
            InvalidateVisual();
        }

        /// <summary>
        /// ROCIndicator receives a copied array of closing prices rather than the candles. The
        /// guard asks for period + 1 closes, so 15 with the default of 14.
        /// </summary>
        public void AddPriceROC(int period = 14, Color? color = null)
        {
            if (Candles.Count < period + 1) return;
            if (!_indicatorConfigs.Any(c => c.Name == "ROC" && c.Period == period))
                _indicatorConfigs.Add(("ROC", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var values = Indicators.ROCIndicator.Calculate(Candles.Select(c => c.Close).ToArray(), period);
            var c = color ?? Colors.Orange;
            _indicatorData[$"ROC_{period}"] = values;
            _indicatorColors[$"ROC_{period}"] = c;
            OscillatorAdded?.Invoke($"ROC ({period})", values, c);
            InvalidateVisual();
        }

        /// <summary>
        /// Builds two arrays of the full candle length. Entries before index period - 1 stay 0
        /// because the loop starts there, at the first full window.
        /// </summary>
        public void AddAroon(int period = 14, Color? upColor = null, Color? downColor = null)
        {
            if (Candles.Count < period + 1) return;
            if (!_indicatorConfigs.Any(c => c.Name == "Aroon" && c.Period == period))
                _indicatorConfigs.Add(("Aroon", period, 0, 0, 0));
            IndicatorChanged?.Invoke();

            var aroonUp = new double[Candles.Count];
            var aroonDown = new double[Candles.Count];

            for (int i = period - 1; i < Candles.Count; i++)
            {
                // Both lists hold the same window of period candles ending at i: one is searched
                // for the highest High, the other for the lowest Low.
                var highs = Candles.Skip(i - period + 1).Take(period).ToList();
                var lows = Candles.Skip(i - period + 1).Take(period).ToList();
                var highestIdx = highs.IndexOf(highs.MaxBy(c => c.High));
                var lowestIdx = lows.IndexOf(lows.MinBy(c => c.Low));
                // highestIdx is the position inside the window, from 0 (oldest) to period - 1
                // (newest). With period 14, index 13 gives 100 and index 0 gives 100 / 14, about
                // 7.1. When values tie, MaxBy and MinBy return the first, the oldest.
                aroonUp[i] = ((period - (period - 1 - highestIdx)) / (double)period) * 100;
                // Expressed with the window position, the value equals (lowestIdx + 1) / period *
                // 100, so it always lies between 100 / period and 100 for filled entries.
                aroonDown[i] = ((period - (period - 1 - lowestIdx)) / (double)period) * 100;
            }

            // Both lines are stored under separate keys so DrawIndicators draws each one. The
            // event, however, gets their average and the up colour.
            var upClr = upColor ?? Colors.Green;
            var downClr = downColor ?? Colors.Red;
            _indicatorData[$"AroonUp_{period}"] = aroonUp;
            _indicatorData[$"AroonDown_{period}"] = aroonDown;
            _indicatorColors[$"AroonUp_{period}"] = upClr;
            _indicatorColors[$"AroonDown_{period}"] = downClr;
            var avg = new double[Candles.Count];
            // Averaging also covers the 0 warm-up entries, which stay 0. Example: up 100 and down
            // 50 give 75.
            for (int i = 0; i < aroonUp.Length; i++)
                avg[i] = (aroonUp[i] + aroonDown[i]) / 2;
            OscillatorAdded?.Invoke($"Aroon ({period})", avg, upClr);
            InvalidateVisual();
        }

        /// <summary>
        /// Repeats the Aroon up and down window scan. It keeps only their difference, under its own
        /// key, so it does not depend on AddAroon having been called.
        /// </summary>
        public void AddAroonOscillator(int period = 14, Color? color = null)
        {
            if (Candles.Count < period + 1) return;
            if (!_indicatorConfigs.Any(c => c.Name == "AroonOsc" && c.Period == period))
                _indicatorConfigs.Add(("AroonOsc", period, 0, 0, 0));
            IndicatorChanged?.Invoke();

            var aroonUp = new double[Candles.Count];
            var aroonDown = new double[Candles.Count];

            for (int i = period - 1; i < Candles.Count; i++)
            {
                var highs = Candles.Skip(i - period + 1).Take(period).ToList();
                var lows = Candles.Skip(i - period + 1).Take(period).ToList();
                var highestIdx = highs.IndexOf(highs.MaxBy(c => c.High));
                var lowestIdx = lows.IndexOf(lows.MinBy(c => c.Low));
                aroonUp[i] = ((period - (period - 1 - highestIdx)) / (double)period) * 100;
                aroonDown[i] = ((period - (period - 1 - lowestIdx)) / (double)period) * 100;
            }

            var osc = new double[Candles.Count];
            // The difference ranges from -100 to 100. Example with period 14: up 100 (newest high)
            // and down 100 / 14 ≈ 7.1 (oldest low) give about 92.9. Warm-up entries stay 0.
            for (int i = 0; i < aroonUp.Length; i++)
                osc[i] = aroonUp[i] - aroonDown[i];
            var clr = color ?? Colors.Blue;
            _indicatorData[$"AroonOsc_{period}"] = osc;
            _indicatorColors[$"AroonOsc_{period}"] = clr;
            OscillatorAdded?.Invoke($"Aroon Osc ({period})", osc, clr);
            InvalidateVisual();
        }

        /// <summary>
        /// Smooths each candle's high-low range with an exponential average. It then reports the
        /// percent change against the smoothed value period bars earlier.
        /// </summary>
        public void AddChaikinVolatility(int period = 10, int smoothPeriod = 10, Color? color = null)
        {
            if (Candles.Count < period + 1) return;
            if (!_indicatorConfigs.Any(c => c.Name == "ChaikinVol" && c.Period == period))
                _indicatorConfigs.Add(("ChaikinVol", period, smoothPeriod, 0, 0));
            IndicatorChanged?.Invoke();

            var highLowRange = new double[Candles.Count];
            for (int i = 0; i < Candles.Count; i++)
                highLowRange[i] = Candles[i].High - Candles[i].Low;

            var smoothed = new double[Candles.Count];
            // The smoothing factor from period: 10 gives 2 / 11 ≈ 0.1818 of the new range plus the
            // rest from the previous value.
            var muls = 2.0 / (period + 1);
            // The average of the first period ranges seeds index period - 1. Indexes before it
            // stay 0, and every later index builds on the previous one, which is why the loop
            // starts at period.
            smoothed[period - 1] = highLowRange.Take(period).Average();
            for (int i = period; i < Candles.Count; i++)
                smoothed[i] = (highLowRange[i] - smoothed[i - 1]) * muls + smoothed[i - 1];

            var vol = new double[Candles.Count];
            // The output starts at index period because each value compares smoothed[i] with
            // smoothed[i - period], the smoothed range period bars back. Entries before that stay
            // 0, and a zero earlier value (still before the seed) also gives 0 instead of dividing
            // by zero.
            for (int i = period; i < Candles.Count; i++)
            {
                // With period 10, indexes 10 to 18 look back to unseeded zeros and stay 0. Index
                // 19 is the first to compare against the seed at index 9. Example: smoothed 2.2
                // against 2.0 gives 10.
                if (smoothed[i - period] != 0)
                    vol[i] = ((smoothed[i] - smoothed[i - period]) / smoothed[i - period]) * 100;
                else
                    vol[i] = 0;
            }

            var clr = color ?? Colors.Purple;
            _indicatorData[$"ChaikinVol_{period}"] = vol;
            _indicatorColors[$"ChaikinVol_{period}"] = clr;
            OscillatorAdded?.Invoke($"Chaikin Vol ({period},{smoothPeriod})", vol, clr);
            InvalidateVisual();
        }

        /// <summary>
        /// Builds a running total, so each entry holds the sum of every move up to that candle and
        /// the series never resets. It needs at least two candles.
        /// </summary>
        public void AddWilliamsAccumulationDistribution(Color? color = null)
        {
            if (Candles.Count < 2) return;
            if (!_indicatorConfigs.Any(c => c.Name == "WilliamsAD"))
                _indicatorConfigs.Add(("WilliamsAD", 0, 0, 0, 0));
            IndicatorChanged?.Invoke();

            var ad = new double[Candles.Count];
            double sum = 0;
            for (int i = 0; i < Candles.Count; i++)
            {
                var curr = Candles[i];
                // The first candle is compared with its own close, so it can add nothing and ad[0]
                // is 0.
                var prevClose = i > 0 ? Candles[i - 1].Close : curr.Close;
                // The true high and low widen the candle to include the previous close, which
                // covers gaps between bars.
                var trueHigh = Math.Max(curr.High, prevClose);
                var trueLow = Math.Min(curr.Low, prevClose);
                var range = trueHigh - trueLow;

                if (range > 0)
                {
                    // Example: previous close 10, current high 12, low 11 and close 11.5 give
                    // trueLow 10, so the sum rises by 1.5. A close equal to the previous close
                    // leaves the sum unchanged, and the value is still written below.
                    if (curr.Close > prevClose)
                        sum += curr.Close - trueLow;
                    else if (curr.Close < prevClose)
                        sum -= trueHigh - curr.Close;
                }
                ad[i] = sum;
            }

            var clr = color ?? Colors.Cyan;
            _indicatorData["WilliamsAD"] = ad;
            _indicatorColors["WilliamsAD"] = clr;
            OscillatorAdded?.Invoke("Williams A/D", ad, clr);
            InvalidateVisual();
        }

        /// <summary>
        /// Unlike the oscillators, raises no OscillatorAdded event. The series is only stored, so
        /// it is drawn through DrawIndicators on the price scale.
        /// </summary>
        public void AddFrAMA(int period = 20, Color? color = null)
        {
            if (Candles.Count < period) return;
            if (!_indicatorConfigs.Any(c => c.Name == "FrAMA" && c.Period == period))
                _indicatorConfigs.Add(("FrAMA", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var values = Indicators.FramaIndicator.Calculate(Candles, period);
            _indicatorData[$"FrAMA_{period}"] = values;
            _indicatorColors[$"FrAMA_{period}"] = color ?? Colors.Yellow;
            InvalidateVisual();
        }

        /// <summary>
        /// Stores its periods in the later tuple slots with 0 as Period, and the check matches on
        /// the name alone, so only the first call's periods are kept in the config. The "OsMA" data
        /// key is replaced on each call.
        /// </summary>
        public void AddOsMA(int fastPeriod = 12, int slowPeriod = 26, int signalPeriod = 9, Color? color = null)
        {
            if (Candles.Count < slowPeriod) return;
            if (!_indicatorConfigs.Any(c=>c.Name == "OsMA"))
                _indicatorConfigs.Add(("OsMA", 0, fastPeriod, slowPeriod, signalPeriod));
            IndicatorChanged?.Invoke();
            var values = Indicators.OsMAIndicator.Calculate(Candles.Select(c => c.Close).ToArray(), fastPeriod, slowPeriod, signalPeriod);
            var c = color ?? Colors.Purple;
            _indicatorData["OsMA"] = values;
            _indicatorColors["OsMA"] = c;
            OscillatorAdded?.Invoke("OsMA", values, c);
            InvalidateVisual();
        }

        /// <summary>
        /// Returns the raw candles when the list is empty or the style is neither Heikin Ashi nor
        /// Renko. The two transformed styles work on a copied list, so the calculators do not touch
        /// Candles itself.
        /// </summary>
        private IReadOnlyList<Models.Candle> GetStyledCandles()
        {
            if (Candles.Count == 0) return Candles;
            return PriceStyle switch
            {
                PriceStyle.HeikinAshi => HeikinAshiCalculator.Calculate(Candles.ToList()),
                PriceStyle.Renko => RenkoCalculator.ToCandles(RenkoCalculator.Calculate(Candles.ToList(), 0.001)),
                _ => Candles
            };
        }

        /// <summary>
        /// PriceDigits sets the number of decimals: 5 turns 1.2345 into "1.23450". The invariant
        /// culture keeps the dot as separator whatever the user's locale.
        /// </summary>
        private string FormatPrice(double price) =>
            price.ToString($"F{PriceDigits}", CultureInfo.InvariantCulture);

        /// <summary>
        /// The timestamp is read as Unix milliseconds and shown in the machine's local time zone,
        /// with day, short month name and time of day.
        /// </summary>
        private static string FormatTime(long timestamp) =>
            DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime.ToString("d.MMM  HH:mm:ss", CultureInfo.InvariantCulture);

        private void DrawIndicators(DrawingContext context, Rect chartRect)
        {
            if (_indicatorData.Count == 0 || Candles.Count == 0) return;
            // Clamps the viewport range to the candle list, so the index loop in DrawIndicatorLine
            // stays inside Candles.
            var startIdx = Math.Max(0, _viewport.StartIndex);
            var endIdx = Math.Min(Candles.Count, _viewport.EndIndex);
            var theme = ChartTheme ?? Models.ChartTheme.Dark;
            foreach (var kvp in _indicatorData)
            {
                var name = kvp.Key;
                var values = kvp.Value;
                // Entries without a stored colour are skipped, so a series drawn here must have
                // been given a colour in _indicatorColors.
                if (values == null || values.Length == 0 || !_indicatorColors.TryGetValue(name, out var color))
                    continue;
                var brush = GetOrCreateIndicatorBrush(color);
                // Keys with the "BB_" prefix go through DrawBollingerBand. Every other series is
                // drawn as a plain line with a cached brush for its colour.
                if (name.StartsWith("BB_"))
                    DrawBollingerBand(context, chartRect, startIdx, endIdx, name, values, theme);
                else
                    DrawIndicatorLine(context, chartRect, startIdx, endIdx, name, values, brush);
            }
        }

        private void DrawIndicatorLine(DrawingContext context, Rect chartRect, int startIdx, int endIdx, string name, double[] values, IBrush brush)
        {
            // An array shorter than the visible end index is not drawn at all, rather than drawn
            // in part.
            if (values == null || values.Length < endIdx)
                return;

            var points = new List<Point>();
            var theme = ChartTheme ?? Models.ChartTheme.Dark;

            for (int i = startIdx; i < endIdx; i++)
            {
                // NaN and infinite values are skipped, and so are points whose y falls outside the
                // chart. The remaining points are still joined, so each gap is bridged by a
                // straight segment.
                if (double.IsNaN(values[i]) || double.IsInfinity(values[i]))
                    continue;

                var x = _viewport.IndexToX(i, chartRect.Width, theme.YScaleWidth);
                var y = _viewport.PriceToY(values[i], chartRect.Height);

                // Check if point is within visible area
                if (y >= chartRect.Top && y <= chartRect.Bottom)
                {
                    points.Add(new Point(x, y));
                }
            }

            // A line needs at least two visible points; with fewer, nothing is drawn.
            if (points.Count < 2)
                return;

            // Draw the indicator line
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // The figure is left open and unfilled, so only the pen stroke appears and no area
                // is filled.
                ctx.BeginFigure(points[0], isFilled: false);
                for (int i = 1; i < points.Count; i++)
                {
                    ctx.LineTo(points[i]);
                }
            }

            context.DrawGeometry(null, GetOrCreateIndicatorPen(brush), geometry);
        }

        private void DrawBollingerBand(DrawingContext context, Rect chartRect, int startIdx, int endIdx, string name, double[] values, ChartTheme theme)
        {
            // Looks up the band's own colour and falls back to light blue. It then draws the band
            // as an ordinary indicator line.
            var brush = GetOrCreateIndicatorBrush(
                _indicatorColors.TryGetValue(name, out var color) ? color : Colors.LightBlue);
            DrawIndicatorLine(context, chartRect, startIdx, endIdx, name, values, brush);
        }

        private PositionOverlayLine? HitTestPositionLine(double pixelY, double chartHeight)
        {
            List<PositionOverlayLine> snapshot;
            // The list is copied under the lock, and the distances are measured on the copy.
            // Another thread can replace the lines while the loop runs without affecting it.
            lock (_positionLinesLock)
            {
                if (_positionLines.Count == 0) return null;
                snapshot = _positionLines.ToList();
            }
            const double hitTolerance = 6.0;
            PositionOverlayLine? closest = null;
            double closestDist = double.MaxValue;

            foreach (var line in snapshot)
            {
                var lineY = _viewport.PriceToY(line.Price, chartHeight);
                var dist = Math.Abs(pixelY - lineY);
                if (dist <= hitTolerance && dist < closestDist)
                {
                    closest = line;
                    closestDist = dist;
                }
            }

            return closest;
        }

        public void SetPositionLines(IEnumerable<PositionOverlayLine> lines)
        {
            // Replaces the whole set under the lock. The repaint is posted to the UI thread, so
            // this method can be called from other threads.
            lock (_positionLinesLock)
            {
                _positionLines.Clear();
                _positionLines.AddRange(lines);
            }
            Dispatcher.UIThread.Post(InvalidateVisual);
        }

        public void ClearPositionLines()
        {
            lock (_positionLinesLock) { _positionLines.Clear(); }
            Dispatcher.UIThread.Post(InvalidateVisual);
        }

        public void ToggleDarvasBoxes()
        {
            _showDarvasBoxes = !_showDarvasBoxes;
            // Dropping the cache and resetting its candle count makes the Darvas boxes compute
            // again on the next draw after the toggle.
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

        public bool ShowTradeHistory => _showTradeHistory;

        public void SetTradeHistory(List<Models.TradeHistoryItem> items)
        {
            // Replaces the items with a copy of the given list's contents and turns the history
            // display on.
            _tradeHistoryItems.Clear();
            _tradeHistoryItems.AddRange(items);
            _showTradeHistory = true;
            InvalidateVisual();
        }

        public void ClearTradeHistory()
        {
            _tradeHistoryItems.Clear();
            _showTradeHistory = false;
            InvalidateVisual();
        }

        public void AddLiveTradeEntry(string symbolName, double openPrice, bool isBuy, double amount, BriveTra.Core.Models.ValueObject.TicketId positionTicket)
        {
            // Live entries are only added while the history is shown and when the symbol matches,
            // compared without regard to case.
            if (!_showTradeHistory) return;
            if (!string.Equals(Symbol, symbolName, StringComparison.OrdinalIgnoreCase)) return;

            // A second call with a ticket that already has an open entry does nothing, so repeated
            // notices for one position add one marker.
            if (_tradeHistoryItems.Any(t => t.IsOpenPosition && t.PositionTicket == positionTicket))
                return;

            // The entry is placed on the newest candle, or on index 0 when there are no candles
            // yet.
            var candleIdx = Candles.Count > 0 ? Candles.Count - 1 : 0;

            // CloseCandleIndex -1, ClosePrice 0 and IsOpenPosition mark the entry as still open,
            // with no close point.
            var item = new Models.TradeHistoryItem
            {
                OpenCandleIndex = candleIdx,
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
    }
}
