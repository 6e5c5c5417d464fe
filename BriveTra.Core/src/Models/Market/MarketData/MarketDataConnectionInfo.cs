using BriveTra.Core.Enums;

namespace BriveTra.Core.Models.Market.MarketData;

/// <summary>
/// State of the market-data hub connection.
/// </summary>
public class MarketDataConnectionInfo
{
    public string? ConnectionId { get; set; }
    public EnConnectionState State { get; set; }
    public string HubUrl { get; set; } = string.Empty;
    public int SubscribedSymbolsCount { get; set; }
}
