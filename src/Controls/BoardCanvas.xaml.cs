/*
 * Tracks, hit-tests and redraws the wires that join cards on the board, and declares the canvas's
 * shared state for panning, zooming, cropping, focus and export. The three wire layers get their
 * paint callbacks lazily on first use. The main layer rebuilds its wires only after a flush has
 * been requested, so card moves and zoom changes set a pending flag and then invalidate. Port
 * markers are recomputed into each card's PortSides from the wire ends of selected cards, the
 * hovered port and any connecting gesture. Hit tests work in board units and divide screen-pixel
 * tolerances by Zoom, so targets keep their size on screen.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Corkboard.Models;
using Corkboard.Media;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

public partial class BoardCanvas
{
    /// <summary>
    /// Set once by EnsureWireLayers, so the paint callbacks are attached only a single time per
    /// canvas.
    /// </summary>
    private bool _wiresReady;
    private bool _cutHeld;
    private CutStroke? _cut;

    private string? _portItemId;
    private WireEnd? _hoveredWireEnd;
    private string? _connectingSourceId;
    private ConnectionSide? _connectingSourceSide;
    private string? _connectingTargetId;
    /// <summary>
    /// Not nullable, so it is only meaningful while _connectingTargetId holds a card id.
    /// </summary>
    private ConnectionSide _connectingTargetSide;
    private string? _rejectedTargetId;
    private Point _connectingPoint, _connectingOrigin;
    private bool _connectingMoved;

    private WireEnd? _draggedWire;
    private BoardConnection? _draggedOriginal;
    private ConnectionSide? _draggedFixedSide;
    private bool _connectionCursor;
    private bool _wireFlushPending;

    /// <summary>
    /// One shared empty set that RefreshPortSides gives to every card that has no ports to show.
    /// </summary>
    private static readonly IReadOnlySet<ConnectionSide> NoPortSides =
        new HashSet<ConnectionSide>();
    /// <summary>
    /// Key of the port last faded in, built as text by FadeInPort, so the same port is not animated
    /// twice in a row.
    /// </summary>
    private string? _fadedPort;
    /// <summary>
    /// Starts at -1, below the smallest allowed zoom, so the first ConnectionTransformChanged call
    /// never returns early.
    /// </summary>
    private double _lastWireZoom = -1;

    private bool _connectingHooked;
    private bool _connectingPending;
    private static readonly Brush WireAccent = (Brush)LoadFrozenResource("WireAccent");
    private static readonly Brush WireAccentSoft = (Brush)LoadFrozenResource("WireAccentSoft");

    private BoardViewModel? WireBoard => App?.ActiveBoard;

    private BoardItemViewModel? _cropItem;
    private Rect _cropPicture, _cropKept;
    private Point? _cropDragFrom;
    private Rect _cropSelection;
    private (int Width, int Height)? _cropPixels;

    private bool _cropSwallowRightUp;
    private const int VkControl = 0x11;
    private const double MinimumCropDrag = 6;

    private (double, double, double)? _viewBeforeFocus;
    private int _focusWheel;
    private bool _isolationRaised;
    private const double PageWheelStep = 96;
    private bool _isItemFocusMode;
    private const double MinZoom = 0.002;
    private const double MaxZoom = 256;
    private bool _isPanning;
    private Point _panStartMouse;
    private double _panStartOffsetX;
    private double _panStartOffsetY;
    private bool _isStylusPanning;
    private bool _isMarqueeSelecting;
    private Point _marqueeStart;
    private bool _isSpaceDown;
    private bool _spaceZoomedIn;
    private bool _isZoomToolHeld;
    private bool _isZoomScrubbing;
    private Point _zoomScrubStart;
    private Point _zoomScrubAnchorWorld;
    private double _zoomScrubStartZoom;
    private bool _minimapHeld;
    private Rect _groupBBoxStart;
    private Point _groupResizeOriginPoint;
    private bool _isGroupResizing;
    /// <summary>
    /// Zoom is coerced into MinZoom..MaxZoom, so for example 300 is stored as 256; all three view
    /// properties share the OnTransformChanged callback.
    /// </summary>
    public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(nameof(Zoom), typeof(double),
        typeof(BoardCanvas), new PropertyMetadata(1.0, OnTransformChanged, (_, v) => Math.Clamp((double)v, MinZoom, MaxZoom)));
    public static readonly DependencyProperty OffsetXProperty = DependencyProperty.Register(nameof(OffsetX), typeof(double),
        typeof(BoardCanvas), new PropertyMetadata(0.0, OnTransformChanged));
    public static readonly DependencyProperty OffsetYProperty = DependencyProperty.Register(nameof(OffsetY), typeof(double),
        typeof(BoardCanvas), new PropertyMetadata(0.0, OnTransformChanged));
    private BoardViewModel? _trackedBoard;
    internal const int MostOverlayControls = 16;
    private const double CullMargin = 400;
    private bool _cullingQueued;
    private const double MinimapPadding = 8;
    private const double MinimapDotSize = 3;
    private DispatcherTimer? _debugTimer;
    private bool _debugOn;
    private long _lastAllocated;
    private DateTime _lastAllocSample;
    private DispatcherTimer? _mediaReaper;
    private static readonly TimeSpan DecoderGrace = TimeSpan.FromSeconds(30);
    private DrawingBrush? _gridBrush;
    private const double GridTile = 24;
    private bool _joinedApp;
    private bool _builtOnce;
    private const double SelectionBoxClearance = 10;
    private const double SelectionBoxRadius = 6;
    private object? _groupResizeUndoPoint;
    private GroupFollow? _groupResizeFollow;
    private bool _groupResizePending;
    private bool _groupResizeHooked;
    private static readonly TimeSpan NavigationAnimationDuration = TimeSpan.FromMilliseconds(350);
    private static readonly IEasingFunction NavigationEase = new CubicEase { EasingMode = EasingMode.EaseInOut };
    private double _targetOffsetX;
    private double _targetOffsetY;
    private const double HitTolerance = 6;
    private List<(BoardItemViewModel Item, double StartX, double StartY)>? _clickDragMovers;
    private Point _clickDragCorner;
    private Point _clickDragOriginPoint;
    private Point _clickDragCurrentPoint;
    private bool _clickDragHooked;
    private KeyboardTransform _keyboardTransform;
    private KeyboardTransformConstraint _keyboardTransformConstraint;
    private Dictionary<BoardItemViewModel, Rect>? _keyboardTransformStarts;
    private Point _keyboardTransformOrigin;
    private Vector _keyboardTransformPointerOffset;
    private Point _keyboardTransformCenter;
    private double _keyboardTransformStartDistance;
    private int _keyboardTransformTurns;
    private bool _clickDragRaised;
    private object? _keyboardUndoPoint;
    private bool _keyboardStartedClean;
    private GroupFollow? _keyboardTransformFollow;
    private bool _clickDragPending;
    private object? _clickDragUndoPoint;
    private GroupFollow? _clickDragFollow;
    private BoardItemViewModel? _hoveredItem;
    private DispatcherTimer? _playerBarTimer;
    private TranslateTransform? _playerBarPosition;
    private BoardItemViewModel? _playerBarItem;
    private TranslateTransform? _groupBarPosition;
    private bool _groupColoursVisible;
    private TranslateTransform? _pdfBarPosition;
    private DispatcherTimer? _scrubBarTimer;
    private TranslateTransform? _scrubBarPosition;
    private (BoardItemViewModel, double, double, double)? _framed;
    private (double, double, double)? _viewBeforeFraming;
    private static readonly double[] FontSizeSteps = [8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72];
    private BoardItemViewModel? _formatTarget;
    private BoardItemViewModel? _colorPickerTarget;
    private Border? _noColorSwatch;
    private bool _colorPickerWritesInk;
    private Point _contextMenuWorldPoint;
    internal const double ExportMargin = 48;
    internal const double ExportScale = 3;
    internal const double ExportMostPixels = 64_000_000;
    internal const double ExportLongestSide = 16000;

    /// <summary>
    /// Win32 calls; SetLastError lets a failed cursor move report its error code through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// A card's rectangle in board units, the shape every wire, port and hit test here measures
    /// against.
    /// </summary>
    private static Rect Frame(BoardItemViewModel item) => new(item.X, item.Y, item.Width, item.Height);

    /// <summary>An application resource as a frozen copy, so a static field can share it.</summary>
    private static object LoadFrozenResource(string key)
    {
        object resource = Application.Current.FindResource(key);
        // Resources that are not Freezable come back as they are.
        return resource is Freezable freezable ? freezable.GetAsFrozen() : resource;
    }

    private void EnsureWireLayers()
    {
        if (_wiresReady) return;
        _wiresReady = true;
        // Repaints caused by anything other than a requested flush leave the wires as last drawn.
        WireLayer.Paint = _ => { if (_wireFlushPending) FlushWires(); };
        WirePreviewLayer.Paint = PaintWirePreview;
        WireFeedbackLayer.Paint = PaintWireFeedback;
    }

    private void InvalidateConnections()
    {
        EnsureWireLayers();
        RequestWireFlush();
        WirePreviewLayer.InvalidateVisual();
        InvalidateWireFeedback();
    }

    // Each card's own point list only changes when that card moves, so its cache simply
    // drops then, with no notification of its own to provide.
    private void NoteCardMoved(BoardItemViewModel item)
    {
        // Moves of cards with no wires skip the flush entirely.
        if (_wiredCards!.Contains(item.Id)) RequestWireFlush();
    }

    internal bool WireFlushPending => _wireFlushPending;
    private void RequestWireFlush()
    {
        EnsureWireLayers();
        // The flag is set before invalidating, so the paint callback sees it when it runs.
        _wireFlushPending = true;
        WireLayer.InvalidateVisual();
    }

    private void InvalidateWireFeedback()
    {
        EnsureWireLayers();
        WireFeedbackLayer.InvalidateVisual();
        // Port sides are recomputed before FadeInPort, which compares the highlighted port with
        // the one last faded.
        RefreshPortSides();
        FadeInPort();
    }

    private void RefreshPortSides()
    {
        BoardViewModel? board = WireBoard;
        if (board is null) return;

        Dictionary<string, HashSet<ConnectionSide>> sides = [];
        foreach (WireEnd wire in AllWires())
        {
            (Point a, Point, Point, Point b)? points = EndPoints(wire);
            if (points is null) continue;
            BoardItemViewModel source = board.ItemById(wire.SourceId)!, target = board.ItemById(source.Connections[wire.Index].TargetId)!;
            // For a selected card, the side nearest its wire endpoint gets a port, so selection
            // shows where its wires attach.
            if (source.IsSelected) At(source.Id, ConnectionRoute.Nearest(points.Value.a, Frame(source)));
            if (target.IsSelected) At(target.Id, ConnectionRoute.Nearest(points.Value.b, Frame(target)));
        }

        // The hovered port and both ends of a connection in progress show even on unselected
        // cards.
        if (_portItemId is string pid) At(pid, _portSide);
        if (_connectingSourceId is string sid && _connectingSourceSide is { } ss) At(sid, ss);
        if (_connectingTargetId is string tid) At(tid, _connectingTargetSide);

        foreach (BoardItemViewModel item in board.Items)
        {
            // Cards with no recorded sides get the shared empty set, clearing any ports left from
            // before.
            item.PortSides = sides.TryGetValue(item.Id, out HashSet<ConnectionSide>? mine)
                    ? mine : NoPortSides;
        }

        void At(string id, ConnectionSide side) => sides.GetOrNew(id).Add(side);
    }

    private void FadeInPort()
    {
        // Priority is hovered port, then connecting target, then hovered wire end; a wire end from
        // card x, index 2, at its source gives the key "x2True".
        string? current = _portItemId is not null ? _portItemId + _portSide
            : _connectingTargetId is not null ? _connectingTargetId + _connectingTargetSide
            : _hoveredWireEnd is { } end ? end.SourceId + end.Index + end.IsSource : null;
        if (current == _fadedPort) return;
        _fadedPort = current;
        // Clearing the highlight just records null, and nothing animates when animations are off
        // or the app is missing.
        if (current is null || App?.AnimationsEnabled != true) return;
        // The whole feedback layer dips to 45% opacity and returns to full over 120 ms.
        WireFeedbackLayer.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.45, 1, TimeSpan.FromSeconds(0.12)));
    }

    private void ConnectionTransformChanged()
    {
        // Only a change of zoom alters wire and port sizes, so calls with the zoom unchanged
        // return at once.
        if (Zoom == _lastWireZoom) return;
        _lastWireZoom = Zoom;
        // Boards with no wires and no hovered port skip the redraw.
        if ((WireBoard?.Items.Any(item => item.Connections.Count > 0) ?? false) || _portItemId is not null)
            InvalidateConnections();
    }

    // A cut, a port, a hovered wire end: each lives for one gesture or one hover.
    private void ResetConnectionState()
    {
        _cutHeld = false;
        _cut = null;
        _selectedWires.Clear();
        _portItemId = null;
        _hoveredWireEnd = null;
        // Any connection drag still in progress is ended before the layers are redrawn without it.
        EndConnecting();
        InvalidateConnections();
    }

    private (Point, Point, Point, Point)? EndPoints(WireEnd end)
    {
        BoardViewModel? board = WireBoard;
        // Null when the source, the connection index, or the target is missing, when the pair is
        // no longer allowed, or when either card is out of focus; such wires are neither drawn nor
        // hit.
        if (board is null || board.ItemById(end.SourceId) is not { } source
            || end.Index >= source.Connections.Count) return null;
        BoardConnection connection = source.Connections[end.Index];
        if (board.ItemById(connection.TargetId) is not { } target
            || !BoardConnections.PairAllowed(board, source.Id, target.Id)
            || board.IsOutOfFocus(source) || board.IsOutOfFocus(target)) return null;
        // Nearest-side choices leave each endpoint unlocked, so they can move as either
        // card does.
        return ConnectionRoute.Points(Frame(source), Frame(target));
    }
    // Where a wire leaves its source card.
    internal Point? WireStart(string sourceId, int index)
        => EndPoints(new WireEnd(sourceId, index, false)) is { } points ? points.Item1 : null;

    /// <summary>
    /// Null for the same cases as EndPoints; the path shape follows the user's connection style.
    /// </summary>
    private Geometry? WirePath(WireEnd end)
        => EndPoints(end) is { } points ? ConnectionRoute.Path(points, WireStyle) : null;
    private ConnectionStyle WireStyle =>
        Enum.TryParse(App?.Settings.ConnectionStyle, out ConnectionStyle style) ? style : ConnectionStyle.Smooth;

    /// <summary>
    /// Floored at 0.5, so sizes divided by it stop growing when zoomed far out: at zoom 0.25 a
    /// 6-pixel port is 12 board units, not 24.
    /// </summary>
    private double WireZoom => Math.Max(Zoom, 0.5);
    /// <summary>
    /// Wire decorations are hidden at zoom 0.15 or below and fully shown from 0.30; at 0.225 they
    /// are half visible.
    /// </summary>
    private double WireDecorationOpacity => Math.Clamp((Zoom - 0.15) / 0.15, 0.0, 1.0);

    /// <summary>
    /// One end per connection of every card, each marked with the same IsSource flag.
    /// </summary>
    private IEnumerable<WireEnd> AllWires(bool isSource = false)
    {
        BoardViewModel? board = WireBoard;
        if (board is null) yield break;
        foreach (BoardItemViewModel source in board.Items)
            for (int index = 0; index < source.Connections.Count; index++)
                yield return new WireEnd(source.Id, index, isSource);
    }

    private Rect PortRect(BoardItemViewModel item, ConnectionSide side)
    {
        // Ports are drawn at 8 screen pixels while a connection is being made and at 6 otherwise,
        // centred on the side's anchor.
        double size = (_connectingSourceId is not null ? 8 : 6) / WireZoom;
        Point anchor = ConnectionRoute.Anchor(side, Frame(item));
        return new Rect(anchor.X - size / 2, anchor.Y - size / 2, size, size);
    }

    // The topmost card whose frame, widened by a screen tolerance, or whose group title holds
    // the point; a card beats a group under it.
    private BoardItemViewModel? ItemNear(Point point, double screenTolerance)
    {
        BoardViewModel? board = WireBoard;
        if (board is null) return null;
        // A screen tolerance becomes board units: 6 pixels at zoom 2 is 3 units; the floor keeps a
        // near-zero zoom from dividing by zero.
        double tolerance = screenTolerance / Math.Max(Zoom, 0.0001);
        BoardItemViewModel? best = null;
        foreach (BoardItemViewModel item in board.Items)
        {
            if (!item.IsInView) continue;
            Rect frame = Frame(item);
            frame.Inflate(tolerance, tolerance);
            // The group's title rectangle counts as a hit as well as the widened frame.
            if (!frame.Contains(point) && !GroupTitle.BoardRect(item, Zoom).Contains(point)) continue;
            bool isGroup = item.Type == BoardItemType.Group;
            bool bestIsGroup = best?.Type == BoardItemType.Group;
            // A card replaces a group; between two cards or two groups, the higher ZIndex wins.
            if (best is null || (!isGroup && bestIsGroup) || (isGroup == bestIsGroup && item.ZIndex > best.ZIndex))
                best = item;
        }
        return best;
    }

    private (BoardItemViewModel Item, ConnectionSide Side)? PortAt(Point point)
    {
        // No ports are offered below a quarter zoom, and only on a card within 6 screen pixels of
        // the point.
        if (Zoom < 0.25 || ItemNear(point, 6) is not { } item) return null;
        ConnectionSide side = ConnectionRoute.Nearest(point, Frame(item));
        Rect port = PortRect(item, side);
        // The port's hit area is widened by 3 screen pixels on each side.
        port.Inflate(3 / Zoom, 3 / Zoom);
        return port.Contains(point) ? (item, side) : null;
    }

    // A point a fixed screen distance along the wire from the chosen end; a target end shared
    // by several wires keeps its grips further out.
    private Point? GripPoint(WireEnd end, double distance = 18)
    {
        if (WirePath(end) is not { } path) return null;
        List<Point> points = ConnectionRoute.Polyline(path, Zoom);
        // Reversed for a target end, so the walk always starts at the chosen end.
        if (!end.IsSource) points.Reverse();
        // Grips on a side shared by several incoming wires sit 16 screen pixels further along.
        int clearance = !end.IsSource && IncomingCount(end) > 1 ? 16 : 0;
        // For example, 18 pixels plus 16 clearance at zoom 2 means walking 17 board units.
        double remaining = (distance + clearance) / Zoom;
        for (int i = 0; i + 1 < points.Count; i++)
        {
            double length = (points[i + 1] - points[i]).Length;
            // Zero-length segments are skipped; otherwise the point is interpolated within the
            // segment that holds the remaining distance.
            if (remaining <= length && length > 0)
                return points[i] + (points[i + 1] - points[i]) * (remaining / length);
            remaining -= length;
        }
        // A path shorter than the distance yields its far end; an empty polyline yields null.
        return points.Count > 0 ? points[^1] : null;
    }

    // How many wires arrive at the same side of the same card as this one.
    private int IncomingCount(WireEnd end)
    {
        BoardViewModel? board = WireBoard;
        if (board is null || EndPoints(end) is not { } points) return 0;
        // EndPoints has already confirmed the source and index, so the lookup cannot fail here.
        string targetId = board.ItemById(end.SourceId)!.Connections[end.Index].TargetId;
        if (board.ItemById(targetId) is not { } target) return 0;
        ConnectionSide side = ConnectionRoute.Nearest(points.Item4, Frame(target));
        int count = 0;
        foreach (WireEnd wire in AllWires())
        {
            // The wire being asked about also matches, so a drawable end counts at least 1.
            if (board.ItemById(wire.SourceId)!.Connections[wire.Index].TargetId == targetId
                && EndPoints(wire) is { } other
                && ConnectionRoute.Nearest(other.Item4, Frame(target)) == side)
                count++;
        }
        return count;
    }

    private WireEnd? WireEndAt(Point point)
    {
        if (Zoom < 0.25) return null;
        WireEnd? nearest = null;
        // A grip has to fall within 8 screen pixels of the point to be chosen at all.
        double best = 8 / Zoom;
        foreach (WireEnd wire in AllWires())
        {
            foreach (bool isSource in new[] { false, true })
            {
                WireEnd end = wire with { IsSource = isSource };
                if (EndPoints(end) is not { } points) continue;
                // Only points 10 to 62 screen pixels from the end are considered, leaving the card
                // edge to port hits.
                double away = (point - (isSource ? points.Item1 : points.Item4)).Length * Zoom;
                if (away <= 10 || away > 62) continue;
                // Three grip positions along each end are sampled, and the closest across all
                // wires wins.
                foreach (double distance in new[] { 18.0, 28.0, 38.0 })
                {
                    if (GripPoint(end, distance) is not { } grip) continue;
                    double gap = (grip - point).Length;
                    if (gap < best)
                    {
                        best = gap;
                        nearest = end;
                    }
                }
            }
        }
        return nearest;
    }

    private BoardItemViewModel? ConnectionDropTarget(Point point)
    {
        BoardViewModel? board = WireBoard;
        if (board is null) return null;
        (string, int)? replacing = _draggedWire is { } dragged ? (dragged.SourceId, dragged.Index) : null;

        bool Valid(BoardItemViewModel item)
        {
            // Dragging a source end makes the candidate the new source and keeps the original
            // target.
            if (_draggedWire is { IsSource: true } && _draggedOriginal is { } original)
                return BoardConnections.CanConnect(board, item.Id, original.TargetId, replacing);
            return _connectingSourceId is string sourceId
                && BoardConnections.CanConnect(board, sourceId, item.Id, replacing);
        }

        // The current target port, widened by 6 screen pixels, holds the drop before any other
        // card is tried.
        if (_connectingTargetId is string targetId && board.ItemById(targetId) is { } target && Valid(target))
        {
            Rect port = PortRect(target, _connectingTargetSide);
            port.Inflate(6 / Zoom, 6 / Zoom);
            if (port.Contains(point)) return target;
        }
        // Otherwise any card within 16 screen pixels that accepts the connection is the target.
        BoardItemViewModel? near = ItemNear(point, 16);
        return near is not null && Valid(near) ? near : null;
    }

    // Keeps the previous side unless the nearest one is clearly closer.
    private ConnectionSide StableSide(Point point, BoardItemViewModel item, ConnectionSide? previous)
    {
        ConnectionSide nearest = ConnectionRoute.Nearest(point, Frame(item));
        if (previous is not { } kept) return nearest;
        Rect frame = Frame(item);
        // A margin of 6 screen pixels stops flicker: at zoom 1, a kept anchor 20 units away beats
        // a nearest one at 17, since 20 ≤ 23.
        return (ConnectionRoute.Anchor(kept, frame) - point).Length
            <= (ConnectionRoute.Anchor(nearest, frame) - point).Length + 6 / Zoom
            ? kept : nearest;
    }
}

/// <summary>
/// Used by RefreshPortSides to collect each card's port sides under its id.
/// </summary>
internal static class DictionaryExtensions
{
    /// <summary>The value under the key, added empty first when there is none.</summary>
    internal static TValue GetOrNew<TKey, TValue>(this Dictionary<TKey, TValue> map, TKey key)
        where TKey : notnull where TValue : new()
    {
        // A missing key gets a new TValue stored and returned in one step, so later calls return
        // that same instance.
        if (!map.TryGetValue(key, out TValue? value)) map[key] = value = new();
        return value;
    }
}
