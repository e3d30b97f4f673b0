/*
 * Writes a GifBlob as one deflated record and reads it back: a header of magic, version, width,
 * height and frame count, then each frame's delay in ticks, byte length and pixels. Read checks
 * the fields in that order and returns null at the first mismatch or exception, so callers get a
 * whole blob or nothing.
 */
using System.IO;
using System.IO.Compression;

namespace Corkboard.Media;

/// <summary>
/// On-disk form of a <see cref="GifBlob"/>, deflated whole. Magic, version and dimensions guard
/// the reader, which returns null for anything it does not recognise.
/// </summary>
internal static class GifBlobFile
{
    private const uint Magic = 0x46494754; // "TGIF" on disk
    private const int Version = 1;

    internal static void Write(Stream stream, GifBlob blob)
    {
        using DeflateStream deflate = new(stream, CompressionLevel.Fastest, leaveOpen: true);
        using BinaryWriter writer = new(deflate);
        writer.Write(Magic);
        writer.Write(Version);
        writer.Write(blob.Width);
        writer.Write(blob.Height);
        writer.Write(blob.Frames.Length);
        for (var index = 0; index < blob.Frames.Length; index++)
        {
            // Delays is indexed by frame, so it must hold at least as many entries as Frames.
            writer.Write(blob.Delays[index].Ticks);
            writer.Write(blob.Frames[index].Length);
            writer.Write(blob.Frames[index]);
        }
    }

    /// <summary>The blob, or <c>null</c> when the stream is not one this version wrote.</summary>
    internal static GifBlob? Read(Stream stream)
    {
        try
        {
            using DeflateStream deflate = new(stream, CompressionMode.Decompress, leaveOpen: true);
            using BinaryReader reader = new(deflate);
            if (reader.ReadUInt32() != Magic)
            {
                return null;
            }
            if (reader.ReadInt32() != Version)
            {
                return null;
            }
            var width = reader.ReadInt32();
            var height = reader.ReadInt32();
            var count = reader.ReadInt32();
            // Capping the count bounds the two arrays allocated next, before any frame data is
            // read.
            if (width <= 0 || height <= 0 || count is <= 0 or > 10000)
            {
                return null;
            }
            // Each frame covers the full canvas, so 100 × 50 pixels gives 20000 bytes per frame.
            var rgba = width * height * 4;
            TimeSpan[] delays = new TimeSpan[count];
            byte[][] frames = new byte[count][];
            for (var index = 0; index < count; index++)
            {
                delays[index] = TimeSpan.FromTicks(reader.ReadInt64());
                var length = reader.ReadInt32();
                if (length != rgba)
                {
                    return null;
                }
                frames[index] = reader.ReadBytes(length);
                // ReadBytes returns a shorter array at end of stream instead of throwing, so
                // truncation is caught here.
                if (frames[index].Length != length)
                {
                    return null;
                }
            }
            return new GifBlob(width, height, delays, frames);
        }
        catch (Exception)
        {
            // Corrupt deflate data or a header cut short throws, and is treated as unrecognised.
            return null;
        }
    }
}
