/*
 * Builds three smoothed averages of each candle's median price, (high + low) / 2, named Jaw, Teeth
 * and Lips, each with its own period. Every call recomputes all three from the whole candle list:
 * CanCalculateIncrementally returns false and the previous state is never read. The series go into
 * instance.Series and into a new state with empty StateData. Calculate discards that state and
 * returns Jaw from instance.Series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for Bill Williams' Alligator indicator
/// </summary>
public class AlligatorCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "Alligator";

    /// <summary>
    /// Unlike the ADXW calculator, this method leaves instance.CalculationState unchanged because
    /// the returned state is dropped.
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // Use incremental calculation without previous state
        CalculateIncremental(ohlcData, instance, null, out var newState);
        // Return Jaw as the primary series for compatibility
        return instance.Series.GetValueOrDefault("Jaw", new List<(DateTime, double?)>());
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Defaults 13, 8 and 5 apply when an input is missing. The shift inputs are not read, so
        // every value stays aligned with its own candle's time.
        var jawPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("JawPeriod", 13));
        var teethPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("TeethPeriod", 8));
        var lipsPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("LipsPeriod", 5));

        // Alligator uses SMMA (Smoothed Moving Average) on median price ((high + low) / 2)
        var medianPrices = new List<double>();
        foreach (var candle in ohlcData)
        {
            // Example: high 11 and low 9 give a median of 10.
            medianPrices.Add((candle.High + candle.Low) / 2.0);
        }

        // Calculate SMMA for each line
        var jawValues = CalculateSMMA(medianPrices, jawPeriod);
        var teethValues = CalculateSMMA(medianPrices, teethPeriod);
        var lipsValues = CalculateSMMA(medianPrices, lipsPeriod);

        // Create result series
        var jawSeries = new List<(DateTime Time, double? Value)>();
        var teethSeries = new List<(DateTime Time, double? Value)>();
        var lipsSeries = new List<(DateTime Time, double? Value)>();

        // CalculateSMMA returns exactly one entry per median price, so indexing by candle position
        // stays in range.
        for (int i = 0; i < ohlcData.Count; i++)
        {
            jawSeries.Add((ohlcData[i].Time, jawValues[i]));
            teethSeries.Add((ohlcData[i].Time, teethValues[i]));
            lipsSeries.Add((ohlcData[i].Time, lipsValues[i]));
        }

        instance.Series["Jaw"] = jawSeries;
        instance.Series["Teeth"] = teethSeries;
        instance.Series["Lips"] = lipsSeries;

        stopwatch.Stop();

        // Create state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                // The same lists assigned to instance.Series are placed in the state as well.
                ["Jaw"] = jawSeries,
                ["Teeth"] = teethSeries,
                ["Lips"] = lipsSeries
            },
            StateData = new Dictionary<string, object>()
        };

        return jawSeries;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // SMMA calculation requires full recalculation for simplicity
        // The smoothing depends on all previous values
        return false;
    }

    /// <summary>
    /// Yields one entry per input point. If there are fewer points than period, all entries are
    /// null. Otherwise the first period - 1 entries are null, entry period - 1 holds the plain
    /// mean, and later entries apply Wilder smoothing. Example with period 3 and data 10, 11, 12,
    /// 13: null, null, 11, then (11 * 2 + 13) / 3 ≈ 11.67.
    /// </summary>
    private List<double?> CalculateSMMA(List<double> data, int period)
    {
        var result = new List<double?>();

        if (data.Count < period)
        {
            for (int i = 0; i < data.Count; i++)
                result.Add(null);
            return result;
        }

        // First SMA value
        double sum = 0;
        for (int i = 0; i < period; i++)
        {
            result.Add(null);
            sum += data[i];
        }
        var smma = sum / period;
        // Replaces the last placeholder null so the first average sits at the candle that
        // completes the first window.
        result[period - 1] = smma;

        // SMMA: SMMA = (PrevSMMA * (period - 1) + Price) / period
        for (int i = period; i < data.Count; i++)
        {
            smma = (smma * (period - 1) + data[i]) / period;
            result.Add(smma);
        }

        return result;
    }
}
