using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for Chaikin Oscillator (CHO) indicator
/// </summary>
public class ChaikinOscillatorCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// Gets the indicator type identifier
    /// </summary>
    public string IndicatorType => "ChaikinOscillator";

    /// <summary>
    /// Calculates the Chaikin Oscillator
    /// </summary>
    /// <param name="ohlcData">OHLC candle data</param>
    /// <param name="instance">Indicator instance containing input values</param>
    /// <returns>CHO values with timestamps</returns>
    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // For backward compatibility, call the enhanced version without caching
        var result = CalculateIncremental(ohlcData, instance, null, out _);

        // Store results in instance for backward compatibility
        instance.Series["CHO"] = result;

        // CalculateIncremental has already stored the series, so this second store writes the same
        // list again.
        return result;
    }

    /// <summary>
    /// Calculates CHO with incremental calculation support
    /// </summary>
    /// <param name="ohlcData">Complete OHLC candle data</param>
    /// <param name="instance">Indicator instance containing input values</param>
    /// <param name="previousState">Previous calculation state, or null for full calculation</param>
    /// <param name="newState">New calculation state to be stored</param>
    /// <returns>CHO values with timestamps</returns>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState previousState,
        out IndicatorCalculationState newState)
    {
        Stopwatch sw = Stopwatch.StartNew();

        // Get input parameters
        var fastLength = Convert.ToInt32(instance.InputValues.GetValueOrDefault("FastLength", 3));
        // The "FastLength" and "SlowLength" keys and their defaults of 3 and 10 must match
        // ChaikinOscillatorDefinition.
        var slowLength = Convert.ToInt32(instance.InputValues.GetValueOrDefault("SlowLength", 10));

        // Initialize result series
        List<(DateTime time, double? value)> result;

        // Track cumulative values for incremental calculation
        double prevFastEMA = 0;
        double prevSlowEMA = 0;
        // The accumulation/distribution line is a running total from the first candle, so its
        // value depends on every earlier candle.
        double cumulativeAD = 0;

        // Check if we can use incremental calculation
        bool canUseIncremental = CanCalculateIncrementally(ohlcData, previousState)
            && HasSameLengths(previousState, fastLength, slowLength);

        if (canUseIncremental && previousState != null)
        {
            // ============================================================================
            // INCREMENTAL CALCULATION - Extend previous calculation results
            // ============================================================================

            // Start with previous calculation state
            result = new List<(DateTime time, double? value)>(previousState.CachedResults["CHO"]);

            // Restore previous EMA values from state
            prevFastEMA = IndicatorStateValue.ToDouble(previousState.StateData["PrevFastEMA"]);
            prevSlowEMA = IndicatorStateValue.ToDouble(previousState.StateData["PrevSlowEMA"]);
            cumulativeAD = IndicatorStateValue.ToDouble(previousState.StateData["CumulativeAD"]);

            int previousCount = previousState.CandleCount;
            int currentCount = ohlcData.Count;
            int newCandleCount = currentCount - previousCount;

            Debug.WriteLine($"CHO: Calculating {newCandleCount} new candles incrementally (from index {previousCount} to {currentCount - 1})");

            // Pre-calculate EMA multipliers
            double fastMultiplier = 2.0 / (fastLength + 1);
            double slowMultiplier = 2.0 / (slowLength + 1);

            // Calculate only for new candles
            for (var i = previousCount; i < currentCount; i++)
            {
                // Calculate A/D for current candle
                var ad = CalculateAD(ohlcData[i]);
                // The running total must be extended for every new candle before the EMAs use it.
                cumulativeAD += ad;

                // Calculate EMAs incrementally
                if (i < slowLength - 1)
                {
                    result.Add((ohlcData[i].Time, null));
                }
                else if (i == slowLength - 1)
                {
                    // First calculation point - use cumulative value as EMA
                    prevFastEMA = cumulativeAD;
                    // At index slowLength-1, both EMAs are seeded with the A/D line, so the
                    // oscillator starts at exactly 0.
                    prevSlowEMA = cumulativeAD;
                    result.Add((ohlcData[i].Time, 0));
                }
                else
                {
                    // Subsequent points - incremental EMA calculation
                    prevFastEMA = ((cumulativeAD - prevFastEMA) * fastMultiplier) + prevFastEMA;
                    // Each EMA moves a fixed fraction toward the current A/D value.
                    prevSlowEMA = ((cumulativeAD - prevSlowEMA) * slowMultiplier) + prevSlowEMA;

                    // The oscillator is the fast EMA minus the slow EMA of the A/D line.
                    var cho = prevFastEMA - prevSlowEMA;
                    result.Add((ohlcData[i].Time, cho));
                }
            }

            sw.Stop();
            Debug.WriteLine($"CHO incremental calculation completed in {sw.ElapsedMilliseconds}ms for {newCandleCount} new candles");
        }
        else
        {
            // ============================================================================
            // FULL CALCULATION - Calculate all values from scratch
            // ============================================================================
            // Used when: first calculation, data is replaced, at historical position,
            // or previous calculation is incompatible
            // ============================================================================

            result = new List<(DateTime time, double? value)>();

            // The full calculation starts from zero totals, so its values can differ from a chain
            // of incremental runs only through floating-point rounding.
            Debug.WriteLine($"CHO: Performing full calculation for {ohlcData.Count} candles");

            // Pre-calculate EMA multipliers
            double fastMultiplier = 2.0 / (fastLength + 1);
            double slowMultiplier = 2.0 / (slowLength + 1);

            // Track EMA values for standard EMA calculation
            for (var i = 0; i < ohlcData.Count; i++)
            {
                // Calculate A/D for current candle
                var ad = CalculateAD(ohlcData[i]);
                cumulativeAD += ad;

                // Calculate EMAs
                if (i < slowLength - 1)
                {
                    result.Add((ohlcData[i].Time, null));
                }
                else if (i == slowLength - 1)
                {
                    // First calculation point - use cumulative value as EMA
                    prevFastEMA = cumulativeAD;
                    prevSlowEMA = cumulativeAD;
                    result.Add((ohlcData[i].Time, 0));
                }
                else
                {
                    // Subsequent points - standard EMA calculation
                    prevFastEMA = ((cumulativeAD - prevFastEMA) * fastMultiplier) + prevFastEMA;
                    prevSlowEMA = ((cumulativeAD - prevSlowEMA) * slowMultiplier) + prevSlowEMA;

                    var cho = prevFastEMA - prevSlowEMA;
                    result.Add((ohlcData[i].Time, cho));
                }
            }

            sw.Stop();
            Debug.WriteLine($"CHO full calculation completed in {sw.ElapsedMilliseconds}ms for {ohlcData.Count} candles");
        }

        // Create new state for future incremental updates
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                // The stored totals and EMAs are those after the last candle. The next incremental
                // run continues from them.
                ["CHO"] = result
            },
            StateData = new Dictionary<string, object>
            {
                ["PrevFastEMA"] = prevFastEMA,
                ["PrevSlowEMA"] = prevSlowEMA,
                ["CumulativeAD"] = cumulativeAD,
                ["FastLength"] = fastLength,
                ["SlowLength"] = slowLength,
                ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
            }
        };

        // Store results in instance
        instance.Series["CHO"] = result;

        return result;
    }

    /// <summary>
    /// Determines if incremental calculation is possible
    /// </summary>
    /// <param name="ohlcData">Current candle data</param>
    /// <param name="previousState">Previous calculation state</param>
    /// <returns>True if incremental calculation is possible</returns>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // No state means first calculation
        if (previousState == null || !previousState.CachedResults.ContainsKey("CHO"))
        {
            return false;
        }

        // Check if we have the required state data
        if (!previousState.StateData.ContainsKey("PrevFastEMA") ||
            !previousState.StateData.ContainsKey("PrevSlowEMA") ||
            !previousState.StateData.ContainsKey("CumulativeAD"))
        {
            return false;
        }

        // Check that data has only increased (no historical data added/removed)
        int prevCount = previousState.CandleCount;
        int currentCount = ohlcData.Count;

        // Data must have the same or more candles
        if (currentCount < prevCount)
        {
            // Fewer candles mean the cached totals include candles that are gone.
            return false; // Candles were removed
        }

        // If more than 100 new candles, recalculate fully
        if (currentCount > prevCount + 100)
        {
            // Large appends are recalculated fully. 100 is the limit used here.
            return false;
        }

        // Verify the last candle time matches what we expect
        if (prevCount > 0 && currentCount > 0)
        {
            DateTime lastKnownTime = previousState.LastCandleTime;
            // The candle at the old last index must still have the old last time. Otherwise data
            // was inserted before it and the running totals no longer line up.
            DateTime actualTime = ohlcData[prevCount - 1].Time;

            if (lastKnownTime != actualTime)
            {
                return false; // Historical data was inserted
            }
        }

        // The old last candle may have been forming and changed since
        if (!IndicatorStateValue.SameLastCandle(ohlcData, previousState))
        {
            return false;
        }

        return true; // Can use incremental calculation
    }

    /// <summary>
    /// Checks that the stored state was built with the same fast and slow lengths
    /// </summary>
    private static bool HasSameLengths(IndicatorCalculationState state, int fastLength, int slowLength)
    {
        return state != null
            && state.StateData.TryGetValue("FastLength", out var fast)
            && state.StateData.TryGetValue("SlowLength", out var slow)
            && (fast is JsonElement fe ? fe.GetInt32() : Convert.ToInt32(fast)) == fastLength
            && (slow is JsonElement se ? se.GetInt32() : Convert.ToInt32(slow)) == slowLength;
    }

    /// <summary>
    /// Calculates Accumulation/Distribution value for a single candle
    /// </summary>
    private double CalculateAD(OHLCData candle)
    {
        var high = candle.High;
        var low = candle.Low;
        var close = candle.Close;
        var volume = candle.Volume;

        if (high == low)
        {
            return 0;
        }

        // The close's position in the range runs from -1 at the low to +1 at the high, scaled by
        // volume. A zero range returns 0 to avoid dividing by zero.
        return (close - low - (high - close)) / (high - low) * volume;
    }
}
