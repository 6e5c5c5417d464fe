using Avalonia.Controls;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Services;

/// <summary>
/// The tool windows of the toolbar and the chart toolbar.
/// </summary>
public sealed partial class TradingWindowManager
{
    static partial void CreateCalculatorWindow(ref Window? window) => window = new CalculatorWindow();
    static partial void CreateUserSearchWindow(ref Window? window) => window = new UserSearchWindow();
    static partial void CreateTemplateManagerWindow(ref Window? window) => window = new TemplateManagerWindow();
    static partial void CreateTaskManagerWindow(ref Window? window) => window = new TaskManagerWindow();
}
