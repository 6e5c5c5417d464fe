/*
 * Computes a percentage rate of change for each candle by comparing the chosen price source with
 * the same source a fixed number of candles earlier. Calculate calls CalculateIncremental with no
 * prior state. CalculateIncremental reads the Periods and Source inputs, builds the price list
 * through ExtractSourceData, stores the series on the instance under "ROC" and returns it. Every
 * call recomputes the whole history, because CanCalculateIncrementally reports false.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class PriceRocCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "PriceROC";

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
        // Periods falls back to 12 when the instance has no value, the same default the definition
        // declares.
        var periods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 12));
        var sourceType = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";
        var sourceData = ExtractSourceData(ohlcData, sourceType);

        var results = new List<(DateTime, double?)>();
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The first Periods candles have no candle that far back, so they get null, which
            // keeps one output entry per input candle.
            if (i < periods)
            {
                results.Add((ohlcData[i].Time, null));
                continue;
            }

            // Example with Periods 2 and closes 50, 52, 55: the third value is (55 - 50) / 50 *
            // 100 = 10. An earlier price of zero yields null instead of a division by zero.
            var previousValue = sourceData[i - periods];
            results.Add((ohlcData[i].Time, previousValue != 0
                ? ((sourceData[i] - previousValue) / previousValue) * 100
                : default(double?)));
        }

        // The same list object goes onto the instance here and into the returned state's cache
        // below.
        instance.Series["ROC"] = results;
        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                { "ROC", results }
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState) => false;

    /// <summary>
    /// Name matching ignores case, and any unrecognised name falls through to closing prices. The
    /// derived sources are per-candle averages; for example, Typical with High 12, Low 8 and Close
    /// 10 is 30 / 3 = 10.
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
