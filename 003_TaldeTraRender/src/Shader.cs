namespace TaldeTra.Render;

/// <summary>
/// The HLSL (shader model 5.0) that SceneRenderer compiles: VS passes the clip-space position on,
/// PS draws the media, the test patterns and the missing-media pattern, and multiplies in the mask
/// coverage and the opacity. The output is premultiplied.
/// </summary>
internal static class Shader
{
    public const string Source =
        """
        cbuffer Constants : register(b0)
        {
            float4 Tint;
            float2 SizePx;
            float Number;
            float Mode;
            float Brightness;
            float Contrast;
            float Opacity;
            float Unused;
        };

        Texture2D Media : register(t0);
        Texture2D<float> Coverage : register(t1);
        SamplerState Linear : register(s0);

        struct VSInput
        {
            float4 Position : POSITION;
            float2 Uv : TEXCOORD0;
            float2 Local : TEXCOORD1;
        };

        struct PSInput
        {
            float4 Position : SV_POSITION;
            float2 Uv : TEXCOORD0;
            float2 Local : TEXCOORD1;
        };

        // Segments a..g of the digits 0-9, bit 0 = a (top), then clockwise, bit 6 = g (middle).
        static const uint Segments[10] = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };

        // x0, y0, x1, y1 of each segment in a digit cell of 0..1.
        static const float4 SegmentBoxes[7] =
        {
            float4(0.10, 0.00, 0.90, 0.12),
            float4(0.85, 0.05, 1.00, 0.50),
            float4(0.85, 0.50, 1.00, 0.95),
            float4(0.10, 0.88, 0.90, 1.00),
            float4(0.00, 0.50, 0.15, 0.95),
            float4(0.00, 0.05, 0.15, 0.50),
            float4(0.10, 0.44, 0.90, 0.56)
        };

        PSInput VS(VSInput input)
        {
            PSInput output;
            output.Position = input.Position;
            output.Uv = input.Uv;
            output.Local = input.Local;
            return output;
        }

        // 1 within half a width of a line every `spacing` pixels on either axis.
        float GridLines(float2 px, float spacing, float width)
        {
            float2 away = abs(px - spacing * round(px / spacing));
            return (min(away.x, away.y) < width * 0.5) ? 1.0 : 0.0;
        }

        // 1 within `width` pixels of the edge of an area of `size` pixels.
        float Border(float2 px, float2 size, float width)
        {
            float2 inside = min(px, size - px);
            return (min(inside.x, inside.y) < width) ? 1.0 : 0.0;
        }

        bool Segment(uint digit, float2 p)
        {
            uint shown = Segments[digit];
            for (uint i = 0; i < 7; i++)
            {
                float4 box = SegmentBoxes[i];
                if ((shown & (1u << i)) != 0 && p.x >= box.x && p.x <= box.z && p.y >= box.y && p.y <= box.w)
                    return true;
            }
            return false;
        }

        // 1 where the surface number, up to three digits, stands in the middle of the surface.
        float NumberAt(float2 px)
        {
            uint number = (uint)max(Number, 0.0) % 1000;
            uint count = number >= 100 ? 3 : (number >= 10 ? 2 : 1);
            float pitch = 0.75;
            float width = pitch * count - 0.2;
            float height = min(0.4 * SizePx.y, 0.6 * SizePx.x / width);
            float2 origin = SizePx * 0.5 - float2(width, 1.0) * height * 0.5;
            float2 cell = (px - origin) / height;
            if (cell.x < 0 || cell.y < 0 || cell.y > 1)
                return 0;
            uint index = (uint)floor(cell.x / pitch);
            float x = (cell.x - index * pitch) / 0.55;
            if (index >= count || x > 1)
                return 0;
            uint divisor = index + 1 == count ? 1 : (index + 2 == count ? 10 : 100);
            return Segment((number / divisor) % 10, float2(x, cell.y)) ? 1.0 : 0.0;
        }

        float4 Pattern(float2 local)
        {
            float2 px = local * SizePx;
            float3 color = Tint.rgb * 0.15;
            color = lerp(color, Tint.rgb * 0.6, GridLines(px, 48.0, 1.5));
            color = lerp(color, Tint.rgb, Border(px, SizePx, 4.0));
            color = lerp(color, float3(1, 1, 1), NumberAt(px));
            return float4(color, 1);
        }

        float4 Missing(float2 local)
        {
            float2 px = local * SizePx;
            float stripe = frac((px.x + px.y) / 40.0) < 0.5 ? 1.0 : 0.0;
            float3 color = lerp(float3(0.35, 0.0, 0.0), float3(0.85, 0.05, 0.05), stripe);
            color = lerp(color, float3(1, 1, 1), Border(px, SizePx, 4.0));
            return float4(color, 1);
        }

        float4 OutputGrid(float2 local)
        {
            float2 px = local * SizePx;
            float2 centre = abs(px - SizePx * 0.5);
            float3 color = lerp(float3(0, 0, 0), float3(0.4, 0.4, 0.4), GridLines(px, 64.0, 1.0));
            color = lerp(color, float3(1, 1, 1), (min(centre.x, centre.y) < 1.0) ? 1.0 : 0.0);
            color = lerp(color, float3(1, 1, 1), Border(px, SizePx, 2.0));
            return float4(color, 1);
        }

        float4 PS(PSInput input) : SV_TARGET
        {
            float4 color;
            if (Mode > 0.5 && Mode < 1.5)
                color = Pattern(input.Local);
            else if (Mode > 1.5 && Mode < 2.5)
                color = Missing(input.Local);
            else if (Mode > 2.5 && Mode < 3.5)
                color = OutputGrid(input.Local);
            else
            {
                color = Media.Sample(Linear, input.Uv);
                color.rgb = saturate((color.rgb - 0.5) * Contrast + 0.5 + Brightness);
            }

            float alpha = color.a * Opacity * Coverage.Sample(Linear, input.Local);
            return float4(color.rgb * alpha, alpha);
        }
        """;
}
