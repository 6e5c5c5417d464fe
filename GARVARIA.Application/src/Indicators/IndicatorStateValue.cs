using System.Text.Json;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Reads a value a calculator put into its state: the plain value when the state was kept in
/// memory, a JsonElement when the state was read back from the indicator cache's file.
/// </summary>
internal static class IndicatorStateValue
{
    internal static double ToDouble(object? value) =>
        value is JsonElement element ? element.GetDouble() : Convert.ToDouble(value);

    internal static double? ToNullableDouble(object? value) =>
        value is null or JsonElement { ValueKind: JsonValueKind.Null } ? null : ToDouble(value);

    internal static int ToInt32(object? value) =>
        value is JsonElement element ? element.GetInt32() : Convert.ToInt32(value);

    internal static bool ToBoolean(object? value) =>
        value is JsonElement element ? element.GetBoolean() : Convert.ToBoolean(value);
}
