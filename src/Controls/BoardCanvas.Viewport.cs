using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.ViewModels;
using Corkboard.Services;

namespace Corkboard.Controls;

public partial class BoardCanvas : UserControl
{
    readonly HashSet<(string A, string B)> _selectedWires = new();
    ConnectionSide _portSide = ConnectionSide.Right;
    readonly HashSet<string> _wiredCards = new();
    readonly Dictionary<(string Card, int Slot), WireVisual> _wireVisuals = new();
    HashSet<(string Card, ConnectionSide Side)> _wirePorts = new();
    double _focusBaseZoom = 1;
    public event Action<bool>? ItemFocusModeChanged;
    List<BoardItemViewModel> _shownInFocus = new();
    // Selection chrome the isolation view hides, mapped to the hit-test
    // flag to restore afterwards.
    readonly Dictionary<UIElement, bool> _hitTestBeforeFocus = new();
    // Targets, so a pan gesture can keep panning while zoom is animating.
    double _targetZoom = 1;

    public ObservableCollection<BoardItemViewModel> SelectedOverlayItems { get; } = new();
    readonly SpatialIndex<BoardItemViewModel> _index = new();
    HashSet<BoardItemViewModel> _inView = new();
    readonly FrameMetrics _frameMetrics = new();
    HashSet<BoardItemViewModel> _marqueeSelected = new();
    Dictionary<BoardItemViewModel, Rect> _groupResizeStarts = new();
    Dictionary<BoardItemViewModel, double> _groupResizeFontSizes = new();
    string _groupResizeCorner = "se";
    Rect _selectionBox = Rect.Empty;
    DateTime _lastWheelNotch = DateTime.MinValue;
    Dictionary<BoardItemViewModel, double> _keyboardTransformFontSizes = new();
    Dictionary<BoardItemViewModel, int> _keyboardTransformRotations = new();
    AxisLock _clickDragAxis = new();
    // Set when a pan starts and cleared by Space's first press, so Space's release knows whether
    // it was a tap (which frames) or a hold for panning.
    bool _spacePanned;

    public BoardCanvas()
    {
        InitializeComponent();
        ChromeScale.AttachTo(new UIElement[] { GroupHandleNw, GroupHandleNe, GroupHandleSw, GroupHandleSe });
    }

    static Rect BoundsOf(IEnumerable<BoardItemViewModel> items)
    {
        // Infinity seeds make the first item set every bound.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var i in items)
        {
            minX = Math.Min(minX, i.X);
            minY = Math.Min(minY, i.Y);
            maxX = Math.Max(maxX, i.X + i.Width);
            maxY = Math.Max(maxY, i.Y + i.Height);
        }
        // An empty sequence leaves minX infinite and returns Rect.Empty. Width and height are
        // floored at 1 so a degenerate set still yields a usable rectangle.
        return double.IsInfinity(minX) ? Rect.Empty : new Rect(minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
    }

    void SetViewNow(double zoom, double x, double y)
    {
        // A still-running view tween outranks a direct assignment, so a
        // jump landing during one would be overwritten a frame later.
        if (HasAnimatedProperties)
        {
            // Passing null removes each animation clock, so the local values set below take
            // effect.
            BeginAnimation(ZoomProperty, null);
            BeginAnimation(OffsetXProperty, null);
            BeginAnimation(OffsetYProperty, null);
        }
        // Targets are written with the values so a later gesture starts from where the view
        // actually is.
        _targetZoom = zoom;
        _targetOffsetX = x;
        _targetOffsetY = y;
        Zoom = zoom;
        OffsetX = x;
        OffsetY = y;
    }

    /// <summary>
    /// Freezes the view at its current animated values and makes them the new targets.
    /// </summary>
    void FinishViewAnimation() => SetViewNow(Zoom, OffsetX, OffsetY);

    void OnBoardFocusChanged(object? sender, EventArgs e)
    {
        // The focused set is captured at the moment focus begins. Leaving focus raises the exit
        // before the view and chrome are rebuilt.
        if (App is { ActiveBoard: { IsFocusing: true } b }) _shownInFocus = b.InFocus.ToList();
        else RaiseIsolationChanged(false);
        RecomputeVisible(App?.ActiveBoard);
        InvalidateConnections();
        SyncSelectionOverlay();
        UpdateGridBrush();
        if (IsIsolating)
        {
            // The minimap still solves a view and draws the current one,
            // which the isolation frame has replaced.
            _minimapHeld = false;
            MinimapOverlay.Visibility = Visibility.Collapsed;
        }
        HideSelectionChrome(IsIsolating);
        RaiseIsolationChanged(IsIsolating);
        // Exiting puts the view back where it was before isolating.
        if (!IsIsolating && _viewBeforeFocus is (var z, var x, var y))
        {
            _viewBeforeFocus = null;
            SetViewNow(z, x, y);
        }
    }

    void HideSelectionChrome(bool hide)
    {
        ItemsHost.SetSelectionHidden(hide);
        UIElement[] chrome = { SelectionChrome, GroupBBoxRect, GroupBBoxMarks,
                               GroupHandleNw, GroupHandleNe, GroupHandleSw, GroupHandleSe,
                               SelectionMarquee, TransformHud, TextToolbar, NoteCardBar, GroupBar };
        foreach (UIElement e in chrome)
        {
            if (hide)
            {
                // TryAdd keeps the flag captured on the first hide. A repeated hide would
                // otherwise record the already-forced false and restore that.
                _hitTestBeforeFocus.TryAdd(e, e.IsHitTestVisible);
                e.Opacity = 0;
                e.IsHitTestVisible = false;
            }
            else if (_hitTestBeforeFocus.Remove(e, out bool wasHit))
            {
                e.Opacity = 1;
                e.IsHitTestVisible = wasHit;
            }
        }
    }

    void RaiseIsolationChanged(bool isolating)
    {
        // Raises only on a real change, so the several call sites can report the same state
        // without firing duplicate events.
        if (_isolationRaised == isolating) return;
        _isolationRaised = isolating;
        IsolationChanged?.Invoke(isolating);
    }

    bool PageWheel(MouseWheelEventArgs e)
    {
        var page = HitTestItem(ScreenToWorld(e.GetPosition(RootGrid)));
        if (page?.Type != BoardItemType.Page || !page.HasPage) return false;
        // Plain wheel scrolls the page only when it is the single selection:
        // with anything else selected the gesture is meant for that item, not
        // silently consumed by a page hidden under it.
        ModifierKeys mods = Keyboard.Modifiers;
        bool justThisPage = ReferenceEquals(OnlySelected(), page);
        // Ctrl+wheel scrolls a page under the cursor whatever is selected; a plain wheel scrolls
        // it only when it is the single selection. Any other modifier combination leaves the event
        // to other handlers.
        if (mods != ModifierKeys.Control && !(mods == ModifierKeys.None && justThisPage)) return false;
        // A standard wheel notch reports a Delta of 120, so one notch moves PageWheelStep screen
        // pixels. Scrolling down gives a negative Delta, which turns into a positive scroll.
        ScrollPageOnScreen(page, -e.Delta / 120d * PageWheelStep);
        e.Handled = true;
        return true;
    }

    internal void ScrollPageOnScreen(BoardItemViewModel page, double screenPixels)
    {
        // Converts screen pixels into page units. A 400-wide card showing an 800-wide page at zoom
        // 2 gives perScreen 1, so 100 screen pixels scroll 100 page units. A zero or negative
        // ratio skips the scroll instead of dividing by it.
        double perScreen = page.Width / page.PageWidth * Zoom;
        if (perScreen > 0) page.ScrollPageBy(screenPixels / perScreen);
    }

    BoardItemViewModel? OnlySelected()
        => App?.ActiveBoard?.SelectedItems.ToList() is { Count: 1 } sel ? sel[0] : null;

    // Page Up/Down and Home/End act on the selected page while no modifier
    // is held.
    bool PageKeyDown(KeyEventArgs e)
    {
        // Any held modifier leaves these keys to other bindings.
        if (Keyboard.Modifiers != ModifierKeys.None) return false;
        if (OnlySelected() is not { Type: BoardItemType.Page, HasPage: true } page) return false;
        double step = page.PageViewHeight * 0.9; // one screenful, leaving the line you read last
        switch (e.Key)
        {
            case Key.PageDown: page.ScrollPageBy(step); break;
            case Key.PageUp: page.ScrollPageBy(-step); break;
            case Key.Home: page.ScrollPageTo(0); break;
            case Key.End: page.ScrollPageTo(page.MaxPageScroll); break;
            default: return false;
        }
        e.Handled = true;
        return true;
    }

    #region Zoom/pan dependency properties

    /// <summary>
    /// Every write is clamped, including animated and restored values, so Zoom never leaves
    /// MinZoom..MaxZoom.
    /// </summary>
    public double Zoom { get => (double)GetValue(ZoomProperty); set => SetValue(ZoomProperty, Math.Clamp(value, MinZoom, MaxZoom)); }
    public double OffsetX { get => (double)GetValue(OffsetXProperty); set => SetValue(OffsetXProperty, value); }
    public double OffsetY { get => (double)GetValue(OffsetYProperty); set => SetValue(OffsetYProperty, value); }

    AppViewModel? App => DataContext as AppViewModel;

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Before load there is no layout to cull against, so the next load or track handles it.
        if (IsLoaded)
            RecomputeVisible(_trackedBoard);
    }

    #endregion

    // --- Rendering ---

    void TrackBoard(BoardViewModel? board)
    {
        if (board is not null)
        {
            // A zero or negative stored scale would divide by zero in the world-space maths, so it
            // falls back to 1. Set through SetViewNow, as a view tween left holding from the last
            // board would outrank plain assignments.
            SetViewNow(board.Scale <= 0 ? 1 : board.Scale, board.PanX, board.PanY);
            // A board could arrive with a view that shows none of it (saved
            // while off-screen, or written by an older build).
            EnsureViewportShowsContent(board);
        }
        // Subscriptions and index work happen only on an actual board switch. Re-tracking the same
        // board only refreshes the view and visibility.
        if (!ReferenceEquals(_trackedBoard, board))
        {
            ResetConnectionState();
            if (_trackedBoard is not null)
            {
                _trackedBoard.Items.CollectionChanged -= OnBoardItemsCollectionChanged;
                _trackedBoard.SelectionBatchEnded -= OnSelectionBatchEnded;
                _trackedBoard.FocusChanged -= OnBoardFocusChanged;
                // Nothing the previous board switched into survives it.
                _trackedBoard.SetFocus(null);
                _viewBeforeFocus = null;
                RaiseIsolationChanged(false);
                foreach (var old in _trackedBoard.Items)
                {
                    old.PropertyChanged -= OnBoardItemPropertyChanged;
                    old.SetInView(false, 0);
                    old.ReleaseImageRequests(); // drop pending loads so they can't pollute the cache
                }
                // Release the old board's decoded images now instead of
                // waiting for the collector.
                ImageDecodeService.Instance.ClearMemory();
            }
            // Skipped on the first board, when nothing can be playing yet.
            if (_trackedBoard is not null) ItemsHost.ForceSilence(); // going to zero must be immediate, not ramped
            _trackedBoard = board;
            _spaceZoomedIn = false;         // new board = clean space-toggle state
            if (_trackedBoard is not null)
            {
                _trackedBoard.Items.CollectionChanged += OnBoardItemsCollectionChanged;
                _trackedBoard.SelectionBatchEnded += OnSelectionBatchEnded;
                _trackedBoard.FocusChanged += OnBoardFocusChanged;
                foreach (var item in _trackedBoard.Items)
                    item.PropertyChanged += OnBoardItemPropertyChanged;
                PrewarmVideoPosters(_trackedBoard);
            }
            // The index is also rebuilt, as empty, when the board becomes null.
            RebuildIndex(_trackedBoard);
        }
        RecomputeVisible(board);
        SyncSelectionOverlay();
        ShowHome(board is null);
    }

    /// <summary>
    /// The logo, and the recent boards unless the settings turned them off, belong to the home
    /// screen, where no board is open.
    /// </summary>
    void ShowHome(bool home)
    {
        EmptyBoardLogo.Visibility = home ? Visibility.Visible : Visibility.Collapsed;
        HomeRecent.Visibility = home && App?.Settings.RecentOnEmptyBoard != false ? Visibility.Visible : Visibility.Collapsed;
    }

    void EnsureViewportShowsContent(BoardViewModel board)
    {
        // With no items there is nothing to frame, so the stored view is kept.
        if (board.Items.Count == 0) return;
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var i in board.Items)
        {
            minX = Math.Min(minX, i.X);
            minY = Math.Min(minY, i.Y);
            maxX = Math.Max(maxX, i.X + i.Width);
            maxY = Math.Max(maxY, i.Y + i.Height);
        }
        // Before the first layout there is no size yet; assume a typical window.
        double viewW = ActualWidth > 0 ? ActualWidth : 1280;
        double viewH = ActualHeight > 0 ? ActualHeight : 800;
        double left = -OffsetX / Zoom, top = -OffsetY / Zoom;
        double right = left + viewW / Zoom, bottom = top + viewH / Zoom;
        // An overlap test on the two rectangles. Any intersection means some content is visible,
        // and the view is kept.
        if (right > minX && left < maxX && bottom > minY && top < maxY) return;
        // Fit everything with a margin, never zooming in past 1:1.
        double contentW = Math.Max(1, maxX - minX + 320);
        double contentH = Math.Max(1, maxY - minY + 320);
        Zoom = Math.Clamp(Math.Min(viewW / contentW, viewH / contentH), 0.15, 1);
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        // Puts the content centre at the viewport centre under the new zoom.
        OffsetX = viewW / 2 - cx * Zoom;
        OffsetY = viewH / 2 - cy * Zoom;
        SyncAnimationTargets();
    }

    // Poster thumbnails are disk reads; queue them for every video up front,
    // nearest the view first, so a poster is ready by the time its card is on
    // screen.
    static void PrewarmVideoPosters(BoardViewModel board)
    {
        // Uses the board's saved pan and scale because the control's own view may not be applied
        // yet. The top-left of the saved view is the point distances are measured from.
        double z = board.Scale <= 0 ? 1 : board.Scale;
        double cx = -board.PanX / z, cy = -board.PanY / z;
        foreach (var i in board.Items
                     .Where(i => i.Type is BoardItemType.Video)
                     .OrderBy(i => Math.Abs(i.X - cx) + Math.Abs(i.Y - cy)))
        {
            string? path = i.LinkedVideoPath ?? i.SourceFilePath;
            // Missing files are skipped so no read is queued for them. The completion callback is
            // empty because the poster only needs to land in the cache.
            if (path is null || !File.Exists(path)) continue;
            VideoPosterService.RequestAsync(path, () => { });
        }
    }

    void OnSelectionBatchEnded()
    {
        // Adding to a selection clears any wire picked before it, regardless
        // of which path added the item - keeps a wire-derived plate and the
        // wire it came from from coexisting in the UI.
        if (_trackedBoard?.HasSelection ?? false) ClearSelectedWires();
        InvalidateWireFeedback();
        if (!_isMarqueeSelecting) SyncSelectionOverlay();
        _spaceZoomedIn = false; // a new selection releases space's remembered view
    }

    void OnBoardItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Geometry changes feed the wire layout. The index and overlay are updated further down.
        if (e.PropertyName is "X" or "Y" or "Width" or "Height"
            && sender is BoardItemViewModel moved) NoteCardMoved(moved);
        else if (e.PropertyName == "Connections") InvalidateConnections();
        if (e.PropertyName == "IsSelected"
            && _trackedBoard?.SelectionBatching == true) return;
        if (e.PropertyName == "IsSelected" && sender is BoardItemViewModel si && si.IsSelected)
            ClearSelectedWires();
        if (e.PropertyName == "IsSelected") InvalidateWireFeedback();
        if (e.PropertyName == "IsSelected" && !_isMarqueeSelecting)
        {
            SyncSelectionOverlay();
            _spaceZoomedIn = false; // a new selection releases space's remembered view
        }
        if (sender is BoardItemViewModel item
            && e.PropertyName is "X" or "Y" or "Width" or "Height")
        {
            // Re-indexing on every geometry change keeps spatial queries in step with moves. It
            // also picks up the position of newly added items when it arrives. Culling then runs
            // once on the next frame, so a card moved into view is drawn without waiting for a pan.
            _index.Set(item, BoxOf(item));
            RequestCullingOnNextFrame();
            // A group resize drives the overlay itself, so per-item updates are skipped while it
            // runs.
            if (item.IsSelected && !_isGroupResizing) UpdateGroupOverlay();
        }
    }

    static Box BoxOf(BoardItemViewModel item)
        => new(item.X, item.Y, item.Width, item.Height);

    void RebuildIndex(BoardViewModel? board)
    {
        _index.Clear();
        _inView = new HashSet<BoardItemViewModel>();
        if (board is null) return;
        // Every item belongs here, even out of focus; focus filtering happens
        // after the query.
        foreach (var item in board.Items)
            _index.Set(item, BoxOf(item));
    }

    void RecomputeVisible(BoardViewModel? board)
    {
        // Sync with an empty array removes every realized card when no board is tracked.
        if (board is null) { ItemsHost.Sync(Array.Empty<BoardItemViewModel>()); return; }
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            // Without a viewport there is nothing to cull against, so every
            // card counts as in view.
            foreach (var item in board.Items) item.SetInView(true, item.Width * Zoom);
            _inView = new(board.Items);
            ItemsHost.Sync(board.Items.ToList());
            return;
        }
        // Anything still queued was decoding for a view that is no longer on
        // screen.
        ImageDecodeService.Instance.DropPending();
        var view = ViewportInWorld();
        // Distance from the view centre orders this view's loads.
        var center = ScreenToWorld(new(ActualWidth / 2, ActualHeight / 2));
        var visible = _index.Query(new Box(view.X, view.Y, view.Width, view.Height));
        // Focus filtering happens after the spatial query, matching how the index is built.
        if (board.IsFocusing) visible.RemoveAll(board.IsOutOfFocus);
        // The item of an active crop has to stay visible or the crop has no
        // target.
        if (_cropItem is { } cropped && !visible.Contains(cropped)) visible.Add(cropped);
        // Back-to-front by ZIndex so nested children (which render in the canvas
        // panel, not their parent's control template) draw above their containers.
        visible.Sort((a, b) => a.ZIndex.CompareTo(b.ZIndex));
        var visibleSet = new HashSet<BoardItemViewModel>(visible);
        // Only items leaving view are told so, instead of every item on the board.
        foreach (var prev in _inView) if (!visibleSet.Contains(prev)) prev.SetInView(false, prev.Width * Zoom);
        _inView = visibleSet;
        foreach (var item in visible)
        {
            item.SetInView(true, item.Width * Zoom);
            double dx = item.X + item.Width / 2 - center.X;
            double dy = item.Y + item.Height / 2 - center.Y;
            // Device-pixel backing: use the window's current scale. Per-monitor
            // DPI changes fire through OnDpiChanged instead.
            var dpi = VisualTreeHelper.GetDpi(this);
            item.UpdatePhotoView(
                new Rect(ScreenToWorld(new Point(0, 0)), ScreenToWorld(new Point(ActualWidth, ActualHeight))),
                Zoom * Math.Max(dpi.DpiScaleX, dpi.DpiScaleY));
            item.SetDetail(item.PictureWidth * Zoom * Math.Max(dpi.DpiScaleX, dpi.DpiScaleY),
                Math.Sqrt(dx * dx + dy * dy));
        }
        ItemsHost.SetViewportCentre(center);
        ItemsHost.SetViewport(new Rect(ScreenToWorld(new Point(0, 0)),
            ScreenToWorld(new Point(ActualWidth, ActualHeight))));
        ItemsHost.Sync(visible);
        StartMediaReaper();
    }

    void OnBoardItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        InvalidateConnections();
        // Removed items are unhooked and dropped from index and view tracking. Otherwise a removed
        // card would stay queryable and keep receiving events.
        if (e.OldItems is not null) foreach (BoardItemViewModel o in e.OldItems)
        {
            o.PropertyChanged -= OnBoardItemPropertyChanged;
            _index.Remove(o);
            _inView.Remove(o);
            // Without this a playing video would keep playing after it left the
            // board (and the canvas) entirely.
            ItemsHost.ForceStop(o);
        }
        if (e.NewItems is not null) foreach (BoardItemViewModel n in e.NewItems)
            {
                n.PropertyChanged += OnBoardItemPropertyChanged;
                // Right after adding, the new item's X/Y may be unset. Index first
                // at whatever box it has, then re-index when the position lands.
                _index.Set(n, BoxOf(n));
            }
        // A Reset carries no OldItems, so the whole index is rebuilt from the board.
        if (e.Action == NotifyCollectionChangedAction.Reset) RebuildIndex(_trackedBoard);
        RecomputeVisible(_trackedBoard);
        SyncSelectionOverlay();
    }

    // Rebuilds the overlay collection from the selected items. Called whenever a
    // selection changes, the board changes, or an item finishes a resize, but never
    // on pan/zoom (the selected set doesn't change there, so nothing to do).
    //
    // Final states are compared so the collection only changes when the membership
    // actually does: a transient false-then-true (the single-selection clear) would
    // otherwise make ItemsControl tear down and rebuild its containers - replaying
    // each overlay's entrance - and then do it again one frame later.
    public void SyncSelectionOverlay()
    {
        EndCropIfOrphaned();
        var board = App?.ActiveBoard;
        if (board is null) { SelectedOverlayItems.Clear(); return; }
        var selected = new HashSet<BoardItemViewModel>(board.Items.Where(i => i.IsSelected));
        int selectedCount = selected.Count;
        // A different set means the user picked something new, so the colour
        // bar shouldn't carry the previous stroke state into the next pick.
        if (!selected.SetEquals(SelectedOverlayItems)) _groupColoursVisible = false;
        // The marquee owns the overlay collection while it's dragging.
        if (_isMarqueeSelecting) return;
        // One control per selected item, none at all past the cap.
        if (selectedCount > MostOverlayControls) selected.Clear();
        // Removal runs backwards so RemoveAt does not shift the indices still to be visited. Only
        // additions and removals that are actually needed are made, so unchanged overlays keep
        // their containers.
        var currentSet = new HashSet<BoardItemViewModel>(SelectedOverlayItems);
        for (int i = SelectedOverlayItems.Count - 1; i >= 0; i--)
            if (!selected.Contains(SelectedOverlayItems[i])) SelectedOverlayItems.RemoveAt(i);
        foreach (var item in selected)
            if (!currentSet.Contains(item)) SelectedOverlayItems.Add(item);
        UpdatePlayerBar();
        UpdateScrubBar();
        UpdateGroupBar();
        UpdatePdfBar();
    }

    #region Transform property callback

    static void OnTransformChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BoardCanvas c) c.ApplyTransform();
    }

    void ApplyTransform()
    {
        ScaleTransformPart.ScaleX = Zoom;
        ScaleTransformPart.ScaleY = Zoom;
        TranslateTransformPart.X = OffsetX;
        TranslateTransformPart.Y = OffsetY;
        // The board keeps its view, so it is saved with it and comes back with it. While a switch
        // is under way the view still belongs to the board being left, and while isolating the
        // view is the focus's, which leaving it puts back.
        if (_trackedBoard is { } viewed && ReferenceEquals(viewed, App?.ActiveBoard) && !IsIsolating)
            (viewed.Scale, viewed.PanX, viewed.PanY) = (Zoom, OffsetX, OffsetY);
        UpdateGridBrush();
        ConnectionTransformChanged();
        ItemsHost.SetBoardZoom(Zoom);
        ChromeScale.SetZoom(Zoom);
        PlaceSelectionBox();
        UpdatePlayerBar();
        UpdateScrubBar();
        UpdateGroupBar();
        UpdatePdfBar();
        // The crop layer paints in world space and picks up the pan/zoom on
        // its own; only the HUD is a child of this canvas. It gets the frame
        // without invalidating, so moving the view doesn't redraw the dim.
        CropLayer.SetZoom(Zoom);
        if (IsCropping) UpdateCropHud();
        if (_minimapHeld) UpdateMinimap();
        UpdateCulling();
        UpdateItemFocusModeFromViewport();
        // The note colour strip moves with the toolbar.
        UpdateTextToolbarPosition();
    }

    #endregion

    public void SetWindowGestureActive(bool active) => ItemsHost.SetWindowGestureActive(active);

    public void SilenceAudio() => ItemsHost.Silence();

    // Coalesces culling requests into a single pass on the next rendered frame.
    void RequestCullingOnNextFrame()
    {
        // Repeat requests within a frame collapse into the single handler already queued.
        if (_cullingQueued) return;
        _cullingQueued = true;
        CompositionTarget.Rendering += RunQueuedCulling;
    }

    void RunQueuedCulling(object? sender, EventArgs e)
    {
        // Unsubscribing first makes the handler run once per request and allows a new request
        // during UpdateCulling.
        CompositionTarget.Rendering -= RunQueuedCulling;
        _cullingQueued = false;
        UpdateCulling();
    }

    void UpdateCulling()
    {
        var board = App?.ActiveBoard;
        if (board is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        RecomputeVisible(board);
    }

    Rect ViewportInWorld()
    {
        // The margin is given in screen pixels and converted to world units, so it keeps a
        // constant on-screen size. The 0.0001 floor guards against dividing by zero.
        double margin = CullMargin / Math.Max(Zoom, 0.0001);
        var v = new Rect(ScreenToWorld(new Point(0, 0)), ScreenToWorld(new Point(ActualWidth, ActualHeight)));
        v.Inflate(margin, margin);
        return v;
    }
}
