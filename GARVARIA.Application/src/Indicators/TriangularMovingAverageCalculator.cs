/*
 * Computes a triangular moving average as a simple average of simple averages, as one
 * implementation of IIndicatorCalculatorEnhanced. CalculateIncremental reads Periods and Source
 * and extracts the prices. It then fills an inner-average array, which stays null until the first
 * full window, and averages outerPeriod consecutive inner values for each bar. The output is
 * index-aligned with the candles, with nulls during warm-up. It is written to instance.Series,
 * returned and cached in the new state, and no previous state is used.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class TriangularMovingAverageCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "TriangularMovingAverage";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // Passes no prior state and discards the new one, so both entry points produce the same
        // series.
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var sw = Stopwatch.StartNew();

        // "Periods" falls back to 14, and Convert.ToInt32 accepts a boxed number or a numeric
        // string.
        var periodCount = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 14));
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        // Extract price data based on source
        var data = ExtractSourceData(ohlcData, source);

        // Triangular = SMA of SMA
        // Inner SMA period = ceil(periods / 2)
        // Outer SMA period = floor(periods / 2) + 1
        int innerPeriod = (int)Math.Ceiling(periodCount / 2.0);
        // Inner plus outer minus one always equals periodCount, so the combined span matches the
        // requested period. For example, 14 gives inner 7 and outer 8, and 5 gives inner 3 and
        // outer 3.
        int outerPeriod = (int)Math.Floor(periodCount / 2.0) + 1;

        // Calculate inner SMA
        var innerSma = new double?[ohlcData.Count];
        // Entries before innerPeriod − 1 keep the array's default null, which marks bars without a
        // full inner window. Each window is summed from scratch.
        for (int i = innerPeriod - 1; i < ohlcData.Count; i++)
        {
            double sum = 0;
            for (int j = i - innerPeriod + 1; j <= i; j++)
            {
                sum += data[j];
            }
            innerSma[i] = sum / innerPeriod;
        }

        // Calculate outer SMA from inner SMA values
        var tmaSeries = new List<(DateTime Time, double? Value)>();

        // The first test short-circuits, so innerSma is indexed only when i − outerPeriod + 1 ≥
        // innerPeriod − 1, never at a negative index. The first value appears at index periodCount
        // − 1, which is 13 for 14 periods.
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Need enough inner SMA values for the outer SMA window
            if (i < innerPeriod + outerPeriod - 2 || innerSma[i - outerPeriod + 1] == null)
            {
                tmaSeries.Add((ohlcData[i].Time, null));
                continue;
            }

            // Averaging the inner averages weights the prices triangularly. For example, with 4
            // periods (inner 2, outer 3) and prices 1, 2, 3, 4, the inner values 1.5, 2.5 and 3.5
            // average to 2.5. That is the same as weights 1, 2, 2, 1 divided by 6.
            double sum = 0;
            bool hasNull = false;
            for (int j = i - outerPeriod + 1; j <= i; j++)
            {
                if (innerSma[j] == null)
                {
                    hasNull = true;
                    break;
                }
                sum += innerSma[j]!.Value;
            }

            tmaSeries.Add((ohlcData[i].Time, hasNull ? null : sum / outerPeriod));
        }

        // This replaces any earlier TMA list, and the same object is returned and cached.
        instance.Series["TMA"] = tmaSeries;

        sw.Stop();
        // Records only the count and last candle time; StateData holds nothing.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["TMA"] = tmaSeries
            },
            StateData = new Dictionary<string, object>()
        };

        return tmaSeries;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // This always returns false, so every call recomputes the whole series.
        return false;
    }

    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        // Matching ignores case, and unknown names yield Close. The integer 2 in the weighted
        // formula is promoted to double because c.Close is a double.
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + 2 * c.Close) / 4.0).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList()
        };
    }
}
