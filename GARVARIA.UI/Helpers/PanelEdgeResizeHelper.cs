/*
 * Lets the user resize a dock panel by dragging just inside its own border rather than on a
 * splitter. While the pointer hovers, its position within the owner control picks an edge and sets
 * a matching resize cursor. A left press on that edge searches the dock layout for the panel, or
 * its nearest dock ancestor, that lives in a proportional dock of the same orientation and has a
 * non-splitter sibling in that direction. The press records both siblings' starting proportions
 * and the target's pixel size and captures the pointer; each later move turns pixel travel into a
 * proportion shift taken from one sibling and given to the other, so their sum stays fixed.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Edge-drag-to-resize for individual dock panels.
///
/// This helper detects a mouse press inside ~6px of a panel's outer edge
/// (when a non-splitter neighbour shares that edge in the parent proportional
/// dock), captures the pointer, and adjusts the two siblings' Proportion
/// during drag — matching the native proportional-dock splitter behaviour.
/// </summary>
public sealed class PanelEdgeResizeHelper
{
    private enum Edge { None, Left, Right, Top, Bottom }

    /// <summary>
    /// Width in pixels of the hit band measured inward from each side of the owner.
    /// </summary>
    private const double EdgeThreshold = 6.0;
    /// <summary>
    /// Floor for either sibling's proportion during a drag, so neither reaches zero or goes
    /// negative.
    /// </summary>
    private const double MinProportion = 0.0005;

    private static readonly Cursor DefaultCursor    = Cursor.Default;
    private static readonly Cursor HorizontalCursor = new Cursor(StandardCursorType.SizeWestEast);
    private static readonly Cursor VerticalCursor   = new Cursor(StandardCursorType.SizeNorthSouth);

    private readonly string _dockId;
    private readonly UserControl _owner;
    private bool _attached;

    private bool _dragging;
    /// <summary>
    /// Measured against the visual root rather than the owner, so the reference point does not move
    /// while the owner itself is being resized.
    /// </summary>
    private Point _dragStartRoot;
    /// <summary>
    /// Set only while hovering; during a drag it stays fixed, so the drag axis and sign cannot
    /// change mid-drag.
    /// </summary>
    private Edge _hoverEdge = Edge.None;
    private IDockable? _neighbor;
    private double _startNeighborProp;
    private double _startOwnProp;
    /// <summary>
    /// Target size along the drag axis at press time; together with _startOwnProp it gives the
    /// proportion-per-pixel rate.
    /// </summary>
    private double _startSizePx;

    /// <summary>
    /// Either the panel itself or one of its dock ancestors, chosen by TryResolveTarget; only valid
    /// while dragging.
    /// </summary>
    private IDockable? _target;

    public PanelEdgeResizeHelper(UserControl owner, string dockId)
    {
        _owner = owner;
        _dockId = dockId;
    }

    /// <summary>
    /// True while any PanelEdgeResizeHelper instance is currently in drag mode.
    /// </summary>
    public static bool IsInteracting { get; private set; }

    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        // Moves and releases are also received when already handled, so a drag keeps tracking and
        // still ends when a child marks those events handled; the press is tunnel-only so it can
        // be claimed before children see it.
        _owner.AddHandler(InputElement.PointerMovedEvent,    OnPointerMoved,    RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        _owner.AddHandler(InputElement.PointerPressedEvent,  OnPointerPressed,  RoutingStrategies.Tunnel);
        _owner.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        _owner.PointerExited += OnPointerExited;
    }

    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _owner.RemoveHandler(InputElement.PointerMovedEvent,    OnPointerMoved);
        _owner.RemoveHandler(InputElement.PointerPressedEvent,  OnPointerPressed);
        _owner.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        _owner.PointerExited -= OnPointerExited;
        ResetCursor();
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // While dragging, the cursor is not recomputed because the pointer may leave the edge
        // band.
        if (_dragging)
        {
            HandleDrag(e);
            return;
        }

        var p = e.GetPosition(_owner);
        var edge = DetectEdge(p);
        // The cursor is assigned only when the hovered edge changes.
        if (edge != _hoverEdge)
        {
            _hoverEdge = edge;
            _owner.Cursor = edge switch
            {
                Edge.Left or Edge.Right   => HorizontalCursor,
                Edge.Top  or Edge.Bottom  => VerticalCursor,
                _                         => DefaultCursor,
            };
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The edge comes from the last move event, not from this press position.
        if (_hoverEdge == Edge.None) return;
        if (!e.GetCurrentPoint(_owner).Properties.IsLeftButtonPressed) return;
        // With no resizable sibling the hover state is dropped so the resize cursor does not
        // promise a drag that cannot happen.
        if (!TryResolveTarget(_hoverEdge))
        {
            _hoverEdge = Edge.None;
            ResetCursor();
            return;
        }

        _dragging = true;
        IsInteracting = true;
        // An unset (NaN) or non-positive proportion falls back to 0.5.
        _startOwnProp = SafeProportion(_target!, 0.5);
        _startNeighborProp = SafeProportion(_neighbor!, 0.5);
        _startSizePx = GetTargetSizePx(IsHorizontal(_hoverEdge));

        var rootVisual = _owner.GetVisualRoot() as Visual ?? _owner;
        _dragStartRoot = e.GetPosition(rootVisual);
        // Capture keeps move and release events coming to the owner after the pointer leaves its
        // bounds.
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
        try { e.Pointer.Capture(null); } catch { /* ignore */ }
        e.Handled = true;
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (_dragging) return;  // keep cursor while captured + dragging
        _hoverEdge = Edge.None;
        ResetCursor();
    }

    private void HandleDrag(PointerEventArgs e)
    {
        if (_target is null || _neighbor is null) return;
        // A target of one pixel or less gives no usable rate and would make the division below
        // explode.
        if (_startSizePx <= 1d) return;
        var rootVisual = _owner.GetVisualRoot() as Visual ?? _owner;
        var pos = e.GetPosition(rootVisual);
        var delta = IsHorizontal(_hoverEdge) ? (pos.X - _dragStartRoot.X) : (pos.Y - _dragStartRoot.Y);

        // For left/top edge, dragging outward (decreasing x/y) should GROW the panel.
        // For right/bottom edge, dragging outward increases the panel.
        var sign = _hoverEdge is Edge.Left or Edge.Top ? -1.0 : 1.0;
        // Example: dragging the left edge 30px to the left gives delta -30, sign -1, adjPx +30, so
        // the panel grows.
        var adjPx = delta * sign;

        // Example: own 0.4 over 400px gives 0.001 per pixel; a 50px drag on the right edge makes
        // own 0.45 and a neighbour at 0.6 becomes 0.55.
        var propPerPx = _startOwnProp / _startSizePx;
        var adj = propPerPx * adjPx;

        var newOwn = _startOwnProp + adj;
        var newNeighbor = _startNeighborProp - adj;

        // Whatever a proportion falls below the floor is charged back to the other sibling,
        // keeping the pair's sum: own 0.4, neighbour 0.6, adj -0.5 gives own -0.1, then own 0.0005
        // and neighbour 0.9995.
        if (newOwn < MinProportion) { newNeighbor += newOwn - MinProportion; newOwn = MinProportion; }
        if (newNeighbor < MinProportion) { newOwn += newNeighbor - MinProportion; newNeighbor = MinProportion; }

        _target.Proportion = newOwn;
        _neighbor.Proportion = newNeighbor;
        e.Handled = true;
    }

    private Edge DetectEdge(Point p)
    {
        var w = _owner.Bounds.Width;
        var h = _owner.Bounds.Height;
        // Controls two pixels wide or less never report an edge.
        if (w <= 2 || h <= 2) return Edge.None;
        if (p.X < 0 || p.Y < 0 || p.X > w || p.Y > h) return Edge.None;

        var leftHit   = p.X <= EdgeThreshold;
        var rightHit  = p.X >= w - EdgeThreshold;
        var topHit    = p.Y <= EdgeThreshold;
        var bottomHit = p.Y >= h - EdgeThreshold;

        // Near a corner, left and right win over top and bottom.
        if (leftHit)   return Edge.Left;
        if (rightHit)  return Edge.Right;
        if (topHit)    return Edge.Top;
        if (bottomHit) return Edge.Bottom;
        return Edge.None;
    }

    private static bool IsHorizontal(Edge e) => e is Edge.Left or Edge.Right;

    private double GetTargetSizePx(bool horizontal)
    {
        Visual host = _owner;
        // When the target is an ancestor dock, the owner's bounds are the wrong size; the loop
        // keeps the last match, which is the outermost visual ancestor bound to the target.
        if (_target is not null && _target.Id != _dockId)
        {
            foreach (var v in _owner.GetVisualAncestors())
            {
                if (ReferenceEquals(v.DataContext, _target)) host = v;
            }
        }
        return horizontal ? host.Bounds.Width : host.Bounds.Height;
    }

    private void ResetCursor()
    {
        _owner.Cursor = DefaultCursor;
    }

    private static double SafeProportion(IDockable d, double fallback)
    {
        var p = d.Proportion;
        if (double.IsNaN(p) || p <= 0) return fallback;
        return p;
    }

    /// <summary>
    /// Walks the dockable tree looking for the node with the matching <paramref name="id"/>.
    /// The optional <paramref name="visited"/> set guards against visiting a dockable twice.
    /// </summary>
    private static IDockable? FindDockableById(IDockable? root, string? id, HashSet<IDockable>? visited = null)
    {
        if (root is null) return null;
        // Reference equality plus the visited set keeps a dockable reached twice from being
        // searched again and stops cycles.
        visited ??= new HashSet<IDockable>(ReferenceEqualityComparer.Instance);
        if (!visited.Add(root)) return null;

        // The first match in depth-first order over visible dockables is returned.
        if (root.Id == id) return root;
        if (root is IDock dock && dock.VisibleDockables is not null)
        {
            foreach (var child in dock.VisibleDockables)
            {
                var found = FindDockableById(child, id, visited);
                if (found is not null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Resolves the dock tree at drag-time (so we always operate on the
    /// latest layout) and finds the nearest non-splitter sibling on the
    /// requested edge.
    /// </summary>
    private bool TryResolveTarget(Edge edge)
    {
        var dock = _owner.FindAncestorOfType<DockControl>();
        if (dock?.Layout is null) return false;

        var self = FindDockableById(dock.Layout, _dockId);
        if (self is null) return false;

        var horizontal = IsHorizontal(edge);
        var dirSign = (edge == Edge.Left || edge == Edge.Top) ? -1 : 1;

        IDockable? cur = self;
        // Climbs from the panel through its owners until some level has a sibling on the requested
        // side.
        while (cur?.Owner is IDock parentDock)
        {
            // Only proportional docks laid out along the drag axis qualify; left/right edges need
            // a horizontal dock.
            if (parentDock is IProportionalDock propDock
                && parentDock.VisibleDockables is not null
                && (propDock.Orientation == Dock.Model.Core.Orientation.Horizontal) == horizontal)
            {
                var list = parentDock.VisibleDockables;
                var idx = list.IndexOf(cur);
                if (idx >= 0)
                {
                    var scan = idx + dirSign;
                    // Splitters between panels are skipped to reach the real neighbour.
                    while (scan >= 0 && scan < list.Count && list[scan] is IProportionalDockSplitter)
                        scan += dirSign;
                    // Running off the list end means this level has no sibling that way, so the
                    // search moves to the parent dock.
                    if (scan >= 0 && scan < list.Count)
                    {
                        _target = cur;
                        _neighbor = list[scan];
                        return true;
                    }
                }
            }
            cur = parentDock;
        }
        return false;
    }
}
