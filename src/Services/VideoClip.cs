using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Corkboard.Media;
using Vortice.MediaFoundation;

namespace Corkboard.Services;

/// <summary>
/// One video on one card: a Media Foundation media engine in frame-server mode, muted and
/// looping, whose frames are pulled into a <see cref="VideoFrameSink"/> at the size the card
/// needs. Events come back on the thread that opened the clip.
/// </summary>
internal sealed class VideoClip : IDisposable, IMFMediaEngineNotify
{
    private readonly Dispatcher _dispatcher;
    private IMFMediaEngine? _engine;
    private MemoryStream? _memory;
    private IMFByteStream? _byteStream;
    private VideoFrameSink? _sink;
    private PlaybackProfile _profile = PlaybackProfile.Quality;
    private long _lastPull;
    private bool _playing;
    private bool _pausedByHand;
    private bool _disposed;

    private VideoClip()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>The size, duration or proportions became known or changed.</summary>
    internal event Action? Changed;

    /// <summary>The clip cannot be played.</summary>
    internal event Action? Failed;

    /// <summary>The video's own size in pixels; 0 until its metadata has loaded.</summary>
    internal int NativeWidth { get; private set; }

    internal int NativeHeight { get; private set; }

    /// <summary>The size frames are painted at, which <see cref="SetFrameWidth"/> picks.</summary>
    internal int VideoWidth { get; private set; }

    internal int VideoHeight { get; private set; }

    /// <summary>The painted frame, or null until the first one has been transferred.</summary>
    internal ImageSource? Image => _sink?.Image;

    /// <summary>Length in seconds: 0 until known, infinite for a stream without an end.</summary>
    internal double DurationSeconds { get; private set; }

    internal double PositionSeconds
    {
        get => _engine?.CurrentTime ?? 0;
        set
        {
            if (_engine is not null)
            {
                _engine.CurrentTime = Math.Max(0, value);
            }
        }
    }

    /// <summary>Opens a file. Null when there is no video engine, no path, or the engine refuses it.</summary>
    internal static VideoClip? TryCreate(string? path)
    {
        if (string.IsNullOrEmpty(path) || !VideoEngine.IsAvailable)
        {
            return null;
        }

        return TryOpen(clip => clip._engine!.SetSource(new Uri(Path.GetFullPath(path)).AbsoluteUri));
    }

    /// <summary>Plays a clip held in memory; <paramref name="extension"/> tells the engine its container.</summary>
    internal static VideoClip? TryCreateFromBytes(byte[] bytes, string? extension)
    {
        if (bytes is not { Length: > 0 } || !VideoEngine.IsAvailable)
        {
            return null;
        }

        return TryOpen(clip =>
        {
            clip._memory = new MemoryStream(bytes, writable: false);
            clip._byteStream = MediaFactory.MFCreateMFByteStreamOnStream(clip._memory);
            clip._engine!.SetSourceFromByteStream(clip._byteStream, "clip" + NormaliseExtension(extension));
        });
    }

    private static string NormaliseExtension(string? extension) =>
        string.IsNullOrEmpty(extension) ? ".mp4" : extension.StartsWith('.') ? extension : "." + extension;

    private static VideoClip? TryOpen(Action<VideoClip> setSource)
    {
        IMFDXGIDeviceManager? manager = VideoEngine.DeviceManager;
        if (manager is null)
        {
            return null;
        }

        var clip = new VideoClip();
        try
        {
            using (IMFAttributes attributes = MediaFactory.MFCreateAttributes(3))
            {
                // A DXGI manager puts the engine in frame-server mode: it renders nothing itself
                // and hands each frame over in TransferVideoFrame.
                attributes.Set(MediaEngineAttributeKeys.DxgiManager, manager);
                attributes.Set(MediaEngineAttributeKeys.Callback, (IMFMediaEngineNotify)clip);
                attributes.Set(MediaEngineAttributeKeys.VideoOutputFormat, (uint)Vortice.DXGI.Format.B8G8R8A8_UNorm);
                using IMFMediaEngineClassFactory factory = MediaFactory.CreateMediaEngineClassFactory();
                clip._engine = factory.CreateInstance(MediaEngineCreateFlags.None, attributes);
            }

            // Every clip starts silent; the canvas unmutes the one being listened to.
            clip._engine.Muted = true;
            clip._engine.Loop = true;
            setSource(clip);
            return clip;
        }
        catch (Exception ex)
        {
            AppLog.Failure("media", "A video engine could not be created", ex);
            clip.Dispose();
            return null;
        }
    }

    void IMFMediaEngineNotify.EventNotify(MediaEngineEvent mediaEvent, nuint param1, int param2)
    {
        // Media Foundation calls from its own threads; the canvas is answered on its own.
        switch (mediaEvent)
        {
            case MediaEngineEvent.LoadedMetadata:
            case MediaEngineEvent.FormatChange:
            case MediaEngineEvent.DurationChange:
                _dispatcher.BeginInvoke(new Action(ReadMetadata));
                break;
            case MediaEngineEvent.Error:
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_disposed)
                    {
                        Failed?.Invoke();
                    }
                }));
                break;
        }
    }

    private void ReadMetadata()
    {
        if (_disposed || _engine is null)
        {
            return;
        }

        try
        {
            _engine.GetNativeVideoSize(out uint width, out uint height);
            NativeWidth = (int)width;
            NativeHeight = (int)height;
            double duration = _engine.Duration;
            DurationSeconds = double.IsNaN(duration) ? 0 : duration;
        }
        catch (Exception ex)
        {
            AppLog.Failure("media", "A clip's size could not be read", ex);
            return;
        }

        Changed?.Invoke();
    }

    /// <summary>Playing as the quota asks, unless paused by hand.</summary>
    internal void Play()
    {
        _playing = true;
        ApplyPlayState();
    }

    internal void Pause()
    {
        _playing = false;
        ApplyPlayState();
    }

    /// <summary>A hand pause holds the clip on top of whatever the quota says.</summary>
    internal void SetPausedByHand(bool paused)
    {
        _pausedByHand = paused;
        ApplyPlayState();
    }

    private void ApplyPlayState()
    {
        if (_disposed || _engine is null)
        {
            return;
        }

        try
        {
            if (_playing && !_pausedByHand)
            {
                _engine.Play();
            }
            else
            {
                _engine.Pause();
            }
        }
        catch (Exception ex)
        {
            AppLog.Failure("media", "A clip would not change between playing and paused", ex);
        }
    }

    internal void SetMuted(bool muted)
    {
        if (_disposed || _engine is null)
        {
            return;
        }

        try
        {
            _engine.Muted = muted;
        }
        catch (Exception ex)
        {
            AppLog.Failure("media", "A clip would not change its sound", ex);
        }
    }

    /// <summary>
    /// Sizes frames for a card <paramref name="onScreenWidth"/> wide, within the profile's limits.
    /// True when the frame size changed, so the card's image is replaced once a new frame lands.
    /// </summary>
    internal bool SetFrameWidth(double onScreenWidth, PlaybackProfile profile)
    {
        _profile = profile;
        if (_disposed)
        {
            return false;
        }

        // A card not measured yet gets the default size rather than the smallest step.
        int level = onScreenWidth > 0
            ? PlaybackPolicy.FrameWidthFor(onScreenWidth, profile)
            : PlaybackPolicy.DefaultFrameWidth;
        (int width, int height) = PlaybackPolicy.FrameSizeFor(NativeWidth, NativeHeight, level, profile);
        if (width <= 0 || height <= 0 || (width == VideoWidth && height == VideoHeight && _sink is not null))
        {
            return false;
        }

        VideoFrameSink? sink = (VideoFrameSink?)GpuVideoFrameSink.TryCreate(width, height)
            ?? CpuVideoFrameSink.TryCreate(width, height);
        if (sink is null)
        {
            VideoEngine.NoteFrameFailure();
            return false;
        }

        _sink?.Dispose();
        _sink = sink;
        VideoWidth = width;
        VideoHeight = height;
        return true;
    }

    /// <summary>
    /// Pulls the newest frame into the sink, no more often than the profile's frame rate allows.
    /// True when a new frame was painted.
    /// </summary>
    internal bool TryTransfer()
    {
        if (_disposed || _engine is null || _sink is null)
        {
            return false;
        }

        long now = Stopwatch.GetTimestamp();
        // A zero rate means no limit. The render clock ticks a little unevenly, so a pull up to
        // 2 ms early still counts as on time; otherwise 30 a second on a 60 Hz screen would miss
        // every other due frame.
        if (_profile.MaxFramesPerSecond > 0
            && Stopwatch.GetElapsedTime(_lastPull, now).TotalSeconds < (1 / _profile.MaxFramesPerSecond) - 0.002)
        {
            return false;
        }

        if (!_sink.TryPull(_engine))
        {
            return false;
        }

        _lastPull = now;
        return true;
    }

    /// <summary>A frozen copy of the frame on screen, for the card's poster; null when none was painted.</summary>
    internal BitmapSource? CaptureLastFrame() => _sink?.Snapshot();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Changed = null;
        Failed = null;
        try
        {
            _engine?.Shutdown();
        }
        catch (Exception ex)
        {
            AppLog.Failure("media", "A video engine did not shut down cleanly", ex);
        }

        _engine?.Dispose();
        _engine = null;
        _sink?.Dispose();
        _sink = null;
        _byteStream?.Dispose();
        _byteStream = null;
        _memory?.Dispose();
        _memory = null;
    }
}
