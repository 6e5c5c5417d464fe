using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Fractal Adaptive Moving Average (FrAMA) Calculator
    /// </summary>
    public class FramaCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "FrAMA";

        public List<(DateTime Time, double? Value)> Calculate(
            List<OHLCData> ohlcData,
            IndicatorInstance instance)
        {
            var results = CalculateIncremental(ohlcData, instance, null, out var _);
            instance.Series["FrAMA"] = results;
            return results;
        }

        public List<(DateTime Time, double? Value)> CalculateIncremental(
            List<OHLCData> ohlcData,
            IndicatorInstance instance,
            IndicatorCalculationState? previousState,
            out IndicatorCalculationState newState)
        {
            var stopwatch = Stopwatch.StartNew();

            // Period defaults to 14 and Source defaults to "Close". A null Source value also falls
            // back to "Close".
            var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 14));
            var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

            // Extract values based on source
            var sourceData = ExtractSourceData(ohlcData, source);

            var results = CalculateFrAMAFull(ohlcData, sourceData, period);

            stopwatch.Stop();
            // The full calculation returns an empty list for an empty input, and LastCandleTime
            // then stays at its default.
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
                {
                    ["FrAMA"] = results
                },
                StateData = new Dictionary<string, object>
                {
                    ["Period"] = period,
                    ["Source"] = source
                }
            };

            instance.Series["FrAMA"] = results;
            return results;
        }

        public bool CanCalculateIncrementally(
            List<OHLCData> ohlcData,
            IndicatorCalculationState? previousState)
        {
            // FrAMA requires historical high/low context for fractal calculations
            // Full recalc needed
            return false;
        }

        /// <summary>
        /// Full FrAMA calculation
        /// </summary>
        private List<(DateTime Time, double? Value)> CalculateFrAMAFull(
            List<OHLCData> ohlcData,
            List<double> sourceData,
            int period)
        {
            var results = new List<(DateTime Time, double? Value)>();
            // Two adjacent windows of period bars are needed. With period 14, that means 28 bars.
            int requiredPeriod = 2 * period;

            // Extract High and Low arrays for fractal calculations
            var highs = ohlcData.Select(c => c.High).ToList();
            var lows = ohlcData.Select(c => c.Low).ToList();

            // Logarithm of 2 (constant)
            double log2 = Math.Log(2);

            // Not enough data
            if (ohlcData.Count < requiredPeriod)
            {
                // When there are fewer than 2*period bars, every value is null, and no source
                // prices are shown.
                for (int i = 0; i < ohlcData.Count; i++)
                {
                    results.Add((ohlcData[i].Time, null));
                }
                return results;
            }

            // Fill first requiredPeriod-1 values with source prices
            for (int i = 0; i < requiredPeriod - 1; i++)
            {
                // These bars get the raw source price, which gives the first computed bar a
                // previous value. With period 14, indices 0 to 26 are seeded.
                results.Add((ohlcData[i].Time, sourceData[i]));
            }

            // Calculate FrAMA for subsequent values
            for (int i = requiredPeriod - 1; i < ohlcData.Count; i++)
            {
                // Calculate fractal dimension
                double hh1 = highs.Skip(i - period + 1).Take(period).Max();  // High of period 1
                // With period 14 and i = 27, hh1/ll1 cover bars 14 to 27, hh2/ll2 cover bars 0 to
                // 13, and hh3/ll3 cover bars 0 to 27.
                double ll1 = lows.Skip(i - period + 1).Take(period).Min();    // Low of period 1
                double hh2 = highs.Skip(i - 2 * period + 1).Take(period).Max(); // High of period 2
                double ll2 = lows.Skip(i - 2 * period + 1).Take(period).Min();   // Low of period 2
                double hh3 = highs.Skip(i - 2 * period + 1).Take(2 * period).Max(); // High of 2*period
                double ll3 = lows.Skip(i - 2 * period + 1).Take(2 * period).Min();   // Low of 2*period

                double n1 = (hh1 - ll1) / period;      // Range of period 1
                double n2 = (hh2 - ll2) / period;      // Range of period 2
                double n3 = (hh3 - ll3) / (2 * period); // Range of 2*period

                // Fractal Dimension
                double d;
                // A flat market gives zero ranges, and Log(0) would be negative infinity. In that
                // case d falls back to 1. Because the whole window's range is at least each half's
                // range, d is never above 2.
                if (n1 + n2 > 0 && n3 > 0)
                {
                    d = (Math.Log(n1 + n2) - Math.Log(n3)) / log2;
                }
                else
                {
                    d = 1.0; // Linear
                }

                // Calculate alpha (adaptive smoothing factor)
                double eMinus = Math.Exp(-4.6 * (d - 1));
                // For d = 1, alpha is 1 and the output equals the price. For d = 1.5, alpha is
                // about 0.10. For d = 2, alpha is about 0.01, which gives heavy smoothing.
                double alpha = Math.Max(0.01, Math.Min(1.0, eMinus));

                // Previous FrAMA
                double prevFrama = results[i - 1].Value ?? sourceData[i - 1];

                // Calculate FrAMA
                double frama = alpha * sourceData[i] + (1 - alpha) * prevFrama;

                results.Add((ohlcData[i].Time, frama));
            }

            return results;
        }

        /// <summary>
        /// Extract source data from OHLC based on source type
        /// </summary>
        private List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
        {
            // Matching is case-insensitive. Any unrecognised source falls back to Close, so the
            // output never fails on the source name.
            return source.ToUpper() switch
            {
                "OPEN" => ohlcData.Select(c => c.Open).ToList(),
                "HIGH" => ohlcData.Select(c => c.High).ToList(),
                "LOW" => ohlcData.Select(c => c.Low).ToList(),
                "CLOSE" => ohlcData.Select(c => c.Close).ToList(),
                "TYPICAL" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
                "WEIGHTED" => ohlcData.Select(c => (c.High + c.Low + 2.0 * c.Close) / 4.0).ToList(),
                "MEDIAN" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
                _ => ohlcData.Select(c => c.Close).ToList()
            };
        }
    }
}
