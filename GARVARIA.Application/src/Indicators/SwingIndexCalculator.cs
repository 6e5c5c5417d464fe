using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Computes the Swing Index from each candle and its predecessor.
/// </summary>
public class SwingIndexCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "SwingIndex";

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

        // The fallback 0.5 matches the definition's default. A value of 0 yields a 0 series
        // instead of a division by zero.
        double limitMoveValue = Convert.ToDouble(instance.InputValues.GetValueOrDefault("LimitMoveValue", 0.5));

        var results = new List<(DateTime Time, double? Value)>();

        // First candle has no previous candle, so SI is undefined
        if (ohlcData.Count > 0)
            results.Add((ohlcData[0].Time, null));

        for (int i = 1; i < ohlcData.Count; i++)
        {
            var current = ohlcData[i];
            var previous = ohlcData[i - 1];

            // Calculate True Range (TR)
            double hcRange = Math.Abs(current.High - previous.Close);
            double lcRange = Math.Abs(current.Low - previous.Close);
            double hlRange = Math.Abs(current.High - current.Low);

            // K is the larger of the high's and the low's distance from the previous close.
            double k = Math.Max(hcRange, lcRange);

            double r;

            // Select the correct range value for R calculation
            if (hcRange >= lcRange && hcRange >= hlRange)
            {
                r = hcRange - 0.5 * lcRange + 0.25 * Math.Abs(previous.Close - previous.Open);
            }
            else if (lcRange >= hcRange && lcRange >= hlRange)
            {
                r = lcRange - 0.5 * hcRange + 0.25 * Math.Abs(previous.Close - previous.Open);
            }
            else
            {
                r = hlRange + 0.25 * Math.Abs(previous.Close - previous.Open);
            }

            // A zero R only happens when the candle, the previous open and the previous close are
            // all one price.
            if (r == 0 || limitMoveValue == 0)
            {
                results.Add((current.Time, 0));
            }
            else
            {
                // Worked example: closes 10 then 11, with the current open 10.5 and the previous
                // open 10, give a numerator of 1+0.25+0 = 1.25.
                double si = 50.0 * 
                    (current.Close - previous.Close + 0.5 * (current.Close - current.Open) + 0.25 * (previous.Close - previous.Open)) / r * k / limitMoveValue;

                results.Add((current.Time, si));
            }
        }

        // The same list is stored in CachedResults, so both references point to one object.
        instance.Series["SI"] = results;

        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["SI"] = results
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // Always false, so every call recomputes the whole series.
        return false;
    }
}
