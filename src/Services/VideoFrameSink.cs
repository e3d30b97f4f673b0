using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace Corkboard.Services;

/// <summary>
/// The frame destination the engine paints into, shared by the two
/// transfer paths. <see cref="GpuVideoFrameSink"/> keeps frames in
/// video memory; <see cref="CpuVideoFrameSink"/> is the system-memory
/// path.
/// </summary>
internal abstract class VideoFrameSink : IDisposable
{
    /// <summary>The painted image, or null while nothing is presentable.</summary>
    internal abstract ImageSource Image { get; }

    /// <summary>
    /// Acquire the newest frame into the sink. False when no frame is due
    /// or the frame cannot be taken right now (the caller keeps the
    /// previous image).
    /// </summary>
    internal abstract bool TryPull(IMFMediaEngine engine);

    /// <summary>
    /// A frozen copy of the current frame for snapshot capture, safe
    /// beyond the next swap; null when none exists.
    /// </summary>
    internal abstract BitmapSource Snapshot();

    public abstract void Dispose();
}

/// <summary>
/// Zero-copy frame sink. The engine transfers each frame into a shared
/// BGRA texture, which is also opened as a D3D9Ex surface behind a
/// <see cref="D3DImage"/>, so WPF composites the frame straight from
/// video memory without a copy back to system memory.
/// </summary>
internal sealed class GpuVideoFrameSink : VideoFrameSink
{
    private readonly int _width;
    private readonly int _height;

    private ID3D11Texture2D _texture;
    private Vortice.DXGI.IDXGISurface _surface;
    private Vortice.Direct3D9.IDirect3DTexture9 _texture9;
    private Vortice.Direct3D9.IDirect3DSurface9 _surface9;
    private D3DImage _image;
    private bool _hasFrame;

    private GpuVideoFrameSink(int width, int height)
    {
        _width = width;
        _height = height;
    }

    /// <summary>
    /// Only a sink that has completed a pull exposes its image, so a freshly built sink shows
    /// nothing rather than an uninitialised surface.
    /// </summary>
    internal override ImageSource Image => _hasFrame ? _image : null;

    /// <summary>
    /// Build the shared target texture and the D3DImage behind it.
    /// Returns null if anything in the chain refuses (no D3D11 or D3D9
    /// device, texture creation, shared handle or D3DImage failure).
    /// </summary>
    internal static GpuVideoFrameSink TryCreate(int width, int height)
    {
        ID3D11Device device = VideoEngine.Device;
        Vortice.Direct3D9.IDirect3DDevice9Ex device9 = VideoEngine.Device9;
        // Both devices are needed: D3D11 receives the engine's transfer and D3D9Ex backs the
        // D3DImage, so either one missing rules out this path.
        if (device is null || device9 is null) return null;

        var sink = new GpuVideoFrameSink(width, height);
        try
        {
            sink._texture = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                MiscFlags = ResourceOptionFlags.Shared
            });
            // The engine transfers into a DXGI surface, so the texture's surface view is kept for
            // every pull.
            sink._surface = sink._texture.QueryInterface<Vortice.DXGI.IDXGISurface>();

            // D3DImage presents from a D3D9 surface, so the D3D11 texture
            // is created shared and opened on the D3D9 device through its
            // shared handle; both views address the same pixels.
            using Vortice.DXGI.IDXGIResource dxgiResource =
                sink._texture.QueryInterface<Vortice.DXGI.IDXGIResource>();
            IntPtr sharedHandle = dxgiResource.SharedHandle;
            // Passing a non-zero shared handle opens the existing D3D11 resource rather than
            // allocating a new one; the size and 32-bit BGRA layout must match the D3D11
            // description or the open fails.
            sink._texture9 = device9.CreateTexture((uint)width, (uint)height, 1,
                Vortice.Direct3D9.Usage.RenderTarget,
                Vortice.Direct3D9.Format.A8R8G8B8,
                Vortice.Direct3D9.Pool.Default,
                ref sharedHandle);
            sink._surface9 = sink._texture9.GetSurfaceLevel(0);

            var image = new D3DImage();
            image.Lock();
            image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, sink._surface9.NativePointer);
            image.Unlock();
            sink._image = image;
            // Subscribed only after the back buffer is set, so the handler never runs against a
            // half-built image.
            image.IsFrontBufferAvailableChanged += sink.OnFrontBufferChanged;
            return sink;
        }
        catch
        {
            // Dispose tolerates any subset of the fields being set, so a failure at any step in
            // the chain releases what was already created.
            sink.Dispose();
            return null;
        }
    }

    /// <summary>
    /// When the front buffer becomes available again the D3DImage must be
    /// handed the back-buffer surface once more.
    /// </summary>
    private void OnFrontBufferChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the transition to available needs a rebind; losing the front buffer is handled by
        // TryPull skipping frames.
        if (e.NewValue is not true || _image is null || _surface9 is null) return;
        try
        {
            _image.Lock();
            try
            {
                _image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _surface9.NativePointer);
            }
            finally
            {
                _image.Unlock();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                     or ArgumentException
                                     or System.Runtime.InteropServices.COMException)
        {
            // A failed rebind leaves the sink in place; later pulls keep returning false until the
            // buffer is available and bound again.
            VideoEngine.NoteFrameFailure();
        }
    }

    internal override bool TryPull(IMFMediaEngine engine)
    {
        if (_image is null || _surface is null) return false;
        // WPF can drop the front buffer; wait for the rebind instead of
        // writing a frame nobody will composite.
        if (!_image.IsFrontBufferAvailable) return false;

        try
        {
            // False means the engine has no new frame for this tick, so the previous image stays.
            if (!engine.OnVideoStreamTick(out _)) return false;
            engine.TransferVideoFrame(_surface, null, new RawRect(0, 0, _width, _height), null);
            // The D3DImage reads the surface through a different device;
            // flush so the write is submitted before the dirty rect hands
            // it over.
            VideoEngine.Device?.ImmediateContext.Flush();
            _image.Lock();
            // The dirty rect always covers the whole frame because every transfer rewrites every
            // pixel.
            _image.AddDirtyRect(new Int32Rect(0, 0, _width, _height));
            _image.Unlock();
            // Set only after a successful transfer, so Image and Snapshot stay null until a real
            // frame exists.
            _hasFrame = true;
            return true;
        }
        catch
        {
            // Any transfer or lock failure is reported and the previous frame stays on screen.
            VideoEngine.NoteFrameFailure();
            return false;
        }
    }

    /// <summary>
    /// A frozen BGRA copy of the backing texture for snapshot capture.
    /// The GPU path adds no latency, so this is the exact current frame;
    /// the CPU path instead serves one frame behind.
    /// </summary>
    internal override BitmapSource Snapshot()
    {
        if (!_hasFrame || _texture is null) return null;
        ID3D11Device device = VideoEngine.Device;
        if (device is null) return null;

        ID3D11Texture2D staging = null;
        try
        {
            // A staging texture is the only CPU-readable kind, and the shared default-usage
            // texture cannot be mapped directly, so each snapshot copies through a temporary one.
            staging = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)_width,
                Height = (uint)_height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read
            });
            ID3D11DeviceContext context = device.ImmediateContext;
            context.CopyResource(staging, _texture);
            MappedSubresource map = context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                // RowPitch can exceed width × 4 because of driver row padding; for example 1920
                // wide may map with a 7680 or larger pitch, so the buffer size is pitch × height
                // rather than width × 4 × height.
                int rowPitch = (int)map.RowPitch;
                var frozen = BitmapSource.Create(_width, _height, 96, 96, PixelFormats.Bgra32, null,
                    map.DataPointer, rowPitch * _height, rowPitch);
                // BitmapSource.Create copies the mapped memory, and freezing lets the copy outlive
                // the Unmap and cross threads.
                frozen.Freeze();
                return frozen;
            }
            finally
            {
                context.Unmap(staging, 0);
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            staging?.Dispose();
        }
    }

    public override void Dispose()
    {
        // Unhooking first keeps a late front-buffer event from rebinding a surface that is about
        // to be released.
        if (_image is not null) _image.IsFrontBufferAvailableChanged -= OnFrontBufferChanged;
        _image = null;
        _hasFrame = false;
        // Release runs in reverse order of creation: the D3D9 views before the shared texture they
        // were opened from.
        _surface9?.Dispose();
        _surface9 = null;
        _texture9?.Dispose();
        _texture9 = null;
        _surface?.Dispose();
        _surface = null;
        _texture?.Dispose();
        _texture = null;
    }
}

/// <summary>
/// System-memory frame sink. The engine transfers each frame into a
/// GPU target texture, which is copied into one of two staging textures;
/// the display reads the other slot, the frame staged by the previous
/// call, into a <see cref="WriteableBitmap"/>. WPF renders that bitmap as
/// an ordinary image, and the capture path is a clone of the same buffer.
/// </summary>
internal sealed class CpuVideoFrameSink : VideoFrameSink
{
    private readonly int _width;
    private readonly int _height;

    private ID3D11Texture2D _target;
    private Vortice.DXGI.IDXGISurface _targetSurface;

    /// <summary>
    /// Double-buffered staging: the engine writes the back slot while the
    /// front slot, staged one call earlier, is read into the bitmap; the
    /// slots then swap.
    /// </summary>
    private readonly ID3D11Texture2D[] _staging = new ID3D11Texture2D[2];
    private int _stagingIndex; // the slot the engine writes next
    private bool _stagingFilled;
    private WriteableBitmap _bitmap;
    private bool _hasFrame;

    private CpuVideoFrameSink(int width, int height)
    {
        _width = width;
        _height = height;
    }

    internal override ImageSource Image => _hasFrame ? _bitmap : null;

    internal static CpuVideoFrameSink TryCreate(int width, int height)
    {
        ID3D11Device device = VideoEngine.Device;
        if (device is null) return null;

        var sink = new CpuVideoFrameSink(width, height);
        try
        {
            // No Shared flag here, unlike the GPU sink: this target is only read back through the
            // staging copies on the same device.
            sink._target = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                MiscFlags = ResourceOptionFlags.None
            });
            sink._targetSurface = sink._target.QueryInterface<Vortice.DXGI.IDXGISurface>();
            for (int i = 0; i < sink._staging.Length; i++)
            {
                sink._staging[i] = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                    SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    BindFlags = BindFlags.None,
                    CPUAccessFlags = CpuAccessFlags.Read
                });
            }
            // The bitmap is created once at the video's size and overwritten in place on each
            // frame, so WPF holds one buffer for the sink's lifetime.
            sink._bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            return sink;
        }
        catch
        {
            sink.Dispose();
            return null;
        }
    }

    internal override bool TryPull(IMFMediaEngine engine)
    {
        if (_target is null || _targetSurface is null || _bitmap is null) return false;
        ID3D11Texture2D back = _staging[_stagingIndex];
        ID3D11Texture2D front = _staging[1 - _stagingIndex];
        // Both slots are null only after Dispose, which makes a pull after disposal a no-op.
        if (back is null || front is null) return false;
        ID3D11Device device = VideoEngine.Device;
        if (device is null) return false;

        try
        {
            if (!engine.OnVideoStreamTick(out _)) return false;
            engine.TransferVideoFrame(_targetSurface, null, new RawRect(0, 0, _width, _height), null);

            ID3D11DeviceContext context = device.ImmediateContext;
            // Write the back slot; then display the front slot, the frame
            // the previous call staged. The trade is one frame interval of
            // latency.
            context.CopyResource(back, _target);
            // On the first frame the front slot holds nothing yet; the slots swap without display
            // so the next call reads this frame.
            if (!_stagingFilled)
            {
                _stagingFilled = true;
                _stagingIndex = 1 - _stagingIndex;
                return false;
            }

            // Mapping the front slot, whose copy was issued one call earlier, gives the GPU a
            // frame interval to finish it, so the map is less likely to stall than mapping the
            // slot just written.
            MappedSubresource map = context.Map(front, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                // The pitch rule is the same as in the GPU snapshot: rows can be padded, so the
                // source stride is the mapped pitch, not width × 4.
                int rowPitch = (int)map.RowPitch;
                _bitmap.WritePixels(new Int32Rect(0, 0, _width, _height),
                    map.DataPointer, rowPitch * _height, rowPitch);
            }
            finally
            {
                context.Unmap(front, 0);
            }

            // The slot just displayed becomes the back and is rewritten
            // on the next tick.
            _stagingIndex = 1 - _stagingIndex;
            _hasFrame = true;
            return true;
        }
        catch
        {
            VideoEngine.NoteFrameFailure();
            return false;
        }
    }

    /// <summary>
    /// A value copy of the displayed frame for snapshot capture, safe
    /// beyond the next swap.
    /// </summary>
    internal override BitmapSource Snapshot()
    {
        if (!_hasFrame || _bitmap is null) return null;
        try
        {
            // The copy constructor duplicates the pixels, so later WritePixels calls on the live
            // bitmap do not change a snapshot already taken.
            var frozen = new WriteableBitmap(_bitmap);
            frozen.Freeze();
            return frozen;
        }
        catch
        {
            return null;
        }
    }

    public override void Dispose()
    {
        _bitmap = null;
        _hasFrame = false;
        for (int i = 0; i < _staging.Length; i++)
        {
            _staging[i]?.Dispose();
            _staging[i] = null;
        }
        // Resetting the fill flag and index returns the sink to its just-built state.
        _stagingFilled = false;
        _stagingIndex = 0;
        _targetSurface?.Dispose();
        _targetSurface = null;
        _target?.Dispose();
        _target = null;
    }
}
