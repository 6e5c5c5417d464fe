using System;

namespace GARVARIA.Domain.Models.Trading;

/// <summary>
///     Represents a market tick snapshot of best Bid/Ask for a symbol.
/// </summary>
/// <param name="Symbol">Security symbol, e.g., "EURUSD".</param>
/// <param name="Bid">Best bid.</param>
/// <param name="Ask">Best ask.</param>
/// <param name="Volume">Tick volume (if available).</param>
/// <param name="TimeUtc">UTC timestamp of the tick.</param>
public readonly record struct Tick(string Symbol, decimal Bid, decimal Ask, long Volume, DateTime TimeUtc)
{
    /// <summary>
    /// Decimal arithmetic, so Bid 1.1000 and Ask 1.1002 give exactly 1.1001.
    /// </summary>
    public decimal Mid => (Bid + Ask) / 2;
    /// <summary>
    /// If Bid is above Ask, the spread comes out negative.
    /// </summary>
    public decimal Spread => Ask - Bid;
}
