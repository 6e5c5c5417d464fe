/*
 * Expresses each candle's chosen price as a percentage of the first candle's price in the same
 * list, so the first value is 100 and later values show the change since then. Calculate delegates
 * to CalculateIncremental, which recomputes every candle, writes the series under "CRS" and
 * returns a state holding the same list. No other series enters the calculation.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class ComparativeRelativeStrengthCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "ComparativeRelativeStrength";

    public List<(DateTime Time, double? Value)> Calculate(
        List<OHLCData> ohlcData,
        IndicatorInstance instance)
    {
        // The state is discarded, but instance.Series is still written inside
        // CalculateIncremental.
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var sw = Stopwatch.StartNew();

        // A missing or null Source falls back to Close.
        string source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var sourceData = ExtractSourceData(ohlcData, source);
        var result = new List<(DateTime Time, double? Value)>();

        // An empty list or a zero first price uses 1.0 as the base, so there is no division by
        // zero. With a zero first price, the outputs become the raw prices times 100.
        double baseValue = sourceData.Count > 0 && sourceData[0] != 0 ? sourceData[0] : 1.0;

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Example: a first close of 50 and a current close of 60 give 60 / 50 * 100 = 120.
            // There is no warm-up, so no entry is null.
            double rs = (sourceData[i] / baseValue) * 100.0;
            result.Add((ohlcData[i].Time, rs));
        }

        // The key matches the output Name declared in ComparativeRelativeStrengthDefinition.
        instance.Series["CRS"] = result;

        sw.Stop();
        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["CRS"] = result
            },
            StateData = new Dictionary<string, object>()
        };

        return result;
    }

    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData,
        IndicatorCalculationState previousState)
    {
        // Always false, so each call recomputes every value from the first candle.
        return false;
    }

    /// <summary>
    /// Uses the same mapping as the Chande calculator: names are matched case-insensitively, and
    /// Close is used for anything unrecognized.
    /// </summary>
    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + c.Close + c.Close) / 4.0).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList(),
        };
    }
}
