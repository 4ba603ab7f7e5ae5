using System.Text.Json.Serialization;

namespace TaldeTra.Core.Geometry;

/// <summary>
/// Four corners of a warp area, in normalized space (0..1 on each axis).
/// Order: TopLeft → TopRight → BottomRight → BottomLeft.
/// </summary>
public readonly record struct Quad(
    Vec2 TopLeft, Vec2 TopRight, Vec2 BottomRight, Vec2 BottomLeft)
{
    public const int CornerCount = 4;

    /// <summary>
    /// Axis-aligned rectangle.
    /// </summary>
    public static Quad FromRect(double x, double y, double width, double height) => new(
        new Vec2(x, y),
        new Vec2(x + width, y),
        new Vec2(x + width, y + height),
        new Vec2(x, y + height));

    /// <summary>
    /// The index order matches the corner order that IsConvex, Contains and
    /// Homography.FromUnitSquare rely on.
    /// </summary>
    public Vec2 this[int index] => index switch
    {
        0 => TopLeft,
        1 => TopRight,
        2 => BottomRight,
        3 => BottomLeft,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    public Quad WithCorner(int index, Vec2 value) => index switch
    {
        0 => this with { TopLeft = value },
        1 => this with { TopRight = value },
        2 => this with { BottomRight = value },
        3 => this with { BottomLeft = value },
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    public Quad Translate(Vec2 delta) => new(
        TopLeft + delta, TopRight + delta, BottomRight + delta, BottomLeft + delta);

    /// <summary>
    /// A factor of 0 collapses all corners onto about, and a negative factor turns the quad through
    /// a half turn around about.
    /// </summary>
    public Quad Scaled(Vec2 about, double factor) => new(
        about + (TopLeft - about) * factor,
        about + (TopRight - about) * factor,
        about + (BottomRight - about) * factor,
        about + (BottomLeft - about) * factor);

    /// <remarks>
    /// <paramref name="aspect"/> is the output width/height ratio. Rotating in
    /// raw normalized space would shear the quad whenever the output is
    /// non-square. Scaling x by the aspect puts every offset into one shared
    /// pixel space where rotation is a rigid turn, then scaling back lands the
    /// corners in normalized space again.
    /// </remarks>
    public Quad Rotated(Vec2 about, double radians, double aspect)
    {
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        Vec2 Turn(Vec2 p)
        {
            // aspect must be nonzero, since Turn divides by it. For example, with aspect 2, an
            // offset of (0.1, 0) becomes (0.2, 0). A quarter turn makes it (0, 0.2), which stays
            // (0, 0.2) after scaling back.
            var dx = (p.X - about.X) * aspect;
            var dy = p.Y - about.Y;
            return new Vec2(
                about.X + (dx * cos - dy * sin) / aspect,
                about.Y + (dx * sin + dy * cos));
        }
        return new Quad(Turn(TopLeft), Turn(TopRight), Turn(BottomRight), Turn(BottomLeft));
    }

    /// <summary>The centroid — the mean of the four corners.</summary>
    [JsonIgnore] public Vec2 Center =>
        (TopLeft + TopRight + BottomRight + BottomLeft) * 0.25;

    /// <summary>
    /// True when every corner turns the same way, as a simple convex
    /// quadrilateral must, and no turn is straight.
    /// </summary>
    /// <remarks>
    /// A corner whose turn is (near) zero — three collinear corners — counts
    /// as not convex.
    /// </remarks>
    [JsonIgnore] public bool IsConvex
    {
        get
        {
            // sign stays 0 until the first corner, then holds that corner's handedness.
            var sign = 0;
            for (var i = 0; i < CornerCount; i++)
            {
                var current = this[i];
                var next = this[(i + 1) % CornerCount];
                var after = this[(i + 2) % CornerCount];

                // Cross product of the two edge directions at `next`:
                // (next - current) × (after - next). Positive and negative
                // are the two turning handednesses.
                var cross = (next.X - current.X) * (after.Y - next.Y)
                          - (next.Y - current.Y) * (after.X - next.X);

                // Collinear corners make SurfaceMapping fall back to the bilinear blend.
                if (Math.Abs(cross) < 1e-12) return false;

                var side = Math.Sign(cross);
                if (sign == 0) sign = side;
                else if (side != sign) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Point-in-quad test, winding-robust: inside when every edge that does
    /// not pass through the point puts it on the same side, so the test works
    /// for clockwise and counter-clockwise quads alike.
    /// </summary>
    public bool Contains(Vec2 p)
    {
        var sign = 0;
        for (var i = 0; i < CornerCount; i++)
        {
            var a = this[i];
            var b = this[(i + 1) % CornerCount];
            var side = Math.Sign((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X));
            // Points on an edge's line skip that edge, so points on the boundary count as inside.
            if (side == 0) continue;

            if (sign == 0) sign = side;
            else if (side != sign) return false;
        }
        return true;
    }
}
