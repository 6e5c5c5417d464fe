/*
 * Builds the Market Watch panel entirely in code and forwards its user input to the
 * MarketWatchViewModel taken from DataContext. The constructor runs InitializeComponent, which
 * creates every control and assigns the internal fields; the handlers then dereference those
 * fields without null checks. Grid selection, hover, double-tap and context-menu handlers push the
 * selected MarketSymbol into the view model or run its commands, and each does nothing when
 * DataContext is not that view model. Tab handlers switch which content panel is visible and reset
 * the tabs' style classes. Title bar pointer events drag the open floating window container when
 * there is one, and otherwise drag the main window.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GARVARIA.UI.ViewModels.ToolWindow;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// Market Watch content control.
/// </summary>
public partial class MarketWatchView : UserControl
{
    /// <summary>
    /// Shared by the trading card, the price buttons, the range rows and the tab button style;
    /// being static, every view instance reuses the same FontFamily object.
    /// </summary>
    private static readonly FontFamily Manrope = new("Manrope");

    /// <summary>
    /// These fields start as null! and are all assigned by InitializeComponent during construction,
    /// so the handlers below assume they are set and never check them for null.
    /// </summary>
    internal Border TitleBarBorder = null!;
    internal TextBlock HeaderClockTextBlock = null!;
    internal Button SearchButton = null!;
    internal Button PinButton = null!;
    internal Button CloseButton = null!;
    internal Border SearchSection = null!;
    internal TextBox QuickSearchBox = null!;
    /// <summary>
    /// TradingContent sits in row 0 of the inner content grid, and the Market Watch, Ticks,
    /// Favorites and Symbols panels share row 1; the tab handlers switch between them only by
    /// setting IsVisible.
    /// </summary>
    internal Grid TradingContent = null!;
    internal TextBlock TradingClockText = null!;
    internal Grid MarketWatchContent = null!;
    /// <summary>
    /// ItemsSource and SelectedItem are bound to FilteredSymbols and SelectedSymbol, and the grid's
    /// event handlers also copy the selected item into Symbols.SelectedSource.
    /// </summary>
    internal DataGrid MarketWatchDataGrid = null!;
    internal MenuItem ColumnsMenuItem = null!;
    internal MenuItem ShowHideSymbolMenuItem = null!;
    /// <summary>
    /// The check icon shown inside the Show/Hide Symbol menu item; it is created visible.
    /// </summary>
    internal PathIcon ShowHideCheckIcon = null!;
    internal Grid TicksContent = null!;
    internal Grid FavoritesContent = null!;
    internal Grid SymbolsContent = null!;
    internal TextBox SymbolSearchBox = null!;
    /// <summary>
    /// Each tab is a Border with its own TextBlock. The tab handlers rebuild their class lists, so
    /// the "active" and "MarketWatch3DTabTextActive" classes mark the current tab. TabFavorites is
    /// the tab labelled "Details".
    /// </summary>
    internal Border TabSymbols = null!;
    internal TextBlock TabSymbolsText = null!;
    internal Border TabTicks = null!;
    internal TextBlock TabTicksText = null!;
    internal Border TabFavorites = null!;
    internal TextBlock TabFavoritesText = null!;
    internal Border TabTrading = null!;
    internal TextBlock TabTradingText = null!;

    /// <summary>
    /// No XAML is loaded; the whole visual tree comes from InitializeComponent below.
    /// </summary>
    public MarketWatchView()
    {
        // Must run before any handler can fire, because it assigns every internal field and hooks
        // up all the events.
        InitializeComponent();
    }

    /// <summary>
    /// Handles DataGrid selection changes - defers to popup to prevent freeze.
    /// </summary>
    private void DataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // If popup is open, defer Trading tab update to when popup closes
        var mainWindow = global::GARVARIA.UI.Views.MainWindow.Instance;
        // A null MainWindow.Instance counts as no popup open. While a popup is open, the symbol is
        // still copied into SelectedSource, but the handler returns before reaching the second
        // block.
        if (mainWindow?.IsAnyPopupOpen == true)
        {
            // Update only the selected symbol display without triggering heavy Trading updates
            if (DataContext is MarketWatchViewModel vm && sender is DataGrid grid && grid.SelectedItem is Domain.Models.MarketSymbol symbol)
            {
                vm.Symbols.SelectedSource = symbol;
            }
            return;
        }
        
        // All three tests must pass. A cleared selection (SelectedItem null) or a non-MarketSymbol
        // item leaves SelectedSource unchanged.
        if (DataContext is MarketWatchViewModel viewModel && sender is DataGrid dataGrid && dataGrid.SelectedItem is Domain.Models.MarketSymbol selectedSymbol)
        {
            // Only update if this is user selection (not programmatic)
            // Programmatic updates are blocked by CurrentSymbolChanged guard
            viewModel.Symbols.SelectedSource = selectedSymbol;
        }
    }

    /// <summary>
    /// Handles DataGrid pointer pressed - triggers immediate selection change for responsive UI.
    /// DataGrid may not update SelectedItem on single click, so we detect clicks manually.
    /// </summary>
    private void DataGrid_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Block clicks while popup is open
        var mainWindow = global::GARVARIA.UI.Views.MainWindow.Instance;
        // Unlike SelectionChanged, a press during an open popup is ignored entirely, so
        // SelectedSource is not touched.
        if (mainWindow?.IsAnyPopupOpen == true)
        {
            return;
        }
        
        // Only ClickCount == 1 copies the current selection. Later clicks of a double click skip
        // this, and the double tap is handled by DataGrid_RowDoubleTapped.
        if (DataContext is MarketWatchViewModel viewModel && sender is DataGrid dataGrid)
        {
            // Handle single click to ensure immediate selection (don't require double-click)
            if (e.ClickCount == 1 && dataGrid.SelectedItem is Domain.Models.MarketSymbol selectedSymbol)
            {
                // Only update if this is user selection (not programmatic)
                viewModel.Symbols.SelectedSource = selectedSymbol;
            }
            // Always return - let DataGrid handle selection events normally, we just trigger immediate update
        }
    }

    /// <summary>
    /// Handles DataGrid row double-tap - toggles the pseudo bid popup.
    /// </summary>
    private void DataGrid_RowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Requires a MarketSymbol to be selected. Tapping with no selection does not toggle
        // anything.
        if (DataContext is MarketWatchViewModel viewModel && sender is DataGrid dataGrid && dataGrid.SelectedItem is Domain.Models.MarketSymbol selectedSymbol)
        {
            // The selection is written first so that the view model holds the grid's current
            // symbol when ToggleP3dt runs.
            viewModel.Symbols.SelectedSource = selectedSymbol;
            viewModel.ToggleP3dt();
        }
    }

    /// <summary>
    /// Handles DataGrid pointer entered - starts hover debounce when pseudo bid popup is open.
    /// </summary>
    private void DataGrid_PointerEntered(object? sender, PointerEventArgs e)
    {
        // Uses the grid's current selection, not the row under the pointer, so entering the grid
        // while nothing is selected calls nothing.
        if (DataContext is MarketWatchViewModel viewModel && sender is DataGrid dataGrid && dataGrid.SelectedItem is Domain.Models.MarketSymbol selectedSymbol)
        {
            viewModel.OnPointerEnteredSymbol(selectedSymbol);
        }
    }

    /// <summary>
    /// Handles DataGrid pointer exited - stops hover debounce when pseudo bid popup is open.
    /// </summary>
    private void DataGrid_PointerExited(object? sender, PointerEventArgs e)
    {
        // Leaving needs no symbol, so only the view model type is checked.
        if (DataContext is MarketWatchViewModel viewModel)
        {
            viewModel.OnPointerExitedSymbol();
        }
    }

    /// <summary>
    /// Handles New Order context menu item click - opens New Order dialog.
    /// </summary>
    private void OnNewOrderClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Get the symbol from context menu's selected row
        if (DataContext is MarketWatchViewModel viewModel && sender is MenuItem menuItem)
        {
            // Try to get symbol from DataGrid selected item
            var selectedSymbol = viewModel.Symbols.SelectedSource;
            // When nothing is selected, the first symbol of the selected shelf is used instead. If
            // there is no shelf or it is empty, selectedSymbol stays null and null is still passed
            // to NewOrderCommand.
            if (selectedSymbol == null)
            {
                // If no selection, use the first symbol
                selectedSymbol = viewModel.Shelves.SelectedShelf?.AllSymbols.FirstOrDefault();
            }
            // The command receives the symbol as its parameter, so the order dialog's symbol comes
            // from this argument and not from the grid.
            viewModel.NewOrderCommand.Execute(selectedSymbol);
        }
    }

    /// <summary>
    /// Handles Specification context menu item click - opens Specification floating window.
    /// </summary>
    private async void OnSpecificationClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Get the symbol from context menu's selected row
        if (DataContext is MarketWatchViewModel viewModel)
        {
            // SelectedSource is passed as it is, which may be null; this handler has no
            // first-symbol fallback like New Order.
            var selectedSymbol = viewModel.Symbols.SelectedSource;
            // This is an async void event handler, so the menu click returns at the first await
            // while the specification call completes later.
            await viewModel.OpenSpecificationForSymbolAsync(selectedSymbol);
        }
    }

    /// <summary>
    /// Handles Popup Prices context menu item click - toggles the bid/sell popup.
    /// </summary>
    private void OnPopupPricesClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is MarketWatchViewModel viewModel)
        {
            // Each click inverts the current P3dtEnabled value, so two clicks restore the original
            // state.
            viewModel.P3dtEnabled = !viewModel.P3dtEnabled;
        }
    }

    /// <summary>
    /// Handles Show/Hide Symbol context menu item click - gets symbol from selected DataGrid row.
    /// </summary>
    private void OnShowHideSymbolClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The menu item is not used beyond the type test; the symbol always comes from the view
        // model.
        if (DataContext is MarketWatchViewModel viewModel && sender is MenuItem menuItem)
        {
            // Get symbol from DataGrid selected item
            var selectedSymbol = viewModel.Symbols.SelectedSource;
            if (selectedSymbol == null)
            {
                // If no selection, use the first symbol
                selectedSymbol = viewModel.Shelves.SelectedShelf?.AllSymbols.FirstOrDefault();
            }
            // Unlike New Order, the command runs only when a symbol was found, so with no
            // selection and an empty shelf the click does nothing.
            if (selectedSymbol != null)
            {
                viewModel.ToggleSymbolVisibilityCommand.Execute(selectedSymbol);
            }
        }
    }

    /// <summary>
    /// Handles Export context menu item click - exports market data to CSV.
    /// </summary>
    private async void OnExportClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is MarketWatchViewModel viewModel)
        {
            // Runs the export command with no parameter. Because the handler is async void, the UI
            // event returns at this await while the export goes on.
            await viewModel.ExportCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Handles search button click - toggles quick search mode.
    /// </summary>
    private void OnSearchButtonClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is MarketWatchViewModel viewModel)
        {
            // The toggle runs before the check, so IsQuickSearchOpen already holds the new state,
            // and focus moves only when this click opened the search.
            viewModel.ToggleQuickSearchCommand.Execute(null);
            
            // Auto-focus search box when opening
            if (viewModel.IsQuickSearchOpen)
            {
                // Focusing lets the user start typing into the SearchText-bound box without
                // clicking it.
                QuickSearchBox.Focus();
            }
        }
    }

    /// <summary>
    /// Handles key down in quick search box - ESC to close.
    /// </summary>
    private void OnQuickSearchKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Only Escape is acted on, and only when the view model is present; other keys pass
        // through untouched.
        if (e.Key == Avalonia.Input.Key.Escape && DataContext is MarketWatchViewModel viewModel)
        {
            // Escape runs the same toggle as the search button.
            viewModel.ToggleQuickSearchCommand.Execute(null);
            // Marking the event handled stops Escape from bubbling to parent controls.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handles key down in symbol search box - ESC to go back to Symbols.
    /// </summary>
    private void OnSymbolSearchKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Only Escape from a TextBox sender is handled; all other keys reach the box normally.
        if (e.Key == Avalonia.Input.Key.Escape && sender is TextBox textBox)
        {
            // TextBox.Text binds two-way by default in Avalonia, so this clears SearchText in the
            // view model as well. QuickSearchBox, which binds the same property, therefore shows
            // empty text too.
            textBox.Text = string.Empty;
            // Reuses the Symbols tab handler to reset panel visibility and the tab classes;
            // passing null event args is fine because that handler never reads them.
            OnTabSymbolsClicked(this, null!);
            // Handled keeps Escape from bubbling further once the search is reset.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handles close button click - closes floating window or minimizes if docked.
    /// </summary>
    private void OnCloseButtonClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Without the view model the button does nothing. Otherwise Workspace.IsP3dtPinned chooses
        // between ClosePseudoBigDepthOfMarket and asking MainWindow.Instance to close the floating
        // window; the second path is skipped when Instance is null.
        if (DataContext is not MarketWatchViewModel viewModel)
            return;

        // Check if this floating window was opened by P3DT
        if (viewModel.Workspace.IsP3dtPinned)
        {
            // If opened by P3DT: Close P3DT (which will close this pinned window)
            viewModel.ClosePseudoBigDepthOfMarket();
        }
        else
        {
            // If not opened by P3DT: Just close the floating window
            global::GARVARIA.UI.Views.MainWindow.Instance?.CloseMarketWatchFloatingWindow();
        }
    }

    /// <summary>
    /// Handles pin button click - when unpinning, closes P3DT completely.
    /// </summary>
    private void OnPinButtonClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Without the view model the pin click is ignored entirely, including the toggle.
        if (DataContext is not MarketWatchViewModel viewModel)
            return;

        // Always toggle pin state first
        viewModel.TogglePinCommand.Execute(null);

        // If unpinning (IsPinned is now false), close P3DT completely
        if (!viewModel.Workspace.IsPinned)
        {
            // Reached only when the toggle just left IsPinned false. For example, pinned → click →
            // IsPinned false → close. A click that pins skips this.
            viewModel.ClosePseudoBigDepthOfMarket();
        }
    }

    /// <summary>
    /// Handles title bar pressed - starts drag for floating window or window.
    /// </summary>
    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // All three title bar handlers stop here when MainWindow.Instance is null, so no drag
        // starts or continues on either target.
        var mainWindow = global::GARVARIA.UI.Views.MainWindow.Instance;
        if (mainWindow == null)
            return;

        // Check if we're a floating window (has Tag = "MarketWatchFloatingWindow")
        var floatingWindow = FindFloatingWindow();
        // A floating container that is open takes the drag through BeginDrag().Begin(e); otherwise
        // the main window starts its own drag from the same pointer event.
        if (floatingWindow != null)
        {
            // Start dragging the floating window
            floatingWindow.BeginDrag().Begin(e);
        }
        else
        {
            // Start dragging the main window (when undocked)
            mainWindow.StartWindowDragging(e);
        }
    }

    /// <summary>
    /// Handles title bar moved - continues drag for floating window or window.
    /// </summary>
    private void OnTitleBarPointerMoved(object? sender, PointerEventArgs e)
    {
        // Same null guard as the press handler, so moves are ignored until a main window exists.
        var mainWindow = global::GARVARIA.UI.Views.MainWindow.Instance;
        if (mainWindow == null)
            return;

        // Check if we're dragging a floating window
        var floatingWindow = FindFloatingWindow();
        // Move and release test IsDragging, not just whether a container exists. An open floating
        // window that is not being dragged therefore sends the move to the main window's dragging
        // methods.
        if (floatingWindow?.IsDragging == true)
        {
            // Let the dragbehavior handle the movement
            floatingWindow.UpdateDrag(e);
        }
        else
        {
            // Continue dragging the main window
            mainWindow.UpdateWindowDragging(e);
        }
    }

    /// <summary>
    /// Handles title bar released - ends drag for floating window or window.
    /// </summary>
    private void OnTitleBarPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Same null guard as press and move; a release without a main window does nothing.
        var mainWindow = global::GARVARIA.UI.Views.MainWindow.Instance;
        if (mainWindow == null)
            return;

        // Check if we're dragging a floating window
        var floatingWindow = FindFloatingWindow();
        // The release goes to the floating container only if it is still dragging. Otherwise
        // EndWindowDragging receives the event.
        if (floatingWindow?.IsDragging == true)
        {
            // Only the floating container's drag ends here; the main window's EndWindowDragging is
            // not called in this branch.
            floatingWindow.EndDrag();
        }
        else
        {
            // End dragging the main window
            mainWindow.EndWindowDragging(e);
        }
    }

    /// <summary>
    /// Finds the floating window container if we're inside one.
    /// </summary>
    private global::GARVARIA.UI.Services.FloatingWindowContainer? FindFloatingWindow()
    {
        // With no view model there is nothing to look up, and the null result makes the title bar
        // handlers drive the main window.
        if (DataContext is not MarketWatchViewModel viewModel)
            return null;

        // The floating container lives on the view model's Workspace rather than in the visual
        // tree, so it is found by reference and not by walking ancestors.
        var floatingWindow = viewModel.Workspace.MarketWatchFloatingWindow;
        // A container that exists but is not open counts as absent, so the main window gets the
        // drag.
        return floatingWindow?.IsOpen == true ? floatingWindow : null;
    }

    /// <summary>
    /// Handles "Tab Symbols" tab click - shows Symbols View in 3DT.
    /// </summary>
    private void OnTabSymbolsClicked(object? sender, Avalonia.Input.PointerPressedEventArgs? e)
    {
        // Show Symbols tab, hide others
        SymbolsContent.IsVisible = true;
        // The grid, trading card, Ticks and Details panels are all hidden here.
        MarketWatchContent.IsVisible = false;
        // Hiding every other panel leaves SymbolsContent as the only one visible in the content
        // area.
        TradingContent.IsVisible = false;
        TicksContent.IsVisible = false;
        FavoritesContent.IsVisible = false;
        
        // Update tab active states - reset all tabs
        TabSymbols.Classes.Clear();
        // Every tab is reset to its base class pair before only the chosen one receives the active
        // classes. Whatever the previous state was, exactly one tab looks active afterwards.
        TabSymbols.Classes.Add("MarketWatch3DTab");
        TabSymbolsText.Classes.Clear();
        TabSymbolsText.Classes.Add("MarketWatch3DTabText");
        
        TabTicks.Classes.Clear();
        TabTicks.Classes.Add("MarketWatch3DTab");
        TabTicksText.Classes.Clear();
        TabTicksText.Classes.Add("MarketWatch3DTabText");
        
        TabFavorites.Classes.Clear();
        TabFavorites.Classes.Add("MarketWatch3DTab");
        TabFavoritesText.Classes.Clear();
        TabFavoritesText.Classes.Add("MarketWatch3DTabText");

        TabTrading.Classes.Clear();
        TabTrading.Classes.Add("MarketWatch3DTab");
        TabTradingText.Classes.Clear();
        TabTradingText.Classes.Add("MarketWatch3DTabText");
        
        // Set active classes for Symbols tab
        TabSymbols.Classes.Add("active");
        // The active text class is added on top of the base text class, not in place of it.
        TabSymbolsText.Classes.Add("MarketWatch3DTabTextActive");
    }


    /// <summary>
    /// Handles "Tab Trading" tab click - shows Trading form (existing functionality).
    /// </summary>
    private void OnTabTradingClicked(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Show Trading tab, hide others
        MarketWatchContent.IsVisible = false;
        // The Trading card is shown in row 0 and the row-1 panels are all hidden, so only the card
        // is visible.
        TicksContent.IsVisible = false;
        FavoritesContent.IsVisible = false;
        SymbolsContent.IsVisible = false;
        // The null test covers only this assignment; every other field here is dereferenced
        // directly.
        if (TradingContent != null)
        {
            TradingContent.IsVisible = true;
        }
        
        // Update tab active states - reset all tabs
        TabSymbols.Classes.Clear();
        TabSymbols.Classes.Add("MarketWatch3DTab");
        TabSymbolsText.Classes.Clear();
        TabSymbolsText.Classes.Add("MarketWatch3DTabText");
        
        TabTicks.Classes.Clear();
        TabTicks.Classes.Add("MarketWatch3DTab");
        TabTicksText.Classes.Clear();
        TabTicksText.Classes.Add("MarketWatch3DTabText");
        
        TabFavorites.Classes.Clear();
        TabFavorites.Classes.Add("MarketWatch3DTab");
        TabFavoritesText.Classes.Clear();
        TabFavoritesText.Classes.Add("MarketWatch3DTabText");

        TabTrading.Classes.Clear();
        TabTrading.Classes.Add("MarketWatch3DTab");
        TabTradingText.Classes.Clear();
        TabTradingText.Classes.Add("MarketWatch3DTabText");
        
        // Set active classes for Trading tab
        TabTrading.Classes.Add("active");
        // Same reset-then-activate pattern as the Symbols tab, applied to the tab in column 3.
        TabTradingText.Classes.Add("MarketWatch3DTabTextActive");
    }

    /// <summary>
    /// Handles "Tab Ticks" tab click - shows Ticks View in 3DT (placeholder for now).
    /// </summary>
    private void OnTabTicksClicked(object? sender, Avalonia.Input.PointerPressedEventArgs? e)
    {
        // Show Ticks tab, hide others
        MarketWatchContent.IsVisible = false;
        TradingContent.IsVisible = false;
        // The Ticks panel holds only placeholder text.
        TicksContent.IsVisible = true;
        FavoritesContent.IsVisible = false;
        // The null test covers only SymbolsContent; the other panels above are set without checks.
        if (SymbolsContent != null)
        {
            SymbolsContent.IsVisible = false;
        }
        
        // Update tab active states - reset all tabs
        TabSymbols.Classes.Clear();
        TabSymbols.Classes.Add("MarketWatch3DTab");
        TabSymbolsText.Classes.Clear();
        TabSymbolsText.Classes.Add("MarketWatch3DTabText");
        
        TabTicks.Classes.Clear();
        TabTicks.Classes.Add("MarketWatch3DTab");
        TabTicksText.Classes.Clear();
        TabTicksText.Classes.Add("MarketWatch3DTabText");
        
        TabFavorites.Classes.Clear();
        TabFavorites.Classes.Add("MarketWatch3DTab");
        TabFavoritesText.Classes.Clear();
        TabFavoritesText.Classes.Add("MarketWatch3DTabText");

        TabTrading.Classes.Clear();
        TabTrading.Classes.Add("MarketWatch3DTab");
        TabTradingText.Classes.Clear();
        TabTradingText.Classes.Add("MarketWatch3DTabText");
        
        // Set active classes for Ticks tab
        TabTicks.Classes.Add("active");
        // Same reset-then-activate pattern, applied to the tab in column 1.
        TabTicksText.Classes.Add("MarketWatch3DTabTextActive");
    }

    /// <summary>
    /// Handles "Tab Favorites" tab click - shows Favorites View in 3DT (placeholder for now).
    /// </summary>
    private void OnTabFavoritesClicked(object? sender, Avalonia.Input.PointerPressedEventArgs? e)
    {
        // Show Favorites tab, hide others
        MarketWatchContent.IsVisible = false;
        TradingContent.IsVisible = false;
        TicksContent.IsVisible = false;
        // FavoritesContent is the panel behind the tab labelled "Details", and it holds only
        // placeholder text.
        FavoritesContent.IsVisible = true;
        if (SymbolsContent != null)
        {
            SymbolsContent.IsVisible = false;
        }
        
        // Update tab active states - reset all tabs
        TabSymbols.Classes.Clear();
        TabSymbols.Classes.Add("MarketWatch3DTab");
        TabSymbolsText.Classes.Clear();
        TabSymbolsText.Classes.Add("MarketWatch3DTabText");
        
        TabTicks.Classes.Clear();
        TabTicks.Classes.Add("MarketWatch3DTab");
        TabTicksText.Classes.Clear();
        TabTicksText.Classes.Add("MarketWatch3DTabText");
        
        TabFavorites.Classes.Clear();
        TabFavorites.Classes.Add("MarketWatch3DTab");
        TabFavoritesText.Classes.Clear();
        TabFavoritesText.Classes.Add("MarketWatch3DTabText");

        TabTrading.Classes.Clear();
        TabTrading.Classes.Add("MarketWatch3DTab");
        TabTradingText.Classes.Clear();
        TabTradingText.Classes.Add("MarketWatch3DTabText");
        
        // Set active classes for Favorites tab
        TabFavorites.Classes.Add("active");
        // Same reset-then-activate pattern, applied to the tab in column 2.
        TabFavoritesText.Classes.Add("MarketWatch3DTabTextActive");
    }

    /// <summary>
    /// Sets up deferred popup handling - waits for selection to settle before showing popups.
    /// Similar to TradingViewModel's SetupPopupHandling.
    /// </summary>
    private void SetupPopupHandling()
    {
        // Both the view model and a Trading.TradingViewModel instance must be present; otherwise
        // no timer is created and any previous one is left as it is.
        if (DataContext is not MarketWatchViewModel viewModel || 
            viewModel.TradingViewModel is not Trading.TradingViewModel tradingViewModel)
            return;

        // Timer for deferred popup actions - waits for selection to settle
        _popupActionTimer?.Dispose();
        // Any previous timer is disposed first, so only one exists. Both dueTime and period are
        // Timeout.Infinite, so the timer stays idle until something calls Change on it. Its
        // callback runs on a thread-pool thread and posts PerformDeferredPopupAction to the UI
        // thread unless it is already there.
        _popupActionTimer = new System.Threading.Timer(_ =>
        {
            // Perform popup action on UI thread after delay
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                PerformDeferredPopupAction();
            }
            else
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(PerformDeferredPopupAction);
            }
        }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Performs deferred popup action - shows popup after selection has settled.
    /// </summary>
    private void PerformDeferredPopupAction()
    {
        // Returns at once when no main window exists; otherwise it works on the Market Watch
        // grid's position.
        var mainWindow = GARVARIA.UI.Views.MainWindow.Instance;
        if (mainWindow == null)
            return;

        // On Linux X11: Check current mouse position before showing popup
        // If mouse has moved away from hover position, don't show popup (fast movement)
        if (DataContext is MarketWatchViewModel viewModel && 
            viewModel.TradingViewModel is Trading.TradingViewModel tradingViewModel)
        {
            // Only show popup if mouse is still within DataGrid bounds
            // This prevents showing popups when user moves mouse away before timer fires
            if (MarketWatchDataGrid != null)
            {
                // TranslatePoint maps the grid's top-left corner into this view's coordinates. It
                // yields null when the two share no visual ancestor, in which case no bounds are
                // built.
                var pos = MarketWatchDataGrid.TranslatePoint(new Point(0, 0), this);
                // Width and Height come from the grid's last layout pass, so together with the
                // translated origin they give its rectangle inside this view.
                if (pos.HasValue)
                {
                    // Check if mouse is within DataGrid bounds (approximate check)
                    var dataGridBounds = new Rect(
                        pos.Value.X, 
                        pos.Value.Y, 
                        MarketWatchDataGrid.Bounds.Width, 
                        MarketWatchDataGrid.Bounds.Height
                    );
                    
                    // If mouse is still within bounds, show popup
                    // This filters out fast mouse movements that skip over rows
                    // Note: We rely on DataGrid's own hover state to know if mouse is over a row
                    // If it's in bounds, it should be fine to show
                }
            }
        }
    }

    /// <summary>
    /// Handles Radio button tab clicks - shows/hides content panels.
    /// </summary>
    private void OnTabRadioCheckedChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only RadioButton senders are handled; other sources return immediately.
        if (sender is not RadioButton radioButton)
            return;

        // The tab name is read from the button's ToolTip.Tip value, so a tip that is not a string,
        // or an empty one, makes the handler return without changes.
        var tabName = radioButton.GetValue(ToolTip.TipProperty) as string;
        if (string.IsNullOrEmpty(tabName) || DataContext is not MarketWatchViewModel viewModel)
            return;

        // Show/hide content panels based on selected tab
        // Sub-tab visibility is now controlled by IsActive property in XAML
        switch (tabName)
        {
            // In this handler "Symbols" shows MarketWatchContent (the grid), unlike
            // OnTabSymbolsClicked, which shows SymbolsContent. TradingContent and SymbolsContent
            // are not touched here.
            case "Symbols":
                MarketWatchContent.IsVisible = true;
                TicksContent.IsVisible = false;
                FavoritesContent.IsVisible = false;
                break;

            case "Ticks":
                MarketWatchContent.IsVisible = false;
                TicksContent.IsVisible = true;
                FavoritesContent.IsVisible = false;
                break;

            // Any other tab name matches no case and leaves every panel as it was.
            case "Favorites":
                MarketWatchContent.IsVisible = false;
                TicksContent.IsVisible = false;
                FavoritesContent.IsVisible = true;
                break;
        }
    }

    /// <summary>
    /// Builds the view layout: title bar, quick search, trading card, symbol grid, sub views and tab bar.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        Styles.Add(CreateTabButtonStyle());
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("tabButton").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Hex("#FFC8C8C8"))
            }
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("tabButton").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Hex("#FFB8B8B8")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(TemplatedControl.ForegroundProperty, Hex("#FF0D1117"))
            }
        });

        // Title bar
        HeaderClockTextBlock = Named(InCell(new TextBlock
        {
            FontSize = 10,
            Foreground = Hex("#FF666666"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        }, column: 1), "HeaderClockTextBlock");

        SearchButton = Named(CreateTitleBarButton(2,
            "M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z",
            OnSearchButtonClicked), "SearchButton");
        PinButton = Named(CreateTitleBarButton(3,
            "M16 9V4l1 0c.55 0 1-.45 1-1s-.45-1-1-1H7c-.55 0-1 .45-1 1s.45 1 1 1l1 0v5c0 1.66-1.34 3-3 3v2h5.97v7l1 1 1-1v-7H19v-2c-1.66 0-3-1.34-3-3z",
            OnPinButtonClicked), "PinButton");
        CloseButton = Named(CreateTitleBarButton(4,
            "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z",
            OnCloseButtonClicked), "CloseButton");

        TitleBarBorder = Named(InCell(new Border
        {
            Height = 20,
            Background = Hex("#FFF5F5F5"),
            Padding = new Thickness(3, 0, 3, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto"),
                Children =
                {
                    InCell(new TextBlock
                    {
                        Text = "Market Watch",
                        FontSize = 10,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    }, column: 0),
                    HeaderClockTextBlock,
                    SearchButton,
                    PinButton,
                    CloseButton
                }
            }
        }, row: 0), "TitleBarBorder");
        TitleBarBorder.PointerPressed += OnTitleBarPointerPressed;
        TitleBarBorder.PointerMoved += OnTitleBarPointerMoved;
        TitleBarBorder.PointerReleased += OnTitleBarPointerReleased;

        // Quick search
        QuickSearchBox = Named(new TextBox
        {
            Watermark = "Search symbols...",
            [!TextBox.TextProperty] = new Binding("SearchText")
        }, "QuickSearchBox");
        QuickSearchBox.KeyDown += OnQuickSearchKeyDown;

        SearchSection = Named(InCell(new Border
        {
            IsVisible = false,
            Background = Brushes.White,
            Padding = new Thickness(8, 4, 8, 4),
            BorderBrush = Hex("#FFDDDDDD"),
            BorderThickness = new Thickness(0, 1, 0, 1),
            Child = QuickSearchBox
        }, row: 1), "SearchSection");

        // Trading card
        TradingClockText = Named(InCell(new TextBlock
        {
            Text = "00:00:00",
            FontFamily = Manrope,
            FontSize = 8,
            FontWeight = FontWeight.Medium,
            Foreground = Hex("#FF8899AA"),
            VerticalAlignment = VerticalAlignment.Center
        }, column: 2), "TradingClockText");

        var tradingHeader = InCell(new Border
        {
            Background = Hex("#FF1B2838"),
            CornerRadius = new CornerRadius(4, 4, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(6, 0, 6, 0),
                Children =
                {
                    InCell(new PathIcon
                    {
                        Width = 10,
                        Height = 10,
                        Data = Geometry.Parse("M3 18h18v-2H3v2zm0-5h18v-2H3v2zm0-7v2h18V6H3z"),
                        Foreground = Hex("#FF8899AA"),
                        VerticalAlignment = VerticalAlignment.Center
                    }, column: 0),
                    InCell(new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SelectedSymbol.Name") { FallbackValue = "EUR/USD" },
                        FontFamily = Manrope,
                        FontSize = 9,
                        FontWeight = FontWeight.Bold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(6, 0, 0, 0)
                    }, column: 1),
                    TradingClockText
                }
            }
        }, row: 0);

        var spreadBadge = InCell(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = 50,
            Spacing = 2,
            Children =
            {
                new Border
                {
                    Background = Hex("#FFE8E8E8"),
                    CornerRadius = new CornerRadius(2),
                    Height = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Padding = new Thickness(4, 0, 4, 0),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 2,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Text = "◀", FontSize = 6, Foreground = Hex("#FF888888") },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("SelectedSymbol.Spread") { FallbackValue = "0.012" },
                                FontFamily = Manrope,
                                FontSize = 7,
                                FontWeight = FontWeight.Medium,
                                Foreground = Hex("#FF444444"),
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new TextBlock { Text = "▶", FontSize = 6, Foreground = Hex("#FF888888") }
                        }
                    }
                }
            }
        }, column: 1);

        var priceRow = InCell(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            Margin = new Thickness(4, 4, 4, 0),
            Height = 40,
            Children =
            {
                InCell(CreatePriceButton("SELL", "SelectedSymbol.Bid", HorizontalAlignment.Left, new Thickness(0, 0, 2, 0),
                    "#FF4455AA", "#FF3344AA", "#FF222288", "#FF2233AA", "#FFAABBEE", "#FFCCDDFF", OnSellButtonClicked), column: 0),
                spreadBadge,
                InCell(CreatePriceButton("BUY", "SelectedSymbol.Ask", HorizontalAlignment.Right, new Thickness(2, 0, 0, 0),
                    "#FFDD3333", "#FFCC2222", "#FFAA1111", "#FFAA1111", "#FFFFBBBB", "#FFFFCCCC", OnBuyButtonClicked), column: 2)
            }
        }, row: 1);

        var spreadRow = InCell(new Border
        {
            Background = Hex("#FFE8E8E8"),
            Margin = new Thickness(4, 4, 4, 0),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(6, 2, 6, 2),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                Children =
                {
                    InCell(new TextBlock
                    {
                        FontFamily = Manrope,
                        FontSize = 7,
                        FontWeight = FontWeight.Medium,
                        Foreground = Hex("#FF555555"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Inlines = new InlineCollection
                        {
                            new Run("Spread: "),
                            new Run(" "),
                            new Run { [!Run.TextProperty] = new Binding("SelectedSymbol.Spread") { FallbackValue = "58" } }
                        }
                    }, column: 0),
                    InCell(new TextBlock
                    {
                        Text = "--",
                        FontFamily = Manrope,
                        FontSize = 7,
                        Foreground = Hex("#FF999999"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 8, 0)
                    }, column: 1),
                    InCell(new TextBlock
                    {
                        Text = "Swap: -2.20/-0.20",
                        FontFamily = Manrope,
                        FontSize = 7,
                        FontWeight = FontWeight.Medium,
                        Foreground = Hex("#FF555555"),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Right
                    }, column: 2)
                }
            }
        }, row: 2);

        TradingContent = Named(InCell(new Grid
        {
            IsVisible = false,
            Children =
            {
                new Border
                {
                    Background = Hex("#FFF5F5F5"),
                    BorderBrush = Hex("#FFDCDCDC"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(4, 2, 4, 2),
                    ClipToBounds = true,
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("20,Auto,Auto,Auto,Auto"),
                        Children =
                        {
                            tradingHeader,
                            priceRow,
                            spreadRow,
                            CreateRangeRow(3, new Thickness(4, 4, 4, 0), "Low", "SelectedSymbol.Low", "1.30947"),
                            CreateRangeRow(4, new Thickness(4, 2, 4, 4), "High", "SelectedSymbol.High", "1.31754")
                        }
                    }
                }
            }
        }, row: 0), "TradingContent");

        // Symbol grid with context menu
        ColumnsMenuItem = Named(CreateMenuItem("Columns", "M10 18h5V5h-5v13zm-6 0h5V5H4v13zM16 5v13h5V5h-5z", null), "ColumnsMenuItem");

        ShowHideCheckIcon = Named(new PathIcon
        {
            Data = Geometry.Parse("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41L9 16.17z"),
            Width = 16,
            Height = 16,
            IsVisible = true
        }, "ShowHideCheckIcon");

        ShowHideSymbolMenuItem = Named(new MenuItem
        {
            Header = "Show/Hide Symbol",
            Icon = new Panel { Children = { ShowHideCheckIcon } }
        }, "ShowHideSymbolMenuItem");
        ShowHideSymbolMenuItem.Click += OnShowHideSymbolClicked;

        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(CreateMenuItem("New Order", "M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z", OnNewOrderClicked));
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(CreateMenuItem("Specification",
            "M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z",
            OnSpecificationClicked));
        contextMenu.Items.Add(CreateMenuItem("Popup Prices",
            "M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z",
            OnPopupPricesClicked));
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(ColumnsMenuItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(ShowHideSymbolMenuItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(CreateMenuItem("Export", "M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z", OnExportClicked));

        MarketWatchDataGrid = Named(new DataGrid
        {
            [!DataGrid.ItemsSourceProperty] = new Binding("FilteredSymbols"),
            [!DataGrid.SelectedItemProperty] = new Binding("SelectedSymbol"),
            AutoGenerateColumns = false,
            CanUserReorderColumns = true,
            CanUserResizeColumns = true,
            CanUserSortColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            IsReadOnly = true,
            ContextMenu = contextMenu
        }, "MarketWatchDataGrid");
        MarketWatchDataGrid.SelectionChanged += DataGrid_SelectionChanged;
        MarketWatchDataGrid.DoubleTapped += DataGrid_RowDoubleTapped;
        MarketWatchDataGrid.PointerEntered += DataGrid_PointerEntered;
        MarketWatchDataGrid.PointerExited += DataGrid_PointerExited;
        MarketWatchDataGrid.PointerPressed += DataGrid_PointerPressed;
        MarketWatchDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Symbol",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = new FuncDataTemplate<Domain.Models.MarketSymbol>((_, _) =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding() })
        });

        MarketWatchContent = Named(InCell(new Grid
        {
            IsVisible = true,
            Children = { MarketWatchDataGrid }
        }, row: 1), "MarketWatchContent");

        // Ticks and details placeholders
        TicksContent = Named(InCell(new Grid
        {
            IsVisible = false,
            Children =
            {
                new TextBlock
                {
                    Text = "Ticks View Coming Soon",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        }, row: 1), "TicksContent");

        FavoritesContent = Named(InCell(new Grid
        {
            IsVisible = false,
            Children =
            {
                new TextBlock
                {
                    Text = "Favorites Coming Soon",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        }, row: 1), "FavoritesContent");

        // Symbol search across all symbols
        SymbolSearchBox = Named(InCell(new TextBox
        {
            Watermark = "Search all symbols...",
            [!TextBox.TextProperty] = new Binding("SearchText"),
            Margin = new Thickness(8, 8, 8, 4)
        }, row: 0), "SymbolSearchBox");
        SymbolSearchBox.KeyDown += OnSymbolSearchKeyDown;

        SymbolsContent = Named(InCell(new Grid
        {
            IsVisible = false,
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                SymbolSearchBox,
                InCell(new ScrollViewer
                {
                    Content = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("SearchResults"),
                        ItemTemplate = new FuncDataTemplate<object>((_, _) =>
                            new TextBlock { [!TextBlock.TextProperty] = new Binding() })
                    }
                }, row: 1)
            }
        }, row: 1), "SymbolsContent");

        // Tab bar
        TabSymbolsText = Named(CreateTabText("Symbols"), "TabSymbolsText");
        TabSymbolsText.Classes.Add("MarketWatch3DTabTextActive");
        TabSymbols = Named(CreateTab(0, TabSymbolsText, OnTabSymbolsClicked), "TabSymbols");
        TabSymbols.Classes.Add("active");

        TabTicksText = Named(CreateTabText("Ticks"), "TabTicksText");
        TabTicks = Named(CreateTab(1, TabTicksText, OnTabTicksClicked), "TabTicks");

        TabFavoritesText = Named(CreateTabText("Details"), "TabFavoritesText");
        TabFavorites = Named(CreateTab(2, TabFavoritesText, OnTabFavoritesClicked), "TabFavorites");

        TabTradingText = Named(CreateTabText("Trading"), "TabTradingText");
        TabTrading = Named(CreateTab(3, TabTradingText, OnTabTradingClicked), "TabTrading");

        var tabBar = InCell(new Border
        {
            Classes = { "MarketWatch3DTabBar" },
            Child = new Border
            {
                Classes = { "MarketWatch3DTabBarInner" },
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
                    Height = 28,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { TabSymbols, TabTicks, TabFavorites, TabTrading }
                }
            }
        }, row: 1);

        var contentGrid = InCell(new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                InCell(new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*"),
                    Children = { TradingContent, MarketWatchContent, TicksContent, FavoritesContent, SymbolsContent }
                }, row: 0),
                tabBar
            }
        }, row: 2);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Children = { TitleBarBorder, SearchSection, contentGrid }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Turns a colour string such as "#FFF5F5F5" (alpha first, then red, green and blue) into a
    /// brush by calling Brush.Parse.
    /// </summary>
    private static IBrush Hex(string color) => Brush.Parse(color);

    /// <summary>
    /// Sets the attached Grid row and column and returns the same control, so placement can be
    /// written inline inside object initialisers. Both default to 0, and they only take effect when
    /// the parent is a Grid.
    /// </summary>
    private static T InCell<T>(T control, int row = 0, int column = 0) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// Gives RadioButtons with class "tabButton" a flat look and replaces their template with a
    /// bare ContentPresenter. The :pointerover and :checked styles added in InitializeComponent can
    /// then change its background and text.
    /// </summary>
    private static Style CreateTabButtonStyle()
    {
        // The template binds the presenter's content, background, padding and alignments to the
        // button itself with radioButton[!Property]. The presenter therefore follows later style
        // changes instead of copying the values once.
        return new Style(x => x.OfType<RadioButton>().Class("tabButton"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.FontFamilyProperty, Manrope),
                new Setter(TemplatedControl.FontSizeProperty, 10d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(TemplatedControl.ForegroundProperty, Hex("#FF444C56")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RadioButton>((radioButton, _) => new ContentPresenter
                {
                    [!ContentPresenter.ContentProperty] = radioButton[!ContentControl.ContentProperty],
                    [!ContentPresenter.BackgroundProperty] = radioButton[!TemplatedControl.BackgroundProperty],
                    [!ContentPresenter.PaddingProperty] = radioButton[!TemplatedControl.PaddingProperty],
                    [!ContentPresenter.HorizontalContentAlignmentProperty] = radioButton[!ContentControl.HorizontalContentAlignmentProperty],
                    [!ContentPresenter.VerticalContentAlignmentProperty] = radioButton[!ContentControl.VerticalContentAlignmentProperty]
                }))
            }
        };
    }

    /// <summary>
    /// Builds a 16×16 transparent title bar button holding a 10×10 icon, placed in the given
    /// column. The title bar grid uses columns 2 to 4 for search, pin and close.
    /// </summary>
    private static Button CreateTitleBarButton(int column, string iconData, EventHandler<RoutedEventArgs> click)
    {
        var button = InCell(new Button
        {
            Padding = new Thickness(2),
            Margin = new Thickness(1, 0, 1, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new PathIcon { Data = Geometry.Parse(iconData), Width = 10, Height = 10 }
        }, column: column);
        // The handler is attached here so callers only pass the method; each button gets exactly
        // one Click subscription.
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Builds one side of the trading card, used for both SELL and BUY. The three gradient colours
    /// sit at offsets 0, 0.5 and 1 from top to bottom, the label and price colours are parsed from
    /// the given strings, and the price text is bound to pricePath.
    /// </summary>
    private static Button CreatePriceButton(string label, string pricePath, HorizontalAlignment labelAlignment, Thickness margin,
        string gradientTop, string gradientMiddle, string gradientBottom,
        string labelBackground, string labelForeground, string priceForeground,
        EventHandler<RoutedEventArgs> click)
    {
        // The Button itself is transparent and borderless, so only the inner Border's gradient and
        // shadows show. Giving both CornerRadius 3 and clipping the Border keeps the gradient
        // inside the rounded corners.
        var button = new Button
        {
            Padding = new Thickness(0),
            Margin = margin,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(3),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new Border
            {
                CornerRadius = new CornerRadius(3),
                ClipToBounds = true,
                BoxShadow = BoxShadows.Parse("inset 0 -4 8 0 #40000000, inset 0 2 4 0 #30FFFFFF, 0 2 4 0 #30000000"),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse(gradientTop), 0),
                        new GradientStop(Color.Parse(gradientMiddle), 0.5),
                        new GradientStop(Color.Parse(gradientBottom), 1)
                    }
                },
                Child = new Grid
                {
                    Margin = new Thickness(6, 2, 6, 2),
                    Children =
                    {
                        new StackPanel
                        {
                            // The label stack and the price stack share one Grid cell and overlap.
                            // The label anchors to the bottom, on the left for SELL and the right
                            // for BUY via labelAlignment, while the price stays centred.
                            Orientation = Orientation.Horizontal,
                            VerticalAlignment = VerticalAlignment.Bottom,
                            HorizontalAlignment = labelAlignment,
                            Children =
                            {
                                new Border
                                {
                                    // Each call parses its own brush from the given colour string,
                                    // so the SELL and BUY labels get independent brushes.
                                    Background = Hex(labelBackground),
                                    CornerRadius = new CornerRadius(2),
                                    Padding = new Thickness(4, 1, 4, 1),
                                    Margin = new Thickness(0, 0, 0, 2),
                                    Child = new TextBlock
                                    {
                                        Text = label,
                                        FontFamily = Manrope,
                                        FontSize = 7,
                                        FontWeight = FontWeight.Bold,
                                        Foreground = Hex(labelForeground)
                                    }
                                }
                            }
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Spacing = 1,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Bound relative to the DataContext, for example
                                    // SelectedSymbol.Bid. The fallback text appears when the path
                                    // cannot be resolved, such as when no SelectedSymbol exists. A
                                    // fixed superscript glyph follows the price.
                                    [!TextBlock.TextProperty] = new Binding(pricePath) { FallbackValue = "1.23" },
                                    FontFamily = Manrope,
                                    FontSize = 11,
                                    FontWeight = FontWeight.Medium,
                                    Foreground = Hex(priceForeground),
                                    VerticalAlignment = VerticalAlignment.Bottom,
                                    Margin = new Thickness(0, 0, 0, 2)
                                },
                                new TextBlock
                                {
                                    Text = "⁵",
                                    FontFamily = Manrope,
                                    FontSize = 9,
                                    FontWeight = FontWeight.Bold,
                                    Foreground = Hex(priceForeground),
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Margin = new Thickness(0, 2, 0, 0)
                                }
                            }
                        }
                    }
                }
            }
        };
        // The handler is attached after the content is built, and the finished button is returned
        // for placement with InCell.
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Builds one label/value line for the trading card. The label takes its natural width and the
    /// value is right-aligned in the remaining star column. Callers place Low in row 3 and High in
    /// row 4.
    /// </summary>
    private static Grid CreateRangeRow(int row, Thickness margin, string label, string valuePath, string fallback)
    {
        // The whole row grid is placed in the caller's row of the card grid, while its two text
        // blocks go to columns 0 and 1 inside it.
        return InCell(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = margin,
            Children =
            {
                InCell(new TextBlock
                {
                    Text = label,
                    FontFamily = Manrope,
                    FontSize = 8,
                    FontWeight = FontWeight.Medium,
                    Foreground = Hex("#FF666666"),
                    Margin = new Thickness(6, 0, 6, 0)
                }, column: 0),
                InCell(new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(valuePath) { FallbackValue = fallback },
                    FontFamily = Manrope,
                    FontSize = 8,
                    FontWeight = FontWeight.Medium,
                    Foreground = Hex("#FF333333"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 6, 0)
                }, column: 1)
            }
        }, row: row);
    }

    /// <summary>
    /// The click handler is optional. The Columns item passes null, so it gets a header and icon
    /// but no Click subscription.
    /// </summary>
    private static MenuItem CreateMenuItem(string header, string iconData, EventHandler<RoutedEventArgs>? click)
    {
        var menuItem = new MenuItem
        {
            Header = header,
            Icon = new PathIcon { Data = Geometry.Parse(iconData), Width = 16, Height = 16 }
        };
        // Skipping null avoids subscribing a null delegate; such an item still opens its submenu
        // or shows, but does nothing on its own.
        if (click != null)
            menuItem.Click += click;
        return menuItem;
    }

    /// <summary>
    /// Every tab text starts with only the base "MarketWatch3DTabText" class. The Symbols text gets
    /// the active class added afterwards, so Symbols looks selected at startup.
    /// </summary>
    private static TextBlock CreateTabText(string text)
    {
        return new TextBlock
        {
            Text = text,
            Classes = { "MarketWatch3DTabText" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Tabs are Borders that react to PointerPressed, so a press, not a release, switches the tab.
    /// The column places each tab in one of the tab bar's four equal columns.
    /// </summary>
    private static Border CreateTab(int column, TextBlock text, EventHandler<PointerPressedEventArgs> pressed)
    {
        var tab = InCell(new Border
        {
            Classes = { "MarketWatch3DTab" },
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = text
        }, column: column);
        // Each tab subscribes exactly one handler, which is the method that rebuilds the panel
        // visibility and the active classes.
        tab.PointerPressed += pressed;
        return tab;
    }
}
