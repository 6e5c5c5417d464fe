/*
 * Reports the slope of a least-squares line over each trailing window of price values, in price
 * units per bar, one point per candle. Calculate passes to CalculateIncremental with no prior
 * state. That method extracts the price series, fits each full window and keeps only the slope. It
 * stores the series in instance.Series under "LRS" and in the returned state; previousState is
 * unused and CanCalculateIncrementally answers false, so each call recomputes all windows.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Linear Regression Slope indicator calculator.
/// Plots the slope of the linear regression line over the specified period.
/// Positive values indicate uptrend, negative values indicate downtrend.
/// </summary>
public class LinearRegressionSlopeCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "LinearRegressionSlope";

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

        var lrsSeries = new List<(DateTime Time, double? Value)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The first period-1 candles get null to keep the output aligned index for index with
            // ohlcData.
            if (i < period - 1)
            {
                lrsSeries.Add((ohlcData[i].Time, null));
                continue;
            }

            // The sign follows the fitted direction: closes 10, 12, 14 over a 3-bar window give
            // slope 2, and the reverse order gives -2.
            var (slope, _) = CalcLinReg(sourceData, i - period + 1, i);
            lrsSeries.Add((ohlcData[i].Time, slope));
        }

        instance.Series["LRS"] = lrsSeries;
        stopwatch.Stop();

        // An empty input yields an empty series, with LastCandleTime left at default(DateTime).
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                ["LRS"] = lrsSeries
            },
            StateData = new Dictionary<string, object>()
        };

        return lrsSeries;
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
        // Only a one-point window makes the denominator zero, and that case returns slope 0.
        if (denom == 0) return (0, sumY / n);

        // This is the closed form of least squares: slope = (n·Σxy - Σx·Σy) / (n·Σx² - (Σx)²).
        var slope = (n * sumXY - sumX * sumY) / denom;
        var intercept = (sumY - slope * sumX) / n;
        return (slope, intercept);
    }

    /// <summary>
    /// Names are matched case-insensitively; arm order does not matter since the names are
    /// distinct, and anything unrecognised uses Close.
    /// </summary>
    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source) => source.ToLower() switch
    {
        "open" => ohlcData.Select(c => c.Open).ToList(),
        "high" => ohlcData.Select(c => c.High).ToList(),
        "low" => ohlcData.Select(c => c.Low).ToList(),
        "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
        "weighted" => ohlcData.Select(c => (c.High + c.Low + 2 * c.Close) / 4).ToList(),
        "median" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
        _ => ohlcData.Select(c => c.Close).ToList()
    };
}
