using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Corkboard.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

public partial class BoardItemControl
{
    // Set by each pointer move; the render hook applies the latest travel once per frame
    bool _dragPending;

    void HookDragRendering()
    {
        // Set even when already hooked, so a modifier change alone reapplies the travel on the
        // next frame.
        _dragPending = true;
        if (_dragRenderingHooked)
            return;
        _dragRenderingHooked = true;
        System.Windows.Media.CompositionTarget.Rendering += ApplyPendingDrag;
    }

    // Ending the drag on the release frame must not lose the frame's last move
    void FlushDragRendering()
    {
        if (!_dragRenderingHooked)
            return;
        System.Windows.Media.CompositionTarget.Rendering -= ApplyPendingDrag;
        _dragRenderingHooked = false;
        // A direct call passes a null sender, which skips the pending check.
        ApplyPendingDrag(null, EventArgs.Empty);
    }

    // Every moving item with the position it started the drag from
    List<(BoardItemViewModel Item, double Left, double Top)>? _dragMovers;
    // The press passed through a group's title bar to the item beneath it, pending release: a
    // still release selects that item, a real drag moves the selection instead
    BoardItemViewModel? _pressedThrough;
    bool _dragRenderingHooked;
    GroupFollow? _groupFollow;

    // The corner of the moving selection that the drag distance is measured along - the board
    // snaps the drag as that corner enters the zone around another edge or corner
    Point _dragCorner;
    Point _dragOriginCanvasPoint, _dragCurrentCanvasPoint;

    bool _raisedForDrag;
    object? _dragUndoPoint;
    // Pointer travel that still counts as a click on release
    const double ClickSlop = 3.0;
    object? _resizeUndoPoint;


    void BeginDragTracking(List<BoardItemViewModel> movers)
    {
        if (_canvas is null)
            return;
        _dragOriginCanvasPoint = _canvas.Pointer();
        _dragCurrentCanvasPoint = _dragOriginCanvasPoint;
        // Start positions are stored so each frame sets absolute positions from travel, without
        // accumulating error.
        _dragMovers = movers.Select(i => (i, i.X, i.Y)).ToList();
        // Snapping measures from the selection's corner, not the pointer.
        _dragCorner = AppViewModel.CornerOf(_dragMovers);
        // Items enclosed in a group ride with it
        _groupFollow = App?.ActiveBoard is { } board ? GroupFollow.Begin(board, movers) : null;
        _raisedForDrag = false;
        _axisLock = new AxisLock();
        // Shift pressed or released mid-drag reapplies the axis lock without a pointer move.
        _canvas.DragModifiersChanged += HookDragRendering;
    }

    // Resize history is one undo step: the snapshot taken at the start is pushed on the first step
    void OfferResizeUndo()
    {
        if (_resizeUndoPoint is { } point)
            App?.ActiveBoard.PushUndoPoint(point);
        _resizeUndoPoint = null;
    }

    // Applies the latest travel once a frame instead of on every pointer event: moving items
    // recomputes the wires towards them, and that work piles up between frames otherwise
    void ApplyPendingDrag(object? sender, EventArgs e)
    {
        // Render ticks with no new move do nothing; direct flushes always apply.
        if (sender is not null && !_dragPending)
            return;
        _dragPending = false;
        var movers = _dragMovers;
        if (movers is null || _canvas is null || App?.MediaLocked == true)
            return;
        // Nothing moves until the pointer passes the 2 px start threshold.
        if (!_raisedForDrag)
            return;
        var zoom = _canvas.Zoom;
        var raw = (_dragCurrentCanvasPoint - _dragOriginCanvasPoint) / zoom;
        // Shift locks the travel to one axis
        var travel = _axisLock.Apply(raw, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        // Snapping pulls the travel towards nearby edges and corners
        if (App is { } appVm)
            travel = appVm.SnapTravel(_dragCorner, travel);
        if (_axisLock.HoldsX)
            travel.X = 0;
        if (_axisLock.HoldsY)
            travel.Y = 0;
        foreach (var (item, left, top) in movers)
        {
            item.X = left + travel.X;
            item.Y = top + travel.Y;
        }
        _groupFollow?.Update();   // an enclosed group's band rides with its contents
        if (movers.Count > 1)      // the group overlay follows its members on every frame of the drag
            _canvas.UpdateGroupOverlay();
        _canvas.UpdateTextToolbarPosition();
    }

    void EndDragTracking()
    {
        if (_canvas is not null)
            _canvas.DragModifiersChanged -= HookDragRendering;
        var movers = _dragMovers;
        var throughTarget = _pressedThrough;
        _pressedThrough = null;
        // A release that barely moved after a press through a group's title is a click on the
        // item beneath, so the selection goes back where it was
        var plainRelease = throughTarget is not null
                           && (movers is null
                               || (_dragCurrentCanvasPoint - _dragOriginCanvasPoint).Length <= ClickSlop);
        if (plainRelease)
        {
            // Reset before the flush so the last frame applies zero travel.
            _dragCurrentCanvasPoint = _dragOriginCanvasPoint;
        }

        FlushDragRendering();
        var follow = _groupFollow;
        _dragMovers = null;
        _groupFollow = null;

        if (plainRelease)
        {
            if (movers is not null)
            {
                // Positions are restored explicitly because the drag may already have moved the
                // items earlier.
                foreach (var (item, left, top) in movers)
                {
                    item.X = left;
                    item.Y = top;
                }
            }
            // The group band goes back to where it started too.
            follow?.Cancel();
            _canvas?.SelectItem(throughTarget, additive: false);
            return;
        }

        if (movers is null)
            return;

        // Dropped items settle into groups; the ones that actually moved are passed separately
        if (App?.ActiveBoard is { } board)
            GroupFit.Drop(board, movers.Select(m => m.Item),
                movers.Where(m => m.Item.X != m.Left || m.Item.Y != m.Top).Select(m => m.Item));
    }

    void MoveThumb_DragStarted(object sender, DragStartedEventArgs e)
    {
        if (ViewModel is not { } item || _canvas is null)
            return;

        var extend = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                     || Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        _pressedThrough = null;
        // A press on a group over another item selects that item instead - unless the group is
        // part of a plain multi-selection, where the drag moves the selection and a still
        // release selects the item beneath
        if (item.Type == BoardItemType.Group && _canvas.HitTestAt(_canvas.Pointer()) is { } beneath && !ReferenceEquals(beneath, item))
        {
            // Redirects to the item beneath unless this is a non-extending press on a selected
            // group within a selection of two or more.
            if (!(!extend && item.IsSelected && App?.ActiveBoard?.SelectedItems.Skip(1).Any() == true))
            {
                _canvas.SelectItem(beneath, extend);
                _canvas.Focus();
                return;
            }
            _pressedThrough = beneath;
        }

        _canvas.SelectItem(item, extend);
        _canvas.Focus();

        if (App?.MediaLocked == true)
            return;

        // The undo point is taken now - the first applied move starts from this state
        App?.FinishLayoutAnimation();
        _dragUndoPoint = App?.ActiveBoard.CaptureUndoPoint();
        // Falls back to moving the item alone when no board answers.
        BeginDragTracking(App?.ActiveBoard?.MovingWith(item) ?? [item]);
    }

    void MoveThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (_dragMovers is null || _canvas is null || App?.MediaLocked == true)
            return;

        _dragCurrentCanvasPoint = _canvas.Pointer();

        if (!_raisedForDrag)
        {
            // 2 canvas pixels start the drag, tighter than the 3 px click slop at release.
            if ((_dragCurrentCanvasPoint - _dragOriginCanvasPoint).Length > 2)
            {
                // Undo history
                if (_dragUndoPoint is { } point)
                    App?.ActiveBoard.PushUndoPoint(point);
                _dragUndoPoint = null;
                _raisedForDrag = true;
                // Raised once per drag, when it actually begins.
                App?.RaiseMoving(_dragMovers.Select(mover => mover.Item));
            }
        }

        HookDragRendering();   // the move applies on the next frame, coalesced
    }

    void MoveThumb_DragCompleted(object sender, DragCompletedEventArgs e) => EndDragTracking();

    void ResizeThumb_DragStarted(object sender, DragStartedEventArgs e)
    {
        if (App?.MediaLocked == true)
            return;

        if (ViewModel is not { } item || _canvas is null)
            return;

        App?.FinishLayoutAnimation();

        // A zero height keeps the previous ratio instead of dividing by zero.
        if (item.Height > 0)
            _aspectRatio = item.Width / item.Height;

        _resizeStartRect = new Rect(item.X, item.Y, item.Width, item.Height);
        _resizeStartFontSize = TextLayout.FontSizeOf(item);
        _resizeStartedHugging = item.Type == BoardItemType.Note && TextFit.Hugs(item);
        _resizeOriginCanvasPoint = _canvas.Pointer();
        // Taken before any change; pushed only on the first applied step.
        _resizeUndoPoint = App?.ActiveBoard.CaptureUndoPoint();
        _groupFollow = App?.ActiveBoard is { } board ? GroupFollow.Begin(board, [item]) : null;
    }
}
