using System.IO;
using System.Windows.Media.Imaging;

namespace Corkboard.Services;

/// <summary>
/// Cheap metadata for media already decoded once. Pixels stay out; publishing
/// reports dimensions without reading another 4 KB header later.
/// </summary>
public static class MediaProbe
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".webp"];
    private static readonly string[] GifExtensions = [".gif"];
    private static readonly string[] VideoExtensions = [".mp4", ".webm", ".mov"];
    private static readonly string[] PdfExtensions = [".pdf"];

    public static bool IsImage(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static bool IsGif(string path) =>
        GifExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static bool IsVideo(string path) =>
        VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static bool IsPdf(string path) =>
        PdfExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Looks for the "%PDF-" mark anywhere in the first 1,024 bytes, not just at offset zero, so a
    /// short preamble before it is tolerated.
    /// </summary>
    public static bool IsPdfBytes(ReadOnlySpan<byte> bytes)
    {
        // For fewer than 5 bytes the loop bound goes negative and the answer is false without
        // slicing.
        var length = Math.Min(bytes.Length, 1024);
        var mark = "%PDF-"u8;
        for (var i = 0; i <= length - mark.Length; i++)
            if (bytes.Slice(i, mark.Length).SequenceEqual(mark))
                return true;
        return false;
    }

    public static bool IsSupportedMedia(string path)
    {
        return IsImage(path) || IsGif(path) || IsVideo(path) || IsPdf(path);
    }

    /// <summary>
    /// Pixel width and height from the image header, without decoding the
    /// pixels. WIC reads it from the first bytes of the file and leaves the
    /// stream rewound, so the same bytes can then be saved or decoded in full.
    /// </summary>
    public static (int Width, int Height) GetImagePixelSize(byte[] bytes)
    {
        // The stream is disposed here; WIC's Default cache option reads the frame metadata while
        // the stream is open, and only the two sizes leave the method.
        using var stream = new MemoryStream(bytes);
        // Throws on bytes WIC cannot decode; callers catch the decoder's own exception types.
        var frame = BitmapDecoder
            .Create(stream, BitmapCreateOptions.None, BitmapCacheOption.Default)
            .Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }
}
