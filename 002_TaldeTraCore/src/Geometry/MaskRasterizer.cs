namespace TaldeTra.Core.Geometry;

/// <summary>
/// Rasterizes a set of masks into an 8-bit coverage texture where 255 means
/// "keep the signal" (no mask over this pixel). Boundary pixels get
/// fractional coverage, so mask edges are anti-aliased.
/// </summary>
/// <remarks>
/// Samples the polygon as 4 sub-rows per output row, scanline-fills each
/// sub-row's intervals, and averages coverage across sub-rows. A pixel fully
/// inside gets 1.0; a pixel fully outside gets 0; a boundary pixel gets a
/// value proportional to its overlap.
/// </remarks>
public static class MaskRasterizer
{
    // 4 sub-rows per output row = 4 samples per pixel vertically.
    private const int SubRows = 4;

    /// <summary>
    /// Composites <paramref name="masks"/> into one row-major coverage
    /// texture of <paramref name="size"/> × <paramref name="size"/>. Each
    /// enabled, valid mask contributes its own factor; overlapping masks
    /// multiply.
    /// </summary>
    public static byte[] Rasterize(IReadOnlyList<Mask> masks, int size)
    {
        // Every pixel starts at full keep (1), and each mask scales it down multiplicatively.
        var cov = new float[size * size];
        Array.Fill(cov, 1f);
        var maskCov = new float[size * size];
        var crossings = new List<double>();
        foreach (var mask in masks)
        {
            if (!mask.Enabled || !mask.IsValid) continue;

            // maskCov is reused, so it must be cleared before each mask, or the previous mask's
            // coverage leaks in.
            Array.Clear(maskCov);
            Fill(mask.Outline(), size, maskCov, crossings);
            for (var i = 0; i < cov.Length; i++)
            {
                // Accumulated coverage can exceed 1; capping it keeps
                // 1 - covered from going negative.
                var covered = Math.Min(maskCov[i], 1f);
                // An inverted mask keeps only the covered fraction. For example, two normal masks
                // each covering half a pixel leave 0.5 × 0.5 = 0.25, which is stored as 64.
                cov[i] *= mask.Inverted ? covered : 1f - covered;
            }
        }

        var result = new byte[size * size];
        for (var i = 0; i < result.Length; i++)
            result[i] = (byte)MathF.Round(cov[i] * 255f);
        return result;
    }

    /// <summary>
    /// Scanline-fills the polygon, adding to each pixel the fraction of it
    /// the polygon covers. Crossings are paired after sorting, so the fill
    /// does not depend on the winding direction.
    /// </summary>
    private static void Fill(IReadOnlyList<Vec2> outline, int size, float[] coverage,
                             List<double> crossings)
    {
        var n = outline.Count;
        for (var row = 0; row < size; row++)
        {
            for (var sub = 0; sub < SubRows; sub++)
            {
                // y is the centre of the sub-row in normalized space. For example, size 100, row
                // 10, sub 0 gives 10.125 / 100.
                var y = (row + (sub + 0.5) / SubRows) / size;
                crossings.Clear();
                // Horizontal edges never satisfy the test below, so its division by b.Y − a.Y
                // never sees zero. Crossings are scaled by size into pixel columns.
                for (var i = 0; i < n; i++)
                {
                    var a = outline[i];
                    var b = outline[(i + 1) % n];

                    // Half-open at the lower vertex so a crossing landing
                    // exactly on a vertex's scanline isn't counted twice.
                    if (a.Y <= y && b.Y > y || b.Y <= y && a.Y > y)
                        crossings.Add((a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X)) * size);
                }

                // Fewer than two crossings means this sub-row misses the shape.
                if (crossings.Count < 2) continue;
                crossings.Sort();
                // Pairing sorted crossings gives even-odd filling, so self-overlapping loops of an
                // outline come out as holes.
                for (var i = 0; i + 1 < crossings.Count; i += 2)
                {
                    // Clamping trims spans that run off either side of the picture.
                    var xStart = Math.Clamp(crossings[i],     0, size);
                    var xEnd   = Math.Clamp(crossings[i + 1], 0, size);
                    if (xEnd <= xStart) continue;

                    var colStart = (int)xStart;
                    // xEnd can equal size, which would index one column past the row.
                    var colEnd   = Math.Min((int)xEnd, size - 1);
                    var rowBase  = row * size;
                    if (colStart == colEnd)
                    {
                        // Interval lies entirely inside one column.
                        coverage[rowBase + colStart] += (float)(xEnd - xStart) / SubRows;
                        continue;
                    }

                    // Left boundary, interior columns, right boundary —
                    // each contributes the column-interval overlap to its
                    // pixel's accumulated coverage for this sub-row.
                    coverage[rowBase + colStart] += (float)(colStart + 1 - xStart) / SubRows;
                    for (var c = colStart + 1; c < colEnd; c++)
                        coverage[rowBase + c] += (float)1 / SubRows;
                    coverage[rowBase + colEnd] += (float)(xEnd - colEnd) / SubRows;
                }
            }
        }
    }
}
