/*
 * Tests a set of tool windows and services. The calculator view model is driven key by key, and
 * the workspace template manager saves, lists and deletes template files. Sound settings keep
 * their value into a fresh SoundService, symbol specification rows are checked, and the assembly
 * metadata ties the update feed URL to the API base URL. ToolsServerTests starts a local
 * TradingServer.StandIn server per test. Against it, the tests cover the AI chat (routed through a
 * replaced cached HttpClient), custom symbols, templates that reopen charts, the forex calculator,
 * device sessions with a password change, and an update manifest whose downloaded package hash is
 * checked. Tests that change files or settings restore them in finally blocks.
 */
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GARVARIA.Application.Services;
using GARVARIA.Application.Update;
using GARVARIA.Domain.Branding;
using GARVARIA.UI.Services.AiAssistant;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.ViewModels.ToolWindow;
using GARVARIA.Infrastructure.Services;
using System.Net.Http.Json;
using System.Text.Json;
using GARVARIA.UI.Views.ToolWindow;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests.GARVARIAUI;

/// <summary>
/// Calculator behaviour through the view model's commands alone, with no window.
/// </summary>
public class ToolsCalculatorTests
{
    /// <summary>
    /// Maps each key label to its command. Any other string is typed one character at a time, so
    /// "123" is three DigitCommand calls. The display is read after all keys.
    /// </summary>
    private static string Press(CalculatorViewModel vm, params string[] keys)
    {
        foreach (var key in keys)
        {
            switch (key)
            {
                case "+" or "-" or "*" or "/": vm.OperatorCommand.Execute(key); break;
                case ".": vm.DecimalCommand.Execute(null); break;
                case "=": vm.EqualsCommand.Execute(null); break;
                case "%": vm.PercentCommand.Execute(null); break;
                case "√": vm.SquareRootCommand.Execute(null); break;
                case "±": vm.NegateCommand.Execute(null); break;
                case "⌫": vm.BackspaceCommand.Execute(null); break;
                case "MS": vm.MemoryStoreCommand.Execute(null); break;
                case "M+": vm.MemoryAddCommand.Execute(null); break;
                case "MR": vm.MemoryRecallCommand.Execute(null); break;
                default: foreach (var d in key) vm.DigitCommand.Execute(d.ToString()); break;
            }
        }
        return vm.Display;
    }

    [Fact]
    public void Operators_chain_left_to_right_and_repeat_on_equals()
    {
        var vm = new CalculatorViewModel();
        // Pressing * finishes the pending 2 + 3 first, so the display shows 5 and operators run
        // left to right.
        Assert.Equal("5", Press(vm, "2", "+", "3", "*"));
        // 4 then = gives 5 × 4 = 20, and the expression line keeps the finished operation.
        Assert.Equal("20", Press(vm, "4", "="));
        Assert.Equal("5 × 4 =", vm.Expression);
        // A second = repeats the last operation, × 4, on 20, giving 80.
        Assert.Equal("80", Press(vm, "="));
        // The display shows 0.3, not the double sum 0.30000000000000004.
        Assert.Equal("0.3", Press(new CalculatorViewModel(), "0", ".", "1", "+", "0", ".", "2", "="));
        // Backspace drops the 3 from 123 and ± turns 12 into −12.
        Assert.Equal("-12", Press(new CalculatorViewModel(), "123", "⌫", "±"));
    }

    [Fact]
    public void Percent_root_memory_and_errors()
    {
        // With 200 + pending, 10 % becomes 10 % of 200, which is 20, and = gives 220.
        Assert.Equal("220", Press(new CalculatorViewModel(), "200", "+", "10", "%", "="));
        // √ applies to the number being typed: √16 is 4, and 9 + 4 gives 13.
        Assert.Equal("13", Press(new CalculatorViewModel(), "9", "+", "16", "√", "="));

        var vm = new CalculatorViewModel();
        // The root of −9 ends in an error text rather than a number.
        Assert.Equal("Invalid input", Press(vm, "9", "±", "√"));
        // Typing after an error starts a new number.
        Assert.Equal("7", Press(vm, "7"));
        Assert.Equal("Cannot divide by zero", Press(vm, "/", "0", "="));

        vm = new CalculatorViewModel();
        // MS stores 5 and M+ adds 3, so memory holds 8. Typing 1 and then MR shows 8 in place of
        // the 1.
        Press(vm, "5", "MS", "3", "M+");
        Assert.True(vm.HasMemory);
        Assert.Equal("8", Press(vm, "1", "MR"));
    }
}

[Collection("GARVARIAUI")]
public class ToolsWindowTests
{
    [AvaloniaFact]
    public void Template_saved_is_listed_loaded_and_deleted_from_the_window()
    {
        // The template is saved under a name with 8 random hex characters, so runs and other files
        // don't collide.
        var service = new WorkspaceTemplateService();
        var name = "tools-test-" + Guid.NewGuid().ToString("N")[..8];
        var path = service.SaveCurrentAsTemplate(name);
        try
        {
            var window = new TemplateManagerWindow();
            // The window fills its only ListBox from the saved templates when it is constructed,
            // so the new file is listed before Show.
            var list = window.GetLogicalDescendants().OfType<ListBox>().Single();
            var item = ((IEnumerable)list.ItemsSource!).Cast<TemplateFileInfo>().Single(t => t.Name == name);
            service.LoadTemplateFromFile(item.Path);

            // the card's delete button carries the template's path as its Tag
            window.Show();
            // RunJobs lets the shown window build its template cards before the visual tree is
            // searched for the delete button.
            Dispatcher.UIThread.RunJobs();
            var delete = window.GetVisualDescendants().OfType<Button>().First(b => b.Tag as string == item.Path);
            delete.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.Close();
            // After the delete, the file is gone, the list no longer has the name, and a second
            // DeleteTemplate of the same path returns false.
            Assert.False(File.Exists(path));
            Assert.DoesNotContain(((IEnumerable)list.ItemsSource!).Cast<TemplateFileInfo>(), t => t.Name == name);
            Assert.False(service.DeleteTemplate(path));
        }
        finally
        {
            // File.Delete does nothing for a missing file, so this cleanup runs whether or not the
            // window's delete already removed it.
            File.Delete(path);
        }
    }
}

[Collection("GARVARIAUI")]
public class ToolsSpecificationTests
{
    [AvaloniaFact]
    public void Sound_settings_turn_sounds_off_and_keep_it_for_the_next_start()
    {
        // The sound window has one CheckBox, and changing it updates SoundService.Instance at
        // once.
        var window = (SoundSettingsWindow)TradingWindowManager.Instance.ShowSoundSettingsWindow()!;
        var enabled = window.GetLogicalDescendants().OfType<CheckBox>().Single();
        try
        {
            enabled.IsChecked = false;
            Assert.False(SoundService.Instance.IsEnabled);
            // A new instance through the non-public constructor reads the saved setting as the
            // next program start would.
            var nextStart = (SoundService)Activator.CreateInstance(typeof(SoundService), nonPublic: true)!;
            Assert.False(nextStart.IsEnabled);
        }
        finally
        {
            // Turning sounds back on in finally keeps the saved setting from reaching later tests
            // and runs.
            enabled.IsChecked = true;
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Specification_gives_tick_size_with_the_symbols_digits_and_its_tick_value()
    {
        // Only the fields the specification rows use are set.
        var eurusd = new BriveTra.Core.Models.Market.Symbols.Symbol { Id = new SymbolId(901), Name = "EURUSD", Digits = 5, TickSize = 0.00001, ContractSize = 100000 };
        var rows = new SymbolSpecificationViewModel(eurusd).Rows;
        // The tick size is shown with the symbol's 5 digits.
        Assert.Equal("0.00001", rows.Single(r => r.Name == "Tick size").Value);
        // Tick value is tick size times contract size: 0.00001 × 100000 = 1.
        Assert.Equal("1", rows.Single(r => r.Name == "Tick value").Value);
        var captions = rows.First(r => r.IsColumnHeader);
        // The first column-header row gives the captions of the two value columns.
        Assert.Equal(("Quotes", "Trade"), (captions.Value, captions.Col2));
    }

    [Fact]
    public void Update_feed_setting_points_at_the_stand_ins_feed_by_default()
    {
        // ToDictionary would throw if the assembly had two metadata entries with the same key.
        var meta = typeof(GARVARIA.UI.App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value);
        Assert.Equal(meta["Branding.ApiBaseUrl"] + "/updates/manifest.json", meta["Branding.UpdateFeedUrl"]);
    }
}

[Collection("GARVARIAUI")]
public class ToolsServerTests : IAsyncLifetime
{
    /// <summary>
    /// A fresh server per test, since xUnit builds a new class instance for each test.
    /// </summary>
    private WebApplication _server = null!;
    private string _baseUrl = null!;

    public async Task InitializeAsync()
    {
        _server = TradingServer.StandIn.Create("http://127.0.0.1:0");
        await _server.StartAsync();
        _baseUrl = _server.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// The provider's own host can't be reached, so its shared HttpClient is pointed at the stand-in's
    /// Anthropic-shaped route (the https-only CustomProxyBaseUrl can't name the plain-http stand-in).
    /// </summary>
    private void RouteProviderToStandIn(string providerBaseUrl)
    {
        // The factory type is reached by name and its static private _cache by reflection.
        // Replacing the cached client for a base URL sends that provider's requests to _baseUrl
        // instead.
        var factory = typeof(AiChatService).Assembly.GetType("GARVARIA.UI.Services.AiAssistant.AiHttpClientFactory")!;
        var cache = (IDictionary)factory.GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        lock (cache)
            cache[providerBaseUrl] = new HttpClient { BaseAddress = new Uri(_baseUrl) };
    }

    [AvaloniaFact]
    public async Task Ai_request_is_built_from_the_active_chart_and_the_answer_returned()
    {
        // The route is set before the chat service exists, so its first request already takes the
        // replaced client.
        RouteProviderToStandIn("https://api.anthropic.com");
        Brand.SetRuntimeOverride("ApiBaseUrl", _baseUrl);
        // The token found before the test is kept and written back in finally.
        var hadToken = AiTokenVault.TryRead();
        try
        {
            await LoginWindowModel.LoginToServerAsync("5001", "Trader#1", "Stand-in", false);
            var host = new MdiHost();
            new Window { Width = 1000, Height = 700, Content = host }.Show();
            MdiChartService.Instance.Initialize(host);
            var chart = (StockChartView)(await MdiChartService.Instance.OpenChartAsync("XAUUSD", new SymbolId(4)))!.Content!;
            // Waits up to about 10 seconds for candles without failing here. The snapshot asserts
            // below catch an empty chart.
            for (int i = 0; i < 200 && (chart.StockChart.Candles?.Count ?? 0) == 0; i++)
                await Task.Delay(50);

            // The snapshot is taken from the active chart: XAUUSD on M1 with 2 digits and between
            // 1 and 200 candles.
            var snapshot = ChartAiSnapshotProvider.TryCapture();
            Assert.Equal("XAUUSD", snapshot!.SymbolName);
            Assert.Equal("M1", snapshot.TimeframeLabel);
            Assert.Equal(2, snapshot.Digits);
            Assert.InRange(snapshot.Candles.Count, 1, 200);

            AiTokenVault.Save("test-token");
            new AiSettings { Provider = AiProvider.Anthropic }.Save();
            // The service gets a function, so each question takes a fresh snapshot of the active
            // chart.
            var service = new AiChatService(() => ChartAiSnapshotProvider.TryCapture());
            var reply = await service.AskAsync(new[] { new AiChatTurn(AiChatRole.User, "Where is support?") }, CancellationToken.None);
            Assert.False(reply.IsError, reply.Text);
            // The reply must name the chart's symbol and repeat the question, which shows both
            // reached the request.
            Assert.Contains("XAUUSD", reply.Text);
            Assert.Contains("Where is support?", reply.Text);

            // Saving null leaves no token, and the next question must come back as an error rather
            // than throw.
            AiTokenVault.Save(null);
            Assert.True((await service.AskAsync(new[] { new AiChatTurn(AiChatRole.User, "Hi") }, CancellationToken.None)).IsError);
        }
        finally
        {
            AiTokenVault.Save(hadToken);
            try { await BriveTraClientService.Instance.LogoutAsync(); } catch { }
            AuthenticationService.Instance.Logout();
        }
    }

    [AvaloniaFact]
    public async Task Custom_symbol_needs_a_name_then_is_listed_and_kept()
    {
        Brand.SetRuntimeOverride("ApiBaseUrl", _baseUrl);
        await LoginWindowModel.LoginToServerAsync("5001", "Trader#1", "Stand-in", false);
        var name = "CUST" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        // The custom symbols file lives under the user's application data folder. Its earlier
        // content is kept for the finally block.
        var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand.AppDataFolder, "Config", "custom-symbols.json");
        var saved = File.Exists(store) ? File.ReadAllText(store) : null;
        try
        {
            var symbols = new SymbolsWindowViewModel();
            // The symbol list loads asynchronously, and SelectSymbolByName needs it finished.
            await symbols.InitializationTask;

            var dialog = new GARVARIA.UI.Views.CustomSymbolWindow();
            var form = (CustomSymbolWindowViewModel)dialog.DataContext!;
            dialog.Show();
            // RunJobs builds the dialog's controls so the OK button can be found.
            Dispatcher.UIThread.RunJobs();
            var ok = dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "OK");
            // OK with an empty short name keeps the dialog open and shows the error text.
            ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(dialog.IsVisible);
            Assert.Equal("Enter the symbol's Short Name.", dialog.FindControl<TextBlock>("ErrorText")!.Text);

            form.ShortName = name;
            form.Digits = "3";
            form.TickSize = "0.001";
            // With a name, digits and tick size filled in, OK closes the dialog and the symbol is
            // listed with tick size 0.001.
            ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.False(dialog.IsVisible);
            Assert.True(symbols.SelectSymbolByName(name));
            Assert.Equal("0.001", symbols.SpecificationRows.Single(r => r.Name == "Tick size").Value);

            // a new dialog, as after a restart, lists it from the saved settings
            var again = new SymbolsWindowViewModel();
            await again.InitializationTask;
            Assert.True(again.SelectSymbolByName(name));
        }
        finally
        {
            // The file is put back as it was, or removed if there was none before.
            if (saved == null) File.Delete(store); else File.WriteAllText(store, saved);
            try { await BriveTraClientService.Instance.LogoutAsync(); } catch { }
            AuthenticationService.Instance.Logout();
        }
    }

    [AvaloniaFact]
    public async Task Template_of_the_open_charts_brings_a_closed_chart_back_on_load()
    {
        Brand.SetRuntimeOverride("ApiBaseUrl", _baseUrl);
        await LoginWindowModel.LoginToServerAsync("5001", "Trader#1", "Stand-in", false);
        string? path = null;
        try
        {
            var host = new MdiHost();
            new Window { Width = 1000, Height = 700, Content = host }.Show();
            MdiChartService.Instance.Initialize(host);
            // EURUSD on timeframe 5. The chart's ChartId is what the template must bring back.
            var chart = (await MdiChartService.Instance.OpenChartAsync("EURUSD", new SymbolId(1), 5, null))!;

            var manager = new TemplateManagerWindow();
            // The template holds the charts open at save time, so it is saved before the chart is
            // closed.
            path = manager.SaveTemplate("tools-test-" + Guid.NewGuid().ToString("N")[..8]);
            chart.Close();
            Assert.Null(MdiChartService.Instance.FindWindowByChartId(chart.ChartId));

            // Loading the template reopens the chart under the same ChartId with its symbol and
            // timeframe.
            await manager.LoadTemplateAsync(path);
            var back = MdiChartService.Instance.FindWindowByChartId(chart.ChartId);
            Assert.Equal(("EURUSD", 5), (back!.SymbolName, back.Timeframe));
            back.Close();
        }
        finally
        {
            if (path != null) File.Delete(path);
            try { await BriveTraClientService.Instance.LogoutAsync(); } catch { }
            AuthenticationService.Instance.Logout();
        }
    }

    [AvaloniaFact]
    public async Task Forex_calculator_gives_margin_profit_and_pip_value_of_the_symbol()
    {
        Brand.SetRuntimeOverride("ApiBaseUrl", _baseUrl);
        await LoginWindowModel.LoginToServerAsync("5001", "Trader#1", "Stand-in", false);
        try
        {
            var window = (ForexCalculatorWindow)TradingWindowManager.Instance.ShowForexCalculatorWindow()!;
            var vm = (ForexCalculatorViewModel)window.DataContext!;
            vm.SymbolName = "EURUSD";
            // An empty volume only gives a message, without any result.
            vm.Volume = "";
            vm.Calculate();
            Assert.Equal("Enter a volume above zero.", vm.Message);

            // stand-in terms for EURUSD: contract 100000, 1 % initial margin, 3.5 commission per lot
            vm.Volume = "1";
            vm.OpenPrice = "1.10000";
            vm.ClosePrice = "1.10100";
            vm.Calculate();
            Assert.Equal(("1100.00", "96.50", "1.00", ""), (vm.Margin, vm.Profit, vm.PipValue, vm.Message));
            window.Close();
        }
        finally
        {
            try { await BriveTraClientService.Instance.LogoutAsync(); } catch { }
            AuthenticationService.Instance.Logout();
        }
    }

    /// <summary>A second sign-in of client 1001 on the stand-in: its token.</summary>
    private async Task<string> OtherSessionTokenAsync(HttpClient http)
    {
        // A direct login over HTTP opens a second session for the same account as the view model's
        // login. The token is read from the reply's "token" property.
        var reply = await http.PostAsJsonAsync(_baseUrl + "/api/v2/client/Auth/Login", new { Username = "5002", Password = "Trader#1", RememberMe = false });
        reply.EnsureSuccessStatusCode();
        return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    private async Task<System.Net.HttpStatusCode> SessionsStatusAsync(HttpClient http, string token)
    {
        // Only the status code is returned. Unauthorized means the token's session was ended.
        using var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/api/v2/client/Sessions?Page=1&Limit=50");
        request.Headers.Authorization = new("Bearer", token);
        using var reply = await http.SendAsync(request);
        return reply.StatusCode;
    }

    [Fact]
    public async Task Devices_list_this_session_and_terminate_the_others()
    {
        using var http = new HttpClient();
        Brand.SetRuntimeOverride("ApiBaseUrl", _baseUrl);
        await LoginWindowModel.LoginToServerAsync("5001", "Trader#1", "Stand-in", false);
        try
        {
            // Loading right after login must list the current device as active, with no error.
            var vm = new DevicesViewModel();
            await vm.LoadAsync();
            Assert.Equal("", vm.ErrorMessage);
            Assert.True(vm.CurrentDevice!.IsCurrentDevice);
            Assert.Equal("✅ Active", vm.CurrentDeviceStatus);

            // one other session by its id (found on the server's list), then all others
            var second = await OtherSessionTokenAsync(http);
            using (var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/api/v2/client/Sessions?Page=1&Limit=50"))
            {
                request.Headers.Authorization = new("Bearer", second);
                var sessions = await (await http.SendAsync(request)).Content.ReadFromJsonAsync<JsonElement>();
                // The active session with the highest id is taken as the one just opened with the
                // second token, and it is ended by its id.
                var newest = sessions.EnumerateArray().Where(e => e.GetProperty("isActive").GetBoolean())
                    .OrderByDescending(e => e.GetProperty("sessionId").GetInt64()).First();
                Assert.True(await vm.TerminateSessionAsync(newest.GetProperty("sessionId").GetInt64().ToString()));
            }
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, await SessionsStatusAsync(http, second));

            // A third session is then ended by the terminate-others call, while the view model's
            // own session stays current.
            var third = await OtherSessionTokenAsync(http);
            Assert.True(await vm.TerminateOtherSessionsAsync());
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, await SessionsStatusAsync(http, third));
            Assert.Equal("", vm.ErrorMessage);
            Assert.True(vm.CurrentDevice!.IsCurrentDevice);

            // After the change, a fresh HTTP login with the new password must succeed.
            vm.OldPassword = "Trader#1";
            vm.NewPassword = vm.ConfirmPassword = "Trader#9";
            Assert.True(await vm.ChangePasswordAsync(), vm.ChangePasswordError);
            var relogin = await http.PostAsJsonAsync(_baseUrl + "/api/v2/client/Auth/Login", new { Username = "5002", Password = "Trader#9", RememberMe = false });
            Assert.True(relogin.IsSuccessStatusCode);
        }
        finally
        {
            try { await BriveTraClientService.Instance.LogoutAsync(); } catch { }
            AuthenticationService.Instance.Logout();
        }
    }

    [Fact]
    public async Task Update_manifest_from_the_feed_is_read_and_its_package_verified()
    {
        // a feed that offers a newer version than the program's
        using var builtIn = typeof(TradingServer.StandIn).Assembly.GetManifestResourceStream("TradingServer.appsettings.json")!;
        var settings = System.Text.Json.Nodes.JsonNode.Parse(builtIn, documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true })!;
        settings["Update"]!["Version"] = "99.0.0";
        var settingsFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(settingsFile, settings.ToJsonString());
        // A second server is started from the changed settings file, and the feed URL override
        // points UpdateService at its manifest.
        var feed = TradingServer.StandIn.Create("http://127.0.0.1:0", settingsFile);
        await feed.StartAsync();
        var feedUrl = feed.Urls.First();
        Brand.SetRuntimeOverride("UpdateFeedUrl", feedUrl + "/updates/manifest.json");
        try
        {
            var updates = UpdateService.Instance;
            Assert.True(await updates.CheckForUpdateAsync());
            Assert.Equal("99.0.0", updates.LatestUpdate!.Version);
            var info = updates.LatestUpdate.CurrentPlatformInfo!;
            // The package is downloaded from the same server that served the manifest.
            Assert.StartsWith(feedUrl, info.DownloadUrl);

            var path = await updates.DownloadUpdateAsync();
            Assert.NotNull(path);
            // The SHA-256 of the downloaded file, as hex, must match the manifest's hash. Case is
            // ignored because the hex letter case may differ.
            var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path!)));
            Assert.Equal(info.Sha256, hash, ignoreCase: true);
            File.Delete(path!);
        }
        finally
        {
            Brand.SetRuntimeOverride("UpdateFeedUrl", "");
            // The feed server is stopped and its temporary settings file removed, whatever the
            // outcome.
            await feed.StopAsync();
            await feed.DisposeAsync();
            File.Delete(settingsFile);
        }
    }
}
