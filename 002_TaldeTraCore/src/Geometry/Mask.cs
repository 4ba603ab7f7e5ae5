using System.Text.Json.Serialization;

namespace TaldeTra.Core.Geometry;

/// <summary>
/// A user-drawn region whose signal is dropped — inside the shape, or outside
/// it when <see cref="Inverted"/>.
/// </summary>
/// <remarks>
/// An immutable value: every edit returns a copy through <see cref="With"/>,
/// which keeps the <see cref="Id"/>. Points are in normalized picture space.
/// </remarks>
public sealed class Mask
{
    /// <summary>
    /// The fewest points a shape may be made of. Three is the triangle: the
    /// smallest a closed region can be.
    /// </summary>
    public const int MinPoints = 3;

    /// <summary>
    /// Drops the signal <b>outside</b> the shape rather than inside.
    /// </summary>
    public bool Inverted { get; init; }

    /// <summary>
    /// Curves the shape's edges through its points rather than drawing them straight between them.
    /// Off, a shape is a polygon.
    /// </summary>
    public bool Smooth { get; init; }

    /// <summary>Identifies the mask; kept by every copy made through <see cref="With"/>.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The mask's display name.</summary>
    public string Name { get; init; } = "Maske";

    /// <summary>
    /// Points in normalized picture space; empty until set.
    /// </summary>
    public Vec2[] Points { get; init; } = Array.Empty<Vec2>();

    /// <summary>Whether the mask is applied.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>True when the shape has at least <see cref="MinPoints"/> points, all finite.</summary>
    [JsonIgnore]
    public bool IsValid => Points is { Length: >= MinPoints } && Points.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y));

    /// <summary>
    /// A rectangular mask, by default a 0.3 × 0.3 square in the middle of the picture.
    /// </summary>
    public static Mask Rectangle(string name,
                                 double x = 0.35, double y = 0.35,
                                 double width = 0.3, double height = 0.3) =>
        new()
        {
            Name = name,
            Points =
            [
                new Vec2(x,         y),
                new Vec2(x + width, y),
                new Vec2(x + width, y + height),
                new Vec2(x,         y + height),
            ],
        };

    /// <summary>
    /// A copy of this one with what is changed changed and the rest kept — the one place the fields of a
    /// mask are copied, so the <see cref="Id"/> is never lost.
    /// </summary>
    public Mask With(Vec2[]? points = null, bool? inverted = null, bool? smooth = null, bool? enabled = null, string? name = null) =>
        new()
        {
            Id       = Id,
            Name     = name ?? Name,
            Points   = points ?? Points,
            Inverted = inverted ?? Inverted,
            Smooth   = smooth ?? Smooth,
            Enabled  = enabled ?? Enabled,
        };

    /// <summary>
    /// A copy with its <paramref name="index"/>th point at <paramref name="value"/>, clamped into the
    /// picture — the counterpart of <see cref="Quad.WithCorner"/>.
    /// </summary>
    public Mask WithPoint(int index, Vec2 value)
    {
        // Points is cloned because copies made through With share the array; writing in place
        // would change every copy. An index out of range throws.
        var points = (Vec2[])Points.Clone();
        points[index] = Clamp(value);
        return With(points: points);
    }

    /// <summary>
    /// A copy with a point inserted at <paramref name="index"/>. A position past the end appends; one
    /// below zero prepends.
    /// </summary>
    public Mask WithPointInserted(int index, Vec2 value)
    {
        var points = Points.ToList();
        // The index is clamped, so out-of-range positions insert rather than throw.
        points.Insert(Math.Clamp(index, 0, points.Count), Clamp(value));
        return With(points: points.ToArray());
    }

    /// <summary>
    /// A copy without the <paramref name="index"/>th point — taken off only while more than a triangle's
    /// worth is left, because a shape under <see cref="MinPoints"/> points covers nothing.
    /// </summary>
    public Mask WithoutPoint(int index)
    {
        // At MinPoints this returns the same instance unchanged. Above it, an out-of-range index
        // throws.
        if (Points.Length <= MinPoints) return this;

        var points = Points.ToList();
        points.RemoveAt(index);
        return With(points: points.ToArray());
    }

    /// <summary>
    /// A copy with every point moved by <paramref name="delta"/>.
    /// </summary>
    public Mask Translated(Vec2 delta) => With(points: Points.Select(p => p + delta).ToArray());

    /// <summary>Keeps a picture-space point inside [0, 1] on both axes.</summary>
    public static Vec2 Clamp(Vec2 p) => new(Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1));

    /// <summary>
    /// Its outline: the points themselves when it is angular and a smoothed curve through them when it
    /// is <see cref="Smooth"/>. <paramref name="stepsPerSegment"/> is how many samples each segment gets.
    /// </summary>
    public IReadOnlyList<Vec2> Outline(int stepsPerSegment = 10)
    {
        // This returns the Points array itself rather than a copy.
        if (!Smooth || Points.Length < MinPoints) return Points;

        var n = Points.Length;
        // A negative stepsPerSegment makes this capacity throw. Zero yields an empty curve.
        var curve = new List<Vec2>(n * stepsPerSegment);
        for (var i = 0; i < n; i++)
        {
            // The points around the segment, wrapping — the shape closes on itself.
            Vec2 a = Points[(i - 1 + n) % n], b = Points[i], c = Points[(i + 1) % n], d = Points[(i + 2) % n];
            // s stops short of stepsPerSegment, so t never reaches 1. A segment's end point is the
            // next segment's t = 0 sample, so no point is duplicated; 4 points at 10 steps give 40
            // samples.
            for (var s = 0; s < stepsPerSegment; s++)
            {
                var t = (double)s / stepsPerSegment;
                var t2 = t * t;
                var t3 = t2 * t;

                // A Catmull-Rom spline, which passes through its points.
                curve.Add(((b * 2 + (c - a) * t + (a * 2 - b * 5 + c * 4 - d) * t2 + (b * 3 - a - c * 3 + d) * t3) * 0.5));
            }
        }
        return curve;
    }
}
