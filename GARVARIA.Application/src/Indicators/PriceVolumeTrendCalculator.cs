/*
 * Builds a running price-volume total in which each candle adds its volume multiplied by the
 * fractional change of the chosen price source since the previous candle. Calculate calls
 * CalculateIncremental without prior state. That method extracts the source prices, accumulates
 * the total, stores the series on the instance as "PVT" and returns it. Nothing is carried between
 * calls, so each run starts again from zero over the full candle list.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class PriceVolumeTrendCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "PriceVolumeTrend";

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
        var sourceType = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";
        var sourceData = ExtractSourceData(ohlcData, sourceType);

        var results = new List<(DateTime, double?)>();
        var pvt = 0.0;

        // The first candle has no prior value, so the running total starts at zero; an empty
        // candle list gives no values.
        if (ohlcData.Count > 0)
            results.Add((ohlcData[0].Time, pvt));

        for (int i = 1; i < ohlcData.Count; i++)
        {
            // A zero previous price leaves the total unchanged for that candle, but the candle is
            // still recorded. The output therefore has exactly one entry per candle.
            if (sourceData[i - 1] != 0)
            {
                // Example: a previous close of 100, a close of 110 and a volume of 500 add 500 *
                // 10 / 100 = 50 to the total.
                pvt += ohlcData[i].Volume * (sourceData[i] - sourceData[i - 1]) / sourceData[i - 1];
            }
            results.Add((ohlcData[i].Time, pvt));
        }

        // The same list object is stored on the instance and in the returned state's cache.
        instance.Series["PVT"] = results;
        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                { "PVT", results }
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    /// <summary>
    /// This is always false, and CalculateIncremental ignores previousState, so every update is a
    /// full recomputation.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState) => false;

    /// <summary>
    /// This matches the rate-of-change calculator's mapping: names are matched without regard to
    /// case, unknown names give closing prices, and Median averages High and Low.
    /// </summary>
    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + 2 * c.Close) / 4).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList(),
        };
    }
}
