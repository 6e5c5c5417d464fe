/*
 * Computes the Klinger volume oscillator from the full candle list on every call. It first builds
 * a signed volume-force series from bar-to-bar changes. It then smooths that series with a short
 * and a long exponential average and takes their difference as KVO, plus an exponential signal
 * line of KVO. Both series are stored on the instance under "KVO" and "Signal", copied into a
 * fresh calculation state, and the KVO list is returned; any earlier state is ignored.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class KlingerVolumeOscillatorCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "KlingerVolumeOscillator";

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
        var shortPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("ShortPeriod", 34));
        var longPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("LongPeriod", 55));
        var signalPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("SignalPeriod", 13));

        var vf = new double[ohlcData.Count];
        double cm = 0;
        int trend = 0;
        // Trend is +1 when the high+low+close sum rises and -1 otherwise, ties included. Because
        // trend starts at 0, bar 1 always counts as a change, which resets cm to the previous plus
        // current range; an unchanged trend keeps adding the range instead. Bar 0 keeps a force of
        // 0. Example: cm 4 grows by a range of 2 to 6, so |2·2/6 − 1| = 1/3, and a rising bar with
        // volume 1000 gives 33333.3.
        for (int i = 1; i < ohlcData.Count; i++)
        {
            var tp = ohlcData[i].High + ohlcData[i].Low + ohlcData[i].Close;
            var ptp = ohlcData[i - 1].High + ohlcData[i - 1].Low + ohlcData[i - 1].Close;
            int t = tp > ptp ? 1 : -1;
            var dm = ohlcData[i].High - ohlcData[i].Low;
            if (t != trend) { cm = (ohlcData[i - 1].High - ohlcData[i - 1].Low) + dm; }
            else { cm += dm; }
            trend = t;
            vf[i] = cm == 0 ? 0 : ohlcData[i].Volume * t * Math.Abs(2 * dm / cm - 1) * 100;
        }

        // Smoothing factors are 2/(period+1); the defaults give 2/35, 2/56 and 2/14.
        var shortK = 2.0 / (shortPeriod + 1);
        var longK = 2.0 / (longPeriod + 1);
        var signalK = 2.0 / (signalPeriod + 1);

        var shortEma = new double[ohlcData.Count];
        var longEma = new double[ohlcData.Count];
        // An empty series has no first bar to seed the averages with.
        if (ohlcData.Count > 0)
            shortEma[0] = longEma[0] = vf[0];
        for (int i = 1; i < ohlcData.Count; i++)
        {
            shortEma[i] = vf[i] * shortK + shortEma[i - 1] * (1 - shortK);
            longEma[i] = vf[i] * longK + longEma[i - 1] * (1 - longK);
        }

        var kvoList = new List<(DateTime Time, double? Value)>();
        var signalList = new List<(DateTime Time, double? Value)>();
        double signalVal = 0;
        bool firstKvo = false;
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Bars before index LongPeriod (0..54 by default) get null in both series, whatever
            // ShortPeriod is. The signal is seeded with the first KVO, so its first value equals
            // that KVO.
            if (i < longPeriod) { kvoList.Add((ohlcData[i].Time, null)); signalList.Add((ohlcData[i].Time, null)); continue; }
            var kvo = shortEma[i] - longEma[i];
            kvoList.Add((ohlcData[i].Time, kvo));
            if (!firstKvo) { signalVal = kvo; firstKvo = true; }
            signalVal = kvo * signalK + signalVal * (1 - signalK);
            signalList.Add((ohlcData[i].Time, signalVal));
        }

        instance.Series["KVO"] = kvoList;
        instance.Series["Signal"] = signalList;

        stopwatch.Stop();
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["KVO"] = kvoList, ["Signal"] = signalList },
            StateData = new Dictionary<string, object>()
        };

        return kvoList;
    }

    /// <summary>
    /// Returns false for any input, and CalculateIncremental never reads previousState either.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState) => false;
}
