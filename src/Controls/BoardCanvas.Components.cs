/*
 * Builds the board canvas's whole visual tree in code and handles the canvas's context menu, key
 * releases, zoom scrubbing, image export and drag-and-drop. InitializeComponent wires every event
 * to handlers and stacks the layers: a scaled-and-translated world canvas for wires, items and
 * selection chrome, with screen-space bars and overlays above it. Menu handlers mostly forward to
 * commands on the App view model, and the create and paste ones then move the new item to the
 * point where the menu opened. Drops become a link import, a board opening, a fill of an empty
 * card, or a general canvas drop, in that order of preference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

public partial class BoardCanvas : UserControl
{
    /// <summary>
    /// The underscore in each header marks the access key WPF underlines in the menu;
    /// InitializeComponent attaches the click handlers and adds these to the context menu in
    /// declaration order.
    /// </summary>
    internal MenuItem PasteMenuItem = new() { Header = "_Paste" };
    internal Separator CreateSeparator = new();
    internal MenuItem AddFileMenuItem = new() { Header = "Add _file…" };
    internal MenuItem AddLinkMenuItem = new() { Header = "Add _link…" };
    internal MenuItem AddNoteMenuItem = new() { Header = "Add _note" };
    internal MenuItem AddTextMenuItem = new() { Header = "Add _text" };
    internal MenuItem CopySelectionMenuItem = new() { Header = "_Copy" };
    internal MenuItem BringFrontSelectionMenuItem = new() { Header = "Bring to _front" };
    internal MenuItem SendBackSelectionMenuItem = new() { Header = "Send to _back" };
    internal MenuItem NormalizeSelectionMenuItem = new() { Header = "_Normalize size" };
    internal MenuItem PreviousPdfPageMenuItem = new() { Header = "_Previous page" };
    internal MenuItem NextPdfPageMenuItem = new() { Header = "Ne_xt page" };
    internal MenuItem GroupSelectionMenuItem = new() { Header = "_Group" };
    /// <summary>
    /// Sits between Group and Delete in the built menu.
    /// </summary>
    internal Separator SelectionDeleteSeparator = new();
    internal MenuItem DeleteSelectionMenuItem = new() { Header = "_Delete" };
    internal MenuItem ToggleGridMenuItem = new() { Header = "Show _grid" };
    internal MenuItem ToggleSnapMenuItem = new() { Header = "_Snap to grid" };
    internal MenuItem ExportImageMenuItem = new() { Header = "_Export as image…" };

    /// <summary>
    /// ClipToBounds keeps the transformed world from painting outside the control, and the
    /// Transparent background makes empty areas hit-testable so mouse input lands here.
    /// </summary>
    internal Grid RootGrid = new() { ClipToBounds = true, Background = Brushes.Transparent };
    internal Rectangle GridRect = new() { IsHitTestVisible = false };
    internal LogoPlayer EmptyBoardLogo = new() { IsHitTestVisible = false };
    internal StackPanel HomeRecent = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
    internal RecentBoardsList HomeRecentList = new() { ShowKeys = true };
    internal Canvas WorldCanvas = new();
    /// <summary>
    /// InitializeComponent puts these in one TransformGroup scale-first, so a world point p is
    /// drawn at p × scale + translate.
    /// </summary>
    internal ScaleTransform ScaleTransformPart = new();
    internal TranslateTransform TranslateTransformPart = new();
    internal ConnectionLayer WireLayer = new();
    internal ConnectionLayer WirePreviewLayer = new() { IsHitTestVisible = false };
    internal MediaCanvasPanel ItemsHost = new();
    internal ItemsControl SelectionChrome = new();
    internal Rectangle GroupBBoxRect = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    internal System.Windows.Shapes.Path GroupBBoxMarks = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    /// <summary>
    /// All four thumbs are wired to the same three drag handlers in InitializeComponent; each
    /// carries the name of its corner in Tag.
    /// </summary>
    internal Thumb GroupHandleNw = new() { Tag = "nw", Width = 10, Height = 10, Cursor = Cursors.SizeNWSE, Visibility = Visibility.Collapsed };
    internal Thumb GroupHandleNe = new() { Tag = "ne", Width = 10, Height = 10, Cursor = Cursors.SizeNESW, Visibility = Visibility.Collapsed };
    internal Thumb GroupHandleSw = new() { Tag = "sw", Width = 10, Height = 10, Cursor = Cursors.SizeNESW, Visibility = Visibility.Collapsed };
    internal Thumb GroupHandleSe = new() { Tag = "se", Width = 10, Height = 10, Cursor = Cursors.SizeNWSE, Visibility = Visibility.Collapsed };
    internal ConnectionLayer WireFeedbackLayer = new() { IsHitTestVisible = false };
    internal CropOverlay CropLayer = new();
    internal Rectangle SelectionMarquee = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    internal Border TransformHud = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    internal TextBlock TransformHudTitle = new() { FontWeight = FontWeights.SemiBold };
    internal TextBlock TransformHudHint = new();
    internal Border TextToolbar = new() { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    internal Button FontSmallerButton = new() { Content = "A−" };
    internal TextBlock FontSizeText = new() { VerticalAlignment = VerticalAlignment.Center };
    internal Button FontLargerButton = new() { Content = "A+" };
    internal Button BoldButton = new() { Content = "B", FontWeight = FontWeights.Bold };
    internal Button ItalicButton = new() { Content = "I", FontStyle = FontStyles.Italic };
    internal Button UnderlineButton = new() { Content = "U" };
    internal Button TextColorButton = new();
    internal Border TextColorChip = new() { Width = 14, Height = 14 };
    internal Button AlignLeftButton = new() { Content = "Left" };
    internal Button AlignCenterButton = new() { Content = "Center" };
    internal Button AlignRightButton = new() { Content = "Right" };
    internal Border NoteColorSeparator = new() { Width = 1 };
    internal Button NoteColorButton = new();
    internal Border NoteColorChip = new() { Width = 14, Height = 14 };
    internal Border NoteCardBar = new() { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    internal Button NoteCardColorButton = new();
    internal Border NoteCardColorChip = new() { Width = 14, Height = 14 };
    internal MediaPlayerBar PlayerBar = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    internal ScrubOverlay ScrubBar = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    internal GroupColourBar GroupBar = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    internal PdfPageBar PdfBar = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    /// <summary>
    /// Collapsed until shown; releasing O collapses it again and clears the held flag.
    /// </summary>
    internal Border MinimapOverlay = new() { Width = 200, Height = 120, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
    internal Canvas MinimapCanvas = new();
    internal Border DebugOverlay = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom };
    internal TextBlock DebugText = new();
    /// <summary>
    /// With StaysOpen false, WPF closes the popup on a click outside it.
    /// </summary>
    internal Popup ColorPickerPopup = new() { StaysOpen = false };
    internal StackPanel ColorSwatchGrid = new();

    /// <summary>
    /// Children are added in order, and a later child of a panel paints over earlier ones, so each
    /// Children.Add sequence is the z-order. On the world canvas, wires sit under items, and the
    /// group frame, handles, wire feedback and crop overlay sit over them. In the root grid the
    /// world canvas comes after the grid, logo and recent list, with every bar, the minimap, the
    /// debug overlay and the popup above it.
    /// </summary>
    private void InitializeComponent()
    {
        Focusable = true;
        AllowDrop = true;

        Loaded += BoardCanvas_Loaded;
        PreviewMouseDown += BoardCanvas_PreviewMouseDown;
        PreviewMouseMove += BoardCanvas_PreviewMouseMove;
        PreviewMouseUp += BoardCanvas_PreviewMouseUp;
        MouseLeave += BoardCanvas_MouseLeave;
        PreviewMouseWheel += BoardCanvas_PreviewMouseWheel;
        StylusDown += BoardCanvas_StylusDown;
        StylusMove += BoardCanvas_StylusMove;
        StylusUp += BoardCanvas_StylusUp;
        PreviewKeyDown += BoardCanvas_PreviewKeyDown;
        PreviewKeyUp += BoardCanvas_PreviewKeyUp;
        DragOver += BoardCanvas_DragOver;
        Drop += BoardCanvas_Drop;
        ContextMenuOpening += BoardCanvas_ContextMenuOpening;

        PasteMenuItem.Click += PasteMenuItem_Click;
        AddFileMenuItem.Click += AddFileMenuItem_Click;
        AddLinkMenuItem.Click += AddLinkMenuItem_Click;
        AddNoteMenuItem.Click += AddNoteMenuItem_Click;
        AddTextMenuItem.Click += AddTextMenuItem_Click;
        CopySelectionMenuItem.Click += CopySelectionMenuItem_Click;
        BringFrontSelectionMenuItem.Click += BringFrontSelectionMenuItem_Click;
        SendBackSelectionMenuItem.Click += SendBackSelectionMenuItem_Click;
        NormalizeSelectionMenuItem.Click += NormalizeSelectionMenuItem_Click;
        PreviousPdfPageMenuItem.Click += PreviousPdfPageMenuItem_Click;
        NextPdfPageMenuItem.Click += NextPdfPageMenuItem_Click;
        GroupSelectionMenuItem.Click += GroupSelectionMenuItem_Click;
        DeleteSelectionMenuItem.Click += DeleteSelectionMenuItem_Click;
        ToggleGridMenuItem.Click += ToggleGridMenuItem_Click;
        ToggleSnapMenuItem.Click += ToggleSnapMenuItem_Click;
        ExportImageMenuItem.Click += ExportImageMenuItem_Click;

        var closeMenuItem = new MenuItem { Header = "_Close Tabletop" };
        closeMenuItem.Click += CloseTabletopMenuItem_Click;

        var menu = new ContextMenu();
        foreach (Control item in new Control[]
                 {
                     PasteMenuItem, CreateSeparator, AddFileMenuItem, AddLinkMenuItem, AddNoteMenuItem,
                     AddTextMenuItem, CopySelectionMenuItem, BringFrontSelectionMenuItem,
                     SendBackSelectionMenuItem, NormalizeSelectionMenuItem, PreviousPdfPageMenuItem,
                     NextPdfPageMenuItem, GroupSelectionMenuItem, SelectionDeleteSeparator,
                     DeleteSelectionMenuItem, ToggleGridMenuItem, ToggleSnapMenuItem, ExportImageMenuItem,
                     closeMenuItem
                 })
        {
            menu.Items.Add(item);
        }
        ContextMenu = menu;

        foreach (Thumb handle in new[] { GroupHandleNw, GroupHandleNe, GroupHandleSw, GroupHandleSe })
        {
            handle.DragStarted += GroupResizeThumb_DragStarted;
            handle.DragDelta += GroupResizeThumb_DragDelta;
            handle.DragCompleted += GroupResizeThumb_DragCompleted;
        }

        FontSmallerButton.Click += FontSmaller_Click;
        FontLargerButton.Click += FontLarger_Click;
        BoldButton.Click += Bold_Click;
        ItalicButton.Click += Italic_Click;
        UnderlineButton.Click += Underline_Click;
        TextColorButton.Click += TextColor_Click;
        AlignLeftButton.Click += AlignLeft_Click;
        AlignCenterButton.Click += AlignCenter_Click;
        AlignRightButton.Click += AlignRight_Click;
        NoteColorButton.Click += NoteColor_Click;
        NoteCardColorButton.Click += NoteCardColor_Click;

        HomeRecent.Children.Add(HomeRecentList);
        // A change of which clip is heard shows on the player bar at once.
        ItemsHost.PlayerBarRefreshRequested += PlayerBar.Refresh;

        // Each selected item gets its own control, laid over its frame, carrying the handles and
        // the editor.
        SelectionChrome.ItemsSource = SelectedOverlayItems;
        SelectionChrome.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Canvas)));
        SelectionChrome.ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(BoardItemControl)) };
        var atFrame = new Style(typeof(ContentPresenter));
        atFrame.Setters.Add(new Setter(Canvas.LeftProperty, new System.Windows.Data.Binding(nameof(BoardItemViewModel.X))));
        atFrame.Setters.Add(new Setter(Canvas.TopProperty, new System.Windows.Data.Binding(nameof(BoardItemViewModel.Y))));
        atFrame.Setters.Add(new Setter(WidthProperty, new System.Windows.Data.Binding(nameof(BoardItemViewModel.Width))));
        atFrame.Setters.Add(new Setter(HeightProperty, new System.Windows.Data.Binding(nameof(BoardItemViewModel.Height))));
        SelectionChrome.ItemContainerStyle = atFrame;

        WorldCanvas.RenderTransform = new TransformGroup
        {
            Children = { ScaleTransformPart, TranslateTransformPart }
        };
        WorldCanvas.Children.Add(WireLayer);
        WorldCanvas.Children.Add(WirePreviewLayer);
        WorldCanvas.Children.Add(ItemsHost);
        WorldCanvas.Children.Add(SelectionChrome);
        // The marquee, the several-item frame and its marks take the selection line's colour, as one card's box does.
        GroupBBoxRect.SetResourceReference(Shape.StrokeProperty, "SelectionLineBrush");
        GroupBBoxMarks.SetResourceReference(Shape.StrokeProperty, "SelectionLineBrush");
        SelectionMarquee.SetResourceReference(Shape.StrokeProperty, "SelectionLineBrush");
        WorldCanvas.Children.Add(GroupBBoxRect);
        WorldCanvas.Children.Add(GroupBBoxMarks);
        WorldCanvas.Children.Add(GroupHandleNw);
        WorldCanvas.Children.Add(GroupHandleNe);
        WorldCanvas.Children.Add(GroupHandleSw);
        WorldCanvas.Children.Add(GroupHandleSe);
        WorldCanvas.Children.Add(WireFeedbackLayer);
        // The crop overlay paints in board units, so it rides the world transform.
        WorldCanvas.Children.Add(CropLayer);

        var hudPanel = new StackPanel();
        hudPanel.Children.Add(TransformHudTitle);
        hudPanel.Children.Add(TransformHudHint);
        TransformHud.Child = hudPanel;

        TextColorButton.Content = TextColorChip;
        NoteColorButton.Content = NoteColorChip;
        var textTools = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (UIElement tool in new UIElement[]
                 {
                     FontSmallerButton, FontSizeText, FontLargerButton, BoldButton, ItalicButton,
                     UnderlineButton, TextColorButton, AlignLeftButton, AlignCenterButton, AlignRightButton,
                     NoteColorSeparator, NoteColorButton
                 })
        {
            textTools.Children.Add(tool);
        }
        TextToolbar.Child = textTools;

        NoteCardColorButton.Content = NoteCardColorChip;
        NoteCardBar.Child = NoteCardColorButton;

        MinimapOverlay.Child = MinimapCanvas;
        DebugOverlay.Child = DebugText;
        ColorPickerPopup.Child = ColorSwatchGrid;

        foreach (UIElement layer in new UIElement[]
                 {
                     GridRect, EmptyBoardLogo, HomeRecent, WorldCanvas, SelectionMarquee,
                     TransformHud, TextToolbar, NoteCardBar, PlayerBar, ScrubBar, GroupBar, PdfBar,
                     MinimapOverlay, DebugOverlay, ColorPickerPopup
                 })
        {
            RootGrid.Children.Add(layer);
        }

        Content = RootGrid;
    }

    /// <summary>
    /// Returns without any message when there is no active board or rendering yields no image. Only
    /// I/O and access errors during saving are caught and shown as a warning; any other exception
    /// passes to the caller.
    /// </summary>
    private void ExportBoardAsImage()
    {
        BoardViewModel? board = App?.ActiveBoard;
        if (board is null)
            return;

        BitmapSource? image = RenderBoardImage();
        if (image is null)
            return;

        // A board named "Trip" suggests "Trip.png"; a null, empty or whitespace name suggests
        // "board.png".
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png",
            FileName = string.IsNullOrWhiteSpace(board.Name) ? "board.png" : board.Name + ".png"
        };

        // ShowDialog returns a nullable bool, so both false and null count as cancelled.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            // The using declaration disposes the stream when the try block ends, including when
            // Save throws.
            using var file = System.IO.File.Create(dialog.FileName);
            encoder.Save(file);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(
                "Couldn't save the image:\n" + ex.Message, "Tabletop",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Each of these forwards to a command with a null parameter and does nothing when App is null.
    /// </summary>
    private void AddFileMenuItem_Click(object sender, RoutedEventArgs e) => App?.AddFileCommand.Execute(null);
    private void AddLinkMenuItem_Click(object sender, RoutedEventArgs e) => App?.AddLinkCommand.Execute(null);

    /// <summary>
    /// Unlike the file and link items, note and text go through PlaceFromMenu so the new item lands
    /// under the menu.
    /// </summary>
    private void AddNoteMenuItem_Click(object sender, RoutedEventArgs e)
        => PlaceFromMenu(App?.AddNoteCommand);

    private void AddTextMenuItem_Click(object sender, RoutedEventArgs e)
        => PlaceFromMenu(App?.AddTextCommand);

    /// <summary>
    /// Create an item wherever the empty-canvas menu was opened, rather than
    /// behind the menu where the toolbar buttons put it. The note/text/paste commands
    /// have no menu of their own, so all there is to do is take the new item the
    /// command left pending and move it to where it was clicked.
    /// </summary>
    private async void PlaceFromMenu(ICommand? command)
    {
        // Held in a local so the whole call, including the part after the await, works with one
        // view model.
        AppViewModel? app = App;
        if (app is null || command is null)
            return;

        // The command runs first so there is a pending item. PlacePendingAt then moves it to the
        // world point where the menu opened. A paste reads its media before it holds the cards, so
        // it is awaited; copied cards come back a step off their originals and leave none pending.
        Point world = _contextMenuWorldPoint;
        // Commands built on the MVVM Toolkit's async relay command are awaited so PlacePendingAt
        // runs only after they finish; any other command runs synchronously.
        if (command is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand asyncCommand)
            await asyncCommand.ExecuteAsync(null);
        else
            command.Execute(null);
        app.PlacePendingAt(world);
    }
    /// <summary>
    /// Paste shares PlaceFromMenu, so pasted media lands where the menu was opened.
    /// </summary>
    private void PasteMenuItem_Click(object sender, RoutedEventArgs e) => PlaceFromMenu(App?.PasteFromClipboardCommand);
    private void CopySelectionMenuItem_Click(object sender, RoutedEventArgs e) => App?.CopySelectedCommand.Execute(null);
    private void BringFrontSelectionMenuItem_Click(object sender, RoutedEventArgs e) => App?.BringToFrontCommand.Execute(null);
    private void SendBackSelectionMenuItem_Click(object sender, RoutedEventArgs e) => App?.SendToBackCommand.Execute(null);
    private void NormalizeSelectionMenuItem_Click(object sender, RoutedEventArgs e) => App?.NormalizeMediaSizeCommand.Execute(null);
    /// <summary>
    /// Both page-turn items pass the world point stored for the context menu, so the turn is asked
    /// for at the point where the menu opened rather than at the current mouse position.
    /// </summary>
    private async void PreviousPdfPageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (App is not null)
            await App.TurnPdfPageRequestedAsync(_contextMenuWorldPoint, previous: true);
    }

    private async void NextPdfPageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (App is not null)
            await App.TurnPdfPageRequestedAsync(_contextMenuWorldPoint, previous: false);
    }

    private void GroupSelectionMenuItem_Click(object sender, RoutedEventArgs e) => App?.GroupSelectedCommand.Execute(null);
    private void DeleteSelectionMenuItem_Click(object sender, RoutedEventArgs e) => App?.DeleteSelectedCommand.Execute(null);
    private void ToggleGridMenuItem_Click(object sender, RoutedEventArgs e) => App?.ToggleGridCommand.Execute(null);
    private void ToggleSnapMenuItem_Click(object sender, RoutedEventArgs e) => App?.ToggleSnapCommand.Execute(null);
    /// <summary>
    /// Closes the window that hosts this control; when the control is not in a window nothing
    /// happens.
    /// </summary>
    private void CloseTabletopMenuItem_Click(object sender, RoutedEventArgs e) =>
        Window.GetWindow(this)?.Close();

    /// <summary>
    /// The finally makes CropKeyUp see every key release, even when the core handler returns early,
    /// which most of its branches do, or throws.
    /// </summary>
    private void BoardCanvas_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        try
        {
            BoardCanvas_PreviewKeyUpCore(e);
        }
        finally
        {
            CropKeyUp(e);
        }
    }

    private void BoardCanvas_PreviewKeyUpCore(KeyEventArgs e)
    {
        // Releasing Shift updates the drag's modifiers.
        if (e.Key is Key.LeftShift or Key.RightShift)
            NoteDragModifiers();

        // The connection preview may take the key release for itself.
        if (ConnectionKeyUp(e))
            return;

        // Releasing Ctrl refreshes the scrub bar and stops here.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl)
        {
            UpdateScrubBar();
            return;
        }

        if (e.Key == Key.O)
        {
            _minimapHeld = false;
            MinimapOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        // Releasing Z ends the zoom tool and any scrub in progress. The cursor is reset only when
        // no pan or keyboard transform is running, since those set their own cursor.
        if (e.Key == Key.Z)
        {
            _isZoomToolHeld = false;
            if (_isZoomScrubbing)
                EndZoomScrub();

            if (!_isPanning && _keyboardTransform == KeyboardTransform.None)
                Mouse.OverrideCursor = null;

            e.Handled = true;
            return;
        }

        // Runs whether or not a frame happened: the flag is cleared and the cursor reset unless a
        // pan still owns it.
        if (e.Key == Key.Space)
        {
            // A tap frames: a Space held for a pan leaves the view where the pan put it.
            if (_isSpaceDown && !_spacePanned && App?.ActiveBoard is { } spaceBoard)
            {
                // _spaceZoomedIn turns taps into a toggle: a tap with a selection zooms in and
                // sets it, and the next tap fits all items and clears it.
                if (_spaceZoomedIn)
                {
                    // Second tap zooms back out to the whole board
                    FocusOnItems([.. spaceBoard.Items]);
                    _spaceZoomedIn = false;
                }
                else if (spaceBoard.HasSelection)
                {
                    // First tap zooms into just the selected items
                    FocusOnItems([.. spaceBoard.Items.Where(i => i.IsSelected)]);
                    _spaceZoomedIn = true;
                }
                else
                {
                    // Nothing selected, no toggle state, just fit everything
                    FocusOnItems([.. spaceBoard.Items]);
                }
            }
            _isSpaceDown = false;
            if (!_isPanning)
                Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Records the screen start, the zoom at that moment and the world point under the cursor, so
    /// each later move is computed from these fixed values and not from the previous step.
    /// Capturing the mouse keeps moves arriving when the pointer leaves the control.
    /// </summary>
    private void StartZoomScrub(Point screenPoint)
    {
        // A wheel animation would otherwise keep retargeting the zoom underneath the drag.
        StopViewAnimations();

        _isZoomScrubbing = true;
        _zoomScrubStart = screenPoint;
        _zoomScrubStartZoom = Zoom;
        _zoomScrubAnchorWorld = ScreenToWorld(screenPoint);

        Mouse.OverrideCursor = Cursors.SizeWE;
        CaptureMouse();
    }

    private void UpdateZoomScrub(Point screenPoint)
    {
        // Holding Shift turns the full-speed scrub into a fine one. An exponential
        // mapping reads as even steps through every zoom level.
        double pixelsPerFactor = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 440d : 220d;
        // Horizontal distance only: 220 px right gives 2^1 = 2 (double zoom), 220 px left gives
        // 0.5, and with Shift the same 220 px gives 2^0.5 ≈ 1.41. No movement gives factor 1.
        double factor = Math.Pow(2, (screenPoint.X - _zoomScrubStart.X) / pixelsPerFactor);
        // The clamp keeps the result inside MinZoom and MaxZoom however far the drag goes.
        double newZoom = Math.Clamp(_zoomScrubStartZoom * factor, MinZoom, MaxZoom);

        Zoom = newZoom;
        // Keeps the anchor under the starting screen point: with anchor world (100, 50), start
        // screen (400, 300) and new zoom 2, the offsets become 400 − 200 = 200 and 300 − 100 =
        // 200. The start point is used, so vertical drag movement has no effect.
        OffsetX = _zoomScrubStart.X - _zoomScrubAnchorWorld.X * newZoom;
        OffsetY = _zoomScrubStart.Y - _zoomScrubAnchorWorld.Y * newZoom;
        SyncAnimationTargets();
    }

    private void EndZoomScrub()
    {
        _isZoomScrubbing = false;
        ReleaseMouseCapture();
        // While Z is still held the cursor returns to the zoom tool's cross.
        Mouse.OverrideCursor = _isZoomToolHeld ? Cursors.Cross : null;
    }

    private void BoardCanvas_DragOver(object sender, DragEventArgs e)
    {
        // Same check as Drop, or a drop the canvas would visibly refuse is just a silent no-op.
        bool isDroppable = e.Data.GetDataPresent(DataFormats.FileDrop) || DroppedUrl(e.Data) is not null;

        // Copy is the only effect offered; anything else shows the refusal cursor.
        e.Effects = isDroppable ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// The link a browser offered with a drag, if there is one.
    ///
    /// Every format an app declares is probed in turn of this, because an app is
    /// allowed to declare more than one rather than choosing the simplest.
    /// </summary>
    private static string? DroppedUrl(IDataObject data)
    {
        // Keyed by format name, so DraggedLink.Choose receives every readable candidate at once
        // and picks among them.
        var found = new Dictionary<string, string>();

        foreach (string format in DraggedLink.Formats)
        {
            try
            {
                if (!data.GetDataPresent(format))
                    continue;

                // Only strings and memory streams are read; any other data type for a format is
                // skipped.
                string? value = data.GetData(format) switch
                {
                    string text => text,
                    MemoryStream stream => ReadStream(stream),
                    _ => null
                };

                if (value is not null)
                    found[format] = value;
            }
            catch
            {
                // A renderer that advertises a format it will not produce shouldn't cost the drop.
            }
        }

        return DraggedLink.Choose(found);
    }

    /// <summary>
    /// The stream's text, read as UTF-16 when that gives a web address on its
    /// first line, and as UTF-8 otherwise.
    /// </summary>
    private static string? ReadStream(MemoryStream stream)
    {
        // An empty stream gives null, so that format is left out of the candidates.
        byte[] bytes = stream.ToArray();
        if (bytes.Length == 0)
            return null;

        // Encoding.Unicode is UTF-16 little-endian. Splitting on NUL as well as line breaks takes
        // the text before a terminator as the first line. Text that is really UTF-8 does not read
        // as a web address here and falls through to the UTF-8 decoding.
        var utf16 = System.Text.Encoding.Unicode.GetString(bytes);
        var first = utf16.Split('\n', '\r', '\0').FirstOrDefault()?.Trim();
        if (DraggedLink.IsWebAddress(first))
            return utf16;

        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// A drop without file-drop data is handled as a link; with it, a board file first, then a
    /// single-file fill, then a general drop.
    /// </summary>
    private async void BoardCanvas_Drop(object sender, DragEventArgs e)
    {
        AppViewModel? app = App;
        if (app is null)
            return;

        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            string? link = DroppedUrl(e.Data);
            if (link is null)
                return;

            // Handling it is what keeps the drag arrows from reading "no".
            e.Handled = true;
            Point linkPoint = e.GetPosition(this);
            // Screen to world: with offsets (200, 100) and zoom 2, a drop at (600, 300) lands at
            // world (200, 100).
            var linkWorld = new Point((linkPoint.X - OffsetX) / Zoom, (linkPoint.Y - OffsetY) / Zoom);

            // A browser's link carries the image itself, because the image is what
            // was actually being dragged. The link text on its own means a round trip.
            (byte[] Bytes, string Name)? draggedImage = ClipboardImageService.GetImageFromDrag(e.Data);
            // Listing the offered formats is only logged, and a failure there is swallowed so it
            // cannot stop the import.
            try
            {
                AppLog.Note("import", "Drag offered: " + string.Join(", ", e.Data.GetFormats()));
            }
            catch
            {
            }
            await app.ImportDroppedLink(new Uri(link), linkWorld, draggedImage?.Bytes, draggedImage?.Name);
            return;
        }

        // When any dropped path ends in .table, only the first such path is opened and the other
        // dropped files are not imported.
        var paths = (string[])e.Data.GetData(DataFormats.FileDrop);

        // A .table file is a board rather than material for one, so it opens.
        string? boardFile = paths.FirstOrDefault(p =>
            p.EndsWith(".table", StringComparison.OrdinalIgnoreCase));
        if (boardFile is not null)
        {
            e.Handled = true;
            await app.OpenBoardFileFromPath(boardFile);
            return;
        }

        Point dropPoint = e.GetPosition(this);
        var worldPoint = new Point((dropPoint.X - OffsetX) / Zoom, (dropPoint.Y - OffsetY) / Zoom);

        // A single file dropped on a card with no media yet becomes that card's
        // face rather than a new object next to it.
        BoardItemViewModel? target = HitTestItem(worldPoint);
        // Every condition must hold: a card under the point, exactly one path, a file that exists
        // (a folder fails File.Exists), and CanFill accepting the card and file.
        if (target is not null && paths.Length == 1 && System.IO.File.Exists(paths[0])
            && AppViewModel.CanFill(target, paths[0]))
        {
            e.Handled = true;
            await app.FillItemFromFile(target, paths[0]);
            return;
        }

        // Anything else, including several files dropped on a card, goes to the general drop at
        // the world point.
        await app.HandleCanvasDrop(paths, worldPoint, false);
    }
}
