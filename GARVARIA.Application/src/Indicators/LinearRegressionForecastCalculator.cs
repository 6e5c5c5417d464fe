/*
 * Fits a least-squares line to each trailing window of Periods source values and reports where
 * that line lands one step past the window's last bar. Source values come from ExtractSourceData,
 * and CalcLinReg refits every window from scratch. The series is stored under "LRF", copied into a
 * new state and returned; earlier state is ignored.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class LinearRegressionForecastCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "LinearRegressionForecast";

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
        // A missing or null Source falls back to Close, as does any name the switch in
        // ExtractSourceData does not know.
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var data = ExtractSourceData(ohlcData, source);

        var results = new List<(DateTime Time, double? Value)>();
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // With fewer than Periods bars so far the value is null, so the first value appears at
            // index Periods − 1 (13 by default).
            if (i < periods - 1)
                results.Add((ohlcData[i].Time, null));
            else
            {
                var (slope, intercept) = CalcLinReg(data, i - periods + 1, i);
                // x runs 0..Periods−1 inside the window, so x = Periods is the next bar. Example:
                // closes 1, 2, 3 with Periods 3 give slope 1, intercept 1 and forecast 1 + 1·3 =
                // 4.
                var forecast = intercept + slope * periods;
                results.Add((ohlcData[i].Time, forecast));
            }
        }

        instance.Series["LRF"] = results;

        stopwatch.Stop();
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["LRF"] = results },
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
        // For x = 0..n−1 the denominator equals n²(n²−1)/12, e.g. 3185 for n = 14. It is zero only
        // for n = 1, where the single value becomes the intercept with a flat slope.
        var denom = n * sumX2 - sumX * sumX;
        if (denom == 0) return (0, sumY / n);
        var slope = (n * sumXY - sumX * sumY) / denom;
        var intercept = (sumY - slope * sumX) / n;
        return (slope, intercept);
    }

    /// <summary>
    /// Matching ignores case; Weighted counts the close twice, (H + L + 2C)/4.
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
