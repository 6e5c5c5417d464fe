using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.UI.Chart.Models;
using static GARVARIA.UI.Chart.Indicators.MovingAverageIndicators;

namespace GARVARIA.UI.Chart.Indicators;

/// <summary>Upper/middle/lower band result (Bollinger Bands, Envelopes).</summary>
public sealed record BandResult(double[] Upper, double[] Middle, double[] Lower);

public static class BollingerBandsIndicator
{
    public static BandResult Calculate(IReadOnlyList<double> closes, int period, double stdDev)
    {
        var middle = SMA(closes, period);
        var upper = NaNs(closes.Count);
        var lower = NaNs(closes.Count);
        for (int i = period - 1; i < closes.Count; i++)
        {
            if (double.IsNaN(middle[i])) continue;
            double sq = 0;
            for (int j = i - period + 1; j <= i; j++) sq += (closes[j] - middle[i]) * (closes[j] - middle[i]);
            double sd = Math.Sqrt(sq / period);
            upper[i] = middle[i] + stdDev * sd;
            lower[i] = middle[i] - stdDev * sd;
        }
        return new BandResult(upper, middle, lower);
    }
}

/// <summary>SMA with bands deviation percent above and below.</summary>
public static class EnvelopesIndicator
{
    public static BandResult Calculate(IReadOnlyList<double> closes, int period, double deviation)
    {
        var middle = SMA(closes, period);
        var upper = middle.Select(m => m * (1 + deviation / 100.0)).ToArray();
        var lower = middle.Select(m => m * (1 - deviation / 100.0)).ToArray();
        return new BandResult(upper, middle, lower);
    }
}

public sealed record IchimokuResult(double[] TenkanSen, double[] KijunSen, double[] SenkouSpanA, double[] SenkouSpanB, double[] ChikouSpan);

public static class IchimokuIndicator
{
    public static IchimokuResult Calculate(IReadOnlyList<Candle> candles, int tenkanPeriod, int kijunPeriod, int senkouBPeriod)
    {
        var tenkan = MidRange(candles, tenkanPeriod);
        var kijun = MidRange(candles, kijunPeriod);
        var spanA = NaNs(candles.Count);
        for (int i = 0; i < candles.Count; i++)
            if (!double.IsNaN(tenkan[i]) && !double.IsNaN(kijun[i])) spanA[i] = (tenkan[i] + kijun[i]) / 2;
        var chikou = NaNs(candles.Count);
        for (int i = kijunPeriod; i < candles.Count; i++) chikou[i - kijunPeriod] = candles[i].Close;
        return new IchimokuResult(tenkan, kijun, Shift(spanA, kijunPeriod), Shift(MidRange(candles, senkouBPeriod), kijunPeriod), chikou);
    }

    private static double[] MidRange(IReadOnlyList<Candle> candles, int period)
    {
        var result = NaNs(candles.Count);
        for (int i = period - 1; i < candles.Count; i++)
        {
            double hi = double.MinValue, lo = double.MaxValue;
            for (int j = i - period + 1; j <= i; j++) { hi = Math.Max(hi, candles[j].High); lo = Math.Min(lo, candles[j].Low); }
            result[i] = (hi + lo) / 2;
        }
        return result;
    }
}

public readonly record struct SarPoint(int Index, double Value, bool IsLong);

public static class ParabolicSARIndicator
{
    public static List<SarPoint> Calculate(IReadOnlyList<Candle> candles, double accelerationStart, double accelerationMax)
    {
        var points = new List<SarPoint>(candles.Count);
        if (candles.Count < 2) return points;
        bool isLong = candles[1].Close >= candles[0].Close;
        double af = accelerationStart;
        double ep = isLong ? candles[0].High : candles[0].Low;
        double sar = isLong ? candles[0].Low : candles[0].High;
        points.Add(new SarPoint(0, double.NaN, isLong));
        for (int i = 1; i < candles.Count; i++)
        {
            var c = candles[i];
            sar += af * (ep - sar);
            if (isLong)
            {
                sar = Math.Min(sar, Math.Min(candles[i - 1].Low, candles[Math.Max(0, i - 2)].Low));
                if (c.Low < sar) { isLong = false; sar = ep; ep = c.Low; af = accelerationStart; }
                else if (c.High > ep) { ep = c.High; af = Math.Min(af + accelerationStart, accelerationMax); }
            }
            else
            {
                sar = Math.Max(sar, Math.Max(candles[i - 1].High, candles[Math.Max(0, i - 2)].High));
                if (c.High > sar) { isLong = true; sar = ep; ep = c.High; af = accelerationStart; }
                else if (c.Low < ep) { ep = c.Low; af = Math.Min(af + accelerationStart, accelerationMax); }
            }
            points.Add(new SarPoint(i, sar, isLong));
        }
        return points;
    }
}

public static class DEMAIndicator
{
    public static double[] Calculate(IReadOnlyList<double> closes, int period)
    {
        var e1 = EMA(closes, period);
        var e2 = EMA(e1, period);
        return e1.Select((v, i) => 2 * v - e2[i]).ToArray();
    }
}

public static class TEMAIndicator
{
    public static double[] Calculate(IReadOnlyList<double> closes, int period)
    {
        var e1 = EMA(closes, period);
        var e2 = EMA(e1, period);
        var e3 = EMA(e2, period);
        return e1.Select((v, i) => 3 * v - 3 * e2[i] + e3[i]).ToArray();
    }
}

/// <summary>Fractal Adaptive Moving Average (Ehlers) over the median price.</summary>
public static class FramaIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles, int period)
    {
        int n = period % 2 == 0 ? period : period + 1;
        int half = n / 2;
        var result = NaNs(candles.Count);
        if (candles.Count < n) return result;
        double frama = (candles[n - 1].High + candles[n - 1].Low) / 2;
        result[n - 1] = frama;
        for (int i = n; i < candles.Count; i++)
        {
            double n1 = Range(candles, i - n + 1, half) / half;
            double n2 = Range(candles, i - half + 1, half) / half;
            double n3 = Range(candles, i - n + 1, n) / n;
            double alpha = 0.01;
            if (n1 > 0 && n2 > 0 && n3 > 0)
            {
                double d = (Math.Log(n1 + n2) - Math.Log(n3)) / Math.Log(2);
                alpha = Math.Clamp(Math.Exp(-4.6 * (d - 1)), 0.01, 1);
            }
            double price = (candles[i].High + candles[i].Low) / 2;
            frama = alpha * price + (1 - alpha) * frama;
            result[i] = frama;
        }
        return result;
    }

    private static double Range(IReadOnlyList<Candle> c, int start, int count)
    {
        double hi = double.MinValue, lo = double.MaxValue;
        for (int j = start; j < start + count; j++) { hi = Math.Max(hi, c[j].High); lo = Math.Min(lo, c[j].Low); }
        return hi - lo;
    }
}

/// <summary>Bill Williams' fractals: the bar's High where it tops two bars each side, its Low where it
/// bottoms them, NaN elsewhere.</summary>
public static class FractalsIndicator
{
    public static double[] Calculate(IReadOnlyList<Candle> candles)
    {
        var result = NaNs(candles.Count);
        for (int i = 2; i < candles.Count - 2; i++)
        {
            double h = candles[i].High, l = candles[i].Low;
            bool up = h > candles[i - 1].High && h > candles[i - 2].High && h > candles[i + 1].High && h > candles[i + 2].High;
            bool down = l < candles[i - 1].Low && l < candles[i - 2].Low && l < candles[i + 1].Low && l < candles[i + 2].Low;
            if (up) result[i] = h;
            else if (down) result[i] = l;
        }
        return result;
    }
}
