using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GARVARIA.UI.Views;

public partial class CustomSymbolWindow : Window
{
    // OK makes the symbol from the form (saved and announced by the view model); without a short
    // name the dialog says so and stays open.
    private void OnOkClicked(object? sender, RoutedEventArgs e)
    {
        if ((DataContext as GARVARIA.UI.ViewModels.CustomSymbolWindowViewModel)?.Create() != null)
            Close(true);
        else if (this.FindControl<TextBlock>("ErrorText") is { } error)
            error.Text = "Enter the symbol's Short Name.";
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close(false);
}
