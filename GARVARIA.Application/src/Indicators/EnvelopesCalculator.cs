using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Domain.Models;
using System.Diagnostics;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for Envelopes indicator
/// Creates upper and lower bands at a fixed percentage above/below a moving average
/// </summary>
public class EnvelopesCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "Envelopes";

    /// <summary>
    /// Passes no previous state and discards the new one, so this is always a full calculation.
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // Fall back to full calculation
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    /// <summary>
    /// Every bar is recomputed and previousState is never read. Writes both bands to
    /// instance.Series but returns only the upper band, so the lower band is read from
    /// instance.Series["Lower"]. An empty candle list leaves LastCandleTime at its default.
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData, 
        IndicatorInstance instance, 
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();
        
        // Extract parameters
        int period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 14));
        // Deviation is a percentage: 0.1 means bands 0.1% above and below the MA.
        double deviation = Convert.ToDouble(instance.InputValues.GetValueOrDefault("Deviation", 0.1));
        string method = instance.InputValues.GetValueOrDefault("Method", "SMA")?.ToString() ?? "SMA";
        string source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        // Extract price data based on source
        List<double> sourceData = ExtractSourceData(ohlcData, source);

        // Convert method string to MAMethod enum
        MAMethod maMethod = ParseMAMethod(method);

        // Calculate moving average
        double[] maResults = new double[ohlcData.Count];
        int weightSum = 0;

        MovingAverageHelpers.CalculateMA(
            maMethod,
            ohlcData.Count,
            prevCalculated: 0,
            begin: 0,
            period: period,
            price: sourceData.ToArray(),
            buffer: maResults,
            weightSum: ref weightSum
        );

        // Calculate upper and lower bands
        var upperBand = new List<(DateTime, double?)>();
        var lowerBand = new List<(DateTime, double?)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The first period-1 bars have no value (period 14 leaves bars 0–12 empty). An MA
            // value of exactly 0 is also left as a gap.
            if (i < period - 1 || maResults[i] == 0)
            {
                upperBand.Add((ohlcData[i].Time, null));
                lowerBand.Add((ohlcData[i].Time, null));
            }
            else
            {
                double maValue = maResults[i];
                // Example: MA 200 with deviation 0.1 gives 200 × 1.001 = 200.2 upper and 200 ×
                // 0.999 = 199.8 lower.
                upperBand.Add((ohlcData[i].Time, maValue * (1 + deviation / 100.0)));
                lowerBand.Add((ohlcData[i].Time, maValue * (1 - deviation / 100.0)));
            }
        }

        // Store in instance series
        instance.Series = new Dictionary<string, List<(DateTime, double?)>>
        {
            { "Upper", upperBand },
            { "Lower", lowerBand }
        };

        stopwatch.Stop();

        // The cached lists are the same instances stored in instance.Series.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["Upper"] = upperBand,
                ["Lower"] = lowerBand
            },
            StateData = new Dictionary<string, object>
            {
                ["Period"] = period,
                ["Deviation"] = deviation,
                ["Method"] = method,
                ["Source"] = source
            }
        };

        return upperBand; // Return first output as primary
    }

    /// <summary>
    /// Returning false means the full path is always taken.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // Always use full calculation
        return false;
    }

    /// <summary>
    /// Matching ignores case, and an unknown name falls back to SMA.
    /// </summary>
    private MAMethod ParseMAMethod(string method)
    {
        return method.ToUpper() switch
        {
            "SMA" => MAMethod.SMA,
            "EMA" => MAMethod.EMA,
            "SMMA" => MAMethod.SMMA,
            "LWMA" => MAMethod.LWMA,
            _ => MAMethod.SMA
        };
    }

    /// <summary>
    /// Matching ignores case, and an unknown source falls back to Close. Example with H=12, L=8,
    /// C=11: Typical 10.33, Weighted 10.5, Median 10.
    /// </summary>
    private List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        return source.ToUpper() switch
        {
            "OPEN" => ohlcData.Select(c => c.Open).ToList(),
            "HIGH" => ohlcData.Select(c => c.High).ToList(),
            "LOW" => ohlcData.Select(c => c.Low).ToList(),
            "CLOSE" => ohlcData.Select(c => c.Close).ToList(),
            "TYPICAL" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
            "WEIGHTED" => ohlcData.Select(c => (c.High + c.Low + 2 * c.Close) / 4).ToList(),
            "MEDIAN" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList()
        };
    }
}
