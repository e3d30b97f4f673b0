/*
 * A size-capped disk cache for bitmaps, keyed by the SHA-256 hex of a key string and optionally
 * placed in a scope subfolder. Callers either write straight through Write or queue frozen images
 * with EnqueueWrite into a bounded in-memory list. A single background PersistPending task drains
 * that list. Each queued write carries the epoch current when it was queued, and InvalidateWrites
 * bumps the epoch and empties the queue. Prune rebuilds an index of tile files and deletes the
 * oldest until the total fits the budget. _configurationGate guards the queue and configuration
 * state, while _gate serializes pruning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Corkboard.Services;

internal sealed partial class ImageDiskCache
{
    internal static ImageDiskCache Shared { get; } = new(Path.Combine(VerificationPaths.LocalApplicationData, "Tabletop", "ImageCache-v1"));
    /// <summary>
    /// The budget is 2 GiB, the per-image pixel cap 128 MiB, and the queue holds at most 64 entries
    /// and 96 MiB.
    /// </summary>
    internal const long DefaultBudget = 2147483648L;
    internal const int MaximumPixelsBytes = 134217728;
    internal const int MaximumWriteEntries = 64;
    internal const long MaximumWriteBytes = 100663296L;
    private const int HeaderSize = 24;
    private const int DigestSize = 32;
    private const int Magic = 0x31494354;
    private readonly string _directory;
    private readonly object _gate = new();
    private readonly object _configurationGate = new();
    private readonly LinkedList<PendingWrite> _writes = new();
    private readonly Dictionary<string, LinkedListNode<PendingWrite>> _writeIndex = new();
    /// <summary>
    /// _writeBytes and _writeEntries count queued writes plus the one being persisted, which is
    /// only subtracted in PersistPending's finally.
    /// </summary>
    private long _budget, _writeBytes, _writeEpoch;
    private int _configurationRevision, _writeEntries;
    private bool _pruneScheduled, _writerRunning, _closed;
    private Task _pruneTask = Task.CompletedTask, _writerTask = Task.CompletedTask;
    /// <summary>
    /// Maps each tile's full path to its length and last-write time in UTC; rebuilt on every prune
    /// and used only under _gate.
    /// </summary>
    private Dictionary<string, (long, DateTime)>? _entries;
    private long _entryBytes;
    internal long BudgetBytes => Interlocked.Read(ref _budget);
    /// <summary>
    /// A negative budget clamps to 0, which makes Read miss, CanStore refuse and TrimIndex delete
    /// every tile. Pruning is debounced: the loop waits 150 ms and restarts if the revision changed
    /// meanwhile. Calls made while a prune is pending return the same task.
    /// </summary>
    internal Task ConfigureBudgetAsync(long bytes)
    {
        lock (_configurationGate)
        {
            Interlocked.Exchange(ref _budget, Math.Max(0L, bytes));
            _configurationRevision++;
            InvalidateWrites();
            if (!_pruneScheduled)
            {
                _pruneScheduled = true;
                _pruneTask = Task.Run(async () =>
                {
                    while (true)
                    {
                        int revision;
                        lock (_configurationGate) revision = _configurationRevision;
                        await Task.Delay(150).ConfigureAwait(false);
                        lock (_configurationGate) if (revision != _configurationRevision) continue;
                        Prune();
                        // If the budget changed during Prune, the loop runs again so the newest
                        // budget is applied before it exits.
                        lock (_configurationGate) if (revision == _configurationRevision) { _pruneScheduled = false; break; }
                    }
                });
            }
            return _pruneTask;
        }
    }
    internal Action? BeforePersist { get; set; }
    internal Action? BeforeCommit { get; set; }
    internal WriteStats ReadWriteStats() { lock (_configurationGate) return new WriteStats(_writeEntries, _writeBytes, _writerRunning); }
    /// <summary>
    /// Produces a frozen Bgra32 copy. For example, 4096x4096 needs 64 MiB and is copied, while
    /// 8192x4096 needs 128 MiB and returns null. The int cast holds because the size is capped at
    /// 96 MiB.
    /// </summary>
    internal static BitmapSource? PrivateCopy(BitmapSource image)
    {
        var byteCount = (long)image.PixelWidth * image.PixelHeight * 4;
        if (byteCount is > MaximumWriteBytes or <= 0) return null;
        var stride = image.PixelWidth * 4;
        var bytes = GC.AllocateUninitializedArray<byte>((int)byteCount);
        (image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0)).CopyPixels(bytes, stride, 0);
        var copy = BitmapSource.Create(image.PixelWidth, image.PixelHeight, image.DpiX, image.DpiY, PixelFormats.Bgra32, null, bytes, stride);
        copy.Freeze();
        return copy;
    }
    internal bool EnqueueWrite(string key, BitmapSource image, string? scope = null)
    {
        // Estimates at least 4 bytes per pixel: 24 bpp gives (24+7)/8 = 3, raised to 4, and 64 bpp
        // gives 8.
        var bytes = (long)image.PixelWidth * image.PixelHeight * Math.Max(4, (image.Format.BitsPerPixel + 7) / 8);
        lock (_configurationGate)
        {
            // The image must be frozen because PersistPending reads it on another thread.
            if (_closed || !image.IsFrozen || !CanStore(image) || bytes > MaximumWriteBytes) return false;
            _writeIndex.TryGetValue(key, out var replaced);
            // Re-queuing a key replaces the old entry and swaps its byte count. With 90 MiB
            // queued, swapping a 30 MiB entry for a 40 MiB one gives 100 MiB, so it is rejected.
            // The 64-entry cap applies only to new keys.
            var resultingBytes = _writeBytes - (replaced?.Value.Bytes ?? 0) + bytes;
            if (resultingBytes > MaximumWriteBytes || replaced is null && _writeEntries >= MaximumWriteEntries) return false;
            if (replaced is not null) { _writes.Remove(replaced); _writeEntries--; }
            var node = _writes.AddLast(new PendingWrite(key, scope, image, bytes, _writeEpoch));
            _writeIndex[key] = node;
            _writeBytes = resultingBytes;
            _writeEntries++;
            // Only one writer task runs at a time; the flag is cleared by PersistPending under the
            // same lock.
            if (!_writerRunning)
            {
                _writerRunning = true;
                _writerTask = Task.Run(PersistPending);
            }
            return true;
        }
    }
    /// <summary>
    /// Returns the current writer task only; a writer started by a later enqueue is not included.
    /// </summary>
    internal Task DrainWritesAsync() { lock (_configurationGate) return _writerTask; }
    internal void CancelPendingWrites() { lock (_configurationGate) InvalidateWrites(); }
    /// <summary>
    /// Once closed, Write and EnqueueWrite do nothing, and the returned task waits for both
    /// background tasks.
    /// </summary>
    internal Task CloseAsync() { lock (_configurationGate) { _closed = true; InvalidateWrites(); return Task.WhenAll(_writerTask, _pruneTask); } }
    /// <summary>
    /// Callers must hold _configurationGate. An item already dequeued by the writer stays counted
    /// until its own finally runs.
    /// </summary>
    private void InvalidateWrites()
    {
        _writeEpoch++;
        foreach (var pending in _writes) { _writeBytes -= pending.Bytes; _writeEntries--; }
        _writes.Clear();
        _writeIndex.Clear();
    }

    /// <summary>
    /// Takes the head under the lock and writes outside it. Every 16 writes, and again once the
    /// queue empties, it prunes. After an empty-queue prune it resets the counter and rechecks, so
    /// writes queued during that prune are still handled. It exits only when an empty check follows
    /// zero writes.
    /// </summary>
    private void PersistPending()
    {
        var completed = 0;
        while (true)
        {
            PendingWrite? pending;
            lock (_configurationGate)
            {
                pending = _writes.First?.Value;
                if (pending is null)
                {
                    if (completed == 0)
                    {
                        _writerRunning = false;
                        break;
                    }
                }
                else { _writes.RemoveFirst(); _writeIndex.Remove(pending.Key); }
            }
            if (pending is null) { Prune(); completed = 0; continue; }
            // A failure is logged and swallowed so the loop goes on to the next entry.
            try { BeforePersist?.Invoke(); WriteCore(pending.Key, pending.Scope, pending.Image, pending.Epoch, limitBudget: false); }
            catch (Exception error) { AppLog.Failure("media.cache", "Preview persistence failed", error); }
            finally { lock (_configurationGate) { _writeBytes -= pending.Bytes; _writeEntries--; pending = null; } }
            if (++completed >= 16) { Prune(); completed = 0; }
        }
    }

    internal int DirectoryScans => Volatile.Read(ref _directoryScans);
    /// <summary>
    /// Each side must be 1–16384 pixels, and the pixels must fit within 128 MiB at 4 bytes each.
    /// The pixels plus header and digest bytes must also fit the budget. For example, 16384x16384
    /// needs 1 GiB and is refused.
    /// </summary>
    private bool CanStore(BitmapSource image)
    {
        var bytes = (long)image.PixelWidth * image.PixelHeight * 4;
        return BudgetBytes > 0 && image.PixelWidth is > 0 and <= 16384 && image.PixelHeight is > 0 and <= 16384 && bytes <= MaximumPixelsBytes && bytes + HeaderSize + DigestSize <= BudgetBytes;
    }
    private int _directoryScans;
    internal ImageDiskCache(string directory, long budget = DefaultBudget) { _directory = Path.GetFullPath(directory); _budget = Math.Max(0, budget); }
    /// <summary>
    /// Convert.ToHexString gives 64 uppercase characters, and with ".tile" the name is 69
    /// characters, which is what RebuildIndex accepts. A scope that CacheScope rejects falls back
    /// to the root folder.
    /// </summary>
    internal string PathFor(string key, string? scope = null)
    {
        var digest = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
        return Path.Combine(scope is not null && CacheScope.IsScope(scope) ? Path.Combine(_directory, scope) : _directory, digest + ".tile");
    }
    /// <summary>
    /// Tries the scoped file first, then the unscoped one.
    /// </summary>
    internal BitmapSource? Read(string key, string? scope = null)
    {
        if (BudgetBytes == 0) return null;
        if (scope is not null && ReadAt(PathFor(key, scope)) is { } scoped) return scoped;
        return ReadAt(PathFor(key));
    }
    /// <summary>
    /// Captures the current epoch under the lock and silently returns once the cache is closed.
    /// </summary>
    internal void Write(string key, BitmapSource image, string? scope = null)
    {
        long epoch;
        lock (_configurationGate) { if (_closed) return; epoch = _writeEpoch; }
        WriteCore(key, scope, image, epoch, limitBudget: true);
    }

    /// <summary>
    /// Pruning is serialized by _gate; an I/O or access error abandons this pass.
    /// </summary>
    internal void Prune() { lock (_gate) try { PruneCore(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    private void PruneCore()
    {
        if (!Directory.Exists(_directory)) return;
        RebuildIndex();
        TrimIndex();
        foreach (var folder in Folders())
            foreach (var stale in folder.GetFiles("*.tile.*.tmp", SearchOption.TopDirectoryOnly))
            {
                // A temp name has 106 characters: 64 hex digits, ".tile.", 32 hex digits starting
                // at index 70, then ".tmp". Such files are deleted once older than a day, or at
                // any age when the budget is zero.
                if (stale.Name.Length != 106 || !stale.Name[..64].All(char.IsAsciiHexDigit) || !stale.Name.Substring(70, DigestSize).All(char.IsAsciiHexDigit) || BudgetBytes != 0 && stale.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-1)) continue;
                try { stale.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        // Skip(1) spares the root, so only empty scope folders are removed.
        foreach (var folder in Folders().Skip(1))
            try { if (!folder.EnumerateFileSystemInfos().Any()) folder.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Reparse points are skipped so pruning never follows a link outside the cache.
    /// </summary>
    private IEnumerable<DirectoryInfo> Folders()
    {
        var root = new DirectoryInfo(_directory);
        if (!root.Exists) yield break;
        yield return root;
        foreach (var child in root.GetDirectories())
            if (CacheScope.IsScope(child.Name) && (child.Attributes & FileAttributes.ReparsePoint) == 0) yield return child;
    }
    private void RebuildIndex()
    {
        Interlocked.Increment(ref _directoryScans);
        _entries = Folders().SelectMany(folder => folder.GetFiles("*.tile", SearchOption.TopDirectoryOnly)).Where(file => file.Name.Length == 69 && file.Name[..64].All(char.IsAsciiHexDigit) && (file.Attributes & FileAttributes.ReparsePoint) == 0).ToDictionary(file => file.FullName, file => (file.Length, file.LastWriteTimeUtc));
        _entryBytes = _entries.Values.Sum(file => file.Item1);
    }
    private void TrimIndex()
    {
        // Deletes tiles in order of oldest last-write time. A file that fails to delete stays
        // counted, and trimming moves on to the next one.
        if (_entries is null || BudgetBytes > 0 && _entryBytes <= BudgetBytes) return;
        foreach (var entry in _entries.OrderBy(pair => pair.Value.Item2).ToArray())
        {
            if (BudgetBytes > 0 && _entryBytes <= BudgetBytes) break;
            try { File.Delete(entry.Key); _entries.Remove(entry.Key); _entryBytes -= entry.Value.Item1; } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Deletes the file at the path and returns null as a cache miss.
    /// </summary>
    private static BitmapSource? Miss(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } return null; }
    /// <summary>
    /// SHA-256 over the header followed by the payload, so the order of the two appends changes the
    /// result.
    /// </summary>
    private static byte[] Digest(byte[] header, byte[] payload)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        sha.AppendData(header);
        sha.AppendData(payload);
        return sha.GetHashAndReset();
    }
    private sealed record PendingWrite(string Key, string? Scope, BitmapSource Image, long Bytes, long Epoch);
    internal readonly record struct WriteStats(int Entries, long Bytes, bool Running);
}
