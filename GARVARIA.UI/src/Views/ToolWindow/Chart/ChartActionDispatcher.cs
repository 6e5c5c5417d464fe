/*
 * Turns each ChartViewModel request event into a ChartToolbarAction sent through
 * IChartToolbarBridge, so the view model never calls the bridge itself. ConnectViewModel must be
 * called once per view model; each handler holds a reference to this dispatcher's bridge for as
 * long as the view model keeps it.
 */
using GARVARIA.UI.ViewModels;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Connects ChartViewModel events to ChartToolbarBridge.
/// </summary>
public class ChartActionDispatcher
{
    /// <summary>
    /// Every forwarded action goes through this bridge. The constructor does not check it for null,
    /// so a null bridge fails only when the first event fires.
    /// </summary>
    private readonly IChartToolbarBridge _bridge;

    public ChartActionDispatcher(IChartToolbarBridge bridge)
    {
        _bridge = bridge;
    }

    /// <summary>
    /// Subscribe to all ChartViewModel events and forward them to the bridge.
    /// </summary>
    public void ConnectViewModel(ChartViewModel viewModel)
    {
        // Each simple event maps to exactly one action and carries no payload. Calling
        // ConnectViewModel twice on the same view model adds a second set of handlers, and every
        // action is then sent twice.
        viewModel.OnZoomInRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.ZoomIn);
        viewModel.OnZoomOutRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.ZoomOut);
        viewModel.OnZoomResetRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.ZoomReset);
        viewModel.OnMouseRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.Mouse);
        viewModel.OnPlusRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.Plus);
        viewModel.OnRemoveReadingsRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.RemoveReadings);
        viewModel.OnTrendLineRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.TrendLine);
        viewModel.OnHorizontalLineRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.HorizontalLine);
        viewModel.OnVerticalLineRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.VerticalLine);
        viewModel.OnArrowedLineRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.ArrowedLine);
        viewModel.OnRayRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.Ray);
        viewModel.OnFibonacciRetracementRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.FibonacciRetracement);
        viewModel.OnFibonacciProjectionRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.FibonacciProjection);
        viewModel.OnFibonacciChannelRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.FibonacciChannel);
        viewModel.OnFibonacciFanRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.FibonacciFan);
        viewModel.OnFreeHandModeRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.FreeHand);
        viewModel.OnAddTextRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.AddText);
        viewModel.OnAddLabelRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.AddLabel);
        viewModel.OnEditModeRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.EditMode);
        viewModel.OnKeepDrawingRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.KeepDrawing);
        viewModel.OnClearDrawingsRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.ClearDrawings);
        viewModel.OnAppearanceRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.ToggleAppearance);
        viewModel.OnLoginRequested += () => _bridge.SendToolbarAction(ChartToolbarAction.Login);
        // This is the only event that carries data.
        viewModel.OnLoadSymbolChartRequested += (symbolName, symbolId, period, candleCount) =>
        {
            // The symbol name, symbol id and period are copied into a LoadSymbolChartPayload and
            // sent along with the action.
            var payload = new LoadSymbolChartPayload { SymbolName = symbolName, SymbolId = symbolId, Period = period };
            _bridge.SendToolbarAction(ChartToolbarAction.LoadSymbolChart, payload);
        };
    }
}
