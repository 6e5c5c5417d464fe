using BriveTra.Core.Enums;

namespace BriveTra.Core.Models.Account.Parameters;

/// <summary>
/// A client's account-wide terms: margin-call and liquidation points and the GMT offset.
/// </summary>
public class GeneralParameters
{
    public double MarginCallPoint { get; set; }
    public double MinimumLiquidationPoint { get; set; }
    public EnMinimumLiquidationType MinimumLiquidationType { get; set; }
    public double MaximumLiquidationPoint { get; set; }
    public EnMaximumLiquidationType MaximumLiquidationType { get; set; }
    public bool AutoLiquidation { get; set; }
    public TimeSpan GMTOffset { get; set; }
}
