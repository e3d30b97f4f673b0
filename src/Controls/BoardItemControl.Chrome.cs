using System;
using System.Linq;
using System.Windows;
using Corkboard.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

// The item's context menu, and resizing from the corner and side handles.
public partial class BoardItemControl
{
    void BoardItemControl_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // With no view model or no app (before Loaded finds the canvas) the menu keeps its
        // previous visibilities.
        if (ViewModel is not { } viewModel || App is not { } appVm)
            return;

        // Right-clicking a box under an existing selection keeps the selection, so the menu
        // offers actions on all of it; otherwise the right-click selects the box
        if (!viewModel.IsSelected)
            _canvas?.SelectItem(viewModel, additive: false);
        // Grouping only applies to a multi-selection
        GroupMenuItem.Visibility = appVm.HasMultiSelection ? Visibility.Visible : Visibility.Collapsed;
        // A single link can be saved as a page; a saved page opens its archived copy
        var single = !appVm.HasMultiSelection;
        SavePageMenuItem.Visibility = single && viewModel.Type == BoardItemType.Link && PageCapture.IsAvailable
            ? Visibility.Visible : Visibility.Collapsed;
        var remembered = single && viewModel is { Type: BoardItemType.Page, HasPage: true };
        // Both HasPage and a non-null archive are required; a page without an archive offers no
        // saved copy.
        OpenSavedPageMenuItem.Visibility = remembered && viewModel.PageArchive != null
            ? Visibility.Visible : Visibility.Collapsed;
        // Anything but a link that carries a web address offers its original page
        OpenOriginalPageMenuItem.Visibility = single && viewModel.Type != BoardItemType.Link
            && viewModel.LinkUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        var vinted = single && VintedLink.IsListing(viewModel);
        CheckVintedMenuItem.Visibility = vinted ? Visibility.Visible : Visibility.Collapsed;
        RefreshVintedMenuItem.Visibility = vinted ? Visibility.Visible : Visibility.Collapsed;
        var cropMenuVisible = !appVm.HasMultiSelection && !appVm.MediaLocked && viewModel is { Type: BoardItemType.Photo, HasMedia: true };
        // Crop is hidden on a rotated image, while Restore original still shows for one that is
        // only rotated.
        CropMenuItem.Visibility = cropMenuVisible && viewModel.Rotation == 0
            ? Visibility.Visible : Visibility.Collapsed;
        RestoreOriginalMenuItem.Visibility =
            cropMenuVisible && (viewModel.Crop.HasValue || viewModel.Rotation != 0) ? Visibility.Visible : Visibility.Collapsed;
        // Rotation is offered while any selected item can turn
        RotateMenuItem.Visibility = appVm.MediaLocked || !appVm.ActiveBoard.SelectedItems.Any(item => item.CanRotate)
            ? Visibility.Collapsed : Visibility.Visible;
        // Colour change is decided by this item alone, regardless of multi-selection; reference
        // sets are excluded.
        ChangeColorMenuItem.Visibility =
            viewModel.Type == BoardItemType.Group && !viewModel.IsReferenceSet
            ? Visibility.Visible
            : Visibility.Collapsed;
        RenameGroupMenuItem.Visibility = single && GroupTitle.Applies(viewModel)
            ? Visibility.Visible : Visibility.Collapsed;
        NormalizeMediaMenuItem.Visibility =
            appVm.ActiveBoard.SelectedItems.Any(i => i.Type is BoardItemType.Photo or BoardItemType.Gif or BoardItemType.Video)
            || viewModel.Type == BoardItemType.Group
            ? Visibility.Visible
            : Visibility.Collapsed;
        var extractable = appVm.ExtractableSelection.Count;
        ExtractMediaMenuItem.Visibility = extractable > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The header counts the whole extractable selection, e.g. three media items read "Save 3
        // media files…".
        ExtractMediaMenuItem.Header = extractable > 1
            ? $"Save {extractable} media files…"
            : "Save media as…";
    }

    void CopyMenuItem_Click(object sender, RoutedEventArgs e) => App?.CopySelectedCommand.Execute(null);

    void RotateMenuItem_Click(object sender, RoutedEventArgs e) => App?.RotateSelected(1);

    void SavePageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Fire and forget: the task is discarded, so failures are not observed here.
        if (ViewModel is { } item && App is { } appVm)
            _ = appVm.SaveLinkAsPageAsync(item);
    }

    void OpenSavedPageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } item)
            App?.OpenSavedPage(item);
    }

    void OpenOriginalPageMenuItem_Click(object sender, RoutedEventArgs e) => OpenLink();

    void CheckVintedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // false checks the listing; the refresh item passes true.
        if (ViewModel is { } item && App is { } appVm)
            appVm.CheckVintedAsync(item, false);
    }

    void RefreshVintedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } item && App is { } appVm)
            appVm.CheckVintedAsync(item, true);
    }

    void CropMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } item)
            _canvas?.BeginCrop(item);
    }

    void RestoreOriginalMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } item)
            _canvas?.RestoreOriginal(item);
    }

    void NormalizeMediaMenuItem_Click(object sender, RoutedEventArgs e) => App?.NormalizeMediaSizeCommand.Execute(null);

    void GroupMenuItem_Click(object sender, RoutedEventArgs e) => App?.GroupSelectedCommand.Execute(null);

    void DeleteMenuItem_Click(object sender, RoutedEventArgs e) => App?.DeleteSelectedCommand.Execute(null);

    void CloseTabletopMenuItem_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();

    void ExtractMediaMenuItem_Click(object sender, RoutedEventArgs e) => App?.ExtractMediaCommand.Execute(null);

    void ChangeColorMenuItem_Click(object sender, RoutedEventArgs e) => _canvas?.ShowGroupColours();

    void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Only a drag that queued a frame has anything to flush.
        if (!_resizeRenderingHooked)
            return;
        System.Windows.Media.CompositionTarget.Rendering -= ApplyPendingResize;
        _resizeRenderingHooked = false;
        // Applied once directly so the last move before release is not lost after unhooking.
        ApplyPendingResize(null, EventArgs.Empty);
    }

    void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is Thumb thumb)
            QueueResize(thumb, false);
    }

    // The resize applies once a frame: the pointer events only record which handle moved,
    // and the next frame reads the travel and sets the sizes, the group follow and the toolbar
    Vector ResizeTravel() => (_canvas!.Pointer() - _resizeOriginCanvasPoint) / _canvas.Zoom;
    Rect _resizeStartRect;
    Point _resizeOriginCanvasPoint;
    double _resizeStartFontSize;
    bool _resizeStartedHugging;   // a note that fit its text when the resize began
    Thumb? _pendingResizeThumb;
    bool _pendingResizeIsSide;
    bool _resizeRenderingHooked;

    void QueueResize(Thumb thumb, bool side)
    {
        // Only the latest thumb is kept; several deltas in one frame collapse to one apply.
        _pendingResizeThumb = thumb;
        _pendingResizeIsSide = side;
        // Subscribing once per drag; a second += would run the resize twice per frame.
        if (_resizeRenderingHooked)
            return;
        _resizeRenderingHooked = true;
        System.Windows.Media.CompositionTarget.Rendering += ApplyPendingResize;
    }

    void ApplyPendingResize(object? sender, EventArgs e)
    {
        if (_pendingResizeThumb is not { } thumb)
            return;
        // Cleared before applying so a frame with no new delta does nothing.
        _pendingResizeThumb = null;
        if (_pendingResizeIsSide)
            ApplySideResize(thumb);
        else
            ApplyCornerResize(thumb);
    }

    // The grow math lives in ResizeMath - the one place the corner and side rules are kept.
    // Groups and pages stretch freely; everything else keeps its aspect unless Shift is held
    void ApplyCornerResize(object sender)
    {
        if (ViewModel is not { } item || _canvas is null
            || sender is not Thumb thumb || thumb.Tag is not string corner
            || App?.MediaLocked == true || _resizeStartRect.IsEmpty)
        {
            return;
        }

        var travel = ResizeTravel();
        // Pushes the start snapshot only on the first applied step; later calls find it null.
        OfferResizeUndo();

        // Text scales its font with the corner drag
        if (item.Type == BoardItemType.Text)
        {
            TextFit.ScaleText(item, corner, _resizeStartRect, _resizeStartFontSize, travel.X, travel.Y);
            _groupFollow?.Update();
            _canvas.UpdateTextToolbarPosition();   // the toolbar follows the text's new box
            return;
        }

        // A note rewraps to the dragged width and regrows to its text
        if (item.Type == BoardItemType.Note)
        {
            TextFit.ResizeNote(item, corner, _resizeStartRect, travel.X, travel.Y,
                App is { } noteApp ? new Func<double, double>(noteApp.Snap) : null);
            _groupFollow?.Update();
            _canvas.UpdateTextToolbarPosition();
            return;
        }

        var lockAspect = item.Type is not (BoardItemType.Group or BoardItemType.Page)
            && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // 70 and 60 are the minimum width and height the corner resize keeps.
        var rect = ResizeMath.CornerResize(corner, _resizeStartRect, travel.X, travel.Y, lockAspect, _aspectRatio, 70, 60);
        // With snap to grid on, the dragged corner snaps too
        if (App is { SnapToGrid: true } snap)
            rect = ResizeMath.SnapCorner(corner, _resizeStartRect, rect, lockAspect, _aspectRatio, snap.Snap, 70, 60);

        item.X = rect.X;
        item.Y = rect.Y;
        item.Width = rect.Width;
        item.Height = rect.Height;
        _groupFollow?.Update();   // an enclosed group's band follows a corner resize
    }

    /// <summary>
    /// Side drags share the corner start state: start rect, origin, undo point and group follow.
    /// </summary>
    void SideThumb_DragStarted(object sender, DragStartedEventArgs e) =>
        ResizeThumb_DragStarted(sender, e);

    void SideThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is Thumb thumb)
            QueueResize(thumb, true);
    }

    // The width, not the scale: the text keeps the size you gave it and wraps to the width, the
    // other corner holds still, and the height grows or shrinks to the words
    void ApplySideResize(object sender)
    {
        if (ViewModel is not { } item || _canvas is null
            || sender is not Thumb thumb || thumb.Tag is not string corner
            || App?.MediaLocked == true || _resizeStartRect.IsEmpty
            || !TextFit.Applies(item))
        {
            return;
        }

        OfferResizeUndo();
        // The hugging flag comes from the drag start, not the current height, which changes as the
        // note rewraps.
        TextFit.SetWrapWidth(item, corner, _resizeStartRect, _resizeStartedHugging, ResizeTravel().X,
            App is { } wrapApp ? new Func<double, double>(wrapApp.Snap) : null);
        _groupFollow?.Update();
        _canvas.UpdateTextToolbarPosition();
    }

    void SideThumb_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is not { } item || item.Type != BoardItemType.Text || item.TextAutoWidth
            || App?.MediaLocked == true)
        {
            return;
        }

        e.Handled = true;            // the item behind mustn't toggle its editing too
        // Dropping any pending resize snapshot so it is not pushed later as a second step.
        _resizeUndoPoint = null;
        App?.PushUndoSnapshot();
        item.TextAutoWidth = true;   // back to growing with the text, one line at a time
        TextFit.Fit(item);
        _canvas?.UpdateTextToolbarPosition();
    }
}
