/*
 * Tests for crash-recovery checkpoints. Each BoardRecovery is one run with its own DirectoryPath
 * under a shared root. CheckpointAsync hands a file path to a writer callback. Pending on a later
 * run lists checkpoints left by runs that were disposed without Finish, newest first. Discard
 * drops one of those checkpoints, and Finish removes the run's own folder.
 */
using Corkboard.Services;
using Xunit;

namespace Corkboard.Tests;

/// <summary>Recovery checkpoints: offered after a run dies, never while it lives.</summary>
public class RecoveryTests
{
    /// <summary>
    /// The dates differ only in the minute, so a larger minute means a newer checkpoint.
    /// </summary>
    private static BoardRecovery.Record Record(string board, int minute) =>
        new(board, "Board " + board, "/boards/" + board + ".table", new DateTime(2026, 1, 1, 12, minute, 0, DateTimeKind.Utc));

    /// <summary>
    /// The writer stores the name and minute so a test can read back which checkpoint survived.
    /// </summary>
    private static Task Checkpoint(BoardRecovery run, BoardRecovery.Record record) =>
        run.CheckpointAsync(record, path => File.WriteAllTextAsync(path, record.Name + " at " + record.Date.Minute));

    [Fact]
    public async Task ACrashedRunsNewestCheckpointIsOfferedToTheNextRun()
    {
        var root = TestRoot.NewFolder();
        var crashed = new BoardRecovery(root);
        await Checkpoint(crashed, Record("a", 1));
        await Checkpoint(crashed, Record("a", 2));
        await Checkpoint(crashed, Record("b", 3));
        crashed.Dispose(); // the process ends without Finish

        using var next = new BoardRecovery(root);
        var offered = next.Pending();

        // One entry per board, newest first: b at minute 3, then a at minute 2.
        Assert.Equal(["b", "a"], offered.Select(candidate => candidate.Record.BoardId));
        Assert.Equal("Board a at 2", File.ReadAllText(offered[1].FilePath));
        Assert.Equal(2, Directory.GetDirectories(crashed.DirectoryPath).Length); // a's older checkpoint was replaced
    }

    [Fact]
    public async Task ALiveRunsCheckpointsAreNotOffered()
    {
        var root = TestRoot.NewFolder();
        using var live = new BoardRecovery(root);
        await Checkpoint(live, Record("a", 1));

        // The first run is still undisposed, so its checkpoint must not appear here.
        using var other = new BoardRecovery(root);

        Assert.Empty(other.Pending());
    }

    [Fact]
    public async Task AFailedCheckpointKeepsThePreviousOne()
    {
        var root = TestRoot.NewFolder();
        var run = new BoardRecovery(root);
        await Checkpoint(run, Record("a", 1));

        // The writer fails before writing anything, and the exception reaches the caller.
        await Assert.ThrowsAsync<IOException>(() =>
            run.CheckpointAsync(Record("a", 2), _ => throw new IOException("disk full")));
        run.Dispose();

        using var next = new BoardRecovery(root);
        var offered = Assert.Single(next.Pending());
        Assert.Equal(1, offered.Record.Date.Minute);
        // The failed attempt leaves no .pending-* staging folder behind.
        Assert.Empty(Directory.GetDirectories(run.DirectoryPath, ".pending-*"));
    }

    [Fact]
    public async Task DiscardedAndFinishedCheckpointsAreGone()
    {
        var root = TestRoot.NewFolder();
        var crashed = new BoardRecovery(root);
        await Checkpoint(crashed, Record("a", 1));
        crashed.Dispose();
        using var next = new BoardRecovery(root);
        await Checkpoint(next, Record("c", 5));

        // Only the crashed run's board a is offered, not this run's own c.
        next.Discard(Assert.Single(next.Pending()));
        next.Finish();

        // Discarding the crashed run's only checkpoint removes its whole folder.
        Assert.False(Directory.Exists(crashed.DirectoryPath));
        Assert.False(Directory.Exists(next.DirectoryPath));
        using var later = new BoardRecovery(root);
        Assert.Empty(later.Pending());
    }
}
