using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;

namespace GARVARIA.UI.ViewModels
{
    public class ChartContextMenuViewModel : ObservableObject, IDisposable
    {
        public Func<Task>? OnScreenshotRequested { get; set; }
        public Action<string>? OnMenuCommandRequested { get; set; }
        public Action<ChartMenuItemViewModel>? OnMenuItemRequested { get; set; }

        // Called when the theme changes to trigger a menu rebuild
        // Subscribe to this event in ChartViewModel to rebuild the menu items with correct theme icons
        public Action? OnThemeChangedRebuildMenu { get; set; }

        private readonly ChartViewModel _chartViewModel;
        private double _currentAskPrice;
        private double _currentBidPrice;
        private double _currentVolume;
        private int _currentTimeframe;
        private bool _isQuickTradePanelVisible;
        private string _currentSymbolName = string.Empty;
        private BriveTra.Core.Models.ValueObject.SymbolId _currentSymbolId;
        private bool _isPriceGoingUp;
        private double _previousAskPrice;
        private double _rightClickPrice;
        private double? _entryPrice;
        private bool _isAboveEntryPrice;
        private int _currentSymbolDigits = 5;

        public ObservableCollection<ChartMenuItemViewModel> MenuItems { get; set; }

        public ChartContextMenuViewModel(ChartViewModel chartViewModel)
        {
            _chartViewModel = chartViewModel;
            MenuItems = CreateMenuStructure();
            SetCommandsRecursively(MenuItems);

            // Subscribe to Theme Change Events to Rebuild Icons
            GARVARIA.Infrastructure.Services.ThemeService.Instance.ThemeChanged += OnThemeChanged;
        }

        /// <summary>Leaves the theme service's event, which would otherwise hold this menu after its chart closes.</summary>
        public void Dispose()
        {
            GARVARIA.Infrastructure.Services.ThemeService.Instance.ThemeChanged -= OnThemeChanged;
        }
        private void OnThemeChanged()
        {
            // Refresh icons in all menu items, not full rebuild to preserve state
            RefreshMenuItemsForTheme(MenuItems);

            // Trigger event to rebuild menu in ChartViewModel if it has items
            OnThemeChangedRebuildMenu?.Invoke();
        }

        private void RefreshMenuItemsForTheme(ObservableCollection<ChartMenuItemViewModel> items)
        {
            foreach (var item in items)
            {
                // Refresh icon based on the current theme
                if (!string.IsNullOrEmpty(item.Icon))
                {
                    var iconName = item.Icon;
                    // Temporarily reset Icon to trigger PropertyChanged which will cause
                    // the icon resource (DynamicResource) in XAML to re-evaluate
                    item.Icon = null;
                    item.Icon = iconName;
                }

                // Recursively refresh children
                if (item.HasChildren && item.Children != null)
                {
                    RefreshMenuItemsForTheme(item.Children);
                }
            }
        }

        /// <summary>
        /// Recursively set command from CommandName for all menu items and children
        /// </summary>
        private void SetCommandsRecursively(ObservableCollection<ChartMenuItemViewModel> items)
        {
            foreach (var item in items)
            {
                // Only set if CommandName is set and not a separator
                if (!item.IsSeparator && !string.IsNullOrEmpty(item.CommandName))
                {
                    // Set the command based on CommandName
                    item.ItemCommand = new RelayCommand(() => ExecuteCommand(item.CommandName));
                }

                // Recursively set for children
                if (item.HasChildren && item.Children != null)
                {
                    SetCommandsRecursively(item.Children);
                }
            }
        }

        /// <summary>
        /// Update checked state, values for menu items based on current chart state
        /// </summary>
        public void RefreshMenuItems(double currentVolume, int currentTimeframe, bool isQuickTradePanelVisible, double currentAskPrice, BriveTra.Core.Models.ValueObject.SymbolId symbolId = default, double currentBidPrice = 0, string symbolName = "", double rightClickPrice = 0, double? entryPrice = null, int symbolDigits = 5)
        {
            // Detect price movement directly
            if (_previousAskPrice > 0 && currentAskPrice > 0)
            {
                // Direction is only updated when both the new and the previous ask are positive; a
                // zero ask keeps the last known direction instead of flipping to Sell.
                _isPriceGoingUp = (currentAskPrice > _previousAskPrice);
            }

            _currentVolume = currentVolume;
            _currentTimeframe = currentTimeframe;
            _isQuickTradePanelVisible = isQuickTradePanelVisible;
            // This refresh's ask is kept for the next refresh to compare with, so the direction
            // follows the latest move. Example: asks 1.1000 then 1.1002 give 1.1002 > 1.1000, so
            // Buy is shown.
            _previousAskPrice = currentAskPrice;
            _currentAskPrice = currentAskPrice;
            _currentBidPrice = currentBidPrice;
            _currentSymbolId = symbolId;
            _currentSymbolName = symbolName;
            _rightClickPrice = rightClickPrice;
            _entryPrice = entryPrice;
            // Zero or negative digit counts fall back to 5, so the "F" format string below is
            // always valid. Example: 3 digits formats 151.2345 as "151.235".
            _currentSymbolDigits = symbolDigits > 0 ? symbolDigits : 5;
            // Only true when an entry price exists and the click is strictly above it; a click
            // exactly at entry counts as not above.
            _isAboveEntryPrice = entryPrice.HasValue && rightClickPrice > entryPrice.Value;

            // Update Buy/Sell menu items
            UpdateDynamicMenuItems();
        }

        /// <summary>
        /// Update dynamic menu items with current values
        /// </summary>
        private void UpdateDynamicMenuItems()
        {
            // Symbol-specific price format using the symbol's configured decimal places.
            string priceFormat = $"F{_currentSymbolDigits}";

            // Find Buy/Sell items (regardless of their CommandName - Sell Limit or Sell initially)
            var sellItem = MenuItems.FirstOrDefault(m => m.CommandName == "SellLimit" ||
                                                          m.CommandName == "BuyLimit" ||
                                                          m.CommandName == "Sell" ||
                                                          m.CommandName == "Buy");

            // Determine volume to display (0.00 if panel hidden)
            double displayVolume = (_isQuickTradePanelVisible && _currentVolume > 0) ? _currentVolume : 0;

            // Logic: When price going up → Button shows "Buy", price going down → Button shows "Sell".
            bool shouldShowBuy = _isPriceGoingUp;

            // Direction is only known after two refreshes with a positive ask, so a new menu
            // starts on Sell.
            if (sellItem != null)
            {
                if (shouldShowBuy)
                {
                    sellItem.Title = displayVolume > 0 ? $"Buy {displayVolume:F2}" : "Buy";
                    sellItem.Icon = "buy_limit";
                    sellItem.CommandName = "BuyLimit";
                    // Show current ask on right side
                    sellItem.Shortcut = _currentAskPrice > 0 ? _currentAskPrice.ToString(priceFormat) : null;
                    // Override command to execute BuyLimit
                    sellItem.ItemCommand = new RelayCommand(() => ExecuteCommand("BuyLimit"));
                }
                else
                {
                    sellItem.Title = displayVolume > 0 ? $"Sell {displayVolume:F2}" : "Sell";
                    sellItem.Icon = "sell_limit";
                    sellItem.CommandName = "SellLimit";
                    // Show current bid on right side
                    sellItem.Shortcut = _currentBidPrice > 0
                        ? _currentBidPrice.ToString(priceFormat)
                        : null;
                    sellItem.ItemCommand = new RelayCommand(() => ExecuteCommand("SellLimit"));
                }
            }

            // Update Trading submenu items
            var tradingItem = MenuItems.FirstOrDefault(m => m.Title == "Trading" && m.HasChildren);
            if (tradingItem?.Children != null)
            {
                // Store clicked price for Instant fill
                // Volume: use toolbar value when available; otherwise fall back to 0.1 (mini-lot).
                double actualVolume = (_isQuickTradePanelVisible && _currentVolume > 0) ? _currentVolume : 0.1;
                string clickedPriceString = _rightClickPrice > 0 ? _rightClickPrice.ToString(priceFormat) : null;
                // Ask is preferred over bid as the reference; with neither positive the reference
                // is 0, and the Buy Limit / Sell Stop pair is shown.
                double currentMarketReference = _currentAskPrice > 0
                    ? _currentAskPrice
                    : (_currentBidPrice > 0 ? _currentBidPrice : 0);
                // A click above the market can only be filled as Sell Limit or Buy Stop; at or
                // below it, Buy Limit or Sell Stop. Example: ask 1.1000, click 1.1050 gives Sell
                // Limit and Buy Stop at 1.1050.
                bool shouldPlaceSellPending = currentMarketReference > 0 && _rightClickPrice > currentMarketReference;

                // Clear existing trading submenu items
                tradingItem.Children.Clear();

                if (shouldPlaceSellPending)
                {
                    tradingItem.Children.Add(new ChartMenuItemViewModel
                    {
                        Title = $"Sell Limit {actualVolume:F2}",
                        Icon = "sell_limit",
                        CommandName = "SellLimitAtPrice",
                        Shortcut = clickedPriceString,
                        IsEnabled = true,
                        ItemCommand = new RelayCommand(() => ExecuteCommand("SellLimitAtPrice"))
                    });
                    tradingItem.Children.Add(new ChartMenuItemViewModel
                    {
                        Title = $"Buy Stop {actualVolume:F2}",
                        Icon = "buy_stop",
                        CommandName = "BuyStopAtPrice",
                        Shortcut = clickedPriceString,
                        IsEnabled = true,
                        ItemCommand = new RelayCommand(() => ExecuteCommand("BuyStopAtPrice"))
                    });
                }
                else
                {
                    tradingItem.Children.Add(new ChartMenuItemViewModel
                    {
                        Title = $"Buy Limit {actualVolume:F2}",
                        Icon = "buy_limit",
                        CommandName = "BuyLimitAtPrice",
                        Shortcut = clickedPriceString,
                        IsEnabled = true,
                        ItemCommand = new RelayCommand(() => ExecuteCommand("BuyLimitAtPrice"))
                    });
                    tradingItem.Children.Add(new ChartMenuItemViewModel
                    {
                        Title = $"Sell Stop {actualVolume:F2}",
                        Icon = "sell_stop",
                        CommandName = "SellStopAtPrice",
                        Shortcut = clickedPriceString,
                        IsEnabled = true,
                        ItemCommand = new RelayCommand(() => ExecuteCommand("SellStopAtPrice"))
                    });
                }

                // Separator before utility items
                tradingItem.Children.Add(new ChartMenuItemViewModel { IsSeparator = true });

                // Alert
                tradingItem.Children.Add(new ChartMenuItemViewModel
                {
                    Title = "Alert",
                    Icon = "alert",
                    CommandName = "Alert",
                    Shortcut = "Alt+A",
                    IsEnabled = true,
                    ItemCommand = new RelayCommand(() => ExecuteCommand("Alert"))
                });

                // New Order
                tradingItem.Children.Add(new ChartMenuItemViewModel
                {
                    Title = "New Order",
                    Icon = "new_order",
                    CommandName = "NewOrder",
                    Shortcut = "F9",
                    ItemCommand = new RelayCommand(() => ExecuteCommand("NewOrder"))
                });
            }

            // Update One Click Trading item
            var quickTradeItem = MenuItems.FirstOrDefault(m => m.CommandName == "QuickTradePanel");
            if (quickTradeItem != null)
            {
                quickTradeItem.Title = "One Click Trading";
                quickTradeItem.IsChecked = _isQuickTradePanelVisible;
            }

            // Update Timeframes submenu - mark current timeframe
            var timeframesItem = MenuItems.FirstOrDefault(m => m.Title == "Timeframes" && m.HasChildren);
            if (timeframesItem?.Children != null)
            {
                // Check only the current timeframe item
                foreach (var tfDef in GARVARIA.UI.StockModels.TimeframeRegistry.AllOrderedByDuration)
                {
                    // Children are matched by the same "Timeframe_{Period}" name built in
                    // CreateMenuStructure; renaming one side breaks the check mark.
                    var item = timeframesItem.Children.FirstOrDefault(m => m.CommandName == $"Timeframe_{tfDef.Period}");
                    if (item != null)
                    {
                        // Only one item ends up checked, because each is set from an equality with
                        // the current period.
                        item.IsChecked = _currentTimeframe == tfDef.Period;
                    }
                }
            }
        }

        /// <summary>
        /// Create menu structure matching MT4 exactly with icons
        /// </summary>
        private ObservableCollection<ChartMenuItemViewModel> CreateMenuStructure()
        {
            // This runs from the constructor, before RefreshMenuItems, so every price and volume
            // field still holds its default. The volume-dependent title and the ask shortcut
            // therefore fall back to their plain forms.
            var menuItems = new ObservableCollection<ChartMenuItemViewModel>();

            // 1. Sell Limit - default item, updated later based on price trend
            string sellLimitTitle = (_isQuickTradePanelVisible && _currentVolume > 0)
                ? $"Sell Limit {_currentVolume:F2}"
                : "Sell Limit";

            // This must stay the first item with one of the Buy/Sell command names, because
            // UpdateDynamicMenuItems finds it by those names with FirstOrDefault.
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = sellLimitTitle,
                Icon = "sell_limit", // SVG icon - don't use Symbol (flag icon)
                CommandName = "SellLimit",
                Shortcut = _currentAskPrice > 0 ? $"{_currentAskPrice:F6}" : null
            });

            // Trading with submenu
            var tradingSubItems = new ObservableCollection<ChartMenuItemViewModel>
            {
                new ChartMenuItemViewModel { Title = "Alert", Icon = "alert", CommandName = "Alert", Shortcut = "Alt+A", IsEnabled = true },
                new ChartMenuItemViewModel { Title = "New Order", Icon = "new_order", CommandName = "NewOrder", Shortcut = "F9" }
            };

            // The title "Trading" and HasChildren are the lookup key UpdateDynamicMenuItems uses
            // to replace these children; changing either stops the pending-order items from
            // appearing.
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Trading",
                Icon = "trade",
                HasChildren = true,
                Children = tradingSubItems
            });

            // 2. Depth of Market (MT4: Alt+B) 
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Depth of Market",
                Icon = "chart_line",
                CommandName = "DepthOfMarket",
                Shortcut = "Alt+B",
                IsEnabled = false // Disabled for now
            });

            // 3. One Click Trading
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "One Click Trading",
                Icon = "signal",
                CommandName = "QuickTradePanel",
                IsCheckable = true,
                IsChecked = _isQuickTradePanelVisible,
                Shortcut = "Alt+T"
            });

            // 4. Indicator List (MT4: Ctrl+I)
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Indicator List",
                Icon = "timeline",
                CommandName = "IndicatorList",
                Shortcut = "Ctrl+I"
            });
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Object List",
                Icon = "timeline",
                CommandName = "ObjectList",
                Shortcut = "Ctrl+B"
            });
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Expert List",
                Icon = "graduation",
                CommandName = "ExpertList",
                Shortcut = "Alt+X",
                IsEnabled = false // Disabled for now
            });

            // 6. Separator
            menuItems.Add(new ChartMenuItemViewModel { IsSeparator = true });

            // 7. Bar Chart (MT4: Alt+1) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Bar Chart",
                Icon = "chart_bar", // Bar chart icon
                CommandName = "BarChart",
                IsCheckable = false, // Not checkable , because this is not checkbox form , this is action type
                Shortcut = "Alt+1"
            });

            // 8. Candlesticks (MT4: Alt+2) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Candlesticks",
                Icon = "chart_candle", // Candlestick chart icon
                CommandName = "CandlestickChart",
                IsCheckable = false, // Not checkable , because this is not checkbox form , this is action type                
                Shortcut = "Alt+2"
            });

            // 9. Line Chart (MT4: Alt+3) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Line Chart",
                Icon = "chart_line",
                CommandName = "LineChart",
                IsCheckable = false, // Not checkable , because this is not checkbox form , this is action type                
                Shortcut = "Alt+3"
            });

            // Timeframes submenu
            var timeframesSubItems = new ObservableCollection<ChartMenuItemViewModel>();
            // Dynamic timeframe list — built from TimeframeRegistry so the
            // Chart tab's "Add Tab" gallery, the top toolbar's quick-change
            // buttons, and this right-click submenu all show the exact
            // same set in the exact same order (custom Renko/Point&Figure
            // timeframes participate automatically).
            foreach (var tfDef in GARVARIA.UI.StockModels.TimeframeRegistry.AllOrderedByDuration)
            {
                // Rebuilt in registry order each time the menu is created; a timeframe added later
                // to the registry only appears after the menu is recreated.
                timeframesSubItems.Add(new ChartMenuItemViewModel
                {
                    Title = tfDef.Title,
                    Icon = "clock",
                    CommandName = $"Timeframe_{tfDef.Period}",
                    IsCheckable = true,
                    IsChecked = _currentTimeframe == tfDef.Period,
                    Group = "Timeframe"
                });
            }

            // The title "Timeframes" is the lookup key for the check update in
            // UpdateDynamicMenuItems.
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Timeframes",
                Icon = "timeframe",
                HasChildren = true,
                Children = timeframesSubItems
            });

            // 19. Templates submenu (disabled)
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Templates",
                Icon = "templates",
                HasChildren = true,
                IsEnabled = false,
                Children = new ObservableCollection<ChartMenuItemViewModel>
                {
                    new ChartMenuItemViewModel { Title = "Default", Icon = "star", CommandName = "Template_Default", IsCheckable = true, Group = "Template" },
                    new ChartMenuItemViewModel { Title = "Dark", Icon = "sun", CommandName = "Template_Dark", IsCheckable = true, Group = "Template" },
                    new ChartMenuItemViewModel { Title = "Light", Icon = "sun", CommandName = "Template_Light", IsCheckable = true, Group = "Template" },
                    new ChartMenuItemViewModel { IsSeparator = true },
                    new ChartMenuItemViewModel { Title = "Save Template...", Icon = "save", CommandName = "SaveTemplate" },
                    new ChartMenuItemViewModel { Title = "Load Template...", Icon = "load", CommandName = "LoadTemplate" }
                }
            });

            // 20. Separator
            menuItems.Add(new ChartMenuItemViewModel { IsSeparator = true });

            // 21. Refresh with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Refresh",
                Icon = "sync", // Sync icon from Material Design
                CommandName = "Refresh"
            });

            // 22. Docked (MT4: Alt+D) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Docked",
                Icon = "thumbtack", // Keep this same icon on both checked and unchecked state
                CommandName = "Docked",
                IsCheckable = true,
                IsChecked = true,
                Shortcut = "Alt+D",
                IsEnabled = false // Disabled for now
            });

            // 23. Grid (MT4: Ctrl+G) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Grid",
                Icon = "table_cells", // Table cells icon from Material Design
                CommandName = "Grid",
                IsCheckable = true,
                IsChecked = true,
                Shortcut = "Ctrl+G"
            });

            // 24. Scroll to Candle (Sticky Candle) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Auto Scroll",
                Icon = "sticky_candle",
                CommandName = "StickyCandle",
                IsCheckable = true,
                IsChecked = true,
            });

            // 25. Shift End (Sticky Tick) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Chart Shift",
                Icon = "end",
                CommandName = "StickyTick",
                IsCheckable = true,
                IsChecked = true,
            });

            // 26. Separator
            menuItems.Add(new ChartMenuItemViewModel { IsSeparator = true });

            // 27. Volumes (MT4: Ctrl+K) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Volumes",
                Icon = "volume", // Volume icon from Material Design
                CommandName = "Volumes",
                IsCheckable = true,
                IsChecked = false,
                Shortcut = "Ctrl+K"
            });

            // 27.0.1 Tick Volumes (MT4: Ctrl+L) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Tick Volumes",
                Icon = "tick_volume", // Volume icon from Material Design
                CommandName = "TickVolumes",
                IsCheckable = true,
                IsChecked = false,
                Shortcut = "Ctrl+L"
            });

            // 27.1 Trade Levels (A bar when that order is selected in Toolbox or History)                
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Trade Levels",
                Icon = "trade_levels",
                CommandName = "TradeLevels",
                IsCheckable = true,
                IsChecked = true
            });

            // 27.2 Trade History (toggle trade history from server on chart), off by default
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Trade History",
                Icon = "sun",
                CommandName = "TradeHistory",
                IsCheckable = true,
                IsChecked = false
            });

            // 28. Separator
            menuItems.Add(new ChartMenuItemViewModel { IsSeparator = true });

            // 29. Zoom In with icon (Zoom icon - NO Symbol property to avoid flag icon)
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Zoom In",
                Icon = "zoom_in", // Zoom icon
                CommandName = "ZoomIn",
                Shortcut = "+"
            });

            // 30. Zoom Out with icon (Zoom icon - NO Symbol property to avoid flag icon)
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Zoom Out",
                Icon = "zoom_out", // Zoom icon
                CommandName = "ZoomOut",
                Shortcut = "-"
            });

            // 18. Delete Indicators Window with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Delete Indicators Window",
                Icon = "close",
                CommandName = "DeleteIndicatorsWindow",
                IsEnabled = false // Disabled for now
            });

            // 31. Step by Step (F12) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Step by Step",
                Icon = "step", // Step icon from Material Design
                CommandName = "StepByStep",
                Shortcut = "F12",
                IsEnabled = false // Disabled for now
            });

            // 32. Separator
            menuItems.Add(new ChartMenuItemViewModel { IsSeparator = true });

            // 33. Save as Picture with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Save as Picture",
                Icon = "screenshot", // Screenshot/picture icon from Material Design
                CommandName = "Screenshot"
            });

            // 34. Print Chart (MT4: Ctrl+P) with icon
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Print Chart",
                Icon = "printer", // Print icon from Material Design
                CommandName = "PrintChart",
                Shortcut = "Ctrl+P"
            });

            // 36. Separator before trade customization
            menuItems.Add(new ChartMenuItemViewModel { IsSeparator = true });

            // 50. Save as Default Template
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Save as Default Template",
                Icon = "template",
                CommandName = "SaveAsDefaultTemplate"
            });

            // 51. Properties (F8) with icon - LAST item (MT4: Functions > Chart parameter (F8) > Chart Options)
            menuItems.Add(new ChartMenuItemViewModel
            {
                Title = "Chart Options",
                Icon = "Frame 427319620",
                CommandName = "Properties",
                Shortcut = "F8"
            });

            return menuItems;
        }

        /// <summary>
        /// Execute command (virtual command processor) -  Static + Dynamic
        /// </summary>
        public void ExecuteCommand(string commandName)
        {
            // Null, empty and unknown names do nothing; names such as DepthOfMarket or Volumes
            // have no case here and are silently ignored.
            if (string.IsNullOrEmpty(commandName))
                return;

            // Async commands are started and not awaited, so this catch only sees exceptions
            // thrown before their first await; each async method catches its own failures.
            try
            {
                switch (commandName)
                {
                    case "Screenshot":
                        _ = ExecuteScreenshotAsync();
                        break;
                    case "NewOrder":
                        _ = ExecuteNewOrderAsync();
                        break;
                    case "BuyLimit":
                    case "Buy":
                        _ = ExecuteBuyLimitAsync();
                        break;
                    case "Sell":
                    case "SellLimit":
                        _ = ExecuteSellLimitAsync();
                        break;
                    case "BuyLimitAtPrice":
                        _ = ExecuteBuyLimitAtPriceAsync();
                        break;
                    case "SellLimitAtPrice":
                        _ = ExecuteSellLimitAtPriceAsync();
                        break;
                    case "BuyStopAtPrice":
                        _ = ExecuteBuyStopAtPriceAsync();
                        break;
                    case "SellStopAtPrice":
                        _ = ExecuteSellStopAtPriceAsync();
                        break;
                    case "Refresh":
                        ExecuteRefresh();
                        break;
                    case "StickyTick":
                        ExecuteStickyTick();
                        break;
                    case "StickyCandle":
                        ExecuteStickyCandle();
                        break;
                    case "BarChart":
                        ExecuteChartTypeChange(GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.BarChart);
                        break;
                    case "CandlestickChart":
                        ExecuteChartTypeChange(GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.CandlestickChart);
                        break;
                    case "LineChart":
                        ExecuteChartTypeChange(GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.LineChart);
                        break;
                    case "ZoomIn":
                        _chartViewModel?.ZoomInRequestedCommand.Execute(null);
                        break;
                    case "ZoomOut":
                        _chartViewModel?.ZoomOutRequestedCommand.Execute(null);
                        break;
                    case "Properties":
                    case "Grid":
                        // Properties and Grid are handled by whoever subscribes; with no
                        // subscriber the click does nothing.
                        if (OnMenuCommandRequested != null)
                        {
                            OnMenuCommandRequested(commandName);
                        }
                        break;
                    case "Alert":
                        _ = ExecuteAlertAsync();
                        break;
                    case "IndicatorList":
                        ExecuteIndicatorList();
                        break;
                    case "ObjectList":
                        ExecuteObjectList();
                        break;
                    case "PrintChart":
                        if (OnMenuCommandRequested != null)
                        {
                            OnMenuCommandRequested(commandName);
                        }
                        break;
                    case "DataWindow":
                        if (OnMenuCommandRequested != null)
                        {
                            OnMenuCommandRequested(commandName);
                        }
                        break;
                    case "SaveAsDefaultTemplate":
                        OnMenuCommandRequested?.Invoke(commandName);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Execute New Order command - Open NewTrade window
        /// CRITICAL: Only show window if symbol is validated, otherwise show sound error
        /// </summary>
        private async Task ExecuteNewOrderAsync()
        {
            // CRITICAL: Validate symbol name first
            if (string.IsNullOrEmpty(_currentSymbolName))
            {
                try
                {
                    GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error);
                }
                catch { }
                return;
            }

            // CRITICAL: Validate symbol is valid BEFORE showing window
            if (!_currentSymbolId.IsValid)
            {
                try
                {
                    GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error);
                }
                catch { }
                return;
            }

            if (await GARVARIA.UI.Services.MarketClosedGuard.IsBlockedAsync(
                    _currentSymbolId, _currentBidPrice, _currentAskPrice,
                    "New Order", symbolNameHint: _currentSymbolName))
            {
                return;
            }

            try
            {
                // Show AddTrade window with current symbol
                GARVARIA.UI.Services.TradingWindowManager.Instance.ShowNewTradeWindow(_currentSymbolName, _currentSymbolId, _currentBidPrice, _currentAskPrice);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Execute Screenshot command - invoke the screenshot handler
        /// </summary>
        private async Task ExecuteScreenshotAsync()
        {
            if (string.IsNullOrEmpty(_currentSymbolName))
            {
                return;
            }

            if (_currentTimeframe <= 0)
            {
                return;
            }

            // Call the screenshot handler from ChartViewModel
            if (OnScreenshotRequested != null)
            {
                try
                {
                    await OnScreenshotRequested();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Execute Refresh command
        /// </summary>
        private void ExecuteRefresh()
        {
            GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarBridge.Instance.SendToolbarAction(GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.Refresh);
        }

        /// <summary>
        /// Execute Sticky Tick command - Toggle sticky tick mode
        /// </summary>
        private void ExecuteStickyTick()
        {
            GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarBridge.Instance.SendToolbarAction(GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.StickyTick);
        }

        /// <summary>
        /// Execute Sticky Candle command - Toggle sticky candle mode
        /// </summary>
        private void ExecuteStickyCandle()
        {
            GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarBridge.Instance.SendToolbarAction(GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.StickyCandle);
        }

        /// <summary>
        /// Execute chart type change command
        /// </summary>
        private void ExecuteChartTypeChange(GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction chartTypeAction)
        {
            // Update UI state through ChartToolbarBridge
            GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarBridge.Instance.SendToolbarAction(chartTypeAction);
        }

        /// <summary>
        /// Execute Buy Limit command - Place a market Buy order
        /// </summary>
        private async Task ExecuteBuyLimitAsync()
        {
            if (!_currentSymbolId.IsValid)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            // Uses _currentVolume directly, with no 0.1 fallback, so a zero panel volume always
            // refuses the order.
            if (_currentVolume <= 0)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            var authService = GARVARIA.Infrastructure.Services.AuthenticationService.Instance;
            if (!authService.IsAuthenticated || authService.CurrentClient == null)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            var client = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client;
            if (client == null)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            // Block market-type orders outright when the market is likely closed
            // (stale ticks or stale trade time + zero spread) — avoids phantom fills.
            if (await GARVARIA.UI.Services.MarketClosedGuard.IsBlockedAsync(
                    _currentSymbolId, _currentBidPrice, _currentAskPrice,
                    "BUY", symbolNameHint: _currentSymbolName))
            {
                return;
            }

            // Validate against the symbol's own volume bounds BEFORE contacting the broker.
            if (!GARVARIA.UI.Services.SymbolTradingRules.TryValidate(_currentSymbolId, _currentVolume, BriveTra.Core.Enums.EnSideType.Buy, out var prevalidationError))
            {
                GARVARIA.UI.Services.SymbolTradingRules.RaiseRejection(prevalidationError, _currentSymbolName);
                return;
            }

            try
            {
                var request = new BriveTra.Core.Models.Trading.Orders.NewMarketOrderRequest(
                    side: BriveTra.Core.Enums.EnSideType.Buy,
                    amount: _currentVolume,
                    symbolId: _currentSymbolId,
                    comment: "");

                var response = await client.Trading.OpenMarketOrderAsync(request);

                // The volume sent is passed back so the response guard can restore it on
                // rejection.
                if (!GARVARIA.UI.Services.MarketOrderResponseGuard.IsAccepted(response, "Buy Market", out _, volume: _currentVolume))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                GARVARIA.UI.Services.ToastService.Instance.ShowError($"Buy Market failed: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Execute Sell Limit command - Place a market Sell order
        /// </summary>
        private async Task ExecuteSellLimitAsync()
        {
            if (!_currentSymbolId.IsValid)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            if (_currentVolume <= 0)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            var authService = GARVARIA.Infrastructure.Services.AuthenticationService.Instance;
            if (!authService.IsAuthenticated || authService.CurrentClient == null)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            var client = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client;
            if (client == null)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            if (await GARVARIA.UI.Services.MarketClosedGuard.IsBlockedAsync(
                    _currentSymbolId, _currentBidPrice, _currentAskPrice,
                    "SELL", symbolNameHint: _currentSymbolName))
            {
                return;
            }

            if (!GARVARIA.UI.Services.SymbolTradingRules.TryValidate(_currentSymbolId, _currentVolume, BriveTra.Core.Enums.EnSideType.Sell, out var prevalidationError))
            {
                GARVARIA.UI.Services.SymbolTradingRules.RaiseRejection(prevalidationError, _currentSymbolName);
                return;
            }

            try
            {
                var request = new BriveTra.Core.Models.Trading.Orders.NewMarketOrderRequest(
                    side: BriveTra.Core.Enums.EnSideType.Sell,
                    amount: _currentVolume,
                    symbolId: _currentSymbolId,
                    comment: "");

                var response = await client.Trading.OpenMarketOrderAsync(request);

                if (!GARVARIA.UI.Services.MarketOrderResponseGuard.IsAccepted(response, "Sell Market", out _, volume: _currentVolume))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                GARVARIA.UI.Services.ToastService.Instance.ShowError($"Sell Market failed: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Execute Buy Limit At Price command - Place Buy Limit order at specific price
        /// </summary>
        private async Task ExecuteBuyLimitAtPriceAsync()
        {
            // Auto-retry if token expired
            await ExecutePendingOrderWithAutoRetryAsync(BriveTra.Core.Enums.EnPendingType.BuyLimit, "BUY LIMIT", _rightClickPrice);
        }

        /// <summary>
        /// Execute Sell Limit At Price command - Place Sell Limit order at specific price
        /// </summary>
        private async Task ExecuteSellLimitAtPriceAsync()
        {
            // Auto-retry if token expired
            await ExecutePendingOrderWithAutoRetryAsync(BriveTra.Core.Enums.EnPendingType.SellLimit, "SELL LIMIT", _rightClickPrice);
        }

        /// <summary>
        /// Places a Buy Stop at the right-clicked price, with the same checks and retry as the
        /// limit orders.
        /// </summary>
        private async Task ExecuteBuyStopAtPriceAsync()
        {
            await ExecutePendingOrderWithAutoRetryAsync(BriveTra.Core.Enums.EnPendingType.BuyStop, "BUY STOP", _rightClickPrice);
        }

        /// <summary>
        /// Places a Sell Stop at the right-clicked price, with the same checks and retry as the
        /// limit orders.
        /// </summary>
        private async Task ExecuteSellStopAtPriceAsync()
        {
            await ExecutePendingOrderWithAutoRetryAsync(BriveTra.Core.Enums.EnPendingType.SellStop, "SELL STOP", _rightClickPrice);
        }

        /// <summary>
        /// Execute Alert command - Open Create Alert window
        /// </summary>
        private async Task ExecuteAlertAsync()
        {
            // Validate symbol name first
            if (string.IsNullOrEmpty(_currentSymbolName))
            {
                return;
            }

            // Validate symbol is valid
            if (!_currentSymbolId.IsValid)
            {
                return;
            }

            try
            {
                var dialog = new GARVARIA.UI.Views.CreateAlertDialog();
                var viewModel = new CreateAlertDialogViewModel(dialog);
                dialog.DataContext = viewModel;

                // The dialog needs an owner window; without a classic desktop lifetime it is
                // created but never shown.
                var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                if (mainWindow != null)
                {
                    await dialog.ShowDialog(mainWindow);
                }
            }
            catch (Exception)
            {
            }
        }

        private void ExecuteIndicatorList()
        {
        }

        private void ExecuteObjectList()
        {
        }

        /// <summary>
        /// Execute pending order with auto-retry if token expired
        /// </summary>
        private async Task ExecutePendingOrderWithAutoRetryAsync(
            BriveTra.Core.Enums.EnPendingType orderType,
            string orderName,
            double price)
        {

            // Volume is read before any await, so a later refresh cannot change the size between
            // the checks and the request.
            double volume = (_isQuickTradePanelVisible && _currentVolume > 0) ? _currentVolume : 0.1; // Fallback to 0.1 (mini-lot) when panel hidden

            if (!_currentSymbolId.IsValid)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            // The price is the one captured at the last refresh; 0 means no click price was
            // recorded.
            if (price <= 0)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            var authService = GARVARIA.Infrastructure.Services.AuthenticationService.Instance;
            if (!authService.IsAuthenticated || authService.CurrentClient == null)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            var client = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client;
            if (client == null)
            {
                try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { }
                return;
            }

            if (await GARVARIA.UI.Services.MarketClosedGuard.IsBlockedAsync(
                    _currentSymbolId, _currentBidPrice, _currentAskPrice,
                    orderName, symbolNameHint: _currentSymbolName))
            {
                return;
            }

            try
            {
                var response = await client.Trading.CreatePendingOrderAsync(
                    symbolId: _currentSymbolId,
                    type: orderType,
                    amount: volume,
                    price: price,
                    comment: $"{orderName} from Chart Context Menu");

                // Check if error is due to token expiration
                if (!response.Success && response.Message != null)
                {
                    // Expiry is detected by substring match on the server message, so different
                    // wording is treated as a normal failure and not retried.
                    if (response.Message.Contains("Authentication failed") ||
                        response.Message.Contains("token expired") ||
                        response.Message.Contains("Invalid credentials"))
                    {
                        // Token expired - Auto refresh and retry
                        if (await PerformSilentTokenRefreshAsync())
                        {
                            // Get fresh client after re-login
                            client = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client;
                            if (client != null)
                            {
                                // Retry order with new token
                                response = await client.Trading.CreatePendingOrderAsync(
                                    symbolId: _currentSymbolId,
                                    type: orderType,
                                    amount: volume,
                                    price: price,
                                    comment: $"{orderName} from Chart Context Menu (Retried)");
                            }
                            else
                            {
                                // When the session cannot be renewed, nothing further is reported
                                // for the failed order.
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                // Final response - Success or failure after retry
                if (response.Success && response.Data != null)
                {
                    // Refresh TradePanelWindow immediately to show new pending order line
                    GARVARIA.UI.Services.PositionLineService.Instance.RequestTradePanelRefresh();
                }
                else
                {
                    GARVARIA.UI.Services.ToastService.Instance.ShowError(response.Message ?? "No response from trading server.", $"{orderName} Rejected");
                }
            }
            catch (Exception ex)
            {
                GARVARIA.UI.Services.ToastService.Instance.ShowError($"{orderName} failed: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Perform silent token refresh (background login without UI)
        /// </summary>
        private async Task<bool> PerformSilentTokenRefreshAsync()
        {
            try
            {
                var clientService = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance;
                var currentClient = clientService.Client;

                if (currentClient == null)
                {
                    return false;
                }

                // Get saved credentials from AuthenticationService
                var (username, password) = GARVARIA.Infrastructure.Services.AuthenticationService.Instance.GetCredentials();
                var selectedServer = GARVARIA.Infrastructure.Services.AuthenticationService.Instance.SelectedServer;

                // All three saved values are required; any one empty means no re-login is
                // attempted.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(selectedServer))
                {
                    return false;
                }

                // Logout current session first if authenticated
                if (currentClient.IsAuthenticated)
                {
                    // Logout runs only on a session that still reports itself as authenticated,
                    // and it must finish before the new login.
                    await currentClient.LogoutAsync();
                }

                // Small delay for clean logout
                await Task.Delay(500);

                // Fresh login to get new token
                var loginResponse = await clientService.LoginAsync(username, password, selectedServer);

                // Update AuthenticationService with new token
                GARVARIA.Infrastructure.Services.AuthenticationService.Instance.UpdateToken(loginResponse);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
