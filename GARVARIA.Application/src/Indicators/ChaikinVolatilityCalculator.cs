/*
 * Computes Chaikin Volatility: an EMA of each candle's High - Low spread, then the percentage
 * change of that smoothed spread over RateOfChange candles. Every call recalculates the whole
 * series, because CanCalculateIncrementally returns false and previousState is never read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class ChaikinVolatilityCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "ChaikinVolatility";

    public List<(DateTime time, double? value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        return result;
    }

    public List<(DateTime time, double? value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState previousState,
        out IndicatorCalculationState newState)
    {
        Stopwatch sw = Stopwatch.StartNew();

        var periods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 10));
        var rocPeriods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("RateOfChange", 10));

        var spreads = new double[ohlcData.Count];
        // The smoothing weight is 2 / (periods + 1), and the default of 10 gives about 0.18. The
        // EMA is seeded with the first candle's raw spread, so at least one candle is required.
        var ema = 2.0 / (periods + 1);

        spreads[0] = ohlcData[0].High - ohlcData[0].Low;
        for (var i = 1; i < ohlcData.Count; i++)
        {
            var spread = ohlcData[i].High - ohlcData[i].Low;
            spreads[i] = (spread * ema) + (spreads[i - 1] * (1 - ema));
        }

        var result = new List<(DateTime time, double? value)>();

        for (var i = 0; i < ohlcData.Count; i++)
        {
            // Values start only after periods + rocPeriods - 1 candles. With both at 10, indices 0
            // to 18 are null, and index 19 compares spreads[19] with spreads[9].
            if (i < periods + rocPeriods - 1)
            {
                result.Add((ohlcData[i].Time, null));
            }
            else
            {
                var previous = spreads[i - rocPeriods];
                // Example: a smoothed spread that rises from 2.0 to 2.5 gives (2.5 - 2.0) / 2.0 *
                // 100 = 25. A zero earlier spread yields 0 instead of a division.
                var value = previous == 0 ? 0 : ((spreads[i] - previous) / previous) * 100;
                result.Add((ohlcData[i].Time, value));
            }
        }

        instance.Series["ChaikinVolatility"] = result;

        sw.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["ChaikinVolatility"] = result
            },
            StateData = new Dictionary<string, object>()
        };

        return result;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        return false;
    }
}
