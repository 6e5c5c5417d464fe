using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Optimized Relative Vigor Index calculator with proper caching and state management
    /// RVI measures the conviction of a trend by comparing closing price to trading range
    /// </summary>
    public class RelativeVigorIndexCalculator : IIndicatorCalculatorEnhanced
    {
        /// <summary>
        /// This key must match the definition's Type so the calculator and its description are
        /// paired.
        /// </summary>
        public string IndicatorType => "RelativeVigorIndex";
        /// <summary>
        /// The weighting spans 4 bars, but this constant is used as the look-back offset. Index j
        /// reaches back to j - 3, so j must be at least 3.
        /// </summary>
        private const int TrianglePeriod = 3; // Fixed 4-bar triangular weighting
        private const int AveragePeriod = 6; // Sum of weights (1+2+2+1 = 6)

        /// <summary>
        /// Calculate RVI in full mode
        /// </summary>
        public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
        {
            // Delegate to incremental calculation with no previous state
            return CalculateIncremental(ohlcData, instance, null!, out _);
        }

        /// <summary>
        /// Calculate RVI incrementally when possible
        /// </summary>
        public List<(DateTime Time, double? Value)> CalculateIncremental(List<OHLCData> ohlcData, IndicatorInstance instance, IndicatorCalculationState previousState, out IndicatorCalculationState newState)
        {
            var perfWatch = System.Diagnostics.Stopwatch.StartNew();
            // Read from the instance's inputs, default 10. The definition limits it to 1 through
            // 500.
            int period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 10));

            List<(DateTime Time, double? Value)> rviResult;
            List<(DateTime Time, double? Value)> signalResult;

            // Check if incremental calculation is possible
            if (CanCalculateIncrementally(ohlcData, previousState) &&
                previousState.StateData != null &&
                previousState.StateData.TryGetValue("Period", out var previousPeriod) &&
                IndicatorStateValue.ToInt32(previousPeriod) == period)
            {
                // Use incremental calculation
                rviResult = new List<(DateTime Time, double? Value)>(previousState.CachedResults["RVI"]);
                signalResult = new List<(DateTime Time, double? Value)>(previousState.CachedResults["Signal"]);
                
                // Bars before this index were already computed. The incremental pass re-derives a
                // tail before it.
                var startIndex = previousState.CandleCount;
                var endIndex = ohlcData.Count;

                // Calculate only new RVI values using 4-bar triangular weighting
                CalculateRVIIncremental(ohlcData, startIndex, period, rviResult, signalResult);
                
                perfWatch.Stop();
            }
            else
            {
                // Full calculation
                CalculateRVIFull(ohlcData, period, out rviResult, out signalResult);
                
                perfWatch.Stop();
            }

            // Update instance and create new state
            instance.Series["RVI"] = rviResult;
            instance.Series["Signal"] = signalResult;
            
// The state keeps the same list objects that were stored in instance.Series. Later changes to one
// are seen through the other.
newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime, double?)>>
                {
                    ["RVI"] = rviResult,
                    ["Signal"] = signalResult
                },
                StateData = new Dictionary<string, object>
                {
                    ["Period"] = period
                }
            };

            return rviResult;
        }

        /// <summary>
        /// Check if incremental calculation is possible
        /// </summary>
        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
        {
            // Passing null from Calculate forces a full recalculation.
            if (previousState == null || !previousState.CachedResults.ContainsKey("RVI"))
                return false;

            // Check if we have new candles
            var newCandleCount = ohlcData.Count;
            var previousCandleCount = previousState.CandleCount;
            
            // Incremental calculation is possible if we have at most 100 new candles and the old
            // last candle is still at its place
            return newCandleCount >= previousCandleCount && newCandleCount <= previousCandleCount + 100
                && (previousCandleCount == 0 || ohlcData[previousCandleCount - 1].Time == previousState.LastCandleTime);
        }

        /// <summary>
        /// Calculate RVI in full mode
        /// </summary>
        private void CalculateRVIFull(List<OHLCData> ohlcData, int period, 
            out List<(DateTime Time, double? Value)> rviResult, out List<(DateTime Time, double? Value)> signalResult)
        {
            rviResult = new List<(DateTime Time, double? Value)>();
            signalResult = new List<(DateTime Time, double? Value)>();

            // Below this length every bar of both outputs is null. The threshold is stricter than
            // the per-bar warm-up checks below, so a series that is just long enough still gets
            // all nulls.
            if (ohlcData.Count <= period + AveragePeriod + 2) // Need enough data for calculation
            {
                // Not enough data, add nulls
                for (int i = 0; i < ohlcData.Count; i++)
                {
                    rviResult.Add((ohlcData[i].Time, null));
                    signalResult.Add((ohlcData[i].Time, null));
                }
                return;
            }

            // Calculate RVI using 4-bar triangular weighting
            for (int i = 0; i < ohlcData.Count; i++)
            {
                // The first RVI value sits at index period + 2. The inner loop stops once j falls
                // below 3, because the weighting reads back to bar j - 3. With the default period
                // of 10, index 12 sums ten windows, j = 12 down to 3.
                if (i < period + TrianglePeriod - 1) // Need period + TrianglePeriod bars for calculation
                {
                    rviResult.Add((ohlcData[i].Time, null));
                }
                else
                {
                    var numerator = 0.0;
                    var denominator = 0.0;

                    // Calculate RVI using 4-bar triangular weighting over the period
                    for (int j = i; j > i - period; j--)
                    {
                        // For the first few valid indices this cuts the window short. Those values
                        // sum fewer than period windows.
                        if (j < TrianglePeriod) break;

                        // Calculate 4-bar weighted close-open
                        var closeOpenWeighted = (ohlcData[j].Close - ohlcData[j].Open) + 
                                              2 * (ohlcData[j - 1].Close - ohlcData[j - 1].Open) + 
                                              2 * (ohlcData[j - 2].Close - ohlcData[j - 2].Open) + 
                                              (ohlcData[j - 3].Close - ohlcData[j - 3].Open);

                        // Calculate 4-bar weighted high-low
                        var highLowWeighted = (ohlcData[j].High - ohlcData[j].Low) + 
                                             2 * (ohlcData[j - 1].High - ohlcData[j - 1].Low) + 
                                             2 * (ohlcData[j - 2].High - ohlcData[j - 2].Low) + 
                                             (ohlcData[j - 3].High - ohlcData[j - 3].Low);

                        numerator += closeOpenWeighted;
                        denominator += highLowWeighted;
                    }

                    // When the summed ranges are zero (all bars flat), the raw numerator is
                    // returned in place of a ratio. This avoids a division by zero.
                    var rviValue = denominator != 0 ? numerator / denominator : numerator;
                    rviResult.Add((ohlcData[i].Time, rviValue));
                }
            }

            // Calculate Signal Line using 4-bar triangular weighting
            for (int i = 0; i < ohlcData.Count; i++)
            {
                // The signal starts at index period + 5. By then all four RVI values it reads back
                // (i to i - 3) are past the RVI warm-up. Any null would be taken as 0 by
                // GetValueOrDefault.
                if (i < period + 6 - 1) // Need period + 6 bars for signal calculation
                {
                    signalResult.Add((ohlcData[i].Time, null));
                }
                else
                {
                    var weightedSum = rviResult[i].Value.GetValueOrDefault() * 1 + 
                                     2 * rviResult[i - 1].Value.GetValueOrDefault() + 
                                     2 * rviResult[i - 2].Value.GetValueOrDefault() + 
                                     rviResult[i - 3].Value.GetValueOrDefault();

                    // Dividing by 6 normalises the 1-2-2-1 weights. Four equal RVI values give
                    // that same value back.
                    var signalValue = weightedSum / AveragePeriod; // Sum of weights (1+2+2+1 = 6)
                    signalResult.Add((ohlcData[i].Time, signalValue));
                }
            }
        }

        /// <summary>
        /// Calculate RVI incrementally from previous state
        /// </summary>
        private void CalculateRVIIncremental(List<OHLCData> ohlcData, int startIndex, int period,
            List<(DateTime Time, double? Value)> rviResult, List<(DateTime Time, double? Value)> signalResult)
        {
            // Remove the cached values shortly before the start index (recalculate from there)
            var removeStart = Math.Max(0, startIndex - period - 6); // We need period + Signal period candles for accurate calculation
            // Both lists are trimmed from the same index to keep them aligned with the bars.
            if (rviResult.Count > removeStart)
            {
                rviResult.RemoveRange(removeStart, rviResult.Count - removeStart);
                signalResult.RemoveRange(removeStart, signalResult.Count - removeStart);
            }

            // Calculate only new RVI values using 4-bar triangular weighting
            for (int i = removeStart; i < ohlcData.Count; i++)
            {
                if (i < period + TrianglePeriod - 1)
                {
                    // Each Add is guarded by a count check, so an index never receives a second
                    // entry. This keeps list position equal to bar index.
                    if (rviResult.Count <= i)
                        rviResult.Add((ohlcData[i].Time, null));
                }
                else
                {
                    var numerator = 0.0;
                    var denominator = 0.0;

                    // Calculate RVI using 4-bar triangular weighting over the period
                    for (int j = i; j > i - period; j--)
                    {
                        if (j < TrianglePeriod) break;

                        // Calculate 4-bar weighted close-open
                        var closeOpenWeighted = (ohlcData[j].Close - ohlcData[j].Open) + 
                                              2 * (ohlcData[j - 1].Close - ohlcData[j - 1].Open) + 
                                              2 * (ohlcData[j - 2].Close - ohlcData[j - 2].Open) + 
                                              (ohlcData[j - 3].Close - ohlcData[j - 3].Open);

                        // Calculate 4-bar weighted high-low
                        var highLowWeighted = (ohlcData[j].High - ohlcData[j].Low) + 
                                             2 * (ohlcData[j - 1].High - ohlcData[j - 1].Low) + 
                                             2 * (ohlcData[j - 2].High - ohlcData[j - 2].Low) + 
                                             (ohlcData[j - 3].High - ohlcData[j - 3].Low);

                        numerator += closeOpenWeighted;
                        denominator += highLowWeighted;
                    }

                    var rviValue = denominator != 0 ? numerator / denominator : numerator;
                    
                    if (rviResult.Count <= i)
                        rviResult.Add((ohlcData[i].Time, rviValue));
                }
            }

            // Calculate only new Signal values using 4-bar triangular weighting
            for (int i = removeStart; i < ohlcData.Count; i++)
            {
                if (i < period + 6 - 1) // Need period + 6 bars for signal calculation
                {
                    if (signalResult.Count <= i)
                        signalResult.Add((ohlcData[i].Time, null));
                }
                else
                {
                    var weightedSum = rviResult[i].Value.GetValueOrDefault() * 1 + 
                                     2 * rviResult[i - 1].Value.GetValueOrDefault() + 
                                     2 * rviResult[i - 2].Value.GetValueOrDefault() + 
                                     rviResult[i - 3].Value.GetValueOrDefault();

                    var signalValue = weightedSum / AveragePeriod; // Sum of weights (1+2+2+1 = 6)
                    
                    if (signalResult.Count <= i)
                        signalResult.Add((ohlcData[i].Time, signalValue));
                }
            }
        }
    }
}
