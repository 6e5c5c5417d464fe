namespace GARVARIA.Domain.Models.Trading;

/// <summary>
/// Stav objednávky
/// </summary>
public enum OrderStatus
{
    /// <summary>
    /// Nová objednávka
    /// </summary>
    New,
    
    /// <summary>
    /// Čiastočne vyplnená
    /// </summary>
    PartiallyFilled,
    
    /// <summary>
    /// Vyplnená
    /// </summary>
    Filled,
    
    /// <summary>
    /// Zrušená
    /// </summary>
    Cancelled,
    
    /// <summary>
    /// Zamietnutá
    /// </summary>
    Rejected,

    Pending = New
}
