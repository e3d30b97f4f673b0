using System.Buffers.Binary;
using System.Windows;

namespace Corkboard.Media;

/// <summary>
/// The size an MP4 says its picture is, read from the <c>tkhd</c> box in the
/// bytes already downloaded, so a new video card can take its proportions
/// before the player has opened the file.
///
/// Exact rather than estimated, so there is no way to be confidently wrong:
/// the box either says the file's size or says nothing.
/// </summary>
internal static class Mp4Size
{
    /// <summary>
    /// The displayed size in pixels, or nothing where the bytes hold no
    /// readable <c>tkhd</c>.
    ///
    /// The box holds <c>width</c> and <c>height</c> as sixteen-point-sixteen
    /// fixed point; at version 1 the time fields ahead of them are wider,
    /// which moves them further into the box.
    /// </summary>
    internal static Size? TryRead(byte[]? bytes)
    {
        // Anything sixteen bytes or shorter cannot hold a size, a type and a version byte, so it
        // is not searched.
        if (bytes is null || bytes.Length <= 16) return null;
        var span = bytes.AsSpan();

        // Search for the box type rather than walking the box tree. The size
        // field sits just ahead of the type and must match the fixed length
        // of a box of that version.
        for (var p = 4; p + 4 <= span.Length; p++)
        {
            if (span[p] != (byte)'t' || span[p + 1] != (byte)'k'
                || span[p + 2] != (byte)'h' || span[p + 3] != (byte)'d') continue;

            var size = BinaryPrimitives.ReadUInt32BigEndian(span[(p - 4)..]);
            var flags = p + 4;
            // A type found at the very end with no version byte left stops the search.
            if (flags >= span.Length) break;
            var version = span[flags];
            var width = version == 1 ? flags + 88 : version == 0 ? flags + 76 : -1;
            var boxSize = (uint)(version == 1 ? 104 : 92);
            // A type match inside unrelated data usually fails the exact box length, so the search
            // carries on past it.
            if (width < 0 || size != boxSize || width + 8 > span.Length) continue;

            // Shifting right by sixteen keeps the whole-pixel part and drops the fraction.
            var w = BinaryPrimitives.ReadUInt32BigEndian(span[width..]) >> 16;
            var h = BinaryPrimitives.ReadUInt32BigEndian(span[(width + 4)..]) >> 16;
            // A size of zero or implausibly large is taken as a false match and the search goes
            // on.
            if (w > 0 && w < 20000 && h > 0 && h < 20000)
                return new Size(w, h);
        }
        return null;
    }
}
