/*
 * Computes Williams' %R for each candle: where the close sits between the highest high and the
 * lowest low of the last Period candles, scaled from 0 (close at the high) down to -100 (close at
 * the low). CalculateIncremental does the work. It reuses a previous state's cached series when
 * CanCalculateIncrementally accepts it and the stored period matches, recomputing only from the
 * last cached candle onward. Otherwise it falls back to CalculateWPRFull. Both paths use Highest
 * and Lowest over the same window and produce one value per candle, stored under "WPR" on the
 * instance and in the new state. WilliamsPercentRangeDefinition declares the matching input,
 * styles and output.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Williams' Percent Range calculator
/// WPR = -(Highest High - Close) × 100 / (Highest High - Lowest Low)
/// Range: 0 to -100, where -20 and -80 are overbought/oversold levels
/// </summary>
public class WilliamsPercentRangeCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// The same string is the Type in WilliamsPercentRangeDefinition and the key used for the
    /// series, the cache and the output.
    /// </summary>
    public string IndicatorType => "WPR";

    /// <summary>
    /// Calculate WPR indicator values using standard method
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(
        List<OHLCData> ohlcData,
        IndicatorInstance instance)
    {
        // Passing null as the previous state makes CanCalculateIncrementally return false, so this
        // always takes the full-recalculation path.
        var results = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["WPR"] = results;
        return results;
    }

    /// <summary>
    /// Calculate WPR indicator values incrementally
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var totalSw = Stopwatch.StartNew();
        // Read from the "Period" input, the name the definition declares; 14 is used when that key
        // is absent.
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 14));

        List<(DateTime Time, double? Value)> results;

        // Check if we can calculate incrementally
        if (CanCalculateIncrementally(ohlcData, previousState)
            && previousState!.StateData.TryGetValue("Period", out var prevPeriod)
            && IndicatorStateValue.ToInt32(prevPeriod) == period)
        {
            // The cached list is copied, so the RemoveRange and Add calls below change only this
            // copy and leave the previous state's list as it was.
            results = new List<(DateTime, double?)>(previousState!.CachedResults["WPR"]);

            // The last cached candle and any newer ones are computed; earlier cached values are reused
            // even if those candles changed.
            var startIdx = Math.Max(0, previousState.CandleCount - 1);
            // Example: a state with CandleCount 100 and 101 candles now gives startIdx 99; the
            // copy is cut to 99 entries and candles 99 and 100 are recomputed. With CandleCount 0,
            // startIdx is 0 and every candle is recomputed.
            if (results.Count > startIdx)
                results.RemoveRange(startIdx, results.Count - startIdx);

            // Each pass appends the value for candle i. So results[i - 1] below is candle i - 1's
            // value only while the cut-down cache held exactly startIdx entries, one per earlier
            // candle.
            for (int i = startIdx; i < ohlcData.Count; i++)
            {
                // Warm-up: until a full window of period candles exists, the value is null.
                if (i < period - 1)
                {
                    results.Add((ohlcData[i].Time, null));
                    continue;
                }

                var highestHigh = Highest(ohlcData, period, i, d => d.High);
                var lowestLow = Lowest(ohlcData, period, i, d => d.Low);

                double? wpr = null;
                // Example with period 3: highs 10, 12, 11 and lows 8, 9, 7 give a highest high of
                // 12 and a lowest low of 7; a close of 9 yields -(12 - 9) * 100 / 5 = -60.
                if (highestHigh != lowestLow)
                {
                    // WPR formula: -(Highest High - Close) × 100 / (Highest High - Lowest Low)
                    wpr = -(highestHigh - ohlcData[i].Close) * 100.0 / (highestHigh - lowestLow);
                }
                else if (i > 0)
                {
                    // If range is 0, use previous value
                    var prevValue = results[i - 1].Item2;
                    // A flat window, where the highest high equals the lowest low, carries the
                    // previous value forward. When that value is null, as at the first full window
                    // right after warm-up, the result stays null.
                    if (prevValue != null)
                        wpr = results[i - 1].Item2;
                }

                results.Add((ohlcData[i].Time, wpr));
            }

            totalSw.Stop();
        }
        else
        {
            // Reached on the first call, after a period change, or when the history shrank or its
            // old last candle changed time.
            var fullResults = CalculateWPRFull(ohlcData, period);

            results = new List<(DateTime, double?)>();
            for (int i = 0; i < ohlcData.Count; i++)
            {
                // CalculateWPRFull returns exactly one entry per candle, so index i pairs each
                // value with its candle's time.
                results.Add((ohlcData[i].Time, fullResults[i]));
            }

            totalSw.Stop();
        }

        // Create new state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                // Saving Period in StateData lets the next call compare it and recompute fully
                // when it differs, since cached values belong to another window length.
                ["WPR"] = results
            },
            StateData = new Dictionary<string, object>
            {
                ["Period"] = period
            }
        };

        // One list object is stored here, cached in the new state and returned, so a change made
        // through any of them shows in all three.
        instance.Series["WPR"] = results;

        return results;
    }

    /// <summary>
    /// Returns true when a previous state with cached WPR results exists
    /// and the candle history has not shrunk. Otherwise false.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // No state, as on every call from Calculate, or a state without a "WPR" cache forces a
        // full recalculation.
        if (previousState == null || !previousState.CachedResults.ContainsKey("WPR"))
        {
            return false;
        }

        var prevCount = previousState.CandleCount;
        var currentCount = ohlcData.Count;
        // A shorter history means candles were removed, and another candle at the old last place
        // means they were replaced, so cached indexes no longer line up.
        if (currentCount < prevCount)
        {
            return false;
        }
        // Example: the state recorded 50 candles ending at time T; if candle 49 of the new list
        // has a different time, the cache is dropped.
        if (prevCount > 0 && ohlcData[prevCount - 1].Time != previousState.LastCandleTime)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Scans the window of up to period candles ending at currentPosition, clipped at index 0. It
    /// seeds with the current candle's value so the loop covers only earlier ones; for example,
    /// period 14 at position 5 checks candles 0 to 5. Each call costs O(period).
    /// </summary>
    private double Highest(List<OHLCData> data, int period, int currentPosition, Func<OHLCData, double> selector)
    {
        var start = Math.Max(0, currentPosition - period + 1);
        var max = selector(data[currentPosition]);
        for (int i = start; i < currentPosition; i++)
        {
            var val = selector(data[i]);
            if (val > max) max = val;
        }
        return max;
    }

    /// <summary>
    /// Mirror of Highest, taking the minimum over the same clipped window.
    /// </summary>
    private double Lowest(List<OHLCData> data, int period, int currentPosition, Func<OHLCData, double> selector)
    {
        var start = Math.Max(0, currentPosition - period + 1);
        var min = selector(data[currentPosition]);
        for (int i = start; i < currentPosition; i++)
        {
            var val = selector(data[i]);
            if (val < min) min = val;
        }
        return min;
    }

    /// <summary>
    /// Builds values in candle order, so result[i - 1] always holds the previous candle's value
    /// when the flat-window case reads it.
    /// </summary>
    private List<double?> CalculateWPRFull(List<OHLCData> data, int period)
    {
        var result = new List<double?>();
        // With fewer candles than period, no full window exists and every value is null.
        if (data.Count < period)
        {
            for (int i = 0; i < data.Count; i++)
                result.Add(null);
            return result;
        }

        for (int i = 0; i < period - 1; i++)
            result.Add(null);

        for (int i = period - 1; i < data.Count; i++)
        {
            var highestHigh = Highest(data, period, i, d => d.High);
            var lowestLow = Lowest(data, period, i, d => d.Low);

            double? wpr = null;
            if (highestHigh != lowestLow)
            {
                // Same formula as the incremental path, so both paths give equal values for the
                // same candles and period.
                wpr = -(highestHigh - data[i].Close) * 100.0 / (highestHigh - lowestLow);
            }
            else if (i > 0 && result[i - 1] != null)
            {
                wpr = result[i - 1];
            }

            result.Add(wpr);
        }

        return result;
    }
}

/// <summary>
/// Factory for creating WPR indicator instances
/// </summary>
public static class WilliamsPercentRangeDefinition
{
    /// <summary>
    /// The input name "Period" and the output name "WPR" must stay in step with the keys the
    /// calculator reads and writes.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "WPR",
            DisplayName = "Williams' Percent Range",
            ShortName = "%R",
            Description = "Momentum oscillator that measures overbought/oversold levels (0 to -100 range)",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The calculator itself does not check this 3 to 500 range; it uses whatever
                    // value Convert.ToInt32 returns.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 3,
                    MaxValue = 500,
                    Description = "Number of periods for WPR calculation",
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // DodgerBlue, the default, appears only in this list; the level-color lists
                    // below do not offer it.
                    Name = "WPRLineColor",
                    DisplayName = "WPR Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "DodgerBlue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "DodgerBlue" },
                    Description = "Color of the WPR line",
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "OverboughtLevelColor",
                    DisplayName = "Overbought Level Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the overbought level line (at -20)",
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "OversoldLevelColor",
                    DisplayName = "Oversold Level Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the oversold level line (at -80)",
                    Order = 3
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumTypeName = "LineStyle",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                    Description = "Style of the WPR line",
                    Order = 4
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 2,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the WPR line",
                    Order = 5
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 6
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // Matches the "WPR" key under which the calculator stores its series.
                    Name = "WPR",
                    DisplayName = "%R",
                    Order = 1
                }
            }
        };
    }
}
