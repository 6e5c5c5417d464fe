using System;
using System.Collections.Generic;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.PriceStyles;

/// <summary>
/// Heikin-Ashi candles: close = average of O/H/L/C, open = midpoint of the previous HA body,
/// high/low stretched to include both.
/// </summary>
public static class HeikinAshiCalculator
{
    public static IReadOnlyList<Candle> Calculate(List<Candle> candles)
    {
        var result = new List<Candle>(candles.Count);
        for (int i = 0; i < candles.Count; i++)
        {
            var c = candles[i];
            double close = (c.Open + c.High + c.Low + c.Close) / 4;
            double open = i == 0 ? (c.Open + c.Close) / 2 : (result[i - 1].Open + result[i - 1].Close) / 2;
            result.Add(new Candle(c.Time, open, Math.Max(c.High, Math.Max(open, close)), Math.Min(c.Low, Math.Min(open, close)), close, c.Volume));
        }
        return result;
    }
}
