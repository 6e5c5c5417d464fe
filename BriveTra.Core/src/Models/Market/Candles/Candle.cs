using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Candles;

/// <summary>
/// One OHLC bar of a symbol. TimeFrame is the period in minutes.
/// </summary>
public class Candle
{
    public SymbolId SymbolId { get; set; }
    public string SymbolName { get; set; } = string.Empty;
    public DateTime OpenTime { get; set; }
    public DateTime CloseTime { get; set; }
    public int TimeFrame { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
    public int? TickCount { get; set; }
    public bool IsComplete { get; set; }
}
