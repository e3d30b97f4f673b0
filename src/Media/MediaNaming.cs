using System.IO;
using System.Linq;

namespace Corkboard.Media;

/// <summary>
/// How a pasted or shared image is named before there is a place to put it.
/// </summary>
internal static class MediaNaming
{
    /// <summary>
    /// The name to offer in the save picker, and what the importer falls
    /// back on when no name was carried in. A name the source gave us wins,
    /// under the given extension; otherwise the board name and the index of
    /// the drop describe what the file is, so two cards do not both arrive
    /// holding the same name.
    /// </summary>
    internal static string Suggest(string? sourcePath, string boardName, int index, string extension)
    {
        // An empty or blank extension stays empty, so the name then carries none.
        extension = Normalise(extension);

        var source = SafeFileName(sourcePath);
        // The source's own name is already a bare file name; only its
        // extension gives way to the one asked for.
        if (source is not null)
            return Path.GetFileNameWithoutExtension(source) + extension;

        var stem = Clean(boardName);
        if (stem.Length == 0) stem = "board";
        // The index is padded to two digits, so drop 3 on board "Trip" is "Trip-03" plus the
        // extension.
        return $"{stem}-{index:D2}{extension}";
    }

    /// <summary>
    /// Adds a space and a number until the name is not taken, keeping the
    /// extension - so two cards built from the same picture land side by
    /// side as <c>name.png</c> and <c>name (2).png</c>, not the second
    /// silently replacing the first on disk.
    /// </summary>
    internal static string MakeUnique(string name, ISet<string> taken)
    {
        // Add both tests and claims the name, so later calls with the same set see it as taken.
        if (taken.Add(name)) return name;

        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        // No bound on n; the loop ends once a free name is found, which a finite set always
        // allows.
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} ({n}){extension}";
            if (taken.Add(candidate)) return candidate;
        }
    }

    private static string Normalise(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return "";
        extension = extension.Trim();
        return extension.StartsWith('.') ? extension : "." + extension;
    }

    /// <summary>
    /// The file name part of the source's path, with anything Windows will
    /// not accept in a file name removed, or nothing where none is left.
    /// </summary>
    private static string? SafeFileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // GetFileName throws on some malformed paths in older frameworks; any throw here just
            // means no usable source name.
            var name = Path.GetFileName(path.Trim());
            if (string.IsNullOrWhiteSpace(name)) return null;
            var clean = Clean(name);
            return clean.Length == 0 ? null : clean;
        }
        catch { return null; }
    }

    private static string Clean(string value) =>
        new string(value.Where(c => !Illegal.Contains(c)).ToArray()).Trim().TrimEnd('.', ' ');

    private static readonly char[] Illegal = Path.GetInvalidFileNameChars();
}
