/*
 * Computes a rainbow moving average: a chain of simple moving averages in which the first smooths
 * the chosen price and each further level smooths the level before it, all with the same period.
 * CalculateIncremental does the whole job. Calculate forwards to it with no previous state, and
 * CanCalculateIncrementally always answers false, so every run recomputes from the full candle
 * list. For each candle, the output is the mean of whichever levels have a value there. The series
 * is written to instance.Series under RMA and also cached in the returned state.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public class RainbowMovingAverageCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "RainbowMovingAverage";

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
            var sw = Stopwatch.StartNew();

            // Periods and Levels fall back to 2 and 10 when absent and are not range-checked here.
            // A Periods larger than the candle count leaves every level, and so every output,
            // null.
            var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 2));
            var levels = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Levels", 10));
            var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";
            // Weighted and Median are mapped in ExtractSourceData alongside the other sources the
            // definition offers.
            var sourceData = ExtractSourceData(ohlcData, source);

            var result = new List<(DateTime Time, double? Value)>();

            // Calculate each rainbow SMA level
            // Level 1: SMA of price over period
            // Level 2: SMA of level-1 over period  
            // etc.
            var rainbowLevels = new List<double?[]>();

            // First level: SMA of source data
            var firstLevel = new double?[ohlcData.Count];
            for (var i = period - 1; i < ohlcData.Count; i++)
            {
                var sum = 0.0;
                for (var j = i - period + 1; j <= i; j++)
                    sum += sourceData[j];
                firstLevel[i] = sum / period;
            }

            rainbowLevels.Add(firstLevel);

            // Subsequent levels: SMA of previous level
            for (var level = 1; level < levels; level++)
            {
                var prevLevel = rainbowLevels[level - 1];
                var currentLevel = new double?[ohlcData.Count];

                for (var i = period - 1; i < ohlcData.Count; i++)
                {
                    // Level index L (zero-based) is first filled at candle period*(L+1)-1. With
                    // period 2, that is candle 1 for level 0, candle 3 for level 1 and candle 19
                    // for level 9. Windows that reach a null in the previous level are also
                    // dropped by the valid check below.
                    if (i < period * (level + 1) - 1)
                        continue;

                    var sum = 0.0;
                    var valid = true;
                    for (var j = i - period + 1; j <= i; j++)
                    {
                        if (!prevLevel[j].HasValue)
                        {
                            valid = false;
                            break;
                        }

                        sum += prevLevel[j].Value;
                    }

                    if (valid)
                        currentLevel[i] = sum / period;
                }

                rainbowLevels.Add(currentLevel);
            }

            // The "rainbow" value is the average of all levels
            for (var i = 0; i < ohlcData.Count; i++)
            {
                // Levels still warming up are skipped rather than counted as zero, so early
                // candles average fewer levels. With period 2, candle 3 averages levels 0 and 1
                // only, and candles before period-1 get null.
                var validLevels = rainbowLevels
                    .Select(level => level[i])
                    .Where(v => v.HasValue)
                    .Select(v => v!.Value)
                    .ToList();

                result.Add((ohlcData[i].Time, validLevels.Count > 0 ? validLevels.Average() : null));
            }

            instance.Series["RMA"] = result;

            sw.Stop();
            // previousState is never read, so the returned state records only the candle count,
            // the last candle time and the result list, and StateData stays empty.
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
                {
                    ["RMA"] = result
                },
                StateData = new Dictionary<string, object>()
            };

            return result;
        }

        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
        {
            return false; // Multi-pass algorithm
        }

        private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
        {
            // Matching is case-insensitive, and any unknown source, as well as Close itself, takes
            // the closing price. Weighted counts the close twice: high 12, low 8 and close 10 give
            // (12+8+10+10)/4 = 10.
            return source.ToLower() switch
            {
                "open" => ohlcData.Select(c => c.Open).ToList(),
                "high" => ohlcData.Select(c => c.High).ToList(),
                "low" => ohlcData.Select(c => c.Low).ToList(),
                "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
                "weighted" => ohlcData.Select(c => (c.High + c.Low + c.Close + c.Close) / 4.0).ToList(),
                "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
                _ => ohlcData.Select(c => c.Close).ToList()
            };
        }
    }
}
