/*
 * Computes a rolling standard deviation of a chosen price series around a chosen moving average,
 * giving one value per candle and null until a full window exists. CalculateIncremental reads
 * Period, Method and Source from the instance inputs (defaults 20, SMA, Close) and builds the
 * price series with ExtractSourceData. It then either reuses the cached results of a previous
 * IndicatorCalculationState or runs CalculateStdDevFull. Both paths get the moving average from
 * CalculateMa and each deviation from CalculateStdDevAtPoint. The result is written to the
 * instance's "StdDev" series and cached in a new state, which a later call can pass back as
 * previousState.
 */
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Standard Deviation indicator calculator
    /// </summary>
    public class StdDevCalculator : IIndicatorCalculatorEnhanced
    {
        /// <summary>
        /// Holds the same string as the Type declared in StdDevDefinition.
        /// </summary>
        public string IndicatorType => "StdDev";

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
            // Get parameters
            var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 20));
            var shift = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Shift", 0));
            // Method and Source are turned into strings by interpolation, so a non-string input
            // value is matched and compared by its ToString form.
            var maMethod = $"{instance.InputValues.GetValueOrDefault("Method", "SMA")}";
            var source = $"{instance.InputValues.GetValueOrDefault("Source", "Close")}";

            // Extract source data
            var sourceData = ExtractSourceData(ohlcData, source);

            List<(DateTime Time, double? Value)> stdDevResult;

            // Check if we can do incremental calculation
            if (CanCalculateIncrementally(ohlcData, previousState) && SameSettings(previousState!, period, maMethod, source))
            {
                // The cached list is copied before appending, so the previous state's results are
                // not changed; entries before the last cached candle are kept as they were.
                stdDevResult = new List<(DateTime Time, double? Value)>(previousState!.CachedResults["StdDev"]);
                // The tail from the last cached candle onward is dropped; with CandleCount 100,
                // entries 99 and later are removed and rebuilt, so the last cached candle's value
                // is refreshed along with the new candles.
                var startIndex = previousState.CandleCount - 1;
                stdDevResult.RemoveRange(startIndex, stdDevResult.Count - startIndex);

                // Calculate MA for full data (needed for StdDev calculation)
                var maValues = CalculateMa(sourceData, period, maMethod);

                // Only the last cached candle and newer ones are computed, so earlier values are
                // never recomputed even if those candles changed.
                for (int i = startIndex; i < ohlcData.Count; i++)
                {
                    // Same null rule as CalculateStdDevFull, so recomputed entries match what the
                    // full path would give for the same data.
                    if (i < period - 1 || !maValues[i].HasValue)
                    {
                        stdDevResult.Add((ohlcData[i].Time, null));
                        continue;
                    }

                    // maValues is computed over the whole series, so its index i lines up with
                    // index i in sourceData and ohlcData.
                    var stdDev = CalculateStdDevAtPoint(sourceData, maValues[i]!.Value, i, period);
                    stdDevResult.Add((ohlcData[i].Time, stdDev));
                }
            }
            else
            {
                // Full calculation
                var stdDevValues = CalculateStdDevFull(sourceData, period, maMethod);
                stdDevResult = new List<(DateTime Time, double? Value)>();

                for (int i = 0; i < ohlcData.Count; i++)
                {
                    // ExtractSourceData yields one value per candle, so stdDevValues[i] belongs to
                    // candle i.
                    stdDevResult.Add((ohlcData[i].Time, stdDevValues[i]));
                }
            }

            // Update instance
            instance.Series["StdDev"] = stdDevResult;

            // Update state
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
                {
                    // The same list object goes into the instance series and into the cache; the
                    // incremental branch copies it before editing, which leaves this state's
                    // cached values unchanged.
                    ["StdDev"] = stdDevResult
                },
                StateData = new Dictionary<string, object>
                {
                    ["Period"] = period,
                    ["Shift"] = shift,
                    ["Method"] = maMethod,
                    ["Source"] = source
                }
            };

            return stdDevResult;
        }

        /// <summary>
        /// Reuse needs a cached "StdDev" series, at least one cached candle, no fewer candles than
        /// before, and the candle at the last cached index still carrying the cached time. For
        /// example, a cache of 50 candles ending at time T is reusable only if ohlcData[49].Time
        /// equals T.
        /// </summary>
        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
        {
            if (previousState == null || !previousState.CachedResults.ContainsKey("StdDev"))
                return false;

            return previousState.CandleCount > 0
                && ohlcData.Count >= previousState.CandleCount
                && ohlcData[previousState.CandleCount - 1].Time == previousState.LastCandleTime;
        }

        /// <summary>
        /// A null StateData or any missing key means a full recalculation. Method is compared as a
        /// case-sensitive string, so "sma" against a stored "SMA" forces a full pass even though
        /// CalculateMa treats both alike.
        /// </summary>
        private static bool SameSettings(IndicatorCalculationState state, int period, string method, string source)
        {
            return state.StateData != null
                && state.StateData.TryGetValue("Period", out var p) && IndicatorStateValue.ToInt32(p) == period
                && state.StateData.TryGetValue("Method", out var m) && m?.ToString() == method
                && state.StateData.TryGetValue("Source", out var s) && s?.ToString() == source;
        }

        /// <summary>
        /// Returns one entry per source value in both branches; with fewer values than period,
        /// every entry is null and CalculateMa is skipped.
        /// </summary>
        private List<double?> CalculateStdDevFull(List<double> sourceData, int period, string method)
        {
            var stdDevResult = new List<double?>();

            if (sourceData.Count < period)
            {
                for (int i = 0; i < sourceData.Count; i++)
                {
                    stdDevResult.Add(null);
                }
                return stdDevResult;
            }

            var maValues = CalculateMa(sourceData, period, method);

            for (int pos = 0; pos < sourceData.Count; pos++)
            {
                // The position check also covers EMA, whose values are never null, so every method
                // leaves the first period-1 entries null.
                if (pos < period - 1 || !maValues[pos].HasValue)
                {
                    stdDevResult.Add(null);
                    continue;
                }

                var stdDev = CalculateStdDevAtPoint(sourceData, maValues[pos]!.Value, pos, period);
                stdDevResult.Add(stdDev);
            }

            return stdDevResult;
        }

        /// <summary>
        /// Population deviation (divides by period) over the window position-period+1..position,
        /// measured around the given MA value rather than the window's own mean. Example: period 3,
        /// prices 1, 2, 3, SMA 2; squared differences 1, 0, 1 sum to 2, 2/3 ≈ 0.667, square root ≈
        /// 0.816. Requires position ≥ period-1.
        /// </summary>
        private double CalculateStdDevAtPoint(List<double> sourceData, double maValue, int position, int period)
        {
            // Calculate Standard Deviation
            // Formula: StdDev = sqrt(sum((price - ma)^2) / period)
            double sum = 0.0;
            for (int i = 0; i < period; i++)
            {
                double price = sourceData[position - i];
                double diff = price - maValue;
                sum += diff * diff;
            }
            return Math.Sqrt(sum / period);
        }

        /// <summary>
        /// Matched case-insensitively; any other name, SMA included, falls to the simple average.
        /// </summary>
        private List<double?> CalculateMa(List<double> sourceData, int period, string method)
        {
            return method.ToUpper() switch
            {
                "EMA" => CalculateEma(sourceData, period),
                "SMMA" => CalculateSmma(sourceData, period),
                "LWMA" => CalculateLwma(sourceData, period),
                _ => CalculateSma(sourceData, period)
            };
        }

        /// <summary>
        /// Each window sum is recomputed from scratch. Example: period 3 over 2, 4, 6 gives null,
        /// null, then 12/3 = 4.
        /// </summary>
        private List<double?> CalculateSma(List<double> sourceData, int period)
        {
            var maResult = new List<double?>();

            for (int i = 0; i < sourceData.Count; i++)
            {
                if (i < period - 1)
                {
                    maResult.Add(null);
                    continue;
                }

                double sum = 0.0;
                for (int j = 0; j < period; j++)
                {
                    sum += sourceData[i - j];
                }
                maResult.Add(sum / period);
            }

            return maResult;
        }

        /// <summary>
        /// Seeded with the first value, so it is defined from index 0 onward. Alpha is
        /// 2/(period+1); period 20 gives about 0.095.
        /// </summary>
        private List<double?> CalculateEma(List<double> sourceData, int period)
        {
            var maResult = new List<double?>();
            double alpha = 2.0 / (period + 1);

            for (int i = 0; i < sourceData.Count; i++)
            {
                if (i == 0)
                {
                    maResult.Add(sourceData[i]);
                }
                else
                {
                    var ema = sourceData[i] * alpha + maResult[i - 1]!.Value * (1 - alpha);
                    maResult.Add(ema);
                }
            }

            return maResult;
        }

        /// <summary>
        /// Seeded with the simple average of the first period values at index period-1. Example
        /// step, period 3, previous 10, new value 13: (10×2+13)/3 = 11.
        /// </summary>
        private List<double?> CalculateSmma(List<double> sourceData, int period)
        {
            var maResult = new List<double?>();

            for (int i = 0; i < sourceData.Count; i++)
            {
                if (i < period - 1)
                {
                    maResult.Add(null);
                    continue;
                }

                if (i == period - 1)
                {
                    double sum = 0.0;
                    for (int j = 0; j < period; j++)
                    {
                        sum += sourceData[i - j];
                    }
                    maResult.Add(sum / period);
                }
                else
                {
                    var prevValue = maResult[i - 1]!.Value;
                    var smma = (prevValue * (period - 1) + sourceData[i]) / period;
                    maResult.Add(smma);
                }
            }

            return maResult;
        }

        private List<double?> CalculateLwma(List<double> sourceData, int period)
        {
            var maResult = new List<double?>();
            // Weights run from period on the newest value down to 1 on the oldest; for period 3
            // the total is 6, and values 1, 2, 3 (oldest to newest) give (3×3+2×2+1×1)/6 ≈ 2.333.
            double totalWeight = period * (period + 1) / 2.0;

            for (int i = 0; i < sourceData.Count; i++)
            {
                if (i < period - 1)
                {
                    maResult.Add(null);
                    continue;
                }

                double weightedSum = 0.0;
                for (int j = 0; j < period; j++)
                {
                    int weight = period - j;
                    weightedSum += sourceData[i - j] * weight;
                }
                maResult.Add(weightedSum / totalWeight);
            }

            return maResult;
        }

        /// <summary>
        /// Names are matched case-insensitively, and an unknown name falls back to Close. Weighted
        /// counts Close twice: (High+Low+2×Close)/4.
        /// </summary>
        private List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
        {
            return source.ToUpper() switch
            {
                "OPEN" => ohlcData.Select(x => x.Open).ToList(),
                "HIGH" => ohlcData.Select(x => x.High).ToList(),
                "LOW" => ohlcData.Select(x => x.Low).ToList(),
                "CLOSE" => ohlcData.Select(x => x.Close).ToList(),
                "TYPICAL" => ohlcData.Select(x => (x.High + x.Low + x.Close) / 3.0).ToList(),
                "WEIGHTED" => ohlcData.Select(x => (x.High + x.Low + x.Close + x.Close) / 4.0).ToList(),
                "MEDIAN" => ohlcData.Select(x => (x.High + x.Low) / 2.0).ToList(),
                _ => ohlcData.Select(x => x.Close).ToList()
            };
        }
    }
}
