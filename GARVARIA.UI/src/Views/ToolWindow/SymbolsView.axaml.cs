/*
 * Code-behind for a market-watch symbols panel. On load it finds its view models, either from its
 * own DataContext or by walking up the parent chain to a MainViewModel, then wires the symbols
 * grid, the columns menu, theme, keyboard and title-bar handlers, and starts a one-second server
 * clock. Grid selection is passed to the symbols view model as a single click, with
 * _lastSingleclick suppressing repeats of the same symbol id and _isHighlightNavigating
 * suppressing selections made by code. Double taps open a trade window, and a left press that
 * moves past DragThreshold pauses view-model updates and opens a chart until release. Search
 * resolves a name, adds it to the display list if absent, selects it, opens its chart and clears
 * the search box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using Microsoft.Extensions.DependencyInjection;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Utilities.TimeConverters;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class SymbolsView : UserControl
{
    /// <summary>
    /// Distance in grid coordinates that a left-pressed pointer must travel from _dragStartPoint
    /// before a press becomes a drag. A move of (3,4) gives exactly 5 and still does not start one,
    /// because the check uses "&lt;=".
    /// </summary>
    private const double DragThreshold = 5.0;
    private const string SymbolsDataGridId = "SymbolsDataGrid";
    /// <summary>
    /// These three are static, so every instance of this view shares them rather than keeping them
    /// per panel.
    /// </summary>
    private static IDock? _originalDockOwner;
    private static int _originalDockIndex = 0;
    private static IDockable? _floatedDockable;
    private int _absoluteMouseXAtFloat;
    private int _absoluteMouseYAtFloat;
    private string _activeTab = "MARKET_WATCH";
    private EventHandler<PointerEventArgs>? _activeWindowMovedHandler;
    private EventHandler<PointerReleasedEventArgs>? _activeWindowReleasedHandler;
    private bool _allSymbolsShown;
    private Point _clickOffsetInView;
    private DispatcherTimer? _clockTimer;
    private DetailsViewModel? _detailsViewModel;
    private MarketSymbol? _draggedSymbol;
    private PixelPoint _dragScreenStartPos;
    private Point _dragStartPoint;
    private PixelPoint _dragWindowStartPos;
    private bool _floatInProgress;
    private bool _isDragging;
    /// <summary>
    /// True only while SelectAndOpenChartAsync sets the grid selection, so
    /// SymbolsDataGrid_SelectionChanged ignores that change instead of treating it as a user click.
    /// </summary>
    private bool _isHighlightNavigating;
    private bool _isPinned;
    private bool _isSearchVisible;
    private bool _isTitleBarDragging;
    private MarketSymbol? _lastdoubleClick;
    /// <summary>
    /// Last symbol passed to HandleSymbolSingleClick; a later selection with the same SymbolId is
    /// dropped.
    /// </summary>
    private MarketSymbol? _lastSingleclick;
    private bool _needsDragRecalibration;
    private bool _rebuildQueued;
    private PanelEdgeResizeHelper? _resizeHelper;
    private bool _rootDragHandlersRegistered;

    /// <summary>
    /// Guards AttachSymbolsDataGridDragHandlers and DetachSymbolsDataGridDragHandlers so each grid
    /// handler is added at most once and removed only if added.
    /// </summary>
    private bool _symbolsDataGridDragHandlersRegistered;
    private List<string>? _savedSymbolNames;
    /// <summary>
    /// Static like the dock fields above, so saved sizes and the maximized flag are shared across
    /// instances.
    /// </summary>
    private static double _savedActualWidth;
    private static double _savedActualHeight;
    private static bool _proportionsSavedOnce;
    private static bool _isDockMaximized;
    private int _ticksLadderVisibleSteps;
    private int _ticksRefreshQueued;
    private int _ticksSymbolDigits = 5;
    private const int TicksMaxBufferSize = 2000;

    private Point _titleBarDragStartPoint;

    private string? _tradingCurrentSymbol;
    private double _tradingLotSize = 0.01;
    private Action? _tradingTickUnsubscribe;
    private string? _typeAheadBuffer;
    private DateTime _typeAheadLastKeyUtc;
    private Window? _windowDragHandlerTarget;
    private bool _windowDragPending;
    private bool _advancedModeActive;

    /// <summary>
    /// May run on every load of the control, so each setup step below either checks a flag or null,
    /// or unsubscribes before subscribing.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // The timer is created only once, so later loads keep the running timer instead of
        // starting a second one.
        if (_clockTimer == null)
            InitializeClockTimer();

        // A SymbolsViewModel bound from outside takes priority; the parent walk is only the
        // fallback.
        var vmFromBinding = DataContext as GARVARIA.UI.ViewModels.SymbolsViewModel;
        if (vmFromBinding != null)
        {
            _viewModel = vmFromBinding;
        }
        else
        {
            AuthenticationService.Instance.OnAuthenticationChanged += OnAuthenticationChanged;
            // Walks up the logical parents to the first Control whose DataContext is a
            // MainViewModel, takes both child view models from it and rebinds this view's
            // DataContext to the symbols view model.
            var parent = (StyledElement)this;
            while (parent != null)
            {
                if (parent is Avalonia.Controls.Control control &&
                    control.DataContext is MainViewModel mainViewModel)
                {
                    _viewModel = mainViewModel.SymbolsViewModel;
                    _detailsViewModel = mainViewModel.DetailsViewModel;
                    DataContext = _viewModel;
                    break;
                }

                parent = parent.Parent;
            }
        }

        // When the symbols view model came from the binding, the details view model is still
        // unknown, so the same walk runs again just to find it.
        if (_detailsViewModel == null)
        {
            var parent = (StyledElement)this;
            while (parent != null)
            {
                if (parent is Avalonia.Controls.Control control &&
                    control.DataContext is MainViewModel mainViewModel)
                {
                    _detailsViewModel = mainViewModel.DetailsViewModel;
                    break;
                }

                parent = parent.Parent;
            }
        }

        if (_detailsViewModel != null) _detailsViewModel.PropertyChanged += OnDetailsViewModelPropertyChanged;

        if (_viewModel != null)
        {
            EnsureSymbolsDataGridItemsSource();
            // Removing before adding leaves exactly one ColumnsChanged subscription no matter how
            // many times the view loads.
            _viewModel.ColumnsChanged -= RebuildOptionalColumns;
            _viewModel.ColumnsChanged += RebuildOptionalColumns;
            RebuildOptionalColumns();
            BuildColumnsMenuWithIcons();
        }

        ThemeService.Instance.ThemeChanged += OnViewThemeChanged;

        AttachSymbolsDataGridDragHandlers();
        RestoreColumnSettingsAsync();
        SubscribeToColumnChanges();

        // Registered once per instance. handledEventsToo is true so title-bar handlers still see
        // pointer events that child controls have handled, and text and key input use Tunnel so
        // they reach this view before the focused child.
        if (!_rootDragHandlersRegistered)
        {
            _rootDragHandlersRegistered = true;
            AddHandler(PointerPressedEvent, OnTitleBarPointerPressed, RoutingStrategies.Bubble, true);
            AddHandler(PointerMovedEvent, OnTitleBarPointerMoved, RoutingStrategies.Bubble, true);
            AddHandler(PointerReleasedEvent, OnTitleBarPointerReleased, RoutingStrategies.Bubble, true);
            AddHandler(TextInputEvent, OnMarketWatchTextInput, RoutingStrategies.Tunnel, true);
            AddHandler(KeyDownEvent, OnMarketWatchKeyDown, RoutingStrategies.Tunnel, true);
        }

        RestoreMarketWatchStateAsync();

        // The helper is created once and reused, but Attach is called on every load.
        if (_resizeHelper == null)
            _resizeHelper = new PanelEdgeResizeHelper(this, "MarketWatchDock");
        _resizeHelper.Attach();
    }

    private async void OnAuthenticationChanged()
    {
        var isAuthenticated = AuthenticationService.Instance.IsAuthenticated;
    }

    /// <summary>
    /// Ticks on the UI dispatcher once per second; the immediate UpdateClock fills the clock text
    /// before the first tick arrives.
    /// </summary>
    private void InitializeClockTimer()
    {
        _clockTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _clockTimer.Tick += ClockTimer_Tick;
        _clockTimer.Start();

        UpdateClock();
    }
    
    /// <summary>
    /// Only the first added item counts; re-selecting the symbol that was last single-clicked does
    /// not call the view model again.
    /// </summary>
    private void SymbolsList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null) return;

        if (e.AddedItems.Count == 0) return;
        
        if (e.AddedItems[0] is not MarketSymbol clickedSymbol) return;
        
        if (_lastSingleclick?.SymbolId == clickedSymbol.SymbolId) return;

        _lastSingleclick = clickedSymbol;
        _viewModel.HandleSymbolSingleClick(clickedSymbol);
    }

    /// <summary>
    /// Same filtering as the list handler, and it also skips selections made by code while
    /// _isHighlightNavigating is set.
    /// </summary>
    private void SymbolsDataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null) return;

        if (e.AddedItems.Count == 0) return;

        if (e.AddedItems[0] is not MarketSymbol clickedSymbol) return;

        if (_isHighlightNavigating) return;

        if (_lastSingleclick?.SymbolId == clickedSymbol.SymbolId) return;

        _lastSingleclick = clickedSymbol;
        _viewModel.HandleSymbolSingleClick(clickedSymbol);
    }

    /// <summary>
    /// Matching ignores case, so "eurusd" finds "EURUSD". If there is no match, the symbol is added
    /// to the display list and the search runs again. If it is still absent, the method returns
    /// without opening anything or clearing the search.
    /// </summary>
    private async Task SelectAndOpenChartAsync(string symbolName)
    {
        if (_viewModel == null || string.IsNullOrWhiteSpace(symbolName)) return;

        var match = _viewModel.Symbols.FirstOrDefault(s =>
            !string.IsNullOrEmpty(s.Symbol) &&
            s.Symbol.Equals(symbolName, StringComparison.OrdinalIgnoreCase));

        if (match == null)
        {
            await _viewModel.AddSymbolToDisplayListAsync(symbolName);

            match = _viewModel.Symbols.FirstOrDefault(s =>
                !string.IsNullOrEmpty(s.Symbol) &&
                s.Symbol.Equals(symbolName, StringComparison.OrdinalIgnoreCase));
        }

        if (match == null) return;

        if (SymbolsDataGrid != null)
        {
            // The flag is set inside try/finally so the selection handler skips this change and
            // the flag is reset even if ScrollIntoView throws. Because the handler skips,
            // _lastSingleclick is not updated here.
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

        OpenChartFor(match);

        // The input and suggestions are cleared only after a chart has been opened for a match.
        _viewModel.SearchSymbolInput = string.Empty;
        _viewModel.SearchSuggestions.Clear();
    }

    /// <summary>
    /// Escape clears the input. Enter opens the first suggestion if there is one, otherwise the
    /// trimmed typed text, and the event is marked handled only after the awaited open completes.
    /// </summary>
    private async void OnSearchInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel == null) return;

        if (e.Key == Key.Escape)
        {
            _viewModel.SearchSymbolInput = string.Empty;
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter) return;

        string? target = _viewModel.SearchSuggestions.Count > 0
            ? _viewModel.SearchSuggestions[0].Name
            : _viewModel.SearchSymbolInput.Trim();

        if (string.IsNullOrWhiteSpace(target)) return;

        await SelectAndOpenChartAsync(target);
        e.Handled = true;
    }

    /// <summary>
    /// Both the click and double-tap handlers act only when the sender is a Border whose
    /// DataContext is a SymbolSuggestion.
    /// </summary>
    private async void OnSuggestionClicked(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { DataContext: SymbolSuggestion suggestion } || _viewModel == null)
            return;

        await SelectAndOpenChartAsync(suggestion.Name);
        e.Handled = true;
    }

    private async void OnSuggestionDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Border { DataContext: SymbolSuggestion suggestion } || _viewModel == null)
            return;

        await SelectAndOpenChartAsync(suggestion.Name);
        e.Handled = true;
    }

    /// <summary>
    /// Uses the list's current SelectedItem, not the tapped element, and passes the bid and ask as
    /// they are at the moment of the tap.
    /// </summary>
    private void SymbolsList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_viewModel == null) return;

        var listBox = sender as ListBox;
        var selectedSymbol = listBox?.SelectedItem as MarketSymbol;
        if (selectedSymbol == null) return;

        _lastdoubleClick = selectedSymbol;
        TradingWindowManager.Instance.ShowNewTradeWindow(selectedSymbol.Symbol, selectedSymbol.SymbolId, selectedSymbol.Bid, selectedSymbol.Ask);

    }

    /// <summary>
    /// As in the list handler, the trade window opens for the grid's current selection with that
    /// row's bid and ask at tap time.
    /// </summary>
    private void SymbolsDataGrid_RowDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_viewModel == null) return;

        var grid = sender as DataGrid;
        var selectedSymbol = grid?.SelectedItem as MarketSymbol;
        if (selectedSymbol == null) return;

        _lastdoubleClick = selectedSymbol;
        TradingWindowManager.Instance.ShowNewTradeWindow(selectedSymbol.Symbol, selectedSymbol.SymbolId, selectedSymbol.Bid, selectedSymbol.Ask);
    }

    /// <summary>
    /// Removes whichever symbol the view model reports as currently selected; nothing happens if
    /// none is selected.
    /// </summary>
    private async void OnHideSymbolClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;

        var symbol = _viewModel.GetCurrentSelectedSymbol();
        if (symbol == null) return;

        await _viewModel.RemoveSymbolFromDisplayListAsync(symbol.SymbolId);
    }

    /// <summary>
    /// The symbol comes from the button's DataContext, meaning the row item the button sits in, not
    /// the grid selection.
    /// </summary>
    private async void OnRemoveSymbolClicked(object? sender, PointerPressedEventArgs e)
    {
        if (_viewModel == null) return;

        var symbol = (sender as Button)?.DataContext as MarketSymbol;
        if (symbol == null) return;

        // An exception thrown during removal is caught here instead of escaping this async void
        // handler.
        try
        {
            await _viewModel.RemoveSymbolFromDisplayListAsync(symbol.SymbolId);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Press on a column header returns early, so sorting or resizing never arms a drag.
    /// </summary>
    private void SymbolsDataGrid_PointerPressed(object? sender, PointerPressedEventArgs e)
    {

        if (sender is not DataGrid grid) return;

        if (IsColumnHeaderInteraction(e.Source))
        {
            return;
        }

        var point = e.GetCurrentPoint(grid);


        // A right press selects the row under the pointer and treats it as a single click, so
        // context-menu actions that read the current selection act on that row.
        if (point.Properties.IsRightButtonPressed)
        {
            var rightClickedSymbol = ResolveMarketSymbolFromEventSource(e.Source);

            if (rightClickedSymbol is not null)
            {
                grid.SelectedItem = rightClickedSymbol;
                _lastSingleclick = rightClickedSymbol;
                _viewModel?.HandleSymbolSingleClick(rightClickedSymbol);
            }

            return;
        }

        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A left press arms a drag with the grid's current SelectedItem and the press position;
        // _isDragging stays false until the pointer moves far enough.
        var symbol = grid.SelectedItem as MarketSymbol;
        if (symbol == null) return;

        _dragStartPoint = point.Position;
        _draggedSymbol = symbol;
        _isDragging = false;
    }

    /// <summary>
    /// Checks the source's own DataContext first, then falls back to the nearest DataGridRow
    /// ancestor, which covers presses on cell parts that lack their own symbol context.
    /// </summary>
    private static MarketSymbol? ResolveMarketSymbolFromEventSource(object? source)
    {
        if (source is not Control control)
        {
            return null;
        }

        if (control.DataContext is MarketSymbol symbol)
        {
            return symbol;
        }

        var row = control.FindAncestorOfType<DataGridRow>();
        return row?.DataContext as MarketSymbol;
    }

    /// <summary>
    /// True when the source is a header or header presenter, or sits anywhere inside one; ancestors
    /// exclude self because the first check already covers it.
    /// </summary>
    private static bool IsColumnHeaderInteraction(object? source)
    {
        if (source is Avalonia.Controls.DataGridColumnHeader or DataGridColumnHeadersPresenter)
        {
            return true;
        }

        if (source is not Visual visual)
        {
            return false;
        }

        return visual.FindAncestorOfType<Avalonia.Controls.DataGridColumnHeader>(includeSelf: false) is not null ||
               visual.FindAncestorOfType<DataGridColumnHeadersPresenter>(includeSelf: false) is not null;
    }

    /// <summary>
    /// If the left button is no longer down, for example after a release this grid did not see, the
    /// armed drag is cleared.
    /// </summary>
    private void SymbolsDataGrid_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        if (_draggedSymbol == null) return;

        var point = e.GetCurrentPoint(grid);
        if (!point.Properties.IsLeftButtonPressed)
        {
            _isDragging = false;
            _draggedSymbol = null;
            return;
        }

        var currentPosition = point.Position;
        // Euclidean distance from the press point; a move from (10,10) to (14,13) gives 5 and does
        // not trigger, while (14,14) gives about 5.66 and does.
        var distance = Math.Sqrt(
            Math.Pow(currentPosition.X - _dragStartPoint.X, 2) +
            Math.Pow(currentPosition.Y - _dragStartPoint.Y, 2));

        // Once _isDragging is set, further moves return here, so a chart opens at most once per
        // press.
        if (distance <= DragThreshold || _isDragging) return;


        _isDragging = true;
        // Updates are paused before the chart opens and are resumed only by the pointer-release
        // handler.
        _viewModel?.PauseUpdates();
        OpenChartFor(_draggedSymbol);
    }

    /// <summary>
    /// Runs on every release, so ResumeUpdates is called even when no drag paused updates.
    /// </summary>
    private void SymbolsDataGrid_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        CleanupDragPreview();
        _viewModel?.ResumeUpdates();

        _isDragging = false;
        _draggedSymbol = null;
    }

    private void SymbolsDataGrid_PointerEntered(object? sender, PointerEventArgs e)
    {
    }

    private void SymbolsDataGrid_PointerExited(object? sender, PointerEventArgs e)
    {
    }

    private async void New_Order(object? sender, RoutedEventArgs e)
    {
        // The order window opens on the right-clicked (selected) symbol, as Trade does.
        OnTradeSymbolClicked(sender, e);
    }

    private void Popup_Prices(object? sender, RoutedEventArgs e)
    {
        ShowPopupPricesWindow();
    }

    private void ClockTimer_Tick(object? sender, EventArgs e)
    {
        UpdateClock();
    }

    private async void OnHideAllSymbolsClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        
        await _viewModel.HideAllSymbolsAsync(true);
    }

    private async void OnShowAllSymbolsClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        
        await _viewModel.ShowAllSymbolsAsync();
    }

    /// <summary>
    /// Shows server time in 24-hour form, for example "14:05:09"; if the text block does not exist,
    /// the time is computed but not shown.
    /// </summary>
    private void UpdateClock()
    {
        var serverTime = TimeZoneManager.Instance.GetCurrentServerTime();
        var timeString = serverTime.ToString("HH:mm:ss");
        if (ClockTextBlock != null)
            ClockTextBlock.Text = timeString;
    }

    /// <summary>
    /// Closes whichever window hosts this view, whether it is main or floating.
    /// </summary>
    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        var window = this.FindAncestorOfType<Window>();
        window?.Close();
    }

    /// <summary>
    /// Toggles the search section; focus moves to the input only when the section becomes visible.
    /// </summary>
    private void OnSearchButtonClicked(object? sender, RoutedEventArgs e)
    {
        _isSearchVisible = !_isSearchVisible;
        if (SearchSection != null)
        {
            SearchSection.IsVisible = _isSearchVisible;
            if (_isSearchVisible && SearchSymbolInput != null) SearchSymbolInput.Focus();
        }
    }

    /// <summary>
    /// The pin state always toggles, but the icon is recolored only when the sender is a Button
    /// whose content is a PathIcon: the parsed accent color when pinned, black otherwise.
    /// </summary>
    private void OnPinButtonClicked(object? sender, RoutedEventArgs e)
    {
        _isPinned = !_isPinned;
        
        if (sender is Button button)
        {
            if (button.Content is PathIcon pin)
            {
                pin.Foreground = _isPinned 
                    ? new SolidColorBrush(Avalonia.Media.Color.Parse("#185EE0")) 
                    : new SolidColorBrush(Avalonia.Media.Colors.Black);
            }
        }
    }

    /// <summary>
    /// Looks for a DockControl among this view's ancestors first, then falls back to the first one
    /// in the main window's visual tree.
    /// </summary>
    private void OnCloseButtonClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            var dockControl = this.FindAncestorOfType<DockControl>();
            if (dockControl == null && App.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && lifetime.MainWindow != null)
            {
                dockControl = lifetime.MainWindow.GetVisualDescendants().OfType<DockControl>().FirstOrDefault();
            }

            // Without a usable dock factory and layout, the close falls back to closing the
            // hosting window, which is never done for the main window.
            if (dockControl?.Factory == null || dockControl.Layout == null)
            {
                var window = this.FindAncestorOfType<Window>();
                if (window is not MainWindow)
                {
                    window?.Close();
                }
                return;
            }

            // Tries two ids in the live layout, then the same two ids in the registry. If none
            // resolve, neither the dockable nor any window is closed.
            var marketWatchDockable = FindDockableById(dockControl.Layout, "MarketWatchDock")
                                    ?? FindDockableById(dockControl.Layout, "MarketWatch")
                                    ?? DockPositionRegistry.Instance.GetDockable("MarketWatchDock")
                                    ?? DockPositionRegistry.Instance.GetDockable("MarketWatch");

            if (marketWatchDockable != null)
            {
                dockControl.Factory.CloseDockable(marketWatchDockable);
                
                var window = this.FindAncestorOfType<Window>();
                if (window is not MainWindow)
                {
                    window?.Close();
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// DataContext is restored if something replaced it, and ItemsSource is assigned only when
    /// empty so an existing source is kept.
    /// </summary>
    private void EnsureSymbolsDataGridItemsSource()
    {
        if (_viewModel == null || SymbolsDataGrid == null) return;

        if (DataContext is not GARVARIA.UI.ViewModels.SymbolsViewModel)
        {
            DataContext = _viewModel;
        }

        if (SymbolsDataGrid.ItemsSource == null)
        {
            SymbolsDataGrid.ItemsSource = _viewModel.Symbols;
        }
    }

    /// <summary>
    /// handledEventsToo is true because the grid itself handles pointer presses for selection, and
    /// these handlers must still run to arm and track drags.
    /// </summary>
    private void AttachSymbolsDataGridDragHandlers()
    {
        if (SymbolsDataGrid == null || _symbolsDataGridDragHandlersRegistered) return;

        SymbolsDataGrid.AddHandler(PointerPressedEvent, SymbolsDataGrid_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        SymbolsDataGrid.AddHandler(PointerMovedEvent, SymbolsDataGrid_PointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        SymbolsDataGrid.AddHandler(PointerReleasedEvent, SymbolsDataGrid_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

        _symbolsDataGridDragHandlersRegistered = true;
    }

    /// <summary>
    /// Mirrors the attach method, clearing the flag so a later attach registers the handlers again.
    /// </summary>
    private void DetachSymbolsDataGridDragHandlers()
    {
        if (SymbolsDataGrid == null || !_symbolsDataGridDragHandlersRegistered) return;

        SymbolsDataGrid.RemoveHandler(PointerPressedEvent, SymbolsDataGrid_PointerPressed);
        SymbolsDataGrid.RemoveHandler(PointerMovedEvent, SymbolsDataGrid_PointerMoved);
        SymbolsDataGrid.RemoveHandler(PointerReleasedEvent, SymbolsDataGrid_PointerReleased);

        _symbolsDataGridDragHandlersRegistered = false;
    }
}
