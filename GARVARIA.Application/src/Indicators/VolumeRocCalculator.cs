/*
 * Computes the volume rate of change: for each bar, the percent change in volume against the bar a
 * fixed number of periods earlier. The full series is rebuilt on every call, stored in
 * instance.Series["VROC"] and cached in the returned state. Incremental updates are never offered.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class VolumeRocCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "VolumeROC";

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

        // A missing "Periods" input falls back to 14, which is also the definition's default.
        int periods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 14));

        var roc = new List<(DateTime, double?)>();
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Bar i needs bar i - periods, so the first periods bars are null. With the default of
            // 14, bar 14 is the first with a value.
            if (i < periods)
            {
                roc.Add((ohlcData[i].Time, null));
                continue;
            }

            double previousVolume = ohlcData[i - periods].Volume;
            // Example: a volume of 1500 against 1000 fourteen bars earlier gives (1500 - 1000) /
            // 1000 × 100 = 50. When the earlier volume is zero, the value is null instead of a
            // division by zero.
            double? value = previousVolume != 0
                ? ((ohlcData[i].Volume - previousVolume) / previousVolume) * 100.0
                : null;
            roc.Add((ohlcData[i].Time, value));
        }

        // Store result in instance — view reads from instance.Series["VROC"]
        instance.Series["VROC"] = roc;

        stopwatch.Stop();

        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["VROC"] = roc },
            StateData = new Dictionary<string, object?>()
        };

        return roc;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        return false; // Rolling window calculation does not support incremental updates
    }
}
