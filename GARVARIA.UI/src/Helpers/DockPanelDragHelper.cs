using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.Controls.ApplicationLifetimes;
using Dock.Model.Core;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using GARVARIA.UI.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Static state storage для dock перетаскування.
/// Зберігає стан окремо для кожного _dockId, тому множинні DockPanelDragHelper
/// instances для того самого dock не перезаписують один одного.
/// </summary>
public class DockPanelDragHelper
{
    /// <summary>
    /// A press must move at least this many pixels on either axis before it counts as a drag; e.g.
    /// a 5px jitter in X and 3px in Y stays Pending and the click falls through as a normal click.
    /// </summary>
    private const double DragThreshold = 7.0;
    /// <summary>
    /// Presses within this distance of any owner edge are left for edge resizing; must stay in step
    /// with the resize helper's own edge band or presses near the border could start both actions.
    /// </summary>
    private const double EdgeResizePadding = 6.0;

    /// <summary>
    /// Shared across all helper instances, keyed by dock id, so a helper re-created for the same
    /// panel sees the float/redock state a previous instance recorded. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, DockState> _dockStates = new();

    /// <summary>
    /// Per-dock state — кожен _dockId має свій власний стан.
    /// </summary>
    private class DockState
    {
        /// <summary>
        /// Set when a panel is floated and again after a successful redock; a later drag reuses it
        /// before asking the registry or walking the layout.
        /// </summary>
        public Dock.Model.Core.IDockable? FloatedDockable;
        public IDock? OriginalDockOwner;
        public int OriginalDockIndex;
        /// <summary>
        /// Guards SaveDockProportions so a second float before any redock does not overwrite the
        /// first-captured sizes; cleared after a zone drop so the next cycle captures fresh values.
        /// </summary>
        public bool ProportionsSavedOnce;
        public double SavedActualWidth;
        public double SavedActualHeight;
        public double SavedProportion;
        public double SavedParentProportion;
        public readonly Dictionary<string, double> AllSiblingProportions = new();
        public readonly Dictionary<string, double> GrandparentProportions = new();
    }

    public Func<bool>? IsSymbolDragActive { get; set; }

    private enum DragPhase { Idle, Pending, DraggingDocked, FloatTransition, DraggingFloating }

    private readonly UserControl _owner;
    private readonly string _dockId;

    private DragPhase _phase = DragPhase.Idle;
    private Point _pressPoint;
    private Point _clickOffsetInView;
    private Window? _cachedWindow;
    private bool _rootHandlersRegistered;

    // Fallback: reference to floating window with its handlers registered
    // These are set up after the float transition and cleaned up after drop or reset.
    private Window? _fallbackTarget;
    private EventHandler<PointerEventArgs>? _fallbackMoved;
    private EventHandler<PointerReleasedEventArgs>? _fallbackReleased;

    /// <summary>
    /// Throws KeyNotFoundException only if _dockId was never registered; the constructor always
    /// adds an entry, so any instance built normally can read it.
    /// </summary>
    private DockState State => _dockStates[_dockId];

    public DockPanelDragHelper(UserControl owner, string dockId)
    {
        _owner = owner;
        _dockId = dockId;
        // Only creates an entry when missing; a second helper with the same id reuses the existing
        // state instead of wiping the saved owner, index and proportions.
        if (!_dockStates.ContainsKey(dockId))
            _dockStates[dockId] = new DockState();
    }

    /// <summary>
    /// Attach event handlers to the owner control.
    /// Calling Attach again while attached has no effect.
    /// </summary>
    public void Attach()
    {
        if (_rootHandlersRegistered)
        {
            return;
        }
        _rootHandlersRegistered = true;

        // Register as Tunnel (capture phase) so we intercept events BEFORE
        // PanelEdgeResizeHelper (Bubble phase) sees them on the DockControl,
        // and before Direct hit-testing consumes mouse events.
        _owner.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        _owner.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        _owner.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased,
            RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// Remove event handlers from the owner control.
    /// </summary>
    public void Detach()
    {
        if (!_rootHandlersRegistered)
        {
            return;
        }
        _rootHandlersRegistered = false;

        _owner.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        _owner.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        _owner.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        CleanupFallback();
    }

    #region Public API — called from UserControls

    private bool IsPressOnEdge(PointerPressedEventArgs e)
    {
        var pt = e.GetPosition(_owner);
        double w = _owner.Bounds.Width, h = _owner.Bounds.Height;
        // Too small a control would have every point inside the edge band, which would block
        // dragging entirely, so the edge test is skipped.
        if (w <= 2 || h <= 2) return false;
        return pt.X <= EdgeResizePadding || pt.X >= w - EdgeResizePadding
            || pt.Y <= EdgeResizePadding || pt.Y >= h - EdgeResizePadding;
    }

    /// <summary>
    /// Attach DoubleTapped handler for re-docking on titlebar.
    /// </summary>
    public void AttachDoubleTapRedock(Control titleBar)
    {
        titleBar.DoubleTapped += OnTitleBarDoubleTapped;
    }

    // ── Restricted drag region ────────────────────────────────────────────────
    // When set, pointer presses ONLY start a dock drag if the source element is
    // inside this region, so presses on other controls (e.g. title bar buttons
    // or inline tabs) don't start a DraggingDocked phase.
    private object? _dragRegion;

    /// <summary>
    /// Limit drag initiation to pointer presses originating within the given control.
    /// Set to the titlebar for panels whose title bar uses inline tabs
    /// (FlexorMe, Model, Indicators) so that tab clicks select without starting a drag.
    /// For DOM/Screener the entire content is the drag source — leave unset.
    /// </summary>
    public void SetDragRegion(Control region)
    {
        _dragRegion = region;
    }

    private bool IsPressInsideDragRegion(PointerPressedEventArgs e)
    {
        if (_dragRegion == null) return true;
        if (e.Source is not Visual source) return false;
        if (ReferenceEquals(source, _dragRegion)) return true;
        // Walks up from the hit element so a press on any descendant of the region (text, icon)
        // still counts as inside it.
        for (var v = source.GetVisualParent(); v != null; v = v.GetVisualParent())
        {
            if (ReferenceEquals(v, _dragRegion)) return true;
        }
        return false;
    }

    #endregion

    #region Private — Pointer Event Entry Points

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A new press while a drag, transition or float is in progress is ignored, so a second
        // button cannot restart the state machine midway.
        if (_phase != DragPhase.Idle) return;

        var props = e.GetCurrentPoint(_owner).Properties;
        if (!props.IsLeftButtonPressed) return;

        // Let PanelEdgeResizeHelper handle edge clicks.
        if (PanelEdgeResizeHelper.IsInteracting) return;
        // The resize helper only sets IsInteracting once it has handled the press, and this tunnel
        // handler runs first, so the geometric edge check is needed as well.
        if (IsPressOnEdge(e)) return;

        // Restricted drag region: if a region was registered via
        // SetDragRegion, ignore presses that did not land on it.
        if (!IsPressInsideDragRegion(e)) return;

        // Don't start drag on text boxes, scrollbars or column headers — tunnel handler fires
        // before actual input controls process the event.
        if (e.Source is Visual source)
        {
            // This handler runs before the child controls see the press; without these checks,
            // selecting text, dragging a scrollbar or resizing a column would tear the panel out.
            if (source is TextBox || source.FindAncestorOfType<TextBox>() is not null) return;
            if (source is Avalonia.Controls.Primitives.ScrollBar || source.FindAncestorOfType<Avalonia.Controls.Primitives.ScrollBar>() is not null) return;
            if (source is DataGridColumnHeader || source.FindAncestorOfType<DataGridColumnHeader>() is not null) return;
        }

        // Don't start dock drag if a trade-zone symbol drag is in progress.
        if (IsSymbolDragActive?.Invoke() == true) return;

        _phase = DragPhase.Pending;
        _pressPoint = e.GetPosition(_owner);
        // The grip point inside the panel; after floating, the window is placed so this point
        // stays under the cursor.
        _clickOffsetInView = _pressPoint;
        // Cached at press time; the owner moves to a different window during the float transition,
        // and this tells whether the drag started inside the main window.
        _cachedWindow = _owner.FindAncestorOfType<Window>();
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        switch (_phase)
        {
            case DragPhase.Pending:
                HandlePendingMove(e);
                break;

            case DragPhase.DraggingDocked:
                HandleDockedDrag(e);
                break;

            case DragPhase.DraggingFloating:
                HandleFloatingDrag(e);
                break;

            case DragPhase.FloatTransition:
                // Suppress: floating window is being created, don't process events
                e.Handled = true;
                break;
        }
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        bool dragged = _phase is DragPhase.DraggingDocked or DragPhase.FloatTransition
            or DragPhase.DraggingFloating;
        // Release capture if we hold it
        if (_phase == DragPhase.DraggingFloating)
        {
            // Capture may already be gone, or the pointer invalid after the window change; failure
            // is ignored so the drop still happens.
            try { e.Pointer.Capture(null); } catch { }
            HandleDrop();
        }

        // Runs for every release, including a plain click that never passed the threshold, so the
        // Pending phase never outlives the button press.
        ResetToIdle();
        // Only the release that ends a drag is consumed; a plain click's release still reaches the
        // panel's buttons and context menu.
        if (dragged)
            e.Handled = true;
    }

    #endregion

    #region Private — Pending Phase (movement beyond threshold)

    private void HandlePendingMove(PointerEventArgs e)
    {
        var currentPos = e.GetPosition(_owner);
        double dx = currentPos.X - _pressPoint.X;
        double dy = currentPos.Y - _pressPoint.Y;

        if (Math.Abs(dx) < DragThreshold && Math.Abs(dy) < DragThreshold)
            return; // Still within threshold, stay in Pending

        // Threshold exceeded — capture pointer and decide path
        e.Pointer.Capture(_owner);

        var win = _cachedWindow;
        // Any window other than the main one is treated as floating; such panels are moved
        // directly instead of being floated a second time.
        bool isFloating = win != null && win is not MainWindow;

        if (isFloating)
        {
            // Already in a floating window — skip FloatDockable, go straight to floating drag
            _phase = DragPhase.DraggingFloating;
            // Don't process this move here; let the next pointer move drive it
        }
        else
        {
            _phase = DragPhase.DraggingDocked;
            // Called at once so the float starts on the same move that crossed the threshold, with
            // no extra step of lag.
            HandleDockedDrag(e);
        }

        e.Handled = true;
    }

    #endregion

    #region Private — DraggingDocked Phase

    private void HandleDockedDrag(PointerEventArgs e)
    {
        // Set first so moves arriving before the posted callback finishes are swallowed, and a
        // second FloatDockable is never started.
        _phase = DragPhase.FloatTransition;

        try
        {
            // Find DockControl
            var dockControl = _owner.FindAncestorOfType<DockControl>();

            if (dockControl?.Factory == null || dockControl.Layout == null)
            {
                ResetToIdle();
                return;
            }

            // Find the dockable
            var dockable = State.FloatedDockable
                ?? DockPositionRegistry.Instance.GetDockable(_dockId)
                ?? FindDockableById(dockControl.Layout, _dockId);

            if (dockable == null)
            {
                ResetToIdle();
                return;
            }

            // Save position BEFORE FloatDockable (which removes from original location)
            var pos = DockPositionRegistry.Instance.GetLastKnownPosition(_dockId);
            // The registry position wins over the live owner because a dockable that was already
            // moved may no longer sit in its original dock.
            if (pos != null)
            {
                State.OriginalDockOwner = pos.Owner;
                State.OriginalDockIndex = pos.Index;
            }
            else if (dockable.Owner is IDock owner && owner.VisibleDockables != null)
            {
                State.OriginalDockOwner = owner;
                State.OriginalDockIndex = owner.VisibleDockables.IndexOf(dockable);
            }

            State.FloatedDockable = dockable;

            // Save proportions before FloatDockable (tree gets reorganized)
            SaveDockProportions(dockable);

            // Save actual size before FloatDockable
            State.SavedActualWidth = _owner.Bounds.Width;
            State.SavedActualHeight = _owner.Bounds.Height;

            // Compute absolute cursor screen position
            var currentWin = _cachedWindow;
            // Without a cached window a fixed origin is assumed so the later placement still has
            // numbers to work with.
            var winPos = currentWin?.Position ?? new PixelPoint(100, 100);
            var posInWin = e.GetPosition(currentWin!);
            // Screen position in pixels, from the window; without one, the fixed origin plus the
            // pointer offset inside it, e.g. (100,100) and pointer at (40,15) gives (140,115).
            // Fractions are dropped by the int cast.
            var screenMouse = currentWin != null
                ? currentWin.PointToScreen(posInWin)
                : new PixelPoint(winPos.X + (int)posInWin.X, winPos.Y + (int)posInWin.Y);
            int absMouseX = screenMouse.X;
            int absMouseY = screenMouse.Y;

            // FloatDockable — triggers Avalonia layout and creates the floating window.
            dockControl.Factory.FloatDockable(dockable);

            // Wait for layout to settle, then reposition the floating window
            var offsetInView = _clickOffsetInView;
            var origSavedPointer = e.Pointer;

            // Loaded priority lets FloatDockable's layout pass put the owner inside its new window
            // before the code searches for that window.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    var windowToMove = _owner.FindAncestorOfType<Window>();

                    // If the owner is still in the main window, or detached, the float produced no
                    // window of its own, so the drag is abandoned.
                    if (windowToMove == null || windowToMove is MainWindow)
                    {
                        // No floating window was created; abort gracefully
                        ResetToIdle();
                        return;
                    }

                    _cachedWindow = windowToMove;

                    // Force minimum size matching original panel
                    if (State.SavedActualWidth > 50 && State.SavedActualHeight > 50)
                    {
                        windowToMove.Width = State.SavedActualWidth;
                        windowToMove.Height = State.SavedActualHeight;
                    }

                    // Position window so cursor stays at grip point
                    windowToMove.Position = new PixelPoint(
                        absMouseX - (int)(offsetInView.X * windowToMove.RenderScaling),
                        absMouseY - (int)(offsetInView.Y * windowToMove.RenderScaling));

                    // Re-take pointer capture on the owner, which now lives in the floating window.
                    try
                    {
                        // The earlier capture belonged to the owner in its old window; moving the
                        // visual to a new window can end it, so capture is taken again.
                        origSavedPointer.Capture(_owner);
                    }
                    catch
                    {
                        // If capture fails, the fallback handlers below still drive the drag
                    }

                    // ALWAYS wire fallback handlers on the floating window as a safety net:
                    // these handlers guarantee HandleDrop still runs.
                    CleanupFallback();
                    SetupFallbackHandlers(windowToMove);

                    // Switched only now, after the window exists and is placed, so
                    // HandleFloatingDrag never works with a half-built window.
                    _phase = DragPhase.DraggingFloating;
                }
                catch (Exception)
                {
                    ResetToIdle();
                }
            }, DispatcherPriority.Loaded);
        }
        catch (Exception)
        {
            ResetToIdle();
        }

        e.Handled = true;
    }

    #endregion

    #region Private — DraggingFloating Phase

    private void HandleFloatingDrag(PointerEventArgs e)
    {
        var win = _cachedWindow;
        // A cached main window would mean moving the main application window, so it is resolved
        // again and moves are dropped until a floating window is found.
        if (win == null || win is MainWindow)
        {
            // Re-resolve the window
            win = _owner.FindAncestorOfType<Window>();
            _cachedWindow = win;
            if (win == null || win is MainWindow)
            {
                e.Handled = true;
                return;
            }
        }

        var current = e.GetPosition(_owner);
        // The owner lies inside the window, so how far the pointer has drifted from the grip point
        // is how far the window must move; e.g. pointer at (46,12) with grip (40,15) moves the
        // window by (+6,-3).
        double dx = current.X - _clickOffsetInView.X;
        double dy = current.Y - _clickOffsetInView.Y;

        // Movements of half a pixel or less would round to zero, so they are skipped to avoid
        // pointless position writes.
        if (Math.Abs(dx) > 0.5 || Math.Abs(dy) > 0.5)
        {
            var newPos = new PixelPoint(
                win.Position.X + (int)Math.Round(dx * win.RenderScaling),
                win.Position.Y + (int)Math.Round(dy * win.RenderScaling));
            win.Position = newPos;
        }

        // Update preview overlay
        try
        {
            var screenPoint = win.PointToScreen(e.GetPosition(win));
            DockPreviewOverlay.Instance.UpdatePreview(screenPoint, _dockId);
        }
        catch { /* Overlay update is best-effort */ }

        e.Handled = true;
    }

    #endregion

    #region Private — Drop (Re-dock into MainWindow DockControl)

    private void HandleDrop()
    {
        var overlay = DockPreviewOverlay.Instance;
        // The zone is read before HidePreview so the hover result is not cleared before use.
        var zone = overlay.CurrentZone;
        overlay.HidePreview();

        if (zone == DockZone.None) return;

        var dockable = State.FloatedDockable;
        if (dockable == null) return;

        var floatingWindow = _cachedWindow;

        // Capture values before the delayed callback (ResetToIdle runs right after HandleDrop)
        string capturedDockId = _dockId;
        // ResetToIdle and a new drag may change the shared state before the posted callback runs;
        // these copies keep the drop using the values from this drag.
        IDock? capturedOriginalOwner = State.OriginalDockOwner;
        int capturedOriginalIndex = State.OriginalDockIndex;

        // Posted at Background priority so the release, capture reset and ResetToIdle all finish
        // before the dock tree is changed.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // DockAtZone: inserts the dockable into the MainWindow DockControl.
                bool success = overlay.DockAtZone(zone, dockable, capturedDockId, capturedOriginalOwner, capturedOriginalIndex);

                if (success)
                {
                    // Restore saved proportions so the panel returns to exact size
                    if (capturedOriginalOwner != null)
                        RestoreDockProportions(dockable, capturedOriginalOwner);

                    // Close the floating window and discard it.
                    if (floatingWindow != null && floatingWindow is not MainWindow)
                    {
                        try { floatingWindow.Close(); } catch { }
                    }

                    // Save new dockable's position for future floats
                    if (dockable.Owner is IDock newOwner && newOwner.VisibleDockables != null)
                    {
                        State.OriginalDockOwner = newOwner;
                        State.OriginalDockIndex = newOwner.VisibleDockables.IndexOf(dockable);
                    }

                    State.FloatedDockable = dockable;
                    // Reset saved proportions so the next float cycle re-captures fresh values
                    State.ProportionsSavedOnce = false;
                }
            }
            catch (Exception)
            {
                // Redock failed — leave window floating
            }
        }, DispatcherPriority.Background);
    }

    #endregion

    #region Private — Fallback Event Handling

    private void SetupFallbackHandlers(Window floatingWindow)
    {
        var winRef = floatingWindow;
        var offsetInView = _clickOffsetInView;

        _fallbackMoved = (object? s, PointerEventArgs args) =>
        {
            // The drag has ended through the normal path, so the handlers remove themselves.
            if (_phase != DragPhase.DraggingFloating)
            {
                CleanupFallback();
                return;
            }

            // Reading the button state catches releases that happen outside the window, which
            // never raise PointerReleased here, so the drop is not lost.
            if (!args.GetCurrentPoint(winRef).Properties.IsLeftButtonPressed)
            {
                // Left button was released without our release event firing
                try { args.Pointer.Capture(null); } catch { }
                HandleDrop();
                ResetToIdle();
                CleanupFallback();
                return;
            }

            var current = args.GetPosition(_owner);
            // The grip offset is copied when the handlers are attached, since ResetToIdle clears
            // the field.
            double dx = current.X - offsetInView.X;
            double dy = current.Y - offsetInView.Y;

            if (Math.Abs(dx) > 0.5 || Math.Abs(dy) > 0.5)
            {
                var newPos = new PixelPoint(
                    winRef.Position.X + (int)Math.Round(dx * winRef.RenderScaling),
                    winRef.Position.Y + (int)Math.Round(dy * winRef.RenderScaling));
                winRef.Position = newPos;
            }

            try
            {
                var screenPoint = winRef.PointToScreen(args.GetPosition(winRef));
                DockPreviewOverlay.Instance.UpdatePreview(screenPoint, _dockId);
            }
            catch { }
        };

        _fallbackReleased = (object? s, PointerReleasedEventArgs args) =>
        {
            try { args.Pointer.Capture(null); } catch { }
            HandleDrop();
            ResetToIdle();
            // (CleanupFallback + unregistration happen inside ResetToIdle)
        };

        _fallbackTarget = winRef;
        // Use Tunnel and Bubble so the window picks it up regardless of which child control is under the cursor.
        winRef.AddHandler(InputElement.PointerMovedEvent, _fallbackMoved!,
            RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
            handledEventsToo: true);
        winRef.AddHandler(InputElement.PointerReleasedEvent, _fallbackReleased,
            RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    /// <summary>
    /// Safe to call repeatedly; every path that ends a drag calls it, and removing a handler from
    /// an already closed window is allowed to fail silently.
    /// </summary>
    private void CleanupFallback()
    {
        try
        {
            if (_fallbackTarget != null)
            {
                if (_fallbackMoved != null)
                    _fallbackTarget.RemoveHandler(InputElement.PointerMovedEvent, _fallbackMoved);
                if (_fallbackReleased != null)
                    _fallbackTarget.RemoveHandler(InputElement.PointerReleasedEvent, _fallbackReleased);
            }
        }
        catch { }

        _fallbackTarget = null;
        _fallbackMoved = null;
        _fallbackReleased = null;
    }

    #endregion

    #region Private — Reset

    private void ResetToIdle()
    {
        _phase = DragPhase.Idle;
        _pressPoint = default;
        _clickOffsetInView = default;
        _cachedWindow = null;
        CleanupFallback();

        try { DockPreviewOverlay.Instance.HidePreview(); }
        catch { /* best-effort */ }
    }

    #endregion

    #region Private — Double-tap re-dock

    /// <summary>
    /// Re-dock via a double tap on the titlebar.
    /// </summary>
    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Drop any pointer capture the earlier PointerPressed already grabbed,
        // so the re-docked dockable behaves normally afterwards.
        ResetToIdle();
        try { e.Pointer.Capture(null); } catch { }

        // Ignore clicks on titlebar buttons (float button, close button, etc.)
        // — they must not trigger a re-dock. Walk up the visual tree: a button's inner layout Border also matches.
        if (e.Source is Button) return;
        if (((e.Source as Visual)?.FindAncestorOfType<Button>()) != null) return;

        try
        {
            // Find DockControl — try owner, then application main window
            var dockControl = _owner.FindAncestorOfType<DockControl>();
            if (dockControl?.Factory == null || dockControl.Layout == null)
            {
                // A floating window has no DockControl of its own, so the main window's
                // DockControl is searched instead.
                var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                if (mainWindow != null)
                    dockControl = mainWindow.GetVisualDescendants().OfType<DockControl>().FirstOrDefault();
            }
            if (dockControl?.Factory == null || dockControl.Layout == null)
                return;

            // Redock is only possible once a previous float recorded the original owner.
            if (State.OriginalDockOwner?.VisibleDockables == null)
                return;

            var dockable = State.FloatedDockable
                ?? FindDockableById(dockControl.Layout, _dockId);
            if (dockable == null)
            {
                // A dockable that is no longer in the layout is forgotten so later taps do not
                // keep trying to redock it.
                State.OriginalDockOwner = null;
                State.FloatedDockable = null;
                e.Handled = true;
                return;
            }

            // Save originals locally before clearing — callback uses closure refs
            var savedOwner = State.OriginalDockOwner;
            var savedIdx = State.OriginalDockIndex;
            var savedDockControl = dockControl;

            // Find floating window BEFORE we clear references
            var floatingWindow = _owner.FindAncestorOfType<Window>();

            // Clear BEFORE delayed callback — prevents a second double tap
            // from firing a second redock while the first one is still pending.
            State.OriginalDockOwner = null;
            State.FloatedDockable = null;

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // 1. Remove from current parent (floating window's internal dock structure)
                    if (dockable.Owner is IDock currentOwner && currentOwner.VisibleDockables != null)
                    {
                        // Removed by hand from the floating dock before insertion; otherwise the
                        // dockable would appear under two owners.
                        currentOwner.VisibleDockables.Remove(dockable);
                    }

                    // 2. Insert back into original dock at saved index
                    if (savedOwner!.VisibleDockables != null)
                    {
                        // The saved index is clamped because the original dock may have lost
                        // children since the float; e.g. index 4 in a dock that now holds 2
                        // becomes 2, which appends.
                        int insertIndex = Math.Clamp(savedIdx, 0, savedOwner.VisibleDockables.Count);
                        savedOwner.VisibleDockables.Insert(insertIndex, dockable);
                        dockable.Owner = savedOwner;
                    }

                    // 3. Restore active state after dock change.
                    if (savedOwner is IDock savedOwnerDock)
                    {
                        savedOwnerDock.ActiveDockable = dockable;
                    }
                    // When the redocked item is itself a dock, its first child is activated so it
                    // shows content instead of an empty active slot.
                    if (dockable is IDock d && d.VisibleDockables is { } visible)
                    {
                        var firstChild = visible.FirstOrDefault();
                        if (firstChild is not null)
                        {
                            d.ActiveDockable = firstChild;
                            if (savedDockControl?.Factory is { } factory)
                                factory.SetActiveDockable(firstChild);
                        }
                    }
                    RestoreDockProportions(dockable, savedOwner);

                    // Close the floating window — it is no longer needed.
                    if (floatingWindow != null && floatingWindow is not MainWindow)
                    {
                        try { floatingWindow.Close(); } catch { }
                    }

                    // Re-save position info for future floats
                    State.OriginalDockOwner = savedOwner;
                    // Reads the index again because clamping may have placed it elsewhere; falls
                    // back to the saved index if the list is gone.
                    State.OriginalDockIndex = savedOwner.VisibleDockables?.IndexOf(dockable) ?? savedIdx;
                    State.FloatedDockable = dockable;
                }
                catch (Exception)
                {
                    // Redock failed
                }
            }, DispatcherPriority.Background);
        }
        catch (Exception)
        {
            // Ignore
        }

        e.Handled = true;
    }


    #endregion

    #region Private — Helpers

    /// <summary>
    /// Find a dockable by ID in the layout tree (fallback for _dockId based lookup).
    /// </summary>
    private static Dock.Model.Core.IDockable? FindDockableById(Dock.Model.Core.IDockable? d, string id, HashSet<Dock.Model.Core.IDockable>? v = null)
    {
        if (d == null) return null;
        // Reference equality guards against cycles and shared nodes in the tree, so the walk
        // always ends.
        v ??= new HashSet<Dock.Model.Core.IDockable>(ReferenceEqualityComparer.Instance);
        if (!v.Add(d)) return null;
        if (d.Id == id) return d;
        if (d is IDock dock && dock.VisibleDockables != null)
        {
            foreach (var child in dock.VisibleDockables)
            {
                var f = FindDockableById(child, id, v);
                if (f != null) return f;
            }
        }
        return null;
    }

    /// <summary>
    /// Save all sibling proportions so RestoreDockProportions can put them back.
    /// Must run BEFORE FloatDockable moves the dockable out of its original dock.
    /// </summary>
    private void SaveDockProportions(Dock.Model.Core.IDockable dockable)
    {
        // Only the first capture since the last zone drop counts; later drags before a redock
        // would read sizes from a tree already rearranged by the float.
        if (State.ProportionsSavedOnce) return; // Don't re-save after restoration
        try
        {
            // Set before reading so a failure partway through still stops repeated attempts;
            // values saved before the failure stay.
            State.ProportionsSavedOnce = true;

            // Save FloatedDockable's own proportion
            State.SavedProportion = dockable.Proportion;

            // Save parent proportion (only relevant for nested panels like Screener→Controlflexor)
            if (dockable.Owner is Dock.Model.Core.IDockable parent)
                State.SavedParentProportion = parent.Proportion;

            // Save ALL siblings' proportions in the original dock.
            // dockable.Owner still points at the original dock at this point,
            // so this reads the original dock's siblings — exactly what we need to restore later.
            if (dockable.Owner is IDock siblingDock && siblingDock.VisibleDockables != null)
            {
                State.AllSiblingProportions.Clear();
                foreach (var child in siblingDock.VisibleDockables)
                {
                    // Splitters are skipped; only entries with an id and a positive proportion are
                    // saved, because restore matches on id and treats zero as unset.
                    if (child is IProportionalDockSplitter) continue;
                    if (!string.IsNullOrEmpty(child.Id) && child.Proportion > 0)
                    {
                        State.AllSiblingProportions[child.Id] = child.Proportion;
                    }
                }
            }

            // Save grandparent proportions: siblings of the parent (handles Screener restore)
            var grandparent = dockable.Owner?.Owner as IDock;
            if (grandparent != null)
            {
                State.GrandparentProportions.Clear();
                if (grandparent.VisibleDockables != null)
                {
                    foreach (var child in grandparent.VisibleDockables)
                    {
                        if (child is IProportionalDockSplitter) continue;
                        if (!string.IsNullOrEmpty(child.Id) && child.Proportion > 0)
                        {
                            State.GrandparentProportions[child.Id] = child.Proportion;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Proportion save failure is non-critical
        }
    }

    /// <summary>
    /// Restore proportions after re-dock so the panel returns to exact original size.
    /// Call in the post-insert step, after inserting into the saved owner.
    /// </summary>
    private void RestoreDockProportions(Dock.Model.Core.IDockable dockable, IDock savedOwner)
    {
        try
        {
            if (savedOwner == null) return;

            // Restore dockable's own proportion
            if (State.SavedProportion > 0)
                dockable.Proportion = State.SavedProportion;

            // Restore parent proportion (for nested panels)
            if (savedOwner is Dock.Model.Core.IDockable parent && State.SavedParentProportion > 0)
                parent.Proportion = State.SavedParentProportion;

            // Restore ALL sibling proportions in the saved dock
            if (savedOwner.VisibleDockables != null && State.AllSiblingProportions.Count > 0)
            {
                foreach (var child in savedOwner.VisibleDockables)
                {
                    if (child is IProportionalDockSplitter) continue;
                    // Matched by id, not position, so siblings added or reordered since the save
                    // are skipped and the rest get their old values.
                    if (!string.IsNullOrEmpty(child.Id) &&
                        State.AllSiblingProportions.TryGetValue(child.Id, out var savedSibProp))
                    {
                        child.Proportion = savedSibProp;
                    }
                }
            }

            // Restore grandparent's siblings (for Screener: its siblings inside Controlflexor)
            if (savedOwner is Dock.Model.Core.IDockable parentDockable)
            {
                var grandOwner = parentDockable.Owner as IDock;
                if (grandOwner != null && grandOwner.VisibleDockables != null && State.GrandparentProportions.Count > 0)
                {
                    foreach (var child in grandOwner.VisibleDockables)
                    {
                        if (child is IProportionalDockSplitter) continue;
                        if (!string.IsNullOrEmpty(child.Id) &&
                            State.GrandparentProportions.TryGetValue(child.Id, out var savedGpSibProp))
                        {
                            child.Proportion = savedGpSibProp;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Proportion restoration failure is non-critical
        }
    }

    #endregion
}
