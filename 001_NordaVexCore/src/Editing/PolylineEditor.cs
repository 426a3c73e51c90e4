using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Junta troços soltos numa polilinha só.
///
/// <para>Linhas, arcos e polilinhas são decompostos em troços e encadeados pelos
/// extremos que se tocam dentro da tolerância. Se a cadeia volta ao início, a
/// polilinha fica fechada.</para>
/// </summary>
public static class PolylineEditor
{
    /// <summary>
    /// A polilinha nova na camada dada, ou null se não há peças ou se alguma
    /// não liga às restantes.
    /// </summary>
    public static PolylineEntity? Juntar(
        IEnumerable<Entity> pecas, double tolerancia, Layer camada)
    {
        // (origem, destino, bulge), tudo já no mesmo sentido.
        var montados = new List<(Point2 A, Point2 B, double Bulge)>();
        foreach (Entity peca in pecas)
        {
            switch (peca)
            {
                case LineEntity l:
                    montados.Add((l.Start, l.End, 0));
                    break;

                // For an arc from 0 to π/2, the bulge is tan(π/8) ≈ 0.414.
                case ArcEntity a:
                    // Um arco é um bulge entre os dois extremos; o bulge é a
                    // tangente de um quarto do ângulo em volta.
                    montados.Add((a.StartPoint, a.EndPoint,
                        Math.Tan(GeometryUtils.NormalizeAngle(a.EndAngle - a.StartAngle) / 4)));
                    break;

                case PolylineEntity p when p.Vertices.Count >= 2:
                    // The segments of a closed polyline include the one that closes it. It then
                    // enters the chain like any other segment.
                    int segmentos = p.IsClosed ? p.Vertices.Count : p.Vertices.Count - 1;
                    for (int i = 0; i < segmentos; i++)
                        montados.Add((
                            p.Vertices[i].Point,
                            p.Vertices[(i + 1) % p.Vertices.Count].Point,
                            p.Vertices[i].Bulge));
                    break;
            }
        }
        // Entities of other types, and polylines with fewer than two vertices, are ignored without
        // any notice. If nothing usable is left, the result is null.
        if (montados.Count == 0) return null;

        var cadeia = new List<(Point2 A, Point2 B, double Bulge)> { montados[0] };
        montados.RemoveAt(0);

        bool avancou = true;
        // The & does not short-circuit, but both sides are plain booleans, so the result is the
        // same as with &&.
        while (montados.Count > 0 & avancou)
        {
            avancou = false;
            for (int i = 0; i < montados.Count; i++)
            {
                var (a, b, bulge) = montados[i];
                Point2 fim   = cadeia[^1].B;
                Point2 inicio = cadeia[0].A;

                // At most one piece is added per pass, and the scan then starts again from the
                // front. This costs O(n²) comparisons.
                if (fim.DistanceTo(a) <= tolerancia)
                    cadeia.Add((a, b, bulge));
                else if (fim.DistanceTo(b) <= tolerancia)
                    cadeia.Add((b, a, -bulge));
                else if (inicio.DistanceTo(b) <= tolerancia)
                    cadeia.Insert(0, (a, b, bulge));
                else if (inicio.DistanceTo(a) <= tolerancia)
                    cadeia.Insert(0, (b, a, -bulge));
                else
                    continue;

                montados.RemoveAt(i);
                avancou = true;
                break;
            }
        }

        // Peça que não ligue nunca se junta a nada: melhor nada do que um
        // contorno desenhado por cima de outro.
        if (montados.Count > 0) return null;

        // The new polyline takes only the given layer. Colour, line weight and line type are not
        // copied from the pieces.
        var nova = new PolylineEntity { Layer = camada, IsModified = true };
        foreach (var (origem, _, bulge) in cadeia)
            nova.Vertices.Add(new PolylineVertex(origem, bulge));

        Point2 fecho = cadeia[^1].B;
        // When the chain closes, the first point is not added a second time; IsClosed supplies the
        // closing segment instead.
        if (fecho.DistanceTo(cadeia[0].A) <= tolerancia)
            nova.IsClosed = true;
        else
            nova.Vertices.Add(new PolylineVertex(fecho, 0));

        return nova;
    }
}
