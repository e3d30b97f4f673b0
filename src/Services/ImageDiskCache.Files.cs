using System.Buffers.Binary;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Corkboard.Services;

/// <summary>
/// The tile files: a 24-byte header (magic, width, height, DPI across and down as floats, pixel
/// byte count), the BGRA pixels, then the SHA-256 of header and pixels, so a torn or foreign file
/// reads as a miss rather than as a picture.
/// </summary>
internal sealed partial class ImageDiskCache
{
    /// <summary>
    /// Writes to a temporary sibling (the name PruneCore recognises), then moves it over the tile.
    /// A write whose epoch was invalidated meanwhile is dropped, so a budget change or close never
    /// sees a late file appear. With <paramref name="limitBudget"/> the folder is trimmed to the
    /// budget at once; the background writer trims in batches instead.
    /// </summary>
    private void WriteCore(string key, string? scope, BitmapSource image, long epoch, bool limitBudget)
    {
        if (!CanStore(image) || !Current(epoch)) return;
        int stride = image.PixelWidth * 4;
        var payload = GC.AllocateUninitializedArray<byte>(stride * image.PixelHeight);
        (image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0)).CopyPixels(payload, stride, 0);
        var header = new byte[HeaderSize];
        BinaryPrimitives.WriteInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), image.PixelWidth);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), image.PixelHeight);
        BinaryPrimitives.WriteSingleLittleEndian(header.AsSpan(12), (float)image.DpiX);
        BinaryPrimitives.WriteSingleLittleEndian(header.AsSpan(16), (float)image.DpiY);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(20), payload.Length);

        var path = PathFor(key, scope);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(header);
                file.Write(payload);
                file.Write(Digest(header, payload));
            }
            BeforeCommit?.Invoke();
            lock (_gate)
            {
                if (!Current(epoch)) return;
                File.Move(temporary, path, true);
                long length = HeaderSize + payload.Length + DigestSize;
                if (_entries is not null)
                {
                    if (_entries.Remove(path, out var replaced)) _entryBytes -= replaced.Item1;
                    _entries[path] = (length, File.GetLastWriteTimeUtc(path));
                    _entryBytes += length;
                }
                if (limitBudget)
                {
                    if (_entries is null) RebuildIndex();
                    TrimIndex();
                }
            }
        }
        finally
        {
            // Gone after the move; left only by a dropped or failed write.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private bool Current(long epoch) { lock (_configurationGate) return epoch == _writeEpoch; }

    /// <summary>
    /// The picture stored at <paramref name="path"/>, or null when there is none. A file that is
    /// not a whole, intact tile is deleted through <see cref="Miss"/>.
    /// </summary>
    private static BitmapSource? ReadAt(string path)
    {
        byte[]? bytes = null;
        try
        {
            // Shared for writing and deleting, so a writer can still move a new tile over this one.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (file.Length is >= HeaderSize + DigestSize and <= HeaderSize + MaximumPixelsBytes + DigestSize)
            {
                bytes = new byte[file.Length];
                file.ReadExactly(bytes);
            }
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        if (bytes is null) return Miss(path);

        var header = bytes.AsSpan(0, HeaderSize);
        int width = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
        int height = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        double dpiX = BinaryPrimitives.ReadSingleLittleEndian(header[12..]);
        double dpiY = BinaryPrimitives.ReadSingleLittleEndian(header[16..]);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header[20..]);
        if (BinaryPrimitives.ReadInt32LittleEndian(header) != Magic || width is <= 0 or > 16384 || height is <= 0 or > 16384 ||
            length != width * height * 4 || bytes.Length != HeaderSize + length + DigestSize ||
            !(dpiX > 0 && dpiY > 0 && double.IsFinite(dpiX) && double.IsFinite(dpiY)))
            return Miss(path);
        var payload = bytes.AsSpan(HeaderSize, length).ToArray();
        if (!Digest(header.ToArray(), payload).AsSpan().SequenceEqual(bytes.AsSpan(HeaderSize + length)))
            return Miss(path);
        var image = BitmapSource.Create(width, height, dpiX, dpiY, PixelFormats.Bgra32, null, payload, width * 4);
        image.Freeze();
        return image;
    }
}
