namespace BriveTra.Core.Models.Trading.History;

/// <summary>
/// Represents the type of trading operation that can be performed by financial instruments.
/// </summary>
public enum DealType : int
{
    /// <summary>
    /// Numbering starts at zero here, unlike the other enums in these models.
    /// </summary>
    Open = 0,
    Close = 1,
}
