namespace GARVARIA.Domain.Models.Trading;

/// <summary>
/// Strana pozície v obchode
/// </summary>
public enum PositionSide
{
    /// <summary>
    /// LONG pozícia - kupím a zvyšujem cenu
    /// </summary>
    Long,
    
    /// <summary>
    /// SHORT pozícia - predám a znížim cenu
    /// </summary>
    Short,

    Buy = Long,
    Sell = Short
}
