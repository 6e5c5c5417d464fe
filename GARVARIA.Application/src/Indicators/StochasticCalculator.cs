/*
 * Computes a stochastic oscillator with two lines. Main is the close's position within the
 * high-low range of the last KPeriod candles, summed over Slowing candles and expressed as a
 * percentage. Signal is a simple average of DPeriod Main values. CalculateIncremental reads the
 * three parameters (defaults 5, 3, 3), then either copies the cached lines and lets
 * CalculateStochasticIncremental trim and rebuild their tails, or builds both lines in
 * CalculateStochasticFull. Both lines go to the instance series and into a new state with the
 * parameters, which the next call checks before reusing anything.
 */
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Stochastic Oscillator indicator calculator
    /// </summary>
    public class StochasticCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "Stochastic";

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
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Get parameters
            var kPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("KPeriod", 5));
            // Convert.ToInt32 throws on a non-numeric input value instead of falling back to the
            // default.
            var dPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("DPeriod", 3));
            var slowing = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Slowing", 3));

            List<(DateTime Time, double? Value)> mainResult;
            List<(DateTime Time, double? Value)> signalResult;

            // Check if we can do incremental calculation
            if (CanCalculateIncrementally(ohlcData, previousState) &&
                HasSameParameters(previousState!, kPeriod, dPeriod, slowing))
            {
                mainResult = new List<(DateTime Time, double? Value)>(previousState!.CachedResults["Main"]);
                signalResult = new List<(DateTime Time, double? Value)>(previousState.CachedResults["Signal"]);

                // The start passed on is CandleCount itself; the incremental routine steps back
                // from it by KPeriod+Slowing+DPeriod, so recent cached entries are recomputed too.
                var startIndex = previousState.CandleCount;

                CalculateStochasticIncremental(ohlcData, startIndex, kPeriod, dPeriod, slowing,
                    mainResult, signalResult);

                sw.Stop();
            }
            else
            {
                // Full calculation
                CalculateStochasticFull(ohlcData, kPeriod, dPeriod, slowing, out mainResult, out signalResult);

                sw.Stop();
            }

            // Update instance
            instance.Series["Main"] = mainResult;
            // Both lists are also placed in the cache below; the incremental branch copies them
            // before editing, so this state is not altered by later calls.
            instance.Series["Signal"] = signalResult;

            // Update state
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
                {
                    ["Main"] = mainResult,
                    ["Signal"] = signalResult
                },
                StateData = new Dictionary<string, object>
                {
                    ["KPeriod"] = kPeriod,
                    ["DPeriod"] = dPeriod,
                    ["Slowing"] = slowing
                }
            };

            // Only Main is returned; Signal is reachable through instance.Series and the state.
            return mainResult;
        }

        /// <summary>
        /// Reuse needs a cached "Main" series, matching first times when both lists are non-empty,
        /// and a still-matching time at the last cached index. It also needs no fewer candles than
        /// before and at most 100 new ones; a larger jump leads to a full recalculation.
        /// </summary>
        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
        {
            if (previousState == null || !previousState.CachedResults.ContainsKey("Main"))
                return false;

            // The cached values only apply to the same candle series they were computed from.
            var cachedMain = previousState.CachedResults["Main"];
            if (cachedMain.Count > 0 && ohlcData.Count > 0 && cachedMain[0].Time != ohlcData[0].Time)
                return false;
            if (previousState.CandleCount > 0 && ohlcData.Count >= previousState.CandleCount &&
                ohlcData[previousState.CandleCount - 1].Time != previousState.LastCandleTime)
                return false;

            var newDataCount = ohlcData.Count - previousState.CandleCount;
            return ohlcData.Count >= previousState.CandleCount &&
                   newDataCount <= 100; // Max reasonable incremental update
        }

        /// <summary>
        /// Each stored value is converted with IndicatorStateValue.ToInt32 before comparing; a null
        /// StateData or any missing key means a full recalculation.
        /// </summary>
        private static bool HasSameParameters(IndicatorCalculationState state, int kPeriod, int dPeriod, int slowing)
        {
            return state.StateData != null &&
                   state.StateData.TryGetValue("KPeriod", out var k) && IndicatorStateValue.ToInt32(k) == kPeriod &&
                   state.StateData.TryGetValue("DPeriod", out var d) && IndicatorStateValue.ToInt32(d) == dPeriod &&
                   state.StateData.TryGetValue("Slowing", out var s) && IndicatorStateValue.ToInt32(s) == slowing;
        }


        /// <summary>
        /// Runs three passes: rolling KPeriod high/low per candle, then Main, then Signal. Each
        /// pass emits one entry per candle, with null until enough earlier data exists.
        /// </summary>
        private void CalculateStochasticFull(
            List<OHLCData> ohlcData,
            int kPeriod,
            int dPeriod,
            int slowing,
            out List<(DateTime Time, double? Value)> mainResult,
            out List<(DateTime Time, double? Value)> signalResult)
        {
            mainResult = new List<(DateTime Time, double? Value)>();
            signalResult = new List<(DateTime Time, double? Value)>();

            var high = new double[ohlcData.Count];
            var low = new double[ohlcData.Count];

            // Calculate KPeriod high/low
            for (int i = 0; i < ohlcData.Count; i++)
            {
                // These 0.0 entries are never read, because the first Main window begins at index
                // kPeriod-1.
                if (i < kPeriod - 1)
                {
                    low[i] = 0.0;
                    high[i] = 0.0;
                }
                else
                {
                    var lowest = double.MaxValue;
                    var highest = double.MinValue;

                    for (int j = i - kPeriod + 1; j <= i; j++)
                    {
                        if (ohlcData[j].Low < lowest) lowest = ohlcData[j].Low;
                        if (ohlcData[j].High > highest) highest = ohlcData[j].High;
                    }

                    low[i] = lowest;
                    high[i] = highest;
                }
            }

            // Calculate Main line with slowing
            for (int i = 0; i < ohlcData.Count; i++)
            {
                // The first Main value is at index kPeriod+slowing-2, the first point whose whole
                // slowing window has real high/low entries; for 5 and 3 that is index 6, using
                // windows ending at 4, 5 and 6.
                if (i < kPeriod + slowing - 2)
                {
                    mainResult.Add((ohlcData[i].Time, null));
                    continue;
                }

                // The two sums are taken over the slowing window before dividing. Example: ranges
                // 10, 10, 20 with closes 5, 5, 20 above their lows give 30/40 × 100 = 75. A window
                // with zero total range yields 100.
                double sum = 0.0;
                double diffSum = 0.0;

                for (int j = i - slowing + 1; j <= i; j++)
                {
                    sum += ohlcData[j].Close - low[j];
                    diffSum += high[j] - low[j];
                }

                var mainValue = diffSum == 0 ? 100.0 : (sum / diffSum) * 100.0;
                mainResult.Add((ohlcData[i].Time, mainValue));
            }

            // Calculate Signal line
            for (int i = 0; i < ohlcData.Count; i++)
            {
                // The first Signal value is at index kPeriod+slowing+dPeriod-3 (8 for 5, 3, 3), so
                // the Main values it averages (indexes 6 to 8 here) are all non-null, and the ??
                // 0.0 fallback is not reached in this pass.
                if (i < kPeriod + slowing + dPeriod - 3)
                {
                    signalResult.Add((ohlcData[i].Time, null));
                    continue;
                }

                double sum = 0.0;
                for (int j = 0; j < dPeriod; j++)
                {
                    sum += mainResult[i - j].Value ?? 0.0;
                }

                signalResult.Add((ohlcData[i].Time, sum / dPeriod));
            }
        }

        /// <summary>
        /// Trims both lists to removeFromIndex = max(0, startIndex-kPeriod-slowing-dPeriod) and
        /// rebuilds everything after it. With 100 cached candles and 5, 3, 3 that is index 89, so
        /// the last 11 cached entries are recomputed along with the new ones.
        /// </summary>
        private void CalculateStochasticIncremental(
            List<OHLCData> ohlcData,
            int startIndex,
            int kPeriod,
            int dPeriod,
            int slowing,
            List<(DateTime Time, double? Value)> mainResult,
            List<(DateTime Time, double? Value)> signalResult)
        {
            // Remove old values that will be recalculated
            int removeFromIndex = Math.Max(0, startIndex - kPeriod - slowing - dPeriod);

            if (mainResult.Count > removeFromIndex)
            {
                mainResult.RemoveRange(removeFromIndex, mainResult.Count - removeFromIndex);
                signalResult.RemoveRange(removeFromIndex, signalResult.Count - removeFromIndex);
            }

            // Recalculate from removeFromIndex
            for (int i = removeFromIndex; i < ohlcData.Count; i++)
            {
                if (i < kPeriod - 1)
                {
                    // After the trim, the list length equals i at each step, so each append lands
                    // at index i.
                    if (mainResult.Count <= i)
                        mainResult.Add((ohlcData[i].Time, null));
                    continue;
                }

                // Calculate KPeriod high/low for this point
                double lowest = double.MaxValue;
                double highest = double.MinValue;

                for (int j = i - kPeriod + 1; j <= i; j++)
                {
                    if (ohlcData[j].Low < lowest) lowest = ohlcData[j].Low;
                    if (ohlcData[j].High > highest) highest = ohlcData[j].High;
                }

                if (i < kPeriod + slowing - 2)
                {
                    if (mainResult.Count <= i)
                        mainResult.Add((ohlcData[i].Time, null));
                    continue;
                }

                // Calculate Main value with slowing
                double sum = 0.0;
                double diffSum = 0.0;

                // High and low are rescanned here for every candle in the slowing window, costing
                // slowing × kPeriod reads per Main value. The formula is the same as in the full
                // pass.
                for (int j = i - slowing + 1; j <= i; j++)
                {
                    double jLowest = double.MaxValue;
                    double jHighest = double.MinValue;

                    for (int k = j - kPeriod + 1; k <= j; k++)
                    {
                        if (ohlcData[k].Low < jLowest) jLowest = ohlcData[k].Low;
                        if (ohlcData[k].High > jHighest) jHighest = ohlcData[k].High;
                    }

                    sum += ohlcData[j].Close - jLowest;
                    diffSum += jHighest - jLowest;
                }

                // Same zero-range rule as the full pass.
                var mainValue = diffSum == 0 ? 100.0 : (sum / diffSum) * 100.0;

                if (mainResult.Count <= i)
                    mainResult.Add((ohlcData[i].Time, mainValue));
            }

            // Recalculate signal line from removeFromIndex
            for (int i = removeFromIndex; i < ohlcData.Count; i++)
            {
                // Start index and averaging match CalculateStochasticFull. Main entries before
                // removeFromIndex come from the cache, and the rest come from the loop above.
                if (i < kPeriod + slowing + dPeriod - 3)
                {
                    if (signalResult.Count <= i)
                        signalResult.Add((ohlcData[i].Time, null));
                    continue;
                }

                double sum = 0.0;
                for (int j = 0; j < dPeriod; j++)
                {
                    sum += mainResult[i - j].Value ?? 0.0;
                }

                if (signalResult.Count <= i)
                    signalResult.Add((ohlcData[i].Time, sum / dPeriod));
            }
        }
    }
}
