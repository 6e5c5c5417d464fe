/*
 * Redraws a chart view passed in as content by invalidating its visual, measure and arrange. It
 * refreshes the controller's indicators and sets refreshed so the caller knows the content was
 * handled.
 */
namespace GARVARIA.UI.ViewModels
{
    public partial class ToolbarItemViewModel
    {
        partial void RefreshLegacyChartView(object? content, ref bool refreshed)
        {
            if (content is GARVARIA.UI.Views.ToolWindow.ChartView cv)
            {
                cv.InvalidateVisual();
                cv.InvalidateMeasure();
                cv.InvalidateArrange();

                // Recalculate & Refresh live Indicators
                var controller = cv.GetChartController();
                if (controller != null)
                {
                    controller.RefreshIndicators();
                }
                refreshed = true;
            }
        }
    }
}
