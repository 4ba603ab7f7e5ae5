/*
 * Draws a scene snapshot into a Direct3D 11 render target, one frame per Render call. Render sets
 * the shared pipeline state once, optionally draws the full-screen grid and a text label, then for
 * each surface picks a texture and shader mode through Resolve and hands them to DrawSurface.
 * During a transition, the outgoing media is drawn first at full opacity, and the current media is
 * blended over it with a smoothstep opacity. DrawSurface refills one dynamic vertex buffer for
 * every draw, with either four corners or a warped 49 x 49 grid, and uploads that draw's
 * constants. The three texture caches get EndFrame only after all surfaces are drawn.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using TaldeTra.Core.Geometry;
using TaldeTra.Core.Model;
using TaldeTra.Core.Playback;

namespace TaldeTra.Render;

/// <summary>
/// Tegner en SceneSnapshot til et rendermål. Et medie kan tegnes, mens et andet tones ind over det.
/// Testmønstre, masker, spejlvending og mesh-warp håndteres på GPU'en.
/// </summary>
public sealed class SceneRenderer : IDisposable
{
    // Surfacens tilstand i pixel shaderen (Mode i konstantbufferen).
    private const float ModeMedia = 0f;
    private const float ModePattern = 1f;
    private const float ModeMissing = 2f;
    private const float ModeOutputGrid = 3f;
    /// <summary>
    /// Resolve chooses ModeVideo only when the video cache returned a texture for the current
    /// frame.
    /// </summary>
    private const float ModeVideo = 4f;

    private readonly GraphicsDevice _graphics;
    private readonly ID3D11VertexShader _vertexShader;
    private readonly ID3D11PixelShader _pixelShader;
    private readonly ID3D11InputLayout _inputLayout;
    /// <summary>
    /// The 16-bit index buffer limits this to at most 255 segments, since (255 + 1)² - 1 = 65535 is
    /// the largest ushort index.
    /// </summary>
    private const int MeshSegments = 48;
    // 49 x 49 er nok til at følge en bøjet flade jævnt uden at bruge meget tid pr. frame.
    private const int MeshVertexCount = (MeshSegments + 1) * (MeshSegments + 1);
    /// <summary>
    /// 48 * 48 cells * 2 triangles * 3 indices = 13824 indices.
    /// </summary>
    private const int MeshIndexCount = MeshSegments * MeshSegments * 6;
    private readonly ID3D11Buffer _vertexBuffer;
    private readonly ID3D11Buffer _indexBuffer;
    private readonly ID3D11Buffer _constantBuffer;
    private readonly ID3D11SamplerState _sampler;
    private readonly ID3D11BlendState _blend;
    private readonly ID3D11RasterizerState _rasterizer;
    private readonly TextureCache _textures;
    private readonly VideoTextureCache _videos;
    private readonly MaskTextureCache _masks;

    public SceneRenderer(GraphicsDevice graphics)
    {
        _graphics = graphics;
        ID3D11Device device = graphics.Device;

        // The vertex bytecode is kept in a local variable because the input layout below is
        // validated against it.
        ReadOnlyMemory<byte> vertexBytecode = Vortice.D3DCompiler.Compiler.Compile(Shader.Source, "VS", "TaldeTra.hlsl", "vs_5_0");
        ReadOnlyMemory<byte> pixelBytecode = Vortice.D3DCompiler.Compiler.Compile(Shader.Source, "PS", "TaldeTra.hlsl", "ps_5_0");
        _vertexShader = device.CreateVertexShader(vertexBytecode.Span);
        _pixelShader = device.CreatePixelShader(pixelBytecode.Span);

        // The offsets must match the Vertex struct: a 16-byte Position at 0, Uv at 16 and Local at
        // 24, which gives a 32-byte stride.
        InputElementDescription[] layout =
        {
            new("POSITION", 0, Format.R32G32B32A32_Float, 0, 0),
            new("TEXCOORD", 0, Format.R32G32_Float, 16, 0),
            new("TEXCOORD", 1, Format.R32G32_Float, 24, 0)
        };
        _inputLayout = device.CreateInputLayout(layout, vertexBytecode.Span);

        // The buffer is sized for the full mesh; the plain-quad path writes only its first four
        // vertices.
        _vertexBuffer = device.CreateBuffer(new BufferDescription(
            (uint)(Marshal.SizeOf<Vertex>() * MeshVertexCount),
            BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

        // Fast indeksgitter med to trekanter pr. celle.
        ushort[] indices = new ushort[MeshIndexCount];
        int i = 0;
        for (int row = 0; row < MeshSegments; row++)
        {
            for (int col = 0; col < MeshSegments; col++)
            {
                // For the cell at (row, col), v is its top-left vertex and next is the vertex
                // directly below it; at row 0, col 0 the triangles are (0, 1, 49) and (1, 50, 49).
                int v = row * (MeshSegments + 1) + col;
                int next = v + MeshSegments + 1;
                indices[i++] = (ushort)v; indices[i++] = (ushort)(v + 1); indices[i++] = (ushort)next;
                indices[i++] = (ushort)(v + 1); indices[i++] = (ushort)(v + 1 + MeshSegments + 1); indices[i++] = (ushort)next;
            }
        }
        _indexBuffer = device.CreateBuffer(indices, BindFlags.IndexBuffer);

        // Constants is 48 bytes (16 + 8 + 6 * 4), which keeps the size a multiple of 16 as
        // Direct3D 11 requires for constant buffers.
        _constantBuffer = device.CreateBuffer(new BufferDescription(
            (uint)Marshal.SizeOf<Constants>(), BindFlags.ConstantBuffer));

        // Clamp addressing keeps edge texels from wrapping onto the opposite side, and max
        // anisotropy is 8 over the full mip range.
        _sampler = device.CreateSamplerState(new SamplerDescription(
            Filter.Anisotropic, TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp,
            0, 8, ComparisonFunction.Never, 0, float.MaxValue));

        // Farverne fra shaderen er forud-ganget med alfa.
        BlendDescription blend = new();
        // Result = source + destination * (1 - source alpha), so a source alpha of 0.25 keeps 75%
        // of what was drawn below.
        blend.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One, DestinationBlend = Blend.InverseSourceAlpha, BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One, DestinationBlendAlpha = Blend.InverseSourceAlpha, BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All
        };
        _blend = device.CreateBlendState(blend);

        // Culling is off, so flipped or folded warp geometry whose winding reverses is still
        // drawn.
        _rasterizer = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid));

        _textures = new TextureCache(graphics);
        _videos = new VideoTextureCache(graphics);
        _masks = new MaskTextureCache(graphics);
    }

    /// <summary>Prøver igen at indlæse filer, der ikke fandtes sidst.</summary>
    public void RetryMissingMedia() => _textures.RetryMissing();

    /// <summary> Brand-teksten, målt og tegnet første gang det behøves. </summary>
    private bool _brandTried;
    /// <summary>
    /// Because _brandTried stays true, a null result from TextBitmap.Render is never retried, and
    /// the label is then skipped for the object's lifetime.
    /// </summary>
    private ID3D11ShaderResourceView? _brand;
    private int _brandWidth;
    private int _brandHeight;

    /// <summary>Teksten der vises på outputtets testmønster.</summary>
    public const string BrandText = "Harborline Works";

    /// <summary> Tegner en frame af scenen til target. </summary>
    public void Render(ID3D11RenderTargetView target, int width, int height, SceneSnapshot scene)
    {
        // Pipeline state is set once here; DrawSurface changes only topology, textures, vertex
        // data and constants between draws.
        ID3D11DeviceContext context = _graphics.Context;
        context.OMSetRenderTargets(target);
        context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, width, height));
        context.RSSetState(_rasterizer);
        context.OMSetBlendState(_blend);
        context.ClearRenderTargetView(target, new Color4(0, 0, 0, 1));

        context.IASetInputLayout(_inputLayout);
        context.IASetVertexBuffer(0, _vertexBuffer, (uint)Marshal.SizeOf<Vertex>());
        context.IASetIndexBuffer(_indexBuffer, Format.R16_UInt, 0);
        context.VSSetShader(_vertexShader);
        context.PSSetShader(_pixelShader);
        context.PSSetConstantBuffer(0, _constantBuffer);
        context.PSSetSampler(0, _sampler);

        // The grid and label are drawn before the surfaces, so the surfaces blend over them.
        if (scene.TestPattern == TestPattern.Grid)
        {
            Quad outputQuad = Quad.FromRect(0, 0, 1, 1);
            Constants constants = new() { SizePx = new Vector2(width, height), Mode = ModeOutputGrid, Contrast = 1f };
            DrawSurface(outputQuad, null, constants, null, false, false, 1, null);

            DrawBrand(width, height);
        }

        foreach (SurfaceSnapshot surface in scene.Surfaces)
        {
            Quad quad = surface.Corners;
            // Each side is the average length of two opposite edges in normalized units, scaled to
            // pixels; a quad spanning half the width on a 1920-pixel output gets 960.
            Vector2 sizePx = new(
                (float)(((quad.TopRight - quad.TopLeft).Length + (quad.BottomRight - quad.BottomLeft).Length) * 0.5 * width),
                (float)(((quad.BottomLeft - quad.TopLeft).Length + (quad.BottomRight - quad.TopRight).Length) * 0.5 * height));

            Constants constants = new()
            {
                Tint = SurfaceColors.For(surface.Number),
                SizePx = Vector2.Max(sizePx, Vector2.One),
                Number = surface.Number,
                Mode = ModePattern,
                Brightness = surface.Brightness,
                Contrast = surface.Contrast
            };

            double currentOpacity = 1d;
            // The outgoing media is drawn underneath at full opacity, and the current media fades
            // in with smoothstep: p = 0.25 gives 0.0625 * 2.5 = 0.15625.
            if (surface.Outgoing is { Transition.IsComplete: false } outgoing)
            {
                double p = outgoing.Transition.Progress;
                currentOpacity = p * p * (3 - 2 * p);

                if (Resolve(outgoing.MediaPath, outgoing.Video, out float outMode, out ID3D11ShaderResourceView? outTexture))
                {
                    Constants outConstants = constants;
                    outConstants.Mode = outMode;
                    DrawSurface(quad, surface.Mesh, outConstants, outTexture, surface.FlipHorizontal, surface.FlipVertical, 1, surface.Masks);
                }

                // When p is 0, the current media is fully transparent, so only the outgoing media
                // shows and the second draw is skipped.
                if (currentOpacity <= 0)
                {
                    continue;
                }
            }

            // A false result, meaning a video with no frame yet, leaves the surface undrawn for
            // this frame.
            if (Resolve(surface.MediaPath, surface.Video, out float mode, out ID3D11ShaderResourceView? texture))
            {
                constants.Mode = mode;
                DrawSurface(quad, surface.Mesh, constants, texture, surface.FlipHorizontal, surface.FlipVertical, (float)currentOpacity, surface.Masks);
            }
        }

        _textures.EndFrame();
        _videos.EndFrame();
        _masks.EndFrame();
    }

    /// <summary> Vælger texture og shader-tilstand. Står et medie som mangler, vises testmønsteret som mangler-mønster. </summary>
    private bool Resolve(string? mediaPath, IFrameSource? video, out float mode, out ID3D11ShaderResourceView? texture)
    {
        // Video wins over a file path. A failed video shows the missing pattern, a video without a
        // frame returns false, a path shows either its media or the missing pattern, and neither
        // source gives the numbered test pattern with no texture.
        texture = null;
        mode = ModePattern;

        if (video != null)
        {
            if (video.State == FrameSourceState.Failed)
            {
                mode = ModeMissing;
                return true;
            }
            texture = _videos.Get(video);
            mode = ModeVideo;
            return texture != null;
        }

        if (mediaPath != null)
        {
            texture = _textures.Get(mediaPath);
            mode = texture != null ? ModeMedia : ModeMissing;
        }

        return true;
    }

    /// <summary>
    /// Builds the label texture on first use, then draws it centered horizontally around y = 0.715.
    /// </summary>
    private void DrawBrand(int width, int height)
    {
        if (!_brandTried)
        {
            _brandTried = true;
            var text = TextBitmap.Render(BrandText, 96);
            if (text != null)
            {
                // The row pitch is four bytes per pixel.
                _brand = _textures.CreateTexture(text.Pixels, text.Width, text.Height, text.Width * 4);
                _brandWidth = text.Width;
                _brandHeight = text.Height;
            }
        }
        if (_brand == null)
        {
            return;
        }

        // The label height is 6.2% of the output, and its width is the bitmap aspect ratio
        // converted to normalized units; at 1920 x 1080 an 800 x 100 bitmap gives 0.062 * 1080 * 8
        // / 1920 ≈ 0.279.
        double size = 0.062 * height * _brandWidth / _brandHeight / width;
        // Labels wider than 0.9 of the output are scaled down uniformly to 0.9, which keeps their
        // aspect ratio.
        double fit = Math.Min(1d, 0.9d / size);
        double w = size * fit, h = 0.062 * fit;
        Quad quad = Quad.FromRect(0.5 - w / 2, 0.715 - h / 2, w, h);
        Constants constants = new() { Mode = ModeMedia, Contrast = 1f };
        DrawSurface(quad, null, constants, _brand, false, false, 1, null);
    }

    /// <summary>
    /// Maps the unit square onto the quad through a homogeneous mapping, optionally warps it with
    /// the mesh, and issues one draw.
    /// </summary>
    private unsafe void DrawSurface(
        Quad quad,
        MeshWarp? mesh,
        Constants constants,
        ID3D11ShaderResourceView? texture,
        bool flipHorizontal = false,
        bool flipVertical = false,
        float opacity = 1f,
        Mask[]? masks = null)
    {
        ID3D11DeviceContext context = _graphics.Context;
        SurfaceMapping mapping = SurfaceMapping.For(quad);
        constants.Opacity = opacity;
        // The mask texture is bound to slot 1 for every draw, including draws with no masks.
        context.PSSetShaderResource(1, _masks.Get(masks));

        // Punkterne skrives som homogene clip-space positioner; vertex shaderen sender dem videre uændret.
        MappedSubresource mapped = context.Map(_vertexBuffer, MapMode.WriteDiscard);
        Span<Vertex> vertices = new(mapped.DataPointer.ToPointer(), MeshVertexCount);

        Vertex Make(Vec2 local, double u, double v)
        {
            // 2x - w and w - 2y turn the 0..1 space (y down) into clip space (y up) while keeping
            // w, so x = 1, y = 0, w = 1 becomes (1, 1), the top right. Keeping w preserves
            // perspective-correct interpolation.
            var (x, y, w) = mapping.MapHomogeneous(local);
            return new Vertex
            {
                Position = new Vector4((float)(2 * x - w), (float)(w - 2 * y), 0, (float)w),
                Uv = new Vector2((float)(flipHorizontal ? 1 - u : u), (float)(flipVertical ? 1 - v : v)),
                Local = new Vector2((float)u, (float)v)
            };
        }

        // The four vertices are in strip order top-left, top-right, bottom-left, bottom-right,
        // which forms the quad's two triangles.
        if (mesh == null || mesh.IsIdentity)
        {
            vertices[0] = Make(new Vec2(0, 0), 0, 0);
            vertices[1] = Make(new Vec2(1, 0), 1, 0);
            vertices[2] = Make(new Vec2(0, 1), 0, 1);
            vertices[3] = Make(new Vec2(1, 1), 1, 1);
            context.Unmap(_vertexBuffer);
            context.UpdateSubresource(ref constants, _constantBuffer);
            context.PSSetShaderResource(0, texture);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
            context.Draw(4, 0);
            return;
        }

        // u and v step by 1/48, and the row-major order matches the indices built in the
        // constructor.
        for (int row = 0; row <= MeshSegments; row++)
        {
            for (int col = 0; col <= MeshSegments; col++)
            {
                double v = row / (double)MeshSegments, u = col / (double)MeshSegments;
                vertices[row * (MeshSegments + 1) + col] = Make(mesh.Evaluate(u, v), u, v);
            }
        }
        context.Unmap(_vertexBuffer);
        context.UpdateSubresource(ref constants, _constantBuffer);
        context.PSSetShaderResource(0, texture);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.DrawIndexed(MeshIndexCount, 0, 0);
    }

    public void Dispose()
    {
        // The lazily created label view is released along with the caches and device objects.
        _brand?.Dispose();
        _masks.Dispose();
        _videos.Dispose();
        _textures.Dispose();
        _rasterizer.Dispose(); _blend.Dispose(); _sampler.Dispose();
        _constantBuffer.Dispose(); _indexBuffer.Dispose(); _vertexBuffer.Dispose(); _inputLayout.Dispose();
        _pixelShader.Dispose(); _vertexShader.Dispose();
    }

    /// <summary>
    /// The field order and packing must match the shader's constant buffer layout.
    /// </summary>
    private struct Constants
    {
        public Vector4 Tint;
        public Vector2 SizePx;
        public float Number;
        public float Mode;
        public float Brightness;
        public float Contrast;
        public float Opacity;
        public float Unused;
    }

    /// <summary>
    /// The struct is 32 bytes, which is the stride bound in Render and the offsets in the input
    /// layout.
    /// </summary>
    private struct Vertex
    {
        public Vector4 Position;
        public Vector2 Uv;
        public Vector2 Local;
    }
}
