using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace TaldeTra.Render;

/// <summary>Image files as textures, decoded once per path and kept while a frame
/// asks for them. A file that can't be read is remembered as missing, so it is
/// not decoded again every frame.</summary>
internal sealed class TextureCache : IDisposable
{
    private sealed class Entry
    {
        public required ID3D11ShaderResourceView View;
        public bool Used;
    }

    private readonly GraphicsDevice _graphics;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missing = new(StringComparer.OrdinalIgnoreCase);

    public TextureCache(GraphicsDevice graphics) => _graphics = graphics;

    /// <summary>The image as a B8G8R8A8 texture with straight alpha, or <c>null</c>
    /// when the file is missing or can't be decoded.</summary>
    public ID3D11ShaderResourceView? Get(string path)
    {
        if (!_entries.TryGetValue(path, out var entry))
        {
            if (_missing.Contains(path)) return null;
            var view = Load(path);
            if (view is null)
            {
                _missing.Add(path);
                return null;
            }
            _entries[path] = entry = new Entry { View = view };
        }
        entry.Used = true;
        return entry.View;
    }

    /// <summary>Lets the files that were missing be tried again.</summary>
    public void RetryMissing() => _missing.Clear();

    private ID3D11ShaderResourceView? Load(string path)
    {
        try
        {
            // OnLoad reads the whole file before the stream closes, so the file is not held open.
            using var stream = File.OpenRead(path);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var bitmap = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight, stride = width * 4;
            var pixels = new byte[stride * height];
            bitmap.CopyPixels(pixels, stride, 0);
            return CreateTexture(pixels, width, height, stride);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException
            or FormatException or ArgumentException or InvalidOperationException or ExternalException or SharpGen.Runtime.SharpGenException)
        {
            return null;
        }
    }

    /// <summary>A new B8G8R8A8 texture of these pixels; the caller owns the view.</summary>
    public unsafe ID3D11ShaderResourceView CreateTexture(byte[] pixels, int width, int height, int stride)
    {
        // The view holds its own reference to the texture.
        using var texture = _graphics.Device.CreateTexture2D(Bgra(width, height));
        fixed (byte* source = pixels)
        {
            _graphics.Context.UpdateSubresource(texture, 0, null, (IntPtr)source, (uint)stride, 0);
        }
        return _graphics.Device.CreateShaderResourceView(texture);
    }

    /// <summary>A B8G8R8A8 texture that shaders read and UpdateSubresource fills.</summary>
    public static Texture2DDescription Bgra(int width, int height) => new()
    {
        Width = (uint)width,
        Height = (uint)height,
        MipLevels = 1,
        ArraySize = 1,
        Format = Format.B8G8R8A8_UNorm,
        SampleDescription = new SampleDescription(1, 0),
        Usage = ResourceUsage.Default,
        BindFlags = BindFlags.ShaderResource
    };

    /// <summary>Disposes the textures no Get asked for since the last EndFrame.</summary>
    public void EndFrame()
    {
        List<string>? unused = null;
        foreach (var (path, entry) in _entries)
        {
            if (!entry.Used) (unused ??= []).Add(path);
            entry.Used = false;
        }
        if (unused is null) return;
        foreach (var path in unused)
        {
            _entries[path].View.Dispose();
            _entries.Remove(path);
        }
    }

    public void Dispose()
    {
        foreach (var entry in _entries.Values) entry.View.Dispose();
        _entries.Clear();
        _missing.Clear();
    }
}
