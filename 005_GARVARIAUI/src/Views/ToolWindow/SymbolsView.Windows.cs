using Avalonia.Controls;
using Avalonia.Interactivity;
using BriveTra.Core.Models.Market.Symbols;
using GARVARIA.Domain.Models;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

// Moved here from SymbolsView.2/.4: the handlers that open the symbol specification, depth of
// market and Symbols windows. This file stays out of the build until those windows build.
public partial class SymbolsView : UserControl
{
	private async void OnSpecificationClicked(object? sender, RoutedEventArgs e)
	{
		if (!(_viewModel == null))
		{
			MarketSymbol currentSelectedSymbol = _viewModel.GetCurrentSelectedSymbol();
			if (!(currentSelectedSymbol == null))
			{
				Symbol symbol = await _viewModel.GetSymbolByIdAsync(currentSelectedSymbol.SymbolId);
				if (!(symbol == null))
				{
					WindowPinningHelper.ShowPinnedToMain(new SymbolSpecificationWindow
					{
						DataContext = new SymbolSpecificationViewModel(symbol)
					});
				}
			}
		}
	}

    private void OnDepthOfMarketClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        var symbol = _viewModel.GetCurrentSelectedSymbol();
        // Depth of market needs a symbol with a non-empty name, so nothing opens without one.
        if (symbol == null || string.IsNullOrEmpty(symbol.Symbol)) return;
        var viewModel = new DepthOfMarketViewModel();
        viewModel.Initialize(symbol);
        var window = new DepthOfMarketWindow { DataContext = viewModel };
        WindowPinningHelper.ShowPinnedToMain(window);
    }

    private async void OnSpecificationMenuClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        var symbol = _viewModel.GetCurrentSelectedSymbol();
        if (symbol == null) return;
        // The full symbol record is fetched by id before the window opens; if the lookup returns
        // null, no window is shown.
        var uniSymbol = await _viewModel.GetSymbolByIdAsync(symbol.SymbolId);
        if (uniSymbol == null) return;
        var viewModel = new SymbolSpecificationViewModel(uniSymbol);
        var window = new SymbolSpecificationWindow { DataContext = viewModel };
        WindowPinningHelper.ShowPinnedToMain(window);
    }

    private void OnSymbolsWindowClicked(object? sender, RoutedEventArgs e)
    {
        var selectedSymbol = SymbolsDataGrid?.SelectedItem as MarketSymbol
                             ?? _viewModel?.GetCurrentSelectedSymbol();
        // Opens even with nothing selected, in which case a null symbol name is passed.
        var window = new SymbolsWindow(selectedSymbol?.Symbol);
        window.Show();
    }
}
