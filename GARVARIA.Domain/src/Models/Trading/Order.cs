/*
 * Holds one trading order: identity and request fields are fixed at creation, while status,
 * stop-loss, take-profit and fill totals can be updated afterwards.
 */
using System;

namespace GARVARIA.Domain.Models.Trading;

public sealed class Order
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Defaults to a new GUID written as 32 hex digits without hyphens, generated separately from
    /// Id.
    /// </summary>
    public string ClientOrderId { get; init; } = Guid.NewGuid().ToString("N");
    public string Symbol { get; init; } = "";
    public OrderSide Side { get; init; }
    public OrderType Type { get; init; }
    public decimal Volume { get; init; }
    public decimal? Price { get; init; } // for lmt/stp
    public decimal? StopLoss { get; set; }
    public decimal? TakeProfit { get; set; }

    public OrderStatus Status { get; set; }

    // Fill info
    public decimal FilledVolume { get; set; } = 0m;

    /// <summary>
    /// Starts at zero, like FilledVolume, until a fill sets it.
    /// </summary>
    public decimal AvgFillPrice { get; set; } = 0m;
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public string? Comment { get; init; }
    public long Magic { get; init; }
}
