namespace TaldeTra.Core.Geometry;

/// <summary>
/// Hjørnekortlægningen for et surface med et valgfrit mesh lagt ovenpå.
/// </summary>
public readonly struct SurfaceWarp
{
    private readonly SurfaceMapping _mapping;
    private readonly MeshWarp? _mesh;

    public SurfaceWarp(Quad corners, MeshWarp? mesh)
    {
        _mapping = SurfaceMapping.For(corners);
        // An identity mesh is dropped, so Map skips it and TryUnmap uses the exact inverse.
        _mesh = mesh is { IsIdentity: false } ? mesh : null;
    }

    /// <summary>
    /// The mesh is applied first, then the corner mapping.
    /// </summary>
    public Vec2 Map(Vec2 point) => _mapping.Map(_mesh?.Evaluate(point.X, point.Y) ?? point);

    /// <summary>
    /// Uden mesh bruges hjørnekortlægningens egen omvendte. Med mesh søges punktet med Newton-skridt
    /// ud fra numerisk afledte, begyndende ved <paramref name="guess"/>.
    /// </summary>
    public bool TryUnmap(Vec2 output, Vec2 guess, out Vec2 point)
    {
        if (_mesh == null)
        {
            return _mapping.TryUnmap(output, out point);
        }

        const double step = 0.0001;
        point = guess;
        // At most 12 Newton steps. If 1e-7 is not reached, the last finite estimate still counts
        // as a result.
        for (int iteration = 0; iteration < 12; iteration++)
        {
            Vec2 mapped = Map(point);
            Vec2 error = output - mapped;
            if (error.Length < 1e-7)
            {
                return true;
            }

            // Skridtet vendes ved kanten, så der ikke måles uden for fladen.
            double dx = point.X + step > 1 ? -step : step;
            double dy = point.Y + step > 1 ? -step : step;
            Vec2 alongX = (Map(new Vec2(point.X + dx, point.Y)) - mapped) * (1 / dx);
            Vec2 alongY = (Map(new Vec2(point.X, point.Y + dy)) - mapped) * (1 / dy);

            double determinant = alongX.X * alongY.Y - alongX.Y * alongY.X;
            // A near-zero determinant cannot be inverted, so the search gives up.
            if (Math.Abs(determinant) < 1e-12)
            {
                return false;
            }

            // Cramer's rule solves the 2×2 system Jacobian · correction = error.
            Vec2 correction = new(
                (error.X * alongY.Y - error.Y * alongY.X) / determinant,
                (alongX.X * error.Y - alongX.Y * error.X) / determinant);
            point = new Vec2(Math.Clamp(point.X + correction.X, 0, 1), Math.Clamp(point.Y + correction.Y, 0, 1));
        }
        return double.IsFinite(point.X) && double.IsFinite(point.Y);
    }
}
