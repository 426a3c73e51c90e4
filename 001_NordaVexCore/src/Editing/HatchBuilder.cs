using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Monta um tracejado a partir de contornos FECHADOS escolhidos na tela — polilinha
/// fechada (3 vértices ou mais) ou CIRCULO.
///
/// Cada contorno vira um laço de pontos (HatchEntity guarda laços, não entidades):
/// a polilinha entra com os seus vértices e o CIRCULO vira um polígono.
/// </summary>
public static class HatchBuilder
{
    /// <summary>Entidade que pode virar contorno de tracejado (sem criar laço nenhum).</summary>
    public static bool PodeSerContorno(Entity e) =>
        e is CircleEntity || (e is PolylineEntity p && p.IsClosed && p.Vertices.Count >= 3);

    /// <summary>
    /// Monta os laços de um tracejado a partir dos contornos escolhidos (já filtrados
    /// por <see cref="PodeSerContorno"/>). Devolve nulo se nenhum contorno virar área útil.
    /// </summary>
    public static HatchEntity? Build(IEnumerable<Entity> contornos, Layer camada, bool solida)
    {
        // The fill takes the layer that is passed in, not the layer of any outline.
        var h = new HatchEntity { Layer = camada, IsSolid = solida, IsModified = true };

        foreach (var e in contornos)
        {
            switch (e)
            {
                // The guard repeats PodeSerContorno, so an open or two-vertex polyline that slips
                // through is skipped quietly instead of making a bad loop.
                case PolylineEntity p when p.IsClosed && p.Vertices.Count >= 3:
                    // Polyline bulges are ignored; only the vertex positions make up the loop.
                    h.Loops.Add(p.Vertices.Select(v => v.Point).ToList());
                    break;

                case CircleEntity c:
                    h.Loops.Add(Tesselar(c));
                    break;
            }
        }

        // Null when nothing became a loop, so an empty fill is never created.
        return h.Loops.Count > 0 ? h : null;
    }

    /// <summary>
    /// CIRCULO vira polígono de 64 pontos igualmente espaçados (o primeiro não
    /// se repete no fim).
    /// </summary>
    private static List<Point2> Tesselar(CircleEntity circulo)
    {
        const int segmentos = 64;
        var pontos = new List<Point2>(segmentos);

        for (int i = 0; i < segmentos; i++)
        {
            // The points start at angle 0 and go counter-clockwise, 2π/64 apart.
            double ang = i * 2 * Math.PI / segmentos;
            pontos.Add(GeometryUtils.PointOnCircle(circulo.Center, circulo.Radius, ang));
        }
        return pontos;
    }
}
