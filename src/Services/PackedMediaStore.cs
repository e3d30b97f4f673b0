using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace Corkboard.Services;

/// <summary>
/// The JXL archive under the user's own profile: written once per picture
/// ever, then read back by name. The directory is named for the format, not
/// the program version, because it holds a format rather than the program.
/// </summary>
internal sealed class PackedMediaStore
{
    internal string Directory => _directory;

    /// <summary>Two gigabytes of the profile, ~1,000 medium pictures.</summary>
    internal const long Budget = 2L << 30;
    /// <summary>
    /// At most two encodes at once, each with two encoder threads, so packing uses about four
    /// threads.
    /// </summary>
    private const int Concurrent = 2;
    private const int ThreadsEach = 2;
    /// <summary>
    /// Past this the pack is skipped. cjxl holds the decoded bitmap, its
    /// palette copy and the encoder's planes at once — 48 Mpx measured at
    /// roughly a gigabyte and three seconds, so derivatives up to 6000 px a
    /// side still pack while a big original costs three seconds and goes on.
    /// </summary>
    internal const long MaxPackPixels = 48_000_000;

    internal static PackedMediaStore Shared { get; } = new(
        Path.Combine(VerificationPaths.LocalApplicationData, "Tabletop", "Packed-v1"));

    private readonly string _directory;
    private readonly long _budget;
    private int _writesSincePrune;
    /// <summary>
    /// Gates only the encode; the digest, the settled check and the lookup in _packing run outside
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(Concurrent, Concurrent);
    private readonly ConcurrentDictionary<string, Task> _packing =
        new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _closing = new();
    private readonly ConcurrentDictionary<Task, bool> _work = new();

    internal PackedMediaStore(string directory, long budget = Budget)
    {
        _directory = directory;
        _budget = budget;
    }

    /// <summary>
    /// An unrecognised scope falls back to the shared root, so a scope name never picks an
    /// arbitrary folder.
    /// </summary>
    private string PathOf(string digest, string kind, string? scope) =>
        Path.Combine(scope is not null && CacheScope.IsScope(scope)
            ? Path.Combine(_directory, scope)
            : _directory, digest + kind);

    /// <summary>
    /// Looks in the scope's folder first, then the shared folder; with no scope only the shared
    /// folder is checked.
    /// </summary>
    private string? Existing(string digest, string kind, string? scope)
    {
        var scoped = PathOf(digest, kind, scope);
        if (File.Exists(scoped)) return scoped;
        var shared = PathOf(digest, kind, null);
        return scope is not null && File.Exists(shared) ? shared : null;
    }

    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// The packed copy on disk for a picture, moving the file's time on so the
    /// oldest-first pruning keeps what is opened. The window calls this from
    /// the background thread it goes to, after its own up-to-date check —
    /// a file on a slow drive must not be opened on the route back to the
    /// pixels already held, which is what happens on every ordinary reopen.
    /// </summary>
    internal string? PackedFile(string digest, string? scope)
    {
        var found = Existing(digest, ".jxl", scope);
        if (found is null) return null;
        Touch(found);
        return found;
    }

    /// <summary>True once a picture's answer is known, packed or declined.</summary>
    internal bool Settled(string digest, string? scope) =>
        Existing(digest, ".jxl", scope) is not null ||
        Existing(digest, ".none", scope) is not null;

    /// <summary>The original a packed file came from, by what it packed to.</summary>
    internal byte[]? OriginalOf(byte[] packed, string? scope)
    {
        var path = Existing(Digest(packed), ".src", scope);
        try
        {
            if (path is null) return null;
            var bytes = File.ReadAllBytes(path);
            Touch(path);
            return bytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal void RememberOriginal(byte[] packed, byte[] original, string? scope)
    {
        if (_closing.IsCancellationRequested) return;
        // Fire-and-forget and not tracked, so Idle does not wait for it.
        _ = Task.Run(() => Write(PathOf(Digest(packed), ".src", scope), original));
    }

    internal Task Pack(byte[] bytes, BoardPackage.Packed.Kind kind, string? scope) =>
        _closing.IsCancellationRequested
            ? Task.CompletedTask
            : Track(Task.Run(() => PackOnce(bytes, kind, scope)));

    private Task Track(Task task)
    {
        // Registered before the continuation is attached, so a task that has already finished is
        // still removed.
        _work[task] = true;
        _ = task.ContinueWith(
            done => _work.TryRemove(done, out _),
            TaskScheduler.Default);
        return task;
    }

    /// <summary>Completes once every packing and compaction started to date has settled.</summary>
    internal async Task Idle()
    {
        // Loops because work finishing can start more work, such as CompactLater's packs; it
        // returns only when a pass sees none.
        while (!_work.IsEmpty)
            await Task.WhenAll(_work.Keys.ToArray()).ConfigureAwait(false);
    }

    private Task PackOnce(byte[] bytes, BoardPackage.Packed.Kind kind, string? scope)
    {
        var digest = MediaAssetIdentity.For(bytes).Digest;
        if (Settled(digest, scope) || _closing.IsCancellationRequested)
            return Task.CompletedTask;
        // Keyed by digest and scope, so concurrent requests for the same picture share one task;
        // the key is removed when it finishes, leaving the files on disk as the lasting record.
        return _packing.GetOrAdd(digest + "/" + scope, key => Task.Run(async () =>
        {
            try
            {
                // Cancelling during the wait skips the release below, which is right because no
                // slot was taken.
                await _slots.WaitAsync(_closing.Token).ConfigureAwait(false);
                try
                {
                    // Another play of the same level, on the same scope, may
                    // have settled this picture while this one waited.
                    if (Settled(digest, scope)) return;
                    // Read the header before asking the encoder to hold the
                    // decoded bitmap — 4 KB of it, not the whole file. The decoder
                    // throws its own exceptions, not IOException.
                    var width = 0;
                    var height = 0;
                    // An undecodable header leaves 0 by 0, which is never over the limit, so the
                    // encoder gets to try and decide.
                    try { (width, height) = MediaProbe.GetImagePixelSize(bytes); }
                    catch (Exception ex) when (ex is NotSupportedException or System.IO.FileFormatException
                        or ArgumentException or InvalidOperationException
                        or System.Runtime.InteropServices.COMException) { }
                    // Multiplied as long: 50,000 by 50,000 would overflow int, and 8000 by 6000 =
                    // 48,000,000 is still allowed.
                    if ((long)width * height > MaxPackPixels)
                    {
                        // Declined for good by an empty marker the prune deletes
                        // undated too — the packing timeout declines every launch
                        // until one of them exists.
                        Write(PathOf(digest, ".none", scope), []);
                        return;
                    }
                    byte[]? packed = kind == BoardPackage.Packed.Kind.Jpeg
                        ? JxlCodec.PackJpeg(bytes, effort: 7, ThreadsEach)
                        : JxlCodec.PackPng(bytes, effort: BoardPackage.Packed.PngEffort, ThreadsEach, true, _closing.Token);
                    // A result finished after Close is dropped without writing.
                    if (_closing.IsCancellationRequested) return;
                    // An empty marker records "tried, declined": the original
                    // format is already as small as it gets (on this card, such
                    // a PNG also exceeds the format's own size limit).
                    if (packed is null) Write(PathOf(digest, ".none", scope), []);
                    else
                    {
                        // Ensure the reversible counterpart before the lossy object
                        // can ever become the only surviving copy.
                        if (kind == BoardPackage.Packed.Kind.Png)
                            Write(PathOf(Digest(packed), ".src", scope), bytes);
                        Write(PathOf(digest, ".jxl", scope), packed);
                    }
                }
                finally
                {
                    _slots.Release();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                AppLog.Note("packed", "Background packing failed: " + ex.Message);
            }
            finally
            {
                _packing.TryRemove(key, out _);
            }
        }));
    }

    /// <summary>
    /// After the whole board has reached the classrooms, rebuild its `.esh`
    /// records out of the same pictures the package just packed: marked
    /// pictures return to JPEG, the rest shed the metadata they borrowed from
    /// JXL. Placement and ids are untouched, so rebuilding out of order or
    /// twice changes nothing about someone else's open board. No view and no
    /// redo lives on a student's computer — there is nothing left to use.
    /// </summary>
    internal void CompactLater(string path,
        IReadOnlyList<(byte[] Bytes, BoardPackage.Packed.Kind Kind)> media)
    {
        if (media.Count == 0 || _closing.IsCancellationRequested) return;
        // Length and write time are captured now, before any wait, for CompactAsync to compare
        // with the file later.
        var length = new FileInfo(path).Length;
        var written = new FileInfo(path).LastWriteTimeUtc;
        var scope = CacheScope.For(path);
        Track(Task.Run(async () =>
        {
            try
            {
                // Every picture is packed or declined before the board is rebuilt from the store.
                await Task.WhenAll(media.Select(item => Pack(item.Bytes, item.Kind, scope)))
                    .ConfigureAwait(false);
                if (!_closing.IsCancellationRequested)
                    await EsFileService.CompactAsync(
                            path, length, written, this, scope, _closing.Token)
                        .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                AppLog.Note("packed", $"Compacting {Path.GetFileName(path)} failed: {ex.Message}");
            }
        }));
    }

    internal void Close() => _closing.Cancel();

    private void Write(string path, byte[] bytes)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Stage beside the destination then move: a reader — another window
            // on the packing, or the cleanup below — never sees half a file.
            var staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(staging, bytes);
            File.Move(staging, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Note("packed", $"Could not keep {Path.GetFileName(path)}: {ex.Message}");
            return;
        }
        // Correctness never waits for this: reads go by name, a file past the
        // budget only means a re-pack. Once in a while is often enough.
        if (Interlocked.Increment(ref _writesSincePrune) % 32 == 0)
            _ = Task.Run(PruneToBudget);
    }

    private static void Touch(string path)
    {
        try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal void PruneToBudget()
    {
        try
        {
            if (!System.IO.Directory.Exists(_directory)) return;
            var root = new DirectoryInfo(_directory);
            var folders = new[]
                {
                    root
                }
                .Concat(root.GetDirectories()
                    .Where(folder => CacheScope.IsScope(folder.Name) &&
                        (folder.Attributes & FileAttributes.ReparsePoint) == 0))
                .ToList();
            // Listed once, up front, so the stale-.tmp pass and the budget pass work from the same
            // snapshot.
            var files = folders.SelectMany(folder => folder.EnumerateFiles()).ToList();
            foreach (var file in files.Where(file =>
                file.Name.EndsWith(".tmp", StringComparison.Ordinal) &&
                file.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-2)))
                TryDelete(file);

            // Newest first, so the running total crosses the budget on the oldest files, and every
            // file after that point is deleted; Touch keeps files that are opened near the front.
            var all = files
                .Where(file => file.Extension is ".jxl" or ".src" or ".none")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToList();
            long used = 0;
            foreach (var file in all)
            {
                used += file.Length;
                if (used > _budget) TryDelete(file);
            }
            // Skip(1) leaves out the root; scope folders emptied by this prune are removed.
            foreach (var folder in folders.Skip(1))
            {
                try
                {
                    if (!folder.EnumerateFileSystemInfos().Any()) folder.Delete();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Note("packed", "Pruning failed: " + ex.Message);
        }
    }

    private static void TryDelete(FileInfo file)
    {
        try { file.Delete(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
