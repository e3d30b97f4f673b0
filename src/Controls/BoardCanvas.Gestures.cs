using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

public partial class BoardCanvas
{
    private void UpdateKeyboardTransform(Point current)
    {
        if (_keyboardTransformStarts is null || _keyboardTransform == KeyboardTransform.None
            || (App?.MediaLocked ?? false))
        {
            return;
        }
        // Mouse wheel rotation owns the selected item while this loop is active.
        if (_keyboardTransform == KeyboardTransform.Rotate)
        {
            return;
        }

        // The pointer may have been warped at the canvas edge; the accumulated
        // offset turns the reported position back into the continuous one.
        var cursor = current + _keyboardTransformPointerOffset;
        if (_keyboardTransform == KeyboardTransform.Move)
        {
            // Screen travel is divided by zoom so items follow the pointer at any zoom. At zoom 2,
            // a 100 px drag moves items by 50 world units.
            var dx = (cursor.X - _keyboardTransformOrigin.X) / Zoom;
            var dy = (cursor.Y - _keyboardTransformOrigin.Y) / Zoom;
            // Axis lock: zero whichever component the constraint pins.
            if (_keyboardTransformConstraint is KeyboardTransformConstraint.X) dy = 0;
            if (_keyboardTransformConstraint is KeyboardTransformConstraint.Y) dx = 0;
            // Shift keeps a fifth of the travel for fine positioning.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { dx *= 0.2; dy *= 0.2; }
            var delta = new Vector(dx, dy);
            // Snap once, from the group's top-left corner; every item keeps its offset from it.
            if (App is { } moveApp)
            {
                var origin = new Point(
                    _keyboardTransformStarts.Values.Min(r => r.X),
                    _keyboardTransformStarts.Values.Min(r => r.Y));
                delta = moveApp.SnapTravel(origin, delta);
                // Snapping must not move the locked axis.
                if (_keyboardTransformConstraint is KeyboardTransformConstraint.X) delta.Y = 0;
                if (_keyboardTransformConstraint is KeyboardTransformConstraint.Y) delta.X = 0;
            }
            foreach (var (item, start) in _keyboardTransformStarts)
            {
                item.X = start.X + delta.X;
                item.Y = start.Y + delta.Y;
            }
        }
        else // Resize
        {
            // The centre is kept in world units; this maps it to screen space, where the cursor
            // lives, using the current zoom and offsets.
            var anchor = new Point(_keyboardTransformCenter.X * Zoom + OffsetX,
                                   _keyboardTransformCenter.Y * Zoom + OffsetY);
            // Scale is the cursor's distance from the on-screen centre divided by the starting
            // distance, held to 0.1..12. Example: a start 100 px from centre and a cursor now 250
            // px away gives 2.5.
            var scale = Math.Clamp((cursor - anchor).Length / _keyboardTransformStartDistance, 0.1, 12.0);
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Shift keeps only a fifth of the change from 1.0, so a raw 2.5 becomes 1.3 and a
                // raw 0.5 becomes 0.9.
                scale = 1.0 + ((scale - 1.0) * 0.2);
            }

            foreach (var (item, start) in _keyboardTransformStarts)
            {
                // Positions scale about the shared centre, so the group's layout grows or shrinks
                // as one piece.
                item.X = _keyboardTransformCenter.X + ((start.X - _keyboardTransformCenter.X) * scale);
                item.Y = _keyboardTransformCenter.Y + ((start.Y - _keyboardTransformCenter.Y) * scale);
                if (_keyboardTransformFontSizes.TryGetValue(item, out var baseFontSize))
                {
                    // Text items scale their bounds and font size together.
                    Media.TextFit.ScaleWithArrangement(item, start, baseFontSize, scale);
                }
                else
                {
                    // Non-text items never shrink below 40 world units on either side, even at the
                    // 0.1 scale floor.
                    item.Width = Math.Max(40, start.Width * scale);
                    item.Height = Math.Max(40, start.Height * scale);
                }
            }
        }

        // These follow-up updates run after every item has its new bounds, so the overlays read
        // the final positions.
        _keyboardTransformFollow?.Update();
        UpdateGroupOverlay();
        UpdateTextToolbarPosition();
        // The wrap runs last; it changes the offset, which the next call adds back to its reported
        // point.
        WrapTransformPointerAtCanvasEdge(current);
    }

    private void EndKeyboardTransform(bool commit)
    {
        if (_keyboardTransform == KeyboardTransform.None)
        {
            return;
        }

        // Cancel (Esc) snaps back to where the transform began; commit keeps
        // the result.
        if (!commit && _keyboardTransformStarts is not null)
        {
            foreach (var (item, start) in _keyboardTransformStarts)
            {
                if (_keyboardTransformFontSizes.TryGetValue(item, out var fontSize))
                {
                    item.FontSize = fontSize;
                }

                if (_keyboardTransformRotations.TryGetValue(item, out var rotation))
                {
                    item.Rotation = rotation;
                }

                item.X = start.X;
                item.Y = start.Y;
                item.Width = start.Width;
                item.Height = start.Height;
            }
        }

        if (_keyboardTransform == KeyboardTransform.Rotate)
        {
            TransformHud.Visibility = Visibility.Collapsed;
        }
        // Rotation starts are cleared on every end, commit or cancel, after the cancel loop above
        // has read them.
        _keyboardTransformRotations = new();

        if (!commit)
        {
            _keyboardTransformFollow?.Cancel();
        }
        _keyboardTransformFollow = null;

        if (App?.ActiveBoard is { } board)
        {
            // Rotation leaves bounds alone, so a nonzero turn count also counts as movement.
            var moved = _keyboardTransformStarts?.Any(pair => pair.Key.X != pair.Value.X
                || pair.Key.Y != pair.Value.Y || pair.Key.Width != pair.Value.Width
                || pair.Key.Height != pair.Value.Height)
                == true || _keyboardTransformTurns != 0;
            // The undo point is pushed only when something changed on commit. A cancelled or empty
            // transform adds no history entry.
            if (commit && moved && _keyboardUndoPoint is { } point)
            {
                // Committed movement is one undo step - the whole transform, not one
                // frame of it. Otherwise the board's saved state is restored
                // when the transform started clean.
                board.PushUndoPoint(point);
            }
            else if (_keyboardStartedClean)
            {
                // When the board was clean at the start and nothing is kept, it returns to the
                // saved state.
                board.MarkSaved();
            }
        }
        _keyboardUndoPoint = null;

        if (commit && _keyboardTransformStarts is { } movedStarts && App?.ActiveBoard is { } resettleBoard)
        {
            // One settlement at commit covers every item the transform moved.
            Media.GroupFit.Drop(resettleBoard, movedStarts.Keys, movedStarts.Where(pair => pair.Key.X != pair.Value.X || pair.Key.Y != pair.Value.Y).Select(pair => pair.Key));
        }
        _keyboardTransform = KeyboardTransform.None;
        _keyboardTransformConstraint = KeyboardTransformConstraint.None;
        // Clearing the starts last ends the move loop; UpdateKeyboardTransform returns early on
        // null.
        _keyboardTransformStarts = null;
        _keyboardTransformPointerOffset = default;
        Mouse.OverrideCursor = null;
        ReleaseMouseCapture();
        UpdateGroupOverlay();
        UpdateTextToolbarPosition();
    }

    // Choosing the axis that is already locked releases the lock again.
    private void SetKeyboardTransformConstraint(KeyboardTransformConstraint constraint)
    {
        if (_keyboardTransform != KeyboardTransform.Move)
        {
            return;
        }
        _keyboardTransformConstraint = _keyboardTransformConstraint == constraint
            ? KeyboardTransformConstraint.None : constraint;
    }

    private void WrapTransformPointerAtCanvasEdge(Point current)
    {
        // On a canvas under 100 px in either dimension the jump targets would sit too near the 18
        // px trigger band, so wrapping is skipped.
        if (_keyboardTransform == KeyboardTransform.None || ActualWidth < 100 || ActualHeight < 100)
        {
            return;
        }

        var wrapped = current;
        // Within 18 px of an edge the pointer jumps to 28% or 72% of the span on the far side,
        // leaving room for more travel in the same direction.
        if (current.X < 18)
        {
            wrapped.X = ActualWidth * 0.72;
        }
        else if (current.X > ActualWidth - 18)
        {
            wrapped.X = ActualWidth * 0.28;
        }
        if (current.Y < 18)
        {
            wrapped.Y = ActualHeight * 0.72;
        }
        else if (current.Y > ActualHeight - 18)
        {
            wrapped.Y = ActualHeight * 0.28;
        }
        // If no edge was reached, nothing changes and the offset stays as it is.
        if ((wrapped - current).LengthSquared < 0.1)
        {
            return;
        }
        // The offset grows by the jump distance, so current plus offset stays continuous across
        // the warp. A jump from x 10 to x 720 adds -710.
        _keyboardTransformPointerOffset += current - wrapped;
        var screen = PointToScreen(wrapped);
        SetCursorPos((int)Math.Round(screen.X), (int)Math.Round(screen.Y));
    }
    private void HookClickDragRendering()
    {
        _clickDragPending = true;
        if (_clickDragHooked)
        {
            return;
        }
        _clickDragHooked = true;
        // Rendering-paced so the drag applies at most one update per frame.
        // The final apply is called directly when the drag ends.
        CompositionTarget.Rendering += ApplyPendingClickDrag;
    }

    private void ApplyPendingClickDrag(object? sender, EventArgs e)
    {
        // A Rendering callback with no new pointer data does nothing. The direct final call passes
        // a null sender, so it always goes through.
        if (sender is not null && !_clickDragPending)
        {
            return;
        }
        _clickDragPending = false;
        var movers = _clickDragMovers;
        if (movers is null || (App?.MediaLocked ?? false))
        {
            return;
        }

        var travel = _clickDragAxis.Apply(
            (_clickDragCurrentPoint - _clickDragOriginPoint) / Zoom,
            Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        // Undo and raise wait for actual travel, so a click without a move
        // costs no history entry.
        if (!_clickDragRaised
            && (_clickDragCurrentPoint - _clickDragOriginPoint).Length <= 2)
        {
            return;
        }
        if (!_clickDragRaised)
        {
            // Committed only on the first actual travel.
            if (_clickDragUndoPoint is { } point)
            {
                // The undo point is pushed once, before any item moves, so undo restores the start
                // positions.
                App?.ActiveBoard.PushUndoPoint(point);
            }
            _clickDragUndoPoint = null;
            _clickDragRaised = true;
            App?.RaiseMoving(movers.Select(mover => mover.Item));
        }
        // Snap from the grabbed corner.
        if (App is { } dragApp)
        {
            // Travel is measured from the origin, not added per frame, so snapping never builds up
            // drift.
            travel = dragApp.SnapTravel(_clickDragCorner, travel);
        }
        // Re-pin the locked axis after snapping.
        if (_clickDragAxis.HoldsX) travel.X = 0;
        if (_clickDragAxis.HoldsY) travel.Y = 0;

        // Every dragged item moves by the same travel.
        foreach (var (item, startX, startY) in movers)
        {
            item.X = startX + travel.X;
            item.Y = startY + travel.Y;
        }
        _clickDragFollow?.Update();
        if (movers.Count > 1)
        {
            UpdateGroupOverlay();
        }
        UpdateTextToolbarPosition();
    }

    private void EndItemClickDrag()
    {
        // Unhooking comes before the final apply, so no later frame can move the items after the
        // drag ends.
        if (_clickDragHooked)
        {
            CompositionTarget.Rendering -= ApplyPendingClickDrag;
            _clickDragHooked = false;
            ApplyPendingClickDrag(null, EventArgs.Empty);   // the final apply
        }
        var movers = _clickDragMovers;
        // State is cleared before ReleaseMouseCapture. Otherwise the OnLostMouseCapture to
        // CancelGestures path would call this method again while the drag still looked active.
        _clickDragMovers = null;
        _clickDragFollow = null;
        _clickDragUndoPoint = null;
        if (movers is not null)
        {
            ReleaseMouseCapture();
        }
        // One settlement at commit covers the whole drag and every item that moved.
        if (movers is not null && App?.ActiveBoard is { } dropBoard)
        {
            // The first set is every dragged item and the second only those whose position
            // changed.
            Media.GroupFit.Drop(dropBoard, movers.Select(mover => mover.Item), movers.Where(mover => mover.Item.X != mover.StartX || mover.Item.Y != mover.StartY).Select(mover => mover.Item));
        }
    }

    // Animations drive OffsetX/OffsetY/Zoom; clearing one must freeze on the
    // value at that moment and restore shared ownership of those properties.
    private void StopViewAnimations()
    {
        // Values are read before the animations are removed, because clearing an animation puts
        // back the property's base value.
        var frozenX = OffsetX;
        var frozenY = OffsetY;
        var frozenZoom = Zoom;
        BeginAnimation(OffsetXProperty, null);
        BeginAnimation(OffsetYProperty, null);
        BeginAnimation(ZoomProperty, null);
        OffsetX = frozenX;
        OffsetY = frozenY;
        Zoom = frozenZoom;
        SyncAnimationTargets();
    }

    private void StartPan(Point screenPoint)
    {
        StopViewAnimations();
        _isPanning = true;
        _spacePanned = true;
        _panStartMouse = screenPoint;
        _panStartOffsetX = OffsetX;
        _panStartOffsetY = OffsetY;
        Mouse.OverrideCursor = Services.HandCursors.Closed ?? Cursors.SizeAll;
        CaptureMouse();
    }

    private static bool IsBarrelButtonDown(StylusEventArgs e) =>
        e.StylusDevice.StylusButtons.Any(button => button.Guid != StylusPointProperties.TipButton.Id
            && button.StylusButtonState == StylusButtonState.Down);

    private void BoardCanvas_StylusDown(object sender, StylusDownEventArgs e)
    {
        // Only a pen with a barrel button held pans, and never while a keyboard transform runs.
        if (!IsBarrelButtonDown(e) || _keyboardTransform != KeyboardTransform.None)
        {
            return;
        }

        StopViewAnimations();
        _isStylusPanning = true;
        // Capture the stylus so the matching move and up events keep reaching
        // this canvas.
        _panStartMouse = e.GetPosition(this);
        _panStartOffsetX = OffsetX;
        _panStartOffsetY = OffsetY;
        Mouse.OverrideCursor = Services.HandCursors.Closed ?? Cursors.SizeAll;
        CaptureStylus();
        e.Handled = true;
    }

    private void BoardCanvas_StylusMove(object sender, StylusEventArgs e)
    {
        if (!_isStylusPanning)
        {
            return;
        }

        var p = e.GetPosition(this);
        ItemsHost.NoteInteraction();
        // The offsets follow the pen one to one in screen pixels, with no division by zoom,
        // because they are screen-space translation.
        OffsetX = _panStartOffsetX + p.X - _panStartMouse.X;
        OffsetY = _panStartOffsetY + p.Y - _panStartMouse.Y;
        SyncAnimationTargets();
        e.Handled = true;
    }

    private void BoardCanvas_StylusUp(object sender, StylusEventArgs e)
    {
        if (!_isStylusPanning)
        {
            return;
        }

        _isStylusPanning = false;
        Mouse.OverrideCursor = null;
        ReleaseStylusCapture();
        e.Handled = true;
    }

    private void StartMarquee(Point screenPoint)
    {
        _isMarqueeSelecting = true;
        _marqueeStart = screenPoint;
        _marqueeSelected = [];
        SelectionMarquee.Visibility = Visibility.Visible;
        UpdateMarqueeRect(screenPoint, screenPoint);
        CaptureMouse();
    }

    private void UpdateMarqueeRect(Point a, Point b)
    {
        var left = Math.Min(a.X, b.X);
        var top = Math.Min(a.Y, b.Y);
        SelectionMarquee.Margin = new Thickness(left, top, 0, 0);
        SelectionMarquee.Width = Math.Abs(a.X - b.X);
        SelectionMarquee.Height = Math.Abs(a.Y - b.Y);
    }

    // Drop any gesture state because the mouse button the gesture was riding is gone.
    internal void CancelGestures()
    {
        if (_isPanning)
        {
            _isPanning = false;
            Mouse.OverrideCursor = null;
            ReleaseMouseCapture();
        }
        if (_isMarqueeSelecting)
        {
            _isMarqueeSelecting = false;
            ReleaseMouseCapture();
            SelectionMarquee.Visibility = Visibility.Collapsed;
            SyncSelectionOverlay();
        }
        if (_clickDragMovers is not null)
        {
            EndItemClickDrag();
        }
        // A zoom scrub ends as well.
        if (_isZoomScrubbing)
        {
            EndZoomScrub();
        }
        // A transform in progress is cancelled back to where it began.
        if (_keyboardTransform != KeyboardTransform.None)
        {
            EndKeyboardTransform(commit: false);
        }

        // A dropped right button must likewise end the connection gesture.
        if (_connectingSourceId is not null)
        {
            EndConnecting();
        }

        // Cutting cancels cleanly too: nothing removed yet, nothing to mend.
        if (_cut is not null)
        {
            EndCut(commit: false);
        }
    }

    // Focus can move away without a key-up; forget every held key so no
    // hold mode stays stuck.
    internal void ReleaseHeldKeys()
    {
        // The hold cursor is cleared only when no pan or transform owns Mouse.OverrideCursor at
        // that moment.
        var cursorIsFree = !_isPanning && _keyboardTransform == KeyboardTransform.None;
        if (_isSpaceDown || _isZoomToolHeld)
        {
            _isSpaceDown = false;
            _isZoomToolHeld = false;
            if (cursorIsFree)
            {
                Mouse.OverrideCursor = null;
            }
        }
        if (_minimapHeld)
        {
            _minimapHeld = false;
            MinimapOverlay.Visibility = Visibility.Collapsed;
        }
        if (_cutHeld)
        {
            CancelCutTool();
        }
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Any capture loss, including one caused by our own ReleaseMouseCapture, goes through
        // CancelGestures; every branch there is guarded by its state flag.
        CancelGestures();
    }

    private void BoardCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (IsOnItemBar(e.OriginalSource) || IsOnScrubBar(e.OriginalSource))
        {
            // The bars handle their own pointer input.
            return;
        }

        var p = e.GetPosition(this);

        // Safety net: if a button release was missed (for example, released a few
        // pixels off-canvas) while a gesture is still active, stop treating the
        // gesture as active once the mouse moves without the button held.
        if (e.LeftButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Released
            && (_isPanning || _isMarqueeSelecting || _clickDragMovers is not null || _isZoomScrubbing))
        {
            CancelGestures();
        }

        // Handlers run in priority order and the first to claim the move stops the rest, so crop
        // and connection win over pan, marquee, drag and transform.
        if (CropMouseMove(p))
        {
            return;
        }

        if (ConnectionMouseMove(p))
        {
            return;
        }

        if (_isZoomScrubbing)
        {
            UpdateZoomScrub(p);
            return;
        }

        if (_isPanning)
        {
            ItemsHost.NoteInteraction();
            OffsetX = _panStartOffsetX + (p.X - _panStartMouse.X);
            OffsetY = _panStartOffsetY + (p.Y - _panStartMouse.Y);
            SyncAnimationTargets();
            return;
        }

        if (_isMarqueeSelecting)
        {
            ItemsHost.NoteInteraction();
            UpdateMarqueeRect(_marqueeStart, p);
            UpdateMarqueeSelection(p);
            return;
        }

        if (_clickDragMovers is not null)
        {
            ItemsHost.NoteInteraction();
            _clickDragCurrentPoint = p;
            HookClickDragRendering();
            return;
        }

        if (_keyboardTransform != KeyboardTransform.None)
        {
            ItemsHost.NoteInteraction();
            UpdateKeyboardTransform(p);
            return;
        }

        UpdateHover(p);
        // Refresh the connection hover at the new position.
        UpdateConnectionHover(ScreenToWorld(p));
    }

    private void BoardCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        ClearConnectionHover();
        if (_hoveredItem is null)
        {
            return;
        }

        _hoveredItem.IsHovered = false;
        _hoveredItem = null;
    }

    private void UpdateHover(Point screenPos)
    {
        var found = HitTestItem(ScreenToWorld(screenPos));
        if (found == _hoveredItem)
        {
            return;
        }

        if (_hoveredItem is not null)
        {
            _hoveredItem.IsHovered = false;
        }

        _hoveredItem = found;
        if (_hoveredItem is not null)
        {
            _hoveredItem.IsHovered = true;
        }
    }

    private bool IsOnItemBar(object source) => PlayerBar?.Visibility == Visibility.Visible
        && IsWithin(source as DependencyObject, PlayerBar)
        || GroupBar?.Visibility == Visibility.Visible
        && IsWithin(source as DependencyObject, GroupBar)
        || PdfBar?.Visibility == Visibility.Visible
        && IsWithin(source as DependencyObject, PdfBar);

    private void WatchPlayerBarItem(BoardItemViewModel? item)
    {
        // Resubscribing to the same item would attach a second handler, so the same item is
        // skipped.
        if (ReferenceEquals(item, _playerBarItem))
        {
            return;
        }

        if (_playerBarItem is not null)
        {
            _playerBarItem.PropertyChanged -= OnPlayerBarItemChanged;
        }

        _playerBarItem = item;
        if (_playerBarItem is not null)
        {
            _playerBarItem.PropertyChanged += OnPlayerBarItemChanged;
        }
    }

    private void OnPlayerBarItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only geometry changes move the bar; other property changes are ignored.
        if (e.PropertyName is nameof(BoardItemViewModel.X) or nameof(BoardItemViewModel.Y)
                or nameof(BoardItemViewModel.Width) or nameof(BoardItemViewModel.Height))
        {
            PositionPlayerBar(_playerBarItem);
            // The scrub zone rides the same rect.
            if (ScrubBar.Visibility == Visibility.Visible && _playerBarItem is not null)
            {
                PositionScrubBar(_playerBarItem);
            }
        }
    }

    private TranslateTransform PlayerBarPosition
    {
        get
        {
            if (_playerBarPosition is null)
            {
                _playerBarPosition = new TranslateTransform();
                PlayerBar.RenderTransform = _playerBarPosition;
            }
            return _playerBarPosition;
        }
    }

    private static bool CanBePlayed(BoardItemViewModel? item) =>
        item is { Type: BoardItemType.Video or BoardItemType.Gif } && (item.HasVideo || item.HasMedia);

    // What the bar should serve: a lone playable selection, or - with nothing
    // selected while focusing - the single playable item in focus.
    private BoardItemViewModel? PlayerBarTarget()
    {
        if (SelectedOverlayItems.Count == 0 && App?.ActiveBoard is { IsFocusing: true } focused)
        {
            // Taking two is enough to tell exactly one from more than one, without counting every
            // item in focus.
            var pair = focused.InFocus.Where(CanBePlayed).Take(2).ToList();
            if (pair is [var served])
            {
                return served;
            }
        }
        return SelectedOverlayItems.Count == 1 && CanBePlayed(SelectedOverlayItems[0])
            ? SelectedOverlayItems[0] : null;
    }

    private void UpdatePlayerBar()
    {
        var target = PlayerBarTarget();
        // Tag holds the current target, so reattaching and silencing happen only when the target
        // changes.
        if (!ReferenceEquals(target, PlayerBar.Tag))
        {
            PlayerBar.Tag = target;
            PlayerBar.Attach(ItemsHost, target);
            WatchPlayerBarItem(target);
            // Keep playing only when the new target is the one already audible.
            if (target is null || !ItemsHost.IsAudible(target))
            {
                // A new target keeps its sound only if it is already the one playing; otherwise
                // playback stops.
                ItemsHost.Silence();
            }
        }

        if (target is null)
        {
            PlayerBar.Visibility = Visibility.Collapsed;
            _playerBarTimer?.Stop();
            return;
        }
        PositionPlayerBar(target);
        PlayerBar.Refresh();
        // A 120 ms background timer refreshes the bar while a target exists and stops when there
        // is none.
        _playerBarTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(120) };
        if (!_playerBarTimer.IsEnabled)
        {
            // Removing before adding keeps the tick handler from stacking when the timer restarts.
            _playerBarTimer.Tick -= OnPlayerBarTick;
            _playerBarTimer.Tick += OnPlayerBarTick;
            _playerBarTimer.Start();
        }
    }

    private void OnPlayerBarTick(object? sender, EventArgs e) => PlayerBar.Refresh();

    // Created on first use; a chosen colour is applied after an undo snapshot.
    private TranslateTransform GroupBarPosition
    {
        get
        {
            if (_groupBarPosition is null)
            {
                _groupBarPosition = new TranslateTransform();
                GroupBar.RenderTransform = _groupBarPosition;
                GroupBar.ColourChosen += (item, hex) =>
                {
                    // The snapshot is taken before the colour is set, so undo brings back the
                    // previous colour.
                    App?.PushUndoSnapshot();
                    item.GroupColorHex = hex;
                };
            }
            return _groupBarPosition;
        }
    }

    // Shows the colour choices on the group bar.
    internal void ShowGroupColours()
    {
        _groupColoursVisible = true;
        UpdateGroupBar();
    }

}
