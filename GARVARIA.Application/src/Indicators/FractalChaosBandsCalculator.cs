/*
 * Computes two bands over a trailing window of "Periods" candles (default 5): the highest high and
 * the lowest low. Calculate passes to CalculateIncremental, which rebuilds both bands from the
 * whole list on every call and ignores previousState. It then stores them in instance.Series under
 * "Upper" and "Lower", caches the same lists in the returned state and returns only the upper
 * band. Callers read the lower band from the instance or from the state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public class FractalChaosBandsCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "FractalChaosBands";

        public List<(DateTime Time, double? Value)> Calculate(
            List<OHLCData> ohlcData,
            IndicatorInstance instance)
        {
            return CalculateIncremental(ohlcData, instance, null, out _);
        }

        public List<(DateTime Time, double? Value)> CalculateIncremental(
            List<OHLCData> ohlcData,
            IndicatorInstance instance,
            IndicatorCalculationState? previousState,
            out IndicatorCalculationState newState)
        {
            var stopwatch = Stopwatch.StartNew();
            // Convert.ToInt32 turns whatever the stored input value is into the window length;
            // when "Periods" is absent the window is 5 candles.
            var periods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 5));

            var upperResults = new List<(DateTime Time, double? Value)>();
            var lowerResults = new List<(DateTime Time, double? Value)>();

            for (int i = 0; i < ohlcData.Count; i++)
            {
                // The first periods-1 candles have no full window, so both bands are null there;
                // with periods 5, indexes 0 to 3 are null and index 4 holds the first value.
                if (i < periods - 1)
                {
                    upperResults.Add((ohlcData[i].Time, null));
                    lowerResults.Add((ohlcData[i].Time, null));
                    continue;
                }

                // Starting from the opposite extremes means the first candle in the window always
                // replaces both values.
                double highestHigh = double.MinValue;
                double lowestLow = double.MaxValue;

                // Scans exactly periods candles ending at i. With periods 5 and highs 10, 12, 11,
                // 13, 9 at indexes 0 to 4, the upper band at index 4 is 13.
                for (int j = i - periods + 1; j <= i; j++)
                {
                    if (ohlcData[j].High > highestHigh)
                        highestHigh = ohlcData[j].High;
                    if (ohlcData[j].Low < lowestLow)
                        lowestLow = ohlcData[j].Low;
                }

                upperResults.Add((ohlcData[i].Time, highestHigh));
                lowerResults.Add((ohlcData[i].Time, lowestLow));
            }

            instance.Series["Upper"] = upperResults;
            instance.Series["Lower"] = lowerResults;

            stopwatch.Stop();
            // An empty candle list leaves LastCandleTime at its default.
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
                {
                    // These are the same list objects just written into instance.Series, not
                    // copies.
                    ["Upper"] = upperResults,
                    ["Lower"] = lowerResults
                },
                StateData = new Dictionary<string, object>()
            };

            return upperResults;
        }

        public bool CanCalculateIncrementally(
            List<OHLCData> ohlcData,
            IndicatorCalculationState? previousState)
        {
            return false; // Always recalculate - max/min sliding window needs full recompute
        }
    }
}
