/*
 * Computes MACD, its signal line and its histogram over a candle list, either from scratch or by
 * extending cached series with newly appended candles. CalculateIncremental does both jobs. When
 * CanCalculateIncrementally accepts the previous state and the stored lengths and source match the
 * current inputs, it copies the cached series and continues the fast, slow and signal EMAs from
 * their saved values. Otherwise it rebuilds everything with CalculateEMAFull and
 * CalculateEMAFromSeries. Either way it writes the three series into instance.Series and returns a
 * new state with the series, the three running EMAs and the inputs, which the next call needs in
 * order to resume.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// MACD (Moving Average Convergence Divergence) indicator calculator
/// Enhanced with incremental calculation support
/// </summary>
public class MacdCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// The key this calculator answers to; MacdDefinition uses the same "MACD" as its Type.
    /// </summary>
    public string IndicatorType => "MACD";

    /// <summary>
    /// Calculate MACD from OHLC data (full calculation)
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(
        List<OHLCData> ohlcData, 
        IndicatorInstance instance)
    {
        // Passing a null state always takes the full branch, and the state built for the next call
        // is thrown away.
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    /// <summary>
    /// Calculate MACD incrementally (only new candles when possible)
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();
        
        // Default values
        int fastLength = Convert.ToInt32(instance.InputValues.GetValueOrDefault("FastLength", 12));
        // Convert.ToInt32 takes whatever object is stored, so ints, longs and numeric strings all
        // work, while a non-numeric string throws FormatException here before any calculation
        // starts.
        int slowLength = Convert.ToInt32(instance.InputValues.GetValueOrDefault("SlowLength", 26));
        int signalLength = Convert.ToInt32(instance.InputValues.GetValueOrDefault("SignalLength", 9));
        // A null Source also falls back to "Close"; ExtractSourceData lowercases the name, and
        // unknown names give Close prices too.
        string source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";
        
        // Extract source data
        var sourceData = ExtractSourceData(ohlcData, source);
        
        List<(DateTime Time, double? Value)> macdLine;
        List<(DateTime Time, double? Value)> signalLine;
        List<(DateTime Time, double? Value)> histogram;
        
        // Running EMAs carried across calls: each stays null until enough candles exist to seed it
        // and is saved to StateData at the end so the next incremental call can resume from it.
        double? fastEma = null;
        double? slowEma = null;
        double? signalEma = null;
        
        // The incremental path copies the cached lists and appends only candles from index
        // CandleCount onward, so it needs the same inputs and the first CandleCount candles
        // unchanged since the state was saved.
        if (CanCalculateIncrementally(ohlcData, previousState)
            && previousState!.StateData.TryGetValue("FastLength", out var prevFast) && IndicatorStateValue.ToInt32(prevFast) == fastLength
            && previousState.StateData.TryGetValue("SlowLength", out var prevSlow) && IndicatorStateValue.ToInt32(prevSlow) == slowLength
            && previousState.StateData.TryGetValue("SignalLength", out var prevSignal) && IndicatorStateValue.ToInt32(prevSignal) == signalLength
            && previousState.StateData.TryGetValue("Source", out var prevSource) && prevSource?.ToString() == source)
        {
            // Incremental calculation
            macdLine = new List<(DateTime Time, double? Value)>(
                previousState!.CachedResults["MACD"]);
            // Each cached list is copied before appending, so the lists still held by
            // previousState are left unchanged by this call.
            signalLine = new List<(DateTime Time, double? Value)>(
                previousState.CachedResults["Signal"]);
            histogram = new List<(DateTime Time, double? Value)>(
                previousState.CachedResults["Histogram"]);
            
            // Get previous EMA values
            fastEma = IndicatorStateValue.ToNullableDouble(previousState.StateData["FastEMA"]);

            slowEma = IndicatorStateValue.ToNullableDouble(previousState.StateData["SlowEMA"]);

            signalEma = IndicatorStateValue.ToNullableDouble(previousState.StateData["SignalEMA"]);
            
            // lastProcessed is the first index the cached series do not cover; for example, a
            // state saved at 100 candles with 103 supplied now runs the loop for indices 100, 101
            // and 102 only.
            int lastProcessed = previousState.CandleCount;
            int newCandles = ohlcData.Count;
            
            // Calculate multipliers
            double fastMultiplier = 2.0 / (fastLength + 1);
            // The standard EMA smoothing factor 2/(n+1): 12 gives about 0.1538, 26 about 0.0741
            // and 9 exactly 0.2.
            double slowMultiplier = 2.0 / (slowLength + 1);
            double signalMultiplier = 2.0 / (signalLength + 1);
            
            // Process only new candles
            for (int i = lastProcessed; i < ohlcData.Count; i++)
            {
                // Calculate fast EMA for new value
                if (!fastEma.HasValue && i >= fastLength - 1)
                {
                    // Initial SMA for Fast EMA
                    double sum = 0;
                    // Seeds the fast EMA with the simple mean of the fastLength source values
                    // ending at i; with fastLength 12 this first happens at i = 11 and sums
                    // indices 0 to 11.
                    for (int j = 0; j < fastLength; j++)
                    {
                        sum += sourceData[i - fastLength + 1 + j];
                    }
                    fastEma = sum / fastLength;
                }
                else if (fastEma.HasValue && i >= fastLength - 1)
                {
                    // EMA for Fast
                    fastEma = (sourceData[i] - fastEma.Value) * fastMultiplier + fastEma.Value;
                }
                
                // Calculate slow EMA for new value
                if (!slowEma.HasValue && i >= slowLength - 1)
                {
                    // Initial SMA for Slow EMA
                    double sum = 0;
                    // With slowLength 26 the seed first appears at i = 25 and sums indices 0 to
                    // 25, so every MACD value before that index is null.
                    for (int j = 0; j < slowLength; j++)
                    {
                        sum += sourceData[i - slowLength + 1 + j];
                    }
                    slowEma = sum / slowLength;
                }
                else if (slowEma.HasValue && i >= slowLength - 1)
                {
                    // EMA for Slow
                    slowEma = (sourceData[i] - slowEma.Value) * slowMultiplier + slowEma.Value;
                }
                
                // Calculate MACD value
                double? macdValue = null;
                // MACD exists only once both EMAs are seeded, so with the defaults the first
                // non-null value is at index 25 (the slow period minus one).
                if (fastEma.HasValue && slowEma.HasValue)
                {
                    macdValue = fastEma.Value - slowEma.Value;
                }
                
                // Each loop pass appends exactly one entry to each of the three lists, which keeps
                // them index-aligned with ohlcData.
                macdLine.Add((ohlcData[i].Time, macdValue));
                
                // Calculate Signal line
                if (macdValue.HasValue)
                {
                    // The signal seed waits until signalLength non-null MACD values exist across
                    // cached and new entries together, then averages the last signalLength of
                    // them; with defaults that is indices 25 to 33, so the signal begins at index
                    // 33.
                    if (!signalEma.HasValue)
                    {
                        // Initial SMA for Signal
                        if (macdLine.Count(m => m.Value.HasValue) >= signalLength)
                        {
                            double sum = macdLine.Where(m => m.Value.HasValue)
                                .TakeLast(signalLength)
                                .Sum(m => m.Value!.Value);
                            signalEma = sum / signalLength;
                        }
                    }
                    else
                    {
                        // EMA for Signal
                        signalEma = (macdValue.Value - signalEma.Value) * signalMultiplier + signalEma.Value;
                    }
                }
                
                // signalEma is appended as it stands, so signal entries stay null until the seed
                // above has run.
                signalLine.Add((ohlcData[i].Time, signalEma));
                
                // Calculate Histogram
                double? histValue = null;
                // Histogram is MACD minus signal and is null wherever either of them is null.
                if (macdValue.HasValue && signalEma.HasValue)
                {
                    histValue = macdValue.Value - signalEma.Value;
                }
                
                histogram.Add((ohlcData[i].Time, histValue));
            }
            
            stopwatch.Stop();
        }
        else
        {
            // Full calculation - O(n)
            var fastResults = CalculateEMAFull(sourceData, fastLength, out fastEma);
            // Both EMA lists hold one entry per candle with DateTime.MinValue as the time, so only
            // their values are read here and the times come from ohlcData.
            var slowResults = CalculateEMAFull(sourceData, slowLength, out slowEma);
            
            // Calculate MACD line
            macdLine = new List<(DateTime Time, double? Value)>();
            for (int i = 0; i < ohlcData.Count; i++)
            {
                // Index i lines up across sourceData, both EMA lists and ohlcData because each
                // holds exactly one entry per candle.
                if (fastResults[i].Value.HasValue && slowResults[i].Value.HasValue)
                {
                    var macdValue = fastResults[i].Value!.Value - slowResults[i].Value!.Value;
                    macdLine.Add((ohlcData[i].Time, macdValue));
                }
                else
                {
                    macdLine.Add((ohlcData[i].Time, null));
                }
            }
            
            // Calculate Signal line (EMA of MACD)
            signalLine = CalculateEMAFromSeries(macdLine, signalLength, out signalEma);
            
            // Calculate Histogram
            histogram = new List<(DateTime Time, double? Value)>();
            // CalculateEMAFromSeries returns one entry per MACD entry with the same times, so
            // signalLine[i] matches macdLine[i].
            for (int i = 0; i < macdLine.Count; i++)
            {
                if (macdLine[i].Value.HasValue && signalLine[i].Value.HasValue)
                {
                    var histValue = macdLine[i].Value!.Value - signalLine[i].Value!.Value;
                    histogram.Add((ohlcData[i].Time, histValue));
                }
                else
                {
                    histogram.Add((ohlcData[i].Time, null));
                }
            }
            
            stopwatch.Stop();
        }
        
        // Store all series
        instance.Series["MACD"] = macdLine;
        instance.Series["Signal"] = signalLine;
        instance.Series["Histogram"] = histogram;
        
        // Create state for next incremental calculation
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                // CachedResults holds the same list objects as instance.Series, not copies; the
                // next incremental call copies them before appending. The lengths and source saved
                // below are what CalculateIncremental compares before reusing this state.
                ["MACD"] = macdLine,
                ["Signal"] = signalLine,
                ["Histogram"] = histogram
            },
            StateData = new Dictionary<string, object>
            {
                ["FastEMA"] = fastEma,
                ["SlowEMA"] = slowEma,
                ["SignalEMA"] = signalEma,
                ["FastLength"] = fastLength,
                ["SlowLength"] = slowLength,
                ["SignalLength"] = signalLength,
                ["Source"] = source,
                ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
            }
        };
        
        // Only the MACD line is returned; the signal and histogram are reached through
        // instance.Series or the new state.
        return macdLine;
    }

    /// <summary>
    /// Decides whether a saved state can be extended: all three cached series and all three saved
    /// EMAs must be present, and the candle list must not have shrunk or changed at the old
    /// boundary.
    /// </summary>
    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData,
        IndicatorCalculationState? previousState)
    {
        // A null state, or one missing any cached series, leaves nothing to extend.
        if (previousState == null ||
            !previousState.CachedResults.ContainsKey("MACD") ||
            !previousState.CachedResults.ContainsKey("Signal") ||
            !previousState.CachedResults.ContainsKey("Histogram"))
        {
            return false;
        }
        
        // Verify state data exists
        if (!previousState.StateData.ContainsKey("FastEMA") ||
            !previousState.StateData.ContainsKey("SlowEMA") ||
            !previousState.StateData.ContainsKey("SignalEMA"))
        {
            return false;
        }
        
        // Example: a state saved at 100 candles passes only if at least 100 candles are supplied
        // now and candle 99 still carries the saved time; with a saved count of 0 the time check
        // is skipped.
        var currentCount = ohlcData.Count;
        var cachedCount = previousState.CandleCount;
        
        // The count and the time and prices of the old last candle are compared here; the period
        // lengths and source stored in StateData are compared by CalculateIncremental.
        return currentCount >= cachedCount
            && (cachedCount == 0 || ohlcData[cachedCount - 1].Time == previousState.LastCandleTime)
            && IndicatorStateValue.SameLastCandle(ohlcData, previousState);
    }

    /// <summary>
    /// Gives one value per candle for the named price. "weighted" counts Close twice, so High 12,
    /// Low 8, Close 11 gives (12+8+11+11)/4 = 10.5, while "typical" gives (12+8+11)/3, about 10.33.
    /// </summary>
    private List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "close" => ohlcData.Select(c => c.Close).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + c.Close + c.Close) / 4.0).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList()
        };
    }

    /// <summary>
    /// Returns one entry per input value, each with DateTime.MinValue as its time: null for the
    /// first period-1 entries, the simple mean at index period-1, then the recursive EMA. finalEma
    /// receives the last value, or stays null when there are fewer values than the period.
    /// </summary>
    private List<(DateTime Time, double? Value)> CalculateEMAFull(
        List<double> data,
        int period,
        out double? finalEma)
    {
        var results = new List<(DateTime Time, double? Value)>();
        finalEma = null;
        
        // With fewer values than the period no EMA can be seeded, so every entry is null; an empty
        // input gives an empty list.
        if (data.Count < period)
        {
            // Not enough data
            for (int i = 0; i < data.Count; i++)
            {
                results.Add((DateTime.MinValue, null));
            }
            return results;
        }

        // Calculate multiplier for EMA
        double multiplier = 2.0 / (period + 1);
        
        // Calculate SMA for initial value
        double? ema = null;
        
        for (int i = 0; i < data.Count; i++)
        {
            if (i < period - 1)
            {
                // Not enough data yet
                results.Add((DateTime.MinValue, null));
            }
            else if (!ema.HasValue)
            {
                // First value - calculate SMA
                double sum = 0;
                // For period 3 and data 2, 4, 6, 8 the multiplier is 0.5: index 2 gets (2+4+6)/3 =
                // 4, and index 3 gets (8-4)*0.5+4 = 6.
                for (int j = 0; j < period; j++)
                {
                    sum += data[i - period + 1 + j];
                }
                ema = sum / period;
                results.Add((DateTime.MinValue, ema));
            }
            else
            {
                // EMA calculation
                ema = (data[i] - ema.Value) * multiplier + ema.Value;
                results.Add((DateTime.MinValue, ema));
            }
        }

        finalEma = ema;
        return results;
    }

    /// <summary>
    /// EMA over a series that may contain nulls: null entries keep their time and a null value and
    /// do not count, the seed is the mean of the first period non-null values, and each later
    /// non-null value updates the EMA.
    /// </summary>
    private List<(DateTime Time, double? Value)> CalculateEMAFromSeries(
        List<(DateTime Time, double? Value)> series,
        int period,
        out double? finalEma)
    {
        var results = new List<(DateTime Time, double? Value)>();
        finalEma = null;
        
        // This check counts all entries, nulls included, so a longer series with fewer than period
        // non-null values still reaches the loop, yields only nulls and leaves finalEma null.
        if (series.Count < period)
        {
            // Not enough data
            for (int i = 0; i < series.Count; i++)
            {
                results.Add((series[i].Time, null));
            }
            return results;
        }

        // Calculate multiplier for EMA
        double multiplier = 2.0 / (period + 1);
        
        // Calculate SMA for initial value
        double? ema = null;
        int validCount = 0;
        
        for (int i = 0; i < series.Count; i++)
        {
            if (!series[i].Value.HasValue)
            {
                // Skip null values
                results.Add((series[i].Time, null));
                continue;
            }
            
            validCount++;
            
            // validCount reaches period on the period-th non-null value; for example, period 9
            // over MACD values that start at index 25 seeds at index 33.
            if (validCount < period)
            {
                // Not enough valid data yet
                results.Add((series[i].Time, null));
            }
            else if (!ema.HasValue)
            {
                // First value - calculate SMA
                double sum = 0;
                int count = 0;
                // Walks back from i gathering non-null values; because validCount has just reached
                // period, this collects exactly the non-null values seen so far, so count equals
                // period.
                for (int j = i; j >= 0 && count < period; j--)
                {
                    if (series[j].Value.HasValue)
                    {
                        sum += series[j].Value!.Value;
                        count++;
                    }
                }
                ema = sum / count;
                results.Add((series[i].Time, ema));
            }
            else
            {
                // EMA calculation
                ema = (series[i].Value!.Value - ema.Value) * multiplier + ema.Value;
                results.Add((series[i].Time, ema));
            }
        }

        finalEma = ema;
        return results;
    }
}
