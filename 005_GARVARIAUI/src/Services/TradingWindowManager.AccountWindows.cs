using Avalonia.Controls;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Services;

/// <summary>
/// The tool windows of the toolbar's account group that have no code yet: forex calculator, sound
/// settings.
/// </summary>
public sealed partial class TradingWindowManager
{
    static partial void CreateForexCalculatorWindow(ref Window? window) => window = new ForexCalculatorWindow();
    static partial void CreateSoundSettingsWindow(ref Window? window) => window = new SoundSettingsWindow();
}
