using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;

namespace GARVARIA.UI.Helpers;

// Adds native-style edge drag handles to a dockable panel's root UserControl.
// Hovering the left/right or top/bottom edge shows a resize cursor; dragging
// redistributes Proportion between this panel and its immediate sibling in
// the same parent dock group (adjacent siblings only).
//
// Coordinates are anchored to the visual root rather than this panel — the
// panel resizes as we write Proportion, which would make control-local
// pointer coordinates feed back into the drag math.
public sealed class PanelEdgeResizeHelper
{
    /// <summary>
    /// Width in device-independent pixels of the band along each edge that counts as a grab zone.
    /// </summary>
    private const double EdgeThreshold = 6.0;
    private const double MinProportion = 0.0005; // prevents a panel from collapsing to zero width

    // This panel is being resized — other drag handlers (e.g. charting's
    // drag-to-pan) must stand down or they'll fight the resize input.
    public static bool IsInteracting { get; private set; }

    private readonly UserControl _owner;
    private readonly string _dockId;

    /// <summary>
    /// Guards Attach and Detach so handlers are added and removed exactly once.
    /// </summary>
    private bool _attached;
    private bool _dragging;
    private Edge _hoverEdge;

    private IDockable? _target;
    private IDockable? _neighbor;
    private Point _dragStartRoot;
    private double _startOwnProp;
    private double _startNeighborProp;
    /// <summary>
    /// Panel size along the drag axis at press time; it turns pixel deltas into proportion deltas.
    /// </summary>
    private double _startSizePx;

    public PanelEdgeResizeHelper(UserControl owner, string dockId)
    {
        _owner = owner;
        _dockId = dockId;
    }

    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        // Tunnel Moved/Released so the charts' own pointer handlers
        // can't swallow these events before they reach us (bubbling would run
        // inner handlers first on the same node).
        _owner.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        // Do not use handledEventsToo (true): Avalonia chart controls mark
        // PointerPressed handled for their own drag/pan before bubbling finishes,
        // which would skip our resize handler on the bubble pass.
        _owner.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, false);
        // handledEventsToo is true so a release marked handled by inner controls still ends the
        // drag.
        _owner.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        _owner.PointerExited += OnPointerExited;
    }

    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _owner.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        _owner.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        _owner.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        _owner.PointerExited -= OnPointerExited;
        ResetCursor();
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragging)
        {
            // While dragging, hover detection is skipped so the cursor and edge stay fixed until
            // release.
            HandleDrag(e);
            return;
        }
        var p = e.GetPosition(_owner);
        var edge = DetectEdge(p);
        if (edge != _hoverEdge)
        {
            _hoverEdge = edge;
            _owner.Cursor = edge switch
            {
                Edge.Left or Edge.Right => HorizontalCursor,
                Edge.Top or Edge.Bottom => VerticalCursor,
                _ => DefaultCursor
            };
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_hoverEdge == Edge.None) return;
        if (!e.GetCurrentPoint(_owner).Properties.IsLeftButtonPressed) return;

        if (!TryResolveTarget(_hoverEdge))
        {
            _hoverEdge = Edge.None;
            ResetCursor();
            return;
        }

        _dragging = true;
        IsInteracting = true;
        // A missing, zero or NaN proportion starts from 0.5 so the drag math has a finite base.
        _startOwnProp = SafeProportion(_target!, 0.5);
        _startNeighborProp = SafeProportion(_neighbor!, 0.5);
        _startSizePx = IsHorizontal(_hoverEdge) ? _owner.Bounds.Width : _owner.Bounds.Height;
        // Measure pointer drags in root coordinates — the visual root does not
        // move while we resize, unlike this panel's own local origin.
        var dragSpace = _owner.GetVisualRoot() as Visual ?? _owner;
        _dragStartRoot = e.GetPosition(dragSpace);
        // Capture keeps moves and the release coming here even when the pointer leaves the panel.
        e.Pointer.Capture(_owner);
        e.Handled = true;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        IsInteracting = false;
        _target = null;
        _neighbor = null;
        // Capture release is guarded so a failure here cannot leave _dragging set.
        try { e.Pointer.Capture(null); } catch { }
        e.Handled = true;
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        // Pointer capture can raise exits mid-drag; the resize cursor must stay until release.
        if (_dragging) return;
        _hoverEdge = Edge.None;
        ResetCursor();
    }

    private void HandleDrag(PointerEventArgs e)
    {
        if (_target is null || _neighbor is null) return;
        // A panel of one pixel or less would make the ratio below blow up.
        if (_startSizePx <= 1) return;

        var dragSpace = _owner.GetVisualRoot() as Visual ?? _owner;
        var p = e.GetPosition(dragSpace);
        var delta = IsHorizontal(_hoverEdge) ? p.X - _dragStartRoot.X : p.Y - _dragStartRoot.Y;

        // Dock separators adjust the column/row on the side the pointer grabbed.
        // Right/bottom: the panel grows with the pointer. Left/top: it shrinks.
        var sign = _hoverEdge is Edge.Left or Edge.Top ? -1 : 1;
        var effectiveDelta = delta * sign;

        // Pixels scale by start proportion per pixel, e.g. proportion 0.4 over 400 px and a 50 px
        // drag gives 0.4/400*50 = 0.05.
        var deltaProp = (_startOwnProp / _startSizePx) * effectiveDelta;
        var newOwn = _startOwnProp + deltaProp;
        var newNeighbor = _startNeighborProp - deltaProp;

        // Clamp so neither side can vanish; any overflow gets re-assigned to
        // the other side so the pair's combined proportion stays stable.
        if (newOwn < MinProportion)
        {
            // The overflow is negative here, so the neighbor gives up the amount own fell short.
            newNeighbor += (newOwn - MinProportion);
            newOwn = MinProportion;
        }
        if (newNeighbor < MinProportion)
        {
            // Second clamp can push newOwn back under the minimum when both were short; it is not
            // re-checked.
            newOwn += (newNeighbor - MinProportion);
            newNeighbor = MinProportion;
        }

        _target.Proportion = newOwn;
        _neighbor.Proportion = newNeighbor;
        e.Handled = true;
    }

    private Edge DetectEdge(Point p)
    {
        var w = _owner.Bounds.Width;
        var h = _owner.Bounds.Height;
        // Panels two pixels or smaller have no usable edge.
        if (w <= 2 || h <= 2) return Edge.None;
        if (p.X < 0 || p.Y < 0 || p.X > w || p.Y > h) return Edge.None;

        bool left = p.X <= EdgeThreshold;
        bool right = p.X >= w - EdgeThreshold;
        bool top = p.Y <= EdgeThreshold;
        bool bottom = p.Y >= h - EdgeThreshold;

        // Corners resolve left before right before top before bottom, so horizontal resizing wins.
        if (left) return Edge.Left;
        if (right) return Edge.Right;
        if (top) return Edge.Top;
        if (bottom) return Edge.Bottom;
        return Edge.None;
    }

    private static bool IsHorizontal(Edge e) => e is Edge.Left or Edge.Right;

    private void ResetCursor() => _owner.Cursor = DefaultCursor;

    private static double SafeProportion(IDockable d, double fallback)
    {
        double p = d.Proportion;
        return double.IsNaN(p) || p <= 0 ? fallback : p;
    }

    private bool TryResolveTarget(Edge edge)
    {
        var dockControl = _owner.FindAncestorOfType<DockControl>();
        if (dockControl?.Layout is null)
            return false;

        var node = FindDockableById(dockControl.Layout, _dockId);
        if (node is null) return false;

        bool wantHorizontal = IsHorizontal(edge);
        int dir = edge is Edge.Left or Edge.Top ? -1 : 1;

        // Walk up until an ancestor's orientation matches the drag axis and
        // has a usable sibling in the drag direction. Skip splitters.
        IDockable? current = node;
        // Climbs owners until one is not an IDockable; false means no proportional dock on this
        // axis had a neighbor.
        while (current.Owner is IDock owner)
        {
            if (owner is IProportionalDock propDock
                && owner.VisibleDockables is not null
                && (propDock.Orientation == Orientation.Horizontal) == wantHorizontal)
            {
                var list = owner.VisibleDockables;
                int idx = list.IndexOf(current);
                if (idx >= 0)
                {
                    int sibIdx = idx + dir;
                    // Splitters between panels are stepped over so the neighbor is the next real
                    // dockable.
                    while (sibIdx >= 0 && sibIdx < list.Count && list[sibIdx] is IProportionalDockSplitter)
                        sibIdx += dir;

                    if (sibIdx >= 0 && sibIdx < list.Count)
                    {
                        // The target may be an ancestor of the panel, not the panel itself, when
                        // an outer dock carries the axis.
                        _target = current;
                        _neighbor = list[sibIdx];
                        return true;
                    }
                }
            }

            if (owner is not IDockable up)
                break;
            current = up;
        }

        return false;
    }

    private static IDockable? FindDockableById(IDockable root, string id, HashSet<IDockable>? visited = null)
    {
        if (root is null)
            return null;
        if (visited == null)
            visited = new HashSet<IDockable>(ReferenceEqualityComparer.Instance);
        // Reference identity stops a cycle or shared node from being walked twice.
        if (!visited.Add(root))
            return null;

        if (root.Id == id)
            return root;

        if (root is IDock dock && dock.VisibleDockables is not null)
        {
            foreach (var child in dock.VisibleDockables)
            {
                var found = FindDockableById(child, id, visited);
                if (found is not null)
                    return found;
            }
        }

        return null;
    }

    private enum Edge { None, Left, Right, Top, Bottom }

    private static readonly Cursor DefaultCursor = Cursor.Default;
    private static readonly Cursor HorizontalCursor = new(StandardCursorType.SizeWestEast);
    private static readonly Cursor VerticalCursor = new(StandardCursorType.SizeNorthSouth);
}
