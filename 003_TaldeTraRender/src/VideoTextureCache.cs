using Vortice.Direct3D11;
using TaldeTra.Core.Playback;

namespace TaldeTra.Render;

/// <summary>One texture per video source, refreshed when the source has published a newer
/// frame than the one already copied in.</summary>
internal sealed class VideoTextureCache : IDisposable
{
    private sealed class Entry
    {
        public ID3D11Texture2D? Texture;
        public ID3D11ShaderResourceView? View;
        public int Width, Height;
        public long Version;
        public bool Used;

        public void Release()
        {
            View?.Dispose();
            Texture?.Dispose();
            View = null;
            Texture = null;
        }
    }

    private readonly GraphicsDevice _graphics;
    /// <summary>Keyed by the source object, so a new player for the same file gets its own entry.</summary>
    private readonly Dictionary<IFrameSource, Entry> _entries = new(ReferenceEqualityComparer.Instance);

    public VideoTextureCache(GraphicsDevice graphics) => _graphics = graphics;

    /// <summary>The source's current frame as a B8G8R8A8 texture, or <c>null</c> until it has published one.</summary>
    public ID3D11ShaderResourceView? Get(IFrameSource source)
    {
        if (!_entries.TryGetValue(source, out var entry))
            _entries[source] = entry = new Entry();
        entry.Used = true;
        source.TryRead(ref entry.Version, (bgra, width, height, stride) => Upload(entry, bgra, width, height, stride));
        return entry.View;
    }

    private void Upload(Entry entry, IntPtr bgra, int width, int height, int stride)
    {
        if (entry.Texture is null || entry.Width != width || entry.Height != height)
        {
            entry.Release();
            entry.Texture = _graphics.Device.CreateTexture2D(TextureCache.Bgra(width, height));
            entry.View = _graphics.Device.CreateShaderResourceView(entry.Texture);
            entry.Width = width;
            entry.Height = height;
        }
        // The pointer is valid only while the reader runs, so the copy happens here.
        _graphics.Context.UpdateSubresource(entry.Texture, 0, null, bgra, (uint)stride, 0);
    }

    /// <summary>Drops the sources no Get asked for since the last EndFrame.</summary>
    public void EndFrame()
    {
        List<IFrameSource>? unused = null;
        foreach (var (source, entry) in _entries)
        {
            if (!entry.Used) (unused ??= []).Add(source);
            entry.Used = false;
        }
        if (unused is null) return;
        foreach (var source in unused)
        {
            _entries[source].Release();
            _entries.Remove(source);
        }
    }

    public void Dispose()
    {
        foreach (var entry in _entries.Values) entry.Release();
        _entries.Clear();
    }
}
