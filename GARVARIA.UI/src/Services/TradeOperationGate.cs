using System.Collections.Generic;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services;

/// <summary>
/// The answer of a TradeOperationGuard check: allowed, or blocked with the reason (already shown
/// to the user by the guard).
/// </summary>
public readonly record struct TradeOperationGate(bool Allowed, string? Reason)
{
    public static TradeOperationGate Pass() => new(true, null);

    public static TradeOperationGate Fail(string? reason) => new(false, reason);
}

/// <summary>
/// The positions a bulk operation may act on, and those it skips with the reason for each.
/// </summary>
public sealed record BulkPositionFilter(
    bool Allowed,
    IReadOnlyList<PositionViewModel> Eligible,
    IReadOnlyList<(PositionViewModel Item, string Reason)> Skipped,
    string? Reason);
