using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Incremental calculator for Money Flow Index indicator.
/// MFI = 100 - (100 / (1 + Money Flow Ratio))
/// Money Flow Ratio = Positive Money Flow / Negative Money Flow
/// </summary>
public class MoneyFlowIndexCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "MoneyFlowIndex";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["MFI"] = result;
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();

        // Only "Period" is read; the AppliedVolume input is not consulted and the candle's Volume
        // is always used.
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 14));

        List<(DateTime Time, double? Value)> result;

        if (previousState != null
            && previousState.StateData.TryGetValue("Period", out var cachedPeriod)
            && IndicatorStateValue.ToInt32(cachedPeriod) == period
            && CanCalculateIncrementally(ohlcData, previousState))
        {
            // Incremental calculation
            result = new List<(DateTime Time, double? Value)>(previousState!.CachedResults["MFI"]);
            
            var startIndex = previousState.CandleCount;
            
            for (int i = startIndex; i < ohlcData.Count; i++)
            {
                // The first Period bars are null. Bar index period is the first with a full
                // window, because each flow needs the bar before it.
                if (i < period)
                {
                    result.Add((ohlcData[i].Time, null));
                    continue;
                }

                var mfi = CalculateMFI(ohlcData, i, period);
                result.Add((ohlcData[i].Time, mfi));
            }

            stopwatch.Stop();
        }
        else
        {
            // Full calculation
            result = new List<(DateTime Time, double? Value)>();
            
            for (int i = 0; i < ohlcData.Count; i++)
            {
                if (i < period)
                {
                    result.Add((ohlcData[i].Time, null));
                    continue;
                }

                var mfi = CalculateMFI(ohlcData, i, period);
                result.Add((ohlcData[i].Time, mfi));
            }

            stopwatch.Stop();
        }

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData[^1].Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                ["MFI"] = result
            },
            StateData = new Dictionary<string, object>
            {
                ["Period"] = period,
                ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
            }
        };

        // Update the instance series
        instance.Series["MFI"] = result;

        return result;
    }

    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData,
        IndicatorCalculationState? previousState)
    {
        // StateData must hold "Period"; its value is compared with the current input by CalculateIncremental.
        if (previousState == null || !previousState.CachedResults.ContainsKey("MFI"))
            return false;

        if (!previousState.StateData.ContainsKey("Period"))
            return false;

        var oldCandleCount = previousState.CandleCount;
        var newCandleCount = ohlcData.Count;

        // Can do incremental if we're just adding candles
        if (newCandleCount < oldCandleCount)
            return false; // Data was refreshed from server

        if (newCandleCount > oldCandleCount + 100)
            return false; // Too many new candles, do full recalc

        // Verify last candle matches
        if (oldCandleCount > 0 && newCandleCount > 0)
        {
            var lastOldTime = previousState.LastCandleTime;
            // This must be the bar at the old last index in the new data, whose time must equal
            // the cached LastCandleTime and whose prices must equal the cached ones.
            var lastNewTime = ohlcData[oldCandleCount - 1].Time;

            if (lastOldTime != lastNewTime || !IndicatorStateValue.SameLastCandle(ohlcData, previousState))
                return false; // Data doesn't match
        }

        return true;
    }

    /// <summary>
    /// The window covers bars currentIndex - period + 1 through currentIndex, each compared with
    /// the bar before it; O(period) per bar.
    /// </summary>
    private double CalculateMFI(List<OHLCData> ohlcData, int currentIndex, int period)
    {
        double positiveFlow = 0;
        double negativeFlow = 0;

        // Calculate money flow for each period
        for (int i = 0; i < period; i++)
        {
            var index = currentIndex - i;
            // Index 0 has no previous bar, so it is skipped.
            if (index <= 0) continue;

            var currentTypicalPrice = TypicalPrice(ohlcData[index]);
            var previousTypicalPrice = TypicalPrice(ohlcData[index - 1]);
            // Raw money flow is the typical price times volume. For example, a typical price of 10
            // with volume 500 gives 5000.
            var moneyFlow = currentTypicalPrice * ohlcData[index].Volume;

            if (currentTypicalPrice > previousTypicalPrice)
            {
                positiveFlow += moneyFlow;
            }
            else if (currentTypicalPrice < previousTypicalPrice)
            {
                negativeFlow += moneyFlow;
            }
            // If equal, no money flow (neutral)
        }

        // Handle edge cases
        if (negativeFlow == 0)
        {
            return 100.0; // All positive money flow
        }

        // Calculate Money Flow Ratio and MFI
        var moneyFlowRatio = positiveFlow / negativeFlow;
        // With a positive flow of 3000 and a negative flow of 1000, the ratio is 3 and MFI = 100 -
        // 25 = 75. The result stays within 0 to 100.
        var mfi = 100.0 - (100.0 / (1.0 + moneyFlowRatio));

        return mfi;
    }

    private double TypicalPrice(OHLCData candle)
    {
        return (candle.High + candle.Low + candle.Close) / 3.0;
    }
}
