/*
 * Computes Aroon Up and Aroon Down from candle highs and lows in one full pass on every call. The
 * previous state is ignored and CanCalculateIncrementally always declines. Both series go to the
 * instance and to the returned state's cache, but only Aroon Up is returned.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Aroon indicator calculator
/// Identifies trend direction and strength based on time since highest/lowest prices
/// </summary>
public class AroonCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "Aroon";

    /// <summary>
    /// Passing null and discarding the new state means instance.CalculationState is not updated by
    /// this path.
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // Backwards compatibility - delegate to CalculateIncremental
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
        var aroonUp = new List<(DateTime time, double? value)>();
        var aroonDown = new List<(DateTime time, double? value)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The window spans indices i - Periods through i, that is Periods + 1 candles, so the
            // first Periods entries are null.
            if (i < periods)
            {
                aroonUp.Add((ohlcData[i].Time, null));
                aroonDown.Add((ohlcData[i].Time, null));
            }
            else
            {
                // Find period in candle where High was highest
                var highestIndex = i;
                var lowestIndex = i;

                for (int j = i - periods; j <= i; j++)
                {
                    // Scanning oldest to newest with >= and <= lets later candles win ties, so
                    // each index is the most recent highest high or lowest low.
                    if (ohlcData[j].High >= ohlcData[highestIndex].High)
                        highestIndex = j;

                    if (ohlcData[j].Low <= ohlcData[lowestIndex].Low)
                        lowestIndex = j;
                }

                // Example with Periods 14: a highest high 3 candles ago gives (14 - 3)/14 × 100 ≈
                // 78.6. One at the current candle gives 100, and one at the window's oldest candle
                // gives 0.
                var up = ((double)(periods - (i - highestIndex)) / periods) * 100.0;
                var down = ((double)(periods - (i - lowestIndex)) / periods) * 100.0;

                aroonUp.Add((ohlcData[i].Time, up));
                aroonDown.Add((ohlcData[i].Time, down));
            }
        }

        instance.Series["AroonUp"] = aroonUp;
        instance.Series["AroonDown"] = aroonDown;
        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime time, double? value)>>
            {
                ["AroonUp"] = aroonUp,
                ["AroonDown"] = aroonDown
            },
            StateData = new Dictionary<string, object>()
        };

        // AroonDown reaches callers only through instance.Series and the state's cache.
        return aroonUp;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // Aroon requires looking back from current position, needs full recalculation
        return false;
    }
}
