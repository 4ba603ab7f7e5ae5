namespace TaldeTra.Core.Geometry;

/// <summary>
/// Evaluation data for one warp quad: the forward homography from the unit
/// square and its inverse, H⁻¹, for mapping output points back.
/// </summary>
/// <remarks>
/// Only convex quads whose denominator stays positive at every corner are
/// evaluated projectively; any other quad is evaluated bilinearly instead.
/// <see cref="IsProjective"/> says which evaluation applies.
/// </remarks>
public readonly struct SurfaceMapping
{
    /// <summary>Prepares the mapping for one warp quad.</summary>
    public static SurfaceMapping For(Quad quad) => new(quad);

    private readonly Quad _quad;
    private readonly Homography _forward;

    // H⁻¹, precomputed up to its shared scale (= det H).
    private readonly double _i0, _i1, _i2, _i3, _i4, _i5, _i6, _i7, _i8;

    private SurfaceMapping(Quad quad)
    {
        _quad = quad;
        _forward = Homography.FromUnitSquare(quad);
        var h = _forward;

        // Projective only where the quad is convex, AND where its denominator
        // z = G·u + H·v + 1 is positive at all four corners of the square.
        IsProjective = quad.IsConvex
            && h.W(0, 0) > 1e-6 && h.W(1, 0) > 1e-6
            && h.W(1, 1) > 1e-6 && h.W(0, 1) > 1e-6;

        // This is the adjugate of [[A,B,C],[D,E,F],[G,H,1]]. Dividing by det H is skipped because
        // TryUnmap divides num by den, and the scale cancels.
        _i0 = h.E - h.F * h.H;  _i1 = h.C * h.H - h.B;  _i2 = h.B * h.F - h.C * h.E;
        _i3 = h.F * h.G - h.D;  _i4 = h.A - h.C * h.G;  _i5 = h.C * h.D - h.A * h.F;
        _i6 = h.D * h.H - h.E * h.G;  _i7 = h.B * h.G - h.A * h.H;  _i8 = h.A * h.E - h.B * h.D;
    }

    /// <summary>True when evaluation is a genuine homography; false for other quads.</summary>
    public bool IsProjective { get; }

    /// <summary>
    /// Homogeneous coordinates for a local (unit-square) point. A quad that
    /// is not projective is evaluated bilinearly with z = 1.
    /// </summary>
    public (double X, double Y, double Z) MapHomogeneous(Vec2 local)
    {
        // z is linear in u and v, so a positive z at all four corners keeps it positive over the
        // whole square. Only points outside the square reach the floor below.
        if (IsProjective)
        {
            var (hx, hy, hz) = _forward.MapHomogeneous(local.X, local.Y);
            // The denominator is kept from reaching zero or going negative.
            return (hx, hy, hz > 1e-6 ? hz : 1e-6);
        }

        // The bilinear blend is exact at the corners and keeps the quad's edges straight, but the
        // interior has no perspective.
        double u = local.X, v = local.Y;
        Vec2 p = _quad.TopLeft * ((1 - u) * (1 - v)) + _quad.TopRight * (u * (1 - v))
               + _quad.BottomRight * (u * v) + _quad.BottomLeft * ((1 - u) * v);
        return (p.X, p.Y, 1);
    }

    /// <summary>Dehomogenized position of a local point.</summary>
    public Vec2 Map(Vec2 local)
    {
        var (x, y, z) = MapHomogeneous(local);
        return new Vec2(x / z, y / z);
    }

    /// <summary>Position (unit square) whose output lands at <paramref name="output"/>.</summary>
    /// <returns>
    /// False when the mapping is not projective, or when the inverse has no
    /// finite answer.
    /// </returns>
    public bool TryUnmap(Vec2 output, out Vec2 local)
    {
        // A bilinear surface is not injective, so it has no inverse here.
        local = default;
        if (!IsProjective) return false;

        double num0 = _i0 * output.X + _i1 * output.Y + _i2;
        double num1 = _i3 * output.X + _i4 * output.Y + _i5;
        double den  = _i6 * output.X + _i7 * output.Y + _i8;
        // den near zero means the output point lies on the line the quad's plane sends to
        // infinity.
        if (Math.Abs(den) < 1e-12) return false;
        local = new Vec2(num0 / den, num1 / den);
        // A point outside the quad yields a local position outside [0, 1]; callers must
        // range-check it.
        return double.IsFinite(local.X) && double.IsFinite(local.Y);
    }
}
