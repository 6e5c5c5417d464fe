using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for Chaikin Money Flow (CMF) indicator
/// </summary>
public class ChaikinMoneyFlowCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// Gets the indicator type identifier
    /// </summary>
    public string IndicatorType => "ChaikinMoneyFlow";

    /// <summary>
    /// Calculates the Chaikin Money Flow
    /// </summary>
    /// <param name="ohlcData">OHLC candle data</param>
    /// <param name="instance">Indicator instance containing input values</param>
    /// <returns>CMF values with timestamps</returns>
    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // For backward compatibility, call the enhanced version without caching
        List<(DateTime time, double? value)> result = CalculateIncremental(ohlcData, instance, null, out _);
        // No previous state is passed, and CanCalculateIncrementally is false anyway, so every
        // call recalculates fully.
        return result;
    }

    /// <summary>
    /// Calculates CMF with incremental calculation support
    /// </summary>
    /// <param name="ohlcData">Complete OHLC candle data</param>
    /// <param name="instance">Indicator instance containing input values</param>
    /// <param name="previousState">Previous calculation state, or null for full calculation</param>
    /// <param name="newState">New calculation state to be stored</param>
    /// <returns>CMF values with timestamps</returns>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState previousState,
        out IndicatorCalculationState newState)
    {
        Stopwatch sw = Stopwatch.StartNew();

        // The "Periods" key and the default of 21 must match ChaikinMoneyFlowDefinition.
        var periods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 21));

        // Calculate CMF for each point in the dataset
        // CMF = Sum(Money Flow Volume) / Sum(Volume) over the period
        // Money Flow Volume = ((Close - Low) - (High - Close)) / (High - Low) * Volume

        List<(DateTime time, double? value)> result = new List<(DateTime time, double? value)>();

        // For each candle, calculate CMF if we have enough previous candles
        for (var i = 0; i < ohlcData.Count; i++)
        {
            // The first periods-1 candles have no full window and get null.
            if (i < periods - 1)
            {
                // Not enough data yet
                result.Add((ohlcData[i].Time, null));
                continue;
            }

            // Each window is summed again from scratch, so the cost is roughly candles times
            // periods.
            double sumMoneyFlowVolume = 0;
            double sumVolume = 0;

            // Calculate for the last 'periods' candles
            for (int j = i - periods + 1; j <= i; j++)
            {
                var candle = ohlcData[j];
                var range = candle.High - candle.Low;
                // A candle with high equal to low counts as zero flow rather than dividing by
                // zero. For example, high 10, low 8 and close 9.5 give ((1.5)-(0.5))/2 = 0.5.
                double moneyFlowMultiplier = range == 0
                    ? 0
                    : ((candle.Close - candle.Low) - (candle.High - candle.Close)) / range;
                double moneyFlowVolume = moneyFlowMultiplier * candle.Volume;

                sumMoneyFlowVolume += moneyFlowVolume;
                sumVolume += candle.Volume;
            }

            // Calculate CMF
            double? cmfValue = sumVolume == 0 ? 0 : sumMoneyFlowVolume / sumVolume;
            // If the whole window has zero volume, the result is 0 rather than NaN.
            result.Add((ohlcData[i].Time, cmfValue));
        }

        // Store results in instance
        instance.Series["CMF"] = result;

        sw.Stop();
        Debug.WriteLine($"CMF full calculation completed in {sw.ElapsedMilliseconds}ms for {ohlcData.Count} candles");

        // Create new state for future incremental updates
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                // The cache is written for the shared state format, even though this calculator
                // never reads it back.
                ["CMF"] = result
            },
            StateData = new Dictionary<string, object>()
        };

        return result;
    }

    /// <summary>
    /// Checks if incremental calculation is possible with the given data
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // CMF requires sliding window calculation - too complex for incremental updates
        // Fall back to full calculation
        return false;
    }
}
