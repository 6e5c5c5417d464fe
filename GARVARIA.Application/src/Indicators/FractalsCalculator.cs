/*
 * Marks swing points. A candle is an up fractal when its high beats the two candles before it and
 * is not exceeded by the two after it. A down fractal is the mirror test on lows. Each candle gets
 * one entry in "Upper" and one in "Lower": its high or low where it qualifies, otherwise null, and
 * a candle can be both. Every call recomputes from the full list and stores both series in
 * instance.Series and the returned state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Bill Williams' Fractals Calculator
    /// </summary>
    public class FractalsCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "Fractals";

        public List<(DateTime Time, double? Value)> Calculate(
            List<OHLCData> ohlcData,
            IndicatorInstance instance)
        {
            // For backward compatibility, return upper series
            CalculateIncremental(ohlcData, instance, null, out var _);
            // Reads back the upper list that the preceding call has just stored.
            return instance.Series.GetValueOrDefault("Upper", new List<(DateTime, double?)>());
        }

        public List<(DateTime Time, double? Value)> CalculateIncremental(
            List<OHLCData> ohlcData,
            IndicatorInstance instance,
            IndicatorCalculationState? previousState,
            out IndicatorCalculationState newState)
        {
            var stopwatch = Stopwatch.StartNew();

            var upperResults = new List<(DateTime Time, double? Value)>();
            var lowerResults = new List<(DateTime Time, double? Value)>();

            // Fractals require 5 bars (2 before and 2 after)
            for (int i = 0; i < ohlcData.Count; i++)
            {
                double? upperFractal = null;
                double? lowerFractal = null;

                // The first two and last two candles lack two neighbours on one side and always
                // stay null. The two newest candles therefore show no fractal until two more
                // candles arrive, and lists shorter than five give only nulls.
                if (i >= 2 && i < ohlcData.Count - 2)
                {
                    // Comparisons are strict against earlier candles and non-strict against later
                    // ones. With highs 10, 11, 15, 15, 12, 9, index 2 is an up fractal of 15.
                    // Index 3 fails because 15 is not greater than the 15 before it, so a flat top
                    // is marked once, at its first candle.
                    var current = ohlcData[i];
                    var prev2 = ohlcData[i - 1];
                    var prev1 = ohlcData[i - 2];
                    var next1 = ohlcData[i + 1];
                    var next2 = ohlcData[i + 2];

                    // Up Fractal: highest high with 2 lower highs on each side
                    if (current.High > prev2.High &&
                        current.High > prev1.High &&
                        current.High >= next1.High &&
                        current.High >= next2.High)
                    {
                        upperFractal = current.High;
                    }

                    // Down Fractal: lowest low with 2 higher lows on each side
                    if (current.Low < prev2.Low &&
                        current.Low < prev1.Low &&
                        current.Low <= next1.Low &&
                        current.Low <= next2.Low)
                    {
                        lowerFractal = current.Low;
                    }
                }

                // Both lists get an entry for every index, so they stay aligned one-to-one with
                // the candles.
                upperResults.Add((ohlcData[i].Time, upperFractal));
                lowerResults.Add((ohlcData[i].Time, lowerFractal));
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
            // Fractals need context - always full recalc
            return false;
        }
    }
}
