using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Corkboard.Services;
using System.Runtime;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

/// <summary>
/// The infinite-canvas surface behind the board items. It owns the zoom/pan transform.
/// </summary>
public partial class BoardCanvas : UserControl
{
    /// <summary>
    /// The minimap is a read-only overview: every item as a small block at its world position
    /// (accent-coloured when selected), with a frame where the viewport is.
    /// </summary>
    private void UpdateMinimap()
    {
        if (App?.ActiveBoard is not { Items.Count: > 0 } board)
        {
            MinimapOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        var minX = board.Items.Min(i => i.X);
        var minY = board.Items.Min(i => i.Y);
        var maxX = board.Items.Max(i => i.X + i.Width);
        var maxY = board.Items.Max(i => i.Y + i.Height);
        var view = new Rect(ScreenToWorld(new Point(0, 0)), ScreenToWorld(new Point(ActualWidth, ActualHeight)));
        // The bounds join the items and the viewport, so the frame always fits on the map even
        // when the view is far from every item. The floor of 1 keeps the scale finite when the
        // union has no width or height.
        var bounds = new Rect(
            Math.Min(minX, view.X), Math.Min(minY, view.Y),
            Math.Max(1, Math.Max(maxX, view.Right) - Math.Min(minX, view.X)),
            Math.Max(1, Math.Max(maxY, view.Bottom) - Math.Min(minY, view.Y)));

        var inner = MinimapOverlay.Width - 2 * MinimapPadding; // 8px of frame on each side
        var innerHeight = MinimapOverlay.Height - 2 * MinimapPadding;
        // One scale for both axes keeps the map's proportions, and the spare space on the other
        // axis is split to centre it. Example: a 200x120 overlay gives a 184x104 inner area; a
        // 2000x500 world fits 184/2000 = 0.092, so the map is 46px tall and sits 29px down.
        var scale = Math.Min(inner / bounds.Width, innerHeight / bounds.Height);
        var originX = MinimapPadding + (inner - bounds.Width * scale) / 2;
        var originY = MinimapPadding + (innerHeight - bounds.Height * scale) / 2;
        Point ToMinimap(double worldX, double worldY) => new(originX + (worldX - bounds.X) * scale,
                                                             originY + (worldY - bounds.Y) * scale);

        // The map is rebuilt from scratch on each call, so its cost grows with the item count.
        MinimapCanvas.Children.Clear();
        foreach (var item in board.Items)
        {
            var start = ToMinimap(item.X, item.Y);
            var block = new Rectangle
            {
                Width = Math.Max(MinimapDotSize, item.Width * scale),
                Height = Math.Max(MinimapDotSize, item.Height * scale),
                RadiusX = 1, RadiusY = 1,
                Fill = item.IsSelected ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("TextMutedBrush"),
                Opacity = item.IsSelected ? 1 : 0.65,
            };
            Canvas.SetLeft(block, start.X);
            Canvas.SetTop(block, start.Y);
            MinimapCanvas.Children.Add(block);
        }

        var viewAt = ToMinimap(view.X, view.Y);
        var frame = new Rectangle
        {
            Width = Math.Max(2, view.Width * scale),
            Height = Math.Max(2, view.Height * scale),
            Stroke = (Brush)FindResource("TextPrimaryBrush"),
            StrokeThickness = 1.2,
            Fill = Brushes.Transparent,
        };
        Canvas.SetLeft(frame, viewAt.X);
        Canvas.SetTop(frame, viewAt.Y);
        MinimapCanvas.Children.Add(frame);
        MinimapOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>The on-canvas counters, toggled from the debug menu.</summary>
    private void ToggleDebugOverlay()
    {
        _debugOn = !_debugOn;
        DebugOverlay.Visibility = _debugOn ? Visibility.Visible : Visibility.Collapsed;
        if (!_debugOn)
        {
            // Frame timing only runs while the overlay is shown.
            CompositionTarget.Rendering -= OnDebugFrame;
            _debugTimer?.Stop();
            return;
        }

        // The baselines are reset here, so the first reading after turning the overlay on shows
        // only this session, not the time it was hidden.
        _frameMetrics.Reset();
        _lastAllocated = GC.GetTotalAllocatedBytes();
        _lastAllocSample = DateTime.UtcNow;
        CompositionTarget.Rendering += OnDebugFrame;
        // The timer is reused across toggles. The handler is removed before it is added, so
        // turning the overlay on twice never makes it update twice per tick.
        _debugTimer ??= new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        _debugTimer.Tick -= UpdateDebugText;
        _debugTimer.Tick += UpdateDebugText;
        _debugTimer.Start();
    }

    private void OnDebugFrame(object? sender, EventArgs e) => _frameMetrics.Record();

    /// <summary>Board state for a bug report, read from the UI thread that owns it.</summary>
    public BugReportState CaptureReportState() => new(
        App?.ActiveBoard?.Name ?? "(none)",
        App?.ActiveBoard?.Items.Count ?? 0,
        _inView.Count,
        ItemsHost.PlayingVideoCount,
        Zoom,
        App?.VideoProfile.ToString() ?? "unknown");

    private void UpdateDebugText(object? sender, EventArgs e)
    {
        var frames = _frameMetrics.Read();
        var decode = ImageDecodeService.Instance.Read();

        // Walking the board's items is a few thousand element reads; this timer fires every 0.5s,
        // not per frame.
        var visible = 0;
        var playing = 0;
        if (App?.ActiveBoard is { } board)
        {
            foreach (var item in board.Items)
            {
                if (item.IsInView)
                {
                    visible++;
                }
                if (item.IsLargeEnoughToPlay)
                {
                    playing++;
                }
            }
        }

        // GetTotalAllocatedBytes is a monotonic process-wide counter, never reset.
        var now = DateTime.UtcNow;
        var allocated = GC.GetTotalAllocatedBytes();
        // The 1 ms floor guards against a zero or backwards interval dividing by zero.
        var dt = Math.Max((now - _lastAllocSample).TotalSeconds, 0.001);
        var allocMbPerSec = (allocated - _lastAllocated) / dt / (1024.0 * 1024.0);
        _lastAllocated = allocated;
        _lastAllocSample = now;

        var lookups = decode.Hits + decode.Misses;
        // Before any decode lookups the hit rate shows 0% rather than dividing by zero.
        var hitPercent = lookups == 0 ? 0.0 : 100.0 * decode.Hits / lookups;

        DebugText.Text = string.Join('\n',
            $"frame   p50 {frames.P50,6:F1}ms   p95 {frames.P95,6:F1}ms",
            $"        p99 {frames.P99,6:F1}ms  worst {frames.Worst,6:F1}ms",
            $"items   {visible} visible of {App?.ActiveBoard?.Items.Count ?? 0}   video playing {playing}",
            $"decode  queue {decode.Pending}  running {decode.InFlight}/{decode.Workers}",
            $"cache   {decode.CachedEntries} imgs  {decode.CachedBytes / (1024.0 * 1024.0):F0}/{decode.Budget / (1024.0 * 1024.0):F0} MB  hit {hitPercent:F0}%",
            $"alloc   {allocMbPerSec:F1} MB/s        zoom {Zoom * 100:F0}%",
            $"memory  {Environment.WorkingSet / (1024.0 * 1024.0):F0} MB");
    }

    /// <summary>
    /// Releases the decoded media held by the canvas while keeping the board, its items' state,
    /// and the window itself.
    /// </summary>
    internal void ReleaseMediaResources()
    {
        _mediaReaper?.Stop();
        EndCrop();
        // Each item in view is marked out of view before the region cache and host let go of their
        // media, so nothing asks to decode again straight away.
        foreach (var item in _inView)
        {
            item.SetInView(false, 0);
        }
        PhotoRegionService.Instance.Clear();
        ItemsHost.ReleaseMediaResources();
    }

    /// <summary>
    /// Releases media on items that have gone a while since they were last visible, so a board full
    /// of videos you once passed through does not stay resident.
    /// </summary>
    private void StartMediaReaper()
    {
        // The timer is created once with one handler, so calling this again only restarts it and
        // never stacks handlers.
        if (_mediaReaper is null)
        {
            _mediaReaper = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(2),
            };
            _mediaReaper.Tick += (_, _) =>
            {
                if (App?.ActiveBoard is not { } board)
                {
                    return;
                }
                foreach (var item in board.Items)
                {
                    item.ReleaseIdleMedia(DecoderGrace);
                }
            };
        }
        _mediaReaper.Start();
    }

    /// <summary>Tiles the grid pattern to match the current zoom and pan.</summary>
    private void UpdateGridBrush()
    {
        if (GridRect is null)
        {
            return;
        }
        if (App?.ShowGrid != true || IsIsolating)
        {
            GridRect.Fill = null;
            return;
        }
        var screenTile = GridTile * Zoom;
        // Example: with the 24-unit tile, the grid hides below about 33% zoom (8px) and above about
        // 1333% zoom (320px).
        if (screenTile is < 8 or > 320)
        {
            GridRect.Fill = null; // Too small to see, or so large it just reads as a wallpaper.
            return;
        }
        // The resource is cloned so that changing the viewport leaves the shared resource alone.
        // The clone is kept until the theme changes.
        _gridBrush ??= ((DrawingBrush)FindResource("GridPatternBrush")).Clone();
        _gridBrush.ViewportUnits = BrushMappingMode.Absolute;
        // The viewport origin is the pan offset wrapped to one tile, so the pattern lines up with
        // world coordinates at any pan.
        _gridBrush.Viewport = new Rect(OffsetX % screenTile, OffsetY % screenTile, screenTile, screenTile);
        GridRect.Fill = _gridBrush;
    }

    /// <summary>Sets up the view for the active board and hooks the app's notifications once.</summary>
    private void BoardCanvas_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again when the control re-enters the visual tree (returning to the board from
        // the home screen): rebuilding the transform then would throw away the viewport and start the
        // targets animating. Just redraw for whatever was saved meanwhile.
        if (_builtOnce && ReferenceEquals(_trackedBoard, App?.ActiveBoard))
        {
            RecomputeVisible(_trackedBoard);
            Focus();
            return;
        }
        TrackBoard(App?.ActiveBoard);
        ApplyTransform();
        SyncAnimationTargets();
        Focus();

        // Event subscriptions sit behind their own flag, apart from _builtOnce, because App may be
        // null on the first Loaded and joined on a later one.
        if (App is { } app && !_joinedApp)
        {
            _joinedApp = true;
            app.PropertyChanged += App_PropertyChanged;
            app.ConnectionStyleChanged += InvalidateConnections;
            app.ItemFocusRequested += PanToItem;
            app.ItemsArrived += FocusOnItems;
            app.ItemsLayoutChanged += items => UpdateGroupOverlay();
            UpdateGroupOverlay();
        }
        if (_builtOnce)
        {
            return; // Reloading the view must not duplicate these handlers.
        }
        _builtOnce = true;
        BuildColorSwatches();
        // Gaining space as the window grows should reveal the items waiting beyond the old edges,
        // not wait for the next pan or zoom to ask.
        SizeChanged += (_, _) => RequestCullingOnNextFrame();
        // The recent boards gain columns as the window widens, and a second row once it is tall enough.
        SizeChanged += (_, _) =>
        {
            // Example: an 800px-wide window gives (800-66)/170 = 4.3, which becomes 4 columns; the
            // result is clamped to between 2 and 4.
            var columns = Math.Clamp((int)((ActualWidth - 66) / 170), 2, 4);
            HomeRecentList.Columns = columns;
            HomeRecentList.MaxCount = columns * (ActualHeight >= 720 ? 2 : 1);
        };
    }

    private void PanToItem(BoardItemViewModel item) => FocusOnItems([item]);

    /// <summary>
    /// Redraws item chrome whose colour depends on the app-level theme or setting, since those don't
    /// come through the board-item PropertyChanged chain.
    /// </summary>
    private void App_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AppViewModel.IsDarkMode) or nameof(AppViewModel.MediaLocked))
        {
            InvalidateConnections();
        }
        if (e.PropertyName is nameof(AppViewModel.HasSelection) or nameof(AppViewModel.ActiveBoard)
            or nameof(AppViewModel.RoundedCorners))
        {
            UpdateGroupOverlay();
            UpdateTextToolbar();
            if (e.PropertyName == nameof(AppViewModel.ActiveBoard))
            {
                TrackBoard(App?.ActiveBoard);
            }
        }

        if (e.PropertyName == nameof(AppViewModel.PendingPlacement))
        {
            Cursor = App?.PendingPlacement is not null ? Cursors.Cross : null;
        }

        if (e.PropertyName == nameof(AppViewModel.ShowGrid))
        {
            UpdateGridBrush();
        }

        if (e.PropertyName == nameof(AppViewModel.Settings))
        {
            ShowHome(App?.ActiveBoard is null);
        }

        if (e.PropertyName == nameof(AppViewModel.IsDarkMode))
        {
            // The brush cache holds colours frozen at clone time; drop it so a redraw re-clones from
            // the now-different theme resources.
            _gridBrush = null;
            UpdateGridBrush();
        }
    }

    private Point ScreenToWorld(Point point) =>
        new((point.X - OffsetX) / Zoom, (point.Y - OffsetY) / Zoom);

    /// <summary>The board's world point currently in the middle of the window's viewport.</summary>
    public Point GetViewportCenterContentPoint()
    {
        var viewportCenter = new Point(ActualWidth / 2, ActualHeight / 2);
        return ScreenToWorld(viewportCenter);
    }

    /// <summary>The world rectangle currently on screen — what a thumbnail of this board must show.</summary>
    public Rect GetViewportContentRect()
    {
        // Zero or negative when the window is minimised or mid-layout.
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return Rect.Empty;
        }

        return new Rect(ScreenToWorld(new Point(0, 0)),
                        ScreenToWorld(new Point(ActualWidth, ActualHeight)));
    }

    /// <summary>
    /// Selects an item: a plain call selects it alone unless it is already selected (where it keeps
    /// the selection, so a group can still be dragged), and an additive call toggles it in or out.
    /// </summary>
    public void SelectItem(BoardItemViewModel item, bool additive)
    {
        if (App?.ActiveBoard is not { } board)
        {
            return;
        }
        if (additive)
        {
            item.IsSelected = !item.IsSelected;
        }
        else if (!item.IsSelected)
        {
            foreach (var other in board.Items)
            {
                // Every item is set, not only the new one, so exactly one item stays selected.
                other.IsSelected = ReferenceEquals(other, item);
            }
        }
    }

    private static T? FindAncestor<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = ParentOf(child);
        // This returns null when no ancestor is a T, including when the child is the root.
        while (parent is not null and not T)
        {
            parent = ParentOf(parent);
        }
        return parent as T;
    }

    // Visuals go up the visual tree, others such as a text run inside a TextBlock up the logical
    // tree, since the visual tree has no parent for them.
    private static DependencyObject? ParentOf(DependencyObject node) =>
        node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);

    /// <summary>Frames the selection's bounding box, with corner handles, when two or more items
    /// are selected.</summary>
    public void UpdateGroupOverlay()
    {
        SyncSelectionOverlay();
        UpdateItemFocusModeFromViewport();

        GroupHandleNw.Visibility = GroupHandleNe.Visibility = GroupHandleSw.Visibility = GroupHandleSe.Visibility = Visibility.Collapsed;
        GroupBBoxRect.Visibility = Visibility.Collapsed;
        GroupBBoxMarks.Visibility = Visibility.Collapsed;
        // Everything is hidden and the box cleared first, so every early return below leaves no
        // stale frame.
        _selectionBox = Rect.Empty;
        if (App?.ActiveBoard is not { } overlayBoard)
        {
            ItemsHost.SetSeveralSelected(false);
            return;
        }

        var selected = overlayBoard.Items.Where(i => i.IsSelected).ToList();
        ItemsHost.SetSeveralSelected(selected.Count >= 2);

        if (selected.Count < 2)
        {
            return;
        }

        var minX = selected.Min(i => i.X);
        var minY = selected.Min(i => i.Y);
        var maxX = selected.Max(i => i.X + i.Width);
        var maxY = selected.Max(i => i.Y + i.Height);
        _selectionBox = new Rect(minX, minY, maxX - minX, maxY - minY);
        PlaceSelectionBox();
        GroupBBoxRect.Visibility = Visibility.Visible;
        GroupBBoxMarks.Visibility = Visibility.Visible;
        // The frame sits above the items, and its handles above the frame.
        Panel.SetZIndex(GroupBBoxRect, 900);
        Panel.SetZIndex(GroupBBoxMarks, 900);
        foreach (var handle in new[] { GroupHandleNw, GroupHandleNe, GroupHandleSw, GroupHandleSe })
        {
            handle.Visibility = Visibility.Visible;
            Panel.SetZIndex(handle, 901);
        }
    }

    private void PlaceSelectionBox()
    {
        if (_selectionBox.IsEmpty)
        {
            return;
        }
        // A zero zoom falls back to 1, so the screen-constant sizes below never divide by zero.
        var zoom = Zoom > 0 ? Zoom : 1;
        // Pushed back out of the union's edges so the frame wraps the items rather than touching them.
        var clearance = SelectionBoxClearance / zoom;
        var box = _selectionBox;
        box.Inflate(clearance, clearance);
        Canvas.SetLeft(GroupBBoxRect, box.X);
        Canvas.SetTop(GroupBBoxRect, box.Y);
        GroupBBoxRect.Width = box.Width;
        GroupBBoxRect.Height = box.Height;
        GroupBBoxRect.StrokeThickness = ItemRenderer.SelectionThickness / zoom;
        var radius = (App?.RoundedCorners ?? true) ? SelectionBoxRadius / zoom : 0;
        GroupBBoxRect.RadiusX = radius;
        GroupBBoxRect.RadiusY = radius;
        // Same corner marks as the single-item box, but heavier: this frame is the group's.
        GroupBBoxMarks.Data = CornerMarks.Build(box, radius, arm: CornerMarks.Arm / zoom);
        GroupBBoxMarks.StrokeThickness = CornerMarks.Thickness / zoom;
        // The handles sit on the corner marks' arcs.
        var cornerInset = CornerMarks.MiddleInset(box, radius);
        PlaceGroupHandle(GroupHandleNw, box.Left + cornerInset, box.Top + cornerInset);
        PlaceGroupHandle(GroupHandleNe, box.Right - cornerInset, box.Top + cornerInset);
        PlaceGroupHandle(GroupHandleSw, box.Left + cornerInset, box.Bottom - cornerInset);
        PlaceGroupHandle(GroupHandleSe, box.Right - cornerInset, box.Bottom - cornerInset);
    }

    /// <summary>Centres a group handle on the given point.</summary>
    private static void PlaceGroupHandle(System.Windows.Controls.Primitives.Thumb handle, double centerX, double centerY)
    {
        // Handles are offset by half their size so their centres land on the given world point;
        // the zoom's counter-scale turns them about that centre, so it stays there at any zoom.
        var half = (double)Application.Current.FindResource("HandleSize") / 2;
        handle.RenderTransformOrigin = new Point(0.5, 0.5);
        Canvas.SetLeft(handle, centerX - half);
        Canvas.SetTop(handle, centerY - half);
    }

    /// <summary>
    /// The selection frame's own corners resize the selection: the corner rule is applied to the
    /// union rect, and each selected item scales with it.
    /// </summary>
    private void GroupResizeThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        if (App?.ActiveBoard is not { } board
            || sender is not System.Windows.Controls.Primitives.Thumb thumb
            || App.MediaLocked)
        {
            return;
        }
        App.FinishLayoutAnimation();
        // The undo point is taken before the selection count check, so a drag that returns early
        // below two items still holds an undo point. It is only pushed once ApplyGroupResize finds
        // snapshots.
        _groupResizeUndoPoint = board.CaptureUndoPoint();
        _groupResizeCorner = (string)thumb.Tag;

        var selected = board.Items.Where(i => i.IsSelected).ToList();
        if (selected.Count < 2)
        {
            return;
        }
        var minX = selected.Min(i => i.X);
        var minY = selected.Min(i => i.Y);
        var maxX = selected.Max(i => i.X + i.Width);
        var maxY = selected.Max(i => i.Y + i.Height);
        _groupBBoxStart = new Rect(minX, minY, maxX - minX, maxY - minY);

        // Carried items join every snapshot and get scaled with the rest.
        var scaled = board.WithCarried(selected);
        _groupResizeStarts = scaled.ToDictionary(i => i, i => new Rect(i.X, i.Y, i.Width, i.Height));
        _groupResizeFontSizes = scaled.Where(Media.TextFit.Applies)
            .ToDictionary(i => i, Media.TextLayout.FontSizeOf);
        _groupResizeOriginPoint = Pointer();
        _isGroupResizing = true;
        _groupResizeFollow = Media.GroupFollow.Begin(board, scaled);
    }

    private void GroupResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Coalesced to one update per rendered frame — see ApplyPendingGroupResize.
        _groupResizePending = true;
        if (!_groupResizeHooked)
        {
            _groupResizeHooked = true;
            CompositionTarget.Rendering += ApplyPendingGroupResize;
        }
    }

    private void ApplyPendingGroupResize(object? sender, EventArgs e)
    {
        if (!_groupResizePending)
        {
            return;
        }
        // The flag is cleared before applying, so a delta that arrives during the apply schedules
        // another pass instead of being lost.
        _groupResizePending = false;
        ApplyGroupResize();
    }

    private void ApplyGroupResize()
    {
        // A zero-width or zero-height start box would divide by zero in the aspect and scale
        // below; an empty snapshot means the drag never got past DragStarted.
        if (_groupResizeStarts.Count == 0 || _groupBBoxStart.Width <= 0 || _groupBBoxStart.Height <= 0)
        {
            return;
        }
        // The undo point is pushed on the first real change, then dropped.
        if (_groupResizeUndoPoint is { } undo)
        {
            App?.ActiveBoard.PushUndoPoint(undo);
        }
        _groupResizeUndoPoint = null;
        var pointer = Pointer();
        // Pointer deltas are in screen pixels; dividing by Zoom turns them into world units, so at
        // 200% zoom a 100px drag moves the corner 50 units.
        var mouseDx = (pointer.X - _groupResizeOriginPoint.X) / Zoom;
        var mouseDy = (pointer.Y - _groupResizeOriginPoint.Y) / Zoom;

        var boxAspect = _groupBBoxStart.Width / _groupBBoxStart.Height;
        var newTarget = ResizeMath.CornerResize(_groupResizeCorner, _groupBBoxStart,
                                                mouseDx, mouseDy,
                                                true, boxAspect,
                                                40,
                                                40);
        if (App is { } groupApp && groupApp.SnapToGrid)
        {
            newTarget = ResizeMath.SnapCorner(_groupResizeCorner, _groupBBoxStart, newTarget, true,
                                              boxAspect, groupApp.Snap,
                                              40, 40);
        }

        // Items scale by the width ratio alone; the box resize keeps the start aspect, so height
        // follows. Example: a 400-wide box dragged to 600 gives scale 1.5, and an item 100 world
        // units right of the anchor moves to 150.
        var scale = newTarget.Width / _groupBBoxStart.Width;
        // The opposite corner of the union — what every item hangs off when scaling.
        var anchorX = _groupResizeCorner.Contains('w') ? _groupBBoxStart.X + _groupBBoxStart.Width : _groupBBoxStart.X;
        var anchorY = _groupResizeCorner.Contains('n') ? _groupBBoxStart.Y + _groupBBoxStart.Height : _groupBBoxStart.Y;

        foreach (var (item, start) in _groupResizeStarts)
        {
            // Positions are scaled about the anchor rather than about each item, so gaps between
            // items grow and shrink with the selection and the anchor corner stays where it was.
            item.X = anchorX + (start.X - anchorX) * scale;
            item.Y = anchorY + (start.Y - anchorY) * scale;
            // Text follows the selection by scaling its font and reflowing, not by stretching.
            if (_groupResizeFontSizes.TryGetValue(item, out var startFont))
            {
                Corkboard.Media.TextFit.ScaleWithArrangement(item, start, startFont, scale);
            }
            else
            {
                // The 40 floor per item matches the box's 40 minimum, but it applies to each item
                // separately, so a small item stops shrinking while the positions keep scaling.
                item.Width = Math.Max(40, start.Width * scale);
                item.Height = Math.Max(40, start.Height * scale);
            }
        }
        _groupResizeFollow?.Update();

        UpdateGroupOverlay();
    }
}
