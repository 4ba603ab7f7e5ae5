/*
 * Holds one surface's stage outline, warp, masks, media and picture adjustments; project loading
 * cleans these values up.
 */
using TaldeTra.Core.Geometry;

namespace TaldeTra.Core.Model;

public sealed class Surface
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Surface";
    public bool Visible { get; set; } = true;

    /// <summary>The surface outline on the stage.</summary>
    public Quad Corners { get; set; } = Quad.FromRect(0.25, 0.25, 0.5, 0.5);

    public MeshWarp? Mesh { get; set; }

    /// <summary>Blanked parts of the surface.</summary>
    public Mask[] Masks { get; set; } = [];

    /// <summary>
    /// At load this is replaced by the active scene's entry for Id, and becomes null when that
    /// scene has none.
    /// </summary>
    public string? MediaPath { get; set; }
    public bool FlipHorizontal { get; set; }
    public bool FlipVertical { get; set; }
    public PlaybackSettings Playback { get; set; } = PlaybackSettings.Default;
    /// <summary>
    /// Load clamps this to -1..1 and Contrast to 0..2, and resets non-finite values to 0 and 1.
    /// </summary>
    public double Brightness { get; set; }
    public double Contrast { get; set; } = 1;
}
