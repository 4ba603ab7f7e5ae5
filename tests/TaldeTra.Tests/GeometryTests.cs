/*
 * Tests the geometry types as plain values. Quads are scaled, turned and translated, and checked
 * for containment and convexity. A projective mapping runs from the unit square onto a quad, with
 * a bilinear fallback when the quad is concave. A grid warp is bent and resampled, and masks are
 * edited and rasterized. Each edit returns a new value, so the source stays available for
 * comparison.
 */
using TaldeTra.Core.Geometry;

namespace TaldeTra.Tests;

// Jobs 5, 6 and 7: corner pin, mesh warp and masks.
public class GeometryTests
{
    /// <summary>
    /// A convex quad whose opposite sides are not parallel, so a correct mapping onto it has to be
    /// truly projective.
    /// </summary>
    private static readonly Quad Perspective = new(new Vec2(0.1, 0.1), new Vec2(0.9, 0.2), new Vec2(0.8, 0.9), new Vec2(0.2, 0.7));

    /// <summary>
    /// xUnit rounds both values to the given number of decimal places before comparing, so digits
    /// sets the tolerance on each axis.
    /// </summary>
    private static void Near(Vec2 expected, Vec2 actual, int digits = 6)
    {
        Assert.Equal(expected.X, actual.X, digits);
        Assert.Equal(expected.Y, actual.Y, digits);
    }

    [Fact]
    public void QuadScalesRotatesAndTranslates()
    {
        Quad square = Quad.FromRect(0.4, 0.4, 0.2, 0.2);
        // The 0.2 square spans 0.4 to 0.6 around a centre of 0.5, so doubling about the centre
        // moves the top left to 0.5 + 2 × (0.4 − 0.5) = 0.3 on each axis.
        Near(new Vec2(0.3, 0.3), square.Scaled(square.Center, 2).TopLeft);
        Near(new Vec2(0.5, 0.4), square.Translate(new Vec2(0.1, 0)).TopLeft);

        // A quarter turn on a 16:9 output: a 0.1 wide offset (192 px of 1920) becomes 192 px of 1080 down.
        Quad line = new(new Vec2(0.6, 0.5), new Vec2(0.5, 0.5), new Vec2(0.5, 0.5), new Vec2(0.5, 0.5));
        Quad turned = line.Rotated(new Vec2(0.5, 0.5), Math.PI / 2, 16.0 / 9);
        // With the 16:9 aspect passed in, 0.1 × 16/9 ≈ 0.178, so the point lands near (0.5,
        // 0.678).
        Near(new Vec2(0.5, 0.5 + 0.1 * 16 / 9), turned.TopLeft);
    }

    [Fact]
    public void QuadContainsAndConvexity()
    {
        Assert.True(Perspective.Contains(new Vec2(0.5, 0.5)));
        Assert.False(Perspective.Contains(new Vec2(0.05, 0.5)));
        Assert.True(Perspective.IsConvex);
        // Swapping two adjacent corners makes two edges cross, which must not count as convex.
        Quad bowtie = Perspective with { TopRight = Perspective.BottomRight, BottomRight = Perspective.TopRight };
        Assert.False(bowtie.IsConvex);
        // A zero-height rectangle has collapsed edges and is rejected as well.
        Assert.False(Quad.FromRect(0, 0, 1, 0).IsConvex);
    }

    [Fact]
    public void HomographyMapsTheUnitSquareOntoTheQuad()
    {
        // The four corners define the homography, so they must come back exactly, to 12 places.
        Homography h = Homography.FromUnitSquare(Perspective);
        Near(Perspective.TopLeft, h.Map(0, 0), 12);
        Near(Perspective.TopRight, h.Map(1, 0), 12);
        Near(Perspective.BottomRight, h.Map(1, 1), 12);
        Near(Perspective.BottomLeft, h.Map(0, 1), 12);
    }

    [Fact]
    public void MappingRoundTripsOnAPerspectiveQuadAndFallsBackOnANonConvexOne()
    {
        SurfaceMapping mapping = SurfaceMapping.For(Perspective);
        Assert.True(mapping.IsProjective);
        Vec2 local = new(0.3, 0.7);
        Assert.True(mapping.TryUnmap(mapping.Map(local), out Vec2 back));
        Near(local, back, 9);

        // Pulling the bottom right in to (0.3, 0.3) makes the quad concave, so For falls back to a
        // bilinear mapping that TryUnmap refuses to invert.
        Quad dart = Perspective with { BottomRight = new Vec2(0.3, 0.3) };
        SurfaceMapping bilinear = SurfaceMapping.For(dart);
        Assert.False(bilinear.IsProjective);
        Assert.False(bilinear.TryUnmap(new Vec2(0.2, 0.2), out _));
        // Bilinear at the centre is the mean of the corners: (0.1 + 0.9 + 0.3 + 0.2) / 4 = 0.375
        // and (0.1 + 0.2 + 0.3 + 0.7) / 4 = 0.325.
        Near(new Vec2((0.1 + 0.9 + 0.3 + 0.2) / 4, (0.1 + 0.2 + 0.3 + 0.7) / 4), bilinear.Map(new Vec2(0.5, 0.5)), 12);
    }

    [Fact]
    public void MeshIdentityWithPointAndResample()
    {
        MeshWarp identity = MeshWarp.Identity(4, 4);
        Assert.True(identity.IsIdentity);
        Near(new Vec2(0.37, 0.81), identity.Evaluate(0.37, 0.81), 12);
        // Cell counts are clamped, so zero columns become one and 99 rows become MaxCells.
        MeshWarp clamped = MeshWarp.Identity(0, 99);
        Assert.Equal((1, MeshWarp.MaxCells), (clamped.Columns, clamped.Rows));

        // In the 4 × 4 grid, point (2, 2) is the middle one at (0.5, 0.5), and the next assert
        // shows that WithPoint leaves the original mesh untouched.
        MeshWarp bent = identity.WithPoint(identity.IndexOf(2, 2), new Vec2(0.6, 0.45));
        Assert.Equal(new Vec2(0.5, 0.5), identity.Points[identity.IndexOf(2, 2)]);
        Near(new Vec2(0.6, 0.45), bent.Evaluate(0.5, 0.5), 12);

        // 8 × 8 cells give 9 × 9 = 81 points. Point (4, 4) lands on the moved centre, and point
        // (2, 4) sits at (0.25, 0.5), where it must match the old mesh.
        MeshWarp finer = bent.Resample(8, 8);
        Assert.Equal(81, finer.Points.Length);
        Near(new Vec2(0.6, 0.45), finer.Points[finer.IndexOf(4, 4)], 12);
        Near(bent.Evaluate(0.25, 0.5), finer.Points[finer.IndexOf(2, 4)], 12);
    }

    [Fact]
    public void WarpUnmapFindsThePointThatMapSent()
    {
        // Index 12 is the middle of the 5 × 5 points, moved to (0.55, 0.6), so unmapping has to
        // undo both the quad and the bend.
        MeshWarp bent = MeshWarp.Identity(4, 4).WithPoint(12, new Vec2(0.55, 0.6));
        var warp = new SurfaceWarp(Perspective, bent);
        Vec2 point = new(0.45, 0.55);

        Assert.True(warp.TryUnmap(warp.Map(point), new Vec2(0.5, 0.5), out Vec2 found));

        Near(point, found, 5);
    }

    [Fact]
    public void MaskPointEditsClampAndKeepATriangle()
    {
        Mask mask = Mask.Rectangle("Maske 1");
        // Mask points are clamped into the unit square, so (2, −1) becomes (1, 0).
        Assert.Equal(new Vec2(1, 0), mask.WithPoint(1, new Vec2(2, -1)).Points[1]);
        // An index past the end appends the point after clamping (0.5, 1.5) to (0.5, 1), and the
        // mask keeps its Id.
        Mask inserted = mask.WithPointInserted(9, new Vec2(0.5, 1.5));
        Assert.Equal([.. mask.Points, new Vec2(0.5, 1)], inserted.Points);
        Assert.Equal(mask.Id, inserted.Id);

        Mask triangle = mask.WithoutPoint(0);
        Assert.Equal(mask.Points[1..], triangle.Points);
        // Removing a point from a triangle returns the same instance, so a mask never drops below
        // three points.
        Assert.Same(triangle, triangle.WithoutPoint(0));
    }

    [Fact]
    public void ASmoothOutlinePassesThroughItsPoints()
    {
        Mask mask = Mask.Rectangle("Maske 1").With(smooth: true);
        // Ten samples per edge over four edges give 40, and every tenth sample must sit exactly on
        // a control point.
        IReadOnlyList<Vec2> outline = mask.Outline(10);
        Assert.Equal(40, outline.Count);
        for (int i = 0; i < 4; i++)
            Near(mask.Points[i], outline[i * 10], 12);
    }

    [Fact]
    public void MasksRasterizeToCoverage()
    {
        Mask left = Mask.Rectangle("Venstre", 0, 0, 0.5, 1);
        // At 4 pixels across, the first four bytes are the top row: 0 under the left-half mask and
        // 255 where nothing masks.
        byte[] plain = MaskRasterizer.Rasterize([left], 4);
        Assert.Equal([0, 0, 255, 255], plain[..4]);

        byte[] inverted = MaskRasterizer.Rasterize([left.With(inverted: true)], 4);
        Assert.Equal([255, 255, 0, 0], inverted[..4]);

        // Two masks that each cover half of a pixel leave a quarter of it.
        Mask a = Mask.Rectangle("A", 0, 0, 0.125, 1);
        Mask b = Mask.Rectangle("B", 0, 0, 1, 0.125);
        byte[] both = MaskRasterizer.Rasterize([a, b], 4);
        // The remaining quarter works out as 255 × 0.25 = 63.75, which is stored as 64.
        Assert.Equal(64, both[0]);

        Mask disabled = left.With(enabled: false);
        // A disabled mask and a mask with only two points are both skipped, so every pixel stays
        // unmasked at 255.
        Mask invalid = new() { Points = [new Vec2(0, 0), new Vec2(1, 1)] };
        Assert.All(MaskRasterizer.Rasterize([disabled, invalid], 4), value => Assert.Equal(255, value));
    }
}
