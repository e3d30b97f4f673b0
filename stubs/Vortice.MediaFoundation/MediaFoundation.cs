// Stand-in for Vortice.MediaFoundation (the package is not served here): only the members the video
// code calls (VideoThumbnail, VideoFrameSink, VideoEngine, VideoClip). It binds no Media
// Foundation: MFStartup and every factory throw, so the video engine reports itself unavailable,
// no clip opens and no thumbnail is read. The attribute keys and format GUIDs below only tell the
// keys apart; nothing here reaches Media Foundation.
using SharpGen.Runtime;
using Vortice.Mathematics;

namespace Vortice.MediaFoundation;

/// <summary>
/// Each factory ends in PlatformNotSupportedException before any Media Foundation object exists, so
/// callers must treat a throw from MFStartup or a factory as having no video at all; the members of
/// the types below are never reached.
/// </summary>
public static class MediaFactory
{
    private static Exception NoEngine() =>
        new PlatformNotSupportedException("No Media Foundation here (Vortice.MediaFoundation stand-in).");

    public static void MFStartup() => throw NoEngine();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw NoEngine();

    public static IMFMediaEngineClassFactory CreateMediaEngineClassFactory() => throw NoEngine();

    public static IMFAttributes MFCreateAttributes(int initialSize) => throw NoEngine();

    public static IMFMediaType MFCreateMediaType() => throw NoEngine();

    public static IMFByteStream MFCreateMFByteStreamOnStream(Stream stream) => throw NoEngine();

    public static IMFSourceReader MFCreateSourceReaderFromByteStream(byte[] bytes, IMFAttributes attributes) =>
        throw NoEngine();

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes attributes) =>
        throw NoEngine();
}

internal static class Placeholder
{
    internal static Guid Key(int n) => new(n, 0x5374, 0x616e, 0x64, 0x2d, 0x69, 0x6e, 0x00, 0x00, 0x00, 0x00);
}

public static class SourceReaderAttributeKeys
{
    public static readonly Guid EnableVideoProcessing = Placeholder.Key(1);
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = Placeholder.Key(2);
    public static readonly Guid Subtype = Placeholder.Key(3);
    public static readonly Guid FrameSize = Placeholder.Key(4);
    public static readonly Guid DefaultStride = Placeholder.Key(5);
}

public static class MediaEngineAttributeKeys
{
    public static readonly Guid DxgiManager = Placeholder.Key(6);
    public static readonly Guid Callback = Placeholder.Key(7);
    public static readonly Guid VideoOutputFormat = Placeholder.Key(8);
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = Placeholder.Key(9);
}

public static class VideoFormatGuids
{
    public static readonly Guid Rgb32 = Placeholder.Key(10);
}

public enum SourceReaderIndex : uint { FirstVideoStream = 0xFFFFFFFC }

[Flags]
public enum SourceReaderFlag { None = 0, EndOfStream = 0x2 }

public enum MediaEngineCreateFlags { None = 0 }

public enum MediaEngineEvent
{
    Error = 5,
    LoadedMetadata = 10,
    DurationChange = 21,
    FormatChange = 1000,
}

public struct VideoNormalizedRect
{
    public float Left, Top, Right, Bottom;
}

/// <summary>Base of the stand-in's objects; none is ever created, since every factory throws first.</summary>
public abstract class MFObject : IDisposable
{
    private protected MFObject() { }

    private protected static Exception NoEngine() => new PlatformNotSupportedException();

    /// <summary>
    /// Releases nothing, unlike a Vortice object's Dispose, which releases its COM reference.
    /// </summary>
    public void Dispose() { }
}

public class IMFAttributes : MFObject
{
    private protected IMFAttributes() { }

    public void Set<T>(Guid key, T value) => throw NoEngine();

    public uint GetUInt32(Guid key) => throw NoEngine();

    public ulong GetUInt64(Guid key) => throw NoEngine();
}

public sealed class IMFMediaType : IMFAttributes
{
    private IMFMediaType() { }
}

public sealed class IMFMediaBuffer : MFObject
{
    private IMFMediaBuffer() { }

    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw NoEngine();

    public void Unlock() => throw NoEngine();
}

public sealed class IMFSample : MFObject
{
    private IMFSample() { }

    public IMFMediaBuffer ConvertToContiguousBuffer() => throw NoEngine();
}

public sealed class IMFSourceReader : MFObject
{
    private IMFSourceReader() { }

    public void SetCurrentMediaType(SourceReaderIndex streamIndex, IMFMediaType mediaType) => throw NoEngine();

    public IMFMediaType GetCurrentMediaType(SourceReaderIndex streamIndex) => throw NoEngine();

    public IMFSample? ReadSample(SourceReaderIndex streamIndex, int controlFlags, out int actualStreamIndex,
        out SourceReaderFlag flags, out long timestamp) => throw NoEngine();
}

public sealed class IMFByteStream : MFObject
{
    private IMFByteStream() { }
}

public sealed class IMFDXGIDeviceManager : MFObject
{
    private IMFDXGIDeviceManager() { }

    public void ResetDevice(ComObject device) => throw NoEngine();
}

/// <summary>Receives the media engine's playback events, on one of Media Foundation's threads.</summary>
public interface IMFMediaEngineNotify
{
    void EventNotify(MediaEngineEvent mediaEvent, nuint param1, int param2);
}

public sealed class IMFMediaEngineClassFactory : MFObject
{
    private IMFMediaEngineClassFactory() { }

    public IMFMediaEngine CreateInstance(MediaEngineCreateFlags flags, IMFAttributes attributes) => throw NoEngine();
}

public sealed class IMFMediaEngine : MFObject
{
    private IMFMediaEngine() { }

    public bool Muted { set => throw NoEngine(); }

    public bool Loop { set => throw NoEngine(); }

    public double CurrentTime { get => throw NoEngine(); set => throw NoEngine(); }

    public double Duration => throw NoEngine();

    public void SetSource(string url) => throw NoEngine();

    /// <summary>IMFMediaEngineEx's in Media Foundation; the URL only hints at the container.</summary>
    public void SetSourceFromByteStream(IMFByteStream byteStream, string url) => throw NoEngine();

    public void Play() => throw NoEngine();

    public void Pause() => throw NoEngine();

    public void Shutdown() => throw NoEngine();

    public void GetNativeVideoSize(out uint width, out uint height) => throw NoEngine();

    public bool OnVideoStreamTick(out long presentationTime) => throw NoEngine();

    public void TransferVideoFrame(ComObject destinationSurface, VideoNormalizedRect? source,
        RawRect destination, ColorBgra? border) => throw NoEngine();
}
