/*
 * Computes an adaptive moving average of a chosen price source, whose smoothing weight grows when
 * price moves in a straight line across the lookback window. The source series is extracted once,
 * and then a single pass produces one value per candle. The first Periods entries are null, the
 * next one is seeded with the raw source value, and each later one blends the source into the
 * previous average. The list is written to the instance's VMA series and returned inside a fresh
 * state, but that state is never reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class VariableMovingAverageCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "VariableMovingAverage";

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
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Missing inputs fall back to 14 periods and the Close source.
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 14));
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var sourceData = ExtractSourceData(ohlcData, source);
        // After squaring below, alpha runs from (2/31)² ≈ 0.0042 when the efficiency ratio is 0 up
        // to (2/3)² ≈ 0.444 when it is 1.
        const double fastSC = 2.0 / 3.0;
        const double slowSC = 2.0 / 31.0;

        var results = new List<(DateTime time, double? value)>();
        double? smoothed = null;

        for (int i = 0; i < ohlcData.Count; i++)
        {
            if (i < period)
            {
                results.Add((ohlcData[i].Time, null));
                continue;
            }

            // Efficiency ratio is the net move across the window divided by the sum of the step
            // moves, so it lies in 0..1. For example, sources 10, 11, 12, 13 with period 3 give,
            // at i = 3, 3/(1+1+1) = 1. A flat window gives 0 through the guard below.
            double numerator = Math.Abs(sourceData[i] - sourceData[i - period]);
            double denominatorSum = 0.0;

            for (int j = i - period + 1; j <= i; j++)
            {
                denominatorSum += Math.Abs(sourceData[j] - sourceData[j - 1]);
            }

            double er = denominatorSum == 0.0 ? 0.0 : numerator / denominatorSum;
            double alpha = (er * (fastSC - slowSC) + slowSC);
            alpha = alpha * alpha;

            // The first computed index (i == period) takes the source value unchanged, so alpha
            // only matters from the next candle on.
            if (smoothed == null)
            {
                // Match MQL4 seed: VMA[period] = ValueIndicator[period]
                smoothed = sourceData[i];
            }
            else
            {
                smoothed = (alpha * sourceData[i]) + ((1.0 - alpha) * smoothed.Value);
            }

            results.Add((ohlcData[i].Time, smoothed));
        }

        instance.Series["VMA"] = results;

        stopwatch.Stop();

        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["VMA"] = results
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    /// <summary>
    /// Always false, so previousState is ignored and every call recomputes the whole history.
    /// </summary>
    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData,
        IndicatorCalculationState? previousState)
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
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + c.Close + c.Close) / 4).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList()
        };
    }
}
