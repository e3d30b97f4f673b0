using System.IO;

namespace Corkboard.Services;

/// <summary>
/// One run's use of an on-disk media cache folder. While the session lasts it holds a lease file
/// in the folder, so another running copy of the app can tell its half-written files from the
/// orphans a crashed or killed run left behind.
/// </summary>
internal sealed class SessionMediaCache : IDisposable
{
    private const string LeaseSuffix = ".session";
    private const string PartialSuffix = ".partial";
    private readonly object _gate = new();
    private FileStream? _lease;
    private bool _disposed;

    internal SessionMediaCache(string root) => DirectoryPath = Path.GetFullPath(root);

    internal string DirectoryPath { get; }

    /// <summary>Creates the folder and, the first time, takes this session's lease in it.</summary>
    internal string EnsureDirectory()
    {
        Directory.CreateDirectory(DirectoryPath);
        lock (_gate)
        {
            if (_lease is null && !_disposed)
            {
                try
                {
                    // Held unshared for the whole run and deleted when closed, even by the OS at
                    // process exit.
                    _lease = new FileStream(Path.Combine(DirectoryPath, Guid.NewGuid().ToString("N") + LeaseSuffix),
                        FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Without a lease the cache still works; only another run may take its
                    // half-written files for orphans.
                }
            }
        }
        return DirectoryPath;
    }

    /// <summary>
    /// Removes the leases of runs that ended without closing them and, when no other run holds the
    /// folder, the half-written (.partial) files left behind. Best effort.
    /// </summary>
    internal void PruneOrphans()
    {
        try
        {
            if (!Directory.Exists(DirectoryPath)) return;
            bool othersLive = false;
            foreach (var lease in Directory.EnumerateFiles(DirectoryPath, "*" + LeaseSuffix))
            {
                if (_lease is not null && string.Equals(lease, _lease.Name, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // A lease that opens unshared is held by nobody.
                    using (new FileStream(lease, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    File.Delete(lease);
                }
                catch (IOException) { othersLive = true; }
                catch (UnauthorizedAccessException) { othersLive = true; }
            }
            if (othersLive) return;
            foreach (var partial in Directory.EnumerateFiles(DirectoryPath, "*" + PartialSuffix))
                TryDelete(partial);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Deletes the least recently written files of <paramref name="directory"/> until the rest fit
    /// in <paramref name="budgetBytes"/>. A read that touches a file's write time keeps it.
    /// Leases and half-written files are not counted.
    /// </summary>
    internal static void Prune(string directory, long budgetBytes)
    {
        try
        {
            if (!Directory.Exists(directory)) return;
            var files = new DirectoryInfo(directory).GetFiles()
                .Where(file => !file.Name.EndsWith(LeaseSuffix, StringComparison.OrdinalIgnoreCase) &&
                    !file.Name.EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            long total = files.Sum(file => file.Length);
            foreach (var file in files.OrderBy(file => file.LastWriteTimeUtc))
            {
                if (total <= budgetBytes) break;
                try
                {
                    long length = file.Length;
                    file.Delete();
                    total -= length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file in use stays and still counts.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Ends the session: the lease is released and deleted.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _lease?.Dispose();
            _lease = null;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
