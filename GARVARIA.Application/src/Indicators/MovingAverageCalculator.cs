/*
 * Computes a moving-average line, plus optional extra lines at offset periods, from OHLC candles,
 * with an option to resume from a cached state. It reads Length, Method, Source, Shift and Levels
 * from the instance inputs and turns the chosen price field into an array. It fills a buffer
 * through MovingAverageHelpers.CalculateMA, shifts it if asked, and converts leading zeros into
 * null points. On a resume, the buffer is pre-filled from the cached "MA" series, and the helpers
 * carry on from the last cached bar. Each run returns the main line and stores a new state holding
 * all series, the inputs and the linear weighted weight sum, which the next call can resume from.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Moving Average calculator - wraps MovingAverageHelpers
    /// Supports SMA, EMA, SMMA, LWMA methods and horizontal shift
    /// </summary>
    public class MovingAverageCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "MovingAverage";

        /// <summary>
        /// Always runs the full calculation, because no previous state is passed and the new state
        /// is discarded.
        /// </summary>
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

            // Extract parameters from inputs
            var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Length", 20));
            var method = instance.InputValues.GetValueOrDefault("Method", "SMA")?.ToString() ?? "SMA";
            // Enum.Parse throws on any name that is not an exact MAMethod member, so a bad Method
            // input stops the whole calculation. The same holds for Source on the next lines.
            var maMethod = Enum.Parse<MAMethod>(method);
            var sourceStr = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";
            var source = Enum.Parse<PriceSource>(sourceStr);
            var shift = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Shift", 0));

            // Extract levels using unified format
            List<Domain.Models.Indicators.IndicatorLevel> levels;
            if (instance.InputValues.ContainsKey("Levels"))
            {
                // A Levels value of any other type fails the as-cast and quietly gives no levels,
                // not an error.
                levels = instance.InputValues["Levels"] as List<Domain.Models.Indicators.IndicatorLevel> ?? new List<Domain.Models.Indicators.IndicatorLevel>();
            }
            else
            {
                levels = new List<Domain.Models.Indicators.IndicatorLevel>();
            }

            // Extract price array
            var prices = ExtractPrices(ohlcData, source);
            var priceArray = prices.ToArray();
            // Sets the buffer sizes and every helper's bar count, so all buffers and loops cover
            // exactly the candles passed in.
            var ratesTotal = ohlcData.Count;

            // Initialize result dictionary
            var resultSeries = new Dictionary<string, List<(DateTime time, double? value)>>();

            // Calculate main MA
            var prevCalc = 0;
            var maBuffer = new double[ratesTotal];
            var weightSum = 0;
            // Resuming continues the cached main line, so it needs that line kept under the same
            // inputs, unshifted, past its first full window, and no level lines (their buffers are
            // not cached).
            if (CanCalculateIncrementally(ohlcData, previousState) && shift == 0 &&
                !levels.Any(l => l.IsVisible) && previousState!.CandleCount > period
                && previousState.StateData.TryGetValue("Period", out var prevPeriod) && IndicatorStateValue.ToInt32(prevPeriod) == period
                && previousState.StateData.TryGetValue("Method", out var prevMethod) && prevMethod?.ToString() == method
                && previousState.StateData.TryGetValue("Source", out var prevSource) && prevSource?.ToString() == sourceStr
                && previousState.StateData.TryGetValue("Shift", out var prevShift) && IndicatorStateValue.ToInt32(prevShift) == shift)
            {
                // The helpers restart one bar back, so the buffer is filled with the cached values
                // first; the linear weighted MA also needs its weight sum back.
                prevCalc = previousState.CandleCount;
                var cached = previousState.CachedResults["MA"];
                for (int i = 0; i < prevCalc; i++)
                    maBuffer[i] = cached[i].Value ?? 0;
                weightSum = IndicatorStateValue.ToInt32(previousState.StateData["WeightSum"]);
            }
            // With prevCalc 0 the helper builds the whole line. Otherwise it starts again at index
            // prevCalc - 1, reading the restored value just before it. weightSum is passed by
            // reference, so the new value is kept for the state.
            MovingAverageHelpers.CalculateMA(maMethod, ratesTotal, prevCalc, 0, period, priceArray, maBuffer, ref weightSum);

            // Apply shift if needed
            if (shift != 0)
            {
                // The shift runs after the calculation and moves the buffer in place. Bars pushed
                // in from outside become 0, and the null mapping below then hides them.
                MovingAverageHelpers.ApplyShift(maBuffer, shift, ratesTotal);
            }

            // Convert to result format
            var maSeries = new List<(DateTime time, double? value)>();
            for (int i = 0; i < ratesTotal; i++)
            {
                // A zero before index period - 1 becomes null, and every other value is kept.
                // Nonzero early values, such as the ones EMA writes from the first bar, stay
                // visible. Example for SMA with period 3: indices 0 and 1 are null and index 2
                // holds the first average.
                maSeries.Add((ohlcData[i].Time, maBuffer[i] != 0 || i >= period - 1 ? maBuffer[i] : null));
            }
            resultSeries["MA"] = maSeries;

            // Calculate additional MA levels
            foreach (var level in levels.Where(l => l.IsVisible))
            {
                // Example: Length 20 with a level Value of +10 gives a 30-bar line, and a level
                // Value of -5 gives a 15-bar line.
                var levelPeriod = period + level.Value; // Level value is period offset
                // Skips a level whose period is not positive or is longer than the candle list, so
                // that level produces no series at all.
                if (levelPeriod > 0 && levelPeriod <= ratesTotal)
                {
                    var levelBuffer = new double[ratesTotal];
                    var levelWeightSum = 0;
                    // prevCalc is 0 here on every path, because a resume only happens when no
                    // level is visible. Each level line is therefore built from scratch.
                    MovingAverageHelpers.CalculateMA(maMethod, ratesTotal, prevCalc, 0, levelPeriod, priceArray, levelBuffer, ref levelWeightSum);

                    if (shift != 0)
                    {
                        MovingAverageHelpers.ApplyShift(levelBuffer, shift, ratesTotal);
                    }

                    var levelSeries = new List<(DateTime time, double? value)>();
                    for (int i = 0; i < ratesTotal; i++)
                    {
                        levelSeries.Add((ohlcData[i].Time, levelBuffer[i] != 0 || i >= levelPeriod - 1 ? levelBuffer[i] : null));
                    }
                    // The key holds the signed offset, for example "Level_10" or "Level_-5". It
                    // must match the name used when the series is copied to instance.Series below.
                    resultSeries[$"Level_{level.Value}"] = levelSeries;
                }
            }

            stopwatch.Stop();

            // Update Series dictionary for unified rendering
            if (levels.Any(l => l.IsVisible))
            {
                // instance.Series is filled only when levels are visible, and then holds the main
                // line plus each level that passed the range check. Otherwise it is left empty,
                // and the main line reaches the caller only through the return value.
                instance.Series.Clear();
                instance.Series["MA"] = resultSeries["MA"];
                foreach (var level in levels.Where(l => l.IsVisible))
                {
                    var seriesName = $"Level_{level.Value}";
                    if (resultSeries.ContainsKey(seriesName))
                    {
                        instance.Series[seriesName] = resultSeries[seriesName];
                    }
                }
            }
            else
            {
                instance.Series.Clear();
            }

            // Create new state
            newState = new IndicatorCalculationState
            {
                CandleCount = ratesTotal,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = resultSeries,
                StateData = new Dictionary<string, object>
                {
                    ["Period"] = period,
                    ["Method"] = method,
                    ["Source"] = sourceStr,
                    ["Shift"] = shift,
                    ["WeightSum"] = weightSum
                }
            };

            // The main line goes back unchanged, and its points are shifted when Shift is not 0.
            return maSeries;
        }

        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
        {
            // Resuming needs a cached main line, no fewer candles than before and the old last
            // candle still at its place; otherwise the full calculation runs.
            if (previousState == null || !previousState.CachedResults.ContainsKey("MA"))
                return false;

            var previousCandleCount = previousState.CandleCount;
            if (ohlcData.Count < previousCandleCount)
                return false;
            // The previous count of 0 skips the time check. Any other count checks the time of the
            // candle at the old last index.
            if (previousCandleCount > 0 && ohlcData[previousCandleCount - 1].Time != previousState.LastCandleTime)
                return false;

            return true;
        }

        private List<double> ExtractPrices(List<OHLCData> ohlcData, PriceSource source)
        {
            // Example with H=12, L=6, C=12: Typical gives 10, Weighted gives (12+6+24)/4 = 10.5,
            // and Median gives 9. Any other enum value falls back to Close.
            return source switch
            {
                PriceSource.Open => ohlcData.Select(x => x.Open).ToList(),
                PriceSource.High => ohlcData.Select(x => x.High).ToList(),
                PriceSource.Low => ohlcData.Select(x => x.Low).ToList(),
                PriceSource.Close => ohlcData.Select(x => x.Close).ToList(),
                PriceSource.Typical => ohlcData.Select(x => (x.High + x.Low + x.Close) / 3.0).ToList(),
                PriceSource.Weighted => ohlcData.Select(x => (x.High + x.Low + 2 * x.Close) / 4.0).ToList(),
                PriceSource.Median => ohlcData.Select(x => (x.High + x.Low) / 2.0).ToList(),
                _ => ohlcData.Select(x => x.Close).ToList()
            };
        }
    }
}
