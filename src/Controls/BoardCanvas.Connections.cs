using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;
using AppConnections = Corkboard.Media.BoardConnections;

namespace Corkboard.Controls;

/// <summary>
/// Wires between cards, the canvas half: port hover, connecting and re-pinning
/// drags, wire selection, the cut tool and the wire redraw pass.
/// </summary>
public partial class BoardCanvas
{
    /// <summary>
    /// Whether port arming (highlight + the drag session it leads into) is
    /// allowed: not while media is locked, zoomed far out, panning, zooming,
    /// transforming with the keyboard, placing an item, cutting or cropping.
    /// </summary>
    private bool ConnectionHoverAvailable =>
        App?.MediaLocked != true && Zoom >= 0.25
        // Space held = the board is being panned.
        && !_isSpaceDown
        // The Zoom tool's hold gesture.
        && !_isZoomToolHeld
        && !_isPanning
        && _keyboardTransform == KeyboardTransform.None
        // Placement mode already arms the canvas for the wanted item.
        && App?.PendingPlacement == null
        && !_cutHeld
        && !IsCropping;

    /// <summary>
    /// The card and port under the cursor (stage 1: just the highlight).
    /// </summary>
    private void UpdateConnectionHover(Point point)
    {
        // Nothing arms while hover is unavailable or the left button is held.
        if (!ConnectionHoverAvailable || Mouse.LeftButton == MouseButtonState.Pressed)
        {
            ClearConnectionHover();
            return;
        }

        // Snapshot of the hover state; the wire feedback is invalidated only when this tuple
        // changes, so plain pointer moves cost nothing.
        var previous = (_portItemId, _portSide, _hoveredWireEnd);

        var port = PortAt(point);
        if (port != null)
        {
            (_portItemId, _portSide) = (port.Value.Item1.Id, port.Value.Item2);
            _hoveredWireEnd = null;
        }
        else if (_hoveredWireEnd is { } heldEnd
                 && GripPoint(heldEnd, 18) is { } grip
                 && (grip - point).Length * Zoom < 11)
        {
            // The pointer is still near the grip it is already on: keep it.
        }
        else
        {
            _hoveredWireEnd = WireEndAt(point);
        }

        // An armed grip wins over port hover; the two never light at once.
        if (_hoveredWireEnd != null)
        {
            _portItemId = null;
        }
        // Port hover only while no grip is armed and no port is directly
        // under the pointer.
        else if (port == null)
        {
            // A hovered port keeps its card while the pointer stays near its
            // anchor; a group counts as holding it when it contains the card.
            var board = WireBoard;
            var card = ItemNear(point, 6);
            // With no card under the pointer, or the hovered card (or a group containing it) under
            // it, the current port may be kept.
            var holdsEnd = card == null
                           || (_portItemId != null
                               && (card.Id == _portItemId
                                   || (card.Type == BoardItemType.Group
                                       && board != null
                                       && AppConnections.GroupContains(board, card.Id, _portItemId))));
            var portItem = _portItemId != null ? WireBoard?.ItemById(_portItemId) : null;
            if (portItem == null
                || !holdsEnd
                || (ConnectionRoute.Anchor(_portSide, Frame(portItem)) - point).Length * Zoom >= 20)
            {
                // The card under the pointer keeps its current side while it
                // stays the hovered one.
                if (card is { } target)
                {
                    // Passing the current side only for the same card keeps the side from jumping;
                    // for a new card the side is chosen fresh.
                    var chosen = StableSide(point, target,
                        target.Id == _portItemId ? _portSide : null);
                    if ((ConnectionRoute.Anchor(chosen, Frame(target)) - point).Length * Zoom < 14)
                    {
                        (_portItemId, _portSide) = (target.Id, chosen);
                    }
                    else
                    {
                        _portItemId = null;
                    }
                }
                else
                {
                    _portItemId = null;
                }
            }
        }

        if (previous != (_portItemId, _portSide, _hoveredWireEnd))
        {
            InvalidateWireFeedback();
        }

        UpdateConnectionCursor();
    }

    private void ClearConnectionHover()
    {
        // Early out keeps an idle pointer from touching the cursor or the feedback layer on every
        // move.
        if (_portItemId == null && _hoveredWireEnd == null && !_connectionCursor)
        {
            return;
        }

        _portItemId = null;
        _hoveredWireEnd = null;
        InvalidateWireFeedback();
        UpdateConnectionCursor();
    }

    private void UpdateConnectionCursor()
    {
        Cursor? cursor = null;
        // Cut tool held: a crosshair.
        if (_cutHeld)
        {
            cursor = Cursors.Cross;
        }
        else if (_connectingSourceId != null)
        {
            // Closed hand while a drag is live; the "not allowed" sign over a
            // card that was refused as a target.
            cursor = _rejectedTargetId != null ? Cursors.No : HandCursors.Closed;
        }
        else if (_hoveredWireEnd != null)
        {
            // Open hand = "you can grab this".
            cursor = HandCursors.Open;
        }
        else if (_portItemId != null)
        {
            cursor = Cursors.Hand;
        }

        if (cursor != null)
        {
            // Only assign when it changes.
            if (Mouse.OverrideCursor != cursor)
            {
                Mouse.OverrideCursor = cursor;
            }
            // This flag records that this canvas owns OverrideCursor, so it clears it only if it
            // set it and leaves other owners' cursors alone.
            _connectionCursor = true;
        }
        else if (_connectionCursor)
        {
            Mouse.OverrideCursor = null;
            _connectionCursor = false;
        }
    }

    /// <summary>
    /// A press: with the cut tool held it starts a scissor stroke; otherwise
    /// a port or a wire's grip under the pointer begins a connecting drag.
    /// Anywhere else returns false.
    /// </summary>
    private bool ConnectionMouseDown(Point screen)
    {
        var point = ScreenToWorld(screen);
        if (_cutHeld)
        {
            BeginCut(point);
            return true;
        }
        return BeginConnecting(point);
    }

    /// <summary>
    /// While armed: advances the cut stroke, or queues the connecting drag's
    /// new position for the next rendering pass.
    /// </summary>
    private bool ConnectionMouseMove(Point screen)
    {
        var point = ScreenToWorld(screen);
        if (_cut != null)
        {
            UpdateCut(point);
            return true;
        }

        // Cutting but between strokes: keep the pointer routed to this canvas.
        if (_cutHeld)
        {
            return true;
        }

        if (_connectingSourceId == null)
        {
            return false;
        }

        // Coalesce into the next rendering pass.
        _connectingPoint = point;
        _connectingPending = true;
        if (!_connectingHooked)
        {
            _connectingHooked = true;
            CompositionTarget.Rendering += ApplyConnectingMove;
        }
        return true;
    }

    /// <summary>
    /// The rendering tick passes the CompositionTarget as sender; a call with a null sender is the
    /// mouse-up flush and always runs, pending or not.
    /// </summary>
    private void ApplyConnectingMove(object? sender, EventArgs e)
    {
        // Called from the rendering tick only when a move is pending.
        if (sender != null && !_connectingPending)
        {
            return;
        }

        _connectingPending = false;
        if (_connectingSourceId == null)
        {
            return;
        }

        var point = _connectingPoint;
        // The 5-pixel screen threshold separates a click from a drag; at Zoom 2 a 3-unit world
        // move is 6 pixels and counts as moved.
        if ((point - _connectingOrigin).Length * Zoom > 5)
        {
            _connectingMoved = true;
        }

        var previous = (_connectingTargetId, _connectingTargetSide, _rejectedTargetId);

        var target = ConnectionDropTarget(point);
        _connectingTargetId = target?.Id;
        // A card that is hit but not offered as a drop target is remembered to show the "not
        // allowed" cursor.
        _rejectedTargetId = target == null
                            ? ItemNear(point, 0)?.Id
                            : null;
        if (target != null)
        {
            // The side stays stable while the target is the same card.
            _connectingTargetSide = StableSide(point, target,
                target.Id == previous._connectingTargetId ? _connectingTargetSide : null);
        }
        WirePreviewLayer.InvalidateVisual();

        if (previous != (_connectingTargetId, _connectingTargetSide, _rejectedTargetId))
        {
            InvalidateWireFeedback();
            UpdateConnectionCursor();
        }
    }

    /// <summary>
    /// Stops re-arming the drag's rendering tick. Mandatory on every path that
    /// ends a drag.
    /// </summary>
    private void UnhookConnectingMove()
    {
        if (!_connectingHooked)
        {
            return;
        }

        _connectingHooked = false;
        CompositionTarget.Rendering -= ApplyConnectingMove;
    }

    private bool ConnectionMouseUp(Point screen)
    {
        var point = ScreenToWorld(screen);
        if (_cut != null)
        {
            UpdateCut(point);
            EndCut(true);
            return true;
        }

        if (_connectingSourceId == null)
        {
            return false;
        }

        // Apply the coalesced latest position before deciding.
        _connectingPoint = point;
        // Without this flush the drop would be judged against the target computed on an earlier
        // frame, which can lag the release point.
        ApplyConnectingMove(null, EventArgs.Empty);
        FinishConnecting(point);
        return true;
    }

    // ---- Wire editing ----

    /// <summary>
    /// Starts a new wire from the port under the pointer, or picks up an
    /// existing wire by its grip for re-pinning.
    /// </summary>
    private bool BeginConnecting(Point point)
    {
        if (!ConnectionHoverAvailable || WireBoard is not { } board || _connectingSourceId != null)
        {
            return false;
        }

        if (PortAt(point) is { } port)
        {
            _selectedWires.Clear();
            _connectingSourceId = port.Item1.Id;
            _connectingSourceSide = port.Item2;
        }
        else
        {
            // Same 11-pixel hysteresis as hover, so a press picks the grip that was shown as
            // armed.
            var end = _hoveredWireEnd is { } held
                      && GripPoint(held, 18) is { } grip
                      && (grip - point).Length * Zoom < 11
                ? held
                : WireEndAt(point);
            if (end is not { } wire
                || board.ItemById(wire.SourceId) is not { } source
                || wire.Index >= source.Connections.Count)
            {
                return false;
            }

            var conn = source.Connections[wire.Index];
            _selectedWires.Clear();
            _selectedWires.Add((source.Id, conn.TargetId));
            board.ClearSelection();
            _draggedWire = wire;
            _draggedOriginal = conn;
            _connectingSourceId = source.Id;
            // Sides are pinned from the current geometry so the wire does not reshape when the
            // drag starts.
            if (EndPoints(wire) is { } points && board.ItemById(conn.TargetId) is { } target)
            {
                _connectingSourceSide = conn.SourceSide
                                        ?? ConnectionRoute.Nearest(points.Item1, Frame(source));
                _draggedFixedSide = conn.TargetSide
                                    ?? ConnectionRoute.Nearest(points.Item4, Frame(target));
            }
        }

        _connectingOrigin = point;
        _connectingPoint = point;
        _connectingMoved = false;
        CaptureMouse();
        InvalidateConnections();
        UpdateConnectionCursor();
        return true;
    }

    /// <summary>
    /// Commits the drag: a new wire to the lit target, or a re-pinned grip
    /// moved onto a new target, or detached when released away from cards.
    /// </summary>
    private void FinishConnecting(Point point)
    {
        if (_connectingSourceId is { } sourceId && WireBoard is { } board)
        {
            if (_draggedWire is { } wire)
            {
                var connections = board.ItemById(sourceId)?.Connections;
                if (connections != null
                    && wire.Index < connections.Count
                    && connections[wire.Index] == _draggedOriginal
                    && _connectingMoved
                    && (point - _connectingOrigin).Length * Zoom > 6)
                {
                    var conn = connections[wire.Index];
                    if (_connectingTargetId is { } targetId)
                    {
                        AppConnections.Reconnect(board, sourceId, wire.Index,
                            wire.IsSource ? targetId : sourceId,
                            wire.IsSource ? conn.TargetId : targetId,
                            null, null);
                    }
                    else if (ItemNear(point, 16) == null)
                    {
                        AppConnections.Detach(board, sourceId, wire.Index);
                    }
                }
            }
            else if (_connectingTargetId is { } newTargetId)
            {
                AppConnections.Connect(board, sourceId, newTargetId, null, null);
            }
        }

        EndConnecting();
    }

    private void EndConnecting()
    {
        // Unhooking first stops a queued rendering tick from running against the cleared fields
        // below.
        UnhookConnectingMove();
        var captured = _connectingSourceId != null;
        _connectingSourceId = null;
        _connectingSourceSide = null;
        _connectingTargetId = null;
        _rejectedTargetId = null;
        _draggedWire = null;
        _draggedOriginal = null;
        _draggedFixedSide = null;
        _connectingMoved = false;
        _portItemId = null;
        _hoveredWireEnd = null;
        // Capture was taken only when a drag started, so it is released only in that case.
        if (captured)
        {
            ReleaseMouseCapture();
        }
        // Before the wire layers exist there is nothing to redraw.
        if (_wiresReady)
        {
            InvalidateConnections();
        }
        UpdateConnectionCursor();
    }

    /// <summary>Whether a visible, non-group card covers the point.</summary>
    private bool CardCovers(Point point)
    {
        if (WireBoard is not { } board)
        {
            return false;
        }

        foreach (var item in board.Items)
        {
            if (item.IsInView && item.Type != BoardItemType.Group && Frame(item).Contains(point))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Selects the wire(s) nearest the point; additive toggles them in the
    /// current selection.
    /// </summary>
    private bool SelectWire(Point point, bool additive)
    {
        if (WireBoard is not { } board || (App?.MediaLocked ?? false))
        {
            return false;
        }

        var hits = new HashSet<(string From, string To)>();
        // 7 screen pixels is the pick radius; at Zoom 0.5 that is 14 world units.
        double best = 7 / Zoom;
        // Wires within half a pixel of the best distance count as tied, so overlapping wires are
        // all selected together.
        double tolerance = 0.5 / Zoom;
        foreach (var end in AllWires(false))
        {
            if (WirePath(end) is not { } path)
            {
                continue;
            }

            var points = ConnectionRoute.Polyline(path, Zoom);
            // The pair is keyed by card ids, not index, so the selection survives index shifts
            // when other wires are removed.
            var pair = (end.SourceId, board.ItemById(end.SourceId)!.Connections[end.Index].TargetId);
            for (int i = 0; i + 1 < points.Count; i++)
            {
                double distance = ConnectionRoute.DistanceToSegment(point, points[i], points[i + 1]);
                if (distance < best - tolerance)
                {
                    best = distance;
                    hits = new HashSet<(string From, string To)> { pair };
                }
                else if (distance <= best + tolerance)
                {
                    best = Math.Min(best, distance);
                    hits.Add(pair);
                }
            }
        }

        if (hits.Count == 0)
        {
            return false;
        }

        if (additive)
        {
            // Toggle: wires already selected are dropped, new ones added.
            _selectedWires.SymmetricExceptWith(hits);
        }
        else
        {
            _selectedWires.Clear();
            _selectedWires.UnionWith(hits);
        }
        // Wire and card selection are kept exclusive.
        board.ClearSelection();
        InvalidateConnections();
        return true;
    }

    private void ClearSelectedWires()
    {
        if (_selectedWires.Count == 0)
        {
            return;
        }

        _selectedWires.Clear();
        InvalidateConnections();
    }

    // ---- Keys: hold Y for the cut tool, Delete or X removes the selected
    //      wires, Escape releases whatever is live ----

    private bool ConnectionKeyDown(KeyEventArgs e)
    {
        // The cut tool is refused while any other gesture is live, so two captures never compete.
        if (e.Key == Key.Y
            && Keyboard.Modifiers == ModifierKeys.None
            && App?.MediaLocked != true
            && App?.PendingPlacement == null
            && _keyboardTransform == KeyboardTransform.None
            && !_isSpaceDown
            && !_isZoomToolHeld
            && !_isPanning
            && _connectingSourceId == null
            && _clickDragMovers == null)
        {
            // Key repeat sends more key-downs while held; only the first one arms the tool.
            if (!_cutHeld)
            {
                _cutHeld = true;
                _portItemId = null;
                _hoveredWireEnd = null;
                InvalidateWireFeedback();
                UpdateConnectionCursor();
            }
            e.Handled = true;
            return true;
        }

        if (e.Key is Key.Delete or Key.X
            && Keyboard.Modifiers == ModifierKeys.None
            && _selectedWires.Count > 0
            && App?.MediaLocked != true
            && WireBoard is { } board)
        {
            // A copy is handed over because the live set is cleared before the removal runs.
            var pairs = _selectedWires.ToHashSet();
            _selectedWires.Clear();
            AppConnections.RemovePairs(board, pairs);
            e.Handled = true;
            return true;
        }

        return false;
    }

    private bool ConnectionKeyUp(KeyEventArgs e)
    {
        // Releasing Y commits the stroke in progress, if any.
        if (e.Key != Key.Y || !_cutHeld)
        {
            return false;
        }

        _cutHeld = false;
        EndCut(true);
        UpdateConnectionCursor();
        e.Handled = true;
        return true;
    }

    private bool ConnectionEscape()
    {
        if (_connectingSourceId != null)
        {
            EndConnecting();
            return true;
        }

        if (_cutHeld)
        {
            CancelCutTool();
            return true;
        }

        if (_selectedWires.Count > 0)
        {
            ClearSelectedWires();
            return true;
        }

        return false;
    }

    private void CancelCutTool()
    {
        _cutHeld = false;
        EndCut(false);
        UpdateConnectionCursor();
    }

    protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsKeyboardFocusWithinChanged(e);
        if (e.NewValue is false)
        {
            // Focus loss would swallow the key-up, so held keys are released here to keep the cut
            // tool from staying armed.
            ReleaseHeldKeys();
        }
    }

    private void NoteDragModifiers()
    {
        DragModifiersChanged?.Invoke();
    }

    /// <summary>
    /// Starts a scissor stroke: every wire's polyline is captured, and each
    /// one the stroke crosses is marked for cutting.
    /// </summary>
    private void BeginCut(Point point)
    {
        if (App?.MediaLocked ?? false)
        {
            return;
        }

        // Polylines are captured once at the stroke's start, so every move only tests segments and
        // the wire set stays fixed for the stroke.
        var targets = new List<CutWire>();
        foreach (var end in AllWires(false))
        {
            if (WirePath(end) is { } path)
            {
                targets.Add(new CutWire(end, path,
                    ConnectionRoute.Polyline(path, Zoom)));
            }
        }
        _cut = new CutStroke { Wires = targets, Trail = new List<Point> { point } };
        CaptureMouse();
        InvalidateConnections();
    }

    private void UpdateCut(Point point)
    {
        if (_cut is not { } cut)
        {
            return;
        }

        var last = cut.Trail[^1];
        // Moves of half a screen pixel or less are dropped, keeping the trail short and avoiding
        // zero-length segment tests.
        if ((point - last).Length * Zoom <= 0.5)
        {
            return;
        }

        for (int i = 0; i < cut.Wires.Count; i++)
        {
            // A wire already hit stays hit; it is not tested again.
            if (cut.Hits.Contains(i))
            {
                continue;
            }

            var points = cut.Wires[i].Points;
            for (int j = 0; j + 1 < points.Count; j++)
            {
                if (ConnectionRoute.Crosses(last, point, points[j], points[j + 1],
                        2.5 / Zoom))
                {
                    cut.Hits.Add(i);
                    break;
                }
            }
        }

        cut.Trail.Add(point);
        InvalidateConnections();
    }

    private void EndCut(bool commit)
    {
        if (_cut is not { } cut)
        {
            return;
        }

        // Cleared before anything else so a reentrant call finds no stroke and returns.
        _cut = null;
        ReleaseMouseCapture();
        if (commit && WireBoard is { } board && cut.Hits.Count > 0)
        {
            // Hit indexes are grouped per source so each card's edges are removed in one call,
            // rather than one by one as indexes shift.
            var bySource = new Dictionary<string, HashSet<int>>();
            foreach (var index in cut.Hits)
            {
                var end = cut.Wires[index].End;
                if (!bySource.TryGetValue(end.SourceId, out var set))
                {
                    bySource[end.SourceId] = set = new HashSet<int>();
                }
                set.Add(end.Index);
            }
            AppConnections.RemoveEdges(board, bySource);
        }
        InvalidateConnections();
    }

    // ---- Drawing ----

    /// <summary>Freezes a brush for the redraw pass.</summary>
    private static Brush Frozen(SolidColorBrush brush)
    {
        // A frozen brush can be shared across visuals and skips change notification.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The resource brush's colour with its alpha scaled by
    /// <paramref name="opacity"/>, as a frozen brush; gray when the resource
    /// is missing.
    /// </summary>
    private Brush WireBrush(string key, double opacity = 1)
    {
        var colour = (TryFindResource(key) as SolidColorBrush)?.Color ?? Colors.Gray;
        // Alpha is scaled and cast down; opacity 0.5 on alpha 255 gives 127.
        return Frozen(new SolidColorBrush(
            Color.FromArgb((byte)(colour.A * opacity), colour.R, colour.G, colour.B)));
    }

    /// <summary>
    /// A frozen pen with round caps and joins.
    /// </summary>
    private static Pen WirePen(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// The vector in which the wire arrives at <paramref name="points"/>'s end:
    /// from start to end for straight wires, which are one line. Other styles
    /// end on a stub into the target face, and they and straight wires of zero
    /// length use the reversed side normal instead.
    /// </summary>
    private static Vector ArrivalOf(
        (Point P0, Point P1, Point P2, Point P3) points,
        ConnectionSide side,
        ConnectionStyle style)
    {
        // For a zero-length straight wire the start-to-end vector has no direction, so the side
        // normal is used.
        return style != ConnectionStyle.Straight
               || (points.P3 - points.P0).LengthSquared <= 0
            ? -ConnectionRoute.Normal(side)
            : points.P3 - points.P0;
    }

    /// <summary>
    /// An open arrowhead with its tip at <paramref name="q"/>, along the
    /// arrival vector <see cref="ArrivalOf"/> gave.
    /// </summary>
    private void AddArrow(
        StreamGeometryContext context,
        Point q,
        Vector arrival)
    {
        double angle = Math.Atan2(arrival.Y, arrival.X);
        // 7 screen pixels at any zoom, scaled by the decoration opacity so the arrow shrinks as it
        // fades.
        double size = 7 / WireZoom * WireDecorationOpacity;
        var a = new Point(
            q.X - size * Math.Cos(angle - 0.5),
            q.Y - size * Math.Sin(angle - 0.5));
        var b = new Point(
            q.X - size * Math.Cos(angle + 0.5),
            q.Y - size * Math.Sin(angle + 0.5));
        context.BeginFigure(a, false, false);
        context.LineTo(q, true, false);
        context.LineTo(b, true, false);
    }

    // ---- The surface itself ---------------------------------------------

    /// <summary>Wire redraws so far.</summary>
    internal int WireRedraws { get; private set; }

    /// <summary>Wires with live geometry (diagnostic reads).</summary>
    internal int WireVisualCount => _wireVisuals.Count;

    /// <summary>
    /// One redraw pass: rebuilds the port set and brings the wires' geometry
    /// up to date, creating, redrawing and retiring visuals as needed. A wire
    /// whose look has not changed is not redrawn.
    /// </summary>
    internal void FlushWires()
    {
        var started = Stopwatch.GetTimestamp();
        // The timer is disposed on every exit, including exceptions, so WireFlushTime always
        // reflects this pass.
        using var _ = new FlushTimer(this, started);
        _wireFlushPending = false;
        EnsureWireLayers();

        _wiredCards.Clear();
        var wired = new HashSet<(string CardId, ConnectionSide Side)>();
        var live = new HashSet<(string From, int Index)>();
        if (WireBoard is { } board)
        {
            var style = WireStyle;
            var textColour = (TryFindResource("TextPrimaryBrush") as SolidColorBrush)
                             ?.Color ?? Colors.Gray;
            foreach (var end in AllWires(false))
            {
                var source = board.ItemById(end.SourceId)!;
                var conn = source.Connections[end.Index];
                // Both cards count as wired even when the endpoints cannot be computed.
                _wiredCards.Add(source.Id);
                _wiredCards.Add(conn.TargetId);
                if (EndPoints(end) is not { } points)
                {
                    continue;
                }

                var side = ConnectionRoute.Nearest(
                    points.Item4,
                    Frame(board.ItemById(conn.TargetId)!));
                bool dragged = _draggedWire is { } d
                    && d.SourceId == end.SourceId
                    && d.Index == end.Index;
                // HashSet.Add returns true only for the first wire into a port, which decides the
                // arrowhead.
                bool portWired = !dragged
                                 && wired.Add((conn.TargetId, side));
                if (dragged)
                {
                    // The dragged wire is drawn by the preview layer; leaving it out of the live
                    // set retires its visual below.
                    continue;
                }

                var key = (end.SourceId, end.Index);
                live.Add(key);
                if (!_wireVisuals.TryGetValue(key, out var visual))
                {
                    visual = new WireVisual();
                    _wireVisuals[key] = visual;
                    WireLayer.Add(visual.Visual);
                }

                var look = new WireLook(
                    points,
                    style,
                    Zoom,
                    textColour,
                    _selectedWires.Contains((source.Id, conn.TargetId)),
                    // Only the first wire into each port gets an arrowhead.
                    portWired
                        ? ArrivalOf(points, side, style)
                        : null);
                // WireLook compares by value, so an unchanged wire skips the redraw and the
                // counter.
                if (visual.Look != look)
                {
                    visual.Look = look;
                    DrawWire(visual.Visual, look);
                    WireRedraws++;
                }
            }
        }

        // ToList copies the keys so the dictionary can be changed inside the loop.
        foreach (var key in _wireVisuals.Keys.Where(key => !live.Contains(key)).ToList())
        {
            WireLayer.Remove(_wireVisuals[key].Visual);
            _wireVisuals.Remove(key);
        }

        _wirePorts = wired;
        RefreshPortSides();
    }

    /// <summary>
    /// Records the pass's cost, on every exit path.
    /// </summary>
    private struct FlushTimer(BoardCanvas canvas, long started) : IDisposable
    {
        private readonly BoardCanvas _canvas = canvas;
        private readonly long _started = started;

        public readonly void Dispose() =>
            _canvas.WireFlushTime = Stopwatch.GetElapsedTime(_started);
    }

    /// <summary>The cost of the last redraw pass.</summary>
    internal TimeSpan WireFlushTime { get; private set; }
}
