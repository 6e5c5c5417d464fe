namespace GARVARIA.UI.Chart.Oscillators;

/// <summary>
/// A horizontal reference line drawn inside an oscillator panel,
/// e.g. RSI 70/30 overbought/oversold, Stochastic 80/20, zero line.
/// </summary>
public class OscillatorReferenceLine
{
    /// <summary>Y value on the panel's scale where this line should be drawn</summary>
    public double Value { get; set; }

    /// <summary>Colour of the reference line (hex, e.g. "#EF5350")</summary>
    public string ColorHex { get; set; } = "#555555";

    /// <summary>Optional label for the line, e.g. "70", "30"</summary>
    public string? Label { get; set; }

    /// <summary>Dash pattern: solid (false) or dashed (true, default)</summary>
    public bool IsDashed { get; set; } = true;
}
