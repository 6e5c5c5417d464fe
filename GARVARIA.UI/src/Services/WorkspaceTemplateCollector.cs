/*
 * Snapshots the terminal's UI state into a WorkspaceTemplateDto and later writes such a template
 * back. Collection reads each section from a DI-resolved service or a singleton: theme, workspace
 * layout, toolbar, dock panels, main window settings, the symbol list, and per-chart drawings and
 * indicators. A failing section is logged and left null or empty, so the rest of the snapshot is
 * still built. Chart data is stored in dictionaries keyed by a symbol-and-timeframe string.
 * Restore applies the theme directly and hands every other section to its persistence service. It
 * then asks each open chart controller to reload drawings and indicators, so the saves must finish
 * before that reload.
 */
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using GARVARIA.Application.Services;
using GARVARIA.Domain.DTOs;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.Views.ToolWindow;
using GARVARIA.UI.Views.ToolWindow.Chart;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Windows;

namespace GARVARIA.UI.Services;

/// <summary>
/// Collects complete terminal state and packages it into a template.
/// AI Context: Gathers all UI/UX settings, toolbar config, dock panels, workspace state, drawings, and indicators.
/// </summary>
public class WorkspaceTemplateCollector
{
    /// <summary>
    /// Lazily created shared instance, guarded by _lock; the class also has a public implicit
    /// constructor, so other instances can exist.
    /// </summary>
    private static WorkspaceTemplateCollector? _instance;
    private static readonly object _lock = new();
    private static readonly BriveTra.Infrastructure.Logging.FileLogger TerminalLogger =
        BriveTra.Infrastructure.Logging.LogManager.Instance.GetLogger(nameof(WorkspaceTemplateCollector));

    public static WorkspaceTemplateCollector Instance
    {
        get
        {
            // Double-checked locking: the outer check skips the lock once the instance exists, and
            // the inner check stops two threads that both saw null from each creating one.
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new WorkspaceTemplateCollector();
                    }
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Collects current terminal state and creates a template.
    /// </summary>
    public async Task<WorkspaceTemplateDto> CollectCurrentStateAsync(string templateName)
    {
        // Sections are filled one at a time in the order below, and the metadata counts are
        // derived only after every section is in place.
        var template = new WorkspaceTemplateDto
        {
            FormatVersion = "1.0",
            Metadata = new TemplateMetadataDto
            {
                Name = templateName,
                CreatedAt = DateTime.UtcNow,
                AppVersion = GetAppVersion()
            },
            IsDarkMode = ThemeService.Instance.IsDarkMode
        };

        // Collect workspace state (tabs, MDI windows)
        template.WorkspaceState = CollectWorkspaceState();

        // Collect toolbar configuration
        template.ToolbarConfiguration = await CollectToolbarConfigurationAsync();

        // Collect dock panel state
        template.DockPanelState = await CollectDockPanelStateAsync();

        // Collect main window settings
        template.MainWindowSettings = await CollectMainWindowSettingsAsync();

        // Collect symbol display list
        template.SymbolDisplayList = CollectSymbolDisplayList();

        // Collect drawings and indicators for all open charts
        await CollectChartDataAsync(template);

        // Update metadata
        template.Metadata.ChartCount = (template.WorkspaceState?.MdiWindows.Count ?? 0) + (template.WorkspaceState?.DetachedWindows.Count ?? 0);
        // ChartCount, set just above, counts MDI plus detached windows and not tabs (3 MDI + 1
        // detached gives 4). SymbolCount falls back to 0 when the symbol list could not be
        // collected.
        template.Metadata.SymbolCount = template.SymbolDisplayList?.Symbols.Count ?? 0;

        return template;
    }

    /// <summary>
    /// Collects workspace state from ChartTabService and MdiChartService.
    /// </summary>
    private WorkspaceStateDto CollectWorkspaceState()
    {
        // On failure this returns an empty WorkspaceStateDto rather than null. The template then
        // carries a non-null empty workspace, which RestoreTemplateAsync would save like any
        // other.
        try
        {
            return CollectCurrentWorkspace();
        }
        catch (Exception ex)
        {
            TerminalLogger.Debug($"Failed to collect workspace state: {ex.Message}");
            return new WorkspaceStateDto();
        }
    }

    /// <summary>
    /// The chart tabs and the MDI and detached chart windows as they stand (also the workspace the
    /// program saves on exit).
    /// </summary>
    internal static WorkspaceStateDto CollectCurrentWorkspace()
    {
        // Collect tabs
        var tabs = ChartTabService.Instance.GetAllTabs()
            .Select((t, index) => new ChartTabStateDto
            {
                TabId = t.TabId,
                SymbolName = t.SymbolName,
                SymbolId = t.SymbolId,
                Timeframe = t.Timeframe,
                DisplayOrder = index,
                CreatedAt = DateTime.UtcNow,
                ModifiedAt = DateTime.UtcNow
            })
            .ToList();

        // Collect MDI windows
        var mdiWindows = MdiChartService.Instance.CollectWindowStates();

        // Collect detached windows
        var detachedWindows = MdiChartService.Instance.CollectDetachedWindowStates();

        // Exceptions here reach the caller, unlike in the wrapper above. ActiveTabId is null when
        // no tab is active. The tabs' DisplayOrder is their position in GetAllTabs, and both
        // timestamps are the collection time, not when the tab was made.
        return new WorkspaceStateDto
        {
            Tabs = tabs,
            ActiveTabId = ChartTabService.Instance.GetActiveChartTab()?.TabId,
            MdiWindows = mdiWindows,
            ActiveMdiWindowId = MdiChartService.Instance.GetActiveMdiWindowId(),
            DetachedWindows = detachedWindows
        };
    }

    /// <summary>
    /// Collects toolbar configuration from ToolbarConfigurationService.
    /// </summary>
    private async Task<Domain.Models.Toolbar.ToolbarConfiguration?> CollectToolbarConfigurationAsync()
    {
        // The live path needs both the service and the view model to resolve, although only the
        // view model's rows are read. The fixed name, description and version replace whatever the
        // live configuration had.
        try
        {
            var service = App.Services?.GetService<GARVARIA.Application.Services.ToolbarConfigurationService>();
            var viewModel = App.Services?.GetService<ViewModels.ToolbarConfigurationViewModel>();

            if (service != null && viewModel != null)
            {
                // Get configuration from view model (live state)
                return new Domain.Models.Toolbar.ToolbarConfiguration
                {
                    Version = "1.0",
                    Name = "Main Toolbar",
                    Description = "Primary trading platform toolbar",
                    Rows = viewModel.Rows.Select(r => r.ToModel()).ToList()
                };
            }

            // Fallback: load from file
            if (service != null)
            {
                // Reached only when the view model did not resolve; it returns whatever
                // configuration the service provides.
                return await service.GetConfigurationAsync();
            }
        }
        catch (Exception ex)
        {
            TerminalLogger.Debug($"Failed to collect toolbar configuration: {ex.Message}");
        }

        // Null when no service resolves or either path throws. Restore then skips the toolbar
        // section entirely.
        return null;
    }

    /// <summary>
    /// Collects dock panel state from DockStatePersistenceService.
    /// </summary>
    private async Task<DockPanelStateDto?> CollectDockPanelStateAsync()
    {
        // Takes what the persistence service's LoadAsync returns, rather than reading the panels
        // on screen.
        try
        {
            var service = App.Services?.GetService<DockStatePersistenceService>();
            if (service != null)
            {
                return await service.LoadAsync();
            }
        }
        catch (Exception ex)
        {
            TerminalLogger.Debug($"Failed to collect dock panel state: {ex.Message}");
        }

        // Null means restore leaves the persisted dock state alone.
        return null;
    }

    /// <summary>
    /// Collects main window settings from UISettingsPersistenceService.
    /// </summary>
    private async Task<MainWindowSettingsDto?> CollectMainWindowSettingsAsync()
    {
        try
        {
            // Same pattern as the dock state: the value comes from the persistence service, and a
            // missing service or an exception gives null.
            var service = App.Services?.GetService<UISettingsPersistenceService>();
            if (service != null)
            {
                return await service.GetMainWindowSettingsAsync();
            }
        }
        catch (Exception ex)
        {
            TerminalLogger.Debug($"Failed to collect main window settings: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Collects symbol display list from SymbolsViewModel.
    /// </summary>
    private SymbolDisplayListDto? CollectSymbolDisplayList()
    {
        try
        {
            var viewModel = App.Services?.GetService<ViewModels.SymbolsViewModel>();
            // Both the view model and its Symbols collection must exist. AddedAt is stamped with
            // the collection time for every item, so the original add times are not kept.
            if (viewModel != null && viewModel.Symbols != null)
            {
                return new SymbolDisplayListDto
                {
                    LastUpdated = DateTime.UtcNow,
                    Symbols = viewModel.Symbols.Select(s => new SymbolDisplayItemDto
                    {
                        SymbolId = s.SymbolId,
                        SymbolName = s.Symbol,
                        AddedAt = DateTime.UtcNow
                    }).ToList()
                };
            }
        }
        catch (Exception ex)
        {
            TerminalLogger.Debug($"Failed to collect symbol display list: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Collects drawings and indicators for all open charts.
    /// </summary>
    private async Task CollectChartDataAsync(WorkspaceTemplateDto template)
    {
        // Walks MDI windows first, then detached windows, using only windows whose content is a
        // ChartView with a controller. A failure inside one controller is caught below and does
        // not stop the loop. An exception while enumerating the windows ends the walk for all
        // remaining charts.
        try
        {
            // Collect from MDI windows
            var mdiWindows = MdiChartService.Instance.GetAllMdiWindows();
            if (mdiWindows != null)
            {
                foreach (var mdiWindow in mdiWindows)
                {
                    // Windows holding other content are skipped silently.
                    if (mdiWindow.Content is ChartView chartView)
                    {
                        var controller = chartView.GetChartController();
                        if (controller != null)
                        {
                            await CollectControllerDataAsync(controller, template);
                        }
                    }
                }
            }

            // Collect from detached windows
            var detachedWindows = MdiChartService.Instance.GetExternalWindows();
            foreach (var window in detachedWindows)
            {
                if (window.Content is ChartView chartView)
                {
                    var controller = chartView.GetChartController();
                    if (controller != null)
                    {
                        await CollectControllerDataAsync(controller, template);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            TerminalLogger.Debug($"Failed to collect chart data: {ex.Message}");
        }
    }

    /// <summary>
    /// Collects drawings and indicators from a chart controller.
    /// </summary>
    private async Task CollectControllerDataAsync(ChartController controller, WorkspaceTemplateDto template)
    {
        try
        {
            // Two open charts with the same symbol and period produce the same key, so the one
            // processed later overwrites the earlier one's drawings and indicators.
            var chartKey = BuildChartCompositeKey(controller.CurrentSymbol, controller.CurrentPeriod);

            // Flush pending saves so the snapshot captures the latest state
            await controller.SaveDrawingsAsync();
            // The indicator save is awaited before reading ActiveIndicators, so the snapshot and
            // the persisted copy agree.
            await controller.ForceIndicatorSaveAsync();

            // Collect drawings
            if (controller.SelectableDrawings.Count > 0)
            {
                // A chart with no drawings adds no key, so restore leaves that chart's persisted
                // drawings unchanged.
                var drawings = controller.SelectableDrawings
                    .Select(d => DrawingMapper.ToDto(d, null))
                    .ToList();
                template.ChartDrawings[chartKey] = drawings;
            }

            // Collect indicators
            var indicatorManager = controller.GetIndicatorManager();
            if (indicatorManager?.ActiveIndicators != null)
            {
                // View models without an Instance are skipped. Only definition fields are captured
                // and computed values are left out; restore rebuilds them with an empty Values
                // list.
                var indicators = indicatorManager.ActiveIndicators
                    .Where(vm => vm.Instance != null)
                    .Select(vm => new IndicatorInstanceSnapshotDto
                    {
                        Id = vm.Instance!.Id,
                        Type = vm.Instance.Type,
                        DisplayName = vm.Instance.DisplayName,
                        IsVisible = vm.Instance.IsVisible,
                        InputValues = vm.Instance.InputValues,
                        StyleValues = vm.Instance.StyleValues,
                        CreatedAt = vm.Instance.CreatedAt,
                        ModifiedAt = vm.Instance.ModifiedAt
                    })
                    .ToList();

                // An empty list is not stored. As with drawings, restore then leaves an existing
                // indicator file for that key untouched.
                if (indicators.Count > 0)
                {
                    template.ChartIndicators[chartKey] = indicators;
                }
            }
        }
        catch (Exception ex)
        {
            TerminalLogger.Debug($"Failed to collect controller data: {ex.Message}");
        }
    }

    /// <summary>
    /// Restores template state and applies to terminal.
    /// </summary>
    public async Task RestoreTemplateAsync(WorkspaceTemplateDto template)
    {
        try
        {
            // Except for the theme, each section is written through its persistence service.
            // Sections that are null or empty are skipped, so their current persisted state stays.
            // The live charts reload only at the end, after every save has finished.
            TerminalLogger.Info($"Starting template restoration. ChartDrawings count: {template.ChartDrawings.Count}, ChartIndicators count: {template.ChartIndicators.Count}");

            // Restore theme
            ThemeService.Instance.SetTheme(template.IsDarkMode);

            // Restore toolbar configuration using ToolbarConfigurationViewModel
            if (template.ToolbarConfiguration != null)
            {
                // The configuration is first written to "toolbar-config.json" and the view model
                // then reloads. This relies on LoadConfigurationAsync reading the same file.
                var toolbarConfigService = App.Services?.GetService<GARVARIA.Application.Services.ToolbarConfigurationService>();
                if (toolbarConfigService != null)
                {
                    // Save the configuration
                    await toolbarConfigService.SaveConfigurationAsync(template.ToolbarConfiguration, "toolbar-config.json");

                    // Reload the ViewModel to reflect the changes
                    var toolbarViewModel = App.Services?.GetService<ToolbarConfigurationViewModel>();
                    if (toolbarViewModel != null)
                    {
                        await toolbarViewModel.LoadConfigurationAsync();
                        TerminalLogger.Info("Toolbar configuration restored via ViewModel");
                    }
                }
            }

            // Restore dock panel state
            if (template.DockPanelState != null)
            {
                var dockService = App.Services?.GetService<DockStatePersistenceService>();
                if (dockService != null)
                {
                    // Only persisted here; this method does not rearrange the panels on screen.
                    await dockService.SaveAsync(template.DockPanelState);
                    TerminalLogger.Info("Dock panel state restored");
                }
            }

            // Restore main window settings
            if (template.MainWindowSettings != null)
            {
                var uiService = App.Services?.GetService<UISettingsPersistenceService>();
                if (uiService != null)
                {
                    await uiService.SaveMainWindowSettingsAsync(template.MainWindowSettings);
                    TerminalLogger.Info("Main window settings restored");
                }
            }

            // Restore workspace state (tabs and MDI windows)
            if (template.WorkspaceState != null)
            {
                var workspaceService = App.Services?.GetService<WorkspacePersistenceService>();
                if (workspaceService != null)
                {
                    // Saved only; open tabs and windows are not rebuilt by this method. Opening or
                    // closing charts is left to whatever reads the saved workspace.
                    await workspaceService.SaveWorkspaceAsync(template.WorkspaceState);
                    TerminalLogger.Info("Workspace state restored");
                }
            }

            // Restore chart data (drawings and indicators)
            if (template.ChartDrawings.Count > 0)
            {
                var drawingService = App.Services?.GetService<DrawingPersistenceService>();
                if (drawingService != null)
                {
                    // Each key replaces the persisted drawings for that chart. Charts absent from
                    // the template keep what they had.
                    foreach (var (chartKey, drawings) in template.ChartDrawings)
                    {
                        await drawingService.SaveDrawingsAsync(chartKey, drawings);
                    }
                    TerminalLogger.Info($"Drawings restored for {template.ChartDrawings.Count} charts");
                }
            }

            if (template.ChartIndicators.Count > 0)
            {
                var indicatorService = App.Services?.GetService<IndicatorPersistenceService>();
                if (indicatorService != null)
                {
                    // Each snapshot becomes an IndicatorInstance again, with null input or style
                    // dictionaries replaced by empty ones and an empty Values list, ready to be
                    // recomputed.
                    foreach (var (chartKey, indicators) in template.ChartIndicators)
                    {
                        // Convert DTOs back to IndicatorInstance for proper persistence
                        var instances = indicators.Select(dto => new IndicatorInstance
                        {
                            Id = dto.Id,
                            Type = dto.Type,
                            DisplayName = dto.DisplayName,
                            IsVisible = dto.IsVisible,
                            InputValues = dto.InputValues ?? new Dictionary<string, object>(),
                            StyleValues = dto.StyleValues ?? new Dictionary<string, object>(),
                            CreatedAt = dto.CreatedAt,
                            ModifiedAt = dto.ModifiedAt,
                            Values = new List<(DateTime Time, double? Value)>()
                        }).ToList();

                        await indicatorService.SaveIndicatorsAsync(chartKey, instances);
                    }
                    TerminalLogger.Info($"Indicators restored for {template.ChartIndicators.Count} charts");
                }
            }

            // AI Context: Reload drawings and indicators into any currently open charts so the UI updates immediately
            await ReloadOpenChartsAsync();

            // Reached only after ReloadOpenChartsAsync has finished. That method never throws,
            // because it logs its own failures.
            TerminalLogger.Info($"Template '{template.Metadata.Name}' restoration completed");
        }
        catch (Exception ex)
        {
            TerminalLogger.Debug($"Failed to restore template: {ex.Message}");
            // Unlike the collection methods, a restore failure is logged and then rethrown. Steps
            // already saved before the failure are not undone.
            throw;
        }
    }

    /// <summary>
    /// Falls back to "1.0.0" when the assembly has no version or reflection throws.
    /// </summary>
    private string GetAppVersion()
    {
        try
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
        }
        catch
        {
            return "1.0.0";
        }
    }

    /// <summary>
    /// Builds the dictionary key shared by collection and restore. It has to match the key the
    /// controllers use with the drawing and indicator persistence services for the reload to find
    /// the data.
    /// </summary>
    private static string BuildChartCompositeKey(string? symbol, int period)
    {
        // A null or empty symbol becomes "unknown", so all such charts share one key per period.
        var symbolName = string.IsNullOrEmpty(symbol) ? "unknown" : symbol;
        // Splitting on the invalid file-name characters and joining with "_" replaces each such
        // character, so "EUR/USD" with period 60 becomes "EUR_USD_TF60". Consecutive invalid
        // characters each leave their own underscore.
        var safeSymbol = string.Join("_", symbolName.Split(Path.GetInvalidFileNameChars()));
        return $"{safeSymbol}_TF{period}";
    }

    /// <summary>
    /// AI Context: Iterates through all open MDI windows and detached chart windows,
    /// asking each ChartController to reload its drawings and indicators from persistence.
    /// This ensures the UI reflects the newly restored template data.
    /// </summary>
    private async Task ReloadOpenChartsAsync()
    {
        // Controllers are gathered first and then reloaded one at a time. A failure on one chart
        // is logged and the loop moves on.
        try
        {
            var controllers = new List<ChartController>();

            // Gather controllers from MDI windows
            var mdiWindows = MdiChartService.Instance.GetAllMdiWindows();
            if (mdiWindows != null)
            {
                foreach (var mdiWindow in mdiWindows)
                {
                    if (mdiWindow.Content is ChartView chartView)
                    {
                        var controller = chartView.GetChartController();
                        if (controller != null)
                        {
                            controllers.Add(controller);
                        }
                    }
                }
            }

            // Gather controllers from detached windows
            var detachedWindows = MdiChartService.Instance.GetExternalWindows();
            if (detachedWindows != null)
            {
                foreach (var window in detachedWindows)
                {
                    if (window.Content is ChartView chartView)
                    {
                        var controller = chartView.GetChartController();
                        if (controller != null)
                        {
                            controllers.Add(controller);
                        }
                    }
                }
            }

            TerminalLogger.Info($"Reloading drawings and indicators for {controllers.Count} open chart(s)");

            foreach (var controller in controllers)
            {
                try
                {
                    // Each reload runs through the UI dispatcher, with drawings loaded before
                    // indicators for each chart.
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await controller.LoadDrawingsAsync();
                        await controller.LoadIndicatorsAsync();
                    });
                }
                catch (Exception ex)
                {
                    TerminalLogger.Debug($"Failed to reload chart data for {controller.CurrentSymbol}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures while gathering the controllers, so the caller's restore still
            // completes.
            TerminalLogger.Debug($"Failed to reload open charts: {ex.Message}");
        }
    }
}
