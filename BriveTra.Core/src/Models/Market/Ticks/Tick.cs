/*
 * Holds one symbol's bid and ask with the day's high and low, and derives spread and mid from
 * them. Create stamps the current UTC time.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Ticks;

public sealed class Tick
{
    public SymbolId SymbolId { get; set; }
    public string SymbolName { get; set; } = string.Empty;

    public double Bid { get; set; }
    public double Ask { get; set; }
    public double High { get; set; }
    public double Low { get; set; }

    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Recomputed on each read. With bid 1.1000 and ask 1.1002, the spread is about 0.0002 and the
    /// mid about 1.1001.
    /// </summary>
    public double Spread => Ask - Bid;
    public double Mid => (Ask + Bid) / 2.0;

    /// <summary>
    /// Timestamp comes from DateTime.UtcNow, so it records when the object was built, not the time
    /// of any incoming quote.
    /// </summary>
    public static Tick Create(
        SymbolId symbolId,
        string symbolName,
        double bid,
        double ask,
        double high,
        double low)
        => new Tick
        {
            SymbolId = symbolId,
            SymbolName = symbolName,
            Bid = bid,
            Ask = ask,
            High = high,
            Low = low,
            Timestamp = DateTime.UtcNow
        };
}
