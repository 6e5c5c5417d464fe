using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace GARVARIA.UI.Chart;

/// <summary>
/// Interface for chart controls that support drawing tools and positions
/// </summary>
public interface IChartControl
{
    /// <summary>
    /// Converts pixel position to chart coordinates (time and price)
    /// </summary>
    ChartCoordinates PixelToCoordinates(Point pixel);

    /// <summary>
    /// Converts chart coordinates to pixel position
    /// </summary>
    Point CoordinatesToPixel(ChartCoordinates coordinates);

    /// <summary>
    /// Gets the chart bounds for rendering
    /// </summary>
    Rect ChartBounds { get; }

    /// <summary>
    /// Gets the number of candles in current chart
    /// </summary>
    int CandleCount { get; }

    /// <summary>
    /// Triggers chart refresh/re-render
    /// </summary>
    void Refresh();

    /// <summary>
    /// Gets the current visible X range (start index, end index)
    /// </summary>
    (int Start, int End) GetVisibleXRange();

    /// <summary>
    /// Gets the current visible Y range (min, max)
    /// </summary>
    (double Min, double Max) GetVisibleYRange();

    /// <summary>
    /// Sets the visible X range
    /// </summary>
    void SetVisibleXRange(int start, int end);

    /// <summary>
    /// Sets the visible Y range
    /// </summary>
    void SetVisibleYRange(double min, double max);
}
