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
    /// Computes a simple moving average with bands a set number of standard deviations above and
    /// below it, stored as the Upper, Middle and Lower series; the Middle series is what the
    /// calculate methods return.
    /// </summary>
    public class BollingerBandsCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "BollingerBands";

        public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
        {
            // With no previous state this always takes the full recalculation path, and the new
            // state it produces is discarded.
            return CalculateIncremental(ohlcData, instance, null, out var _);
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
            var length = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Length", 20));
            // Inputs fall back to Length 20, StdDev 2.0 and Source Close when absent; a stored
            // value must be convertible, or Convert throws.
            var stdDev = Convert.ToDouble(instance.InputValues.GetValueOrDefault("StdDev", 2.0));
            // A null Source value also resolves to Close, so Enum.Parse below never receives null.
            var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

            // Enum.Parse is case-sensitive and throws on any name that is not a PriceSource
            // member, so a bad stored source fails the whole calculation.
            var priceSource = Enum.Parse<PriceSource>(source);
            // Prices are extracted for every candle, including those already cached, because the
            // rolling window has to look back length candles before the first new one.
            var prices = ExtractPrices(ohlcData, priceSource);

            List<(DateTime Time, double? Value)> middleResults;
            List<(DateTime Time, double? Value)> upperResults;
            List<(DateTime Time, double? Value)> lowerResults;
            // Running window sums; they are restored from state on the incremental path and
            // rebuilt from zero on the full path.
            double sum = 0;
            double sumOfSquares = 0;

            // The incremental path continues only the series of the same inputs over the same
            // first CandleCount candles, judged by the count and the time and prices of the old
            // last candle.
            if (CanCalculateIncrementally(ohlcData, previousState)
                && previousState.StateData.TryGetValue("Length", out var prevLength) && IndicatorStateValue.ToInt32(prevLength) == length
                && previousState.StateData.TryGetValue("StdDev", out var prevStdDev) && IndicatorStateValue.ToDouble(prevStdDev) == stdDev
                && previousState.StateData.TryGetValue("Source", out var prevSource) && prevSource?.ToString() == source)
            {
                // INCREMENTAL: Reuse previous results and add new ones
                upperResults = new List<(DateTime Time, double? Value)>(
                    previousState.CachedResults["Upper"]);
                // Cached lists are copied, so appending here never mutates the lists held by the
                // previous state.
                middleResults = new List<(DateTime Time, double? Value)>(
                    previousState.CachedResults["Middle"]);
                lowerResults = new List<(DateTime Time, double? Value)>(
                    previousState.CachedResults["Lower"]);

                // Restore previous rolling state
                sum = IndicatorStateValue.ToDouble(previousState.StateData["Sum"]);
                sumOfSquares = IndicatorStateValue.ToDouble(previousState.StateData["SumOfSquares"]);

                // When the candle count is unchanged, the loop runs zero times and the cached
                // series are republished as they are.
                var startIndex = previousState.CandleCount;
                var endIndex = ohlcData.Count;

                // Process only new candles
                for (int i = startIndex; i < endIndex; i++)
                {
                    var currentPrice = prices[i];

                    // Add current price to rolling sums
                    sum += currentPrice;
                    // Adding the new price before removing the one that leaves keeps the window at
                    // exactly length prices; for example, with length 3 at i = 3 the sum is p1 +
                    // p2 + p3.
                    sumOfSquares += currentPrice * currentPrice;

                    // Remove price that's falling out of the window
                    if (i >= length)
                    {
                        var priceToRemove = prices[i - length];
                        sum -= priceToRemove;
                        sumOfSquares -= priceToRemove * priceToRemove;
                    }

                    // The first length - 1 candles get null values so every series stays
                    // index-aligned with ohlcData.
                    if (i < length - 1)
                    {
                        // Not enough data for calculation yet
                        upperResults.Add((ohlcData[i].Time, null));
                        middleResults.Add((ohlcData[i].Time, null));
                        lowerResults.Add((ohlcData[i].Time, null));
                    }
                    else
                    {
                        // Calculate Bollinger Bands
                        var actualCount = Math.Min(i + 1, length);
                        var sma = sum / actualCount;

                        // Calculate standard deviation: sqrt((sumSquares/n) - (mean^2))
                        var variance = (sumOfSquares / actualCount) - (sma * sma);
                        // Cancellation in the subtraction can leave a tiny negative value for flat
                        // prices, and Math.Sqrt of a negative number would return NaN.
                        if (variance < 0) variance = 0; // Handle floating point precision issues
                        var standardDeviation = Math.Sqrt(variance);

                        var upperBand = sma + (stdDev * standardDeviation);
                        var lowerBand = sma - (stdDev * standardDeviation);

                        upperResults.Add((ohlcData[i].Time, upperBand));
                        middleResults.Add((ohlcData[i].Time, sma));
                        lowerResults.Add((ohlcData[i].Time, lowerBand));
                    }
                }

                stopwatch.Stop();

                // Update instance with final results
                instance.Series["Upper"] = upperResults;
                instance.Series["Middle"] = middleResults;
                instance.Series["Lower"] = lowerResults;

                // Create new state for next incremental update
                newState = new IndicatorCalculationState
                {
                    CandleCount = ohlcData.Count,
                    LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                    CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
                    {
                        ["Upper"] = upperResults,
                        ["Middle"] = middleResults,
                        ["Lower"] = lowerResults
                    },
                    StateData = new Dictionary<string, object>
                    {
                        ["Sum"] = sum,
                        ["SumOfSquares"] = sumOfSquares,
                        ["Length"] = length,
                        ["StdDev"] = stdDev,
                        ["Source"] = source,
                        ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
                    }
                };

                return middleResults;
            }
            else
            {
                // FULL RECALCULATION: Either first time or safety fallback
                upperResults = new List<(DateTime Time, double? Value)>();
                middleResults = new List<(DateTime Time, double? Value)>();
                lowerResults = new List<(DateTime Time, double? Value)>();

                // Optimized bulk calculation
                CalculateBollingerBandsOptimized(ohlcData, prices, length, stdDev, upperResults, middleResults, lowerResults, ref sum, ref sumOfSquares);

                stopwatch.Stop();

                // Always store all three line series!
                instance.Series["Upper"] = upperResults;
                instance.Series["Middle"] = middleResults;
                instance.Series["Lower"] = lowerResults;

                // Create new state for next incremental update
                newState = new IndicatorCalculationState
                {
                    CandleCount = ohlcData.Count,
                    LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                    CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
                    {
                        ["Upper"] = upperResults,
                        ["Middle"] = middleResults,
                        ["Lower"] = lowerResults
                    },
                    StateData = new Dictionary<string, object>
                    {
                        ["Sum"] = sum,
                        ["SumOfSquares"] = sumOfSquares,
                        ["Length"] = length,
                        ["StdDev"] = stdDev,
                        ["Source"] = source,
                        ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
                    }
                };

                return middleResults;
            }
        }

        /// <summary>
        /// Incremental reuse requires all three cached series, both running sums, no shrink in the
        /// candle count and the old last candle still at its place with the same prices. Length,
        /// StdDev and Source are compared by CalculateIncremental.
        /// </summary>
        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
        {
            if (previousState == null)
                return false;

            // Check if we have all required cached results
            if (!previousState.CachedResults.ContainsKey("Upper") ||
                !previousState.CachedResults.ContainsKey("Middle") ||
                !previousState.CachedResults.ContainsKey("Lower"))
                return false;

            // Check if we have required state data
            if (!previousState.StateData.ContainsKey("Sum") ||
                !previousState.StateData.ContainsKey("SumOfSquares"))
                return false;

            // Only do incremental if we have at least as many candles as before
            var newCandleCount = ohlcData.Count;
            var previousCandleCount = previousState.CandleCount;

            return newCandleCount >= previousCandleCount
                && (previousCandleCount == 0 || ohlcData[previousCandleCount - 1].Time == previousState.LastCandleTime)
                && IndicatorStateValue.SameLastCandle(ohlcData, previousState);
        }

        private void CalculateBollingerBandsOptimized(List<OHLCData> ohlcData, List<double> prices, int length, double stdDevMultiplier,
            List<(DateTime Time, double? Value)> upperBand, List<(DateTime Time, double? Value)> middleBand, List<(DateTime Time, double? Value)> lowerBand,
            ref double sum, ref double sumOfSquares)
        {
            // Optimized calculation using rolling sums for both mean and variance
            // Benefits:
            // 1. No repeated LINQ operations - just add/subtract
            // 2. Better memory locality with pre-extracted price values
            // 3. Reduced object allocations - write directly to output lists
            // 4. Cache-friendly sequential processing

            // Pre-allocate capacity to avoid list resizing
            upperBand.Capacity = ohlcData.Count;
            middleBand.Capacity = ohlcData.Count;
            lowerBand.Capacity = ohlcData.Count;

            // Initialize running sums for both mean and variance calculations
            sum = 0;
            sumOfSquares = 0;

            // Process all candles sequentially for optimal cache performance
            for (int i = 0; i < ohlcData.Count; i++)
            {
                var currentPrice = prices[i];

                // Add current price to rolling sums
                sum += currentPrice;
                sumOfSquares += currentPrice * currentPrice;

                // Remove price that's falling out of the window
                if (i >= length)
                {
                    var priceToRemove = prices[i - length];
                    sum -= priceToRemove;
                    sumOfSquares -= priceToRemove * priceToRemove;
                }

                if (i < length - 1)
                {
                    // Not enough data for calculation yet
                    upperBand.Add((ohlcData[i].Time, null));
                    middleBand.Add((ohlcData[i].Time, null));
                    lowerBand.Add((ohlcData[i].Time, null));
                }
                else
                {
                    // Calculate Bollinger Bands
                    var actualCount = Math.Min(i + 1, length);
                    var sma = sum / actualCount;

                    // Calculate standard deviation: sqrt((sumSquares/n) - (mean^2))
                    var variance = (sumOfSquares / actualCount) - (sma * sma);
                    if (variance < 0) variance = 0; // Handle floating point precision issues
                    var standardDeviation = Math.Sqrt(variance);

                    var upperValue = sma + (stdDevMultiplier * standardDeviation);
                    var lowerValue = sma - (stdDevMultiplier * standardDeviation);

                    upperBand.Add((ohlcData[i].Time, upperValue));
                    middleBand.Add((ohlcData[i].Time, sma));
                    lowerBand.Add((ohlcData[i].Time, lowerValue));
                }
            }
        }

        /// <summary>
        /// Unknown sources fall back to Close. Typical is (H+L+C)/3, Weighted is (H+L+2C)/4 and
        /// Median is (H+L)/2; for H=12, L=8, C=10 these give 10, 10 and 10.
        /// </summary>
        private List<double> ExtractPrices(List<OHLCData> ohlcData, PriceSource source)
        {
            // Pre-extract prices based on source - better cache performance and reduced branching in inner loop
            var prices = new List<double>(ohlcData.Count);

            switch (source)
            {
                case PriceSource.Open:
                    for (int i = 0; i < ohlcData.Count; i++)
                        prices.Add(ohlcData[i].Open);
                    break;
                case PriceSource.High:
                    for (int i = 0; i < ohlcData.Count; i++)
                        prices.Add(ohlcData[i].High);
                    break;
                case PriceSource.Low:
                    for (int i = 0; i < ohlcData.Count; i++)
                        prices.Add(ohlcData[i].Low);
                    break;
                case PriceSource.Close:
                    for (int i = 0; i < ohlcData.Count; i++)
                        prices.Add(ohlcData[i].Close);
                    break;
                case PriceSource.Typical:
                    for (int i = 0; i < ohlcData.Count; i++)
                        prices.Add((ohlcData[i].High + ohlcData[i].Low + ohlcData[i].Close) / 3.0);
                    break;
                case PriceSource.Weighted:
                    for (int i = 0; i < ohlcData.Count; i++)
                        prices.Add((ohlcData[i].High + ohlcData[i].Low + 2 * ohlcData[i].Close) / 4.0);
                    break;
                case PriceSource.Median:
                    for (int i = 0; i < ohlcData.Count; i++)
                        prices.Add((ohlcData[i].High + ohlcData[i].Low) / 2.0);
                    break;
                default:
                    for (int i = 0; i < ohlcData.Count; i++)
                        prices.Add(ohlcData[i].Close);
                    break;
            }

            return prices;
        }
    }
}
