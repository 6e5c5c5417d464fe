/*
 * Computes the DPO series in one pass over all candles on every call. Prices are first taken from
 * the chosen source. Each candle past the warm-up then gets its price minus the simple average of
 * an earlier window. Any previous state is ignored, and the returned state holds only the result
 * list with empty StateData, so no call continues from an earlier one.
 */
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Detrended Price Oscillator (DPO) removes the trend from prices to identify cycles.
/// Formula: DPO = Price - MA(Price, Period) shifted back by (Period/2 + 1)
/// This identifies overbought and oversold conditions independent of trend.
/// </summary>
public class DetrendedPriceOscillatorCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "DetrendedPriceOscillator";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // Passes no prior state and discards the new one; the series is still stored on the
        // instance by CalculateIncremental.
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var sw = Stopwatch.StartNew();

        int periods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 20));
        // A missing key and a stored null both fall back to "Close".
        string source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        var priceData = ExtractSourceData(ohlcData, source);
        // For the default 20 periods the shift is 11, so the first value appears at index 20 - 1 +
        // 11 = 30 and every earlier candle gets null.
        int shift = (periods / 2) + 1;

        var results = new List<(DateTime, double?)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Need enough data for MA calculation + shift
            if (i < periods - 1 + shift)
            {
                results.Add((ohlcData[i].Time, null));
            }
            else
            {
                // Calculate MA for period ending at (i - shift)
                int maEndIndex = i - shift;
                double sum = 0;
                // The window ends shift bars before i; at i = 30 with 20 periods it covers indexes
                // 0 to 19. It is summed again for every candle rather than kept as a running
                // total.
                for (int j = maEndIndex - periods + 1; j <= maEndIndex; j++)
                {
                    sum += priceData[j];
                }
                double ma = sum / periods;

                // The current price is compared with that lagged average, so the value is positive
                // when price sits above the mean of the earlier window.
                double dpo = priceData[i] - ma;
                results.Add((ohlcData[i].Time, dpo));
            }
        }

        instance.Series["DPO"] = results;
        sw.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["DPO"] = results },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    /// <summary>
    /// Always false, so callers always take the full path above.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // DPO needs full recalculation due to the shifted MA
        return false;
    }

    /// <summary>
    /// Source names match case-insensitively, and any unknown name falls back to Close. Weighted
    /// counts the close twice: high 12, low 10, close 11 gives (12 + 10 + 22) / 4 = 11.
    /// </summary>
    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + c.Close + c.Close) / 4.0).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList(),
        };
    }
}
