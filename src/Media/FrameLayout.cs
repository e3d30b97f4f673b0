namespace Corkboard.Media;

/// <summary>
/// Row pitch of a frame's backing buffer. Some decoders pad rows beyond the tight
/// width × 4 bytes, so the pitch is inferred from the buffer's length.
/// </summary>
internal static class FrameLayout
{
    internal static int RowPitchFor(int width, int height, int length)
    {
        var rgba = width * 4;
        // 0 means no usable pitch: a non-positive size, or a buffer too short even for tight rows.
        if (width <= 0 || height <= 0 || length < rgba * height)
        {
            return 0;
        }

        // Tight rows first, then wider pitches up to double: a pitch that divides the length
        // exactly and holds every row is taken.
        for (var candidate = rgba; candidate <= rgba * 2; candidate += 4)
        {
            // Width 10 and height 5 with 260 bytes: 40, 44 and 48 do not divide 260, but 52 does,
            // giving 5 rows.
            if (length % candidate == 0 && length / candidate >= height)
            {
                return candidate;
            }
        }

        // Then rows padded to a block-aligned width, as long as the buffer holds them.
        foreach (var block in (int[])[16, 32, 64, 128])
        {
            // Width 10 aligned to 16 gives 16 pixels, so the pitch is 64 bytes.
            var alignedRgba = (width + block - 1) / block * block * 4;
            if (length >= alignedRgba * height)
            {
                return alignedRgba;
            }
        }
        // A buffer that fits tight rows but no other pitch is read as tight.
        return rgba;
    }
}
