using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.VisualTree;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;

namespace GARVARIA.UI.Helpers
{
    /// <summary>
    /// Helper class for opening Depth of Market windows from any view
    /// </summary>
    public static class DepthOfMarketHelper
    {
        /// <summary>
        /// Opens a Depth of Market window for the specified symbol
        /// </summary>
        /// <param name="symbol">The market symbol to display DOM for</param>
        public static void OpenForSymbol(MarketSymbol? symbol)
        {
            // An empty symbol is rejected before building a view model or window.
            if (symbol == null || string.IsNullOrEmpty(symbol.Symbol)) return;

            try
            {
                var viewModel = new DepthOfMarketViewModel();
                viewModel.Initialize(symbol);

                var window = new DepthOfMarketWindow
                {
                    DataContext = viewModel
                };

                // Any failure while initializing or showing is swallowed, so callers cannot tell
                // whether a window appeared.
                WindowPinningHelper.ShowPinnedToMain(window);
            }
            catch (Exception)
            {
                // Silently fail - user will see no DOM window opened
            }
        }

        /// <summary>
        /// Opens a Depth of Market window for a symbol name
        /// </summary>
        /// <param name="symbolName">The symbol name string</param>
        public static void OpenForSymbolName(string symbolName)
        {
            if (string.IsNullOrEmpty(symbolName)) return;

            // Try to find the symbol in the symbols list
            var symbolsViewModel = GetSymbolsViewModel();
            if (symbolsViewModel == null) return;

            // Matching ignores case; if the list is null or has no match, no window opens and
            // nothing is reported.
            var symbol = symbolsViewModel.Symbols?.FirstOrDefault(s =>
                string.Equals(s.Symbol, symbolName, StringComparison.OrdinalIgnoreCase));

            if (symbol != null)
            {
                OpenForSymbol(symbol);
            }
        }

        /// <summary>
        /// Gets the SymbolsViewModel from the main window
        /// </summary>
        private static SymbolsViewModel? GetSymbolsViewModel()
        {
            try
            {
                // Only a classic desktop lifetime has a MainWindow to search; any other lifetime
                // yields null.
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    var mainWindow = desktop.MainWindow;
                    if (mainWindow != null)
                    {
                        // Try to find MainViewModel
                        var mainView = mainWindow.GetVisualDescendants().OfType<MainView>().FirstOrDefault();
                        if (mainView?.DataContext is MainViewModel mainViewModel)
                        {
                            return mainViewModel.SymbolsViewModel;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }

            return null;
        }
    }
}
