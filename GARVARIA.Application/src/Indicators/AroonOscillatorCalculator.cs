/*
 * Computes Aroon Up minus Aroon Down per candle, using the same window search as AroonCalculator
 * but without keeping the two lines, and recomputes every candle on each call. The result goes to
 * instance.Series["AroonOscillator"], to the returned state's cache and to the caller. The
 * previous state is never read.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Aroon Oscillator indicator calculator
/// Oscillator = Aroon Up - Aroon Down
/// Positive values indicate uptrend, negative values indicate downtrend
/// </summary>
public class AroonOscillatorCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "AroonOscillator";

    /// <summary>
    /// With a null state and the new state discarded, instance.CalculationState is left unchanged.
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
        var oscillator = new List<(DateTime time, double? value)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The window needs Periods + 1 candles, so the first Periods entries are null.
            if (i < periods)
            {
                oscillator.Add((ohlcData[i].Time, null));
            }
            else
            {
                // Find period in candle where High was highest
                var highestIndex = i;
                var lowestIndex = i;

                for (int j = i - periods; j <= i; j++)
                {
                    // Later candles win ties, so the most recent extreme in the window is used.
                    if (ohlcData[j].High >= ohlcData[highestIndex].High)
                        highestIndex = j;

                    if (ohlcData[j].Low <= ohlcData[lowestIndex].Low)
                        lowestIndex = j;
                }

                var up = ((double)(periods - (i - highestIndex)) / periods) * 100.0;
                var down = ((double)(periods - (i - lowestIndex)) / periods) * 100.0;
                // The range is -100 to 100. With Periods 14, a high at the current candle and a
                // low 14 candles back give 100 - 0 = 100, and the reverse gives -100.
                var osc = up - down;

                oscillator.Add((ohlcData[i].Time, osc));
            }
        }

        instance.Series["AroonOscillator"] = oscillator;
        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime time, double? value)>>
            {
                ["AroonOscillator"] = oscillator
            },
            StateData = new Dictionary<string, object>()
        };

        return oscillator;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // Aroon Oscillator requires looking back from current position, needs full recalculation
        return false;
    }
}
