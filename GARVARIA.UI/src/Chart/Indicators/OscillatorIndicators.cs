using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.UI.Chart.Models;
using static GARVARIA.UI.Chart.Indicators.MovingAverageIndicators;

namespace GARVARIA.UI.Chart.Indicators;

/// <summary>Relative Strength Index with Wilder smoothing (0..100).</summary>
public static class RSIIndicator
{
    public static double[] Calculate(IReadOnlyList<double> closes, int period)
    {
        var result = NaNs(closes.Count);
        if (period <= 0 || closes.Count <= period) return result;
        double gain = 0, loss = 0;
        for (int i = 1; i <= period; i++)
        {
            double d = closes[i] - closes[i - 1];
            if (d > 0) gain += d; else loss -= d;
        }
        gain /= period; loss /= period;
        result[period] = loss == 0 ? 100 : 100 - 100 / (1 + gain / loss);
        for (int i = period + 1; i < closes.Count; i++)
        {
            double d = closes[i] - closes[i - 1];
            gain = (gain * (period - 1) + Math.Max(d, 0)) / period;
            loss = (loss * (period - 1) + Math.Max(-d, 0)) / period;
            result[i] = loss == 0 ? 100 : 100 - 100 / (1 + gain / loss);
        }
        return result;
    }
}

public sealed record MACDResult(double[] MACDLine, double[] SignalLine, double[] Histogram);

public static class MACDIndicator
{
    public static MACDResult Calculate(IReadOnlyList<double> closes, int fastPeriod, int slowPeriod, int signalPeriod)
    {
        var fast = EMA(closes, fastPeriod);
        var slow = EMA(closes, slowPeriod);
        var macd = fast.Select((f, i) => f - slow[i]).ToArray();
        var signal = EMA(macd, signalPeriod);
        var hist = macd.Select((m, i) => m - signal[i]).ToArray();
        return new MACDResult(macd, signal, hist);
    }
}

/// <summary>Moving Average of Oscillator: MACD line minus its signal line.</summary>
public static class OsMAIndicator
{
    public static double[] Calculate(IReadOnlyList<double> closes, int fastPeriod, int slowPeriod, int signalPeriod) =>
        MACDIndicator.Calculate(closes, fastPeriod, slowPeriod, signalPeriod).Histogram;
}

public sealed record StochasticResult(double[] PercentK, double[] PercentD);

public static class StochasticIndicator
{
    public static StochasticResult Calculate(IReadOnlyList<Candle> candles, int kPeriod, int dPeriod)
    {
        var k = NaNs(candles.Count);
        for (int i = kPeriod - 1; i < candles.Count; i++)
        {
            double hi = double.MinValue, lo = double.MaxValue;
            for (int j = i - kPeriod + 1; j <= i; j++) { hi = Math.Max(hi, candles[j].High); lo = Math.Min(lo, candles[j].Low); }
            k[i] = hi > lo ? (candles[i].Close - lo) / (hi - lo) * 100 : 50;
        }
        var kValid = k.Skip(Math.Max(0, kPeriod - 1)).ToArray();
        var dTail = SMA(kValid, dPeriod);
        var d = NaNs(candles.Count);
        for (int i = 0; i < dTail.Length; i++) d[i + Math.Max(0, kPeriod - 1)] = dTail[i];
        return new StochasticResult(k, d);
    }
}

/// <summary>Commodity Channel Index over the typical price.</summary>
public static class CCIIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int period)
    {
        var tp = candles.Select(c => (c.High + c.Low + c.Close) / 3).ToArray();
        var sma = SMA(tp, period);
        var result = NaNs(candles.Count);
        for (int i = period - 1; i < candles.Count; i++)
        {
            double dev = 0;
            for (int j = i - period + 1; j <= i; j++) dev += Math.Abs(tp[j] - sma[i]);
            dev /= period;
            result[i] = dev == 0 ? 0 : (tp[i] - sma[i]) / (0.015 * dev);
        }
        return result;
    }
}

/// <summary>Average True Range (Wilder).</summary>
public static class ATRIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int period) => SMMA(TrueRange(candles), period);

    internal static double[] TrueRange(IReadOnlyList<Candle> candles)
    {
        var tr = new double[candles.Count];
        for (int i = 0; i < candles.Count; i++)
        {
            var c = candles[i];
            tr[i] = i == 0 ? c.High - c.Low
                : Math.Max(c.High - c.Low, Math.Max(Math.Abs(c.High - candles[i - 1].Close), Math.Abs(c.Low - candles[i - 1].Close)));
        }
        return tr;
    }
}

/// <summary>Percent rate of change of the triple-smoothed EMA.</summary>
public static class TRIXIndicator
{
    public static double[] Calculate(IReadOnlyList<double> closes, int period)
    {
        var e3 = EMA(EMA(EMA(closes, period), period), period);
        var result = NaNs(closes.Count);
        for (int i = 1; i < e3.Length; i++)
            if (!double.IsNaN(e3[i]) && !double.IsNaN(e3[i - 1]) && e3[i - 1] != 0)
                result[i] = (e3[i] - e3[i - 1]) / e3[i - 1] * 100;
        return result;
    }
}

public sealed record ADXResult(double[] ADX, double[] PlusDI, double[] MinusDI);

/// <summary>Average Directional Index with +DI/-DI (Wilder).</summary>
public static class AvgDirIndexIndicator
{
    public static ADXResult Calculate(IReadOnlyList<Candle> candles, int period)
    {
        int n = candles.Count;
        var plusDm = new double[n];
        var minusDm = new double[n];
        for (int i = 1; i < n; i++)
        {
            double up = candles[i].High - candles[i - 1].High;
            double down = candles[i - 1].Low - candles[i].Low;
            plusDm[i] = up > down && up > 0 ? up : 0;
            minusDm[i] = down > up && down > 0 ? down : 0;
        }
        var atr = SMMA(ATRIndicator.TrueRange(candles), period);
        var sPlus = SMMA(plusDm, period);
        var sMinus = SMMA(minusDm, period);
        var plusDi = NaNs(n);
        var minusDi = NaNs(n);
        var dx = NaNs(n);
        for (int i = 0; i < n; i++)
        {
            if (double.IsNaN(atr[i]) || atr[i] == 0) continue;
            plusDi[i] = 100 * sPlus[i] / atr[i];
            minusDi[i] = 100 * sMinus[i] / atr[i];
            double sum = plusDi[i] + minusDi[i];
            dx[i] = sum == 0 ? 0 : 100 * Math.Abs(plusDi[i] - minusDi[i]) / sum;
        }
        return new ADXResult(SMMA(dx, period), plusDi, minusDi);
    }
}

/// <summary>Momentum as the close's percentage of the close period bars back (100 = unchanged).</summary>
public static class MomentumIndicator
{
    public static double[] Calculate(IReadOnlyList<double> closes, int period)
    {
        var result = NaNs(closes.Count);
        for (int i = period; i < closes.Count; i++)
            if (closes[i - period] != 0) result[i] = closes[i] / closes[i - period] * 100;
        return result;
    }
}

/// <summary>Rate of change in percent against the close period bars back.</summary>
public static class ROCIndicator
{
    public static double[] Calculate(IReadOnlyList<double> closes, int period)
    {
        var result = NaNs(closes.Count);
        for (int i = period; i < closes.Count; i++)
            if (closes[i - period] != 0) result[i] = (closes[i] - closes[i - period]) / closes[i - period] * 100;
        return result;
    }
}

public static class StandardDeviationIndicator
{
    public static double[] Calculate(IReadOnlyList<double> closes, int period)
    {
        var sma = SMA(closes, period);
        var result = NaNs(closes.Count);
        for (int i = period - 1; i < closes.Count; i++)
        {
            double sq = 0;
            for (int j = i - period + 1; j <= i; j++) sq += (closes[j] - sma[i]) * (closes[j] - sma[i]);
            result[i] = Math.Sqrt(sq / period);
        }
        return result;
    }
}

/// <summary>Williams' %R (-100..0).</summary>
public static class WilliamsRIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int period)
    {
        var result = NaNs(candles.Count);
        for (int i = period - 1; i < candles.Count; i++)
        {
            double hi = double.MinValue, lo = double.MaxValue;
            for (int j = i - period + 1; j <= i; j++) { hi = Math.Max(hi, candles[j].High); lo = Math.Min(lo, candles[j].Low); }
            result[i] = hi > lo ? (hi - candles[i].Close) / (hi - lo) * -100 : -50;
        }
        return result;
    }
}

/// <summary>DeMarker (0..1): averaged up-extensions of the high over the up- and down-extensions.</summary>
public static class DeMarkerIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int period)
    {
        int n = candles.Count;
        var deMax = new double[n];
        var deMin = new double[n];
        for (int i = 1; i < n; i++)
        {
            deMax[i] = Math.Max(candles[i].High - candles[i - 1].High, 0);
            deMin[i] = Math.Max(candles[i - 1].Low - candles[i].Low, 0);
        }
        var sMax = SMA(deMax, period);
        var sMin = SMA(deMin, period);
        var result = NaNs(n);
        for (int i = period; i < n; i++)
        {
            double s = sMax[i] + sMin[i];
            result[i] = s == 0 ? 0.5 : sMax[i] / s;
        }
        return result;
    }
}

/// <summary>Money Flow Index (0..100) from typical price and volume.</summary>
public static class MFIIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int period)
    {
        int n = candles.Count;
        var result = NaNs(n);
        var tp = candles.Select(c => (c.High + c.Low + c.Close) / 3).ToArray();
        for (int i = period; i < n; i++)
        {
            double pos = 0, neg = 0;
            for (int j = i - period + 1; j <= i; j++)
            {
                double flow = tp[j] * candles[j].Volume;
                if (tp[j] > tp[j - 1]) pos += flow; else if (tp[j] < tp[j - 1]) neg += flow;
            }
            result[i] = neg == 0 ? 100 : 100 - 100 / (1 + pos / neg);
        }
        return result;
    }
}

/// <summary>On Balance Volume.</summary>
public static class OBVIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles)
    {
        var result = new double[candles.Count];
        for (int i = 1; i < candles.Count; i++)
        {
            double v = candles[i].Volume;
            result[i] = result[i - 1] + (candles[i].Close > candles[i - 1].Close ? v : candles[i].Close < candles[i - 1].Close ? -v : 0);
        }
        return result;
    }
}

/// <summary>Accumulation/Distribution line.</summary>
public static class AccumDistributionIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles)
    {
        var result = new double[candles.Count];
        double ad = 0;
        for (int i = 0; i < candles.Count; i++)
        {
            var c = candles[i];
            double range = c.High - c.Low;
            if (range > 0) ad += ((c.Close - c.Low) - (c.High - c.Close)) / range * c.Volume;
            result[i] = ad;
        }
        return result;
    }
}

/// <summary>Awesome Oscillator: SMA(5) minus SMA(34) of the median price.</summary>
public static class AwesomeOscillatorIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles)
    {
        var median = candles.Select(c => (c.High + c.Low) / 2).ToArray();
        var fast = SMA(median, 5);
        var slow = SMA(median, 34);
        return fast.Select((f, i) => f - slow[i]).ToArray();
    }
}

/// <summary>Accelerator Oscillator: AO minus its SMA(5).</summary>
public static class AcceleratorOscillatorIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles)
    {
        var ao = AwesomeOscillatorIndicator.Calculate(candles);
        var aoSma = SMA(ao.Select(v => double.IsNaN(v) ? 0 : v).ToArray(), 5);
        var result = NaNs(candles.Count);
        for (int i = 0; i < ao.Length; i++)
            if (!double.IsNaN(ao[i]) && i >= 33 + 4) result[i] = ao[i] - aoSma[i];
        return result;
    }
}

/// <summary>Force Index: EMA of price change times volume.</summary>
public static class ForceIndexIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int period)
    {
        var raw = NaNs(candles.Count);
        for (int i = 1; i < candles.Count; i++) raw[i] = (candles[i].Close - candles[i - 1].Close) * candles[i].Volume;
        return EMA(raw, period);
    }
}

public sealed record GatorResult(double[] Upper, double[] Lower);

/// <summary>Gator Oscillator from the Alligator's jaw (13, +8), teeth (8, +5) and lips (5, +3).</summary>
public static class GatorOscillatorIndicator
{
    public static GatorResult Calculate(IReadOnlyList<Candle> candles)
    {
        var median = candles.Select(c => (c.High + c.Low) / 2).ToArray();
        var jaw = Shift(SMMA(median, 13), 8);
        var teeth = Shift(SMMA(median, 8), 5);
        var lips = Shift(SMMA(median, 5), 3);
        var upper = jaw.Select((j, i) => Math.Abs(j - teeth[i])).ToArray();
        var lower = teeth.Select((t, i) => -Math.Abs(t - lips[i])).ToArray();
        return new GatorResult(upper, lower);
    }
}

/// <summary>Bears Power: Low minus EMA(close).</summary>
public static class BearsPowerIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int period)
    {
        var ema = EMA(candles.Select(c => c.Close).ToArray(), period);
        return candles.Select((c, i) => c.Low - ema[i]).ToArray();
    }
}

/// <summary>Bulls Power: High minus EMA(close).</summary>
public static class BullsPowerIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int period)
    {
        var ema = EMA(candles.Select(c => c.Close).ToArray(), period);
        return candles.Select((c, i) => c.High - ema[i]).ToArray();
    }
}

/// <summary>Relative Vigor Index: symmetric-weighted (close - open) over (high - low), summed over the period.</summary>
public static class RVIIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int period)
    {
        int n = candles.Count;
        var num = NaNs(n);
        var den = NaNs(n);
        for (int i = 3; i < n; i++)
        {
            num[i] = ((candles[i].Close - candles[i].Open) + 2 * (candles[i - 1].Close - candles[i - 1].Open)
                      + 2 * (candles[i - 2].Close - candles[i - 2].Open) + (candles[i - 3].Close - candles[i - 3].Open)) / 6;
            den[i] = ((candles[i].High - candles[i].Low) + 2 * (candles[i - 1].High - candles[i - 1].Low)
                      + 2 * (candles[i - 2].High - candles[i - 2].Low) + (candles[i - 3].High - candles[i - 3].Low)) / 6;
        }
        var result = NaNs(n);
        for (int i = 3 + period - 1; i < n; i++)
        {
            double sn = 0, sd = 0;
            for (int j = i - period + 1; j <= i; j++) { sn += num[j]; sd += den[j]; }
            result[i] = sd == 0 ? 0 : sn / sd;
        }
        return result;
    }
}

/// <summary>Chaikin Oscillator: EMA(fast) minus EMA(slow) of the Accumulation/Distribution line.</summary>
public static class ChaikinOscillatorIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int fastPeriod, int slowPeriod)
    {
        var ad = AccumDistributionIndicator.Calculate(candles);
        var fast = EMA(ad, fastPeriod);
        var slow = EMA(ad, slowPeriod);
        return fast.Select((f, i) => f - slow[i]).ToArray();
    }
}
