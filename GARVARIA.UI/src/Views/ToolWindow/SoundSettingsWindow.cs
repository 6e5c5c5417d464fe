using Avalonia;
using Avalonia.Controls;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.Views.ToolWindow
{
    /// <summary>
    /// The toolbar's Sound settings, built in code like CalculatorWindow: one switch that turns the
    /// program's sounds on or off (SoundService.IsEnabled, which keeps it across a restart).
    /// </summary>
    public class SoundSettingsWindow : CalculatorStyleWindow
    {
        public SoundSettingsWindow() : base("Sound Settings", 300)
        {
            var enabled = new CheckBox
            {
                Content = "Play sounds (trades, alerts, errors)",
                IsChecked = SoundService.Instance.IsEnabled,
                Margin = new Thickness(16, 12, 16, 16)
            };
            enabled.IsCheckedChanged += (_, _) => SoundService.Instance.IsEnabled = enabled.IsChecked == true;
            SetCard(enabled);
        }
    }
}
