/*
 * Models an open position whose volume and stop-loss/take-profit levels can change after opening,
 * and computes its unrealized profit or loss.
 */
using System;

namespace GARVARIA.Domain.Models.Trading;

public sealed class Position
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Symbol { get; init; } = "";
    public PositionSide Side { get; init; }
    public decimal Volume { get; set; } // mutable for partials
    public decimal EntryPrice { get; init; }
    public DateTime OpenedUtc { get; init; } = DateTime.UtcNow;
    public decimal? StopLoss { get; set; }
    public decimal? TakeProfit { get; set; }
    public long Magic { get; init; }

    /// <summary>
    /// Favourable price move divided by pointSize, times pipValue and Volume; e.g. Long at 1.1000,
    /// current 1.1050, pointSize 0.0001, pipValue 10, Volume 2 gives 1000. Zero pointSize throws.
    /// </summary>
    public decimal UnrealizedPnL(decimal current, decimal pipValue, decimal pointSize)
        => (Side == PositionSide.Long ? current - EntryPrice : EntryPrice - current)
           / pointSize * pipValue * Volume;
}
