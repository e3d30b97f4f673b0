/*
 * Keeps a lock-guarded set of the temporary files created this session and deletes them on
 * request, with an opt-out for files handed to the clipboard. Separately, it deletes files by age
 * from the Tabletop temp folder and its pdf subfolder. The Updates subfolder is pruned the same
 * way, but keeps its files for at least a day.
 */
using System.IO;

namespace Corkboard.Services;

public static class MediaTempFiles
{
    public static string Directory => Path.Combine(VerificationPaths.Temp, "Tabletop");

    private static readonly HashSet<string> SessionFiles = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan InstallersKept = TimeSpan.FromDays(1);

    /// <summary>
    /// Returns the same path so a caller can register a file in the same expression that creates
    /// it.
    /// </summary>
    public static string Register(string path)
    {
        lock (SessionFiles)
            SessionFiles.Add(path);
        return path;
    }

    /// <summary>
    /// A file dropped from the set survives DeleteSessionFiles, so a path left on the clipboard
    /// stays valid.
    /// </summary>
    public static void KeepForClipboard(string path)
    {
        lock (SessionFiles)
            SessionFiles.Remove(path);
    }

    public static void DeleteSessionFiles()
    {
        string[] files;
        // The set is copied and cleared under the lock, and the deletes run outside it, so slow
        // file I/O never holds up Register.
        lock (SessionFiles)
        {
            files = SessionFiles.ToArray();
            SessionFiles.Clear();
        }

        foreach (var file in files)
            TryDelete(file);
    }

    public static void PruneOlderThan(TimeSpan age) => Prune(Directory, age);

    internal static void Prune(string root, TimeSpan age)
    {
        try
        {
            if (!System.IO.Directory.Exists(root))
                return;
            // Installers live where an update finds them — an hour-old
            // download is normal, so it may survive a restart. A day.
            PruneFolder(root, age);
            PruneFolder(Path.Combine(root, "pdf"), age);
            // Uses the longer of age and one day: for example, an age of one hour still keeps
            // installers for a day, while an age of three days keeps them for three.
            PruneFolder(Path.Combine(root, "Updates"), age > InstallersKept ? age : InstallersKept);
        }
        catch
        {
            // Best-effort housekeeping for an OS-owned scratch location.
        }
    }

    private static void PruneFolder(string folder, TimeSpan age)
    {
        if (!System.IO.Directory.Exists(folder))
            return;
        var cutoff = DateTime.UtcNow - age;
        foreach (var file in System.IO.Directory.EnumerateFiles(folder))
        {
            try
            {
                // Age is judged by the last write time, so a file written after the cutoff is
                // kept.
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                    File.Delete(file);
            }
            catch
            {
                // Windows may still have a converted preview open.
            }
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* already gone is fine */ }
    }
}
