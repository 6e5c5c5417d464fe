namespace GARVARIA.Domain.Models;

/// <summary>
/// One candle: its open time and the open, high, low, close prices and volume.
/// </summary>
public class OHLCData
{
    public DateTime Time { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
}
