namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// Moving Average calculation method
/// </summary>
public enum MAMethod
{
    /// <summary>
    /// The explicit values fix the numeric mapping, so existing members must keep their numbers.
    /// </summary>
    SMA = 0,   // Simple Moving Average
    EMA = 1,   // Exponential Moving Average
    SMMA = 2,  // Smoothed Moving Average
    LWMA = 3   // Linear Weighted Moving Average
}
