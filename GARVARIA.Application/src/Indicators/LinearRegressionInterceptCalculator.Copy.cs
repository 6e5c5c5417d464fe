/*
 * Computes the intercept of a least-squares line over each trailing window of price values, giving
 * one point per candle. Calculate passes to CalculateIncremental with no prior state. That method
 * builds the price series once, fits every full window, stores the series in instance.Series under
 * "LRI" and returns a state snapshot holding that same list. previousState is never read and
 * CanCalculateIncrementally answers false, so each call recomputes everything.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Linear Regression Intercept indicator calculator.
/// Plots the y-intercept of the linear regression line over the specified period.
/// </summary>
public class LinearRegressionInterceptCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "LinearRegressionIntercept";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(List<OHLCData> ohlcData, IndicatorInstance instance, IndicatorCalculationState? previousState, out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();

        // A missing "Periods" key falls back to 14, but a value Convert.ToInt32 cannot parse
        // throws instead of defaulting.
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 14));
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";
        var sourceData = ExtractSourceData(ohlcData, source);

        var lriSeries = new List<(DateTime Time, double? Value)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Candles before the first full window get null so the output stays aligned with
            // ohlcData; with period 14, indexes 0 to 12 are null and the first value lands at 13.
            if (i < period - 1)
            {
                lriSeries.Add((ohlcData[i].Time, null));
                continue;
            }

            // x counts from 0 at the window's oldest bar, so the intercept is the fitted value at
            // that oldest bar, not at candle i.
            var (_, intercept) = CalcLinReg(sourceData, i - period + 1, i);
            lriSeries.Add((ohlcData[i].Time, intercept));
        }

        instance.Series["LRI"] = lriSeries;
        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                ["LRI"] = lriSeries
            },
            StateData = new Dictionary<string, object>()
        };

        return lriSeries;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState) => false;

    /// <summary>
    /// Least-squares fit over data[start..end] with x = 0..n-1. For values 2, 4, 6 the sums are
    /// sumX 3, sumY 12, sumXY 16 and sumX2 5, which give denom 6, slope 2 and intercept 2.
    /// </summary>
    private static (double Slope, double Intercept) CalcLinReg(List<double> data, int start, int end)
    {
        var n = end - start + 1;
        double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
        for (int x = 0; x < n; x++)
        {
            sumX += x;
            sumY += data[start + x];
            sumXY += x * data[start + x];
            sumX2 += x * x;
        }

        var denom = n * sumX2 - sumX * sumX;
        // The denominator is zero for a one-point window, which reports slope 0 and that point as
        // the intercept.
        if (denom == 0) return (0, sumY / n);

        var slope = (n * sumXY - sumX * sumY) / denom;
        var intercept = (sumY - slope * sumX) / n;
        return (slope, intercept);
    }

    /// <summary>
    /// Names are matched case-insensitively; an unrecognised name, and "Close" itself, take the
    /// Close arm.
    /// </summary>
    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source) => source.ToLower() switch
    {
        "open" => ohlcData.Select(c => c.Open).ToList(),
        "high" => ohlcData.Select(c => c.High).ToList(),
        "low" => ohlcData.Select(c => c.Low).ToList(),
        "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
        "median" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
        "weighted" => ohlcData.Select(c => (c.High + c.Low + 2 * c.Close) / 4).ToList(),
        _ => ohlcData.Select(c => c.Close).ToList()
    };
}
