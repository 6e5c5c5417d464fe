using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.Models;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// One candle row as the candles API sends it (POST Candles/Last, and the V2 bars mapped onto the
/// same shape). Time is in Unix seconds (UTC); DateTimeString is the same instant as text.
/// </summary>
public class CandleDto
{
    public SymbolId SymbolId { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
    public string? DateTimeString { get; set; }
    public long Time { get; set; }

    /// <summary>
    /// The chart candle for this row, with its time in UTC. A row without Unix seconds falls back
    /// to its time text.
    /// </summary>
    public OHLCData ToOHLCData()
    {
        var time = Time > 0 || string.IsNullOrWhiteSpace(DateTimeString)
            ? DateTimeOffset.FromUnixTimeSeconds(Time).UtcDateTime
            : DateTime.Parse(DateTimeString, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

        return new OHLCData
        {
            Time = time,
            Open = Open,
            High = High,
            Low = Low,
            Close = Close,
            Volume = Volume
        };
    }
}
