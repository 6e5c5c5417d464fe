/*
 * Computes the ADX indicator with its +DI and -DI lines from OHLC candles using Wilder smoothing,
 * and keeps the running sums so a later call can resume where the last one stopped. Calculate
 * reads the instance's saved state, passes it to CalculateIncremental and stores the state that
 * comes back. CalculateIncremental takes the incremental path only when CanCalculateIncrementally
 * accepts the saved state and its saved Period equals the current input; otherwise it recomputes
 * from the first candle. Both paths run the same per-candle steps, use
 * CalculateDirectionalMovements for each candle's true range and directional moves, and write
 * three series to the instance and to the new state.
 */
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public class AdxCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "ADX";

        /// <summary>
        /// Backward-compatible method. Calculates ADX using the instance's cached state and stores the new state on it.
        /// </summary>
        public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
        {
            // The state is read before the call and written after it. CalculateIncremental only
            // hands the new state back and does not set CalculationState itself, so calling it
            // directly leaves the instance's saved state unchanged.
            var cached = instance.CalculationState;
            var result = CalculateIncremental(ohlcData, instance, cached, out var newState);
            instance.CalculationState = newState;
            return result;
        }

        /// <summary>
        /// Incremental calculation that reuses cached Wilder-smoothed state when possible.
        /// ADX uses Wilder's smoothing which is iterative and stateful.
        /// </summary>
        public List<(DateTime Time, double? Value)> CalculateIncremental(
            List<OHLCData> ohlcData,
            IndicatorInstance instance,
            IndicatorCalculationState? previousState,
            out IndicatorCalculationState newState)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Period comes from the instance inputs, with 14 when the key is absent.
            // Convert.ToInt32 accepts boxed numeric values as well as numeric strings.
            int period = Convert.ToInt32(
                instance.InputValues.GetValueOrDefault("Period", 14));

            List<(DateTime Date, double? Value)> results;
            List<(DateTime Date, double? Value)> pdiResults;
            List<(DateTime Date, double? Value)> ndiResults;

            double sumTrueRange, sumPlusDM, sumMinusDM, pdi, ndi, adx;

            // Saved sums belong to one period, so a state built with a different Period forces the
            // full recalculation instead of mixing smoothing constants.
            if (CanCalculateIncrementally(ohlcData, previousState)
                && previousState!.StateData.TryGetValue("Period", out var prevPeriod)
                && IndicatorStateValue.ToInt32(prevPeriod) == period)
            {
                // === INCREMENTAL PATH ===
                results = new List<(DateTime Date, double? Value)>(
                    previousState!.CachedResults["ADX"]);
                // Copying the cached lists before appending leaves the lists held by the previous
                // state unchanged while the new candles are added.
                pdiResults = new List<(DateTime Date, double? Value)>(
                    previousState.CachedResults["PDI"]);
                ndiResults = new List<(DateTime Date, double? Value)>(
                    previousState.CachedResults["NDI"]);

                // The explicit cast fails if StateData is not a Dictionary<string, object?>, and
                // every key read here must exist. Both conditions hold for states written at the
                // end of this method.
                var sd = (Dictionary<string, object?>)previousState.StateData!;
                sumTrueRange = IndicatorStateValue.ToDouble(sd["SumTR"]);
                sumPlusDM = IndicatorStateValue.ToDouble(sd["SumPD"]);
                sumMinusDM = IndicatorStateValue.ToDouble(sd["SumND"]);
                pdi = IndicatorStateValue.ToDouble(sd["PDI"]);
                ndi = IndicatorStateValue.ToDouble(sd["NDI"]);
                adx = IndicatorStateValue.ToDouble(sd["ADX"]);
                int prevCount = previousState.CandleCount;

                // Resuming at the old candle count appends only the new candles. With equal counts
                // the loop does not run, and the copied cached series are returned as they were.
                for (int i = prevCount; i < ohlcData.Count; i++)
                {
                    // This branch is reached only when the saved count was zero. The first candle
                    // has no previous candle to compare with, so all three series get null.
                    if (i < 1)
                    {
                        results.Add((ohlcData[i].Time, null));
                        pdiResults.Add((ohlcData[i].Time, null));
                        ndiResults.Add((ohlcData[i].Time, null));
                        continue;
                    }

                    var (trueRange, plusDM, minusDM) =
                        CalculateDirectionalMovements(ohlcData, i);

                    // During warm-up, candles 1 through 2*period-1 are summed plainly. With period
                    // 14 that is indices 1..27; the seed values are set at index 27, and the first
                    // ADX value appears at index 28.
                    if (i < period * 2)
                    {
                        sumTrueRange += trueRange;
                        sumPlusDM += plusDM;
                        sumMinusDM += minusDM;

                        if (i == period * 2 - 1)
                        {
                            // The seed DI values are the summed directional moves as a percent of
                            // the summed true range, and the seed ADX is the DX of those two DIs.
                            // Zero is used whenever a denominator is zero.
                            pdi = sumTrueRange == 0 ? 0 : 100 * (sumPlusDM / sumTrueRange);
                            ndi = sumTrueRange == 0 ? 0 : 100 * (sumMinusDM / sumTrueRange);
                            double diSum = pdi + ndi;
                            double diDiff = Math.Abs(pdi - ndi);
                            adx = diSum == 0 ? 0 : 100 * diDiff / diSum;
                        }

                        results.Add((ohlcData[i].Time, null));
                        // In both paths, pdi and ndi still hold 0 until the seed candle is
                        // reached. During warm-up the PDI and NDI series therefore carry 0 rather
                        // than null, while ADX stays null.
                        pdiResults.Add((ohlcData[i].Time, pdi >= 0 ? pdi : null));
                        ndiResults.Add((ohlcData[i].Time, ndi >= 0 ? ndi : null));
                        continue;
                    }

                    // Wilder smoothing
                    sumTrueRange = sumTrueRange - sumTrueRange / period + trueRange;
                    // Each sum drops one period-th of itself and adds the new value. With period
                    // 14, a true-range sum of 140 and a new true range of 12 gives 140 - 10 + 12 =
                    // 142.
                    sumPlusDM = sumPlusDM - sumPlusDM / period + plusDM;
                    sumMinusDM = sumMinusDM - sumMinusDM / period + minusDM;

                    pdi = sumTrueRange == 0 ? 0 : 100 * (sumPlusDM / sumTrueRange);
                    ndi = sumTrueRange == 0 ? 0 : 100 * (sumMinusDM / sumTrueRange);
                    double diDiffVal = Math.Abs(pdi - ndi);
                    double diSumVal = pdi + ndi;
                    double dx = diSumVal == 0 ? 0 : 100 * diDiffVal / diSumVal;
                    // ADX moves toward the current DX by one period-th of the gap. With period 14,
                    // adx 20 and dx 34 give (20*13 + 34) / 14 = 21.
                    adx = (adx * (period - 1) + dx) / period;

                    results.Add((ohlcData[i].Time, adx));
                    pdiResults.Add((ohlcData[i].Time, pdi));
                    ndiResults.Add((ohlcData[i].Time, ndi));
                }

                sw.Stop();
            }
            else
            {
                // === FULL CALCULATION WITH STATE PRESERVATION ===
                results = new List<(DateTime Date, double? Value)>();
                pdiResults = new List<(DateTime Date, double? Value)>();
                ndiResults = new List<(DateTime Date, double? Value)>();

                sumTrueRange = 0;
                sumPlusDM = 0;
                sumMinusDM = 0;
                pdi = 0;
                ndi = 0;
                adx = 0;

                // This loop repeats the incremental loop step for step, starting at index 0 with
                // all sums and averages reset to zero. Resuming from a saved state therefore
                // follows the same arithmetic as a full run.
                for (int i = 0; i < ohlcData.Count; i++)
                {
                    if (i == 0)
                    {
                        results.Add((ohlcData[i].Time, null));
                        pdiResults.Add((ohlcData[i].Time, null));
                        ndiResults.Add((ohlcData[i].Time, null));
                        continue;
                    }

                    var (trueRange, plusDM, minusDM) =
                        CalculateDirectionalMovements(ohlcData, i);

                    if (i < period * 2)
                    {
                        sumTrueRange += trueRange;
                        sumPlusDM += plusDM;
                        sumMinusDM += minusDM;

                        if (i == period * 2 - 1)
                        {
                            pdi = sumTrueRange == 0 ? 0 : 100 * (sumPlusDM / sumTrueRange);
                            ndi = sumTrueRange == 0 ? 0 : 100 * (sumMinusDM / sumTrueRange);
                            double diSum = pdi + ndi;
                            double diDiff = Math.Abs(pdi - ndi);
                            adx = diSum == 0 ? 0 : 100 * diDiff / diSum;
                        }

                        results.Add((ohlcData[i].Time, null));
                        pdiResults.Add((ohlcData[i].Time, pdi >= 0 ? pdi : null));
                        ndiResults.Add((ohlcData[i].Time, ndi >= 0 ? ndi : null));
                        continue;
                    }

                    // Wilder smoothing
                    sumTrueRange = sumTrueRange - sumTrueRange / period + trueRange;
                    sumPlusDM = sumPlusDM - sumPlusDM / period + plusDM;
                    sumMinusDM = sumMinusDM - sumMinusDM / period + minusDM;

                    pdi = sumTrueRange == 0 ? 0 : 100 * (sumPlusDM / sumTrueRange);
                    ndi = sumTrueRange == 0 ? 0 : 100 * (sumMinusDM / sumTrueRange);
                    double diDiffVal = Math.Abs(pdi - ndi);
                    double diSumVal = pdi + ndi;
                    double dx = diSumVal == 0 ? 0 : 100 * diDiffVal / diSumVal;
                    adx = (adx * (period - 1) + dx) / period;

                    results.Add((ohlcData[i].Time, adx));
                    pdiResults.Add((ohlcData[i].Time, pdi));
                    ndiResults.Add((ohlcData[i].Time, ndi));
                }

                sw.Stop();
            }

            // Backward compatibility
            instance.Series["ADX"] = results;
            // These are the same list objects placed in the new state's CachedResults below, so
            // the instance and the state share them until the next incremental run copies them.
            instance.Series["PDI"] = pdiResults;
            instance.Series["NDI"] = ndiResults;

            // The state records the candle count, so the next call resumes at that index; an empty
            // candle list leaves LastCandleTime at its default.
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime Date, double? Value)>>
                {
                    ["ADX"] = results,
                    ["PDI"] = pdiResults,
                    ["NDI"] = ndiResults
                },
                StateData = new Dictionary<string, object?>
                {
                    ["Period"] = period,
                    ["SumTR"] = sumTrueRange,
                    ["SumPD"] = sumPlusDM,
                    ["SumND"] = sumMinusDM,
                    ["PDI"] = pdi,
                    ["NDI"] = ndi,
                    ["ADX"] = adx,
                    ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
                }
            };

            // Only the ADX series is returned. The +DI and -DI series are reachable through
            // instance.Series or the new state.
            return results;
        }

        /// <summary>
        /// Incremental mode requires a previous state with cached ADX, a candle count that has
        /// not shrunk and the old last candle still at its place with the same prices; equal
        /// counts add no candles and return the cached series.
        /// </summary>
        public bool CanCalculateIncrementally(
            List<OHLCData> ohlcData,
            IndicatorCalculationState? previousState)
        {
            if (previousState == null) return false;
            if (!previousState.CachedResults.ContainsKey("ADX")) return false;

            int prevCount = previousState.CandleCount;
            if (ohlcData.Count < prevCount) return false; // Data shrank
            // The candle at the old last index must still have the saved time, which rejects a
            // list where a different candle now stands at that position even when the count grew.
            if (prevCount > 0 && ohlcData[prevCount - 1].Time != previousState.LastCandleTime) return false; // Data replaced
            if (!IndicatorStateValue.SameLastCandle(ohlcData, previousState)) return false; // Last candle changed

            return true;
        }

        private (double TrueRange, double PlusDM, double MinusDM)
            CalculateDirectionalMovements(List<OHLCData> ohlcData, int i)
        {
            // This needs i to be at least 1, since it reads the previous candle's high, low and
            // close. Both callers skip index 0.
            double currentHigh = ohlcData[i].High;
            double currentLow = ohlcData[i].Low;
            double previousHigh = ohlcData[i - 1].High;
            double previousLow = ohlcData[i - 1].Low;
            double previousClose = ohlcData[i - 1].Close;

            // True range is the largest of the candle's own range and its gaps from the previous
            // close. For example, high 110, low 100 and previous close 95 give max(10, 15, 5) =
            // 15.
            double trueRange = Math.Max(
                Math.Max(currentHigh - currentLow,
                    Math.Abs(currentHigh - previousClose)),
                Math.Abs(currentLow - previousClose)
            );

            double upMove = currentHigh - previousHigh;
            double downMove = previousLow - currentLow;

            double plusDM = 0;
            double minusDM = 0;

            // At most one directional move is kept: the larger one if it is positive, and neither
            // when the two are equal. For example, previous high 105 and low 98 against high 110
            // and low 100 give upMove 5 and downMove -2, so plusDM is 5.
            if (upMove > downMove && upMove > 0)
                plusDM = upMove;
            else if (downMove > upMove && downMove > 0)
                minusDM = downMove;

            return (trueRange, plusDM, minusDM);
        }
    }
}
