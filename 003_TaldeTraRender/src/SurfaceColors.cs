using System.Numerics;

namespace TaldeTra.Render;

/// <summary>
/// One bright colour per surface number, shared by the editor's outlines, the list rows and the
/// test pattern, so a surface looks the same everywhere. The palette repeats after eight.
/// </summary>
public static class SurfaceColors
{
    private static readonly Vector4[] Palette =
    [
        new(1.00f, 0.35f, 0.30f, 1),
        new(0.30f, 0.85f, 0.40f, 1),
        new(0.35f, 0.60f, 1.00f, 1),
        new(1.00f, 0.80f, 0.20f, 1),
        new(0.85f, 0.40f, 1.00f, 1),
        new(0.20f, 0.90f, 0.90f, 1),
        new(1.00f, 0.55f, 0.15f, 1),
        new(1.00f, 0.45f, 0.75f, 1),
    ];

    /// <summary>Red, green and blue 0..1 in X, Y and Z, and 1 in W, for a 1-based surface number.</summary>
    public static Vector4 For(int number) => Palette[((number - 1) % Palette.Length + Palette.Length) % Palette.Length];
}
