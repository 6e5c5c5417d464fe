using System.Linq;
using Avalonia.VisualTree;
using GARVARIA.UI.Views.ToolWindow;
using GARVARIA.UI.Views.ToolWindow.Chart;

namespace GARVARIA.UI.Views;

public partial class MainView
{
    /// <summary>
    /// The chart controller of the first chart window in the chart area, or null when none is open.
    /// </summary>
    public ChartController? GetChartController()
    {
        return this.GetVisualDescendants().OfType<ChartView>().FirstOrDefault()?.GetChartController();
    }
}
