using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GARVARIA.UI.Views
{
    public partial class IndicatorSettingsView : Window
    {
        /// <summary>
        /// Code-behind for the indicator settings window; its layout is defined in XAML.
        /// </summary>
        public IndicatorSettingsView()
        {
            // Loads the XAML layout; named controls are null until this runs.
            InitializeComponent();
        }
    }
}
