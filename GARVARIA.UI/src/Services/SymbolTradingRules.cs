using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Symbols;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;

namespace GARVARIA.UI.Services;

/// <summary>A symbol's volume rule: smallest and largest volume per deal and the volume step.</summary>
public readonly record struct VolumeRule(double Min, double Max, double Step);

/// <summary>
/// A symbol's volume rule and the tradability check of a volume and side, with the trading
/// layer's own messages (011 TradabilityGuard over SymbolRepository).
/// </summary>
public static class SymbolTradingRules
{
    public static VolumeRule GetVolumeRule(SymbolId symbolId)
    {
        var range = SymbolRepository.Instance.GetVolumeRange(symbolId);
        return new VolumeRule(range.Min, range.Max, range.Step);
    }

    public static VolumeRule GetVolumeRule(Symbol? symbol)
        => symbol == null ? default : new VolumeRule(symbol.MinVolume, symbol.MaxVolume, symbol.VolumeStep);

    /// <summary>
    /// True when the symbol can be traded at this volume and side now; otherwise the reason, e.g.
    /// "Buy rejected: volume exceeds the symbol's maximum.".
    /// </summary>
    public static bool TryValidate(SymbolId symbolId, double volume, EnSideType side, out string? reason)
    {
        var result = TradabilityGuard.CheckOpen(SymbolRepository.Instance, symbolId, volume, side);
        if (result.IsAllowed)
        {
            reason = null;
            return true;
        }
        reason = TradabilityGuard.Describe(result.Reason, side == EnSideType.Buy ? "Buy" : "Sell").Message;
        return false;
    }

    /// <summary>Records a refused trade in the journal and plays the rejection sound.</summary>
    public static void RaiseRejection(string reason, string? symbolName)
    {
        Journal.Add(JournalSource.Trading, $"❌ {symbolName}: {reason}");
        try { SoundService.Instance.PlaySound(SoundType.TradeRejected); } catch { }
    }
}
