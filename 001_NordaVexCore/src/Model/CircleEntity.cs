/*
 * Models a full circle by center and radius, and exposes the center plus four quadrant points at
 * 0, π/2, π and 3π/2 for snapping and grips.
 */
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

public sealed class CircleEntity : Entity
{
    public Point2 Center { get; set; }
    public double Radius { get; set; }

    public override void ExpandBounds(ref BoundingBox box)
        => box.IncluirCirculo(Center, Radius);

    protected override void TransformCore(Transform2 t)
    {
        Center = t.Apply(Center);
        Radius *= t.AverageScale;
    }

    /// <summary>
    /// This measures distance to the outline, not to the disk: with radius 5, a point 3 from the
    /// center gets 2, and so does a point 7 away.
    /// </summary>
    public override double DistanceTo(Point2 p)
        => Math.Abs(p.DistanceTo(Center) - Radius);

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        yield return new SnapPoint(Center, SnapKind.Center);
        for (int i = 0; i < 4; i++)
            yield return new SnapPoint(GeometryUtils.PointOnCircle(Center, Radius, i * Math.PI / 2), SnapKind.Quadrant);
    }

    public override IEnumerable<GripPoint> GetGrips()
    {
        yield return new GripPoint(Center, 0, GripKind.Mover);
        for (int i = 0; i < 4; i++)
            yield return new GripPoint(GeometryUtils.PointOnCircle(Center, Radius, i * Math.PI / 2), i + 1, GripKind.Redimensionar);
    }

    public override void MoveGrip(int indice, Point2 destino)
    {
        if (indice == 0) { base.MoveGrip(indice, destino); return; }
        // Every grip except the center resizes the circle, setting the radius to the drag point's
        // distance from the center. A drag onto the center (1e-9 or less) is ignored instead of
        // collapsing the circle.
        var novoRaio = Center.DistanceTo(destino);
        if (novoRaio > 1e-9) { Radius = novoRaio; MarcarFormaAlterada(); }
    }

    public override Entity CloneEntity() =>
        CopyBaseTo(new CircleEntity { Layer = Layer, Center = Center, Radius = Radius });
}
