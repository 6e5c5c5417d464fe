/*
 * Maps each candle to its typical price, (High + Low + Close) / 3, stores the list as the "TP"
 * series and returns it with a state snapshot. Calculate takes the same path without prior state.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class TypicalPriceCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "TypicalPrice";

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

        // Every candle yields a value and none is null: high 12, low 9, close 12 gives 11.
        var result = ohlcData.Select(candle => (candle.Time, (double?)((candle.High + candle.Low + candle.Close) / 3))).ToList();

        // The series has one entry per candle in candle order, and an empty candle list gives an
        // empty series.
        instance.Series["TP"] = result;
        stopwatch.Stop();

        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["TP"] = result },
            StateData = new Dictionary<string, object>()
        };

        return result;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        return false; // No parameters, full recalc is trivial
    }
}
