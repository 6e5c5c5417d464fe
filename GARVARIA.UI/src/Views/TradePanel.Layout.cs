/*
 * Builds the trade panel's whole visual tree in code and wires its events. The title bar holds the
 * two tab buttons plus search, pin and close buttons. Under it, a scroll viewer stacks the
 * positions grid, the account footer and the pending-orders grid, and sits in the same cell as the
 * news view. Both grids give every column an equal star width and keep the same column indices, so
 * a column index means the same field in either grid. All displayed values come from bindings on
 * the DataContext; AttachViewModel is run on each DataContext change, and it creates the
 * context-menu view model and replays the column visibility saved for this session.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views;

/// <summary>
/// The trade panel's layout, built in code in place of the lost TradePanel.axaml: the title bar
/// with its tab buttons, the positions grid (15 columns in the order OnColumnVisibilityChanged
/// indexes them), the account footer, the pending-orders grid and the embedded news view. The
/// named controls are registered in the panel's name scope, so the generated InitializeComponent
/// (TradePanel.xaml.cs) finds them as the XAML loader did.
/// </summary>
public partial class TradePanel
{
    private Control? _positionsHeadersPresenter;
    /// <summary>
    /// These fields start as null! and are assigned only in BuildLayout, which must run before any
    /// handler reads them.
    /// </summary>
    private Border TitleBarBorder = null!;
    private Button PinButton = null!;
    private Button CloseButton = null!;
    private ScrollViewer TradeContentScrollViewer = null!;
    private DataGrid PositionsDataGrid = null!;
    private ContextMenu PositionsContextMenu = null!;
    private DataGrid PendingOrdersDataGrid = null!;
    private ContextMenu PendingOrdersContextMenu = null!;
    private NewsView NewsViewControl = null!;

    /// <summary>
    /// Null while the DataContext is anything other than a TradePanelViewModel.
    /// </summary>
    public TradePanelViewModel? ViewModel => DataContext as TradePanelViewModel;

    private void BuildLayout()
    {
        // A scope of the panel's own is set, so the names registered below resolve inside this
        // panel and not in an ancestor's scope.
        var scope = new NameScope();
        NameScope.SetNameScope(this, scope);

        // ── Title bar: tabs, search, pin, close ──
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var tab in new[] { "Trade", "News" })
        {
            var button = new Button { Content = tab, Tag = tab, Padding = new Thickness(10, 2), FontSize = 11 };
            button.Classes.Add("TabButton");
            // The converter compares the enum name with the button's text, so a tab is bold only
            // while ActiveTab.ToString() equals "Trade" or "News" exactly; the same string is sent
            // to SwitchTabCommand on click.
            button.Bind(Button.FontWeightProperty, new Binding(nameof(TradePanelViewModel.ActiveTab))
            {
                Converter = new FuncValueConverter<TerminalTab, FontWeight>(t => t.ToString() == tab ? FontWeight.Bold : FontWeight.Normal)
            });
            button.Click += (_, _) => ViewModel?.SwitchTabCommand.Execute(tab);
            tabs.Children.Add(button);
        }

        var searchButton = new Button { Content = "🔍", Padding = new Thickness(6, 2), FontSize = 11 };
        searchButton.Click += OnSearchButtonClicked;
        PinButton = new Button { Name = "PinButton", Content = new PathIcon { Data = Geometry.Parse("M4,2 L12,2 L10,8 L13,11 L3,11 L6,8 Z M8,11 L8,16"), Width = 12, Height = 12 }, Padding = new Thickness(4, 2) };
        PinButton.Click += OnPinButtonClicked;
        CloseButton = new Button { Name = "CloseButton", Content = "✕", Padding = new Thickness(6, 2), FontSize = 11 };
        CloseButton.Click += OnCloseButtonClicked;

        var titleBarContent = new DockPanel { LastChildFill = true };
        var rightButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { searchButton, PinButton, CloseButton } };
        // The right-hand buttons are added to the DockPanel before the title block, because with
        // LastChildFill only the last child takes the remaining width.
        DockPanel.SetDock(rightButtons, Avalonia.Controls.Dock.Right);
        titleBarContent.Children.Add(rightButtons);
        titleBarContent.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { new TextBlock { Text = "Terminal", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) }, tabs }
        });
        TitleBarBorder = new Border { Name = "TitleBarBorder", Child = titleBarContent, Padding = new Thickness(2), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brushes.Gray };
        TitleBarBorder.ContextRequested += OnTitleBarContextRequested;
        DockPanel.SetDock(TitleBarBorder, Avalonia.Controls.Dock.Top);

        // ── Positions grid ──
        PositionsContextMenu = new ContextMenu { Name = "PositionsContextMenu" };
        // Positions columns by index: 0 Symbol, 1 Ticket, 2 Time, 3 Type, 4 Volume, 5 Price, 6 S /
        // L, 7 T / P, 8 current Price, 9 Alarm, 10 Change, 11 Market Value, 12 Swap, 13 Interest,
        // 14 Profit; 9, 10 and 13 start hidden.
        PositionsDataGrid = CreateGrid("PositionsDataGrid", nameof(TradePanelViewModel.Positions), PositionsContextMenu);
        AddColumn(PositionsDataGrid, "Symbol", _ => BuildSymbolCell());
        AddColumn(PositionsDataGrid, "Ticket", _ => BuildTicketCell());
        AddColumn(PositionsDataGrid, "Time", _ => BuildTimeCell());
        AddColumn(PositionsDataGrid, "Type", _ => BuildTypeCell());
        AddColumn(PositionsDataGrid, "Volume", _ => BuildVolumeCell());
        AddColumn(PositionsDataGrid, "Price", _ => BuildPriceCell());
        AddColumn(PositionsDataGrid, "S / L", _ => BuildStopLossCellTemplate(null!));
        AddColumn(PositionsDataGrid, "T / P", _ => BuildTakeProfitCellTemplate(null!));
        AddColumn(PositionsDataGrid, "Price", _ => BuildCurrentPriceCellTemplate(null!));
        AddColumn(PositionsDataGrid, "Alarm", _ => BuildAlarmCellTemplate(null!), visible: false);
        AddColumn(PositionsDataGrid, "Change", _ => BuildChangePercentCellTemplate(null!), visible: false);
        AddColumn(PositionsDataGrid, "Market Value", _ => BuildMarketValueCell());
        AddColumn(PositionsDataGrid, "Swap", _ => BuildSwapCell());
        AddColumn(PositionsDataGrid, "Interest", _ => BuildInterestCell(), visible: false);
        AddColumn(PositionsDataGrid, "Profit", _ => BuildProfitCell());
        PositionsDataGrid.SelectionChanged += OnPositionsSelectionChanged;
        // Tunnel routing lets the grid's press handler run before the rows and cells below it see
        // the press.
        PositionsDataGrid.AddHandler(PointerPressedEvent, PositionsDataGrid_PointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // The final true asks for handled events too, so the drag handlers still run when a cell
        // has already marked the move or release as handled.
        PositionsDataGrid.AddHandler(PointerMovedEvent, DataGrid_PointerMovedForDrag, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        PositionsDataGrid.AddHandler(PointerReleasedEvent, DataGrid_PointerReleasedForDrag, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        PositionsDataGrid.TemplateApplied += OnPositionsTemplateApplied;
        // LayoutUpdated fires after every layout pass, so SyncColumnWidths runs often, not only on
        // resize.
        PositionsDataGrid.LayoutUpdated += SyncColumnWidths;

        // ── Footer: balance, equity, margin, free margin, margin level, profit ──
        var footerText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        footerText.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Converter = new FuncMultiValueConverter<object?, string>(v =>
            {
                // The six values arrive in the order of the Bindings list below: balance, credit,
                // equity, used margin, free margin, margin level.
                var a = System.Linq.Enumerable.ToArray(v);
                // Money reads as the status bar's ("10,000.00"), whatever the program's number culture.
                return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Balance: {a[0]:N2}   Credit: {a[1]:N2}   Equity: {a[2]:N2}   Margin: {a[3]:N2}   Free Margin: {a[4]:N2}   Margin Level: {a[5]:N2}%");
            }),
            Bindings =
            {
                new Binding(nameof(TradePanelViewModel.Balance)), new Binding(nameof(TradePanelViewModel.Credit)),
                new Binding(nameof(TradePanelViewModel.Equity)), new Binding(nameof(TradePanelViewModel.UsedMargin)),
                new Binding(nameof(TradePanelViewModel.FreeMargin)), new Binding(nameof(TradePanelViewModel.MarginLevel))
            }
        });
        var profitText = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        // Formats with the invariant culture, the same as the footer, so 1234.5 shows as
        // "1,234.50".
        profitText.Bind(TextBlock.TextProperty, new Binding(nameof(TradePanelViewModel.Profit)) { StringFormat = "{0:N2}", ConverterCulture = System.Globalization.CultureInfo.InvariantCulture });
        profitText.Bind(TextBlock.ForegroundProperty, new Binding(nameof(TradePanelViewModel.TotalProfitColor)));
        var marginCall = new TextBlock { Text = "⚠ Margin Call", Foreground = Brushes.OrangeRed, FontWeight = FontWeight.Bold, FontSize = 11, Margin = new Thickness(12, 0), VerticalAlignment = VerticalAlignment.Center };
        marginCall.Bind(IsVisibleProperty, new Binding(nameof(TradePanelViewModel.IsMarginCallWarning)));
        var footer = new DockPanel { Margin = new Thickness(6, 3) };
        DockPanel.SetDock(profitText, Avalonia.Controls.Dock.Right);
        footer.Children.Add(profitText);
        footer.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { footerText, marginCall } });
        // A thickness of (0, 1) draws a line above and below the footer, between the two grids.
        var footerBorder = new Border { Child = footer, BorderThickness = new Thickness(0, 1), BorderBrush = Brushes.Gray };

        // ── Pending orders grid: same column indices, filler cells where a position column has no order field ──
        PendingOrdersContextMenu = new ContextMenu { Name = "PendingOrdersContextMenu" };
        PendingOrdersDataGrid = CreateGrid("PendingOrdersDataGrid", nameof(TradePanelViewModel.PendingOrders), PendingOrdersContextMenu);
        // The pending grid shows no header row; its columns line up by index with the positions
        // grid above.
        PendingOrdersDataGrid.HeadersVisibility = DataGridHeadersVisibility.None;
        AddColumn(PendingOrdersDataGrid, "Symbol", _ => BuildPendingSymbolCell());
        AddColumn(PendingOrdersDataGrid, "Ticket", _ => BuildPendingTicketCell());
        AddColumn(PendingOrdersDataGrid, "Time", _ => BuildPendingTimeCell());
        AddColumn(PendingOrdersDataGrid, "Type", _ => BuildPendingTypeCell());
        AddColumn(PendingOrdersDataGrid, "Volume", CreatePendingVolumeCellTemplate());
        AddColumn(PendingOrdersDataGrid, "Price", CreatePendingPriceCellTemplate());
        AddColumn(PendingOrdersDataGrid, "S / L", CreatePendingStopLossCellTemplate());
        AddColumn(PendingOrdersDataGrid, "T / P", CreatePendingTakeProfitCellTemplate());
        // Fills indices 8 to 13 with empty cells, so the action column lands at 14 like Profit.
        // Indices 9, 10 and 13 are hidden, as Alarm, Change and Interest are in the positions
        // grid, so both grids start with the same twelve visible columns.
        for (int i = 8; i < 14; i++)
            AddColumn(PendingOrdersDataGrid, string.Empty, CreateEmptyCellTemplate(), visible: i is not (9 or 10 or 13));
        AddColumn(PendingOrdersDataGrid, string.Empty, CreatePendingActionCellTemplate());
        PendingOrdersDataGrid.SelectionChanged += OnPendingOrdersSelectionChanged;
        PendingOrdersDataGrid.AddHandler(PointerPressedEvent, PendingOrdersDataGrid_PointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        PendingOrdersDataGrid.AddHandler(PointerMovedEvent, DataGrid_PointerMovedForDrag, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        PendingOrdersDataGrid.AddHandler(PointerReleasedEvent, DataGrid_PointerReleasedForDrag, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);

        TradeContentScrollViewer = new ScrollViewer
        {
            Name = "TradeContentScrollViewer",
            // Width follows the panel, so the grids' star columns share it (OnColumnVisibilityChanged
            // keeps the star weights when columns are toggled).
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel { Children = { PositionsDataGrid, footerBorder, PendingOrdersDataGrid } }
        };
        // The two visibility converters are complementary: the trade content shows for every tab
        // but News, the news view only for News, so exactly one fills the shared cell.
        TradeContentScrollViewer.Bind(IsVisibleProperty, new Binding(nameof(TradePanelViewModel.ActiveTab))
        {
            Converter = new FuncValueConverter<TerminalTab, bool>(t => t != TerminalTab.News)
        });

        NewsViewControl = new NewsView { Name = "NewsViewControl" };
        NewsViewControl.Bind(IsVisibleProperty, new Binding(nameof(TradePanelViewModel.ActiveTab))
        {
            Converter = new FuncValueConverter<TerminalTab, bool>(t => t == TerminalTab.News)
        });

        // Registered only after every named control exists; the name passed is the Name property
        // set on each control above.
        foreach (var named in new StyledElement[] { TitleBarBorder, PinButton, CloseButton, TradeContentScrollViewer, PositionsDataGrid, PositionsContextMenu, PendingOrdersDataGrid, PendingOrdersContextMenu, NewsViewControl })
            scope.Register(named.Name!, named);

        // The title bar is docked to the top, and the Panel, as last child, fills the rest, with
        // both views laid over each other in it.
        Content = new DockPanel
        {
            LastChildFill = true,
            Children = { TitleBarBorder, new Panel { Children = { TradeContentScrollViewer, NewsViewControl } } }
        };

        // Run once both grids hold all their columns, since the last visible column can only be
        // known then.
        EnsureLastVisibleColumnHasStarSizing(PositionsDataGrid);
        EnsureLastVisibleColumnHasStarSizing(PendingOrdersDataGrid);
        // Subscribed last, so none of these handlers can run before the controls and menus they
        // use exist.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += (_, _) => AttachViewModel();
    }

    /// <summary>
    /// Takes the panel's view model from the DataContext, creates the menu view model over it and
    /// builds the positions and pending-orders context menus.
    /// </summary>
    private void AttachViewModel()
    {
        // The same view model coming back through another DataContext change returns here, so the
        // menu events are not subscribed twice.
        if (ReferenceEquals(_viewModel, ViewModel))
            return;
        _viewModel = ViewModel;
        // A null or non-panel DataContext leaves the previous menus as they are.
        if (_viewModel == null)
            return;

        _contextMenuViewModel = new TradePanelContextMenuViewModel(_viewModel);
        // Column toggles from the menu go to the panel view model, which keeps the
        // ColumnVisibility read at the end of this method.
        _contextMenuViewModel.ColumnVisibilityChanged += _viewModel.RaiseColumnVisibilityChanged;
        // Rows re-read the time format (milliseconds on or off) when the menu switches it.
        _contextMenuViewModel.TimeFormatChanged += () =>
        {
            foreach (var position in _viewModel.Positions)
                position.UpdateProgressInfo();
            foreach (var order in _viewModel.PendingOrders)
                order.RefreshTime();
        };
        // The menus built in BuildLayout are handed to the fields BuildContextMenus works on.
        _positionsContextMenu = PositionsContextMenu;
        _pendingOrdersContextMenu = PendingOrdersContextMenu;
        foreach (var menu in new[] { PositionsContextMenu, PendingOrdersContextMenu })
        {
            menu.Opening += OnContextMenuOpening;
            menu.Opened += OnContextMenuOpened;
            menu.Closed += OnContextMenuClosed;
        }
        // Reset before BuildContextMenus, so the menus are built for this view model.
        _contextMenusBuilt = false;
        BuildContextMenus();
        // The dock builds this view again when its tab is shown: the columns chosen this session stay.
        foreach (var (column, visible) in _viewModel.ColumnVisibility)
            OnColumnVisibilityChanged(column, visible);
    }

    private static DataGrid CreateGrid(string name, string itemsPath, ContextMenu menu)
    {
        var grid = new DataGrid
        {
            Name = name,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserReorderColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            RowHeight = 22,
            FontSize = 11,
            ContextMenu = menu
        };
        // The items path is resolved against the panel's DataContext, so the grid stays empty
        // while no TradePanelViewModel is set.
        grid.Bind(DataGrid.ItemsSourceProperty, new Binding(itemsPath));
        return grid;
    }

    private static void AddColumn(DataGrid grid, string header, Func<object?, Control> build, bool visible = true)
        => AddColumn(grid, header, new FuncDataTemplate<object>((item, _) => build(item)), visible);

    private static void AddColumn(DataGrid grid, string header, IDataTemplate template, bool visible = true)
    {
        // Every column gets one star, so visible columns share the width equally: twelve visible
        // columns in 600 pixels get 50 each.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = header,
            CellTemplate = template,
            IsVisible = visible,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
    }

    /// <summary>
    /// Ctrl+F toggles the search (the panel's ToggleSearchCommand); Escape closes it.
    /// </summary>
    private void AttachSearchOverlayShortcuts()
    {
        // Removing before adding keeps a single subscription, however many times this method is
        // called.
        KeyDown -= OnSearchShortcutKeyDown;
        KeyDown += OnSearchShortcutKeyDown;
    }

    private void OnSearchShortcutKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel == null)
            return;
        // && binds tighter than ||, so Ctrl+F toggles whether the search is open or closed, while
        // Escape acts only when the search is visible and therefore always closes it.
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control)
            || e.Key == Key.Escape && _viewModel.IsSearchVisible)
        {
            _viewModel.ToggleSearchCommand.Execute(null);
            // Marked handled so the key press goes no further once it has toggled the search.
            e.Handled = true;
        }
    }
}
