/*
 * Builds the trade panel's right-click menu as a tree of menu item view models, updates which
 * entries are enabled, checked or retitled for the selected row, and carries out whichever entry
 * is picked, looked up by its command name. Callers pass the current selection to RefreshMenuItems
 * and the picked entry to ExecuteCommand. Both paths end in UpdateDynamicMenuItems, which finds
 * entries again by CommandName or Title, so the strings in CreateMenuStructure,
 * UpdateDynamicMenuItems, ExecuteCommand and ResolveOperationName must stay in step. Trading
 * actions go to the shared TradePanelViewModel, whose IsAutoGridEnabled changes are watched.
 * Column, time and display choices are kept here and announced through ColumnVisibilityChanged and
 * TimeFormatChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Trading.Orders;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using GARVARIA.UI.Views;
using Avalonia.VisualTree;
using GARVARIA.UI.Helpers;
using Avalonia.Platform.Storage;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.Trading.Orders;
using GARVARIA.UI.Services;
using GARVARIA.Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels
{
    /// <summary>
    /// Derives from ObservableObject. The menu's working state is held in the private fields below,
    /// and MenuItems is the tree that gets displayed.
    /// </summary>
    public class TradePanelContextMenuViewModel : ObservableObject
    {
        /// <summary>
        /// May be null. Every use in this class either checks it or goes through a
        /// null-conditional, so a menu built without a panel still opens but its trading entries do
        /// nothing.
        /// </summary>
        private readonly TradePanelViewModel _tradePanelViewModel;
        /// <summary>
        /// Set by RefreshMenuItems. Only UpdateDynamicMenuItems reads it, to enable entries that
        /// need a pending order or a position.
        /// </summary>
        private bool _isOrderSelected;
        /// <summary>
        /// Set by RefreshMenuItems. It decides most enable states in UpdateDynamicMenuItems: Close
        /// Position, Hedge, Trailing Stop and the per-position Bulk Operations entries.
        /// </summary>
        private bool _isPositionSelected;
        /// <summary>
        /// The row that was selected when the menu was last refreshed. ExecuteCommand falls back to
        /// it when the caller passes no item.
        /// </summary>
        private object _selectedItem;
        /// <summary>
        /// Keyed by the part of a ToggleColumn_ command name after the prefix, for example "Swap"
        /// for ToggleColumn_Swap. InitializeColumnVisibility replaces this instance in the
        /// constructor.
        /// </summary>
        private Dictionary<string, bool> _columnVisibility = new Dictionary<string, bool>();
        /// <summary>
        /// An empty string means no symbol is known. The Bulk Operations titles are rewritten only
        /// when this is non-empty.
        /// </summary>
        private string _selectedSymbol = string.Empty;
        /// <summary>
        /// Starts from the global TimeFormatService setting so the menu's check mark and the shared
        /// format agree from the start. ExecuteCommand flips both together.
        /// </summary>
        private bool _showMilliseconds = TimeFormatService.ShowMilliseconds;
        /// <summary>
        /// Read by UpdateDynamicMenuItems to set the Profit submenu check marks, when MenuItems
        /// holds such a submenu. ExecuteCommand sets it.
        /// </summary>
        private bool _showProfitAsMoney = true;
        /// <summary>
        /// Drives the Volumes submenu check marks in the same way. Lots and amounts are mutually
        /// exclusive, so one bool serves both entries.
        /// </summary>
        private bool _showVolumeAsLots = true;

        /// <summary>
        /// Has a public setter. UpdateDynamicMenuItems and ExecuteToggleColumn always search
        /// whatever collection is assigned here at call time.
        /// </summary>
        public ObservableCollection<TradeMenuItemViewModel> MenuItems { get; set; }

        /// <summary>
        /// Raised with the column key and its new visibility after each successful toggle. Toggles
        /// of unknown keys raise nothing.
        /// </summary>
        public event Action<string, bool>? ColumnVisibilityChanged;
        /// <summary>
        /// Raised after TimeFormatService has already been updated, so a handler that re-formats
        /// times picks up the new millisecond setting.
        /// </summary>
        public event Action TimeFormatChanged;

        /// <summary>
        /// Mirrors the local field, which ExecuteCommand keeps equal to
        /// TimeFormatService.ShowMilliseconds.
        /// </summary>
        public bool ShowMilliseconds => _showMilliseconds;

        /// <summary>
        /// Delegates to the shared TimeFormatService, so it reflects the global format and not a
        /// per-menu copy.
        /// </summary>
        public string GetTimeFormat()
        {
            return TimeFormatService.CurrentFormat;
        }

        /// <summary>
        /// Formats through the shared service, so a millisecond toggle made here changes the result
        /// for every caller.
        /// </summary>
        public string FormatTime(DateTime dateTime)
        {
            return TimeFormatService.Format(dateTime);
        }

        /// <summary>
        /// The order matters. The subscription and the panel field come first, the column map is
        /// reset, the menu tree is built (it reads the panel's Auto Grid state), and only then are
        /// the panel's saved column choices laid over both the map and the check marks.
        /// </summary>
        public TradePanelContextMenuViewModel(TradePanelViewModel tradePanelViewModel)
        {
            _tradePanelViewModel = tradePanelViewModel;

            // Subscribe: when IsAutoGridEnabled changes elsewhere (e.g. toolbar),
            // refresh the menu checkmarks so they stay in sync.
            if (_tradePanelViewModel != null)
            {
                // Only IsAutoGridEnabled changes are acted on. See
                // OnTradePanelViewModelPropertyChanged.
                _tradePanelViewModel.PropertyChanged += OnTradePanelViewModelPropertyChanged;
            }

            // Must run before the overlay loop below, because it replaces the dictionary that the
            // loop writes into.
            InitializeColumnVisibility();
            // Needs _tradePanelViewModel already assigned, because the Auto Grid entry is created
            // with the panel's current IsAutoGridEnabled as its initial check.
            MenuItems = CreateMenuStructure();
            // A column choice made in an earlier menu (before the terminal's tabs rebuilt the view) stands.
            foreach (var (column, visible) in _tradePanelViewModel?.ColumnVisibility ?? new())
            {
                // Overwrites or adds the key. A saved "Interest" = true, for example, makes that
                // normally hidden column start visible and checked.
                _columnVisibility[column] = visible;
                // Uses First rather than FirstOrDefault. A column name in the panel's map that has
                // no ToggleColumn_ entry, or a menu without a "Columns" item, throws
                // InvalidOperationException out of the constructor.
                MenuItems.First(m => m.Title == "Columns").Children.First(m => m.CommandName == $"ToggleColumn_{column}").IsChecked = visible;
            }
        }

        /// <summary>
        /// These are the default visibilities. The keys must match the ToggleColumn_ suffixes in
        /// CreateMenuStructure, and the false entries (Alarm, ChangePercent, Interest) match the
        /// unchecked items there. A column missing from this map is ignored by ExecuteToggleColumn.
        /// </summary>
        private void InitializeColumnVisibility()
        {
            _columnVisibility = new Dictionary<string, bool>
            {
                { "Symbol", true },
                { "Ticket", true },
                { "Time", true },
                { "Type", true },
                { "Volume", true },
                { "Price", true },
                { "StopLoss", true },
                { "TakeProfit", true },
                { "CurrentPrice", true },
                { "Alarm", false },
                { "ChangePercent", false },
                { "MarketValue", true },
                { "Swap", true },
                { "Interest", false },
                { "Profit", true }
            };
        }

        /// <summary>
        /// Called with the row under the cursor before the menu is shown. An order row, for
        /// example, comes with isOrderSelected true and isPositionSelected false, which enables
        /// Modify or Delete but not Close Position.
        /// </summary>
        public void RefreshMenuItems(object selectedItem, bool isPositionSelected, bool isOrderSelected, string selectedSymbol = "")
        {
            // Stored so that ExecuteCommand can act on this row later when it is given no explicit
            // item.
            _selectedItem = selectedItem;
            _isPositionSelected = isPositionSelected;
            _isOrderSelected = isOrderSelected;
            // When the argument is omitted this becomes "". Titles already rewritten for an
            // earlier symbol then stay as they were, except Close All By Hedge, which is reset.
            _selectedSymbol = selectedSymbol;

            // Update dynamic items - מיידי, ללא השהייה
            UpdateDynamicMenuItems();
        }

        /// <summary>
        /// Recomputes enable states, titles and check marks from the fields. Top-level entries are
        /// found by CommandName. Submenu entries are found through their parent, matched by Title
        /// plus HasChildren. Any lookup that finds nothing is skipped without error. It is called
        /// from RefreshMenuItems, the display toggles in ExecuteCommand, and the panel's Auto Grid
        /// change handler.
        /// </summary>
        private void UpdateDynamicMenuItems()
        {
            // Update Close Position
            var closePositionItem = MenuItems.FirstOrDefault(m => m.CommandName == "ClosePosition");
            if (closePositionItem != null)
            {
                // Enabled only for a position row. Pending-order rows leave it disabled.
                closePositionItem.IsEnabled = _isPositionSelected;
            }

            // Update Modify/Delete
            var modifyDeleteItem = MenuItems.FirstOrDefault(m => m.CommandName == "ModifyOrDelete");
            if (modifyDeleteItem != null)
            {
                // A position or an order is enough, because ExecuteModifyOrDelete handles both
                // kinds.
                modifyDeleteItem.IsEnabled = _isPositionSelected || _isOrderSelected;
            }

            // Update Hedge This Position
            var hedgeItem = MenuItems.FirstOrDefault(m => m.CommandName == "HedgePosition");
            if (hedgeItem != null)
            {
                // Hedging needs an open position. For any other selection
                // ExecuteHedgePositionAsync would only show an error toast.
                hedgeItem.IsEnabled = _isPositionSelected;
            }

            // Update Position Management
            var positionManagementItem = MenuItems.FirstOrDefault(m => m.CommandName == "ManagePosition");
            if (positionManagementItem != null)
            {
                positionManagementItem.IsEnabled = _isPositionSelected;
            }

            // Update Trailing Stop
            var trailingStopItem = MenuItems.FirstOrDefault(m => m.CommandName == "TrailingStop");
            if (trailingStopItem != null)
            {
                // Only the Trailing Stop parent is toggled. Its children keep their own state, so
                // the whole submenu is reachable only when a position is selected.
                trailingStopItem.IsEnabled = _isPositionSelected;
            }

            // Update Bulk Operations
            var bulkOperationsItem = MenuItems.FirstOrDefault(m => m.Title == "Bulk Operations" && m.HasChildren);
            // Found by Title, so renaming the "Bulk Operations" entry in CreateMenuStructure stops
            // every update in this block.
            if (bulkOperationsItem?.Children != null)
            {
                // Update Delete XAUUSD Orders
                var deleteSymbolOrdersItem = bulkOperationsItem.Children.FirstOrDefault(m => m.CommandName == "DeleteSymbolOrders");
                // Retitles only when a symbol is known. After "EURUSD" is selected and then a row
                // with no symbol, the entry still reads "Delete EURUSD Orders".
                if (deleteSymbolOrdersItem != null && !string.IsNullOrEmpty(_selectedSymbol))
                {
                    deleteSymbolOrdersItem.Title = $"Delete {_selectedSymbol} Orders";
                }

                // Update Delete Sell Stop XAUUSD
                var deleteSellStopSymbolItem = bulkOperationsItem.Children.FirstOrDefault(m => m.CommandName == "DeleteSellStopSymbol");
                if (deleteSellStopSymbolItem != null && !string.IsNullOrEmpty(_selectedSymbol))
                {
                    deleteSellStopSymbolItem.Title = $"Delete Sell Stop {_selectedSymbol}";
                }

                // Update Close All By Hedge for specific symbol
                var closeAllByHedgeItem = bulkOperationsItem.Children.FirstOrDefault(m => m.CommandName == "CloseAllByHedge");
                if (closeAllByHedgeItem != null && !string.IsNullOrEmpty(_selectedSymbol))
                {
                    // Unlike the two entries above, this title is reset to its plain form when no
                    // symbol is known, so it never shows a stale symbol.
                    closeAllByHedgeItem.Title = $"Close All By Hedge ({_selectedSymbol})";
                }
                else if (closeAllByHedgeItem != null)
                {
                    closeAllByHedgeItem.Title = "Close All By Hedge";
                }

                var inversePositionItem = bulkOperationsItem.Children.FirstOrDefault(m => m.CommandName == "InversePosition");
                if (inversePositionItem != null)
                {
                    // Inverse, Double and Close By Hedge all act on a single PositionViewModel, so
                    // each is enabled only for a position row.
                    inversePositionItem.IsEnabled = _isPositionSelected;
                }

                var doublePositionItem = bulkOperationsItem.Children.FirstOrDefault(m => m.CommandName == "DoublePosition");
                if (doublePositionItem != null)
                {
                    doublePositionItem.IsEnabled = _isPositionSelected;
                }

                var closeByHedgeItem = bulkOperationsItem.Children.FirstOrDefault(m => m.CommandName == "CloseByHedge");
                if (closeByHedgeItem != null)
                {
                    closeByHedgeItem.IsEnabled = _isPositionSelected;
                }

                var closeAllByHedgeSymbolItem = bulkOperationsItem.Children.FirstOrDefault(m => m.CommandName == "CloseAllByHedge");
                if (closeAllByHedgeSymbolItem != null)
                {
                    // Needs both a position and a symbol. A position row passed with an empty
                    // symbol leaves this entry disabled, even though its title was reset above.
                    closeAllByHedgeSymbolItem.IsEnabled = _isPositionSelected && !string.IsNullOrEmpty(_selectedSymbol);
                }
            }

            // Update Volumes
            var volumesItem = MenuItems.FirstOrDefault(m => m.Title == "Volumes" && m.HasChildren);
            // Found by Title plus HasChildren. When no such submenu exists the block is skipped.
            if (volumesItem?.Children != null)
            {
                var lotsVolumeItem = volumesItem.Children.FirstOrDefault(m => m.CommandName == "ShowLotsVolume");
                if (lotsVolumeItem != null)
                {
                    // The two volume entries are checked as opposites of one flag, so exactly one
                    // of them shows a mark.
                    lotsVolumeItem.IsChecked = _showVolumeAsLots;
                }

                var amountsVolumeItem = volumesItem.Children.FirstOrDefault(m => m.CommandName == "ShowAmountsVolume");
                if (amountsVolumeItem != null)
                {
                    // The opposite of the lots entry. ShowAmountsVolume sets _showVolumeAsLots to
                    // false, which moves the mark here.
                    amountsVolumeItem.IsChecked = !_showVolumeAsLots;
                }
            }

            // Update Profit
            var profitItem = MenuItems.FirstOrDefault(m => m.Title == "Profit" && m.HasChildren);
            // Found by Title plus HasChildren. The checkable "Profit" entry under Columns has no
            // children and sits in a submenu, so it is not matched here.
            if (profitItem?.Children != null)
            {
                var showProfitMoneyItem = profitItem.Children.FirstOrDefault(m => m.CommandName == "ShowProfitMoney");
                if (showProfitMoneyItem != null)
                {
                    // As with volumes, money and points are opposites of one flag.
                    showProfitMoneyItem.IsChecked = _showProfitAsMoney;
                }

                var showProfitPointsItem = profitItem.Children.FirstOrDefault(m => m.CommandName == "ShowProfitPoints");
                if (showProfitPointsItem != null)
                {
                    showProfitPointsItem.IsChecked = !_showProfitAsMoney;
                }
            }

            // Update Show Milliseconds
            var showMillisecondsItem = MenuItems.FirstOrDefault(m => m.CommandName == "ShowMilliseconds");
            if (showMillisecondsItem != null)
            {
                // Brings the check in line with the field. CreateMenuStructure always creates this
                // entry unchecked, whatever the global setting is.
                showMillisecondsItem.IsChecked = _showMilliseconds;
            }

            // Update Auto Grid
            var autoGridItem = MenuItems.FirstOrDefault(m => m.CommandName == "AutoGrid");
            // Reads the live panel value instead of a local copy, so the check follows changes
            // made from the toolbar as well as from this menu.
            if (autoGridItem != null && _tradePanelViewModel != null)
            {
                autoGridItem.IsChecked = _tradePanelViewModel.IsAutoGridEnabled;
            }
        }

        /// <summary>
        /// Filters on the property name. Only an IsAutoGridEnabled change causes a full
        /// UpdateDynamicMenuItems, and every other panel notification is ignored.
        /// </summary>
        private void OnTradePanelViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TradePanelViewModel.IsAutoGridEnabled))
            {
                UpdateDynamicMenuItems();
            }
        }

        /// <summary>
        /// Builds the fixed menu tree. Entries that depend on the selection start with IsEnabled
        /// false until the first RefreshMenuItems. Separators carry no CommandName, so name lookups
        /// never match them. The Columns children start with the same checks as
        /// InitializeColumnVisibility.
        /// </summary>
        private ObservableCollection<TradeMenuItemViewModel> CreateMenuStructure()
        {
            // Trailing Stop's children encode their distance in the command name, for example
            // TrailingStop_25 for 25 points. ExecuteCommand maps each name to a number, so adding
            // a distance here also needs a case there.
            return new ObservableCollection<TradeMenuItemViewModel>
            {
                new TradeMenuItemViewModel { Title = "New Order", Icon = "new_order", CommandName = "NewOrder", Shortcut = "F9" },
                new TradeMenuItemViewModel { Title = "Close Position", Icon = "close_position", CommandName = "ClosePosition", IsEnabled = false },
                new TradeMenuItemViewModel { Title = "Modify or Delete", Icon = "edit", CommandName = "ModifyOrDelete", IsEnabled = false },
                new TradeMenuItemViewModel { IsSeparator = true },
                new TradeMenuItemViewModel { Title = "Hedge This Position", Icon = "timeline", CommandName = "HedgePosition", IsEnabled = false },
                new TradeMenuItemViewModel { IsSeparator = true },
                new TradeMenuItemViewModel
                {
                    Title = "Trailing Stop",
                    Icon = "ctx_check",
                    CommandName = "TrailingStop",
                    HasChildren = true,
                    IsEnabled = false,
                    Children = new ObservableCollection<TradeMenuItemViewModel>
                    {
                        new TradeMenuItemViewModel { Title = "Custom...", CommandName = "TrailingStopCustom" },
                        new TradeMenuItemViewModel { IsSeparator = true },
                        new TradeMenuItemViewModel { Title = "15 Points", CommandName = "TrailingStop_15" },
                        new TradeMenuItemViewModel { Title = "20 Points", CommandName = "TrailingStop_20" },
                        new TradeMenuItemViewModel { Title = "25 Points", CommandName = "TrailingStop_25" },
                        new TradeMenuItemViewModel { Title = "30 Points", CommandName = "TrailingStop_30" },
                        new TradeMenuItemViewModel { Title = "35 Points", CommandName = "TrailingStop_35" },
                        new TradeMenuItemViewModel { Title = "40 Points", CommandName = "TrailingStop_40" },
                        new TradeMenuItemViewModel { Title = "45 Points", CommandName = "TrailingStop_45" },
                        new TradeMenuItemViewModel { Title = "50 Points", CommandName = "TrailingStop_50" },
                        new TradeMenuItemViewModel { IsSeparator = true },
                        new TradeMenuItemViewModel { Title = "None", CommandName = "TrailingStop_None" }
                    }
                },
                new TradeMenuItemViewModel { IsSeparator = true },
                new TradeMenuItemViewModel { Title = "Close Profitable Positions", Icon = "timeline", CommandName = "CloseProfitablePositions" },
                new TradeMenuItemViewModel { Title = "Close Unprofitable Positions", Icon = "timeline", CommandName = "CloseUnprofitablePositions" },
                new TradeMenuItemViewModel { IsSeparator = true },
                new TradeMenuItemViewModel { Title = "Print Order", Icon = "timeline", CommandName = "PrintOrder" },
                new TradeMenuItemViewModel { IsSeparator = true },
                new TradeMenuItemViewModel
                {
                    Title = "Bulk Operations",
                    HasChildren = true,
                    Children = new ObservableCollection<TradeMenuItemViewModel>
                    {
                        new TradeMenuItemViewModel { Title = "Inverse Position", CommandName = "InversePosition", IsEnabled = false },
                        new TradeMenuItemViewModel { Title = "Double Position", CommandName = "DoublePosition", IsEnabled = false },
                        new TradeMenuItemViewModel { Title = "Close By Hedge", CommandName = "CloseByHedge", IsEnabled = false },
                        new TradeMenuItemViewModel { Title = "Close All By Hedge", CommandName = "CloseAllByHedge", IsEnabled = false },
                        new TradeMenuItemViewModel { IsSeparator = true },
                        new TradeMenuItemViewModel { Title = "Close All Positions", CommandName = "CloseAllPositions" },
                        new TradeMenuItemViewModel { IsSeparator = true },
                        new TradeMenuItemViewModel { Title = "Delete All Orders", CommandName = "DeleteAllOrders" },
                        new TradeMenuItemViewModel { Title = "Delete Limit Orders", CommandName = "DeleteLimitOrders" },
                        new TradeMenuItemViewModel { Title = "Delete Stop Orders", CommandName = "DeleteStopOrders" },
                        new TradeMenuItemViewModel { Title = "Delete Stop Limit Orders", CommandName = "DeleteStopLimitOrders" },
                        new TradeMenuItemViewModel { Title = "Delete XAUUSD Orders", CommandName = "DeleteSymbolOrders" },
                        new TradeMenuItemViewModel { Title = "Delete Sell Stop XAUUSD", CommandName = "DeleteSellStopSymbol" }
                    }
                },
                new TradeMenuItemViewModel { IsSeparator = true },
                new TradeMenuItemViewModel { Title = "Depth of Market", Icon = "chart_line", CommandName = "DepthOfMarket" },
                new TradeMenuItemViewModel { Title = "Open Chart", Icon = "chart_candle", CommandName = "OpenChart" },
                new TradeMenuItemViewModel { IsSeparator = true },
                new TradeMenuItemViewModel { Title = "Show Milliseconds", CommandName = "ShowMilliseconds", IsCheckable = true, IsChecked = false },
                new TradeMenuItemViewModel { IsSeparator = true },
                new TradeMenuItemViewModel { Title = "Auto Grid", Icon = "grid", CommandName = "AutoGrid", IsCheckable = true, IsChecked = _tradePanelViewModel?.IsAutoGridEnabled ?? false },
                new TradeMenuItemViewModel { IsSeparator = true },
                new TradeMenuItemViewModel
                {
                    Title = "Columns",
                    HasChildren = true,
                    Children = new ObservableCollection<TradeMenuItemViewModel>
                    {
                        new TradeMenuItemViewModel { Title = "Symbol", CommandName = "ToggleColumn_Symbol", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "Ticket", CommandName = "ToggleColumn_Ticket", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "Time", CommandName = "ToggleColumn_Time", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "Type", CommandName = "ToggleColumn_Type", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "Volume", CommandName = "ToggleColumn_Volume", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "Open Price", CommandName = "ToggleColumn_Price", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "S/L", CommandName = "ToggleColumn_StopLoss", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "T/P", CommandName = "ToggleColumn_TakeProfit", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "Current Price", CommandName = "ToggleColumn_CurrentPrice", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "Alarm", CommandName = "ToggleColumn_Alarm", IsCheckable = true, IsChecked = false },
                        new TradeMenuItemViewModel { Title = "Change %", CommandName = "ToggleColumn_ChangePercent", IsCheckable = true, IsChecked = false },
                        new TradeMenuItemViewModel { Title = "Market Value", CommandName = "ToggleColumn_MarketValue", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "Swap", CommandName = "ToggleColumn_Swap", IsCheckable = true, IsChecked = true },
                        new TradeMenuItemViewModel { Title = "Interest", CommandName = "ToggleColumn_Interest", IsCheckable = true, IsChecked = false },
                        new TradeMenuItemViewModel { Title = "Profit", CommandName = "ToggleColumn_Profit", IsCheckable = true, IsChecked = true }
                    }
                }
            };
        }

        /// <summary>
        /// Dispatches by command name. An explicit item wins over the stored selection. Trading
        /// actions run through RunGuarded or RunGuardedAsync. The Task from RunGuardedAsync is not
        /// awaited here, so this method returns while async work continues, and that work's
        /// exceptions are reported inside RunGuardedAsync.
        /// </summary>
        public void ExecuteCommand(string commandName, object selectedItem = null)
        {
            // A null or empty name does nothing, and no toast is shown.
            if (string.IsNullOrEmpty(commandName))
            {
                return;
            }

            // For example, a command invoked with no argument after RefreshMenuItems(orderRow,
            // false, true) acts on orderRow.
            var item = selectedItem ?? _selectedItem;
            // Computed before the try block so the catch below can name the operation in its
            // report.
            var operationName = ResolveOperationName(commandName);

            try
            {
                switch (commandName)
                {
                    case "NewOrder":
                        RunGuardedAsync(operationName, () => ExecuteNewOrderAsync(item));
                        break;
                    case "ClosePosition":
                        RunGuardedAsync(operationName, () => ExecuteClosePositionAsync(item));
                        break;
                    case "ModifyOrDelete":
                        RunGuarded(operationName, () => ExecuteModifyOrDelete(item));
                        break;
                    case "HedgePosition":
                        RunGuardedAsync(operationName, () => ExecuteHedgePositionAsync(item));
                        break;
                    case "ManagePosition":
                        RunGuarded(operationName, () => ExecuteManagePosition(item));
                        break;
                    case "TrailingStopCustom":
                        // 0 is the "Custom..." marker, and ExecuteTrailingStop answers it by
                        // asking for a distance.
                        RunGuarded(operationName, () => ExecuteTrailingStop(item, 0));
                        break;
                    case "TrailingStop_15":
                        RunGuarded(operationName, () => ExecuteTrailingStop(item, 15));
                        break;
                    case "TrailingStop_20":
                        RunGuarded(operationName, () => ExecuteTrailingStop(item, 20));
                        break;
                    case "TrailingStop_25":
                        RunGuarded(operationName, () => ExecuteTrailingStop(item, 25));
                        break;
                    case "TrailingStop_30":
                        RunGuarded(operationName, () => ExecuteTrailingStop(item, 30));
                        break;
                    case "TrailingStop_35":
                        RunGuarded(operationName, () => ExecuteTrailingStop(item, 35));
                        break;
                    case "TrailingStop_40":
                        RunGuarded(operationName, () => ExecuteTrailingStop(item, 40));
                        break;
                    case "TrailingStop_45":
                        RunGuarded(operationName, () => ExecuteTrailingStop(item, 45));
                        break;
                    case "TrailingStop_50":
                        RunGuarded(operationName, () => ExecuteTrailingStop(item, 50));
                        break;
                    case "TrailingStop_None":
                        // -1 is the "None" marker. ExecuteTrailingStop turns it into
                        // SetTrailingStop(position, 0), which clears the trailing stop.
                        RunGuarded(operationName, () => ExecuteTrailingStop(item, -1));
                        break;
                    case "CloseUnprofitablePositions":
                        // This name and CloseLosingPositions below lead to the same method, and
                        // ResolveOperationName gives both the title "Close Unprofitable
                        // Positions".
                        RunGuardedAsync(operationName, () => ExecuteCloseLosingPositionsAsync(item));
                        break;
                    case "PrintOrder":
                        RunGuarded(operationName, () => ExecutePrintOrder(item));
                        break;
                    case "CloseAllPositions":
                        RunGuardedAsync(operationName, () => ExecuteCloseAllPositionsAsync(item));
                        break;
                    case "CloseProfitablePositions":
                        RunGuardedAsync(operationName, () => ExecuteCloseProfitablePositionsAsync(item));
                        break;
                    case "CloseLosingPositions":
                        RunGuardedAsync(operationName, () => ExecuteCloseLosingPositionsAsync(item));
                        break;
                    case "InversePosition":
                        RunGuardedAsync(operationName, () => ExecuteInversePositionAsync(item));
                        break;
                    case "DoublePosition":
                        RunGuardedAsync(operationName, () => ExecuteDoublePositionAsync(item));
                        break;
                    case "CloseByHedge":
                        RunGuardedAsync(operationName, () => ExecuteCloseByHedgeAsync(item));
                        break;
                    case "CloseAllByHedge":
                        RunGuardedAsync(operationName, () => ExecuteCloseAllByHedgeAsync(item));
                        break;
                    case "DeleteAllOrders":
                        RunGuardedAsync(operationName, () => ExecuteDeleteAllOrdersAsync(item));
                        break;
                    case "DeleteLimitOrders":
                        RunGuardedAsync(operationName, () => ExecuteDeleteLimitOrdersAsync(item));
                        break;
                    case "DeleteStopOrders":
                        RunGuardedAsync(operationName, () => ExecuteDeleteStopOrdersAsync(item));
                        break;
                    case "DeleteStopLimitOrders":
                        RunGuardedAsync(operationName, () => ExecuteDeleteStopLimitOrdersAsync(item));
                        break;
                    case "DeleteSymbolOrders":
                        RunGuardedAsync(operationName, () => ExecuteDeleteSymbolOrdersAsync(item));
                        break;
                    case "DeleteSellStopSymbol":
                        RunGuardedAsync(operationName, () => ExecuteDeleteSellStopSymbolAsync(item));
                        break;
                    case "DepthOfMarket":
                        RunGuarded(operationName, () => ExecuteDepthOfMarket(item));
                        break;
                    case "OpenChart":
                        RunGuarded(operationName, () => ExecuteOpenChart(item));
                        break;
                    case "ShowLotsVolume":
                        // The display toggles only change local state and refresh the check marks.
                        // No event is raised for them.
                        _showVolumeAsLots = true;
                        UpdateDynamicMenuItems();
                        break;
                    case "ShowAmountsVolume":
                        _showVolumeAsLots = false;
                        UpdateDynamicMenuItems();
                        break;
                    case "ShowProfitMoney":
                        _showProfitAsMoney = true;
                        UpdateDynamicMenuItems();
                        break;
                    case "ShowProfitPoints":
                        _showProfitAsMoney = false;
                        UpdateDynamicMenuItems();
                        break;
                    case "ShowMilliseconds":
                        // The steps run in order: flip the field, write it to the global
                        // TimeFormatService, refresh the check mark, and only then raise
                        // TimeFormatChanged so handlers see the new format.
                        _showMilliseconds = !_showMilliseconds;
                        TimeFormatService.ShowMilliseconds = _showMilliseconds;
                        UpdateDynamicMenuItems();
                        TimeFormatChanged?.Invoke();
                        break;
                    case "AutoGrid":
                        if (_tradePanelViewModel != null)
                        {
                            // Only the panel property is flipped here. The menu check follows
                            // through OnTradePanelViewModelPropertyChanged, which calls
                            // UpdateDynamicMenuItems.
                            _tradePanelViewModel.IsAutoGridEnabled = !_tradePanelViewModel.IsAutoGridEnabled;
                        }
                        break;
                    default:
                        // Column toggles have no case of their own. Replace strips the prefix, so
                        // "ToggleColumn_Swap" becomes "Swap".
                        if (commandName.StartsWith("ToggleColumn_"))
                        {
                            ExecuteToggleColumn(commandName.Replace("ToggleColumn_", ""));
                        }
                        else
                        {
                            // Any other unmatched name lands here. This includes
                            // ManagePosition-style names that ResolveOperationName leaves
                            // unchanged, and the warning shows the resolved title.
                            ToastService.Instance.ShowWarning($"'{operationName}' is not implemented yet.", "Not Implemented");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown synchronously inside the switch but outside a guard,
                // such as from ExecuteToggleColumn or a ColumnVisibilityChanged handler.
                TradeOperationGuard.ReportException(operationName, false, ex);
            }
        }

        /// <summary>
        /// Awaits the action so that faults from its asynchronous part are caught and reported. A
        /// synchronous throw from action() is inside the try and is caught as well. Nothing is
        /// rethrown.
        /// </summary>
        private static async Task RunGuardedAsync(string operation, Func<Task> action)
        {
            try
            {
                // ConfigureAwait(false) lets the continuation, and so the error report, run off
                // the captured context.
                await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TradeOperationGuard.ReportException(operation, false, ex);
            }
        }

        /// <summary>
        /// The synchronous counterpart of RunGuardedAsync. It reports and swallows, so
        /// ExecuteCommand's own catch never sees these exceptions.
        /// </summary>
        private static void RunGuarded(string operation, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                TradeOperationGuard.ReportException(operation, false, ex);
            }
        }

        /// <summary>
        /// Gives each command a title for messages and error reports. Every TrailingStop-prefixed
        /// name maps to "Trailing Stop", so TrailingStop_35 and TrailingStop_None report alike.
        /// Unknown names come back unchanged, so "ToggleColumn_Swap" stays as it is.
        /// </summary>
        private static string ResolveOperationName(string commandName)
        {
            switch (commandName)
            {
                case "NewOrder": return "New Order";
                case "ClosePosition": return "Close Position";
                case "ModifyOrDelete": return "Modify / Delete";
                case "HedgePosition": return "Hedge Position";
                case "ManagePosition": return "Manage Position";
                case "InversePosition": return "Inverse Position";
                case "DoublePosition": return "Double Position";
                case "CloseByHedge": return "Close By Hedge";
                case "CloseAllByHedge": return "Close All By Hedge";
                case "CloseAllPositions": return "Close All Positions";
                case "CloseProfitablePositions": return "Close Profitable Positions";
                // Both spellings of the losing-positions command share one title, in line with
                // their shared handler.
                case "CloseLosingPositions": return "Close Unprofitable Positions";
                case "CloseUnprofitablePositions": return "Close Unprofitable Positions";
                case "DeleteAllOrders": return "Delete All Orders";
                case "DeleteLimitOrders": return "Delete Limit Orders";
                case "DeleteStopOrders": return "Delete Stop Orders";
                case "DeleteStopLimitOrders": return "Delete Stop Limit Orders";
                case "DeleteSymbolOrders": return "Delete Symbol Orders";
                case "DeleteSellStopSymbol": return "Delete Sell Stop Orders";
                case "DepthOfMarket": return "Depth of Market";
                case "OpenChart": return "Open Chart";
                case "PrintOrder": return "Print Order";
                case "TrailingStopCustom":
                    return "Trailing Stop";
                default:
                    // Catches TrailingStop_15 through TrailingStop_50 and TrailingStop_None. The
                    // explicit TrailingStopCustom case above gives the same result.
                    if (commandName.StartsWith("TrailingStop"))
                    {
                        return "Trailing Stop";
                    }
                    return commandName;
            }
        }

        /// <summary>
        /// Reads Symbol, SymbolId and CurrentPrice by reflection, so any row type with properties
        /// of those names can pre-fill the new-order window. A row with no usable symbol opens an
        /// empty window instead.
        /// </summary>
        private async Task ExecuteNewOrderAsync(object item)
        {
            try
            {

                // Get symbol and selected row data
                if (item == null)
                {
                    // Open with empty fields
                    TradingWindowManager.Instance.ShowNewTradeWindow();
                    // A null item opens the window with no pre-filled fields.
                    return;
                }

                // Try to get symbol and SymbolId from the selected row
                var symbolProperty = item.GetType().GetProperty("Symbol");
                var symbolIdProperty = item.GetType().GetProperty("SymbolId");
                var currentPriceProperty = item.GetType().GetProperty("CurrentPrice");

                string symbol = symbolProperty?.GetValue(item)?.ToString() ?? string.Empty;
                // Stays SymbolId.Default when the row has no SymbolId property or that property
                // holds a value of another type.
                BriveTra.Core.Models.ValueObject.SymbolId symbolId = BriveTra.Core.Models.ValueObject.SymbolId.Default;

                if (symbolIdProperty?.GetValue(item) is BriveTra.Core.Models.ValueObject.SymbolId id)
                {
                    symbolId = id;
                }

                // An empty symbol opens an empty window even when a SymbolId was found, so the
                // symbol name is what the pre-fill depends on.
                if (string.IsNullOrEmpty(symbol))
                {
                    // Open with empty fields
                    TradingWindowManager.Instance.ShowNewTradeWindow();
                    return;
                }

                // Get current price from row data
                double bid = 0.0, ask = 0.0;
                // Prices start at 0 and stay 0 when the row has no CurrentPrice, shows "-", or
                // shows text that double.TryParse cannot read under the current culture.
                if (currentPriceProperty != null)
                {
                    var currentPriceValue = currentPriceProperty.GetValue(item)?.ToString();
                    if (!string.IsNullOrEmpty(currentPriceValue) && currentPriceValue != "-")
                    {
                        // The displayed string is parsed back, for example "1.0850" becomes 1.085
                        // under a culture that uses "." as its decimal point.
                        if (double.TryParse(currentPriceValue, out double price))
                        {
                            // Use the displayed price for both bid and ask
                            bid = price;
                            // One displayed price fills both sides, so bid equals ask in the
                            // pre-filled window.
                            ask = price;
                        }
                    }
                }

                // Open NewTradeWindow with pre-filled data including SymbolId and prices
                TradingWindowManager.Instance.ShowNewTradeWindow(symbol, symbolId, bid, ask);
            }
            catch (Exception)
            {
                // Rethrows unchanged, keeping the stack trace, so RunGuardedAsync reports the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Closes a position only when the item is a PositionViewModel. A null item, a missing
        /// panel or an order row returns with no message.
        /// </summary>
        private async Task ExecuteClosePositionAsync(object item)
        {
            try
            {
                if (item == null)
                {
                    return;
                }
                
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                if (item is PositionViewModel position)
                {
                    await _tradePanelViewModel.DeletePositionAsync(position);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The item is not used. The panel closes all of its positions whatever row was clicked.
        /// </summary>
        private async Task ExecuteCloseAllPositionsAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                // Close all positions
                await _tradePanelViewModel.CloseAllPositionsAsync();
            } 
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Like Close All, this ignores the item. The panel decides which positions count as
        /// profitable.
        /// </summary>
        private async Task ExecuteCloseProfitablePositionsAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                // Close profitable positions
                await _tradePanelViewModel.CloseProfitablePositionsAsync();
            } 
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Shared by CloseUnprofitablePositions and CloseLosingPositions. The item is ignored.
        /// </summary>
        private async Task ExecuteCloseLosingPositionsAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                // Close losing positions
                await _tradePanelViewModel.CloseLosingPositionsAsync();
            } 
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Needs a PositionViewModel. Any other row returns without a message.
        /// </summary>
        private async Task ExecuteInversePositionAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                if (item is not PositionViewModel position)
                {
                    return;
                }
                
                // Close current position and open opposite position
                await _tradePanelViewModel.InversePositionAsync(position);

            } 
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same preconditions as Inverse. The panel does the doubling for the given position.
        /// </summary>
        private async Task ExecuteDoublePositionAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                if (item is not PositionViewModel position)
                {
                    return;
                }
                
                // Double current position
                await _tradePanelViewModel.DoublePositionAsync(position);

            } 
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Acts on the one selected position, unlike the symbol-wide variant below.
        /// </summary>
        private async Task ExecuteCloseByHedgeAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                if (item is not PositionViewModel position)
                {
                    return;
                }
                
                // Close current position using hedge
                await _tradePanelViewModel.CloseByHedgeAsync(position);
            } 
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The symbol comes from the position row's SymbolId, not from _selectedSymbol, so a
        /// non-position item returns even when a symbol is known.
        /// </summary>
        private async Task ExecuteCloseAllByHedgeAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                if (item is not PositionViewModel position)
                {
                    return;
                }
                
                // Close all positions using hedge for this symbol
                await _tradePanelViewModel.CloseAllByHedgeForSymbolAsync(position.SymbolId);
            } 
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// These four delete actions ignore the item. Each only checks the panel and leaves the
        /// filtering to the panel.
        /// </summary>
        private async Task ExecuteDeleteAllOrdersAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                // Delete all pending orders
                await _tradePanelViewModel.DeleteAllOrdersAsync();
            } 
            catch (Exception)
            {
                throw;
            }
        }

        private async Task ExecuteDeleteLimitOrdersAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                // Delete limit orders only
                await _tradePanelViewModel.DeleteLimitOrdersAsync();
            } 
            catch (Exception)
            {
                throw;
            }
        }

        private async Task ExecuteDeleteStopOrdersAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                // Delete stop orders only
                await _tradePanelViewModel.DeleteStopOrdersAsync();
            } 
            catch (Exception)
            {
                throw;
            }
        }

        private async Task ExecuteDeleteStopLimitOrdersAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                // Delete stop limit orders only
                await _tradePanelViewModel.DeleteStopLimitOrdersAsync();
            } 
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Takes the symbol from a position, pending-order or SL/TP row. Any other item keeps the
        /// starting SymbolId(0), and the delete runs only when IsValid holds.
        /// </summary>
        private async Task ExecuteDeleteSymbolOrdersAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                // Get symbol from selected item
                if (item == null)
                {
                    return;
                }
                
                // Try to get symbol ID from the item
                var symbolId = new SymbolId(0);
                var symbol = "";
                
                if (item is PositionViewModel position)
                {
                    symbolId = position.SymbolId;
                    symbol = position.Symbol;
                }
                else if (item is PendingOrderViewModel pendingOrder)
                {
                    symbolId = pendingOrder.SymbolId;
                    symbol = pendingOrder.Symbol;
                }
                else if (item is SLTPOrderViewModel sltpOrder)
                {
                    symbolId = sltpOrder.SymbolId;
                    symbol = sltpOrder.Symbol;
                }
                
                // Stops here when no row type matched or the row's SymbolId is not valid.
                if (!symbolId.IsValid)
                {
                    return;
                }
                
                // Delete orders for this symbol
                await _tradePanelViewModel.DeleteOrdersBySymbolAsync(symbolId);
            } 
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same row matching as ExecuteDeleteSymbolOrdersAsync, but it starts from SymbolId.Default
        /// and calls the sell-stop-only delete.
        /// </summary>
        private async Task ExecuteDeleteSellStopSymbolAsync(object item)
        {
            try
            {
                if (_tradePanelViewModel == null)
                {
                    return;
                }
                
                // Get symbol from selected item
                if (item == null)
                {
                    return;
                }
                
                // Try to get symbol ID from the item
                var symbolId = SymbolId.Default;

                if (item is PositionViewModel position)
                {
                    symbolId = position.SymbolId;
                    var symbol = position.Symbol;
                }
                else if (item is PendingOrderViewModel pendingOrder)
                {
                    symbolId = pendingOrder.SymbolId;
                    var symbol = pendingOrder.Symbol;
                }
                else if (item is SLTPOrderViewModel sltpOrder)
                {
                    symbolId = sltpOrder.SymbolId;
                    var symbol = sltpOrder.Symbol;
                }

                // Proceeds only with a valid SymbolId taken from a recognised row type.
                if (!symbolId.IsValid)
                {
                    return;
                }
                
                // Delete sell stop orders for this symbol
                await _tradePanelViewModel.DeleteSellStopOrdersBySymbolAsync(symbolId);
            } 
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A position opens its SL/TP modification window. A pending order goes to
        /// OpenModifyPendingOrderWindowAsync, and any other row type is ignored.
        /// </summary>
        private void ExecuteModifyOrDelete(object item)
        {
            try
            {
                if (item == null)
                {
                    return;
                }
                
                if (item is PositionViewModel position)
                {
                    // Open Position TP/SL modification window
                    TradingWindowManager.Instance.ShowModifyPositionWindow(position);
                }
                else if (item is PendingOrderViewModel pendingOrder)
                {
                    // The returned Task is not awaited, so this method returns at once. That
                    // method shows its own error toast, so its faults do not reach RunGuarded.
                    OpenModifyPendingOrderWindowAsync(pendingOrder);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Looks the row up by ticket among the client's pending orders to get the order object and
        /// its SymbolId. A missing client, order or cached symbol opens nothing and shows no
        /// message.
        /// </summary>
        private async Task OpenModifyPendingOrderWindowAsync(PendingOrderViewModel pendingOrder)
        {
            try
            {
                // Look up the order among the client's pending orders to get its SymbolId
                var client = BriveTraClientService.Instance.Client;
                if (client != null )
                {
                    // Fetches all pending orders and scans them. The row's Ticket is compared with
                    // each order's Id.
                    var allOrdersResponse = await client.Trading.GetAllPendingOrdersAsync();
                    var order = allOrdersResponse?.Data?.FirstOrDefault(p => p.Id == pendingOrder.Ticket);
                
                    if (order != null)
                    {
                        var symbolId = order.SymbolId;
                    
                        // Get bid/ask prices from cache
                        var symbol = client.MarketData.GetCachedSymbol(symbolId);
                        if (symbol != null)
                        {
                            // Fall back to the order price when no quote is cached
                            var bidPrice = symbol.Bid > 0 ? (double)symbol.Bid : (double)order.Price;
                            // The order is loaded into the window only when ShowNewTradeWindow
                            // returns a NewTradeWindow. For any other return value the window is
                            // left with plain prices.
                            var askPrice = symbol.Ask > 0 ? (double)symbol.Ask : (double)order.Price;
                        
                            // Open the trade window for the order's symbol
                            if (TradingWindowManager.Instance.ShowNewTradeWindow(
                                pendingOrder.Symbol,
                                symbolId,
                                bidPrice,
                                askPrice
                            ) is GARVARIA.UI.Views.ToolWindow.NewTradeWindow window)
                                window.ViewModel.LoadPendingOrder(order);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are shown as a toast and not rethrown, because no caller awaits this
                // Task.
                ToastService.Instance.ShowError($"Modify Pending Order failed: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// The checks run in order and each one can stop the hedge: null item, wrong type,
        /// TradeOperationGuard, closed market, missing panel. The first two and the last show their
        /// own toasts. The guard and market checks return here without adding a message.
        /// </summary>
        private async Task ExecuteHedgePositionAsync(object item)
        {
            try
            {
                if (item == null)
                {
                    // Tell the user why nothing happens when no position is given.
                    ToastService.Instance.ShowError(
                        "Hedge target position is missing — refresh the trade panel and retry.",
                        "Hedge Position");
                    return;
                }
                
                if (item is not PositionViewModel position)
                {
                    ToastService.Instance.ShowError(
                        $"Hedge is not supported for items of type {item.GetType().Name}.",
                        "Hedge Position");
                    return;
                }

                // Requires an open market and a valid volume for this single position. When
                // Allowed is false this method just returns.
                var guard = TradeOperationGuard.RequireSingle(
                    "Hedge Position",
                    position,
                    SinglePositionFlags.RequireOpenMarket | SinglePositionFlags.RequireValidVolume);
                if (!guard.Allowed)
                {
                    return;
                }

                // Awaited before the panel check. The symbol name is passed as a hint alongside
                // the SymbolId.
                if (await MarketClosedGuard.IsClosedAsync(position.SymbolId, "Hedge Position",
                        symbolNameHint: position.Symbol))
                {
                    return;
                }

                if (_tradePanelViewModel == null)
                {
                    ToastService.Instance.ShowError(
                        "Trade panel is not ready — please retry.",
                        "Hedge Position");
                    return;
                }

                await _tradePanelViewModel.HedgePositionAsync(position);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void ExecuteHedgePosition(object item)
        {
            // Fire-and-forget wrapper around ExecuteHedgePositionAsync.
            _ = ExecuteHedgePositionAsync(item);
        }

        /// <summary>
        /// Opens the same modification window that Modify or Delete opens for a position. Other row
        /// types are ignored.
        /// </summary>
        private void ExecuteManagePosition(object item)
        {
            try
            {
                if (item == null)
                {
                    return;
                }
                
                if (item is PositionViewModel position)
                {
                    // Opens the position modification window.
                    TradingWindowManager.Instance.ShowModifyPositionWindow(position);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The points value selects the behaviour: above 0 sets that distance, 0 asks for one, and
        /// -1 clears it by passing 0. TrailingStop_None, for example, gives -1 and so
        /// SetTrailingStop(position, 0). Rows that are not positions are ignored.
        /// </summary>
        private void ExecuteTrailingStop(object item, int points)
        {
            try
            {
                if (item == null)
                {
                    return;
                }
                
                if (item is PositionViewModel position && points != -1)
                {
                    // 0 is the "Custom..." entry: the distance is asked for first.
                    if (points == 0)
                        _ = PromptTrailingPointsAsync(position);
                    else
                        _tradePanelViewModel?.SetTrailingStop(position, points);
                }
                else if (item is PositionViewModel none)
                {
                    // Reached only with points == -1. Passing 0 to the panel clears the trailing
                    // stop.
                    _tradePanelViewModel?.SetTrailingStop(none, 0);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Prints positions only. Null and order rows return without output.
        /// </summary>
        private void ExecutePrintOrder(object item)
        {
            try
            {
                if (item == null)
                {
                    return;
                }
                
                if (item is PositionViewModel position)
                {
                    PrintOrder(position);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asks for a trailing distance in points (the Trailing Stop menu's "Custom...") and arms it.
        /// </summary>
        private async Task PromptTrailingPointsAsync(PositionViewModel position)
        {
            // May be null when the app has no classic desktop lifetime or no main window. The
            // dialog then falls back to a modeless Show below.
            var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            // Seeded with the position's current trailing distance, or 15 when none is set. For
            // example, TrailingPoints 0 shows 15, and the allowed range is 1 to 100000 in steps of
            // 5.
            var input = new NumericUpDown { Minimum = 1, Maximum = 100000, Increment = 5, Value = position.TrailingPoints > 0 ? position.TrailingPoints : 15, FormatString = "0", Width = 140 };
            var ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
            var dialog = new Window
            {
                Title = $"Trailing Stop - {position.Symbol} #{position.Ticket}",
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(12),
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = "Distance in points:" },
                        new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { input, ok } }
                    }
                }
            };
            // Stays null when the window is closed without OK, which leaves the trailing stop
            // unchanged.
            int? chosen = null;
            // The decimal value is cast to int, which drops any fraction (22.7 becomes 22). A
            // cleared field becomes 0 and is then rejected below.
            ok.Click += (_, _) => { chosen = (int)(input.Value ?? 0); dialog.Close(); };
            // With an owner the dialog is modal. Without one, a TaskCompletionSource completed on
            // Closed makes the await still wait until the window shuts.
            if (owner != null)
                await dialog.ShowDialog(owner);
            else
            {
                var closed = new TaskCompletionSource();
                dialog.Closed += (_, _) => closed.TrySetResult();
                dialog.Show();
                await closed.Task;
            }
            // Only a positive distance is applied. Null or 0 leaves the position untouched.
            if (chosen is > 0)
                _tradePanelViewModel?.SetTrailingStop(position, chosen.Value);
        }

        /// <summary>
        /// Writes the position as a printable order ticket (HTML) and opens it in the browser, whose
        /// print dialog prints it.
        /// </summary>
        private static void PrintOrder(PositionViewModel position)
        {
            // Every value goes through HTML encoding, and null becomes an empty string, so text
            // from the row cannot add markup to the page.
            static string H(string? text) => System.Net.WebUtility.HtmlEncode(text ?? string.Empty);
            var rows = new (string, string)[]
            {
                ("Ticket", position.Ticket.ToString()), ("Time", position.Time), ("Symbol", position.Symbol), ("Type", position.Type),
                ("Volume", position.Volume), ("Open price", position.OpenPrice), ("Current price", position.CurrentPrice),
                ("Stop Loss", position.StopLossDisplay), ("Take Profit", position.TakeProfitDisplay), ("Commission", position.Commission),
                ("Swap", position.Interest), ("Profit", position.Profit), ("Comment", position.Comment)
            };
            var html = new System.Text.StringBuilder();
            // The onload handler calls window.print, so the browser opens its print dialog as soon
            // as the page loads.
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Order #").Append(H(position.Ticket.ToString()))
                .Append("</title><style>body{font-family:sans-serif}td{padding:4px 12px;border-bottom:1px solid #ddd}</style></head>")
                .Append("<body onload=\"window.print()\"><h2>").Append(H(GARVARIA.Domain.Branding.Brand.DisplayName)).Append(" - Order #")
                .Append(H(position.Ticket.ToString())).Append("</h2><table>");
            foreach (var (name, value) in rows)
                html.Append("<tr><td>").Append(H(name)).Append("</td><td>").Append(H(value)).Append("</td></tr>");
            // The print time uses local time in the pattern yyyy.MM.dd HH:mm:ss.
            html.Append("</table><p>Printed ").Append(H(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"))).Append("</p></body></html>");

            // The file is named after the ticket in the temp folder, so printing the same ticket
            // again overwrites the earlier file.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"order-{position.Ticket}.html");
            System.IO.File.WriteAllText(path, html.ToString());
            // UseShellExecute hands the .html file to the system's default handler instead of
            // starting it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// Takes the symbol name from the row's Symbol property by reflection and falls back to
        /// _selectedSymbol. The helper is called even when both are empty.
        /// </summary>
        private void ExecuteDepthOfMarket(object item)
        {
            try
            {
                // Resolve the symbol from the selected row, falling back to the
                // current selection held by the view model.
                string symbolName = null;

                if (item != null)
                {
                    var symbolProperty = item.GetType().GetProperty("Symbol");
                    symbolName = symbolProperty?.GetValue(item)?.ToString();
                }

                if (string.IsNullOrEmpty(symbolName))
                {
                    symbolName = _selectedSymbol;
                }

                DepthOfMarketHelper.OpenForSymbolName(symbolName);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Resolves a symbol name and id in order: known row types, then reflection on other
        /// objects, then _selectedSymbol, then a name lookup in the client's symbol cache. The
        /// chart is opened later on the UI thread.
        /// </summary>
        private void ExecuteOpenChart(object item)
        {
            try
            {
                string symbolName = null;
                SymbolId symbolId = SymbolId.Default;

                if (item is PositionViewModel posRow)
                {
                    symbolName = posRow.Symbol;
                    symbolId = posRow.SymbolId;
                }
                else if (item is PendingOrderViewModel pendingRow)
                {
                    symbolName = pendingRow.Symbol;
                    symbolId = pendingRow.SymbolId;
                }
                else if (item is SLTPOrderViewModel sltpRow)
                {
                    symbolName = sltpRow.Symbol;
                    symbolId = sltpRow.SymbolId;
                }
                else if (item != null)
                {
                    var symbolNameProp = item.GetType().GetProperty("Symbol");
                    var symbolIdProp = item.GetType().GetProperty("SymbolId");
                    symbolName = symbolNameProp?.GetValue(item)?.ToString();
                    // Accepted only when the property really holds a SymbolId. Otherwise symbolId
                    // stays Default.
                    if (symbolIdProp?.GetValue(item) is SymbolId id)
                    {
                        symbolId = id;
                    }
                }

                // Fall back to the currently selected symbol if nothing explicit was resolved.
                if (string.IsNullOrEmpty(symbolName))
                {
                    symbolName = _selectedSymbol;
                }

                // Resolve SymbolId via the live client cache if we only have a name.
                if (!symbolId.IsValid && !string.IsNullOrEmpty(symbolName))
                {
                    try
                    {
                        // Used only when no valid id was found but a name is known. Any failure,
                        // including a missing client, is swallowed and the id stays as it was.
                        var cached = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbolByName(symbolName);
                        if (cached != null)
                        {
                            symbolId = cached.Id;
                        }
                    }
                    catch { /* best-effort */ }
                }

                // The warning covers the case where neither the row nor the stored selection gave
                // a name.
                if (string.IsNullOrEmpty(symbolName))
                {
                    ToastService.Instance.ShowWarning(
                        "Right-click a position or order row to open its chart.",
                        "Open Chart");
                    return;
                }

                // Focus (or create) the chart for this symbol via the symbols workspace.
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        // Runs later inside Dispatcher.UIThread.Post, after ExecuteOpenChart has
                        // returned. Exceptions here are caught by the inner catch and toasted,
                        // never reaching RunGuarded.
                        var symbolsViewModel = TryGetSymbolsViewModel();
                        if (symbolsViewModel == null)
                        {
                            ToastService.Instance.ShowWarning(
                                "Chart workspace is not ready yet — try again in a moment.",
                                "Open Chart");
                            return;
                        }

                        // Matches by SymbolId when one is valid, and otherwise by name ignoring
                        // case. For example, "eurusd" matches a Market Watch entry named "EURUSD",
                        // and the first match is used.
                        var match = symbolsViewModel.Symbols.FirstOrDefault(s =>
                            (symbolId.IsValid && s.SymbolId == symbolId) ||
                            (!string.IsNullOrEmpty(symbolName) && string.Equals(s.Symbol, symbolName, StringComparison.OrdinalIgnoreCase)));

                        if (match == null)
                        {
                            ToastService.Instance.ShowWarning(
                                $"'{symbolName}' isn't in Market Watch — add it first, then Open Chart.",
                                "Open Chart");
                            return;
                        }

                        // Select the symbol, then open or focus its chart.
                        symbolsViewModel.HandleSymbolSingleClick(match);
                        // The single click runs first so CurrentSelectedSymbol is already the
                        // match when it is passed into the double-click handler.
                        symbolsViewModel.HandleSymbolDoubleClick(match, symbolsViewModel.CurrentSelectedSymbol);
                    }
                    catch (Exception inner)
                    {
                        ToastService.Instance.ShowError($"Open Chart failed: {inner.Message}", "Open Chart");
                    }
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Walks the main window's visual tree to the first MainView and returns its
        /// MainViewModel's SymbolsViewModel. It returns null for a non-desktop lifetime, no main
        /// window, no MainView, a different DataContext, or any exception.
        /// </summary>
        private static SymbolsViewModel TryGetSymbolsViewModel()
        {
            try
            {
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
                    desktop.MainWindow != null)
                {
                    var window = desktop.MainWindow;
                    var mainView = window.GetVisualDescendants().OfType<MainView>().FirstOrDefault();
                    if (mainView?.DataContext is MainViewModel mvm)
                    {
                        return mvm.SymbolsViewModel;
                    }
                }
            }
            catch { /* best-effort */ }
            return null;
        }

        /// <summary>
        /// Column names not in _columnVisibility are ignored. For a known one the value is flipped,
        /// listeners are told, and the matching check mark is updated. Nothing here writes to the
        /// panel's column map, which the constructor only reads.
        /// </summary>
        private void ExecuteToggleColumn(string columnName)
        {
            if (_columnVisibility.ContainsKey(columnName))
            {
                _columnVisibility[columnName] = !_columnVisibility[columnName];
                // Raised before the check mark is updated, so a handler that reads the menu item
                // sees the old IsChecked.
                ColumnVisibilityChanged?.Invoke(columnName, _columnVisibility[columnName]);
                
                // Update the checkbox state
                var columnsItem = MenuItems.FirstOrDefault(m => m.Title == "Columns" && m.HasChildren);
                if (columnsItem?.Children != null)
                {
                    var columnItem = columnsItem.Children.FirstOrDefault(m => m.CommandName == $"ToggleColumn_{columnName}");
                    if (columnItem != null)
                    {
                        columnItem.IsChecked = _columnVisibility[columnName];
                    }
                }
            }
        }

        /// <summary>
        /// Shows a fixed-size message with an OK button. It is modal over the main window when one
        /// exists, and otherwise a modeless Show is used and the method returns without waiting for
        /// the window to close.
        /// </summary>
        private async Task ShowMessageDialog(string title, string message)
        {
            try
            {
                var dialog = new Window
                {
                    Title = title,
                    Width = 450,
                    Height = 280,
                    WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                    CanResize = false
                };

                var stackPanel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 15 };
                
                var textBlock = new TextBlock
                {
                    Text = message,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontSize = 11
                };
                
                var okButton = new Button { Content = "OK", Width = 100 };
                
                okButton.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                okButton.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                okButton.Click += (_, _) => dialog.Close();
                
                stackPanel.Children.Add(textBlock);
                stackPanel.Children.Add(okButton);
                dialog.Content = stackPanel;
                
                // Show the dialog properly within the application context
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && 
                    desktop.MainWindow != null)
                {
                    await dialog.ShowDialog(desktop.MainWindow);
                }
                else
                {
                    dialog.Show();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
