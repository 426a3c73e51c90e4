/*
 * A leader annotation whose ordered point list is the polyline, with the text placed just past the
 * last point and the arrow size derived from the text height. Bounds, hit distance, snap points
 * and grips all walk that same list. Moving a grip replaces one point and marks the shape changed;
 * a transform maps every point and scales the text height.
 */
using System.Collections.Generic;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>Traço de chamada: uma polilinha com uma ponta de seta e um texto ao final.</summary>
public sealed class LeaderEntity : Entity
{
    public List<Point2> Points { get; } = new();

    public string Text { get; set; } = "";

    public double TextHeight { get; set; } = 25;

    /// <summary>O texto começa logo após o último ponto, um pouco acima dele.</summary>
    public Point2 PontoDoTexto => Points.Count == 0
        ? Point2.Origin
        : new Point2(Points[^1].X + TextHeight * 0.4, Points[^1].Y + TextHeight * 0.3);

    public double ArrowSize => TextHeight * 0.6;

    public override void ExpandBounds(ref BoundingBox box)
    {
        foreach (var p in Points)
        {
            box.Incluir(p);
        }

        if (Points.Count > 0)
        {
            // Largura do texto estimada ~0,7 × altura por caractere.
            var texto = PontoDoTexto;
            // The far text corner is estimated from the text point: "AB" at height 25 reaches 2 ×
            // 25 × 0.7 = 35 to the right and 25 up.
            box.Incluir(new Point2(texto.X + Text.Length * TextHeight * 0.7, texto.Y + TextHeight));
        }
    }

    protected override void TransformCore(Transform2 t)
    {
        for (var i = 0; i < Points.Count; i++)
        {
            Points[i] = t.Apply(Points[i]);
        }

        TextHeight *= t.AverageScale;
    }

    public override double DistanceTo(Point2 p)
    {
        // With no points, MaxValue keeps this leader from ever being the nearest entity.
        if (Points.Count == 0)
        {
            return double.MaxValue;
        }

        if (Points.Count == 1)
        {
            return p.DistanceTo(Points[0]);
        }

        var min = double.MaxValue;
        // Each pair of consecutive points is one segment; the result is the smallest distance to
        // any of them.
        for (var i = 0; i < Points.Count - 1; i++)
        {
            min = System.Math.Min(min, GeometryUtils.DistanceToSegment(p, Points[i], Points[i + 1]));
        }

        return min;
    }

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        foreach (var p in Points)
        {
            yield return new SnapPoint(p, SnapKind.Endpoint);
        }
    }

    public override IEnumerable<GripPoint> GetGrips()
    {
        for (var i = 0; i < Points.Count; i++)
        {
            // The grip index equals the point index, which is what MoveGrip expects.
            yield return new GripPoint(Points[i], i, GripKind.Esticar);
        }
    }

    public override void MoveGrip(int indice, Point2 destino)
    {
        // An out-of-range index changes nothing and does not mark the shape as changed.
        if (indice < 0 || indice >= Points.Count)
        {
            return;
        }

        Points[indice] = destino;
        MarcarFormaAlterada();
    }

    public override Entity CloneEntity()
    {
        var copia = new LeaderEntity { Layer = Layer, Text = Text, TextHeight = TextHeight };
        // Points has no setter, so the copy fills its own new list instead of sharing this one.
        copia.Points.AddRange(Points);
        return CopyBaseTo(copia);
    }
}
