using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>
/// Bulge is stored on the vertex that starts a segment and describes the arc from that vertex to
/// the next one. Zero means a straight segment.
/// </summary>
public readonly record struct PolylineVertex(Point2 Point, double Bulge = 0);

public sealed class PolylineEntity : Entity
{
    public List<PolylineVertex> Vertices { get; } = new();
    public bool IsClosed { get; set; }

    public override void ExpandBounds(ref BoundingBox box)
    {
        foreach (var v in Vertices)
            box.Incluir(v.Point);

        // Vertices com bulge tem um arco entre eles, que pode ir mais longe do que os
        // vertices em si — a caixa tem que cobrir o arco, nao so os vertices.
        int limit = IsClosed ? Vertices.Count : Vertices.Count - 1;
        for (int i = 0; i < limit; i++)
        {
            var a = Vertices[i];
            var b = Vertices[(i + 1) % Vertices.Count].Point;
            if (Math.Abs(a.Bulge) < 1e-9) continue;
            // Coincident vertices are skipped because no arc can be built between them, whatever
            // the bulge.
            if (a.Point.DistanceTo(b) < 1e-12) continue;

            // arco da bulge: cobrir os pontos cardeais (0, 90, 180, 270 graus) que caem
            // dentro do setor angular varrido pelo arco.
            var arco = BulgeArc.From(a.Point, b, a.Bulge);
            // A clockwise arc (negative sweep) is reversed into an increasing interval, so
            // AngleInArc always receives start ≤ end.
            var inicio = arco.SweepAngle >= 0 ? arco.StartAngle : arco.StartAngle + arco.SweepAngle;
            var fim = inicio + Math.Abs(arco.SweepAngle);
            for (int q = 0; q < 4; q++)
            {
                var cardeal = q * Math.PI / 2;
                if (!GeometryUtils.AngleInArc(cardeal, inicio, fim)) continue;
                box.Incluir(GeometryUtils.PointOnCircle(arco.Center, arco.Radius, cardeal));
            }
        }
    }

    protected override void TransformCore(Transform2 t)
    {
        // Um espelho (determinante negativo) troca o lado para onde o arco se curva,
        // então o sinal do bulge inverte.
        bool mirror = t.Determinant < 0;
        for (int i = 0; i < Vertices.Count; i++)
        {
            var v = Vertices[i];
            // The vertex keeps its position in the list, so each bulge stays attached to the same
            // segment.
            Vertices[i] = new PolylineVertex(t.Apply(v.Point), mirror ? -v.Bulge : v.Bulge);
        }
    }

    public override double DistanceTo(Point2 p)
    {
        // An empty polyline returns MaxValue, so it never wins a nearest-entity pick.
        if (Vertices.Count == 0) return double.MaxValue;
        if (Vertices.Count == 1) return p.DistanceTo(Vertices[0].Point);

        var melhor = double.MaxValue;
        int limit = IsClosed ? Vertices.Count : Vertices.Count - 1;
        // Distance is measured to the chords between vertices, so bulged segments are approximated
        // by straight lines.
        for (int i = 0; i < limit; i++)
        {
            var a = Vertices[i].Point;
            var b = Vertices[(i + 1) % Vertices.Count].Point;
            var d = GeometryUtils.DistanceToSegment(p, a, b);
            if (d < melhor) melhor = d;
        }
        return melhor;
    }

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        foreach (var v in Vertices)
            yield return new SnapPoint(v.Point, SnapKind.Endpoint);

        // Ponto médio de cada segmento.
        int limit = IsClosed ? Vertices.Count : Vertices.Count - 1;
        for (int i = 0; i < limit; i++)
        {
            var a = Vertices[i].Point;
            var b = Vertices[(i + 1) % Vertices.Count].Point;
            yield return new SnapPoint(a.MidPoint(b), SnapKind.Midpoint);
        }
    }

    public override IEnumerable<GripPoint> GetGrips()
    {
        for (int i = 0; i < Vertices.Count; i++)
            yield return new GripPoint(Vertices[i].Point, i, GripKind.Esticar);
    }

    public override void MoveGrip(int indice, Point2 destino)
    {
        // An index outside the vertex range is silently ignored, without falling back to moving
        // the whole entity.
        if (indice >= 0 && indice < Vertices.Count)
        { var v = Vertices[indice] with { Point = destino }; Vertices[indice] = v; MarcarFormaAlterada(); }
    }

    // Reverte a polilinha sem mudar a geometria: lista ao contrário. O bulge de cada trecho
    // fica no vértice que inicia o trecho, então depois da inversão ele passa ao vértice que
    // agora o inicia, com o sinal trocado (o arco é percorrido no sentido contrário).
    //   Aberta: o último vértice não tem trecho de saída e fica com bulge zero.
    //   Fechada: o trecho de fechamento entra no mesmo padrão, com índice circular.
    public void Inverter()
    {
        int n = Vertices.Count;
        if (n < 2) return;
        // The original is copied before the loop, because the loop overwrites the vertices it
        // still needs to read.
        var original = Vertices.ToArray();
        for (int i = 0; i < n; i++)
        {
            // The new segment i runs between the old vertices n-1-i and n-2-i, so it takes the old
            // bulge at n-2-i with its sign flipped. For a closed polyline with n=3 and i=2, the
            // index is (-1 % 3 + 3) % 3 = 2, the closing segment.
            double bulge = !IsClosed && i == n - 1 ? 0.0 : -original[((n - 2 - i) % n + n) % n].Bulge;
            Vertices[i] = new PolylineVertex(original[n - 1 - i].Point, bulge);
        }
        MarcarFormaAlterada();
    }

    // Substitui todos os vértices e o estado aberto/fechado de uma vez.
    public void Remodelar(IEnumerable<PolylineVertex> vertices, bool fechada)
    {
        // The input is materialized before Clear, so passing Vertices itself, or a lazy query over
        // it, does not end up empty.
        var novos = vertices.ToArray();
        Vertices.Clear();
        Vertices.AddRange(novos);
        IsClosed = fechada;
        MarcarFormaAlterada();
    }

    public override Entity CloneEntity()
    {
        var copia = new PolylineEntity { Layer = Layer, IsClosed = IsClosed };
        // PolylineVertex is a value type, so the clone's list does not share vertices with the
        // original.
        copia.Vertices.AddRange(Vertices);
        return CopyBaseTo(copia);
    }
}
