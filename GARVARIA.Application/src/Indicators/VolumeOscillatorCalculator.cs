/*
 * Computes a volume oscillator from two exponential moving averages of bar volume, a short one and
 * a long one. The output is their difference, either in raw volume or as a percentage of the long
 * average. Every call rebuilds the whole series from the first bar and writes it to
 * instance.Series["VO"]. It also returns a fresh state holding that series, because
 * CanCalculateIncrementally always refuses incremental updates.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class VolumeOscillatorCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "VolumeOscillator";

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

        // When an input is missing from InputValues, these fall back to 5, 10 and false, the same
        // defaults VolumeOscillatorDefinition declares.
        int shortTerm = Convert.ToInt32(instance.InputValues.GetValueOrDefault("ShortTerm", 5));
        int longTerm = Convert.ToInt32(instance.InputValues.GetValueOrDefault("LongTerm", 10));
        bool pointsOrPercent = Convert.ToBoolean(instance.InputValues.GetValueOrDefault("PointsOrPercent", false));

        // These are standard EMA weights. A shortTerm of 5 gives k1 = 2/6 ≈ 0.333, and a longTerm
        // of 10 gives k2 = 2/11 ≈ 0.182, so the long average reacts more slowly.
        double k1 = 2.0 / (shortTerm + 1);
        double k2 = 2.0 / (longTerm + 1);

        // EMA(Volume, shortTerm) - EMA(Volume, longTerm)
        double[] emaShort = new double[ohlcData.Count];
        double[] emaLong = new double[ohlcData.Count];

        // Both EMAs are seeded with the first bar's volume, when there is one.
        if (ohlcData.Count > 0)
            emaShort[0] = emaLong[0] = ohlcData[0].Volume;

        for (int i = 1; i < ohlcData.Count; i++)
        {
            emaShort[i] = ohlcData[i].Volume * k1 + emaShort[i - 1] * (1 - k1);
            emaLong[i] = ohlcData[i].Volume * k2 + emaLong[i - 1] * (1 - k2);
        }

        var volumeOscillator = new List<(DateTime, double?)>();
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The first longTerm - 1 bars are null while the long EMA warms up. With longTerm 10,
            // bars 0–8 are null and bar 9 holds the first value. The short period plays no part in
            // this cutoff.
            if (i < longTerm - 1)
            {
                volumeOscillator.Add((ohlcData[i].Time, null));
                continue;
            }

            double value;
            // Percent mode divides by the long EMA. When that EMA is exactly zero, the raw
            // difference is written instead. Example: emaShort 1200 and emaLong 1000 give 20 in
            // percent mode and 200 otherwise.
            if (pointsOrPercent && emaLong[i] != 0)
            {
                value = ((emaShort[i] - emaLong[i]) / emaLong[i]) * 100.0;
            }
            else
            {
                value = emaShort[i] - emaLong[i];
            }

            volumeOscillator.Add((ohlcData[i].Time, value));
        }

        // Store result in instance — view reads from instance.Series["VO"]
        instance.Series["VO"] = volumeOscillator;

        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["VO"] = volumeOscillator },
            StateData = new Dictionary<string, object?>()
        };

        return volumeOscillator;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        return false; // Full recalculation required (EMA depends on historical data)
    }
}
