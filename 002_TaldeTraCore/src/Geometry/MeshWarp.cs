using System.Text.Json.Serialization;

namespace TaldeTra.Core.Geometry;

/// <summary>
/// A free-transform grid warp: the picture carved into
/// <see cref="Columns"/> × <see cref="Rows"/> cells whose <b>shared</b>
/// (Columns+1)×(Rows+1) node points are dragged. The surface it describes is
/// a smooth spline through the nodes.
/// </summary>
/// <remarks>
/// Points are in normalized picture space, row-major.
/// </remarks>
public sealed class MeshWarp
{
    /// <summary>How few cells a grid may have in each direction.</summary>
    public const int MinCells = 1;

    /// <summary>How many cells a grid may have in each direction.</summary>
    public const int MaxCells = 32;

    /// <summary>Cells across.</summary>
    public int Columns { get; init; } = 1;

    /// <summary>Cells down; see <see cref="Columns"/>.</summary>
    public int Rows { get; init; } = 1;

    /// <summary>
    /// The node points, in normalized space and <i>row-major</i> over
    /// (Columns+1)×(Rows+1) entries — node (c,r) at <c>r * PointColumns + c</c>.
    /// <see cref="WithPoint"/> is where a drag rewrites one.
    /// </summary>
    public Vec2[] Points { get; init; } = [];

    /// <summary>Node points across a row — one more than <see cref="Columns"/>.</summary>
    [JsonIgnore] public int PointColumns => Columns + 1;

    /// <summary>Node points down a column.</summary>
    [JsonIgnore] public int PointRows => Rows + 1;

    /// <summary>True when the grid's shape and point count agree and every point is finite.</summary>
    [JsonIgnore]
    public bool IsValid =>
        Columns is >= MinCells and <= MaxCells && Rows is >= MinCells and <= MaxCells &&
        Points is not null && Points.Length == PointColumns * PointRows &&
        Points.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y));

    /// <summary>
    /// The grid over the whole picture, nodes at the even lattice positions,
    /// with the counts clamped into [<see cref="MinCells"/>, <see cref="MaxCells"/>].
    /// </summary>
    public static MeshWarp Identity(int columns, int rows)
    {
        // The counts are clamped, so the grid is valid even for zero or oversized requests.
        columns = Math.Clamp(columns, MinCells, MaxCells);
        rows = Math.Clamp(rows, MinCells, MaxCells);
        var points = new Vec2[(columns + 1) * (rows + 1)];
        for (var r = 0; r <= rows; r++)
            for (var c = 0; c <= columns; c++)
                points[r * (columns + 1) + c] = new Vec2((double)c / columns, (double)r / rows);
        return new MeshWarp { Columns = columns, Rows = rows, Points = points };
    }

    /// <summary>The index of the node at (<paramref name="column"/> 0..Columns, <paramref name="row"/> 0..Rows).</summary>
    public int IndexOf(int column, int row) => row * PointColumns + column;

    /// <summary>A copy with its <paramref name="index"/>th node point at <paramref name="value"/>.</summary>
    public MeshWarp WithPoint(int index, Vec2 value)
    {
        // Unlike Mask, a moved node is not clamped into the picture.
        var points = (Vec2[])Points.Clone();
        points[index] = value;
        return new MeshWarp { Columns = Columns, Rows = Rows, Points = points };
    }

    /// <summary>
    /// True when every node is still at its even-lattice position.
    /// </summary>
    [JsonIgnore]
    public bool IsIdentity
    {
        get
        {
            // This assumes the grid is valid; a Points array that is too short makes the lookups
            // throw.
            for (var row = 0; row <= Rows; row++)
                for (var column = 0; column <= Columns; column++)
                {
                    var point = Points[IndexOf(column, row)];
                    if (Math.Abs(point.X - (double)column / Columns) > 1e-12 ||
                        Math.Abs(point.Y - (double)row / Rows) > 1e-12)
                        return false;
                }
            return true;
        }
    }

    /// <summary>
    /// The grid's picture at (<paramref name="s"/>, <paramref name="t"/>),
    /// each clamped into [0, 1]: one spline along each of the four rows
    /// around the cell, then one spline through those results.
    /// </summary>
    public Vec2 Evaluate(double s, double t)
    {
        // u and v are in cell units, with the integer part naming the cell.
        var u = Math.Clamp(s, 0, 1) * Columns;
        var v = Math.Clamp(t, 0, 1) * Rows;
        // Min keeps s = 1 in the last cell at x = 1 rather than opening a cell past the edge. For
        // example, 4 columns and s = 1 give left = 3, x = 1.
        var left = Math.Min((int)u, Columns - 1);
        var row = Math.Min((int)v, Rows - 1);
        var x = u - left;
        var y = v - row;

        Span<Vec2> colPts = stackalloc Vec2[4];
        for (var k = 0; k < 4; k++)
        {
            // This takes rows row−1 through row+2. Across the grid the indices reach at most one
            // node past any edge, which At extrapolates.
            var r = row - 1 + k;
            colPts[k] = Spline(At(left - 1, r), At(left, r), At(left + 1, r), At(left + 2, r), x);
        }
        return Spline(colPts[0], colPts[1], colPts[2], colPts[3], y);
    }

    /// <summary>
    /// A node point — or, past the grid's edge, the line extrapolated out from
    /// the last two (<c>Edge(0) = 2·Pt(0) − Pt(1)</c>).
    /// </summary>
    private Vec2 At(int column, int row)
    {
        // A node off the grid on both axes resolves the column first, then the row, through
        // recursion. This needs at least one cell per direction so that index 1 exists.
        if (column < 0) return At(0, row) * 2 - At(1, row);
        if (column > Columns) return At(Columns, row) * 2 - At(Columns - 1, row);
        if (row < 0) return At(column, 0) * 2 - At(column, 1);
        // Linear extrapolation continues an even lattice exactly. Catmull-Rom reproduces straight
        // lines, so an untouched grid evaluates to the identity.
        if (row > Rows) return At(column, Rows) * 2 - At(column, Rows - 1);
        return Points[IndexOf(column, row)];
    }

    /// <summary>
    /// One segment of a Catmull-Rom cubic, C1 continuous at the shared nodes.
    /// </summary>
    private static Vec2 Spline(Vec2 p0, Vec2 p1, Vec2 p2, Vec2 p3, double t)
    {
        // At t = 0 this returns p1 and at t = 1 it returns p2, so the surface passes through every
        // node.
        double t2 = t * t, t3 = t2 * t;
        return (p1 * 2 + (p2 - p0) * t + (p0 * 2 - p1 * 5 + p2 * 4 - p3) * t2 + (p1 * 3 - p0 - p2 * 3 + p3) * t3) * 0.5;
    }

    /// <summary>
    /// This grid re-cut as <paramref name="columns"/> × <paramref name="rows"/>
    /// cells, its current picture <i>sampled</i> at the new node lattice, so
    /// what was bent stays bent.
    /// </summary>
    public MeshWarp Resample(int columns, int rows)
    {
        var cut = Identity(columns, rows);
        // This shortcut returns the exact lattice instead of spline samples carrying rounding
        // error.
        if (IsIdentity) return cut;

        var points = new Vec2[cut.Points.Length];
        for (var r = 0; r <= cut.Rows; r++)
            for (var c = 0; c <= cut.Columns; c++)
                points[cut.IndexOf(c, r)] = Evaluate((double)c / cut.Columns, (double)r / cut.Rows);
        return new MeshWarp { Columns = cut.Columns, Rows = cut.Rows, Points = points };
    }
}
