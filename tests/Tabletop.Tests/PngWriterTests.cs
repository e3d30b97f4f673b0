/*
 * Writes images with PngWriter and reads them back with the small, independent PNG reader below.
 * The reader walks the chunks checking each CRC, takes the size and layout from IHDR, joins the
 * IDAT data, inflates iCCP, then inflates the image data and undoes each row's filter. The tests
 * compare width, height, depth, colour type, the chunk list and the exact pixel and profile bytes.
 * Noise gives reproducible inputs.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Corkboard.Services;
using Xunit;

namespace Corkboard.Tests;

/// <summary>PngWriter's files read back by a plain PNG reader: chunks, CRCs, Zlib, filters.</summary>
public class PngWriterTests
{
    [Fact]
    public void RgbaPixelsComeBackExactly()
    {
        // 1100 × 700 RGBA is about 3 MB of rows: several bands, joined into one Zlib stream.
        var pixels = Noise(1100 * 700 * 4);

        // The arguments as used here: width, height, channel count, 16-bit flag, pixel bytes,
        // optional ICC profile, and whether to add sRGB.
        var png = Read(PngWriter.Write(1100, 700, 4, false, pixels, null, srgb: true));

        // Colour type 6 is RGBA, at 8 bits here.
        Assert.Equal((1100, 700, 8, 6), (png.Width, png.Height, png.Depth, png.ColourType));
        Assert.Contains("sRGB", png.Chunks);
        Assert.Equal(pixels, png.Pixels);
    }

    [Theory]
    [InlineData(1, false, 0)]
    [InlineData(2, true, 4)]
    [InlineData(3, true, 2)]
    public void EachLayoutGetsItsColourTypeAndDepth(int channels, bool sixteen, int colourType)
    {
        int bytes = channels * (sixteen ? 2 : 1);
        var pixels = Noise(37 * 5 * bytes);

        // One channel is expected to give grey (0), two grey with alpha (4) and three RGB (2). The
        // odd width of 37 tests rows that are not a round number of bytes.
        var png = Read(PngWriter.Write(37, 5, channels, sixteen, pixels, null, srgb: false));

        Assert.Equal((sixteen ? 16 : 8, colourType), (png.Depth, png.ColourType));
        Assert.Equal(pixels, png.Pixels);
    }

    [Fact]
    public void AProfileTravelsAsCompressedIcc()
    {
        var profile = Noise(3000);

        // 4 × 4 × 3 is 48 bytes. With a profile given and srgb off, an iCCP chunk must appear and
        // sRGB must not.
        var png = Read(PngWriter.Write(4, 4, 3, false, Noise(48), profile, srgb: false));

        Assert.DoesNotContain("sRGB", png.Chunks);
        Assert.Equal(profile, png.Icc);
    }

    private static byte[] Noise(int length)
    {
        var bytes = new byte[length];
        // Smooth runs and noise, so every filter type gets picked somewhere.
        var random = new Random(length);
        // Within each 3000 bytes, the first 1500 climb slowly, since i / 4 repeats each value four
        // times and then wraps as a byte, and the rest are random.
        for (int i = 0; i < length; i++) bytes[i] = i % 3000 < 1500 ? (byte)(i / 4) : (byte)random.Next(256);
        return bytes;
    }

    private sealed record Decoded(int Width, int Height, int Depth, int ColourType, List<string> Chunks, byte[] Pixels, byte[]? Icc);

    private static Decoded Read(byte[] file)
    {
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, file[..8]);
        var chunks = new List<string>();
        var idat = new MemoryStream();
        byte[]? icc = null;
        int width = 0, height = 0, depth = 0, colourType = 0;
        // Each chunk is a 4-byte length, a 4-byte type, the data and a CRC over type plus data, so
        // the next one starts 12 + length bytes on.
        for (int at = 8; at < file.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at));
            var type = System.Text.Encoding.ASCII.GetString(file, at + 4, 4);
            var data = file.AsSpan(at + 8, length);
            Assert.Equal(Crc32(file.AsSpan(at + 4, length + 4)), BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at + 8 + length)));
            chunks.Add(type);
            if (type == "IHDR")
            {
                (width, height) = (BinaryPrimitives.ReadInt32BigEndian(data), BinaryPrimitives.ReadInt32BigEndian(data[4..]));
                (depth, colourType) = (data[8], data[9]);
            }
            else if (type == "IDAT") idat.Write(data);
            else if (type == "iCCP")
            {
                // The profile name ends at the first zero, and the next byte, the compression
                // method, must be 0 (zlib deflate), with compressed data after it.
                int name = data.IndexOf((byte)0);
                Assert.Equal(0, data[name + 1]);
                icc = Inflate(data[(name + 2)..].ToArray());
            }
            at += 12 + length;
        }
        Assert.Equal("IHDR", chunks[0]);
        Assert.Equal("IEND", chunks[^1]);

        // 0, 4 and 2 map to 1, 2 and 3 channels. Every other type, 6 among them, is read as four.
        int channels = colourType switch { 0 => 1, 4 => 2, 2 => 3, _ => 4 };
        // bpp is bytes per pixel, the distance back to the left neighbour in the filters. For
        // example, 16-bit grey with alpha gives 2 × 16 / 8 = 4.
        int bpp = channels * depth / 8, row = width * bpp;
        // ZLibStream checks the Adler-32 trailer, so a wrong checksum fails here.
        var lines = Inflate(idat.ToArray());
        // Each row has one filter-type byte in front of it, so 37 RGB pixels at 8 bits take 112
        // bytes per line.
        Assert.Equal((row + 1) * height, lines.Length);
        var pixels = new byte[row * height];
        for (int y = 0; y < height; y++)
        {
            byte filter = lines[y * (row + 1)];
            for (int x = 0; x < row; x++)
            {
                // a is the byte to the left, b the one above and c the one above-left, with 0
                // outside the image.
                int a = x >= bpp ? pixels[y * row + x - bpp] : 0;
                int b = y > 0 ? pixels[(y - 1) * row + x] : 0;
                int c = x >= bpp && y > 0 ? pixels[(y - 1) * row + x - bpp] : 0;
                // The Paeth predictor chooses whichever of a, b or c is closest to a + b − c,
                // preferring a and then b on ties.
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                int predictor = filter switch
                {
                    0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2,
                    4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c,
                    _ => throw new InvalidDataException("filter " + filter),
                };
                // The sum wraps modulo 256 as the byte cast drops the carry, undoing the writer's
                // wrapping subtraction.
                pixels[y * row + x] = (byte)(lines[y * (row + 1) + 1 + x] + predictor);
            }
        }
        return new Decoded(width, height, depth, colourType, chunks, pixels, icc);
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        // CRC-32 with the reflected polynomial 0xEDB88320, an all-ones start and a final
        // complement, the checksum that PNG chunks carry.
        uint crc = 0xFFFFFFFF;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ crc >> 1 : crc >> 1;
        }
        return ~crc;
    }

    private static byte[] Inflate(byte[] zlib)
    {
        using var output = new MemoryStream();
        // The inflater is disposed inside the block, so all output has been copied before ToArray
        // reads it.
        using (var inflater = new ZLibStream(new MemoryStream(zlib), CompressionMode.Decompress)) inflater.CopyTo(output);
        return output.ToArray();
    }
}
