using Avalonia;
using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// The toolbar's link to the charts: its buttons send their actions through ChartToolbarBridge to
/// the active chart (the one whose window was clicked), and a finished drawing clears the
/// highlighted tool unless keep-drawing is on.
/// </summary>
public partial class ChartToolbar
{
    private void SendChartTypeAction(ChartToolbarAction action) =>
        ChartToolbarBridge.Instance.SendToolbarAction(action);

    /// <summary>A second click on the highlighted tool button switches the highlight off.</summary>
    private void ToggleActiveToolButton(Button button) =>
        SetActiveToolButton(button.Classes.Contains("active") ? null : button);

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        ChartToolbarBridge.Instance.OnChartStateChanged -= OnChartStateChanged;
        ChartToolbarBridge.Instance.OnChartStateChanged += OnChartStateChanged;
        DetachedFromVisualTree += (_, _) => ChartToolbarBridge.Instance.OnChartStateChanged -= OnChartStateChanged;
    }

    private void OnChartStateChanged(object? sender, ChartStateEventArgs e)
    {
        if (e.State == ChartState.DrawingCompleted)
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateKeepDrawingIndicator);
    }
}
