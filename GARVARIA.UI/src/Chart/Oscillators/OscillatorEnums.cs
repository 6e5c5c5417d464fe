using Avalonia;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Oscillators;

/// <summary>
/// Drawing tools available inside an oscillator pane, a smaller set than the main chart's.
/// </summary>
public enum OscillatorDrawingType
{
    Trendline,
    HorizontalLine,
    VerticalLine
}

/// <summary>
/// Rendering mode for oscillator.
/// </summary>
public enum OscillatorRenderMode
{
    /// <summary>Render line only</summary>
    Line,
    
    /// <summary>Render histogram (bars) only</summary>
    Histogram,
    
    /// <summary>Render both line and histogram</summary>
    LineAndHistogram
}
