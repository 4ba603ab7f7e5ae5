using TaldeTra.Core.Geometry;
using TaldeTra.Core.Model;
using TaldeTra.Core.Playback;

namespace TaldeTra.Render;

/// <summary>
/// What the output needs to draw a frame, one value.
///
/// Immutable and copied, so the UI freely assigns a new
/// snapshot while the output reads the old one. No locks between them,
/// and the operator always sees a complete state, never one where
/// only some of the change has been drawn.
/// </summary>
public sealed record SceneSnapshot(
    IReadOnlyList<SurfaceSnapshot> Surfaces,
    TestPattern TestPattern
)
{
    /// <summary>
    /// The starting scene, with no surfaces and the test pattern off.
    /// </summary>
    public static SceneSnapshot Empty { get; } = new([], TestPattern.None);

    /// <param name="videoFor">
    /// A video source for the surface's video. The resolver knows
    /// the playlist (which clip belongs on which surface), so
    /// it takes the decision rather than us.
    /// </param>
    /// <param name="outgoingFor">
    /// A transition's outgoing layer, if any. The resolver takes the decision.
    /// </param>
    public static SceneSnapshot From(Project project,
        Func<Surface, IFrameSource?>? videoFor = null,
        Func<Surface, OutgoingLayer?>? outgoingFor = null)
    {
        var surfaces = new List<SurfaceSnapshot>(project.Surfaces.Count);

        for (var i = 0; i < project.Surfaces.Count; i++)
        {
            var s = project.Surfaces[i];
            // Hidden surfaces are left out, so the list can hold fewer than its capacity.
            if (!s.Visible) continue;

            // Number counts the full project list, hidden surfaces included. With the second of
            // three hidden, the visible ones are 1 and 3. Resolvers run only for visible surfaces.
            surfaces.Add(new SurfaceSnapshot(
                s.Id, i + 1, s.Corners, s.MediaPath,
                videoFor?.Invoke(s),
                (float)s.Brightness, (float)s.Contrast, s.Mesh,
                s.FlipHorizontal, s.FlipVertical, outgoingFor?.Invoke(s), s.Masks));
        }

        // A new list, so later changes to the project's surface list do not reach this snapshot.
        return new SceneSnapshot(surfaces, project.Output.TestPattern);
    }
}

public sealed record SurfaceSnapshot(
    Guid Id,
    int Number,
    Quad Corners,
    string MediaPath,
    IFrameSource? Video = null,
    float Brightness = 0,
    float Contrast = 1,
    MeshWarp? Mesh = null,
    bool FlipHorizontal = false,
    bool FlipVertical = false,
    OutgoingLayer? Outgoing = null,
    Mask[]? Masks = null)
{
    /// <summary>The customer's still while the video is still opening.</summary>
    public string MediaPath { get; init; } = MediaPath;
}

public sealed record OutgoingLayer(
    string MediaPath,
    IFrameSource? Video,
    Transition Transition);
