using Avalonia.Controls;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.ViewModels.ToolWindow;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Services;

/// <summary>
/// The tool windows of the toolbar and the chart toolbar.
/// </summary>
public sealed partial class TradingWindowManager
{
    static partial void CreateCalculatorWindow(ref Window? window) =>
        window = new CalculatorWindow { DataContext = new CalculatorViewModel() };

    static partial void CreateForexCalculatorWindow(ref Window? window) =>
        window = new ForexCalculatorWindow { DataContext = new ForexCalculatorViewModel() };

    static partial void CreateSoundSettingsWindow(ref Window? window) => window = new SoundSettingsWindow();

    static partial void CreateUserSearchWindow(ref Window? window) => window = new UserSearchWindow();
    static partial void CreateTemplateManagerWindow(ref Window? window) => window = new TemplateManagerWindow();
    static partial void CreateTaskManagerWindow(ref Window? window) => window = new TaskManagerWindow();

    /// <summary>
    /// The account window of the toolbar's Account button: this client's sessions (terminate one
    /// or all others) and the password change.
    /// </summary>
    static partial void CreateUserProfileWindow(ref Window? window)
    {
        var viewModel = new DevicesViewModel();
        window = new DevicesWindow { DataContext = viewModel };
        _ = viewModel.LoadAsync();
    }
}
