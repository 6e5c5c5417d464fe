/*
 * Computes the Price Oscillator, the short exponential moving average of a chosen price minus the
 * long one, with one value per candle. Calculate forwards to CalculateIncremental without prior
 * state. That method reads ShortCycle, LongCycle and Source from the instance inputs, builds both
 * averages in one pass and masks the warm-up bars with null. It then stores the list under the
 * "PO" series and returns it along with a state snapshot. CanCalculateIncrementally returns false,
 * so each run recomputes from the first candle.
 */
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using System.Diagnostics;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for Price Oscillator indicator
/// Shows difference between two moving averages (short - long)
/// </summary>
public class PriceOscillatorCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "PriceOscillator";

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

        // Missing cycle values default to 10 and 35, matching the definition. Convert.ToInt32 also
        // accepts boxed numeric values such as a double.
        var shortCycle = Convert.ToInt32(instance.InputValues.GetValueOrDefault("ShortCycle", 10));
        var longCycle = Convert.ToInt32(instance.InputValues.GetValueOrDefault("LongCycle", 35));
        var sourceStr = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var sourceData = ExtractSourceData(ohlcData, sourceStr);

        // Calculate EMAs
        double multiplierShort = 2.0 / (shortCycle + 1);
        // The smoothing factor is 2 / (n + 1). The defaults give about 0.1818 for a cycle of 10
        // and about 0.0556 for 35.
        double multiplierLong = 2.0 / (longCycle + 1);

        var emaShort = new double[ohlcData.Count];
        var emaLong = new double[ohlcData.Count];

        // Initialize
        if (ohlcData.Count > 0)
            emaShort[0] = emaLong[0] = sourceData[0];

        // Both averages are seeded with the first price rather than a simple average, so each
        // later value blends the current price with the previous average.
        for (int i = 1; i < ohlcData.Count; i++)
        {
            emaShort[i] = (sourceData[i] * multiplierShort) + (emaShort[i - 1] * (1 - multiplierShort));
            emaLong[i] = (sourceData[i] * multiplierLong) + (emaLong[i - 1] * (1 - multiplierLong));
        }

        // Calculate PO = EMA_Short - EMA_Long
        var results = new List<(DateTime Time, double? Value)>();
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Warm-up depends only on LongCycle. With 35, indices 0 through 33 are null and index
            // 34 holds the first value. A LongCycle of 1 or less leaves no null points.
            if (i < longCycle - 1)
            {
                results.Add((ohlcData[i].Time, null));
            }
            else
            {
                double po = emaShort[i] - emaLong[i];
                results.Add((ohlcData[i].Time, po));
            }
        }

        // Store in instance
        instance.Series["PO"] = results;

        stopwatch.Stop();

        // Create new state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                { "PO", results }
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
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
