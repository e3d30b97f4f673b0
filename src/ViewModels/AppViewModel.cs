using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Corkboard.Controls;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;

namespace Corkboard.ViewModels;

/// <summary>
/// The app's state: the open boards, the live settings, and the commands the canvas, the dock,
/// the sidebar and the window run against the active board.
/// </summary>
public partial class AppViewModel : ObservableObject
{
    /// <summary>The snapping step, in board units: the same tile the canvas draws its grid with.</summary>
    internal const double GridSize = 24;

    public ObservableCollection<BoardViewModel> Boards { get; } = new();

    /// <summary>The board on screen; null on the home screen.</summary>
    [ObservableProperty] private BoardViewModel? activeBoard;

    /// <summary>The preferences as last loaded or applied; replaced whole by <see cref="ApplySettings"/>.</summary>
    [ObservableProperty] private AppSettings settings;

    [ObservableProperty] private bool isDarkMode;
    [ObservableProperty] private bool roundedCorners;
    [ObservableProperty] private bool animationsEnabled;
    [ObservableProperty] private bool dockAutoHideEnabled;
    [ObservableProperty] private bool colorPaletteEnabled;
    [ObservableProperty] private VideoProfile videoProfile;
    [ObservableProperty] private bool showGrid;
    [ObservableProperty] private bool snapToGrid;

    /// <summary>While set, cards can be selected but not moved, resized, cut or wired.</summary>
    [ObservableProperty] private bool mediaLocked;
    /// <summary>Pauses every video and GIF on the board.</summary>
    [ObservableProperty] private bool mediaPaused;
    /// <summary>Set by the canvas while any video is being drawn.</summary>
    [ObservableProperty] private bool videosPlaying;

    /// <summary>Raised when the wire style setting changes, so wires are drawn again.</summary>
    public event Action? ConnectionStyleChanged;
    /// <summary>Raised when a command moved or resized cards outside a drag.</summary>
    public event Action<IReadOnlyList<BoardItemViewModel>>? ItemsLayoutChanged;
    /// <summary>Asks the canvas to bring one card into view.</summary>
    public event Action<BoardItemViewModel>? ItemFocusRequested;

    public AppViewModel()
    {
        settings = AppSettingsService.Load();
        // The mark's style is decided once, at start-up; a change in the settings shows after a
        // restart (LogoStyleService).
        LogoStyleService.Apply(settings.FlatLogo);
        ApplySettings(settings);
        // The grid and snapping start from their defaults; later they are toggled per session.
        ShowGrid = settings.ShowGridDefault;
        SnapToGrid = settings.SnapToGridDefault;
        LoadRecent();
        StartRecovery();
    }

    /// <summary>
    /// Adopts a new set of preferences live: what SettingsDialog's applyLive calls after every
    /// change (the dialog saves them itself).
    /// </summary>
    public void ApplySettings(AppSettings next)
    {
        var previous = Settings;
        Settings = next;
        IsDarkMode = next.IsDarkMode;
        RoundedCorners = next.RoundedCorners;
        AnimationsEnabled = next.AnimationsEnabled;
        DockAutoHideEnabled = next.DockAutoHideEnabled;
        ColorPaletteEnabled = next.ColorPaletteEnabled;
        VideoProfile = Enum.TryParse(next.VideoProfile, out VideoProfile profile) ? profile : VideoProfile.Quality;
        if (!ReferenceEquals(previous, next))
        {
            // A changed default is shown at once; otherwise the session's own toggle stands.
            if (previous.ShowGridDefault != next.ShowGridDefault) ShowGrid = next.ShowGridDefault;
            if (previous.SnapToGridDefault != next.SnapToGridDefault) SnapToGrid = next.SnapToGridDefault;
            if (previous.ConnectionStyle != next.ConnectionStyle) ConnectionStyleChanged?.Invoke();
        }
        GlassLook.Apply(next);
        // Set at start-up and when the limit changes: a new budget drops the cache's queued writes
        // and prunes its folder, which a change to any other setting has no need of.
        if (ReferenceEquals(previous, next) || previous.ImageCacheLimitGb != next.ImageCacheLimitGb)
            _ = ConfigureImageCacheAsync(ImageCacheLimit.ToBytes(next.ImageCacheLimitGb));
    }

    private static async Task ConfigureImageCacheAsync(long bytes)
    {
        try { await ImageDiskCache.Shared.ConfigureBudgetAsync(bytes); }
        catch (Exception ex) { AppLog.Failure("cache", "Could not apply the image cache limit", ex); }
    }

    // ---- selection ----

    /// <summary>Whether anything on the active board is selected; notifies on every selection change.</summary>
    public bool HasSelection => ActiveBoard?.HasSelection == true;

    /// <summary>Whether two or more cards are selected.</summary>
    public bool HasMultiSelection => ActiveBoard?.SelectedItems.Skip(1).Any() == true;

    /// <summary>The cards of the active board the item chrome and the menus watch.</summary>
    private readonly HashSet<BoardItemViewModel> _watchedItems = new();

    partial void OnActiveBoardChanged(BoardViewModel? oldValue, BoardViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.Items.CollectionChanged -= ActiveItems_CollectionChanged;
            oldValue.SelectionBatchEnded -= RaiseSelectionChanged;
        }
        if (newValue is not null)
        {
            newValue.Items.CollectionChanged += ActiveItems_CollectionChanged;
            newValue.SelectionBatchEnded += RaiseSelectionChanged;
        }
        WatchItemsOf(newValue);
        // A card waiting to be placed, or gliding into place, belongs to the board it was made for.
        CancelPlacement();
        FinishLayoutAnimation();
        RaiseSelectionChanged();
    }

    private void ActiveItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset) WatchItemsOf(ActiveBoard);
        foreach (BoardItemViewModel gone in e.OldItems ?? Array.Empty<BoardItemViewModel>())
            if (_watchedItems.Remove(gone)) gone.PropertyChanged -= ActiveItem_PropertyChanged;
        foreach (BoardItemViewModel added in e.NewItems ?? Array.Empty<BoardItemViewModel>())
            if (_watchedItems.Add(added)) added.PropertyChanged += ActiveItem_PropertyChanged;
        // Adding or removing a selected card changes the selection too.
        RaiseSelectionChanged();
    }

    /// <summary>Watches exactly the cards of <paramref name="board"/>; none without one.</summary>
    private void WatchItemsOf(BoardViewModel? board)
    {
        foreach (var item in _watchedItems) item.PropertyChanged -= ActiveItem_PropertyChanged;
        _watchedItems.Clear();
        foreach (var item in board?.Items ?? Enumerable.Empty<BoardItemViewModel>())
            if (_watchedItems.Add(item)) item.PropertyChanged += ActiveItem_PropertyChanged;
    }

    private void ActiveItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A bulk selection write announces itself once, at SelectionBatchEnded.
        if (e.PropertyName == nameof(BoardItemViewModel.IsSelected) && ActiveBoard?.SelectionBatching != true)
            RaiseSelectionChanged();
    }

    private void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasMultiSelection));
    }

    // ---- undo ----

    /// <summary>Records the active board's state before an edit; see <see cref="BoardViewModel.PushUndoSnapshot"/>.</summary>
    public void PushUndoSnapshot() => ActiveBoard?.PushUndoSnapshot();

    [RelayCommand]
    private void Undo()
    {
        FinishLayoutAnimation();
        ActiveBoard?.Undo();
    }

    [RelayCommand]
    private void Redo()
    {
        FinishLayoutAnimation();
        ActiveBoard?.Redo();
    }

    // ---- snapping ----

    /// <summary>A coordinate on the grid when snapping is on; unchanged otherwise.</summary>
    public double Snap(double value) => SnapToGrid ? Math.Round(value / GridSize) * GridSize : value;

    /// <summary>
    /// The travel that lands <paramref name="corner"/> on the grid, measured from where the drag
    /// started; the travel as it is when snapping is off.
    /// </summary>
    public Vector SnapTravel(Point corner, Vector travel)
    {
        if (!SnapToGrid) return travel;
        var target = corner + travel;
        return new Point(Snap(target.X), Snap(target.Y)) - corner;
    }

    /// <summary>The top-left corner of the moving cards at their start positions: what snapping measures from.</summary>
    public static Point CornerOf(IEnumerable<(BoardItemViewModel Item, double X, double Y)> movers)
    {
        double x = double.MaxValue, y = double.MaxValue;
        foreach (var (_, left, top) in movers)
        {
            x = Math.Min(x, left);
            y = Math.Min(y, top);
        }
        return x == double.MaxValue ? new Point() : new Point(x, y);
    }

    /// <summary>Lifts cards that start to move above everything else, once per drag.</summary>
    public void RaiseMoving(IEnumerable<BoardItemViewModel> items) => ActiveBoard?.RaiseToTop(items);

    /// <summary>Shows one search result: its board, the card alone selected, and the card in view.</summary>
    public void FocusSearchResult(BoardViewModel board, BoardItemViewModel item)
    {
        ActiveBoard = board;
        // A card outside the focus bubble would stay hidden.
        if (board.IsOutOfFocus(item)) board.SetFocus(null);
        board.ClearSelection();
        item.IsSelected = true;
        ItemFocusRequested?.Invoke(item);
    }
}
