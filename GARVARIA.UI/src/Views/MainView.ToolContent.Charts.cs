using Avalonia.Controls;
using GARVARIA.UI.Controls;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views;

public partial class MainView
{
    private static partial class ToolContent
    {
        /// <summary>
        /// Content of the chart area (the MDI host of the chart windows).
        /// </summary>
        static partial void BuildChartArea(ref Control? content) => content = new MdiHost();
    }
}
