/*
 * Holds an immutable bar from A to B with its Especie.
 */
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

public readonly record struct BarraDaTesoura(Point2 A, Point2 B, EspecieDeBarra Especie)
{
    /// <summary>
    /// Recomputed on every access from A and B, never cached.
    /// </summary>
    public double Comprimento => A.DistanceTo(B);
}
