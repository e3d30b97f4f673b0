using System.IO;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using Corkboard.Dialogs;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;

namespace Corkboard.ViewModels;

/// <summary>The editing commands the canvas's menus, the item menus, the dock and the keys run.</summary>
public partial class AppViewModel
{
    /// <summary>
    /// The cards last copied from this app and the token that marks them on the clipboard; a
    /// paste restores them while the clipboard still holds that token.
    /// </summary>
    internal (string Token, BoardSelectionSnapshot Snapshot)? CopiedCards { get; private set; }

    private List<BoardItemViewModel> Selected() => ActiveBoard?.SelectedItems.ToList() ?? new();

    /// <summary>Copies the selection: as cards for a paste here, and a single card as what it is.</summary>
    [RelayCommand]
    private void CopySelected()
    {
        if (ActiveBoard is not { } board || !board.HasSelection) return;
        Publish(BoardSelectionSnapshot.Capture(board), board);
    }

    private bool Publish(BoardSelectionSnapshot snapshot, BoardViewModel board)
    {
        var token = Guid.NewGuid().ToString("N");
        if (!ItemClipboard.CopySelection(board.SelectedItems.ToList(), token)) return false;
        CopiedCards = (token, snapshot);
        return true;
    }

    /// <summary>Copies the selection, then takes it off the board.</summary>
    [RelayCommand]
    private void CutSelected()
    {
        if (ActiveBoard is not { } board) return;
        FinishLayoutAnimation();
        HashSet<string>? cut = null;
        if (BoardSelectionSnapshot.TryCut(board, snapshot =>
            {
                cut = snapshot.Items.Select(item => item.Id).ToHashSet();
                return Publish(snapshot, board);
            }) && cut is not null)
            BoardConnections.ForgetTargets(board, cut);
    }

    /// <summary>Deletes the selection with the cards its groups hold, and the wires into them.</summary>
    [RelayCommand]
    private void DeleteSelected()
    {
        if (ActiveBoard is not { } board || !board.HasSelection) return;
        FinishLayoutAnimation();
        var doomed = board.WithCarried(board.SelectedItems.ToList());
        board.PushUndoSnapshot();
        var ids = doomed.Select(item => item.Id).ToHashSet();
        foreach (var item in doomed) board.Items.Remove(item);
        BoardConnections.ForgetTargets(board, ids);
    }

    /// <summary>Duplicates the selection a little down and to the right.</summary>
    [RelayCommand]
    private void DuplicateSelected()
    {
        if (ActiveBoard is not { } board || !board.HasSelection) return;
        FinishLayoutAnimation();
        board.PushUndoSnapshot();
        board.DuplicateSelectedItems();
    }

    /// <summary>Selects every card in view (inside the focus bubble when there is one).</summary>
    [RelayCommand]
    private void SelectAll() => ActiveBoard?.SetAllSelected(true);

    /// <summary>Wraps the selection in a new group frame, drawn beneath its cards.</summary>
    [RelayCommand]
    private void GroupSelected()
    {
        if (ActiveBoard is not { } board) return;
        var members = board.WithCarried(Selected()).Where(item => item.Type != BoardItemType.Group).ToList();
        if (GroupFit.Around(false, members.Select(GroupFit.Bounds)) is not { } frame) return;
        FinishLayoutAnimation();
        board.PushUndoSnapshot();
        var group = new BoardItemViewModel(Guid.NewGuid().ToString("N"), BoardItemType.Group,
            frame.X, frame.Y, frame.Width, frame.Height, members.Min(item => item.ZIndex) - 1)
        {
            MemberIds = members.Select(item => item.Id).ToList(),
            GroupColorHex = Settings.DefaultGroupColorHex,
        };
        // A card belongs to one group at a time: the tightest one its centre lies in.
        foreach (var other in board.Items.Where(item => item.Type == BoardItemType.Group))
            other.MemberIds.RemoveAll(group.MemberIds.Contains);
        board.ClearSelection();
        board.Items.Add(group);
        group.IsSelected = true;
        ItemsLayoutChanged?.Invoke([group]);
    }

    /// <summary>Stacks the selection above every other card, keeping its own order.</summary>
    [RelayCommand]
    private void BringToFront()
    {
        if (ActiveBoard is not { } board || !board.HasSelection) return;
        board.PushUndoSnapshot();
        board.RaiseToTop(board.WithCarried(Selected()));
    }

    /// <summary>Stacks the selection beneath every other card, keeping its own order.</summary>
    [RelayCommand]
    private void SendToBack()
    {
        if (ActiveBoard is not { } board || !board.HasSelection) return;
        var moving = board.WithCarried(Selected()).ToHashSet();
        var rest = board.Items.Where(item => !moving.Contains(item)).ToList();
        if (rest.Count == 0) return;
        board.PushUndoSnapshot();
        var z = rest.Min(item => item.ZIndex) - moving.Count;
        foreach (var item in moving.OrderBy(item => item.ZIndex)) item.ZIndex = z++;
    }

    private static bool IsMedia(BoardItemViewModel item) => item.Type is BoardItemType.Photo or BoardItemType.Gif or BoardItemType.Video;

    /// <summary>
    /// Brings the selected pictures and videos (or those in a selected group) to one height, the
    /// mean of theirs, each keeping its proportions and its top-left corner.
    /// </summary>
    [RelayCommand]
    private void NormalizeMediaSize()
    {
        if (ActiveBoard is not { } board) return;
        var media = board.WithCarried(Selected()).Where(item => IsMedia(item) && item.Width > 0 && item.Height > 0).ToList();
        if (media.Count < 2) return;
        FinishLayoutAnimation();
        var height = media.Average(item => item.Height);
        board.PushUndoSnapshot();
        AnimateLayout(board, media.ToDictionary(item => item, item =>
            new Rect(item.X, item.Y, item.Width * height / item.Height, height)));
    }

    /// <summary>
    /// Lays the selected cards (or the cards of a selected group) out in a tidy rectangle from
    /// their top-left corner, in reading order ("A" in the shortcut list).
    /// </summary>
    [RelayCommand]
    private void ArrangeSelected()
    {
        if (ActiveBoard is not { } board || MediaLocked) return;
        var cards = TidyLayout.ReadingOrder(board.WithCarried(Selected()).Where(item => item.Type != BoardItemType.Group), GroupFit.Bounds);
        if (cards.Count < 2) return;
        FinishLayoutAnimation();
        var anchor = new Point(cards.Min(item => item.X), cards.Min(item => item.Y));
        var spots = TidyLayout.Pack(cards.Select(item => GroupFit.Bounds(item).Size).ToList(), anchor);
        board.PushUndoSnapshot();
        AnimateLayout(board, cards.Select((item, i) => (item, i)).ToDictionary(pair => pair.item,
            pair => new Rect(spots[pair.i], GroupFit.Bounds(pair.item).Size)));
    }

    /// <summary>Turns every selected card that can turn by quarter turns (negative is anticlockwise).</summary>
    public void RotateSelected(int quarterTurns)
    {
        if (ActiveBoard is not { } board || MediaLocked) return;
        var turning = board.WithCarried(Selected()).Where(item => item.CanRotate).ToList();
        if (turning.Count == 0) return;
        FinishLayoutAnimation();
        board.PushUndoSnapshot();
        foreach (var item in turning) item.RotateBy(quarterTurns);
        ItemsLayoutChanged?.Invoke(turning);
    }

    // ---- arrow keys ----

    /// <summary>
    /// Selects the card nearest the selection (centre to centre) that lies more <paramref name="way"/>
    /// than sideways; with nothing selected, the card nearest the middle of the view. A card not
    /// wholly in view is brought into it, as a search result is.
    /// </summary>
    public void SelectNext(Vector way)
    {
        if (ActiveBoard is not { } board) return;
        var selected = Selected();
        var from = selected.Count > 0 ? GroupFit.Centre(selected.Select(GroupFit.Bounds).Aggregate(Rect.Union)) : ViewCentre();
        Vector Offset(BoardItemViewModel item) => GroupFit.Centre(GroupFit.Bounds(item)) - from;
        var next = board.InFocus.Where(item => !item.IsSelected)
            .Where(item => selected.Count == 0 || Offset(item) * way > 0 && Offset(item) * way >= Math.Abs(Vector.CrossProduct(way, Offset(item))))
            .MinBy(item => Offset(item).LengthSquared);
        if (next is null) return;
        board.ClearSelection();
        next.IsSelected = true;
        if (!VisibleWorld().Contains(GroupFit.Bounds(next))) ItemFocusRequested?.Invoke(next);
    }

    /// <summary>Moves the selection (with the cards its groups hold) by <paramref name="by"/>, one undo step a call.</summary>
    public void NudgeSelected(Vector by)
    {
        if (ActiveBoard is not { } board || !board.HasSelection || MediaLocked) return;
        FinishLayoutAnimation();
        var moving = board.WithCarried(Selected());
        board.PushUndoSnapshot();
        foreach (var item in moving)
        {
            item.X += by.X;
            item.Y += by.Y;
        }
        GroupFit.Drop(board, moving, moving);
        ItemsLayoutChanged?.Invoke(moving);
    }

    /// <summary>
    /// Lays the selected cards (or the cards of a selected group) out in one row (<paramref name="way"/>
    /// left or right) or one column (up or down) from their top-left corner, in reading order,
    /// backwards for left and up.
    /// </summary>
    public void LineUpSelected(Vector way)
    {
        if (ActiveBoard is not { } board || MediaLocked) return;
        var cards = TidyLayout.ReadingOrder(board.WithCarried(Selected()).Where(item => item.Type != BoardItemType.Group), GroupFit.Bounds);
        if (cards.Count < 2) return;
        FinishLayoutAnimation();
        var at = new Point(cards.Min(item => item.X), cards.Min(item => item.Y));
        if (way.X + way.Y < 0) cards.Reverse();
        var targets = new Dictionary<BoardItemViewModel, Rect>();
        foreach (var item in cards)
        {
            var spot = new Rect(at, GroupFit.Bounds(item).Size);
            targets[item] = spot;
            at = way.X != 0 ? new Point(spot.Right + TidyLayout.Gap, at.Y) : new Point(at.X, spot.Bottom + TidyLayout.Gap);
        }
        board.PushUndoSnapshot();
        AnimateLayout(board, targets);
    }

    [RelayCommand]
    private void ToggleGrid() => ShowGrid = !ShowGrid;

    [RelayCommand]
    private void ToggleSnap() => SnapToGrid = !SnapToGrid;

    [RelayCommand]
    private void ToggleMediaLocked() => MediaLocked = !MediaLocked;

    [RelayCommand]
    private void ToggleMediaPaused() => MediaPaused = !MediaPaused;

    // ---- media extraction ----

    /// <summary>The selected cards whose picture, video or document can be saved as a file.</summary>
    public IReadOnlyList<BoardItemViewModel> ExtractableSelection => Selected().Where(item => item.Type switch
    {
        BoardItemType.Photo or BoardItemType.Gif => item.HasMedia,
        BoardItemType.Video => item.HasVideo,
        BoardItemType.Pdf => item.HasPdf,
        _ => false,
    }).ToList();

    private static string ExtensionOf(BoardItemViewModel item) => item.Type switch
    {
        BoardItemType.Video => item.VideoExtension is { Length: > 0 } video ? video : ".mp4",
        BoardItemType.Pdf => ".pdf",
        _ => item.MediaExtension is { Length: > 0 } picture ? picture : ".png",
    };

    /// <summary>The card's media as a file holds it; a linked file is read from disk, so not on the UI thread.</summary>
    private static byte[]? BytesOf(BoardItemViewModel item) => item.Type switch
    {
        BoardItemType.Video => item.ReadVideoBytes(),
        BoardItemType.Pdf => item.ReadPdfBytes(),
        _ => item.ReadMediaBytes(),
    };

    /// <summary>
    /// Saves the selected cards' media as files: one through a save picker, several into a
    /// chosen folder under names that don't replace each other or what is there.
    /// </summary>
    [RelayCommand]
    private async Task ExtractMedia()
    {
        if (ActiveBoard is not { } board) return;
        var items = ExtractableSelection;
        if (items.Count == 0) return;
        var targets = new List<(BoardItemViewModel Item, string Path)>();
        if (items.Count == 1)
        {
            var extension = ExtensionOf(items[0]);
            var picker = new Microsoft.Win32.SaveFileDialog
            {
                FileName = MediaNaming.Suggest(items[0].SourceFilePath, board.Name, 1, extension),
                Filter = $"{extension.TrimStart('.').ToUpperInvariant()} file|*{extension}|All files|*.*",
            };
            if (picker.ShowDialog() != true) return;
            targets.Add((items[0], picker.FileName));
        }
        else
        {
            var picker = new Microsoft.Win32.OpenFolderDialog { Title = $"Save {items.Count} media files" };
            if (picker.ShowDialog() != true) return;
            var folder = picker.FolderName;
            var taken = new HashSet<string>(Directory.EnumerateFiles(folder).Select(Path.GetFileName)!, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < items.Count; i++)
            {
                var name = MediaNaming.MakeUnique(MediaNaming.Suggest(items[i].SourceFilePath, board.Name, i + 1, ExtensionOf(items[i])), taken);
                targets.Add((items[i], Path.Combine(folder, name)));
            }
        }
        try
        {
            // Linked media is read from disk, so the reading and writing happen off the UI thread.
            await Task.Run(() =>
            {
                foreach (var (item, path) in targets)
                    if (BytesOf(item) is { } bytes) File.WriteAllBytes(path, bytes);
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Failure("extract", "Could not save the media files", ex);
            MessageBox.Show("Couldn't save the media:\n" + ex.Message, "Tabletop", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---- click-to-place ----

    /// <summary>The cards made by a command, waiting for the click that places them.</summary>
    private List<BoardItemViewModel>? _pending;

    /// <summary>How many cards wait for a click to place them; null when nothing is armed.</summary>
    public int? PendingPlacement => _pending?.Count;

    /// <summary>Arms click-to-place: the next click on the canvas puts these cards there.</summary>
    internal void BeginPlacement(List<BoardItemViewModel> items)
    {
        _pending = items.Count > 0 ? items : null;
        OnPropertyChanged(nameof(PendingPlacement));
    }

    /// <summary>Puts the waiting cards on the active board, centred on the world point, and selects them.</summary>
    public void PlacePendingAt(Point world)
    {
        if (_pending is not { } items || ActiveBoard is not { } board) return;
        _pending = null;
        OnPropertyChanged(nameof(PendingPlacement));
        var left = items.Min(item => item.X);
        var top = items.Min(item => item.Y);
        var width = items.Max(item => item.X + item.Width) - left;
        var height = items.Max(item => item.Y + item.Height) - top;
        var dx = Snap(world.X - width / 2) - left;
        var dy = Snap(world.Y - height / 2) - top;
        board.PushUndoSnapshot();
        board.ClearSelection();
        var z = board.NextZIndex();
        foreach (var item in items.OrderBy(item => item.ZIndex))
        {
            item.X += dx;
            item.Y += dy;
            item.ZIndex = z++;
            board.Items.Add(item);
            item.IsSelected = true;
        }
        // A lone note or text label opens for typing straight away.
        if (items is [{ } single] && TextFit.Applies(single)) single.RequestFocus = true;
    }

    /// <summary>Drops whatever waits to be placed.</summary>
    public void CancelPlacement()
    {
        if (_pending is null) return;
        _pending = null;
        OnPropertyChanged(nameof(PendingPlacement));
    }

    /// <summary>A new sticky note, placed by the next click.</summary>
    [RelayCommand]
    private void AddNote()
    {
        if (ActiveBoard is null) return;
        var note = new BoardItemViewModel(Guid.NewGuid().ToString("N"), BoardItemType.Note, 0, 0, TextFit.DefaultNoteWidth, 0, 0);
        TextFit.Fit(note);
        BeginPlacement([note]);
    }

    /// <summary>A new text label, placed by the next click.</summary>
    [RelayCommand]
    private void AddText()
    {
        if (ActiveBoard is null) return;
        var text = new BoardItemViewModel(Guid.NewGuid().ToString("N"), BoardItemType.Text, 0, 0, 0, 0, 0) { TextAutoWidth = true };
        TextFit.Fit(text);
        BeginPlacement([text]);
    }

    // ---- palette ----

    /// <summary>Opens the colour palette of the active board; its insert lays the colours out as cards.</summary>
    [RelayCommand]
    private void OpenBoardPalette()
    {
        if (ActiveBoard is not { } board) return;
        new BoardPaletteDialog(board, colors => InsertPalette(board, colors)) { Owner = Application.Current?.MainWindow }.ShowDialog();
    }

    private void InsertPalette(BoardViewModel board, IReadOnlyList<BoardPaletteColor> colors)
    {
        var cards = BoardPaletteCards.Build(colors, new Point(), board.NextZIndex());
        if (cards.Count == 0) return;
        // Built at the origin, then moved as one to the middle of the view, clear of the cards
        // already there; the group frame is the first card and spans them all.
        var occupied = board.Items.Select(GroupFit.Bounds).ToList();
        var at = ImportPlacement.TopLeftFor(occupied, GroupFit.Bounds(cards[0]).Size, ViewCentre(), VisibleWorld());
        board.PushUndoSnapshot();
        board.ClearSelection();
        foreach (var card in cards)
        {
            card.X += at.X;
            card.Y += at.Y;
            board.Items.Add(card);
        }
        // Selecting the frame carries the swatches.
        cards[0].IsSelected = true;
    }

    // ---- layout animation ----

    /// <summary>Where each animated card is heading, and where it started.</summary>
    private Dictionary<BoardItemViewModel, (Rect From, Rect To)>? _layout;
    private BoardViewModel? _layoutBoard;
    private DateTime _layoutStarted;
    private static readonly TimeSpan LayoutDuration = TimeSpan.FromMilliseconds(220);

    /// <summary>
    /// Moves cards of a board to new bounds, gliding there when animations are on; the groups
    /// holding them grow to keep them once they arrive.
    /// </summary>
    private void AnimateLayout(BoardViewModel board, Dictionary<BoardItemViewModel, Rect> targets)
    {
        if (targets.Count == 0) return;
        _layoutBoard = board;
        _layout = targets.ToDictionary(pair => pair.Key, pair => (GroupFit.Bounds(pair.Key), pair.Value));
        if (!AnimationsEnabled)
        {
            FinishLayoutAnimation();
            return;
        }
        _layoutStarted = DateTime.UtcNow;
        CompositionTarget.Rendering -= LayoutFrame;
        CompositionTarget.Rendering += LayoutFrame;
    }

    private static void Place(BoardItemViewModel item, Rect bounds)
    {
        item.X = bounds.X;
        item.Y = bounds.Y;
        item.Width = bounds.Width;
        item.Height = bounds.Height;
    }

    private void LayoutFrame(object? sender, EventArgs e)
    {
        if (_layout is not { } layout) return;
        var t = Math.Min(1, (DateTime.UtcNow - _layoutStarted) / LayoutDuration);
        if (t >= 1)
        {
            FinishLayoutAnimation();
            return;
        }
        // Ease out: quick to leave, gentle to arrive.
        var k = 1 - Math.Pow(1 - t, 3);
        foreach (var (item, (from, to)) in layout)
            Place(item, new Rect(from.X + (to.X - from.X) * k, from.Y + (to.Y - from.Y) * k,
                from.Width + (to.Width - from.Width) * k, from.Height + (to.Height - from.Height) * k));
        ItemsLayoutChanged?.Invoke(layout.Keys.ToList());
    }

    /// <summary>
    /// Puts every card of a running layout animation at its destination at once, so a drag or
    /// an undo point taken next starts from final positions.
    /// </summary>
    public void FinishLayoutAnimation()
    {
        if (_layout is not { } layout) return;
        _layout = null;
        CompositionTarget.Rendering -= LayoutFrame;
        foreach (var (item, (_, to)) in layout) Place(item, to);
        if (_layoutBoard is { } board) GroupFit.Grow(board, layout.Keys);
        _layoutBoard = null;
        ItemsLayoutChanged?.Invoke(layout.Keys.ToList());
    }
}
