using Avalonia.Controls;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Services;

/// <summary>
/// The account tool windows of the toolbar: account profile, forex calculator, sound settings.
/// </summary>
public sealed partial class TradingWindowManager
{
    static partial void CreateUserProfileWindow(ref Window? window) => window = new UserProfileWindow();
    static partial void CreateForexCalculatorWindow(ref Window? window) => window = new ForexCalculatorWindow();
    static partial void CreateSoundSettingsWindow(ref Window? window) => window = new SoundSettingsWindow();
}
