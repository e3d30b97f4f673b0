using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Corkboard.Dialogs;
using Corkboard.Services;

namespace Corkboard.ViewModels;

/// <summary>Opening, saving and closing boards, the recent list, and recovery checkpoints.</summary>
public partial class AppViewModel
{
    /// <summary>The recent boards, pinned first; rebuilt from the settings' RecentFiles and PinnedFiles.</summary>
    public ObservableCollection<RecentBoard> Recent { get; } = new();

    /// <summary>
    /// Set by the window: the canvas's picture of the active board (BoardCanvas.CapturePicture),
    /// kept with the recent entry when the board is saved. Null leaves the entry without one.
    /// </summary>
    public Func<BitmapSource?>? CaptureBoardPicture { get; set; }

    private static string PicturesFolder => Path.Combine(VerificationPaths.LocalApplicationData, "Tabletop", "RecentPictures");

    private static string PictureFileFor(string boardPath)
    {
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(boardPath).ToUpperInvariant())))[..32];
        return Path.Combine(PicturesFolder, key + ".png");
    }

    private static Window? Owner => Application.Current?.MainWindow;

    // ---- boards ----

    [RelayCommand]
    private void NewBoard()
    {
        var board = new BoardViewModel(Guid.NewGuid().ToString("N"), "Untitled board");
        Boards.Add(board);
        ActiveBoard = board;
    }

    [RelayCommand]
    private async Task OpenBoard()
    {
        var picker = new Microsoft.Win32.OpenFileDialog { Filter = EsFileService.FileFilter };
        if (picker.ShowDialog() == true) await OpenBoardFileFromPath(picker.FileName);
    }

    /// <summary>
    /// Opens a board file, or shows it when it is open already. Never throws: a file that can't
    /// be read is reported and nothing else changes.
    /// </summary>
    public async Task OpenBoardFileFromPath(string path)
    {
        if (Boards.FirstOrDefault(board => RecentBoards.SamePath(board.FilePath, path)) is { } open)
        {
            ActiveBoard = open;
            return;
        }
        BoardViewModel board;
        try
        {
            board = await EsFileService.ImportAsync(path);
            board.NormalizeCoordinates();
            board.FilePath = path;
        }
        catch (Exception ex)
        {
            AppLog.Failure("board", "Could not open " + path, ex);
            MessageBox.Show($"Couldn't open {Path.GetFileName(path)}:\n{ex.Message}", "Tabletop", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Boards.Add(board);
        ActiveBoard = board;
        RememberRecent(path);
    }

    [RelayCommand]
    private Task Save() => ActiveBoard is { } board ? SaveBoardAsync(board, saveAs: false) : Task.CompletedTask;

    [RelayCommand]
    private Task SaveAs() => ActiveBoard is { } board ? SaveBoardAsync(board, saveAs: true) : Task.CompletedTask;

    /// <summary>
    /// Saves a board to its file, asking for one when it has none (or for Save As), and how its
    /// media is kept when that was never asked. Returns whether it was saved.
    /// </summary>
    public async Task<bool> SaveBoardAsync(BoardViewModel board, bool saveAs)
    {
        var path = board.FilePath;
        if (saveAs || path is null)
        {
            if (board.EmbedMediaChoice is null)
            {
                var options = new SaveOptionsDialog { Owner = Owner };
                if (options.ShowDialog() != true) return false;
                board.EmbedMediaChoice = options.EmbedMedia;
            }
            var picker = new Microsoft.Win32.SaveFileDialog
            {
                Filter = EsFileService.FileFilter,
                DefaultExt = ".table",
                FileName = path is null ? board.Name : Path.GetFileName(path),
            };
            if (picker.ShowDialog() != true) return false;
            path = picker.FileName;
        }
        // Edits made while the file is written stay unsaved.
        var revision = board.DocumentRevision;
        var embed = board.EmbedMediaChoice ?? true;
        try
        {
            await EsFileService.ExportAsync(path, board, embed, compact: embed);
        }
        catch (Exception ex)
        {
            AppLog.Failure("board", "Could not save " + path, ex);
            MessageBox.Show($"Couldn't save {Path.GetFileName(path)}:\n{ex.Message}", "Tabletop", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        board.FilePath = path;
        board.MarkSavedUnlessImporting(revision);
        // A board still dirty (edited mid-save, or an import still running) keeps its checkpoint.
        if (!board.IsDirty) ForgetCheckpoint(board);
        if (ReferenceEquals(board, ActiveBoard)) SavePicture(path);
        RememberRecent(path);
        return true;
    }

    /// <summary>Closes the active board, asking first when it has unsaved changes.</summary>
    [RelayCommand]
    private async Task CloseBoard()
    {
        if (ActiveBoard is { } board) await CloseBoardAsync(board);
    }

    /// <summary>Closes a board, asking first when it has unsaved changes. False when the user kept it open.</summary>
    public async Task<bool> CloseBoardAsync(BoardViewModel board)
    {
        if (!await ConfirmDiscardAsync(board)) return false;
        var index = Boards.IndexOf(board);
        Boards.Remove(board);
        ForgetCheckpoint(board);
        if (ReferenceEquals(ActiveBoard, board))
            ActiveBoard = Boards.Count == 0 ? null : Boards[Math.Min(index, Boards.Count - 1)];
        return true;
    }

    /// <summary>
    /// Asks about every board with unsaved changes before the app closes. True when all may go;
    /// then the window calls <see cref="FinishSession"/> as it closes.
    /// </summary>
    public async Task<bool> ConfirmCloseAllAsync()
    {
        foreach (var board in Boards.ToList())
        {
            if (!await ConfirmDiscardAsync(board)) return false;
        }
        return true;
    }

    /// <summary>Saves a dirty board or lets it go as the user answers; false on Cancel.</summary>
    private async Task<bool> ConfirmDiscardAsync(BoardViewModel board)
    {
        if (!board.IsDirty) return true;
        ActiveBoard = board;
        return AskUnsavedChanges(board) switch
        {
            UnsavedChangesChoice.Save => await SaveBoardAsync(board, saveAs: false),
            UnsavedChangesChoice.DontSave => true,
            _ => false,
        };
    }

    private static UnsavedChangesChoice AskUnsavedChanges(BoardViewModel board) =>
        MessageBox.Show($"Save the changes to “{board.Name}” before closing?", "Tabletop",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => UnsavedChangesChoice.Save,
            MessageBoxResult.No => UnsavedChangesChoice.DontSave,
            _ => UnsavedChangesChoice.Cancel,
        };

    // ---- recent boards ----

    private void LoadRecent()
    {
        Recent.Clear();
        foreach (var (path, pinned) in RecentBoards.Ordered(Settings.RecentFiles, Settings.PinnedFiles))
            Recent.Add(new RecentBoard(path, pinned, LoadPicture(path)));
    }

    private void ChangeRecent(Action<List<string>, List<string>> change)
    {
        change(Settings.RecentFiles, Settings.PinnedFiles);
        AppSettingsService.Save(Settings);
        LoadRecent();
    }

    private void RememberRecent(string path) =>
        ChangeRecent((recent, pinned) => RecentBoards.Touch(recent, pinned, path));

    [RelayCommand]
    private async Task OpenRecentFile(string? path)
    {
        if (!string.IsNullOrEmpty(path)) await OpenBoardFileFromPath(path);
    }

    [RelayCommand]
    private void TogglePinRecent(string? path)
    {
        if (!string.IsNullOrEmpty(path)) ChangeRecent((recent, pinned) => RecentBoards.TogglePin(recent, pinned, path));
    }

    [RelayCommand]
    private void RevealRecent(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // Explorer opens the folder with the file selected; a missing file opens its folder.
            var start = File.Exists(path)
                ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                : new ProcessStartInfo(Path.GetDirectoryName(path)!) { UseShellExecute = true };
            Process.Start(start)?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Failure("shell", "Could not show " + path, ex);
        }
    }

    [RelayCommand]
    private void RemoveRecent(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        ChangeRecent((recent, pinned) => RecentBoards.Remove(recent, pinned, path));
        try { File.Delete(PictureFileFor(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    private void SavePicture(string boardPath)
    {
        try
        {
            if (CaptureBoardPicture?.Invoke() is not { } picture) return;
            Directory.CreateDirectory(PicturesFolder);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(picture));
            using var file = File.Create(PictureFileFor(boardPath));
            encoder.Save(file);
        }
        catch (Exception ex)
        {
            AppLog.Failure("recent", "Could not keep the board's picture", ex);
        }
    }

    private static BitmapSource? LoadPicture(string boardPath)
    {
        try
        {
            var file = PictureFileFor(boardPath);
            if (!File.Exists(file)) return null;
            var image = new BitmapImage();
            image.BeginInit();
            // Loaded whole, so the file is not held open and can be replaced by the next save; read
            // afresh, as WPF would otherwise hand back the picture it decoded from this path before.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.UriSource = new Uri(file);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            AppLog.Failure("recent", "Could not read a board's picture", ex);
            return null;
        }
    }

    // ---- start-up and recovery ----

    private BoardRecovery? _recovery;
    private DispatcherTimer? _checkpointTimer;
    /// <summary>The revision each board's last checkpoint covered.</summary>
    private readonly Dictionary<BoardViewModel, int> _checkpointed = new();
    private bool _checkpointing;
    private static readonly TimeSpan CheckpointInterval = TimeSpan.FromSeconds(30);

    private void StartRecovery()
    {
        try
        {
            _recovery = new BoardRecovery(Path.Combine(VerificationPaths.LocalApplicationData, "Tabletop", "Recovery"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Failure("recovery", "Recovery checkpoints are off for this run", ex);
            return;
        }
        _checkpointTimer = new DispatcherTimer { Interval = CheckpointInterval };
        _checkpointTimer.Tick += async (_, _) => await CheckpointDirtyBoardsAsync();
        _checkpointTimer.Start();
    }

    /// <summary>
    /// What the window runs once it is shown: offers the boards an earlier run left unsaved, then
    /// opens the file the app was started with (App.LaunchFilePath), if any.
    /// </summary>
    public async Task StartAsync(string? launchFilePath)
    {
        await OfferRecoveryAsync();
        if (launchFilePath is not null) await OpenBoardFileFromPath(launchFilePath);
    }

    /// <summary>Offers the checkpoints of earlier runs that ended without closing their boards.</summary>
    public async Task OfferRecoveryAsync()
    {
        if (_recovery is not { } recovery) return;
        IReadOnlyList<BoardRecovery.Candidate> pending;
        try { pending = recovery.Pending(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Failure("recovery", "Could not look for boards to recover", ex);
            return;
        }
        if (pending.Count == 0) return;
        var dialog = new RecoveryDialog(pending.Select(candidate => (candidate.Record.Name, candidate.Record.Date))) { Owner = Owner };
        dialog.ShowDialog();
        if (dialog.Choice == RecoveryDialog.Decision.Later) return;
        foreach (var candidate in pending)
        {
            try
            {
                if (dialog.Choice == RecoveryDialog.Decision.Recover)
                {
                    var board = await EsFileService.ImportAsync(candidate.FilePath);
                    board.NormalizeCoordinates();
                    board.Name = candidate.Record.Name;
                    // Saving the recovered board goes back to the file it came from.
                    board.FilePath = string.IsNullOrEmpty(candidate.Record.OriginalPath) ? null : candidate.Record.OriginalPath;
                    // A board that never had a file was never asked how to keep its media (the
                    // checkpoint's own form says nothing of it): its first save asks, as a new board's does.
                    if (board.FilePath is null) board.EmbedMediaChoice = null;
                    // What was recovered was never saved.
                    board.MarkChanged();
                    Boards.Add(board);
                    ActiveBoard = board;
                }
                recovery.Discard(candidate);
            }
            catch (Exception ex)
            {
                AppLog.Failure("recovery", "Could not recover " + candidate.Record.Name, ex);
            }
        }
    }

    /// <summary>Puts aside a copy of every board changed since its last save or checkpoint.</summary>
    private async Task CheckpointDirtyBoardsAsync()
    {
        if (_recovery is not { } recovery || _checkpointing) return;
        _checkpointing = true;
        try
        {
            foreach (var board in Boards.ToList())
            {
                var revision = board.DocumentRevision;
                if (!board.IsDirty || (_checkpointed.TryGetValue(board, out var done) && done == revision)) continue;
                try
                {
                    await recovery.CheckpointAsync(
                        new BoardRecovery.Record(board.Id, board.Name, board.FilePath ?? "", DateTime.UtcNow),
                        path => EsFileService.ExportRecoveryAsync(path, board));
                    _checkpointed[board] = revision;
                }
                catch (Exception ex)
                {
                    AppLog.Failure("recovery", "Could not checkpoint " + board.Name, ex);
                }
            }
        }
        finally { _checkpointing = false; }
    }

    private void ForgetCheckpoint(BoardViewModel board)
    {
        _checkpointed.Remove(board);
        try { _recovery?.Remove(board.Id); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Failure("recovery", "Could not remove the checkpoint of " + board.Name, ex);
        }
    }

    /// <summary>
    /// Ends the run cleanly, once every board was saved or let go (<see cref="ConfirmCloseAllAsync"/>):
    /// this run's checkpoints are deleted.
    /// </summary>
    public void FinishSession()
    {
        _checkpointTimer?.Stop();
        try { _recovery?.Finish(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Failure("recovery", "Could not finish the recovery session", ex);
        }
        _recovery = null;
    }
}
