/*
 * Builds the Accumulative Swing Index by running SwingIndexCalculator over the candles and summing
 * its values into a running total, stored under "ASI" in the instance's series and in the returned
 * state.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Running sum of the Swing Index.
/// </summary>
public class AccumulativeSwingIndexCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "AccumulativeSwingIndex";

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

        // The Swing Index calculation gets a new instance that shares only this one's inputs.
        var swingIndex = new SwingIndexCalculator().Calculate(ohlcData, new IndicatorInstance { InputValues = instance.InputValues });

        var results = new List<(DateTime Time, double? Value)>();
        double? asi = null;
        foreach (var (time, si) in swingIndex)
        {
            // A null Swing Index value leaves the total as it was and repeats it, and output stays
            // null until the first non-null value; for example, SI null, 3, null, -1 gives null,
            // 3, 3, 2.
            if (si.HasValue) asi = (asi ?? 0) + si.Value;
            results.Add((time, asi));
        }

        instance.Series["ASI"] = results;

        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["ASI"] = results
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // Always false, so each update rebuilds the sum from the first candle.
        return false;
    }
}
