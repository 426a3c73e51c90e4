/*
 * Models a circular arc by center, radius and start and end angles in radians, and recomputes its
 * endpoints from those values on every read. A transform maps the endpoints, then recomputes the
 * angles around the moved center. Grip drags either change one angle or translate the whole arc.
 */
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

public sealed class ArcEntity : Entity
{
    public Point2 Center { get; set; }
    public double Radius { get; set; }
    // ângulos em radianos
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }

    public Point2 StartPoint => GeometryUtils.PointOnCircle(Center, Radius, StartAngle);
    public Point2 EndPoint => GeometryUtils.PointOnCircle(Center, Radius, EndAngle);

    /// <summary>
    /// Only the center and radius are passed, so the box does not depend on the start and end
    /// angles.
    /// </summary>
    public override void ExpandBounds(ref BoundingBox box)
        => box.IncluirCirculo(Center, Radius);

    protected override void TransformCore(Transform2 t)
    {
        // The endpoints must be read before Center and Radius change, because StartPoint and
        // EndPoint are computed from them.
        var novoInicio = t.Apply(StartPoint);
        var novoFim = t.Apply(EndPoint);
        Center = t.Apply(Center);
        // The radius scales by one average factor, and the new angles below come from the mapped
        // endpoints rather than from the old angles.
        Radius *= t.AverageScale;

        var novoStart = Math.Atan2(novoInicio.Y - Center.Y, novoInicio.X - Center.X);
        var novoEnd = Math.Atan2(novoFim.Y - Center.Y, novoFim.X - Center.X);

        // Transformação com determinante negativo (espelho) inverte o sentido de
        // varredura: o arco continua indo do mesmo extremo ao mesmo, mas na direção
        // contrária — trocar os ângulos preserva isso.
        if (t.Determinant < 0)
        {
            StartAngle = novoEnd;
            EndAngle = novoStart;
        }
        else
        {
            StartAngle = novoStart;
            EndAngle = novoEnd;
        }
    }

    public override double DistanceTo(Point2 p)
        => GeometryUtils.DistanceToArc(p, Center, Radius, StartAngle, EndAngle);

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        yield return new SnapPoint(Center, SnapKind.Center);
        yield return new SnapPoint(StartPoint, SnapKind.Endpoint);
        yield return new SnapPoint(EndPoint, SnapKind.Endpoint);
        var sweep = GeometryUtils.NormalizeAngle(EndAngle - StartAngle);
        var meio = StartAngle + sweep / 2.0;
        yield return new SnapPoint(GeometryUtils.PointOnCircle(Center, Radius, meio), SnapKind.Midpoint);
    }

    public override IEnumerable<GripPoint> GetGrips()
    {
        yield return new GripPoint(Center, 0, GripKind.Mover);
        yield return new GripPoint(StartPoint, 1, GripKind.Esticar);
        yield return new GripPoint(EndPoint, 2, GripKind.Esticar);
    }

    public override void MoveGrip(int indice, Point2 destino)
    {
        if (indice == 0)
        {
            base.MoveGrip(indice, destino);
            return;
        }
        // Any grip other than 0 sets an angle from the drag point around the center. The radius is
        // kept, so the endpoint lands on the circle in the cursor's direction rather than at the
        // cursor. Index 1 sets the start, and every other index sets the end.
        var angulo = Math.Atan2(destino.Y - Center.Y, destino.X - Center.X);
        if (indice == 1) StartAngle = angulo;
        else EndAngle = angulo;
        // Angle edits bypass ApplyTransform, so the change is flagged here instead of in
        // PendingTransform.
        MarcarFormaAlterada();
    }

    public override Entity CloneEntity() =>
        CopyBaseTo(new ArcEntity { Layer = Layer, Center = Center, Radius = Radius, StartAngle = StartAngle, EndAngle = EndAngle });
}
