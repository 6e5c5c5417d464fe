/*
 * Computes the Ultimate Oscillator. Per-bar buying pressure and true range are summed over three
 * look-back windows, turned into ratios and blended 4:2:1 into a value from 0 to 100. The cycle
 * lengths come from the instance inputs, the result is stored as the "UO" series, and Calculate
 * takes the same path with no prior state.
 */
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class UltimateOscillatorCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "UltimateOscillator";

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
        var cycle1 = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Cycle1", 7));
        var cycle2 = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Cycle2", 14));
        var cycle3 = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Cycle3", 28));
        // The longest window sets the warm-up, so the three cycles may be given in any order.
        var maxCycle = Math.Max(cycle1, Math.Max(cycle2, cycle3));

        // Step 1: Calculate BP (Buying Pressure) and TR for each bar
        var bp = new double[ohlcData.Count];
        var tr = new double[ohlcData.Count];

        // Index 0 has no previous close and keeps 0 in both arrays. No window reaches it, because
        // i >= maxCycle makes i - cycle + 1 at least 1.
        for (int i = 1; i < ohlcData.Count; i++)
        {
            var prevClose = ohlcData[i - 1].Close;
            var trueHigh = Math.Max(ohlcData[i].High, prevClose);
            var trueLow = Math.Min(ohlcData[i].Low, prevClose);

            // Close never exceeds trueHigh and never falls below trueLow, so bp lies between 0 and
            // tr and each ratio below lies between 0 and 1.
            bp[i] = ohlcData[i].Close - trueLow;
            tr[i] = trueHigh - trueLow;
        }

        var result = new List<(DateTime, double?)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            if (i < maxCycle)
            {
                result.Add((ohlcData[i].Time, null));
                continue;
            }

            // Each bar re-sums its three windows from scratch, so work grows with candle count
            // times the sum of the cycles.
            var sum1Bp = 0.0; var sum1Tr = 0.0;
            var sum2Bp = 0.0; var sum2Tr = 0.0;
            var sum3Bp = 0.0; var sum3Tr = 0.0;

            // Cycle 1 sums
            for (int j = i - cycle1 + 1; j <= i; j++)
            {
                sum1Bp += bp[j];
                sum1Tr += tr[j];
            }

            // Cycle 2 sums
            for (int j = i - cycle2 + 1; j <= i; j++)
            {
                sum2Bp += bp[j];
                sum2Tr += tr[j];
            }

            // Cycle 3 sums
            for (int j = i - cycle3 + 1; j <= i; j++)
            {
                sum3Bp += bp[j];
                sum3Tr += tr[j];
            }

            // A window of flat prices has zero total range and gives a ratio of 0.
            var avg1 = sum1Tr == 0 ? 0 : sum1Bp / sum1Tr;
            var avg2 = sum2Tr == 0 ? 0 : sum2Bp / sum2Tr;
            var avg3 = sum3Tr == 0 ? 0 : sum3Bp / sum3Tr;

            // Cycle1 gets weight 4 whatever its length. Example: ratios 0.6, 0.5, 0.4 give 100 *
            // (2.4 + 1.0 + 0.4) / 7, about 54.3.
            var uo = 100 * (4 * avg1 + 2 * avg2 + avg3) / 7;
            result.Add((ohlcData[i].Time, uo));
        }

        instance.Series["UO"] = result;
        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["UO"] = result },
            StateData = new Dictionary<string, object>()
        };

        return result;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        return false;
    }
}
