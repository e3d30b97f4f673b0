using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

/// <summary>
/// Draws the cards that are on screen at this moment, each as its own retained <see cref="DrawingVisual"/>.
/// </summary>
public sealed class MediaCanvasPanel : FrameworkElement
{
    private static readonly HashSet<string> RedrawProperties = new()
    {
        nameof(BoardItemViewModel.RegionalPicture),
        nameof(BoardItemViewModel.IsImporting),
        nameof(BoardItemViewModel.Image),
        nameof(BoardItemViewModel.GifSource),
        nameof(BoardItemViewModel.PdfPageImage),
        nameof(BoardItemViewModel.PdfPageIndex),
        nameof(BoardItemViewModel.PdfPageCount),
        nameof(BoardItemViewModel.IsPdfLoading),
        nameof(BoardItemViewModel.Width),
        nameof(BoardItemViewModel.Height),
        nameof(BoardItemViewModel.Crop),
        nameof(BoardItemViewModel.Rotation),
        nameof(BoardItemViewModel.PageScrollY),
        nameof(BoardItemViewModel.HasPage),
        nameof(BoardItemViewModel.NoteText),
        nameof(BoardItemViewModel.NoteColorHex),
        nameof(BoardItemViewModel.GroupColorHex),
        nameof(BoardItemViewModel.FontSize),
        nameof(BoardItemViewModel.IsBold),
        nameof(BoardItemViewModel.IsItalic),
        nameof(BoardItemViewModel.IsUnderline),
        nameof(BoardItemViewModel.FontFamilyName),
        nameof(BoardItemViewModel.TextColorHex),
        nameof(BoardItemViewModel.TextAlign),
        nameof(BoardItemViewModel.TextAutoWidth),
        nameof(BoardItemViewModel.DurationLabel),
        nameof(BoardItemViewModel.HasMedia),
        nameof(BoardItemViewModel.HasVideo),
        nameof(BoardItemViewModel.HasPreview),
        nameof(BoardItemViewModel.LinkTitle),
        nameof(BoardItemViewModel.LinkHost),
        nameof(BoardItemViewModel.KeepDecoderOpen),
        nameof(BoardItemViewModel.LinkPrice),
        nameof(BoardItemViewModel.LinkAvailability),
        nameof(BoardItemViewModel.LinkChecking),
        nameof(BoardItemViewModel.IsLargeEnoughToPlay),
        nameof(BoardItemViewModel.IsHovered),
        nameof(BoardItemViewModel.IsEditing),
    };

    private readonly VisualCollection _visuals;
    private readonly Dictionary<BoardItemViewModel, DrawingVisual> _byItem = new();
    private readonly Dictionary<BoardItemViewModel, TranslateTransform> _placement = new();
    private readonly Dictionary<BoardItemViewModel, DrawingVisual> _badges = new();
    private static readonly HashSet<string> BadgeProperties = new()
    {
        nameof(BoardItemViewModel.Width),
        nameof(BoardItemViewModel.Height),
        nameof(BoardItemViewModel.DurationLabel),
        nameof(BoardItemViewModel.HasMedia),
        nameof(BoardItemViewModel.HasPdf),
        nameof(BoardItemViewModel.PdfPageIndex),
        nameof(BoardItemViewModel.PdfPageCount),
        nameof(BoardItemViewModel.IsPdfLoading),
    };

    private readonly Dictionary<BoardItemViewModel, DrawingVisual> _selections = new();
    private bool _selectionHidden;

    private bool _severalSelected;

    private readonly List<BoardItemViewModel> _order = new();
    private readonly Dictionary<BoardItemViewModel, DrawingVisual> _titles = new();
    private static readonly HashSet<string> TitleProperties = new()
    {
        nameof(BoardItemViewModel.NoteText),
        nameof(BoardItemViewModel.GroupColorHex),
        nameof(BoardItemViewModel.Width),
        nameof(BoardItemViewModel.IsEditing),
        nameof(BoardItemViewModel.IsReferenceSet),
        nameof(BoardItemViewModel.Height),
        nameof(BoardItemViewModel.IsSelected),
    };

    private readonly ScaleTransform _titleScale = new(1, 1);

    private bool _cornerMarks = true;

    private readonly Dictionary<BoardItemViewModel, object?> _lastDrawnImage = new();

    /// <summary>Cards whose source is still arriving, so the picture can be drawn once it lands.</summary>
    private readonly HashSet<BoardItemViewModel> _arriving = new();
    private DispatcherTimer? _arrivingTimer;

    private readonly ScaleTransform _badgeScale = new(1, 1);
    private double _boardZoom = 1;
    private readonly HashSet<BoardItemViewModel> _fadingBadges = new();
    private DateTime _lastFadeTick = DateTime.UtcNow;
    private static readonly TimeSpan BadgeFadeDuration = TimeSpan.FromMilliseconds(120);
    private const double BadgeGrowsUntilZoom = 1.5;

    private bool _badgeFadeHooked;

    /// <summary>Clips that have a real decoder open, shared and reference-counted.</summary>
    private readonly Dictionary<BoardItemViewModel, VideoClip> _clips = new();

    /// <summary>Clips that are actually running, a subset of <see cref="_clips"/>.</summary>
    private readonly HashSet<BoardItemViewModel> _playing = new();

    /// <summary>Clips that have put a frame on their card, so the loader knows when to step aside.</summary>
    private readonly HashSet<BoardItemViewModel> _frameDrawn = new();

    private bool _openDrainHooked;
    private const int MaxOpenAttempts = 3;
    private readonly Queue<BoardItemViewModel> _pendingOpens = new();
    private readonly HashSet<BoardItemViewModel> _queued = new();

    /// <summary>Clips that would not open at all, so the list stops retrying them.</summary>
    private readonly HashSet<BoardItemViewModel> _unplayable = new();
    private readonly Dictionary<BoardItemViewModel, int> _openAttempts = new();
    private HashSet<BoardItemViewModel> _allowedToPlay = new();
    private Point _viewportCentre;

    /// <summary>
    /// The part of the world currently on screen, so clips above the quota that are not in
    /// view give their decoder back instead of merely stopping.
    /// </summary>
    private Rect _viewport = Rect.Empty;

    private readonly Dictionary<BoardItemViewModel, DrawingVisual> _loaders = new();
    private readonly Dictionary<BoardItemViewModel, long> _loadingSince = new();
    private readonly HashSet<BoardItemViewModel> _loaderDrawn = new();

    /// <summary>How long a clip must be loading before the loader appears.</summary>
    private const long LoaderDelay = 250;

    /// <summary>How long the loader stays before it stops claiming the card.</summary>
    private const long LoaderGivesUp = 20000;
    private const double LoaderNeedsWidth = 56;

    private BoardItemViewModel? _audible;
    private BoardItemViewModel? _persistentAudible;
    private bool _videoRenderHooked;
    private bool _windowGesture;

    private readonly Dictionary<BoardItemViewModel, int> _gifFrame = new();
    private readonly HashSet<BoardItemViewModel> _pausedByHand = new();

    /// <summary>Decoded GIF frames shared by every card showing the same file.</summary>
    private static readonly Dictionary<string, GifAnimation> GifFrameCache = new();

    /// <summary>Use order, oldest first, for the frame cache.</summary>
    private static readonly LinkedList<string> GifRecency = new();

    private static long _gifCachedBytes;
    private const long GifCacheBudgetBytes = 256L << 20;

    private readonly HashSet<string> _gifRequested = new(StringComparer.OrdinalIgnoreCase);
    private DispatcherTimer? _gifTimer;
    private readonly Dictionary<BoardItemViewModel, DateTime> _gifFrameDue = new();

    private static readonly TimeSpan GifTick = TimeSpan.FromMilliseconds(16);

    public MediaCanvasPanel()
    {
        _visuals = new VisualCollection(this);
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

        DataContextChanged += (_, args) =>
        {
            if (args.OldValue is AppViewModel previous)
            {
                previous.PropertyChanged -= OnAppPropertyChanged;
            }

            if (args.NewValue is AppViewModel current)
            {
                current.PropertyChanged += OnAppPropertyChanged;
            }
        };
    }

    private void OnAppPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AppViewModel.MediaPaused)
            or nameof(AppViewModel.RoundedCorners)
            or nameof(AppViewModel.IsDarkMode))
        {
            RedrawAll();
        }

        if (e.PropertyName == nameof(AppViewModel.MediaPaused))
        {
            AppLog.Note("media", $"Pause all: {(sender as AppViewModel)?.MediaPaused}");
            ApplyPlayback();
        }
    }

    protected override int VisualChildrenCount => _visuals.Count;

    protected override Visual GetVisualChild(int index) => _visuals[index];

    /// <summary>Creates or removes a drawing for each item so the panel shows exactly <paramref name="visible"/>.</summary>
    public void Sync(IReadOnlyList<BoardItemViewModel> visible)
    {
        HashSet<BoardItemViewModel> wanted = new(visible);
        int removed = 0;
        int added = 0;

        foreach (BoardItemViewModel leaving in _byItem.Keys.Where(i => !wanted.Contains(i)).ToList())
        {
            Remove(leaving);
            removed++;
        }

        foreach (BoardItemViewModel item in visible)
        {
            if (_byItem.ContainsKey(item))
            {
                continue;
            }

            added++;

            DrawingVisual container = new();
            TranslateTransform placement = new(item.X, item.Y);
            container.Transform = placement;

            // Hover badges: DrawHoverBadge labels GIFs, videos, PDFs and saved pages.
            if (item.Type is BoardItemType.Link or BoardItemType.Gif or BoardItemType.Video
                or BoardItemType.Pdf or BoardItemType.Page)
            {
                DrawingVisual badge = new() { Opacity = item.IsHovered ? 1 : 0, Transform = _badgeScale };
                container.Children.Add(badge);
                _badges[item] = badge;
            }

            if (item.Type == BoardItemType.Video)
            {
                DrawingVisual loader = new();
                container.Children.Add(loader);
                _loaders[item] = loader;
            }

            if (item.Type == BoardItemType.Group)
            {
                DrawingVisual title = new() { Transform = _titleScale };
                container.Children.Add(title);
                _titles[item] = title;
            }

            DrawingVisual selection = new();
            container.Children.Add(selection);
            _selections[item] = selection;

            int at = InsertionPointFor(item);
            _visuals.Insert(at, container);
            // The drawing order in _visuals and the item order in _order are kept index for index,
            // so both are inserted at the same position; Restack and Remove rely on that match.
            _order.Insert(at, item);

            _byItem[item] = container;
            _placement[item] = placement;
            item.PropertyChanged += OnItemPropertyChanged;

            Redraw(item);
            RedrawBadge(item);
            RedrawTitle(item);
            RedrawSelection(item);
        }

        if (removed > 0 || added > 0)
        {
            AppLog.Note("canvas", $"Visible set changed: +{added} -{removed}, now {_byItem.Count}");
        }

        ApplyPlayback();
    }

    /// <summary>Where a card belongs among those already on screen.</summary>
    private int InsertionPointFor(BoardItemViewModel item)
    {
        for (int i = 0; i < _order.Count; i++)
        {
            // Strictly greater, so a card whose ZIndex equals others already on screen goes after
            // them. With ZIndex values 1, 2, 2, 5 on screen, a new card at 2 lands at index 3,
            // just before the 5.
            if (_order[i].ZIndex > item.ZIndex)
            {
                return i;
            }
        }

        return _order.Count;
    }

    /// <summary>Moves a card that was sent to the front or back to the right place.</summary>
    private void Restack(BoardItemViewModel item)
    {
        if (!_byItem.TryGetValue(item, out DrawingVisual? container))
        {
            return;
        }

        // The index found in _order is also the card's index in _visuals, because both lists are
        // kept in step; the card is taken out first so InsertionPointFor does not compare it
        // against itself.
        int from = _order.IndexOf(item);
        _order.RemoveAt(from);
        _visuals.RemoveAt(from);

        int at = InsertionPointFor(item);
        _order.Insert(at, item);
        _visuals.Insert(at, container);
    }

    internal IReadOnlyList<BoardItemViewModel> Stacked => _order;

    internal Visual? VisualOf(BoardItemViewModel item)
    {
        return _byItem.GetValueOrDefault(item);
    }

    private void UpdatePlacement(BoardItemViewModel item)
    {
        if (!_placement.TryGetValue(item, out TranslateTransform? transform))
        {
            return;
        }

        transform.X = item.X;
        transform.Y = item.Y;
    }

    private void Remove(BoardItemViewModel item)
    {
        if (!_byItem.TryGetValue(item, out DrawingVisual? container))
        {
            return;
        }

        item.PropertyChanged -= OnItemPropertyChanged;
        StopGifAnimating(item);

        _visuals.Remove(container);
        _order.Remove(item);
        _byItem.Remove(item);
        _placement.Remove(item);
        _lastDrawnImage.Remove(item);
        _badges.Remove(item);
        _loaders.Remove(item);
        _loadingSince.Remove(item);
        _loaderDrawn.Remove(item);
        _titles.Remove(item);
        _selections.Remove(item);
        _fadingBadges.Remove(item);
        SyncBadgeFadeHook();
    }

    /// <summary>Lets go of every decoder and timer at shutdown, where stopping any one keeps the process alive.</summary>
    internal void ReleaseMediaResources()
    {
        if (_openDrainHooked)
        {
            CompositionTarget.Rendering -= DrainPendingOpens;
        }

        _openDrainHooked = false;
        _pendingOpens.Clear();
        _queued.Clear();

        foreach (BoardItemViewModel item in _clips.Keys.ToArray())
        {
            StopVideo(item);
        }

        _gifTimer?.Stop();
        _gifFrame.Clear();
        _gifFrameDue.Clear();
        GifFrameCache.Clear();
        GifRecency.Clear();
        _gifCachedBytes = 0;
    }

    /// <summary>Stops one card's decoder now, for when its clip has gone while the card stays.</summary>
    public void ForceStop(BoardItemViewModel item)
    {
        StopVideo(item);
        VideoPosterService.Forget(item.PosterCacheKey);
    }

    private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not BoardItemViewModel item || e.PropertyName is null)
        {
            return;
        }

        if (e.PropertyName is nameof(BoardItemViewModel.X) or nameof(BoardItemViewModel.Y))
        {
            UpdatePlacement(item);
        }
        else if (e.PropertyName == nameof(BoardItemViewModel.ZIndex))
        {
            Restack(item);
        }
        else if (e.PropertyName == nameof(BoardItemViewModel.Image)
            && item.Type is BoardItemType.Photo or BoardItemType.Gif
            && _lastDrawnImage.TryGetValue(item, out object? shown)
            && ReferenceEquals(shown, item.Image))
        {
            return;
        }
        else if (e.PropertyName == nameof(BoardItemViewModel.IsHovered))
        {
            // Hover changes only fade the badge; returning here keeps the whole card from being
            // repainted on every hover.
            BeginBadgeFade(item);
            return;
        }
        else if (e.PropertyName is nameof(BoardItemViewModel.KeepDecoderOpen)
            or nameof(BoardItemViewModel.IsLargeEnoughToPlay))
        {
            ApplyPlayback();
        }
        else if (e.PropertyName == nameof(BoardItemViewModel.HasVideo))
        {
            // A new or removed video gets a fresh chance to open: the unplayable mark is dropped
            // and any old decoder is closed before playback is worked out again.
            _unplayable.Remove(item);
            StopVideo(item);
            ApplyPlayback();
        }

        if (RedrawProperties.Contains(e.PropertyName))
        {
            Redraw(item);
        }

        if (BadgeProperties.Contains(e.PropertyName))
        {
            RedrawBadge(item);
        }

        if (TitleProperties.Contains(e.PropertyName))
        {
            RedrawTitle(item);
        }

        if (e.PropertyName is nameof(BoardItemViewModel.IsSelected)
            or nameof(BoardItemViewModel.PortSides)
            or nameof(BoardItemViewModel.Width)
            or nameof(BoardItemViewModel.Height))
        {
            RedrawSelection(item);
        }
    }

    private void RedrawTitle(BoardItemViewModel item)
    {
        if (!_titles.TryGetValue(item, out DrawingVisual? title))
        {
            return;
        }

        using DrawingContext dc = title.RenderOpen();
        ItemRenderer.DrawGroupTitle(this, dc, item, _boardZoom);
    }

    private void RedrawSelection(BoardItemViewModel item)
    {
        if (!_selections.TryGetValue(item, out DrawingVisual? selection))
        {
            return;
        }

        using DrawingContext dc = selection.RenderOpen();

        if (_selectionHidden)
        {
            return;
        }

        ItemRenderer.DrawSelection(this, dc, item, _boardZoom, _severalSelected, _cornerMarks);
    }

    public void SetSelectionHidden(bool hidden)
    {
        if (hidden == _selectionHidden)
        {
            return;
        }

        _selectionHidden = hidden;
        foreach (BoardItemViewModel item in _selections.Keys)
        {
            RedrawSelection(item);
        }
    }

    public void SetCornerMarks(bool shown)
    {
        if (shown == _cornerMarks)
        {
            return;
        }

        _cornerMarks = shown;
        foreach (BoardItemViewModel item in _selections.Keys)
        {
            if (item.IsSelected)
            {
                RedrawSelection(item);
            }
        }
    }

    public void SetSeveralSelected(bool several)
    {
        if (several == _severalSelected)
        {
            return;
        }

        _severalSelected = several;
        foreach (BoardItemViewModel item in _selections.Keys)
        {
            if (item.IsSelected)
            {
                RedrawSelection(item);
            }
        }
    }

    /// <summary>Redraws a card that is already on screen, for when something other than its own properties changed.</summary>
    public void RedrawIfPresent(BoardItemViewModel item)
    {
        if (_byItem.ContainsKey(item))
        {
            Redraw(item);
        }
    }

    public void RedrawAll()
    {
        foreach (BoardItemViewModel item in _byItem.Keys.ToList())
        {
            Redraw(item);
            RedrawBadge(item);
            RedrawTitle(item);
            RedrawSelection(item);
        }
    }

    private void Redraw(BoardItemViewModel item)
    {
        if (!_byItem.TryGetValue(item, out DrawingVisual? container))
        {
            return;
        }

        // Remember what this picture was, so a repeated set of the same one is not
        // mistaken for a new picture and drawn again.
        _lastDrawnImage[item] = item.Image;

        using DrawingContext dc = container.RenderOpen();
        ItemRenderer.Draw(this, dc, item);

        if (item.IsImporting)
        {
            DrawArriving(dc, item);
        }
    }

    /// <summary>What shows while a card is still being imported.</summary>
    private void DrawArriving(DrawingContext dc, BoardItemViewModel item)
    {
        if (_arriving.Add(item))
        {
            _arrivingTimer ??= CreateArrivingTimer();
            _arrivingTimer.Start();
        }

        // The arcs only need to be seen on a card large enough to carry them.
        if (item.OnScreenWidth > 0 && item.OnScreenWidth < LoaderNeedsWidth)
        {
            return;
        }

        // The arcs turn once every 900 ms of tick count; with animations off the phase stays at 0
        // and the arcs hold still.
        double phase = ((DataContext as AppViewModel)?.AnimationsEnabled ?? true) ? (Environment.TickCount64 % 900) / 900.0 : 0;
        ItemRenderer.DrawVideoLoading(
            dc, item, _boardZoom, phase,
            ItemRenderer.RadiusFor(this, item));
    }

    private DispatcherTimer CreateArrivingTimer()
    {
        // About 30 redraws a second while any card is importing; the timer stops itself once no
        // importing card is left on screen.
        DispatcherTimer timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };

        timer.Tick += (_, _) =>
        {
            foreach (BoardItemViewModel item in _arriving.ToArray())
            {
                if (!item.IsImporting || !_byItem.ContainsKey(item))
                {
                    _arriving.Remove(item);
                    continue;
                }

                Redraw(item);
            }

            if (_arriving.Count == 0)
            {
                timer.Stop();
            }
        };

        return timer;
    }

    /// <summary>
    /// Rebuilds the text of every group header at a size that holds on screen. Called only
    /// when the zoom level actually changes.
    /// </summary>
    public void SetBoardZoom(double zoom)
    {
        // A zero or negative zoom is ignored, as is a change smaller than 0.0001, so tiny jitters
        // do not redraw every title and selection.
        if (zoom <= 0 || Math.Abs(zoom - _boardZoom) < 0.0001)
        {
            return;
        }

        _boardZoom = zoom;

        // Badges, like titles, hold still at high zoom instead of growing without end.
        double badgeCounter = zoom > BadgeGrowsUntilZoom ? BadgeGrowsUntilZoom / zoom : 1.0;
        _badgeScale.ScaleX = badgeCounter;
        _badgeScale.ScaleY = badgeCounter;

        // Titles cancel the zoom fully, so they keep the same size on screen at any zoom.
        _titleScale.ScaleX = 1.0 / zoom;
        _titleScale.ScaleY = 1.0 / zoom;

        foreach (BoardItemViewModel item in _titles.Keys)
        {
            RedrawTitle(item);
        }

        foreach (BoardItemViewModel item in _selections.Keys)
        {
            if (item.IsSelected)
            {
                RedrawSelection(item);
            }
        }
    }

    private void RedrawBadge(BoardItemViewModel item)
    {
        if (!_badges.TryGetValue(item, out DrawingVisual? badge))
        {
            return;
        }

        using DrawingContext dc = badge.RenderOpen();
        ItemRenderer.DrawHoverBadge(this, dc, item);
    }

    /// <summary>Fades a loaded card's badge in or out rather than snapping it into view.</summary>
    private void BeginBadgeFade(BoardItemViewModel item)
    {
        if (!_badges.ContainsKey(item))
        {
            return;
        }

        RedrawBadge(item);
        _fadingBadges.Add(item);
        SyncBadgeFadeHook();
    }

    /// <summary>Hooks the per-frame fade only while a badge is actually moving.</summary>
    private void SyncBadgeFadeHook()
    {
        bool shouldBeActive = _fadingBadges.Count > 0;
        if (shouldBeActive == _badgeFadeHooked)
        {
            return;
        }

        _badgeFadeHooked = shouldBeActive;

        if (shouldBeActive)
        {
            _lastFadeTick = DateTime.UtcNow;
            CompositionTarget.Rendering += OnBadgeFadeFrame;
        }
        else
        {
            CompositionTarget.Rendering -= OnBadgeFadeFrame;
        }
    }

    private void OnBadgeFadeFrame(object? sender, EventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        // Fade progress is driven by elapsed time rather than frame count, so a badge takes about
        // 120 ms at any frame rate; a gap of 120 ms or more finishes the fade in one step.
        double step = (now - _lastFadeTick).TotalMilliseconds / BadgeFadeDuration.TotalMilliseconds;
        _lastFadeTick = now;

        foreach (BoardItemViewModel item in _fadingBadges.ToArray())
        {
            if (!_badges.TryGetValue(item, out DrawingVisual? badge))
            {
                _fadingBadges.Remove(item);
                continue;
            }

            double target = item.IsHovered ? 1.0 : 0.0;
            double next = badge.Opacity + (Math.Sign(target - badge.Opacity) * step);

            // Within 0.02 of the target the opacity snaps to it, so a fade ends instead of
            // overshooting back and forth.
            if (Math.Abs(target - next) < 0.02 || step >= 1.0)
            {
                badge.Opacity = target;
                _fadingBadges.Remove(item);
            }
            else
            {
                badge.Opacity = Math.Clamp(next, 0.0, 1.0);
            }
        }

        // Unhooks the per-frame handler once the last badge has settled.
        SyncBadgeFadeHook();
    }

    // ---- Playback -------------------------------------------------------------------

    internal int PlayingVideoCount => _playing.Count;

    /// <summary>Drawn over a video card until its first frame lands.</summary>
    internal bool IsVideoLoading(BoardItemViewModel item)
    {
        return item.Type == BoardItemType.Video
            && _playing.Contains(item)
            && !IsPausedByHand(item)
            && (_queued.Contains(item) || (_clips.ContainsKey(item) && !_frameDrawn.Contains(item)));
    }

    internal VideoClip? GetClip(BoardItemViewModel item)
    {
        return _clips.GetValueOrDefault(item);
    }

    private void OnClipFailed(BoardItemViewModel item, VideoClip clip)
    {
        // A failure from a clip that has already been replaced or stopped is ignored, so it cannot
        // mark a newer clip for this card as unplayable.
        if (!_clips.TryGetValue(item, out VideoClip? current) || !ReferenceEquals(current, clip))
        {
            return;
        }

        _unplayable.Add(item);
        StopVideo(item);
        ApplyPlayback();
        Redraw(item);
    }

    /// <summary>
    /// A clip is opened on the render schedule rather than straight away, so scrolling past
    /// many clips opens only a few of them per frame.
    /// </summary>
    internal void RequestClip(BoardItemViewModel item)
    {
        // The _queued set keeps a card from being in the open queue more than once.
        if (_unplayable.Contains(item) || _clips.ContainsKey(item) || !_queued.Add(item))
        {
            return;
        }

        _pendingOpens.Enqueue(item);

        if (!_openDrainHooked)
        {
            _openDrainHooked = true;
            CompositionTarget.Rendering += DrainPendingOpens;
        }
    }

    private void DrainPendingOpens(object? sender, EventArgs e)
    {
        // Two a turn; a clip that failed to open is put back for a later turn until it
        // has used up its attempts.
        List<BoardItemViewModel>? retry = null;

        for (int turn = 0; turn < PlaybackPolicy.MaxOpensPerFrame && _pendingOpens.Count > 0; turn++)
        {
            BoardItemViewModel item = _pendingOpens.Dequeue();
            _queued.Remove(item);

            // A card that no longer wants a decoder, or already has one, is skipped and its
            // attempt is not counted.
            if (!item.KeepDecoderOpen || _clips.ContainsKey(item))
            {
                continue;
            }

            VideoClip? clip = OpenClip(item);
            if (clip is null)
            {
                int tried = _openAttempts.GetValueOrDefault(item) + 1;
                _openAttempts[item] = tried;
                AppLog.Note("media", $"A clip could not be opened (try {tried} of {MaxOpenAttempts})");
                // After three failed opens the card is no longer put back, though it is not added
                // to _unplayable, so a later request can start it over.
                if (tried < MaxOpenAttempts)
                {
                    (retry ??= new List<BoardItemViewModel>()).Add(item);
                }
                continue;
            }

            _openAttempts.Remove(item);
            _clips[item] = clip;
            clip.Changed += () => OnClipChanged(item, clip);
            clip.Failed += () => OnClipFailed(item, clip);
            // Hooked only while a clip is open; StopVideo unhooks it when the clip goes.
            item.PropertyChanged += OnClipLifecyclePropertyChanged;

            if (IsPausedByHand(item))
            {
                // A newly opened clip takes on pause and sound states that were set before it had
                // a decoder.
                clip.SetPausedByHand(true);
            }

            if (IsAudible(item))
            {
                clip.SetMuted(false);
            }

            // Started where the quota already intends, since the clip can now actually play.
            bool allPaused = (DataContext as AppViewModel)?.MediaPaused == true;
            if (item.IsLargeEnoughToPlay && !allPaused)
            {
                // If the quota already counts this card as playing, SetPlaying would see no change
                // and do nothing, so the clip is started directly.
                if (_playing.Contains(item) && _allowedToPlay.Contains(item))
                {
                    clip.Play();
                }
                else
                {
                    SetPlaying(item, play: true);
                }
            }
        }

        // Failed opens are put back only after the loop, so one bad clip cannot be retried twice
        // in the same turn.
        if (retry is not null)
        {
            foreach (BoardItemViewModel item in retry)
            {
                if (_queued.Add(item))
                {
                    _pendingOpens.Enqueue(item);
                }
            }
        }

        // The handler stays hooked only while something is waiting to open.
        if (_pendingOpens.Count == 0)
        {
            CompositionTarget.Rendering -= DrainPendingOpens;
            _openDrainHooked = false;
        }
    }

    private static VideoClip? OpenClip(BoardItemViewModel item)
    {
        // A file on disk is preferred: it reads its own bytes as it goes. A whole clip held
        // in memory is the fallback, and a temporary file is the last resort.
        string? path = item.LinkedVideoPath ?? item.SourceFilePath;
        if (path is not null && File.Exists(path))
        {
            return VideoClip.TryCreate(path);
        }

        byte[]? data = item.VideoBytes;
        if (data is { Length: > 0 })
        {
            return VideoClip.TryCreateFromBytes(data, item.VideoExtension);
        }

        return VideoClip.TryCreate(item.EnsureVideoTempFile());
    }

    private void OnClipChanged(BoardItemViewModel item, VideoClip clip)
    {
        // The card takes the clip's true proportions rather than keeping whatever size it
        // was given before the clip was opened.
        if (clip.NativeWidth > 0 && clip.NativeHeight > 0)
        {
            double aspect = clip.NativeWidth / (double)clip.NativeHeight;
            // The width is kept and the height follows the clip. A 400-wide card for a 1920x1080
            // clip becomes 225 high, and on its side (the clip's width along the card's height) a
            // 225-wide card becomes 400 high; a difference of one unit or less is left alone to
            // avoid rounding churn.
            double height = Math.Round(item.IsOnItsSide ? item.Width * aspect : item.Width / aspect);
            if (Math.Abs(item.Height - height) > 1)
            {
                item.Height = height;
            }
        }

        if (clip.DurationSeconds > 0 && !double.IsInfinity(clip.DurationSeconds))
        {
            TimeSpan span = TimeSpan.FromSeconds(clip.DurationSeconds);
            // Minutes are not wrapped at the hour, so a 75-second clip reads 1:15 and a
            // 3725-second clip reads 62:05.
            item.DurationLabel = $"{(int)span.TotalMinutes}:{span.Seconds:D2}";
        }

        if (_byItem.ContainsKey(item))
        {
            Redraw(item);
        }
    }

    private void OnClipLifecyclePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is BoardItemViewModel item && e.PropertyName == nameof(BoardItemViewModel.KeepDecoderOpen) && !item.KeepDecoderOpen)
        {
            StopVideo(item);
        }
    }

    private PlaybackProfile Profile =>
        PlaybackProfile.For((DataContext as AppViewModel)?.VideoProfile ?? VideoProfile.Quality);

    /// <summary>
    /// Where the middle of the view is in world coordinates, which is what picks which videos play.
    /// </summary>
    internal void SetViewportCentre(Point centre)
    {
        _viewportCentre = centre;
    }

    /// <summary>The part of the board actually on screen, in world coordinates.</summary>
    internal void SetViewport(Rect worldViewport)
    {
        _viewport = worldViewport;
    }

    private void ApplyPlayback()
    {
        // The allowed set is worked out first, because SetPlaying below refuses any card that is
        // not in it.
        RecomputeAllowedPlayback();

        // A video is eligible whether its decoder is open now or not; the ones not yet
        // open are requested here.
        bool allPaused = (DataContext as AppViewModel)?.MediaPaused == true;

        foreach (BoardItemViewModel item in _byItem.Keys.ToArray())
        {
            if (item.Type != BoardItemType.Video || !item.HasVideo)
            {
                continue;
            }

            // Small enough to be unreadable: no decoder at all. The poster this clip
            // captured is already there to keep the card populated.
            if (!item.KeepDecoderOpen)
            {
                // Closing the decoder also hands its last frame on as the poster.
                StopVideo(item);
                continue;
            }

            RequestClip(item);
            SetPlaying(item, item.IsLargeEnoughToPlay && !allPaused);
        }
    }

    /// <summary>Works out which cards are the nearest ones and may play at all.</summary>
    private void RecomputeAllowedPlayback()
    {
        IEnumerable<PlaybackCandidate<BoardItemViewModel>> candidates = _byItem.Keys
            .Where(i => i.Type == BoardItemType.Video
                && i.HasVideo
                && i.IsLargeEnoughToPlay
                && i.KeepDecoderOpen
                && !_unplayable.Contains(i))
            // Off screen is not a candidate at all, so it cannot take a slot from a card
            // that is actually in view.
            .Where(i => _viewport.IsEmpty
                || _viewport.IntersectsWith(new Rect(i.X, i.Y, i.Width, i.Height)))
            .Select(i => new PlaybackCandidate<BoardItemViewModel>(
                i, i.X + (i.Width / 2), i.Y + (i.Height / 2)));

        _allowedToPlay = PlaybackPolicy
            .ChooseActive(candidates, _viewportCentre.X, _viewportCentre.Y, Profile.MaxConcurrentVideos)
            .ToHashSet();

        // Anything already running but no longer allowed stops at once.
        foreach (BoardItemViewModel item in _playing.ToArray())
        {
            if (!_allowedToPlay.Contains(item))
            {
                SetPlaying(item, play: false);
            }
        }
    }

    /// <summary>Starts or stops one clip without touching how its bytes are stored.</summary>
    internal bool SetPlaying(BoardItemViewModel item, bool play)
    {
        // Playing is only ever granted to a card in the allowed set; asking for more is quietly
        // turned into a stop.
        if (play && !_allowedToPlay.Contains(item))
        {
            play = false;
        }

        bool wasPlaying = _playing.Contains(item);
        if (play == wasPlaying)
        {
            return wasPlaying;
        }

        if (play)
        {
            _playing.Add(item);
        }
        else
        {
            _playing.Remove(item);
        }

        if (_clips.TryGetValue(item, out VideoClip? clip))
        {
            if (play)
            {
                clip.Play();
            }
            else
            {
                clip.Pause();
            }
        }

        if (!play)
        {
            ClearLoader(item);
        }

        SyncVideoRenderHook();
        // Returns the state before the call, not after it.
        return wasPlaying;
    }

    private void ClearLoader(BoardItemViewModel item)
    {
        _loadingSince.Remove(item);
        if (!_loaderDrawn.Remove(item) || !_loaders.TryGetValue(item, out DrawingVisual? loader))
        {
            return;
        }

        // Opening and at once closing the loader's drawing context empties it.
        using (loader.RenderOpen())
        {
        }
    }

    /// <summary>
    /// Drawn from the same clock as video frames. The arcs only appear after a short delay,
    /// so a clip that has its first frame a few hundred milliseconds in does not flash them.
    /// </summary>
    private void UpdateLoader(BoardItemViewModel item, long now)
    {
        if (!_loaders.TryGetValue(item, out DrawingVisual? loader))
        {
            return;
        }

        if (!IsVideoLoading(item))
        {
            ClearLoader(item);
            return;
        }

        if (!_loadingSince.TryGetValue(item, out long since))
        {
            // The waiting time starts on the first frame the clip is seen loading, not when it was
            // requested.
            _loadingSince[item] = since = now;
        }

        long waited = now - since;
        // Before 250 ms, after 20 s, or on a card narrower than 56 on screen, the arcs are wiped
        // rather than drawn.
        if (waited < LoaderDelay || waited > LoaderGivesUp || item.OnScreenWidth < LoaderNeedsWidth)
        {
            if (_loaderDrawn.Remove(item))
            {
                using (loader.RenderOpen())
                {
                }
            }

            return;
        }

        double phase = ((DataContext as AppViewModel)?.AnimationsEnabled ?? true) ? (waited % 900) / 900.0 : 0;
        using DrawingContext dc = loader.RenderOpen();
        ItemRenderer.DrawVideoLoading(
            dc, item, _boardZoom, phase,
            ItemRenderer.RadiusFor(this, item));
        _loaderDrawn.Add(item);
    }

    /// <summary>Whether the arcs are actually being drawn over this card.</summary>
    internal bool IsShowingLoader(BoardItemViewModel item)
    {
        return _loaderDrawn.Contains(item);
    }

    /// <summary>
    /// Redraws one card, for when a file changes after it was drawn, as with the PDF's
    /// first page arriving.
    /// </summary>
    internal void RedrawItem(BoardItemViewModel item) => Redraw(item);

    internal bool IsAudible(BoardItemViewModel item) => ReferenceEquals(_audible, item);

    /// <summary>True only when the player bar armed <em>this</em> clip, which is what outlives a pan.</summary>
    internal bool IsAudiblePersistent(BoardItemViewModel item) =>
        ReferenceEquals(_audible, item) && ReferenceEquals(_persistentAudible, item);

    /// <param name="persistent">
    /// True for the player bar, which is the one surface built to carry a listen across panning.
    /// </param>
    internal void ToggleAudible(BoardItemViewModel item, bool persistent)
    {
        if (persistent)
        {
            // A second press of the same switch is what ends it; pressing another card's
            // switch moves the sound without making anyone work out which one to switch off.
            bool endsIt = ReferenceEquals(_audible, item) && ReferenceEquals(_persistentAudible, item);
            // Pressing the player bar for the clip that is already persistently audible silences
            // it; any other press makes this clip persistently audible.
            SetAudibleCore(endsIt ? null : item, persistent: !endsIt);
            return;
        }

        // The card's own switch is the session kind: pressing it on the audible card
        // silences it.
        if (ReferenceEquals(_audible, item))
        {
            SetAudibleCore(null, persistent: false);
            return;
        }

        SetAudibleCore(item, persistent: false);
    }

    /// <summary>
    /// Silences whatever one is, however it came to be. Nothing else should ever mute or
    /// unmute a clip underneath this.
    /// </summary>
    internal void ForceSilence() => SetAudibleCore(null, persistent: false);

    private void SetAudibleCore(BoardItemViewModel? item, bool persistent)
    {
        // The same clip again only changes whether the listen is persistent.
        if (ReferenceEquals(_audible, item))
        {
            if (ReferenceEquals(_persistentAudible, item) == persistent)
            {
                return;
            }

            _persistentAudible = persistent ? item : null;
            PlayerBarRefreshRequested?.Invoke();
            return;
        }

        // The one that was listened to is muted again before another takes the sound.
        if (_audible is not null)
        {
            // The previous clip is muted before the new one is unmuted, so two clips are never
            // heard at once from this code.
            GetClip(_audible)?.SetMuted(true);
        }

        _audible = item;
        _persistentAudible = persistent ? item : null;
        if (item is not null)
        {
            GetClip(item)?.SetMuted(false);
            AppLog.Note("audio", persistent ? "Listening to one clip, persistently" : "Listening to one clip");
        }
        else
        {
            AppLog.Note("audio", "Silent");
        }

        PlayerBarRefreshRequested?.Invoke();
    }

    /// <summary>Asks whichever window owns the player bar to re-read its inputs.</summary>
    internal event Action? PlayerBarRefreshRequested;

    internal void Silence()
    {
        // A persistent listen stays; only a session listen is given up here.
        if (_audible is null || !ReferenceEquals(_audible, _persistentAudible))
        {
            SetAudibleCore(null, persistent: false);
        }
    }

    internal bool IsPausedByHand(BoardItemViewModel item) => _pausedByHand.Contains(item);

    internal void SetPausedByHand(BoardItemViewModel item, bool paused)
    {
        if (paused)
        {
            _pausedByHand.Add(item);
        }
        else
        {
            _pausedByHand.Remove(item);
        }

        AppLog.Note("media", $"{item.Type} {(paused ? "paused" : "resumed")} by hand"
            + (GetClip(item) is null ? " (no decoder open yet)" : ""));

        if (item.Type == BoardItemType.Gif)
        {
            Redraw(item);
            return;
        }

        // Additional rather than a replacement, so pausing this card does not make every
        // other card on the board stop.
        GetClip(item)?.SetPausedByHand(paused);
    }

    internal (double Progress, double Duration) GetProgress(BoardItemViewModel item)
    {
        if (item.Type == BoardItemType.Gif)
        {
            int count = GifFrameCountFor(item);
            // For a GIF, progress is the frame index over the last index, and the duration is
            // reported as 0. Frame 5 of 11 frames gives 0.5.
            return count <= 1 ? (0, 0) : ((double)GetGifFrameIndex(item) / (count - 1), 0);
        }

        VideoClip? clip = GetClip(item);
        if (clip is null || clip.DurationSeconds <= 0 || double.IsInfinity(clip.DurationSeconds))
        {
            return (0, 0);
        }

        return (Math.Clamp(clip.PositionSeconds / clip.DurationSeconds, 0, 1), clip.DurationSeconds);
    }

    internal void SeekTo(BoardItemViewModel item, double progress)
    {
        progress = Math.Clamp(progress, 0, 1);

        if (item.Type == BoardItemType.Gif)
        {
            int count = GifFrameCountFor(item);
            if (count <= 1)
            {
                return;
            }

            // The chosen frame is the nearest one to the requested share. At 0.5 with 11 frames
            // that is frame 5.
            _gifFrame[item] = (int)Math.Round(progress * (count - 1));
            Redraw(item);
            return;
        }

        VideoClip? clip = GetClip(item);
        if (clip is not null && clip.DurationSeconds > 0)
        {
            clip.PositionSeconds = progress * clip.DurationSeconds;
        }
    }

    private int GifFrameCountFor(BoardItemViewModel item)
    {
        string? path = item.GifSource is null ? null : ItemRenderer.GifPathFor(item);
        return path is null ? 0 : GetGifFrames(path)?.Length ?? 0;
    }

    /// <summary>Stops a clip gracefully, handing on its last frame as the card's poster.</summary>
    internal void StopVideo(BoardItemViewModel item)
    {
        // Local playing state is cleared before the clip is looked up, so a card with no open
        // decoder still leaves the queue and loses its loader.
        _playing.Remove(item);
        _queued.Remove(item);
        _openAttempts.Remove(item);
        _frameDrawn.Remove(item);
        ClearLoader(item);
        SyncVideoRenderHook();

        if (!_clips.Remove(item, out VideoClip? clip))
        {
            return;
        }

        // The card's lifecycle hook goes with the clip, and its last frame becomes the poster.
        item.PropertyChanged -= OnClipLifecyclePropertyChanged;

        // The last frame is captured before the clip is disposed, since it cannot be read
        // afterwards.
        VideoPosterService.Replace(item.PosterCacheKey, clip.CaptureLastFrame());
        clip.Dispose();
    }

    /// <summary>Hooks and unhooks the per-frame drain only while something is actually playing.</summary>
    private void SyncVideoRenderHook()
    {
        bool shouldBeActive = _playing.Count > 0;
        if (shouldBeActive == _videoRenderHooked)
        {
            return;
        }

        _videoRenderHooked = shouldBeActive;
        if (DataContext is AppViewModel app)
        {
            // The app's VideosPlaying flag changes only when the hook itself turns on or off.
            app.VideosPlaying = shouldBeActive;
        }

        if (shouldBeActive)
        {
            CompositionTarget.Rendering += OnVideoFrame;
        }
        else
        {
            CompositionTarget.Rendering -= OnVideoFrame;
        }
    }

    internal void NoteInteraction()
    {
    }

    /// <summary>The window itself is being driven, which holds decoding back until it stops.</summary>
    internal void SetWindowGestureActive(bool active)
    {
        _windowGesture = active;
    }

    private void OnVideoFrame(object? sender, EventArgs e)
    {
        // A pan or a drag mid-gesture holds decoding back.
        if (_windowGesture)
        {
            return;
        }

        long now = Environment.TickCount64;
        foreach (BoardItemViewModel item in _playing.ToArray())
        {
            // The loader is updated before the checks below, so a clip that is queued or paused by
            // hand still has its loader drawn or cleared.
            UpdateLoader(item, now);

            if (!_byItem.ContainsKey(item)
                || !_clips.TryGetValue(item, out VideoClip? clip)
                || IsPausedByHand(item))
            {
                continue;
            }

            // Resized here, once per frame, rather than on every size change.
            if (clip.SetFrameWidth(item.OnScreenWidth, Profile))
            {
                // The change only lands once a new frame has been asked for and shown.
                _frameDrawn.Remove(item);
            }

            // Redraw runs only on the first transferred frame after a start or resize; later
            // frames go through the clip without repainting the card.
            if (clip.TryTransfer() && _frameDrawn.Add(item))
            {
                // The first frame for this clip: until now it showed the poster or a flat
                // rectangle.
                Redraw(item);
            }
        }

        if (VideoEngine.DeviceLost)
        {
            RecoverVideoDevice();
        }
    }

    /// <summary>
    /// The video device was lost: every open clip is stopped, the device is rebuilt and
    /// playback is worked out again.
    /// </summary>
    private void RecoverVideoDevice()
    {
        foreach (BoardItemViewModel item in _clips.Keys.ToArray())
        {
            // Every clip is stopped before the device is rebuilt, and ApplyPlayback then requests
            // the eligible ones again on the new device.
            StopVideo(item);
        }

        VideoEngine.Recover();
        ApplyPlayback();
    }

    // ---- GIF frames ---------------------------------------------------------------

    internal BitmapSource[]? GetGifFrames(string path)
    {
        return GetGifAnimation(path)?.Frames;
    }

    internal GifAnimation? GetGifAnimation(string path)
    {
        if (GifFrameCache.TryGetValue(path, out GifAnimation? cached))
        {
            TouchGif(path);
            return cached;
        }

        // Decoded off the canvas's thread, so opening a board does not freeze on one. The
        // card draws without a GIF until its frames arrive, then repaints itself.
        if (!_gifRequested.Add(path))
        {
            return null;
        }

        GifComposer.Request(path, animation =>
        {
            // Cleared even when decoding fails, so a later call can ask again.
            _gifRequested.Remove(path);

            if (animation is null)
            {
                return;
            }

            GifFrameCache[path] = animation;
            GifRecency.AddLast(path);
            // The size is counted as four bytes per pixel per frame. 100 frames at 500x400 come to
            // 80,000,000 bytes against the 256 MiB budget.
            _gifCachedBytes += animation.Frames.Sum(f => (long)f.PixelWidth * f.PixelHeight * 4);

            foreach (BoardItemViewModel item in _byItem.Keys.ToList())
            {
                // Every card on screen that shows this file is repainted once its frames land,
                // compared without regard to case.
                if (string.Equals(ItemRenderer.GifPathFor(item), path, StringComparison.OrdinalIgnoreCase))
                {
                    Redraw(item);
                }
            }

            TrimGifCache();
        });

        return null;
    }

    /// <summary>Frees animations nothing is showing, oldest first, until back under budget.</summary>
    private void TrimGifCache()
    {
        if (_gifCachedBytes <= GifCacheBudgetBytes)
        {
            return;
        }

        // Anything a card is still animating stays.
        var inUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (BoardItemViewModel item in _gifFrame.Keys)
        {
            string? p = ItemRenderer.GifPathFor(item);
            if (p is not null)
            {
                inUse.Add(p);
            }
        }

        LinkedListNode<string>? node = GifRecency.First;
        // Walks from the least recently used entry; if every remaining entry is in use the cache
        // can stay over budget.
        while (_gifCachedBytes > GifCacheBudgetBytes && node is not null)
        {
            // The next node is read before eviction, since evicting removes the current node from
            // the list.
            LinkedListNode<string>? next = node.Next;
            if (!inUse.Contains(node.Value))
            {
                EvictGif(node.Value);
            }

            node = next;
        }
    }

    private static void TouchGif(string path)
    {
        GifRecency.Remove(path);
        GifRecency.AddLast(path);
    }

    private static void EvictGif(string path)
    {
        if (!GifFrameCache.Remove(path, out GifAnimation? animation))
        {
            return;
        }

        _gifCachedBytes -= animation.Frames.Sum(f => (long)f.PixelWidth * f.PixelHeight * 4);
        GifRecency.Remove(path);

    }

    /// <summary>Which frame this card is showing.</summary>
    internal int GetGifFrameIndex(BoardItemViewModel item)
    {
        return _gifFrame.GetValueOrDefault(item);
    }

    internal void EnsureGifAnimating(BoardItemViewModel item)
    {
        if (!_gifFrame.ContainsKey(item))
        {
            // A card that is already animating keeps its frame and its due time.
            _gifFrame[item] = 0;
        }

        // A card starting holds the frame it shows for that frame's own delay, as every later step
        // does; due at once, the next tick moved past it.
        if (!_gifFrameDue.ContainsKey(item) && GifFrameCache.TryGetValue(ItemRenderer.GifPathFor(item)!, out GifAnimation? animation))
        {
            _gifFrameDue[item] = DateTime.UtcNow + animation.Delays[_gifFrame[item]];
        }

        if (_gifTimer is null)
        {
            _gifTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = GifTick };
            _gifTimer.Tick += (_, _) => AdvanceGifFrames();
        }

        if (!_gifTimer.IsEnabled)
        {
            _gifTimer.Start();
        }
    }

    internal void StopGifAnimating(BoardItemViewModel item)
    {
        // Only removing a card that was animating can free an entry, so only then is trimming
        // tried.
        bool hadFrames = _gifFrame.Remove(item);
        _gifFrameDue.Remove(item);

        if (_gifFrame.Count == 0)
        {
            _gifTimer?.Stop();
        }

        // A card going away is what makes its animation an eviction candidate.
        if (hadFrames)
        {
            TrimGifCache();
        }
    }

    /// <summary>Advances every animating GIF one step when its frame is due, each at its own pace.</summary>
    private void AdvanceGifFrames()
    {
        if (_gifFrame.Count == 0)
        {
            _gifTimer?.Stop();
            return;
        }

        // With every player stopped there is no card that should still be moving.
        bool allPaused = (DataContext as AppViewModel)?.MediaPaused == true;
        if (allPaused)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;

        foreach (BoardItemViewModel item in _gifFrame.Keys.ToList())
        {
            // Only the cards that can be seen: everything off screen keeps its frame and
            // costs nothing from then on.
            if (!item.IsLargeEnoughToPlay || !_byItem.ContainsKey(item) || _pausedByHand.Contains(item))
            {
                continue;
            }

            string? path = item.GifSource is null ? null : ItemRenderer.GifPathFor(item);
            // This also moves the path to the most recently used end, so animating files are the
            // last to go.
            GifAnimation? animation = path is null ? null : GetGifAnimation(path);
            if (animation is null || animation.Frames.Length == 0)
            {
                continue;
            }

            if (_gifFrameDue.TryGetValue(item, out DateTime due) && now < due)
            {
                continue;
            }

            // Wraps to frame 0 after the last frame, and the delay of the frame now shown sets
            // when the next step is due.
            int next = (_gifFrame[item] + 1) % animation.Frames.Length;
            _gifFrame[item] = next;
            _gifFrameDue[item] = now + animation.Delays[next];
            Redraw(item);
        }
    }
}
