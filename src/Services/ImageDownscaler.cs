using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Corkboard.Services;

public static class ImageDownscaler
{
    public const int MaxEdge = 6000;

    /// <summary>
    /// Returns the bytes unchanged when the image already fits within the
    /// box (never upscaled). Other formats and GIFs (whose animation must
    /// survive) are returned untouched. Otherwise the image is decoded,
    /// scaled and re-encoded (JPEG q92, or PNG to preserve alpha). A format
    /// we cannot decode or encode is stored as-is rather than failing.
    /// </summary>
    public static (byte[] bytes, string extension) CapToBox(byte[] bytes, string extension, int maxEdge = MaxEdge)
    {
        // GIFs are returned untouched so their animation survives; only the first frame would be
        // re-encoded.
        if (extension.Equals(".gif", StringComparison.OrdinalIgnoreCase)) return (bytes, extension);

        BitmapEncoder encoder;
        string outputExtension;
        switch (extension.ToLowerInvariant())
        {
            case ".jpg" or ".jpeg": encoder = new JpegBitmapEncoder { QualityLevel = 92 }; outputExtension = extension; break;
            // BMP is re-encoded as PNG, so the caller must store the file under the returned
            // extension.
            case ".png" or ".bmp": encoder = new PngBitmapEncoder(); outputExtension = ".png"; break;
            default: return (bytes, extension);
        }

        try
        {
            using var raw = new MemoryStream(bytes);
            // OnLoad decodes fully before the stream is disposed.
            var frame = BitmapDecoder.Create(raw, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            if (frame.PixelWidth <= maxEdge && frame.PixelHeight <= maxEdge) return (bytes, extension);

            // The smaller ratio keeps the aspect ratio: 12000x3000 with a 6000 limit gives 0.5,
            // which becomes 6000x1500.
            var factor = Math.Min((double)maxEdge / frame.PixelWidth, (double)maxEdge / frame.PixelHeight);
            var scaled = new TransformedBitmap(frame, new ScaleTransform(factor, factor));
            scaled.Freeze();
            using var output = new MemoryStream();
            // A JPEG keeps its metadata, so the EXIF orientation the board turns it upright by
            // survives.
            encoder.Frames.Add(BitmapFrame.Create(scaled, null, encoder is JpegBitmapEncoder ? frame.Metadata as BitmapMetadata : null, null));
            encoder.Save(output);
            return (output.ToArray(), outputExtension);
        }
        catch { return (bytes, extension); }
    }
}
