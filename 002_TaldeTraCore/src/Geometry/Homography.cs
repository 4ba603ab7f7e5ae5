namespace TaldeTra.Core.Geometry;

/// <summary>
/// 3×3 projective transform (8 degrees of freedom, scale = 1) mapping from
/// the unit square onto an arbitrary quadrilateral warp area.
/// </summary>
/// <remarks>
/// The corners map exactly to the 4 quad points, and the interior follows a
/// projective transform rather than bilinear interpolation. The perspective
/// divide (z = gU + hV + 1) keeps edges straight lines.
/// </remarks>
public readonly record struct Homography(
    double A, double B, double C,
    double D, double E, double F,
    double G, double H)
{
    /// <summary>Solves the homography mapping the unit square onto the quad's 4 corners.</summary>
    /// <remarks>
    /// Closed-form solution for the unit-square ↔ quad case. When the edge
    /// determinant vanishes the result is affine (g = h = 0).
    /// </remarks>
    public static Homography FromUnitSquare(Quad quad)
    {
        // The corner order is fixed: c2 is the image of (1, 1), and the differences below are all
        // taken from it.
        Vec2 c0 = quad.TopLeft, c1 = quad.TopRight, c2 = quad.BottomRight, c3 = quad.BottomLeft;

        // dx3 and dy3 are zero exactly when the quad is a parallelogram, which makes g = h = 0 and
        // the map affine.
        double dx1 = c1.X - c2.X, dx2 = c3.X - c2.X, dx3 = c0.X - c1.X + c2.X - c3.X;
        double dy1 = c1.Y - c2.Y, dy2 = c3.Y - c2.Y, dy3 = c0.Y - c1.Y + c2.Y - c3.Y;

        double det = dx1 * dy2 - dy1 * dx2;
        double g = 0, h = 0;
        // det vanishes when the two edges meeting at c2 are parallel; the map then stays affine.
        if (Math.Abs(det) > 1e-15)
        {
            g = (dx3 * dy2 - dy3 * dx2) / det;
            h = (dx1 * dy3 - dy1 * dx3) / det;
        }

        // The g and h terms in A, B, D and E cancel the divide at the corners. For example, Map(1,
        // 0) = (A + C) / (g + 1) = c1.
        return new Homography(
            A: c1.X - c0.X + g * c1.X, B: c3.X - c0.X + h * c3.X, C: c0.X,
            D: c1.Y - c0.Y + g * c1.Y, E: c3.Y - c0.Y + h * c3.Y, F: c0.Y,
            G: g, H: h);
    }

    /// <summary>Denominator z for a unit-square input — shared by all evaluation paths.</summary>
    public double W(double u, double v) => G * u + H * v + 1;

    /// <summary>
    /// Dehomogenizes a unit-square point, returning its position in the quad.
    /// See <see cref="MapHomogeneous"/> for the undivided form.
    /// </summary>
    public Vec2 Map(double u, double v)
    {
        // w is not guarded here and can reach zero or go negative for non-convex quads or points
        // outside the square.
        double w = W(u, v);
        return new Vec2((A * u + B * v + C) / w, (D * u + E * v + F) / w);
    }

    /// <summary>
    /// Homogeneous (x, y, z) output with the denominator NOT applied.
    /// </summary>
    public (double X, double Y, double Z) MapHomogeneous(double u, double v) =>
        (A * u + B * v + C, D * u + E * v + F, W(u, v));
}
