using System;
using System.Collections.Generic;

namespace GARVARIA.Domain.DTOs;

/// <summary>
/// DTO for persisting last-used trading form defaults per symbol.
/// </summary>
public class TradingDefaultsDto
{
    public string Version { get; set; } = "1.0";
    public DateTime LastSaved { get; set; } = DateTime.UtcNow;
    /// <summary>Per-symbol last-used values.</summary>
    public Dictionary<string, SymbolTradingDefaults> Symbols { get; set; } = new();
}

/// <summary>
/// Last-used trading form values for a single symbol.
/// </summary>
public class SymbolTradingDefaults
{
    /// <summary>
    /// Every value is nullable, so a symbol can keep some fields without a saved last-used value.
    /// </summary>
    public decimal? Lot { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public int? PendingType { get; set; }
    public int? Expiration { get; set; }
    public DateTime? ExpirationDate { get; set; }
    /// <summary>
    /// This has no initializer, so it stays null when absent from saved data.
    /// </summary>
    public string Comment { get; set; }
}
