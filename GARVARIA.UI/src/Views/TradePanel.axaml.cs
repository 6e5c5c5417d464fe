using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using GARVARIA.UI.Services;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.Views;

/// <summary>
/// Trade Panel - display for trading operations
/// </summary>
public partial class TradePanel : UserControl
{
    // #region [Private Fields]
    private const int SYNC_THROTTLE_MS = 50;
    private const int DOUBLE_CLICK_THRESHOLD_MS = 500;
    private const double DragThreshold = 5.0;

    private bool _isPinned = false;
    private bool _contextMenusBuilt;
    private TradePanelContextMenuViewModel? _contextMenuViewModel;
    private DateTime _lastPositionsCellClickTime;
    private object? _lastPositionsClickedCell;
    private DateTime _lastPendingOrdersCellClickTime;
    private object? _lastPendingOrdersClickedCell;
    private ScrollViewer? _tradeContentScrollViewer;
    private DateTime _lastSyncTime;
    private ContextMenu? _positionsContextMenu;
    private ContextMenu? _pendingOrdersContextMenu;
    private ContextMenu? _sltpOrdersContextMenu;
    private object? _rightClickedItem;
    private TradePanelViewModel? _viewModel;
    private bool _isDragging;
    private bool _dragArmed;
    private Point _dragStartPoint;
    private string? _dragSourceSymbol;
    private SymbolId _dragSourceSymbolId;
    private DockPanelDragHelper? _dragHelper;
    private PanelEdgeResizeHelper? _resizeHelper;
    // #endregion

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        System.Diagnostics.Debug.WriteLine($"[TradePanel.OnLoaded] Called. ViewModel={(_viewModel == null ? "null" : "OK")}, DataContext={(DataContext == null ? "null" : "OK")}");
        if (_viewModel != null)
        {
            System.Diagnostics.Debug.WriteLine($"[TradePanel.OnLoaded] ExposureCategories.Count={_viewModel.ExposureCategories.Count}, CashCategories.Count={_viewModel.CashCategories.Count}");
        }

        AttachSearchOverlayShortcuts();

        // Initialize drag functionality
        _dragHelper = new DockPanelDragHelper(this, "BottomPane");
        _dragHelper.Attach();

        // Initialize resize functionality - propagates resize to the Star element (bottom dock pane)
        _resizeHelper = new PanelEdgeResizeHelper(this, "BottomPane");
        _resizeHelper.Attach();

        // Find the trade content scroll viewer
        _tradeContentScrollViewer = this.FindControl<ScrollViewer>("TradeContentScrollViewer");
        if (_tradeContentScrollViewer != null)
        {
            _tradeContentScrollViewer.ScrollChanged += OnTradeContentScrollChanged;
        }

        // Sticky header setup must wait for the template because the headers presenter only exists
        // in the applied visual tree.
        PositionsDataGrid.TemplateApplied += (_, _) =>
        {
            SetupStickyPositionHeaders();
        };

        if (ViewModel != null)
        {
            // Awaiting here means ColumnVisibilityChanged is subscribed only after initialization
            // completes; toggles raised during InitializeAsync are not seen by this view.
            var hasAccount = await ViewModel.InitializeAsync();
            if (!hasAccount)
            {
                System.Diagnostics.Debug.WriteLine("[TradePanel] No account available, will retry when account data arrives");
            }

            ViewModel.ColumnVisibilityChanged += OnColumnVisibilityChanged;
        }

        // Initialize embedded news panel (no-op if NewsViewControl is null)
        if (NewsViewControl != null)
        {
            System.Diagnostics.Debug.WriteLine($"[TradePanel.OnLoaded] NewsViewControl is present. DataContext type: {NewsViewControl.DataContext?.GetType().Name ?? "null"}");
        }
        else
        {
            System.Diagnostics.Debug.WriteLine("[TradePanel.OnLoaded] NewsViewControl is null");
        }
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // Clean up drag and resize helpers
        _dragHelper?.Detach();
        _resizeHelper?.Detach();

        // Clean up scroll handler
        if (_tradeContentScrollViewer != null)
        {
            _tradeContentScrollViewer.ScrollChanged -= OnTradeContentScrollChanged;
        }
    }

    // #region [Event Handlers]

    private void OnSearchButtonClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            _viewModel?.ToggleSearchCommand?.Execute(null);
        }
        catch (Exception)
        {
            // ignored - defensive init
        }
    }

    private void OnPinButtonClicked(object? sender, RoutedEventArgs e)
    {
        // Pinning detaches the drag helper so the panel cannot be dragged out of its dock while
        // pinned.
        _isPinned = !_isPinned;

            // Update the Path Foreground directly (ActiveOperationsView pattern)
            if (PinButton?.Content is PathIcon icon)
            {
                icon.Foreground = _isPinned
                    ? new SolidColorBrush(Avalonia.Media.Color.Parse("#185EE0"))
                    : new SolidColorBrush(Avalonia.Media.Color.Parse("#444C56"));
            }

        // Enable or disable drag based on pin state
        if (_isPinned)
        {
            _dragHelper?.Detach();
        }
        else
        {
            _dragHelper?.Attach();
        }

        // Also update the ViewModel for consistency
        try
        {
            _viewModel?.TogglePinCommand?.Execute(null);
        }
        catch
        {
            // ignored - defensive init
        }
    }

    private void OnCloseButtonClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Find the dock host
            DockControl? dock = this.FindAncestorOfType<DockControl>();
            if (dock == null)
            {
                // Try to find from the main window
                IClassicDesktopStyleApplicationLifetime? lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                if (lifetime?.MainWindow != null)
                {
                    dock = lifetime.MainWindow.GetVisualDescendants().OfType<DockControl>().FirstOrDefault();
                }
            }

            if (dock?.Factory == null || dock.Layout == null)
            {
                return;
            }

            // Find and close this dockable using recursive traversal
            Dock.Model.Core.IDockable? thisDockable = FindDockableByIdRec(dock.Layout, "BottomPane")
                                                      ?? FindDockableByIdRec(dock.Layout, "Terminal");

            if (thisDockable != null)
            {
                dock.Factory.CloseDockable(thisDockable);

                // If standalone window, close it
                Window? window = this.FindAncestorOfType<Window>();
                // Only a standalone host window is closed; the main window stays open.
                if (window != null && window is not MainWindow)
                {
                    window.Close();
                }
            }
        }
        catch (Exception)
        {
            // ignored - defensive init
        }
    }

    private void OnTitleBarContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Find the Border (TitleBar) from sender
        if (sender is not Border titleBar)
        {
            return;
        }

        ContextMenu? contextMenu = titleBar.ContextMenu;
        if (contextMenu == null)
        {
            return;
        }

        contextMenu.Open(titleBar);
        e.Handled = true;
    }

    /// <summary>
    /// Recursively finds a dockable by ID
    /// </summary>
    private static Dock.Model.Core.IDockable? FindDockableByIdRec(Dock.Model.Core.IDockable? d, string id)
    {
        if (d == null)
        {
            return null;
        }

        if (d.Id == id)
        {
            return d;
        }

        // Only IDock nodes have children to search; any other non-matching dockable ends this
        // branch.
        if (d is not Dock.Model.Core.IDock dock)
        {
            return null;
        }

        if (dock.VisibleDockables == null)
        {
            return null;
        }

        foreach (Dock.Model.Core.IDockable visibleDockable in dock.VisibleDockables)
        {
            Dock.Model.Core.IDockable? found = FindDockableByIdRec(visibleDockable, id);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Setup sticky positions grid header behavior using TranslateTransform
    /// </summary>
    private void SetupStickyPositionHeaders()
    {
        // Find TradeContentScrollViewer
        _tradeContentScrollViewer = this.FindControl<ScrollViewer>("TradeContentScrollViewer");

        if (_tradeContentScrollViewer == null)
        {
            return;
        }

        // Listen to scroll changes to apply sticky effect
        _tradeContentScrollViewer.ScrollChanged += OnTradeContentScrollChanged;

        // Each call adds another TemplateApplied handler; TryResolvePositionsHeadersPresenter
        // returns early once the presenter is cached, so repeats are harmless.
        PositionsDataGrid.TemplateApplied += (_, _) =>
        {
            TryResolvePositionsHeadersPresenter();
        };

        TryResolvePositionsHeadersPresenter();
    }

    private void TryResolvePositionsHeadersPresenter()
    {
        if (_positionsHeadersPresenter != null)
        {
            return;
        }

        // The presenter is matched by type name, so a DataGrid theme that renames or drops
        // DataGridColumnHeadersPresenter leaves it null and the sticky header never applies.
        _positionsHeadersPresenter = PositionsDataGrid
            .GetVisualDescendants()
            .OfType<Control>()
            .FirstOrDefault(c => c.GetType().Name == "DataGridColumnHeadersPresenter");

        if (_positionsHeadersPresenter != null)
        {
            // Raised ZIndex keeps the translated header drawn above the rows it now overlaps.
            _positionsHeadersPresenter.ZIndex = 1000;
            UpdateStickyHeaderOffset();
        }
    }

    /// <summary>
    /// Handle scroll changed to apply sticky header effect
    /// </summary>
    private void OnTradeContentScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_positionsHeadersPresenter == null)
        {
            // Retry: DataGrid template might not be applied yet on first layout pass.
            TryResolvePositionsHeadersPresenter();
        }

        UpdateStickyHeaderOffset();
    }

    /// <summary>
    /// Updates the position of PositionsDataGrid header using TranslateTransform
    /// </summary>
    private void UpdateStickyHeaderOffset()
    {
        if (_positionsHeadersPresenter == null || _tradeContentScrollViewer == null)
        {
            return;
        }

        try
        {
            double scrollOffset = _tradeContentScrollViewer.Offset.Y;
            double headerHeight = _positionsHeadersPresenter.Bounds.Height;
            double gridHeight = PositionsDataGrid.Bounds.Height;

            // The header should only stay visible while scrolling within the grid content
            // Max translate is gridHeight - headerHeight
            double maxTranslate = Math.Max(0, gridHeight - headerHeight);
            // A zero or negative offset clears the transform instead of leaving an identity
            // TranslateTransform on the presenter.
            double headerTranslate = Math.Max(0, Math.Min(scrollOffset, maxTranslate));

            // Apply translate transform to keep header visible
            _positionsHeadersPresenter.RenderTransform = headerTranslate > 0
                ? new TranslateTransform(0, headerTranslate)
                : null;
        }
        catch (Exception)
        {
            // ignored - defensive init
        }
    }

    /// <summary>
    /// Handle column visibility changes by setting IsVisible on DataGrid columns
    /// </summary>
    private void OnColumnVisibilityChanged(string columnName, bool isVisible)
    {
        try
        {
            // Map column names to DataGrid column indices
            Dictionary<string, int> columnNameToIndex = new Dictionary<string, int>
            {
                { "Symbol", 0 },
                { "Ticket", 1 },
                { "Time", 2 },
                { "Type", 3 },
                { "Volume", 4 },
                { "Price", 5 },
                { "StopLoss", 6 },
                { "TakeProfit", 7 },
                { "CurrentPrice", 8 },
                { "Alarm", 9 },
                { "ChangePercent", 10 },
                { "MarketValue", 11 },
                { "Swap", 12 },
                { "Interest", 13 },
                { "Profit", 14 },
            };

            // Unknown column names fall through without effect, and an index past a grid's column
            // count is skipped for that grid only.
            if (columnNameToIndex.TryGetValue(columnName, out int columnIndex))
            {
                // Positions grid columns
                if (columnIndex < PositionsDataGrid.Columns.Count)
                {
                    PositionsDataGrid.Columns[columnIndex].IsVisible = isVisible;
                }

                // Pending orders grid columns (same index)
                if (columnIndex < PendingOrdersDataGrid.Columns.Count)
                {
                    PendingOrdersDataGrid.Columns[columnIndex].IsVisible = isVisible;
                }

                // After visibility change, ensure the last visible column keeps its Star sizing
                // so the DataGrid doesn't revert to a fixed width when all trailing columns are hidden.
                Dispatcher.UIThread.Post(() =>
                {
                    EnsureLastVisibleColumnHasStarSizing(PositionsDataGrid);
                    EnsureLastVisibleColumnHasStarSizing(PendingOrdersDataGrid);
                }, DispatcherPriority.Background);
            }
        }
        catch (Exception)
        {
            // ignored - defensive init
        }
    }

    /// <summary>
    /// Ensures the visible text columns in a DataGrid keep proportional star sizing
    /// so they stretch to fill available space after other columns are toggled off.
    /// Columns not in the star-sizing map are preserved as-is.
    /// </summary>
    private void EnsureLastVisibleColumnHasStarSizing(DataGrid dataGrid)
    {
        try
        {
            // Star sizing weights by column index
            Dictionary<int, double> starWidths = new Dictionary<int, double>
            {
                { 0, 1.5 },
                { 1, 1.0 },
                { 2, 2.5 },
                { 3, 1.2 },
                { 4, 1.2 },
                { 5, 1.2 },
                { 6, 1.2 },
                { 7, 1.2 },
                { 8, 1.2 },
                { 9, 1.2 },
                { 10, 1.2 },
                { 11, 1.2 },
                { 12, 1.3 },
                { 13, 1.0 },
                { 14, 0.8 },
            };

            // Count visible star-mapped columns
            int visibleCountsStar = 0;
            // The loop bound stops before the last column, which is always forced to a fixed 80 px
            // below, so index 14 never receives its 0.8 star weight when it is the last column.
            for (int i = 0; i < dataGrid.Columns.Count - 1; i++) // exclude last column
            {
                if (dataGrid.Columns[i].IsVisible && starWidths.ContainsKey(i))
                {
                    visibleCountsStar++;
                }
            }

            // Re-apply star sizing to all known text columns
            // This prevents the last-visible column from reverting to a fixed pixel width
            // when other columns are toggled on/off.
            if (visibleCountsStar > 0)
            {
                for (int i = 0; i < dataGrid.Columns.Count - 1; i++)
                {
                    if (dataGrid.Columns[i].IsVisible && starWidths.TryGetValue(i, out double starWeight))
                    {
                        dataGrid.Columns[i].Width = new DataGridLength(starWeight, DataGridLengthUnitType.Star);
                    }
                }
            }

            // Last column stays fixed at 80px.
            if (dataGrid.Columns.Count > 0)
            {
                dataGrid.Columns[dataGrid.Columns.Count - 1].Width = new DataGridLength(80);
            }
        }
        catch (Exception)
        {
            // ignored - defensive init
        }
    }

    private void PositionsDataGrid_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        HandleDataGridRightClick(PositionsDataGrid, e);
    }

    private void PendingOrdersDataGrid_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        HandleDataGridRightClick(PendingOrdersDataGrid, e);
    }

    /// <summary>
    /// Handles right click on a DataGrid.
    /// Selects the row under the pointer so the context menu acts on it.
    /// </summary>
    private void HandleDataGridRightClick(DataGrid dataGrid, PointerPressedEventArgs e)
    {
        PointerPoint properties = e.GetCurrentPoint(dataGrid);
        // Only right button presses are handled; left presses go on to normal grid selection.
        if (!properties.Properties.IsRightButtonPressed)
        {
            return;
        }

        // Selecting the row under the pointer before the menu opens lets OnContextMenuOpening read
        // it from SelectedItem.
        if ((e.Source as Visual)?.FindAncestorOfType<DataGridRow>() is DataGridRow row
            && row.DataContext != null)
        {
            dataGrid.SelectedItem = row.DataContext;
        }
    }

    /// <summary>
    /// Handle context menu opening to ensure correct item is selected AND capture right-click data
    /// </summary>
    private void OnContextMenuOpening(object? sender, CancelEventArgs e)
    {
        // Determine which grid opened the menu and capture the right-clicked item
        if (sender == _positionsContextMenu && PositionsDataGrid.SelectedItem != null)
        {
            _rightClickedItem = PositionsDataGrid.SelectedItem;
        }
        else if (sender == _pendingOrdersContextMenu && PendingOrdersDataGrid.SelectedItem != null)
        {
            _rightClickedItem = PendingOrdersDataGrid.SelectedItem;
        }
    }

    /// <summary>
    /// Handle context menu opened to refresh enabled/disabled state of menu items
    /// based on the right-clicked item (not the DataGrid selection).
    /// </summary>
    private void OnContextMenuOpened(object? sender, RoutedEventArgs e)
    {
        // Pausar actualizaciones mientras el menú contextual está abierto
        // para evitar conflictos de UI, pero permitir PopupHost interno
        _viewModel?.PauseUpdates();

        // Capture the item - prefer _rightClickedItem, fallback to DataGrid.SelectedItem
        object? itemToUse = _rightClickedItem;

        if (itemToUse == null)
        {
            // Fallback: check which grid has a selection
            if (sender == _positionsContextMenu && PositionsDataGrid.SelectedItem != null)
            {
                itemToUse = PositionsDataGrid.SelectedItem;
            }
            else if (sender == _pendingOrdersContextMenu && PendingOrdersDataGrid.SelectedItem != null)
            {
                itemToUse = PendingOrdersDataGrid.SelectedItem;
            }
        }

        if (_contextMenuViewModel != null && itemToUse != null)
        {
            // Extraer Symbol del objeto (funciona para PositionViewModel y PendingOrderViewModel)
            string selectedSymbol =
                itemToUse.GetType().GetProperty("Symbol")?.GetValue(itemToUse)?.ToString() ?? "";

            // isPosition = true si el item está en la lista de positions (no es una pending order)
            bool isPosition = false;
            // Membership is checked against each grid's ItemsSource; a source that is not
            // IEnumerable<object> leaves the flag false.
            if (PositionsDataGrid.ItemsSource is IEnumerable<object> positionsList)
            {
                isPosition = positionsList.Contains(itemToUse);
            }

            // isPendingOrder = true si el item está en la lista de pending orders
            bool isPendingOrder = false;
            if (PendingOrdersDataGrid.ItemsSource is IEnumerable<object> ordersList)
            {
                isPendingOrder = ordersList.Contains(itemToUse);
            }

            _contextMenuViewModel.RefreshMenuItems(itemToUse, isPosition, isPendingOrder, selectedSymbol);
        }
    }

    /// <summary>
    /// Handle context menu closed - resume automatic updates and clear stored item
    /// </summary>
    private void OnContextMenuClosed(object? sender, RoutedEventArgs e)
    {
        // Reanudar actualizaciones automáticas cuando el menú se cierra
        _viewModel?.ResumeUpdates();

        // Clearing here means a command executed after close falls back to the grid selections.
        _rightClickedItem = null;
    }

    /// <summary>
    /// Handle context requested to capture right-clicked item
    /// </summary>
    private void OnDataGridContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        // Find the actual visual element that was right-clicked using hit test
        Visual? hitVisual = null;
        // The hit test uses the pointer position because the row under the pointer may differ from
        // the current selection; keyboard-invoked requests have no position and fall back to the
        // selection.
        if (e.TryGetPosition(dataGrid, out Point position))
        {
            hitVisual = dataGrid.InputHitTest(position) as Visual;
        }

        // Find the DataGridRow ancestor of the hit element
        DataGridRow? row = hitVisual?.FindAncestorOfType<DataGridRow>();
        if (row?.DataContext != null)
        {
            _rightClickedItem = row.DataContext;
            dataGrid.SelectedItem = row.DataContext;
        }
        else if (dataGrid.SelectedItem != null)
        {
            _rightClickedItem = dataGrid.SelectedItem;
        }
        else
        {
            // Cleared so a stale item from an earlier menu is never acted on.
            _rightClickedItem = null;
        }
    }

    /// <summary>
    /// Handle selection change for Positions grid to refresh context menu state
    /// </summary>
    private void OnPositionsSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || _contextMenuViewModel == null)
        {
            return;
        }

        if (PositionsDataGrid.SelectedItem != null)
        {
            // Extraer Symbol del PositionViewModel
            object selectedPosition = PositionsDataGrid.SelectedItem;
            string selectedSymbol = selectedPosition.GetType().GetProperty("Symbol")?.GetValue(selectedPosition)?.ToString() ?? "";
            _contextMenuViewModel.RefreshMenuItems(selectedPosition, true, false, selectedSymbol);
        }
        else
        {
            _contextMenuViewModel.RefreshMenuItems(null, false, false, "");
        }
    }

    /// <summary>
    /// Handle selection change for Pending Orders grid to refresh context menu state
    /// </summary>
    private void OnPendingOrdersSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || _contextMenuViewModel == null)
        {
            return;
        }

        if (PendingOrdersDataGrid.SelectedItem != null)
        {
            // Extraer Symbol del PendingOrderViewModel
            object selectedOrder = PendingOrdersDataGrid.SelectedItem;
            string selectedSymbol = selectedOrder.GetType().GetProperty("Symbol")?.GetValue(selectedOrder)?.ToString() ?? "";
            _contextMenuViewModel.RefreshMenuItems(selectedOrder, false, true, selectedSymbol);
        }
        else
        {
            _contextMenuViewModel.RefreshMenuItems(null, false, false, "");
        }
    }

    /// <summary>
    /// Handle selection change for SL/TP Orders grid to refresh context menu state
    /// </summary>
    private void OnSLTPOrdersSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || _contextMenuViewModel == null)
        {
            return;
        }

        // SLTP orders refresh with no item and an empty symbol
        _contextMenuViewModel.RefreshMenuItems(null, false, false, "");
    }

    /// <summary>
    /// Throttled column synchronization to avoid excessive updates
    /// </summary>
    private void SyncColumnWidths(object? sender, EventArgs e)
    {
        DateTime now = DateTime.Now;
        // Calls within 50 ms of the previous sync are dropped; the dropped call is not replayed,
        // so the final width change in a burst may be missed.
        if ((now - _lastSyncTime).TotalMilliseconds < SYNC_THROTTLE_MS)
        {
            return;
        }

        _lastSyncTime = now;

        // Sync column widths between both grids if they have the same number of columns
        if (PositionsDataGrid.Columns.Count != PendingOrdersDataGrid.Columns.Count)
        {
            return;
        }

        for (int i = 0; i < PositionsDataGrid.Columns.Count; i++)
        {
            DataGridColumn posColumn = PositionsDataGrid.Columns[i];
            DataGridColumn pendingColumn = PendingOrdersDataGrid.Columns[i];
            // Zero ActualWidth means the column is hidden or not yet measured; copying it would
            // collapse the pending column.
            if (posColumn.ActualWidth > 0)
            {
                pendingColumn.Width = new DataGridLength(posColumn.ActualWidth);
            }
        }
    }

    /// <summary>
    /// Build all context menus from the menu view model
    /// </summary>
    private void BuildContextMenus()
    {
        // Menus are built once; later changes to MenuItems are not reflected unless this flag is
        // reset.
        if (_contextMenuViewModel == null || _contextMenusBuilt)
        {
            return;
        }

        BuildContextMenu(_positionsContextMenu);
        BuildContextMenu(_pendingOrdersContextMenu);
        BuildContextMenu(_sltpOrdersContextMenu);
        _contextMenusBuilt = true;
    }

    /// <summary>
    /// Build a single context menu recursively
    /// </summary>
    private void BuildContextMenu(ContextMenu? contextMenu)
    {
        if (contextMenu == null || _contextMenuViewModel == null)
        {
            return;
        }

        // Permitir que el menú ajuste su ancho automáticamente según el contenido
        // Evita desborde cuando hay muchos elementos o textos largos
        contextMenu.Width = double.NaN; // Auto
        contextMenu.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        // Items are cleared first so a rebuild does not duplicate entries.
        contextMenu.Items.Clear();

        foreach (TradeMenuItemViewModel itemViewModel in _contextMenuViewModel.MenuItems)
        {
            object menuItem = CreateMenuItem(itemViewModel);
            contextMenu.Items.Add(menuItem);
        }
    }

    /// <summary>
    /// Create a menu item from view model
    /// </summary>
    private object CreateMenuItem(TradeMenuItemViewModel viewModel)
    {
        if (viewModel.IsSeparator)
        {
            return new Separator();
        }

        MenuItem menuItem = new MenuItem
        {
            Header = CreateMenuItemHeader(viewModel)
        };

        // Apply special CSS class for auto-grid menu item for blue color styling
        if (viewModel.CommandName == "AutoGrid")
        {
            menuItem.Classes.Add("auto-grid-item");
        }


        // Bind IsEnabled property
        menuItem.Bind(
            InputElement.IsEnabledProperty,
            new Avalonia.Data.Binding
            {
                Source = viewModel,
                Path = nameof(viewModel.IsEnabled),
                Mode = Avalonia.Data.BindingMode.OneWay
            });

        // Handle commands
        if (viewModel.IsCheckable)
        {
            // Para items checkable, manejar el click manualmente
            menuItem.Click += (s, e) =>
            {
                if (!string.IsNullOrEmpty(viewModel.Group))
                {
                    // Desmarcar otros del mismo grupo
                    foreach (TradeMenuItemViewModel item in _contextMenuViewModel.MenuItems)
                    {
                        if (item.Group == viewModel.Group && item != viewModel)
                        {
                            item.IsChecked = false;
                        }

                        // También verificar hijos
                        if (item.Children != null)
                        {
                            foreach (TradeMenuItemViewModel? child in item.Children)
                            {
                                if (child.Group == viewModel.Group && child != viewModel)
                                {
                                    child.IsChecked = false;
                                }
                            }
                        }
                    }
                }

                // Toggle el valor actual
                viewModel.IsChecked = !viewModel.IsChecked;
                ExecuteMenuCommand(viewModel);
            };

            // Bind IsChecked show indicator (checkmark)
            menuItem.Bind(
                MenuItem.IsCheckedProperty,
                new Avalonia.Data.Binding
                {
                    Source = viewModel,
                    Path = nameof(viewModel.IsChecked),
                    Mode = Avalonia.Data.BindingMode.OneWay
                });

            // Bind Icon checkmark visibility
            menuItem.Bind(
                MenuItem.IconProperty,
                new Avalonia.Data.Binding
                {
                    Source = viewModel,
                    Path = nameof(viewModel.IsChecked),
                    Mode = Avalonia.Data.BindingMode.OneWay,
                    Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, object?>(
                        isChecked =>
                        isChecked
                            ? "✓"
                            : null)
                });
        }
        else if (!viewModel.HasChildren)
        {
            // A submenu parent gets no handler: its children's clicks bubble up through it.
            menuItem.Click += (s, e) => ExecuteMenuCommand(viewModel);
        }

        // Add children recursively
        if (viewModel.HasChildren && viewModel.Children != null)
        {
            foreach (TradeMenuItemViewModel child in viewModel.Children)
            {
                menuItem.Items.Add(CreateMenuItem(child));
            }
        }

        return menuItem;
    }

    /// <summary>
    /// Create header content for menu item with inline icon
    /// </summary>
    private object CreateMenuItemHeader(TradeMenuItemViewModel viewModel)
    {
        // StackPanel horizontal: Icon + Text
        StackPanel headerPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8
        };

        // Agregar icono (a la izquierda, delante del texto)
        if (!string.IsNullOrEmpty(viewModel.Icon))
        {
            try
            {
                // A failing icon leaves the header with text only.
                Control? iconControl = SvgIconProvider.CreateIcon(viewModel.Icon, 16);
                headerPanel.Children.Add(iconControl);
            }
            catch (Exception)
            {
                // ignored - defensive init
            }
        }

        // Agregar título
        TextBlock titleText = new TextBlock
        {
            Text = viewModel.Title,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        // Bind título
        titleText.Bind(
            TextBlock.TextProperty,
            new Avalonia.Data.Binding
            {
                Source = viewModel,
                Path = nameof(viewModel.Title),
                Mode = Avalonia.Data.BindingMode.OneWay
            });

        headerPanel.Children.Add(titleText);

        // Shortcut text if any
        if (!string.IsNullOrEmpty(viewModel.Shortcut))
        {
            headerPanel.Children.Add(new TextBlock
            {
                Text = viewModel.Shortcut,
                Opacity = 0.6,
                FontSize = 10,
                Margin = new Avalonia.Thickness(16, 0, 0, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
        }

        return headerPanel;
    }

    /// <summary>
    /// Execute menu command
    /// </summary>
    private void ExecuteMenuCommand(TradeMenuItemViewModel viewModel)
    {
        try
        {
            // The toast host is registered on every command so toasts appear in whichever window
            // currently hosts the panel.
            ToastService.Instance.RegisterHost(TopLevel.GetTopLevel(this));
        }
        catch (Exception)
        {
            // ignored - defensive init
        }

        // Prefer _rightClickedItem (captured at context menu open time), then the grid selections.
        object? selectedItem = _rightClickedItem ?? PositionsDataGrid.SelectedItem ?? PendingOrdersDataGrid.SelectedItem;

        try
        {
            ToastService.Instance.ShowInfo(viewModel.Title, "Trade Action", null);
        }
        catch (Exception)
        {
            // ignored - defensive init
        }

        _contextMenuViewModel?.ExecuteCommand(viewModel.CommandName, selectedItem);
    }

    private void OnCellDoubleClick(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            PointerPoint point = e.GetCurrentPoint(sender as Control);

            if (!point.Properties.IsLeftButtonPressed)
            {
                return;
            }

            object? cellControl = null;
            string? columnTag = null;
            PositionViewModel? dataItem = null;

            if (sender is TextBlock textBlock)
            {
                cellControl = textBlock;
                columnTag = textBlock.Tag?.ToString();
                dataItem = textBlock.DataContext as PositionViewModel;
            }
            else if (sender is Ellipse ellipse)
            {
                cellControl = ellipse;
                columnTag = ellipse.Tag?.ToString();
                dataItem = ellipse.DataContext as PositionViewModel;
            }
            else
            {
                return;
            }

            if (dataItem == null)
            {
                return;
            }

            // Track press on Symbol/Ticket/Time cells to determine if this is a drag or click
            if (columnTag is "Symbol" or "Ticket" or "Time")
            {
                ArmDragToChart(PositionsDataGrid, e, dataItem.Symbol, dataItem.SymbolId);
            }

            DateTime now = DateTime.Now;

            // Check for double-click
            if ((now - _lastPositionsCellClickTime).TotalMilliseconds <= DOUBLE_CLICK_THRESHOLD_MS &&
                _lastPositionsClickedCell == cellControl)
            {
                // Double-click detected → open NEW ORDER window
                if (columnTag is "Symbol" or "Ticket" or "Time" or "Type" or "Price" or "Volume")
                {
                    OpenNewOrderWindow(dataItem);
                }
                else if (columnTag is "StopLoss" or "TakeProfit" or "CurrentPrice" or "ChangePercent" or "MarketValue" or "Swap" or "Interest")
                {
                    OpenModifyPositionWindow(dataItem);
                }
                else
                {
                    // Default: open new order window for any other column
                    OpenNewOrderWindow(dataItem);
                }

                // Clear tracking
                _lastPositionsCellClickTime = DateTime.MinValue;
                _lastPositionsClickedCell = null;

                // Marked handled only on a double-click, so single presses still reach the grid
                // for selection.
                e.Handled = true;
            }
            else
            {
                // Single click - remember it for double-click detection
                _lastPositionsCellClickTime = now;
                _lastPositionsClickedCell = cellControl;
            }
        }
        catch (Exception)
        {
            // ignored - defensive init
        }
    }
    // #endregion
}
