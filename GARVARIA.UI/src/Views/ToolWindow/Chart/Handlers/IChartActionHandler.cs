using ScottPlot;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers;

/// <summary>
/// Interface for handling chart interactions
/// Strategy Pattern: Each interaction type (drawing, zoom, shift) implements this interface
/// </summary>
public interface IChartActionHandler
{
    /// <summary>
    /// Activates the handler when the corresponding toolbar action is triggered
    /// </summary>
    void Activate();

    /// <summary>
    /// Deactivates the handler when switching to another action
    /// </summary>
    void Deactivate();

    /// <summary>
    /// Processes a pointer press event at the specified coordinates
    /// </summary>
    /// <param name="coords">The coordinates where the event occurred</param>
    /// <param name="avaPlot">The ScottPlot instance</param>
    /// <returns>True if the event was handled; otherwise, false</returns>
    bool OnPointerPressed(Coordinates coords, ScottPlot.Avalonia.AvaPlot avaPlot);

    /// <summary>
    /// Processes a pointer move event at the specified coordinates
    /// </summary>
    /// <param name="coords">The coordinates where the event occurred</param>
    /// <param name="avaPlot">The ScottPlot instance</param>
    /// <returns>True if the event was handled; otherwise, false</returns>
    bool OnPointerMoved(Coordinates coords, ScottPlot.Avalonia.AvaPlot avaPlot);

    /// <summary>
    /// Processes a pointer release event at the specified coordinates
    /// </summary>
    /// <param name="coords">The coordinates where the event occurred</param>
    /// <param name="avaPlot">The ScottPlot instance</param>
    /// <returns>True if the event was handled; otherwise, false</returns>
    bool OnPointerReleased(Coordinates coords, ScottPlot.Avalonia.AvaPlot avaPlot);

    /// <summary>
    /// Resets the state of the handler
    /// </summary>
    void Reset();

    /// <summary>
    /// Gets a value indicating whether the handler is active
    /// </summary>
    bool IsActive { get; }
}
