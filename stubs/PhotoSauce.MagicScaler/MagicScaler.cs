// Stand-in for PhotoSauce.MagicScaler (the package is not served here). It decodes and scales
// for real with WPF imaging: the first frame is turned upright by its EXIF orientation,
// stretched to the asked size and handed out as 32-bit BGRA pixels.
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoSauce.MagicScaler;

/// <summary>
/// Settings go to MagicImageProcessor.BuildPipeline, which decodes the first frame upright by its
/// EXIF orientation and hands the pixels out as BGRA through the pipeline's IPixelSource.
/// ImageFileInfo.Load reports each frame's size, with the sides swapped for turned frames. Only
/// Stretch exists here, and Sharpen is read nowhere, unlike MagicScaler, which offers other resize
/// modes and sharpens when asked.
/// </summary>
public enum CropScaleMode { Stretch }

public sealed class ProcessImageSettings
{
    public int Width { get; set; }
    public int Height { get; set; }
    public CropScaleMode ResizeMode { get; set; }
    public bool Sharpen { get; set; }
}

/// <summary>Pixel format identifiers (the WIC format GUIDs).</summary>
public static class PixelFormats
{
    public static readonly Guid Bgra32bpp = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid Bgr24bpp = new("6fddc324-4e03-4bfe-b185-3d77768dc90c");
}

public interface IPixelSource
{
    int Width { get; }
    int Height { get; }
    Guid Format { get; }
    void CopyPixels(System.Drawing.Rectangle sourceArea, int cbStride, Span<byte> buffer);
}

public sealed class ProcessingPipeline : IDisposable
{
    internal ProcessingPipeline(IPixelSource source) => PixelSource = source;
    public IPixelSource PixelSource { get; }
    public void Dispose() { }
}

public static class MagicImageProcessor
{
    public static ProcessingPipeline BuildPipeline(Stream imgStream, ProcessImageSettings settings)
    {
        BitmapSource image = Upright.Decode(imgStream);
        // A side left at zero keeps the picture's own pixel count rather than following its aspect
        // ratio, as MagicScaler does, so a width given alone stretches the picture out of shape.
        int width = settings.Width > 0 ? settings.Width : image.PixelWidth;
        int height = settings.Height > 0 ? settings.Height : image.PixelHeight;
        if (width != image.PixelWidth || height != image.PixelHeight)
            image = new TransformedBitmap(image, new ScaleTransform(
                (double)width / image.PixelWidth, (double)height / image.PixelHeight));
        var bgra = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        bgra.Freeze();
        return new ProcessingPipeline(new BitmapPixelSource(bgra));
    }

    private sealed class BitmapPixelSource(BitmapSource bitmap) : IPixelSource
    {
        public int Width => bitmap.PixelWidth;
        public int Height => bitmap.PixelHeight;
        public Guid Format => PixelFormats.Bgra32bpp;

        public void CopyPixels(System.Drawing.Rectangle area, int cbStride, Span<byte> buffer)
        {
            var rows = new byte[cbStride * area.Height];
            bitmap.CopyPixels(new Int32Rect(area.X, area.Y, area.Width, area.Height), rows, cbStride, 0);
            rows.CopyTo(buffer);
        }
    }
}

public sealed class ImageFileInfo
{
    public sealed record FrameInfo(int Width, int Height);

    private ImageFileInfo(string mimeType, IReadOnlyList<FrameInfo> frames)
    {
        MimeType = mimeType;
        Frames = frames;
    }

    public string MimeType { get; }
    public IReadOnlyList<FrameInfo> Frames { get; }

    public static ImageFileInfo Load(Stream imgStream)
    {
        var decoder = BitmapDecoder.Create(imgStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        var frames = decoder.Frames.Select(frame => Upright.Turns(frame)
            ? new FrameInfo(frame.PixelHeight, frame.PixelWidth)
            : new FrameInfo(frame.PixelWidth, frame.PixelHeight)).ToList();
        return new ImageFileInfo(decoder.CodecInfo.MimeTypes.Split(',')[0], frames);
    }
}

internal static class Upright
{
    internal static BitmapSource Decode(Stream stream)
    {
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        var transform = Orientation(frame) switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
            6 => new RotateTransform(90),
            7 => new TransformGroup { Children = { new RotateTransform(270), new ScaleTransform(-1, 1) } },
            8 => new RotateTransform(270),
            _ => (Transform?)null,
        };
        return transform is null ? frame : new TransformedBitmap(frame, transform);
    }

    internal static bool Turns(BitmapFrame frame) => Orientation(frame) >= 5;

    private static int Orientation(BitmapFrame frame)
    {
        try
        {
            return (frame.Metadata as BitmapMetadata)?.GetQuery("/app1/ifd/{ushort=274}") is ushort value ? value : 1;
        }
        catch (NotSupportedException) { return 1; }
    }
}
