using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

/// <summary>
/// Wire painting, crop edit mode and focus mode.
/// 
/// Wires are drawn in world units, with line widths clamped so thin lines stay legible
/// on screen.
/// 
/// Crop edit mode: while it is open, the photo shows its whole picture behind
/// <see cref="BoardItemViewModel.SetPhotoOverlay"/> and the item's frame and crop are
/// left untouched; a drag marks the area to keep. Releasing the drag commits the new
/// frame and crop through <see cref="ApplyCrop"/> with one undo snapshot and closes the
/// mode.
/// 
/// Focus mode shows only the selected items and zooms the view onto them.
/// </summary>
public partial class BoardCanvas
{
    // ---- Wires ------------------------------------------------------------------

    /// <summary>
    /// Draws one committed wire into its visual: the line in the wire's ink at 65%
    /// opacity, its arrowhead when the wire has one, and a wider accent pass over the
    /// line when the wire is selected.
    /// </summary>
    private void DrawWire(DrawingVisual visual, WireLook look)
    {
        double zoom = WireZoom;
        // The width is the larger of 0.4 screen pixels at the view zoom and 1.5 at the wire zoom,
        // so wires never thin below a legible line.
        double width = Math.Max(0.4 / Zoom, 1.5 / zoom);
        var line = Corkboard.Media.ConnectionRoute.Path(look.Points, look.Style);
        // The ink's own alpha is scaled to 65%; an ink at 200 alpha is drawn at 130.
        var ink = new SolidColorBrush(Color.FromArgb((byte)(look.Ink.A * 0.65), look.Ink.R, look.Ink.G, look.Ink.B));
        ink.Freeze();

        var pen = WirePen(ink, width);
        using var context = visual.RenderOpen();
        context.DrawGeometry(null, pen, line);
        // The arrowhead sits at the wire's end point, Item4, facing along the wire's arrival
        // normal.
        if (look.Arrow is { } normal)
        {
            var arrow = new StreamGeometry();
            using (var sink = arrow.Open())
                AddArrow(sink, look.Points.Item4, normal);
            arrow.Freeze();
            context.DrawGeometry(null, pen, arrow);
        }
        if (look.Chosen)
            context.DrawGeometry(null, WirePen(WireAccent, Math.Max(0.6 / Zoom, 2.5 / zoom)), line);
    }

    /// <summary>
    /// Paints, in world space, the wire work in progress: the wires the cutting stroke
    /// has already reached, in red, then the wire being drawn — from its source to the
    /// hovered item or the pointer, or, while a wire's source end is dragged, from the
    /// pointer to the end it keeps — and an accent arrowhead where it would land on a
    /// free port. Line widths are clamped against <see cref="WireZoom"/> like the
    /// committed wires.
    /// </summary>
    private void PaintWirePreview(DrawingContext context)
    {
        // Severed wires first, so a wire being drawn lands on top of one it would be
        // reconnected over.
        if (_cut is { Hits.Count: > 0 } cut)
        {
            var red = new SolidColorBrush(Color.FromRgb(229, 72, 77));
            red.Freeze();
            var cutPen = WirePen(red, 3 / Zoom);
            foreach (int hit in cut.Hits)
                context.DrawGeometry(null, cutPen, cut.Wires[hit].Path);
        }

        // Without a board, a connecting source or a source still on the board, only the cut wires
        // are painted.
        if (WireBoard is not { } board || _connectingSourceId is not { } connectingSourceId
            || board.ItemById(connectingSourceId) is not { } source)
            return;

        var style = WireStyle;
        double zoom = WireZoom;
        var occupied = _wirePorts;
        var hoveredTarget = _connectingTargetId is { } id ? board.ItemById(id) : null;
        // No target item: the wire ends at the pointer, taken as a zero-sized frame.
        var cursor = new Rect(_connectingPoint, new Size(0, 0));
        BoardItemViewModel? previewTarget = hoveredTarget;
        var previewSide = _connectingTargetSide;

        // A wire whose source end is dragged runs from the pointer to the target it keeps.
        (System.Windows.Point, System.Windows.Point, System.Windows.Point, System.Windows.Point) points;
        if (_draggedWire is { IsSource: true } && _draggedOriginal is { } original
            && board.ItemById(original.TargetId) is { } held)
        {
            points = Corkboard.Media.ConnectionRoute.Points(hoveredTarget is null ? cursor : Frame(hoveredTarget), Frame(held));
            previewTarget = held;
            // The arrowhead side is the side of the kept item nearest to the route's end point.
            previewSide = Corkboard.Media.ConnectionRoute.Nearest(points.Item4, Frame(held));
        }
        else
            points = Corkboard.Media.ConnectionRoute.Points(Frame(source),
                hoveredTarget is null ? cursor : Frame(hoveredTarget));

        // The line is grey over a rejected target, accent over a valid one, and the primary text
        // colour while over nothing.
        var linePen = WirePen(_rejectedTargetId is not null ? WireBrush("TextSecondaryBrush", 1)
            : hoveredTarget is not null ? WireAccent : WireBrush("TextPrimaryBrush", 1),
            Math.Max(0.5 / Zoom, 2 / zoom));
        context.DrawGeometry(null, linePen, Corkboard.Media.ConnectionRoute.Path(points, style));

        // The arrowhead only where the port the wire would land on is still free.
        if (previewTarget is not null
            && !occupied.Contains((previewTarget.Id, previewSide)))
        {
            var arrow = new StreamGeometry();
            using (var sink = arrow.Open())
                AddArrow(sink, points.Item4, ArrivalOf(points, previewSide, style));
            arrow.Freeze();
            var pen = WirePen(WireAccent, Math.Max(0.5 / Zoom, 1.5 / zoom));
            context.DrawGeometry(null, pen, arrow);
        }
    }

    /// <summary>
    /// Paints the pointer feedback over the wires: the cutting stroke's trail, dashed
    /// red; the grip under the pointer — the port a wire being drawn would land on, else
    /// the hovered port or wire end — faded by <see cref="WireDecorationOpacity"/>; and,
    /// while a wire is drawn, a soft accent outline around the item it would connect to.
    /// </summary>
    private void PaintWireFeedback(DrawingContext context)
    {
        var board = WireBoard;
        if (board is null)
            return;

        // A trail needs two points to make a line.
        if (_cut is { Trail.Count: > 1 } cut)
        {
            var red = new SolidColorBrush(Color.FromRgb(229, 72, 77));
            red.Freeze();
            // The dash length is in screen pixels divided by zoom, so the dashes keep their length
            // on screen at any zoom.
            var trailPen = new Pen(red, 1.5 / Zoom) { DashStyle = new DashStyle([8.0 / 3.0, 8.0 / 3.0], 0) };
            trailPen.Freeze();
            var trailFigure = new StreamGeometry();
            using (var geometry = trailFigure.Open())
            {
                geometry.BeginFigure(cut.Trail[0], isFilled: false, isClosed: false);
                for (int i = 1; i < cut.Trail.Count; i++)
                    geometry.LineTo(cut.Trail[i], true, false);
            }
            trailFigure.Freeze();
            context.DrawGeometry(null, trailPen, trailFigure);
        }

        bool dragging = _connectingSourceId is not null;
        string? itemId = dragging ? _connectingTargetId : _portItemId;
        var side = dragging ? _connectingTargetSide : _portSide;
        // While a wire is drawn, the grip is put on the target's side nearest the route's end, the
        // same side its arrowhead would land on.
        if (dragging && itemId is not null
            && board.ItemById(_connectingSourceId!) is { } source
            && board.ItemById(itemId) is { } target)
            side = Corkboard.Media.ConnectionRoute.Nearest(
                Corkboard.Media.ConnectionRoute.Points(Frame(source), Frame(target)).Item4, Frame(target));

        var targetItem = itemId is null ? null : board.ItemById(itemId);
        System.Windows.Point? gripCenter = null;
        double gripSize = 0;
        if (targetItem is not null)
        {
            var port = PortRect(targetItem, side);
            gripCenter = new System.Windows.Point(port.X + port.Width / 2, port.Y + port.Height / 2);
            gripSize = port.Width;
        }
        else if (!dragging && _hoveredWireEnd is { } hoveredWireEnd && GripPoint(hoveredWireEnd, 18) is { } knob)
        {
            gripCenter = knob;
            gripSize = 8 / WireZoom;
        }

        // Hover grips show only while connection hover is available; grips during a wire drag
        // always show.
        if (gripCenter is null || (!dragging && !ConnectionHoverAvailable))
            return;

        context.PushOpacity(WireDecorationOpacity);
        var accent = dragging ? WireAccent : WireBrush("TextPrimaryBrush", 0.7);
        var center = gripCenter.Value;
        // A hovered wire end shows as a ring filled with the page background.
        var fill = !dragging && _hoveredWireEnd is not null
            ? WireBrush("PageBgBrush", 1) : accent;
        context.DrawEllipse(fill, WirePen(accent, 1.2 / WireZoom), center, gripSize / 2, gripSize / 2);
        context.Pop();

        // The item the wire would connect to gets a soft accent outline around its
        // whole frame.
        if (dragging && targetItem is not null)
        {
            var frame = Frame(targetItem);
            double inset = 4 / Zoom;
            frame.Inflate(inset, inset);
            // Groups keep square corners even when rounded corners are on; other cards get a 10 px
            // corner radius on screen.
            double smooth = (App?.RoundedCorners ?? false) && targetItem.Type != BoardItemType.Group
                ? 10 / Zoom : 0;
            context.DrawRoundedRectangle(null, WirePen(WireAccentSoft, 1.5 / Zoom), frame, smooth, smooth);
        }
    }

    // ---- Presenting ---------------------------------------------------------

    /// <summary>Whether crop edit mode is open.</summary>
    internal bool IsCropping => _cropItem is not null;

    /// <summary>
    /// Whether <paramref name="item"/> can be cropped: a photo with media and no
    /// rotation.
    /// </summary>
    private static bool CanCrop(BoardItemViewModel? item)
        => item is not null
            && item.Type == BoardItemType.Photo
            && item.HasMedia
            && item.Rotation == 0;

    /// <summary>
    /// The item the tool would crop: the one selected item, if it can be cropped.
    /// <c>null</c> when the media is locked, there is no active board, or the selection
    /// is not exactly one croppable item.
    /// </summary>
    private BoardItemViewModel? CropCandidate()
    {
        if (App is not { MediaLocked: false } app || app.ActiveBoard is not { } board)
            return null;
        // Take(2) is enough to tell exactly one selected item from several without going through
        // the whole selection.
        var selected = board.Items.Where(item => item.IsSelected).Take(2).ToList();
        // The list pattern matches only a single-element list, so a selection of zero or two or
        // more gives null.
        return selected is [{ } only] && CanCrop(only) ? only : null;
    }

    /// <summary>
    /// Opens crop edit mode on the one selected photo.
    /// </summary>
    /// <returns><see langword="true"/> if the tool opened.</returns>
    internal bool BeginCrop()
        => CropCandidate() is { } item && BeginCrop(item);

    /// <summary>
    /// Opens crop edit mode on <paramref name="item"/>: selects it if it is not, shows
    /// its whole picture behind the photo overlay and takes the crop keys. The item's
    /// frame, crop and the undo history are not touched until a crop is committed.
    /// </summary>
    /// <param name="item">Must be an un-rotated photo on the active board.</param>
    internal bool BeginCrop(BoardItemViewModel item)
    {
        // The checks are repeated here because this overload is also called directly with an item.
        if (!CanCrop(item) || App is not { MediaLocked: false })
            return false;

        // A keyboard transform still running is ended before the tool takes the keys.
        if (_keyboardTransform != KeyboardTransform.None)
            EndKeyboardTransform(false);
        // Any crop already open is closed first so its overlay and mouse capture do not carry over
        // to the new item.
        EndCrop();

        if (!item.IsSelected)
            SelectItem(item, false);

        _cropItem = item;
        // The kept area starts as the item's current frame, and the picture is the whole image
        // that frame was cut from.
        _cropKept = new Rect(item.X, item.Y, item.Width, item.Height);
        // FullFrame scales the frame back out by the current crop to the whole picture in world
        // units; with no crop it is the frame itself.
        _cropPicture = ImageCrop.FullFrame(_cropKept, item.Crop);
        // The photo shows its whole picture while the tool is open; its committed frame
        // and crop stay as they are.
        item.SetPhotoOverlay(_cropPicture);
        // The native size is read once when the mode opens and serves only the readout; null hides
        // the size from the title.
        _cropPixels = NativePixelSize(item);
        _cropDragFrom = null;
        _cropSelection = _cropKept;

        CropLayer.Show(item, _cropPicture, _cropKept, Zoom);
        // Visibility is recomputed because the overlay makes the photo show its whole picture,
        // which may reach past its frame.
        RecomputeVisible(_trackedBoard);
        SelectionChrome.Visibility = Visibility.Hidden;
        // The corner marks are hidden while the tool is open.
        ItemsHost.SetCornerMarks(false);
        Mouse.OverrideCursor = Cursors.Cross;
        Focus();
        UpdateCropHud();
        return true;
    }

    /// <summary>
    /// Closes crop edit mode, restoring the photo's committed view, the selection chrome
    /// and the cursor. Safe to call when the mode is not open.
    /// </summary>
    internal void EndCrop()
    {
        if (_cropItem is not { } item)
            return;
        item.SetPhotoOverlay(null);
        _cropItem = null;
        _cropDragFrom = null;
        CropLayer.Hide();
        SelectionChrome.Visibility = Visibility.Visible;
        ItemsHost.SetCornerMarks(true);
        // The size readout goes with the tool.
        TransformHud.Visibility = Visibility.Collapsed;
        if (IsMouseCaptured)
            ReleaseMouseCapture();
        // The cursor is left alone during a pan, which holds its own override.
        if (!_isPanning)
            Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Closes crop edit mode when its item is no longer selected or no longer on the
    /// active board.
    /// </summary>
    private void EndCropIfOrphaned()
    {
        if (_cropItem is not { } item)
            return;
        // The mode closes when the item is deselected, removed or on a board no longer active; a
        // null App or board also closes it.
        if (!item.IsSelected || App?.ActiveBoard?.Items.Contains(item) != true)
            EndCrop();
    }

    // ---- The drag --------------------------------------------------------------

    /// <summary>The press-down's half: a fresh drag from the click.</summary>
    /// <param name="screen">The position of the press, on screen.</param>
    internal void StartCropDrag(Point screen)
    {
        if (_cropItem is null)
            return;
        // The press is turned into world units so later steps stay right while the view pans or
        // zooms.
        _cropDragFrom = ScreenToWorld(screen);
        // A fresh drag starts as an empty rectangle at the press point, which EndCropDrag treats
        // as a click until it grows.
        _cropSelection = new Rect(_cropDragFrom.Value, new Size(0, 0));
        // Capture keeps the move and release events coming when the pointer leaves the control
        // during the drag.
        CaptureMouse();
    }

    /// <summary>
    /// One drag step: the area to keep becomes the one between the drag's start and this
    /// point, limited to the picture, and the tool and the readout follow it.
    /// </summary>
    /// <param name="screen">The position of the pointer, on screen.</param>
    /// <param name="square">Shift: a square kept area.</param>
    internal void UpdateCropDrag(Point screen, bool square)
    {
        if (_cropItem is null || _cropDragFrom is not { } from)
            return;
        // Selection limits the area to the picture and squares it when square is set.
        _cropSelection = ImageCrop.Selection(from, ScreenToWorld(screen), _cropPicture, square);
        CropLayer.SetKept(_cropSelection, true);
        UpdateCropHud();
    }

    /// <summary>
    /// The button coming up: the dragged area becomes the crop and the mode closes. An
    /// area under six screen pixels on either side is a click, not an area — unless the
    /// area covers the whole picture, it keeps nothing and the tool shows the kept area
    /// again. An area covering the whole picture removes the crop.
    /// </summary>
    internal void EndCropDrag()
    {
        if (_cropItem is not { } item || _cropDragFrom is null)
            return;
        _cropDragFrom = null;
        if (IsMouseCaptured)
            ReleaseMouseCapture();

        var drag = _cropSelection;
        // A drag under six screen pixels on either side counts as a click; multiplying by Zoom
        // measures the world-space size on screen, so at zoom 2 a 2.5-unit drag is 5 pixels and is
        // a click.
        bool clicked = drag.Width * Zoom < MinimumCropDrag || drag.Height * Zoom < MinimumCropDrag;
        // The 0.999 factor lets a drag that reaches the picture's edges count as the whole picture
        // even when the clamped size falls a hair short of it.
        bool wholePicture = drag.Width >= _cropPicture.Width * 0.999
            && drag.Height >= _cropPicture.Height * 0.999;
        // FromSelection may also return null, which the check below handles the same way as a
        // click.
        var kept = clicked ? (ImageCrop?)null : ImageCrop.FromSelection(_cropPicture, drag);
        // A click that does not cover the whole picture keeps nothing: the tool shows the last
        // kept area again and stays open, with no undo snapshot taken.
        if (kept is null && !wholePicture)
        {
            _cropSelection = _cropKept;
            CropLayer.SetKept(_cropKept, false);
            UpdateCropHud();
            return;
        }
        // A whole-picture drag that counts as a click or yields no crop reaches here with kept
        // null, which removes the crop.
        ApplyCrop(item, _cropPicture, kept);
        EndCrop();
    }

    /// <summary>
    /// Takes the photo back to its original: closes the tool, turns the photo back to no
    /// rotation and removes its crop, as one undo step. Does nothing when the photo is
    /// neither rotated nor cropped, or when the media is locked.
    /// </summary>
    internal void RestoreOriginal(BoardItemViewModel item)
    {
        if (item.Crop is null && item.Rotation == 0
            || App is not { MediaLocked: false } app)
            return;

        // The tool is closed first so the overlay it set does not outlast the frame change.
        EndCrop();

        // Rotation and crop come off under one undo snapshot.
        app.PushUndoSnapshot();
        if (item.Rotation != 0)
            item.RotateBy(-item.Rotation / 90);

        if (item.Crop is { } crop)
            ApplyCrop(item, crop.FullFrame(new Rect(item.X, item.Y, item.Width, item.Height)), null, undo: false);

        UpdateGroupOverlay();
        UpdateTextToolbarPosition();
        UpdateCulling();
    }

    /// <summary>
    /// Commits a crop: the item's crop is set and its frame moves to the kept part of
    /// <paramref name="picture"/> — or to the whole picture when <paramref name="crop"/>
    /// is <c>null</c> — with one undo snapshot unless <paramref name="undo"/> is
    /// <see langword="false"/>. Nothing happens when the crop does not change.
    /// </summary>
    /// <param name="crop"><c>null</c> restores the full picture.</param>
    private void ApplyCrop(BoardItemViewModel item, Rect picture, ImageCrop? crop, bool undo = true)
    {
        // An unchanged crop returns before the undo snapshot, so a repeated commit leaves no empty
        // undo step.
        if (crop == item.Crop)
            return;

        if (undo)
            App?.PushUndoSnapshot();

        // The crop is a fraction of the picture, so the new frame scales it back to world units; a
        // picture at (100, 50) sized 400 × 300 with crop (0.25, 0, 0.5, 1) gives a frame at (200,
        // 50) sized 200 × 300.
        var frame = crop is { } c
            ? new Rect(picture.X + c.X * picture.Width, picture.Y + c.Y * picture.Height,
                c.Width * picture.Width, c.Height * picture.Height)
            : picture;

        // The crop is set before the frame so that all five values change together after the one
        // snapshot.
        item.Crop = crop;
        item.X = frame.X;
        item.Y = frame.Y;
        item.Width = frame.Width;
        item.Height = frame.Height;

        UpdateGroupOverlay();
        UpdateTextToolbarPosition();
        UpdateCulling();
    }

    // ---- Input: the only mode that takes the mouse --------------------------

    /// <summary>
    /// Press-down while crop edit mode is open. A press while Space or the zoom tool is
    /// held, and a middle press, go on to the board. The left button starts a drag; the
    /// right button closes the mode and swallows its own release.
    /// </summary>
    private bool CropMouseDown(MouseButtonEventArgs e)
    {
        // Space, the zoom tool and the middle button belong to panning and zooming, so these
        // presses go on to the board even while the tool is open.
        if (_cropItem is null || _isSpaceDown || _isZoomToolHeld || e.ChangedButton == MouseButton.Middle)
            return false;

        if (e.ChangedButton == MouseButton.Left)
        {
            Focus();
            StartCropDrag(e.GetPosition(this));
        }
        else if (e.ChangedButton == MouseButton.Right)
        {
            // The mode closes on the press, so its release would otherwise reach the board as a
            // right click; the flag swallows it.
            _cropSwallowRightUp = true;
            EndCrop();
        }
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Drag while crop edit mode is open: follows the pointer for as long as a drag is
    /// underway, squared while Shift is held.
    /// </summary>
    private bool CropMouseMove(System.Windows.Point screen)
    {
        if (_cropItem is null || _cropDragFrom is null)
            return false;
        UpdateCropDrag(screen, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        return true;
    }

    /// <summary>
    /// Release while crop edit mode is open: swallows the release of a right press that
    /// closed the mode, and ends a left drag with its last step.
    /// </summary>
    private bool CropMouseUp(MouseButtonEventArgs e)
    {
        // The swallow check runs before the mode check because the mode is already closed when
        // this release arrives.
        if (e.ChangedButton == MouseButton.Right && _cropSwallowRightUp)
        {
            _cropSwallowRightUp = false;
            e.Handled = true;
            return true;
        }

        if (_cropItem is null || _cropDragFrom is null || e.ChangedButton != MouseButton.Left)
            return false;

        // The last step uses the release position so a fast release still ends where the button
        // came up.
        UpdateCropDrag(e.GetPosition(this), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        EndCropDrag();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Key down while crop edit mode is open. A chord with Ctrl, Alt or Windows closes
    /// the mode and goes on to the board. Enter, Esc and <c>C</c> close the mode;
    /// <c>R</c> restores the original and closes it. Space, <c>O</c>, <c>Z</c> and Shift
    /// go on to the board, Shift squaring a drag underway. Every other key is swallowed.
    /// Returns <see langword="false"/> outside the mode and for keys it leaves to the
    /// board.
    /// </summary>
    private bool CropKeyDown(KeyEventArgs e)
    {
        if (_cropItem is not { } item)
            return false;
        // Any chord closes the mode and goes on to the board, so shortcuts such as undo act on the
        // committed state.
        if ((Keyboard.Modifiers
            & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0)
        {
            EndCrop();
            return false;
        }

        switch (e.Key)
        {
            case Key.Enter:
            case Key.Escape:
            case Key.C:
                // The repeat is swallowed like the first press.
                if (!e.IsRepeat)
                    EndCrop();
                break;

            case Key.R:
                if (!e.IsRepeat)
                    RestoreOriginal(item);
                // EndCrop runs on a repeat too, which does nothing once the first press has closed
                // the mode.
                EndCrop();
                break;

            case Key.Space:
            case Key.O:
            case Key.Z:
            case Key.LeftShift:
            case Key.RightShift:
                // A held Shift squares a drag underway from the pointer's position.
                if (e.Key is Key.LeftShift or Key.RightShift && _cropDragFrom is not null)
                    UpdateCropDrag(Mouse.GetPosition(this), true);
                // These keys go on to the board for panning and zooming, and Shift for squaring.
                return false;
        }
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Key up while crop edit mode is open: releasing Shift redraws a drag underway
    /// unsquared, and the cross cursor comes back unless a pan or zoom holds the cursor.
    /// </summary>
    private void CropKeyUp(KeyEventArgs e)
    {
        if (_cropItem is null)
            return;
        if (e.Key is Key.LeftShift or Key.RightShift && _cropDragFrom is not null)
            UpdateCropDrag(Mouse.GetPosition(this), false);
        // The cross cursor comes back only when no pan, zoom tool or Space hold owns the cursor.
        if (!_isPanning && !_isZoomToolHeld && !_isSpaceDown)
            Mouse.OverrideCursor = Cursors.Cross;
    }

    // ---- The readout: ruler bars and the word row --------------------------

    /// <summary>
    /// Refreshes the readout while the tool is up: the title with the size of the area
    /// being dragged, or of the kept area, the key hints, and its place below the
    /// picture's lower left corner, kept inside the view.
    /// </summary>
    private void UpdateCropHud()
    {
        if (_cropItem is not { } item)
            return;

        var area = _cropDragFrom is not null ? _cropSelection : _cropKept;
        TransformHudTitle.Text = CropSizeLabel(area) is { } size ? $"Crop · {size}" : "Crop";
        TransformHudHint.Text = item.Crop is null
            ? "Drag the area to keep · Shift square · Esc cancel"
            : "Drag a new area · R original · Shift square · Esc cancel";
        TransformHud.Visibility = Visibility.Visible;

        // Kept 12 pixels inside the view.
        TransformHud.UpdateLayout();
        double x = _cropPicture.Left * Zoom + OffsetX;
        double y = _cropPicture.Bottom * Zoom + OffsetY + SelectionBoxClearance;
        // Math.Max keeps the upper bound at least 12 when the readout is wider than the view, so
        // Clamp never gets a minimum above its maximum.
        x = Math.Clamp(x, 12, Math.Max(12, ActualWidth - TransformHud.ActualWidth - 12));
        y = Math.Clamp(y, 12, Math.Max(12, ActualHeight - TransformHud.ActualHeight - 12));
        TransformHud.Margin = new Thickness(x, y, 0, 0);
    }

    /// <summary>
    /// The readout's size: the area in the picture's native pixels, at least one each
    /// way, or <c>null</c> when the native size is not known.
    /// </summary>
    private string? CropSizeLabel(Rect area)
    {
        // A picture of zero size would divide by zero below, so it gives no label.
        if (_cropPixels is not var (pictureW, pictureH) || _cropPicture.Width <= 0 || _cropPicture.Height <= 0)
            return null;
        // The area is scaled from world units to native pixels; a 200-unit area of a 400-unit
        // picture 3000 pixels wide reads 1500, and never less than 1.
        int w = Math.Max(1, (int)Math.Round(area.Width / _cropPicture.Width * pictureW));
        int h = Math.Max(1, (int)Math.Round(area.Height / _cropPicture.Height * pictureH));
        return $"{w} × {h} px";
    }

    /// <summary>
    /// The photo's native pixel size, upright as the board draws it (by its EXIF orientation),
    /// from the bytes the item holds, else from its linked file; <c>null</c> when neither can
    /// be read.
    /// </summary>
    private static (int W, int H)? NativePixelSize(BoardItemViewModel item)
        => BoardItemViewModel.PixelSizeOf(item.MediaBytes, item.LinkedMediaPath) is { Width: > 0 } upright ? upright : null;

    // ---- Focus ------------------------------------------------------------------

    public event Action<bool>? IsolationChanged;

    /// <summary>Raised before the view goes into focus mode.</summary>
    public event Action? FocusStarting;

    /// <summary>Whether the active board is in focus mode.</summary>
    public bool IsIsolating => App?.ActiveBoard?.IsFocusing ?? false;

    /// <summary>The focused items' bounds on screen when focus mode began.</summary>
    internal Rect IsolationStartRect { get; private set; }

    /// <summary>Whether <paramref name="source"/> is on an item bar (player, group colours, PDF) or the scrub bar.</summary>
    internal bool IsOnMediaControls(object source)
        => IsOnItemBar(source) || IsOnScrubBar(source);

    internal void LeaveFocus() => ExitFocusMode();

    /// <summary>
    /// Leaves focus mode when it is on; otherwise focuses the selected items, keeping the
    /// view to return to and the items' screen bounds, and clears the selection.
    /// </summary>
    /// <returns><see langword="true"/> if the mode changed.</returns>
    private bool ToggleFocusMode()
    {
        var board = App?.ActiveBoard;
        if (board is null)
            return false;
        if (board.IsFocusing)
        {
            ExitFocusMode();
            return true;
        }

        var selected = board.Items.Where(item => item.IsSelected).ToList();
        if (selected.Count == 0)
            return false;

        FinishViewAnimation();
        // The view is kept before focusing so leaving the mode can return to it.
        _viewBeforeFocus = (Zoom, OffsetX, OffsetY);
        // The bounds include the items the selection carries, so the start rect covers everything
        // shown in focus.
        var bounds = BoundsOf(board.WithCarried(selected));
        IsolationStartRect = new Rect(bounds.X * Zoom + OffsetX, bounds.Y * Zoom + OffsetY,
            bounds.Width * Zoom, bounds.Height * Zoom);
        // FocusStarting is raised before SetFocus so handlers still see the selection and the view
        // as they were.
        FocusStarting?.Invoke();
        board.SetFocus(selected);
        board.ClearSelection();
        _spaceZoomedIn = false;
        return true;
    }

    private bool ExitFocusMode()
    {
        var board = App?.ActiveBoard;
        if (board is null || !board.IsFocusing)
            return false;
        board.SetFocus(null);
        return true;
    }

    /// <summary>
    /// Sets the view so the focused items fill the width of <paramref name="place"/>, on
    /// screen, and makes that zoom the base for wheel zooming.
    /// </summary>
    internal void PlaceIsolated(Rect place)
    {
        var board = App?.ActiveBoard;
        if (board is null || !board.IsFocusing)
            return;
        var items = board.InFocus.ToList();
        if (items.Count == 0 || place.Width <= 0)
            return;

        var bounds = BoundsOf(items);
        // The zoom fits the items' width into the place, limited to the zoom range, and becomes
        // the base for wheel steps.
        double zoom = Math.Clamp(place.Width / bounds.Width, MinZoom, MaxZoom);
        SetViewNow(zoom, place.X - bounds.X * zoom, place.Y - bounds.Y * zoom);
        _focusBaseZoom = zoom;
        // The wheel remainder is reset so part-notches from before do not carry into the new base.
        _focusWheel = 0;
    }

    /// <summary>
    /// The focused items' bounds on screen — those in focus, or the ones last shown in
    /// focus when the mode is off; empty when there are none.
    /// </summary>
    internal Rect FocusedRect
    {
        get
        {
            var board = App?.ActiveBoard;
            // When the mode is off, the items last shown in focus stand in, so an exit can still
            // find their place.
            var bounds = BoundsOf(board is { IsFocusing: true } ? board.InFocus.ToList() : _shownInFocus);
            if (!bounds.IsEmpty)
                return new Rect(bounds.X * Zoom + OffsetX, bounds.Y * Zoom + OffsetY,
                    bounds.Width * Zoom, bounds.Height * Zoom);
            return bounds;
        }
    }

    /// <summary>
    /// Wheel zoom in focus mode: every full wheel notch moves one step, in steps of the
    /// base zoom's fraction, never so small that the items fall under 32 pixels, and
    /// keeps the items' top left corner in place.
    /// </summary>
    internal void ZoomIsolated(int delta)
    {
        var rect = FocusedRect;
        if (rect.IsEmpty || _focusBaseZoom <= 0)
            return;

        _focusWheel += delta;
        // Wheel deltas add up until a full notch of 120; a delta of 250 moves two steps and keeps
        // 10 for later.
        int notches = _focusWheel / 120;
        if (notches == 0)
            return;
        _focusWheel -= notches * 120;

        // Levels count in steps of a tenth of the base zoom; the current zoom is rounded to the
        // nearest level before the notches are added.
        double level = Math.Round(Zoom / _focusBaseZoom * 10) + notches;
        // The lowest level keeps the items' shorter side at 32 screen pixels or more, and never
        // under one step.
        double minLevel = Math.Max(1, Math.Ceiling(32 / Math.Max(1e-6, Math.Min(rect.Width, rect.Height))
            * Zoom / _focusBaseZoom * 10));
        level = Math.Max(level, minLevel);
        double zoom = Math.Clamp(_focusBaseZoom * level / 10, MinZoom, MaxZoom);
        // At a zoom limit the clamped zoom equals the current one, so nothing is redrawn.
        if (Math.Abs(zoom - Zoom) < 1e-9)
            return;

        // The items' top left corner is turned to world units before the zoom changes, so the new
        // offset keeps it on the same screen spot.
        double worldX = (rect.X - OffsetX) / Zoom;
        double worldY = (rect.Y - OffsetY) / Zoom;
        ItemsHost.NoteInteraction();
        SetViewNow(zoom, rect.X - worldX * zoom, rect.Y - worldY * zoom);
    }

    internal void SetIsolatedView(double zoom, double x, double y)
        => SetViewNow(zoom, x, y);
}
