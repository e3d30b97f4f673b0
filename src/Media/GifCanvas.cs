using System;

namespace Corkboard.Media;

/// <summary>
/// An animated GIF's composited canvas: each frame patch blended over the logical screen by its
/// alpha, with the patch's disposal method applied once it has been shown, before the next patch is
/// drawn.
/// </summary>
internal sealed class GifCanvas
{
    private const int BytesPerPixel = 4;
    private readonly byte[] _canvas;
    /// <summary>
    /// Holds the pre-patch canvas only between the snapshot and the restore of one RestorePrevious
    /// frame.
    /// </summary>
    private byte[]? _saved;
    /// <summary>The last patch drawn and its disposal, applied when the next patch is drawn.</summary>
    private (int Left, int Top, int Width, int Height, GifDisposal Disposal) _drawn;

    internal int Width { get; }
    internal int Height { get; }

    internal GifCanvas(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        Width = width;
        Height = height;
        _canvas = new byte[width * height * BytesPerPixel];
    }

    /// <summary>A copy of the canvas as it stands now.</summary>
    internal byte[] Snapshot()
    {
        var copy = new byte[_canvas.Length];
        Array.Copy(_canvas, copy, _canvas.Length);
        return copy;
    }

    /// <summary>
    /// Applies the previous patch's disposal method, then blends one patch over the canvas, so a
    /// Snapshot taken after DrawFrame shows the patch drawn. Restore-background clears the previous
    /// patch's rectangle to transparency; restore-previous puts back the canvas as it was before the
    /// previous patch was drawn; any other method leaves the blend standing.
    /// </summary>
    internal void DrawFrame(byte[] pixels, int stride, int left, int top, int width, int height, GifDisposal disposal)
    {
        switch (_drawn.Disposal)
        {
            case GifDisposal.RestoreBackground:
                ClearRect(_drawn.Left, _drawn.Top, _drawn.Width, _drawn.Height);
                break;
            case GifDisposal.RestorePrevious when _saved != null:
                Array.Copy(_saved, _canvas, _canvas.Length);
                _saved = null;
                break;
        }
        // The snapshot comes before the blend, so the restore undoes exactly this patch.
        if (disposal == GifDisposal.RestorePrevious)
        {
            _saved = Snapshot();
        }
        Blend(pixels, stride, left, top, width, height);
        _drawn = (left, top, width, height, disposal);
    }

    private void Blend(byte[] pixels, int stride, int left, int top, int width, int height)
    {
        for (var row = 0; row < height; row++)
        {
            var y = top + row;
            if (y < 0 || y >= Height)
            {
                continue;
            }
            for (var col = 0; col < width; col++)
            {
                var x = left + col;
                if (x < 0 || x >= Width)
                {
                    continue;
                }
                var source = row * stride + col * BytesPerPixel;
                // Pixels past the end of the buffer are skipped, so a short buffer leaves the rest
                // of the patch undrawn.
                if (source + 3 >= pixels.Length)
                {
                    continue;
                }
                byte alpha = pixels[source + 3];
                // A fully transparent pixel leaves the canvas as it was.
                if (alpha == 0)
                {
                    continue;
                }
                var destination = (y * Width + x) * BytesPerPixel;
                if (alpha == 255)
                {
                    _canvas[destination] = pixels[source];
                    _canvas[destination + 1] = pixels[source + 1];
                    _canvas[destination + 2] = pixels[source + 2];
                    _canvas[destination + 3] = 255;
                    continue;
                }
                var inverse = 255 - alpha;
                // Integer blend, truncated: source 200 at alpha 128 over 100 gives (25600 + 12700)
                // / 255 = 150.
                _canvas[destination] = (byte)((pixels[source] * alpha + _canvas[destination] * inverse) / 255);
                _canvas[destination + 1] = (byte)((pixels[source + 1] * alpha + _canvas[destination + 1] * inverse) / 255);
                _canvas[destination + 2] = (byte)((pixels[source + 2] * alpha + _canvas[destination + 2] * inverse) / 255);
                // The division binds before the addition: alpha 128 over 255 gives 128 + 127 =
                // 255, so the result never exceeds a byte.
                _canvas[destination + 3] = (byte)(alpha + _canvas[destination + 3] * inverse / 255);
            }
        }
    }

    private void ClearRect(int left, int top, int width, int height)
    {
        for (var row = 0; row < height; row++)
        {
            var y = top + row;
            if (y < 0 || y >= Height)
            {
                continue;
            }
            var firstX = Math.Max(0, left);
            // Columns are clipped to the canvas. A patch wholly off to one side leaves nothing to
            // clear.
            var lastX = Math.Min(Width, left + width);
            if (lastX <= firstX)
            {
                continue;
            }
            Array.Clear(_canvas, (y * Width + firstX) * BytesPerPixel, (lastX - firstX) * BytesPerPixel);
        }
    }
}
