/*
 * Lets the user drag the symbols panel by its title bar and re-dock it. A press that then moves
 * past a small threshold starts a drag. If the panel is still docked in the main window, the first
 * drag step floats it into its own window and places that window under the pointer. While
 * floating, each move shifts the window so the grabbed point stays under the pointer, and the dock
 * preview overlay gets the pointer's screen position. On release, the overlay's zone decides
 * whether the panel is docked again, and a double-tap returns it to the owner and index recorded
 * when it floated. The shared fields carry drag state between handlers, and ResetDragState returns
 * them to idle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GARVARIA.Domain.Models;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Controls;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class SymbolsView : UserControl
{
    /// <summary>
    /// Runs in two phases: it first decides whether a pending press has become a drag, then either
    /// moves the floating window or floats the docked panel.
    /// </summary>
    private void OnTitleBarPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isTitleBarDragging)
        {
            // Only a press that left _windowDragPending set can start a drag, so plain hovering
            // over the title bar does nothing.
            if (!_windowDragPending)
                return;
            
            var pos = e.GetPosition(this);
            var dx = Math.Abs(pos.X - _titleBarDragStartPoint.X);
            var dy = Math.Abs(pos.Y - _titleBarDragStartPoint.Y);
            // Movement below 5 units on both axes still counts as a click. For example, a move of
            // (3,4) stays pending, while (6,0) starts the drag.
            if (dx < 5 && dy < 5)
                return;
            _isTitleBarDragging = true;
            _windowDragPending = false;
            // Capturing the pointer keeps later moves coming to this view even when the pointer
            // leaves the title bar.
            e.Pointer.Capture(this);
        }
        
        // Once a float has begun, this handler only swallows moves. _floatInProgress stays set
        // until ResetDragState, so from then on the window is moved by the handlers that
        // SetupWindowDragHandlers attaches.
        if (_floatInProgress)
        {
            e.Handled = true;
            return;
        }
        
        var floatingWindow = this.FindAncestorOfType<Window>();
        // Being inside a window other than MainWindow means the panel is already floating, so the
        // window itself is moved.
        if (floatingWindow != null && floatingWindow is not MainWindow)
        {
            // Capture is taken again only once, on the first move after a float.
            if (_needsDragRecalibration)
            {
                try
                {
                    e.Pointer.Capture(this);
                }
                catch { }
                _needsDragRecalibration = false;
            }
            
            // The grab point (_clickOffsetInView) should stay under the pointer, so the gap
            // between them is turned into physical pixels with RenderScaling. For example, pointer
            // (110,20), grab (100,15) and scaling 1.5 give a move of (15,8). Gaps under half a
            // unit are ignored.
            var mousePosInView = e.GetPosition(this);
            var deltaX = mousePosInView.X - _clickOffsetInView.X;
            var deltaY = mousePosInView.Y - _clickOffsetInView.Y;
            if (Math.Abs(deltaX) >= 0.5 || Math.Abs(deltaY) >= 0.5)
                floatingWindow.Position = new PixelPoint(
                    floatingWindow.Position.X + (int)Math.Round(deltaX * floatingWindow.RenderScaling),
                    floatingWindow.Position.Y + (int)Math.Round(deltaY * floatingWindow.RenderScaling));
            
            try
            {
                // The preview needs screen coordinates, so the position is mapped through the
                // floating window. Overlay failures do not stop the drag.
                var mousePosInWindow = e.GetPosition(floatingWindow);
                var previewScreenPos = floatingWindow.PointToScreen(mousePosInWindow);
                Helpers.DockPreviewOverlay.Instance.UpdatePreview(previewScreenPos, "MarketWatchDock");
            }
            catch { }
        }
        else
        {
            // Still docked in the main window: the first real drag step floats the panel.
            try
            {
                var dockControl = this.FindAncestorOfType<Dock.Avalonia.Controls.DockControl>();
                if (dockControl?.Factory != null && dockControl.Layout != null)
                {
                    // A dockable floated earlier is reused; otherwise it is looked up by id in the
                    // layout.
                    var dockable = _floatedDockable ?? FindDockableById(dockControl.Layout, "MarketWatchDock");
                    if (dockable != null)
                    {
                        // The current owner and index are the return target for a later drop or
                        // double-tap.
                        if (dockable.Owner is Dock.Model.Core.IDock owner && owner.VisibleDockables != null)
                        {
                            _originalDockOwner = owner;
                            _originalDockIndex = owner.VisibleDockables.IndexOf(dockable);
                        }
                        _floatedDockable = dockable;
                        // Proportions are read here, while the dockable still sits in its docked
                        // owner, before FloatDockable moves it.
                        SaveDockProportionsBeforeFloat(dockable);
                        _savedActualWidth = Bounds.Width;
                        _savedActualHeight = Bounds.Height;
                        var oldWindow = this.FindAncestorOfType<Window>();
                        var windowPos = oldWindow?.Position ?? new PixelPoint(100, 100);
                        var pointInWindow = e.GetPosition(oldWindow);
                        // Without a window, the screen position is estimated from a default
                        // (100,100) plus the point within it.
                        var screenMouse = oldWindow != null
                            ? oldWindow.PointToScreen(pointInWindow)
                            : new PixelPoint(windowPos.X + (int)pointInWindow.X, windowPos.Y + (int)pointInWindow.Y);
                        var absoluteMouseX = screenMouse.X;
                        var absoluteMouseY = screenMouse.Y;
                        // Set before FloatDockable, so moves that arrive while the float is being
                        // set up are swallowed by the check above.
                        _floatInProgress = true;
                        dockControl.Factory.FloatDockable(dockable);
                        _needsDragRecalibration = true;
                        // Copied into locals so the posted callbacks use the grab offset and
                        // pointer from the moment of the float.
                        var clickOffset = _clickOffsetInView;
                        var savedPointer = e.Pointer;
                        // Posted, so it runs after the float has moved the view into its new
                        // window. The window is then placed so the grab point lands on the screen
                        // mouse. For example, mouse (800,400), offset (40,10) and scaling 1.25
                        // give position (750,388).
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            try
                            {
                                var newFloatingWindow = this.FindAncestorOfType<Window>();
                                // If the view is still inside MainWindow, the float did not take
                                // effect and nothing is moved.
                                if (newFloatingWindow == null || newFloatingWindow is MainWindow)
                                    return;
                                var scaling = newFloatingWindow.RenderScaling;
                                newFloatingWindow.Position = new PixelPoint(absoluteMouseX - (int)(clickOffset.X * scaling), absoluteMouseY - (int)(clickOffset.Y * scaling));
                                try
                                {
                                    savedPointer.Capture(this);
                                }
                                catch { }
                                _needsDragRecalibration = false;
                            }
                            catch (Exception) { }
                        }, Avalonia.Threading.DispatcherPriority.Normal);
                        // Re-enable title bar dragging on the new floating window
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            try
                            {
                                // Posted at Loaded priority, so this runs after the
                                // Normal-priority positioning above. Old handlers are removed
                                // first so only one pair is attached.
                                var targetWindow = this.FindAncestorOfType<Window>();
                                if (targetWindow == null || targetWindow is MainWindow)
                                    return;
                                CleanupActiveWindowDragHandlers();
                                SetupWindowDragHandlers(targetWindow);
                            }
                            catch (Exception) { }
                        }, Avalonia.Threading.DispatcherPriority.Loaded);
                        // The move that triggered the float is consumed, so no other element
                        // reacts to it.
                        e.Handled = true;
                        return;
                    }
                }
            }
            catch (Exception) { }
        }
        e.Handled = true;
    }

    /// <summary>
    /// Attaches move and release handlers to the floating window itself. Because they use tunnel
    /// and bubble routes and also see handled events, moves anywhere in the window keep dragging
    /// it. The grab offset is captured once, when the handlers are set up.
    /// </summary>
    private void SetupWindowDragHandlers(Window floatingWindow)
    {
        var winRef = floatingWindow;
        var offsetInView = _clickOffsetInView;

        void OnEmbeddedPanelPointerMoved(object? s, Avalonia.Input.PointerEventArgs args)
        {
            // If the drag ended some other way, the handlers detach themselves on the next move.
            if (!_isTitleBarDragging)
            {
                CleanupActiveWindowDragHandlers();
                return;
            }
            
            var isLeftButton = args.GetCurrentPoint(winRef).Properties.IsLeftButtonPressed;

            // If the left button is no longer pressed, the drag ends on the next move even though
            // no release reached these handlers.
            if (!isLeftButton)
            {
                _isTitleBarDragging = false;
                _windowDragPending = false;
                try
                {
                    args.Pointer.Capture(null);
                }
                catch { }
                CleanupActiveWindowDragHandlers();
                return;
            }
            
            var mousePosInView = args.GetPosition(this);
            var deltaX = mousePosInView.X - offsetInView.X;
            var deltaY = mousePosInView.Y - offsetInView.Y;
            // Same conversion as the title-bar path: the view-space gap times RenderScaling, with
            // sub-half-unit gaps skipped.
            if (Math.Abs(deltaX) >= 0.5 || Math.Abs(deltaY) >= 0.5)
                winRef.Position = new PixelPoint(
                    winRef.Position.X + (int)Math.Round(deltaX * winRef.RenderScaling),
                    winRef.Position.Y + (int)Math.Round(deltaY * winRef.RenderScaling));
            
            try
            {
                var mousePosInWindow = args.GetPosition(winRef);
                var previewScreenPos = winRef.PointToScreen(mousePosInWindow);
                Helpers.DockPreviewOverlay.Instance.UpdatePreview(previewScreenPos, "MarketWatchDock");
            }
            catch { }
        }

        // On release, the drop zone is handled first, then all drag state and these handlers are
        // cleared.
        void OnEmbeddedPanelPointerReleased(object? s, Avalonia.Input.PointerReleasedEventArgs args)
        {
            try
            {
                args.Pointer.Capture(null);
            }
            catch { }

            HandleMarketWatchDockZoneRelease();
            ResetDragState();
        }

        // The exact delegate instances are stored so CleanupActiveWindowDragHandlers can remove
        // these same handlers later.
        _windowDragHandlerTarget = winRef;
        _activeWindowMovedHandler = OnEmbeddedPanelPointerMoved;
        _activeWindowReleasedHandler = OnEmbeddedPanelPointerReleased;
        winRef.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent, OnEmbeddedPanelPointerMoved, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        winRef.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, OnEmbeddedPanelPointerReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Returns every drag flag and point to idle, detaches the window handlers and hides the
    /// preview. _floatedDockable and _originalDockOwner are kept, because re-docking still needs
    /// them.
    /// </summary>
    private void ResetDragState()
    {
        _windowDragPending = false;
        _isTitleBarDragging = false;
        _needsDragRecalibration = false;
        _floatInProgress = false;
        _titleBarDragStartPoint = default;
        _clickOffsetInView = default;
        _dragScreenStartPos = default;
        _dragWindowStartPos = default;
        _absoluteMouseXAtFloat = 0;
        _absoluteMouseYAtFloat = 0;
        CleanupActiveWindowDragHandlers();
        
        try
        {
            Helpers.DockPreviewOverlay.Instance.HidePreview();
        }
        catch { }
    }

    /// <summary>
    /// Can be called any number of times. The finally block clears the stored target and delegates
    /// even if RemoveHandler throws, so the old window is no longer referenced.
    /// </summary>
    private void CleanupActiveWindowDragHandlers()
    {
        try
        {
            if (_windowDragHandlerTarget != null)
            {
                if (_activeWindowMovedHandler != null)
                    _windowDragHandlerTarget.RemoveHandler(Avalonia.Input.InputElement.PointerMovedEvent, _activeWindowMovedHandler);
                if (_activeWindowReleasedHandler != null)
                    _windowDragHandlerTarget.RemoveHandler(Avalonia.Input.InputElement.PointerReleasedEvent, _activeWindowReleasedHandler);
            }
        }
        catch { }
        finally
        {
            _windowDragHandlerTarget = null;
            _activeWindowMovedHandler = null;
            _activeWindowReleasedHandler = null;
        }
    }
    
    /// <summary>
    /// Releasing during a drag ends it and applies any drop zone. A release without a drag only
    /// cancels the pending press and is left unhandled.
    /// </summary>
    private void OnTitleBarPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_isTitleBarDragging)
        {
            try
            {
                e.Pointer.Capture(null);
            }
            catch { }

            HandleMarketWatchDockZoneRelease();

            ResetDragState();
            e.Handled = true;
        }
        else
        {
            _windowDragPending = false;
        }
    }

    private void HandleMarketWatchDockZoneRelease()
    {
        var overlay = Helpers.DockPreviewOverlay.Instance;
        // The zone is read before the preview is hidden, and None means the panel was dropped
        // outside any dock target.
        var zone = overlay.CurrentZone;
        overlay.HidePreview();

        if (zone == Helpers.DockZone.None)
            return;

        // Without a dockable floated from this view, there is nothing to dock.
        var dockable = _floatedDockable;
        if (dockable == null)
            return;

        // The window, owner and index are captured now for the posted callback.
        var floatingWindow = this.FindAncestorOfType<Window>();
        var savedOwner = _originalDockOwner;
        var savedIndex = _originalDockIndex;

        // Posted, so docking happens after the release handler, including ResetDragState, has
        // finished.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // The layout is repaired only when DockAtZone reports that docking happened:
                // proportions restored, grid rebound and redrawn, and the old floating window
                // closed.
                if (overlay.DockAtZone(zone, dockable, "MarketWatchDock", savedOwner, savedIndex))
                {
                    if (savedOwner != null)
                        RestoreDockProportionsAfterRedock(dockable, savedOwner);
                    EnsureSymbolsDataGridItemsSource();
                    SymbolsDataGrid?.InvalidateMeasure();
                    SymbolsDataGrid?.InvalidateVisual();
                    
                    if (floatingWindow != null && floatingWindow is not MainWindow)
                    {
                        try
                        { 
                            floatingWindow.Close();
                        }
                        catch { }
                    }
                    
                    // The new owner becomes the return target for a later double-tap. Clearing
                    // _proportionsSavedOnce lets the next float record fresh proportions.
                    if (dockable.Owner is Dock.Model.Core.IDock newOwner && newOwner.VisibleDockables != null)
                    {
                        _originalDockOwner = newOwner;
                        _originalDockIndex = newOwner.VisibleDockables.IndexOf(dockable);
                    }
                    _floatedDockable = dockable;
                    _proportionsSavedOnce = false;
                }
            }
            catch (Exception) { }
        }, Avalonia.Threading.DispatcherPriority.Normal);
    }

    /// <summary>
    /// A double-tap puts the floated panel back at its recorded owner and index. Double-taps on
    /// title-bar buttons are ignored.
    /// </summary>
    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e)
    {
        _isTitleBarDragging = false;
        if (sender is Avalonia.Input.IInputElement senderElement)
            try
            {
                e.Pointer.Capture(null);
            }
            catch { }
        if (e.Source is Avalonia.Controls.Button)
            return;
        if (e.Source is Visual sourceVisual)
            if (sourceVisual.FindAncestorOfType<Button>() != null)
                return;
        try
        {
            var dockControl = this.FindAncestorOfType<Dock.Avalonia.Controls.DockControl>();
            // A floating window has no DockControl above this view, so the one inside the main
            // window's visual tree is used instead.
            if (dockControl?.Factory == null || dockControl.Layout == null)
            {
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                    if (desktop.MainWindow is { } mainWindow)
                        dockControl = mainWindow.GetVisualDescendants().OfType<Dock.Avalonia.Controls.DockControl>().FirstOrDefault();
                if (dockControl?.Factory == null || dockControl.Layout == null)
                    return;
            }
            
            // With no recorded owner, the panel never floated and there is nothing to restore.
            if (_originalDockOwner?.VisibleDockables == null)
                return;
                
            var dockable = _floatedDockable ?? FindDockableById(dockControl.Layout, "MarketWatchDock");
            // If the dockable can no longer be found, the stale return target is dropped.
            if (dockable == null)
            {
                _originalDockOwner = null;
                _floatedDockable = null;
                e.Handled = true;
                return;
            }
            
            var savedOwner = _originalDockOwner;
            var savedIdx = _originalDockIndex;
            var savedDockControl = dockControl;
            var floatingWindow = this.FindAncestorOfType<Window>();
            // Cleared before posting, so a second double-tap before the callback runs stops at the
            // owner check.
            _originalDockOwner = null;
            _floatedDockable = null;
            
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (dockable.Owner is Dock.Model.Core.IDock currentOwner && currentOwner.VisibleDockables != null)
                    {
                        // The dockable is removed from its current (floating) owner before
                        // insertion, so it is never listed in two docks.
                        currentOwner.VisibleDockables.Remove(dockable);
                    }
                    
                    if (savedOwner.VisibleDockables != null)
                    {
                        // The saved index is clamped to the owner's current size. For example, 3
                        // with two items gives 2, and -1 gives 0.
                        int insertIndex = Math.Min(savedIdx, savedOwner.VisibleDockables.Count);
                        if (insertIndex < 0)
                            insertIndex = 0;
                        
                        savedOwner.VisibleDockables.Insert(insertIndex, dockable);
                        dockable.Owner = savedOwner;
                    }
                    
                    if (savedOwner != null)
                    {
                        savedOwner.ActiveDockable = dockable;
                    }
                    
                    // If the dockable is itself a dock, its child with Id "MarketWatch" is made
                    // active, both in the model and through the factory.
                    if (dockable is Dock.Model.Core.IDock dockDockable && dockDockable.VisibleDockables != null)
                    {
                        var marketWatchToolDockable = dockDockable.VisibleDockables
                            .FirstOrDefault(d => d.Id == "MarketWatch");
                        
                        if (marketWatchToolDockable != null)
                        {
                            dockDockable.ActiveDockable = marketWatchToolDockable;
                            savedDockControl.Factory?.SetActiveDockable(marketWatchToolDockable);
                        }
                    }
                    
                    RestoreDockProportionsAfterRedock(dockable, savedOwner);
                    EnsureSymbolsDataGridItemsSource();
                    SymbolsDataGrid?.InvalidateMeasure();
                    SymbolsDataGrid?.InvalidateVisual();
                    
                    if (floatingWindow != null && floatingWindow is not MainWindow)
                    {
                        try
                        {
                            floatingWindow.Close();
                        }
                        catch { }
                    }
                    
                    // The return target is recorded again so later floats and double-taps work.
                    // The index is re-read from the owner, falling back to the saved index.
                    _originalDockOwner = savedOwner;
                    _originalDockIndex = savedOwner.VisibleDockables?.IndexOf(dockable) ?? savedIdx;
                    _floatedDockable = dockable;
                    ResetDragState();
                }
                catch (Exception) { }
            }, Avalonia.Threading.DispatcherPriority.Normal);
        }
        catch (Exception) { }

        e.Handled = true;
    }

    /// <summary>Save proportions before float (first float only). Synchronous so they are saved before floating; then persist to disk.</summary>
    private void SaveDockProportionsBeforeFloat(Dock.Model.Core.IDockable dockable)
    {
        if (_proportionsSavedOnce)
            return; // Only save once - first time floating

        try
        {
            // The flag is set before any read, so a failure part-way through still blocks another
            // attempt.
            _proportionsSavedOnce = true;

            _savedMarketWatchDockProportion = dockable.Proportion;
            if (dockable.Owner is Dock.Model.Core.IDockable leftColumn)
            {
                _savedLeftColumnProportion = leftColumn.Proportion;
                if (dockable.Owner is Dock.Model.Core.IDock owner && owner.VisibleDockables != null)
                {
                    // Takes the first child that is either named NavigatorBottomDock or is neither
                    // this dockable nor a splitter. For example, [this dockable, splitter,
                    // navigator] yields the navigator.
                    foreach (var child in owner.VisibleDockables)
                    {
                        if (child.Id == "NavigatorBottomDock" || (child != null && !ReferenceEquals(child, dockable) &&
                            child is not Dock.Model.Controls.IProportionalDockSplitter))
                        {
                            _savedNavigatorDockProportion = child.Proportion;
                            break;
                        }
                    }
                }
            }

            // The write to disk is started but not awaited, so floating is not delayed by file
            // I/O.
            _ = SaveMarketWatchStateAsync();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Only positive saved values are applied, so proportions never recorded leave the layout as it
    /// is. The navigator value goes to the first child that is neither this dockable nor a
    /// splitter, the same kind of child the save step reads it from.
    /// </summary>
    private void RestoreDockProportionsAfterRedock(Dock.Model.Core.IDockable dockable, Dock.Model.Core.IDock savedOwner)
    {
        try
        {
            if (_savedMarketWatchDockProportion > 0)
                dockable.Proportion = _savedMarketWatchDockProportion;
            if (savedOwner is Dock.Model.Core.IDockable leftColumn && _savedLeftColumnProportion > 0)
                leftColumn.Proportion = _savedLeftColumnProportion;
            if (_savedNavigatorDockProportion > 0 && savedOwner.VisibleDockables != null)
            {
                foreach (var child in savedOwner.VisibleDockables)
                {
                    if (!ReferenceEquals(child, dockable) && child is not Dock.Model.Controls.IProportionalDockSplitter)
                    {
                        child.Proportion = _savedNavigatorDockProportion;
                        break;
                    }
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Creates the state directory if it is missing and writes the three saved proportions as JSON
    /// with Newtonsoft.Json. Any error is swallowed.
    /// </summary>
    private async Task SaveMarketWatchStateAsync()
    {
        try
        {
            var stateFilePath = SymbolsViewModel.GetMarketWatchStateFilePath();
            var stateDirectory = Path.GetDirectoryName(stateFilePath);

            if (!string.IsNullOrEmpty(stateDirectory) && !Directory.Exists(stateDirectory))
                Directory.CreateDirectory(stateDirectory);

            var state = new SymbolsViewModel.MarketWatchState
            {
                MarketWatchDockProportion = _savedMarketWatchDockProportion,
                LeftColumnProportion = _savedLeftColumnProportion,
                NavigatorDockProportion = _savedNavigatorDockProportion
            };
            await File.WriteAllTextAsync(stateFilePath, Newtonsoft.Json.JsonConvert.SerializeObject(state));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Only loads the saved proportions into fields; they take effect when
    /// RestoreDockProportionsAfterRedock runs. A missing file, blank text or null result leaves the
    /// fields unchanged.
    /// </summary>
    private async Task RestoreMarketWatchStateAsync()
    {
        try
        {
            var stateFilePath = SymbolsViewModel.GetMarketWatchStateFilePath();
            if (!File.Exists(stateFilePath))
                return;

            var json = await File.ReadAllTextAsync(stateFilePath);
            if (string.IsNullOrWhiteSpace(json))
                return;

            var state = Newtonsoft.Json.JsonConvert.DeserializeObject<SymbolsViewModel.MarketWatchState>(json);
            if (state == null)
                return;

            // Apply dock proportions from saved state
            _savedMarketWatchDockProportion = state.MarketWatchDockProportion;
            _savedLeftColumnProportion = state.LeftColumnProportion;
            _savedNavigatorDockProportion = state.NavigatorDockProportion;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// With a selected symbol, the trade window opens prefilled with its name, id, bid and ask;
    /// otherwise it opens empty. The returned task is discarded.
    /// </summary>
    private void OnTradeSymbolClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        var selectedSymbol = _viewModel.GetCurrentSelectedSymbol();
        if (selectedSymbol != null && !string.IsNullOrEmpty(selectedSymbol.Symbol))
        {
            _ = TradingWindowManager.Instance.ShowNewTradeWindow(
                selectedSymbol.Symbol,
                selectedSymbol.SymbolId,
                selectedSymbol.Bid,
                selectedSymbol.Ask
            );
            return;
        }
        
        _ = TradingWindowManager.Instance.ShowNewTradeWindow();
    }

    /// <summary>
    /// Same choice as the trade button, but for the pending order window.
    /// </summary>
    private void OnNewEntryOrderClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        var selectedSymbol = _viewModel.GetCurrentSelectedSymbol();
        if (selectedSymbol != null && !string.IsNullOrEmpty(selectedSymbol.Symbol))
        {
            _ = TradingWindowManager.Instance.ShowPendingOrderWindow(
                selectedSymbol.Symbol,
                selectedSymbol.SymbolId,
                selectedSymbol.Bid,
                selectedSymbol.Ask
            );
            return;
        }
        
        _ = TradingWindowManager.Instance.ShowPendingOrderWindow();
    }

    /// <summary>
    /// Needs a selected symbol with a name, which is handed to the view-model's
    /// HandleSymbolDoubleClick.
    /// </summary>
    private void OnChartClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        var selectedSymbol = _viewModel.GetCurrentSelectedSymbol();
        if (selectedSymbol == null || string.IsNullOrEmpty(selectedSymbol.Symbol))
            return;

        _viewModel.HandleSymbolDoubleClick(selectedSymbol, _viewModel.CurrentSelectedSymbol);
    }

    /// <summary>
    /// Toggles between showing all symbols and the list that was shown before. The menu check mark
    /// follows the toggle.
    /// </summary>
    private async void OnShowHideSymbolsClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        if (!_allSymbolsShown)
        {
            // A snapshot of the current non-empty names is taken before the list is replaced with
            // all symbols.
            _savedSymbolNames = _viewModel.Symbols.Select(s => s.Symbol ?? "").Where(n => !string.IsNullOrEmpty(n)).ToList();
            await _viewModel.ShowAllSymbolsAsync();
            _allSymbolsShown = true;
        }
        else
        {
            // Bring back every symbol that was listed before all symbols were shown
            var allNames = _savedSymbolNames != null && _savedSymbolNames.Count > 0
                ? _savedSymbolNames
                : _viewModel.Symbols.Select(s => s.Symbol ?? "").Where(n => !string.IsNullOrEmpty(n)).ToList();
            // The chosen names are copied before HideAllSymbolsAsync changes the view-model's
            // Symbols collection. If the snapshot is empty, that copy is all that preserves the
            // current names.
            var keep = allNames.ToList();
            await _viewModel.HideAllSymbolsAsync(false);
            // Names are re-added one at a time, each awaited, so they come back in their saved
            // order.
            foreach (var symbolName in keep)
                await _viewModel.AddSymbolToDisplayListAsync(symbolName);

            _savedSymbolNames = null;
            _allSymbolsShown = false;
        }

        if (ShowHideSymbolsMenuItem != null)
            ShowHideSymbolsMenuItem.IsChecked = _allSymbolsShown;
    }

    /// <summary>
    /// Keeps the check mark in step with _allSymbolsShown each time the menu opens.
    /// </summary>
    private void OnSymbolsContextMenuOpening(object? sender, CancelEventArgs e)
    {
        if (ShowHideSymbolsMenuItem != null)
            ShowHideSymbolsMenuItem.IsChecked = _allSymbolsShown;
    }

    /// <summary>
    /// After an exact match, each default is compared with slashes removed and case ignored, by
    /// equality or by containment either way. For example, "eurusd.m" matches "EUR/USD", and "USD"
    /// also matches because "EURUSD" contains it.
    /// </summary>
    private static bool IsDefaultSymbol(string? symbolName)
    {
        if (string.IsNullOrEmpty(symbolName)) return false;
        if (DefaultSymbolNames.Contains(symbolName!)) return true;
        foreach (var d in DefaultSymbolNames)
        {
            var normalizedDefault = d.Replace("/", "");
            var normalizedSymbol = symbolName!.Replace("/", "");
            if (normalizedSymbol.Equals(normalizedDefault, StringComparison.OrdinalIgnoreCase) ||
                normalizedSymbol.Contains(normalizedDefault, StringComparison.OrdinalIgnoreCase) ||
                normalizedDefault.Contains(normalizedSymbol, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Toggles the highlight search panel. Opening it applies the theme, clears the input and
    /// focuses it; hiding it leaves the text as it was.
    /// </summary>
    private void OnHighlightClicked(object? sender, RoutedEventArgs e)
    {
        if (HighlightSearchPanel == null)
            return;
        
        HighlightSearchPanel.IsVisible = !HighlightSearchPanel.IsVisible;
        
        if (HighlightSearchPanel.IsVisible && HighlightSearchInput != null)
        {
            ApplyHighlightSearchTheme();
            HighlightSearchInput.Text = "";
            HighlightSearchInput.Focus();
        }
    }
}
