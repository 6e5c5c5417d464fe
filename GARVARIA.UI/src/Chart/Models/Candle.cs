/*
 * Immutable price bar with time, open, high, low, close and volume, plus body and shadow sizes
 * derived from them.
 */
namespace GARVARIA.UI.Chart.Models;

/// <summary>
/// 动态K线数据对象。
/// </summary>
public readonly struct Candle
{
    public Candle(long time, double open, double high, double low, double close, double volume = 0)
    {
        Time = time;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        Volume = volume;
    }

    public long Time { get; init; }
    public double Open { get; init; }
    public double High { get; init; }
    public double Low { get; init; }
    public double Close { get; init; }
    public double Volume { get; init; }

    /// <summary>
    /// A bar whose Close equals Open counts as bullish, never bearish.
    /// </summary>
    public bool IsBullish => Close >= Open;
    public bool IsBearish => Close < Open;
    public double BodySize => Math.Abs(Close - Open);
    /// <summary>
    /// Shadows are measured from the body edge: the body top is Close for bullish bars and Open for
    /// bearish ones. Example: O=10, C=12, H=13, L=9 gives an upper shadow of 1 and a lower shadow
    /// of 1.
    /// </summary>
    public double UpperShadow => IsBullish ? High - Close : High - Open;
    public double LowerShadow => IsBullish ? Open - Low : Close - Low;
}
