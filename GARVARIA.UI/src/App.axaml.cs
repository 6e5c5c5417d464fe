using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GARVARIA.Application.Indicators;
using GARVARIA.Application.Journal;
using GARVARIA.Application.Services;
using GARVARIA.Domain.DTOs;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Infrastructure.Journal;
using GARVARIA.Infrastructure.Rendering;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI;

/// <summary>
/// The application: builds the service container, runs the start-up initializers, then leads
/// from the login window to the main window and back to the login window after a logout.
/// </summary>
public partial class App : Avalonia.Application
{
    private MainWindow? _mainWindow;
    private bool _loginOpen;

    /// <summary>
    /// The container the views and view models resolve their shared services from; null until
    /// the framework has initialized.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>
    /// Set by MainView once the saved workspace is back on screen; until then nothing is saved
    /// on exit, so a half-restored workspace never overwrites the saved one.
    /// </summary>
    public static bool WorkspaceRestoreCompleted { get; set; }

    /// <summary>
    /// Set while the interface is being reset, so the exit save does not write back the layout
    /// the reset is discarding.
    /// </summary>
    public static bool SuppressShutdownPersistence { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Services ??= ConfigureServices();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            RunStartupInitializers();

            // Nothing is the main window until a login succeeds, so closing the login window must
            // not end the program by itself.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            AuthenticationService.Instance.OnLogout += () => Dispatcher.UIThread.Post(() => _ = ReturnToLoginAsync(desktop));

            ShowLogin(desktop, skipAutoLogin: false);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Registers every service and view model the views ask the container for. The ones whose
    /// state several views share are singletons.
    /// </summary>
    public static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // Application services
        services.AddSingleton<IndicatorPersistenceService>();
        services.AddSingleton<IndicatorService>();
        services.AddSingleton<BackgroundIndicatorService>();
        services.AddSingleton<ToolbarConfigurationService>();
        services.AddSingleton<PlatformRefreshService>();
        services.AddSingleton<DailyPriceTrackerService>();
        services.AddSingleton<WorkspacePersistenceService>();
        services.AddSingleton<DockStatePersistenceService>();
        services.AddSingleton<UISettingsPersistenceService>();
        services.AddSingleton<DrawingPersistenceService>();

        // Infrastructure services
        services.AddSingleton<RequestsApiService>();
        services.AddSingleton<CandleCacheService>();
        services.AddSingleton<IndicatorCacheService>();
        services.AddSingleton<SymbolCacheService>();
        services.AddSingleton<ChartingService>();
        services.AddSingleton<ChartDataService>();
        services.AddSingleton<IIndicatorRenderer, ScottPlotIndicatorRenderer>();

        // View models shared by the shell's views
        services.AddSingleton<ChartViewModel>();
        services.AddSingleton<ToolbarConfigurationViewModel>();
        services.AddSingleton<SymbolsViewModel>();
        services.AddSingleton<TradePanelViewModel>();
        services.AddSingleton<AlertsViewModel>();
        services.AddSingleton<MailboxViewModel>();
        services.AddSingleton<DetailsViewModel>();
        services.AddSingleton<TicksViewModel>();
        services.AddSingleton<DataViewModel>();
        services.AddSingleton<StatusBarViewModel>();
        services.AddSingleton<JournalViewModel>();

        // A new MainView for each main window, on the shared view models above
        services.AddTransient<MainView>();

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The start-up jobs nothing else starts: the journal's file log, journal bridge, account event
    /// tracking, back-office sync, resource governor, icon pre-warm, saved theme (also for the
    /// symbols' price colours), brand logo, indicator registry, the symbol cache (loaded at each
    /// login), the alerts and mailbox models (they announce what the server pushes), English-only
    /// input.
    /// </summary>
    private static void RunStartupInitializers()
    {
        Journal.Log = new FileBasedJournalLog();
        JournalEventBridge.Init();
        ManagerEventBus.Instance.StartAutoTracking();
        BackOfficeSyncService.Instance.Start();
        HardwareResourceGovernor.Instance.Start();
        StartupOptimizer.InitializeAsync();
        ThemeService.Instance.InitializeWithSavedTheme();
        MarketSymbol.SetThemeService(ThemeService.Instance);
        _ = BrandIconService.LoadAsync();
        IndicatorBootstrapper.RegisterAllIndicators(Services!.GetRequiredService<IndicatorService>());
        var symbolCache = Services.GetRequiredService<SymbolCacheService>();
        AuthenticationService.Instance.OnLoginSucceeded += login =>
        {
            if (symbolCache.IsLoaded)
                _ = symbolCache.RefreshSymbolsAsync();
            else
                symbolCache.InitializeAsync();
        };
        Services.GetRequiredService<AlertsViewModel>();
        Services.GetRequiredService<MailboxViewModel>();
        EnglishOnlyInputFilter.Install();
    }

    /// <summary>
    /// Shows the login window; a successful login opens the main window, closing it without a
    /// login ends the program.
    /// </summary>
    private void ShowLogin(IClassicDesktopStyleApplicationLifetime desktop, bool skipAutoLogin)
    {
        if (_loginOpen)
            return;
        _loginOpen = true;

        var login = new LoginWindow { SkipAutoLogin = skipAutoLogin };
        login.Closed += async (_, _) =>
        {
            _loginOpen = false;
            if (AuthenticationService.Instance.IsAuthenticated)
                await ShowMainWindowAsync(desktop);
            else if (_mainWindow == null)
                desktop.Shutdown();
        };
        login.Show();
    }

    /// <summary>
    /// Loads the trading panel's data before the main window is shown, so it opens filled, and
    /// hosts a new MainView in it.
    /// </summary>
    private async Task ShowMainWindowAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var clientId = AuthenticationService.Instance.UserId?.ToString();
        if (!string.IsNullOrEmpty(clientId))
            CloseReasonRegistry.SetClientId(clientId);

        await Services!.GetRequiredService<TradePanelViewModel>().LoadInitialDataAsync();

        _mainWindow = new MainWindow(Services!.GetRequiredService<MainView>());
        desktop.MainWindow = _mainWindow;
        _mainWindow.Show();
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    /// <summary>
    /// After a logout the workspace is saved, the main window closes and the login window opens
    /// again without logging in by itself.
    /// </summary>
    private async Task ReturnToLoginAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (AuthenticationService.Instance.IsReLogging || _mainWindow == null)
            return;

        var closing = _mainWindow;
        await SaveWorkspaceAsync(closing.MainView);

        // Saved once here; the window's own exit save then finds nothing restored to save.
        WorkspaceRestoreCompleted = false;
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _mainWindow = null;
        desktop.MainWindow = null;
        closing.Close();

        ShowLogin(desktop, skipAutoLogin: true);
    }

    /// <summary>
    /// Saves the dock layout (MainView.SaveUserLayout), the charts' tabs and windows as
    /// WorkspaceTemplateCollector collects them, and the toolbar configuration, but only when the
    /// workspace had been restored and no interface reset is under way.
    /// </summary>
    public static async Task SaveWorkspaceAsync(MainView mainView)
    {
        if (!WorkspaceRestoreCompleted || SuppressShutdownPersistence || Services == null)
            return;

        try
        {
            mainView.SaveUserLayout();

            var workspace = WorkspaceTemplateCollector.CollectCurrentWorkspace();
            await Services.GetRequiredService<WorkspacePersistenceService>().SaveWorkspaceAsync(workspace);

            await Services.GetRequiredService<ToolbarConfigurationViewModel>().SaveConfigurationAsync();
        }
        catch (Exception)
        {
        }
    }
}
