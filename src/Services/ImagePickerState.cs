/*
 * Holds the state of a picker that a caller awaits. BeginCollecting opens it empty and returns a
 * task, AddCandidate streams tiles in, ReplaceCandidates swaps in a whole list, and
 * CompleteCollecting ends collection so the selection can be confirmed. Confirm, Cancel, Hide or a
 * new BeginCollecting all go through Close, which resolves the pending task with true only for
 * Confirm. Each candidate's IsSelected change recomputes the count and hints, and these handlers
 * are detached whenever the list is cleared or the picker closes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Corkboard.Models;

namespace Corkboard.Services;

/// <summary>
/// The raised image-picker drawer and its modal behaviour. Lives on the ViewModel
/// so the overlay (a MainWindow element) can observe it; presentation choreography
/// stays in the view.
/// </summary>
public sealed partial class ImagePickerState : ObservableObject
{
    public ObservableCollection<LinkImageCandidate> Candidates { get; } = new();

    [ObservableProperty] private bool isVisible;
    [ObservableProperty] private string foundHint = "";
    [ObservableProperty] private string selectionHint = "Select images to add";
    [ObservableProperty] private string confirmLabel = "Add";
    [ObservableProperty] private int selectedCount;
    [ObservableProperty] private bool canConfirm;
    [ObservableProperty] private bool isCollecting;
    [ObservableProperty] private bool isDocked;
    [ObservableProperty] private string dockLabel = "Dock right";
    [ObservableProperty] private string dockGlyph = "⇥";
    [ObservableProperty] private int columns = 3;

    /// <summary>
    /// Rebuilt as a fresh list on every read, so each use rescans all candidates.
    /// </summary>
    public IReadOnlyList<LinkImageCandidate> Selected =>
        Candidates.Where(candidate => candidate.IsSelected).ToList();

    /// <summary>
    /// The task of the open session; null when no session is pending.
    /// </summary>
    private TaskCompletionSource<bool>? _completion;
    /// <summary>
    /// Set while SetSelection flips many candidates, so their change events skip recounting until a
    /// single recount at the end.
    /// </summary>
    private bool _updatingSelection;

    public Task<bool> ShowAsync(IReadOnlyList<LinkImageCandidate> candidates)
    {
        // The order matters: CompleteCollecting must come last, since CanConfirm stays false while
        // IsCollecting is true.
        var completion = BeginCollecting();
        ReplaceCandidates(candidates);
        CompleteCollecting();
        return completion;
    }

    /// <summary>Open the picker before a crawl completes so tiles can arrive live.</summary>
    public Task<bool> BeginCollecting()
    {
        // Resolves any earlier awaiter with false before its completion source is replaced.
        Close(false);
        DetachHandlers();
        Candidates.Clear();
        FoundHint = "Collecting images…";
        IsCollecting  = true;
        IsVisible     = true;
        UpdateSelectionState();
        // Continuations run asynchronously, so an awaiter does not resume inline inside Close or a
        // command handler.
        _completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _completion.Task;
    }

    public void AddCandidate(LinkImageCandidate candidate)
    {
        // Tiles arriving after close or after collection ends are dropped, and a repeated Source
        // keeps the first tile.
        if (!IsVisible || !IsCollecting) return;
        if (Candidates.Any(existing => existing.Source == candidate.Source)) return;

        Candidates.Add(candidate);
        candidate.PropertyChanged += OnCandidateChanged;
        UpdateSelectionState();
        FoundHint = IsCollecting ? $"Collecting — {Candidates.Count} found" : $"{Candidates.Count} result{(Candidates.Count == 1 ? "" : "s")}";
    }

    /// <summary>Keep already-picked rows stable when a fuller crawl arrives late.</summary>
    public void ReplaceCandidates(IEnumerable<LinkImageCandidate> candidates)
    {
        // Sources are captured before clearing. If a.png was picked and a later crawl brings ten
        // tiles including a.png, the new a.png object is marked selected. Selection is only ever
        // added here, never cleared.
        var selectedSources = Selected.Select(candidate => candidate.Source).ToHashSet();
        // DistinctBy keeps the first tile for each Source.
        var fresh = candidates.DistinctBy(candidate => candidate.Source).ToList();
        DetachHandlers();
        Candidates.Clear();
        foreach (var candidate in fresh)
        {
            // This is set before subscribing, so no handler fires. One recount follows the loop.
            if (selectedSources.Contains(candidate.Source)) candidate.IsSelected = true;
            Candidates.Add(candidate);
            candidate.PropertyChanged += OnCandidateChanged;
        }
        FoundHint      = $"{Candidates.Count} result{(Candidates.Count == 1 ? "" : "s")}";
        UpdateSelectionState();
    }

    public void CompleteCollecting()
    {
        IsCollecting = false;
        FoundHint    = $"{Candidates.Count} result{(Candidates.Count == 1 ? "" : "s")}";
        UpdateSelectionState();
    }

    public void Hide() => Close(false);

    private void OnCandidateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (_updatingSelection || args.PropertyName != nameof(LinkImageCandidate.IsSelected)) return;
        UpdateSelectionState();
    }

    /// <summary>
    /// CanConfirm depends on IsCollecting, so any flip of it recounts.
    /// </summary>
    partial void OnIsCollectingChanged(bool value)
    {
        UpdateSelectionState();
        if (value && Candidates.Count > 0) FoundHint = $"Collecting — {Candidates.Count} found";
    }

    /// <summary>
    /// Docked shows two columns with the float label; floating shows three columns.
    /// </summary>
    partial void OnIsDockedChanged(bool value)
    {
        DockLabel = value ? "Float over board" : "Dock right";
        DockGlyph = value ? "↗" : "⇥";
        Columns = value ? 2 : 3;
    }

    private void UpdateSelectionState()
    {
        var count = Selected.Count;
        SelectedCount = count;
        // Needs at least one pick and a finished collection.
        CanConfirm    = count > 0 && !IsCollecting;
        SelectionHint = count == 0 ? "Select images to add" : $"{count} image{(count == 1 ? "" : "s")} selected";
    }

    // ── Commands ─────────────────────────────────────────────────────────

    [RelayCommand] private void SelectAll() => SetSelection(true);
    [RelayCommand] private void SelectNone() => SetSelection(false);

    private void SetSelection(bool selected)
    {
        _updatingSelection = true;
        try
        {
            foreach (var candidate in Candidates) candidate.IsSelected = selected;
        }
        finally
        {
            // Reset in finally, so an exception from a setter cannot leave recounts suppressed.
            _updatingSelection = false;
            UpdateSelectionState();
        }
    }

    [RelayCommand]
    private void Confirm()
    {
        // An empty selection leaves the picker open and shows a prompt instead of closing.
        if (!IsVisible || IsCollecting) return;
        if (Selected.Count == 0)
        {
            SelectionHint = "Select at least one image";
            return;
        }
        Close(true);
    }

    [RelayCommand] private void Cancel() => Close(false);
    [RelayCommand] private void ToggleDock() => IsDocked = !IsDocked;

    private void Close(bool result)
    {
        IsVisible   = false;
        IsCollecting = false;
        DetachHandlers();
        // The field is cleared before resolving, so a repeated Close finds nothing left to
        // resolve.
        var completion = _completion;
        _completion = null;
        completion?.TrySetResult(result);
    }

    /// <summary>
    /// Old tiles are unsubscribed so they no longer trigger recounts after removal.
    /// </summary>
    private void DetachHandlers()
    {
        foreach (var candidate in Candidates)
            candidate.PropertyChanged -= OnCandidateChanged;
    }
}
