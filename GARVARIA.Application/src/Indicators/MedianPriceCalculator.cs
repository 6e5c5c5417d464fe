/*
 * Turns each candle into its midpoint (High + Low) / 2 and publishes the list as the instance's
 * "MedianPrice" series. Every call recomputes all bars, because the previous state is ignored and
 * CanCalculateIncrementally returns false. The returned state carries an empty StateData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Incremental calculator for Median Price indicator.
/// </summary>
public class MedianPriceCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "MedianPrice";

    public List<(DateTime Time, double? Value)> Calculate(
        List<OHLCData> ohlcData, 
        IndicatorInstance instance)
    {
        // Passes no prior state and discards the new state that comes back.
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();

        // There is no warm-up, so every bar gets a value: High 1.2050 and Low 1.2010 give 1.2030.
        // An empty candle list gives an empty series.
        var median = ohlcData.Select(c => (c.Time, (double?)((c.High + c.Low) / 2.0))).ToList();

        instance.Series["MedianPrice"] = median;
        stopwatch.Stop();

        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>> { ["MedianPrice"] = median },
            StateData = new Dictionary<string, object>()
        };

        // The same list object is held by instance.Series, by the cached results and by the
        // caller.
        return median;
    }

    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData, 
        IndicatorCalculationState? previousState)
    {
        return false;
    }
}
