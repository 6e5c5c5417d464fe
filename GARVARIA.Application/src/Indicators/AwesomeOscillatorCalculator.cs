/*
 * Computes the Awesome Oscillator as the 5-candle simple average of median price (high plus low,
 * halved) minus the 34-candle average, and describes the indicator for the rest of the program.
 * Calculate hands off to CalculateIncremental with no prior state; CalculateIncremental ignores
 * any state it is given, runs CalculateAOFull over the whole list, and stores the same result list
 * in the instance's AO series and in a fresh state object. CanCalculateIncrementally answers false
 * for every input, so cached values are never reused. The definition class has no inputs because
 * both periods are fixed in code.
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
    /// Enhanced calculator for Awesome Oscillator (AO) indicator.
    /// Calculates the difference between 5-period SMA and 34-period SMA of Median Price (HL/2).
    /// </summary>
    public class AwesomeOscillatorCalculator: IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "AwesomeOscillator";

        public List<(DateTime Time, double? Value)> Calculate(
            List<OHLCData> ohlcData,
            IndicatorInstance instance)
        {
            // The null state and the discarded out state make no difference here, since
            // CalculateIncremental never reads a previous state.
            var results = CalculateIncremental(ohlcData, instance, null, out _);
            instance.Series["AO"] = results;
            return results;
        }

        public List<(DateTime Time, double? Value)> CalculateIncremental(
            List<OHLCData> ohlcData,
            IndicatorInstance instance,
            IndicatorCalculationState? previousState,
            out IndicatorCalculationState newState)
        {
            var sw = Stopwatch.StartNew();

            // For simplicity with fixed 5 and 34 period SMAs, always do full calculation
            var aoResults = CalculateAOFull(ohlcData);

            sw.Stop();
           

            // Create new state for next run
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData[ohlcData.Count - 1].Time : default,
                CachedResults = new Dictionary<string, List<(DateTime, double?)>>
                {
                    // Stores the same list object that is returned and placed in the series, so a
                    // later change to one is visible through the others; StateData stays empty
                    // because no running value is carried between passes.
                    ["AO"] = aoResults
                },
                StateData = new Dictionary<string, object>()
            };

            // Update instance series
            instance.Series["AO"] = aoResults;

            return aoResults;
        }

        /// <summary>
        /// Returns false for any input, including a null state, so callers that consult it always
        /// take a full recalculation.
        /// </summary>
        public bool CanCalculateIncrementally(
            List<OHLCData> ohlcData,
            IndicatorCalculationState? previousState)
        {
            // AO uses fixed 5 and 34 period SMAs, so always do full calculation
            return false;
        }

        private List<(DateTime Time, double? Value)> CalculateAOFull(List<OHLCData> ohlcData)
        {
            var aoResults = new List<(DateTime, double?)>();

            // With fewer than 34 candles no slow window fits, so every candle gets null; 20
            // candles give 20 nulls and an empty list gives an empty result.
            if (ohlcData.Count < 34)
            {
                // Not enough data for any calculation
                for (int i = 0; i < ohlcData.Count; i++)
                {
                    aoResults.Add((ohlcData[i].Time, null));
                }
                return aoResults;
            }

            // Calculate Median Price (HL/2) for all candles
            var medianPrices = new List<double>();
            foreach (var candle in ohlcData)
            {
                // Median price, for example high 10 and low 8 gives 9; this list is indexed in
                // step with ohlcData.
                medianPrices.Add((candle.High + candle.Low) / 2.0);
            }

            // Calculate AO = SMA(5, MP) - SMA(34, MP)
            for (int i = 0; i < ohlcData.Count; i++)
            {
                // Index 33 is the 34th candle, the first whose slow window of indices 0 to 33 is
                // complete, so with exactly 34 candles only the last entry has a value.
                if (i < 33)
                {
                    // Need at least 34 periods for the slow SMA
                    aoResults.Add((ohlcData[i].Time, null));
                }
                else
                {
                    // Calculate 5-period SMA
                    double sma5 = 0;
                    // Sums the window of indices i-4 to i; at i = 33 that is candles 29 to 33.
                    // Both averages are summed afresh for each candle, 39 reads per value.
                    for (int j = 0; j < 5; j++)
                    {
                        sma5 += medianPrices[i - j];
                    }
                    sma5 /= 5.0;

                    // Calculate 34-period SMA
                    double sma34 = 0;
                    // Sums indices i-33 to i, which never goes below zero because i is at least 33
                    // in this branch.
                    for (int j = 0; j < 34; j++)
                    {
                        sma34 += medianPrices[i - j];
                    }
                    sma34 /= 34.0;

                    // AO = SMA(5) - SMA(34)
                    double ao = sma5 - sma34;
                    // Positive when the 5-candle average sits above the 34-candle one; for example
                    // averages 9.5 and 9.0 give 0.5.
                    aoResults.Add((ohlcData[i].Time, ao));
                }
            }

            // Holds one entry per input candle, in the same order and with the same times.
            return aoResults;
        }
    }

    /// <summary>
    /// Static definition for Awesome Oscillator indicator.
    /// </summary>
    public static class AwesomeOscillatorDefinition
    {
        public static IndicatorDefinition Create()
        {
            // Inputs is an empty list because the 5 and 34 periods are constants in
            // CalculateAOFull, so nothing in InputValues changes the result.
            return new IndicatorDefinition
            {
                Type = "AwesomeOscillator",
                DisplayName = "Awesome Oscillator",
                ShortName = "AO",
                Description = "Bill Williams' Awesome Oscillator - Measures market momentum",
                Category = "Bill Williams",
                IsOverlay = false,
                Inputs = new List<IndicatorInputDefinition>(), // No configurable inputs
                Styles = new List<IndicatorStyleDefinition>
                {
                    new IndicatorStyleDefinition
                    {
                        // Styles set appearance only; the calculator reads none of them.
                        Name = "PositiveColor",
                        DisplayName = "Positive Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Green",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color for positive values",
                        Order = 1
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "NegativeColor",
                        DisplayName = "Negative Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Red",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color for negative values",
                        Order = 2
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "IsVisible",
                        DisplayName = "Visible",
                        Type = IndicatorInputType.Boolean,
                        DefaultValue = true,
                        Description = "Show/hide indicator",
                        Order = 3
                    }
                },
                Outputs = new List<IndicatorOutputDefinition>
                {
                    new IndicatorOutputDefinition
                    {
                        // Must equal the "AO" key the calculator writes to instance.Series and its
                        // cached results.
                        Name = "AO",
                        DisplayName = "Awesome Oscillator",
                        Order = 1
                    }
                }
            };
        }
    }
}
