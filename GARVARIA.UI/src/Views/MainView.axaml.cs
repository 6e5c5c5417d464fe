/*
 * Code-behind for the main window: it hosts the dock layout and shows, hides and restores tool
 * panels by id, in response to menu events and hotkeys. ToggleTool and ShowTool map a menu id to a
 * dockable id and look the dockable up in the live layout, falling back to the caches. On hide,
 * they remove the dockable and record its owner, index and neighbouring splitter; on show, they
 * put it back from that record and rebalance sizes through ShareRoomWith. The load handler posts
 * its setup steps to the UI dispatcher so they run once the layout exists. Workspace restore waits
 * until the user has logged in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Controls;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolsMenu;
using GARVARIA.UI.Views.ToolWindow;
using DockControl = Dock.Avalonia.Controls.DockControl;

namespace GARVARIA.UI.Views;

public partial class MainView : UserControl
{
    private const bool SHOW_WORKSPACE_LOADING_OVERLAY = true;
    /// <summary>
    /// Pixel limits for the AI panel column. The default width is used whenever no positive last
    /// width has been recorded.
    /// </summary>
    private const double AiPanelDefaultWidth = 380;
    private const double AiPanelMinWidth = 280;
    private const double AiPanelMaxWidth = 900;

    /// <summary>
    /// Dockables keyed by dockable id. Entries remain after a tool is removed from its owner, so a
    /// hidden tool that FindDockableById can no longer reach is still found here.
    /// </summary>
    private readonly Dictionary<string, IDockable> _toolCache = new();
    /// <summary>
    /// Position the dockable had in its owner's VisibleDockables when it was last hidden; it is
    /// used as the reinsertion index.
    /// </summary>
    private readonly Dictionary<string, int> _toolIndexCache = new();
    /// <summary>
    /// Owner dock of each dockable, recorded the first time it is seen and updated on every hide.
    /// </summary>
    private readonly Dictionary<string, IDock> _toolOwnerCache = new();
    /// <summary>
    /// Splitter removed together with the tool, or one created on reinsertion. A stored null means
    /// the tool had no splitter before it, and ToggleTool treats "key present with null"
    /// differently from "key absent".
    /// </summary>
    private readonly Dictionary<string, IDockable> _toolSplitterCache = new();
    private readonly Dictionary<string, IDockable> _defaultDockableCache = new();
    private readonly Dictionary<string, IDock> _defaultDockOwnerCache = new();
    private readonly Dictionary<string, int> _defaultDockIndexCache = new();
    private readonly Dictionary<string, IDockable> _defaultDockSplitterCache = new();
    private readonly Dictionary<string, double> _defaultDockProportionCache = new();
    private bool _defaultDockLayoutCaptured;
    private bool _suppressTabActivation;
    private bool _symbolTabBarInitialized;
    private readonly Dictionary<string, Action> _symbolTabVmSubscriptions = new();
    
    // Track AI panel width so re-showing it restores its last size
    private double _aiPanelLastWidth = AiPanelDefaultWidth;

    /// <summary>
    /// Cached result of the by-name lookup in GetDockControl.
    /// </summary>
    private DockControl? _dockControlRef;
    private IDockState? _dockState;
    private IDockSerializer? _serializer;

    public MainView(
        ChartDataService chartdataService,
        SymbolsViewModel symbolsViewModel,
        DetailsViewModel detailsViewModel,
        TicksViewModel ticksViewModel,
        DataViewModel dataViewModel,
        StatusBarViewModel statusBarViewModel,
        JournalViewModel journalViewModel,
        ChartViewModel chartViewModel,
        ToolbarConfigurationViewModel toolbarViewModel,
        TradePanelViewModel tradePanelViewModel) : this()

    {
        // The chained this() constructor runs first, so this DataContext is assigned after the
        // parameterless setup has finished.
        DataContext = new MainViewModel(
            chartdataService,
            symbolsViewModel,
            detailsViewModel,
            ticksViewModel,
            dataViewModel,
            statusBarViewModel,
            journalViewModel,
            chartViewModel,
            toolbarViewModel,
            tradePanelViewModel
        );
    }
    /// <summary>
    /// Sizes the AI chat panel column (index 2) by the panel's visibility:
    /// when shown, it gets its last width within the min/max limits.
    /// When hidden, always collapse to width 0 so no space is reserved.
    /// </summary>
    private void WireAiPanelColumnSizing(AiChatPanel aiPanel)
    {
        var hostGrid = this.FindControl<Grid>("AiPanelHostGrid");
        // Column index 2 is the panel's column, so a grid with fewer than three columns is left
        // alone and no subscription is made.
        if (hostGrid == null || hostGrid.ColumnDefinitions.Count < 3)
            return;

        var col = hostGrid.ColumnDefinitions[2];

        // GetObservable also emits the current value on subscribe, so the column is sized
        // immediately as well as on every later visibility change.
        aiPanel.GetObservable(Visual.IsVisibleProperty).Subscribe(visible =>
        {
            if (visible)
            {
                col.MinWidth = AiPanelMinWidth;
                col.MaxWidth = AiPanelMaxWidth;
                // Example: the user drags the panel to 520 px and hides it; showing it again
                // restores 520. With no positive saved width it falls back to 380. Min and max
                // keep later drags within 280..900.
                double width = _aiPanelLastWidth <= 0 ? AiPanelDefaultWidth : _aiPanelLastWidth;
                col.Width = new GridLength(width, GridUnitType.Pixel);
            }
            else
            {
                // Only a positive absolute width is remembered, so a column that is already
                // collapsed to 0 or has a non-pixel width leaves the saved value unchanged.
                if (col.Width.IsAbsolute && col.Width.Value > 0)
                    _aiPanelLastWidth = col.Width.Value;
                // MinWidth must drop to 0, or the 280 px minimum would keep the column open
                // despite the zero width.
                col.MinWidth = 0;
                col.MaxWidth = double.PositiveInfinity;
                col.Width = new GridLength(0, GridUnitType.Pixel);
            }
        });
    }

    private DockControl? GetDockControl()
    {
        // A failed lookup leaves the field null, so the next call searches again.
        if (_dockControlRef != null) return _dockControlRef;

        _dockControlRef = this.FindControl<DockControl>("DockControl");
        return _dockControlRef;
    }

    private void MainView_Loaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            // These two steps run synchronously. Everything posted below waits until the current
            // dispatch finishes.
            OnMainViewLoaded();
            SubscribeToSymbolEvents();

            // Loaded priority runs ahead of the Background-priority posts that follow, so chart
            // service setup comes before header hiding, tool caching and the position registry.
            Dispatcher.UIThread.Post(
                () => InitializeMdiChartService(0),
                DispatcherPriority.Loaded
            );
            Dispatcher.UIThread.Post(
                () => HideMdiDockHeader(0),
                DispatcherPriority.Background
            );
           
            SubscribeToAuthenticationEvent();
            SubscribeToViewMenuEvents();

            // Deferred to Background so the dock layout is populated before it is scanned into the
            // caches.
            Dispatcher.UIThread.Post(() =>
            {
                this.InitializeToolCache();
            }, DispatcherPriority.Background);

            // The position registry is seeded from the layout only when the dock control and its
            // layout both exist.
            Dispatcher.UIThread.Post(() =>
            {
                var dock = GetDockControl();
                if (dock?.Layout != null)
                {
                    GARVARIA.UI.Helpers.DockPositionRegistry.Instance.InitializeFrom(dock.Layout);
                }
            }, DispatcherPriority.Background);
        }
        catch (Exception)
        {
        }
    }

    private void InitializeToolCache()
    {
        try
        {
            var dock = GetDockControl();
            // Nothing is cached if the dock control or its layout is not available yet. ToggleTool
            // and ShowTool rescan on a miss later.
            if (dock?.Layout != null)
            {
                CacheAllTools(dock.Layout);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Subscribes to AuthenticationService.OnLoginSucceeded so the workspace
    /// restore fires only after the user has actually logged in. This method
    /// runs once at view load; the actual restore work happens asynchronously
    /// when login finishes, which can be well after the view has become visible.
    /// </summary>
    private void SubscribeToAuthenticationEvent()
    {
        var authService = AuthenticationService.Instance;

        // A login to another account while the program runs (File → Login to trade Account)
        // keeps the layout on screen; from then on it is saved under that account, the one the
        // next start logs in to.
        authService.OnLoginSucceeded += _ => SetPersistenceClientId(authService.UserId?.ToString());

        // When the user is already logged in, restore is posted once, and no restore handler is
        // attached. Later logins then only change the persistence client id.
        if (authService.IsAuthenticated)
        {
            System.Console.WriteLine("[Restore] User already authenticated at MainView load - scheduling restore.");
            // Defer until the UI event loop is idle.
            Dispatcher.UIThread.Post(async () =>
            {
                await RestoreWorkspaceAfterUIReady();
            }, DispatcherPriority.Background);
        }
        else
        {
            System.Console.WriteLine("[Restore] Subscribing to AuthenticationService.OnLoginSucceeded.");
            // This handler is attached only when the user was not yet logged in at load, and it
            // stays attached for every later login.
            authService.OnLoginSucceeded += async _ =>
            {
                try
                {
                    // An automated re-login skips restore, because the layout in memory is
                    // current.
                    if (AuthenticationService.Instance.IsReLogging)
                    {
                        System.Console.WriteLine("[Restore] Skipping restore — automated re-login, workspace already in memory.");
                        return;
                    }

                    System.Console.WriteLine("[Restore] OnLoginSucceeded fired - dispatching restore on UI thread.");
                    // The event may be raised off the UI thread, so restore is marshalled and
                    // awaited there. Failures reach the catch below and are logged.
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await RestoreWorkspaceAfterUIReady();
                    });
                }
                catch (Exception handlerEx)
                {
                    System.Console.WriteLine($"[Restore] ❌ OnLoginSucceeded handler crashed: {handlerEx.Message}");
                    System.Console.WriteLine($"   Stack: {handlerEx.StackTrace}");
                }
            };
        }
    }
    
    private void SubscribeToViewMenuEvents()
    {
        try
        {
            // The menu is located in the visual tree once. If it is not there yet, no menu events
            // are wired by this call.
            var mainMenu = this.GetVisualDescendants()
                .OfType<MainMenuView>()
                .FirstOrDefault();
            
            if (mainMenu == null)
            {
                return;
            }
            
            mainMenu.ShowToolRequested += (sender, toolId) =>
            {
                ShowTool(toolId);
            };

            mainMenu.ToggleToolRequested += (sender, toolId) =>
            {
                ToggleTool(toolId);
            };
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Toggle dock panel visibility from hotkey.</summary>
    public void ToggleDockToolFromHotKey(string toolId)
    {
        ToggleTool(toolId);
    }

    /// <summary>Show dock panel from hotkey without toggling off.</summary>
    public void ShowDockToolFromHotKey(string toolId)
    {
        ShowTool(toolId);
    }

    /// <summary>
    /// "Trade" maps to the "Terminal" dockable. Once it is shown, the trade panel is switched to
    /// its Trade tab.
    /// </summary>
    public void FocusTradePanelFromHotKey()
    {
        ShowTool("Trade");
        if (DataContext is MainViewModel vm)
        {
            vm.TradePanelViewModel.ActiveTab = TerminalTab.Trade;
        }
    }
    
    private void ToggleTool(string toolId)
    {
        try
        {
            // DataWindow is never toggled. It always opens the Navigator on its Telegram tab.
            if (toolId == "DataWindow")
            {
                ShowNavigatorTelegramTab();
                return;
            }

            var dock = GetDockControl();
            if (dock?.Factory == null || dock.Layout == null) 
            {
                return;
            }
            
            // Menu ids that differ from dockable ids are translated here; any id not listed passes
            // through unchanged. Example: "NavigatorDock" becomes "NavigatorBottomDock" and
            // "TerminalPanel" becomes "BottomPane".
            string dockableId = toolId switch
            {
                "Navigator" => "Navigator",
                "MarketWatch" => "MarketWatch",
                "MarketWatchDock" => "MarketWatchDock",
                "NavigatorDock" => "NavigatorBottomDock",
                "TerminalPanel" => "BottomPane",
                "Ticks" => "Ticks",
                "Trade" => "Terminal",
                "News" => "NewsTool",
                "NewsTool" => "NewsTool",
                "HistoryTool" => "HistoryTool",
                "JournalTool" => "JournalTool",
                "MailboxTool" => "MailboxTool",
                "AlertsTool" => "AlertsTool",
                _ => toolId
            };
            
            // A hidden tool has been removed from its owner, so the layout search can miss it and
            // the cache supplies it.
            var dockable = FindDockableById(dock.Layout, dockableId);
            if (dockable == null && _toolCache.TryGetValue(dockableId, out var cachedDockable))
            {
                dockable = cachedDockable;
            }

            if (dockable != null)
            {
                if (!_toolCache.ContainsKey(dockableId))
                {
                    _toolCache[dockableId] = dockable;
                }

                 if (dockable.Owner is IDock parentDock && !_toolOwnerCache.ContainsKey(dockableId))
                 {
                     _toolOwnerCache[dockableId] = parentDock;
                 }

                // If the dockable is visible, toggling hides it; otherwise the branch below shows
                // it again.
                if (IsDockableVisible(dockable))
                {
                    if (dockable.Owner is IDock owner && owner.VisibleDockables != null)
                    {
                        // The index and owner are recorded before removal, so a later show can put
                        // the dockable back in the same slot.
                        var idx = owner.VisibleDockables.IndexOf(dockable);
                        _toolIndexCache[dockableId] = idx;
                        _toolOwnerCache[dockableId] = owner;

                        IDockable? removedSplitter = null;
                        // The splitter in front of the tool goes with it. The tool is removed
                        // first so that idx - 1 still points at the splitter. Example: [A, S, B],
                        // hiding B at index 2, becomes [A].
                        if (idx > 0 && owner.VisibleDockables[idx - 1] is ProportionalDockSplitter)
                        {
                            removedSplitter = owner.VisibleDockables[idx - 1];
                            owner.VisibleDockables.RemoveAt(idx);
                            owner.VisibleDockables.RemoveAt(idx - 1);
                        }
                        else
                        {
                            owner.VisibleDockables.RemoveAt(idx);
                        }
                        // null is stored deliberately when no splitter was removed; the show path
                        // reads this to avoid adding a new splitter.
                        _toolSplitterCache[dockableId] = removedSplitter;

                        // With the hiding factory, parent docks that are left empty are collapsed
                        // as well.
                        if (dock.Factory is HidingDockFactory hl)
                            hl.CollapseEmptyAncestors(owner);
                        
                        SyncTradePanelTabOnHide(dockableId);
                    }
                }
                else
                {
                    // The current proportion is captured before any restore step, which may
                    // overwrite it. ShareRoomWith then reapplies it.
                    var share = dockable.Proportion;
                    // Saved factory state takes priority. If it applies, the dockable is activated
                    // and rebalanced, and the manual paths below are skipped.
                    if (HidingDockFactory.HasSavedState(dockableId) &&
                        HidingDockFactory.RestoreFromSavedState(dockableId, dockable))
                    {
                        dock.Factory.SetActiveDockable(dockable);
                        if (dockable is ToolDock toolDock)
                            ActivateToolDockChild(dock.Factory, toolDock);
                        ShareRoomWith(dock, dockable, share);
                        return;
                    }

                    bool wasRestored = false;
                    try
                    {
                        // The factory's own restore counts only if the dockable is actually
                        // visible afterwards; otherwise manual reinsertion follows.
                        dock.Factory.RestoreDockable(dockable);
                        if (IsDockableVisible(dockable))
                        {
                            dock.Factory.SetActiveDockable(dockable);
                            if (dockable is ToolDock toolDock)
                                ActivateToolDockChild(dock.Factory, toolDock);
                            wasRestored = true;
                        }
                    }
                    catch
                    {
                    }
                    
                    if (!wasRestored)
                    {
                        if (_toolOwnerCache.TryGetValue(dockableId, out var owner) && owner.VisibleDockables != null)
                        {
                            var ownerAncestor = owner as IDockable;
                            // If the owner's ancestors cannot be made visible, the method gives up
                            // without showing the tool.
                            if (ownerAncestor != null && !HidingDockFactory.EnsureAncestorVisible(ownerAncestor))
                                return;

                            if (!owner.VisibleDockables.Contains(dockable))
                            {
                                // The dockable goes back to its saved index, or to the end if none
                                // was recorded.
                                int insertIndex = _toolIndexCache.TryGetValue(dockableId, out var savedIdx) 
                                    ? savedIdx 
                                    : owner.VisibleDockables.Count;
                                
                                bool hadSplitterEntry = _toolSplitterCache.TryGetValue(dockableId, out var splitter);
                                bool splitterStillPresent = splitter != null && owner.VisibleDockables.Contains(splitter);

                                // Example: saved index 2 and the saved splitter is gone, with the
                                // owner now [A]. The splitter goes in at min(max(0,1),1)=1, and
                                // the dockable at 2, giving [A, S, B].
                                if (splitter != null && !splitterStillPresent)
                                {
                                    int safeIndex = Math.Min(Math.Max(0, insertIndex - 1), owner.VisibleDockables.Count);
                                    owner.VisibleDockables.Insert(safeIndex, splitter);
                                    owner.VisibleDockables.Insert(Math.Min(safeIndex + 1, owner.VisibleDockables.Count), dockable);
                                }
                                else if (!hadSplitterEntry && owner.VisibleDockables.Count > 0 && !splitterStillPresent)
                                {
                                    var newSplitter = new ProportionalDockSplitter();
                                    int safeIndex = Math.Min(insertIndex, owner.VisibleDockables.Count);
                                    owner.VisibleDockables.Insert(safeIndex, newSplitter);
                                    owner.VisibleDockables.Insert(safeIndex + 1, dockable);
                                    _toolSplitterCache[dockableId] = newSplitter;
                                }
                                else
                                {
                                    // This covers a recorded null (no splitter before it when
                                    // hidden) and a splitter that is still in place.
                                    owner.VisibleDockables.Insert(Math.Min(insertIndex, owner.VisibleDockables.Count), dockable);
                                }
                            }

                            dock.Factory.SetActiveDockable(dockable);
                            if (dockable is ToolDock toolDock)
                                ActivateToolDockChild(dock.Factory, toolDock);
                        }
                        else
                        {
                            // Without a known owner, the dockable is pinned through the factory
                            // instead of being inserted.
                            dock.Factory.PinDockable(dockable);
                            dock.Factory.SetActiveDockable(dockable);
                            if (dockable is ToolDock toolDock)
                                ActivateToolDockChild(dock.Factory, toolDock);
                        }
                    }
                    ShareRoomWith(dock, dockable, share);
                }
            }
            else
            {
                // The dockable was not found anywhere, so the layout is rescanned. A tool found
                // this way is only shown, never hidden, and is appended at the end of its owner.
                CacheAllTools(dock.Layout);
                if (_toolCache.TryGetValue(dockableId, out var dockableTool))
                {
                    if (_toolOwnerCache.TryGetValue(dockableId, out var owner) && owner.VisibleDockables != null)
                    {
                        if (!owner.VisibleDockables.Contains(dockableTool))
                            owner.VisibleDockables.Add(dockableTool);
                        dock.Factory.SetActiveDockable(dockableTool);
                    }
                    else
                    {
                        dock.Factory.PinDockable(dockableTool);
                        dock.Factory.SetActiveDockable(dockableTool);
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// When the panel that holds a TradePanel tab (News, History, etc.)
    /// is hidden, reset TradePanelViewModel.ActiveTab to Trade so that
    /// the TradePanel never shows a tab whose panel is hidden.
    /// </summary>
    private void SyncTradePanelTabOnHide(string dockToolId)
    {
        try
        {
            TerminalTab? tab = dockToolId switch
            {
                "HistoryTool" => TerminalTab.History,
                "JournalTool" => TerminalTab.Journal,
                "NewsTool"    => TerminalTab.News,
                "AlertsTool"  => TerminalTab.Alerts,
                "MailboxTool" => TerminalTab.Mailbox,
                _             => null,
            };

            // Ids that do not host a TradePanel tab leave ActiveTab as it is.
            if (tab == null) return;

            if (DataContext is not MainViewModel vm) return;
            var tradePanel = vm.TradePanelViewModel;
            // The tab is reset only when it is the one currently active; other tab choices are
            // kept.
            if (tradePanel.ActiveTab == tab.Value)
                tradePanel.ActiveTab = TerminalTab.Trade;
        }
        catch (Exception)
        {
        }
    }

    private void ShowTool(string toolId)
    {
        try
        {
            // Chats and DataWindow are Navigator tabs rather than dockables. Either opens the
            // Navigator dock and then selects its tab.
            if (toolId == "Chats")
            {
                ShowNavigatorChatSupportTab();
                return;
            }

            if (toolId == "DataWindow")
            {
                ShowNavigatorTelegramTab();
                return;
            }

            var dock = GetDockControl();
            if (dock?.Factory == null || dock.Layout == null)
            {
                return;
            }
            string dockableId = toolId switch
            {
                "Navigator" => "Navigator",
                "MarketWatch" => "MarketWatch",
                "MarketWatchDock" => "MarketWatchDock",
                "NavigatorDock" => "NavigatorBottomDock",
                "TerminalPanel" => "BottomPane",
                "Ticks" => "Ticks",
                "Trade" => "Terminal",
                "News" => "NewsTool",
                "NewsTool" => "NewsTool",
                "HistoryTool" => "HistoryTool",
                "JournalTool" => "JournalTool",
                "MailboxTool" => "MailboxTool",
                "AlertsTool" => "AlertsTool",
                _ => toolId
            };
            

            var dockable = FindDockableById(dock.Layout, dockableId);
            if (dockable == null && _toolCache.TryGetValue(dockableId, out var cachedDockable))
            {
                dockable = cachedDockable;
            }

            // A second chance after a cache miss: rescan the layout, then read the cache again.
            if (dockable == null)
            {
                CacheAllTools(dock.Layout);
                _toolCache.TryGetValue(dockableId, out dockable);
            }

            if (dockable == null)
                return;

            // Found - ensure it's cached for future fast access
            if (!_toolCache.ContainsKey(dockableId))
            {
                _toolCache[dockableId] = dockable;
            }

            if (dockable.Owner is IDock parentDock && !_toolOwnerCache.ContainsKey(dockableId))
            {
                _toolOwnerCache[dockableId] = parentDock;
            }

            // ShowTool never hides. A tool that is already visible is only activated.
            if (IsDockableVisible(dockable))
            {
                dock.Factory.SetActiveDockable(dockable);
                if (dockable is ToolDock toolDock)
                    ActivateToolDockChild(dock.Factory, toolDock);
            }
            else
            {
                // A plain tool inside a hidden owner needs that owner restored first, otherwise
                // restoring the tool alone would leave it inside a hidden parent. The owner is
                // restored under its own id, or under an empty id when it has none.
                if (dockable is not ToolDock && dockable.Owner is IDockable dockableOwner && !IsDockableVisible(dockableOwner))
                {
                    string ownerId = dockableOwner.Id ?? "";
                    RestoreDockableToOwner(ownerId, dockableOwner);
                }

                // The proportion is captured before restore for the same reason as in ToggleTool.
                var share = dockable.Proportion;
                RestoreDockableToOwner(dockableId, dockable);
                dock.Factory.SetActiveDockable(dockable);
                if (dockable is ToolDock toolDock)
                    ActivateToolDockChild(dock.Factory, toolDock);
                ShareRoomWith(dock, dockable, share);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A tool shown again gets back the share it had when it was hidden, which its restore may
    /// have replaced with an older one, and the panels that filled its room make way for it.
    /// </summary>
    private static void ShareRoomWith(DockControl dock, IDockable dockable, double share)
    {
        // Laying out the panels of docks put back with it shares the room out among all that
        // stand there now, so its owners' proportions are taken before and set again after.
        var shares = new List<(IDockable Dockable, double Proportion)> { (dockable, share) };
        // Collects the proportion of every ancestor up to the root. These are the values the
        // layout pass below may reshuffle.
        for (var owner = dockable.Owner; owner != null; owner = owner.Owner)
            shares.Add((owner, owner.Proportion));
        dock.UpdateLayout();
        foreach (var (shown, proportion) in shares)
            shown.Proportion = proportion;
        // Proportions are put back before these two calls run, so they work from the saved shares
        // rather than the reshuffled ones.
        HidingDockFactory.ShareOwnerWith(dockable);
        SymbolsView.ApplyDockProportions(dock);
    }

    /// <summary>
    /// Computes and sets the ToolDock's <see cref="IDock.ActiveDockable"/> to a non-splitter
    /// child (i.e. the actual Tool panel). We must not SetActiveDockable(ProportionalDockSplitter).
    /// </summary>
    private static void ActivateToolDockChild(IFactory factory, ToolDock toolDock)
    {
        // An existing active child is kept. Otherwise the first non-splitter child is chosen, and
        // a dock with only splitters or no children activates nothing.
        var active = toolDock.ActiveDockable
            ?? toolDock.VisibleDockables?.FirstOrDefault(d => d is not ProportionalDockSplitter);
        if (active != null)
            factory.SetActiveDockable(active);
    }

    private void ShowNavigatorChatSupportTab()
    {
        try
        {
            // The Navigator dock is shown first. Tab activation is posted at Loaded priority so
            // that the Navigator control is in the visual tree by the time it is looked up.
            ShowTool("NavigatorDock");
            Dispatcher.UIThread.Post(
                ActivateNavigatorChatSupportTab,
                DispatcherPriority.Loaded
            );
        }
        catch (Exception)
        {
        }
    }

    private void ActivateNavigatorChatSupportTab()
    {
        try
        {
            // The first Navigator in the visual tree is used. If there is none, nothing happens.
            var navigator = this.GetVisualDescendants()
                .OfType<Navigator>()
                .FirstOrDefault();

            navigator?.ActivateChatSupportTab();
        }
        catch (Exception)
        {
        }
    }

    private void ShowNavigatorTelegramTab()
    {
        try
        {
            // The same two-step pattern as the chat support tab: show the dock, then activate the
            // Telegram tab once the layout pass has run.
            ShowTool("NavigatorDock");
            Dispatcher.UIThread.Post(
                ActivateNavigatorTelegramTab,
                DispatcherPriority.Loaded
            );
        }
        catch (Exception)
        {
        }
    }

    private void ActivateNavigatorTelegramTab()
    {
        try
        {
            var navigator = this.GetVisualDescendants()
                .OfType<Navigator>()
                .FirstOrDefault();

            navigator?.ActivateTelegramTab();
        }
        catch (Exception)
        {
        }
    }
}
