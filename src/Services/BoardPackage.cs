using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Corkboard.Services;

/// <summary>
/// Boards saved as a zip archive: the board document and the media it references, with JPEG and
/// PNG optionally stored in a packed, smaller form.
/// </summary>
public static partial class BoardPackage
{
    public const string Document = "board.json";
    public const string Reference = "entry:";

    /// <summary>
    /// Peeks at the start of the file: zip archives begin with "PK" + 0x03 0x04.
    /// </summary>
    public static bool IsPackage(Stream stream)
    {
        // Reading the header moves the position, so a stream that cannot seek could not be handed
        // back where it started.
        if (!stream.CanSeek)
        {
            // Checking and putting the position back are the whole point of asking for a stream.
            throw new ArgumentException("The stream must be seekable to be looked at and rewound.", nameof(stream));
        }

        var start = stream.Position;
        Span<byte> head = stackalloc byte[4];
        var count = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        // The position is put back whether or not four bytes were read, so the caller can read the
        // whole stream from the start.
        stream.Position = start;
        // A stream shorter than four bytes is never a package, so an empty stream gives false.
        return count == 4 && head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04;
    }

    public static bool IsReference(string? value) => value is not null && value.StartsWith(Reference, StringComparison.Ordinal);

    /// <summary>
    /// Gives the entry name after the prefix, e.g. "entry:media/0001.png" becomes "media/0001.png";
    /// any value without the prefix, or null, gives null.
    /// </summary>
    private static string? NameOf(string? value) => IsReference(value) ? value![Reference.Length..] : null;

    /// <summary>
    /// Decides for each media file whether it is written packed or as it is, in parallel. Kept
    /// apart from <see cref="Writer.Write"/> so nothing here touches a stream.
    /// </summary>
    private static IReadOnlyList<PackedEntry> PackAll(
        List<(string Name, byte[] Bytes)> entries, PackedMediaStore store, string? scope)
    {
        // Each worker writes only its own slot, so the result keeps the order of the entries
        // without locking.
        var result = new PackedEntry[entries.Count];
        Parallel.For(0, entries.Count, index =>
        {
            var (name, bytes) = entries[index];
            var digest = MediaAssetIdentity.For(bytes).Digest;
            if (Packed.KindOf(name) is { } kind)
            {
                // Already packed into an earlier saved board: copied from there, with the
                // original bytes kept in case that board can no longer be read.
                if (Packed.Find(digest) is { } origin)
                {
                    // Bytes stays null so Write copies the packed entry from the earlier board;
                    // Entry and Length describe that entry.
                    result[index] = new PackedEntry(name, name + Packed.Suffix, digest, origin.EntryLength, Bytes: null, origin, Fallback: bytes);
                    return;
                }

                // Already packed in the store: its packed file is written instead of the original.
                if (store.PackedFile(digest, scope) is { } cached)
                {
                    try
                    {
                        var packed = File.ReadAllBytes(cached);
                        result[index] = new PackedEntry(name, name + Packed.Suffix, digest, packed.Length, packed, null);
                        return;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Gone since it was checked, or unreadable: falls through and is written as it is.
                    }
                }
            }

            // Anything that is neither JPEG nor PNG, or has no packed copy to use, is written
            // under its own name with the original bytes.
            result[index] = new PackedEntry(name, name, digest, bytes.Length, bytes, null);
        });
        return result;
    }

    /// <summary>
    /// Copies a board archive into a new one, replacing each JPEG or PNG with its packed file from
    /// the store where that is smaller. Returns what it packed, for <see cref="Saved"/>.
    /// </summary>
    internal static IReadOnlyList<(string Name, string Digest, long Length)> Compact(
        Stream source, Stream target, PackedMediaStore store, string? scope, CancellationToken cancel)
    {
        var packed = new List<(string Name, string Digest, long Length)>();
        using var from = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
        using var to = new ZipArchive(target, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var entry in from.Entries)
        {
            cancel.ThrowIfCancellationRequested();
            // Only the document is compressed; media entries are stored as they are.
            var level = entry.FullName == Document ? CompressionLevel.Optimal : CompressionLevel.NoCompression;

            // The whole entry has to fit in one array to be hashed. Larger entries fall through to
            // the plain stream copy below.
            if (Packed.KindOf(entry.FullName) is not null && entry.Length <= Array.MaxLength)
            {
                var original = new byte[entry.Length];
                using (var stream = entry.Open())
                {
                    stream.ReadExactly(original);
                }

                var digest = MediaAssetIdentity.For(original).Digest;
                var file = store.PackedFile(digest, scope);
                if (file is not null)
                {
                    var settled = File.ReadAllBytes(file);

                    // The packed file is used only when it is strictly smaller, so packing never
                    // makes the archive larger.
                    if (settled is not null && settled.Length < original.Length)
                    {
                        var name = entry.FullName + Packed.Suffix;
                        using (var into = to.CreateEntry(name, CompressionLevel.NoCompression).Open())
                        {
                            into.Write(settled);
                        }

                        // The returned name carries the suffix; Saved records it so the next save
                        // can copy the entry from this archive.
                        packed.Add((name, digest, settled.Length));
                        continue;
                    }
                }

                // Not packed, or not smaller: the original bytes already read are written back
                // under the same name.
                using var copy = to.CreateEntry(entry.FullName, level).Open();
                copy.Write(original);
                continue;
            }

            using (var input = entry.Open())
            using (var into = to.CreateEntry(entry.FullName, level).Open())
            {
                input.CopyTo(into);
            }
        }

        return packed;
    }

    /// <summary>
    /// Notes, once the archive written by <see cref="Compact"/> is at <paramref name="path"/>, where
    /// each packed entry now lives, so the next save can copy it from there.
    /// </summary>
    internal static void Saved(string path, IReadOnlyList<(string Name, string Digest, long Length)> packed)
    {
        var file = new FileInfo(path);
        foreach (var (name, digest, length) in packed)
        {
            // Path, file length and write time of the finished archive are kept together with the
            // entry name and length.
            Packed.Remember(digest, new PackedOrigin(file.FullName, file.Length, file.LastWriteTimeUtc, name, length));
        }
    }

    private static bool CanCopyFrom(PackedOrigin origin)
    {
        try
        {
            using var file = new FileStream(origin.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096);
            using var zip = new ZipArchive(file, ZipArchiveMode.Read);
            var entry = zip.GetEntry(origin.Entry);
            // The entry must still exist with the recorded length, otherwise the copy is refused.
            return entry is not null && entry.Length == origin.EntryLength;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    private static bool CopyFrom(PackedOrigin origin, Stream target)
    {
        using var file = new FileStream(origin.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        using var zip = new ZipArchive(file, ZipArchiveMode.Read);
        var entry = zip.GetEntry(origin.Entry);
        // This repeats the check from CanCopyFrom because the archive may have changed between
        // that check and this write.
        if (entry is null || entry.Length != origin.EntryLength)
        {
            return false;
        }

        using var from = entry.Open();
        from.CopyTo(target);
        return true;
    }

    public sealed class Writer
    {
        // What the last Write put into the archive, for Saved.
        private IReadOnlyList<PackedEntry>? _written;

        public int Count => _entries.Count;

        public string Put(byte[] bytes, string extension)
        {
            // Passing the same array again is answered by reference, without hashing it a second
            // time.
            if (!_names.TryGetValue(bytes, out var name))
            {
                var asset = MediaAssetIdentity.For(bytes);
                // Different arrays with the same content share one entry, so identical pictures
                // are stored once.
                if (!_contents.TryGetValue(asset.Digest, out name))
                {
                    // Names are numbered from one in the order added, e.g. the third new file with
                    // extension "JPG" becomes "media/0003.jpg".
                    name = $"media/{_entries.Count + 1:0000}{Extension(extension)}";
                    _contents[asset.Digest] = name;
                    _entries.Add((name, asset.Bytes));
                }

                _names[bytes] = name;
            }

            return Reference + name;
        }

        private static string Extension(string extension)
        {
            // Keeps at most eight ASCII letters and digits, lowercased, e.g. ".J-P G" becomes
            // ".jpg"; if nothing is left, ".bin" is used.
            var clean = new string(extension.Where(char.IsAsciiLetterOrDigit).Take(8).ToArray()).ToLowerInvariant();
            return clean.Length != 0 ? "." + clean : ".bin";
        }

        public void Write(Stream target, Action<Stream> writeDocument)
        {
            IReadOnlyList<PackedEntry> written = !PackMedia
                ? _entries.Select(item => new PackedEntry(item.Name, item.Name, "", item.Bytes.Length, item.Bytes, null)).ToArray()
                : PackAll(_entries, PackedMediaStore.Shared, Scope);
            // Every origin is checked before the archive is opened, so an unreadable earlier board
            // switches that entry to its original bytes before any write begins.
            written = written.Select(StillCopyable).ToArray();

            using (var zip = new ZipArchive(target, ZipArchiveMode.Create, leaveOpen: true))
            {
                // The document is always the first entry, written before any media.
                using (var document = zip.CreateEntry(Document, CompressionLevel.Optimal).Open())
                {
                    writeDocument(document);
                }

                foreach (var item in written)
                {
                    using var stream = zip.CreateEntry(item.Entry, CompressionLevel.NoCompression).Open();
                    if (item.Bytes is not null)
                    {
                        stream.Write(item.Bytes, 0, item.Bytes.Length);
                        continue;
                    }

                    // The only way to reach this line is with Bytes null, which happens only for
                    // entries copied from an origin.
                    if (!CopyFrom(item.Origin!, stream))
                    {
                        throw new IOException(item.Entry + " could not be copied from the board it was opened from.");
                    }
                }

                // This is set only after every entry was written; if a copy throws, the list from
                // any earlier Write stays in place.
                _written = written;
            }
        }

        /// <summary>
        /// An unreachable origin with no fallback is kept as it is, and CopyFrom then decides
        /// during the write.
        /// </summary>
        private static PackedEntry StillCopyable(PackedEntry item) =>
            item.Origin is null || CanCopyFrom(item.Origin) || item.Fallback is null
                ? item
                : item with { Entry = item.Name, Length = item.Fallback.Length, Bytes = item.Fallback, Origin = null };

        public string? Scope { get; init; }

        public void Saved(string path)
        {
            if (_written is null || !PackMedia)
            {
                return;
            }

            var file = new FileInfo(path);
            // An entry whose written name differs from its own name was written packed.
            foreach (var item in _written.Where(item => item.Entry != item.Name))
            {
                Packed.Remember(item.Digest, new PackedOrigin(file.FullName, file.Length, file.LastWriteTimeUtc, item.Entry, item.Length));
            }

            // JPEG and PNG written as they are and not yet settled for this file are queued so the
            // store can pack them after the save.
            var pending = _written
                .Where(item => item.Entry == item.Name && item.Bytes is not null && Packed.KindOf(item.Name) is not null)
                .Select(item => (Bytes: item.Bytes!, Kind: Packed.KindOf(item.Name)!.Value))
                .Where(item => !PackedMediaStore.Shared.Settled(MediaAssetIdentity.For(item.Bytes).Digest, CacheScope.For(file.FullName)))
                .ToList();
            PackedMediaStore.Shared.CompactLater(file.FullName, pending);
        }

        private readonly Dictionary<byte[], string> _names = new(ReferenceEqualityComparer.Instance);
        private readonly List<(string Name, byte[] Bytes)> _entries = [];
        private readonly Dictionary<string, string> _contents = new(StringComparer.Ordinal);

        /// <summary>Off writes every media file as it is, without packing JPEG and PNG.</summary>
        internal bool PackMedia { get; init; } = true;
    }

    /// <summary>One media file as it is written: packed, copied from an earlier board, or as it is.</summary>
    internal sealed record PackedEntry(
        string Name,
        string Entry,
        string Digest,
        long Length,
        byte[]? Bytes,
        PackedOrigin? Origin,
        byte[]? Fallback = null);  // the original bytes, written as they are when the origin can no longer be copied

    // The archive and entry each packed image was last written into or read from.
    private static readonly Dictionary<string, PackedOrigin> Origins = new(StringComparer.Ordinal);

    internal sealed record PackedOrigin(string Path, long FileLength, DateTime WrittenUtc, string Entry, long EntryLength);

    internal static partial class Packed
    {
        // Appended to the entry name of a packed image.
        internal const string Suffix = ".jxl";

        internal const int PngEffort = 5;

        internal enum Kind { Jpeg, Png }

        internal static Kind? KindOf(string name) => System.IO.Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => Kind.Jpeg,
            ".png" => Kind.Png,
            _ => null,
        };

        internal static void Remember(string digest, PackedOrigin origin)
        {
            lock (Origins)
            {
                // The map is cleared wholesale once it passes 8192 entries, which keeps its size
                // bounded; forgotten origins only cost a repack or a plain write.
                if (Origins.Count > 8192)
                {
                    Origins.Clear();
                }

                Origins[digest] = origin;
            }
        }

        /// <summary>
        /// The board a packed image was last written into or read from, while that file is still
        /// the one remembered (same length and write time); null otherwise. Safe from parallel
        /// workers: the map is read under the lock Remember writes under.
        /// </summary>
        internal static PackedOrigin? Find(string digest)
        {
            PackedOrigin? origin;
            lock (Origins)
            {
                if (!Origins.TryGetValue(digest, out origin)) return null;
            }

            try
            {
                var file = new FileInfo(origin.Path);
                return file.Exists && file.Length == origin.FileLength && file.LastWriteTimeUtc == origin.WrittenUtc
                    ? origin
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        // Rebuilds the original JPEG or PNG from a packed entry; null for any other kind or when
        // it cannot be unpacked. <paramref name="scope"/> is handed on to the media store.
        internal static byte[] Unpack(string name, byte[] packed, string? scope = null) => Packed.KindOf(name) switch
        {
            Kind.Jpeg => JxlCodec.UnpackJpeg(packed),
            Kind.Png => KnownPng(packed, scope) ?? RebuiltPng(packed, scope),
            _ => null!,
        };
    }

    /// <summary>
    /// Reads a board archive and the media embedded in it.
    /// </summary>
    public sealed class Reader : IDisposable
    {
        private readonly ZipArchive _zip;
        private readonly FileInfo? _file;          // the board file the archive was opened from
        private readonly string? _scope;

        // What was handed back once, so a second reference to the same entry is not read or
        // unpacked again.
        private readonly Dictionary<string, byte[]> _taken = new(StringComparer.Ordinal);

        public Reader(Stream file, string? path = null)
        {
            _zip = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: false);
            if (path is not null)
            {
                _file = new FileInfo(path);
                // Without a path there is no scope and no file, so Keep records no origins.
                _scope = CacheScope.For(path);
            }
        }

        public Stream OpenDocument() =>
            (_zip.GetEntry(Document) ?? throw new InvalidDataException("The file is a zip without a board in it.")).Open();

        public Stream? Open(string? reference)
        {
            var name = NameOf(reference);
            if (name is null)
            {
                return null;
            }

            var entry = _zip.GetEntry(name);
            if (entry is not null)
            {
                // A plain entry is streamed directly, without being read into memory.
                return entry.Open();
            }

            // Take throws when the file is neither plain nor unpackable; an empty file comes back
            // as null.
            var bytes = Take(reference).Bytes;
            return bytes.Length == 0 ? null : new MemoryStream(bytes, writable: false);
        }

        public void UnpackAll()
        {
            var packed = new List<(string Name, string Entry, byte[] Bytes)>();
            foreach (var entry in _zip.Entries)
            {
                if (entry.FullName.EndsWith(Packed.Suffix, StringComparison.Ordinal) && entry.Length <= Array.MaxLength)
                {
                    var name = entry.FullName[..^Packed.Suffix.Length];
                    // A packed entry is skipped when it was already handed back or when a plain
                    // copy under the same name exists.
                    if (!_taken.ContainsKey(name) && _zip.GetEntry(name) is null)
                    {
                        var bytes = new byte[entry.Length];
                        using (var stream = entry.Open())
                        {
                            stream.ReadExactly(bytes);
                        }

                        packed.Add((name, entry.FullName, bytes));
                    }
                }
            }

            var unpacked = new byte[packed.Count][];
            // Only half the processors are used, with at least one.
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };
            Parallel.For(0, packed.Count, options, index =>
            {
                unpacked[index] = Packed.Unpack(packed[index].Name, packed[index].Bytes, _scope);
            });

            // Keep writes to _taken and Origins sequentially, after the parallel unpacking is
            // done, because Dictionary is not safe for concurrent writes.
            for (var index = 0; index < packed.Count; index++)
            {
                // Entries that cannot be unpacked are skipped here; a later Take of the same name
                // reaches its error.
                if (unpacked[index] is { } bytes)
                {
                    Keep(packed[index].Name, packed[index].Entry, packed[index].Bytes.Length, bytes);
                }
            }
        }

        /// <summary>
        /// Returns one embedded file and its extension. A packed image is unpacked; a JPEG or PNG
        /// stored as it is is handed to the media store to be packed.
        /// </summary>
        public (byte[] Bytes, string Extension) Take(string? reference)
        {
            var name = NameOf(reference);
            if (name is null)
            {
                return (Array.Empty<byte>(), ".bin");
            }

            var found = Path.GetExtension(name);
            // A name with no extension, or only a dot, is reported as ".bin".
            var extension = found is { Length: > 1 } ? found.ToLowerInvariant() : ".bin";
            if (_taken.TryGetValue(name, out var taken))
            {
                return (taken, extension);
            }

            var entry = _zip.GetEntry(name);
            if (entry is not null)
            {
                if (entry.Length > Array.MaxLength)
                {
                    throw new InvalidDataException("The embedded file '" + name + "' is too large to open safely.");
                }

                var bytes = new byte[entry.Length];
                using (var stream = entry.Open())
                {
                    stream.ReadExactly(bytes);
                }

                // This is cached before packing, so repeated references return the same array.
                _taken[name] = bytes;
                if (Packed.KindOf(name) is { } kind)
                {
                    // The plain JPEG or PNG is handed to the store so that a later save can write
                    // a packed copy.
                    PackedMediaStore.Shared.Pack(bytes, kind, _scope);
                }

                return (bytes, extension);
            }

            var packedEntry = _zip.GetEntry(name + Packed.Suffix);
            // A packed entry too large for one array is not read and ends in the error below.
            if (packedEntry is not null && packedEntry.Length <= Array.MaxLength)
            {
                var packed = new byte[packedEntry.Length];
                using (var stream = packedEntry.Open())
                {
                    stream.ReadExactly(packed);
                }

                var unpacked = Packed.Unpack(name, packed, _scope);
                if (unpacked is not null)
                {
                    Keep(name, packedEntry.FullName, packed.Length, unpacked);
                    return (unpacked, extension);
                }

                AppLog.Note("board", name + " is in the package but could not be unpacked");
            }

            throw new InvalidDataException("This board is incomplete: the embedded file '" + name + "' is missing or unreadable. Restore a complete copy. The original board has not been changed.");
        }

        private void Keep(string name, string entry, long length, byte[] bytes)
        {
            _taken[name] = bytes;
            var file = _file;
            // The origin is remembered only when the board file still exists, since its length and
            // write time are taken from disk.
            if (file is not null && file.Exists)
            {
                Packed.Remember(MediaAssetIdentity.For(bytes).Digest,
                    new PackedOrigin(file.FullName, file.Length, file.LastWriteTimeUtc, entry, length));
            }
        }

        public void Dispose() => _zip.Dispose();
    }

    /// <summary>
    /// The PNG the store already knows these packed bytes came from, as long as it still starts
    /// like a PNG; otherwise null, so the packed data is rebuilt instead.
    /// </summary>
    private static byte[]? KnownPng(byte[] packed, string? scope)
    {
        var known = PackedMediaStore.Shared.OriginalOf(packed, scope);
        // Only the first two signature bytes and a length over eight are checked; anything else is
        // rebuilt from the packed data.
        return known is not null && known.Length > 8 && known[0] == 0x89 && known[1] == 0x50
            ? known
            : null;
    }

    /// <summary>
    /// Rebuilds a PNG from packed bytes and lets the store remember the result, so the next
    /// lookup of the same bytes finds it without decoding again.
    /// </summary>
    private static byte[]? RebuiltPng(byte[] packed, string? scope)
    {
        var rebuilt = JxlCodec.UnpackPng(packed);
        if (rebuilt is not null)
        {
            // Nothing is remembered when rebuilding fails, so the next lookup tries again.
            PackedMediaStore.Shared.RememberOriginal(packed, rebuilt, scope);
        }

        return rebuilt;
    }
}
