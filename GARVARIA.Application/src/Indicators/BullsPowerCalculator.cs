using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Bulls Power is High minus an exponential moving average of Close, stored under the
    /// BullsPower series.
    /// </summary>
    public class BullsPowerCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "BullsPower";

        public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
        {
            var result = CalculateIncremental(ohlcData, instance, null, out var _);
            instance.Series["BullsPower"] = result;
            return result;
        }

        /// <summary>
        /// Incremental calculation with state management
        /// </summary>
        public List<(DateTime Time, double? Value)> CalculateIncremental(
            List<OHLCData> ohlcData,
            IndicatorInstance instance,
            IndicatorCalculationState previousState,
            out IndicatorCalculationState newState)
        {
            var stopwatch = Stopwatch.StartNew();

            // Get inputs
            var length = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Length", 13));

            List<(DateTime Time, double? Value)> results;
            double prevEMA = 0;

            if (CanCalculateIncrementally(ohlcData, previousState)
                && previousState.StateData.TryGetValue("Length", out var prevLength)
                && IndicatorStateValue.ToInt32(prevLength) == length)
            {
                // INCREMENTAL: Reuse previous results and add new ones
                results = new List<(DateTime Time, double? Value)>(
                    previousState.CachedResults["BullsPower"]);

                // Restore previous EMA value
                prevEMA = IndicatorStateValue.ToDouble(previousState.StateData["PrevEMA"]);

                var startIndex = previousState.CandleCount;
                var endIndex = ohlcData.Count;

                // Process only new candles
                var multiplier = 2.0 / (length + 1);

                for (int i = startIndex; i < endIndex; i++)
                {
                    // As in the full pass, the first EMA at index length - 1 is seeded with the
                    // plain average of the first length closes.
                    if (i < length - 1)
                    {
                        // Not enough data for calculation yet
                        results.Add((ohlcData[i].Time, null));
                    }
                    else
                    {
                        // Calculate EMA incrementally: EMA = (Close - PrevEMA) * multiplier + PrevEMA
                        prevEMA = i == length - 1
                            ? ohlcData.Take(length).Average(c => c.Close)
                            : (ohlcData[i].Close - prevEMA) * multiplier + prevEMA;

                        // Bulls Power = High - EMA
                        var bullsPower = ohlcData[i].High - prevEMA;
                        results.Add((ohlcData[i].Time, bullsPower));
                    }
                }

                stopwatch.Stop();
            }
            else
            {
                // FULL RECALCULATION: Either first time or safety fallback
                results = new List<(DateTime Time, double? Value)>();

                // Calculate EMA using optimized iterative method - O(n) instead of O(n²)
                var multiplier = 2.0 / (length + 1);

                for (int i = 0; i < ohlcData.Count; i++)
                {
                    if (i < length - 1)
                    {
                        // Not enough data for EMA calculation
                        results.Add((ohlcData[i].Time, null));
                    }
                    else if (i == length - 1)
                    {
                        // First EMA calculation - use SMA as seed
                        double sum = 0;
                        // The seed is the plain average of the first length closes, computed once,
                        // so the loop stays O(n).
                        for (int j = 0; j <= i; j++)
                        {
                            sum += ohlcData[j].Close;
                        }
                        prevEMA = sum / length;

                        // Bulls Power = High - EMA
                        var value = ohlcData[i].High - prevEMA;
                        results.Add((ohlcData[i].Time, value));
                    }
                    else
                    {
                        // Subsequent EMA calculations - use incremental formula
                        // EMA = (Close - PrevEMA) * multiplier + PrevEMA
                        prevEMA = (ohlcData[i].Close - prevEMA) * multiplier + prevEMA;

                        // Bulls Power = High - EMA
                        var value = ohlcData[i].High - prevEMA;
                        results.Add((ohlcData[i].Time, value));
                    }
                }

                stopwatch.Stop();
            }

            // Create new state for next incremental update
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
                {
                    ["BullsPower"] = results
                },
                StateData = new Dictionary<string, object>
                {
                    ["PrevEMA"] = prevEMA,
                    ["Length"] = length,
                    ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
                }
            };

            instance.Series["BullsPower"] = results;
            return results;
        }

        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
        {
            if (previousState == null)
                return false;

            // Check if we have required cached results
            if (!previousState.CachedResults.ContainsKey("BullsPower"))
                return false;

            // Check if we have required state data
            if (!previousState.StateData.ContainsKey("PrevEMA"))
                return false;

            // A run that ended before its first full window left no averages to continue from.
            if (previousState.CandleCount <= IndicatorStateValue.ToInt32(previousState.StateData["Length"]))
                return false;

            var previousCount = previousState.CandleCount;
            var currentCount = ohlcData.Count;

            // Only do incremental if the candle count has not shrunk
            if (currentCount < previousCount)
            {
                return false;
            }

            // Gaps of more than 100 new candles force a full recalculation instead of an
            // extension.
            if (currentCount > previousCount + 100)
            {
                return false;
            }

            // Additional safety check - verify last candle time matches
            if (previousCount > 0 && currentCount > 0)
            {
                // The candle at the old last index must carry the cached time and prices;
                // otherwise the history has changed and the cached values no longer match.
                var lastPreviousTime = previousState.LastCandleTime;
                var currentCandleTime = ohlcData[previousCount - 1].Time;
                if (lastPreviousTime != currentCandleTime || !IndicatorStateValue.SameLastCandle(ohlcData, previousState))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
