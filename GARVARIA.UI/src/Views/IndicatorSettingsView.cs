using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GARVARIA.UI.Views
{
    public partial class IndicatorSettingsView : Window
    {
        /// <summary>
        /// Code-behind for the indicator settings window; its layout is built in code.
        /// </summary>
        public IndicatorSettingsView()
        {
            // Builds the layout; named controls are null until this runs.
            InitializeComponent();
        }
    }
}
