/*
 * Holds one shared pair of System.Text.Json option sets and routes every serialize and deserialize
 * call through them, turning blank input and malformed JSON into default results with a logged
 * warning instead of exceptions. Both option sets read property names case-insensitively, accept
 * numbers written as strings, drop null properties when writing and write enums as camel-case
 * strings while still accepting integers. They differ only in that one camel-cases property names
 * on output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Infrastructure.Serialization;

public sealed class JsonSerializer
{
    #region Singleton
    private static readonly Lazy<JsonSerializer> _instance = new(() => new JsonSerializer());
    public static JsonSerializer Instance => _instance.Value;
    #endregion

    #region Fileds
    private readonly JsonSerializerOptions _camelCaseOptions;
    /// <summary>
    /// Exposed so MessageDeserializer can bind a nested JsonElement with exactly these settings.
    /// </summary>
    internal JsonSerializerOptions DefaultOptions => _defaultOptions;
    private readonly JsonSerializerOptions _defaultOptions;
    #endregion

    #region Constructor
    private JsonSerializer()
    {
        // With no naming policy, names are written as declared, e.g. a UserName property becomes
        // "UserName" here but "userName" with the camel-case options.
        _defaultOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            WriteIndented = false,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        };

        _camelCaseOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            WriteIndented = false,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        };
    }
    #endregion

    #region Public Methods
    public T? Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return default;

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, _defaultOptions);
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(
                nameof(JsonSerializer),
                "Failed to deserialize JSON string.",
                exception: ex);
            // Only JsonException is caught; for a value type T the fallback is that type's
            // default, e.g. 0 for int.
            return default;
        }
    }

    public T? Deserialize<T>(ReadOnlySpan<byte> utf8Json)
    {
        if (utf8Json.IsEmpty)
            return default;

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(utf8Json, _defaultOptions);
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(
                nameof(JsonSerializer),
                "Failed to deserialize UTF8 JSON payload.",
                exception: ex);
            return default;
        }
    }

    public string Serialize<T>(T value)
    {
        // A null value gives the JSON literal "null" without calling the library.
        if (value == null)
            return "null";

        return System.Text.Json.JsonSerializer.Serialize(value, _defaultOptions);
    }

    public string SerializeCamelCase<T>(T value)
    {
        if (value == null)
            return "null";

        return System.Text.Json.JsonSerializer.Serialize(value, _camelCaseOptions);
    }

    public byte[] SerializeToUtf8Bytes<T>(T value)
    {
        // Unlike Serialize, a null value yields an empty array, not the bytes of "null".
        if (value == null)
            return Array.Empty<byte>();

        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, _defaultOptions);
    }

    public bool TryDeserialize<T>(string json, out T? result)
    {
        result = default;

        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            result = System.Text.Json.JsonSerializer.Deserialize<T>(json, _defaultOptions);
            // Success also needs a non-null result, so the input "null" parses without error yet
            // returns false.
            return result != null;
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(
                nameof(JsonSerializer),
                "Failed to deserialize JSON string (TryDeserialize).",
                exception: ex);
            return false;
        }
    }
    #endregion
}
