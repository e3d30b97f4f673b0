/*
 * Tests the media helpers. MediaNaming suggests file names and keeps them unique, and MediaSniffer
 * identifies a download from its first bytes before its Content-Type. GifCanvas applies a frame's
 * disposal only when the next frame is drawn, Mp4Size reads the width and height from a tkhd box,
 * and ImageDerivedCache does not keep a failed result.
 */
using System.Buffers.Binary;
using Corkboard.Media;
using Corkboard.Services;
using Xunit;

namespace Corkboard.Tests;

/// <summary>Naming extracted media, telling downloads apart, reading a video's size early.</summary>
public class MediaTests
{
    /// <summary>
    /// A source path keeps its file stem under the given extension, which gets a leading dot
    /// whether or not "png" had one. With no source, or a blank one, the name is the board name
    /// plus a two-digit index. "Mood/board. " loses its slash and its trailing dot and space, an
    /// empty extension adds none, and a board name with nothing usable ("...") becomes "board".
    /// </summary>
    [Theory]
    [InlineData("/photos/beach.JPG", "Trip", 3, "png", "beach.png")]
    [InlineData(null, "Trip", 3, ".png", "Trip-03.png")]
    [InlineData("   ", "Mood/board. ", 12, "", "Moodboard-12")]
    [InlineData(null, "...", 1, ".gif", "board-01.gif")]
    public void SuggestedNamesKeepTheSourceNameOrDescribeTheDrop(string? source, string board, int index, string extension, string expected) =>
        Assert.Equal(expected, MediaNaming.Suggest(source, board, index, extension));

    [Fact]
    public void TakenNamesGetANumberBeforeTheExtension()
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "beach.png", "beach (2).png" };

        // Free numbers start after the taken "(2)", and the name's own casing is kept.
        Assert.Equal("beach (3).png", MediaNaming.MakeUnique("beach.png", taken));
        // This gets (4) because the first call's "beach (3).png" must have been added to taken,
        // and the set ignores case.
        Assert.Equal("Beach (4).png", MediaNaming.MakeUnique("Beach.png", taken));
        Assert.Equal("dune.png", MediaNaming.MakeUnique("dune.png", taken));
    }

    /// <summary>
    /// In the first rows the bytes carry a known signature and the expected extension follows them,
    /// even when the label names another type or is missing. The last two rows match no signature,
    /// so the label decides: it is read without regard to case and with parameters dropped, and
    /// text/html gives no extension.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, "image/jpeg", ".png")]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, "text/html", ".jpg")]
    [InlineData(new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 }, null, ".gif")]
    [InlineData(new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70, 0x69, 0x73, 0x6F, 0x6D }, null, ".mp4")]
    [InlineData(new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70, 0x68, 0x65, 0x69, 0x63 }, "video/mp4", ".heic")]
    [InlineData(new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70, 0x61, 0x76, 0x69, 0x66 }, null, ".avif")]
    [InlineData(new byte[] { 0x3C, 0x68, 0x74, 0x6D, 0x6C }, "Image/WEBP; charset=x", ".webp")]
    [InlineData(new byte[] { 0x3C, 0x68, 0x74, 0x6D, 0x6C }, "text/html", "")]
    public void TheBytesDecideBeforeTheLabel(byte[] head, string? contentType, string extension) =>
        Assert.Equal(extension, MediaSniffer.Identify(contentType, head).Extension);

    [Theory]
    [InlineData(2, new byte[] { 0, 0, 0, 0 })]       // restore background: cleared
    [InlineData(3, new byte[] { 255, 0, 0, 255 })]   // restore previous: the blue under it
    public void AGifFrameIsShownBeforeItIsDisposed(int disposal, byte[] afterwards)
    {
        // A 1 × 1 canvas with four bytes per pixel, drawn frame by frame with a 4-byte stride.
        var canvas = new GifCanvas(1, 1);
        canvas.DrawFrame([255, 0, 0, 255], 4, 0, 0, 1, 1, GifDisposal.Keep);
        canvas.DrawFrame([0, 0, 255, 255], 4, 0, 0, 1, 1, (GifDisposal)disposal);
        // Right after the second frame, the canvas shows it whatever its disposal, since disposal
        // waits for the next frame.
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, canvas.Snapshot());
        // A fully transparent frame leaves whatever the second frame's disposal produced, so the
        // snapshot shows a cleared pixel or the first frame's pixel.
        canvas.DrawFrame([0, 0, 0, 0], 4, 0, 0, 1, 1, GifDisposal.Keep);
        Assert.Equal(afterwards, canvas.Snapshot());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void Mp4SizeComesFromTheTrackHeader(byte version)
    {
        // A version 1 tkhd has wider time fields, so the box is 104 bytes with the width at offset
        // 96, against 92 bytes and 84 for version 0.
        int boxSize = version == 1 ? 104 : 92, widthAt = version == 1 ? 96 : 84;
        // An ftyp brand after an empty size field, the tkhd box at offset 32, and 40 spare bytes
        // after it.
        var file = new byte[32 + boxSize + 40];
        "ftypisom"u8.CopyTo(file.AsSpan(4));
        var box = file.AsSpan(32, boxSize);
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)boxSize);
        "tkhd"u8.CopyTo(box[4..]);
        box[8] = version;
        // Width and height are 16.16 fixed point, so 1920 << 16 stands for 1920.0, and the 0x8000
        // half in the height must be dropped to give 1080.
        BinaryPrimitives.WriteUInt32BigEndian(box[widthAt..], 1920u << 16);
        BinaryPrimitives.WriteUInt32BigEndian(box[(widthAt + 4)..], (1080u << 16) | 0x8000); // fraction dropped

        Assert.Equal(new System.Windows.Size(1920, 1080), Mp4Size.TryRead(file));
    }

    [Fact]
    public void Mp4SizeSaysNothingForAFalseOrCutMatch()
    {
        var file = new byte[200];
        "tkhd"u8.CopyTo(file.AsSpan(20));         // no box length before it
        Assert.Null(Mp4Size.TryRead(file));
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(16), 92);
        Assert.Null(Mp4Size.TryRead(file));       // a box with a zero size
        Assert.Null(Mp4Size.TryRead(file[..60])); // cut before the size
    }

    [Fact]
    public void AFailedDerivationIsDerivedAgainOnTheNextRequest()
    {
        var key = Guid.NewGuid().ToString();

        Assert.Throws<IOException>(() => ImageDerivedCache.GetOrCreate(key, () => throw new IOException()));
        // The failure propagated and was not stored, so this call runs its own factory and returns
        // its result.
        Assert.Equal(".png", ImageDerivedCache.GetOrCreate(key, () => ([1], ".png"))?.Type);
    }
}
