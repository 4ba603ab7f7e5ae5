using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace TaldeTra.Render;

/// <summary>Renders a scene to a pixel buffer, with no window. Used to produce
/// preview thumbnails and to verify the renderer in tests.</summary>
public sealed class OffscreenRenderer : IDisposable
{
    private readonly GraphicsDevice _graphics;
    private readonly SceneRenderer _renderer;
    private ID3D11Texture2D? _target;
    private ID3D11Texture2D? _staging;
    private ID3D11RenderTargetView? _view;
    private int _width, _height;

    public OffscreenRenderer(bool forceSoftware = false)
    {
        _graphics = GraphicsDevice.Create(forceSoftware);
        _renderer = new SceneRenderer(_graphics);
    }

    public bool IsSoftware => _graphics.IsSoftware;

    /// <summary>Render the scene and return the finished image as BGRA bytes,
    /// row-major, <c>width * height * 4</c> of them.</summary>
    public byte[] Render(SceneSnapshot scene, int width, int height)
    {
        // For example, 1920 × 1080 gives 8,294,400 bytes.
        var pixels = new byte[width * height * 4];
        Render(scene, width, height, pixels);
        return pixels;
    }

    /// <summary>Render the scene into the supplied buffer — for callers rendering
    /// many frames, where reallocating per frame would dominate.</summary>
    public void Render(SceneSnapshot scene, int width, int height, byte[] pixels)
    {
        // A longer buffer is accepted. Only its first width * height * 4 bytes are written.
        if (pixels.Length < width * height * 4)
            throw new ArgumentException("Bufferen er for lille.", nameof(pixels));
        // The targets are reused while the size stays the same. Any change of width or height
        // recreates all three.
        EnsureTargets(width, height);
        _renderer.Render(_view!, width, height, scene);

        // The render target has Default usage, which the CPU cannot read. It is copied into the
        // staging texture, and Map on that waits until the copy has finished.
        _graphics.Context.CopyResource(_staging, _target);
        var mapped = _graphics.Context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // The GPU pads rows; copy row by row to strip the padding.
            for (var row = 0; row < height; row++)
                Marshal.Copy(mapped.DataPointer + (IntPtr)(row * (long)mapped.RowPitch),
                    pixels, row * width * 4, width * 4);
        }
        finally
        {
            // In finally so the staging texture is never left mapped when a copy throws.
            _graphics.Context.Unmap(_staging, 0);
        }
    }

    private void EnsureTargets(int width, int height)
    {
        if (_target is not null && _width == width && _height == height) return;
        ReleaseTargets();

        var description = new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget
        };
        _target = _graphics.Device.CreateTexture2D(description);
        _view = _graphics.Device.CreateRenderTargetView(_target);

        // The staging texture reuses the target's size and format, which CopyResource needs in
        // order to copy one into the other.
        description.Usage = ResourceUsage.Staging;
        description.BindFlags = BindFlags.None;
        description.CPUAccessFlags = CpuAccessFlags.Read;
        _staging = _graphics.Device.CreateTexture2D(description);
        _width = width;
        _height = height;
    }

    private void ReleaseTargets()
    {
        // The view is released before the texture it refers to.
        _view?.Dispose();
        _target?.Dispose();
        _staging?.Dispose();
        _view = null; _target = null; _staging = null;
    }

    /// <summary>Render the scene and write it to a PNG file.</summary>
    public void SavePng(SceneSnapshot scene, int width, int height, string path)
    {
        var pixels = Render(scene, width, height);
        // The stride width * 4 matches the tightly packed rows Render produces. At 96 DPI one
        // image pixel is one device-independent unit.
        var source = BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        // FileMode.Create overwrites an existing file.
        using var stream = new FileStream(path, FileMode.Create);
        encoder.Save(stream);
    }

    public void Dispose()
    {
        // Everything created on the device is released before the device itself.
        ReleaseTargets();
        _renderer.Dispose();
        _graphics.Dispose();
    }
}
