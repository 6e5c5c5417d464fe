/*
 * Tests the main window shell through the program's own MainView, dock factory, menu view and
 * singletons, hosted in a 1400×900 headless window. Helpers show a view and pump the dispatcher.
 * Other helpers wait for the toolbar rows to load, or give the shared dock-state service a fresh
 * client id so saved layouts don't leak between tests. Many tests change process-wide state:
 * theme, open charts, login, workspace flags. They close charts and windows, or undo their
 * toggles, before they end.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.LogicalTree;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.Branding;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Interface;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolsMenu;
using GARVARIA.UI;
using Microsoft.Extensions.DependencyInjection;
using GARVARIA.UI.Views.ToolWindow;
using GARVARIA.UI.Helpers;
using Tests.GARVARIAInfrastructure;
using Xunit;

namespace Tests.GARVARIAUI;

/// <summary>
/// The main window shell: the toolbar layout, the dock panels and the main menu, each through the
/// program's own views and services. Files go under a temporary application-data folder.
/// </summary>
[Collection("GARVARIAUI")]
public class ShellTests
{
    /// <summary>
    /// A static constructor runs once per process for this type. XDG_CONFIG_HOME is kept if it
    /// already points under the temp folder, which another test class may have set. Otherwise a new
    /// folder named by a 32-digit hex Guid is created and used.
    /// </summary>
    static ShellTests()
    {
        var current = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (current == null || !current.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
        {
            var root = Path.Combine(Path.GetTempPath(), "garvaria-shell-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        }
    }

    /// <summary>
    /// The view model loads its rows itself when made; this waits for them.
    /// </summary>
    private static async Task<ToolbarConfigurationViewModel> NewToolbarAsync(ToolbarConfigurationService service)
    {
        // The view model gets its own ChartViewModel and ChartDataService rather than the
        // container's, so the shared chart is untouched.
        var toolbar = new ToolbarConfigurationViewModel(service, new ChartViewModel(new ChartDataService()));
        // The loop polls at most 100 times, 20 ms apart, so about 2 s. RunJobs drains work queued
        // on the UI dispatcher so the load can finish. If the rows never arrive, the empty model
        // is returned and the caller's asserts fail.
        for (var i = 0; i < 100 && toolbar.Rows.Count == 0; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        return toolbar;
    }

    /// <summary>
    /// Group ids are flattened row by row in display order, so two layouts compare as one list.
    /// </summary>
    private static List<string> GroupOrder(ToolbarConfigurationViewModel toolbar) =>
        toolbar.Rows.SelectMany(r => r.Groups).Select(g => g.Id).ToList();

    [AvaloniaFact]
    public async Task Toolbar_layout_is_saved_loaded_back_and_reset_to_the_default()
    {
        var service = new ToolbarConfigurationService();
        // The file is reset first so a layout saved by an earlier run doesn't become the starting
        // point.
        await service.ResetToDefaultAsync("toolbar-config.json");
        var toolbar = await NewToolbarAsync(service);
        var defaultOrder = GroupOrder(toolbar);
        Assert.Contains("timeframes", defaultOrder);

        // A group dragged to the end of its row (the toolbar view renumbers the groups as it drops),
        // and a button hidden in the customize window.
        var row = toolbar.Rows[0];
        // With groups A, B, C, moving index 0 to the end gives B, C, A. The loop then sets their
        // Order values to 0, 1 and 2.
        row.Groups.Move(0, row.Groups.Count - 1);
        for (var i = 0; i < row.Groups.Count; i++)
            row.Groups[i].Order = i;
        // After the move, Groups[0] is the group that was second. Its first button is the one
        // hidden.
        row.Groups[0].Items[0].IsVisible = false;
        await toolbar.SaveConfigurationAsync();

        // A second view model on the same service must read the saved file back, not the in-memory
        // rows.
        var reloaded = await NewToolbarAsync(service);
        Assert.Equal(GroupOrder(toolbar), GroupOrder(reloaded));
        Assert.False(reloaded.Rows[0].Groups[0].Items[0].IsVisible);
        // Timeframe buttons stay selectable toggles after the round trip.
        var timeframes = reloaded.Rows.SelectMany(r => r.Groups).Single(g => g.Id == "timeframes");
        Assert.All(timeframes.Items, i => Assert.True(i.IsTimeframeToggleVisible));

        // The reset must restore both the default order and the hidden button.
        await reloaded.ResetToDefaultAsync();
        Assert.Equal(defaultOrder, GroupOrder(reloaded));
        Assert.True(reloaded.Rows[0].Groups[0].Items[0].IsVisible);
    }

    private static async Task<(Window Window, MainView View)> ShowMainViewAsync(MainView? view = null)
    {
        // Callers may pass the container's MainView. Otherwise a new one is made, outside the
        // container.
        view ??= new MainView();
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        // Layout, the dock's templates and the menu build (it waits 150 ms) run on the dispatcher.
        for (var i = 0; i < 10; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        return (window, view);
    }

    /// <summary>
    /// The program's dock-state service (the one the main view restores from), on a client of its
    /// own, so no earlier test's saved layout is read back.
    /// </summary>
    private static DockStatePersistenceService NewDockStateClient()
    {
        // This is the container singleton the main view restores from, so the new client id
        // affects the view too. Each call gets a new Guid.
        var dockState = App.Services!.GetRequiredService<DockStatePersistenceService>();
        dockState.SetClientId("shell-test-" + Guid.NewGuid().ToString("N"));
        return dockState;
    }

    [AvaloniaFact]
    public async Task Hidden_panel_stays_hidden_after_its_state_is_saved_and_restored()
    {
        var dockState = NewDockStateClient();
        var (window, view) = await ShowMainViewAsync();
        Assert.True(view.IsToolVisible("NavigatorDock"));

        // The dock id "NavigatorDock" and the tool id "Navigator" are both accepted by
        // IsToolVisible, as the asserts below use them.
        view.ToggleDockToolFromHotKey("NavigatorDock");
        Assert.False(view.IsToolVisible("NavigatorDock"));
        await dockState.SaveAsync(view.CollectDockPanelState());
        window.Close();

        // A fresh MainView starts in the default layout, with the navigator shown, until the saved
        // state is restored.
        var (second, restored) = await ShowMainViewAsync();
        Assert.True(restored.IsToolVisible("Navigator"));
        await restored.RestoreDockPanelStateAsync();
        Assert.False(restored.IsToolVisible("Navigator"));
        Assert.True(restored.IsToolVisible("MarketWatch"));
        // Its dock goes with it, so no empty gap stays, and View → Navigator brings it back.
        Assert.False(restored.IsToolVisible("NavigatorDock"));
        restored.ToggleDockToolFromHotKey("NavigatorDock");
        Assert.True(restored.IsToolVisible("Navigator"));

        // Reset puts the hidden panel back where the default layout has it.
        restored.ToggleDockToolFromHotKey("NavigatorDock");
        restored.ResetDockLayout();
        Assert.True(restored.IsToolVisible("Navigator"));
        second.Close();
    }

    [AvaloniaFact]
    public async Task A_panel_shown_again_after_a_hide_comes_back_at_its_share_each_time()
    {
        var (window, view) = await ShowMainViewAsync();
        double NavigatorHeight() => view.GetVisualDescendants().OfType<Navigator>().Single().Bounds.Height;
        double WatchWidth() => view.GetVisualDescendants().OfType<SymbolsView>().Single().Bounds.Width;
        // Sizes are taken once, from the first layout, and every later toggle must return exactly
        // to them.
        var (height, width) = (NavigatorHeight(), WatchWidth());
        var factory = view.GetVisualDescendants().OfType<Dock.Avalonia.Controls.DockControl>().Single().Factory!;
        // UpdateLayout measures and arranges synchronously. RunJobs then runs anything the change
        // queued on the dispatcher, so bounds are current before each check.
        void Settle()
        {
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
        }

        // View → Navigator (Ctrl+N) three times, then both panels closed with their ✕ and
        // brought back with View.
        for (var round = 0; round < 3; round++)
        {
            view.ToggleDockToolFromHotKey("NavigatorDock");
            Settle();
            view.ToggleDockToolFromHotKey("NavigatorDock");
            Settle();
            Assert.Equal(height, NavigatorHeight());
        }
        // CloseDockable goes through the dock factory with the dockable looked up by id, which is
        // a different path than the View menu toggle.
        factory.CloseDockable(DockPositionRegistry.Instance.GetDockable("Navigator"));
        Settle();
        factory.CloseDockable(DockPositionRegistry.Instance.GetDockable("MarketWatch"));
        Settle();
        view.ToggleDockToolFromHotKey("NavigatorDock");
        Settle();
        // Market Watch is reopened through its own dock id, "MarketWatchDock".
        view.ToggleDockToolFromHotKey("MarketWatchDock");
        Settle();

        Assert.Equal(height, NavigatorHeight());
        Assert.Equal(width, WatchWidth());
        window.Close();
    }

    [AvaloniaFact]
    public async Task After_an_account_switch_the_layout_at_exit_is_saved_under_the_account_switched_to()
    {
        // The session is disposed when the test ends, because of await using.
        await using var session = await StandInSession.StartAsync();
        await LoginWindowModel.LoginToServerAsync("5001", "Trader#1", "Stand-in", false);
        var (window, view) = await ShowMainViewAsync();
        // File → Login to trade Account, then a chart and File → Exit.
        await LoginWindowModel.LoginToServerAsync("5003", "Trader#2", "Stand-in", false);
        await MdiChartService.Instance.OpenChartAsync("GBPUSD", new SymbolId(2));
        // The static flag is set only around the save and cleared again, since App is process-wide
        // and later tests share it.
        App.WorkspaceRestoreCompleted = true;
        await App.SaveWorkspaceAsync(view);
        App.WorkspaceRestoreCompleted = false;

        // The next start's auto-login takes 5003, and the restore reads its client's files.
        var workspace = new WorkspacePersistenceService();
        // The client id comes from the logged-in user. After the switch that is account 5003, so
        // this reads that account's files.
        workspace.SetClientId(AuthenticationService.Instance.UserId!.ToString());
        // A missing workspace becomes an empty list, so the assert fails instead of throwing.
        Assert.Contains((await workspace.LoadWorkspaceAsync())?.MdiWindows ?? new(), w => w.SymbolName == "GBPUSD");
        // Open charts are closed so later tests start without them.
        foreach (var chart in MdiChartService.Instance.GetAllMdiWindows())
            chart.Close();
        window.Close();
    }

    /// <summary>
    /// First throws when no item matches, so a missing menu item fails the test there.
    /// </summary>
    private static MenuItem FindItem(MainMenuView menu, Func<MenuItem, bool> match) =>
        menu.GetLogicalDescendantsOfMenu().First(match);

    [AvaloniaFact]
    public async Task Menu_items_run_their_own_handlers()
    {
        var (window, view) = await ShowMainViewAsync();
        var menu = view.GetVisualDescendants().OfType<MainMenuView>().Single();

        // View → Navigator toggles the panel through the main view, twice back to shown.
        var navigator = FindItem(menu, m => Equals(m.Tag, "NavigatorDock"));
        // Raising ClickEvent runs the item's handler without opening the menu. Two clicks must
        // bring the panel back to shown.
        navigator.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.False(view.IsToolVisible("NavigatorDock"));
        navigator.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(view.IsToolVisible("NavigatorDock"));

        // View → Dark / Light → Light switches the theme service.
        FindItem(menu, m => Equals(m.Tag, "Light")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(ThemeMode.Light, ThemeService.Instance.CurrentMode);
        FindItem(menu, m => Equals(m.Tag, "Dark")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(ThemeMode.Dark, ThemeService.Instance.CurrentMode);

        // The gesture the Navigator item shows (Ctrl+N) runs the same handler.
        window.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        Assert.False(view.IsToolVisible("NavigatorDock"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Window_menu_stands_before_Help_and_its_items_open_their_panels()
    {
        var (window, view) = await ShowMainViewAsync();
        var bar = view.GetVisualDescendants().OfType<MainMenuView>().Single()
            .FindControl<Menu>("MainMenu")!.Items.OfType<MenuItem>().ToList();
        // [^2] is the second-to-last top-level item, which must be Window.
        var windowMenu = bar[^2];
        Assert.Equal("Window", windowMenu.Header);

        // The panel is hidden first, so the menu click has to show it rather than find it already
        // shown.
        view.ToggleDockToolFromHotKey("AlertsTool");
        Assert.False(view.IsToolVisible("AlertsTool"));
        windowMenu.Items.OfType<MenuItem>().Single(m => Equals(m.Tag, "AlertsTool"))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(view.IsToolVisible("AlertsTool"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Window_menu_Tick_Chart_opens_the_Market_Watch_ticks_tab()
    {
        var (window, view) = await ShowMainViewAsync();
        var windowMenu = view.GetVisualDescendants().OfType<MainMenuView>().Single()
            .FindControl<Menu>("MainMenu")!.Items.OfType<MenuItem>().ToList()[^2];

        windowMenu.Items.OfType<MenuItem>().Single(m => Equals(m.Tag, "Ticks"))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // RunJobs drains anything the click queued on the dispatcher before the tab is checked.
        Dispatcher.UIThread.RunJobs();

        var watch = view.GetVisualDescendants().OfType<SymbolsView>().Single();
        Assert.True(watch.FindControl<Control>("TicksPanel")!.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Terminal_panel_items_hide_and_show_the_history_tab_with_its_check_mark()
    {
        var (window, view) = await ShowMainViewAsync();
        var history = FindItem(view.GetVisualDescendants().OfType<MainMenuView>().Single(), m => Equals(m.Tag, "History"));

        // History starts shown in the default layout, so the first click hides it.
        history.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.False(view.IsToolVisible("HistoryTool"));
        // While hidden, the icon is not the StackPanel that holds the check mark beside the icon.
        Assert.IsNotType<StackPanel>(history.Icon);

        history.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(view.IsToolVisible("HistoryTool"));
        // The check mark stands beside the icon again.
        Assert.IsType<StackPanel>(history.Icon);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Terminal_panel_check_marks_show_the_tabs_restored_hidden()
    {
        var dockState = NewDockStateClient();
        var (window, view) = await ShowMainViewAsync();
        view.ToggleDockToolFromHotKey("HistoryTool");
        await dockState.SaveAsync(view.CollectDockPanelState());
        window.Close();

        // The restart restores the dock after the menu is built.
        var (second, restored) = await ShowMainViewAsync();
        await restored.RestoreDockPanelStateAsync();
        var menu = restored.GetVisualDescendants().OfType<MainMenuView>().Single();
        var history = FindItem(menu, m => Equals(m.Tag, "History"));
        ((MenuItem)history.Parent!).RaiseEvent(new RoutedEventArgs(MenuItem.SubmenuOpenedEvent));

        Assert.IsNotType<StackPanel>(history.Icon);
        // Journal was not hidden, so its check mark is expected.
        Assert.IsType<StackPanel>(FindItem(menu, m => Equals(m.Tag, "Journal")).Icon);
        second.Close();
    }

    [AvaloniaFact]
    public async Task Reset_interface_closes_the_open_charts_and_puts_the_default_theme_back()
    {
        var (window, view) = await ShowMainViewAsync();
        // Dark and an open chart are set first, so the reset has to change both.
        ThemeService.Instance.SetMode(ThemeMode.Dark);
        await MdiChartService.Instance.OpenChartAsync("EURUSD", new SymbolId(1));
        Assert.NotEmpty(MdiChartService.Instance.GetMdiWindows());

        await view.ResetInterfaceAsync();

        Assert.Empty(MdiChartService.Instance.GetMdiWindows());
        Assert.Equal(ThemeMode.Light, ThemeService.Instance.CurrentMode);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_chart_opened_after_a_reset_interface_is_saved_at_exit()
    {
        var (window, view) = await ShowMainViewAsync();
        var workspace = App.Services!.GetRequiredService<WorkspacePersistenceService>();
        // A new client id keeps this test's workspace file apart from others.
        workspace.SetClientId("shell-test-" + Guid.NewGuid().ToString("N"));
        // The reset closes any charts left open, so only the chart opened after it should be
        // saved.
        await view.ResetInterfaceAsync();
        await MdiChartService.Instance.OpenChartAsync("EURUSD", new SymbolId(1));

        App.WorkspaceRestoreCompleted = true;
        await App.SaveWorkspaceAsync(view);
        App.WorkspaceRestoreCompleted = false;

        // Single requires exactly one saved chart window.
        Assert.Single((await workspace.LoadWorkspaceAsync())!.MdiWindows);
        foreach (var chart in MdiChartService.Instance.GetAllMdiWindows())
            chart.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Reset_interface_gives_the_navigator_its_default_height_after_it_was_closed()
    {
        var (window, view) = await ShowMainViewAsync();
        double NavigatorHeight() => view.GetVisualDescendants().OfType<Navigator>().Single().Bounds.Height;
        var defaultHeight = NavigatorHeight();

        // Closed, Market Watch takes the whole column; the reset shares it out as at first.
        view.ToggleDockToolFromHotKey("NavigatorDock");
        await view.ResetInterfaceAsync();
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(defaultHeight, NavigatorHeight());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Reset_interface_brings_a_hidden_symbol_back_to_market_watch_and_its_saved_list()
    {
        await using var session = await StandInSession.StartAsync();
        await session.LoginAsync();
        var (window, view) = await ShowMainViewAsync();
        var watch = App.Services!.GetRequiredService<SymbolsViewModel>();
        // The loop polls up to 200 times, 50 ms apart, about 10 s, for the symbol list to load
        // after login.
        for (var i = 0; i < 200 && !watch.Symbols.Any(s => s.Symbol == "XAUUSD"); i++)
            await Task.Delay(50);
        await watch.RemoveSymbolFromDisplayListAsync(watch.Symbols.First(s => s.Symbol == "XAUUSD").SymbolId);

        await view.ResetInterfaceAsync();

        Assert.Contains(watch.Symbols, s => s.Symbol == "XAUUSD");
        // A separate persistence service with the same user and server reads the saved display
        // list from its file.
        var saved = new SymbolDisplayListPersistenceService();
        saved.SetClientId(AuthenticationService.Instance.UserId?.ToString(), AuthenticationService.Instance.SelectedServer);
        Assert.Contains((await saved.LoadDisplayListAsync()).Symbols, s => s.SymbolName == "XAUUSD");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Navigator_names_the_server_node_when_the_login_left_the_server_empty()
    {
        // Port 0 lets the operating system pick a free port. The real URL is then read from
        // server.Urls.
        var server = TradingServer.StandIn.Create("http://127.0.0.1:0");
        await server.StartAsync();
        Brand.SetRuntimeOverride("ApiBaseUrl", server.Urls.First());
        try
        {
            // The login goes through the form's command with an empty server name.
            await new LoginWindowModel { Login = "5001", Password = "Trader#1", Server = "", RememberMe = false }
                .LoginCommand.ExecuteAsync(null);
            Assert.True(AuthenticationService.Instance.IsAuthenticated);

            // A new Navigator is built after the login. The server node is the one tree item whose
            // Tag starts with "Server:".
            var node = new Navigator().GetLogicalDescendants().OfType<TreeViewItem>()
                .Single(i => i.Tag is string tag && tag.StartsWith("Server:"));
            Assert.Equal("Server", node.Header);
        }
        finally
        {
            // The finally block runs on failure too. It logs out both services and stops the
            // server so later tests start without this session.
            await BriveTraClientService.Instance.LogoutAsync();
            AuthenticationService.Instance.Logout();
            await server.StopAsync();
            await server.DisposeAsync();
        }
    }

    [AvaloniaFact]
    public async Task Customize_toolbar_OK_keeps_the_chart_timeframe_and_the_groups_hidden_from_the_menu()
    {
        // The program's main view, with its toolbar bound to the toolbar view model.
        GARVARIA.Application.Journal.Journal.Log ??= new GARVARIA.Infrastructure.Journal.InMemoryJournalLog();
        // The container's MainView is used so the toolbar it shows is the container's
        // ToolbarConfigurationViewModel singleton.
        var (window, view) = await ShowMainViewAsync(App.Services!.GetRequiredService<MainView>());
        var menu = view.GetVisualDescendants().OfType<MainMenuView>().Single();
        var toolbar = App.Services!.GetRequiredService<ToolbarConfigurationViewModel>();
        var m15 = TimeframeManagerWindow.AllTimeframes.Single(t => t.Id == "fifteenMinutes").Period;
        toolbar.SetTimeframe(m15);
        // The toolbar shows the active chart's timeframe (M15 when no chart is open) and sends none to it.
        var expected = MdiChartService.Instance.GetActiveChartTab()?.Timeframe ?? m15;
        int? sent = null;
        // Any timeframe pushed to a chart is recorded, and none is expected.
        toolbar.OnTimeframeChanged += timeframe => sent = timeframe;

        // View → Toolbars → Zoom hides the group, then Tools → Customize toolbar → OK.
        FindItem(menu, m => Equals(m.Tag, "zoom")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var customize = new ToolbarCustomizeWindow(toolbar);
        customize.Show();
        customize.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "OK"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The loop waits up to 20 × 20 ms for the window to close after OK.
        for (var i = 0; i < 20 && customize.IsVisible; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }

        var groups = toolbar.Rows.SelectMany(r => r.Groups).ToList();
        Assert.False(groups.Single(g => g.Id == "zoom").IsGroupVisible);
        Assert.Null(sent);
        Assert.Equal(expected, toolbar.CurrentTimeframe);
        // The zoom group is shown again because the toolbar view model is shared with later tests.
        FindItem(menu, m => Equals(m.Tag, "zoom")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Market_Watch_Maximize_fills_the_main_window_and_Restore_puts_it_back()
    {
        var (window, view) = await ShowMainViewAsync();
        var watch = view.GetVisualDescendants().OfType<SymbolsView>().Single();
        var before = watch.Bounds;
        // Maximize is taken as the first context-menu item whose header is a TextBlock. The same
        // item restores on the second click.
        var maximize = watch.FindControl<DataGrid>("SymbolsDataGrid")!.ContextMenu!.Items.OfType<MenuItem>().First(m => m.Header is TextBlock);

        maximize.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        window.UpdateLayout();
        // The bounds must grow close to the 1400×900 window.
        Assert.True(watch.Bounds.Width > 1000 && watch.Bounds.Height > 600, $"maximized to {watch.Bounds}");

        maximize.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        window.UpdateLayout();
        Assert.Equal(before.Size, watch.Bounds.Size);
        window.Close();
    }
}

/// <summary>
/// Collects every menu item through the items' Items collections rather than the visual tree, so
/// submenus that were never opened are included.
/// </summary>
internal static class MenuTreeExtensions
{
    /// <summary>
    /// Every item of the menu bar, submenus included, whether open or not.
    /// </summary>
    public static IEnumerable<MenuItem> GetLogicalDescendantsOfMenu(this MainMenuView menu)
    {
        var bar = menu.FindControl<Menu>("MainMenu")!;
        // An explicit stack gives a depth-first walk. The last top-level item is popped first, and
        // entries that are not MenuItems, such as separators, are skipped.
        var stack = new Stack<MenuItem>(bar.Items.OfType<MenuItem>());
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            yield return item;
            foreach (var child in item.Items.OfType<MenuItem>())
                stack.Push(child);
        }
    }
}
