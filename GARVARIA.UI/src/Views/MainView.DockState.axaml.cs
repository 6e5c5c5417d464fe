/*
 * Tracks which dock-layout tools exist and where they sit, reports and changes whether they are
 * shown, and saves and restores panel and workspace state for the signed-in user. CacheAllTools
 * walks the layout tree and fills shared dictionaries, keyed by both Id and Title, with each tool,
 * its owner dock, its first-seen index and, for tool docks, the splitter just before it.
 * RestoreDockableToOwner and RestoreDockPanelStateAsync read those dictionaries to put hidden
 * tools back. A dockable counts as visible only when every owner up to a root dock still lists it.
 * Workspace restore sets the client id on the persistence services, applies the saved panel state,
 * then loads MDI and detached windows behind an optional progress overlay. CollectDockPanelState
 * builds the DTO that SaveUserLayout writes and RestoreDockPanelStateAsync later reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Reactive;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Core;
using Dock.Model.Controls;
using Dock.Model.Core.Events;
using Dock.Model.Avalonia;
using Dock.Serializer;
using Dock.Settings;
using Dock.Model;
using GARVARIA.UI.Controls;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Services;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using GARVARIA.Infrastructure.Services;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.DTOs;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views
{
    public partial class MainView : UserControl
    {
        #region Tool Management

        /// <summary>
        /// All three persistence services get the client id before any load or save, so dock,
        /// workspace and UI settings use the same user's files. An empty id leaves them unchanged.
        /// </summary>
        private static void SetPersistenceClientId(string? clientId)
        {
            if (string.IsNullOrEmpty(clientId))
                return;
            // Each lookup may yield null when App.Services or a registration is absent; the
            // null-conditional chain then skips only that service, so the other two still receive
            // the id.
            App.Services?.GetService<GARVARIA.Application.Services.WorkspacePersistenceService>()?.SetClientId(clientId);
            App.Services?.GetService<GARVARIA.Application.Services.DockStatePersistenceService>()?.SetClientId(clientId);
            App.Services?.GetService<GARVARIA.Application.Services.UISettingsPersistenceService>()?.SetClientId(clientId);
        }

        /// <summary>
        /// Restore dockable back to its owner or dock factory
        /// </summary>
        private void RestoreDockableToOwner(string toolId, IDockable dockable)
        {
            // Three tracks are tried in order: the HidingDockFactory saved state, then the cached
            // owner, index and splitter, then a factory pin. Every exception is swallowed, so a
            // failed restore leaves the dockable wherever the failing step left it.
            try
            {
                // Track A: prefer the HidingDockFactory saved state.
                if (HidingDockFactory.HasSavedState(toolId)
                    && HidingDockFactory.RestoreFromSavedState(toolId, dockable))
                {
                    // The method returns here only when a saved state exists and
                    // RestoreFromSavedState reports success. A false result falls through to the
                    // owner cache.
                    return;
                }

                // The owner entry comes from CacheAllTools or RestoreDockPanelStateAsync. An owner
                // whose VisibleDockables is null is handled like a missing entry and goes to the
                // factory pin branch.
                if (_toolOwnerCache.TryGetValue(toolId, out var owner) && owner.VisibleDockables != null)
                {
                    // Track B fallback — restore to original position (owner dock).

                    // 1) First make sure the owner's ancestor chain is visible.
                    if (owner as Dock.Model.Core.IDockable is { } ownerAsDockable)
                    {
                        // If the ancestor chain cannot be made visible, the method gives up
                        // without inserting and without falling back to PinDockable.
                        if (!HidingDockFactory.EnsureAncestorVisible(ownerAsDockable))
                        {
                            return; // ancestor restore failed
                        }
                    }

                    // 2) If this dockable is already back in owner, do nothing
                    if (owner.VisibleDockables.Contains(dockable))
                    {
                        // This Contains check prevents a duplicate entry when a restore runs twice
                        // for the same tool.
                        return;
                    }

                    // 3) Restore to original index, or append at the end if there are other dockables
                    int insertIndex = _toolIndexCache.TryGetValue(toolId, out var cachedIndex)
                        ? Math.Min(cachedIndex, owner.VisibleDockables.Count)
                        : owner.VisibleDockables.Count;

                    // 4) After inserting, also restore the "Splitter" (divider) to the correct position
                    if (_toolSplitterCache.TryGetValue(toolId, out var splitter) && splitter != null)
                    {
                        // Predict the splitter position: just before the dockable
                        int splitterIndex = Math.Max(0, Math.Min(insertIndex - 1, owner.VisibleDockables.Count));

                        // Insert splitter first (if still not inserted)
                        if (!owner.VisibleDockables.Contains(splitter))
                        {
                            // The index is clamped to Count, which List.Insert accepts as
                            // "append". Example: cached index 3 with 2 current items gives
                            // insertIndex 2 and splitterIndex max(0, min(1, 2)) = 1, so the
                            // splitter goes in at 1 and the dockable at 2. Cached index 0 gives
                            // splitterIndex 0, so the splitter lands first and the dockable
                            // second.
                            owner.VisibleDockables.Insert(splitterIndex, splitter);
                        }

                        // Then insert dockable (after splitter)
                        int dockableIndex = Math.Min(splitterIndex + 1, owner.VisibleDockables.Count);
                        // dockableIndex is computed after the splitter insert so that it counts
                        // the splitter. If the splitter was already present, the dockable still
                        // goes at splitterIndex + 1, clamped to the current Count.
                        owner.VisibleDockables.Insert(dockableIndex, dockable);
                    }
                    else
                    {
                        // No splitter, just insert dockable
                        owner.VisibleDockables.Insert(insertIndex, dockable);
                    }
                }
                else
                {
                    // Fallback: Pin to DockFactory (goes to default position)
                    var dockControl = GetDockControl();
                    // Reached when no owner is cached for the id or its list is null; the factory
                    // then chooses the placement. Nothing happens if there is no dock control or
                    // it has no factory.
                    dockControl?.Factory?.PinDockable(dockable);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recursively cache all tools in DockLayout (shared cache key for FindByTitle and other search methods)
        /// </summary>
        private void CacheAllTools(IDockable dockable)
        {
            // Null children inside VisibleDockables are skipped here rather than by each caller.
            if (dockable == null) return;

            // Tool objects: cache by Id and Title
            if (dockable is Tool tool && !string.IsNullOrEmpty(tool.Id))
            {
                // Ids and Titles share one dictionary, so a title equal to another tool's Id
                // replaces that entry; the last dockable visited wins.
                _toolCache[tool.Id] = tool;

                // Also cache owner and index (position info)
                if (tool.Owner is IDock owner)
                {
                    // The owner is overwritten on every pass so that it tracks the current parent,
                    // while the index below is stored only the first time a tool is seen.
                    _toolOwnerCache[tool.Id] = owner;

                    // Save current index to cache only if not already cached (preserve initial position)
                    if (owner.VisibleDockables != null && !_toolIndexCache.ContainsKey(tool.Id))
                    {
                        // IndexOf counts splitters and every other item in the owner's list, so
                        // the cached value is a raw list position. RestoreDockableToOwner later
                        // clamps it to the list's size at restore time.
                        var currentIndex = owner.VisibleDockables.IndexOf(tool);
                        if (currentIndex >= 0)
                        {
                            _toolIndexCache[tool.Id] = currentIndex;
                        }
                    }
                }

                // A title equal to the Id is skipped because the Id entry already covers that key.
                if (!string.IsNullOrEmpty(tool.Title) && tool.Title != tool.Id)
                {
                    _toolCache[tool.Title] = tool;
                    // Also map title to owner
                    if (tool.Owner is IDock toolOwner)
                    {
                        _toolOwnerCache[tool.Title] = toolOwner;
                    }
                }
            }

            // Cache ToolDock itself (when ProportionalDock is empty, the owner itself is stored in VisibleDockables)
            if (dockable is ToolDock toolDock && !string.IsNullOrEmpty(toolDock.Id))
            {
                // Tool docks go into the same _toolCache, so lookups by Id can return either a
                // Tool or a ToolDock. Splitters are cached only for tool docks.
                _toolCache[toolDock.Id] = toolDock;

                if (toolDock.Owner is IDock owner)
                {
                    _toolOwnerCache[toolDock.Id] = owner;

                    if (owner.VisibleDockables != null && !_toolIndexCache.ContainsKey(toolDock.Id))
                    {
                        var currentIndex = owner.VisibleDockables.IndexOf(toolDock);
                        if (currentIndex >= 0)
                        {
                            _toolIndexCache[toolDock.Id] = currentIndex;

                            // Also cache ProportionalDockSplitter (located immediately before ToolDock)
                            if (currentIndex > 0)
                            {
                                // Example: an owner list of ToolDock A, Splitter, ToolDock B puts
                                // B at index 2. Item 1 is a splitter, so it is cached for B. A at
                                // index 0 gets no splitter entry.
                                var prevItem = owner.VisibleDockables[currentIndex - 1];
                                if (prevItem is ProportionalDockSplitter splitter)
                                {
                                    _toolSplitterCache[toolDock.Id] = splitter;
                                }
                            }
                        }
                    }
                }
            }

            // Cache child dockables in Dock recursively
            if (dockable is IDock dock && dock.VisibleDockables != null)
            {
                // Only VisibleDockables are walked, so dockables already removed from view are not
                // reached again. Their earlier entries stay, because nothing here removes keys.
                foreach (var child in dock.VisibleDockables)
                {
                    CacheAllTools(child);
                }
            }

            // Also cache windows in RootDock
            if (dockable is IRootDock rootDock && rootDock.Windows != null)
            {
                // Floating windows are walked only when they implement IDock; other window types
                // are skipped.
                foreach (var window in rootDock.Windows)
                {
                    if (window is IDock windowDock)
                    {
                        CacheAllTools(windowDock);
                    }
                }
            }
        }

        /// <summary>
        /// Check if a Dockable is itself visible by walking up the Owner
        /// </summary>
        private bool IsDockableVisible(IDockable dockable)
        {
            // The walk moves up through Owner links. At each level the current node must appear in
            // its owner's VisibleDockables.
            var current = dockable;
            int depth = 0;

            while (current?.Owner is IDock owner)
            {
                // The counter caps the walk at 65 owner levels, after which the dockable is
                // reported hidden. This stops a cyclic Owner chain from looping forever.
                if (depth++ > 64) break;

                if (owner.VisibleDockables == null) return false;
                // A node missing from any ancestor's list counts as hidden, even when lower levels
                // still list their children.
                if (!owner.VisibleDockables.Contains(current)) return false;
                // Only reaching an IRootDock counts as visible. A chain that runs out of IDock
                // owners before a root falls through to false.
                if (owner is IRootDock) return true;

                current = owner;
            }

            return false;
        }

        //[FIX-009/011] Recursive tree search — O(n) only related to window count.
        public bool IsToolVisible(string toolId)
        {
            try
            {
                // Returns false when no dock control or layout exists yet; every other failure
                // path below returns true.
                var dockControl = GetDockControl();
                if (dockControl?.Layout == null) return false;

                // Actual DockableId used in Dock Factory (may differ from toolId)
                // e.g. NavigatorDock → factory uses "NavigatorBottomDock"
                var dockableId = toolId switch
                {
                    "Navigator"      => "Navigator",
                    "NavigatorDock"  => "NavigatorBottomDock",
                    "MarketWatch"    => "MarketWatch",
                    "MarketWatchDock" => "MarketWatchDock",
                    "Ticks"          => "Ticks",
                    "Trade"          => "Terminal",
                    "News"           => "NewsTool",
                    "History"        => "HistoryTool",
                    "Journal"        => "JournalTool",
                    "Alerts"         => "AlertsTool",
                    "Mailbox"        => "MailboxTool",
                    "TerminalPanel"  => "BottomPane",
                    "Chats"          => "Chats",
                    _                => toolId
                };

                // [FIX-009] Tree search by Id.
                var dockable = FindDockableById(dockControl.Layout, dockableId);
                // Menu-style ids are first translated to layout ids by the switch above; for
                // example "Trade" is looked up as "Terminal" and "TerminalPanel" as "BottomPane".
                // A match in the tree is judged by its owner chain.
                if (dockable != null)
                    return IsDockableVisible(dockable);

                // If not in DockLayout, check cache only
                if (_toolCache.ContainsKey(dockableId)) return false;

                // An id found neither in the layout nor in _toolCache is reported visible. A
                // cached id missing from the tree is reported hidden.
                return true; // Default behavior when not in cache or layout
            }
            catch (Exception)
            {
                // Any exception also reports the tool as visible.
                return true; // Default behavior on error
            }
        }

        /// <summary>
        /// [FIX-009] Search for a node by Id or Title in the tree recursively (DFS).
        /// </summary>
        private IDockable FindDockableById(IDockable dockable, string id)
        {
            // The search is a pre-order depth-first walk where the first node whose Id or Title
            // equals the key wins. Only visible children and root windows are searched, so callers
            // fall back to _toolCache for hidden tools.
            if (dockable == null) return null;
            if (dockable.Id == id || dockable.Title == id) return dockable;

            // Search children of IDock.
            if (dockable is IDock dock && dock.VisibleDockables != null)
            {
                foreach (var child in dock.VisibleDockables)
                {
                    var found = FindDockableById(child, id);
                    if (found != null) return found;
                }
            }

            // Search child windows of IRootDock.
            if (dockable is IRootDock root && root.Windows != null)
            {
                foreach (var win in root.Windows)
                {
                    if (win is IDock winDock)
                    {
                        var found = FindDockableById(winDock, id);
                        if (found != null) return found;
                    }
                }
            }

            return null;
        }
        #endregion

        #region Workspace Persistence

        /// <summary>
        /// Restore MDI/Detached windows on the UI thread.
        /// </summary>
        private async Task RestoreWorkspaceAfterUIReady()
        {
            // The overlay is declared outside the try so the catch block can hide it after a
            // failure.
            GARVARIA.UI.Controls.WorkspaceRestoreProgressOverlay progressOverlay = null;

            try
            {
                // Restore stops before any service is touched when no user is signed in.
                if (!AuthenticationService.Instance.IsAuthenticated)
                {
                    Console.WriteLine("[Restore] ABORT: not authenticated.");
                    return;
                }

                Console.WriteLine("[Restore] Starting workspace restoration on UI thread.");

                var workspaceService = App.Services?.GetService<GARVARIA.Application.Services.WorkspacePersistenceService>();
                if (workspaceService == null)
                {
                    Console.WriteLine("[Restore] ABORT: WorkspacePersistenceService not in DI.");
                    return;
                }

                //  Ensure ClientId is correct  use the converted value
                var clientId = AuthenticationService.Instance.UserId?.ToString();
                Console.WriteLine($"[Restore] clientId={clientId ?? "<null>"}");
                // The client id is set before RestoreDockPanelStateAsync and LoadWorkspaceAsync so
                // that both read this user's files. A null UserId yields a null string, which
                // leaves the services unchanged.
                SetPersistenceClientId(clientId);

                //  Restore the dock panel state before loading the workspace
                try
                {
                    // Panel-state errors are caught on their own so that MDI and detached windows
                    // still load afterwards.
                    await RestoreDockPanelStateAsync();
                }
                catch (Exception dockRestoreEx)
                {
                    Console.WriteLine($"[Restore] early dock panel state restore failed (non-fatal): {dockRestoreEx.Message}");
                }

                var workspace = await workspaceService.LoadWorkspaceAsync();
                Console.WriteLine($"[Restore] Loaded workspace: {(workspace != null ? $"mdi={workspace.MdiWindows?.Count ?? 0} detached={workspace.DetachedWindows?.Count ?? 0}" : "<null>")}");

                // The completion flag is set as soon as the workspace is loaded, before any window
                // is rebuilt and also when there is nothing to restore.
                App.WorkspaceRestoreCompleted = true;

                // Returns early when nothing was loaded or both window lists are empty, so the
                // overlay is never shown in that case.
                if (workspace == null || (workspace.MdiWindows.Count == 0 &&
                                          (workspace.DetachedWindows == null || workspace.DetachedWindows.Count == 0)))
                {
                    Console.WriteLine("[Restore] Nothing to restore. Done.");
                    return;
                }

                //  Find overlay
                progressOverlay = this.GetVisualDescendants()
                    .OfType<GARVARIA.UI.Controls.WorkspaceRestoreProgressOverlay>()
                    .FirstOrDefault();

                // The overlay is optional. Without it, the restore runs with no progress display
                // and no handlers are attached.
                if (progressOverlay != null)
                {
                    // Subscribe in UI Thread
                    WorkspaceRestoreManager.Instance.RestoreProgressChanged += (sender, args) =>
                    {
                        // Each progress event from WorkspaceRestoreManager is forwarded to the
                        // overlay with its step counts and percentage.
                        progressOverlay.UpdateProgress(
                            args.Message,
                            args.CurrentStep,
                            args.TotalSteps,
                            args.CurrentItem,
                            args.PercentComplete
                        );
                    };

                    WorkspaceRestoreManager.Instance.RestoreCompleted += async (sender, args) =>
                    {
                        try
                        {
                            progressOverlay.SetComplete("🎉 Workspace restored successfully!");
                            // The short pause keeps the completion message on screen for 200 ms
                            // before the overlay hides.
                            await Task.Delay(200);
                            await progressOverlay.HideAsync();
                        }
                        catch (Exception)
                        {
                        }
                    };

                    // The overlay is shown before the first MDI restore call so that progress
                    // events from it have a visible target.
                    await progressOverlay.ShowAsync();
                }

                if (workspace.MdiWindows.Count > 0)
                {
                    // Wait for menu subscription complete before restore MDI window.
                    await MdiChartService.Instance.WaitForMenuSubscriptionAsync(200);

                    // Task.Yield gives the dispatcher a turn after the windows are rebuilt, before
                    // they are looked up by chart id.
                    await MdiChartService.Instance.RestoreMdiWindowsAsync(workspace.MdiWindows);
                    await Task.Yield();

                    if (!string.IsNullOrEmpty(workspace.ActiveMdiWindowId))
                    {
                        // A saved ActiveMdiWindowId takes precedence. Otherwise the window with
                        // the highest DisplayOrder is raised; for orders 1, 3 and 2, the window
                        // with 3 comes to the front.
                        var activeWindow = MdiChartService.Instance.FindWindowByChartId(workspace.ActiveMdiWindowId);
                        activeWindow?.BringToFront();
                    }
                    else if (workspace.MdiWindows.Count > 0)
                    {
                        var latestWindow = workspace.MdiWindows.OrderByDescending(w => w.DisplayOrder).FirstOrDefault();
                        if (latestWindow != null)
                        {
                            var mdi = MdiChartService.Instance.FindWindowByChartId(latestWindow.ChartId);
                            mdi?.BringToFront();
                        }
                    }
                }

                // Detached windows are restored after the MDI windows and only when the list has
                // entries.
                if (workspace.DetachedWindows != null && workspace.DetachedWindows.Count > 0)
                    await MdiChartService.Instance.RestoreDetachedWindowsAsync(workspace.DetachedWindows);

                Console.WriteLine("[Restore] Done.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Restore] ❌ FAILED: {ex.Message}");
                Console.WriteLine($"   Stack: {ex.StackTrace}");

                // The overlay is hidden here only on failure. On success, hiding is left to the
                // RestoreCompleted handler.
                if (progressOverlay != null)
                {
                    await progressOverlay.HideAsync();
                }
            }
        }

        /// <summary>
        /// Retries are posted at Background priority with growing delays of (retryCount + 1) × 100
        /// ms, that is 100, 200 and up to 1000 ms, for at most ten retries before giving up
        /// silently.
        /// </summary>
        private void HideMdiDockHeader(int retryCount = 0)
        {
            try
            {
                // Find and hide the TabStrip of the MDI DockControl

                var tabStrips = this.GetVisualDescendants()
                    .OfType<Avalonia.Controls.Primitives.TabStrip>()
                    .ToList();

                // No tab strips exist yet, so the search is scheduled again instead of giving up.
                if (tabStrips.Count == 0 && retryCount < 10)
                {
                    // Search again after delay (up to 10 times)
                    Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                    {
                        await System.Threading.Tasks.Task.Delay((retryCount + 1) * 100);
                        HideMdiDockHeader(retryCount + 1);
                    }, Avalonia.Threading.DispatcherPriority.Background);
                    return;
                }

                foreach (var tabStrip in tabStrips)
                {
                    // Check if parent is MdiDock
                    var parent = tabStrip.GetVisualParent();
                    bool isMdiTabStrip = false;

                    // Walks up the visual parents until a control named "MdiDock" is found or the
                    // root is passed.
                    while (parent != null)
                    {
                        if (parent is Avalonia.Controls.Control parentControl &&
                            parentControl.Name == "MdiDock")
                        {
                            isMdiTabStrip = true;
                            break;
                        }
                        parent = parent.GetVisualParent();
                    }

                    if (isMdiTabStrip)
                    {
                        // Only the first tab strip found under MdiDock is hidden, and returning
                        // here ends the retry chain.
                        tabStrip.IsVisible = false;
                        return;
                    }
                }

                // Tab strips exist but none sits under MdiDock yet, so the same bounded retry
                // applies.
                if (retryCount < 10)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                    {
                        await System.Threading.Tasks.Task.Delay((retryCount + 1) * 100);
                        HideMdiDockHeader(retryCount + 1);
                    }, Avalonia.Threading.DispatcherPriority.Background);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// The DataContext is assigned only when the view's own context is a MainViewModel;
        /// otherwise the DataView keeps whatever it had.
        /// </summary>
        private void OnDataViewLoaded(DataView dataView)
        {
            // Forward DataContext to DataView
            if (this.DataContext is MainViewModel mainVm)
            {
                dataView.DataContext = mainVm.DataViewModel;
            }
        }

        /// <summary>Forward DataContext to Details control</summary>
        private void OnDetailsLoaded(Details detailsView)
        {
            // Forward DataContext to Details control
            if (this.DataContext is MainViewModel mainVm)
            {
                detailsView.DataContext = mainVm.DetailsViewModel;
            }
        }

        private void OnMainViewLoaded()
        {
            var mainViewModel = this.DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                // Forward DataContext to Details control
                Dispatcher.UIThread.Post(() =>
                {
                    // Posting at Background priority runs the search after pending higher-priority
                    // dispatcher work, giving the dock content time to be created.
                    var dockControl = GetDockControl();
                    if (dockControl?.Layout != null)
                    {
                        var detailsView = FindDetailsViewRecursive(dockControl);
                        if (detailsView != null)
                        {
                            detailsView.DataContext = mainViewModel.DetailsViewModel;
                        }
                    }
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Search for the Details control recursively
        /// </summary>
        private Details FindDetailsViewRecursive(Control control, int depth = 0)
        {
            // The depth limit of 20 bounds the search. Only Panel children and ContentControl
            // content are followed, so a Details control reachable only through other containers
            // is not found and null is returned.
            if (control == null || depth > 20) return null;

            // If it's a direct match
            if (control is Details details)
                return details;

            // Search for child controls in Panel
            if (control is Panel panel)
            {
                foreach (var child in panel.Children.OfType<Control>())
                {
                    var found = FindDetailsViewRecursive(child, depth + 1);
                    if (found != null)
                        return found;
                }
            }

            // Search the control's Content (ContentControl)
            if (control is ContentControl contentControl && contentControl.Content is Control content)
            {
                // The Content branch returns its result directly, so a ContentControl that is also
                // a Panel has its Panel children searched first.
                return FindDetailsViewRecursive(content, depth + 1);
            }

            return null;
        }

        #endregion

        #region Dock State (Integrated from DockWindow)

        private void InitializeDockState()
        {
            // The serializer is told to use AvaloniaList<> when it creates list instances while
            // reading a layout.
            _serializer = new DockSerializer(typeof(Avalonia.Collections.AvaloniaList<>));
            _dockState = new DockState();

            var dockControl = GetDockControl();
            var layout = dockControl?.Layout;
            if (layout != null)
            {
                // The in-memory DockState and the default snapshot are taken from the layout as it
                // stands now, before any saved panel state is applied. Both are skipped when the
                // dock control has no layout yet.
                _dockState.Save(layout);

                CaptureDefaultDockLayout(layout);
            }


            // Save the current (default) layout as the initial layout file (only if it doesn't already exist)
            if (!File.Exists(InitialLayoutPath))
            {
                try
                {
                    // The initial layout file is written once; later runs find it and skip this
                    // block. With a null layout an empty file is still created, and any IO error
                    // is ignored.
                    Directory.CreateDirectory(ConfigDirectory);
                    using (var stream = File.Create(InitialLayoutPath))
                    {
                        if (layout != null)
                        {
                            _serializer.Save(stream, layout);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Save the current workspace layout as the user layout.
        /// </summary>
        public void SaveUserLayout()
        {
            try
            {
                // The save task is discarded, so the method returns before the write finishes. The
                // catch here covers only failures raised before SaveAsync returns.
                var dockPanelStateService = App.Services?.GetService<GARVARIA.Application.Services.DockStatePersistenceService>();
                if (dockPanelStateService != null)
                {
                    // A null state, from a missing layout or a collection error, skips the save
                    // entirely.
                    var dockState = CollectDockPanelState();
                    if (dockState != null)
                    {
                        _ = dockPanelStateService.SaveAsync(dockState);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Collect current dock panel state
        /// </summary>
        public DockPanelStateDto CollectDockPanelState()
        {
            try
            {
                // Returns null when the layout is missing. The fixed list below holds twelve
                // layout ids, which are the factory ids rather than the menu ids that
                // IsToolVisible translates.
                var dockControl = GetDockControl();
                if (dockControl?.Layout == null) return null;

                var dockPanelState = new DockPanelStateDto();

                //  Collect state from all key panels
                var panelIds = new[] {
                    "Navigator", "MarketWatch", "Ticks", "Telegram", "Details",
                    "TradeWindow", "Terminal", "HistoryTool", "JournalTool",
                    "NewsTool", "AlertsTool", "MailboxTool"
                };

                foreach (var panelId in panelIds)
                {
                    //  [FIX-009] tree search by Id instead of scan
                    var dockable = FindDockableById(dockControl.Layout, panelId);

                    // A panel not found in the visible tree keeps these defaults: hidden, inactive
                    // and position "Unknown".
                    bool isVisible = false;
                    bool isActive = false;
                    string dockPosition = "Unknown";

                    if (dockable != null)
                    {
                        isVisible = IsDockableVisible(dockable);
                        isActive = dockable.Owner is IDock dockOwner && dockOwner.ActiveDockable == dockable;
                        dockPosition = DetermineDockPosition(dockable);
                    }
                    else
                    {
                        // Whether or not the panel is cached, one missing from the tree is
                        // recorded as hidden.
                        if (_toolCache.TryGetValue(panelId, out _))
                        {
                            // If it's in the cache: closed state
                            isVisible = false;
                        }
                    }

                    // Always-pinned panels are saved as visible whatever their current state, so a
                    // later restore never hides them.
                    dockPanelState.Panels.Add(new PanelStateDto
                    {
                        PanelId = panelId,
                        IsVisible = isVisible || AlwaysPinnedPanelIds.Contains(panelId),
                        IsActiveInGroup = isActive,
                        DockPosition = dockPosition
                    });
                }

                // Collect state of the Navigator expansion node
                var navigatorTreeView = this.GetVisualDescendants().OfType<TreeView>()
                    .FirstOrDefault(tv => tv.Name == "NavigatorTreeView" ||
                                     (tv.GetVisualParent()?.GetType().Name.Contains("Navigator") == true));

                // The tree view is the first one named NavigatorTreeView or whose visual parent's
                // type name contains "Navigator"; the same rule is used when restoring.
                if (navigatorTreeView != null)
                {
                    CollectExpandedNodes(navigatorTreeView, dockPanelState.NavigatorExpandedNodes);
                }

                return dockPanelState;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Climbs owners until the first proportional dock and returns its Orientation name.
        /// "Unknown" is returned when none exists or an exception occurs.
        /// </summary>
        private string DetermineDockPosition(IDockable dockable)
        {
            try
            {
                // Find parent proportional dock and use Orientation to determine the location
                var parent = dockable;
                IDock currentDock = null;

                while (parent != null)
                {
                    currentDock = parent.Owner as IDock;
                    if (currentDock is IProportionalDock proportionalDock)
                    {
                        return proportionalDock.Orientation.ToString();
                    }
                    parent = parent.Owner;
                }
            }
            catch { }

            return "Unknown";
        }

        private void CollectExpandedNodes(TreeView treeView, List<string> expandedIds)
        {
            try
            {
                // Only entries that are TreeViewItem objects are examined. Data items bound
                // through Items are skipped, which leaves the list empty for a data-bound tree.
                foreach (var item in treeView.Items)
                {
                    if (item is TreeViewItem treeViewItem)
                    {
                        CollectExpandedTreeViewItems(treeViewItem, expandedIds);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void CollectExpandedTreeViewItems(TreeViewItem item, List<string> expandedIds)
        {
            // Children are visited even when their parent is collapsed, so expanded nodes under a
            // collapsed parent are still recorded.
            if (item.IsExpanded)
            {
                // The key is Tag text, then Header text, and an item with neither is skipped.
                // Restore derives its key the same way so that the two sides match.
                var id = item.Tag?.ToString() ?? item.Header?.ToString() ?? "";
                if (!string.IsNullOrEmpty(id))
                {
                    expandedIds.Add(id);
                }
            }

            // Also process sub-items recursively
            foreach (var subItem in item.Items)
            {
                if (subItem is TreeViewItem subTreeViewItem)
                {
                    CollectExpandedTreeViewItems(subTreeViewItem, expandedIds);
                }
            }
        }

        /// <summary>
        /// Restore dock panel state (used when the project is opened)
        /// </summary>
        public async Task RestoreDockPanelStateAsync()
        {
            try
            {
                var dockPanelStateService = App.Services?.GetService<GARVARIA.Application.Services.DockStatePersistenceService>();
                if (dockPanelStateService == null) return;

                // Returns quietly when the service is missing, nothing was saved, or the dock
                // control has no factory or layout.
                var state = await dockPanelStateService.LoadAsync();
                if (state == null) return;

                var dockControl = GetDockControl();
                if (dockControl?.Factory == null || dockControl.Layout == null) return;

                //  Populate tool cache if empty
                if (_toolCache.Count == 0)
                {
                    // The cache is filled before any panel is hidden, so the owner and index of
                    // every visible tool are recorded while they are still in place.
                    CacheAllTools(dockControl.Layout);
                }

                //  Restore each panel state
                foreach (var panelState in state.Panels)
                {
                    try
                    {
                        //  [FIX-009] tree search by Id instead of scan
                        var dockable = FindDockableById(dockControl.Layout, panelState.PanelId);

                        // Search from cache if not found in tree
                        if (dockable == null && _toolCache.TryGetValue(panelState.PanelId, out var cachedDockable))
                        {
                            dockable = cachedDockable;
                        }

                        // Ids with no tree node and no cache entry are skipped silently.
                        if (dockable == null) continue;

                        bool currentlyVisible = IsDockableVisible(dockable);
                        bool isAlwaysPinned = AlwaysPinnedPanelIds.Contains(panelState.PanelId);
                        // Always-pinned panels are forced visible even when the saved state says
                        // hidden.
                        bool shouldBeVisible = panelState.IsVisible || isAlwaysPinned;

                        // [FIX-013] If the pin state has changed, handle it
                        if (shouldBeVisible && !currentlyVisible)
                        {
                            // Restore: add back to the cached owner, or pin via the factory
                            if (_toolOwnerCache.TryGetValue(panelState.PanelId, out var restoreOwner) && restoreOwner.VisibleDockables != null)
                            {
                                // This path appends to the end of the cached owner rather than
                                // using the cached index or splitter that RestoreDockableToOwner
                                // uses.
                                if (!restoreOwner.VisibleDockables.Contains(dockable))
                                {
                                    restoreOwner.VisibleDockables.Add(dockable);
                                }
                            }
                            else
                            {
                                // With no usable cached owner, the factory pins the dockable
                                // wherever it places pinned items.
                                dockControl.Factory.PinDockable(dockable);
                            }
                        }
                        else if (!shouldBeVisible && currentlyVisible)
                        {
                            // A tool alone in its ToolDock was hidden with that dock (its ✕ or the
                            // View menu), so it is closed the same way: no empty dock is left, and
                            // the View menu's toggle of the dock brings it back.
                            if (dockable.Owner is ToolDock soleOwner && soleOwner.VisibleDockables?.Count(d => d is not ProportionalDockSplitter) == 1)
                            {
                                // Splitters are excluded from the count, so an owner holding only
                                // this tool counts 1 and the whole dock is closed through the
                                // factory. An owner holding this tool and another one counts 2,
                                // and the tool is only removed.
                                dockControl.Factory.CloseDockable(dockable);
                                continue;
                            }

                            //  If the dockable has an owner, just remove it from VisibleDockables (panel is preserved in cache)
                            if (dockable.Owner is IDock ownerDock && ownerDock.VisibleDockables != null)
                            {
                                // Update cache
                                if (!_toolCache.ContainsKey(panelState.PanelId))
                                    _toolCache[panelState.PanelId] = dockable;
                                // Cache entries are added only when missing, so an owner recorded
                                // earlier is kept rather than replaced.
                                if (!_toolOwnerCache.ContainsKey(panelState.PanelId))
                                    _toolOwnerCache[panelState.PanelId] = ownerDock;

                                // Remove from display (only hide, keep Panel/Window)
                                ownerDock.VisibleDockables.Remove(dockable);
                            }
                        }

                        // Restoration active state
                        if (panelState.IsVisible && panelState.IsActiveInGroup && dockable.Owner is IDock)
                        {
                            // Activation needs the saved IsVisible flag itself, not just pinning,
                            // and a current owner.
                            dockControl.Factory.SetActiveDockable(dockable);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Restore Navigator expansion node
                if (state.NavigatorExpandedNodes.Count > 0)
                {
                    // Node expansion is restored after the panel changes, and only when the saved
                    // list has entries.
                    RestoreNavigatorExpandedNodes(state.NavigatorExpandedNodes);
                }
            }
            catch (Exception)
            {
            }
        }

        private void RestoreNavigatorExpandedNodes(List<string> expandedIds)
        {
            try
            {
                // The same lookup as in CollectDockPanelState is used so that saved node ids refer
                // to the same tree.
                var treeView = this.GetVisualDescendants().OfType<TreeView>()
                    .FirstOrDefault(tv => tv.Name == "NavigatorTreeView" ||
                                     (tv.GetVisualParent()?.GetType().Name.Contains("Navigator") == true));

                if (treeView == null) return;

                foreach (var item in treeView.Items)
                {
                    if (item is TreeViewItem treeViewItem)
                    {
                        RestoreExpandedTreeViewItems(treeViewItem, expandedIds);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void RestoreExpandedTreeViewItems(TreeViewItem item, List<string> expandedIds)
        {
            // Nodes are only expanded, never collapsed, so items already open stay open. An item
            // whose Tag is null is matched by its Header text.
            var id = item.Tag?.ToString() ?? item.Header?.ToString() ?? "";
            if (!string.IsNullOrEmpty(id) && expandedIds.Contains(id))
            {
                item.IsExpanded = true;
            }

            // The recursion visits every level, so a saved child is expanded even when its
            // parent's id is not in the list.
            foreach (var subItem in item.Items)
            {
                if (subItem is TreeViewItem subTreeViewItem)
                {
                    RestoreExpandedTreeViewItems(subTreeViewItem, expandedIds);
                }
            }
        }


        #endregion
    }
}
