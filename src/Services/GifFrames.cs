using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Corkboard.Media;

namespace Corkboard.Services;

/// <summary>A playable animation: cached frames with the delay to show each one for.</summary>
/// <remarks>
/// Cached frames are frozen, so they are shared freely between tiles and safe to use from any thread.
/// </remarks>
internal sealed record GifAnimation(BitmapSource[] Frames, TimeSpan[] Delays);

/// <summary>
/// Full frame composition for GIF.
/// </summary>
/// <remarks>
/// WIC's frame decoder ignores the per-frame disposal method: it hands back each frame's raw pixel
/// rectangle. Each frame is composed onto a COMPLETE canvas up front, so the cached frames are finished
/// pictures with the right delays.
/// </remarks>
internal static class GifFrames
{
    /// <summary>The largest side a composed animation is stored at.</summary>
    internal const int MaxComposedSide = 480;

    /// <summary>
    /// The ceiling one ANIMATION may hold across all of its frames. Past it the composed side shrinks,
    /// down to <see cref="SmallestComposedSide"/>, below which only the first frame is kept.
    /// </summary>
    internal const long AnimationBudgetBytes = 192L * 1024 * 1024;
    internal const int SmallestComposedSide = 160;

    /// <summary>Composes one GIF into cached render objects, or null when it cannot be read.</summary>
    internal static GifAnimation? TryLoad(string path, int maxSide = MaxComposedSide) =>
        Compose(path, maxSide) is { } blob ? ToAnimation(blob) : null;

    /// <summary>
    /// The animation's maximum side and frame count after backing off to fit the budget.
    /// </summary>
    internal static (int MaxSide, int Frames) WithinBudget(int width, int height, int frames, int maxSide)
    {
        // Scale is never above 1; the longest side of the logical screen drives it.
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(1, Math.Max(width, height)));
        // For example, 1000x500 with 200 frames and a 480 side: 480 * 240 * 4 * 200 is about 92
        // MB, within the 192 MB budget.
        var bytes = width * scale * height * scale * 4.0 * frames;
        if (bytes <= AnimationBudgetBytes) return (maxSide, frames);

        // Bytes grow with the square of the side, so the side the frames are composed at (maxSide,
        // or the screen's own longest side when smaller) shrinks by the square root of the
        // overrun: four times over budget halves it.
        var side = (int)(Math.Min(maxSide, Math.Max(width, height)) * Math.Sqrt(AnimationBudgetBytes / bytes));
        // Below the smallest side the animation becomes one still frame, no larger than maxSide.
        if (side < SmallestComposedSide) return (Math.Min(maxSide, SmallestComposedSide), 1);
        return (side, frames);
    }

    /// <summary>Composes one GIF into an animation blob, or null when it cannot be read.</summary>
    internal static GifBlob? Compose(string path, int maxSide = MaxComposedSide)
    {
        try
        {
            var decoder = new GifBitmapDecoder(new Uri(path), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;

            var (logicalWidth, logicalHeight) = LogicalScreen(decoder);
            var (decodeSide, frameTarget) = WithinBudget(logicalWidth, logicalHeight,
                decoder.Frames.Count, maxSide);
            maxSide = decodeSide;

            var screen = new GifCanvas(logicalWidth, logicalHeight);
            // When the budget cuts frames, only the first frameTarget frames are composed and the
            // rest are dropped.
            var frames = new byte[frameTarget][];
            var delays = new TimeSpan[frameTarget];
            var width = logicalWidth;
            var height = logicalHeight;

            for (var i = 0; i < frameTarget; i++)
            {
                var frame = decoder.Frames[i];
                // Composing frames in order on one canvas is needed, because each frame's disposal
                // changes what the next one draws onto.
                var (left, top, disposal, delayHundredths) = Placement(frame);
                delays[i] = GifTiming.DelayFor(delayHundredths);

                var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                var stride = converted.PixelWidth * 4;
                var framePixels = new byte[stride * converted.PixelHeight];
                // The frame's stride is its own width, not the canvas width; DrawFrame places it
                // at left and top.
                converted.CopyPixels(framePixels, stride, 0);

                screen.DrawFrame(framePixels, stride, left, top, converted.PixelWidth, converted.PixelHeight, disposal);
                (width, height, frames[i]) = Downscale(screen.Snapshot(), logicalWidth, logicalHeight, maxSide);
            }
            return new GifBlob(width, height, delays, frames);
        }
        catch (Exception failure)
        {
            AppLog.Failure("media.gif", $"Frame composition failed: {Path.GetFileName(path)}", failure);
            return null;
        }
    }

    /// <summary>Builds the playable frames from a blob.</summary>
    internal static GifAnimation ToAnimation(GifBlob blob)
    {
        var frames = new BitmapSource[blob.Frames.Length];
        var stride = blob.Width * 4;
        for (var i = 0; i < blob.Frames.Length; i++)
        {
            var frame = BitmapSource.Create(blob.Width, blob.Height, 96, 96, PixelFormats.Bgra32, null,
                blob.Frames[i], stride);
            frame.Freeze();
            frames[i] = frame;
        }
        return new GifAnimation(frames, blob.Delays);
    }

    /// <summary>Shrinks one composed frame to the maximum side when the logical screen exceeds it.</summary>
    /// <remarks>Already-fitting frames pass through unchanged and unallocated.</remarks>
    private static (int Width, int Height, byte[] Pixels) Downscale(byte[] pixels, int width, int height, int maxSide)
    {
        var longest = Math.Max(width, height);
        // Returning the same array is only correct if Snapshot hands back a fresh copy per frame.
        if (longest <= maxSide) return (width, height, pixels);

        var scale = (double)maxSide / longest;
        var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        var stride = scaled.PixelWidth * 4;
        var framePixels = new byte[stride * scaled.PixelHeight];
        scaled.CopyPixels(framePixels, stride, 0);
        return (scaled.PixelWidth, scaled.PixelHeight, framePixels);
    }

    /// <summary>The animation's logical screen size, from the container rather than from any single frame.</summary>
    /// <remarks>
    /// Frame 0 is very often a small diff that covers only part of the screen, so deriving the screen
    /// from the first frame would draw the whole animation in a corner.
    /// </remarks>
    private static (int Width, int Height) LogicalScreen(GifBitmapDecoder decoder)
    {
        var first = decoder.Frames[0];
        try
        {
            if (decoder.Metadata is { } metadata &&
                metadata.GetQuery("/logscrdesc/Width") is ushort width &&
                metadata.GetQuery("/logscrdesc/Height") is ushort height &&
                width > 0 && height > 0)
                return (width, height);
        }
        catch
        {
            // Fall through to the first frame's size.
        }

        // Falling back to frame 0's size can clip later frames that are placed outside it.
        return (first.PixelWidth, first.PixelHeight);
    }

    /// <summary>Where a frame belongs and what to do afterwards, from its per-frame metadata.</summary>
    private static (int Left, int Top, GifDisposal Disposal, int DelayHundredths) Placement(BitmapFrame frame)
    {
        int left = 0, top = 0;
        var disposal = GifDisposal.Unspecified;
        var delay = 0;

        try
        {
            // Frames without metadata draw at the origin with a zero delay; GifTiming decides what
            // zero means.
            if (frame.Metadata is not BitmapMetadata m) return (0, 0, disposal, 0);

            if (m.GetQuery("/imgdesc/Left") is ushort l) left = l;
            if (m.GetQuery("/imgdesc/Top") is ushort t) top = t;
            // Values above 3 leave the disposal Unspecified.
            if (m.GetQuery("/grctlext/Disposal") is byte d && d <= 3) disposal = (GifDisposal)d;
            if (m.GetQuery("/grctlext/Delay") is ushort g) delay = g;
        }
        catch
        {
            // Missing metadata is normal, not an exceptional path to log.
        }

        return (left, top, disposal, delay);
    }
}
