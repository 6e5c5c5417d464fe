/*
 * Measures how closely each trailing window of price values follows its own least-squares line, as
 * R² = 1 - SS_res/SS_tot clamped to at least 0. For every full window it copies the values and
 * takes their mean. It then fits a line with CalcLinReg and sums squared deviations from the mean
 * and from the fitted line. The series goes to instance.Series under "R2" and into the returned
 * state; previousState is unused and CanCalculateIncrementally answers false, so every call starts
 * over.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Linear Regression R-Squared indicator calculator.
/// Measures how well the price series fits a linear trend (0 = no fit, 1 = perfect fit).
/// </summary>
public class LinearRegressionRSquaredCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "LinearRegressionRSquared";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(List<OHLCData> ohlcData, IndicatorInstance instance, IndicatorCalculationState? previousState, out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();

        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 14));
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";
        var sourceData = ExtractSourceData(ohlcData, source);

        var r2Series = new List<(DateTime Time, double? Value)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            if (i < period - 1)
            {
                r2Series.Add((ohlcData[i].Time, null));
                continue;
            }

            // The copy starts at the same index CalcLinReg uses, so window[p] lines up with x = p
            // in the fit.
            var window = sourceData.GetRange(i - period + 1, period);
            var mean = window.Average();

            var (slope, intercept) = CalcLinReg(sourceData, i - period + 1, i);

            // R² = 1 - (SS_res / SS_tot)
            double ssTot = 0, ssRes = 0;
            for (int p = 0; p < window.Count; p++)
            {
                ssTot += (window[p] - mean) * (window[p] - mean);
                // Example with window 1, 2, 4: slope 1.5 and intercept 0.833 give fitted values
                // 0.833, 2.333 and 3.833. That makes SS_res 0.167 and SS_tot 4.667, so R² is about
                // 0.964.
                var predicted = intercept + slope * p;
                ssRes += (window[p] - predicted) * (window[p] - predicted);
            }

            // A window of identical values has SS_tot 0 and is reported as 0 instead of dividing
            // by zero.
            var r2 = ssTot == 0 ? 0 : 1.0 - (ssRes / ssTot);
            // Because the fit includes an intercept, SS_res cannot exceed SS_tot, so a negative
            // value can only come from rounding; the clamp keeps output within 0 to 1.
            r2Series.Add((ohlcData[i].Time, Math.Max(0, r2)));
        }

        instance.Series["R2"] = r2Series;
        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                ["R2"] = r2Series
            },
            StateData = new Dictionary<string, object>()
        };

        return r2Series;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState) => false;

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
        // A one-point window has denominator zero and returns slope 0 with the point itself as
        // intercept.
        if (denom == 0) return (0, sumY / n);

        var slope = (n * sumXY - sumX * sumY) / denom;
        var intercept = (sumY - slope * sumX) / n;
        return (slope, intercept);
    }

    /// <summary>
    /// Matching is case-insensitive and unknown names use Close. Weighted counts Close twice, so H
    /// 12, L 6, C 12 gives 10.5.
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
