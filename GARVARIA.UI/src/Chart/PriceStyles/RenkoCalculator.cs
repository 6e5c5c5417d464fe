using System;
using System.Collections.Generic;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.PriceStyles;

/// <summary>One Renko brick: the time of the candle that completed it and its price span.</summary>
public readonly record struct RenkoBrick(long Time, double Open, double Close)
{
    public bool IsUp => Close > Open;
}

/// <summary>
/// Renko bricks of a fixed size built from closes: a new brick is laid each time the close moves
/// one brick beyond the last brick's end (two bricks to turn around).
/// </summary>
public static class RenkoCalculator
{
    public static List<RenkoBrick> Calculate(List<Candle> candles, double brickSize)
    {
        var bricks = new List<RenkoBrick>();
        if (candles.Count == 0 || brickSize <= 0) return bricks;
        double top = Math.Floor(candles[0].Close / brickSize) * brickSize;
        double bottom = top;
        foreach (var c in candles)
        {
            while (c.Close >= top + brickSize)
            {
                bricks.Add(new RenkoBrick(c.Time, top, top + brickSize));
                bottom = top;
                top += brickSize;
            }
            while (c.Close <= bottom - brickSize)
            {
                bricks.Add(new RenkoBrick(c.Time, bottom, bottom - brickSize));
                top = bottom;
                bottom -= brickSize;
            }
        }
        return bricks;
    }

    public static IReadOnlyList<Candle> ToCandles(List<RenkoBrick> bricks)
    {
        var result = new List<Candle>(bricks.Count);
        foreach (var b in bricks)
            result.Add(new Candle(b.Time, b.Open, Math.Max(b.Open, b.Close), Math.Min(b.Open, b.Close), b.Close));
        return result;
    }
}
