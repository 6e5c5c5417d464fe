/*
 * Links the toolbar's selection state to drawing-mode changes, but only when the application, main
 * view and chart controller all exist.
 */
using GARVARIA.UI.Views;

namespace GARVARIA.UI.ViewModels;

public partial class ToolbarConfigurationViewModel
{
    partial void SubscribeToChartController()
    {
        if (Avalonia.Application.Current is { } app &&
            app.GetMainView<MainView>() is { } mainView &&
            mainView.GetChartController() is { } chartController)
        {
            chartController.OnDrawingModeChanged += UpdateSelectionState;
        }
    }
}
