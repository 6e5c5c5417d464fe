/*
 * Binds a JSON message holding an integer eventType and a value list of market symbols.
 */
using System.Text.Json.Serialization;

namespace GARVARIA.Domain.Models;

public class TickMessage
{
    [JsonPropertyName("eventType")] public int EventType { get; set; }

    [JsonPropertyName("value")] public List<MarketSymbol> Value { get; set; } = [];
}
