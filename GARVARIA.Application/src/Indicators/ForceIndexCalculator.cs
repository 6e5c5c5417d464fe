using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Domain.Models;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for Force Index indicator - enhanced with incremental calculation support
/// </summary>
public class ForceIndexCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "ForceIndex";

    /// <summary>
    /// Passes a null state, so this always runs the full calculation.
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["ForceIndex"] = result;
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData, 
        IndicatorInstance instance, 
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        
        // Extract input parameters
        int period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 13));
        string maMethod = instance.InputValues.GetValueOrDefault("MAMethod", "SMA")?.ToString() ?? "SMA";
        string appliedPrice = instance.InputValues.GetValueOrDefault("AppliedPrice", "Close")?.ToString() ?? "Close";

        List<(DateTime Time, double? Value)> result;
        double prevEma = 0;

        // Check if we can calculate incrementally
        if (CanCalculateIncrementally(ohlcData, previousState)
            && previousState!.StateData.TryGetValue("Period", out var prevPeriod) && IndicatorStateValue.ToInt32(prevPeriod) == period
            && previousState.StateData.TryGetValue("MAMethod", out var prevMethod) && prevMethod?.ToString() == maMethod
            && previousState.StateData.TryGetValue("AppliedPrice", out var prevPrice) && prevPrice?.ToString() == appliedPrice)
        {
            // Incremental calculation - reuse previous data
            result = new List<(DateTime Time, double? Value)>(previousState!.CachedResults["ForceIndex"]);
            
            // Get previous smoothed value
            var prevEmaValue = previousState.StateData["PrevEMA"];
            // After state has been round-tripped through System.Text.Json, an object-typed value
            // comes back as a JsonElement rather than a double.
            prevEma = prevEmaValue is System.Text.Json.JsonElement prevEmaJson
                ? prevEmaJson.GetDouble()
                : Convert.ToDouble(prevEmaValue);

            // Calculate only new candles
            int newCandleCount = previousState.CandleCount;
            // The last cached bar is computed again, since its candle may still be updating.
            if (newCandleCount > 0)
            {
                newCandleCount--;
                result.RemoveAt(result.Count - 1);
            }
            // Example: period 13 gives alpha = 2/14 ≈ 0.143.
            double alpha = 2.0 / (period + 1);

            // result starts as a copy of the cached list, so appending here leaves previousState's
            // list untouched. Only indexes from the old last bar to the end are added.
            for (int i = newCandleCount; i < ohlcData.Count; i++)
            {
                // This is reached only when the previous CandleCount was 0 or 1.
                if (i == 0)
                {
                    result.Add((ohlcData[i].Time, null));
                    continue;
                }

                // Extract price data for current candle
                var priceData = ExtractPriceData(ohlcData, appliedPrice);
                double force = ohlcData[i].Volume * (priceData[i] - priceData[i - 1]);

                // Bars 0 to period-1 stay empty, the same as in the full calculation.
                if (i < period)
                {
                    result.Add((ohlcData[i].Time, null));
                    continue;
                }

                double indicatorValue;
                // The comparison is exact and case-sensitive. Any other value is treated as SMA.
                if (maMethod == "EMA")
                {
                    // Incremental EMA calculation
                    if (i == period)
                    {
                        // Seed with the SMA of forces 1 through period, as in the full calculation.
                        double seedSum = 0;
                        for (int j = 1; j <= period; j++)
                            seedSum += ohlcData[j].Volume * (priceData[j] - priceData[j - 1]);
                        indicatorValue = seedSum / period;
                    }
                    else
                    {
                        prevEma = result[i - 1].Value ?? prevEma;
                        indicatorValue = (force - prevEma) * alpha + prevEma;
                    }
                    prevEma = indicatorValue;
                    result.Add((ohlcData[i].Time, indicatorValue));
                }
                else
                {
                    // SMA calculation (requires sum of last N values)
                    // For SMA, we need the period's worth of data
                    double sum = 0;
                    // The window covers i-period+1 through i. Because i ≥ period, dataIdx is at
                    // least 1, so dataIdx-1 never goes below 0.
                    for (int j = 0; j < period; j++)
                    {
                        int dataIdx = i - j;
                        sum += (ohlcData[dataIdx].Volume * (priceData[dataIdx] - priceData[dataIdx - 1]));
                    }
                    indicatorValue = sum / period;
                    result.Add((ohlcData[i].Time, indicatorValue));
                }
            }
            
            stopwatch.Stop();
        }
        else
        {
            // Full calculation
            result = CalculateForceIndexFull(ohlcData, period, maMethod, appliedPrice, out prevEma);
            stopwatch.Stop();
        }

        // Store state for next incremental calculation
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                ["ForceIndex"] = result
            },
            StateData = new Dictionary<string, object>
            {
                ["PrevEMA"] = prevEma,
                ["Period"] = period,
                ["MAMethod"] = maMethod,
                ["AppliedPrice"] = appliedPrice
            }
        };

        // Update instance series
        instance.Series["ForceIndex"] = result;

        return result;
    }

    /// <summary>
    /// Incremental use requires a cached "ForceIndex" series, a PrevEMA value, a candle count that
    /// has not shrunk and grew by at most 100, and an unchanged time at the last cached index.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        if (previousState == null || !previousState.CachedResults.ContainsKey("ForceIndex"))
            return false;

        // Check if we have the previous smoothed value
        if (!previousState.StateData.ContainsKey("PrevEMA"))
            return false;

        // New candles added
        int newCandleCount = previousState.CandleCount;
        int currentCandleCount = ohlcData.Count;

        if (currentCandleCount < newCandleCount)
            return false; // Data was removed, need full recalc

        if (currentCandleCount > newCandleCount + 100)
            return false; // Too many candles added at once

        // Verify the last cached candle matches
        if (newCandleCount > 0 && currentCandleCount > 0)
        {
            var lastCachedTime = previousState.LastCandleTime;
            // Index CandleCount-1 exists because the current count was checked above to be at
            // least CandleCount.
            var currentCandleTime = ohlcData[newCandleCount - 1].Time;
            if (lastCachedTime != currentCandleTime)
                return false; // Data shifted, need full recalc
        }

        return true;
    }

    /// <summary>
    /// With fewer candles than period, every entry is null and prevEma stays 0.
    /// </summary>
    private List<(DateTime Time, double? Value)> CalculateForceIndexFull(
        List<OHLCData> ohlcData, 
        int period, 
        string maMethod, 
        string appliedPrice,
        out double prevEma)
    {
        var result = new List<(DateTime Time, double? Value)>();
        prevEma = 0;

        if (ohlcData.Count < period)
        {
            for (int i = 0; i < ohlcData.Count; i++)
                result.Add((ohlcData[i].Time, null));
            return result;
        }

        // Extract price data
        var priceData = ExtractPriceData(ohlcData, appliedPrice);
        // forceIndex[0] stays 0 and is never read, because every window starts at index 1 or
        // later.
        var forceIndex = new double[ohlcData.Count];

        // First value is always null
        result.Add((ohlcData[0].Time, null));

        // Calculate Force Index: Volume * (Current Price - Previous Price)
        for (int i = 1; i < ohlcData.Count; i++)
        {
            forceIndex[i] = ohlcData[i].Volume * (priceData[i] - priceData[i - 1]);
        }

        // Apply MA method
        if (maMethod == "EMA")
        {
            // EMA smoothing
            double alpha = 2.0 / (period + 1);
            double ema = 0;

            // Example with period 3, so alpha 0.5: ema 20 followed by a force of 40 gives (40 -
            // 20) × 0.5 + 20 = 30.
            for (int i = 1; i < ohlcData.Count; i++)
            {
                if (i < period)
                {
                    result.Add((ohlcData[i].Time, null));
                }
                else if (i == period)
                {
                    // Calculate initial SMA
                    double sum = 0;
                    // The seed is the mean of forces 1 through period, placed at index period.
                    // Example: period 3 with forces 10, 20, 30 gives 20.
                    for (int j = 1; j <= period; j++)
                        sum += forceIndex[j];
                    ema = sum / period;
                    result.Add((ohlcData[i].Time, ema));
                }
                else
                {
                    // Continue EMA calculation
                    ema = (forceIndex[i] - ema) * alpha + ema;
                    result.Add((ohlcData[i].Time, ema));
                }
            }
            prevEma = ema;
        }
        else // SMA
        {
            // Simple Moving Average
            for (int i = 1; i < ohlcData.Count; i++)
            {
                if (i < period)
                {
                    result.Add((ohlcData[i].Time, null));
                }
                else
                {
                    double sum = 0;
                    for (int j = 0; j < period; j++)
                    {
                        int idx = i - j;
                        sum += forceIndex[idx];
                    }
                    double sma = sum / period;
                    result.Add((ohlcData[i].Time, sma));
                    // In SMA mode, PrevEMA ends up holding the last SMA value.
                    prevEma = sma; // Store last value for potential EMA switch
                }
            }
        }

        return result;
    }

    private List<double> ExtractPriceData(List<OHLCData> ohlcData, string appliedPrice)
    {
        var prices = new List<double>(ohlcData.Count);

        foreach (var candle in ohlcData)
        {
            // Names are matched exactly and with case. Anything else, including "Close", uses
            // Close.
            double price = appliedPrice switch
            {
                "Open" => candle.Open,
                "High" => candle.High,
                "Low" => candle.Low,
                "Median" => (candle.High + candle.Low) / 2,
                "Typical" => (candle.High + candle.Low + candle.Close) / 3,
                "Weighted" => (candle.High + candle.Low + 2 * candle.Close) / 4,
                _ => candle.Close // Default to Close
            };
            prices.Add(price);
        }

        return prices;
    }
}
