using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GARVARIA.UI.Views;

public partial class CustomSymbolWindow : Window
{
    // The form's view model keeps what was typed; the dialog itself only answers OK or Cancel.
    private void OnOkClicked(object? sender, RoutedEventArgs e) => Close(true);

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close(false);
}
