/*
 * Computes a Performance Index series, expressing each candle's chosen price as a percentage
 * change from the first candle's price. Calculate delegates to CalculateIncremental with no prior
 * state. That method extracts the price series, builds one point per candle, writes the list into
 * the instance's "PI" series and returns it along with a state snapshot. CanCalculateIncrementally
 * returns false, so every call recomputes the whole series.
 */
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using System.Diagnostics;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for Performance Index indicator
/// PI = ((Price - First Price) / First Price) * 100
/// </summary>
public class PerformanceIndexCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "PerformanceIndex";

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

        // A missing or null Source value falls back to "Close".
        var sourceStr = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var sourceData = ExtractSourceData(ohlcData, sourceStr);
        var results = new List<(DateTime Time, double? Value)>();

        // Get first price as baseline
        double firstPrice = sourceData.Count > 0 && sourceData[0] != 0 ? sourceData[0] : 1.0;

        for (int i = 0; i < ohlcData.Count; i++)
        {
            double currentPrice = sourceData[i];
            // Example: a first price of 50 and a current price of 55 give (55 - 50) / 50 * 100 =
            // 10, and the first point is always 0. When the first price is 0, the baseline becomes
            // 1.0, so a price of 3 reads 200.
            double performanceIndex = ((currentPrice - firstPrice) / firstPrice) * 100.0;

            results.Add((ohlcData[i].Time, performanceIndex));
        }

        // Store in instance
        instance.Series["PI"] = results;

        stopwatch.Stop();

        // Create new state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                { "PI", results }
            },
            StateData = new Dictionary<string, object>()
        };

        // The same list object is stored in the instance's series, cached in the new state and
        // returned.
        return results;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        return false;
    }

    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        // Matching ignores case through ToLower. Any unrecognized name, "close" included, falls
        // back to the close price.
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
