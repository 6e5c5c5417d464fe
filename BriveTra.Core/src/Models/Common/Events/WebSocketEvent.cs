using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.Common.Events;

/// <summary>
/// A push message envelope: { "eventType", "eventOwner", "subscriptionType", "value" }.
/// </summary>
public class WebSocketEvent<T>
{
    [JsonPropertyName("eventType")]
    public int EventType { get; set; }

    [JsonPropertyName("eventOwner")]
    public ulong? EventOwner { get; set; }

    [JsonPropertyName("subscriptionType")]
    public int? SubscriptionType { get; set; }

    [JsonPropertyName("value")]
    public T? Value { get; set; }
}

/// <summary>
/// Event kinds carried in a WebSocketEvent.
/// </summary>
public static class WebSocketConstants
{
    public static class Type
    {
        public const int Insert = 1;
        public const int Update = 2;
        public const int Delete = 3;
    }
}
