using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using System.Diagnostics;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for Positive Volume Index indicator
/// Shows price changes on days with increased volume, useful for tracking crowd behavior
/// </summary>
public class PositiveVolumeIndexCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "PositiveVolumeIndex";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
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

        var sourceStr = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var sourceData = ExtractSourceData(ohlcData, sourceStr);
        var results = new List<(DateTime Time, double? Value)>();

        // Start with base value of 1000
        double pvi = 1000.0;
        // The first point is always the base 1000; empty input gives no points.
        if (ohlcData.Count > 0)
            results.Add((ohlcData[0].Time, pvi));

        // PVI only changes when volume increases
        for (int i = 1; i < ohlcData.Count; i++)
        {
            // If volume increased, calculate PVI change
            if (ohlcData[i].Volume > ohlcData[i - 1].Volume)
            {
                // PVI_today = PVI_yesterday + ((Price_today - Price_yesterday) / Price_yesterday) * PVI_yesterday
                if (sourceData[i - 1] != 0)
                {
                    // This is the same as multiplying by price_today / price_yesterday, so the
                    // changes compound from bar to bar.
                    pvi = pvi + ((sourceData[i] - sourceData[i - 1]) / sourceData[i - 1]) * pvi;
                }
            }

            results.Add((ohlcData[i].Time, pvi));
        }

        // Store in instance
        instance.Series["PVI"] = results;

        stopwatch.Stop();

        // Create new state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                { "PVI", results }
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // Always false, because the running index depends on every earlier bar starting from the
        // base value.
        return false;
    }

    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + 2.0 * c.Close) / 4.0).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList()
        };
    }
}
