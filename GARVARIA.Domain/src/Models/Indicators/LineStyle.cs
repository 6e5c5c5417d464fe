namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// Line style enumeration with rendering mappings
/// </summary>
public enum LineStyle
{
    /// <summary>
    /// The explicit numbers fix each member's value regardless of declaration order.
    /// </summary>
    Solid = 0,
    Dotted = 1,
    Dashed = 2,
    DashDot = 3
}
