using System;
namespace GARVARIA.UI.Chart.Oscillators;
/// <summary>
/// Mutable data holder for one shape, fixed by two points, each an integer index paired with a
/// double value; nothing here validates them.
/// </summary>
public class OscillatorPaneDrawing
{
    public OscillatorDrawingType Type { get; set; }
    public int StartIndex { get; set; }
    public double StartValue { get; set; }
    public int EndIndex { get; set; }
    public double EndValue { get; set; }
    /// <summary>
    /// Colour is kept as a hex string whose format is not checked here.
    /// </summary>
    public string ColorHex { get; set; } = "#FFD54F";
    public double Thickness { get; set; } = 2;
    public bool IsDashed { get; set; }
}
