using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Parabolic SAR (Stop and Reverse) indicator calculator
/// Technical indicator for identifying trend direction and potential reversals
/// </summary>
public class ParabolicSarCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "SAR";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["SAR"] = result;
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        // Step is both the starting acceleration factor and its increment; Maximum caps it, e.g.
        // 0.02 rising to 0.20 after 9 new extremes.
        double step = Convert.ToDouble(instance.InputValues.GetValueOrDefault("Step", 0.02));
        double maximum = Convert.ToDouble(instance.InputValues.GetValueOrDefault("Maximum", 0.20));

        List<(DateTime Time, double? Value)> result;
        double lastSar;
        double lastEp;
        double lastAf;
        bool lastIsLong;
        
        if (CanCalculateIncrementally(ohlcData, previousState)
            && previousState!.StateData.TryGetValue("Step", out var prevStep) && IndicatorStateValue.ToDouble(prevStep) == step
            && previousState.StateData.TryGetValue("Maximum", out var prevMaximum) && IndicatorStateValue.ToDouble(prevMaximum) == maximum)
        {
            // Use cached results - append new SAR values
            result = new List<(DateTime, double?)>(previousState!.CachedResults["SAR"]);
            lastSar = IndicatorStateValue.ToDouble(previousState.StateData["LastSAR"]);
            lastEp = IndicatorStateValue.ToDouble(previousState.StateData["LastEP"]);
            lastAf = IndicatorStateValue.ToDouble(previousState.StateData["LastAF"]);
            lastIsLong = IndicatorStateValue.ToBoolean(previousState.StateData["LastIsLong"]);
            
            // Calculate new SAR values incrementally
            for (int i = previousState.CandleCount; i < ohlcData.Count; i++)
            {
                // The first two members of the returned tuple are always equal; only the second is
                // carried forward.
                var (sar, sarValue, newEp, newAf, newIsLong) = CalculateSarPoint(
                    ohlcData, i, lastSar, lastEp, lastAf, lastIsLong, step, maximum);
                
                result.Add((ohlcData[i].Time, sar));
                lastSar = sarValue;
                lastEp = newEp;
                lastAf = newAf;
                lastIsLong = newIsLong;
            }
        }
        else
        {
            // Full calculation required - trend may have changed
            result = CalculateSarFull(ohlcData, step, maximum, out lastSar, out lastEp, 
                                     out lastAf, out lastIsLong);
        }

        // Store state for next time
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                { "SAR", result }
            },
            StateData = new Dictionary<string, object>
            {
                { "LastSAR", lastSar },
                { "LastEP", lastEp },
                { "LastAF", lastAf },
                { "LastIsLong", lastIsLong },
                { "Step", step },
                { "Maximum", maximum },
                { "LastCandle", IndicatorStateValue.LastCandle(ohlcData) }
            }
        };

        instance.Series["SAR"] = result;
        return result;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        if (previousState == null || !previousState.CachedResults.ContainsKey("SAR"))
            return false;

        // Check for required state
        if (!previousState.StateData.ContainsKey("LastSAR") || 
            !previousState.StateData.ContainsKey("LastEP") ||
            !previousState.StateData.ContainsKey("LastAF") ||
            !previousState.StateData.ContainsKey("LastIsLong"))
            return false;

        int previousCount = previousState.CandleCount;
        int currentCount = ohlcData.Count;

        // A run of fewer than two candles left no trend to continue from.
        if (previousCount < 2)
            return false;

        // Can calculate incrementally if we have same or more candles, with the old last one
        // still at its place and with the same prices
        if (currentCount < previousCount)
            return false;
        if (ohlcData[previousCount - 1].Time != previousState.LastCandleTime)
            return false;
        if (!IndicatorStateValue.SameLastCandle(ohlcData, previousState))
            return false;

        return true;
    }

    private List<(DateTime, double?)> CalculateSarFull(
        List<OHLCData> ohlcData,
        double step,
        double maximum,
        out double finalSar,
        out double finalEp,
        out double finalAf,
        out bool finalIsLong)
    {
        var result = new List<(DateTime, double?)>();

        // With fewer than two candles there is no direction, so every value is null and the state
        // starts long at AF = step.
        if (ohlcData.Count < 2)
        {
            finalSar = 0;
            finalEp = 0;
            finalAf = step;
            finalIsLong = true;
            
            foreach (var candle in ohlcData)
            {
                result.Add((candle.Time, null));
            }
            return result;
        }

        // Initialize with simple trend detection
        bool isLong = ohlcData[1].Close > ohlcData[0].Close;
        
        // Initial SAR: Use first candle's low/high as starting point
        double sar = isLong ? ohlcData[0].Low : ohlcData[0].High;
        
        // Initial Extreme Point: Use second candle's extreme
        double ep = isLong ? ohlcData[1].High : ohlcData[1].Low;
        
        // Initial AF
        double af = step;
        
        // First value is null, second is the initial SAR
        result.Add((ohlcData[0].Time, null));
        // The second candle shows the seed SAR taken from the first candle's extreme.
        result.Add((ohlcData[1].Time, sar));

        // Calculate SAR for remaining candles
        for (int i = 2; i < ohlcData.Count; i++)
        {
            var (currentSar, currentSarValue, currentEp, currentAf, currentIsLong) = 
                CalculateSarPoint(ohlcData, i, sar, ep, af, isLong, step, maximum);
            
            result.Add((ohlcData[i].Time, currentSar));
            
            sar = currentSarValue;
            ep = currentEp;
            af = currentAf;
            isLong = currentIsLong;
        }

        finalSar = sar;
        finalEp = ep;
        finalAf = af;
        finalIsLong = isLong;

        return result;
    }

    /// <summary>
    /// Calculate SAR for a single point
    /// </summary>
    private (double? Sar, double SarValue, double Ep, double Af, bool IsLong) CalculateSarPoint(
        List<OHLCData> ohlcData,
        int index,
        double prevSar,
        double prevEp,
        double prevAf,
        bool prevIsLong,
        double step,
        double maximum)
    {
        var candle = ohlcData[index];
        
        // Calculate new SAR using the formula: SAR[i] = SAR[i-1] + AF[i-1] * (EP[i-1] - SAR[i-1])
        double newSar = prevSar + prevAf * (prevEp - prevSar);
        
        // Check for trend reversal
        bool isReversal = false;
        if (prevIsLong)
        {
            // In an uptrend, SAR should be below the low
            if (newSar > candle.Low)
            {
                // Reversal detected
                isReversal = true;
                // After a flip the SAR jumps to the prior extreme, placing it on the far side of
                // the new trend.
                newSar = prevEp; // New SAR is the previous EP
            }
            else
            {
                // Ensure new SAR is not above the previous two lows
                if (index >= 1 && newSar > ohlcData[index - 1].Low)
                    newSar = ohlcData[index - 1].Low;
                if (index >= 2 && newSar > ohlcData[index - 2].Low)
                    newSar = ohlcData[index - 2].Low;
            }
        }
        else
        {
            // In a downtrend, SAR should be above the high
            if (newSar < candle.High)
            {
                // Reversal detected
                isReversal = true;
                newSar = prevEp; // New SAR is the previous EP
            }
            else
            {
                // Ensure new SAR is not below the previous two highs
                if (index >= 1 && newSar < ohlcData[index - 1].High)
                    newSar = ohlcData[index - 1].High;
                if (index >= 2 && newSar < ohlcData[index - 2].High)
                    newSar = ohlcData[index - 2].High;
            }
        }

        // Update EP and AF based on new highs or lows
        bool newIsLong = prevIsLong;
        double newEp = prevEp;
        double newAf = prevAf;

        // The EP is reset to this candle's extreme in the new direction so the next step starts
        // from it.
        if (isReversal)
        {
            // Reset AF to step on reversal
            newAf = step;
            // New EP depends on the new trend direction
            newIsLong = !prevIsLong;
            newEp = newIsLong ? candle.High : candle.Low;
        }
        else if (newIsLong)
        {
            // In an uptrend, if new high is reached, update EP and increment AF
            if (candle.High > newEp)
            {
                newEp = candle.High;
                // AF grows only when a new extreme is set, never past maximum.
                newAf = Math.Min(newAf + step, maximum);
            }
        }
        else
        {
            // In a downtrend, if new low is reached, update EP and increment AF
            if (candle.Low < newEp)
            {
                newEp = candle.Low;
                newAf = Math.Min(newAf + step, maximum);
            }
        }

        return (newSar, newSar, newEp, newAf, newIsLong);
    }
}
