/*
 * Gives each byte array a SHA-256 hex digest, computed at most once per array instance and cached
 * for as long as that array lives. Arrays with equal contents are mapped onto the first one still
 * alive, so equal media can share one array. Linked builds a separate identity for a file on disk
 * from its path, size and timestamps, without reading its contents.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Corkboard.Services;

/// <summary>
/// Cheap stable identities for already-known media. Geometry work keys off the
/// owner instead; the full hash remains available for artifacts shared by
/// bytes, such as packed media.
/// </summary>
internal static class MediaAssetIdentity
{
    /// <summary>
    /// The Lazy with ExecutionAndPublication makes concurrent callers on the same array wait for a
    /// single hash instead of each computing one.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], Lazy<Asset>> Identities = [];
    private static readonly Dictionary<string, WeakReference<byte[]>> Originals =
        new(StringComparer.Ordinal);
    private static readonly object Gate = new();

    internal sealed record Asset(string Digest, byte[] Bytes);

    internal static Asset For(byte[] bytes)
    {
        return Identities.GetValue(
            bytes,
            static value => new Lazy<Asset>(
                () => Identify(value),
                LazyThreadSafetyMode.ExecutionAndPublication))
            .Value;
    }

    private static Asset Identify(byte[] bytes)
    {
        var digest = Convert.ToHexString(SHA256.HashData(bytes));
        lock (Gate)
        {
            // The earlier array is reused only while it is still alive and byte-for-byte equal, so
            // the returned Bytes can be a different instance from the argument.
            if (Originals.TryGetValue(digest, out var known) &&
                known.TryGetTarget(out var existing) &&
                bytes.AsSpan().SequenceEqual(existing))
                return new(digest, existing);
            Originals[digest] = new(bytes);
            // Past 1024 entries only dead references are swept, so the count can stay above 1024
            // while every entry is alive.
            if (Originals.Count > 1024)
                foreach (var key in Originals
                    .Where(pair => !pair.Value.TryGetTarget(out _))
                    .Select(pair => pair.Key).ToArray())
                    Originals.Remove(key);
            return new(digest, bytes);
        }
    }

    internal static string Linked(string path)
    {
        var file = new FileInfo(path);
        // Rewriting, resizing or recreating the file changes the key, and upper-casing the full
        // path makes path case irrelevant. A missing file is keyed by its path alone.
        var identity = file.Exists
            ? $"{file.FullName.ToUpperInvariant()}|{file.Length}|{file.LastWriteTimeUtc.Ticks}|{file.CreationTimeUtc.Ticks}"
            : "missing|" + file.FullName.ToUpperInvariant();
        return "file-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    }
}
