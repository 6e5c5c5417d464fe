namespace GARVARIA.UI.Chart.Oscillators;

/// <summary>
/// Defines how oscillator indicator values are rendered
/// </summary>
public enum OscillatorRenderMode
{
    /// <summary>
    /// Render as a single line (default for most oscillators)
    /// </summary>
    Line,

    /// <summary>
    /// Render as histogram bars (e.g., MACD histogram)
    /// </summary>
    Histogram,

    /// <summary>
    /// Render as both line and histogram
    /// </summary>
    LineAndHistogram
}
