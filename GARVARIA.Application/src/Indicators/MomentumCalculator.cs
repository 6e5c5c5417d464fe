using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Incremental calculator for Momentum indicator.
/// Measures the rate of price change over a specified period.
/// </summary>
public class MomentumCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "Momentum";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["Momentum"] = result;
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();

        // "Period" and "AppliedPrice" must match the input names in MomentumDefinition; missing
        // keys fall back to 14 and "Close".
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 14));
        var appliedPrice = instance.InputValues.GetValueOrDefault("AppliedPrice", "Close")?.ToString() ?? "Close";

        List<(DateTime Time, double? Value)> result;

        if (CanCalculateIncrementally(ohlcData, previousState)
            && previousState!.StateData.TryGetValue("Period", out var prevPeriod) && IndicatorStateValue.ToInt32(prevPeriod) == period
            && previousState.StateData.TryGetValue("AppliedPrice", out var prevPrice) && prevPrice?.ToString() == appliedPrice)
        {
            // Incremental calculation
            result = new List<(DateTime Time, double? Value)>(previousState!.CachedResults["Momentum"]);
            
            // Bars from CandleCount onward are treated as new; bars before it are assumed
            // unchanged because CanCalculateIncrementally checked them.
            var startIndex = previousState.CandleCount;
            var endIndex = ohlcData.Count;
            
            // Prices are extracted for every bar, because i - period can reach back into cached
            // bars.
            var prices = ExtractPriceData(ohlcData, appliedPrice);
            
            for (int i = startIndex; i < endIndex; i++)
            {
                if (i < period)
                {
                    // Not enough data for calculation
                    result.Add((ohlcData[i].Time, null));
                    continue;
                }

                // Momentum = Current Price * 100 / Price N periods ago
                var momentum = (prices[i] * 100.0) / prices[i - period];
                result.Add((ohlcData[i].Time, momentum));
            }

            stopwatch.Stop();
        }
        else
        {
            // Full calculation
            result = CalculateMomentumFull(ohlcData, period, appliedPrice);
            stopwatch.Stop();
        }

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                ["Momentum"] = result
            },
            StateData = new Dictionary<string, object>
            {
                ["Period"] = period,
                ["AppliedPrice"] = appliedPrice,
                ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
            }
        };

        // Update the instance series
        instance.Series["Momentum"] = result;

        return result;
    }

    /// <summary>
    /// A cache is reused only when the list has grown by 0 to 100 bars and the bar at the old last
    /// index still has the cached time and prices.
    /// </summary>
    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData,
        IndicatorCalculationState? previousState)
    {
        // Period and AppliedPrice stored in StateData are compared by CalculateIncremental, which
        // has the instance's inputs.
        if (previousState == null || !previousState.CachedResults.ContainsKey("Momentum"))
            return false;

        var oldCandleCount = previousState.CandleCount;
        var newCandleCount = ohlcData.Count;

        // Can do incremental if we're just adding candles (no data refresh)
        // Conditions:
        // - Same or more candles than before
        // - Not too many new candles (if more than 100, do full recalc might be safer)
        if (newCandleCount < oldCandleCount)
            return false; // Data was refreshed from server

        if (newCandleCount > oldCandleCount + 100)
            return false; // Too many new candles, do full recalc

        // Verify last candle matches
        if (oldCandleCount > 0 && newCandleCount > 0)
        {
            var lastOldTime = previousState.LastCandleTime;
            // The timestamp sits at the old last index. If there were no new candles, that is also
            // the current last bar, which is still appended zero times.
            var lastNewTime = ohlcData[oldCandleCount - 1].Time;

            if (lastOldTime != lastNewTime || !IndicatorStateValue.SameLastCandle(ohlcData, previousState))
                return false; // Data doesn't match
        }

        return true;
    }

    private List<(DateTime Time, double? Value)> CalculateMomentumFull(List<OHLCData> ohlcData, int period, string appliedPrice)
    {
        var result = new List<(DateTime Time, double? Value)>();

        // With fewer bars than the period, every entry is null; the loop below would give the same
        // result for those indices.
        if (ohlcData.Count < period)
        {
            // Not enough data
            for (int i = 0; i < ohlcData.Count; i++)
            {
                result.Add((ohlcData[i].Time, null));
            }
            return result;
        }

        var prices = ExtractPriceData(ohlcData, appliedPrice);

        for (int i = 0; i < ohlcData.Count; i++)
        {
            if (i < period)
            {
                result.Add((ohlcData[i].Time, null));
            }
            else
            {
                var momentum = (prices[i] * 100.0) / prices[i - period];
                result.Add((ohlcData[i].Time, momentum));
            }
        }

        return result;
    }

    private List<double> ExtractPriceData(List<OHLCData> ohlcData, string appliedPrice)
    {
        var prices = new List<double>(ohlcData.Count);

        foreach (var candle in ohlcData)
        {
            // Unknown names fall back to Close. "Weighted" counts Close twice, for example (12 + 8
            // + 2 × 10) / 4 = 10.
            double price = appliedPrice switch
            {
                "Open" => candle.Open,
                "High" => candle.High,
                "Low" => candle.Low,
                "Close" => candle.Close,
                "Median" => (candle.High + candle.Low) / 2.0,
                "Typical" => (candle.High + candle.Low + candle.Close) / 3.0,
                "Weighted" => (candle.High + candle.Low + 2 * candle.Close) / 4.0,
                _ => candle.Close
            };
            prices.Add(price);
        }

        return prices;
    }
}
