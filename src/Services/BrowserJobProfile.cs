/*
 * Manages a per-job WebView2 profile directory that sits directly under a fixed temp root and is
 * named by a GUID. The constructor validates the path, creates the directory, holds an exclusive
 * lease file and writes a JSON marker with the owner process id and start time. RecordBrowser
 * later adds the browser process to that marker. Dispose only releases the lease handle and leaves
 * the directory in place. RecoverOrphans scans the root for directories whose owner is no longer
 * running, takes their lease, kills a still-running recorded browser tree and deletes the
 * directory through DeleteOwned.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Corkboard.Services;

internal sealed class BrowserJobProfile : IDisposable
{
    private const string MarkerName = ".tabletop-owner.json";
    private const string LeaseName = ".tabletop-lease";
    /// <summary>
    /// Read accepts a marker only when its Kind equals this value.
    /// </summary>
    private const string JobKind = "Tabletop-WebView2-job-v1";
    private FileStream? _lease;
    private Marker _marker;

    internal string Path { get; }

    internal static string Root =>
        System.IO.Path.GetFullPath(System.IO.Path.Combine(VerificationPaths.Temp, "Tabletop", "WebViewJobs"));

    internal BrowserJobProfile(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        // SafeChild requires a fully qualified path that is a direct child of Root, a GUID folder
        // name in "N" format, and no reparse points among its existing ancestors.
        if (!SafeChild(Path)) throw new IOException("Unsafe browser profile path.");
        Directory.CreateDirectory(Path);
        // CreateNew makes construction throw if a lease already exists, so a directory is not
        // claimed twice. FileShare.None keeps RecoverOrphans from opening the lease while this
        // instance holds it.
        _lease = new FileStream(System.IO.Path.Combine(Path, LeaseName),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        using var owner = Process.GetCurrentProcess();
        // The process id is stored together with the start time because a process id alone can be
        // reused by a later process.
        _marker = new(JobKind, System.IO.Path.GetFileName(Path),
            owner.Id, owner.StartTime.ToUniversalTime().Ticks);
        Save();
    }

    internal void RecordBrowser(int pid, DateTime started)
    {
        _marker = _marker with { BrowserPid = pid, BrowserStart = started.Ticks };
        Save();
    }

    private void Save() => File.WriteAllText(
        System.IO.Path.Combine(Path, MarkerName), JsonSerializer.Serialize(_marker));

    public void Dispose()
    {
        _lease?.Dispose();
        _lease = null;
    }

    /// <summary>
    /// The comparison ignores case and trailing backslashes.
    /// </summary>
    internal static bool SamePath(string left, string right) =>
        string.Equals(System.IO.Path.GetFullPath(left).TrimEnd('\\'),
            System.IO.Path.GetFullPath(right).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    internal static bool SafeChild(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        // IsPathFullyQualified is checked on the raw input, so a relative path is rejected even
        // though GetFullPath would resolve it.
        return System.IO.Path.IsPathFullyQualified(path) &&
            SamePath(System.IO.Path.GetDirectoryName(full)!, Root) && Guid.TryParseExact(
            System.IO.Path.GetFileName(full), "N", out _) && SafeAncestors(full);
    }

    private static bool SafeAncestors(string path)
    {
        // Walks from the path up to the drive root, skipping levels that do not exist.
        for (DirectoryInfo? dir = new(path); dir is not null; dir = dir.Parent)
            if (dir.Exists && dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        return true;
    }

    /// <summary>
    /// Any reparse point anywhere in the tree rejects the whole delete, so the recursive delete
    /// never walks through a link.
    /// </summary>
    private static bool SafeTree(string path)
    {
        if (!SafeAncestors(path)) return false;
        foreach (var child in Directory.EnumerateFileSystemEntries(path))
        {
            var attrs = File.GetAttributes(child);
            if (attrs.HasFlag(FileAttributes.ReparsePoint)) return false;
            if (attrs.HasFlag(FileAttributes.Directory) && !SafeTree(child)) return false;
        }
        return true;
    }

    internal static bool DeleteOwned(string path)
    {
        if (!SafeChild(path)) return false;
        if (!Directory.Exists(path)) return true;
        // Deletion requires a readable marker of this kind whose id matches the folder name.
        if (Read(path) is null || !SafeTree(path)) return false;
        // The browser's folders go first, so when a file it still holds stops the delete, the
        // marker and lease are left for a later try here or by RecoverOrphans.
        foreach (var child in Directory.GetDirectories(path)) Directory.Delete(child, true);
        Directory.Delete(path, true);
        return true;
    }

    private static Marker? Read(string path)
    {
        try
        {
            var file = System.IO.Path.Combine(path, MarkerName);
            if (!File.Exists(file) || File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint) ||
                new FileInfo(file).Length > 4096) return null;
            var marker = JsonSerializer.Deserialize<Marker>(File.ReadAllText(file));
            return marker?.Kind == JobKind && marker.Id == System.IO.Path.GetFileName(path)
                ? marker : null;
        }
        catch { return null; }
    }

    internal static bool ProcessMatches(int pid, long ticks, bool requireBrowser = false)
    {
        // Zero values mean nothing was recorded, as with the Marker defaults before RecordBrowser
        // runs.
        if (pid <= 0 || ticks <= 0) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited &&
                process.StartTime.ToUniversalTime().Ticks == ticks &&
                (!requireBrowser || process.ProcessName.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase));
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch { return true; }
    }

    internal static void RecoverOrphans()
    {
        if (!Directory.Exists(Root) || !SafeAncestors(Root)) return;
        foreach (var dir in Directory.EnumerateDirectories(Root))
        {
            try
            {
                if (!SafeChild(dir)) continue;
                var marker = Read(dir);
                if (marker is null || ProcessMatches(marker.OwnerPid, marker.OwnerStart)) continue;
                var lease = System.IO.Path.Combine(dir, LeaseName);
                if (!File.Exists(lease) ||
                    File.GetAttributes(lease).HasFlag(FileAttributes.ReparsePoint)) continue;
                // While the owner still holds the lease, this open throws IOException, which the
                // catch below logs before moving on to the next directory.
                using (var guard = new FileStream(lease, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    if (ProcessMatches(marker.BrowserPid, marker.BrowserStart, true))
                    {
                        // Name and start time are checked again on the handle used for Kill, in
                        // case the id was reused after ProcessMatches. Kill(true) ends the whole
                        // process tree. If the tree has not exited within three seconds, the
                        // directory is left for a later pass.
                        using var browser = Process.GetProcessById(marker.BrowserPid);
                        if (browser.StartTime.ToUniversalTime().Ticks != marker.BrowserStart ||
                            browser.ProcessName != "msedgewebview2") continue;
                        browser.Kill(true);
                        if (!browser.WaitForExit(3000)) continue;
                    }
                }
                // The guard is closed before this call so that the lease file itself can be
                // deleted.
                DeleteOwned(dir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException)
            {
                AppLog.Note("webview", "Deferred owned profile recovery: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// BrowserPid and BrowserStart stay 0 until RecordBrowser records a browser process.
    /// </summary>
    internal sealed record Marker(string Kind, string Id, int OwnerPid, long OwnerStart,
        int BrowserPid = 0, long BrowserStart = 0);
}
