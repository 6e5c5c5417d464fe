/*
 * Integration tests for the client services against a trading server started inside each test.
 * They cover login and saved accounts, candle loading through the memory and disk caches,
 * indicator calculation and its cache, oscillator rendering, account events, order sending, the
 * theme and the settings folder. Most services are process-wide singletons, so every class joins
 * one collection that runs without parallelism. Each test puts back what it changes, such as saved
 * accounts, cached candles, the theme or an environment variable, in a finally block.
 * Server-backed tests start a session through StartAsync and log in before they load symbols,
 * charts or orders.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Trading.Orders;
using GARVARIA.Application.Indicators;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Interface;
using GARVARIA.Infrastructure.Journal;
using GARVARIA.Infrastructure.Services;
using Xunit;

namespace Tests.GARVARIAInfrastructure;

// The services are process-wide singletons, so these tests run one after another.
[CollectionDefinition("GARVARIAInfrastructure", DisableParallelization = true)]
public class GarvariaInfrastructureCollection
{
}

[Collection("GARVARIAInfrastructure")]
public class LoginTests
{
    [Fact]
    public async Task Login_goes_to_the_configured_server_and_sets_the_session()
    {
        await using var server = await StandInSession.StartAsync();

        // No licence API is configured: the companies list stays empty and the setting decides.
        Assert.Empty(await new CompaniesApiService().FetchCompaniesAsync());
        // The server name used by the session resolves to the address the test server listens on.
        Assert.Equal(server.BaseUrl, AccountsManagerService.Instance.GetServerUrl("Stand-in"));

        // One login must set the token, the authenticated user id from the response's client, the
        // client's base URL and the token held by the request service.
        var response = await server.LoginAsync();

        Assert.False(string.IsNullOrEmpty(response.Token));
        Assert.True(AuthenticationService.Instance.IsAuthenticated);
        Assert.Equal(response.Client!.Id, AuthenticationService.Instance.UserId);
        Assert.Equal(server.BaseUrl, BriveTraClientService.Instance.CurrentBaseUrl);
        Assert.True(RequestsApiService.HasAuthorizationToken());

        // Logout must clear both the authentication state and the request token.
        await BriveTraClientService.Instance.LogoutAsync();
        Assert.False(AuthenticationService.Instance.IsAuthenticated);
        Assert.False(RequestsApiService.HasAuthorizationToken());
    }

    [Fact]
    public async Task Saved_account_logs_in_again_by_itself()
    {
        await using var server = await StandInSession.StartAsync();
        var response = await server.LoginAsync();
        // Saves the session's account with its login and password, so AutoLoginAsync has something
        // to log in with.
        AccountsManagerService.Instance.AddOrUpdateAccount(response, "Stand-in", "5001", "Trader#1");
        try
        {
            // The saved password is not the plain Base64 of older files, which still read back.
            var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Trader#1"));
            Assert.NotEqual(base64, AccountsManagerService.Instance.GetLastActiveAccount().Password);
            Assert.Equal("Trader#1", AccountsManagerService.Instance.DecryptPassword(base64));
            // Logging out first means the checks below can pass only if AutoLoginAsync logs in
            // again from the saved account.
            await BriveTraClientService.Instance.LogoutAsync();

            Assert.True(await AccountsManagerService.Instance.AutoLoginAsync());

            Assert.True(AuthenticationService.Instance.IsAuthenticated);
            // The credentials read back are the plain login and password, so the stored form is
            // decrypted on the way in.
            Assert.Equal(("5001", "Trader#1"), AuthenticationService.Instance.GetCredentials());
            Assert.Equal(server.BaseUrl, BriveTraClientService.Instance.CurrentBaseUrl);
        }
        finally
        {
            // The saved list lives in the user's settings folder; the test leaves it as it was.
            AccountsManagerService.Instance.RemoveAccount("5001", "Stand-in");
        }
    }

    [Fact]
    public async Task Wrong_password_is_refused()
    {
        await using var server = await StandInSession.StartAsync();

        // The exception type is not pinned; the test only requires the login to fail and the
        // session to stay unauthenticated.
        await Assert.ThrowsAnyAsync<Exception>(() => server.LoginAsync("5001", "wrong"));

        Assert.False(AuthenticationService.Instance.IsAuthenticated);
    }

    [Fact]
    public async Task Login_fails_when_the_server_is_down()
    {
        // The server is started only to get a real address, then disposed so that nothing listens
        // there.
        var server = await StandInSession.StartAsync();
        var url = server.BaseUrl;
        await server.DisposeAsync();

        // Reinitialising points the client at the dead address before the login attempt.
        await BriveTraClientService.Instance.ReinitializeAsync(url);
        await Assert.ThrowsAnyAsync<Exception>(() => BriveTraClientService.Instance.LoginAsync("5001", "Trader#1", url));

        Assert.False(AuthenticationService.Instance.IsAuthenticated);
    }
}

[Collection("GARVARIAInfrastructure")]
public class ChartDataTests
{
    private static (ChartDataService Data, ChartingService Charting, IndicatorCacheService IndicatorCache, IndicatorService Indicators) CreateServices()
    {
        // Joined as the program's container joins them.
        var candleCache = new CandleCacheService();
        var indicatorCache = new IndicatorCacheService();
        var indicators = new IndicatorService((IndicatorPersistenceService?)null);
        IndicatorBootstrapper.RegisterAllIndicators(indicators);
        // ChartingService and ChartDataService receive the same two cache instances, so candles
        // and indicator values stored through one are visible to the other.
        var charting = new ChartingService(candleCache, indicatorCache, new RequestsApiService(), indicators);
        return (new ChartDataService(candleCache, indicatorCache, indicators, charting), charting, indicatorCache, indicators);
    }

    private static async Task<BriveTra.Core.Models.ValueObject.SymbolId> EurUsdAsync()
    {
        var symbols = new SymbolCacheService();
        await symbols.LoadSymbolsAsync();
        // Resolves the symbol id by name from a freshly loaded symbol cache; a missing symbol
        // throws here on the null-forgiving access.
        return symbols.GetSymbolByName("EURUSD")!.Id;
    }

    [Fact]
    public async Task Candles_come_from_the_server_then_from_the_cache()
    {
        await using var server = await StandInSession.StartAsync();
        await server.LoginAsync();
        var symbolId = await EurUsdAsync();
        var (data, _, _, _) = CreateServices();

        // forceReload fetches from the server; the 200 candles must come back in strictly rising
        // time order.
        Assert.True(await data.LoadLastCandlesAsync(symbolId, "EURUSD", 1, 200, forceReload: true));
        var first = data.GetChartData("EURUSD", 1);
        Assert.Equal(200, first.Count);
        Assert.True(first.Zip(first.Skip(1)).All(p => p.First.Time < p.Second.Time));

        // With the server gone, the second load is served from the candle cache.
        await server.StopAsync();
        // Clear drops the chart data held in memory, so the reload cannot reuse it.
        data.Clear();
        Assert.True(await data.LoadLastCandlesAsync(symbolId, "EURUSD", 1, 200));
        Assert.Equal(first.Last().Time, data.GetChartData("EURUSD", 1).Last().Time);
    }

    [Fact]
    public async Task Candle_cache_serves_a_request_longer_than_its_memory_tail_from_disk()
    {
        // With a memory tail of 100 and 300 candles saved, a request for 250 must read the older
        // 150 from disk.
        var cache = new CandleCacheService { HotTailSize = 100 };
        var symbolId = new BriveTra.Core.Models.ValueObject.SymbolId(990001);
        var start = new DateTime(2024, 1, 1);
        var candles = Enumerable.Range(0, 300)
            .Select(i => new GARVARIA.Domain.Models.OHLCData { Time = start.AddMinutes(i), Open = 1, High = 1, Low = 1, Close = 1 })
            .ToList();
        // The cache is cleared before and after, so files from an earlier run cannot affect the
        // load.
        cache.ClearCache(symbolId, 1);
        try
        {
            await cache.SaveCandlesAsync(symbolId, 1, candles);

            var loaded = await cache.LoadLastCandlesAsync(symbolId, 1, 250);

            // The result must be the last 250 saved candles, from the 50th onward, in order.
            Assert.Equal(candles.Skip(50).Select(c => c.Time), loaded.Select(c => c.Time));
            // Days after the last cached minute the cache has a gap; within that minute it has none.
            Assert.True(await cache.HasGapAsync(symbolId, 1, candles[^1].Time.AddDays(3)));
            Assert.False(await cache.HasGapAsync(symbolId, 1, candles[^1].Time.AddSeconds(30)));
        }
        finally
        {
            cache.ClearCache(symbolId, 1);
        }
    }

    [Fact]
    public async Task Scrolling_back_past_a_short_cache_brings_the_candles_just_before_the_view()
    {
        await using var server = await StandInSession.StartAsync();
        await server.LoginAsync();
        var symbolId = await EurUsdAsync();
        var candleCache = new CandleCacheService();
        var charting = new ChartingService(candleCache, new IndicatorCacheService(), new RequestsApiService(),
            new IndicatorService((IndicatorPersistenceService?)null));
        const int m15 = 3;
        // Clearing first makes the initial load come from the server with its full history.
        candleCache.ClearCache(symbolId, m15);
        try
        {
            var history = (await charting.LoadInitialChartAsync(symbolId, m15, 1000)).Candles;
            // More than 150 candles leaves over 120 server candles before the view, which starts
            // 30 from the end, so 100 can be served.
            Assert.True(history.Count > 150);
            // The cache holds only the newest 50 candles, the server a longer history.
            candleCache.ClearCache(symbolId, m15);
            var cached = history.GetRange(history.Count - 50, 50);
            await candleCache.SaveCandlesAsync(symbolId, m15, cached);

            // The view starts 20 candles into the cache, so the cache has too few before it.
            var result = await charting.LoadMoreCandlesAsync(symbolId, m15, cached[20].Time, 100);

            Assert.Equal("Server", result.Source);
            Assert.Equal(100, result.Candles.Count);
            // The 100 candles end at cached[19], the one just before the view's first candle, so
            // no candle is skipped or repeated at the join.
            Assert.Equal(cached[19].Time, result.Candles[^1].Time);
        }
        finally
        {
            candleCache.ClearCache(symbolId, m15);
        }
    }

    [Fact]
    public async Task Refreshed_candles_reach_only_their_own_symbol()
    {
        await using var server = await StandInSession.StartAsync();
        await server.LoginAsync();
        var symbols = new SymbolCacheService();
        await symbols.LoadSymbolsAsync();
        var (data, charting, _, _) = CreateServices();
        var gbp = symbols.GetSymbolByName("GBPUSD")!.Id;
        Assert.True(await data.LoadLastCandlesAsync(symbols.GetSymbolByName("EURUSD")!.Id, "EURUSD", 1, 50, forceReload: true));
        Assert.True(await data.LoadLastCandlesAsync(gbp, "GBPUSD", 1, 50, forceReload: true));
        var notified = new List<string>();
        // The handler records the symbol name of each refresh event.
        data.CandlesRefreshed += (_, name, _) => notified.Add(name);

        await charting.DeltaSyncLatestAsync(gbp, 1);

        Assert.Equal("GBPUSD", Assert.Single(notified));
        // Every EURUSD close must lie below every GBPUSD close, so GBPUSD candles written into the
        // EURUSD series would fail this check.
        Assert.True(data.GetChartData("EURUSD", 1).Max(c => c.Close) < data.GetChartData("GBPUSD", 1).Min(c => c.Close));
    }

    [Fact]
    public void A_tick_on_an_hourly_chart_moves_the_hours_candle()
    {
        var (data, _, _, _) = CreateServices();
        const int h1 = 5;
        var now = DateTime.UtcNow;
        // The start of the current hour, so a tick now falls inside this candle instead of opening
        // a new one.
        var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        data.UpdateChartData("EURUSD", h1, [new GARVARIA.Domain.Models.OHLCData { Time = hour, Open = 1.1, High = 1.1, Low = 1.1, Close = 1.1 }]);

        // The tick at 1.2 must raise the high and set the close of the same candle; a second
        // candle would fail the single-item check.
        data.AddTick("EURUSD", 1.2, h1);

        var candle = Assert.Single(data.GetChartData("EURUSD", h1));
        Assert.Equal((hour, 1.2, 1.2), (candle.Time, candle.High, candle.Close));
    }

    [Fact]
    public async Task Indicator_values_are_calculated_then_served_from_the_indicator_cache()
    {
        await using var server = await StandInSession.StartAsync();
        await server.LoginAsync();
        var symbolId = await EurUsdAsync();
        var (data, charting, indicatorCache, indicators) = CreateServices();
        Assert.True(await data.LoadLastCandlesAsync(symbolId, "EURUSD", 2, 150, forceReload: true));
        var candles = data.GetChartData("EURUSD", 2);

        var rsi = indicators.CreateInstance("RSI");
        // The first calculation computes RSI over every loaded candle and stores the values in the
        // indicator cache.
        var result = await charting.CalculateIndicatorAsync(symbolId, 2, rsi, candles);

        Assert.True(result.Success, result.Message);
        Assert.Equal(candles.Count, rsi.Values.Count);
        Assert.All(rsi.Values.Where(v => v.Value.HasValue), v => Assert.InRange(v.Value!.Value, 0, 100));

        // A new instance with the same type and inputs on the same candles is answered wholly from
        // the cache, and the cache holds one value per candle.
        var again = await charting.CalculateIndicatorAsync(symbolId, 2, indicators.CreateInstance("RSI"), candles);
        Assert.Equal("Cache (Perfect Hit)", again.Source);
        Assert.Equal(candles.Count, (await indicatorCache.LoadIndicatorValuesAsync(symbolId, 2, rsi)).Count);
    }
}

[Collection("GARVARIAInfrastructure")]
public class IndicatorRendererTests
{
    // The renderer finds an oscillator pane's plot by the names GetPlot and Plot.
    private sealed class Pane
    {
        public ScottPlot.Plot Plot { get; } = new();
        public Pane GetPlot() => this;
    }

    [Fact]
    public void Rsi_pane_keeps_the_users_zoom_on_a_data_update()
    {
        var pane = new Pane();
        var renderer = new GARVARIA.Infrastructure.Rendering.ScottPlotIndicatorRenderer();
        // The provider returns the same pane for any argument, so the renderer draws onto the plot
        // that the test inspects.
        renderer.SetOscillatorPaneProvider(_ => pane);
        var start = new DateTime(2024, 1, 1);
        var rsi = new GARVARIA.Domain.Models.Indicators.IndicatorInstance { Type = "RSI", DisplayName = "RSI(14)" };
        // Fifty RSI values from 40 to 59, one per minute.
        rsi.Series["RSI"] = Enumerable.Range(0, 50).Select(i => (start.AddMinutes(i), (double?)(40 + i % 20))).ToList();
        var definition = new GARVARIA.Domain.Models.Indicators.IndicatorDefinition { Type = "RSI" };
        var plot = pane.Plot;

        renderer.Render(rsi, definition, plot);
        // A zoom on the bottom and right axes, as a user would set it; the second render must
        // leave these limits unchanged.
        plot.Axes.SetLimits(10, 30, 20, 80, plot.Axes.Bottom, plot.Axes.Right);
        renderer.Render(rsi, definition, plot);

        var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        Assert.Equal((10.0, 30.0, 20.0, 80.0), (limits.Left, limits.Right, limits.Bottom, limits.Top));
    }
}

[Collection("GARVARIAInfrastructure")]
public class AccountEventTests
{
    [Fact]
    public async Task Market_order_raises_an_account_summary_update()
    {
        await using var server = await StandInSession.StartAsync();
        // Tracking is started before login, and the handler is attached before the order, so an
        // update raised right after the fill cannot be missed.
        ManagerEventBus.Instance.StartAutoTracking();
        await server.LoginAsync();
        var client = BriveTraClientService.Instance.Client!;
        // Continuations run asynchronously, so setting the result inside the event handler does
        // not run the test's code on the thread that raised the event.
        var summary = new TaskCompletionSource<AccountSummary>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<AccountSummary> handler = (_, s) => summary.TrySetResult(s);
        ManagerEventBus.Instance.AccountSummaryUpdated += handler;
        try
        {
            var symbols = new SymbolCacheService();
            await symbols.LoadSymbolsAsync();
            var order = await client.Trading.OpenMarketOrderAsync(
                new NewMarketOrderRequest(EnSideType.Buy, 0.1, symbols.GetSymbolByName("EURUSD")!.Id));
            Assert.True(order.Success, order.Message);

            // The wait is bounded at 15 seconds, so a missing event fails the test instead of
            // hanging it.
            var raised = await summary.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.NotNull(raised);
        }
        finally
        {
            // Detaching the handler stops the singleton bus from holding this test's completion
            // source.
            ManagerEventBus.Instance.AccountSummaryUpdated -= handler;
        }
    }
}

[Collection("GARVARIAInfrastructure")]
public class OrderSenderTests
{
    [Fact]
    public async Task Stop_limit_order_is_placed_as_a_stop_order()
    {
        await using var server = await StandInSession.StartAsync();
        await server.LoginAsync();
        var client = BriveTraClientService.Instance.Client!;
        // The symbol list is loaded before the cached EURUSD quote is read below.
        await new SymbolCacheService().LoadSymbolsAsync();
        var ask = client.MarketData.GetCachedSymbolByName("EURUSD")!.Ask;
        // A buy 0.01 above the ask, rounded to five decimals, sits above the market as a buy stop
        // price must.
        var order = new GARVARIA.Domain.Models.Trading.Order
        {
            Symbol = "EURUSD", Side = GARVARIA.Domain.Models.Trading.OrderSide.Buy, Volume = 0.1m,
            Type = GARVARIA.Domain.Models.Trading.OrderType.StopLimit, Price = (decimal)Math.Round(ask + 0.01, 5)
        };

        await new GARVARIA.Infrastructure.Trading.BriveTraOrderSender(client).SendAsync(order);

        Assert.Equal(GARVARIA.Domain.Models.Trading.OrderStatus.Pending, order.Status);
        // The sender places the stop-limit as a plain buy stop, and exactly one pending order must
        // exist on the server afterwards.
        Assert.Equal(EnPendingType.BuyStop, Assert.Single((await client.Trading.GetAllPendingOrdersAsync()).Data!).Type);
    }
}

[Collection("GARVARIAInfrastructure")]
public class ThemeTests
{
    // The theme is applied to the running Application, on its UI thread.
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void Theme_choice_is_saved_and_read_back()
    {
        var theme = ThemeService.Instance;
        var previous = theme.CurrentMode;
        try
        {
            // LoadSavedTheme returns true when the saved choice is dark and false when it is
            // light; after each call the mode must still be the one just saved.
            theme.SetMode(ThemeMode.Dark);
            Assert.True(theme.IsDarkMode);
            Assert.True(theme.LoadSavedTheme());
            Assert.Equal(ThemeMode.Dark, theme.CurrentMode);

            theme.SetMode(ThemeMode.Light);
            Assert.False(theme.LoadSavedTheme());
            Assert.Equal(ThemeMode.Light, theme.CurrentMode);

            theme.SetMode(ThemeMode.Auto);
            // For Auto the return value is not checked, only that the mode stays Auto after it is
            // read back.
            theme.LoadSavedTheme();
            Assert.Equal(ThemeMode.Auto, theme.CurrentMode);
        }
        finally
        {
            // The previous mode is restored, so the saved setting is left as the test found it.
            theme.SetMode(previous);
        }
    }
}

[Collection("GARVARIAInfrastructure")]
public class SettingsFolderTests
{
    [Fact]
    public void First_start_writes_into_the_user_folder_it_creates_not_the_working_folder()
    {
        // The variable is saved so that the finally block can restore it for later tests.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // A fresh folder under temp, unique per run, so the journal has to create the settings
        // directories itself.
        var root = Path.Combine(Path.GetTempPath(), "garvaria-first-start", Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        try
        {
            // Constructing the journal is enough to create the Journal folder under the
            // application data folder inside the configured root.
            new FileBasedJournalLog();

            Assert.True(Directory.Exists(Path.Combine(root, Brand.AppDataFolder, "Journal")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }
}
