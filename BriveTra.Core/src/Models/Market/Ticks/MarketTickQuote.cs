/*
 * Reads one quote from JSON and settles its time into Timestamp. Besides "timestamp", four alias
 * properties accept a time under other names. Each alias writes Timestamp only while it still
 * holds default, so among the aliases the first one read wins. A "timestamp" read later overwrites
 * any of them.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Ticks;

public class MarketTickQuote
{
    [JsonPropertyName("symbolID")]
    public SymbolId SymbolId { get; set; }

    [JsonPropertyName("bid")]
    public double Bid { get; set; }
    
    [JsonPropertyName("ask")]
    public double Ask { get; set; }
    
    /// <summary>
    /// Nullable here, unlike in Tick, so a missing high or low stays null rather than becoming
    /// zero.
    /// </summary>
    [JsonPropertyName("high")]
    public double? High { get; set; }

    [JsonPropertyName("low")]
    public double? Low { get; set; }
    
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    [JsonPropertyName("symbolName")]
    public string SymbolName { get; set; } = string.Empty;

    [JsonPropertyName("time")]
    public DateTime? Time
    {
        // Every alias reads as null, so it carries nothing outward and is written as a null value
        // unless the serializer options drop nulls.
        get => null;
        set
        {
            // For example, JSON with serverTime 10:00 followed by time 10:01 leaves Timestamp at
            // 10:00, because time finds Timestamp already set.
            if (value.HasValue && Timestamp == default)
                Timestamp = value.Value;
        }
    }
    
    [JsonPropertyName("serverTime")]
    public DateTime? ServerTime
    {
        get => null;
        set
        {
            if (value.HasValue && Timestamp == default)
                Timestamp = value.Value;
        }
    }
    [JsonPropertyName("serverTimestamp")]
    public DateTime? ServerTimestamp
    {
        get => null;
        set
        {
            if (value.HasValue && Timestamp == default)
                Timestamp = value.Value;
        }
    }
    [JsonPropertyName("dateTime")]
    public DateTime? DateTime_
    {
        get => null;
        set
        {
            if (value.HasValue && Timestamp == default)
                Timestamp = value.Value;
        }
    }
}
