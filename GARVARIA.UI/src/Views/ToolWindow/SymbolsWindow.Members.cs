using Avalonia.Controls;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class SymbolsWindow : Window
{
    /// <summary>
    /// Opens the dialog on the given symbol (its group and specification) once the symbol list
    /// has loaded; with no name, on the default group.
    /// </summary>
    public SymbolsWindow(string? initialSymbolName)
    {
        _initialSymbolName = initialSymbolName;
        _viewModel = new SymbolsWindowViewModel();
        DataContext = _viewModel;
        InitializeComponent();
    }
}
