/*
 * Immutable plane point or vector offering componentwise addition and subtraction, scaling by a
 * number, and a Euclidean length.
 */
using System.Text.Json.Serialization;

namespace TaldeTra.Core.Geometry;

/// <summary>Et punkt eller en vektor i planet.</summary>
public readonly record struct Vec2(double X, double Y)
{
    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, double s) => new(a.X * s, a.Y * s);

    /// <summary>
    /// Derived from X and Y, so JSON leaves it out; (3, 4) gives 5.
    /// </summary>
    [JsonIgnore]
    public double Length => Math.Sqrt(X * X + Y * Y);
}
