using System.IO;
using System.Security.Cryptography;
using System.Text;
using Corkboard.Media;

namespace Corkboard.Services;

/// <summary>
/// Composites GIF animations OFF the UI thread and caches the composed result on disk.
/// </summary>
/// <remarks>
/// The cache is keyed by content (path + write time), so it never serves a stale animation while the
/// photo is replaced in place. Everything degrades to "no new animation" when the cache is unwritable
/// or decoding fails.
/// </remarks>
internal static class GifComposer
{
    private static readonly object Gate = new();
    private static readonly Queue<string> Pending = new();
    private static readonly HashSet<string> Queued = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, List<Action<GifAnimation?>>> Waiting = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object DiskGate = new();
    private static readonly SessionMediaCache DiskSession =
        new(Path.Combine(VerificationPaths.LocalApplicationData, "Tabletop", "GifCache"));
    private static bool _working;
    private static bool _stopping;

    /// <summary>
    /// Only compositions of at least this size are worth a disk round-trip.
    /// </summary>
    private const long WorthCachingBytes = 1L << 20;

    /// <summary>The most the on-disk cache may hold before it is pruned.</summary>
    private const long DiskBudgetBytes = 512L * 1024 * 1024;

    /// <remarks>
    /// Delivery is asynchronous; many requests for one file share one decode.
    /// The listener receives null when there is no animation — not a GIF, or a decode failure —
    /// and it must degrade to leaving the photo as it was.
    /// </remarks>
    internal static void Request(string path, Action<GifAnimation?> completed)
    {
        lock (Gate)
        {
            if (_stopping) return;

            // A second request for a file already in flight only joins its listener list, so one
            // decode serves them all.
            if (Waiting.TryGetValue(path, out var list))
            {
                list.Add(completed);
                return;
            }
            Waiting[path] = [completed];

            // Queued stops a path from sitting in Pending twice.
            if (Queued.Add(path)) Pending.Enqueue(path);
            // Only one worker runs at a time; whoever flips _working from false starts it, and the
            // worker clears the flag under the same lock before it exits.
            if (_working) return;
            _working = true;
        }

        // Task.Run rather than a dedicated thread: demand is bursty, and the pool's threads are reused.
        _ = Task.Run(Work);
    }

    /// <summary>Drains the queue. Decodes run one at a time.</summary>
    private static void Work()
    {
        for (;;)
        {
            string path;
            lock (Gate)
            {
                // Clearing _working inside the lock, together with the empty-queue check, means a
                // request that arrives just after always finds either a live worker or starts a
                // new one.
                if (_stopping || !Pending.TryDequeue(out var dequeued))
                {
                    _working = false;
                    return;
                }
                Queued.Remove(dequeued);
                path = dequeued;
            }

            GifAnimation? result = null;
            try
            {
                GifBlob? blob;
                lock (DiskGate)
                {
                    // Reading under DiskGate keeps it from overlapping a write or prune of the
                    // same cache directory.
                    blob = _stopping ? null : ReadFromDisk(path);
                }

                // Composition runs outside DiskGate, so a long decode does not block cache reads
                // or pruning.
                blob ??= ComposeAndStore(path);
                if (blob != null) result = GifFrames.ToAnimation(blob);
            }
            catch (Exception e)
            {
                AppLog.Failure("media.gif", $"Composition worker failed on {Path.GetFileName(path)}", e);
            }

            // A failure still delivers null, so waiting listeners always hear back once.
            Deliver(path, result);
        }
    }

    /// <summary>Delivers to the listeners waiting on this file, on the UI thread, in request order.</summary>
    private static void Deliver(string path, GifAnimation? animation)
    {
        List<Action<GifAnimation?>> listeners;
        lock (Gate)
        {
            // After Shutdown, Waiting is empty and the listeners are dropped, not called with
            // null.
            if (_stopping || !Waiting.Remove(path, out listeners!)) return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            // Without a WPF application, listeners run on the worker thread.
            foreach (var listener in listeners) listener(animation);
            return;
        }

        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;

        dispatcher.BeginInvoke(new Action(() =>
        {
            // Shutdown may begin between queueing and running, so the flag is checked again on the
            // UI thread.
            if (_stopping) return;
            foreach (var listener in listeners) listener(animation);
        }));
    }

    /// <summary>Composes one file, caches the blob when it is worth caching, and returns the blob.</summary>
    private static GifBlob? ComposeAndStore(string path)
    {
        if (Volatile.Read(ref _stopping)) return null;
        var blob = GifFrames.Compose(path, GifFrames.MaxComposedSide);
        if (blob is null) return null;

        // Smaller compositions are only held in memory; each later request decodes them again.
        if (blob.Frames.Sum(f => (long)f.Length) >= WorthCachingBytes) WriteToDisk(path, blob);
        return blob;
    }

    private static string CacheDir => DiskSession.EnsureDirectory();

    /// <summary>The cache file for one source file, or null when it cannot be stat'ed.</summary>
    /// <remarks>
    /// Keyed on the path, the source write time and the composed size, so a replaced or resized
    /// composition never answers for another.
    /// </remarks>
    private static string? CachePath(string gifPath)
    {
        try
        {
            var ticks = File.GetLastWriteTimeUtc(gifPath).Ticks;
            // Any change to the path, the write time or MaxComposedSide yields a different file
            // name, so old entries are never matched and are left for pruning.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{gifPath}|{ticks}|{GifFrames.MaxComposedSide}")));
            return Path.Combine(CacheDir, key + ".tgif");
        }
        catch
        {
            // A source that cannot be stat'ed disables caching for it, but composition still goes
            // ahead.
            return null;
        }
    }

    /// <summary>Reads a composed blob from its cache file, or null on any miss.</summary>
    private static GifBlob? ReadFromDisk(string gifPath)
    {
        var file = CachePath(gifPath);
        if (file is null || !File.Exists(file)) return null;

        try
        {
            GifBlob? blob;
            using (var stream = File.OpenRead(file))
            {
                blob = GifBlobFile.Read(stream);
            }
            if (blob is null)
            {
                // A file that does not parse is removed, so the next composition can write a fresh
                // copy.
                TryDelete(file);
                return null;
            }
            // Touching the write time marks the entry as recently used, assuming Prune evicts by
            // age.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
            return blob;
        }
        catch (Exception e)
        {
            AppLog.Failure("media.gif", "Could not read the composed animation from disk", e);
            return null;
        }
    }

    /// <summary>Writes atomically: a partial file followed by a move, so a reader never sees half a blob.</summary>
    private static void WriteToDisk(string gifPath, GifBlob blob)
    {
        lock (DiskGate)
        {
            if (Volatile.Read(ref _stopping)) return;
            var file = CachePath(gifPath);
            if (file is null) return;

            var partial = file + ".partial";
            try
            {
                Directory.CreateDirectory(CacheDir);
                using (var stream = File.Create(partial))
                {
                    GifBlobFile.Write(stream, blob);
                }
                // Move with overwrite replaces any entry another run left for the same key.
                File.Move(partial, file, true);
                SessionMediaCache.Prune(CacheDir, DiskBudgetBytes);
            }
            catch (Exception e)
            {
                AppLog.Failure("media.gif", "Could not store the composed animation", e);
                // A failed write leaves no partial file behind.
                TryDelete(partial);
            }
        }
    }

    /// <summary>Removes orphaned files and trims the cache to its budget.</summary>
    internal static void PruneToBudget()
    {
        lock (DiskGate)
        {
            if (_stopping) return;
            DiskSession.PruneOrphans();
            SessionMediaCache.Prune(DiskSession.DirectoryPath, DiskBudgetBytes);
        }
    }

    /// <summary>Stops all pending work and releases the disk session.</summary>
    internal static void Shutdown()
    {
        lock (Gate)
        {
            // The flag is set before the queues are cleared, so code that reads it without the
            // lock stops soon after.
            Volatile.Write(ref _stopping, true);
            Pending.Clear();
            Queued.Clear();
            Waiting.Clear();
        }

        lock (DiskGate)
        {
            // Taking DiskGate waits for any disk read or write in progress to finish before the
            // session goes away.
            DiskSession.Dispose();
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Best effort.
        }
    }
}
