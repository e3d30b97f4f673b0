// Stand-in for Vortice.Direct3D9 (the package is not served here): only the members the video
// code calls. It binds no Direct3D 9: creating the D3D9Ex object throws, so the video engine has
// no D3D9Ex device and no frame sink ever gets a D3D9 texture or surface.
namespace Vortice.Direct3D9;

public enum DeviceType { Hardware = 1 }

[Flags]
public enum CreateFlags
{
    None = 0,
    FpuPreserve = 0x02,
    Multithreaded = 0x04,
    HardwareVertexProcessing = 0x40,
}

public enum SwapEffect { Discard = 1 }

[Flags]
public enum PresentInterval { Default = 0, Immediate = unchecked((int)0x80000000) }

[Flags]
public enum Usage { None = 0, RenderTarget = 0x1 }

public enum Format { Unknown = 0, A8R8G8B8 = 21 }

public enum Pool { Default = 0 }

public struct PresentParameters
{
    public bool Windowed;
    public SwapEffect SwapEffect;
    public IntPtr DeviceWindowHandle;
    public PresentInterval PresentationInterval;
}

public static class D3D9
{
    /// <summary>Always throws here: there is no Direct3D 9 behind this stand-in.</summary>
    public static IDirect3D9Ex Direct3DCreate9Ex() =>
        throw new PlatformNotSupportedException("No Direct3D 9 here (Vortice.Direct3D9 stand-in).");
}

/// <summary>Base of the stand-in's objects; none is ever created, since creation throws first.</summary>
public abstract class D3D9Object : IDisposable
{
    private protected D3D9Object() { }

    public IntPtr NativePointer => IntPtr.Zero;

    public void Dispose() { }
}

public sealed class IDirect3D9Ex : D3D9Object
{
    private IDirect3D9Ex() { }

    public IDirect3DDevice9Ex CreateDeviceEx(int adapter, DeviceType deviceType, IntPtr focusWindow,
        CreateFlags flags, PresentParameters presentParameters) => throw new PlatformNotSupportedException();
}

public sealed class IDirect3DDevice9Ex : D3D9Object
{
    private IDirect3DDevice9Ex() { }

    public IDirect3DTexture9 CreateTexture(uint width, uint height, uint levels, Usage usage, Format format,
        Pool pool, ref IntPtr sharedHandle) => throw new PlatformNotSupportedException();
}

public sealed class IDirect3DTexture9 : D3D9Object
{
    private IDirect3DTexture9() { }

    public IDirect3DSurface9 GetSurfaceLevel(uint level) => throw new PlatformNotSupportedException();
}

public sealed class IDirect3DSurface9 : D3D9Object
{
    private IDirect3DSurface9() { }
}
