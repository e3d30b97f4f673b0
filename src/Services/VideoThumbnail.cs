using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Corkboard.Media;
using Vortice.MediaFoundation;

namespace Corkboard.Services;

/// <summary>
/// Pulls a still frame out of a video without the desktop app shipping a video
/// codec of its own: Windows Media Foundation (the codecs the OS already has)
/// reads the container, and this converts the first frame it produced into a
/// bitmap. The frame is requested already converted to RGB32.
/// </summary>
internal static class VideoThumbnail
{
    internal static BitmapSource? TryExtract(byte[] bytes) => Extract(
        attributes => MediaFactory.MFCreateSourceReaderFromByteStream(bytes, attributes));

    internal static BitmapSource? TryExtract(string path) => Extract(
        attributes => MediaFactory.MFCreateSourceReaderFromURL(path, attributes));

    private static BitmapSource? Extract(Func<IMFAttributes, IMFSourceReader> createReader)
    {
        // Without the video engine there is no thumbnail; callers treat that as "no poster".
        if (!VideoEngine.IsAvailable)
            return null;

        IMFSourceReader? reader = null;
        try
        {
            using IMFAttributes attributes = MediaFactory.MFCreateAttributes(1);
            attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, true);
            reader = createReader(attributes);
            using (IMFMediaType target = MediaFactory.MFCreateMediaType())
            {
                target.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                target.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, target);
            }

            using IMFMediaType current = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
            ulong size = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            // MF_MT_FRAME_SIZE packs width in the high 32 bits and height in the low 32; for
            // example 0x0000078000000438 gives 1920 by 1080.
            int width = (int)(size >> 32), height = (int)(size & 0xFFFFFFFF);
            if (width <= 0 || height <= 0)
                return null;

            // The stride may be missing; it only decides the row order below.
            int metadataStride = 0;
            // DefaultStride is stored as a UINT32, so casting to int recovers a negative value for
            // bottom-up frames; any read failure leaves zero and the top-down copy.
            try { metadataStride = (int)current.GetUInt32(MediaTypeAttributeKeys.DefaultStride); } catch { }
            bool bottomUp = metadataStride < 0;

            using IMFSample? sample = ReadFirstFrame(reader);
            if (sample is null)
                return null;
            using IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer();
            buffer.Lock(out nint scan0, out _, out int available);
            try
            {
                // The pitch comes from the locked byte count, not from the metadata stride, which
                // only decides the direction of the rows.
                int rowPitch = FrameLayout.RowPitchFor(width, height, available);
                if (rowPitch <= 0)
                    return null;

                // A pitch of 7680 for 1920 pixels and 1080 rows needs 8,294,400 bytes; a shorter
                // buffer returns no image instead of reading past it.
                int need = rowPitch * height;
                if (available < need)
                    return null;

                var pixels = new byte[need];
                if (bottomUp)
                {
                    // Negative stride: rows are stored bottom-up, so copy them in reverse order.
                    for (int y = 0; y < height; y++)
                        Marshal.Copy(scan0 + (height - 1 - y) * rowPitch, pixels, y * rowPitch, rowPitch);
                }
                else
                {
                    Marshal.Copy(scan0, pixels, 0, need);
                }
                // RGB32 from Media Foundation is laid out as blue, green, red and an unused byte,
                // which matches Bgr32.
                var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, rowPitch);
                // Freezing lets the bitmap cross from this thread to the UI thread.
                bitmap.Freeze();
                return bitmap;
            }
            finally
            {
                // The buffer is unlocked before its using disposes it, including on the early
                // returns.
                buffer.Unlock();
            }
        }
        catch
        {
            // Any COM or decoder failure means "no poster" rather than an exception.
            return null;
        }
        finally
        {
            reader?.Dispose();
        }
    }

    // First decoded frame. Reads may come back without a sample before real
    // data, so a short bounded run of reads, not just the first, decides
    // whether the stream is empty.
    private static IMFSample? ReadFirstFrame(IMFSourceReader reader)
    {
        for (int i = 0; i < 16; i++)
        {
            IMFSample? sample = reader.ReadSample(
                SourceReaderIndex.FirstVideoStream, 0,
                out _, out SourceReaderFlag flags, out _);
            if (sample is not null)
                return sample;
            // A null sample without end of stream, such as a stream tick, is not a final answer.
            if (flags.HasFlag(SourceReaderFlag.EndOfStream))
                return null;
        }
        return null;
    }
}
