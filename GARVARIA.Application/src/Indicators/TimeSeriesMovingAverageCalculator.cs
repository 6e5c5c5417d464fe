/*
 * Computes a rolling least-squares regression endpoint over a chosen price source, as one
 * implementation of IIndicatorCalculatorEnhanced. CalculateIncremental does all the work. It reads
 * Periods and Source from the instance inputs and turns the candles into a list of doubles with
 * ExtractSourceData. For each bar it then fits a line with CalcLinReg over the trailing window and
 * takes that line's value at the window's last point. The one resulting list is written to
 * instance.Series, returned, and stored in the new state's CachedResults. No previous state is
 * ever used, so every call recomputes the whole series.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class TimeSeriesMovingAverageCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "TimeSeriesMovingAverage";

    /// <summary>
    /// Passes no prior state and discards the new one, so both entry points produce the same
    /// series.
    /// </summary>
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
        var sw = Stopwatch.StartNew();

        // The "Periods" key falls back to 14, and Convert.ToInt32 accepts a boxed integer, a
        // double or a numeric string. A Source entry that exists but is null also ends up as
        // "Close" through the ?. and ?? chain.
        var periodCount = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 14));
        // Unrecognized sources fall through to Close inside ExtractSourceData.
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        // Extract price data based on source
        var data = ExtractSourceData(ohlcData, source);

        var tsmaSeries = new List<(DateTime Time, double? Value)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The first periodCount − 1 bars lack a full window and get null, which keeps the
            // output index-aligned with ohlcData. With 14 periods, indices 0–12 are null and index
            // 13 holds the first value.
            if (i < periodCount - 1)
            {
                tsmaSeries.Add((ohlcData[i].Time, null));
                continue;
            }

            // Linear regression over the period ending at index i
            int start = i - periodCount + 1;
            // Each bar refits over its whole window from scratch, so the total cost is about
            // ohlcData.Count × periodCount additions.
            var (slope, intercept) = CalcLinReg(data, start, i);

            // TSMA = endpoint of regression line = intercept + slope * (period - 1)
            var tsmaValue = intercept + slope * (periodCount - 1);

            tsmaSeries.Add((ohlcData[i].Time, tsmaValue));
        }

        // This assignment replaces any earlier TSMA list, and the same list object is returned and
        // put in CachedResults.
        instance.Series["TSMA"] = tsmaSeries;

        sw.Stop();
        // The state holds only the candle count and the last candle time. LastCandleTime is
        // default(DateTime) for empty input, and StateData stays empty because nothing is carried
        // between calls.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["TSMA"] = tsmaSeries
            },
            StateData = new Dictionary<string, object>()
        };

        return tsmaSeries;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // This always returns false, so each calculation starts again from the first candle.
        return false;
    }

    /// <summary>
    /// Fits data[start..end] against x = 0..n−1, so the intercept is the fitted value at the
    /// window's first bar. For example, values 1, 2, 4 give sumX 3, sumY 7, sumXY 10, sumX2 5 and
    /// denom 6. That yields slope 1.5 and intercept ≈ 0.833, so the endpoint at x = 2 is ≈ 3.833.
    /// </summary>
    private static (double slope, double intercept) CalcLinReg(List<double> data, int start, int end)
    {
        int n = end - start + 1;
        double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;

        for (int i = 0; i < n; i++)
        {
            double x = i;
            double y = data[start + i];
            sumX += x;
            sumY += y;
            sumXY += x * y;
            sumX2 += x * x;
        }

        double denom = n * sumX2 - sumX * sumX;
        // With x = 0..n−1 the denominator equals n²(n²−1)/12, which is zero only for a one-point
        // window. That case returns a flat line at the mean, so a period of 1 reproduces each
        // bar's own price.
        if (denom == 0) return (0, sumY / n);

        double slope = (n * sumXY - sumX * sumY) / denom;
        double intercept = (sumY - slope * sumX) / n;

        return (slope, intercept);
    }

    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        // Matching ignores case through ToLower. For High 12, Low 6 and Close 11, typical is ≈
        // 9.667, median is 9, and weighted is (12 + 6 + 22) / 4 = 10.
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + 2.0 * c.Close) / 4.0).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList()
        };
    }
}
