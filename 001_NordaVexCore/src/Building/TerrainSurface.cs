/*
 * Builds a triangulated terrain model from elevation points and answers queries against it: the
 * height at a point, contour lines at a fixed interval, a height profile along a segment, and cut
 * and fill volumes under a flat platform. The constructor merges coincident points and
 * triangulates them once with an incremental circumcircle method inside a large enclosing
 * triangle. Every query then reads the shared point and triangle lists, and the height queries go
 * through Cota, which interpolates linearly inside one triangle.
 */
using NordaVex.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Core.Building;

public readonly record struct TrechoDeCurva(Point2 A, Point2 B, double CotaM);

public sealed record MovimentoDeTerra(double CorteM3,
                                      double AterroM3,
                                      double AreaM2,
                                      double AreaSemDadoM2)
{
    /// <summary>
    /// Positive when cut exceeds fill, negative when fill exceeds cut.
    /// </summary>
    public double SaldoM3 => CorteM3 - AterroM3;
}

public sealed class TerrainSurface
{
    private readonly List<PontoCotado> _pontos;
    /// <summary>
    /// Index triples into _pontos; stays empty when there are fewer than three distinct points or
    /// all triangles are degenerate.
    /// </summary>
    private readonly List<(int A, int B, int C)> _triangulos = new();

    public TerrainSurface(IEnumerable<PontoCotado> pontos)
    {
        _pontos = new List<PontoCotado>();
        foreach (var p in pontos)
        {
            // Points closer than 1e-9 count as the same spot; the later point replaces the earlier
            // one in place, so list order follows first appearance.
            int igual = _pontos.FindIndex(q => q.Posicao.DistanceTo(p.Posicao) < 1e-9);
            if (igual >= 0) _pontos[igual] = p; else _pontos.Add(p);
        }
        Triangular();
    }

    public IReadOnlyList<PontoCotado> Pontos => _pontos;
    public IReadOnlyList<(int A, int B, int C)> Triangulos => _triangulos;
    /// <summary>
    /// When false, Cota returns null, Curvas and Perfil return empty lists, and Movimento returns
    /// all zeros.
    /// </summary>
    public bool Valida => _triangulos.Count > 0;

    private void Triangular()
    {
        int n = _pontos.Count;
        if (n < 3) return;

        double minX = _pontos.Min(p => p.Posicao.X), maxX = _pontos.Max(p => p.Posicao.X);
        double minY = _pontos.Min(p => p.Posicao.Y), maxY = _pontos.Max(p => p.Posicao.Y);
        // The enclosing triangle is 20 times the larger extent, with a 1e-6 floor so it still has
        // size when all points share one coordinate; e.g. points spanning 10 by 4 give delta 200.
        double delta = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-6) * 20;
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;

        // The three enclosing vertices get indices n, n+1 and n+2, so any index below n means the
        // same point in xs and in _pontos.
        var xs = new List<Point2>(_pontos.Select(p => p.Posicao));
        xs.Add(new Point2(cx - delta, cy - delta));
        xs.Add(new Point2(cx, cy + delta));
        xs.Add(new Point2(cx + delta, cy - delta));

        var tris = new List<(int A, int B, int C)>
        {
            (n, n + 1, n + 2)
        };

        for (int i = 0; i < n; i++)
        {
            Point2 p = xs[i];
            // Triangles whose circumcircle strictly holds the new point are removed and replaced
            // around it.
            var dentro = tris.Where(t => Circunscrito(xs[t.A], xs[t.B], xs[t.C], p)).ToList();

            var arestas = new List<(int, int)>();
            foreach (var t in dentro)
            {
                (int A, int B, int C)[] faces = [(t.A, t.B, t.C), (t.B, t.C, t.A), (t.C, t.A, t.B)];
                foreach (var f in faces)
                {
                    int a = f.A, b = f.B;
                    // An edge shared by two removed triangles appears twice, in either direction,
                    // and cancels out; the edges left form the boundary of the hole.
                    int oposto = arestas.FindIndex(e => (e.Item1 == b && e.Item2 == a) || (e.Item1 == a && e.Item2 == b));
                    if (oposto >= 0) arestas.RemoveAt(oposto); else arestas.Add((a, b));
                }
            }

            foreach (var t in dentro) tris.Remove(t);

            foreach (var (a, b) in arestas)
            {
                // Each new triangle is stored counterclockwise, so its orientation is positive.
                if (Orientacao(xs[a], xs[b], p) > 0) tris.Add((a, b, i));
                else tris.Add((b, a, i));
            }
        }

        foreach (var t in tris)
        {
            // Triangles touching an enclosing vertex are dropped, as are near-zero-area ones on
            // the next line, which leaves the triangulation of the real points only.
            if (t.A >= n || t.B >= n || t.C >= n) continue;
            if (Math.Abs(Orientacao(xs[t.A], xs[t.B], xs[t.C])) < 1e-12) continue;
            _triangulos.Add(t);
        }
    }

    /// <summary>
    /// Twice the signed area of abc; positive when c lies to the left of a→b.
    /// </summary>
    private static double Orientacao(Point2 a, Point2 b, Point2 c)
        => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private static bool Circunscrito(Point2 a, Point2 b, Point2 c, Point2 p)
    {
        double ax = a.X - p.X, ay = a.Y - p.Y;
        double bx = b.X - p.X, by = b.Y - p.Y;
        double cx = c.X - p.X, cy = c.Y - p.Y;
        // In-circle determinant with p moved to the origin; its sign flips with the triangle's
        // orientation, which the lines below handle. The 1e-12 margin keeps points on the circle
        // outside.
        double det = (ax * ax + ay * ay) * (bx * cy - cx * by)
                   - (bx * bx + by * by) * (ax * cy - cx * ay)
                   + (cx * cx + cy * cy) * (ax * by - bx * ay);
        if (Orientacao(a, b, c) > 0) return det > 1e-12;
        return det < -1e-12;
    }

    /// <summary>
    /// Linear scan in which the first triangle that accepts p wins, so a point on a shared edge
    /// takes its height from whichever triangle comes first; null outside the triangulated area.
    /// </summary>
    public double? Cota(Point2 p)
    {
        foreach (var (a, b, c) in _triangulos)
        {
            double? z = Interpolar(_pontos[a], _pontos[b], _pontos[c], p);
            if (z.HasValue) return z;
        }
        return null;
    }

    private static double? Interpolar(PontoCotado a, PontoCotado b, PontoCotado c, Point2 p)
    {
        double den = (b.Posicao.Y - c.Posicao.Y) * (a.Posicao.X - c.Posicao.X)
                   + (c.Posicao.X - b.Posicao.X) * (a.Posicao.Y - c.Posicao.Y);
        // A degenerate triangle yields no height rather than dividing by nearly zero.
        if (Math.Abs(den) < 1e-18) return null;

        double l1 = ((b.Posicao.Y - c.Posicao.Y) * (p.X - c.Posicao.X)
                   + (c.Posicao.X - b.Posicao.X) * (p.Y - c.Posicao.Y)) / den;
        double l2 = ((c.Posicao.Y - a.Posicao.Y) * (p.X - c.Posicao.X)
                   + (a.Posicao.X - c.Posicao.X) * (p.Y - c.Posicao.Y)) / den;
        double l3 = 1 - l1 - l2;

        const double tol = 1e-9;
        // Barycentric weights down to -1e-9 are accepted so that points on an edge or vertex are
        // not lost to rounding.
        if (l1 < -tol || l2 < -tol || l3 < -tol) return null;

        // At the centroid each weight is 1/3, so the result is the mean of the three heights.
        return l1 * a.CotaM + l2 * b.CotaM + l3 * c.CotaM;
    }

    public double CotaMinima => _pontos.Count == 0 ? 0 : _pontos.Min(p => p.CotaM);
    public double CotaMaxima => _pontos.Count == 0 ? 0 : _pontos.Max(p => p.CotaM);

    /// <summary>
    /// A level can yield several entries, one for each chained polyline at that height.
    /// </summary>
    public List<(double COOTA_M, List<Point2> PONTOS)> Curvas(double equidistanciaM)
    {
        var curvas = new List<(double, List<Point2>)>();
        if (!Valida || equidistanciaM <= 1e-9) return curvas;

        // First multiple of the interval at or above the minimum; e.g. minimum 12.3 and interval 5
        // give levels 15, 20, … up to the maximum plus 1e-9.
        double ini = Math.Ceiling(CotaMinima / equidistanciaM) * equidistanciaM;
        for (double cota = ini; cota <= CotaMaxima + 1e-9; cota += equidistanciaM)
        {
            // Rounding to a multiple removes drift from repeated addition.
            double nivel = Math.Round(cota / equidistanciaM) * equidistanciaM;
            var segmentos = new List<(Point2 ManejaA, Point2 ManejaB)>();

            foreach (var (a, b, c) in _triangulos)
            {
                PontoCotado[] v = [_pontos[a], _pontos[b], _pontos[c]];
                var cruzamentos = new List<Point2>();
                for (int i = 0; i < 3; i++)
                {
                    var p = v[i];
                    var q = v[(i + 1) % 3];
                    double dp = p.CotaM - nivel;
                    double dq = q.CotaM - nivel;
                    const double eps = 1e-9;
                    // A vertex lying exactly on the level is treated as slightly above it, so each
                    // crossing edge has a strict sign change and a triangle gives at most two
                    // crossings.
                    if (Math.Abs(dp) < eps) dp = eps;
                    if (Math.Abs(dq) < eps) dq = eps;
                    if ((dp > 0) != (dq > 0))
                    {
                        // Fraction along p→q where the height equals the level; e.g. heights 10
                        // and 20 at level 15 give dp −5, dq 5 and r 0.5.
                        double r = dp / (dp - dq);
                        cruzamentos.Add(new Point2(
                            p.Posicao.X + (q.Posicao.X - p.Posicao.X) * r,
                            p.Posicao.Y + (q.Posicao.Y - p.Posicao.Y) * r));
                    }
                }
                if (cruzamentos.Count == 2 && cruzamentos[0].DistanceTo(cruzamentos[1]) > 1e-12)
                    segmentos.Add((cruzamentos[0], cruzamentos[1]));
            }

            foreach (var poly in Encadear(segmentos))
                curvas.Add((nivel, poly));
        }
        return curvas;
    }

    /// <summary>
    /// Greedily joins segments into polylines whose endpoints match within a tolerance, growing
    /// either end and reversing a segment when needed; a closed contour ends with its first point
    /// repeated.
    /// </summary>
    private static List<List<Point2>> Encadear(List<(Point2, Point2)> trechos)
    {
        var resultado = new List<List<Point2>>();
        if (trechos.Count == 0) return resultado;

        // Tolerance is 1e-9 of the largest absolute first-endpoint coordinate, with a floor of
        // 1e-9.
        double tol = Math.Max(trechos.Max(t => Math.Max(Math.Abs(t.Item1.X), Math.Abs(t.Item1.Y))) * 1e-9, 1e-9);

        var restantes = new List<(Point2, Point2)>(trechos);
        while (restantes.Count > 0)
        {
            var (p0, p1) = restantes[0];
            restantes.RemoveAt(0);
            var lista = new List<Point2> { p0, p1 };

            bool cresceu = true;
            while (cresceu)
            {
                cresceu = false;
                for (int i = 0; i < restantes.Count; i++)
                {
                    var (a, b) = restantes[i];
                    var fim = lista[^1];
                    var inicio = lista[0];
                    if (fim.DistanceTo(a) <= tol) lista.Add(b);
                    else if (fim.DistanceTo(b) <= tol) lista.Add(a);
                    else if (inicio.DistanceTo(b) <= tol) lista.Insert(0, a);
                    else if (inicio.DistanceTo(a) <= tol) lista.Insert(0, b);
                    else continue;
                    restantes.RemoveAt(i);
                    cresceu = true;
                    // After each join the scan starts over so the new ends are compared with every
                    // remaining segment.
                    break;
                }
            }
            resultado.Add(lista);
        }
        return resultado;
    }

    /// <summary>
    /// Samples the segment where it crosses triangle edges, plus both ends; height is linear within
    /// each triangle, so straight lines between the samples follow the surface.
    /// </summary>
    public List<(double DistanciaM, double CotaM)> Perfil(Point2 de, Point2 ate)
    {
        var pontos = new List<(double, double)>();
        double total = de.DistanceTo(ate);
        if (!Valida || total < 1e-9) return pontos;

        // The sorted set keeps samples in order along the line and merges equal parameters from
        // edges shared by two triangles.
        var parametros = new SortedSet<double> { 0, 1 };
        foreach (var (ia, ib, ic) in _triangulos)
        {
            (int, int)[] arestas = [(ia, ib), (ib, ic), (ic, ia)];
            foreach (var (i, j) in arestas)
            {
                double? t = CruzamentoComAresta(de, ate, _pontos[i].Posicao, _pontos[j].Posicao);
                if (t.HasValue && t.Value > 1e-9 && t.Value < 1 - 1e-9)
                    parametros.Add(t.Value);
            }
        }

        foreach (double t in parametros)
        {
            var p = new Point2(de.X + (ate.X - de.X) * t, de.Y + (ate.Y - de.Y) * t);
            // If the exact point finds no triangle, it is nudged by 1e-7 of the segment in each
            // direction; samples still without a height are left out, so the profile can have
            // gaps.
            double? z = Cota(p) ?? Cota(Deslocar(p, de, ate, 1e-7)) ?? Cota(Deslocar(p, de, ate, -1e-7));
            if (z.HasValue)
                pontos.Add((t * total, z.Value));
        }
        return pontos;
    }

    private static Point2 Deslocar(Point2 p, Point2 de, Point2 ate, double fracao)
        => new(p.X + (ate.X - de.X) * fracao, p.Y + (ate.Y - de.Y) * fracao);

    /// <summary>
    /// t is the position along p→p2 and u the position along q→q2; only u is checked here, and the
    /// caller bounds t. Parallel lines return null.
    /// </summary>
    private static double? CruzamentoComAresta(Point2 p, Point2 p2, Point2 q, Point2 q2)
    {
        double r1x = p2.X - p.X, r1y = p2.Y - p.Y;
        double r2x = q2.X - q.X, r2y = q2.Y - q.Y;
        double den = r1x * r2y - r1y * r2x;
        if (Math.Abs(den) < 1e-18) return null;
        double t = ((q.X - p.X) * r2y - (q.Y - p.Y) * r2x) / den;
        double u = ((q.X - p.X) * r1y - (q.Y - p.Y) * r1x) / den;
        const double tol = 1e-9;
        if (!(u >= -tol) || !(u <= 1 + tol)) return null;
        return t;
    }

    /// <summary>
    /// Midpoint-rule volumes: a grid over the platform's bounding box, where each cell centre
    /// inside the polygon adds its area times the height difference. Coordinates are in drawing
    /// units and metrosPorUnidade scales them to meters.
    /// </summary>
    public MovimentoDeTerra Movimento(IReadOnlyList<Point2> plataforma, double nivelM, double metrosPorUnidade, double passoM = 0.25)
    {
        double areaDoDado = 0;
        double corte = 0;
        double aterro = 0;
        double areaValida = 0;
        double areaSemDado = 0;

        if (!Valida || plataforma.Count < 3 || metrosPorUnidade < 1e-12)
            return new MovimentoDeTerra(corte, aterro, areaValida, areaSemDado);

        double x0 = plataforma.Min(p => p.X), x1 = plataforma.Max(p => p.X);
        double y0 = plataforma.Min(p => p.Y), y1 = plataforma.Max(p => p.Y);

        double passoDesenho = passoM / metrosPorUnidade;
        int nx = Math.Max(1, (int)Math.Ceiling((x1 - x0) / passoDesenho));
        int ny = Math.Max(1, (int)Math.Ceiling((y1 - y0) / passoDesenho));

        // Caps the grid at 400,000 cells by growing the step 1.5 times; e.g. 200 by 200 units at
        // 0.25 m per step gives 800×800 cells, then 534×534.
        while ((long)nx * ny > 400_000)
        {
            passoDesenho *= 1.5;
            nx = Math.Max(1, (int)Math.Ceiling((x1 - x0) / passoDesenho));
            ny = Math.Max(1, (int)Math.Ceiling((y1 - y0) / passoDesenho));
        }

        // The real cell size is shrunk slightly so that a whole number of cells exactly fills the
        // box.
        double dx = (x1 - x0) / nx;
        double dy = (y1 - y0) / ny;
        areaDoDado = dx * metrosPorUnidade * dy * metrosPorUnidade;

        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
            {
                var p = new Point2(x0 + (i + 0.5) * dx, y0 + (j + 0.5) * dy);
                if (!Geometry.GeometryUtils.PointInPolygon(p, plataforma)) continue;
                double? z = Cota(p);
                if (z is null)
                {
                    // Cells inside the platform but outside the triangulated area are counted here
                    // and add to neither volume.
                    areaSemDado += areaDoDado;
                    continue;
                }
                areaValida += areaDoDado;
                double diferenca = z.Value - nivelM;
                // Terrain above the platform level is cut, and terrain below it is fill.
                if (diferenca > 0)
                    corte += diferenca * areaDoDado;
                else
                    aterro += -diferenca * areaDoDado;
            }

        return new MovimentoDeTerra(corte, aterro, areaValida, areaSemDado);
    }
}
