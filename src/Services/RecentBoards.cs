using System.IO;

namespace Corkboard.Services;

/// <summary>
/// The rules of the recent-boards list kept in the settings: which paths name the same board,
/// and how an opened, pinned or forgotten board changes the lists.
/// </summary>
public static class RecentBoards
{
    /// <summary>How many boards the recent list remembers; pinned ones are kept beyond it.</summary>
    internal const int MaxCount = 20;

    /// <summary>
    /// Whether two paths name the same board file: compared in full form and without regard to
    /// case, as Windows does. A missing path is never the same as anything.
    /// </summary>
    public static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string Full(string path)
    {
        // A path that can't be expanded is compared as it was written.
        try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    /// <summary>Puts a board just opened or saved at the top of the list, once, and drops the oldest past the limit.</summary>
    internal static void Touch(List<string> recent, IReadOnlyCollection<string> pinned, string path)
    {
        recent.RemoveAll(entry => SamePath(entry, path));
        recent.Insert(0, path);
        // Pinned boards stay whatever their age.
        for (var i = recent.Count - 1; i >= 0 && recent.Count > MaxCount; i--)
            if (!pinned.Any(pin => SamePath(pin, recent[i]))) recent.RemoveAt(i);
    }

    /// <summary>Pins a board, or unpins a pinned one; a pinned board is also in the recent list.</summary>
    internal static void TogglePin(List<string> recent, List<string> pinned, string path)
    {
        if (pinned.RemoveAll(entry => SamePath(entry, path)) > 0) return;
        pinned.Add(path);
        if (!recent.Any(entry => SamePath(entry, path))) recent.Insert(0, path);
    }

    /// <summary>Forgets a board in both lists.</summary>
    internal static void Remove(List<string> recent, List<string> pinned, string path)
    {
        recent.RemoveAll(entry => SamePath(entry, path));
        pinned.RemoveAll(entry => SamePath(entry, path));
    }

    /// <summary>The list as shown: pinned boards first in the order pinned, then the rest newest first, each once.</summary>
    internal static List<(string Path, bool IsPinned)> Ordered(IReadOnlyList<string> recent, IReadOnlyList<string> pinned)
    {
        var shown = new List<(string Path, bool IsPinned)>();
        foreach (var path in pinned.Concat(recent))
            if (!shown.Any(entry => SamePath(entry.Path, path)))
                shown.Add((path, pinned.Any(pin => SamePath(pin, path))));
        return shown;
    }
}
