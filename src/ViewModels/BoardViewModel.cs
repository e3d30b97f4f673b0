using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Corkboard.Models;

namespace Corkboard.ViewModels;

/// <summary>The canvas: its items, pan/zoom and selection.</summary>
public partial class BoardViewModel : ObservableObject
{
    /// <summary>
    /// Monotonic count of document edits. The save path snapshots it before and after
    /// writing; a change during the write means the edit landed after the snapshot and
    /// must not be marked durable.
    /// </summary>
    private int _documentRevision;
    /// <summary>
    /// Revision the last save covered; the document is dirty whenever the two counters differ, so
    /// an edit during a save keeps it dirty.
    /// </summary>
    private int _savedRevision;

    public string Id { get; }

    /// <summary>True from the first document edit until the next successful save.</summary>
    public bool IsDirty => _documentRevision != _savedRevision;

    /// <summary>Current edit count, snapshotted by the save path.</summary>
    internal int DocumentRevision => _documentRevision;

    /// <summary>Record that the document no longer matches its last saved form.</summary>
    internal void MarkChanged()
    {
        // Only the clean-to-dirty transition raises IsDirty; later edits just bump the counter.
        var wasDirty = IsDirty;
        _documentRevision++;
        if (!wasDirty) OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>Record a completed save covering every edit made up to it.</summary>
    internal void MarkSaved(int? revision = null)
    {
        var wasDirty = IsDirty;
        // A caller passing the revision it snapshotted before writing leaves later edits unsaved;
        // with no argument every edit so far counts as saved.
        _savedRevision = revision ?? _documentRevision;
        // A save can leave the board dirty when edits landed mid-write, so notify only on an
        // actual change.
        if (wasDirty != IsDirty) OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Record a save unless an image import is still in flight — its placeholder card
    /// keeps the document dirty until the import completes.
    /// </summary>
    internal void MarkSavedUnlessImporting(int revision)
    {
        // While any card is still importing the save is not recorded, and the board stays dirty.
        if (!Items.Any(item => item.IsImporting)) MarkSaved(revision);
    }

    /// <summary>Items by id, rebuilt when the set of cards changes.</summary>
    private Dictionary<string, BoardItemViewModel>? _byId;

    /// <summary>Look a card up without scanning the whole board.</summary>
    internal BoardItemViewModel? ItemById(string id)
    {
        // The cache is dropped on every collection change and rebuilt on the next lookup; a
        // duplicate id keeps the last card with it.
        if (_byId == null)
        {
            _byId = new Dictionary<string, BoardItemViewModel>(Items.Count);
            foreach (var item in Items) _byId[item.Id] = item;
        }
        return _byId.GetValueOrDefault(id);
    }

    /// <summary>
    /// Cards shown while focusing form a bubble (see <see cref="SetFocus"/>); null when
    /// the whole board is live.
    /// </summary>
    private HashSet<string>? _focusIds;
    /// <summary>
    /// Set while an undo snapshot is being restored, so focus bookkeeping leaves the
    /// bubble as it is.
    /// </summary>
    private bool _restoring;

    public bool IsFocusing => _focusIds is not null;

    /// <summary>Raised whenever the set of focused cards changes, so list views
    /// can refresh their membership filters.</summary>
    public event EventHandler? FocusChanged;

    /// <summary>True when the card is outside an active bubble — the display hides it.</summary>
    internal bool IsOutOfFocus(BoardItemViewModel item) => _focusIds is { } ids && !ids.Contains(item.Id);

    /// <summary>Items that should show — the whole board when focus is off.</summary>
    internal IEnumerable<BoardItemViewModel> InFocus => _focusIds is { } ids
        ? Items.Where(item => ids.Contains(item.Id))
        : Items;

    /// <summary>
    /// Keep exactly these items live. Null restores the whole board. Selection outside
    /// the bubble is cleared — every command acts on the live selection only.
    /// </summary>
    internal void SetFocus(IEnumerable<BoardItemViewModel>? items)
    {
        // A group brings its cards: focusing a group is how a user means "this cluster".
        var ids = items == null ? null : WithCarried(items).Select(item => item.Id).ToHashSet();
        // An empty selection means "no focus" rather than a bubble that hides every card.
        if (ids is { Count: 0 }) ids = null;
        // Clearing an already-clear focus raises no events.
        if (ids == null && _focusIds == null) return;
        _focusIds = ids;
        if (ids is not null)
            foreach (var item in Items.Where(item => item.IsSelected && !ids.Contains(item.Id)))
                item.IsSelected = false;
        OnPropertyChanged(nameof(IsFocusing));
        FocusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void DocumentItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Any add, remove or reset may change the id set, so the lookup cache is always discarded.
        _byId = null; // rebuilt lazily on next lookup
        // Once no card of the bubble is left on the board, the focus is dropped.
        if (_focusIds is { } kept && e.OldItems is not null && !_restoring && !Items.Any(item => kept.Contains(item.Id)))
            SetFocus(null);
        // New cards join the bubble automatically. Skipped while restoring a snapshot.
        if (_focusIds is { } live && e.NewItems is not null && !_restoring)
        {
            var changed = false;
            foreach (BoardItemViewModel item in e.NewItems)
                changed |= live.Add(item.Id);
            if (changed) FocusChanged?.Invoke(this, EventArgs.Empty);
        }
        // A Reset carries no OldItems, so every tracked card is unhooked and the current Items are
        // hooked again from scratch.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            foreach (var item in _trackedItems)
            {
                item.SetInView(false);
                item.ReleaseImageRequests();
                item.PropertyChanged -= DocumentItemChanged;
            }
            _trackedItems.Clear();
            foreach (var item in Items)
            {
                // The tracked set prevents a card appearing twice from subscribing twice and
                // doubling MarkChanged calls.
                if (_trackedItems.Add(item)) item.PropertyChanged += DocumentItemChanged;
            }
        }
        else
        {
            if (e.OldItems is not null)
            {
                foreach (BoardItemViewModel item in e.OldItems)
                {
                    // Only cards that were tracked get unhooked, so a card that was never hooked
                    // does not lose a handler it never had.
                    if (_trackedItems.Remove(item))
                    {
                        item.SetInView(false);
                        item.ReleaseImageRequests();
                        item.PropertyChanged -= DocumentItemChanged;
                    }
                }
            }
            if (e.NewItems is not null)
            {
                foreach (BoardItemViewModel item in e.NewItems)
                {
                    if (_trackedItems.Add(item)) item.PropertyChanged += DocumentItemChanged;
                }
            }
        }
        // Every structural change to Items is a document edit, including those made while
        // restoring undo.
        MarkChanged();
    }

    private void DocumentItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only properties that SavedDocument records count as edits, so selection or view-state
        // flips leave the board clean.
        if (e.PropertyName is not null && SavedDocument.Records(e.PropertyName))
            MarkChanged();
    }

    /// <summary>Per-board answer to the Save-As embed question (null = not asked yet).</summary>
    public bool? EmbedMediaChoice { get; set; }

    private string? _filePath;
    public string? FilePath
    {
        get => _filePath;
        set
        {
            _filePath = value;
            // Assigning the same path again still recomputes the scope and pushes it to every
            // card.
            CacheScope = Services.CacheScope.For(value);
            // Items are added at load/import/undo after this, so they pick it up then;
            // caching is only keyed off-path until the board first gets a home.
            foreach (var item in Items) item.CacheScope = CacheScope;
        }
    }

    [ObservableProperty] private string name;
    [ObservableProperty] private bool isEditingName;

    partial void OnNameChanged(string oldValue, string newValue)
    {
        OnPropertyChanged(nameof(Initials));
        MarkChanged();
    }

    /// <summary>Leaving name editing with a blank name falls back to a default.</summary>
    partial void OnIsEditingNameChanged(bool oldValue, bool newValue)
    {
        // Only the transition out of editing applies the default, so clearing the name while
        // typing is allowed.
        if (oldValue && !newValue && string.IsNullOrWhiteSpace(Name))
            Name = "Untitled board";
    }

    public ObservableCollection<BoardItemViewModel> Items { get; } = new();
    private readonly HashSet<BoardItemViewModel> _trackedItems = new();

    /// <summary>Asset-cache scope for this board's items — see <see cref="Services.CacheScope"/>.</summary>
    internal string CacheScope { get; private set; } = "unsaved";

    [ObservableProperty] private double panX = 420;
    [ObservableProperty] private double panY = 300;
    [ObservableProperty] private double scale = 1.0;

    private const double SafeCoordinateRange = 100_000;

    /// <summary>
    /// Shifts the board back to the origin along any axis whose content reaches beyond
    /// <see cref="SafeCoordinateRange"/>. Called on load.
    /// </summary>
    public void NormalizeCoordinates()
    {
        // An empty board has no extent; without this check the min and max would stay at the
        // double sentinels.
        if (Items.Count == 0) return;
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var item in Items)
        {
            minX = Math.Min(minX, item.X);
            minY = Math.Min(minY, item.Y);
            maxX = Math.Max(maxX, item.X + item.Width);
            maxY = Math.Max(maxY, item.Y + item.Height);
        }
        // Don't drag a comfortably-placed board across the canvas; only an axis that
        // strays out of range is shifted.
        var shiftX = Math.Abs(minX) > SafeCoordinateRange || Math.Abs(maxX) > SafeCoordinateRange ? minX : 0;
        var shiftY = Math.Abs(minY) > SafeCoordinateRange || Math.Abs(maxY) > SafeCoordinateRange ? minY : 0;
        // Both axes in range: nothing moves and the pan stays put.
        if (shiftX == 0 && shiftY == 0) return;
        foreach (var item in Items) { item.X -= shiftX; item.Y -= shiftY; }
        // Items sit in board units; ViewTransform multiplies by Scale. Preserve on-screen
        // placement when only item coordinates change.
        var z = Scale <= 0 ? 1 : Scale;
        // Example: a shift of 150000 at scale 0.5 adds 75000 to PanX, so cards keep their screen
        // position.
        PanX += shiftX * z;
        PanY += shiftY * z;
    }

    /// <summary>Undo depth; the oldest snapshot is dropped beyond it.</summary>
    private const int MaxHistory = 60;
    private readonly List<List<BoardItemViewModel>> _undoStack = new();
    private readonly List<List<BoardItemViewModel>> _redoStack = new();

    public BoardViewModel(string id, string name)
    {
        Id = id;
        this.name = name;
        Items.CollectionChanged += DocumentItemsChanged;
        Items.CollectionChanged += (_, e) =>
        {
            // New cards inherit the board's current cache scope; a Reset has no NewItems, so every
            // card is assigned instead.
            if (e.NewItems is not null) foreach (BoardItemViewModel item in e.NewItems) item.CacheScope = CacheScope;
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                foreach (var item in Items) item.CacheScope = CacheScope;
        };
    }

    /// <summary>Up to two initials taken from the board name.</summary>
    public string Initials => ComputeInitials(Name);

    private static string ComputeInitials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        // One word gives its first two letters, or its only letter: "Plans" gives "PL", "x" gives
        // "X".
        if (parts.Length == 1) return parts[0].Length < 2 ? parts[0].Substring(0, 1).ToUpperInvariant() : parts[0].Substring(0, 2).ToUpperInvariant();
        // Two or more words take the first letter of the first two: "road trip ideas" gives "RT".
        return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
    }

    /// <summary>Next z-index for a new item so it draws on top.</summary>
    public int NextZIndex() => Items.Count == 0 ? 1 : Items.Max(i => i.ZIndex) + 1;

    /// <summary>
    /// Lifts the given items above everything previously on top, ordered among
    /// themselves as they ordered before — pressing a buried card lifts it whole,
    /// and a loaded board's dense or coinciding z-indexes get a clean layer of
    /// their own.
    /// </summary>
    internal void RaiseToTop(IEnumerable<BoardItemViewModel> movers)
    {
        var moving = movers.ToHashSet();
        if (moving.Count == 0) return;
        // Z-indexes of every card not being moved; movers are compared against this top.
        var rest = Items.Where(item => !moving.Contains(item)).Select(item => item.ZIndex).ToList();
        // Nothing else on the board: the movers are already on top.
        if (rest.Count == 0) return;
        var top = rest.Max();
        // Movers already above everything else keep their z-indexes, so repeated presses don't
        // inflate them.
        if (moving.All(item => item.ZIndex > top)) return;
        // Ordering by the old z-index keeps the movers' relative stacking; e.g. with top 7, movers
        // at 2 and 5 become 8 and 9.
        foreach (var item in moving.OrderBy(item => item.ZIndex))
            item.ZIndex = ++top;
    }

    /// <summary>Cards currently in <paramref name="group"/> (stale ids ignored).</summary>
    public List<BoardItemViewModel> MembersOf(BoardItemViewModel group)
    {
        // Groups are never returned as members, so a group id left in MemberIds does not nest.
        if (group.Type != BoardItemType.Group || group.MemberIds.Count == 0) return new List<BoardItemViewModel>();
        var ids = new HashSet<string>(group.MemberIds);
        return Items.Where(i => i.Type != BoardItemType.Group && ids.Contains(i.Id)).ToList();
    }

    private BoardItemViewModel? TightestGroupAt(Point point)
    {
        BoardItemViewModel? best = null;
        double bestArea = double.MaxValue;
        foreach (var g in Items.Where(i => i.Type == BoardItemType.Group))
        {
            var r = new Rect(g.X, g.Y, g.Width, g.Height);
            if (!r.Contains(point)) continue;
            var area = Math.Max(0, g.Width) * Math.Max(0, g.Height);
            // The smallest containing group wins, so a card dropped in a nested group joins the
            // inner one; on equal area the first found is kept.
            if (area >= bestArea) continue;
            best = g; bestArea = area;
        }
        return best;
    }

    /// <summary>Rebuild membership for one item (after drag).</summary>
    public void ResolveMembership(BoardItemViewModel item)
    {
        if (item.Type == BoardItemType.Group) return;
        foreach (var g in Items.Where(i => i.Type == BoardItemType.Group))
            g.MemberIds.Remove(item.Id);
        // Membership is decided by the card's centre, not by any overlap.
        var c = new Point(item.X + item.Width / 2, item.Y + item.Height / 2);
        var target = TightestGroupAt(c);
        if (target is not null && !target.MemberIds.Contains(item.Id))
            target.MemberIds.Add(item.Id);
    }

    /// <summary>
    /// Expands `items` with the members of every group among them.
    /// </summary>
    public List<BoardItemViewModel> WithCarried(IEnumerable<BoardItemViewModel> items)
    {
        var result = new List<BoardItemViewModel>();
        var seen = new HashSet<BoardItemViewModel>();
        // Input order is kept and duplicates are dropped before members are appended.
        foreach (var item in items) if (seen.Add(item)) result.Add(item);
        // ToList fixes the group list before members are added to result during the loop.
        foreach (var g in result.Where(i => i.Type == BoardItemType.Group).ToList())
            foreach (var m in MembersOf(g))
                if (seen.Add(m)) result.Add(m);
        return result;
    }

    /// <summary>
    /// Pressing a selected card moves the whole selection; an unselected card moves
    /// alone. Groups carry their members either way.
    /// </summary>
    public List<BoardItemViewModel> MovingWith(BoardItemViewModel pressed)
        => WithCarried(pressed.IsSelected ? Items.Where(i => i.IsSelected) : [pressed]);

    /// <summary>Moving items other than groups and their carried members.</summary>
    public List<BoardItemViewModel> FreeCards(IEnumerable<BoardItemViewModel> moving)
    {
        var set = moving.ToHashSet();
        // Cards carried by a moving group move with it, so they are not counted as free.
        var carried = set.Where(i => i.Type == BoardItemType.Group).SelectMany(MembersOf).ToHashSet();
        return set.Where(i => i.Type != BoardItemType.Group && !carried.Contains(i)).ToList();
    }

    public IEnumerable<BoardItemViewModel> SelectedItems => Items.Where(i => i.IsSelected);
    public bool HasSelection => Items.Any(i => i.IsSelected);

    /// <summary>
    /// Deselects everything. Does not snapshot — selection isn't a document change, and
    /// clearing it on every empty-canvas click would flood undo with no-op entries.
    /// </summary>
    public void ClearSelection() => SetAllSelected(false);

    /// <summary>
    /// True while selection flags are being written by a bulk operation, so each
    /// <see cref="BoardItemViewModel.IsSelected"/> flip can skip its own (invisible)
    /// chrome rebuild; the caller rebuilds once at <see cref="SelectionBatchEnded"/>.
    /// </summary>
    internal bool SelectionBatching { get; private set; }
    internal event Action? SelectionBatchEnded;

    /// <summary>
    /// Select or deselect everything. Selecting only reaches the cards inside an active
    /// focus bubble; deselecting clears every card on the board.
    /// </summary>
    internal void SetAllSelected(bool selected)
    {
        // Deselecting reaches hidden cards too, so no selection survives outside the bubble.
        var cards = selected ? InFocus.ToList() : Items.ToList();
        // No work → no notification: callers must not rebuild chrome for a call that
        // changed nothing.
        var flipping = cards.Count(item => item.IsSelected != selected);
        if (flipping == 0) return;
        if (flipping == 1)
        {
            // One flip is not a batch; its own notification suffices.
            foreach (var item in cards) item.IsSelected = selected;
            return;
        }
        // The flag is reset in finally so a throwing handler can't leave later selection flips
        // skipping their chrome rebuild.
        SelectionBatching = true;
        try { foreach (var item in cards) item.IsSelected = selected; }
        finally { SelectionBatching = false; }
        SelectionBatchEnded?.Invoke();
    }

    /// <summary>
    /// Duplicate the selection offset diagonally, stacked above every other card.
    /// The current selection is cleared before the copies are added.
    /// </summary>
    public List<BoardItemViewModel> DuplicateSelectedItems(double offset = 24)
    {
        var snapshot = Services.BoardSelectionSnapshot.Capture(this);
        if (snapshot.Items.Count == 0) return new();

        // The copies are stacked from the current maximum z-index; an empty board starts from 0.
        var copies = snapshot.CreateCopies(Items.Count == 0 ? 0 : Items.Max(item => item.ZIndex), offset).ToList();

        // Clearing first leaves only the new copies selected once they are added.
        ClearSelection();
        foreach (var c in copies) Items.Add(c);
        return copies;
    }

    private List<BoardItemViewModel> Snapshot() => Items.Select(item =>
    {
        var clone = item.CloneWithSameId();
        // The importing flag is carried onto the clone so a restore can tell placeholder cards
        // apart.
        clone.IsImporting = item.IsImporting;
        return clone;
    }).ToList();

    /// <summary>
    /// Record state before applying a move/resize. Call before the mutation, not after —
    /// the snapshot is what undo restores to. Clears redo: a new edit forks history.
    /// </summary>
    public void PushUndoSnapshot()
    {
        _undoStack.Add(Snapshot());
        // Beyond MaxHistory the oldest entry is dropped; e.g. a 61st push discards the first.
        if (_undoStack.Count > MaxHistory) _undoStack.RemoveAt(0);
        _redoStack.Clear();
    }

    /// <summary>
    /// Capture an undo point without committing it to the undo stack: for layout chains,
    /// where an edit that proves empty must not leave a change behind. Pair with
    /// <see cref="PushUndoPoint"/> when the change is real.
    /// </summary>
    public object? CaptureUndoPoint() => Snapshot();

    /// <summary>
    /// True when the item came onto the board after the newest undo point was taken, as with a
    /// card just placed: undoing that point takes the card away again.
    /// </summary>
    public bool AddedSinceLastUndoPoint(BoardItemViewModel item) =>
        _undoStack.Count > 0 && _undoStack[^1].All(saved => saved.Id != item.Id);

    public void PushUndoPoint(object? point)
    {
        var snapshot = point as List<BoardItemViewModel>;
        // Anything other than a snapshot from CaptureUndoPoint, including null, is ignored without
        // touching history.
        if (snapshot is null) return;
        _undoStack.Add(snapshot);
        if (_undoStack.Count > MaxHistory) _undoStack.RemoveAt(0);
        _redoStack.Clear();
        // Unlike PushUndoSnapshot this marks the document changed, because the caller has already
        // applied the change.
        MarkChanged();
    }

    /// <summary>Step back by one <see cref="PushUndoSnapshot"/> level.</summary>
    public void Undo()
    {
        if (_undoStack.Count == 0) return;
        var current = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        // The present state goes onto the opposite stack first, so the step can be reversed.
        _redoStack.Add(Snapshot());
        ApplySnapshot(current);
    }

    /// <summary>Re-apply the state most recently undone.</summary>
    public void Redo()
    {
        if (_redoStack.Count == 0) return;
        var current = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        _undoStack.Add(Snapshot());
        ApplySnapshot(current);
    }

    private void ApplySnapshot(List<BoardItemViewModel> snapshot)
    {
        // Set in a try so focus bookkeeping resumes even if the restore throws.
        _restoring = true;
        try { ApplySnapshotCore(snapshot); }
        finally { _restoring = false; }
    }

    private void ApplySnapshotCore(List<BoardItemViewModel> snapshot)
    {
        // Snapshot ids must be unique; a duplicate makes ToDictionary throw.
        var snapById = snapshot.ToDictionary(i => i.Id);
        // Remove items that aren't in the snapshot (history moved forward past them)
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            // Walking backwards keeps the remaining indices valid while removing.
            if (!snapById.ContainsKey(Items[i].Id)) Items.RemoveAt(i);
        }
        // Update existing, insert missing
        var currentById = Items.ToDictionary(i => i.Id);
        foreach (var snapItem in snapshot)
        {
            // An importing placeholder is only refreshed if the live card is still importing; it
            // is never re-added, and a finished import is left as it is.
            if (snapItem.IsImporting)
            {
                if (currentById.TryGetValue(snapItem.Id, out BoardItemViewModel? existing) && existing.IsImporting)
                    existing.CopyFrom(snapItem);
            }
            else if (currentById.TryGetValue(snapItem.Id, out var existing))
                existing.CopyFrom(snapItem);
            else
                Items.Add(snapItem);
        }
    }
}
