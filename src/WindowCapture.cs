/*
 * Captures one window's frames through Windows.Graphics.Capture and turns them into a reused
 * 32-bit Bitmap of the window's client area. The constructor builds the capture item, a hardware
 * D3D11 device, a two-buffer frame pool and a started session. Each Read takes the newest pooled
 * frame, copies it on the GPU into a CPU-readable staging texture, and returns the bitmap filled
 * by an earlier copy. So results run one read behind. ReadStaging later maps that staging texture
 * without waiting and copies the cropped rows into the bitmap.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace LumaCast;

internal sealed class WindowCapture : IDisposable
{
    private ID3D11Device? device;
    private ID3D11DeviceContext? context;
    private IDirect3DDevice? winrtDevice;
    private GraphicsCaptureItem? item;
    private Direct3D11CaptureFramePool? pool;
    private GraphicsCaptureSession? session;
    private ID3D11Texture2D? staging;
    private Bitmap? bitmap;
    /// <summary>
    /// Set once a CopyResource into staging has been issued; cleared only when ReadStaging manages
    /// to map it.
    /// </summary>
    private bool copyPending;
    /// <summary>
    /// Current frame pool size, compared with each frame's content size to detect a window resize.
    /// </summary>
    private SizeInt32 size;

    public nint Handle { get; }

    /// <summary>
    /// On any failure, the catch disposes whatever was already created and rethrows, so a
    /// half-built capture never escapes.
    /// </summary>
    public WindowCapture(nint hwnd)
    {
        Handle = hwnd;
        try
        {
            if (!GraphicsCaptureSession.IsSupported()) throw new NotSupportedException("Windows window capture is unavailable.");
            var className = "Windows.Graphics.Capture.GraphicsCaptureItem";
            // RoGetActivationFactory needs the class name as an HSTRING; it is deleted in the
            // finally below.
            Marshal.ThrowExceptionForHR(WindowsCreateString(className, className.Length, out var text));
            nint factory = 0;
            try
            {
                var interopId = typeof(IGraphicsCaptureItemInterop).GUID;
                Marshal.ThrowExceptionForHR(RoGetActivationFactory(text, in interopId, out factory));
                var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory);
                try
                {
                    var itemId = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
                    // The returned pointer holds its own reference, which is released once FromAbi
                    // has wrapped it.
                    var itemPointer = interop.CreateForWindow(hwnd, ref itemId);
                    try { item = MarshalInspectable<GraphicsCaptureItem>.FromAbi(itemPointer); }
                    finally { Marshal.Release(itemPointer); }
                }
                finally { Marshal.ReleaseComObject(interop); }
            }
            finally
            {
                if (factory != 0) Marshal.Release(factory);
                WindowsDeleteString(text);
            }
            // BGRA support matches the B8G8R8A8 format the pool is created with.
            device = D3D11.D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport);
            context = device.ImmediateContext;
            using (var dxgiDevice = device.QueryInterface<IDXGIDevice>())
            {
                // The frame pool takes a WinRT IDirect3DDevice, so the D3D11 device is wrapped
                // through its DXGI interface.
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var pointer));
                try { winrtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(pointer); }
                finally { Marshal.Release(pointer); }
            }
            size = item.Size;
            // The free-threaded pool lets Read pull frames from any thread; it holds at most two
            // frames.
            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            session = pool.CreateCaptureSession(item);
            session.IsCursorCaptureEnabled = Compositor.CaptureCursor;
            session.StartCapture();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the bitmap owned and reused by this instance. The result is null for empty content
    /// or a resize, and stays null until the first copy has been read back.
    /// </summary>
    public Bitmap? Read()
    {
        var frame = pool!.TryGetNextFrame();
        if (frame is null)
        {
            // No new frame: finish any copy still pending, so the last frame still shows up.
            if (copyPending) ReadStaging(size.Width, size.Height);
            return bitmap;
        }
        // When a second frame is queued, the older one is dropped, so only the newest is copied.
        var next = pool.TryGetNextFrame();
        if (next is not null)
        {
            frame.Dispose();
            frame = next;
        }
        using (frame)
        {
            var content = frame.ContentSize;
            if (content.Width <= 0 || content.Height <= 0) return null;
            var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
            var id = typeof(ID3D11Texture2D).GUID;
            nint pointer;
            try { pointer = access.GetInterface(ref id); }
            finally { if (Marshal.IsComObject(access)) Marshal.ReleaseComObject(access); }
            // Wraps the reference returned by GetInterface, which the finally releases.
            ID3D11Texture2D texture = new(pointer);
            try
            {
                var description = texture.Description;
                // On a resize, for example 800x600 to 1024x768, size takes the new value. The
                // bitmap, the staging texture and any pending copy are dropped, the pool is
                // rebuilt at the new size and null is returned.
                if (content.Width != size.Width || content.Height != size.Height)
                {
                    size = content;
                    bitmap?.Dispose();
                    bitmap = null;
                    staging?.Dispose();
                    staging = null;
                    copyPending = false;
                    frame.Dispose();
                    pool.Recreate(winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                    return null;
                }
                // Staging is created lazily from the frame texture's own description, switched to
                // CPU-readable staging usage.
                if (staging == null)
                {
                    description.Usage = ResourceUsage.Staging;
                    description.BindFlags = BindFlags.None;
                    description.CPUAccessFlags = CpuAccessFlags.Read;
                    description.MiscFlags = ResourceOptionFlags.None;
                    staging = device!.CreateTexture2D(description);
                }
                // If the GPU has not finished the previous copy, this frame is skipped rather than
                // overwriting staging mid-copy.
                if (copyPending && !ReadStaging(content.Width, content.Height)) return bitmap;
                context!.CopyResource(staging, texture);
                // Flush submits the copy now, so a later non-waiting Map can find it finished.
                context.Flush();
                copyPending = true;
                return bitmap;
            }
            finally
            {
                texture.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns false only when the GPU is still drawing. It returns true after any successful map,
    /// even when the crop is empty and the bitmap is left unchanged.
    /// </summary>
    private unsafe bool ReadStaging(int width, int height)
    {
        var result = context!.Map(staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.DoNotWait, out var mapped);
        if (result == Vortice.DXGI.ResultCode.WasStillDrawing) return false;
        result.CheckError();
        copyPending = false;
        try
        {
            var crop = Desktop.ClientCrop(Handle, width, height);
            if (crop.Width <= 0 || crop.Height <= 0) return true;
            // The bitmap is reallocated only when the crop size changes.
            if (bitmap is null || bitmap.Width != crop.Width || bitmap.Height != crop.Height)
            {
                bitmap?.Dispose();
                bitmap = new(crop.Width, crop.Height,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }
            var data = bitmap.LockBits(new(Point.Empty, bitmap.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Rows are copied one at a time because RowPitch can exceed the row width and
                // differs from the bitmap stride. With a crop at X=8 and Y=31, row y starts at
                // (31+y)*RowPitch+32 bytes, at 4 bytes per BGRA pixel.
                for (var y = 0; y < crop.Height; y++)
                    Buffer.MemoryCopy(
                        (void*)(mapped.DataPointer + (long)(crop.Y + y) * mapped.RowPitch + crop.X * 4),
                        (void*)(data.Scan0 + y * data.Stride),
                        crop.Width * 4,
                        crop.Width * 4);
            }
            finally { bitmap.UnlockBits(data); }
        }
        finally { context.Unmap(staging!, 0); }
        return true;
    }

    /// <summary>
    /// The session stops before its pool is freed, and the device goes last. Fields are nulled, so
    /// repeated calls and calls on partial state from the constructor do nothing extra.
    /// </summary>
    public void Dispose()
    {
        session?.Dispose();
        session = null;
        pool?.Dispose();
        pool = null;
        bitmap?.Dispose();
        bitmap = null;
        staging?.Dispose();
        staging = null;
        winrtDevice?.Dispose();
        winrtDevice = null;
        context?.Dispose();
        context = null;
        device?.Dispose();
        device = null;
        item = null;
    }

    /// <summary>
    /// Gives access to the DXGI texture behind a WinRT capture surface.
    /// </summary>
    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface([In] ref Guid iid);
    }

    /// <summary>
    /// Member order must follow the native interface's vtable, so neither method can be reordered.
    /// </summary>
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, [In] ref Guid iid);
        nint CreateForMonitor(nint monitor, [In] ref Guid iid);
    }

    [DllImport("combase.dll", EntryPoint = "WindowsCreateString")]
    private static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string value, int length, out nint text);

    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString")]
    private static extern int WindowsDeleteString(nint text);

    /// <summary>
    /// Obtains the activation factory for the HSTRING class name as the requested interface.
    /// </summary>
    [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory")]
    private static extern int RoGetActivationFactory(nint text, in Guid iid, out nint factory);

    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint device, out nint result);
}
