using System.IO;
using System.Numerics;

namespace Corkboard.Media;

/// <summary>
/// A rough fingerprint of what a picture looks like, for spotting that two copies of it are the
/// same picture rather than for knowing what it is. Colours are compared rather than hashes
/// because a re-encode that adds or drops a byte changes every hash there is while the picture
/// stays put.
/// </summary>
internal readonly record struct VisualFingerprint(double R, double G, double B, double Luma, ulong Shape)
{
    private const double ColourLimit = 6;
    private const int ShapeLimit = 6;

    /// <summary>
    /// Decodes the picture at 64 pixels wide and reduces it to its average colour and a 64-bit
    /// shape of how brightness changes across an 8 by 9 grid. Null when it can't be decoded.
    /// </summary>
    internal static VisualFingerprint? Of(byte[] bytes)
    {
        try
        {
            using var memory = new MemoryStream(bytes);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 64;
            image.StreamSource = memory;
            image.EndInit();
            image.Freeze();

            // Bgra32, so each pixel reads blue, green, red, alpha.
            var pixels = new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int width = pixels.PixelWidth, height = pixels.PixelHeight;
            int size = width;
            if (size <= 0 || height <= 0) return null;
            // The stride is four bytes per pixel across the full width, matching Bgra32.
            byte[] raw = new byte[size * height * 4];
            pixels.CopyPixels(raw, size * 4, 0);

            // The average colour over every pixel, and the brightness summed per grid cell.
            long red = 0, green = 0, blue = 0;
            var levels = new double[8, 9];
            var counts = new int[8, 9];
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                {
                    int at = (row * width + column) * 4;
                    blue += raw[at]; green += raw[at + 1]; red += raw[at + 2];
                    // Each pixel is mapped to one of 8 rows and 9 columns of the grid in
                    // proportion to where it sits, so every cell has pixels as long as the image
                    // is at least 9 by 8.
                    int gridRow = row * 8 / height, gridColumn = column * 9 / width;
                    // The brightness uses the Rec. 709 weights for red, green and blue.
                    levels[gridRow, gridColumn] += raw[at + 2] * 0.2126 + raw[at + 1] * 0.7152 + raw[at] * 0.0722;
                    counts[gridRow, gridColumn]++;
                }
            ulong shape = 0;
            for (int row = 0; row < 8; row++)
                for (int column = 0; column < 8; column++)
                {
                    // Each row contributes 8 bits, one for each pair of neighbouring cells among
                    // its 9 columns, which comes to 64 bits in all.
                    shape <<= 1;
                    // If a cell has no pixels, it is divided by 1 instead of 0 and counts as
                    // black.
                    double left = levels[row, column] / Math.Max(1, counts[row, column]);
                    double right = levels[row, column + 1] / Math.Max(1, counts[row, column + 1]);
                    if (left > right) shape |= 1;
                }
            double count = width * height;
            double r = red / count, g = green / count, b = blue / count;
            return new(r, g, b, r * 0.2126 + g * 0.7152 + b * 0.0722, shape);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>The summed differences of the three colours, plus part of the difference in brightness.</summary>
    internal double ColourDistanceTo(VisualFingerprint other) =>
        Math.Abs(R - other.R) + Math.Abs(G - other.G) + Math.Abs(B - other.B)
        + Math.Abs(Luma - other.Luma) * 0.7;

    /// <summary>
    /// Whether both fingerprints are close enough in colour and differ in only a few bits of
    /// shape to count as the same picture.
    /// </summary>
    internal bool IsSamePictureAs(VisualFingerprint other) =>
        ColourDistanceTo(other) < ColourLimit && BitOperations.PopCount(Shape ^ other.Shape) <= ShapeLimit;
}
