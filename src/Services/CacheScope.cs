using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Corkboard.Services;

internal static class CacheScope
{

    /// <summary>
    /// Used for a board with no path yet; it cannot collide with a hash name because it is not
    /// sixteen hex digits.
    /// </summary>
    internal const string Unsaved = "unsaved";

    // Every board owns a directory of the same name in every cache, so switching
    // boards swaps these local caches rather than flushing them. The previous board's
    // collage is still there when it is opened again.
    internal static string For(string? boardPath)
    {
        if (string.IsNullOrWhiteSpace(boardPath))
            return Unsaved;

        string path;
        // An unresolvable path is hashed as given, so it still gets a stable scope instead of
        // failing.
        try { path = Path.GetFullPath(boardPath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { path = boardPath; }

        // Upper-casing makes differently cased spellings of one path share a scope. The first 8
        // hash bytes become 16 lowercase hex characters, the exact shape IsScope accepts.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))[..8]).ToLowerInvariant();
    }

    // Whether a directory under a cache root is one of ours. Cleanup deletes directories
    // it finds there, so it must not take a folder somebody else placed there.
    internal static bool IsScope(string name)
        => name == Unsaved || (name.Length == 16 && name.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'));
}
