/*
 * Reports, for each trailing window of Periods source values, the intercept of its least-squares
 * line. That is the fitted value at the window's oldest bar (x = 0) rather than at the newest. It
 * follows the same path as the forecast calculator: extract the source series, refit every window
 * from scratch, store the result under "LRI", copy it into a fresh state and return it. Earlier
 * state is ignored.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class LinearRegressionInterceptCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "LinearRegressionIntercept";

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
        var periods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 14));
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var data = ExtractSourceData(ohlcData, source);

        var results = new List<(DateTime Time, double? Value)>();
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The first Periods − 1 bars get null. With Periods 1 every bar gets its own value,
            // since a one-point window has a zero denominator and CalcLinReg returns that point as
            // the intercept.
            if (i < periods - 1)
                results.Add((ohlcData[i].Time, null));
            else
            {
                // The slope is discarded. Example: values 1, 2, 3 with Periods 3 fit slope 1 and
                // intercept (6 − 1·3)/3 = 1, the start of the line, while the forecast calculator
                // reports 4 for the same window.
                var (_, intercept) = CalcLinReg(data, i - periods + 1, i);
                results.Add((ohlcData[i].Time, intercept));
            }
        }

        // The same list is stored here, cached in the state and returned.
        instance.Series["LRI"] = results;

        stopwatch.Stop();
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["LRI"] = results },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState) => false;

    private static (double slope, double intercept) CalcLinReg(List<double> data, int start, int end)
    {
        int n = end - start + 1;
        double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
        for (int i = 0; i < n; i++)
        {
            sumX += i;
            sumY += data[start + i];
            sumXY += i * data[start + i];
            sumX2 += i * i;
        }
        // Same sums and zero-denominator rule as the forecast calculator; x is the offset inside
        // the window, not the bar index.
        var denom = n * sumX2 - sumX * sumX;
        if (denom == 0) return (0, sumY / n);
        var slope = (n * sumXY - sumX * sumY) / denom;
        return (slope, (sumY - slope * sumX) / n);
    }

    /// <summary>
    /// Any source name the switch does not know, case aside, falls back to Close.
    /// </summary>
    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source) =>
        source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + c.Close + c.Close) / 4.0).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList()
        };
}
