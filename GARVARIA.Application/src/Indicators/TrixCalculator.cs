/*
 * Computes TRIX, the one-bar fractional change of a triple-smoothed EMA of a chosen price source.
 * CalculateIncremental reads Period and Source, turns candles into prices with ExtractSourceData,
 * and smooths them three times with CalculateEMA inside CalculateTRIXFull. It then stores the
 * series under "TRIX" and returns a state snapshot. Calculate takes the same path with no prior
 * state. CanCalculateIncrementally returns false.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for Triple Exponential Average (TRIX) indicator
/// </summary>
public class TrixCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "TRIX";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["TRIX"] = result;
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();

        // A missing Period falls back to 14, and a missing or null Source falls back to "Close".
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 14));
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var sourceData = ExtractSourceData(ohlcData, source);
        var trixResult = CalculateTRIXFull(ohlcData, sourceData, period);

        stopwatch.Stop();

        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["TRIX"] = trixResult
            },
            StateData = new Dictionary<string, object>
            {
                ["Period"] = period,
                ["Source"] = source
            }
        };

        instance.Series["TRIX"] = trixResult;
        return trixResult;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        return false; // TRIX uses triple EMA, full recalc for accuracy
    }

    private List<(DateTime, double?)> CalculateTRIXFull(List<OHLCData> ohlcData, List<double> sourceData, int period)
    {
        var result = new List<(DateTime, double?)>();

        // Each EMA pass has period - 1 warm-up entries, so three stacked passes leave the first 3
        // * (period - 1) values unsettled; with period 14 that is 39 leading nulls.
        var skipPeriod = 3 * (period - 1);
        // Too few candles gives an all-null series of the same length without running the EMAs.
        if (ohlcData.Count < skipPeriod)
        {
            for (int i = 0; i < ohlcData.Count; i++)
                result.Add((ohlcData[i].Time, null));
            return result;
        }

        // Each pass smooths the previous pass's full list, warm-up entries included. For period 2
        // or more, the guard above keeps the candle count at or above period, so each list has one
        // entry per candle and index i lines up with ohlcData[i].
        var ema1 = CalculateEMA(sourceData, period);
        var ema2 = CalculateEMA(ema1, period);
        var ema3 = CalculateEMA(ema2, period);

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The i == 0 check keeps ema3[i - 1] in range when period is 1 and skipPeriod is 0.
            if (i < skipPeriod || i == 0)
            {
                result.Add((ohlcData[i].Time, null));
            }
            else
            {
                // The value is a fraction, not a percentage: ema3 going from 100 to 100.5 gives
                // 0.005. A zero previous value yields 0 instead of a division by zero.
                var trix = ema3[i - 1] != 0 ? (ema3[i] - ema3[i - 1]) / ema3[i - 1] : 0;
                result.Add((ohlcData[i].Time, trix));
            }
        }

        return result;
    }

    private List<double> CalculateEMA(List<double> data, int period)
    {
        var ema = new List<double>();
        // With period 14 the multiplier is 2 / 15, about 0.133, so each new value moves 13.3% of
        // the way toward the input.
        var multiplier = 2.0 / (period + 1);

        // Initialize with SMA
        var sum = 0.0;
        for (int i = 0; i < period && i < data.Count; i++)
            sum += data[i];
        var sma = sum / Math.Min(period, data.Count);

        // Fill initial values with the source values
        for (int i = 0; i < period - 1 && i < data.Count; i++)
            ema.Add(data[i]);

        // Add first EMA (using SMA)
        ema.Add(sma);

        // Calculate remaining EMAs
        for (int i = period; i < data.Count; i++)
        {
            var newEma = (data[i] - ema[i - 1]) * multiplier + ema[i - 1];
            ema.Add(newEma);
        }

        return ema;
    }

    private List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        // Matching ignores case, and any unrecognised name uses the close. Weighted counts the
        // close twice: (H + L + 2C) / 4.
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "close" => ohlcData.Select(c => c.Close).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + c.Close + c.Close) / 4).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList()
        };
    }
}
