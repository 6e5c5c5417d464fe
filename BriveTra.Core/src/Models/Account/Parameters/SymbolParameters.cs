/*
 * Holds one symbol's trading terms for a client as plain settable properties, with no checks tying
 * minimum to maximum deal size or initial to maintenance margin.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Parameters;

/// <summary>
/// A client's trading terms for one symbol: spread, close commission, margin and deal size.
/// </summary>
public class SymbolParameters
{
    public SymbolId SymbolId { get; set; }
    public EnSpreadType SpreadType { get; set; }
    public int SpreadValue { get; set; }
    public EnCommissionType CloseCommissionType { get; set; }
    /// <summary>
    /// Nullable, unlike the other numeric terms, so an absent value stays distinct from zero.
    /// </summary>
    public double? CloseCommissionValue { get; set; }
    public EnInitialMarginType InitialMarginType { get; set; }
    public EnReferenceSymbolCalculationType InitialMarginReferenceSymbolCalculationType { get; set; }
    public double InitialMargin { get; set; }
    public double MaintenanceMargin { get; set; }
    public double MinimumAmountPerDeal { get; set; }
    public double MaximumAmountPerDeal { get; set; }
}
