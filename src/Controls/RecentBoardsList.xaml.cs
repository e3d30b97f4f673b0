using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

/// <summary>The recent boards laid out as a fixed <i>Columns</i> grid - four per row, so on the
/// launchpad ten items make a tidy 4/4/2 - growing downwards. One instance per surface (the
/// launchpad's body, the board menu), so the keyboard rides with the descent on both.</summary>
public partial class RecentBoardsList : UserControl
{
    public static readonly DependencyProperty ShowKeysProperty = DependencyProperty.Register(
        nameof(ShowKeys), typeof(bool), typeof(RecentBoardsList), new PropertyMetadata(false));

    public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(
        nameof(Columns), typeof(int), typeof(RecentBoardsList), new PropertyMetadata(4,
            (d, _) => ((RecentBoardsList)d).Rebuild()));

    public static readonly DependencyProperty MaxCountProperty = DependencyProperty.Register(
        nameof(MaxCount), typeof(int), typeof(RecentBoardsList), new PropertyMetadata(8,
            (d, _) => ((RecentBoardsList)d).Rebuild()));

    public static readonly DependencyProperty FrameRadiusProperty = DependencyProperty.Register(
        nameof(FrameRadius), typeof(CornerRadius), typeof(RecentBoardsList), new PropertyMetadata(new CornerRadius(0)));

    public static readonly DependencyProperty OutlineRadiusProperty = DependencyProperty.Register(
        nameof(OutlineRadius), typeof(CornerRadius), typeof(RecentBoardsList), new PropertyMetadata(new CornerRadius(0)));

    /// <summary>The column and row pitch, so each grid cell is measured off this and never asks
    /// the user control for its own width, which a user control has no defined value of.</summary>
    public const double Pitch = 170, LineHeight = 158;
    private const double Gap = 14;

    private AppViewModel? _app;
    private RecentBoard? _pressed;

    public bool ShowKeys { get => (bool)GetValue(ShowKeysProperty); set => SetValue(ShowKeysProperty, value); }
    public int Columns { get => (int)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
    public int MaxCount { get => (int)GetValue(MaxCountProperty); set => SetValue(MaxCountProperty, value); }
    public CornerRadius FrameRadius { get => (CornerRadius)GetValue(FrameRadiusProperty); private set => SetValue(FrameRadiusProperty, value); }
    public CornerRadius OutlineRadius { get => (CornerRadius)GetValue(OutlineRadiusProperty); private set => SetValue(OutlineRadiusProperty, value); }
    public int Count => Rows.Items.Count;

    /// <summary>Raised once a board has been chosen, so the host can dismiss itself.</summary>
    public event Action? Chosen;

    public RecentBoardsList()
    {
        InitializeComponent();

        // Bound on the host rather than as a DependencyProperty, like every other panel.
        DataContextChanged += (_, _) => Watch(DataContext as AppViewModel);
        Loaded += (_, _) => Watch(DataContext as AppViewModel);
        // Unloading drops both subscriptions; Loaded attaches again if the control comes back.
        Unloaded += (_, _) => Watch(null);
    }

    private void Watch(AppViewModel? app)
    {
        // Loaded and DataContextChanged can both hand over the same model; returning early stops a
        // second subscription.
        if (ReferenceEquals(app, _app)) return;
        // The old model's handlers come off first, so an unloaded list is not kept alive or
        // rebuilt by a model it no longer shows.
        if (_app is not null)
        {
            _app.Recent.CollectionChanged -= Recent_CollectionChanged;
            _app.PropertyChanged -= App_PropertyChanged;
        }
        _app = app;
        if (_app is not null)
        {
            _app.Recent.CollectionChanged += Recent_CollectionChanged;
            _app.PropertyChanged += App_PropertyChanged;
        }
        UpdateCorners();
        Rebuild();
    }

    private void Recent_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void App_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppViewModel.RoundedCorners)) UpdateCorners();
    }

    private void UpdateCorners()
    {
        var rounded = _app?.RoundedCorners ?? false;
        FrameRadius = new CornerRadius(rounded ? 8 : 0);
        OutlineRadius = new CornerRadius(rounded ? 12 : 0);
    }

    private void Rebuild()
    {
        if (Rows is null) return;
        // MaxCount below zero takes nothing rather than throwing; with no app bound the list is
        // empty, so Count is 0 and the keys do nothing.
        var boards = (_app?.Recent.Take(System.Math.Max(0, MaxCount)).ToList()) ?? new List<RecentBoard>();
        Rows.ItemsSource = boards;
        // Measured, not declared, so it fits however many cells the grid was handed.
        Rows.Width = System.Math.Max(1, System.Math.Min(boards.Count, System.Math.Max(1, Columns))) * Pitch;
        // Setting ItemsSource clears the selection, so the last marked index is applied again,
        // clamped to the new count.
        Mark(_marked);
    }

    // ---- the keyboard ----

    private int _marked = -1;

    public void Mark(int index)
    {
        _marked = index;
        // A mark past the end lands on the last cell, but the requested index is kept, so a later
        // Rebuild with more items can reach it again.
        Rows.SelectedIndex = index < 0 || Count == 0 ? -1 : System.Math.Min(index, Count - 1);
    }

    /// <summary>Acts on the arrow, Enter and digit keys, and says whether any were used.</summary>
    public bool HandleKey(Key key)
    {
        if (Count == 0) return false;
        var current = Rows.SelectedIndex;
        var columns = System.Math.Max(1, Columns);
        switch (key)
        {
            // Right and Left wrap around the whole list, so the last cell steps to the first, and
            // nothing selected starts at the first or the last.
            case Key.Right: Mark(current < 0 ? 0 : (current + 1) % Count); return true;
            case Key.Left: Mark(current <= 0 ? Count - 1 : current - 1); return true;
            // Down and Up move one row, and they stay put when the move would leave the grid. From
            // cell 5 of 10 with 4 columns, Down goes to 9 and Up goes to 1.
            case Key.Down: Mark(current < 0 ? 0 : current + columns < Count ? current + columns : current); return true;
            case Key.Up: Mark(current < 0 ? 0 : current - columns >= 0 ? current - columns : current); return true;
            case Key.Enter:
                if (Rows.SelectedItem is RecentBoard selected) Choose(selected);
                return true;
            default:
                // D1 and NumPad1 both map to index 0, so only the first nine boards get a digit;
                // other keys give -1 and are reported as unused.
                var digitIndex = key >= Key.D1 && key <= Key.D9 ? key - Key.D1
                    : key >= Key.NumPad1 && key <= Key.NumPad9 ? key - Key.NumPad1
                    : -1;
                if (digitIndex < 0 || digitIndex >= Count) return false;
                Choose((RecentBoard)Rows.Items[digitIndex]);
                return true;
        }
    }

    private void Choose(RecentBoard board)
    {
        // The host is told first, so it can dismiss itself before the command runs.
        Chosen?.Invoke();
        _app?.OpenRecentFileCommand.Execute(board.Path);
    }

    // ---- the pointer ----
    // The surface's context menu, handed a target it cannot reach: the chooser's cells are a
    // list's containers, not the surface's own items.

    private static RecentBoard? BoardAt(object? source)
    {
        DependencyObject? cell = source as DependencyObject;
        while (cell is not null and not ListBoxItem) cell = cell is Visual ? VisualTreeHelper.GetParent(cell) : LogicalTreeHelper.GetParent(cell);
        return (cell as ListBoxItem)?.DataContext as RecentBoard;
    }

    private void Rows_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var board = BoardAt(e.OriginalSource);
        var app = _app;
        // A click on empty list space or with no model leaves the event alone.
        if (board is null || app is null) return;
        e.Handled = true;

        MenuItem Item(string header, string icon, Action act)
        {
            var it = new MenuItem { Header = header };
            MenuParts.SetGlyph(it, icon);
            it.Click += (_, _) => act();
            return it;
        }

        // The menu is built fresh each time, so the Pin or Unpin wording matches the board's state
        // when it opens.
        var menu = new ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        menu.Items.Add(Item("Open", "doc", () => Choose(board)));
        menu.Items.Add(Item(board.IsPinned ? "Unpin" : "Pin", board.IsPinned ? "pin-slash" : "pin", () => app.TogglePinRecentCommand.Execute(board.Path)));
        menu.Items.Add(Item("Show in Explorer", "folder-open", () => app.RevealRecentCommand.Execute(board.Path)));
        var separator = new Separator();
        if (TryFindResource("MenuSeparatorStyle") is Style sep) separator.Style = sep;
        menu.Items.Add(separator);
        menu.Items.Add(Item("Remove from recent", "trash", () => app.RemoveRecentCommand.Execute(board.Path)));
        menu.IsOpen = true;
    }

    // A board is chosen when its own item still holds the press and then lets go; the gesture
    // stops here, or the list's own handling would try to select the same cell afterwards.
    private void Rows_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _pressed = BoardAt(e.OriginalSource);

    private void Rows_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var pressed = _pressed;
        _pressed = null;
        // A board opens only if the release is over the same board as the press, compared by Path.
        // Dragging off a cell cancels, and _pressed is cleared either way.
        if (pressed is null || BoardAt(e.OriginalSource)?.Path != pressed.Path) return;
        e.Handled = true;
        Choose(pressed);
    }
}
