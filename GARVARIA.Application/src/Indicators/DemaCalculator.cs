using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using System.Diagnostics;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Double Exponential Moving Average (DEMA) Calculator
/// DEMA = 2 * EMA - EMA(EMA)
/// </summary>
public class DemaCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// Series and CachedResults are stored under this same "DEMA" key.
    /// </summary>
    public string IndicatorType => "DEMA";

    /// <summary>
    /// Legacy method - must set series in instance
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(
        List<OHLCData> ohlcData,
        IndicatorInstance instance)
    {
        // Call incremental calculation
        var result = CalculateIncremental(ohlcData, instance, null, out _);

        // CRITICAL: Must update series in instance!
        instance.Series["DEMA"] = result;

        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var sw = Stopwatch.StartNew();

        // Get inputs
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 14));
        // Reads "Period" (singular), not "Periods" as the other calculators do. A definition using
        // the other name would always get 14.
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        // Extract source data
        var sourceData = ExtractSourceData(ohlcData, source);

        // Calculate DEMA
        var result = CalculateDEMAFull(ohlcData, sourceData, period);

        sw.Stop();

        // Create new state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["DEMA"] = result
            },
            StateData = new Dictionary<string, object>
            {
                ["Period"] = period,
                ["Source"] = source
            }
        };

        // CRITICAL: Update series in instance
        instance.Series["DEMA"] = result;

        return result;
    }

    public bool CanCalculateIncrementally(
        List<OHLCData> ohlcData,
        IndicatorCalculationState previousState)
    {
        // Always do full calculation
        return false;
    }

    /// <summary>
    /// Full DEMA calculation
    /// </summary>
    private List<(DateTime Time, double? Value)> CalculateDEMAFull(
        List<OHLCData> ohlcData,
        List<double> sourceData,
        int period)
    {
        var result = new List<(DateTime Time, double? Value)>();

        // DEMA needs at least (2 * period - 2) data points
        // Output is NULL until first valid DEMA value (at index 2*period-2)
        int minData = 2 * period - 2;
        // With too few candles every bar is null and neither EMA pass runs. Example: period 14
        // gives minData 26. Period 1 gives 0, so this branch is never taken.
        if (ohlcData.Count < minData)
        {
            for (int i = 0; i < ohlcData.Count; i++)
                result.Add((ohlcData[i].Time, null));
            return result;
        }

        var source = sourceData.ToArray();
        // New double arrays start at zero. Any index the helpers leave unwritten reads 0, which is
        // why the loop below masks indices under minData.
        var ema1 = new double[sourceData.Count];
        var dema = new double[sourceData.Count];

        // Legacy: EMA on source buffer, from 0 for full count
        MovingAverageHelpers.ExponentialMAOnBuffer(
            sourceData.Count, 0, 0, period, source, ema1);

        // Legacy: EMA on ema1, from index period-1 (start_index = period-1)
        // Fills dEMA values from index 2*(period-1) = 2*period-2
        MovingAverageHelpers.ExponentialMAOnBuffer(
            sourceData.Count, 0, period - 1, period, ema1, dema);

        // One output per candle, with the same times as the input, so the series lines up with the
        // chart.
        for (int i = 0; i < ohlcData.Count; i++)
        {
            if (i < minData)
            {
                result.Add((ohlcData[i].Time, null));
            }
            else
            {
                // Legacy: buff[i] = 2.0 * ema1[i] - dEMA[i]
                double demaValue = 2.0 * ema1[i] - dema[i];
                // Example: ema1 10.0 and dema 9.5 give 2 * 10.0 - 9.5 = 10.5.
                result.Add((ohlcData[i].Time, demaValue));
            }
        }

        return result;
    }

    /// <summary>
    /// Extract source data from OHLC
    /// </summary>
    private List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        // Compared in upper case, so the input is case-insensitive. "WEIGHTED" gives the same (H +
        // L + 2C) / 4 as the other calculators.
        return source.ToUpper() switch
        {
            "OPEN" => ohlcData.Select(c => c.Open).ToList(),
            "HIGH" => ohlcData.Select(c => c.High).ToList(),
            "LOW" => ohlcData.Select(c => c.Low).ToList(),
            "CLOSE" => ohlcData.Select(c => c.Close).ToList(),
            "TYPICAL" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
            "WEIGHTED" => ohlcData.Select(c => (c.High + c.Low + 2 * c.Close) / 4.0).ToList(),
            "MEDIAN" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList()
        };
    }
}
