using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Core;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Interface;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views;

/// <summary>
/// The parts of the main view that the generated XAML code used to supply: the parameterless
/// constructor, the tool-content factories of the dock layout, and the default-layout capture
/// behind Reset Toolbar and Reset Interface.
/// </summary>
public partial class MainView
{
    /// <summary>
    /// The chart area is never hidden, so its saved state always reads visible.
    /// </summary>
    private static readonly HashSet<string> AlwaysPinnedPanelIds = new() { "TradeWindow" };

    private static string ConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Brand.AppDataFolder, "Config");

    private static string InitialLayoutPath => Path.Combine(ConfigDirectory, "initial-dock-layout.json");

    private bool _symbolEventsSubscribed;

    public MainView()
    {
        PopulateLayout(App.Services!, this);

        // The default layout is captured before MainView_Loaded runs, so nothing that handler
        // starts (restore of the saved panel state) can change it first.
        Loaded += OnLoadedInitializeDockState;
        Loaded += MainView_Loaded;

        if (SHOW_WORKSPACE_LOADING_OVERLAY && Content is Grid rootGrid)
        {
            var overlay = new WorkspaceRestoreProgressOverlay();
            Grid.SetRowSpan(overlay, rootGrid.RowDefinitions.Count);
            rootGrid.Children.Add(overlay);
        }

        if (this.FindControl<AiChatPanel>("AiChatPanel") is { } aiPanel)
            WireAiPanelColumnSizing(aiPanel);
    }

    private void OnLoadedInitializeDockState(object? sender, RoutedEventArgs e)
    {
        if (_dockState != null)
            return;
        InitializeDockState();
    }

    /// <summary>
    /// Hands the chart area's MDI host to the chart window service. The host exists only once the
    /// dock has applied its templates, so the search is retried with a growing delay.
    /// </summary>
    private void InitializeMdiChartService(int retryCount)
    {
        var host = this.GetVisualDescendants().OfType<MdiHost>().FirstOrDefault();
        if (host != null)
        {
            MdiChartService.Instance.Initialize(host);
            return;
        }

        if (retryCount >= 10)
            return;

        Dispatcher.UIThread.Post(async () =>
        {
            await Task.Delay((retryCount + 1) * 100);
            InitializeMdiChartService(retryCount + 1);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// A double-click on a Market Watch symbol opens its chart in the chart area.
    /// </summary>
    private void SubscribeToSymbolEvents()
    {
        if (_symbolEventsSubscribed || DataContext is not MainViewModel vm)
            return;

        _symbolEventsSubscribed = true;
        vm.SymbolsViewModel.OnSymbolDoubleClicked += (symbolName, symbolId) =>
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await MdiChartService.Instance.OpenChartAsync(symbolName, symbolId);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MainView] Opening chart for {symbolName} failed: {ex.Message}");
                }
            });
    }

    /// <summary>
    /// Records where every dockable with an id sits in the layout as first built: its owner, its
    /// index, the splitter just before it and its proportion. ResetDockLayout puts them back.
    /// </summary>
    private void CaptureDefaultDockLayout(IDockable layout)
    {
        if (_defaultDockLayoutCaptured)
            return;

        CaptureDockable(layout);
        _defaultDockLayoutCaptured = true;
    }

    private void CaptureDockable(IDockable dockable)
    {
        if (!string.IsNullOrEmpty(dockable.Id) && dockable.Owner is IDock owner && owner.VisibleDockables != null)
        {
            var index = owner.VisibleDockables.IndexOf(dockable);
            _defaultDockableCache[dockable.Id] = dockable;
            _defaultDockOwnerCache[dockable.Id] = owner;
            _defaultDockIndexCache[dockable.Id] = index;
            _defaultDockProportionCache[dockable.Id] = dockable.Proportion;
            if (index > 0 && owner.VisibleDockables[index - 1] is ProportionalDockSplitter splitter)
                _defaultDockSplitterCache[dockable.Id] = splitter;
        }

        if (dockable is IDock dock && dock.VisibleDockables != null)
        {
            foreach (var child in dock.VisibleDockables.ToList())
                CaptureDockable(child);
        }
    }

    /// <summary>
    /// Puts every panel back where the default layout had it, shown, with its default size, and
    /// saves that state as the user's layout.
    /// </summary>
    public void ResetDockLayout()
    {
        var dockControl = GetDockControl();
        if (dockControl?.Layout == null || !_defaultDockLayoutCaptured)
            return;

        HidingDockFactory.ClearSavedState();
        _toolIndexCache.Clear();
        _toolSplitterCache.Clear();
        _toolOwnerCache.Clear();

        // The capture walked the tree top-down, so a container is back in place before its
        // children are put back into it.
        foreach (var (id, dockable) in _defaultDockableCache)
        {
            var owner = _defaultDockOwnerCache[id];
            if (owner.VisibleDockables == null)
                continue;

            if (dockable.Owner is IDock currentOwner && !ReferenceEquals(currentOwner, owner))
                currentOwner.VisibleDockables?.Remove(dockable);

            if (!owner.VisibleDockables.Contains(dockable))
            {
                var index = Math.Min(_defaultDockIndexCache[id], owner.VisibleDockables.Count);
                owner.VisibleDockables.Insert(index, dockable);
                dockable.Owner = owner;
            }

            if (_defaultDockSplitterCache.TryGetValue(id, out var splitter) && !owner.VisibleDockables.Contains(splitter))
                owner.VisibleDockables.Insert(owner.VisibleDockables.IndexOf(dockable), splitter);

            dockable.Proportion = _defaultDockProportionCache[id];
        }

        // The dock's panels don't take up a proportion set on a dockable: one still on screen would
        // keep its size (the whole column once its neighbour was closed), so they get the defaults.
        SymbolsView.ApplyDockProportions(dockControl);

        foreach (var dock in _defaultDockOwnerCache.Values.Distinct())
        {
            if (dock is ToolDock toolDock && toolDock.ActiveDockable == null)
                ActivateToolDockChild(dockControl.Factory!, toolDock);
        }

        if (_defaultDockableCache.TryGetValue("Terminal", out var terminal))
            dockControl.Factory?.SetActiveDockable(terminal);

        CacheAllTools(dockControl.Layout);
        SaveUserLayout();
    }

    /// <summary>
    /// Erases the saved layout of the signed-in user (open charts, dock panels, toolbar, Market
    /// Watch list) and puts the interface back to its defaults: the open chart windows close, the
    /// theme goes back to Light, the theme of a first start, and Market Watch shows the list of a
    /// first login. The shutdown save is suppressed while the reset runs, so the layout that was on
    /// screen before it is not written back by an exit in between; what is done afterwards is saved.
    /// </summary>
    public async Task ResetInterfaceAsync()
    {
        App.SuppressShutdownPersistence = true;

        var workspaceService = App.Services?.GetService<WorkspacePersistenceService>();
        if (workspaceService != null)
            await workspaceService.SaveWorkspaceAsync(new GARVARIA.Domain.DTOs.WorkspaceStateDto());
        foreach (var chart in MdiChartService.Instance.GetAllMdiWindows())
            chart.Close();
        foreach (var detached in MdiChartService.Instance.GetExternalWindows())
            detached.Close();
        ThemeService.Instance.SetMode(ThemeMode.Light);

        ResetDockLayout();

        var toolbarVm = App.Services?.GetService<ToolbarConfigurationViewModel>();
        if (toolbarVm != null)
            await toolbarVm.ResetToDefaultAsync();

        var symbolsVm = App.Services?.GetService<SymbolsViewModel>();
        if (symbolsVm != null)
            await symbolsVm.ResetDisplayListAsync();

        App.SuppressShutdownPersistence = false;
    }

    /// <summary>
    /// The content factories of the dock tools. The dock builds a tool's content from its factory
    /// when the tool is first shown; the factory gets no service provider, so the view models come
    /// from the application's container. The views of the other areas are made in their own files
    /// (MainView.ToolContent.*.cs), so a view that is not in the build leaves its tool empty
    /// instead of keeping the main view from building.
    /// </summary>
    private static partial class ToolContent
    {
        private static TemplateResult<Control> Result(Control? control) => new(control ?? new Panel(), new NameScope());

        /// <summary>Market Watch.</summary>
        public static object CreateMarketWatch(IServiceProvider? _)
        {
            Control? content = null;
            BuildMarketWatch(ref content);
            return Result(content);
        }

        /// <summary>Navigator.</summary>
        public static object CreateNavigator(IServiceProvider? _) => Result(new Navigator());

        /// <summary>Chart area: the MDI host of the chart windows.</summary>
        public static object CreateChartArea(IServiceProvider? _)
        {
            Control? content = null;
            BuildChartArea(ref content);
            return Result(content);
        }

        /// <summary>Terminal: the trade panel.</summary>
        public static object CreateTerminal(IServiceProvider? _)
        {
            Control? content = null;
            BuildTradePanel(ref content);
            return Result(content);
        }

        /// <summary>History.</summary>
        public static object CreateHistory(IServiceProvider? _)
        {
            Control? content = null;
            BuildHistory(ref content);
            return Result(content);
        }

        /// <summary>Journal.</summary>
        public static object CreateJournal(IServiceProvider? _) =>
            Result(new JournalView { DataContext = App.Services?.GetService<JournalViewModel>() });

        /// <summary>Alerts.</summary>
        public static object CreateAlerts(IServiceProvider? _) => Result(new AlertsView());

        /// <summary>News.</summary>
        public static object CreateNews(IServiceProvider? _)
        {
            Control? content = null;
            BuildNews(ref content);
            return Result(content);
        }

        /// <summary>Mailbox.</summary>
        public static object CreateMailbox(IServiceProvider? _) => Result(new MailboxView());

        static partial void BuildMarketWatch(ref Control? content);
        static partial void BuildChartArea(ref Control? content);
        static partial void BuildTradePanel(ref Control? content);
        static partial void BuildHistory(ref Control? content);
        static partial void BuildNews(ref Control? content);
    }
}
