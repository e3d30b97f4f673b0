using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

public partial class BoardCanvas : UserControl
{
    private void UpdateGroupBar()
    {
        // The bar shows only when colours were toggled on and exactly one non-reference-set group
        // is selected; anything else yields null and hides it.
        var target = _groupColoursVisible && SelectedOverlayItems.Count == 1
            && SelectedOverlayItems[0].Type == Models.BoardItemType.Group
            && !SelectedOverlayItems[0].IsReferenceSet
            ? SelectedOverlayItems[0] : null;
        // Attach runs only when the target changes, so repositioning on every pan or zoom does not
        // rebind the bar.
        if (!ReferenceEquals(target, GroupBar.Tag))
        {
            GroupBar.Tag = target;
            GroupBar.Attach(target);
        }
        if (target is null)
        {
            GroupBar.Visibility = Visibility.Collapsed;
            return;
        }
        double width = GroupColourBar.PillWidth, height = GroupColourBar.PillHeight;
        GroupBar.Width = width;
        GroupBar.Height = height;
        // Centres the bar under the group in screen space: world X times Zoom plus OffsetX,
        // shifted by half the width difference.
        double left = target.X * Zoom + OffsetX + (target.Width * Zoom - width) / 2;
        // Keeps an 8 px margin from both edges; Math.Max stops the upper bound falling below 8
        // when the canvas is narrower than the bar, which would make Clamp throw.
        GroupBarPosition.X = Math.Clamp(left, 8, Math.Max(8, ActualWidth - width - 8));
        // Placed 20 px below the group's bottom edge, clamped inside the same 8 px margins so it
        // stays on screen when the group reaches the bottom.
        GroupBarPosition.Y = Math.Clamp((target.Y + target.Height) * Zoom + OffsetY + GroupColourBar.GapBelowCard,
            8, Math.Max(8, ActualHeight - height - 8));
        GroupBar.Visibility = Visibility.Visible;
    }
    private TranslateTransform PdfBarPosition
    {
        get
        {
            // Created lazily and installed as the bar's RenderTransform once, so later position
            // writes move the bar without replacing the transform.
            if (_pdfBarPosition is null)
            {
                _pdfBarPosition = new TranslateTransform();
                PdfBar.RenderTransform = _pdfBarPosition;
            }
            return _pdfBarPosition;
        }
    }

    // Bar beneath a single selected PDF; above it when there is no room below.
    internal void UpdatePdfBar()
    {
        // Only a single selected PDF item that actually has a document gets the bar.
        var target = SelectedOverlayItems.Count == 1 && SelectedOverlayItems[0] is { Type: Models.BoardItemType.Pdf, HasPdf: true }
            ? SelectedOverlayItems[0] : null;
        if (!ReferenceEquals(target, PdfBar.Tag))
        {
            PdfBar.Tag = target;
            PdfBar.Attach(target);
        }
        if (target is null)
        {
            PdfBar.Visibility = Visibility.Collapsed;
            return;
        }
        const double width = PdfPageBar.PillWidth, height = PdfPageBar.PillHeight;
        PdfBar.Width = width;
        PdfBar.Height = height;
        var left = target.X * Zoom + OffsetX;
        var top = target.Y * Zoom + OffsetY;
        var selectionWidth = target.Width * Zoom;
        var selectionHeight = target.Height * Zoom;
        var x = left + (selectionWidth - width) / 2;
        var below = top + selectionHeight + PdfPageBar.Gap;
        // Falls back to above the selection when the bar plus an 8 px margin would pass the bottom
        // of the canvas.
        var y = below + height <= ActualHeight - 8 ? below : top - height - PdfPageBar.Gap;
        PdfBarPosition.X = Math.Clamp(x, 8, Math.Max(8, ActualWidth - width - 8));
        // The vertical clamp still applies after choosing above or below, so a selection taller
        // than the view pins the bar inside the 8 px margins.
        PdfBarPosition.Y = Math.Clamp(y, 8, Math.Max(8, ActualHeight - height - 8));
        PdfBar.Visibility = Visibility.Visible;
    }

    // Player bar inside the bottom edge of a playable item, hidden when the item is too small.
    private void PositionPlayerBar(BoardItemViewModel? item)
    {
        if (item is null)
        {
            PlayerBar.Visibility = Visibility.Collapsed;
            return;
        }
        double left = item.X * Zoom + OffsetX;
        double width = item.Width * Zoom, height = item.Height * Zoom;
        // Leaves 8 px on each side inside the item; below 80 px of room or 44 px of height the bar
        // is hidden instead of squeezed.
        double room = width - 16;
        if (room < 80 || height < 44)
        {
            PlayerBar.Visibility = Visibility.Collapsed;
            return;
        }
        // Width is capped at 92; height is the pill's 48 but never more than the item height minus
        // 12.
        double barWidth = Math.Min(MediaPlayerBar.PillWidth, room);
        double barHeight = Math.Min(MediaPlayerBar.PillHeight, height - 12);
        PlayerBar.Width = barWidth;
        PlayerBar.Height = barHeight;
        double centred = left + (width - barWidth) / 2;
        double minX = left + 8;
        // Math.Max keeps maxX at or above minX so Clamp never receives an inverted range.
        double maxX = Math.Max(minX, left + width - barWidth - 8);
        PlayerBarPosition.X = Math.Clamp(centred, minX, maxX);
        // Sits 6 px above the item's bottom edge, inside the item.
        PlayerBarPosition.Y = (item.Y + item.Height) * Zoom + OffsetY - barHeight - 6;
        PlayerBar.Visibility = Visibility.Visible;
    }

    // Scrub bar centred over a playable item while Ctrl is held.
    private TranslateTransform ScrubBarPosition
    {
        get
        {
            if (_scrubBarPosition is null)
            {
                _scrubBarPosition = new TranslateTransform();
                ScrubBar.RenderTransform = _scrubBarPosition;
            }
            return _scrubBarPosition;
        }
    }

    /// <summary>
    /// Both checks must agree: Keyboard.Modifiers can go stale when the release happens elsewhere,
    /// and GetAsyncKeyState's high bit reports the physical key as down right now.
    /// </summary>
    private static bool IsScrubModifierHeld
        => Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && (GetAsyncKeyState(VkControl) & 0x8000) != 0;

    private bool IsOnScrubBar(object? source) =>
        ScrubBar is not null && ScrubBar.Visibility == Visibility.Visible && IsWithin(source as DependencyObject, ScrubBar);

    private void UpdateScrubBar()
    {
        // Without the scrub modifier held, or with no playable target, the bar is hidden and
        // polling stops.
        var target = IsScrubModifierHeld ? PlayerBarTarget() : null;
        if (target is null)
        {
            ScrubBar.Hide();
            _scrubBarTimer?.Stop();
            return;
        }
        ScrubBar.Attach(ItemsHost, target);
        PositionScrubBar(target);
        ScrubBar.Show();
        // The timer is created once and reused; the 80 ms tick at Background priority keeps the
        // bar's position and readout current while Ctrl is held.
        _scrubBarTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(80) };
        if (!_scrubBarTimer.IsEnabled)
        {
            // Removing before adding leaves exactly one subscription, however many times the timer
            // is restarted.
            _scrubBarTimer.Tick -= OnScrubBarTick;     // ours alone, across detach/attach
            _scrubBarTimer.Tick += OnScrubBarTick;
            _scrubBarTimer.Start();
        }
    }

    // The Ctrl release may never reach the board, so the tick reads the key state itself.
    private void OnScrubBarTick(object? sender, EventArgs e)
    {
        var focused = Window.GetWindow(this);
        // Hides as soon as Ctrl is up, the window loses activation or there is no longer a target.
        if (IsScrubModifierHeld && focused is { IsActive: true } && PlayerBarTarget() is { } target)
        {
            PositionScrubBar(target);
            ScrubBar.Refresh();
            return;
        }
        ScrubBar.Hide();
        _scrubBarTimer?.Stop();
    }

    private void PositionScrubBar(BoardItemViewModel target)
    {
        double left = target.X * Zoom + OffsetX, top = target.Y * Zoom + OffsetY;
        double width = target.Width * Zoom, height = target.Height * Zoom;
        // Hidden when the item leaves less than 160 px after 24 px of margin (12 each side, as the
        // bar is centred) or is under 32 px tall, matching the 160 minimum width below.
        if (width - 24 < 160 || height < 32) { ScrubBar.Hide(); return; }
        // Takes 60% of the item width, at least 160 and at most 420 or the width less the 24 px of
        // margin; the check above guarantees min does not exceed max.
        double barWidth = Math.Clamp(width * 0.6, 160, Math.Min(420, width - 24));
        ScrubBar.Width = barWidth;
        ScrubBar.Height = 28;
        ScrubBarPosition.X = left + (width - barWidth) / 2;
        ScrubBarPosition.Y = top + (height - 28) / 2;
    }
    private void UpdateMarqueeSelection(Point endPoint)
    {
        var board = App?.ActiveBoard;
        if (board is null) return;

        var start = _marqueeStart;
        var marqueeRectScreen = new Rect(
            new Point(Math.Min(start.X, endPoint.X), Math.Min(start.Y, endPoint.Y)),
            new Size(Math.Abs(start.X - endPoint.X), Math.Abs(start.Y - endPoint.Y)));
        // Converts the screen rectangle to world coordinates by undoing the pan offset and
        // dividing by Zoom.
        var marqueeRectWorld = new Rect(
            new Point((marqueeRectScreen.Left - OffsetX) / Zoom, (marqueeRectScreen.Top - OffsetY) / Zoom),
            new Point((marqueeRectScreen.Right - OffsetX) / Zoom, (marqueeRectScreen.Bottom - OffsetY) / Zoom));

        // The index yields candidates; items outside the current focus are skipped.
        var covered = new HashSet<BoardItemViewModel>();
        foreach (var item in _index.Query(new Media.Box(marqueeRectWorld.X, marqueeRectWorld.Y, marqueeRectWorld.Width, marqueeRectWorld.Height)))
        {
            if (board.IsOutOfFocus(item)) continue;
            var itemRect = new Rect(item.X, item.Y, item.Width, item.Height);
            // The index can return loose candidates, so each is re-tested against its exact
            // rectangle.
            if (marqueeRectWorld.IntersectsWith(itemRect))
                covered.Add(item);
        }
        var changed = false;
        // Only cards the marquee itself selects are its to take back: a card already selected
        // before a Shift drag stays selected when the rectangle pulls back.
        foreach (var item in covered)
            if (!item.IsSelected && _marqueeSelected.Add(item)) { item.IsSelected = true; changed = true; }
        changed |= _marqueeSelected.RemoveWhere(item =>
        {
            if (covered.Contains(item)) return false;   // keep, still covered
            item.IsSelected = false;
            return true;
        }) > 0;

        if (changed)
            SyncSelectionOverlay();
    }

    private void BoardCanvas_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Crop and connection gestures take the release first; releases on an item bar (player,
        // group colours, PDF) or the scrub bar are left to those bars.
        if (CropMouseUp(e)) return;
        if (ConnectionMouseUp(e.GetPosition(this))) { e.Handled = true; return; }
        if (IsOnItemBar(e.OriginalSource) || IsOnScrubBar(e.OriginalSource)) return;
        if (_isZoomScrubbing)
        {
            EndZoomScrub();
            e.Handled = true;
        }
        else if (_isPanning)
        {
            _isPanning = false;
            Mouse.OverrideCursor = null;
            ReleaseMouseCapture();
        }
        else if (_isMarqueeSelecting)
        {
            _isMarqueeSelecting = false;
            ReleaseMouseCapture();
            SelectionMarquee.Visibility = Visibility.Collapsed;
            SyncSelectionOverlay();
        }
        else if (_clickDragMovers != null)
        {
            EndItemClickDrag();
        }
    }

    private void BoardCanvas_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Typing in a text box must not trigger board shortcuts.
        if (System.Windows.Input.Keyboard.FocusedElement is TextBox)
            return;

        if (e.Key is Key.LeftShift or Key.RightShift && !e.IsRepeat)
            NoteDragModifiers();

        if (CropKeyDown(e)) return;
        if (PageKeyDown(e)) return;
        // On the home screen the arrows, Enter and the digits choose a recent board, when it shows them.
        if (App is { ActiveBoard: null } && HomeRecent.IsVisible && HomeRecentList.HandleKey(e.Key)) { e.Handled = true; return; }

        if (e.Key == Key.F12)
        {
            ToggleDebugOverlay();
            e.Handled = true;
            return;
        }

        // Ctrl down shows the scrub bar right away; the timer takes over from there, since the
        // release may not arrive here.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl && !e.IsRepeat)
            UpdateScrubBar();

        // Z arms the zoom tool, with Shift too (the precision scrub UpdateZoomScrub reads it).
        if (e.Key == Key.Z && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift)
        {
            _isZoomToolHeld = true;
            if (!_isPanning && _keyboardTransform == KeyboardTransform.None)
                Mouse.OverrideCursor = Cursors.Cross;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.O && !e.IsRepeat && Keyboard.Modifiers == ModifierKeys.None && !IsIsolating)
        {
            _minimapHeld = true;
            UpdateMinimap();
        }

        // During a keyboard transform Enter, X and Y are consumed here, their auto-repeats too, so a
        // held X does not also fall through to delete the selection. Only the first press acts.
        if (_keyboardTransform != KeyboardTransform.None
            && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift)
        {
            // Enter confirms the running transform.
            if (e.Key == Key.Enter)
            {
                if (!e.IsRepeat) EndKeyboardTransform(commit: true);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.X)
            {
                if (!e.IsRepeat) SetKeyboardTransformConstraint(KeyboardTransformConstraint.X);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Y)
            {
                if (!e.IsRepeat) SetKeyboardTransformConstraint(KeyboardTransformConstraint.Y);
                e.Handled = true;
                return;
            }
        }

        // Space with Ctrl is the window's (search), so only Space without Ctrl holds the pan.
        if (e.Key == Key.Space && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // The first press starts a hold with no pan yet; repeats while it is held leave that
            // alone through _isSpaceDown. Framing waits for the release (a tap).
            if (!_isSpaceDown) _spacePanned = false;
            _isSpaceDown = true;
            if (!_isPanning)
                Mouse.OverrideCursor = HandCursors.Open;
        }

        if (ConnectionKeyDown(e)) return;

        if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && App is { HasSelection: true })
        {
            App.DeleteSelectedCommand.Execute(null);
            e.Handled = true;
        }

        if (e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.None && App?.HasSelection == true)
        {
            App.DeleteSelectedCommand.Execute(null);
            e.Handled = true;
        }

        if (e.Key == Key.G && !e.IsRepeat && Keyboard.Modifiers == ModifierKeys.None)
        {
            BeginKeyboardTransform(KeyboardTransform.Move);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.S && !e.IsRepeat && Keyboard.Modifiers == ModifierKeys.None)
        {
            BeginKeyboardTransform(KeyboardTransform.Scale);
            e.Handled = true;
            return;
        }

        // Rotate cannot begin while another transform is running.
        if (e.Key == Key.R && !e.IsRepeat && Keyboard.Modifiers == ModifierKeys.None
            && _keyboardTransform == KeyboardTransform.None)
        {
            BeginKeyboardTransform(KeyboardTransform.Rotate);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F && !e.IsRepeat && Keyboard.Modifiers == ModifierKeys.Shift
            && _keyboardTransform == KeyboardTransform.None && ToggleFocusMode())
            e.Handled = true;

        if (e.Key == Key.N && !e.IsRepeat && Keyboard.Modifiers == ModifierKeys.None && App is { } normalizeApp)
        {
            normalizeApp.NormalizeMediaSizeCommand.Execute(null);
            e.Handled = true;
        }

        if (e.Key == Key.Escape && App is { } escapeApp)
        {
            // Escape undoes the innermost state first: connection, transform, pending placement,
            // focus mode, colours bar, and only then clears the selection.
            if (ConnectionEscape())
                e.Handled = true;
            else if (_keyboardTransform != KeyboardTransform.None)
            {
                EndKeyboardTransform(commit: false);
                e.Handled = true;
            }
            else if (escapeApp.PendingPlacement.HasValue)
            {
                escapeApp.CancelPlacement();
                e.Handled = true;
            }
            else if (ExitFocusMode())
                e.Handled = true;
            else if (_groupColoursVisible)
            {
                _groupColoursVisible = false;
                UpdateGroupBar();
                e.Handled = true;
            }
            else
                escapeApp.ActiveBoard?.ClearSelection();
        }

        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.None && App?.ActiveBoard is { } board)
        {
            // Crop takes precedence; C toggles group colours only when the crop does not begin.
            if (!e.IsRepeat && BeginCrop()) { e.Handled = true; return; }
            // First C on a group opens its colours bar; a second closes it.
            var items = board.Items.Where(i => i.IsSelected).ToList();
            if (items is [{ Type: BoardItemType.Group }])
            {
                _groupColoursVisible = !_groupColoursVisible;
                UpdateGroupBar();
                e.Handled = true;
            }
        }

        // An arrow selects the next card that way; Alt nudges the selection one unit (Shift, ten),
        // and Ctrl lays it out in a row or a column. Held Alt reports the arrow as a system key.
        var arrow = e.Key == Key.System ? e.SystemKey : e.Key;
        if (arrow is Key.Left or Key.Right or Key.Up or Key.Down && App is { ActiveBoard: not null } arrowApp
            && _keyboardTransform == KeyboardTransform.None)
        {
            var way = arrow switch
            {
                Key.Left => new Vector(-1, 0),
                Key.Right => new Vector(1, 0),
                Key.Up => new Vector(0, -1),
                _ => new Vector(0, 1),
            };
            switch (Keyboard.Modifiers)
            {
                case ModifierKeys.None: arrowApp.SelectNext(way); break;
                case ModifierKeys.Alt: arrowApp.NudgeSelected(way); break;
                case ModifierKeys.Alt | ModifierKeys.Shift: arrowApp.NudgeSelected(way * 10); break;
                case ModifierKeys.Control: arrowApp.LineUpSelected(way); break;
                default: return;
            }
            e.Handled = true;
        }
    }

    internal void FocusOnItem(BoardItemViewModel item)
    {
        // Framing the same item again while the view still matches the framed one (zoom within 1%,
        // offsets within 2 px) restores the earlier view instead.
        if (_framed is (var target, var zoom, var ox, var oy) && target == item
            && _viewBeforeFraming is (double z0, double ox0, double oy0)
            && Math.Abs(_targetZoom - zoom) <= zoom * 0.01 && Math.Abs(_targetOffsetX - ox) <= 2 && Math.Abs(_targetOffsetY - oy) <= 2)
        {
            _framed = null;
            _viewBeforeFraming = null;
            AnimateZoomTo(z0, ox0, oy0, NavigationAnimationDuration, NavigationEase);
            return;
        }
        // The view before framing is kept when re-framing the same item, so the toggle returns to
        // the original view and not to a framed one.
        if (!(_framed is (var framedTarget, _, _, _) && framedTarget == item && _viewBeforeFraming is not null))
            _viewBeforeFraming = (_targetZoom, _targetOffsetX, _targetOffsetY);
        FocusOnItems([item]);
        _framed = (item, _targetZoom, _targetOffsetX, _targetOffsetY);
    }

    private void SetItemFocusMode(bool active)
    {
        if (_isItemFocusMode == active) return;
        _isItemFocusMode = active;
        ItemFocusModeChanged?.Invoke(active);
    }

    // Focus mode follows whether a single selected item fills most of the viewport.
    private void UpdateItemFocusModeFromViewport()
    {
        var item = SelectedOverlayItems.Count == 1 ? SelectedOverlayItems[0] : null;
        if (item is null || ActualWidth <= 0 || ActualHeight <= 0)
        {
            SetItemFocusMode(false);
            return;
        }

        // Fills the viewport when either side covers at least 72% of it at the current zoom.
        bool filling = item.Width * Zoom >= ActualWidth * 0.72 || item.Height * Zoom >= ActualHeight * 0.72;
        SetItemFocusMode(filling);
    }

    private void FocusOnItems(List<BoardItemViewModel> items)
    {
        if (items.Count == 0 || ActualWidth <= 0 || ActualHeight <= 0) return;
        SetItemFocusMode(items.Count == 1);
        double minX = items.Min(i => i.X), minY = items.Min(i => i.Y);
        double maxX = items.Max(i => i.X + i.Width), maxY = items.Max(i => i.Y + i.Height);
        // Bounds are at least 1 world unit wide so a zero-size item does not divide by zero.
        double w = Math.Max(1, maxX - minX), h = Math.Max(1, maxY - minY);
        // A single item gets 24 px sides and 48 px top and bottom; several items an even margin.
        double left = 24, right = 24, top = 48, bottom = top;
        if (items.Count > 1) left = top = right = bottom = 90;
        double clearW = ActualWidth - left - right, clearH = ActualHeight - top - bottom;
        // When the fixed margins would leave less than half the view, 25% margins are used on
        // every side, so the clear area is exactly half.
        if (clearW < ActualWidth * 0.5 || clearH < ActualHeight * 0.5)
        {
            left = right = ActualWidth * 0.25; top = bottom = ActualHeight * 0.25;
            clearW = ActualWidth - left - right; clearH = ActualHeight - top - bottom;
        }
        // Example: 800 px clear for a 200-unit-wide item gives zoom 4, then clamped to between
        // 0.25 and MaxZoom.
        double zoom = Math.Clamp(Math.Min(clearW / w, clearH / h), 0.25, MaxZoom);
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        double targetScreenX = left + clearW / 2, targetScreenY = top + clearH / 2;
        // The offset puts the bounds centre at the centre of the clear area: screen = world * zoom
        // + offset.
        AnimateZoomTo(zoom, targetScreenX - cx * zoom, targetScreenY - cy * zoom, NavigationAnimationDuration, NavigationEase);
    }
    private BoardItemViewModel? ToolbarTarget
    {
        get
        {
            var board = App?.ActiveBoard;
            if (board is null) return null;
            var selected = board.Items.Where(i => i.IsSelected).ToList();
            // The toolbar targets only one selected note or text item.
            if (selected is not [var single]) return null;
            return single.Type is BoardItemType.Note or BoardItemType.Text ? single : null;
        }
    }

    /// <summary>The item being formatted.</summary>
    private BoardItemViewModel? FormatTarget => _formatTarget ?? ToolbarTarget;

    public void UpdateTextToolbarPosition()
    {
        if (TextToolbar?.Visibility == Visibility.Visible && ToolbarTarget is { } target)
        {
            PositionTextToolbar(target);
            PositionNoteCardBar();
        }
    }

    private void UpdateTextToolbar()
    {
        if (TextToolbar is null) return;
        var target = ToolbarTarget;
        if (target is null)
        {
            _formatTarget = null;
            TextToolbar.Visibility = Visibility.Collapsed;
            NoteCardBar.Visibility = Visibility.Collapsed;
            return;
        }
        _formatTarget = target;
        FontSizeText.Text = ((int)Math.Round(target.FontSize)).ToString();
        BoldButton.Tag = target.IsBold ? "on" : null;
        ItalicButton.Tag = target.IsItalic ? "on" : null;
        UnderlineButton.Tag = target.IsUnderline ? "on" : null;
        AlignLeftButton.Tag = target.TextAlign == "Left" ? "on" : null;
        AlignCenterButton.Tag = target.TextAlign == "Center" ? "on" : null;
        AlignRightButton.Tag = target.TextAlign == "Right" ? "on" : null;
        TextColorChip.Background = Media.TextLayout.InkFor(target.TextColorHex)
            ?? (Brush)FindResource(target.Type == Models.BoardItemType.Text ? "TextPrimaryBrush" : "NoteTextBrush");
        bool isNote = target.Type == Models.BoardItemType.Note;
        // The note colour button stays hidden; notes get their colour from the separate card bar.
        NoteColorButton.Visibility = NoteColorSeparator.Visibility = Visibility.Collapsed;
        NoteCardBar.Visibility = isNote ? Visibility.Visible : Visibility.Collapsed;
        if (isNote)
            NoteCardColorChip.Background = NoteTintBrush(target.NoteColorHex);
        TextToolbar.Visibility = Visibility.Visible;
        PositionTextToolbar(target);
        PositionNoteCardBar();
    }
}
