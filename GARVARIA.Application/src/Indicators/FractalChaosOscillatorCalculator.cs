/*
 * Produces one series: the width between the highest high and the lowest low over a trailing
 * window of "Periods" candles (default 5). The window scan is the same as in the band calculator,
 * but the two extremes are subtracted instead of kept. Every call recomputes from the full list.
 * It writes the result to instance.Series["FCO"], caches the same list in the returned state and
 * returns it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public class FractalChaosOscillatorCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "FractalChaosOscillator";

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
            var periods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 5));

            var results = new List<(DateTime Time, double? Value)>();

            for (int i = 0; i < ohlcData.Count; i++)
            {
                // Indexes below periods-1 have no full window and get null, so the series still
                // has one entry per candle.
                if (i < periods - 1)
                {
                    results.Add((ohlcData[i].Time, null));
                    continue;
                }

                double highestHigh = double.MinValue;
                double lowestLow = double.MaxValue;

                // With periods 3, highs 10, 14, 12 and lows 8, 9, 7, the value at index 2 is 14 -
                // 7 = 7.
                for (int j = i - periods + 1; j <= i; j++)
                {
                    if (ohlcData[j].High > highestHigh)
                        highestHigh = ohlcData[j].High;
                    if (ohlcData[j].Low < lowestLow)
                        lowestLow = ohlcData[j].Low;
                }

                // Fractal Chaos Oscillator = Upper - Lower (width of the chaos bands)
                results.Add((ohlcData[i].Time, highestHigh - lowestLow));
            }

            instance.Series["FCO"] = results;

            stopwatch.Stop();
            // An empty candle list leaves LastCandleTime at its default.
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
                {
                    ["FCO"] = results
                },
                StateData = new Dictionary<string, object>()
            };

            return results;
        }

        public bool CanCalculateIncrementally(
            List<OHLCData> ohlcData,
            IndicatorCalculationState? previousState)
        {
            // Each call rebuilds from the full list, so previousState is never read.
            return false;
        }
    }
}
