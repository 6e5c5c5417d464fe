/*
 * Computes the Chaikin volatility series. Each candle's high-low range is smoothed by an EMA, and
 * each output is the percentage change of that EMA against its value rateOfChange candles earlier.
 * Calculate and CalculateIncremental repeat the same full pass over every candle, store the series
 * in instance.Series under "ChaikinVolatility" and return it. CalculateIncremental also packs the
 * result into a new state object and never reads previousState.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class ChaikinVolatilityCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "ChaikinVolatility";

    public List<(DateTime Time, double? Value)> Calculate(
        List<OHLCData> ohlcData,
        IndicatorInstance instance)
    {
        var sw = Stopwatch.StartNew();

        // Both inputs fall back to 10 when the key is missing, and Convert.ToInt32 lets the stored
        // value be any convertible boxed type.
        int periods = Convert.ToInt32(
            instance.InputValues.GetValueOrDefault("Periods", 10));
        int rateOfChange = Convert.ToInt32(
            instance.InputValues.GetValueOrDefault("RateOfChange", 10));

        // There is one range per candle, so emaHL has the same length as ohlcData and can be
        // indexed with the loop's i.
        var hlRange = ohlcData.Select(c => c.High - c.Low).ToArray();
        var emaHL = MovingAverageHelpers.ComputeEMA(hlRange, hlRange.Length, periods);

        var result = new List<(DateTime Time, double? Value)>();
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The first test keeps i - rateOfChange at or above periods - 1 before that index is
            // read, and the zero test avoids dividing by zero. With both inputs at 10, the first
            // value can appear at index 19.
            if (i < periods + rateOfChange - 1 || emaHL[i] == null || emaHL[i - rateOfChange] == null || emaHL[i - rateOfChange] == 0)
            {
                result.Add((ohlcData[i].Time, null));
                continue;
            }

            // Example: emaHL[19] = 2.2 and emaHL[9] = 2.0 give (2.2 - 2.0) / 2.0 * 100 = 10, a 10%
            // rise in the smoothed range.
            double vol = ((emaHL[i]!.Value - emaHL[i - rateOfChange]!.Value) / emaHL[i - rateOfChange]!.Value) * 100.0;
            result.Add((ohlcData[i].Time, vol));
        }

        // The key equals the output Name declared in ChaikinVolatilityDefinition.
        instance.Series["ChaikinVolatility"] = result;

        sw.Stop();
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var sw = Stopwatch.StartNew();

        int periods = Convert.ToInt32(
            instance.InputValues.GetValueOrDefault("Periods", 10));
        int rateOfChange = Convert.ToInt32(
            instance.InputValues.GetValueOrDefault("RateOfChange", 10));

        var hlRange = ohlcData.Select(c => c.High - c.Low).ToArray();
        var emaHL = MovingAverageHelpers.ComputeEMA(hlRange, hlRange.Length, periods);

        var result = new List<(DateTime Time, double? Value)>();
        for (int i = 0; i < ohlcData.Count; i++)
        {
            if (i < periods + rateOfChange - 1 || emaHL[i] == null || emaHL[i - rateOfChange] == null || emaHL[i - rateOfChange] == 0)
            {
                result.Add((ohlcData[i].Time, null));
                continue;
            }

            double vol = ((emaHL[i]!.Value - emaHL[i - rateOfChange]!.Value) / emaHL[i - rateOfChange]!.Value) * 100.0;
            result.Add((ohlcData[i].Time, vol));
        }

        instance.Series["ChaikinVolatility"] = result;

        sw.Stop();
        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                // This is the same list object that was stored in instance.Series, not a separate
                // copy.
                ["ChaikinVolatility"] = result
            },
            StateData = new Dictionary<string, object>()
        };

        return result;
    }

    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData,
        IndicatorCalculationState previousState)
    {
        // Always false, so this calculator never claims it can extend a previous state.
        return false;
    }
}
