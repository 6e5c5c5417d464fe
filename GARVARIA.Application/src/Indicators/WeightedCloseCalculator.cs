/*
 * Produces the weighted close price transform, one value per candle with no leading nulls, and
 * stores it in instance.Series["WC"]. Each call maps the whole candle list again. The returned
 * state caches the series, but CanCalculateIncrementally always answers false, so the previous
 * state is never read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public class WeightedCloseCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "WeightedClose";

        public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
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

            // Close is counted twice, so it carries half the total weight. Example: High 12, Low 8
            // and Close 10 give (12 + 8 + 10 + 10) / 4 = 10.
            var result = ohlcData
                .Select(c => (c.Time, (double?)((c.High + c.Low + c.Close + c.Close) / 4.0)))
                .ToList();

            instance.Series["WC"] = result;

            stopwatch.Stop();

            // An empty candle list leaves LastCandleTime at its default.
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["WC"] = result },
                StateData = new Dictionary<string, object?>()
            };

            return result;
        }

        /// <summary>
        /// Both arguments are ignored, so every update runs as a full recalculation.
        /// </summary>
        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
        {
            return false;
        }
    }
}
