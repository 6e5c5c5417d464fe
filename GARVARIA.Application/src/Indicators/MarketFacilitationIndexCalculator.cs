using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Market Facilitation Index (MFI) calculator - Bill Williams indicator
/// Formula: (High - Low) / Volume
/// Fast execution, no previous state needed
/// </summary>
public class MarketFacilitationIndexCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "MarketFacilitationIndex";

    /// <summary>
    /// Calculate MFI from OHLCV data (full calculation)
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(
        List<OHLCData> ohlcData, 
        IndicatorInstance instance)
    {
        // Every run is a full pass, since the per-candle value does not depend on earlier candles.
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["MFI"] = result;
        return result;
    }

    /// <summary>
    /// Calculate MFI incrementally (always O(1) for each candle, no cache needed)
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();

        var results = new List<(DateTime Time, double? Value)>();

        foreach (var candle in ohlcData)
        {
            double? mfi = null;

            // A candle with zero or negative volume gets null, which avoids a division by zero.
            // For example, high 10, low 8, volume 4 gives 0.5.
            if (candle.Volume > 0)
            {
                mfi = (candle.High - candle.Low) / candle.Volume;
            }

            // Times come from the candles, one result per candle, in input order.
            results.Add((candle.Time, mfi));
        }

        instance.Series["MFI"] = results;
        stopwatch.Stop();

        // No incremental state needed - O(1) for each candle
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                // The state is recorded, but it is never used, because CanCalculateIncrementally
                // always returns false.
                ["MFI"] = results
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    /// <summary>
    /// Always returns false, so callers always recompute MFI in full.
    /// </summary>
    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData,
        IndicatorCalculationState? previousState)
    {
        // MFI doesn't need incremental state - always fast
        return false;
    }
}
