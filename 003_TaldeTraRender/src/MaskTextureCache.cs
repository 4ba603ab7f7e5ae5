using Vortice.Direct3D11;
using Vortice.DXGI;
using TaldeTra.Core.Geometry;

namespace TaldeTra.Render;

/// <summary>Rasterised mask textures, cached for each mask set. Masks change
/// infrequently, and each frame must not regenerate the same texture.</summary>
internal sealed class MaskTextureCache : IDisposable
{
    private const int Size = 1024;

    private sealed class Entry
    {
        public required ID3D11ShaderResourceView View;
        public bool Used;
    }

    private readonly GraphicsDevice _graphics;
    /// <summary>
    /// Keyed by array identity, not contents. An edited mask set gets a new texture only as a new
    /// array. Two arrays with equal masks get two textures.
    /// </summary>
    private readonly Dictionary<Mask[], Entry> _entries
        = new(ReferenceEqualityComparer.Instance);
    private readonly ID3D11ShaderResourceView _none;

    public MaskTextureCache(GraphicsDevice graphics)
    {
        _graphics = graphics;
        // This texture never enters _entries, so EndFrame never prunes it. Only Dispose releases
        // it.
        _none = Create([255], 1); // a single fully covered pixel
    }

    /// <summary>Texture for this mask set — fully covered when none is active.</summary>
    public ID3D11ShaderResourceView Get(Mask[]? masks)
    {
        // A set with every mask disabled or invalid shares the fully covered texture and adds no
        // entry.
        if (masks is null || !masks.Any(m => m.Enabled && m.IsValid)) return _none;
        if (!_entries.TryGetValue(masks, out var entry))
        {
            entry = new Entry { View = Create(MaskRasterizer.Rasterize(masks, Size), Size) };
            _entries[masks] = entry;
        }
        entry.Used = true;
        return entry.View;
    }

    private unsafe ID3D11ShaderResourceView Create(byte[] pixels, int size)
    {
        var device = _graphics.Device;
        var description = new Texture2DDescription
        {
            Width = (uint)size,
            Height = (uint)size,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource
        };
        // Disposing the texture here is fine because the returned view holds its own reference to
        // it.
        using var texture = device.CreateTexture2D(description);
        fixed (byte* source = pixels)
        {
            // R8 is one byte per pixel, so the row pitch equals the width: 1024 bytes per row for
            // the 1024 × 1024 mask. The pixel array must hold size * size bytes.
            _graphics.Context.UpdateSubresource(texture, 0, null,
                (IntPtr)source, (uint)size, 0);
        }
        return _graphics.Device.CreateShaderResourceView(texture);
    }

    /// <summary>Prunes textures no mask set used since the last frame — a user
    /// editing a mask by dragging is a new set per movement, and each would
    /// otherwise linger until the application closes.</summary>
    public void EndFrame()
    {
        // Clearing Used on every entry makes the next frame start fresh. A set skipped for a
        // single frame is disposed and rasterised again if it comes back.
        List<Mask[]>? unused = null;
        foreach (var (key, entry) in _entries)
        {
            if (!entry.Used) (unused ??= []).Add(key);
            entry.Used = false;
        }
        if (unused is null) return;
        // Removal waits until here because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (var key in unused)
        {
            _entries[key].View.Dispose();
            _entries.Remove(key);
        }
    }

    public void Dispose()
    {
        foreach (var entry in _entries.Values) entry.View.Dispose();
        _entries.Clear();
        _none.Dispose();
    }
}
