/*
 * Hooks a ChartView's ChartTabViewModel: it stores it, subscribes OnLegacyPropertyChanged to its
 * PropertyChanged and sets the ref flag; any other content leaves the flag unchanged.
 */
using GARVARIA.UI.Views.ToolWindow;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services.AiAssistant
{
    public sealed partial class ActiveChartTracker
    {
        partial void HookLegacyVm(object? content, ref bool hooked)
        {
            if (content is ChartView cv && cv.DataContext is ChartTabViewModel legacy)
            {
                _legacyVm = legacy;
                legacy.PropertyChanged += OnLegacyPropertyChanged;
                hooked = true;
            }
        }
    }
}
