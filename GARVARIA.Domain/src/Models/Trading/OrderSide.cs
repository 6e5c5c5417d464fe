namespace GARVARIA.Domain.Models.Trading;

/// <summary>
/// Side objednávky - BUY alebo SELL
/// </summary>
public enum OrderSide
{
    /// <summary>
    /// BUY - Nákup
    /// </summary>
    Buy,
    
    /// <summary>
    /// SELL - Predaj
    /// </summary>
    Sell
}
