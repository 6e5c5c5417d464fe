/*
 * Tests the Market Watch screen against a live session started by StandInSession. Each test logs
 * in, builds a SymbolsViewModel, adds symbols to the display list and polls until their quotes
 * arrive, then checks quotes, the saved list, the trading card, details, export and the ticks
 * chart. Tests that need the view go through InWatchWindowAsync, which hosts SymbolsView under a
 * MainViewModel in a headless window, pumps the dispatcher, runs the check and then closes the
 * window and disposes the view model. Private fields of the view and its static BuildCsv are
 * reached through reflection. The shared xUnit collection keeps these tests from running in
 * parallel with each other.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Journal;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow;
using Microsoft.Extensions.DependencyInjection;
using Tests.GARVARIAInfrastructure;
using Xunit;

namespace Tests.GARVARIAUI;

/// <summary>
/// Market Watch against the stand-in: live quotes, the saved display list and the one-click
/// trading card.
/// </summary>
[Collection("GARVARIAUI")]
public class WatchTests
{
    /// <summary>The view model as the program's container builds it.</summary>
    private static SymbolsViewModel NewViewModel()
    {
        var services = App.ConfigureServices();
        return new SymbolsViewModel(
            services.GetRequiredService<ChartDataService>(),
            services.GetRequiredService<DailyPriceTrackerService>(),
            services.GetRequiredService<SymbolCacheService>());
    }

    /// <summary>
    /// Polls the condition every 50 ms until it holds or the timeout passes (20 s by default); the
    /// last check after the loop still counts a condition that turned true during the final delay.
    /// It returns a bool so callers can assert with their own message.
    /// </summary>
    private static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }
        return condition();
    }

    /// <summary>
    /// Returns null when the symbol is not in the display list, so tests use it both to find a row
    /// and to prove a row is gone.
    /// </summary>
    private static MarketSymbol? Row(SymbolsViewModel vm, string name) => vm.Symbols.FirstOrDefault(s => s.Symbol == name);

    /// <summary>A signed-in view model that has loaded its saved list and shows these symbols.</summary>
    private static async Task<SymbolsViewModel> ShowingAsync(params string[] names)
    {
        var vm = NewViewModel();
        // Symbols fills asynchronously after construction; a list still empty after the timeout
        // fails the test here.
        Assert.True(await WaitUntil(() => vm.Symbols.Count > 0), "Market Watch stayed empty");
        foreach (var name in names)
            await vm.AddSymbolToDisplayListAsync(name);
        foreach (var name in names)
            Assert.True(await WaitUntil(() => Row(vm, name) is { Bid: > 0 }), name + " has no quote");
        return vm;
    }

    /// <summary>A check run on a signed-in Market Watch view showing these symbols, in a window of its own.</summary>
    private static async Task InWatchWindowAsync(string[] names, Func<SymbolsViewModel, SymbolsView, Task> check)
    {
        // The session is disposed only after the finally block below has closed the window and
        // disposed the view model.
        await using var session = await StandInSession.StartAsync();
        await session.LoginAsync();
        var vm = await ShowingAsync(names);
        var view = new SymbolsView { DataContext = vm };
        // The Details tab takes its view model from the MainViewModel above the view, as in the main view.
        var main = new MainViewModel(null!, vm, new DetailsViewModel(), null!, null!, null!, null!, null!, null!, null!);
        // The view's own DataContext is the symbols view model, while its ancestors see the
        // MainViewModel through the Border.
        var window = new Window { Width = 400, Height = 800, Content = new Border { DataContext = main, Child = view } };
        try
        {
            window.Show();
            // Draining the dispatcher queue lets the window's bindings and layout run before the
            // check touches the view.
            Dispatcher.UIThread.RunJobs();
            await check(vm, view);
        }
        finally
        {
            window.Close();
            vm.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task Ticks_from_the_hub_move_the_quote_with_the_spread_and_the_days_range()
    {
        await using var session = await StandInSession.StartAsync();
        await session.LoginAsync();
        var vm = await ShowingAsync("EURUSD");
        try
        {
            var row = Row(vm, "EURUSD")!;
            var firstBid = row.Bid;
            // Waiting for a changed bid proves that ticks keep arriving after the first quote.
            Assert.True(await WaitUntil(() => row.Bid != firstBid), "no tick moved the bid");

            // EURUSD: 5 digits, spread 12 points in the stand-in's settings.
            Assert.Equal(12, Math.Round((row.Ask - row.Bid) * 1e5));
            // Spread holds the price difference, not points, and is compared to 10 decimal places.
            Assert.Equal(row.Ask - row.Bid, row.Spread, 10);
            // The range of the bids ticked since the row was made covers the current bid.
            Assert.True(row.BidHigh >= row.Bid && row.BidLow <= row.Bid && row.BidLow > 0);
            // High and Low are nullable, and a lifted comparison with null is false, so this also
            // fails when either is missing.
            Assert.True(row.High >= row.Low && row.High > 0);
        }
        finally
        {
            vm.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task A_hidden_symbol_stays_hidden_after_a_restart_until_shown_again()
    {
        await using var session = await StandInSession.StartAsync();
        await session.LoginAsync();
        var vm = await ShowingAsync("EURUSD", "GBPUSD");
        // The id is taken before the removal, because removal goes by id and the row is gone
        // afterwards.
        var gbpusd = Row(vm, "GBPUSD")!.SymbolId;

        await vm.RemoveSymbolFromDisplayListAsync(gbpusd);
        Assert.Null(Row(vm, "GBPUSD"));
        vm.Dispose();

        // A new Market Watch for the same client reads the saved list.
        var restarted = NewViewModel();
        try
        {
            Assert.True(await WaitUntil(() => Row(restarted, "EURUSD") != null), "EURUSD did not come back");
            // Absence cannot be polled for, so a fixed pause gives a wrongly restored GBPUSD row
            // time to appear before asserting it is missing.
            await Task.Delay(1500);
            Assert.Null(Row(restarted, "GBPUSD"));

            await restarted.ShowAllSymbolsAsync();
            Assert.True(await WaitUntil(() => Row(restarted, "GBPUSD") != null), "Show all did not bring GBPUSD back");
        }
        finally
        {
            restarted.Dispose();
        }
    }

    [AvaloniaFact]
    public Task Trading_card_buys_at_market_and_refuses_a_closed_market() =>
        InWatchWindowAsync(new[] { "EURUSD", "US30" }, async (vm, view) =>
        {
            view.SetActiveTab("Trading");
            // Pumping the dispatcher builds the trading cards, so their buttons are in the logical
            // tree before the search.
            Dispatcher.UIThread.RunJobs();

            // Finds the button whose DataContext is that symbol's row and which contains a
            // TextBlock with the caption; First throws if there is none.
            Button CardButton(string symbol, string caption) => view.GetLogicalDescendants().OfType<Button>()
                .First(b => b.DataContext is MarketSymbol s && s.Symbol == symbol
                            && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == caption));

            var trading = BriveTraClientService.Instance.Client!.Trading;
            // Positions are read from the client's trading API, not from the UI; a response
            // without data counts as no positions.
            async Task<List<BriveTra.Core.Models.Trading.Positions.Position>> PositionsAsync() =>
                (await trading.GetAllPositionsAsync()).Data?.ToList() ?? new();

            // US30 trades in a closed group: the card's guards keep the order from being sent and
            // journal why; the server's own refusal would journal "Buy rejected: Symbol=...".
            var journal = new InMemoryJournalLog();
            var programJournal = Journal.Log;
            // The global journal is swapped for an in-memory one and restored in the finally
            // block, so later code logs to the program's journal again.
            Journal.Log = journal;
            try
            {
                CardButton("US30", "BUY").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // There is no state to poll for a refusal, so a fixed pause lets the click's
                // asynchronous path finish.
                await Task.Delay(1500);
            }
            finally
            {
                Journal.Log = programJournal;
            }
            Assert.Empty(await PositionsAsync());
            // An entry that names US30 but lacks "Symbol=" shows that the card itself refused the
            // order, not the server.
            Assert.Contains(journal.Snapshot(), e => e.Message.Contains("US30") && !e.Message.Contains("Symbol="));

            // EURUSD: one lot step (0.01) bought at the ask.
            CardButton("EURUSD", "BUY").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var positions = await PositionsAsync();
            // Polls up to 100 times at 100 ms, about 10 seconds, for the position to appear.
            for (var i = 0; i < 100 && positions.Count == 0; i++)
            {
                await Task.Delay(100);
                positions = await PositionsAsync();
            }
            // Single also proves the US30 click opened nothing.
            var position = Assert.Single(positions);
            Assert.Equal(Row(vm, "EURUSD")!.SymbolId, position.SymbolId);
            Assert.Equal(BriveTra.Core.Enums.EnSideType.Buy, position.Side);
            Assert.Equal(0.01, position.Amount, 6);
        });

    [AvaloniaFact]
    public async Task Specification_shows_the_symbols_own_commission_and_margin()
    {
        await using var session = await StandInSession.StartAsync();
        await session.LoginAsync();
        var client = BriveTraClientService.Instance.Client!;
        // The symbol comes straight from the server's symbol list, not from a view model.
        var eurusd = (await client.MarketData.GetAllSymbolsAsync()).Data!.First(s => s.Name == "EURUSD");

        var rows = new SymbolSpecificationViewModel(eurusd).Rows;

        // Stand-in terms for EURUSD: 3.5 per lot commission, 1 % initial margin, contract 100000.
        Assert.Equal("3.5 USD per lot", rows.Single(r => r.Section == "Commissions" && !r.IsSectionHeader).Value);
        var buy = rows.Single(r => r.Name == "Market buy");
        Assert.Equal("0.0100000", buy.Value);
        // Col2 reads like "~1 100.00": the leading tilde and the space group separators are
        // stripped before parsing with the invariant culture.
        var perLot = double.Parse(buy.Col2.TrimStart('~').Replace(" ", ""), System.Globalization.CultureInfo.InvariantCulture);
        // Example: 0.01 × 1.10 × 100000 = 1100; the 1 % band on either side of bid and ask covers
        // price moves and rounding.
        Assert.InRange(perLot, 0.01 * eurusd.Bid * 100000 * 0.99, 0.01 * eurusd.Ask * 100000 * 1.01);
    }

    /// <summary>
    /// Reads a private instance field by name; a missing field makes GetValue throw a
    /// NullReferenceException, and a wrong type fails the cast.
    /// </summary>
    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    /// <summary>
    /// Matches the caption whether the menu item's Header is a plain string or a TextBlock.
    /// </summary>
    private static MenuItem MenuItemOf(SymbolsView view, string handler) =>
        view.FindControl<DataGrid>("SymbolsDataGrid")!.ContextMenu!.Items.OfType<MenuItem>().First(m =>
            (m.Header as string ?? (m.Header as TextBlock)?.Text) == handler);

    [AvaloniaFact]
    public void Export_writes_prices_with_the_symbols_digits_the_spread_in_points_and_the_daily_change()
    {
        var eurusd = new MarketSymbol();
        eurusd.SetValuesWithoutNotification("EURUSD", default, 1.10000, 1.10012, 1.101, 1.099, 5, 100000);
        eurusd.DailyChange = 0.25;

        // BuildCsv is private and static, so it is invoked by reflection with a one-element array
        // of rows.
        var csv = (string)typeof(SymbolsView).GetMethod("BuildCsv", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { new[] { eurusd } })!;

        // Expected fields: the prices at five digits, the spread as (1.10012 − 1.10000) × 1e5 = 12
        // points, and DailyChange 0.25 shown as "+0.25%".
        Assert.Contains("EURUSD;1.10000;1.10012;12;+0.25%;", csv);
    }

    [AvaloniaFact]
    public Task New_Entry_Order_opens_the_pending_order_window_for_the_symbol() =>
        InWatchWindowAsync(new[] { "EURUSD" }, async (vm, view) =>
        {
            var opened = new List<NewTradeWindow>();
            // The class handler records every NewTradeWindow that loads; disposing it at the end
            // of the check removes the handler.
            using var handler = Control.LoadedEvent.AddClassHandler<NewTradeWindow>((w, _) => opened.Add(w));
            // The new order window is expected to take its symbol from the current selection, so
            // the row is selected first.
            vm.CurrentSelectedSymbol = Row(vm, "EURUSD");
            MenuItemOf(view, "New Entry Order").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Pumping the dispatcher lets the new window load, which fires the class handler.
            Dispatcher.UIThread.RunJobs();

            var order = Assert.Single(opened);
            Assert.Equal(OrderMode.PendingOrder, order.ViewModel.OrderMode);
            Assert.Equal("EURUSD", order.ViewModel.SymbolName);
            order.Close();
        });

    [AvaloniaFact]
    public Task Show_Hide_Symbols_clicked_twice_brings_back_every_listed_symbol()
    {
        var names = new[] { "EURUSD", "GBPUSD", "USDJPY", "XAUUSD", "BTCUSD", "US30" };
        return InWatchWindowAsync(names, async (vm, view) =>
        {
            var toggle = MenuItemOf(view, "Show/Hide Symbols");
            toggle.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // The toggle's handler runs asynchronously, so IsChecked is polled; the first click
            // shows every symbol.
            Assert.True(await WaitUntil(() => toggle.IsChecked), "all symbols were not shown");
            toggle.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // The second click puts back the saved display list.
            Assert.True(await WaitUntil(() => !toggle.IsChecked), "the list was not put back");

            Assert.All(names, n => Assert.NotNull(Row(vm, n)));
        });
    }

    [AvaloniaFact]
    public Task Trading_card_shows_the_spread_in_points_and_the_swaps() =>
        InWatchWindowAsync(new[] { "EURUSD" }, async (vm, view) =>
        {
            view.SetActiveTab("Trading");
            Dispatcher.UIThread.RunJobs();

            // Collects the text of every TextBlock bound to the EURUSD row on the trading card.
            var texts = view.GetLogicalDescendants().OfType<TextBlock>()
                .Where(t => t.DataContext is MarketSymbol { Symbol: "EURUSD" }).Select(t => t.Text).ToList();
            // EURUSD: spread 12 points in the stand-in's settings, shown on the badge and the info
            // strip; the client's terms carry no swap, as the specification shows.
            Assert.Equal(2, texts.Count(t => t == "12"));
            Assert.Contains("0/0", texts);
        });

    [AvaloniaFact]
    public async Task Details_show_the_days_high_and_low_the_ticks_carry()
    {
        await using var session = await StandInSession.StartAsync();
        await session.LoginAsync();
        var vm = await ShowingAsync("EURUSD");
        // The Details tab takes its view model from the MainViewModel above it, as in the main view.
        var main = new MainViewModel(null!, vm, new DetailsViewModel(), null!, null!, null!, null!, null!, null!, null!);
        // Unlike in InWatchWindowAsync, the view gets no DataContext of its own and inherits the
        // MainViewModel from the Border.
        var view = new SymbolsView();
        var window = new Window { Width = 400, Height = 800, Content = new Border { DataContext = main, Child = view } };
        try
        {
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var row = Row(vm, "EURUSD")!;
            vm.CurrentSelectedSymbol = row;
            view.SetActiveTab("MarketWatch");
            Dispatcher.UIThread.RunJobs();

            var details = Field<DetailsViewModel>(view, "_detailsViewModel");
            // The stand-in's day began before this login, so its high lies above the bids seen since.
            Assert.True(await WaitUntil(() => { Dispatcher.UIThread.RunJobs(); return details.BidHigh == row.High; }),
                $"bid high {details.BidHigh}, day's high {row.High}, since the login {row.BidHigh}");
            Assert.Equal(row.Low!.Value, details.BidLow);
            // The ask high is the day's high plus the current spread; for example, a high of
            // 1.10100 with spread 0.00012 gives 1.10112.
            Assert.Equal(row.High!.Value + row.Spread, details.AskHigh, 10);
        }
        finally
        {
            window.Close();
            vm.Dispose();
        }
    }

    [AvaloniaFact]
    public Task Details_show_prices_with_the_symbols_digits() =>
        InWatchWindowAsync(new[] { "USDJPY" }, (vm, view) =>
        {
            vm.CurrentSelectedSymbol = Row(vm, "USDJPY");
            view.SetActiveTab("MarketWatch");
            Dispatcher.UIThread.RunJobs();

            // USDJPY: 3 digits in the stand-in's settings.
            Assert.Matches(@"^\d+\.\d{3}$", view.FindControl<TextBlock>("DetailsBidValue")!.Text);
            // The check is synchronous, so it returns a completed task.
            return Task.CompletedTask;
        });

    [AvaloniaFact]
    public Task Ticks_tab_ask_line_crosshairs_and_grids_follow_their_buttons() =>
        InWatchWindowAsync(new[] { "EURUSD" }, async (vm, view) =>
        {
            vm.CurrentSelectedSymbol = Row(vm, "EURUSD");
            view.SetActiveTab("Ticks");
            Dispatcher.UIThread.RunJobs();
            // The ask scatter stays null until the first tick is drawn on the chart.
            Assert.True(await WaitUntil(() => { Dispatcher.UIThread.RunJobs(); return Field<ScottPlot.Plottables.Scatter?>(view, "_ticksAskScatter") != null; }),
                "no tick reached the chart");

            // Buttons are matched by their Content; clicking Ask Line and Grids turns both off, as
            // the assertions below show.
            foreach (var caption in new[] { "Ask Line", "Grids" })
                view.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, caption))
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Crosshairs start off: a mouse move over the chart draws none.
            var plot = view.FindControl<ScottPlot.Avalonia.AvaPlot>("TicksChartPlot")!;
            var window = TopLevel.GetTopLevel(view)!;
            // The point (50, 50) inside the plot is translated to window coordinates for the
            // headless mouse move.
            window.MouseMove(Avalonia.VisualExtensions.TranslatePoint(plot, new Avalonia.Point(50, 50), window)!.Value);

            // The next ticks redraw the chart with the ask line and the ladder as they were set.
            var firstScatter = Field<ScottPlot.Plottables.Scatter>(view, "_ticksAskScatter");
            Assert.True(await WaitUntil(() => { Dispatcher.UIThread.RunJobs(); return !ReferenceEquals(firstScatter, Field<ScottPlot.Plottables.Scatter>(view, "_ticksAskScatter")); }),
                "no tick redrew the chart");
            Assert.False(Field<ScottPlot.Plottables.Scatter>(view, "_ticksAskScatter").IsVisible);
            // Every ladder line must be hidden; an empty ladder list also passes.
            Assert.All(Field<List<ScottPlot.Plottables.HorizontalLine>>(view, "_ticksLadderLines"), l => Assert.False(l.IsVisible));
            Assert.False(Field<ScottPlot.Plottables.VerticalLine>(view, "_ticksVCross").IsVisible);
        });
}
