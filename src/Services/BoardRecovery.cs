using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Corkboard.Services;

/// <summary>
/// Keeps recovery checkpoints of open boards in one session folder per run.
/// </summary>
/// <remarks>
/// A checkpoint stages its pair — the board and the record that names it — inside the session
/// and a rename publishes it, so a write that stops halfway leaves the previous checkpoint
/// untouched rather than a pair that does not match. Each session folder holds a lease while its
/// run lives, and only folders whose lease nobody holds are offered for restoration.
/// </remarks>
internal sealed class BoardRecovery : IDisposable
{
    private readonly string _root;
    internal string DirectoryPath { get; }

    /// <summary>
    /// The lease of the folder this very run writes into, held open for as long as the run lives,
    /// so that a later run can tell a folder in use from one left behind.
    /// </summary>
    private readonly FileStream _lease;
    /// <summary>Every other session folder this run holds, one open lease per folder.</summary>
    private readonly Dictionary<string, FileStream> _claims = new();

    internal BoardRecovery(string root)
    {
        _root = root;
        Directory.CreateDirectory(root);
        // The "N" form is 32 hex digits, which Folders accepts as a GUID name.
        DirectoryPath = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DirectoryPath);
        // The open handle itself is the lease. FileShare.None makes any other open fail while this
        // run lives, and CreateNew refuses an existing file.
        _lease = new FileStream(Path.Combine(DirectoryPath, ".lease"), FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Puts the board's current state aside. Each checkpoint is staged whole and then published as
    /// one rename, and only a checkpoint that has been published replaces its predecessor.
    /// </summary>
    /// <remarks>
    /// Older checkpoints of the same board are deleted once the new one is in place.
    /// </remarks>
    internal async Task CheckpointAsync(Record record, Func<string, Task> write)
    {
        // The ".pending-" name is not a GUID, so Folders and Records ignore the staging folder
        // until it is renamed.
        var staging = Path.Combine(DirectoryPath, ".pending-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            // The record is written after the board, because a folder without a readable
            // record.json is never offered.
            await write(Path.Combine(staging, "board.table")).ConfigureAwait(false);
            await File.WriteAllTextAsync(Path.Combine(staging, "record.json"),
                JsonSerializer.Serialize(record)).ConfigureAwait(false);
            var published = Path.Combine(DirectoryPath, Guid.NewGuid().ToString("N"));
            // Moving within the same parent is a rename, so the published folder appears with both
            // files already in it.
            Directory.Move(staging, published);
            // The list is materialised before deleting so the enumeration is not walking folders
            // as they disappear.
            foreach (var old in Records(DirectoryPath).Where(old =>
                old.Record.BoardId == record.BoardId && old.Directory != published).ToList())
                Directory.Delete(old.Directory, recursive: true);
        }
        finally
        {
            // After a successful move the staging folder is gone, so this only clears a failed
            // attempt. The exception still propagates.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>
    /// Deletes this run's recovery points for one board.
    /// </summary>
    internal void Remove(string boardId)
    {
        foreach (var candidate in Records(DirectoryPath)
            .Where(candidate => candidate.Record.BoardId == boardId).ToList())
            Directory.Delete(candidate.Directory, recursive: true);
    }

    /// <summary>
    /// The boards that should be offered for restoration, newest first.
    /// </summary>
    /// <remarks>
    /// Every other session folder whose lease nobody holds is claimed, and the newest record of
    /// each board in the claimed folders is offered. A folder with no lease at all is deleted once
    /// it has been idle longer than <see cref="AbandonedAfter"/>; a folder whose lease is held is
    /// left to its holder.
    /// </remarks>
    internal IReadOnlyList<Candidate> Pending()
    {
        foreach (var folder in Folders(_root))
        {
            if (folder == DirectoryPath || _claims.ContainsKey(folder)) continue;
            try
            {
                // FileNotFoundException derives from IOException, so it must be caught first to
                // tell a missing lease from a held one.
                _claims.Add(folder, new FileStream(Path.Combine(folder, ".lease"), FileMode.Open,
                    FileAccess.ReadWrite, FileShare.None));
                // A claimed folder with no checkpoints left is released and deleted straight away.
                TidySession(folder);
            }
            catch (FileNotFoundException)
            {
                // No lease at all: nothing will write into this folder again.
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(folder) > AbandonedAfter)
                    TryDelete(folder);
            }
            catch (IOException)
            {
                // Held. Whatever is inside it is somebody else's recovery to offer.
            }
        }
        // Grouping is per folder, so one board can be offered once for each claimed folder.
        return _claims.Keys
            .SelectMany(folder => Records(folder)
                .GroupBy(candidate => candidate.Record.BoardId)
                .Select(group => group.MaxBy(candidate => candidate.Record.Date)))
            .OrderByDescending(candidate => candidate.Record.Date)
            .ToList();
    }

    /// <summary>
    /// Deletes a recovered board's records from the claimed folder it came from, and retires that
    /// folder once nothing is left in it.
    /// </summary>
    internal void Discard(Candidate candidate)
    {
        var folder = Path.GetDirectoryName(candidate.Directory)!;
        // Only folders claimed by this run are touched. This run's own folder is not among them.
        if (!_claims.ContainsKey(folder)) return;
        foreach (var old in Records(folder).Where(old =>
            old.Record.BoardId == candidate.Record.BoardId).ToList())
            Directory.Delete(old.Directory, recursive: true);
        TidySession(folder);
    }

    /// <summary>
    /// Clears half-written checkpoints from a claimed folder and, once no checkpoint is left in
    /// it, releases its lease and deletes the folder.
    /// </summary>
    private void TidySession(string session)
    {
        if (!_claims.TryGetValue(session, out var lease)) return;
        foreach (var stray in Directory.EnumerateDirectories(session, ".pending-*").ToList())
            TryDelete(stray);
        // Only GUID-named subfolders count, so the lease file alone does not keep a session alive.
        if (Folders(session).Any()) return;
        // The lease handle is closed before deleting, because an open handle keeps its file from
        // being deleted.
        lease.Dispose();
        _claims.Remove(session);
        TryDelete(session);
    }

    private static void TryDelete(string folder)
    {
        try { Directory.Delete(folder, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Ends this run's session: deletes its checkpoints, releases its lease and removes its folder.
    /// </summary>
    internal void Finish()
    {
        foreach (var candidate in Records(DirectoryPath).ToList())
            Directory.Delete(candidate.Directory, recursive: true);
        // The lease is released first so the folder can be deleted. A failure here throws.
        _lease.Dispose();
        Directory.Delete(DirectoryPath, recursive: true);
    }

    public void Dispose()
    {
        _lease.Dispose();
        // Leases are released but their folders are kept, so a later run can offer their
        // checkpoints again.
        foreach (var held in _claims.Values) held.Dispose();
        _claims.Clear();
    }

    /// <summary>
    /// Session and checkpoint folders: directories named by a GUID that are not reparse points.
    /// </summary>
    private static IEnumerable<string> Folders(string root)
    {
        if (!Directory.Exists(root)) return Array.Empty<string>();
        return Directory.EnumerateDirectories(root).Where(path => Guid.TryParse(Path.GetFileName(path), out _) &&
            !File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint));
    }

    private static IEnumerable<Candidate> Records(string session)
    {
        foreach (var folder in Folders(session))
        {
            Record? record;
            // A checkpoint whose record is missing, unreadable or the JSON null is skipped and
            // never offered.
            try { record = JsonSerializer.Deserialize<Record>(File.ReadAllText(Path.Combine(folder, "record.json"))); }
            catch (Exception ex) when (ex is IOException or JsonException) { continue; }
            if (record is not null) yield return new Candidate(folder, record);
        }
    }

    /// <summary>
    /// How long a session folder without a lease is left alone before it is deleted.
    /// </summary>
    internal static readonly TimeSpan AbandonedAfter = TimeSpan.FromDays(1);

    internal sealed record Record(string BoardId, string Name, string OriginalPath, DateTime Date);

    internal sealed record Candidate(string Directory, Record Record)
    {
        internal string FilePath => Path.Combine(Directory, "board.table");
    }
}
