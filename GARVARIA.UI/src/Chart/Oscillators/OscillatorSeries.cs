using Avalonia.Media;

namespace GARVARIA.UI.Chart.Oscillators;

/// <summary>
/// Defines a single data series within an oscillator panel.
/// Multiple series can be drawn in the same panel (e.g. %K and %D lines for Stochastic).
/// </summary>
public class OscillatorSeries
{
    /// <summary>Name shown in the legend, e.g. "RSI", "MACD", "Signal"</summary>
    public string Name { get; set; } = "";

    /// <summary>Pre-computed indicator values, one value per bar.</summary>
    public double[] Values { set => field = value; get; } = Array.Empty<double>();

    /// <summary>Primary line colour</summary>
    public Color LineColor { get; set; } = Color.Parse("#FFFFFF");

    /// <summary>Line width in device pixels</summary>
    public double LineThickness { get; set; } = 1.5;

    /// <summary>How this series is rendered in the panel.</summary>
    public OscillatorRenderMode RenderMode { get; set; }

    /// <summary>Colour for positive values in histogram mode</summary>
    public Color HistogramPositiveColor { get; set; } = Color.Parse("#26A69A");

    /// <summary>Colour for negative values in histogram mode</summary>
    public Color HistogramNegativeColor { get; set; } = Color.Parse("#EF5350");
}
