/*
 * Computes a trend-versus-range ratio for each candle: the spread between the highest and lowest
 * source value in the window, divided by the total of the absolute step changes. One pass leaves
 * the first Periods entries null and computes every later value from scratch over its own window,
 * so the cost grows with candles times period. Results go to the instance's VHF series and into a
 * fresh state, but incremental reuse is always declined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class VerticalHorizontalFilterCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "VerticalHorizontalFilter";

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

        // Missing inputs default to 28 periods and the Close source, which are the same defaults
        // the definition declares.
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 28));
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var sourceData = ExtractSourceData(ohlcData, source);

        var results = new List<(DateTime time, double? value)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            if (i < period)
            {
                results.Add((ohlcData[i].Time, null));
                continue;
            }

            // Max and min cover the last Periods values, indices i-period+1..i, while the step sum
            // also reaches back to src[i-period]. For example, period 3 and sources 10, 11, 12, 13
            // at i = 3 give (13-11)/(1+1+1) ≈ 0.667.
            double maxClose = double.MinValue;
            double minClose = double.MaxValue;
            double difference = 0.0;

            for (int j = i - period + 1; j <= i; j++)
            {
                if (sourceData[j] > maxClose)
                    maxClose = sourceData[j];
                if (sourceData[j] < minClose)
                    minClose = sourceData[j];
                if (j > i - period)
                    difference += Math.Abs(sourceData[j] - sourceData[j - 1]);
            }

            // A window with no movement at all yields null rather than dividing by zero.
            results.Add((ohlcData[i].Time, difference != 0 ? (maxClose - minClose) / difference : (double?)null));
        }

        instance.Series["VHF"] = results;

        stopwatch.Stop();

        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["VHF"] = results
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    /// <summary>
    /// Always false, so every call rebuilds the full series.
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
