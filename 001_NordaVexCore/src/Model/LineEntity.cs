/*
 * Models a straight segment by its two endpoints. The end grips stretch one endpoint, and the
 * midpoint grip moves the whole line.
 */
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

public sealed class LineEntity : Entity
{
    public Point2 Start { get; set; }
    public Point2 End { get; set; }

    public override void ExpandBounds(ref BoundingBox box)
    {
        box.Incluir(Start);
        box.Incluir(End);
    }

    protected override void TransformCore(Transform2 t)
    {
        Start = t.Apply(Start);
        End = t.Apply(End);
    }

    public override double DistanceTo(Point2 p)
        => GeometryUtils.DistanceToSegment(p, Start, End);

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        yield return new SnapPoint(Start, SnapKind.Endpoint);
        yield return new SnapPoint(End, SnapKind.Endpoint);
        yield return new SnapPoint(Start.MidPoint(End), SnapKind.Midpoint);
    }

    public override IEnumerable<GripPoint> GetGrips()
    {
        // início + ponto médio (mover) + fim.
        yield return new GripPoint(Start, 0, GripKind.Esticar);
        yield return new GripPoint(Start.MidPoint(End), 1, GripKind.Mover);
        yield return new GripPoint(End, 2, GripKind.Esticar);
    }

    public override void MoveGrip(int indice, Point2 destino)
    {
        switch (indice)
        {
            // Endpoint drags bypass ApplyTransform, so the change is flagged here and not through
            // PendingTransform.
            case 0: Start = destino; MarcarFormaAlterada(); break;
            case 2: End = destino; MarcarFormaAlterada(); break;
            // Grip 1 and unknown indices go to the base, which translates by the offset from that
            // grip. Start (0,0), end (4,0), grip 1 dragged to (3,1): the midpoint (2,0) moves by
            // (1,1), giving (1,1) to (5,1). An index with no grip changes nothing.
            default: base.MoveGrip(indice, destino); break;
        }
    }

    // Troca os extremos.
    public void Inverter() { (Start, End) = (End, Start); MarcarFormaAlterada(); }

    public override Entity CloneEntity() =>
        CopyBaseTo(new LineEntity { Layer = Layer, Start = Start, End = End });
}
