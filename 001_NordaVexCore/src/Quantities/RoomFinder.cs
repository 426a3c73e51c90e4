using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Quantities;

/// <summary>
/// Descobre os ambientes do desenho a partir de pontos cravados dentro deles
/// (<see cref="Achar"/>) ou de uma varredura em grade (<see cref="Semear"/>).
/// Só lê as entidades — nunca as altera.
/// </summary>
public static class RoomFinder
{
    /// <summary>Dois ambientes cujas áreas diferem em menos de 0,1 % contam como o mesmo
    /// (cf. <see cref="EhOMesmo"/> — proporcional ao tamanho do desenho).
    /// Cuidado para o critério não engolir ambientes vizinhos pequenos e nítidos.</summary>
    private const double ToleranciaRelativa = 0.001;

    /// <summary>
    /// Há ambiente em <paramref name="ponto"/>? Traça o contorno (delegado a
    /// <see cref="BoundaryTracer"/>) e calcula área/perímetro/centro. Devolve
    /// <c>null</c> quando o ponto está fora de qualquer fechamento. Entidades
    /// derivadas são descartadas antes — senão viram um "ambiente" falso em
    /// cima do desenho.
    /// </summary>
    public static Room? Achar(Point2 ponto, IReadOnlyList<Entity> vizinhas, double alcance)
    {
        // Entidades derivadas nunca entram nos candidatos ao contorno.
        if (vizinhas.Any(e => e.Derivada)) vizinhas = vizinhas.Where(e => !e.Derivada).ToList();
        var contorno = BoundaryTracer.Trace(ponto, vizinhas, alcance);
        // Fewer than three points cannot enclose an area.
        if (contorno is null || contorno.Count < 3) return null;

        var area = GeometryUtils.PolygonArea(contorno);
        // A zero or negative area means a collapsed outline, which is treated as no room.
        if (area <= 0) return null;
        return new Room
        {
            Contorno = contorno,
            Area = area,
            Perimetro = GeometryUtils.PolygonPerimeter(contorno),
            Centro = GeometryUtils.PolygonCentroid(contorno),
        };
    }

    /// <summary>
    /// Semeia pontos numa grade sobre <paramref name="regiao"/> — para a varredura
    /// "detectar ambientes" (o lado maior da região é dividido em
    /// <c>passos</c> partes, sem tocar em entidade nenhuma). Grade enxuta
    /// demais pode pular um cômodo estreito; os ambientes achados a partir dela são
    /// deduplicados por <see cref="Consolidar"/>.
    /// </summary>
    public static List<Point2> Semear(BoundingBox regiao, int passos = 60)
    {
        var pontos = new List<Point2>();
        // An empty box or fewer than two steps yields no seeds rather than a degenerate grid.
        if (!regiao.TemConteudo || passos < 2) return pontos;
        double lado = Math.Max(regiao.Largura, regiao.Altura);
        if (lado <= 0) return pontos;
        // Cells are square, sized from the longer side: a 12 × 3 region with 60 steps gives a step
        // of 0.2, so 60 columns by 15 rows.
        double passo = lado / passos;
        // Integer truncation drops a partial last cell; the Max keeps at least one row or column
        // for a very thin region.
        int nx = Math.Max(1, (int)(regiao.Largura / passo));
        int ny = Math.Max(1, (int)(regiao.Altura / passo));
        // Each seed sits at the centre of its cell, so no seed falls on the region's outer edge.
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
                pontos.Add(new Point2(regiao.MinX + (i + 0.5) * passo, regiao.MinY + (j + 0.5) * passo));
        return pontos;
    }

    /// <summary>
    /// Procura um texto cravado dentro do contorno — nome de ambiente quase
    /// sempre se escreve lá dentro ("Sala 1"). Texto que começa com dígito é ignorado:
    /// "30/15" dentro do cômodo é cota, não nome. Havendo vários, fica o mais
    /// perto do centro.
    /// </summary>
    public static string NomeNoContorno(
        IReadOnlyList<Point2> contorno, IEnumerable<Entity> vizinhas)
    {
        if (contorno.Count < 3) return "";
        string nome = "";
        double maisPerto = double.MaxValue;
        var centro = GeometryUtils.PolygonCentroid(contorno);
        foreach (var e in vizinhas)
        {
            if (e is not TextEntity t) continue;
            var valor = t.Value.Trim();
            // Blank texts and texts starting with a digit are skipped before the containment test.
            if (valor.Length == 0 || char.IsDigit(valor[0])) continue;
            if (!GeometryUtils.PointInPolygon(t.Position, contorno)) continue;
            double d = t.Position.DistanceTo(centro);
            // Strict less-than keeps the first text found when two are equally far from the
            // centre.
            if (d < maisPerto) { maisPerto = d; nome = valor; }
        }
        return nome;
    }

    /// <summary>
    /// Junta os achados numa lista enxuta: descarta os que são o mesmo ambiente
    /// (mesma área e mesmo centro) e os que contêm o centro de um ambiente menor —
    /// assim o contorno externo não engole os cômodos. Devolve do maior ao menor.
    /// </summary>
    public static List<Room> Consolidar(IEnumerable<Room> achados)
    {
        var unicos = new List<Room>();
        // Visiting from smallest to largest keeps the smaller of two near-identical rooms as the
        // representative.
        foreach (var novo in achados.OrderBy(r => r.Area))
            if (!unicos.Any(r => EhOMesmo(r, novo))) unicos.Add(novo);
        // A room is dropped when it contains the centre of any smaller surviving room, so an outer
        // outline enclosing rooms disappears while the rooms themselves stay.
        return unicos
            .Where(candidato => !unicos.Any(outro => !ReferenceEquals(outro, candidato)
                && outro.Area < candidato.Area
                && candidato.Contem(outro.Centro)))
            .OrderByDescending(r => r.Area)
            .ToList();
    }

    /// <summary>Mesmo ambiente achado de novo? Tolerância proporcional ao tamanho do
    /// ambiente, não absoluta — o que é "perto" depende da escala do desenho,
    /// não de uma constante fixa.</summary>
    private static bool EhOMesmo(Room a, Room b)
    {
        // The centre tolerance scales with the square root of the larger area, a length: for areas
        // of 100 and 100.05 the centres must be closer than 0.01 and the areas differ by less than
        // 0.1.
        double raiz = Math.Sqrt(Math.Max(a.Area, b.Area));
        // Zero-area rooms never count as duplicates of anything.
        if (raiz <= 0) return false;
        double tol = raiz * ToleranciaRelativa;
        return a.Centro.DistanceTo(b.Centro) < tol
            && Math.Abs(a.Area - b.Area) < Math.Max(a.Area, b.Area) * ToleranciaRelativa;
    }
}
