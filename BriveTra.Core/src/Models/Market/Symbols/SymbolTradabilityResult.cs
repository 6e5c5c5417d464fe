using BriveTra.Core.Enums;

namespace BriveTra.Core.Models.Market.Symbols;

/// <summary>
/// Represents the result of a symbol tradability validation check.
/// </summary>
/// <param name="IsAllowed">
/// Indicates whether trading is allowed for the specified symbol.
/// </param>
/// <param name="Reason">
/// The reason why trading is allowed or denied.
/// </param>
public readonly record struct SymbolTradabilityResult(
    bool IsAllowed,
    EnTradabilityReason Reason)
{
    /// <summary>
    /// Returns a successful validation result indicating that the symbol is tradable.
    /// </summary>
    public static SymbolTradabilityResult Allow()
        => new(true, EnTradabilityReason.Allowed);

    /// <summary>
    /// Returns a failed validation result indicating that the symbol is not tradable.
    /// </summary>
    /// <param name="reason">The reason trading was denied.</param>
    public static SymbolTradabilityResult Deny(EnTradabilityReason reason)
        => new(false, reason);
}
