/*
 * Keeps one action handler per DrawingMode and routes pointer events to the single active one.
 * ActivateMode deactivates the current handler, pushes the mode to the bridge and then activates
 * the handler registered for that mode. Pointer calls reach a handler only while it reports
 * IsActive. Preview points are read only from handlers derived from ChartActionHandlerBase.
 */
using ScottPlot;
using ScottPlot.Avalonia;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers;

public class ChartHandlerManager(IChartToolbarBridge bridge)
{
    private readonly IChartToolbarBridge _bridge = bridge;
    private readonly Dictionary<DrawingMode, IChartActionHandler> _handlers = [];

    public IChartActionHandler? ActiveHandler { get; private set; }

    public DrawingMode CurrentMode => _bridge.CurrentDrawingMode;

    public void RegisterHandler(DrawingMode mode, IChartActionHandler handler)
    {
        // Registering a mode again replaces its earlier handler.
        _handlers[mode] = handler;
    }

    public void ActivateMode(DrawingMode mode)
    {
        // Deactivate current mode
        if (ActiveHandler != null)
        {
            ActiveHandler.Deactivate();
            ActiveHandler = null;
        }

        // The bridge gets the mode even when no handler is registered for it; ActiveHandler then
        // stays null and pointer events go unhandled.
        _bridge.SetDrawingMode(mode);

        // Activate new mode if it's registered (skip None mode)
        if (mode != DrawingMode.None && _handlers.TryGetValue(mode, out var handler))
        {
            handler.Activate();
            ActiveHandler = handler;
        }
    }

    /// <summary>
    ///     Deactivate all modes
    /// </summary>
    public void DeactivateAll()
    {
        // Every registered handler is deactivated, not only the active one.
        foreach (var handler in _handlers.Values)
            handler.Deactivate();

        ActiveHandler = null;
        _bridge.SetDrawingMode(DrawingMode.None);
    }

    public bool IsAnyModeActive()
    {
        return ActiveHandler is { IsActive: true };
    }

    public void ResetAll()
    {
        foreach (var handler in _handlers.Values)
            handler.Reset();

        ActiveHandler = null;
        _bridge.SetDrawingMode(DrawingMode.None);
    }

    public bool HandlePointerPressed(Coordinates coords, AvaPlot avaPlot)
    {
        // Returns false when no handler is active, or when the active handler does not consume the
        // press.
        return ActiveHandler is { IsActive: true } &&
               ActiveHandler.OnPointerPressed(coords, avaPlot);
    }

    public bool HandlePointerMoved(Coordinates coords, AvaPlot avaPlot)
    {
        return ActiveHandler is { IsActive: true } &&
               ActiveHandler.OnPointerMoved(coords, avaPlot);
    }

    public bool HandlePointerReleased(Coordinates coords, AvaPlot avaPlot)
    {
        return ActiveHandler is { IsActive: true } &&
               ActiveHandler.OnPointerReleased(coords, avaPlot);
    }

    public List<Coordinates>? GetActivePreviewPoints()
    {
        // Handlers not derived from ChartActionHandlerBase expose no preview points, so null is
        // returned.
        return ActiveHandler is ChartActionHandlerBase handlerBase
            ? handlerBase.PreviewPoints
            : null;
    }

    public void ClearActivePreviewPoints()
    {
        if (ActiveHandler is ChartActionHandlerBase handlerBase)
            handlerBase.PreviewPoints = null;
    }

    /// <summary>
    ///     Try to get a specific handler type
    /// </summary>
    public T? GetHandler<T>(DrawingMode mode) where T : class, IChartActionHandler
    {
        // Null covers both an unregistered mode and a handler of a different type.
        return _handlers.TryGetValue(mode, out var handler) ? handler as T : null;
    }
}
