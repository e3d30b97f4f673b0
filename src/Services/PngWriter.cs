using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Corkboard.Services;

/// Encoding of raw 8-bit RGB/RGBA frames into PNG files. The rows are
/// filtered and compressed at a low Deflate level in bands that run in
/// parallel, and the bands are joined into one conforming Zlib stream.
internal static class PngWriter
{
    private const int Level = 2;
    private const uint AdlerBase = 65521;

    /// A whole PNG file of <paramref name="pixels"/>: rows of 1 to 4
    /// channels (grey, grey and alpha, RGB, RGBA), 8-bit, or 16-bit with
    /// each sample big-endian as PNG stores it. The colour space goes along
    /// as an sRGB chunk, or else as the ICC profile when there is one.
    internal static byte[] Write(int width, int height, int channels, bool sixteen, byte[] pixels, byte[]? icc, bool srgb)
    {
        int bytesPerPixel = channels * (sixteen ? 2 : 1);
        int rowLength = checked(width * bytesPerPixel);
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        header[8] = (byte)(sixteen ? 16 : 8);
        // PNG's colour types: 0 grey, 4 grey with alpha, 2 RGB, 6 RGBA. Compression, filter
        // method and interlace stay 0.
        header[9] = channels switch { 1 => 0, 2 => 4, 3 => 2, _ => 6 };
        Chunk(png, "IHDR", header);
        if (srgb)
            Chunk(png, "sRGB", [0]);
        else if (icc is { Length: > 0 })
        {
            // iCCP: a profile name, a zero byte, compression method 0, then the Zlib-compressed
            // profile.
            using var profile = new MemoryStream();
            profile.Write("ICC profile\0\0"u8);
            using (var zlib = new ZLibStream(profile, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(icc);
            Chunk(png, "iCCP", profile.ToArray());
        }
        Chunk(png, "IDAT", Compress(pixels, height, rowLength, bytesPerPixel));
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <paramref name="samples"/>'s pixels as PNG rows: filtered, and
    /// compressed in bands of about a mebibyte each (at most twice the
    /// processor count of them), so that the compression multiplies with
    /// the cores.
    private static byte[] Compress(byte[] samples, int height, int rowLength, int bytesPerPixel)
    {
        int lineLength = rowLength + 1;
        // About one band per mebibyte of filtered data, at least 1 and at most min(height, 2 ×
        // cores). Example: 1920×1080 RGBA gives 7681 × 1080 = 8,295,480 bytes, so 7 bands, capped
        // by a small core count.
        int bands = (int)Math.Clamp((long)lineLength * height / 1048576L, 1, Math.Min(height, Environment.ProcessorCount * 2));
        var parts = new byte[bands][];
        var checksums = new uint[bands];
        var lengths = new long[bands];
        Parallel.For(0, bands, band =>
        {
            // Bands split rows as evenly as integer division allows. Computing in long avoids
            // overflow of height × band.
            int first = (int)((long)height * band / bands);
            int last = (int)((long)height * (band + 1) / bands);
            var lines = new byte[(long)(last - first) * lineLength];
            var up = new byte[rowLength];
            var paeth = new byte[rowLength];
            for (int y = first; y < last; y++)
                Filter(samples, y, rowLength, bytesPerPixel, lines.AsSpan((y - first) * lineLength, lineLength), up, paeth);
            using var stream = new MemoryStream(lines.Length / 2 + 64);
            var compressor = new DeflateStream(stream, new ZLibCompressionOptions { CompressionLevel = Level }, leaveOpen: true);
            compressor.Write(lines);
            // Only the last band may close the Deflate stream. Every earlier band must end without
            // a final block, or the joined stream would stop there.
            if (band < bands - 1)
            {
                // Flushing ends the band on a byte boundary without closing
                // the stream, so the next band can follow it directly.
                compressor.Flush();
                // The bytes are taken before Dispose, so the final block Dispose writes never
                // reaches this band's part.
                parts[band] = stream.ToArray();
                compressor.Dispose();
            }
            else
            {
                // For the last band, Dispose writes the final block first, so it is included in
                // the copy.
                compressor.Dispose();
                parts[band] = stream.ToArray();
            }
            // Each band's Adler-32 covers its filtered lines, filter bytes included, because Zlib
            // checks the uncompressed data.
            checksums[band] = Adler32(lines);
            lengths[band] = lines.Length;
        });

        // Folding in order matters, because Adler-32 combination depends on position. Only the
        // later block's length enters.
        uint checksum = checksums[0];
        for (int band = 1; band < bands; band++)
            checksum = CombineAdler32(checksum, checksums[band], lengths[band]);
        var zlib = new byte[2 + parts.Sum(part => (long)part.Length) + 4];
        // 0x78 declares Deflate with a 32 KiB window. 0x785E is a multiple of 31, as the Zlib
        // header check requires.
        zlib[0] = 0x78;
        zlib[1] = 0x5E;
        int offset = 2;
        foreach (byte[] part in parts)
        {
            part.CopyTo(zlib, offset);
            offset += part.Length;
        }
        // Zlib stores the Adler-32 of all uncompressed data after the Deflate stream, big-endian.
        BinaryPrimitives.WriteUInt32BigEndian(zlib.AsSpan(offset), checksum);
        return zlib;
    }

    /// Picks, for one row, the cheapest of the Sub, Up and Paeth filters by
    /// the sum of the absolute signed differences, as PNG encoders do. Left
    /// of the first pixel and above the first row, bytes count as zero.
    private static void Filter(byte[] samples, int y, int rowLength, int bytesPerPixel, Span<byte> line, byte[] up, byte[] paeth)
    {
        var row = samples.AsSpan(y * rowLength, rowLength);
        // For row 0 the span is empty and is never indexed, because y > 0 guards every read.
        var above = y > 0 ? samples.AsSpan((y - 1) * rowLength, rowLength) : [];
        var filtered = line[1..];
        long unfiltered = 0, summed = 0, averaged = 0;
        for (int x = 0; x < rowLength; x++)
        {
            int left = x >= bytesPerPixel ? row[x - bytesPerPixel] : 0;
            int up_ = y > 0 ? above[x] : 0;
            int upLeft = x >= bytesPerPixel && y > 0 ? above[x - bytesPerPixel] : 0;
            int predictor = left + up_ - upLeft;
            int distanceLeft = Math.Abs(predictor - left), distanceUp = Math.Abs(predictor - up_), distanceUpLeft = Math.Abs(predictor - upLeft);
            byte source = row[x];
            byte plain = (byte)(source - left);
            filtered[x] = plain;
            // Each candidate's cost sums the bytes read as signed values, so 255 costs 1, not 255.
            unfiltered += (sbyte)plain < 0 ? -(sbyte)plain : plain;
            byte summedUp = (byte)(source - up_);
            up[x] = summedUp;
            summed += (sbyte)summedUp < 0 ? -(sbyte)summedUp : summedUp;
            byte averagedFilter = (byte)(source - (distanceLeft <= distanceUp && distanceLeft <= distanceUpLeft ? left : distanceUp <= distanceUpLeft ? up_ : upLeft));
            paeth[x] = averagedFilter;
            averaged += (sbyte)averagedFilter < 0 ? -(sbyte)averagedFilter : averagedFilter;
        }
        // Ties favour Sub, then Up. The values 1, 2 and 4 are PNG's filter type codes for Sub, Up
        // and Paeth.
        if (unfiltered <= summed && unfiltered <= averaged)
            line[0] = 1;
        else if (summed <= averaged)
        {
            line[0] = 2;
            up.CopyTo(filtered);
        }
        else
        {
            line[0] = 4;
            paeth.CopyTo(filtered);
        }
    }

    /// The checksum used by Zlib, computed in blocks short enough for its
    /// sums not to have overflowed yet.
    private static uint Adler32(ReadOnlySpan<byte> data)
    {
        const uint lowest = AdlerBase;
        uint low = 1, high = 0;
        while (!data.IsEmpty)
        {
            // 5552 is the longest run whose sums cannot exceed 32 bits before the modulo.
            var block = data[..Math.Min(5552, data.Length)];
            foreach (byte value in block)
            {
                low += value;
                high += low;
            }
            low %= lowest;
            high %= lowest;
            data = data[block.Length..];
        }
        return high << 16 | low;
    }

    /// Adler32's checksum of a block derived from two others, without
    /// recomputing it over the actually concatenated blocks.
    private static uint CombineAdler32(uint first, uint second, long secondLength)
    {
        // Only the second length mod 65521 matters. The first checksum's high half is shifted by
        // that many low-half additions.
        ulong wrapped = (ulong)(secondLength % AdlerBase);
        ulong low = first & 0xFFFF;
        ulong high = wrapped * low % AdlerBase;
        // Adding the modulus and subtracting 1 keeps the sums non-negative while removing the
        // second block's initial 1. Two conditional subtractions then bring each half back under
        // the modulus.
        low += (second & 0xFFFF) + AdlerBase - 1;
        high += (first >> 16) + (second >> 16) + AdlerBase - wrapped;
        if (low >= AdlerBase) low -= AdlerBase;
        if (low >= AdlerBase) low -= AdlerBase;
        if (high >= AdlerBase * 2) high -= AdlerBase * 2;
        if (high >= AdlerBase) high -= AdlerBase;
        return (uint)(low | high << 16);
    }

    /// Writes one chunk: its four-byte length, its type, its contents, and
    /// the CRC-32 of its type and contents.
    private static void Chunk(Stream png, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        png.Write(word);
        Span<byte> typeBytes = stackalloc byte[4];
        // Chunk types are four ASCII letters, so each char is taken as one byte. A shorter type
        // string would throw.
        for (int i = 0; i < 4; i++)
            typeBytes[i] = (byte)type[i];
        png.Write(typeBytes);
        png.Write(data);
        // The CRC covers the type and the data but not the length. It starts from all ones and is
        // inverted at the end, as PNG requires.
        uint crc = Crc.Update(Crc.Update(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF;
        BinaryPrimitives.WriteUInt32BigEndian(word, crc);
        png.Write(word);
    }

    /// PNG's (and Zip's and so on) checksum for chunks, table-driven.
    private static class Crc
    {
        private static readonly uint[] Table = Build();

        private static uint[] Build()
        {
            // This is the reflected polynomial of standard CRC-32, the one PNG and Zip share.
            const uint Polynomial = 0xEDB88320;
            var table = new uint[256];
            for (uint byteValue = 0; byteValue < 256; byteValue++)
            {
                uint value = byteValue;
                for (int bit = 0; bit < 8; bit++)
                    value = (value & 1) != 0 ? Polynomial ^ value >> 1 : value >> 1;
                table[byteValue] = value;
            }
            return table;
        }

        internal static uint Update(uint crc, ReadOnlySpan<byte> data)
        {
            foreach (byte value in data)
                crc = Table[((int)crc ^ value) & 0xFF] ^ crc >> 8;
            return crc;
        }
    }
}
