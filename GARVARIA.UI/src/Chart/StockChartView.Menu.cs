/*
 * Builds and answers the chart's right-click menus. OnChartMenuRequested creates
 * ChartContextMenuViewModel on first use and wires in three callbacks. On each open it refreshes
 * the entries with the clicked price and the symbol's data, copies the chart's toggles into the
 * check marks, and turns the entries into MenuItems through BuildItems. A click on a leaf entry
 * runs its command and then OnMenuItem, which handles timeframes, zoom, toggles, dialogs and
 * themes. OnMenuCommand handles the commands the view model hands back. Lines of positions and
 * pending orders get a separate menu built from the trade panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using GARVARIA.UI.StockModels;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow.Chart;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Chart;

/// <summary>
/// The chart's context menu (ChartContextMenuViewModel): trading at the clicked price, timeframes,
/// chart types, zoom, templates, properties, screenshot.
/// </summary>
public partial class StockChartView
{
    /// <summary>
    /// Volume passed to the menu view model for its trading entries.
    /// </summary>
    private const double DefaultMenuVolume = 0.01;
    /// <summary>
    /// Created on the first right click and reused for later ones.
    /// </summary>
    private ChartContextMenuViewModel? _menuViewModel;
    /// <summary>
    /// One menu instance, reused; its ItemsSource is replaced on every open.
    /// </summary>
    private readonly ContextMenu _chartMenu = new();

    /// <summary>A right click on the chart (not on a drawing or a trading line) opens the menu at the pointer.</summary>
    private void OnChartMenuRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Handled means a drawing or trading line already took the click; without a position on
        // the chart there is nothing to price.
        if (e.Handled || !e.TryGetPosition(StockChart, out var position))
            return;
        if (_menuViewModel == null)
        {
            var dataService = App.Services?.GetService<GARVARIA.Infrastructure.Services.ChartDataService>();
            // The view model comes from the service container, or otherwise is built from
            // ChartDataService; if neither is available, no menu opens, and the next click tries
            // again because _menuViewModel stays null.
            var chartViewModel = App.Services?.GetService<ChartViewModel>()
                                 ?? (dataService != null ? new ChartViewModel(dataService) : null);
            if (chartViewModel == null)
                return;
            _menuViewModel = new ChartContextMenuViewModel(chartViewModel)
            {
                OnMenuCommandRequested = OnMenuCommand,
                OnMenuItemRequested = OnMenuItem,
                OnScreenshotRequested = SaveScreenshotAsync
            };
        }
        var vm = ViewModel;
        // PixelToCoordinates(position).Y turns the clicked height into the price that the trading
        // entries use.
        _menuViewModel.RefreshMenuItems(DefaultMenuVolume, vm.CurrentPeriod, false, vm.LastAsk, vm.SymbolId,
            vm.LastPrice, vm.Symbol, StockChart.PixelToCoordinates(position).Y, null, vm.SymbolDigits);
        // The check marks show this chart's state as the menu opens.
        foreach (var (command, state) in new[]
                 {
                     ("Grid", StockChart.ShowGrid), ("StickyCandle", StockChart.IsAutoScrollEnabled),
                     ("StickyTick", StockChart.IsChartShiftEnabled), ("Volumes", HasVolumes),
                     ("TickVolumes", StockChart.ShowTickVolumes), ("TradeLevels", StockChart.ShowPositionLines),
                     ("TradeHistory", StockChart.ShowTradeHistory), ("QuickTradePanel", false)
                 })
        {
            // Entries missing from the menu are skipped; QuickTradePanel is always shown
            // unchecked.
            if (_menuViewModel.MenuItems.FirstOrDefault(m => m.CommandName == command) is { } menuItem)
                menuItem.IsChecked = state;
        }
        // Controls are rebuilt on every open, so they reflect the entries just refreshed.
        _chartMenu.ItemsSource = BuildItems(_menuViewModel.MenuItems);
        _chartMenu.PlacementTarget = StockChart;
        _chartMenu.Placement = Avalonia.Controls.PlacementMode.Pointer;
        _chartMenu.Open(StockChart);
        e.Handled = true;
    }

    /// <summary>
    /// Recursive: separators become Separator controls, entries with children get a submenu and no
    /// click handler, and leaf entries get one.
    /// </summary>
    private List<Control> BuildItems(IEnumerable<ChartMenuItemViewModel> items)
    {
        var controls = new List<Control>();
        foreach (var item in items)
        {
            if (item.IsSeparator)
            {
                controls.Add(new Separator());
                continue;
            }
            var menuItem = new MenuItem
            {
                // Shortcut holds either a key or the price the entry trades at; both are shown as text.
                Header = string.IsNullOrEmpty(item.Shortcut) ? item.Title : $"{item.Title}    {item.Shortcut}",
                IsEnabled = item.IsEnabled,
                ToggleType = item.IsCheckable ? MenuItemToggleType.CheckBox : MenuItemToggleType.None,
                IsChecked = item.IsChecked
            };
            // An entry marked HasChildren but with an empty Children list is treated as a leaf.
            if (item.HasChildren && item.Children.Count > 0)
            {
                menuItem.ItemsSource = BuildItems(item.Children);
            }
            else
            {
                // The item's own command runs first, then the host callback; either may be null
                // and is then skipped.
                menuItem.Click += (_, _) =>
                {
                    item.ItemCommand?.Execute(null);
                    _menuViewModel?.OnMenuItemRequested?.Invoke(item);
                };
            }
            controls.Add(menuItem);
        }
        return controls;
    }

    /// <summary>Whether the chart shows its Volumes pane.</summary>
    private bool HasVolumes => StockChart.GetIndicatorSnapshot().Any(snap => snap.Name == "Volume");

    private readonly ContextMenu _positionMenu = new();
    /// <summary>
    /// Created on the first Modify or Delete click and reused after that.
    /// </summary>
    private TradePanelContextMenuViewModel? _tradePanelMenu;

    /// <summary>
    /// A right click on a position's or pending order's line: the trade panel's own Close and
    /// Modify for that ticket.
    /// </summary>
    private void OnPositionLineRightClicked(object? sender, PositionLineRightClickedEventArgs e)
    {
        var tradePanel = App.Services?.GetService<TradePanelViewModel>();
        // Without a trade panel there is no menu at all.
        if (tradePanel == null)
            return;
        var items = new List<Control>();
        // The ticket is looked up in the trade panel's current lists; if it is not found, the list
        // stays empty and the check below opens no menu.
        if (!e.IsPendingOrder && tradePanel.Positions.FirstOrDefault(p => p.Ticket.Value == e.Ticket) is { } position)
        {
            var close = new MenuItem { Header = $"Close Position #{e.Ticket}" };
            close.Click += async (_, _) => await tradePanel.DeletePositionAsync(position);
            var modify = new MenuItem { Header = "Modify Position" };
            modify.Click += (_, _) => GARVARIA.UI.Services.TradingWindowManager.Instance.ShowModifyPositionWindow(position);
            items.Add(close);
            items.Add(modify);
        }
        else if (e.IsPendingOrder && tradePanel.PendingOrders.FirstOrDefault(o => o.Ticket.Value == e.Ticket) is { } order)
        {
            var modify = new MenuItem { Header = $"Modify or Delete Order #{e.Ticket}" };
            modify.Click += (_, _) => (_tradePanelMenu ??= new TradePanelContextMenuViewModel(tradePanel)).ExecuteCommand("ModifyOrDelete", order);
            items.Add(modify);
        }
        if (items.Count == 0)
            return;
        _positionMenu.ItemsSource = items;
        _positionMenu.PlacementTarget = StockChart;
        _positionMenu.Placement = Avalonia.Controls.PlacementMode.Pointer;
        _positionMenu.Open(StockChart);
    }

    /// <summary>The menu entries ChartContextMenuViewModel hands to its host.</summary>
    private void OnMenuCommand(string command)
    {
        // Commands not listed here are ignored.
        switch (command)
        {
            case "Properties":
                OpenChartOptions();
                break;
            case "Grid":
                // The Grid check mark follows on the next open, since it is read from ShowGrid.
                StockChart.ShowGrid = !StockChart.ShowGrid;
                break;
            case "PrintChart":
                Views.ToolsMenu.MainMenuView.PrintChart(StockChart);
                break;
            case "SaveAsDefaultTemplate":
                // Saves the whole current workspace under the template name "Default".
                new GARVARIA.Application.Services.WorkspaceTemplateService().SaveCurrentAsTemplate("Default", GARVARIA.UI.Services.WorkspaceTemplateCollector.CollectCurrentWorkspace());
                break;
        }
    }

    /// <summary>
    /// Trade History on: the closed trades of this chart's symbol from the account history are
    /// marked on the chart; off: the marks are cleared.
    /// </summary>
    private async Task ToggleTradeHistoryAsync()
    {
        // ShowTradeHistory being on means this click turns the history off.
        if (StockChart.ShowTradeHistory)
        {
            StockChart.ClearTradeHistory();
            return;
        }
        var client = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client;
        // The loaded candles are needed to know where the history should start.
        if (client == null || StockChart.Candles is not { Count: > 0 } candles)
            return;
        // Candle times are Unix milliseconds; history runs from the first loaded candle to one
        // minute past now.
        var from = DateTimeOffset.FromUnixTimeMilliseconds(candles[0].Time).UtcDateTime;
        var history = await client.Account.GetAccountHistory(from, DateTime.UtcNow.AddMinutes(1));
        // Only Close records whose symbol name matches case-insensitively are used. A negative
        // candle index is clamped to 0, the first candle. A missing OpenTime uses the close time,
        // so both marks fall on the same candle, and missing prices or profit become 0.
        StockChart.SetTradeHistory(history
            .Where(h => h.Type == BriveTra.Core.Enums.EnHistoryType.Close && string.Equals(h.SymbolName, ViewModel.Symbol, StringComparison.OrdinalIgnoreCase))
            .Select(h => new Models.TradeHistoryItem
            {
                OpenCandleIndex = Math.Max(0, StockChart.FindCandleIndexByTime(h.OpenTime ?? h.DateTime)),
                CloseCandleIndex = Math.Max(0, StockChart.FindCandleIndexByTime(h.DateTime)),
                OpenPrice = h.OpenPrice ?? 0,
                ClosePrice = h.ClosePrice ?? 0,
                IsBuy = h.Side == BriveTra.Core.Enums.EnSideType.Buy,
                SymbolName = ViewModel.Symbol,
                Amount = h.Amount,
                ProfitLoss = h.ProfitLoss ?? 0,
                PositionTicket = new BriveTra.Core.Models.ValueObject.TicketId(h.OpenTicket ?? h.Ticket)
            }).ToList());
    }

    /// <summary>Entries the menu view model leaves to the chart it belongs to.</summary>
    private void OnMenuItem(ChartMenuItemViewModel item)
    {
        // A null command becomes empty, matches no case, and still repaints.
        var command = item.CommandName ?? string.Empty;
        // For example, "Timeframe_60" parses to 60, and that period's toolbar action is sent only
        // after this chart is registered as active; this path returns before the repaint.
        if (command.StartsWith("Timeframe_", StringComparison.Ordinal) &&
            int.TryParse(command["Timeframe_".Length..], out var period))
        {
            _bridge.RegisterActiveChart(this);
            _bridge.SendToolbarAction(TimeframeRegistry.GetAction(period));
            return;
        }
        switch (command)
        {
            case "ZoomIn": StockChart.StepZoomIn(); break;
            case "ZoomOut": StockChart.StepZoomOut(); break;
            case "TradeLevels": StockChart.ToggleTradeLevels(); break;
            case "TickVolumes": StockChart.ToggleTickVolumes(); break;
            case "Volumes":
                // Volume is toggled by whether the pane is present now.
                if (HasVolumes) StockChart.RemoveIndicator("Volume");
                else StockChart.AddVolume();
                break;
            // Not awaited; the menu handler returns at once.
            case "TradeHistory": _ = ToggleTradeHistoryAsync(); break;
            case "QuickTradePanel": Views.ToolsMenu.MainMenuView.ShowOneClickTrading(ViewModel.Symbol); break;
            case "ObjectList":
                if (TopLevel.GetTopLevel(this) is Window objectsOwner)
                    new ObjectListWindow(StockChart, () => _drawingAutoSaver?.RequestSave()).ShowDialog(objectsOwner);
                break;
            case "DeleteIndicatorsWindow": StockChart.ClearOscillators(); break;
            case "IndicatorList":
                if (TopLevel.GetTopLevel(this) is Window owner)
                    new IndicatorListWindow(StockChart).ShowDialog(owner);
                break;
            // The theme is changed on the view model first and then copied to the chart.
            case "Template_Dark": ViewModel.SetDarkTheme(); StockChart.ChartTheme = ViewModel.Theme; break;
            case "Template_Light": ViewModel.SetLightTheme(); StockChart.ChartTheme = ViewModel.Theme; break;
            case "Template_Default": ViewModel.Theme = Models.ChartTheme.Classic; StockChart.ChartTheme = ViewModel.Theme; break;
        }
        // Repaint after any entry except a timeframe change.
        StockChart.InvalidateVisual();
    }

    /// <summary>Opens the chart's Properties window; OK applies the options to this chart.</summary>
    private void OpenChartOptions()
    {
        // The dialog starts from the chart's current settings.
        var options = new ChartOptionsViewModel();
        options.LoadFromChart(StockChart, ViewModel);
        var window = new ChartOptionsWindow { DataContext = options };
        window.Closed += (_, _) =>
        {
            // Closing without confirming leaves the chart unchanged.
            if (!options.DialogResult)
                return;
            options.ApplyToChart(StockChart, ViewModel);
            // Kept in the chart's saved state, so the chart opens with them again.
            var saved = Services.ChartUserStateService.Instance.Get(ViewModel.Symbol) ?? StockChart.CaptureUserState() ?? new Services.ChartUserState();
            saved.Options = options.ToState();
            // Saved per symbol, through the debounced save.
            Services.ChartUserStateService.Instance.SaveDebounced(ViewModel.Symbol, saved);
        };
        // Modal when a parent window exists, otherwise a plain window.
        if (TopLevel.GetTopLevel(this) is Window owner)
            window.ShowDialog(owner);
        else
            window.Show();
    }

    /// <summary>Saves the chart as a PNG picture where the user picks.</summary>
    private async Task SaveScreenshotAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null)
            return;
        // The suggested file name joins the symbol and the timeframe label.
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save chart as picture",
            SuggestedFileName = $"{ViewModel.Symbol}_{TimeframeRegistry.GetLabel(ViewModel.CurrentPeriod)}.png",
            DefaultExtension = "png",
            FileTypeChoices = new[] { new FilePickerFileType("PNG image") { Patterns = new[] { "*.png" } } }
        });
        // A cancelled picker returns null and nothing is written.
        if (file == null)
            return;
        // The stream is disposed after the bitmap has been written to it.
        await using var stream = await file.OpenWriteAsync();
        RenderPicture().Save(stream);
    }

    /// <summary>The chart as it is on screen, as a bitmap.</summary>
    public RenderTargetBitmap RenderPicture()
    {
        // Bounds are cut to whole pixels with a floor of 1, so 800.7 × 0 becomes 800 × 1 and a
        // zero-sized chart still gives a bitmap.
        var size = new PixelSize(Math.Max(1, (int)StockChart.Bounds.Width), Math.Max(1, (int)StockChart.Bounds.Height));
        var bitmap = new RenderTargetBitmap(size);
        bitmap.Render(StockChart);
        return bitmap;
    }
}
