namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// Source price type for indicator calculations
/// </summary>
public enum PriceSource
{
    /// <summary>
    /// The enum names match the Source strings, although the WWS calculator uses only five of them.
    /// </summary>
    Open = 0,
    High = 1,
    Low = 2,
    Close = 3,
    Typical = 4,   // (High + Low + Close) / 3
    Weighted = 5,  // (High + Low + Close + Open) / 4
    Median = 6     // (High + Low) / 2
}
