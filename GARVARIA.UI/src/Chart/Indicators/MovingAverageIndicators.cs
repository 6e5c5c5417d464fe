using System;
using System.Collections.Generic;

namespace GARVARIA.UI.Chart.Indicators;

/// <summary>
/// Moving averages over a value series. Every result has the input's length; bars before the
/// first full window are NaN.
/// </summary>
public static class MovingAverageIndicators
{
    public static double[] SMA(IReadOnlyList<double> values, int period)
    {
        var result = NaNs(values.Count);
        if (period <= 0 || values.Count < period) return result;
        double sum = 0;
        for (int i = 0; i < values.Count; i++)
        {
            sum += values[i];
            if (i >= period) sum -= values[i - period];
            if (i >= period - 1) result[i] = sum / period;
        }
        return result;
    }

    /// <summary>Exponential average seeded with the SMA of the first window.</summary>
    public static double[] EMA(IReadOnlyList<double> values, int period)
    {
        var result = NaNs(values.Count);
        int first = FirstValid(values);
        if (period <= 0 || first < 0 || values.Count - first < period) return result;
        double k = 2.0 / (period + 1);
        double seed = 0;
        for (int i = first; i < first + period; i++) seed += values[i];
        double ema = seed / period;
        result[first + period - 1] = ema;
        for (int i = first + period; i < values.Count; i++)
        {
            if (double.IsNaN(values[i])) { result[i] = ema; continue; }
            ema = values[i] * k + ema * (1 - k);
            result[i] = ema;
        }
        return result;
    }

    public static double[] WMA(IReadOnlyList<double> values, int period)
    {
        var result = NaNs(values.Count);
        if (period <= 0 || values.Count < period) return result;
        double denominator = period * (period + 1) / 2.0;
        for (int i = period - 1; i < values.Count; i++)
        {
            double sum = 0;
            for (int j = 0; j < period; j++)
                sum += values[i - j] * (period - j);
            result[i] = sum / denominator;
        }
        return result;
    }

    /// <summary>Smoothed (Wilder) average: SMA seed, then (prev * (n - 1) + value) / n.</summary>
    public static double[] SMMA(IReadOnlyList<double> values, int period)
    {
        var result = NaNs(values.Count);
        int first = FirstValid(values);
        if (period <= 0 || first < 0 || values.Count - first < period) return result;
        double sum = 0;
        for (int i = first; i < first + period; i++) sum += values[i];
        double smma = sum / period;
        result[first + period - 1] = smma;
        for (int i = first + period; i < values.Count; i++)
        {
            smma = (smma * (period - 1) + values[i]) / period;
            result[i] = smma;
        }
        return result;
    }

    internal static double[] NaNs(int count)
    {
        var a = new double[count];
        Array.Fill(a, double.NaN);
        return a;
    }

    internal static int FirstValid(IReadOnlyList<double> values)
    {
        for (int i = 0; i < values.Count; i++)
            if (!double.IsNaN(values[i])) return i;
        return -1;
    }

    /// <summary>Moves a series right by shift bars (the Alligator's and Ichimoku's forward offsets).</summary>
    internal static double[] Shift(double[] values, int shift)
    {
        var result = NaNs(values.Length);
        for (int i = 0; i < values.Length; i++)
            if (i + shift >= 0 && i + shift < values.Length) result[i + shift] = values[i];
        return result;
    }
}
