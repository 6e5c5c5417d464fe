/*
 * Computes the True Range of each candle and stores it as the "TR" series. Calculate runs
 * CalculateIncremental with no prior state, which rebuilds the whole list on every call.
 */
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class TrueRangeCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "TrueRange";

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
        var result = new List<(DateTime, double?)>();

        // The first candle has no previous close, so only its high minus low is used; an empty
        // list gives no values.
        if (ohlcData.Count > 0)
            result.Add((ohlcData[0].Time, ohlcData[0].High - ohlcData[0].Low));

        // Example: previous close 10, high 12, low 11 gives high minus low 1, distance from high
        // to previous close 2 and from low to previous close 1, so TR is 2.
        for (int i = 1; i < ohlcData.Count; i++)
        {
            var highMinusLow = ohlcData[i].High - ohlcData[i].Low;
            var highMinusPrevClose = Math.Abs(ohlcData[i].High - ohlcData[i - 1].Close);
            var lowMinusPrevClose = Math.Abs(ohlcData[i].Low - ohlcData[i - 1].Close);

            result.Add((ohlcData[i].Time, Math.Max(highMinusLow, Math.Max(highMinusPrevClose, lowMinusPrevClose))));
        }

        // The same list object is stored in the series, cached in the state and returned.
        instance.Series["TR"] = result;
        stopwatch.Stop();

        // StateData stays empty because no input affects the result. An empty candle list leaves
        // LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["TR"] = result },
            StateData = new Dictionary<string, object>()
        };

        return result;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        return false; // No parameters, full recalc is trivial
    }
}
