using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Edita o contorno externo de uma área por alças, uma em cada vértice.
/// </summary>
public static class AreaEditor
{
    /// <summary>As alças que descrevem o contorno externo, em ordem.</summary>
    public static IEnumerable<(int Indice, Point2 Ponto)> Alcas(AreaElement area)
    {
        for (int i = 0; i < area.Contorno.Count; i++)
        {
            yield return (i, area.Contorno[i]);
        }
    }

    /// <summary>O contorno que nasceria se o vértice fosse parar em <paramref name="destino"/>.</summary>
    public static List<Point2> Prever(AreaElement area, int indice, Point2 destino) =>
        new(area.Contorno) { [indice] = destino };

    /// <summary>
    /// Põe o vértice no destino — mas nunca deixa o contorno virar um polígono
    /// sem área.
    /// </summary>
    public static bool Mover(AreaElement area, int indice, Point2 destino)
    {
        List<Point2> novo = Prever(area, indice, destino);
        // Rejects a move that leaves the outline with almost no area, below 1e-6 in map units
        // squared.
        if (GeometryUtils.PolygonArea(novo) < 1e-6)
        {
            return false;
        }

        // Um vértice colado num vizinho faria uma aresta nula.
        int antes = (indice - 1 + novo.Count) % novo.Count;
        int depois = (indice + 1) % novo.Count;
        if (destino.DistanceTo(novo[antes]) < 1e-9 || destino.DistanceTo(novo[depois]) < 1e-9)
        {
            return false;
        }

        // The outline changes only after both checks pass. A false return leaves the area
        // untouched.
        area.Contorno[indice] = destino;
        return true;
    }
}
