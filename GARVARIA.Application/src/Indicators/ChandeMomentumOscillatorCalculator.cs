/*
 * Computes the Chande Momentum Oscillator over a chosen price source. For each candle from index
 * period on, the up moves and the down moves among the last period price changes are summed
 * separately and turned into a score from -100 to +100. Calculate delegates to
 * CalculateIncremental, which always recomputes every candle, stores the series under "CMO" and
 * returns a state holding the same list.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class ChandeMomentumOscillatorCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "ChandeMomentumOscillator";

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

        int period = Convert.ToInt32(
            instance.InputValues.GetValueOrDefault("Periods", 14));
        // A missing or null Source falls back to Close.
        string source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var data = ExtractSourceData(ohlcData, source);
        var result = new List<(DateTime Time, double? Value)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Index period is the first that has period earlier differences, because the window
            // reaches back to data[i - period].
            if (i < period)
            {
                result.Add((ohlcData[i].Time, null));
                continue;
            }

            double sumUp = 0, sumDown = 0;
            // The whole window is rescanned for each candle, so the cost grows with candle count
            // times period.
            for (int j = i - period + 1; j <= i; j++)
            {
                double diff = data[j] - data[j - 1];
                if (diff > 0) sumUp += diff;
                else sumDown += Math.Abs(diff);
            }
            // Example with period 3 and changes +2, -1, +1: sumUp is 3 and sumDown is 1, so the
            // result is 100 * 2 / 4 = 50. A flat window gives 0 instead of a division by zero.
            double cmo = (sumUp + sumDown) == 0 ? 0.0 : 100.0 * (sumUp - sumDown) / (sumUp + sumDown);
            result.Add((ohlcData[i].Time, cmo));
        }

        instance.Series["CMO"] = result;

        sw.Stop();
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["CMO"] = result
            },
            StateData = new Dictionary<string, object>()
        };

        return result;
    }

    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData,
        IndicatorCalculationState previousState)
    {
        return false;
    }

    /// <summary>
    /// Source names are matched case-insensitively, and any unrecognized name falls through to
    /// closing prices. "Weighted" counts Close twice.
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
