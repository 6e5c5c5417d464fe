/*
 * Drives the trading screens' view models and Avalonia views against a server session from
 * StandInSession, then checks the rules under them through fixed numbers. Most tests start a fresh
 * session, await its login, and build a TradePanelViewModel with PanelAsync and a
 * NewTradeWindowViewModel with OrderWindowAsync, which waits for a live quote. The panel, history,
 * alert and mail lists change from pushed updates rather than from the awaited calls, so results
 * are polled with WaitUntil and server round trips are bounded by Limit. Shared singletons such as
 * the current culture, the journal log and a symbol's trade mode are swapped for a test and
 * restored afterwards. The rule tests call static helpers directly, or reach private methods by
 * reflection through Call.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using Tests.GARVARIAInfrastructure;
using Xunit;

namespace Tests.GARVARIAUI;

/// <summary>
/// The trade panel and the order window against the stand-in, through their view models as the
/// program joins them (login 5001 / Trader#1), then the rules they rest on.
/// </summary>
[Collection("GARVARIAUI")]
public class TradeTests
{
    /// <summary>Every server round trip of these tests ends within this, or the test fails.</summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    /// <summary>
    /// WaitAsync makes the await throw TimeoutException once Limit (30 s) passes, which fails the
    /// test. It stops only the wait, not the task it wraps.
    /// </summary>
    private static Task Bounded(Task task) => task.WaitAsync(Limit);

    /// <summary>
    /// Polls the condition every 50 ms and returns true on the first hit, so the default 15000 ms
    /// allows about 300 checks. Lambdas that assign a captured variable, such as "row = ...", rely
    /// on being evaluated again on every round.
    /// </summary>
    private static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 15000)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }
        // One last check after the deadline, so a condition that became true during the final
        // delay still counts.
        return condition();
    }

    /// <summary>
    /// Looks the id up again in the client's cached symbol list each time it is read. First throws
    /// if no EURUSD is cached, and Client must already be set by a login.
    /// </summary>
    private static SymbolId Eurusd => BriveTraClientService.Instance.Client!.MarketData.GetCachedSymbols().First(s => s.Name == "EURUSD").Id;

    /// <summary>An order window on EURUSD with live prices.</summary>
    private static async Task<NewTradeWindowViewModel> OrderWindowAsync(string symbol = "EURUSD")
    {
        // First throws InvalidOperationException if the symbol is not in the cache, which happens
        // before any window exists.
        var id = BriveTraClientService.Instance.Client!.MarketData.GetCachedSymbols().First(s => s.Name == symbol).Id;
        // Only the name and id are set here. The wait below then relies on the quote reaching the
        // view model on its own.
        var vm = new NewTradeWindowViewModel { SymbolName = symbol, SymbolId = id };
        // Requires the ask to be strictly above the bid, so a zero, missing or crossed quote fails
        // here rather than in a later price calculation.
        Assert.True(await WaitUntil(() => vm.BidPrice > 0 && vm.AskPrice > vm.BidPrice), "no live price in the order window");
        return vm;
    }

    private static async Task<TradePanelViewModel> PanelAsync()
    {
        var panel = new TradePanelViewModel();
        // InitializeAsync reports success as a bool. A false result or a timeout beyond Limit
        // fails the test before any trading starts.
        Assert.True(await panel.InitializeAsync().WaitAsync(Limit));
        return panel;
    }

    /// <summary>Buys 0.1 lot through the order window and waits for the panel to list it.</summary>
    private static async Task BuyAsync(NewTradeWindowViewModel order, TradePanelViewModel panel)
    {
        // The volume is set on the shared window before clicking, so a volume left over from an
        // earlier call is replaced.
        order.Volume = 0.1;
        Assert.True(await order.OnBuyButtonClickRequest().WaitAsync(Limit), order.StatusMessage);
        // Waits for exactly one row, so the panel must be empty beforehand. A second call on the
        // same panel would time out waiting for a count of 1.
        Assert.True(await WaitUntil(() => panel.Positions.Count == 1), "position not listed");
    }

    [AvaloniaFact]
    public async Task Market_buy_with_sl_tp_shows_in_the_panel_with_moving_profit_then_is_modified_partly_closed_and_closed()
    {
        // await using disposes the session when the test method ends, after the window and panel
        // cleanup at the bottom.
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        var order = await OrderWindowAsync().WaitAsync(Limit);

        // The ask is captured once, so every stop loss set later in this test is measured from the
        // opening ask and not from the quote at that moment.
        double ask = order.AskPrice;
        order.Volume = 0.2;
        // Stop and target sit 0.0100 on either side of the ask; with ask 1.10234 that gives SL
        // 1.09234 and TP 1.11234. Rounding to 5 places removes the binary noise left by the
        // subtraction.
        order.StopLoss = Math.Round(ask - 0.0100, 5);
        order.TakeProfit = Math.Round(ask + 0.0100, 5);
        Assert.True(await order.OnBuyButtonClickRequest().WaitAsync(Limit), order.StatusMessage);

        PositionViewModel? row = null;
        // The assignment inside the lambda keeps the first listed row for the asserts that follow.
        Assert.True(await WaitUntil(() => (row = panel.Positions.FirstOrDefault()) != null), "the position did not reach the panel");
        Assert.True(row!.IsBuy);
        // The row's Volume is a two-decimal string, so the 0.2 lots read as "0.20".
        Assert.Equal("0.20", row.Volume);
        // The market value must be lots × 100000 × current price, shown with two decimals: 0.2
        // lots at 1.10000 gives 22000.00. The price is parsed with the invariant culture, while
        // the expected text is formatted in the current culture.
        Assert.Equal((0.2 * 100000 * double.Parse(row.CurrentPrice, System.Globalization.CultureInfo.InvariantCulture)).ToString("F2"), row.MarketValue);
        Assert.True(await WaitUntil(() => row.HasStopLoss && row.HasTakeProfit), "SL/TP did not reach the row");
        // A snapshot of the profit; waiting for a different value proves that ticks, and not just
        // the open, update the row.
        var firstProfit = row.Profit;
        Assert.True(await WaitUntil(() => row.Profit != firstProfit), "profit did not move with the ticks");
        Assert.True(await WaitUntil(() => panel.Balance > 0 && panel.Equity > 0), "footer not filled");
        // Equity = balance + floating profit: the balance has already paid the open commission (0.7 here).
        Assert.Equal(panel.Balance + panel.Profit, panel.Equity, 3);

        // Modify the stop loss from the order window opened on the row.
        var modify = await OrderWindowAsync().WaitAsync(Limit);
        // Puts the second window in modify mode and fills it from the row, so its buttons act on
        // the existing position.
        modify.OrderMode = OrderMode.ModifyPosition;
        modify.LoadPosition(row);
        // Moves the stop from 0.0100 to 0.0050 under the opening ask, tightening it.
        modify.StopLoss = Math.Round(ask - 0.0050, 5);
        // Checked before sending, so the window must already know the stop differs from the
        // position's.
        Assert.True(modify.HasSLTPChanged);
        Assert.True(await modify.OnModifyButtonClickRequest(), modify.StatusMessage);
        // A null StopLossValue reads as 0, so the wait cannot pass until the row shows a stop
        // equal to the one sent.
        Assert.True(await WaitUntil(() => Math.Abs((row.StopLossValue ?? 0) - modify.StopLoss) < 1e-9), "new SL not shown");

        // Removing the TP clears it on the row; removing the SL too leaves "-" in both cells.
        modify.TakeProfit = 0;
        Assert.True(await modify.OnModifyButtonClickRequest(), modify.StatusMessage);
        Assert.True(await WaitUntil(() => !row.HasTakeProfit && row.TakeProfitDisplay == "-"), "removed TP kept on the row");
        modify.StopLoss = 0;
        Assert.True(await modify.OnModifyButtonClickRequest(), modify.StatusMessage);
        Assert.True(await WaitUntil(() => !row.HasStopLoss && row.StopLossDisplay == "-" && row.TakeProfitDisplay == "-"), "removed SL/TP not shown as -");

        // Partial close 0.05, then the rest with the Close button of the position's window, its SL edited.
        modify.Volume = 0.05;
        // In modify mode Close uses the window's Volume, so only 0.05 of the 0.20 is closed,
        // leaving 0.15.
        Assert.True(await modify.OnCloseButtonClickRequest(), modify.StatusMessage);
        Assert.True(await WaitUntil(() => row.Volume == "0.15"), "partial close not shown");
        // The manager returns a nullable window; the cast to NewTradeWindow exposes its ViewModel
        // and controls.
        var window = (GARVARIA.UI.Views.ToolWindow.NewTradeWindow)TradingWindowManager.Instance.ShowModifyPositionWindow(row)!;
        // The stop is edited but not sent. Clicking Close afterwards must still close the whole
        // position, as the wait for an empty panel checks.
        window.ViewModel.StopLoss = Math.Round(ask - 0.0070, 5);
        // The button is found by its Content text and clicked by raising ClickEvent, as a user
        // click would be handled.
        window.GetLogicalDescendants().OfType<Avalonia.Controls.Button>().First(b => Equals(b.Content, "Close"))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Assert.True(await WaitUntil(() => panel.Positions.Count == 0), "closed position stayed in the panel");
        window.Close();
        // Disposing the panel before the session ends the panel's use of the client the session
        // set up.
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task Login_to_another_account_leaves_only_its_rows_and_figures_in_the_panel()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        // Opens one position on the first account, so the panel has a row that the switch must
        // remove.
        await BuyAsync(await OrderWindowAsync().WaitAsync(Limit), panel).WaitAsync(Limit);

        // File → Login to trade Account: 5003 holds no position and a balance of 5,000.
        await new RegisterWindowModel { ServerSearchText = "Stand-in", Login = "5003", Password = "Trader#2", RememberMe = false }
            .LoginToAccountAsync().WaitAsync(Limit);
        // Exact equality on doubles is used because the new account's balance and equity come as
        // the round 5,000 with no open positions.
        Assert.True(await WaitUntil(() => panel.Positions.Count == 0 && panel.Balance == 5000 && panel.Equity == 5000),
            $"{panel.Positions.Count} rows, balance {panel.Balance}, equity {panel.Equity} after the switch");
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task Trade_panel_view_shows_the_position_rows_and_its_menu()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        var order = await OrderWindowAsync().WaitAsync(Limit);
        await BuyAsync(order, panel);

        // The view is bound to the logged-in panel and hosted in a window, so that layout and
        // bindings run.
        var view = new GARVARIA.UI.Views.TradePanel { DataContext = panel };
        var window = new Avalonia.Controls.Window { Content = view, Width = 1200, Height = 400 };
        // The footer's money reads as the status bar's whatever the number culture, here one with "." for both separators.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // InvariantCulture is read-only, so it is cloned before its group separator is set to ".".
        // In this culture 10000 as N2 would read "10.000.00" instead of "10,000.00".
        var dot = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        dot.NumberFormat.NumberGroupSeparator = ".";
        // The culture is replaced only for the footer check and restored in finally, so a failed
        // assert cannot leave it set for later tests.
        System.Globalization.CultureInfo.CurrentCulture = dot;
        try
        {
            window.Show();
            // Any balance of at least 1000 shows the footer has been filled from the account.
            Assert.True(await WaitUntil(() => panel.Balance >= 1000), "no balance");
            // Runs the queued dispatcher work, so the footer's bound text reflects the balance
            // just read.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var footer = view.GetLogicalDescendants().OfType<Avalonia.Controls.TextBlock>().First(t => t.Text?.StartsWith("Balance:") == true);
            // Expects the invariant "N2" text even under the dot culture, followed by a space, so
            // something must follow the balance in the same block.
            Assert.Contains("Balance: " + panel.Balance.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + " ", footer.Text);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
        // The first DataGrid in the view is the positions grid, and it must show the panel's own
        // collection.
        var grid = view.GetLogicalDescendants().OfType<Avalonia.Controls.DataGrid>().First();
        Assert.Same(panel.Positions, grid.ItemsSource);
        // The grid is expected to define 15 columns.
        Assert.Equal(15, grid.Columns.Count);
        Assert.NotEmpty(grid.ContextMenu!.Items);
        // A click in a submenu acts once, as the clicked item; its parent does nothing.
        grid.ContextMenu.Open(grid);
        // The last menu entry that has children is taken as the columns submenu.
        var columns = grid.ContextMenu.Items.OfType<Avalonia.Controls.MenuItem>().Last(m => m.ItemCount > 0);
        // The submenu is opened before its item is clicked, the same order a user follows.
        columns.IsSubMenuOpen = true;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Clicking the first column item must raise one toast with its text, "Symbol". The parent
        // item receives no click of its own.
        columns.Items.OfType<Avalonia.Controls.MenuItem>().First().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.MenuItem.ClickEvent));
        Assert.Equal("Symbol", ToastService.Instance.Last?.Message);
        window.Close();
        // The opened position is closed before the panel is disposed.
        await panel.CloseAllPositionsAsync().WaitAsync(Limit);
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task Order_window_opens_on_its_symbol_with_live_prices_and_its_picker_tree()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var btc = BriveTraClientService.Instance.Client!.MarketData.GetCachedSymbols().First(s => s.Name == "BTCUSD").Id;
        // The window is opened through the trading window manager for BTCUSD, so its title and
        // prices come from that symbol.
        var window = (GARVARIA.UI.Views.ToolWindow.NewTradeWindow)TradingWindowManager.Instance.ShowNewTradeWindow("BTCUSD", btc, 0, 0)!;
        Assert.True(await WaitUntil(() => window.ViewModel.BidPrice > 0 && window.ViewModel.AskPrice > window.ViewModel.BidPrice), "no live prices");
        // SharedSymbolTree is static and shared by every order window, so it may already be filled
        // by an earlier window.
        Assert.True(await WaitUntil(() => NewTradeWindowViewModel.SharedSymbolTree.Count > 0), "symbol tree empty");
        Assert.Equal("New Order - BTCUSD", window.Title);
        // The tree groups symbols under folders: EURUSD must appear as a child of "Forex".
        Assert.Contains(NewTradeWindowViewModel.SharedSymbolTree, f => f.Name == "Forex" && f.Children.Any(c => c.Name == "EURUSD"));
        // US30 must be listed even though trading on it is not allowed, carrying IsTradeAllowed
        // false.
        Assert.Contains(NewTradeWindowViewModel.SharedSymbolTree.SelectMany(f => f.Children), c => c.Name == "US30" && !c.IsTradeAllowed);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Pending_buy_limit_is_placed_listed_and_deleted_from_the_panel()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        var order = await OrderWindowAsync().WaitAsync(Limit);

        // The mode and pending type are set before the price, so the Place button sends a Buy
        // Limit.
        order.OrderMode = OrderMode.PendingOrder;
        order.PendingOrderType = PendingOrderType.BuyLimit;
        // Placed 0.0200 under the bid, so a buy limit sits below the market: bid 1.10000 gives
        // 1.08000.
        order.PendingPrice = Math.Round(order.BidPrice - 0.0200, 5);
        order.Volume = 0.1;
        Assert.True(await order.OnPlaceButtonClickRequest(), order.StatusMessage);

        PendingOrderViewModel? pending = null;
        Assert.True(await WaitUntil(() => (pending = panel.PendingOrders.FirstOrDefault()) != null), "pending order not listed");
        Assert.Equal("Buy Limit", pending!.Type);
        // Both the expected and the shown price use five decimals, so a rounding difference in the
        // panel would show here.
        Assert.Equal(order.PendingPrice.ToString("F5"), pending.Price);

        // Runs the row's delete command directly, as the panel's menu would.
        await panel.DeletePendingOrderCommand.ExecuteAsync(pending);
        Assert.True(await WaitUntil(() => panel.PendingOrders.Count == 0), "deleted order stayed listed");
        var left = await BriveTraClientService.Instance.Client!.Trading.GetAllPendingOrdersAsync();
        // Data may be null, in which case it is treated as an empty list; either way the server
        // must hold no pending order.
        Assert.Empty(left.Data ?? Enumerable.Empty<BriveTra.Core.Models.Trading.Orders.PendingOrder>());
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task Zero_and_out_of_range_volumes_and_a_wrong_side_stop_loss_are_refused_with_the_trading_layers_message()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var order = await OrderWindowAsync().WaitAsync(Limit);

        // The warning is set as soon as the volume changes, before any button is pressed, and
        // reads "Buy" by default.
        order.Volume = 0;
        Assert.Equal("Buy rejected: volume must be a positive number.", order.VolumeWarning);
        Assert.False(await order.OnBuyButtonClickRequest());

        // 100000 lots is taken to exceed the symbol's maximum.
        order.Volume = 100000;
        Assert.Equal("Buy rejected: volume exceeds the symbol's maximum.", order.VolumeWarning);
        Assert.False(await order.OnBuyButtonClickRequest());
        Assert.False(await order.OnSellButtonClickRequest());
        // After the Sell button is pressed, the same warning names the Sell side.
        Assert.Equal("Sell rejected: volume exceeds the symbol's maximum.", order.VolumeWarning);

        order.Volume = 0.1;
        // A buy's stop loss 0.0100 above the ask is on the wrong side, so the trading layer
        // refuses it and its message starts with "Stop loss".
        order.StopLoss = Math.Round(order.AskPrice + 0.0100, 5);
        Assert.False(await order.OnBuyButtonClickRequest());
        Assert.StartsWith("Stop loss", order.StatusMessage);

        // None of the three refused orders may have opened a position on the server.
        var positions = await BriveTraClientService.Instance.Client!.Trading.GetAllPositionsAsync();
        Assert.Empty(positions.Data ?? Enumerable.Empty<Position>());
    }

    [AvaloniaFact]
    public async Task Order_window_with_the_volume_emptied_refuses_the_order_with_its_volume_message()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var window = (GARVARIA.UI.Views.ToolWindow.NewTradeWindow)TradingWindowManager.Instance.ShowNewTradeWindow("EURUSD", Eurusd, 0, 0)!;
        var order = window.ViewModel;
        Assert.True(await WaitUntil(() => order.BidPrice > 0 && order.AskPrice > order.BidPrice), "no live prices");

        order.Volume = 0.1;
        // Single requires exactly one field tagged "Volume". Setting its Value to null empties the
        // field, although the view model was first given 0.1.
        window.GetLogicalDescendants().OfType<Avalonia.Controls.NumericUpDown>().Single(f => Equals(f.Tag, "Volume")).Value = null;
        // The emptied field must reach the view model, so the Sell is refused with the volume
        // message rather than sent with the earlier 0.1.
        Assert.False(await order.OnSellButtonClickRequest());
        Assert.Equal("Sell rejected: volume must be a positive number.", order.VolumeWarning);
        Assert.Empty((await BriveTraClientService.Instance.Client!.Trading.GetAllPositionsAsync()).Data ?? Enumerable.Empty<Position>());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Position_window_with_the_volume_emptied_refuses_the_close_and_the_position_stays()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        await BuyAsync(await OrderWindowAsync().WaitAsync(Limit), panel);
        // Opens the position's window from the first panel row, with its volume field filled from
        // that position.
        var window = (GARVARIA.UI.Views.ToolWindow.NewTradeWindow)TradingWindowManager.Instance.ShowModifyPositionWindow(panel.Positions[0])!;

        window.GetLogicalDescendants().OfType<Avalonia.Controls.NumericUpDown>().Single(f => Equals(f.Tag, "Volume")).Value = null;
        Assert.False(await window.ViewModel.OnCloseButtonClickRequest());
        // The refusal names the position's side, Buy, and is reported in StatusMessage.
        Assert.Equal("Buy rejected: volume must be a positive number.", window.ViewModel.StatusMessage);
        // Exactly one position must still be open on the server after the refused close.
        Assert.Single((await BriveTraClientService.Instance.Client!.Trading.GetAllPositionsAsync()).Data ?? Enumerable.Empty<Position>());
        window.Close();
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task Close_losing_keeps_winners_and_close_all_empties_the_panel()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        var order = await OrderWindowAsync().WaitAsync(Limit);
        order.Volume = 0.1;
        // Buy and sell of 0.1 each from the same window give one position on each side.
        Assert.True(await order.OnBuyButtonClickRequest().WaitAsync(Limit), order.StatusMessage);
        Assert.True(await order.OnSellButtonClickRequest().WaitAsync(Limit), order.StatusMessage);
        // Waits until both rows carry a non-zero profit, so the losing-position filter below has
        // figures to act on.
        Assert.True(await WaitUntil(() => panel.Positions.Count == 2 && panel.Positions.All(p => p.ProfitValue != 0)), "positions not listed with profit");

        // Right after opening both sides, each has lost its half of the spread.
        await panel.CloseLosingPositionsAsync().WaitAsync(Limit);
        Assert.True(await WaitUntil(() => panel.Positions.Count == 0), "losing positions stayed open");

        // Two new buys refill the panel for Close All.
        Assert.True(await order.OnBuyButtonClickRequest().WaitAsync(Limit), order.StatusMessage);
        Assert.True(await order.OnBuyButtonClickRequest().WaitAsync(Limit), order.StatusMessage);
        Assert.True(await WaitUntil(() => panel.Positions.Count == 2), "new positions not listed");
        // The program-wide journal is swapped for an in-memory one so the Close All summary can be
        // read; finally restores it even if the close times out.
        var journal = new GARVARIA.Infrastructure.Journal.InMemoryJournalLog();
        var programJournal = GARVARIA.Application.Journal.Journal.Log;
        GARVARIA.Application.Journal.Journal.Log = journal;
        try { await panel.CloseAllPositionsAsync().WaitAsync(Limit); }
        finally { GARVARIA.Application.Journal.Journal.Log = programJournal; }
        // The journal must hold the "2/2 closed" summary, and that entry must not mention any
        // failure.
        Assert.Contains(journal.Snapshot(), e => e.Message.Contains("Close All complete: 2/2 closed") && !e.Message.Contains("failed"));
        Assert.True(await WaitUntil(() => panel.Positions.Count == 0), "close all left positions");
        var open = await BriveTraClientService.Instance.Client!.Trading.GetAllPositionsAsync();
        // The server must agree with the panel that nothing is left open.
        Assert.Empty(open.Data ?? Enumerable.Empty<Position>());
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task Hedge_and_double_open_the_matching_orders_and_close_by_hedge_nets_them()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        var order = await OrderWindowAsync().WaitAsync(Limit);
        await BuyAsync(order, panel);
        // Keeps the first buy row; the double, hedge and close-by-hedge calls below all act on it.
        var buy = panel.Positions[0];

        // On a buy-only symbol, Double sends a buy: the trade gate is asked about that side.
        var symbol = BriveTra.Trading.Symbols.SymbolRepository.Instance.Get(buy.SymbolId);
        var mode = symbol.TradeMode;
        symbol.TradeMode = EnTradeMode.BuyOnlyMode;
        // Double on a buy sends another buy, which a buy-only symbol allows, so this call must
        // succeed while the mode is set.
        await panel.DoublePositionAsync(buy).WaitAsync(Limit);
        symbol.TradeMode = mode;
        Assert.True(await WaitUntil(() => panel.Positions.Count(p => p.IsBuy) == 2), "double did not open a second buy");
        // Hedge opens a sell of the same 0.10 volume against the buy.
        await panel.HedgePositionAsync(buy).WaitAsync(Limit);
        Assert.True(await WaitUntil(() => panel.Positions.Any(p => !p.IsBuy && p.Volume == "0.10")), "hedge did not open the sell");
        // Double and hedge must both trade the position's own symbol.
        Assert.All(BriveTraClientService.Instance.Client!.Trading.GetCachedPositions(), p => Assert.Equal("EURUSD", p.SymbolName));

        // Netting the first buy against the sell leaves two buys, one sell and then one pair
        // closed, so a single buy row remains.
        await panel.CloseByHedgeAsync(buy).WaitAsync(Limit);
        Assert.True(await WaitUntil(() => panel.Positions.Count == 1 && panel.Positions[0].IsBuy), "close by hedge did not net one pair");
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task History_lists_the_closed_deals_and_their_positions_and_sums_to_the_balance()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        var order = await OrderWindowAsync().WaitAsync(Limit);
        await BuyAsync(order, panel);
        var modify = await OrderWindowAsync().WaitAsync(Limit);
        // Fills the second window from the position without switching its mode; its Close button
        // then closes only the entered volume.
        modify.LoadPosition(panel.Positions[0]);
        modify.Volume = 0.05;
        // Closing 0.05 of the 0.1 lot leaves 0.05 open.
        Assert.True(await modify.OnCloseButtonClickRequest(), modify.StatusMessage);
        Assert.True(await WaitUntil(() => panel.Positions.Count == 1 && panel.Positions[0].Volume == "0.05"), "partial close not shown");
        // Closing the remainder makes two closes of the same position, which history must list as
        // two rows.
        await Bounded(panel.DeletePositionAsync(panel.Positions[0]));

        var history = panel.HistoryViewModel;
        // Activation loads the history lists that the asserts below read.
        await history.ActivateAsync().WaitAsync(Limit);
        Assert.True(await WaitUntil(() => history.PositionsItems.Count == 2), "history has not both closes");
        Assert.Contains(history.DealsItems, d => d.Type == EnHistoryType.Close);
        // The account's opening deposit must appear among the transactions.
        Assert.Contains(history.TransactionsItems, d => d.Type == EnHistoryType.Deposit);
        // Each close carries its share of the open commission: the summary is the account's balance.
        Assert.True(await WaitUntil(() => Math.Abs(history.SummaryBalance - panel.Balance) < 0.005), $"summary {history.SummaryBalance} vs balance {panel.Balance}");
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task Mail_is_refused_without_subject_or_body_then_sent_pushed_read_and_deleted()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        // Event tracking is started before login, so pushes that arrive during and after login
        // reach the lists.
        ManagerEventBus.Instance.StartAutoTracking(); // as the program's start does
        await session.LoginAsync().WaitAsync(Limit);
        var mailbox = new MailboxViewModel();
        await mailbox.LoadAsync();
        // The count before sending, used as a lower bound at the end.
        int before = mailbox.Mails.Count;

        // A subject of only spaces is refused like an empty one.
        var compose = new ComposeEmailViewModel { Subject = "  ", Body = "text" };
        Assert.False(await compose.SendEmailAsync());
        Assert.Equal("Please enter a subject.", compose.ErrorMessage);
        compose.Subject = "Check Account";
        compose.Body = "";
        Assert.False(await compose.SendEmailAsync());
        Assert.Equal("Please enter a message.", compose.ErrorMessage);

        // To the Support department, then to this account's own user name (pushed back to us).
        compose.Body = "Please check my account.";
        // With no ToUsername set, the mail goes to the Support department.
        Assert.True(await compose.SendEmailAsync(), compose.ErrorMessage);
        // ToUsername "5001" is this session's own login, so the server pushes the mail back to
        // this mailbox.
        var toSelf = new ComposeEmailViewModel { ToUsername = "5001", Subject = "Note to self", Body = "Hello" };
        Assert.True(await toSelf.SendEmailAsync(), toSelf.ErrorMessage);

        BriveTra.Core.Models.Notifications.Mails.Mail? pushed = null;
        // The mailbox is not reloaded here, so the mail must arrive through the push.
        Assert.True(await WaitUntil(() => (pushed = mailbox.Mails.FirstOrDefault(m => m.Subject == "Note to self")) != null), "the pushed mail was not listed");
        // Reading returns the body and marks the mail as read.
        Assert.Equal("Hello", await mailbox.ReadAsync(pushed!));
        Assert.False(pushed!.Unread);
        Assert.True(await mailbox.DeleteAsync(pushed));
        // Reloads from the server so the deletion is checked there and not only in the local list.
        await mailbox.LoadAsync();
        Assert.DoesNotContain(mailbox.Mails, m => m.Id == pushed.Id);
        // Only a lower bound is checked: the one deleted mail may be gone, but no other mail may
        // be lost.
        Assert.True(mailbox.Mails.Count >= before);
    }

    [AvaloniaFact]
    public async Task Alert_is_created_edited_fires_with_sound_and_is_deleted()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        ManagerEventBus.Instance.StartAutoTracking(); // as the program's start does
        await session.LoginAsync().WaitAsync(Limit);
        var order = await OrderWindowAsync().WaitAsync(Limit);
        var alerts = new AlertsViewModel();
        await alerts.LoadAsync();

        // Bid greater than the bid plus 1 is far above the market, so the alert does not fire on
        // creation.
        var alert = await alerts.CreateAsync(order.SymbolId, EnAlertConditions.BidGreater, order.BidPrice + 1);
        Assert.NotNull(alert);
        // Updating the level to 0.5 below the bid makes the condition already true, so the next
        // tick fires it.
        Assert.True(await alerts.UpdateAsync(alert!, EnAlertConditions.BidGreater, order.BidPrice - 0.5, enabled: true));
        Assert.True(await WaitUntil(() => alerts.LastFired?.Id == alert!.Id), "the alert did not fire");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs(); // the list's update is posted to the UI thread before the hit is announced
        // Firing must ask the sound service for the Alert sound.
        Assert.Equal(SoundType.Alert, SoundService.Instance.LastRequested?.Type);
        // A fired alert is switched off in the list.
        Assert.False(alerts.Alerts.First(a => a.Id == alert!.Id).Enabled);

        Assert.True(await alerts.DeleteAsync(alert!));
        await alerts.LoadAsync();
        // Reloads from the server so the deletion is confirmed there.
        Assert.DoesNotContain(alerts.Alerts, a => a.Id == alert!.Id);
    }

    [AvaloniaFact]
    public async Task Alerts_list_keeps_its_count_and_modifies_and_deletes_a_row_and_the_mailbox_deletes_a_mail()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        ManagerEventBus.Instance.StartAutoTracking(); // as the program's start does
        await session.LoginAsync().WaitAsync(Limit);
        // Both view models are resolved from the program's service provider, and the views are
        // expected to show these same instances.
        var alerts = GARVARIA.UI.App.Services!.GetService(typeof(AlertsViewModel)) as AlertsViewModel;
        var mails = GARVARIA.UI.App.Services!.GetService(typeof(MailboxViewModel)) as MailboxViewModel;
        var alertsView = new GARVARIA.UI.Views.AlertsView();
        var mailboxView = new GARVARIA.UI.Views.MailboxView();
        var window = new Avalonia.Controls.Window { Width = 1000, Height = 700, Content = new Avalonia.Controls.StackPanel { Children = { new GARVARIA.UI.Views.ToolsMenu.MainMenuView(), alertsView, mailboxView } } };
        window.Show();
        // Loads the mailbox now, so it has a mail to delete at the end.
        await mails!.LoadAsync();

        // Right-click menu item of a list, on its row; the dialog it opens over the window.
        static async Task<Avalonia.Controls.Window> ActAsync(Avalonia.Controls.Control view, object row, string action, Avalonia.Controls.Window owner)
        {
            // Selects the row in the view's first ListBox, then raises Click on the context-menu
            // item whose header matches the action.
            var list = view.GetLogicalDescendants().OfType<Avalonia.Controls.ListBox>().First();
            list.SelectedItem = row;
            list.ContextMenu!.Items.OfType<Avalonia.Controls.MenuItem>().First(m => Equals(m.Header, action))
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.MenuItem.ClickEvent));
            // Expects exactly one dialog owned by the window, so no other dialog may still be open
            // when this is called.
            Assert.True(await WaitUntil(() => owner.OwnedWindows.Count == 1), "no dialog for " + action);
            return owner.OwnedWindows[0];
        }
        // Clicks the dialog button whose Content is the given text.
        static void Click(Avalonia.Controls.Window dialog, string button) =>
            dialog.GetLogicalDescendants().OfType<Avalonia.Controls.Button>().First(b => Equals(b.Content, button))
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

        // An alert made elsewhere (as the chart's dialog does) is listed and counted at once.
        var bid = BriveTraClientService.Instance.Client!.MarketData.GetCachedSymbol(Eurusd)!.Bid;
        // The alert is made through the client and not through AlertsViewModel, so the list has to
        // pick it up from the server's push.
        await BriveTraClientService.Instance.Client!.Notifications.CreateAlertAsync(new BriveTra.Core.Models.Notifications.Alerts.NewAlertRequest
        {
            AccountId = BriveTra.Infrastructure.Session.SessionContextManager.Instance.AccountId, SymbolId = Eurusd,
            Condition = EnAlertConditions.BidGreater, Type = EnAlertType.SoundAlertType, Value = Math.Round(bid + 1, 5)
        });
        BriveTra.Core.Models.Notifications.Alerts.Alert? alert = null;
        Assert.True(await WaitUntil(() => (alert = alerts!.Alerts.FirstOrDefault(a => a.SymbolId == Eurusd)) != null), "the new alert was not listed");
        // The view's count text must follow the list, reading "{count} alert(s)".
        Assert.True(await WaitUntil(() => alertsView.GetLogicalDescendants().OfType<Avalonia.Controls.TextBlock>().Any(t => t.Text == $"{alerts!.Alerts.Count} alert(s)")), "the count did not follow");

        // Modify: the alert dialog, filled in, sends the new price.
        var dialog = await ActAsync(alertsView, alert!, "Modify", window);
        var model = (CreateAlertDialogViewModel)dialog.DataContext!;
        // The dialog opens filled in with the alert's current value.
        Assert.Equal(alert!.Value, model.Price);
        model.Price = Math.Round(bid + 2, 5);
        // In modify mode the button reads "Modify" but runs the same CreateCommand used for a new
        // alert.
        Assert.Contains(dialog.GetLogicalDescendants().OfType<Avalonia.Controls.Button>(), b => Equals(b.Content, "Modify") && b.Command == model.CreateCommand);
        var pushed = new TaskCompletionSource();
        // Completes only when a pushed alert has this id and the new price, so an earlier push of
        // the old value does not count.
        EventHandler<BriveTra.Core.Models.Notifications.Alerts.Alert> onPush = (_, a) => { if (a.Id == alert.Id && Math.Abs(a.Value - model.Price!.Value) < 1e-9) pushed.TrySetResult(); };
        // The handler is subscribed before the command runs, so the push cannot arrive unseen.
        ManagerEventBus.Instance.AlertReceived += onPush;
        await model.CreateCommand.ExecuteAsync(null);
        await pushed.Task.WaitAsync(Limit); // the server's push of the change, applied before the delete below
        ManagerEventBus.Instance.AlertReceived -= onPush;
        // Applies list updates posted to the UI thread before the list is checked.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Contains(alerts!.Alerts, a => a.Id == alert.Id && Math.Abs(a.Value - model.Price!.Value) < 1e-9);

        // Delete asks first, then deletes.
        Click(await ActAsync(alertsView, alerts!.Alerts.First(a => a.Id == alert.Id), "Delete", window), "Confirm");
        Assert.True(await WaitUntil(() => alerts.Alerts.All(a => a.Id != alert.Id)), "the alert was not deleted");
        // Data! assumes the server returns a list; it must not contain the deleted id.
        Assert.Empty((await BriveTraClientService.Instance.Client!.Notifications.GetAllAlertsAsync()).Data!.Where(a => a.Id == alert.Id));

        // First throws if the mailbox holds no mail, so the account must already have at least
        // one.
        var mail = mails.Mails.First();
        Click(await ActAsync(mailboxView, mail, "Delete", window), "Confirm");
        Assert.True(await WaitUntil(() => mails.Mails.All(m => m.Id != mail.Id)), "the mail was not deleted");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Alert_dialog_with_the_price_emptied_gives_its_own_message_and_adds_no_alert()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        // Opens a EURUSD chart in an MDI host before the dialog is made, so the dialog is created
        // while a chart is open.
        var host = new GARVARIA.UI.Controls.MdiHost();
        new Avalonia.Controls.Window { Width = 1000, Height = 700, Content = host }.Show();
        MdiChartService.Instance.Initialize(host);
        var chart = (await MdiChartService.Instance.OpenChartAsync("EURUSD", Eurusd))!;
        var dialog = new GARVARIA.UI.Views.CreateAlertDialog();
        var model = new CreateAlertDialogViewModel(dialog);
        dialog.DataContext = model;
        dialog.Show();

        // The dialog has a single numeric field, the price; setting it to null leaves the price
        // empty.
        dialog.GetLogicalDescendants().OfType<Avalonia.Controls.NumericUpDown>().Single().Value = null;
        await model.CreateCommand.ExecuteAsync(null);
        // The empty price gives the dialog's own message instead of a trading-layer error.
        Assert.Equal("Choose a symbol and a price above 0.", model.ErrorMessage);
        // The server must list no alerts at all, so this account starts with none.
        Assert.Empty((await BriveTraClientService.Instance.Client!.Notifications.GetAllAlertsAsync()).Data!);
        dialog.Close();
        chart.Close();
    }

    [AvaloniaFact]
    public async Task News_lists_the_brokers_items()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        // The view loads its items itself, with no separate view model.
        var news = new GARVARIA.UI.Views.NewsView();
        await news.LoadAsync();
        Assert.NotEmpty(news.Items);
        // Every listed item must have a title.
        Assert.All(news.Items, n => Assert.False(string.IsNullOrEmpty(n.Title)));
    }

    // ── Rules ────────────────────────────────────────────────────────

    private static T Call<T>(object? target, Type type, string name, params object?[] args)
        => (T)type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.Invoke(target, args)!;

    /// <summary>
    /// Reflection finds a non-public static or instance method by name only. It throws if no method
    /// matches or if the name is overloaded, and Invoke wraps any exception from the method in
    /// TargetInvocationException.
    /// </summary>
    [Fact]
    public void Close_reason_is_the_registry_entry_else_the_nearer_level_within_five_hundredths_percent()
    {
        // The map's key is a position's opening ticket; Close gives each deal the opening ticket
        // of its own ticket plus 1000.
        var none = new Dictionary<ulong, AccountHistory>();
        AccountHistory Close(double price, double? tp, double? sl, double pl, ulong ticket) => new()
        {
            Type = EnHistoryType.Close, Ticket = ticket, OpenTicket = ticket + 1000, ClosePrice = price, TakeProfit = tp, StopLoss = sl, ProfitLoss = pl
        };

        // 1.10050 is 0.0005 from the 1.1 target, about 0.045 % and so within 0.05 %; with a
        // positive profit the reason reads as a take profit with profit.
        Assert.Equal("Take Profit — closed with profit", Call<string?>(null, typeof(HistoryViewModel), "DeriveCloseComment", Close(1.10050, 1.1, 1.0, 5, 9_000_001), none));
        // 1.00040 is 0.0004 from the 1.0 stop, 0.04 %, within range; the negative profit adds
        // "with loss".
        Assert.Equal("Stop Loss — closed with loss", Call<string?>(null, typeof(HistoryViewModel), "DeriveCloseComment", Close(1.00040, 1.1, 1.0, -5, 9_000_002), none));
        // 1.05 is about 4.5 % from the target and 5 % from the stop, so no level matches and no
        // reason is derived.
        Assert.Null(Call<string?>(null, typeof(HistoryViewModel), "DeriveCloseComment", Close(1.05, 1.1, 1.0, 1, 9_000_003), none));

        // A level missing on the deal comes from the latest SL/TP change of its position.
        var sltp = new Dictionary<ulong, AccountHistory> { [9_001_004] = new() { Type = EnHistoryType.SLTP, TakeProfit = 1.2 } };
        // The deal has no levels. The SL/TP change keyed by its opening ticket 9_001_004 supplies
        // TP 1.2, which the close price 1.2 matches exactly.
        Assert.Equal("Take Profit — closed with profit", Call<string?>(null, typeof(HistoryViewModel), "DeriveCloseComment", Close(1.2, null, null, 3, 9_000_004), sltp));

        // The registry entry keyed by opening ticket 9_001_005 wins over the take-profit match the
        // same prices gave above. The registry is static, so the entry stays for the rest of the
        // run.
        CloseReasonRegistry.Record(9_001_005, "StopOut %42.00 (Limit %50)");
        Assert.Equal("StopOut %42.00 (Limit %50)", Call<string?>(null, typeof(HistoryViewModel), "DeriveCloseComment", Close(1.10050, 1.1, 1.0, 5, 9_000_005), none));
    }

    [AvaloniaFact]
    public async Task Tick_crossing_take_profit_closes_the_position_with_the_hit_recorded()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        var order = await OrderWindowAsync().WaitAsync(Limit);
        order.Volume = 0.1;
        Assert.True(await order.OnBuyButtonClickRequest().WaitAsync(Limit), order.StatusMessage);
        PositionViewModel? row = null;
        Assert.True(await WaitUntil(() => (row = panel.Positions.FirstOrDefault()) != null), "position not listed");

        // A level the market has not reached does nothing; once both bid and ask pass it, the
        // panel itself closes the position.
        row!.TakeProfitValue = order.AskPrice + 0.5;
        var tick = new MarketTickQuote { SymbolId = row.SymbolId, Bid = order.BidPrice, Ask = order.AskPrice };
        // The private tick handler is invoked with a null sender and a tick built from the current
        // quote.
        Call<object?>(panel, typeof(TradePanelViewModel), "OnMarketTickReceivedForLimitTrigger", null, tick);
        Assert.Single(panel.Positions);

        // A target just under the bid puts both bid and ask above it for a buy; with bid 1.10000
        // the target is 1.09900.
        row.TakeProfitValue = order.BidPrice - 0.001;
        Call<object?>(panel, typeof(TradePanelViewModel), "OnMarketTickReceivedForLimitTrigger", null, tick);
        Assert.True(await WaitUntil(() => panel.Positions.Count == 0), "TP hit did not close the row");
        // The hit is recorded under the position's ticket, and its text begins "Take Profit hit
        // at".
        Assert.True(CloseReasonRegistry.TryGet(row.Ticket.Value, out var reason));
        Assert.StartsWith("Take Profit hit at", reason);
        var clock = Stopwatch.StartNew();
        // Polls the server every 100 ms for up to 10 s until the close has landed there too.
        while ((await BriveTraClientService.Instance.Client!.Trading.GetAllPositionsAsync().WaitAsync(Limit)).Data?.Any() == true && clock.ElapsedMilliseconds < 10000)
            await Task.Delay(100);
        Assert.Empty((await BriveTraClientService.Instance.Client!.Trading.GetAllPositionsAsync().WaitAsync(Limit)).Data ?? []);
        panel.Dispose();
    }

    [Fact]
    public void Trailing_stop_follows_only_a_position_in_profit_by_more_than_the_distance_and_never_backwards()
    {
        // Buy opened at 1.1000, 20 points = 0.0002.
        Assert.Null(TradePanelViewModel.TrailingStopFor(true, 1.1000, null, 1.10015, 1.10027, 0.0002));
        // With bid 1.1005 the profit of 0.0005 exceeds the distance, so the stop becomes bid −
        // 0.0002 = 1.1003.
        Assert.Equal(1.1003, TradePanelViewModel.TrailingStopFor(true, 1.1000, null, 1.1005, 1.10062, 0.0002)!.Value, 9);
        // The existing stop 1.1004 is already above 1.1003, and a trailing stop never moves back,
        // so nothing changes.
        Assert.Null(TradePanelViewModel.TrailingStopFor(true, 1.1000, 1.1004, 1.1005, 1.10062, 0.0002));
        // Sell opened at 1.1000: the stop follows the ask downwards.
        Assert.Equal(1.0997, TradePanelViewModel.TrailingStopFor(false, 1.1000, 1.1010, 1.09938, 1.0995, 0.0002)!.Value, 9);
        // A stop of 1.0996 is already below 1.0997, so it stays.
        Assert.Null(TradePanelViewModel.TrailingStopFor(false, 1.1000, 1.0996, 1.09938, 1.0995, 0.0002));
    }

    [AvaloniaFact]
    public async Task Margin_level_below_the_margin_call_point_raises_the_flag()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        // EvaluateMarginRisk reads the general parameters, so the cache must be filled before it
        // is called.
        Assert.True(await WaitUntil(() => BriveTra.Account.Parameters.ParametersCache.Instance.GetGeneralParameters() != null), "no general parameters");

        // Stand-in: margin call at 100 %, stop-out at 50 % (margin level), auto-liquidation off.
        panel.MarginLevel = 85;
        // A margin level of 85 is under the margin call point, so the flag is raised.
        Call<object?>(panel, typeof(TradePanelViewModel), "EvaluateMarginRisk");
        Assert.True(panel.IsMarginCallWarning);
        panel.MarginLevel = 250;
        // A level of 250 clears the flag again.
        Call<object?>(panel, typeof(TradePanelViewModel), "EvaluateMarginRisk");
        Assert.False(panel.IsMarginCallWarning);
        panel.MarginLevel = 0;
        // A level of 0 does not raise the flag, even though it is under the margin call point.
        Call<object?>(panel, typeof(TradePanelViewModel), "EvaluateMarginRisk");
        Assert.False(panel.IsMarginCallWarning);
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task History_report_is_built_as_xlsx_and_html_with_the_closed_position()
    {
        await using var session = await StandInSession.StartAsync();
        await session.LoginAsync();
        var panel = await PanelAsync();
        var order = await OrderWindowAsync();
        await BuyAsync(order, panel);
        // Closes the one position, so history gets exactly one closed position.
        await panel.DeletePositionAsync(panel.Positions[0]);
        var history = panel.HistoryViewModel;
        await history.ActivateAsync();
        Assert.True(await WaitUntil(() => history.PositionsItems.Count == 1), "history has no closed position");

        // The workbook bytes are read back with ClosedXML, and a cell must hold the symbol.
        var xlsx = await HistoryReportExporter.BuildXlsxAsync(HistoryReportSection.Positions, history);
        using var book = new ClosedXML.Excel.XLWorkbook(new MemoryStream(xlsx));
        Assert.Contains(book.Worksheets.First().CellsUsed(), c => c.GetString() == "EURUSD");
        var html = await HistoryReportExporter.BuildHtmlAsync(HistoryReportSection.Positions, history);
        Assert.Contains("EURUSD", html);
        // The suggested file name begins with the account login followed by a dot.
        Assert.StartsWith("5001.", HistoryReportExporter.SuggestFileName(HistoryReportSection.Positions));
        panel.Dispose();
    }

    [AvaloniaFact]
    public void Column_hidden_through_the_menu_stays_hidden_when_the_dock_builds_the_trade_panel_again()
    {
        // No session is started; only the view's column handling is exercised.
        var panel = new TradePanelViewModel();
        var window = new Avalonia.Controls.Window { Content = new GARVARIA.UI.Views.TradePanel { DataContext = panel }, Width = 1200, Height = 400 };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs(); // Loaded: the view follows the menu's column choices
        // Checks that column 12 is Swap and picks menu item 12, so the menu items must follow the
        // grid's column order.
        static (Avalonia.Controls.DataGrid, Avalonia.Controls.MenuItem) GridAndSwapItem(Avalonia.Controls.Window w)
        {
            var grid = ((Avalonia.Controls.Control)w.Content!).GetLogicalDescendants().OfType<Avalonia.Controls.DataGrid>().First();
            var columns = grid.ContextMenu!.Items.OfType<Avalonia.Controls.MenuItem>().Last(m => m.ItemCount > 0);
            Assert.Equal("Swap", grid.Columns[12].Header);
            return (grid, columns.Items.OfType<Avalonia.Controls.MenuItem>().ElementAt(12));
        }
        var (grid, swap) = GridAndSwapItem(window);
        // Clicking the Swap item hides its column.
        swap.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.MenuItem.ClickEvent));
        Assert.False(grid.Columns[12].IsVisible);

        // History shown, then Trade again: the dock builds the panel's view anew.
        window.Content = new GARVARIA.UI.Views.TradePanel { DataContext = panel };
        (grid, swap) = GridAndSwapItem(window);
        Assert.False(grid.Columns[12].IsVisible);
        Assert.False(swap.IsChecked);
        window.Close();
        panel.Dispose();
    }

    /// <summary>The History view shown in a 1200x600 window on the panel's HistoryViewModel, once its summary is read.</summary>
    private static async Task<GARVARIA.UI.Views.HistoryViews> HistoryViewAsync(HistoryViewModel history)
    {
        // Activates history and waits for a summary balance of at least 1000 before building the
        // view, so the view binds to filled figures.
        await history.ActivateAsync().WaitAsync(Limit);
        Assert.True(await WaitUntil(() => history.SummaryBalance >= 1000), "no summary balance");
        var view = new GARVARIA.UI.Views.HistoryViews { DataContext = history };
        new Avalonia.Controls.Window { Content = view, Width = 1200, Height = 600 }.Show();
        // Runs queued UI work so layout has given the grids their bounds.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return view;
    }

    [AvaloniaFact]
    public async Task History_view_gives_the_shown_grid_the_height_below_its_buttons()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        var view = await HistoryViewAsync(panel.HistoryViewModel);
        var shown = view.GetLogicalDescendants().OfType<Avalonia.Controls.DataGrid>().Single(g => g.IsVisible);
        // The visible grid must take more than 80 % of the view's height; with a 600-high view
        // that means over 480.
        Assert.True(shown.Bounds.Height > view.Bounds.Height * 0.8, $"grid {shown.Bounds.Height} of view {view.Bounds.Height}");
        ((Avalonia.Controls.Window)view.Parent!).Close();
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task History_SLTP_view_shows_the_SLTP_changes_in_a_grid()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        var view = await HistoryViewAsync(panel.HistoryViewModel);
        // The SL/TP command switches which grid is visible; RunJobs applies the change before the
        // grid is looked up.
        panel.HistoryViewModel.ShowSLTPCommand.Execute(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var shown = view.GetLogicalDescendants().OfType<Avalonia.Controls.DataGrid>().Single(g => g.IsVisible);
        // The visible grid must show the SL/TP list itself.
        Assert.Same(panel.HistoryViewModel.SLTPItems, shown.ItemsSource);
        ((Avalonia.Controls.Window)view.Parent!).Close();
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task History_summary_shows_money_as_the_footer_does()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var panel = await PanelAsync().WaitAsync(Limit);
        // The summary reads the same whatever the number culture, here one with "." for both separators.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // As in the footer test, a cloned invariant culture with "." as both separators makes any
        // culture-dependent format visible.
        var dot = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        dot.NumberFormat.NumberGroupSeparator = ".";
        System.Globalization.CultureInfo.CurrentCulture = dot;
        try
        {
            var view = await HistoryViewAsync(panel.HistoryViewModel);
            var summary = view.GetLogicalDescendants().OfType<Avalonia.Controls.TextBlock>().First(t => t.Text?.StartsWith("Profit:") == true);
            // The summary line must end with the balance in invariant "N2", whatever the current
            // culture.
            Assert.EndsWith("Balance: " + panel.HistoryViewModel.SummaryBalance.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), summary.Text);
            ((Avalonia.Controls.Window)view.Parent!).Close();
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
        panel.Dispose();
    }

    [AvaloniaFact]
    public async Task Order_window_price_fields_show_the_symbols_digits_and_step_by_its_tick()
    {
        await using var session = await StandInSession.StartAsync().WaitAsync(Limit);
        await session.LoginAsync().WaitAsync(Limit);
        var xau = BriveTraClientService.Instance.Client!.MarketData.GetCachedSymbols().First(s => s.Name == "XAUUSD").Id;
        var window = (GARVARIA.UI.Views.ToolWindow.NewTradeWindow)TradingWindowManager.Instance.ShowNewTradeWindow("XAUUSD", xau, 0, 0)!;
        // A pending price above zero shows the window has its XAUUSD quote.
        Assert.True(await WaitUntil(() => window.ViewModel.PendingPrice > 0), "no pending price");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // All numeric fields except the one tagged Volume are the price fields, and exactly 3 are
        // expected.
        var prices = window.GetLogicalDescendants().OfType<Avalonia.Controls.NumericUpDown>().Where(f => (string?)f.Tag != "Volume").ToList();
        Assert.Equal(3, prices.Count);
        // Each price field steps by 0.01, the XAUUSD tick.
        Assert.All(prices, f => Assert.Equal(0.01m, f.Increment));
        // The first price field must show whole digits, a dot and exactly two decimals.
        Assert.Matches(@"^\d+\.\d\d$", prices[0].Text);
        window.Close();
    }
}
