using System.Text.Json;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

/// <summary>
/// Reads the "value" of an event envelope with the shared serializer options.
/// </summary>
internal static class WebSocketPayload
{
    /// <summary>
    /// False for a missing, null or unreadable value.
    /// </summary>
    public static bool TryRead<T>(JsonElement? value, out T? result)
    {
        result = default;
        if (value is not { } element || element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return false;

        try
        {
            result = System.Text.Json.JsonSerializer.Deserialize<T>(element, Serialization.JsonSerializer.Instance.DefaultOptions);
            return result != null;
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(nameof(WebSocketPayload), $"Failed to read {typeof(T).Name} from event value.", ex);
            return false;
        }
    }

    /// <summary>
    /// An id event carries the bare id (number or numeric string); an entity carrying "id" is
    /// read the same way.
    /// </summary>
    public static bool TryReadId(JsonElement? value, out ulong id)
    {
        id = 0;
        if (value is not { } element)
            return false;

        switch (element.ValueKind)
        {
            case JsonValueKind.Number:
                return element.TryGetUInt64(out id);
            case JsonValueKind.String:
                return ulong.TryParse(element.GetString(), out id);
            case JsonValueKind.Object:
                if (element.TryGetProperty("id", out var inner) || element.TryGetProperty("Id", out inner))
                    return TryReadId(inner, out id);
                return false;
            default:
                return false;
        }
    }
}
