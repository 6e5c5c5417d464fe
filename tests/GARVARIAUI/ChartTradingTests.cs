/*
 * Runs the trading chart against a local server from TradingServer.StandIn.Create, logged in
 * through the same login path the program uses. Each test gets a fresh server and login from
 * InitializeAsync, and DisposeAsync logs out, clears the symbol cache and stops the server. Most
 * tests attach an MdiHost to MdiChartService, open an EURUSD chart, wait for candles, then drive
 * ticks, mouse clicks, menu items or order calls. They check the result on the chart, the trade
 * panel or the server. Private menus and lists of StockChartView and StockChart are read by
 * reflection, so their field names must stay in step with those classes.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.Branding;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests.GARVARIAUI;

[Collection("GARVARIAUI")]
public class ChartTradingTests : IAsyncLifetime
{
    /// <summary>
    /// The symbol id sent with "EURUSD" in every chart and order call of these tests.
    /// </summary>
    private static readonly SymbolId EurUsd = new(1);
    private WebApplication _server = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so the real address is only known
        // from _server.Urls after StartAsync.
        _server = TradingServer.StandIn.Create("http://127.0.0.1:0");
        await _server.StartAsync();
        // The API base URL has to point at this server before the login below, or the client would
        // sign in elsewhere.
        Brand.SetRuntimeOverride("ApiBaseUrl", _server.Urls.First());
        await LoginWindowModel.LoginToServerAsync("5002", "Trader#1", "Stand-in", false);
    }

    public async Task DisposeAsync()
    {
        // A failing client logout is swallowed so the local logout, cache clearing and server
        // shutdown still run.
        try { await BriveTraClientService.Instance.LogoutAsync(); } catch { }
        AuthenticationService.Instance.Logout();
        // Clearing the symbol cache keeps one test's symbols from reaching the next test's login.
        GARVARIA.UI.App.Services?.GetService<SymbolCacheService>()?.Clear();
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    private static async Task WaitUntilAsync(Func<bool> condition, string what)
    {
        // Polls up to 200 times at 50 ms, so about 10 seconds. The condition is read once more in
        // the assert, so success on the last poll still passes.
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition(), "timed out waiting for " + what);
    }

    [AvaloniaFact]
    public async Task Opened_chart_shows_server_candles_and_follows_ticks()
    {
        var host = new MdiHost();
        new Window { Width = 1000, Height = 700, Content = host }.Show();
        // The host must be given to the service before OpenChartAsync, which places chart windows
        // in it.
        MdiChartService.Instance.Initialize(host);

        var window = await MdiChartService.Instance.OpenChartAsync("EURUSD", EurUsd);
        var view = Assert.IsType<StockChartView>(window!.Content);
        Assert.Same(window, MdiChartService.Instance.GetActiveWindow());
        await WaitUntilAsync(() => view.StockChart.Candles!.Count > 0, "candles from the server");

        // The bid sits 0.0003 above the last close, so a last close equal to it can only come from
        // the dispatched tick.
        double bid = view.StockChart.Candles![^1].Close + 0.0003;
        ChartViewModelRegistry.Instance.DispatchTick("EURUSD", bid, bid + 0.0002, 5, DateTime.UtcNow);
        await WaitUntilAsync(() => view.StockChart.Candles![^1].Close == bid, "the tick on the last candle");
        // The ask passed with the tick was bid + 0.0002 and must show as the chart's ask price.
        Assert.Equal(bid + 0.0002, view.StockChart.AskPrice);

        window.Close();
        // Closing the chart window has to unregister it, so the registry no longer holds a chart
        // for EURUSD.
        Assert.False(ChartViewModelRegistry.Instance.HasRegisteredCharts("EURUSD"));
    }

    [AvaloniaFact]
    public async Task Right_click_on_a_position_line_closes_it_through_the_trade_panel()
    {
        var host = new MdiHost();
        var window = new Window { Width = 1000, Height = 700, Content = host };
        window.Show();
        MdiChartService.Instance.Initialize(host);
        var view = Assert.IsType<StockChartView>((await MdiChartService.Instance.OpenChartAsync("EURUSD", EurUsd))!.Content);
        await WaitUntilAsync(() => view.StockChart.Candles!.Count > 0, "candles from the server");

        // The order is opened straight through the client, not the UI, so the trade panel only
        // learns of it by loading its data.
        var trading = BriveTraClientService.Instance.Client!.Trading;
        var opened = await trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 1, EurUsd));
        var ticket = opened.Data!.Id;
        var panel = GARVARIA.UI.App.Services!.GetService(typeof(TradePanelViewModel)) as TradePanelViewModel;
        await panel!.LoadInitialDataAsync();
        await WaitUntilAsync(() => panel.Positions.Any(p => p.Ticket == ticket), "the position in the trade panel");
        // The panel's positions are handed to the line service and announced, and RunJobs drains
        // the UI queue so the line exists before the click.
        PositionLineService.Instance.Positions = panel.Positions;
        PositionLineService.Instance.NotifyPositionsUpdated();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        // The click point is the middle of the visible time range at the position's open price,
        // taken from chart coordinates to pixels and then to window coordinates, so the
        // right-click hits the entry line.
        var (start, end) = view.StockChart.GetVisibleXRange();
        var at = view.StockChart.TranslatePoint(view.StockChart.CoordinatesToPixel(new ChartCoordinates((start + end) / 2, opened.Data.OpenPrice!.Value)), window)!.Value;
        window.MouseDown(at, Avalonia.Input.MouseButton.Right);
        window.MouseUp(at, Avalonia.Input.MouseButton.Right);
        // The position menu is a private field, and its first item's header carries the ticket of
        // the line that was hit.
        var menu = (ContextMenu)typeof(StockChartView).GetField("_positionMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(view)!;
        var close = ((IEnumerable<Control>)menu.ItemsSource!).OfType<MenuItem>().First();
        Assert.Equal($"Close Position #{ticket.Value}", close.Header);
        // Raising Click runs the item's handler as a mouse click would, and the wait below passes
        // once the panel drops the ticket.
        close.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        await WaitUntilAsync(() => !panel.Positions.Any(p => p.Ticket == ticket), "the position closed");
        menu.Close();
        MdiChartService.Instance.GetActiveWindow()!.Close();
    }

    [AvaloniaFact]
    public async Task Trade_history_item_marks_the_symbols_closed_trades()
    {
        var trading = BriveTraClientService.Instance.Client!.Trading;
        var opened = await trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Sell, 1, EurUsd));
        // A sell is opened and closed before the chart opens, so the account history already holds
        // a closed sell for EURUSD.
        Assert.True(await PositionLineTrading.CloseAsync(opened.Data!.Id.Value));
        var host = new MdiHost();
        var window = new Window { Width = 1000, Height = 700, Content = host };
        window.Show();
        MdiChartService.Instance.Initialize(host);
        var view = Assert.IsType<StockChartView>((await MdiChartService.Instance.OpenChartAsync("EURUSD", EurUsd))!.Content);
        await WaitUntilAsync(() => view.StockChart.Candles!.Count > 0, "candles from the server");

        // Any point inside the chart away from position lines opens the chart menu. (200, 100) is
        // in chart pixels, turned into window coordinates.
        var at = view.StockChart.TranslatePoint(new Point(200, 100), window)!.Value;
        window.MouseDown(at, Avalonia.Input.MouseButton.Right);
        window.MouseUp(at, Avalonia.Input.MouseButton.Right);
        var menu = (ContextMenu)typeof(StockChartView).GetField("_chartMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(view)!;
        // The menu is closed before the item's click is raised, and the item is still found
        // through the menu's ItemsSource.
        menu.Close();
        ((IEnumerable<Control>)menu.ItemsSource!).OfType<MenuItem>().First(m => Equals(m.Header, "Trade History"))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // The private list of history marks is read once and then polled. A mark with this ticket
        // and IsBuy false is the closed sell.
        var items = (List<TradeHistoryItem>)typeof(StockChart).GetField("_tradeHistoryItems", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(view.StockChart)!;
        await WaitUntilAsync(() => items.Any(i => i.PositionTicket == opened.Data.Id && !i.IsBuy), "the closed trade's marks");
        Assert.True(view.StockChart.ShowTradeHistory);
        MdiChartService.Instance.GetActiveWindow()!.Close();
    }

    [AvaloniaFact]
    public async Task Chart_menu_trade_item_follows_the_latest_ask_move()
    {
        // The menu view model is built without any window, over the container's ChartDataService.
        var menu = new ChartContextMenuViewModel(new ChartViewModel(GARVARIA.UI.App.Services!.GetRequiredService<ChartDataService>()));
        // Each pass changes only the ask. After the rise to 1.1002 the limit item is BuyLimit, and
        // after the fall to 1.1001 it is SellLimit again.
        foreach (var (ask, expected) in new[] { (1.1000, "SellLimit"), (1.1002, "BuyLimit"), (1.1001, "SellLimit") })
        {
            menu.RefreshMenuItems(0, 1, false, ask, EurUsd, ask - 0.0001, "EURUSD");
            Assert.Equal(expected, menu.MenuItems.Single(m => m.CommandName is "SellLimit" or "BuyLimit").CommandName);
        }

        // A Buy Limit at the clicked price sent while the connection is down tells the user it failed.
        menu.RefreshMenuItems(0, 1, false, 1.1001, EurUsd, 1.1000, "EURUSD", rightClickPrice: 1.0950);
        // An already cancelled token makes StopAsync stop the server without a graceful wait, so
        // the order sent next cannot reach it.
        await _server.StopAsync(new CancellationToken(true));
        menu.ExecuteCommand("BuyLimitAtPrice");
        // The rejection arrives as a toast from the service's asynchronous order path, so it is
        // awaited rather than checked at once.
        await WaitUntilAsync(() => ToastService.Instance.Last?.Title == "BUY LIMIT Rejected", "the failed order's message");
        Assert.Equal(Avalonia.Controls.Notifications.NotificationType.Error, ToastService.Instance.Last!.Value.Type);
    }

    [AvaloniaFact]
    public async Task Alert_created_while_the_chart_is_open_shows_its_line_moves_to_a_rounded_price_and_leaves_when_deleted()
    {
        ManagerEventBus.Instance.StartAutoTracking(); // as the program's start does, with the Alerts list
        var alertsList = GARVARIA.UI.App.Services!.GetRequiredService<AlertsViewModel>();
        var host = new MdiHost();
        new Window { Width = 1000, Height = 700, Content = host }.Show();
        MdiChartService.Instance.Initialize(host);
        var view = Assert.IsType<StockChartView>((await MdiChartService.Instance.OpenChartAsync("EURUSD", EurUsd))!.Content);
        await WaitUntilAsync(() => view.StockChart.Candles!.Count > 0, "candles from the server");
        await Task.Delay(300);

        var notifications = BriveTraClientService.Instance.Client!.Notifications;
        var alert = (await notifications.CreateAlertAsync(new BriveTra.Core.Models.Notifications.Alerts.NewAlertRequest
        {
            AccountId = BriveTra.Infrastructure.Session.SessionContextManager.Instance.AccountId, SymbolId = EurUsd,
            Condition = EnAlertConditions.BidGreater, Type = EnAlertType.SoundAlertType, Value = 1.5
        })).Data!;
        // The alert is created through the notifications client only, so its line can appear on
        // the open chart only through the program's own event path.
        await WaitUntilAsync(() => view.StockChart.DrawingManager.Drawings.OfType<GARVARIA.UI.Chart.Drawing.AlertLine>().Any(l => l.AlertId == alert.Id), "the new alert's line");

        // Market Watch rows send ticks with the digits of the program's symbol cache, which the
        // program's start loads at each login; the headless app has no desktop start to do it.
        await GARVARIA.UI.App.Services!.GetRequiredService<SymbolCacheService>().LoadSymbolsAsync(force: true);
        // The drag handler rounds to the chart's digits, so the test waits until the chart knows
        // EURUSD's 5 digits.
        await WaitUntilAsync(() => view.ViewModel.SymbolDigits == 5, "EURUSD's digits on the chart");
        // The private drag-completed handler is called with a raw price. With 5 digits,
        // 1.0856886926829268 rounds to 1.08569.
        typeof(StockChartView).GetMethod("OnAlertLineDragCompleted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(view, new object[] { alert.Id, 1.0856886926829268 });
        // The saved value is polled from the server up to 100 times at 50 ms, because the update
        // is sent without being awaited here.
        double saved = 0;
        for (int i = 0; i < 100 && saved != 1.08569; i++)
        {
            await Task.Delay(50);
            saved = (await notifications.GetAllAlertsAsync()).Data!.Single(a => a.Id == alert.Id).Value;
        }
        Assert.Equal(1.08569, saved);

        // Deleted from the Alerts list, the alert leaves the chart.
        await WaitUntilAsync(() => alertsList.Alerts.Any(a => a.Id == alert.Id), "the alert in the Alerts list");
        // The Alerts list must hold the alert before it can delete it, and the chart line is
        // expected to go without any chart action.
        Assert.True(await alertsList.DeleteAsync(alertsList.Alerts.First(a => a.Id == alert.Id)));
        await WaitUntilAsync(() => view.StockChart.DrawingManager.Drawings.OfType<GARVARIA.UI.Chart.Drawing.AlertLine>().All(l => l.AlertId != alert.Id), "the deleted alert's line gone");
        MdiChartService.Instance.GetActiveWindow()!.Close();
    }

    /// <summary>
    /// A plain Fact with no window: the drag results go through PositionLineTrading directly to the
    /// server.
    /// </summary>
    [Fact]
    public async Task Dragging_position_lines_sets_the_stops_on_the_server()
    {
        var trading = BriveTraClientService.Instance.Client!.Trading;
        var opened = await trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 1, EurUsd));
        Assert.True(opened.Success, opened.Message);
        var ticket = opened.Data!.Id;
        // A missing open price falls back to 0, and every expected price below is an offset from
        // this entry.
        double entry = opened.Data.OpenPrice ?? 0;

        // Entry line dragged up on a buy: a take profit is created there.
        Assert.True(await PositionLineTrading.ApplyDragAsync(new PositionLineDragCompletedEventArgs
        {
            Ticket = ticket.Value, LineType = PositionOverlayLineType.EntryPrice, IsBuy = true,
            OriginalPrice = entry, NewPrice = entry + 0.0100,
            IsCreatingNewLine = true, CreatedLineType = PositionOverlayLineType.TakeProfit
        }));
        // Then a stop loss line dragged to a new price keeps that take profit.
        Assert.True(await PositionLineTrading.ApplyDragAsync(new PositionLineDragCompletedEventArgs
        {
            Ticket = ticket.Value, LineType = PositionOverlayLineType.StopLoss, IsBuy = true,
            OriginalPrice = entry - 0.0050, NewPrice = entry - 0.0080
        }));

        // One stops order must exist for the position. The take profit from the first drag, entry
        // + 0.0100, survives the stop-loss drag to entry − 0.0080, compared to 5 decimals.
        var order = Assert.Single((await trading.GetAllSLTPOrdersAsync()).Data!, o => o.PositionId == ticket);
        Assert.Equal(entry + 0.0100, order.TakeProfit!.Value, 5);
        Assert.Equal(entry - 0.0080, order.StopLoss!.Value, 5);

        // The position is closed before the pending order is placed, so the pending check sees
        // only its own order.
        Assert.True(await PositionLineTrading.CloseAsync(ticket.Value));

        // A pending order's price line dragged lower moves the order there.
        var pending = await trading.CreatePendingOrderAsync(EurUsd, EnPendingType.BuyLimit, 1, entry - 0.0100);
        Assert.True(pending.Success, pending.Message);
        Assert.True(await PositionLineTrading.ApplyPendingDragAsync(new PositionLineDragCompletedEventArgs
        {
            Ticket = pending.Data!.Id.Value, LineType = PositionOverlayLineType.EntryPrice, IsBuy = true, IsPendingOrder = true,
            OriginalPrice = entry - 0.0100, NewPrice = entry - 0.0150
        }, pending.Data));
        var moved = Assert.Single((await trading.GetAllPendingOrdersAsync()).Data!, o => o.Id == pending.Data.Id);
        Assert.Equal(entry - 0.0150, moved.Price, 5);
    }

    [AvaloniaFact]
    public async Task Close_all_takes_the_closed_positions_lines_off_the_chart()
    {
        var host = new MdiHost();
        new Window { Width = 1000, Height = 700, Content = host }.Show();
        MdiChartService.Instance.Initialize(host);
        var view = Assert.IsType<StockChartView>((await MdiChartService.Instance.OpenChartAsync("EURUSD", EurUsd))!.Content);
        await WaitUntilAsync(() => view.StockChart.Candles!.Count > 0, "candles from the server");
        var trading = BriveTraClientService.Instance.Client!.Trading;
        await trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 1, EurUsd));
        await trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 1, EurUsd));
        var panel = GARVARIA.UI.App.Services!.GetService(typeof(TradePanelViewModel)) as TradePanelViewModel;
        await panel!.LoadInitialDataAsync();
        await WaitUntilAsync(() => panel.Positions.Count == 2, "both positions in the trade panel");
        PositionLineService.Instance.Positions = panel.Positions;
        PositionLineService.Instance.NotifyPositionsUpdated();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The private list of position lines is read once. The later empty check on the same
        // reference shows that close-all clears this list rather than replacing it.
        var lines = (List<PositionOverlayLine>)typeof(StockChart).GetField("_positionLines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(view.StockChart)!;
        Assert.NotEmpty(lines);

        // Closing all positions through the panel removes the rows, and RunJobs lets the queued
        // chart update run before the lines are checked.
        await panel.CloseAllPositionsAsync();
        await WaitUntilAsync(() => panel.Positions.Count == 0, "the rows gone");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Empty(lines);
        MdiChartService.Instance.GetActiveWindow()!.Close();
    }
}
