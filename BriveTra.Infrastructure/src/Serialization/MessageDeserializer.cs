/*
 * Parses WebSocket envelopes shaped as eventType, eventOwner, subscriptionType and value into
 * WebSocketMessage objects, reading each header field under its camel-case or Pascal-case name and
 * accepting JSON numbers or numeric strings. The typed path binds value to T with the shared
 * JsonSerializer default options, while the raw path keeps value as a detached JsonElement, and
 * ExtractEventType reads only the header. Blank input, non-object roots and malformed JSON yield
 * null, the last with a logged warning.
 */
using System.Text.Json;
using BriveTra.Core.Enums;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Infrastructure.Serialization;

/// <summary>
/// Envelope for one parsed message; EventOwner and SubscriptionType stay null when their field is
/// absent or not an integer.
/// </summary>
public sealed class WebSocketMessage<T>
{
    public EnWebSocketEventType EventType { get; set; }
    public long? EventOwner { get; set; }
    public int? SubscriptionType { get; set; }
    public T? Value { get; set; }
}

public sealed class MessageDeserializer
{
    #region Singleton
    private static readonly Lazy<MessageDeserializer> _instance = new(() => new MessageDeserializer());
    public static MessageDeserializer Instance => _instance.Value;
    #endregion

    #region Fields
    private readonly JsonSerializer _serializer;
    #endregion

    #region Constructor
    private MessageDeserializer()
    {
        _serializer = JsonSerializer.Instance;
    }
    #endregion

    #region Public Methods
    public WebSocketMessage<T>? DeserializeWebSocketMessage<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // A missing or non-integer eventType becomes -1 cast to the enum, so the message is
            // still returned; e.g. {"value":1} gives EventType -1.
            var eventType = (EnWebSocketEventType)(TryGetInt32(root, "eventType", "EventType") ?? -1);
            var eventOwner = TryGetInt64(root, "eventOwner", "EventOwner");
            var subscriptionType = TryGetInt32(root, "subscriptionType", "SubscriptionType");

            // An absent value field still yields a message, with Value left at default.
            if (!TryGetProperty(root, "value", "Value", out var valueElement))
            {
                return new WebSocketMessage<T>
                {
                    EventType = eventType,
                    EventOwner = eventOwner,
                    SubscriptionType = subscriptionType,
                    Value = default
                };
            }

            // Names inside value match case-insensitively through the default options, unlike the
            // envelope names, which match only the two exact spellings.
            var value = System.Text.Json.JsonSerializer.Deserialize<T>(valueElement, _serializer.DefaultOptions);

            return new WebSocketMessage<T>
            {
                EventType = eventType,
                EventOwner = eventOwner,
                SubscriptionType = subscriptionType,
                Value = value
            };
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(nameof(MessageDeserializer), "Failed to deserialize WebSocket message.", exception: ex);
            return null;
        }
    }

    public WebSocketMessage<object?>? DeserializeRawWebSocketMessage(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return null;

            var eventType = (EnWebSocketEventType)(TryGetInt32(root, "eventType", "EventType") ?? -1);
            var eventOwner = TryGetInt64(root, "eventOwner", "EventOwner");
            var subscriptionType = TryGetInt32(root, "subscriptionType", "SubscriptionType");

            var hasValue = TryGetProperty(root, "value", "Value", out var valueElement);

            // Clone detaches the element from the document, which is disposed when the method
            // returns; reading an uncloned element later would throw ObjectDisposedException.
            return new WebSocketMessage<object?>
            {
                EventType = eventType,
                EventOwner = eventOwner,
                SubscriptionType = subscriptionType,
                Value = hasValue ? valueElement.Clone() : null
            };
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(nameof(MessageDeserializer), "Failed to deserialize raw WebSocket message.", exception: ex);
            return null;
        }
    }

    public bool TryDeserializeWebSocketMessage<T>(string json, out WebSocketMessage<T>? message)
    {
        // Shares every null rule of DeserializeWebSocketMessage, so false covers blank, non-object
        // and malformed input alike.
        message = DeserializeWebSocketMessage<T>(json);
        return message != null;
    }

    public EnWebSocketEventType? ExtractEventType(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // Unlike the full parse, a missing eventType gives null here rather than -1.
            var eventTypeValue = TryGetInt32(root, "eventType", "EventType");
            if (eventTypeValue.HasValue)
                return (EnWebSocketEventType)eventTypeValue.Value;

            return null;
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(nameof(MessageDeserializer), "Failed to extract WebSocket event type.", exception: ex);
            return null;
        }
    }
    #endregion

    #region Private Methods
    private static bool TryGetProperty(JsonElement root, string lowerName, string upperName, out JsonElement value)
    {
        // Only the two exact spellings are tried, camel-case first, so a name such as EVENTTYPE is
        // not matched and the camel-case field wins if both exist.
        if (root.TryGetProperty(lowerName, out value) || root.TryGetProperty(upperName, out value))
            return true;

        value = default;
        return false;
    }

    private static int? TryGetInt32(JsonElement root, string lowerName, string upperName)
    {
        if (TryGetProperty(root, lowerName, upperName, out var element))
        {
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value))
                return value;

            // String fallback: "42" yields 42, while a number too large for Int32 or a non-numeric
            // string yields null.
            if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out value))
                return value;
        }

        return null;
    }

    private static long? TryGetInt64(JsonElement root, string lowerName, string upperName)
    {
        if (TryGetProperty(root, lowerName, upperName, out var element))
        {
            // Same rules with 64-bit range, so an owner such as 5000000000 that overflows Int32
            // still parses.
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var value))
                return value;

            if (element.ValueKind == JsonValueKind.String && long.TryParse(element.GetString(), out value))
                return value;
        }

        return null;
    }
    #endregion
}
