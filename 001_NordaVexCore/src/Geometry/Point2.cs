/*
 * Immutable 2D point with value equality from the record struct.
 */
namespace NordaVex.Core.Geometry;

/// <summary>Ponto 2D imutável. <c>readonly struct</c>: no máximo 16 bytes (2 doubles).</summary>
public readonly record struct Point2(double X, double Y)
{
    public static readonly Point2 Origin = new(0, 0);

    public double DistanceTo(Point2 other)
    {
        var dx = other.X - X;
        var dy = other.Y - Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public Point2 MidPoint(Point2 other) => new((X + other.X) / 2, (Y + other.Y) / 2);

    /// <summary>
    /// Prints up to four decimals with trailing zeros dropped, so (1.5, 2.00004) prints as (1.5,
    /// 2).
    /// </summary>
    public override string ToString() =>
        $"({X:0.####}, {Y:0.####})";
}
