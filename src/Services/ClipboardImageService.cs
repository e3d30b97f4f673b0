using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Corkboard.Services;

public static class ClipboardImageService
{
    public static List<string> GetFilesFromClipboard()
    {
        try
        {
            // Only existing, supported files are returned; a copied folder or a deleted file is
            // dropped silently.
            return Clipboard.ContainsFileDropList()
                ? [.. Clipboard.GetFileDropList().Cast<string>().Where(p => File.Exists(p) && MediaProbe.IsSupportedMedia(p))]
                : [];
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Another application is holding the clipboard; the caller simply gets none.
            return [];
        }
    }

    public static List<(byte[] Bytes, string Extension)> GetImagesFromClipboard()
    {
        var result = new List<(byte[] Bytes, string Extension)>();

        // Copied files win over any bitmap on the clipboard; the bitmap is only a fallback when no
        // file was usable.
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                foreach (var path in Clipboard.GetFileDropList().Cast<string>())
                {
                    if (!File.Exists(path) || !MediaProbe.IsSupportedMedia(path)) continue;
                    try { result.Add((File.ReadAllBytes(path), Path.GetExtension(path))); }
                    catch (IOException) { AppLog.Note("clipboard", "A copied media file is no longer readable."); }
                    catch (UnauthorizedAccessException) { AppLog.Note("clipboard", "A copied media file is not accessible."); }
                }
            }
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Another application is holding the clipboard; the caller simply gets none.
            return result;
        }

        if (result.Count == 0)
        {
            // At most one bitmap is added, the best of the encoded and pixel forms.
            if (BestBitmapIn(SafeClipboardData()) is { } bitmap)
                result.Add(bitmap);
        }

        return result;
    }

    // A dragged image is taken from its virtual file first, then from its bitmap.
    public static (byte[] Bytes, string Extension)? GetImageFromDrag(System.Windows.IDataObject? data)
    {
        if (data is null) return null;
        // The virtual file keeps the source's own encoding, while the bitmap path always
        // re-encodes to PNG.
        return VirtualFileIn(data) ?? BestBitmapIn(data);
    }

    // A virtual file carries the image itself, under "FileContents", with no
    // real path behind it -- some applications drag an image out that way.
    // Checking the magic bytes keeps a stray payload out.
    private static (byte[] Bytes, string Extension)? VirtualFileIn(System.Windows.IDataObject data)
    {
        try
        {
            if (!data.GetDataPresent("FileContents"))
                return null;

            var content = data.GetData("FileContents");
            var bytes = content switch
            {
                MemoryStream stream => stream.ToArray(),
                MemoryStream[] { Length: > 0 } streams => streams[0].ToArray(),
                _ => null
            };

            if (bytes is not { Length: > 0 })
                return null;
            // Twelve bytes is the most the sniffer is given; shorter payloads are passed whole.
            var (kind, extension) = Media.MediaSniffer.FromMagicBytes(bytes.AsSpan(0, Math.Min(12, bytes.Length)));
            return kind == Media.MediaKind.Unknown ? null : (bytes, extension);
        }
        catch
        {
            return null;
        }
    }

    // A data object whose formats stop being readable partway through is not an
    // error worth reporting: it simply offers nothing.
    private static System.Windows.IDataObject? SafeClipboardData()
    {
        try { return Clipboard.GetDataObject(); }
        catch { return null; }
    }

    // Applications put the same image on the clipboard two ways: the pixels as a
    // bitmap, and the encoded bytes under the "PNG" format. The encoded bytes are
    // taken unless the pixels offer a larger image.
    private static (byte[] Bytes, string Extension)? BestBitmapIn(System.Windows.IDataObject? data)
    {
        if (data is null)
            return null;

        var encoded = TryGetPngBytes(data);
        // Encoded bytes whose size cannot be read count as zero pixels, so any readable bitmap
        // beats them.
        var encodedPixels = encoded is null ? 0L : PixelCount(encoded);

        BitmapSource? visible = null;
        long visiblePixels = 0;
        try
        {
            if (data.GetDataPresent(System.Windows.DataFormats.Bitmap)
                && data.GetData(System.Windows.DataFormats.Bitmap) is BitmapSource bitmap)
            {
                visible = MakeVisible(bitmap);
                visiblePixels = (long)visible.PixelWidth * visible.PixelHeight;
            }
        }
        catch
        {
        }

        // On a tie the encoded bytes are kept, avoiding a re-encode.
        if (encoded is not null && encodedPixels >= visiblePixels)
            return (encoded, ".png");

        if (visible is null)
            return null;

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(visible));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return (stream.ToArray(), ".png");
    }

    private static long PixelCount(byte[] bytes)
    {
        try
        {
            var (width, height) = MediaProbe.GetImagePixelSize(bytes);
            return (long)width * height;
        }
        catch
        {
            return 0;
        }
    }

    // Clipboard formats are matched by exact name, but the same image can be
    // offered under either; checking both costs nothing.
    private static byte[]? TryGetPngBytes(System.Windows.IDataObject data)
    {
        foreach (var format in new[] { "PNG", "image/png" })
        {
            try
            {
                if (!data.GetDataPresent(format)) continue;
                if (data.GetData(format) is not MemoryStream stream) continue;
                // ToArray copies the bytes out, so the stream may be disposed immediately.
                var bytes = stream.ToArray();
                if (bytes.Length > 0) return bytes;
            }
            catch
            {
                // A format can be advertised but unreadable after the source moves
                // on; the next format may still hold a usable copy.
            }
        }
        return null;
    }

    // Bitmaps from the clipboard often carry an alpha channel that is all zero, so
    // they would show fully transparent. When no pixel has any alpha, the pixels
    // are made opaque.
    private static BitmapSource MakeVisible(BitmapSource source)
    {
        // Formats without an alpha channel cannot be fully transparent, so they pass through
        // untouched.
        if (source.Format != PixelFormats.Bgra32 && source.Format != PixelFormats.Pbgra32)
            return source;

        try
        {
            var converted = source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);

            // One nonzero alpha means the transparency is intended, and the original is returned
            // unchanged.
            for (var i = 3; i < pixels.Length; i += 4)
                if (pixels[i] != 0)
                    return source;

            for (var i = 3; i < pixels.Length; i += 4)
                pixels[i] = 255;

            var revealed = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight,
                converted.DpiX, converted.DpiY, PixelFormats.Bgra32, null, pixels, stride);
            // Frozen so the bitmap can be used from another thread.
            revealed.Freeze();
            return revealed;
        }
        catch
        {
            return source;
        }
    }
}
