using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Enhanced calculator for Bears Power (BPower) indicator.
    /// Uses incremental calculation to optimize performance.
    /// </summary>
    public class BearsPowerCalculator : IIndicatorCalculatorEnhanced
    {
        /// <summary>
        /// Must match the Type in BearsPowerDefinition and is also the series and cache key.
        /// </summary>
        public string IndicatorType => "BearsPower";

        public List<(DateTime Time, double? Value)> Calculate(
            List<OHLCData> ohlcData,
            IndicatorInstance instance)
        {
            // For backwards compatibility, delegate to incremental calculation without cache
            var results = CalculateIncremental(ohlcData, instance, null, out _);

            // Still set the series for the instance (existing behavior)
            instance.Series["BearsPower"] = results;

            return results;
        }

        public List<(DateTime Time, double? Value)> CalculateIncremental(
            List<OHLCData> ohlcData,
            IndicatorInstance instance,
            IndicatorCalculationState? previousState,
            out IndicatorCalculationState newState)
        {
            var sw = Stopwatch.StartNew();

            // Falls back to 13 when no "Length" input is set.
            int length = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Length", 13));

            var results = new List<(DateTime Time, double? Value)>();
            double prevEMA = 0;
            double prevEMABeforeLast = 0;

            // Check if we can do incremental calculation
            if (CanCalculateIncrementally(ohlcData, previousState)
                && previousState!.StateData.TryGetValue("Length", out var prevLength)
                && IndicatorStateValue.ToInt32(prevLength) == length)
            {
                // INCREMENTAL: Reuse cached results + calculate only new candles
                results = new List<(DateTime, double?)>(
                    previousState!.CachedResults["BearsPower"]
                );

                // Get last EMA value from metadata
                prevEMA = IndicatorStateValue.ToDouble(previousState.StateData["PrevEMA"]);

                // Recomputes the newest cached candle, which may still be forming, from the EMA
                // before it, relying on the cached list having exactly CandleCount entries.
                int startIndex = Math.Max(0, previousState.CandleCount - 1);
                if (previousState.CandleCount > 0)
                {
                    prevEMA = IndicatorStateValue.ToDouble(previousState.StateData["PrevEMABeforeLast"]);
                    results.RemoveAt(results.Count - 1);
                }
                int totalCandles = ohlcData.Count;

                // Calculate only new candles
                double multiplier = 2.0 / (length + 1);

                for (int i = startIndex; i < totalCandles; i++)
                {
                    prevEMABeforeLast = prevEMA;
                    // The first EMA sits at index length-1, seeded by the simple average of the
                    // first length closes.
                    if (i < length - 1)
                    {
                        // Not enough data for EMA yet
                        results.Add((ohlcData[i].Time, null));
                    }
                    else if (i == length - 1)
                    {
                        // First EMA value - use simple average
                        double sum = 0;
                        for (int j = 0; j <= i; j++)
                        {
                            sum += ohlcData[j].Close;
                        }
                        prevEMA = sum / length;

                        double low = ohlcData[i].Low;
                        double bearsPowerValue = low - prevEMA;
                        results.Add((ohlcData[i].Time, bearsPowerValue));
                    }
                    else
                    {
                        // Calculate EMA from incremental value
                        double close = ohlcData[i].Close;
                        // Example: prevEMA 100, close 107, multiplier 0.143 gives 101; a low of 99
                        // then gives Bears Power -2.
                        prevEMA = (close - prevEMA) * multiplier + prevEMA;

                        // Bears Power = Low - EMA
                        double low = ohlcData[i].Low;
                        double bearsPowerValue = low - prevEMA;

                        results.Add((ohlcData[i].Time, bearsPowerValue));
                    }
                }

               
                // The elapsed time is measured but not read anywhere in this method.
                sw.Stop();
            }
            else
            {
                // FULL RECALCULATION: Calculate from scratch
                results = new List<(DateTime Time, double? Value)>();

                // Both branches follow the same rules so a rebuild matches an incremental run.
                double multiplier = 2.0 / (length + 1);
                

                for (int i = 0; i < ohlcData.Count; i++)
                {
                    prevEMABeforeLast = prevEMA;
                    if (i < length - 1)
                    {
                        results.Add((ohlcData[i].Time, null));
                    }
                    else if (i == length - 1)
                    {
                        // First EMA value - use simple average
                        double sum = 0;
                        for (int j = 0; j <= i; j++)
                        {
                            sum += ohlcData[j].Close;
                        }
                        prevEMA = sum / length;

                        double low = ohlcData[i].Low;
                        double bearsPowerValue = low - prevEMA;
                        results.Add((ohlcData[i].Time, bearsPowerValue));
                    }
                    else
                    {
                        // Regular EMA calculation
                        double close = ohlcData[i].Close;
                        prevEMA = (close - prevEMA) * multiplier + prevEMA;

                        double low = ohlcData[i].Low;
                        double bearsPowerValue = low - prevEMA;
                        results.Add((ohlcData[i].Time, bearsPowerValue));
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
                    ["BearsPower"] = results
                },
                StateData = new Dictionary<string, object>
                {
                    ["PrevEMA"] = prevEMA,
                    ["PrevEMABeforeLast"] = prevEMABeforeLast,
                    ["Length"] = length
                }
            };

            // Update instance series
            instance.Series["BearsPower"] = results;

            return results;
        }

        /// <summary>
        /// Reuse requires the old candles to remain a prefix of the new list, checked by count and
        /// by the time of the old last candle.
        /// </summary>
        public bool CanCalculateIncrementally(
            List<OHLCData> ohlcData,
            IndicatorCalculationState? previousState)
        {
            // Need previous state with cached results
            if (previousState == null || !previousState.CachedResults.ContainsKey("BearsPower"))
            {
                return false;
            }

            // Need EMA metadata for incremental
            if (!previousState.StateData.ContainsKey("PrevEMA") || !previousState.StateData.ContainsKey("PrevEMABeforeLast"))
            {
                return false;
            }

            // Check if data length changed
            int previousCount = previousState.CandleCount;
            int currentCount = ohlcData.Count;

            if (currentCount < previousCount)
            {
                // Data was truncated - need full recalc
                return false;
            }

            // A gap of more than 100 new candles forces a full rebuild.
            if (currentCount > previousCount + 100)
            {
                // Too many new candles - full recalc is safer
                return false;
            }

            // Check if last candle timestamp matches (ensure data hasn't changed)
            if (previousCount > 0 && currentCount > 0)
            {
                var previousLastTime = previousState.LastCandleTime;
                // Checks the candle at the old last position, so replaced or shifted history is
                // detected.
                var currentLastCandleTime = ohlcData[previousCount - 1].Time;

                if (previousLastTime != currentLastCandleTime)
                {
                    // Data at previous cutoff point changed - full recalc
                    return false;
                }
            }

            return true;
        }
    }

}
