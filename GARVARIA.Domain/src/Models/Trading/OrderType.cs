namespace GARVARIA.Domain.Models.Trading;

/// <summary>
/// Typ objednávky
/// </summary>
public enum OrderType
{
    /// <summary>
    /// Market order - okamžitá realizácia
    /// </summary>
    Market,
    
    /// <summary>
    /// Limit order - vykonáva sa pri dosiahnutí konkrétnej ceny
    /// </summary>
    Limit,
    
    /// <summary>
    /// Stop order - aktivuje sa pri dosiahnutí stop ceny
    /// </summary>
    Stop,
    
    /// <summary>
    /// Stop-Limit order - kombinácia stop a limit
    /// </summary>
    StopLimit,

    BuyLimit = Limit,
    BuyStop = Stop
}
