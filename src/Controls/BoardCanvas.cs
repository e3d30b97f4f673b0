using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

/// <summary>
/// Hosts the board canvas: pointer input, hit-testing, keyboard
/// transforms and viewport animations.
/// </summary>
public partial class BoardCanvas : UserControl
{
    private void GroupResizeThumb_DragCompleted(object? sender, DragCompletedEventArgs e)
    {
        if (_groupResizeHooked)
        {
            // Unhooked first so the final apply below runs once and does not repeat on the next
            // frame.
            CompositionTarget.Rendering -= ApplyPendingGroupResize;
            _groupResizeHooked = false;
            // Flushes any size still waiting for the next frame before the resize state is
            // cleared.
            ApplyPendingGroupResize(null, EventArgs.Empty);
        }
        _isGroupResizing = false;
        _groupResizeFollow = null;
        _groupResizeStarts.Clear();
        _groupResizeFontSizes.Clear();
        UpdateGroupOverlay();
    }

    // --- Wheel animation timing ---
    private TimeSpan WheelAnimationDuration =>
        App?.Settings.ZoomSpeed switch
        {
            "Slow" => TimeSpan.FromMilliseconds(90),
            "Fast" => TimeSpan.FromMilliseconds(25),
            _ => TimeSpan.FromMilliseconds(45),
        };

    private void SyncAnimationTargets()
    {
        _targetZoom = Zoom;
        _targetOffsetX = OffsetX;
        _targetOffsetY = OffsetY;
    }

    private void AnimateOffsetsTo(double targetX, double targetY) =>
        AnimateOffsetsTo(targetX, targetY, WheelAnimationDuration, new CubicEase { EasingMode = EasingMode.EaseOut });

    /// <summary>
    /// When animations are off the duration becomes zero, so the same animation calls apply the
    /// value at once.
    /// </summary>
    private TimeSpan EffectiveDuration(TimeSpan duration) =>
        App?.AnimationsEnabled == false ? TimeSpan.Zero : duration;

    private void AnimateOffsetsTo(double targetX, double targetY, TimeSpan duration, IEasingFunction ease)
    {
        _targetOffsetX = targetX;
        _targetOffsetY = targetY;
        duration = EffectiveDuration(duration);
        BeginAnimation(OffsetXProperty,
            new DoubleAnimation(targetX, duration) { EasingFunction = ease });
        BeginAnimation(OffsetYProperty,
            new DoubleAnimation(targetY, duration) { EasingFunction = ease });
    }

    private void AnimateZoomTo(double targetZoom, double targetX, double targetY,
        TimeSpan duration, IEasingFunction ease)
    {
        _targetZoom = targetZoom;
        _targetOffsetX = targetX;
        _targetOffsetY = targetY;
        duration = EffectiveDuration(duration);
        BeginAnimation(ZoomProperty,
            new DoubleAnimation(targetZoom, duration) { EasingFunction = ease });
        BeginAnimation(OffsetXProperty,
            new DoubleAnimation(targetX, duration) { EasingFunction = ease });
        BeginAnimation(OffsetYProperty,
            new DoubleAnimation(targetY, duration) { EasingFunction = ease });
    }

    // --- Wheel zoom with sustained-roll acceleration ---
    private async void BoardCanvas_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (IsWithin(e.OriginalSource as DependencyObject, TextToolbar)
            || IsWithin(e.OriginalSource as DependencyObject, NoteCardBar)) return;

        if (_keyboardTransform == KeyboardTransform.Rotate)
        {
            // Wheel down turns one quarter clockwise and wheel up one quarter back, while a rotate
            // is active.
            TurnKeyboardTransform(e.Delta < 0 ? 1 : -1);
            e.Handled = true;
            return;
        }

        if (PageWheel(e)) return;

        // Ctrl over a PDF item flips a page.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            var p = e.GetPosition(RootGrid);
            var item = HitTestItem(ScreenToWorld(p));
            if (item != null && item.Type == BoardItemType.Pdf && item.HasPdf)
            {
                // The event is marked handled only after the page load awaits, so other handlers
                // may already have seen it.
                await item.LoadPdfPageAsync(item.PdfPageIndex + (e.Delta < 0 ? 1 : -1), 1024);
                e.Handled = true;
                return;
            }
        }

        ItemsHost.NoteInteraction();

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // The pan adds onto the pending target rather than the live offset, so quick wheel
            // notches accumulate instead of restarting from a mid-animation position.
            AnimateOffsetsTo(_targetOffsetX + e.Delta, _targetOffsetY);
        }
        else
        {
            // The time since the previous notch feeds the acceleration, so a sustained roll zooms
            // faster than spaced notches; one notch is a delta of 120.
            var now = DateTime.UtcNow;
            double factor = Media.WheelZoom.FactorFor(e.Delta / 120.0,
                now - _lastWheelNotch, Media.WheelZoom.AccelerationWeight(App?.Settings.ZoomSpeed));
            // Stored after the factor is computed so that the gap measured is always to the
            // previous notch.
            _lastWheelNotch = now;

            var mousePos = e.GetPosition(RootGrid);
            double newZoom = Math.Clamp(Zoom * factor, MinZoom, MaxZoom);
            // World point under the cursor is taken at the old zoom before Zoom changes; offsets
            // are then solved so that point stays under the cursor. Example: mouse at 400, OffsetX
            // 100, Zoom 2 gives world 150; at zoom 3 the new OffsetX is 400 - 450 = -50.
            double worldAtMouseX = (mousePos.X - OffsetX) / Zoom;
            double worldAtMouseY = (mousePos.Y - OffsetY) / Zoom;
            // Running offset or zoom animations would otherwise keep overriding the values set
            // directly below.
            StopViewAnimations();
            Zoom = newZoom;
            OffsetX = mousePos.X - (worldAtMouseX * newZoom);
            OffsetY = mousePos.Y - (worldAtMouseY * newZoom);
            // Later animated pans start from the targets, so they must match the values just set
            // by hand.
            SyncAnimationTargets();
        }
        e.Handled = true;
    }

    /// <summary>True when node equals ancestor or lives anywhere beneath it.</summary>
    private static bool IsWithin(DependencyObject? node, DependencyObject ancestor)
    {
        while (node != null)
        {
            if (ReferenceEquals(node, ancestor)) return true;
            node = ParentOf(node);
        }
        return false;
    }

    private bool IsOnGroupResizeHandle(DependencyObject? source) =>
        IsWithin(source, GroupHandleNw) || IsWithin(source, GroupHandleNe)
        || IsWithin(source, GroupHandleSw) || IsWithin(source, GroupHandleSe);

    private void BoardCanvas_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // While a keyboard transform runs, a left press keeps it and a right press cancels it;
        // every other press is ignored.
        if (_keyboardTransform != KeyboardTransform.None)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                EndKeyboardTransform(commit: true);
                e.Handled = true;
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                EndKeyboardTransform(commit: false);
                e.Handled = true;
            }
            return;
        }
        if (CropMouseDown(e)) return;

        // Presses on the formatting toolbar or the note card bar belong to them.
        if (TextToolbar != null && IsWithin(e.OriginalSource as DependencyObject, TextToolbar)) return;
        if (NoteCardBar != null && IsWithin(e.OriginalSource as DependencyObject, NoteCardBar)) return;
        // So do presses on the colour swatches: the popup's content routes its presses up through
        // the popup to this canvas, over whatever card lies beneath.
        if (IsWithin(e.OriginalSource as DependencyObject, ColorSwatchGrid)) return;

        // Recent documents on Home handle their own clicks.
        if (IsWithin(e.OriginalSource as DependencyObject, HomeRecent)) return;

        // Item bars (player, group colours, PDF) and the scrub bar handle their own presses:
        // nothing beneath is deselected or dragged.
        if (IsOnItemBar(e.OriginalSource) || IsOnScrubBar(e.OriginalSource)) return;

        // The group box's own handles: a press on a handle belongs to the
        // resize, not to marquee selection.
        if (IsOnGroupResizeHandle(e.OriginalSource as DependencyObject)) return;

        // Focus moves to the board so keyboard shortcuts reach it after the press. An item control
        // takes focus for its own presses: taking it here would close an open editor under the
        // click meant to place its caret.
        if (FindAncestor<BoardItemControl>(e.OriginalSource as DependencyObject ?? this) is null)
            Focus();

        // Held zoom tool: a left press starts a zoom scrub about the press point.
        if (_isZoomToolHeld && e.ChangedButton == MouseButton.Left)
        {
            StartZoomScrub(e.GetPosition(this));
            e.Handled = true;
            return;
        }

        // Paste placement mode: the next left press is where
        // the pending media lands — before panning, picking or marquee.
        if (e.ChangedButton == MouseButton.Left && App is { } app
            && app.PendingPlacement.HasValue)
        {
            app.PlacePendingAt(ScreenToWorld(e.GetPosition(this)));
            e.Handled = true;
            return;
        }

        // Middle drag, or Space + left drag, pans the board.
        if (e.ChangedButton == MouseButton.Middle
            || (e.ChangedButton == MouseButton.Left && _isSpaceDown))
        {
            StartPan(e.GetPosition(this));
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Left)
        {
            // Connection handling goes first.
            if (ConnectionMouseDown(e.GetPosition(this))) { e.Handled = true; return; }

            // A single press outside a tagged thumb may select a wire.
            if (e.ClickCount == 1
                && (FindAncestor<Thumb>(e.OriginalSource as DependencyObject ?? this) is not { Tag: not null }))
            {
                // A card drawn over the spot wins over the wire beneath it.
                var wirePoint = ScreenToWorld(e.GetPosition(this));
                // Any card covering the point blocks the wire test, even a card drawn under the
                // wire.
                if (!CardCovers(wirePoint)
                    && SelectWire(wirePoint, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                                          || Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
                {
                    e.Handled = true;
                    return;
                }
            }

            // Presses inside an item control are left to the item itself.
            if (FindAncestor<BoardItemControl>(
                    e.OriginalSource as DependencyObject ?? this) is not null)
            { ClearSelectedWires(); return; }  // The item's own handling runs.

            var worldPos = ScreenToWorld(e.GetPosition(this));
            var item = HitTestItem(worldPos);

            if (item != null)
            {
                ClearSelectedWires();
                // A press on a Vinted listing's status area checks the listing.
                if (e.ClickCount == 1 && item.Type == BoardItemType.Link
                    && App is { } link && Services.VintedLink.IsListing(item)
                    && Media.VintedCard.IsHit(item.Width, item.Height,
                        new Point(worldPos.X - item.X, worldPos.Y - item.Y), Zoom))
                {
                    e.Handled = true;
                    link.CheckVintedAsync(item, false);
                    return;
                }

                // Double-click.
                if (e.ClickCount >= 2)
                {
                    // Link cards/chips: double-click opens the destination.
                    if (item.Type == BoardItemType.Link)
                    {
                        OpenLink(item);
                        e.Handled = true;
                        return;
                    }

                    var titleBand = Media.GroupTitle.BoardRect(item, Zoom);
                    var onTitle = titleBand.Contains(worldPos);
                    bool textCarrier = item.Type is BoardItemType.Note or BoardItemType.Text;

                    // Text carriers, and the group title band, take a
                    // double-click as a request to edit.
                    if (textCarrier || onTitle)
                    {
                        SelectItem(item, additive: false);
                        // The item is asked to take focus for editing rather than the view zooming
                        // to it.
                        item.RequestFocus = true;
                        e.Handled = true;
                        return;
                    }

                    SelectItem(item, additive: false);
                    FocusOnItem(item);
                    e.Handled = true;
                    return;
                }

                BeginItemClickDrag(item);
                e.Handled = true;
                return;
            }

            // In item focus mode empty canvas is inert.
            if (_isItemFocusMode) { e.Handled = true; return; }

            ClearSelectedWires();

            // Start marquee selection — a plain press clears first;
            // Shift keeps the selection and grows it.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                App?.ActiveBoard?.ClearSelection();
            StartMarquee(e.GetPosition(this));
        }
    }

    /// <summary>Opens a link item's destination. Double-click only —
    /// single click selects for dragging.</summary>
    private static void OpenLink(BoardItemViewModel item)
    {
        var url = item.LinkUrl;
        if (!string.IsNullOrEmpty(url))
            Services.SafeLinks.TryOpen(url);
    }

    private BoardItemViewModel? HitTestItem(Point worldPoint)
    {
        if (App?.ActiveBoard is not { } board)
            return null;

        // Hit-testing runs in world coordinates: inflation = 6 screen-pixels
        // of grab slop at the current zoom.
        double inflation = HitTolerance / Math.Max(Zoom, 1e-4);
        BoardItemViewModel? best = null;
        foreach (var item in board.Items)
        {
            // Items out of view are never hit, even under the pointer.
            if (!item.IsInView) continue;
            var rect = new Rect(item.X, item.Y, item.Width, item.Height);
            rect.Inflate(inflation, inflation);
            // A group title band outside the frame also counts as a hit.
            if (!rect.Contains(worldPoint)
                && !Media.GroupTitle.BoardRect(item, Zoom).Contains(worldPoint))
                continue;
            // The highest ZIndex wins; on a tie the earlier item in the list stays.
            if (best == null || item.ZIndex > best.ZIndex)
                best = item;
        }
        return best;
    }

    /// <summary>Hit-tests the item under a screen point.</summary>
    internal BoardItemViewModel? HitTestAt(Point screenPoint) =>
        HitTestItem(ScreenToWorld(screenPoint));

    /// <summary>
    /// When set, supplies the pointer position in place of the mouse.
    /// </summary>
    internal Func<Point>? PointerOverride { get; set; }

    /// <summary>The live pointer: the override when set, the mouse otherwise.</summary>
    internal Point Pointer() => PointerOverride?.Invoke() ?? Mouse.GetPosition(this);

    /// <summary>Selects the item and starts a click-drag of it together
    /// with everything that moves with it.</summary>
    private void BeginItemClickDrag(BoardItemViewModel viewModel)
    {
        var toggle = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        SelectItem(viewModel, toggle);
        Focus();                       // Shortcuts live on the board.

        // A media lock still lets the click select, but no drag starts.
        if (App?.MediaLocked == true) return;

        // A layout animation still running is finished first so the positions snapshotted below
        // are final.
        App?.FinishLayoutAnimation();
        _clickDragUndoPoint = App?.ActiveBoard!.CaptureUndoPoint();
        var items = App?.ActiveBoard is { } moveBoard
            ? moveBoard.MovingWith(viewModel)
            : new List<BoardItemViewModel> { viewModel };
        _clickDragOriginPoint = Pointer();
        _clickDragCurrentPoint = _clickDragOriginPoint;
        // Positions are snapshotted at press time.
        _clickDragMovers = items.Select(i => (i, i.X, i.Y)).ToList();
        _clickDragCorner = AppViewModel.CornerOf(_clickDragMovers);
        _clickDragFollow = App?.ActiveBoard is { } followBoard
            ? GroupFollow.Begin(followBoard, items)
            : null;
        _clickDragRaised = false;
        _clickDragAxis = new AxisLock();
        // The board captures the mouse so the drag keeps getting moves when the pointer leaves the
        // item.
        CaptureMouse();
    }

    internal event Action? DragModifiersChanged;

    private void BeginKeyboardTransform(KeyboardTransform transform)
    {
        // A transform already running is committed before a new one starts.
        if (_keyboardTransform != KeyboardTransform.None) EndKeyboardTransform(commit: true);
        if (App?.ActiveBoard is not { } board || App.MediaLocked
            || !board.HasSelection) return;

        App.FinishLayoutAnimation();
        var transformed = board.Items.Where(item => item.IsSelected).ToList();
        // A selected group box carries its members along with it.
        var movers = new List<BoardItemViewModel>(transformed);
        foreach (var group in transformed.Where(item => item.Type == BoardItemType.Group))
            movers.AddRange(board.MembersOf(group));
        // A member can also be selected itself, so duplicates are removed to avoid moving it
        // twice.
        movers = [.. movers.Distinct()];
        if (transform == KeyboardTransform.Rotate)
            movers = movers.Where(item => item.CanRotate).ToList();
        if (movers.Count == 0) return;

        double left = movers.Min(item => item.X), top = movers.Min(item => item.Y);
        double right = movers.Max(item => item.X + item.Width);
        double bottom = movers.Max(item => item.Y + item.Height);
        _keyboardTransformCenter = new Point((left + right) / 2, (top + bottom) / 2);
        _keyboardTransformStarts = movers.ToDictionary(item => item,
            item => new Rect(item.X, item.Y, item.Width, item.Height));
        _keyboardTransformFollow = GroupFollow.Begin(board, movers);
        _keyboardTransformFontSizes = movers.Where(Media.TextFit.Applies)
            .ToDictionary(item => item, Media.TextLayout.FontSizeOf);
        _keyboardTransformOrigin = Pointer();
        _keyboardTransformPointerOffset = default;
        var centerScreen = new Point(_keyboardTransformCenter.X * Zoom + OffsetX,
                                     _keyboardTransformCenter.Y * Zoom + OffsetY);
        const double minDistance = 64;
        var distance = centerScreen - _keyboardTransformOrigin;
        // A floor of 64 pixels keeps a pointer that starts near the center from giving a tiny base
        // distance and so a jumpy scale.
        _keyboardTransformStartDistance = Math.Max(minDistance, distance.Length);
        _keyboardTransform = transform;
        _keyboardTransformConstraint = KeyboardTransformConstraint.None;
        _keyboardTransformRotations = movers.ToDictionary(item => item, item => item.Rotation);
        _keyboardTransformTurns = 0;
        // The undo point is captured before any item moves, so a cancel or undo returns to the
        // start.
        _keyboardUndoPoint = board.CaptureUndoPoint();
        _keyboardStartedClean = !board.IsDirty;
        Mouse.OverrideCursor = transform switch
        {
            KeyboardTransform.Move => Cursors.SizeAll,
            KeyboardTransform.Rotate => Cursors.Hand,
            _ => Cursors.SizeNWSE,
        };
        CaptureMouse();
        if (transform == KeyboardTransform.Rotate) UpdateRotateHud();
    }

    private void TurnKeyboardTransform(int quarterTurns)
    {
        if (_keyboardTransform != KeyboardTransform.Rotate || _keyboardTransformStarts == null
            || App?.MediaLocked == true) return;
        foreach (var item in _keyboardTransformStarts.Keys)
            item.RotateBy(quarterTurns);
        // C# remainder keeps the sign, so a negative result is shifted into 0..3. Example: 0
        // turned by -1 gives -1, then 3, shown as 270°.
        _keyboardTransformTurns = (_keyboardTransformTurns + quarterTurns) % 4;
        if (_keyboardTransformTurns < 0) _keyboardTransformTurns += 4;
        _keyboardTransformFollow?.Update();
        UpdateGroupOverlay();
        UpdateTextToolbarPosition();
        UpdateRotateHud();
    }

    private void UpdateRotateHud()
    {
        if (_keyboardTransform != KeyboardTransform.Rotate || _keyboardTransformStarts == null
            || _keyboardTransformStarts.Count == 0)
        {
            TransformHud.Visibility = Visibility.Collapsed;
            return;
        }
        TransformHudTitle.Text = $"Rotate · {_keyboardTransformTurns * 90}°";
        TransformHudHint.Text = "Wheel to turn · Click or Enter to keep · Esc cancel";
        TransformHud.Visibility = Visibility.Visible;
        // The layout pass gives the HUD a real size before it is clamped against the board edges.
        TransformHud.UpdateLayout();
        double x = _keyboardTransformStarts.Keys.Min(item => item.X) * Zoom + OffsetX;
        double y = _keyboardTransformStarts.Keys.Max(item =>
                            item.Y + item.Height) * Zoom + OffsetY + SelectionBoxClearance;
        // Keeps a 12 pixel margin; the Max stops the upper bound falling under 12 when the board
        // is narrower than the HUD.
        x = Math.Clamp(x, 12, Math.Max(12, ActualWidth - TransformHud.ActualWidth - 12));
        y = Math.Clamp(y, 12, Math.Max(12, ActualHeight - TransformHud.ActualHeight - 12));
        TransformHud.Margin = new Thickness(x, y, 0, 0);
    }
}
