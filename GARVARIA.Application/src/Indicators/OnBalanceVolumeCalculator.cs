/*
 * Computes On Balance Volume, a running total that starts at 0 on the first candle. The total adds
 * a candle's volume when its close rises above the previous close, subtracts it when the close
 * falls, and stays unchanged on equal closes. CalculateIncremental asks CanCalculateIncrementally
 * whether a previous state still fits. If it does, the method extends a copy of that state's
 * cached series from the first uncounted candle; if not, it rebuilds the series from index 0.
 * Either way it returns a new state holding the series, the running total and the last candle.
 * Calculate runs it with no prior state and drops that state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// On Balance Volume (OBV) indicator calculator
/// Cumulative volume-based momentum indicator
/// </summary>
public class OnBalanceVolumeCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "OnBalanceVolume";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // A null state forces the full rebuild, and the state produced is thrown away through the
        // discard.
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["OBV"] = result;
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var sw = Stopwatch.StartNew();
        
        List<(DateTime Time, double? Value)> result;
        double currentOBV = 0;
        
        // Incremental calculation
        if (CanCalculateIncrementally(ohlcData, previousState))
        {
            // Use cached results
            result = new List<(DateTime, double?)>(previousState!.CachedResults["OBV"]);
            // The running total was saved as the double currentOBV at the end of the previous call
            // and is restored here to continue the sum.
            currentOBV = IndicatorStateValue.ToDouble(previousState.StateData["CurrentOBV"]);
            
            // Calculate new candles only
            int startIndex = previousState.CandleCount;
            
            // The loop starts at the first uncounted candle. Its comparison reads ohlcData[i - 1],
            // the last counted candle, which CanCalculateIncrementally has checked still has the
            // same time and prices.
            for (int i = startIndex; i < ohlcData.Count; i++)
            {
                // This branch is reached only when the previous state counted no candles, so the
                // series restarts with 0 at the first candle.
                if (i == 0)
                {
                    result.Add((ohlcData[i].Time, 0));
                }
                else
                {
                    double currentClose = ohlcData[i].Close;
                    double prevClose = ohlcData[i - 1].Close;
                    double volume = ohlcData[i].Volume;
                    
                    // OBV logic:
                    // If close > previous close: OBV += volume
                    // If close < previous close: OBV -= volume
                    // If close == previous close: OBV unchanged
                    if (currentClose > prevClose)
                    {
                        currentOBV += volume;
                    }
                    else if (currentClose < prevClose)
                    {
                        currentOBV -= volume;
                    }
                    
                    // Example: closes 10, 11, 11, 9 with volumes 5, 3, 4, 2 give OBV 0, 3, 3, 1.
                    // The first candle's volume is never counted.
                    result.Add((ohlcData[i].Time, currentOBV));
                }
            }
            
            sw.Stop();
        }
        else
        {
            // Full calculation
            result = new List<(DateTime, double?)>();
            currentOBV = 0;
            
            // This is the same step as the incremental loop, run over every candle with the total
            // reset to 0.
            for (int i = 0; i < ohlcData.Count; i++)
            {
                if (i == 0)
                {
                    result.Add((ohlcData[i].Time, 0));
                }
                else
                {
                    double currentClose = ohlcData[i].Close;
                    double prevClose = ohlcData[i - 1].Close;
                    double volume = ohlcData[i].Volume;
                    
                    if (currentClose > prevClose)
                    {
                        currentOBV += volume;
                    }
                    else if (currentClose < prevClose)
                    {
                        currentOBV -= volume;
                    }
                    
                    result.Add((ohlcData[i].Time, currentOBV));
                }
            }
            
            sw.Stop();
        }

        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                { "OBV", result }
            },
            StateData = new Dictionary<string, object>
            {
                { "CurrentOBV", currentOBV },
                { "LastCandle", IndicatorStateValue.LastCandle(ohlcData) }
            }
        };
        
        instance.Series["OBV"] = result;
        return result;
    }

    /// <summary>
    /// Incremental reuse needs the cached series, the running total, no shrinkage, at most 100 new
    /// candles, and the same time and prices for the last previously seen candle.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // Without the cached series or the saved running total there is nothing to extend.
        if (previousState == null || !previousState.CachedResults.ContainsKey("OBV"))
            return false;
        
        if (!previousState.StateData.ContainsKey("CurrentOBV"))
            return false;
        
        int previousCount = previousState.CandleCount;
        int currentCount = ohlcData.Count;
        
        // This runs before ohlcData[previousCount - 1] is indexed below; that index would be out
        // of range on a shorter list.
        if (currentCount < previousCount)
            return false;
        
        // Example: 500 cached candles allow up to 600 current ones, while 601 forces the full
        // rebuild.
        if (currentCount > previousCount + 100)
            return false;
        
        // With a previous count of 0 this check is skipped, and the incremental loop then builds
        // the whole series from index 0.
        if (previousCount > 0 && currentCount > 0)
        {
            var lastPreviousTime = previousState.LastCandleTime;
            var expectedLastTime = ohlcData[previousCount - 1].Time;
            // A changed time or price at the old last candle means earlier history differs, so the
            // saved running total no longer applies.
            if (lastPreviousTime != expectedLastTime || !IndicatorStateValue.SameLastCandle(ohlcData, previousState))
                return false;
        }
        
        return true;
    }
}
