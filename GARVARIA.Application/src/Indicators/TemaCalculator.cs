/*
 * Computes the triple exponential moving average of one chosen price per candle. The price is
 * extracted, passed through EMA three times in a chain, and combined as 3*EMA1 - 3*EMA2 + EMA3.
 * Every call is a full recalculation, and the result is stored in the instance under TEMA and in
 * the returned state along with the period and source used. The output has one entry per candle
 * and stays null for the first 3*period-3 candles.
 */
#region

using System.Diagnostics;
using GARVARIA.Domain.Models.Indicators;

#endregion

namespace GARVARIA.Application.Indicators;

public class TemaCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "TEMA";

    public List<(DateTime Time, double? Value)> Calculate(List<Domain.Models.OHLCData> ohlcData, IndicatorInstance instance)
    {
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["TEMA"] = result;
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<Domain.Models.OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();

        int period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 14));
        // If the key is missing, or the stored value is null, the source falls back to Close.
        string source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var sourceData = ExtractSourceData(ohlcData, source);

        var result = CalculateTEMAFull(ohlcData, sourceData, period);

        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new()
            {
                ["TEMA"] = result
            },
            StateData = new()
            {
                ["Period"] = period,
                ["Source"] = source
            }
        };

        instance.Series["TEMA"] = result;

        return result;
    }

    public bool CanCalculateIncrementally(List<Domain.Models.OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        return false;
    }

    private List<(DateTime Time, double? Value)> CalculateTEMAFull(
        List<Domain.Models.OHLCData> ohlcData,
        List<double> sourceData,
        int period)
    {
        var result = new List<(DateTime Time, double? Value)>();

        // TEMA = 3 * EMA1 - 3 * EMA2 + EMA3
        // Where:
        // EMA1 = EMA(source)
        // EMA2 = EMA(EMA1)
        // EMA3 = EMA(EMA2)

        int requiredCandles = 3 * period - 3;

        // requiredCandles is 39 for the default period of 14, so indices 0 to 38 are null. With
        // fewer candles than that, every entry is null and no EMA is computed.
        if (ohlcData.Count < requiredCandles)
        {
            for (int i = 0; i < ohlcData.Count; i++)
            {
                result.Add((ohlcData[i].Time, null));
            }
            return result;
        }

        var ema1 = CalculateEMA(sourceData, period);
        var ema2 = CalculateEMA(ema1, period);
        var ema3 = CalculateEMA(ema2, period);

        for (int i = 0; i < ohlcData.Count; i++)
        {
            if (i < requiredCandles)
            {
                result.Add((ohlcData[i].Time, null));
            }
            else
            {
                // The guard keeps the candle count at or above period for any period of 2 or more,
                // which keeps all three EMA lists index-aligned with ohlcData.
                double tema = 3 * ema1[i] - 3 * ema2[i] + ema3[i];
                result.Add((ohlcData[i].Time, tema));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a list the same length as data when data holds at least period values. Entries
    /// before period-1 copy the raw input, index period-1 holds the simple average of the first
    /// period values, and later entries use the weight 2/(period+1). Example with period 3 and data
    /// 1, 2, 3, 4: the weight is 0.5 and the average is 2, giving 1, 2, 2, then (4-2)*0.5+2 = 3.
    /// </summary>
    private List<double> CalculateEMA(List<double> data, int period)
    {
        var ema = new List<double>();
        double multiplier = 2.0 / (period + 1);

        // Calculate SMA for the first period points
        double sum = 0;
        for (int i = 0; i < period && i < data.Count; i++)
        {
            sum += data[i];
        }
        double firstEMA = sum / Math.Min(period, data.Count);

        // Fill initial values
        for (int i = 0; i < period - 1 && i < data.Count; i++)
        {
            ema.Add(data[i]);
        }
        ema.Add(firstEMA);

        // Calculate EMA for remaining points
        for (int i = period; i < data.Count; i++)
        {
            double currentEMA = (data[i] - ema[i - 1]) * multiplier + ema[i - 1];
            ema.Add(currentEMA);
        }

        return ema;
    }

    private List<double> ExtractSourceData(List<Domain.Models.OHLCData> ohlcData, string source)
    {
        // Matching ignores case. Typical averages high, low and close; weighted counts close
        // twice; median averages high and low; and any unknown name falls back to close.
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
