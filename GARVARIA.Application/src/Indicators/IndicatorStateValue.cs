using System.Text.Json;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Reads a value a calculator put into its state: the plain value when the state was kept in
/// memory, a JsonElement when the state was read back from the indicator cache's file. Also keeps
/// and compares the state's last candle.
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

    /// <summary>
    /// The open, high, low, close and volume of the last candle, kept in a state as "LastCandle":
    /// that candle may still be forming, so its prices can change while its time stays.
    /// </summary>
    internal static double[] LastCandle(List<OHLCData> ohlcData) =>
        ohlcData.Count > 0 ? Prices(ohlcData[^1]) : [];

    /// <summary>
    /// Whether the candle at the state's old last index still has the prices kept as "LastCandle";
    /// the caller has checked that the candles reach that index.
    /// </summary>
    internal static bool SameLastCandle(List<OHLCData> ohlcData, IndicatorCalculationState state) =>
        state.CandleCount == 0
        || state.StateData.TryGetValue("LastCandle", out var kept)
            && (kept is JsonElement element ? element.EnumerateArray().Select(e => e.GetDouble()) : kept as IEnumerable<double> ?? [])
                .SequenceEqual(Prices(ohlcData[state.CandleCount - 1]));

    private static double[] Prices(OHLCData candle) => [candle.Open, candle.High, candle.Low, candle.Close, candle.Volume];
}
