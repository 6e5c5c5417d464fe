/*
 * Drives the menus, tab strip and type-to-find box of the Market Watch symbol view. Menu handlers
 * change column options and view-model flags, open dialogs, export an HTML report, or maximize the
 * Market Watch dockable in its dock layout. Maximizing saves every proportion in the layout into
 * static state, so it is shared across view instances, and Restore writes those proportions back.
 * The tab handlers go through SetActiveTab, which marks the chosen tab and then shows one content
 * panel. Theme changes re-style the search box and rebuild the Columns menu, because its icons
 * come from a per-theme folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GARVARIA.UI.ViewModels;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Domain.Models;
using Dock.Model.Core;
using Dock.Model.Controls;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class SymbolsView : UserControl
{
    private void ApplyHighlightSearchTheme()
    {
        // The named controls can still be null if this runs before the XAML is loaded, so nothing
        // is styled then.
        if (HighlightSearchPanel == null || HighlightSearchInput == null) return;

        // Each call builds new brushes rather than reusing them, so it can run on every theme
        // switch. The dark and light branches set the same six properties.
        if (ThemeService.Instance.IsDarkMode)
        {
            HighlightSearchPanel.Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#1E2A3A"), 0),
                    new GradientStop(Color.Parse("#141D28"), 0.5),
                    new GradientStop(Color.Parse("#0D1520"), 1)
                }
            };
            HighlightSearchPanel.BorderBrush = new SolidColorBrush(Color.Parse("#40000000"));
            // The shadow string holds two shadows: an outer drop shadow and an inset one-pixel
            // line along the top edge.
            HighlightSearchPanel.BoxShadow = BoxShadows.Parse("0 3 10 0 #40000000, inset 0 1 0 0 #25FFFFFF");
            HighlightSearchInput.Background = new SolidColorBrush(Color.Parse("#0D1117"));
            HighlightSearchInput.Foreground = new SolidColorBrush(Colors.White);
            HighlightSearchInput.BorderBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#335DD9"), 0),
                    new GradientStop(Color.Parse("#2244AA"), 1)
                }
            };
            HighlightSearchInput.CaretBrush = new SolidColorBrush(Color.Parse("#4488FF"));
        }
        else
        {
            HighlightSearchPanel.Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#FFFFFF"), 0),
                    new GradientStop(Color.Parse("#F5F7FA"), 0.5),
                    new GradientStop(Color.Parse("#EDF0F5"), 1)
                }
            };
            HighlightSearchPanel.BorderBrush = new SolidColorBrush(Color.Parse("#30000000"));
            HighlightSearchPanel.BoxShadow = BoxShadows.Parse("0 2 8 0 #20000000, inset 0 1 0 0 #40FFFFFF");
            HighlightSearchInput.Background = new SolidColorBrush(Colors.White);
            HighlightSearchInput.Foreground = new SolidColorBrush(Color.Parse("#1A1A2E"));
            HighlightSearchInput.BorderBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#6B8DD6"), 0),
                    new GradientStop(Color.Parse("#4A6BB5"), 1)
                }
            };
            HighlightSearchInput.CaretBrush = new SolidColorBrush(Color.Parse("#335DD9"));
        }
    }

    private void OnViewThemeChanged()
    {
        // The work is queued onto the UI thread, so it runs there whichever thread raises the
        // theme change.
        Dispatcher.UIThread.Post(() =>
        {
            // Highlight-Search-Panel nur aktualisieren, wenn er sichtbar ist
            if (HighlightSearchPanel != null && HighlightSearchPanel.IsVisible)
            {
                // A hidden panel keeps its old brushes until ApplyHighlightSearchTheme runs again.
                ApplyHighlightSearchTheme();
            }

            if (ColumnsMenuItem != null && _viewModel != null)
            {
                // The menu is rebuilt, not re-styled, because each item's icon is loaded from the
                // dark or light asset folder.
                BuildColumnsMenuWithIcons();
            }
        });
    }

    private void OnHighlightSearchTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        if (_viewModel == null || SymbolsDataGrid == null || HighlightSearchInput == null)
            return;

        // Surrounding spaces are dropped. An empty or whitespace-only entry leaves the current
        // selection as it is.
        var searchText = HighlightSearchInput.Text?.Trim();
        if (string.IsNullOrEmpty(searchText))
            return;

        // The first symbol in list order whose name starts with the text wins, ignoring case. For
        // example, "eu" picks the first row starting with "EU", such as "EURUSD". If nothing
        // matches, the selection is not changed.
        var match = _viewModel.Symbols
            .FirstOrDefault(s => s.Symbol != null &&
                s.Symbol.StartsWith(searchText, StringComparison.OrdinalIgnoreCase));

        if (match != null)
        {
            // The flag is raised only while the selection and scroll run. The finally block lowers
            // it again even if either call throws.
            _isHighlightNavigating = true;
            try
            {
                SymbolsDataGrid.SelectedItem = match;
                SymbolsDataGrid.ScrollIntoView(match, null);
            }
            finally
            {
                _isHighlightNavigating = false;
            }
        }
    }

    private void OnHighlightSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (HighlightSearchPanel != null)
                HighlightSearchPanel.IsVisible = false;
            // Marking the key handled stops it from routing further. Keys other than Escape and
            // Enter fall through to the text box.
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            var selected = SymbolsDataGrid?.SelectedItem as MarketSymbol;
            if (selected != null && _viewModel != null)
            {
                // The chosen symbol is recorded before it is handed on, so Enter acts like a
                // single click on that row.
                _lastSingleclick = selected;
                _viewModel.HandleSymbolSingleClick(selected);
            }
            if (HighlightSearchPanel != null)
                HighlightSearchPanel.IsVisible = false;
            e.Handled = true;
        }
    }

    private void OnHighlightSearchClose(object? sender, RoutedEventArgs e)
    {
        if (HighlightSearchPanel != null)
            HighlightSearchPanel.IsVisible = false;
    }

    private void OnResetAllToDefaultClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;

        if (HighlightSearchPanel != null)
            HighlightSearchPanel.IsVisible = false;

        // A null highlight colour clears any per-row highlight.
        foreach (var sym in _viewModel.Symbols)
            sym.HighlightColor = null;

        foreach (var opt in _viewModel.ColumnOptions)
        {
            // Only Bid, Ask, Time, Spread and Daily Change stay visible after a reset. Every other
            // column option is unchecked.
            opt.IsChecked = opt.Key switch
            {
                MarketWatchColumn.Bid or MarketWatchColumn.Ask or MarketWatchColumn.Time
                    or MarketWatchColumn.Spread or MarketWatchColumn.DailyChange => true,
                _ => false,
            };
        }

        _viewModel.ShowHighLow = false;
        _viewModel.ShowTime = true;
        _viewModel.ShowGrid = true;
        _viewModel.BackgroundCellsHighlight = true;
        // These fields are reset too, so the next Advanced click turns every column on again and
        // no saved symbol list survives the reset.
        _advancedModeActive = false;
        _allSymbolsShown = false;
        _savedSymbolNames = null;
    }

    /// <summary>
    /// Saves a report of the Market Watch rows as they are at the click: an HTML table of the
    /// quotes, with the time it was taken.
    /// </summary>
    private async void OnReportClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;

        // Invariant culture keeps a dot as the decimal separator whatever the machine's locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var html = new System.Text.StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Market Watch</title></head><body>");
        // The time is taken when the HTML is built, before the file picker opens, so it matches
        // the click and not the save.
        html.Append("<h2>Market Watch</h2><p>").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", inv)).Append("</p>");
        html.Append("<table border=\"1\" cellspacing=\"0\" cellpadding=\"3\"><tr><th>Symbol</th><th>Bid</th><th>Ask</th><th>Spread</th><th>High</th><th>Low</th><th>Daily Change</th><th>Time</th></tr>");
        // ToList copies the rows first, so the loop reads a snapshot of the collection.
        foreach (var s in _viewModel.Symbols.ToList())
        {
            // Prices use the symbol's own number of decimals. For example, Digits 5 gives "F5", so
            // 1.2 prints as "1.20000". A negative Digits is clamped to "F0".
            var format = "F" + Math.Max(0, s.Digits);
            // Text fields are HTML-encoded. Numeric fields are formatted numbers and go in
            // unencoded.
            html.Append("<tr><td>").Append(System.Net.WebUtility.HtmlEncode(s.Symbol ?? ""))
                .Append("</td><td>").Append(s.Bid.ToString(format, inv))
                .Append("</td><td>").Append(s.Ask.ToString(format, inv))
                .Append("</td><td>").Append(System.Net.WebUtility.HtmlEncode(s.SpreadText ?? ""))
                .Append("</td><td>").Append((s.High?.ToString(format, inv) ?? ""))
                .Append("</td><td>").Append((s.Low?.ToString(format, inv) ?? ""))
                .Append("</td><td>").Append(s.DailyChange.ToString("F2", inv)).Append('%')
                .Append("</td><td>").Append(System.Net.WebUtility.HtmlEncode(s.TimeText ?? ""))
                .Append("</td></tr>");
        }
        html.Append("</table></body></html>");

        var topLevel = TopLevel.GetTopLevel(this);
        // Without a storage provider, for instance before the view is attached to a window, the
        // report is dropped silently.
        if (topLevel?.StorageProvider == null) return;
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Market Watch Report",
            SuggestedFileName = $"market-watch-{DateTime.Now:yyyyMMdd-HHmmss}.html",
            DefaultExtension = "html",
            FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("HTML") { Patterns = new[] { "*.html" } } }
        });
        // A cancelled picker returns null, and nothing is written.
        if (file == null) return;

        await using var stream = await file.OpenWriteAsync();
        // The UTF8Encoding(true) writer emits a byte-order mark. The await-using declarations
        // dispose the writer before the stream, so buffered text is flushed first.
        await using var writer = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(true));
        await writer.WriteAsync(html.ToString());
    }

    private void OnViewSettingsClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        var window = new ViewSettingsWindow();
        window.Initialize(_viewModel);
        WindowPinningHelper.ShowPinnedToMain(window);
    }

    private void OnAdvancedMarketWatchClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        // This toggles: the first click checks every column and the next unchecks them all. Reset
        // clears the flag.
        _advancedModeActive = !_advancedModeActive;
        foreach (var opt in _viewModel.ColumnOptions)
            opt.IsChecked = _advancedModeActive;
    }

    private void OnMaximizeClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            var dockControl = this.FindAncestorOfType<Dock.Avalonia.Controls.DockControl>();
            // Without a dock ancestor with a factory and layout, the click does nothing.
            if (dockControl?.Factory == null || dockControl.Layout == null) return;

            var marketWatchDock = FindDockableById(dockControl.Layout, "MarketWatchDock");
            var mainLayout = FindDockableById(dockControl.Layout, "MainLayout") as IDock;
            if (marketWatchDock == null || mainLayout?.VisibleDockables == null) return;

            // The static flag picks the direction, so the same menu item alternates between
            // maximizing and restoring.
            if (_isDockMaximized)
                RestoreMarketWatchFromMaximized();
            else
                MaximizeMarketWatchInDock(mainLayout, marketWatchDock);
            // This runs after either branch, because both only change dockable proportions and the
            // panels must be given those values.
            ApplyDockProportions(dockControl);

            // The label reflects the state after the toggle, so once maximized it offers
            // "Restore".
            if (MaximizeMenuText != null)
                MaximizeMenuText.Text = _isDockMaximized ? "Restore" : "Maximize";
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The dock's panels write their proportions back to the dockables but don't take up a
    /// proportion set on a dockable, so the ones the caller set are handed to them here and the
    /// panels laid out again.
    /// </summary>
    internal static void ApplyDockProportions(Control dockControl)
    {
        foreach (var panel in dockControl.GetVisualDescendants().OfType<Dock.Controls.ProportionalStackPanel.ProportionalStackPanel>())
        {
            foreach (var child in panel.Children)
            {
                // A NaN proportion is skipped, and that child keeps the value the panel already
                // has.
                if (child.DataContext is IDockable dockable && !double.IsNaN(dockable.Proportion))
                    child.SetCurrentValue(Dock.Controls.ProportionalStackPanel.ProportionalStackPanel.ProportionProperty, dockable.Proportion);
            }
            // Remeasuring makes the panel lay its children out with the proportions just set.
            panel.InvalidateMeasure();
        }
    }

    private static void MaximizeMarketWatchInDock(IDock mainLayout, IDockable marketWatchDock)
    {
        // The whole main layout tree is saved before anything changes, so Restore can put back
        // every proportion, including those of docks that are about to collapse.
        _savedLayoutState.Clear();
        SaveProportionsRecursive(mainLayout);

        // Schritt 1: MarketWatch innerhalb des Eltern-Docks maximieren
        var marketTabContentDock = marketWatchDock.Owner as IDock;
        // If the Market Watch dockable has no dock owner, this returns with state saved but the
        // flag unset. The next maximize clears that saved state.
        if (marketTabContentDock == null) return;
        CollapseAllExcept(marketTabContentDock, marketWatchDock);

        // Schritt 2: Eltern-Dock innerhalb des übergeordneten Docks maximieren
        var toolWindowDock = marketTabContentDock.Owner as IDock;
        // Each level gives its chain member the full share and zeroes its siblings. The three
        // calls walk outward from Market Watch to the main layout, so only that chain keeps any
        // space.
        if (toolWindowDock != null)
            CollapseAllExcept(toolWindowDock, marketTabContentDock);

        // Schritt 3: übergeordnetes Dock im MainLayout maximieren
        if (toolWindowDock != null)
            CollapseAllExcept(mainLayout, toolWindowDock);

        _isDockMaximized = true;
    }

    private static void RestoreMarketWatchFromMaximized()
    {
        // Entries come back in the depth-first order they were saved in. Each one writes its saved
        // proportion back, splitters included.
        foreach (var (dockable, proportion, isSplitter) in _savedLayoutState)
        {
            if (dockable is IProportionalDock proportionalDock)
                proportionalDock.Proportion = proportion;
            else if (dockable is IDock dock)
                dock.Proportion = proportion;
            else
                dockable.Proportion = proportion;
        }
        // The saved state is cleared so a later maximize starts from a fresh snapshot.
        _savedLayoutState.Clear();
        _isDockMaximized = false;
    }

    private static void SaveProportionsRecursive(IDockable dockable, HashSet<IDockable>? visited = null)
    {
        // Reference equality is used so that a dockable reached by more than one path, or through
        // a cycle, is recorded once and does not loop.
        visited ??= new HashSet<IDockable>(ReferenceEqualityComparer.Instance);
        if (!visited.Add(dockable)) return;

        var isSplitter = dockable is IProportionalDockSplitter;
        // The proportion is recorded before the children, giving a pre-order list of every visible
        // dockable.
        _savedLayoutState.Add((dockable, dockable.Proportion, isSplitter));

        // Only visible dockables are walked, so children outside VisibleDockables are neither
        // saved nor restored.
        if (dockable is IDock dock && dock.VisibleDockables != null)
        {
            foreach (var child in dock.VisibleDockables)
                SaveProportionsRecursive(child, visited);
        }
    }

    /// <summary>
    /// For example, with children [A, splitter, B] and target B, A becomes 0.0, the splitter keeps
    /// its value, and B becomes 1.0.
    /// </summary>
    private static void CollapseAllExcept(IDock parent, IDockable target)
    {
        if (parent.VisibleDockables == null) return;
        foreach (var child in parent.VisibleDockables)
        {
            if (ReferenceEquals(child, target))
            {
                child.Proportion = 1.0;
                continue;
            }
            // Splitters are left alone, so their saved and current values stay the same.
            if (child is IProportionalDockSplitter) continue;
            child.Proportion = 0.0;
        }
    }

    private void OnPropertiesClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        var window = new MarketWatchPropertiesWindow();
        window.Initialize(_viewModel);
        WindowPinningHelper.ShowPinnedToMain(window);
    }

    private void OnDepthOfMarketClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        var symbol = _viewModel.GetCurrentSelectedSymbol();
        // A symbol without a name is not enough to open the order book, so nothing opens.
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
        // The grid row only carries an id. The full symbol is fetched by that id, and if none is
        // found no window opens.
        var uniSymbol = await _viewModel.GetSymbolByIdAsync(symbol.SymbolId);
        if (uniSymbol == null) return;
        var viewModel = new SymbolSpecificationViewModel(uniSymbol);
        var window = new SymbolSpecificationWindow { DataContext = viewModel };
        WindowPinningHelper.ShowPinnedToMain(window);
    }

    private void OnPopupPricesClicked(object? sender, RoutedEventArgs e)
    {
        ShowPopupPricesWindow();
    }

    private void ShowPopupPricesWindow()
    {
        var symbols = GetPopupPriceSymbols();
        // An empty list means no grid rows and no selection, and then no window is opened.
        if (symbols.Count == 0) return;
        var window = new SymbolsPopupWindow(symbols);
        window.Show();
    }

    private IReadOnlyList<MarketSymbol> GetPopupPriceSymbols()
    {
        // The grid's selection comes first, then the view model's current symbol. With neither,
        // every symbol in the list is used as a copy.
        var selectedSymbol = SymbolsDataGrid?.SelectedItem as MarketSymbol
                             ?? _viewModel?.GetCurrentSelectedSymbol();
        if (selectedSymbol != null)
            return new List<MarketSymbol> { selectedSymbol };

        return _viewModel?.Symbols.ToList() ?? new List<MarketSymbol>();
    }

    private void OnSymbolsWindowClicked(object? sender, RoutedEventArgs e)
    {
        var selectedSymbol = SymbolsDataGrid?.SelectedItem as MarketSymbol
                             ?? _viewModel?.GetCurrentSelectedSymbol();
        // With no selection the window gets a null name to start from.
        var window = new SymbolsWindow(selectedSymbol?.Symbol);
        window.Show();
    }

    private void OnColumnsShowAllClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        foreach (var opt in _viewModel.ColumnOptions)
            opt.IsChecked = true;
    }

    private void OnColumnsHideAllClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        foreach (var opt in _viewModel.ColumnOptions)
            opt.IsChecked = false;
    }

    private void BuildColumnsMenuWithIcons()
    {
        if (_viewModel == null || ColumnsMenuItem == null) return;

        var isDark = ThemeService.Instance.IsDarkMode;

        // The menu is emptied and rebuilt from scratch, so calling this again, for example on a
        // theme change, does not duplicate items.
        ColumnsMenuItem.Items.Clear();

        for (int g = 0; g < ColumnMenuGroups.Length; g++)
        {
            var group = ColumnMenuGroups[g];
            for (int i = 0; i < group.Length; i++)
            {
                string header = group[i];
                // A header with no matching column option is skipped, and no item is made for it.
                var opt = _viewModel.ColumnOptions.FirstOrDefault(c => c.Header == header);
                if (opt == null) continue;

                var menuItem = new MenuItem
                {
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = opt.IsChecked,
                    StaysOpenOnClick = true
                };

                var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
                var icon = LoadColumnIcon(header, isDark);
                if (icon != null)
                {
                    panel.Children.Add(icon);
                }
                panel.Children.Add(new TextBlock
                {
                    Text = header,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                });
                menuItem.Header = panel;

                // A click copies the menu item's new check state into the column option.
                menuItem.Click += (s, _) =>
                {
                    if (s is MenuItem mi)
                        opt.IsChecked = mi.IsChecked;
                };

                // The reverse direction: changes made elsewhere, such as Show All, Hide All,
                // Advanced or Reset, update the menu check mark. The update is posted to the UI
                // thread.
                opt.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(ColumnOption.IsChecked))
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            menuItem.IsChecked = opt.IsChecked;
                        });
                    }
                };

                ColumnsMenuItem.Items.Add(menuItem);
            }
            // Separators go between groups only. For three groups, that means one after the first
            // and one after the second; a final separator then sets off Show All and Hide All.
            if (g < ColumnMenuGroups.Length - 1)
                ColumnsMenuItem.Items.Add(new Separator());
        }
        ColumnsMenuItem.Items.Add(new Separator());

        var showAllItem = new MenuItem { Header = "Show All" };
        showAllItem.Click += OnColumnsShowAllClicked;
        ColumnsMenuItem.Items.Add(showAllItem);

        var hideAllItem = new MenuItem { Header = "Hide All" };
        hideAllItem.Click += OnColumnsHideAllClicked;
        ColumnsMenuItem.Items.Add(hideAllItem);

    }

    private static Avalonia.Controls.Image? LoadColumnIcon(string header, bool isDark)
    {
        // Headers with no entry in the icon map get no icon, and the item shows text only.
        if (!ColumnIconMap.TryGetValue(header, out var iconId))
            return null;

        var theme = isDark ? "dark" : "light";
        // The dark or light asset folder is chosen by theme, and the file name is built from the
        // mapped id.
        var uri = $"avares://GARVARIA.UI/Assets/Icons/columns/{theme}/col_{iconId}.svg";

        try
        {
            var svgSource = Avalonia.Svg.Skia.SvgSource.Load(uri);
            if (svgSource != null)
            {
                return new Avalonia.Controls.Image
                {
                    Width = 16,
                    Height = 16,
                    Source = new Avalonia.Svg.Skia.SvgImage { Source = svgSource },
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
            }
        }
        catch (Exception)
        {
        }

        // A failed or empty load also returns null, so a missing asset never blocks the menu from
        // building.
        return null;
    }

    private void OnTabMarketWatchClicked(object? sender, PointerPressedEventArgs e) => SetActiveTab("MarketWatch");
    private void OnTabTicksClicked(object? sender, PointerPressedEventArgs e) => SetActiveTab("Ticks");
    private void OnTabSymbolsClicked(object? sender, PointerPressedEventArgs e) => SetActiveTab("Symbols");
    private void OnTabTradingClicked(object? sender, PointerPressedEventArgs e) => SetActiveTab("Trading");

    public void SetActiveTab(string tabName)
    {
        // The name is stored before any panel changes. An unknown name marks no tab active, but
        // its content falls through to the symbol grid.
        _activeTab = tabName;

        var tabs = new[]
        {
            (TabMarketWatch, "MarketWatch"),
            (TabTicks, "Ticks"),
            (TabSymbols, "Symbols"),
            (TabTrading, "Trading")
        };

        foreach (var (tab, name) in tabs)
        {
            if (tab != null)
            {
                if (name == tabName)
                {
                    // The Contains check keeps the class from being added twice when the same tab
                    // is selected again.
                    if (!tab.Classes.Contains("active"))
                        tab.Classes.Add("active");
                }
                else
                {
                    tab.Classes.Remove("active");
                }

                // Only a tab whose child is a TextBlock gets its text styled. Other tabs change
                // just their own class.
                if (tab.Child is TextBlock tb)
                {
                    if (name == tabName)
                    {
                        if (!tb.Classes.Contains("MarketWatch3DTabTextActive"))
                            tb.Classes.Add("MarketWatch3DTabTextActive");
                    }
                    else
                    {
                        tb.Classes.Remove("MarketWatch3DTabTextActive");
                    }
                }
            }
        }

        UpdateContentPanelVisibility(tabName);
    }

    private void UpdateContentPanelVisibility(string tabName)
    {
        // The grid is shown by toggling its parent Border. If the parent is not a Border, the
        // grid's visibility is not touched.
        var dataGridBorder = SymbolsDataGrid?.Parent as Border;
        if (dataGridBorder != null)
            dataGridBorder.IsVisible = false;
        if (DetailsPanel != null)
            DetailsPanel.IsVisible = false;
        if (TicksPanel != null)
            TicksPanel.IsVisible = false;
        if (TradingPanel != null)
            TradingPanel.IsVisible = false;
        if (SearchSection != null)
            SearchSection.IsVisible = false;

        // Leaving the Trading tab runs the cleanup once. The flag stops it from running again on
        // later tab changes.
        if (tabName != "Trading" && _tradingPanelActive)
        {
            _tradingPanelActive = false;
            CleanupTradingPanel();
        }

        switch (tabName)
        {
            case "MarketWatch":
                if (DetailsPanel != null)
                {
                    DetailsPanel.IsVisible = true;
                    // The details panel is refreshed each time the tab opens, so it shows the
                    // current selection.
                    RefreshDetailsPanel();
                }
                break;
            case "Ticks":
                if (TicksPanel != null)
                {
                    TicksPanel.IsVisible = true;
                    // The chart is initialized and subscribed to ticks each time the Ticks tab is
                    // shown.
                    InitializeTicksChart();
                    SubscribeToTicksForCurrentSymbol();
                }
                break;
            case "Trading":
                if (TradingPanel != null)
                {
                    TradingPanel.IsVisible = true;
                    _tradingPanelActive = true;
                    InitializeTradingPanel();
                }
                // The Trading tab always shows the search section, whatever the user's search
                // toggle is.
                if (SearchSection != null)
                    SearchSection.IsVisible = true;
                break;
            case "Symbols":
            default:
                if (dataGridBorder != null)
                    dataGridBorder.IsVisible = true;
                if (SearchSection != null)
                    SearchSection.IsVisible = _isSearchVisible;
                break;
        }
    }
}
