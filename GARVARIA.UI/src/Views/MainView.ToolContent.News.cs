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
        /// Content of the News tool.
        /// </summary>
        static partial void BuildNews(ref Control? content) => content = new NewsView();
    }
}
