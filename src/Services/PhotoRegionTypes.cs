/*
 * Describes a single-frame JPEG or PNG that can be decoded one region at a time, a plan that maps
 * a pixel rectangle at a scaled level size back to source coordinates, and a reference-counted
 * decoded frame. Probe builds the source, a plan names one region of it with a cache key and
 * memory estimate, and a frame holds the bitmap until every lease and its creator's reference are
 * released.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using PhotoSauce.MagicScaler;

namespace Corkboard.Services;

internal sealed partial record PhotoRegionSource(string Identity, byte[] Bytes, string? Path, int Width, int Height)
{
    /// <summary>
    /// A linked file is read only if its path still gives the recorded identity; otherwise decoding
    /// stops with an IOException instead of reading changed content.
    /// </summary>
    internal Stream Open() => Path is null
        ? new MemoryStream(Bytes, false)
        : MediaAssetIdentity.Linked(Path) == Identity
            ? File.OpenRead(Path)
            : throw new IOException("Linked image changed before regional decode");

    /// <summary>
    /// Any exception, any other format, extra frames or a side outside 1 to 100,000 pixels yields
    /// null.
    /// </summary>
    internal static PhotoRegionSource? Probe(string identity, byte[] bytes, string? path)
    {
        try
        {
            using Stream stream = path is null ? new MemoryStream(bytes, false) : File.OpenRead(path);
            if (!SupportsStreamingFormat(stream)) return null;
            // The format check may have advanced the stream, so it is rewound before metadata is
            // loaded.
            stream.Position = 0;
            var info = ImageFileInfo.Load(stream);
            if (info.MimeType is not ("image/jpeg" or "image/png") || info.Frames.Count != 1) return null;
            var frame = info.Frames[0];
            return frame.Width is > 0 and <= 100_000 && frame.Height is > 0 and <= 100_000
                ? new PhotoRegionSource(identity, bytes, path, frame.Width, frame.Height)
                : null;
        }
        catch { return null; }
    }
}

internal sealed record PhotoRegionPlan(PhotoRegionSource Source, int LevelWidth, int LevelHeight, Int32Rect Pixels)
{
    internal Rect NeededSource { get; init; } = Rect.Empty;
    internal string Key => $"{Source.Identity}|region-v1|{LevelWidth},{LevelHeight}|{Pixels.X},{Pixels.Y},{Pixels.Width},{Pixels.Height}";
    /// <summary>
    /// Scales the level rectangle by source size over level size, e.g. source width 4000, level
    /// width 1000 and X 100 give source X 400.
    /// </summary>
    internal Rect SourceRect => new(
        Pixels.X * (double)Source.Width / LevelWidth,
        Pixels.Y * (double)Source.Height / LevelHeight,
        Pixels.Width * (double)Source.Width / LevelWidth,
        Pixels.Height * (double)Source.Height / LevelHeight);
    internal long PixelBytes => Pixels.Width * (long)Pixels.Height * 4;
    /// <summary>
    /// For a 100×100 region: PixelBytes 40,000, doubled to 80,000, plus min(4 MiB, 10,000)×8 =
    /// 80,000, so 160,000.
    /// </summary>
    internal long Reservation => PixelBytes * 2 + Math.Min(4L * 1024 * 1024, Pixels.Width * (long)Pixels.Height) * 8;
}

internal sealed class PhotoRegionFrame
{
    internal readonly PhotoRegionPlan Plan;
    internal readonly BitmapSource Bitmap;
    private readonly Action _released;
    /// <summary>
    /// Starts at one for the creator's reference, so CacheOnly is true when no lease is
    /// outstanding.
    /// </summary>
    private int _references = 1;
    internal PhotoRegionFrame(PhotoRegionPlan plan, BitmapSource bitmap, Action released)
    {
        Plan = plan;
        Bitmap = bitmap;
        _released = released;
    }
    internal PhotoRegionLease Retain()
    {
        Interlocked.Increment(ref _references);
        return new(this);
    }
    internal void Release()
    {
        if (Interlocked.Decrement(ref _references) == 0) _released();
    }
    internal bool CacheOnly => Volatile.Read(ref _references) == 1;
}

internal sealed class PhotoRegionLease(PhotoRegionFrame frame) : IDisposable
{
    private PhotoRegionFrame? _frame = frame;
    internal PhotoRegionFrame Frame => _frame ?? throw new ObjectDisposedException(nameof(PhotoRegionLease));
    /// <summary>
    /// Exchange clears the field first, so a second Dispose does not release the frame again.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _frame, null)?.Release();
}
