using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Corkboard.Controls;
using Corkboard.Dialogs;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard;

/// <summary>
/// The one main window: the sidebar, the board with the dock over it, the image picker and the
/// import bar, joined to the app's view model.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The sidebar's width when it is shown.</summary>
    private const double SidebarWidth = 220;

    /// <summary>How near the bottom of the board the pointer brings a hidden dock back.</summary>
    private const double DockRevealBand = 96;

    /// <summary>The board width under which the dock takes its narrow layout.</summary>
    private const double CompactDockBelow = 640;

    private readonly AppViewModel _app = new();

    /// <summary>The board shared on the local network, kept serving after its dialog closes.</summary>
    private LocalSharePreviewHost? _shareHost;

    /// <summary>Set once the unsaved boards were asked about, so the close can go through.</summary>
    private bool _closeConfirmed;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _app;

        // Menus and the search sheet draw their glass over the window's own content.
        GlassSurface.WindowLayer = WindowLayer;
        ApplyTheme();
        ApplyRim();
        _app.PropertyChanged += App_PropertyChanged;

        // The recent list's pictures are taken of the board as it is saved.
        _app.CaptureBoardPicture = () => Board.CapturePicture(320, 240);
        // Imports land in the part of the board that is on screen.
        _app.VisibleBoardArea = Board.GetViewportContentRect;
        Board.ItemFocusModeChanged += DockBar.SetItemFocusMode;
        var isolation = new IsolationHost(this, Board, WindowShortcut);
        Board.FocusStarting += isolation.Starting;
        Board.IsolationChanged += isolation.Changed;
        DockBar.SidebarRequested += (_, _) => ToggleSidebar();
        // A hidden dock comes back when the pointer nears the bottom of the board; a narrow board
        // gets the narrow dock.
        BoardArea.PreviewMouseMove += (_, e) =>
        {
            if (e.GetPosition(BoardArea).Y > BoardArea.ActualHeight - DockRevealBand)
                DockBar.Reveal();
        };
        BoardArea.SizeChanged += (_, e) => DockBar.SetCompact(e.NewSize.Width < CompactDockBelow);

        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        DockBar.AttachBlurSource(Board);
        await _app.StartAsync(App.LaunchFilePath);
    }

    private void App_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppViewModel.IsDarkMode))
            ApplyTheme();
        else if (e.PropertyName == nameof(AppViewModel.DockAutoHideEnabled))
            DockBar.ApplyAutoHidePreference();
        else if (e.PropertyName == nameof(AppViewModel.Settings))
            ApplyRim();
    }

    /// <summary>The window's rim: a hairline round the window while the setting is on.</summary>
    private void ApplyRim() => BorderThickness = new Thickness(_app.Settings.WindowRimVisible ? 1 : 0);

    /// <summary>
    /// Swaps the application's theme colours for the setting's, and matches the glass to them.
    /// </summary>
    private void ApplyTheme()
    {
        var name = _app.IsDarkMode ? "Dark" : "Light";
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Tabletop;component/Themes/{name}.xaml")
        };
        GlassLook.FollowTheme(_app.IsDarkMode);
    }

    /// <summary>Shows or hides the sidebar, sliding its column.</summary>
    private void ToggleSidebar()
    {
        var from = SidebarColumn.ActualWidth;
        SidebarColumn.BeginAnimation(ColumnDefinition.WidthProperty, new GridLengthAnimation
        {
            From = from,
            To = from > 0 ? 0 : SidebarWidth,
            Duration = TimeSpan.FromMilliseconds(_app.AnimationsEnabled ? 220 : 0),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Only what the board and the focused control left unhandled.
        if (!e.Handled && WindowShortcut(e))
            e.Handled = true;
        base.OnKeyDown(e);
    }

    /// <summary>
    /// The window's own chords (see the shortcut table in the settings); returns true when the
    /// key was one of them.
    /// </summary>
    internal bool WindowShortcut(KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        // A bare letter typed into a text box is text, not a shortcut.
        if (mods == ModifierKeys.None && Keyboard.FocusedElement is TextBox)
            return false;
        switch (e.Key == Key.System ? e.SystemKey : e.Key)
        {
            case Key.Z when mods == ModifierKeys.Control:
                _app.UndoCommand.Execute(null);
                return true;
            case Key.Y when mods == ModifierKeys.Control:
                _app.RedoCommand.Execute(null);
                return true;
            case Key.C when mods == ModifierKeys.Control:
                _app.CopySelectedCommand.Execute(null);
                return true;
            case Key.X when mods == ModifierKeys.Control:
                _app.CutSelectedCommand.Execute(null);
                return true;
            case Key.V when mods == ModifierKeys.Control:
                _app.PasteFromClipboardCommand.Execute(null);
                return true;
            case Key.A when mods == ModifierKeys.Control:
                _app.SelectAllCommand.Execute(null);
                return true;
            case Key.N when mods == ModifierKeys.Control:
                _app.NewBoardCommand.Execute(null);
                return true;
            case Key.O when mods == ModifierKeys.Control:
                _app.OpenBoardCommand.Execute(null);
                return true;
            case Key.S when mods == ModifierKeys.Control:
                _app.SaveCommand.Execute(null);
                return true;
            case Key.S when mods == (ModifierKeys.Control | ModifierKeys.Shift):
                _app.SaveAsCommand.Execute(null);
                return true;
            // The newest board of the recent list that is not open yet (none when every one is).
            case Key.R when mods == (ModifierKeys.Control | ModifierKeys.Alt) && Keyboard.FocusedElement is not TextBox:
                _app.OpenRecentFileCommand.Execute(_app.Settings.RecentFiles.FirstOrDefault(path =>
                    !_app.Boards.Any(board => RecentBoards.SamePath(board.FilePath, path))));
                return true;
            // The selected card's file, shown selected in its folder; nothing when it has none or the file is gone.
            case Key.O when mods == (ModifierKeys.Control | ModifierKeys.Shift) && Keyboard.FocusedElement is not TextBox:
                if (_app.ActiveBoard?.SelectedItems.ToList() is [var card]
                    && new[] { card.SourceFilePath, card.LinkedMediaPath, card.LinkedVideoPath, card.LinkedPdfPath }.FirstOrDefault(File.Exists) is { } source)
                    _app.RevealRecentCommand.Execute(source);
                return true;
            case Key.W when mods == ModifierKeys.Control:
                _app.CloseBoardCommand.Execute(null);
                return true;
            case Key.F or Key.Space when mods == ModifierKeys.Control:
                OpenSearch(library: false);
                return true;
            case Key.Space when mods == (ModifierKeys.Control | ModifierKeys.Shift):
                OpenSearch(library: true);
                return true;
            case Key.OemComma when mods == ModifierKeys.Control:
                OpenSettings();
                return true;
            case Key.D when mods == ModifierKeys.Control:
                _app.DuplicateSelectedCommand.Execute(null);
                return true;
            case Key.G when mods == ModifierKeys.Control:
                _app.GroupSelectedCommand.Execute(null);
                return true;
            case Key.N when mods == (ModifierKeys.Control | ModifierKeys.Shift):
                _app.AddNoteCommand.Execute(null);
                return true;
            case Key.A when mods == ModifierKeys.None:
                _app.ArrangeSelectedCommand.Execute(null);
                return true;
            case Key.T when mods == ModifierKeys.None:
                ToggleSidebar();
                return true;
            case Key.P when mods == ModifierKeys.None:
                Topmost = !Topmost;
                return true;
            case Key.F2 when mods == ModifierKeys.None && _app.ActiveBoard is { } board:
                SidebarPanel.BeginRename(board);
                return true;
            case Key.F11 when mods == ModifierKeys.None:
            case Key.L when mods == ModifierKeys.Control:
                // Full screen is a borderless maximised window; again, the framed window it was.
                var full = WindowStyle != WindowStyle.None;
                WindowState = WindowState.Normal;
                WindowStyle = full ? WindowStyle.None : WindowStyle.SingleBorderWindow;
                WindowState = full ? WindowState.Maximized : WindowState.Normal;
                return true;
            case Key.M when mods == ModifierKeys.Control:
                WindowState = WindowState.Minimized;
                return true;
            case Key.X when mods == ModifierKeys.Alt:
                Close();
                return true;
        }
        return false;
    }

    private void OpenSearch(bool library) =>
        new BoardSearchDialog(_app, library) { Owner = this }.Show();

    private void OpenSettings() =>
        new SettingsDialog(_app.Settings, _app.ApplySettings, UpdateCheck.RunAsync) { Owner = this }.Show();

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    /// <summary>
    /// Saves a bug report with the board's state, puts its archive on the clipboard and shows it
    /// in its folder.
    /// </summary>
    private void BugReport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new BugReportDialog { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        if (BugReportService.Save(dialog.Description, this, Board.CaptureReportState()) is not { } report)
            return;
        try
        {
            Clipboard.SetFileDropList([report.Archive ?? report.Folder]);
        }
        catch (Exception ex)
        {
            AppLog.Failure("report", "Could not put the report on the clipboard", ex);
        }
        BugReportService.OpenFolder(report.Archive ?? report.Folder);
    }

    /// <summary>Shares the active board's read-only preview on the local network.</summary>
    private void Share_Click(object sender, RoutedEventArgs e)
    {
        if (_app.ActiveBoard is not { } board)
            return;
        // One board is shared at a time.
        _shareHost?.Dispose();
        _shareHost = new LocalSharePreviewHost();
        LocalSharePreviewSession session;
        try
        {
            session = _shareHost.Start(board.Name, EsFileService.CreateSharePreviewDocument(board));
        }
        catch (Exception ex)
        {
            AppLog.Failure("share", "Could not start sharing", ex);
            _shareHost.Dispose();
            _shareHost = null;
            return;
        }
        var dialog = new LocalShareDialog(_shareHost, session) { Owner = this };
        dialog.ShowDialog();
        if (dialog.WasStopped)
            _shareHost = null;
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closeConfirmed)
            return;
        // Dirty boards are asked about first. The asking is awaited, so this close is cancelled
        // and made again once every board may go (after this Closing has returned: a window
        // can't be closed from inside its own Closing); Cancel keeps the window open.
        e.Cancel = true;
        if (!await _app.ConfirmCloseAllAsync())
            return;
        _app.FinishSession();
        _closeConfirmed = true;
        Dispatcher.InvokeAsync(Close);
    }

    protected override void OnClosed(EventArgs e)
    {
        _shareHost?.Dispose();
        base.OnClosed(e);
    }
}
