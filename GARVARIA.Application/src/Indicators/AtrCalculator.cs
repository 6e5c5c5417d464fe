using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Incremental calculator for Average True Range (ATR) indicator.
    /// Uses Wilder's Smoothing for efficient incremental calculations.
    /// </summary>
    public class AtrCalculator: IIndicatorCalculatorEnhanced
    {
        /// <summary>
        /// Key under which this calculator is looked up; it must match the Type in AtrDefinition,
        /// while the series and cache key used below is "ATR" as well.
        /// </summary>
        public string IndicatorType => "ATR";

        public List<(DateTime Time, double? Value)> Calculate(
            List<OHLCData> ohlcData,
            IndicatorInstance instance)
        {
            // For backwards compatibility, delegate to incremental calculation without cache
            var results = CalculateIncremental(ohlcData, instance, null, out _);

            // Still set the series for the instance (existing behavior)
            instance.Series["ATR"] = results;

            return results;
        }

        public List<(DateTime Time, double? Value)> CalculateIncremental(
            List<OHLCData> ohlcData,
            IndicatorInstance instance,
            IndicatorCalculationState? previousState,
            out IndicatorCalculationState newState)
        {
            var sw = Stopwatch.StartNew();

            // Falls back to 14 when the instance has no "Length" input; Convert.ToInt32 throws if
            // the stored value is not convertible to an integer.
            int length = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Length", 14));

            var results = new List<(DateTime Time, double? Value)>();
            double prevATR = 0;

            // Check if we can do incremental calculation
            if (CanCalculateIncrementally(ohlcData, previousState) && HasSameLength(previousState!, length))
            {
                // INCREMENTAL: Reuse cached results + calculate only new candles
                results = new List<(DateTime, double?)>(previousState!.CachedResults["ATR"]);

                // Get last ATR value from metadata
                prevATR = IndicatorStateValue.ToDouble(previousState.StateData["PrevATR"]);

                // Resumes at the first candle not in the cache, so the cached list must hold
                // exactly CandleCount entries for new values to line up with their candles.
                int startIndex = previousState.CandleCount;
                int totalCandles = ohlcData.Count;

                // Calculate only new candles using Wilder's smoothing
                for (int i = startIndex; i < totalCandles; i++)
                {
                    // Calculate True Range
                    double tr = CalculateTrueRange(ohlcData, i);

                    double atrValue;
                    // Index 0 has no previous close, so the first ATR lands at index length,
                    // averaging true ranges 1..length; with length 14 the first value sits at
                    // index 14.
                    if (i < length)
                    {
                        // Not enough data yet
                        results.Add((ohlcData[i].Time, null));
                    }
                    else if (i == length)
                    {
                        // First ATR value - use simple average
                        double sum = 0;
                        // The seed skips index 0 because its true range is only High minus Low.
                        for (int j = 1; j <= length; j++)
                        {
                            sum += CalculateTrueRange(ohlcData, j);
                        }
                        atrValue = sum / length;
                        prevATR = atrValue;
                        results.Add((ohlcData[i].Time, atrValue));
                    }
                    else
                    {
                        // Use Wilder's smoothing: ((prevATR * (n-1)) + TR) / n
                        atrValue = ((prevATR * (length - 1)) + tr) / length;
                        prevATR = atrValue;
                        results.Add((ohlcData[i].Time, atrValue));
                    }
                }

               
                // The elapsed time is measured but not read anywhere in this method.
                sw.Stop();
            }
            else
            {
                // FULL RECALCULATION: Calculate from scratch
                results = new List<(DateTime Time, double? Value)>();

                // Same rules as the incremental branch, so both paths give identical values for
                // the same candles.
                for (int i = 0; i < ohlcData.Count; i++)
                {
                    if (i < length)
                    {
                        results.Add((ohlcData[i].Time, null));
                    }
                    else if (i == length)
                    {
                        // First ATR value - use simple average
                        double sum = 0;
                        for (int j = 1; j <= length; j++)
                        {
                            sum += CalculateTrueRange(ohlcData, j);
                        }
                        prevATR = sum / length;
                        results.Add((ohlcData[i].Time, prevATR));
                    }
                    else
                    {
                        // Use Wilder's smoothing
                        double tr = CalculateTrueRange(ohlcData, i);
                        double atrValue = ((prevATR * (length - 1)) + tr) / length;
                        prevATR = atrValue;
                        results.Add((ohlcData[i].Time, atrValue));
                    }
                }

                sw.Stop();
             
            }

            // Create new state for next run
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime, double?)>>
                {
                    ["ATR"] = results
                },
                StateData = new Dictionary<string, object>
                {
                    ["PrevATR"] = prevATR,
                    ["Length"] = length,
                    ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
                }
            };

            // Update instance series
            instance.Series["ATR"] = results;

            return results;
        }

        /// <summary>
        /// Incremental reuse is allowed only when the old candles are still a prefix of the new
        /// list, judged by count and by the time and prices of the old last candle.
        /// </summary>
        public bool CanCalculateIncrementally(
            List<OHLCData> ohlcData,
            IndicatorCalculationState? previousState)
        {
            // Need previous state with cached results
            if (previousState == null || !previousState.CachedResults.ContainsKey("ATR"))
            {
                return false;
            }

            // Need ATR metadata
            if (!previousState.StateData.ContainsKey("PrevATR"))
            {
                return false;
            }

            // Check if data length changed
            int previousCount = previousState.CandleCount;
            int currentCount = ohlcData.Count;

            if (currentCount <= previousCount)
            {
                // Data was truncated or the last candle may have been updated - full recalc
                return false;
            }

            // More than 100 new candles forces a full rebuild instead of a long catch-up.
            if (currentCount > previousCount + 100)
            {
                // Too many new candles - full recalc is safer
                return false;
            }

            // Check if last candle timestamp matches (ensure data hasn't changed)
            if (previousCount > 0 && currentCount > 0)
            {
                var previousLastTime = previousState.LastCandleTime;
                // Compares the candle at the old last position, not the new last candle, to detect
                // a replaced or shifted history.
                var currentLastCandleTime = ohlcData[previousCount - 1].Time;

                if (previousLastTime != currentLastCandleTime
                    || !IndicatorStateValue.SameLastCandle(ohlcData, previousState))
                {
                    // Data at previous cutoff point changed - full recalc
                    return false;
                }
            }

            return true;
        }

        private static bool HasSameLength(IndicatorCalculationState state, int length)
        {
            if (!state.StateData.TryGetValue("Length", out var stored))
            {
                return false;
            }

            int storedLength = stored is System.Text.Json.JsonElement element
                ? element.GetInt32()
                : Convert.ToInt32(stored);
            return storedLength == length;
        }

        /// <summary>
        /// True range is the largest of High-Low, |High-prevClose| and |Low-prevClose|; example
        /// High 10, Low 8, prevClose 11 gives 3.
        /// </summary>
        private double CalculateTrueRange(List<OHLCData> ohlcData, int index)
        {
            if (index == 0)
            {
                return ohlcData[0].High - ohlcData[0].Low;
            }

            double high = ohlcData[index].High;
            double low = ohlcData[index].Low;
            double prevClose = ohlcData[index - 1].Close;

            double highLow = high - low;
            double highClose = Math.Abs(high - prevClose);
            double lowClose = Math.Abs(low - prevClose);

            return Math.Max(highLow, Math.Max(highClose, lowClose));
        }
    }

}
