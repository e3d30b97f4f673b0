using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

public partial class BoardCanvas : UserControl
{
    // The text toolbar sits above the item, or below it when there is no
    // room above.
    private void PositionTextToolbar(BoardItemViewModel item)
    {
        // The layout is updated first so ActualWidth and ActualHeight are current; before the
        // first layout they are 0 and the fallback sizes are used instead.
        TextToolbar.UpdateLayout();
        var width = TextToolbar.ActualWidth > 0 ? TextToolbar.ActualWidth : 260;
        var height = TextToolbar.ActualHeight > 0 ? TextToolbar.ActualHeight : 36;
        // The toolbar is centred over the item in screen space and placed 12 px above its top
        // edge; if that would put it within 8 px of the control's top, it goes 12 px below the
        // item's bottom instead.
        var screenX = OffsetX + (item.X + item.Width / 2) * Zoom - width / 2;
        var screenY = OffsetY + item.Y * Zoom - height - 12;
        if (screenY < 8) screenY = OffsetY + (item.Y + item.Height) * Zoom + 12;
        // The clamp keeps an 8 px margin on every side. Math.Max stops the upper bound from
        // dropping below 8 when the control is narrower than the toolbar, which would otherwise
        // make Math.Clamp throw.
        TextToolbar.Margin = new Thickness(
            Math.Clamp(screenX, 8, Math.Max(8, ActualWidth - width - 8)),
            Math.Clamp(screenY, 8, Math.Max(8, ActualHeight - height - 8)), 0, 0);
    }

    // The card's own colour strip sits on the text toolbar's row, 8 px to
    // the right of where PositionTextToolbar put it, or to its left when the
    // view's edge leaves no room on the right. It is only placed while visible.
    private void PositionNoteCardBar()
    {
        if (NoteCardBar.Visibility != Visibility.Visible) return;
        TextToolbar.UpdateLayout();
        NoteCardBar.UpdateLayout();
        var width = TextToolbar.ActualWidth > 0 ? TextToolbar.ActualWidth : 260;
        var barWidth = NoteCardBar.ActualWidth > 0 ? NoteCardBar.ActualWidth : 70;
        var toolbarX = TextToolbar.Margin.Left;
        var screenX = toolbarX + width + 8;
        if (screenX > ActualWidth - barWidth - 8) screenX = toolbarX - barWidth - 8;
        NoteCardBar.Margin = new Thickness(Math.Max(8, screenX), TextToolbar.Margin.Top, 0, 0);
    }

    // ---- Formatting changes ------------------------------------------------

    private void ApplyToTarget(Action<BoardItemViewModel> change)
    {
        var target = FormatTarget;
        if (target == null) return;
        // The snapshot is taken before the change, so undo returns the item to how it was before
        // the change.
        App?.PushUndoSnapshot();
        TextFit.Change(target, change);
        ItemsHost.RedrawItem(target);
        UpdateTextToolbar();
    }

    /// <summary>Word-style step: jump to the nearest size above (or below)
    /// the current one, so the sizes stay the ones the toolbar lists.</summary>
    private void StepFontSize(int direction) =>
        ApplyToTarget(item =>
        {
            // The 0.01 tolerance makes a size that is only a rounding error off a listed step
            // count as that step. With no step that way the size stays.
            var index = direction > 0
                ? Array.FindIndex(FontSizeSteps, s => s > item.FontSize + 0.01)
                : Array.FindLastIndex(FontSizeSteps, s => s < item.FontSize - 0.01);
            if (index >= 0) item.FontSize = FontSizeSteps[index];
        });

    // A tint is composed over the note's paper colour; no tint (or an
    // unreadable one) is the paper itself.
    private Brush NoteTintBrush(string hex)
    {
        var paper = (Brush)FindResource("NoteBgBrush");
        if (string.IsNullOrWhiteSpace(hex)) return paper;
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            // A paper brush that is not a solid colour is composed over white.
            return new SolidColorBrush(NotePaper.Compose((paper as SolidColorBrush)?.Color ?? Colors.White, c));
        }
        catch { return paper; }
    }

    private void NoteColor_Click(object sender, RoutedEventArgs e)
    {
        if (FormatTarget is { Type: BoardItemType.Note } n)
            ShowColorPickerFor(n);
    }

    private void NoteCardColor_Click(object sender, RoutedEventArgs e)
    {
        if (FormatTarget is { Type: BoardItemType.Note } n)
            ShowColorPickerFor(n);
    }

    private void FontSmaller_Click(object sender, RoutedEventArgs e) => StepFontSize(-1);
    private void FontLarger_Click(object sender, RoutedEventArgs e) => StepFontSize(1);
    private void Bold_Click(object sender, RoutedEventArgs e) => ApplyToTarget(i => i.IsBold = !i.IsBold);
    private void Italic_Click(object sender, RoutedEventArgs e) => ApplyToTarget(i => i.IsItalic = !i.IsItalic);
    private void Underline_Click(object sender, RoutedEventArgs e) => ApplyToTarget(i => i.IsUnderline = !i.IsUnderline);
    private void TextColor_Click(object sender, RoutedEventArgs e)
    {
        if (FormatTarget is { } t) ShowColorPickerFor(t, forInk: true);
    }
    private void AlignLeft_Click(object sender, RoutedEventArgs e) => ApplyToTarget(i => i.TextAlign = "Left");
    private void AlignCenter_Click(object sender, RoutedEventArgs e) => ApplyToTarget(i => i.TextAlign = "Center");
    private void AlignRight_Click(object sender, RoutedEventArgs e) => ApplyToTarget(i => i.TextAlign = "Right");

    #region Color Picker

    private void BuildColorSwatches()
    {
        ColorSwatchGrid.Children.Clear();
        _noColorSwatch = null;
        if (_colorPickerWritesInk)
        {
            foreach (var hex in TextLayout.InkPalette)
            {
                var border = new Border
                {
                    Width = 22, Height = 22, Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(11),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                    BorderBrush = (Brush)FindResource("BorderBrush"),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Tag = hex
                };
                border.PreviewMouseLeftButtonDown += ColorSwatch_MouseLeftButtonDown;
                ColorSwatchGrid.Children.Add(border);
            }
            AddFollowTheThemeSwatch((Brush)FindResource("TextPrimaryBrush"));
            return;
        }
        foreach (var hex in NotePaper.Palette)
        {
            // The swatch shows what choosing the tint would do, which is
            // not the palette's hex but the card composed with it.
            var tint = (Color)ColorConverter.ConvertFromString(hex);
            // The card colour is read from the current theme resource, so the swatches are built
            // again each time the picker opens and follow the theme.
            var card = (FindResource("NoteBgBrush") as SolidColorBrush)?.Color ?? Colors.White;
            var fill = NotePaper.Compose(card, tint);
            var border = new Border
            {
                Width = 22, Height = 22, Margin = new Thickness(3),
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(fill),
                BorderBrush = new SolidColorBrush(NotePaper.ComposeBorder(card, tint)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Tag = hex
            };
            border.PreviewMouseLeftButtonDown += ColorSwatch_MouseLeftButtonDown;
            ColorSwatchGrid.Children.Add(border);
        }
        // No tint is the card's own fill, as it reads right now.
        AddFollowTheThemeSwatch((Brush)FindResource("NoteBgBrush"));
    }

    // Clears back to the default, which follows the theme.
    private void AddFollowTheThemeSwatch(Brush look)
    {
        _noColorSwatch = new Border
        {
            Width = 22, Height = 22, Margin = new Thickness(3),
            CornerRadius = new CornerRadius(11),
            Background = look,
            BorderBrush = (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = "Default",
            Tag = ""
        };
        _noColorSwatch.PreviewMouseLeftButtonDown += ColorSwatch_MouseLeftButtonDown;
        ColorSwatchGrid.Children.Add(_noColorSwatch);
    }

    // Anchored above the card bar or the text toolbar when one is showing,
    // otherwise placed above the item itself.
    public void ShowColorPickerFor(BoardItemViewModel item, bool forInk = false)
    {
        _colorPickerTarget = item;
        _colorPickerWritesInk = forInk;
        BuildColorSwatches();
        // The default swatch is offered for ink and for notes only.
        if (_noColorSwatch != null)
            _noColorSwatch.Visibility = forInk || item.Type == BoardItemType.Note ? Visibility.Visible : Visibility.Collapsed;
        if (!forInk && NoteCardBar.Visibility == Visibility.Visible)
        {
            NoteCardBar.UpdateLayout();
            ColorPickerPopup.PlacementTarget = NoteCardBar;
            ColorPickerPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            ColorPickerPopup.HorizontalOffset = 0;
            ColorPickerPopup.VerticalOffset = -6;
        }
        else if (TextToolbar.Visibility == Visibility.Visible)
        {
            TextToolbar.UpdateLayout();
            ColorPickerPopup.PlacementTarget = TextToolbar;
            ColorPickerPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            ColorPickerPopup.HorizontalOffset = 0;
            ColorPickerPopup.VerticalOffset = -6;
        }
        else
        {
            ColorPickerPopup.PlacementTarget = this;
            ColorPickerPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            ColorPickerPopup.HorizontalOffset = OffsetX + (item.X + item.Width / 2) * Zoom - 80;
            ColorPickerPopup.VerticalOffset = OffsetY + item.Y * Zoom - 46;
        }
        ColorPickerPopup.IsOpen = true;
    }

    private void ColorSwatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border b && b.Tag is string hex && _colorPickerTarget != null)
        {
            App?.PushUndoSnapshot();
            if (_colorPickerWritesInk)
                _colorPickerTarget.TextColorHex = hex;
            else if (_colorPickerTarget.Type == BoardItemType.Note)
                _colorPickerTarget.NoteColorHex = hex;
            else
                _colorPickerTarget.GroupColorHex = hex;
            UpdateTextToolbar();
        }
        // The popup closes and the event is marked handled even when no colour was applied, so the
        // click goes no further.
        ColorPickerPopup.IsOpen = false;
        e.Handled = true;
    }

    #endregion

    #region Context Menu

    private void BoardCanvas_ContextMenuOpening(object? sender, ContextMenuEventArgs e)
    {
        // The home screen has no board for the entries to act on (and reading its selection below
        // would throw), so it opens no menu.
        if (App?.ActiveBoard == null) { e.Handled = true; return; }
        // An armed placement takes the right-click as a cancel, and the menu does not open at all.
        if (App.PendingPlacement.HasValue)
        {
            // A click-to-place ghost is armed: right-click (or ESC) cancels it.
            App.CancelPlacement();
            e.Handled = true;
            return;
        }

        _contextMenuWorldPoint = ScreenToWorld(Mouse.GetPosition(this));

        // An item control under the mouse carries its own menu; an item hit
        // on the board itself is selected and gets the selection entries.
        var hit = FindAncestor<BoardItemControl>(Mouse.DirectlyOver as DependencyObject ?? this) == null
            ? HitTestItem(_contextMenuWorldPoint)
            : null;
        // A hit item that is not yet selected becomes the selection, so the selection entries act
        // on the item under the mouse. The false argument is passed as given.
        if (hit != null && !hit.IsSelected) SelectItem(hit, false);
        var overItem = hit != null;
        PasteMenuItem.Visibility = overItem ? Visibility.Collapsed : Visibility.Visible;
        CreateSeparator.Visibility = overItem ? Visibility.Collapsed : Visibility.Visible;
        AddFileMenuItem.Visibility = overItem ? Visibility.Collapsed : Visibility.Visible;
        AddLinkMenuItem.Visibility = overItem ? Visibility.Collapsed : Visibility.Visible;
        AddNoteMenuItem.Visibility = overItem ? Visibility.Collapsed : Visibility.Visible;
        AddTextMenuItem.Visibility = overItem ? Visibility.Collapsed : Visibility.Visible;
        CopySelectionMenuItem.Visibility = overItem ? Visibility.Visible : Visibility.Collapsed;
        BringFrontSelectionMenuItem.Visibility = overItem ? Visibility.Visible : Visibility.Collapsed;
        SendBackSelectionMenuItem.Visibility = overItem ? Visibility.Visible : Visibility.Collapsed;
        NormalizeSelectionMenuItem.Visibility = overItem && App.ActiveBoard.SelectedItems.Any(item =>
            item.Type is BoardItemType.Photo or BoardItemType.Video or BoardItemType.Pdf)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // At most two items are taken, which is enough to tell whether exactly one item is
        // selected without going through the whole selection.
        var firstSelected = App.ActiveBoard.SelectedItems.Take(2).ToList();
        var single = firstSelected.Count == 1 ? firstSelected[0] : null;
        // The page entries turn the PDF under the point, so they show only over one; the item hit
        // is the selection by now.
        PreviousPdfPageMenuItem.Visibility = overItem && single?.Type == BoardItemType.Pdf ? Visibility.Visible : Visibility.Collapsed;
        NextPdfPageMenuItem.Visibility = overItem && single?.Type == BoardItemType.Pdf ? Visibility.Visible : Visibility.Collapsed;
        PreviousPdfPageMenuItem.IsEnabled = single != null && single.PdfPageIndex > 0;
        // Next page is only enabled when the page count is known (above 0) and the current page is
        // not the last one.
        NextPdfPageMenuItem.IsEnabled = single != null && single.PdfPageCount > 0 && single.PdfPageIndex + 1 < single.PdfPageCount;
        GroupSelectionMenuItem.Visibility = overItem && App.HasMultiSelection ? Visibility.Visible : Visibility.Collapsed;
        SelectionDeleteSeparator.Visibility = overItem ? Visibility.Visible : Visibility.Collapsed;
        DeleteSelectionMenuItem.Visibility = overItem ? Visibility.Visible : Visibility.Collapsed;
        ToggleGridMenuItem.IsChecked = App.ShowGrid;
        ToggleSnapMenuItem.IsChecked = App.SnapToGrid;
        ExportImageMenuItem.Header = App.ActiveBoard.HasSelection
            ? "Export selection as image"
            : "Export board as image";
    }

    private void ExportImageMenuItem_Click(object sender, RoutedEventArgs e) => ExportBoardAsImage();

    /// <summary>The part of the board in view, as a picture of the given
    /// size. Null when there is no board or no item in that view.</summary>
    public BitmapSource? CapturePicture(int pixelWidth, int pixelHeight)
    {
        var board = App?.ActiveBoard;
        if (board == null || ActualWidth < 1 || ActualHeight < 1 || Zoom <= 0) return null;

        // The capture keeps the requested aspect ratio: the view is as wide as the control unless
        // that makes it too tall, then as tall as the control. Example: a 1000 x 600 control asked
        // for 400 x 400 uses a centred 600 x 600 view.
        var aspect = (double)pixelWidth / pixelHeight;
        var viewWidth = ActualWidth;
        var viewHeight = viewWidth / aspect;
        if (viewHeight > ActualHeight)
        {
            viewHeight = ActualHeight;
            viewWidth = viewHeight * aspect;
        }
        var origin = ScreenToWorld(new Point((ActualWidth - viewWidth) / 2, (ActualHeight - viewHeight) / 2));
        var view = new Rect(origin, new Size(viewWidth / Zoom, viewHeight / Zoom));
        // Item sizes are clamped to 0 so an item with a negative size still forms a valid rect for
        // the intersection test.
        if (!board.Items.Any(item => view.IntersectsWith(new Rect(item.X, item.Y, Math.Max(0, item.Width), Math.Max(0, item.Height)))))
            return null;

        var brush = new VisualBrush(ItemsHost)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = view,
            Stretch = Stretch.Fill
        };
        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
            dc.DrawRectangle(brush, null, new Rect(0, 0, pixelWidth, pixelHeight));
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Cap the render in total pixels too, not just per side, so a
    /// large board cannot ask for an enormous bitmap.</summary>
    internal static double ExportScaleFor(Size area)
    {
        // An empty or negative area gets the largest scale; this also keeps the division below
        // from running on zero.
        if (area.Width <= 0 || area.Height <= 0) return ExportScale;
        // Example: a 4000 x 3000 area gives a scale of sqrt(ExportMostPixels / 12,000,000); the
        // smallest of this, the longest-side limit and 3 is used, so small boards are drawn at up
        // to 3x and large ones are scaled down.
        var byPixels = Math.Sqrt(ExportMostPixels / (area.Width * area.Height));
        var byLongestSide = ExportLongestSide / Math.Max(area.Width, area.Height);
        return Math.Min(ExportScale, Math.Min(byPixels, byLongestSide));
    }

    // The board's selection scopes every export, together with whatever the
    // selected items carry. Nothing selected means all of it.
    private static List<BoardItemViewModel> ExportScope(BoardViewModel board)
    {
        var selected = board.Items.Where(i => i.IsSelected).ToList();
        return selected.Count > 0 ? board.WithCarried(selected) : board.Items.ToList();
    }

    // The board drawn at export size: the selection and the grid are switched
    // off for the duration, every item in scope is brought into view at the
    // export's detail, and the view is put back afterwards.
    private BitmapSource? RenderBoardImage()
    {
        var board = App?.ActiveBoard;
        if (board == null || board.Items.Count == 0) return null;

        var scope = ExportScope(board);
        if (scope.Count == 0) return null;
        // The items the user selected, kept apart from the scope, which may also include carried
        // items; only these are selected again afterwards.
        var chosen = board.Items.Where(i => i.IsSelected).ToList();

        var gridWasShown = App!.ShowGrid;
        var left = scope.Min(i => i.X) - ExportMargin;
        var top = scope.Min(i => i.Y) - ExportMargin;
        var contentSize = new Size(
            scope.Max(i => i.X + i.Width) + ExportMargin - left,
            scope.Max(i => i.Y + i.Height) + ExportMargin - top);
        double scale = ExportScaleFor(contentSize);
        // Rounding up and taking at least 1 keeps the bitmap covering the whole content and never
        // zero-sized, which RenderTargetBitmap does not accept.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(contentSize.Width * scale));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(contentSize.Height * scale));

        var zoom = Zoom;
        var offsetX = OffsetX;
        var offsetY = OffsetY;
        var cursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        // A running wheel animation would otherwise keep moving the
        // transform the export sets by hand.
        StopViewAnimations();
        var window = Window.GetWindow(this);
        var windowWasEnabled = window?.IsEnabled ?? true;
        // The window is disabled while the export drives the dispatcher by hand, so input cannot
        // change the board partway through; the previous enabled state is put back at the end.
        if (window != null) window.IsEnabled = false;
        try
        {
            board.ClearSelection();
            App.ShowGrid = false;
            foreach (var item in scope)
            {
                // Each item is put in view and given detail for its picture's drawn width (wider
                // than the card when cropped, its height when turned) at export scale, so pictures
                // are requested at the size they will be drawn, not at the current zoom.
                item.SetInView(true, item.Width * scale);
                item.UpdatePhotoView(Rect.Empty, 0);
                item.SetDetail(item.PictureWidth * scale, 0);
            }
            ItemsHost.Sync(scope);
            WaitForPictures(scope);

            ScaleTransformPart.ScaleX = scale;
            ScaleTransformPart.ScaleY = scale;
            TranslateTransformPart.X = -left * scale;
            TranslateTransformPart.Y = -top * scale;
            ItemsHost.SetBoardZoom(1);
            UpdateLayout();
            // Yields to the dispatcher at Render priority so the layout and transform set above
            // have been applied before the bitmap is taken; without it the capture can show the
            // board at the old zoom and offset.
            Dispatcher.Invoke(delegate { }, DispatcherPriority.Render);

            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
                dc.DrawRectangle((Brush)FindResource("PageBgBrush"), null, new Rect(0, 0, pixelWidth, pixelHeight));
            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            // The page background is drawn first and the canvas rendered on top of it, so areas no
            // item covers come out in the page colour instead of transparent.
            bitmap.Render(WorldCanvas);
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is OutOfMemoryException or COMException or ArgumentException)
        {
            AppLog.Failure("export", $"Could not draw the board at {pixelWidth} x {pixelHeight}", ex);
            return null;
        }
        finally
        {
            // The view is put back in the finally block, so a failed or thrown render still leaves
            // the board at the user's zoom and offset.
            Zoom = zoom;
            OffsetX = offsetX;
            OffsetY = offsetY;
            SyncAnimationTargets();
            ApplyTransform();
            // Only items that were out of view before the export are switched back out of view and
            // release their images; items in _inView keep the state the export gave them.
            foreach (var item in scope.Where(item => !_inView.Contains(item)))
            {
                item.SetInView(false, 0);
                item.ReleaseImageRequests();
            }
            // Captured before ClearSelection, so the selection that was cleared for the render is
            // restored once it is done, whether or not the render succeeded.
            foreach (var item in chosen) item.IsSelected = true;
            App.ShowGrid = gridWasShown;
            Mouse.OverrideCursor = cursor;
            if (window != null) window.IsEnabled = windowWasEnabled;
        }
    }

    private void WaitForPictures(IReadOnlyList<BoardItemViewModel> items)
    {
        var stop = DateTime.UtcNow + TimeSpan.FromSeconds(12);
        // Pumps Background-priority work until every item has the picture it wants, waiting at
        // most 12 seconds; after that the export goes ahead with whatever has loaded.
        while (DateTime.UtcNow < stop && items.Any(item => !item.HasWantedPicture))
        {
            Dispatcher.Invoke(delegate { }, DispatcherPriority.Background);
            System.Threading.Thread.Sleep(15);
        }
    }
    #endregion
}
