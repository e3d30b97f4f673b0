using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Corkboard.Services;

/// <summary>
/// Open and closed hand cursors for drag gestures. They are not platform resources in WPF, so
/// each is drawn once from source paths and wrapped in an in-memory .cur file — the cursor's own
/// transparency, hotspot and sizing are all handled by the file format.
/// </summary>
internal static class HandCursors
{
    // 32px at 96 DPI is the standard medium cursor size on Windows.
    private const int Size = 32;

    // Hotspot at the centre of the cursor image.
    private const int HotspotX = 16;
    private const int HotspotY = 16;

    private static Cursor? _open, _closed;

    // Path data on a 24x24 grid.
    private const string OpenHand =
        "M8.5,13.5 V7.5 a1.4,1.4 0 0 1 2.8,0 V12 M11.3,12 V6 a1.4,1.4 0 0 1 2.8,0 V12 M14.1,12 V7 " +
        "a1.4,1.4 0 0 1 2.8,0 V13 M16.9,13 V9.5 a1.4,1.4 0 0 1 2.8,0 V16 a5.5,5.5 0 0 1 -5.5,5.5 h-2 " +
        "a5.5,5.5 0 0 1 -5.5,-5.5 v-2.2 a1.4,1.4 0 0 1 2.8,0 z";

    private const string ClosedHand =
        "M8.5,14.5 V12 a1.4,1.4 0 0 1 2.8,0 M11.3,12 V10.5 a1.4,1.4 0 0 1 2.8,0 V12 M14.1,12 " +
        "V10.8 a1.4,1.4 0 0 1 2.8,0 V12.5 M16.9,12.5 V11.5 a1.4,1.4 0 0 1 2.8,0 V16 a5.5,5.5 0 0 1 " +
        "-5.5,5.5 h-2 a5.5,5.5 0 0 1 -5.5,-5.5 v-1.5 a1.4,1.4 0 0 1 2.8,0 z";

    /// <summary>
    /// Each cursor is built on first use and kept; a failed build returns null and is tried again
    /// on the next access.
    /// </summary>
    internal static Cursor? Open => _open ??= Build(OpenHand);

    internal static Cursor? Closed => _closed ??= Build(ClosedHand);

    private static Cursor? Build(string path)
    {
        try
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Parse gives a frozen geometry; its copy takes the transform below.
                var geometry = Geometry.Parse(path).Clone();
                // Scaling the 24-unit grid to 32 px means a factor of 4/3; the stroke scales with
                // it to about 2.1 px.
                var scale = Size / 24.0;
                geometry.Transform = new ScaleTransform(scale, scale);

                var ink = 1.6 * scale;
                var outline = new Pen(new SolidColorBrush(Color.FromArgb(230, 20, 20, 20)), ink)
                {
                    LineJoin = PenLineJoin.Round,
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };

                dc.DrawGeometry(Brushes.White, outline, geometry);
            }

            var bitmap = new RenderTargetBitmap(Size, Size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);

            // The cursor is built while the stream is open; the stream is then disposed.
            var stream = new MemoryStream();
            try
            {
                WriteCursorFile(stream, bitmap);
                stream.Position = 0;
                return new Cursor(stream);
            }
            finally
            {
                stream.Dispose();
            }
        }
        catch
        {
            // A null cursor simply means no custom cursor is applied; gestures still work.
            return null;
        }
    }

    /// <summary>
    /// Writes a minimal single-image .cur file. The image data is an embedded PNG, which Windows has
    /// supported for cursors since Vista and which preserves the alpha channel exactly.
    /// </summary>
    private static void WriteCursorFile(Stream stream, BitmapSource bitmap)
    {
        using var pngStream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(pngStream);
        var png = pngStream.ToArray();

        // leaveOpen keeps the caller's stream usable, since the Cursor reads it after this writer
        // is disposed.
        using var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);

        // ICONDIR: reserved=0, type=2 (cursor), one image.
        w.Write((ushort)0);
        w.Write((ushort)2);
        w.Write((ushort)1);

        // ICONDIRENTRY.
        w.Write((byte)Size);   // width
        w.Write((byte)Size);   // height
        w.Write((byte)0);      // colour count: none for > 8bpp
        w.Write((byte)0);      // reserved
        // In a .cur entry the two planes and bit-count fields hold the hotspot, so they must stay
        // in this order.
        w.Write((ushort)HotspotX);
        w.Write((ushort)HotspotY);
        w.Write(png.Length);   // size of image data
        // The offset stays 22 only while the file has exactly one entry; each added entry moves
        // the image data 16 bytes further.
        w.Write(22);           // offset of image data: 6 (header) + 16 (entry)
        w.Write(png);
    }
}
