/*
 * Builds a running volume total whose sign follows the direction of price change, as one
 * implementation of IIndicatorCalculatorEnhanced. CalculateIncremental reads MinTickValue and
 * Source and extracts the prices, then walks the bars once. The first bar is fixed at 0, and each
 * later bar adds or subtracts its volume. The direction changes only when a bar-to-bar change goes
 * beyond the threshold. The list is stored in instance.Series, returned and cached in the new
 * state, and no previous state is used.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class TradeVolumeIndexCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "TradeVolumeIndex";

    /// <summary>
    /// Passes no prior state and discards the new one, so both entry points give identical results.
    /// </summary>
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
        var sw = Stopwatch.StartNew();

        // MinTickValue falls back to 0.5 and is compared with raw differences of the chosen
        // source, so it is in price units. With 0, any nonzero move sets the direction, and only
        // an exactly unchanged price keeps it.
        var minTickValue = Convert.ToDouble(instance.InputValues.GetValueOrDefault("MinTickValue", 0.5));
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        // Extract price data based on source
        var priceData = ExtractSourceData(ohlcData, source);

        var tviSeries = new List<(DateTime Time, double? Value)>();

        // First bar has no previous, start at 0
        double tviValue = 0;
        // Empty input leaves the series empty and skips the loop. Otherwise every bar gets a
        // non-null value, and the first one is always 0.
        if (ohlcData.Count > 0)
            tviSeries.Add((ohlcData[0].Time, tviValue));

        // Direction persistence: retains last direction when movement is less than MinTickValue
        int direction = 1;

        // Direction starts at +1, so small moves before the first clear move add volume.
        // Comparisons are strict, so a change exactly equal to MinTickValue keeps the old
        // direction. For example, with threshold 0.5 and volume 100 per bar, prices 10, 10.3, 11,
        // 10.8, 10.2 give 0, 100, 200, 300, 200.
        for (int i = 1; i < ohlcData.Count; i++)
        {
            var priceChange = priceData[i] - priceData[i - 1];

            if (priceChange > minTickValue)
                direction = 1;
            else if (priceChange < -minTickValue)
                direction = -1;
            // else: retain previous direction

            tviValue += direction * ohlcData[i].Volume;
            // The total is cumulative from ohlcData[0], so the same candle gets a different value
            // if the input list starts at a different bar.
            tviSeries.Add((ohlcData[i].Time, tviValue));
        }

        // This replaces any earlier TVI list, and the same list object is returned and cached
        // below.
        instance.Series["TVI"] = tviSeries;

        sw.Stop();
        // Only the count and last candle time are recorded; StateData keeps neither the final
        // direction nor the running total.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["TVI"] = tviSeries
            },
            StateData = new Dictionary<string, object>()
        };

        return tviSeries;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // This always returns false, so each call recomputes from the first bar.
        return false;
    }

    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        // Uses the same source mapping as the other calculators here: matching ignores case, and
        // any unrecognised name yields Close.
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + 2.0 * c.Close) / 4.0).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList()
        };
    }
}
