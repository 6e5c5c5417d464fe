using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Incremental calculator for Mass Index indicator.
/// Identifies reversals by measuring range expansion.
/// </summary>
public class MassIndexCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "MassIndex";

    public List<(DateTime Time, double? Value)> Calculate(
        List<OHLCData> ohlcData,
        IndicatorInstance instance)
    {
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();
        
        // The "Periods" key must match the input name in MassIndexDefinition; a missing key falls
        // back to 25.
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 25));
        const int emaPeriod = 9;
        
        // Step 1: Calculate single EMA of (High - Low)
        var ranges = new double[ohlcData.Count];
        // With emaPeriod 9 the multiplier is 2 / 10 = 0.2, so each bar adds 20% of its own value
        // and keeps 80% of the previous EMA.
        var multiplier = 2.0 / (emaPeriod + 1);
        // The first bar seeds the EMA with its raw range; an empty ohlcData has none and gives an
        // empty list.
        if (ohlcData.Count > 0)
            ranges[0] = ohlcData[0].High - ohlcData[0].Low;
        
        for (int i = 1; i < ohlcData.Count; i++)
        {
            var currentRange = ohlcData[i].High - ohlcData[i].Low;
            ranges[i] = (currentRange * multiplier) + (ranges[i - 1] * (1 - multiplier));
        }
        
        // Step 2: Calculate double EMA of the single EMA
        var doubleEMA = new double[ohlcData.Count];
        if (ohlcData.Count > 0)
            doubleEMA[0] = ranges[0];
        
        for (int i = 1; i < ohlcData.Count; i++)
        {
            doubleEMA[i] = (ranges[i] * multiplier) + (doubleEMA[i - 1] * (1 - multiplier));
        }
        
        // Step 3: Calculate ratio and sum over period
        var result = new List<(DateTime Time, double? Value)>();
        
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Nulls cover the summation window plus the warm-up of both EMAs; with the default 25
            // that is 25 + 18 - 2 = 41 leading bars.
            var requiredBars = period + 2 * emaPeriod - 2;
            
            if (i < requiredBars)
            {
                result.Add((ohlcData[i].Time, (double?)null));
            }
            else
            {
                double sum = 0;
                for (int j = i - period + 1; j <= i; j++)
                {
                    // A zero double EMA happens only when every range so far is zero; such bars
                    // add nothing to the sum instead of dividing by zero.
                    if (doubleEMA[j] != 0)
                    {
                        sum += ranges[j] / doubleEMA[j];
                    }
                }
                // Each term is near 1 while the range is steady, so the sum sits near the period
                // (about 25 by default) and rises when ranges widen.
                result.Add((ohlcData[i].Time, sum));
            }
        }

        instance.Series["MI"] = result;
        stopwatch.Stop();

        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>> { ["MI"] = result },
            StateData = new Dictionary<string, object>()
        };

        return result;
    }

    /// <summary>
    /// This always returns false, so every call does a full recalculation and previousState is
    /// ignored.
    /// </summary>
    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData, 
        IndicatorCalculationState? previousState)
    {
        return false;
    }
}
