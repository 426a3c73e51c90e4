/*
 * Splits an area load on a flat panel into point loads on the bars that lie in the panel's plane.
 * Repartir takes the panel's node positions, finds the plane normal and a local u,v frame, and
 * projects the outline to 2D. It keeps each bar whose ends lie in the plane and inside or on the
 * outline, then samples a square grid of cell centres. Each interior sample adds unit weight to
 * strips along the nearest bar, or for a one-way panel to the bars met along the span. Failures
 * return an empty list with a message instead of throwing.
 */
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

/// <summary>
/// Reparte a carga de um pano pelas barras que estão no seu plano.
///
/// O pano é amostrado numa grelha. Cada ponto vai para a barra mais próxima ou, num
/// pano unidirecional, para as barras que encontra no sentido do vão. O que cada barra
/// recebe é dado em faixas ao longo do seu comprimento.
/// </summary>
public static class RepartirPano
{
    /// <summary>
    /// Grid resolution: the longer side of the bounding box gets 60 steps. For example, a 6 × 3
    /// outline gets a step of 0.1, which gives 60 × 30 samples.
    /// </summary>
    private const int Divisoes = 60;
    /// <summary>
    /// Each bar has this many strips, and each non-empty strip becomes one point load.
    /// </summary>
    private const int FaixasPorBarra = 10;

    public static (IReadOnlyList<CargaPontual> Cargas, string? AvisoOuErro) Repartir(ModeloLivre m, PanoDeCarga pano)
    {
        // Out-of-range node indices are dropped silently, so the three-node check counts valid
        // nodes only.
        var pts = pano.Nos.Where(i => i >= 0 && i < m.Nos.Count).Select(i => m.Nos[i].Posicao).ToList();
        if (pts.Count < 3)
            return (Array.Empty<CargaPontual>(), "O pano precisa de pelo menos três nós.");

        // Normal do plano e sistema local.
        var n = Vetor3.Zero;
        // Newell's method sums these edge terms into a normal whose length is twice the area. It
        // also works for non-convex outlines.
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var r = pts[(i + 1) % pts.Count];
            n += new Vetor3(
                (p.Y - r.Y) * (p.Z + r.Z),
                (p.Z - r.Z) * (p.X + r.X),
                (p.X - r.X) * (p.Y + r.Y));
        }
        if (n.Comprimento < 1e-12)
            return (Array.Empty<CargaPontual>(), "Os nós do pano estão em linha: não formam uma superfície.");
        n = n.Normalizado();

        var origem = pts[0];
        var u = Vetor3.Zero;
        // The first node whose offset from origem has a non-zero in-plane part gives u.
        for (int i = 1; i < pts.Count && u.Comprimento < 1e-9; i++)
        {
            var w = pts[i] - origem;
            u = (w - w.Ponto(n) * n);
        }
        u = u.Normalizado();
        // Since n and u are unit and orthogonal, v = n × u completes the frame, and Proj returns
        // distances measured in the plane.
        var v = n.Vetorial(u);

        (double, double) Proj(Vetor3 p) => ((p - origem).Ponto(u), (p - origem).Ponto(v));

        // The plane tolerance is 0.1% of the farthest node's distance from origem, with a floor of
        // 1e-3. Nodes up to 5 away give tol 0.005.
        var tol = Math.Max(1e-3, 1e-3 * pts.Max(p => (p - origem).Comprimento));
        foreach (var p in pts)
            if (Math.Abs((p - origem).Ponto(n)) > tol)
                return (Array.Empty<CargaPontual>(), "Os nós do pano não estão num plano só.");

        var poligono = pts.Select(p => Proj(p)).ToList();
        // The sign depends on node order, so only the magnitude is used.
        var area = Math.Abs(AreaComSinal(poligono));
        if (area < 1e-9)
            return (Array.Empty<CargaPontual>(), "O pano tem área nula.");

        // Barras que estão no plano do pano.
        var barras = new List<(int Id, (double, double) A, (double, double) B)>();
        for (int b = 0; b < m.Barras.Count; b++)
        {
            var pa = m.Nos[m.Barras[b].A].Posicao;
            var pb = m.Nos[m.Barras[b].B].Posicao;
            // A bar counts only if both ends are within tol of the plane and inside or on the
            // outline, and it has a non-zero projected length.
            if (Math.Abs((pa - origem).Ponto(n)) > tol || Math.Abs((pb - origem).Ponto(n)) > tol) continue;
            var a = Proj(pa);
            var bb = Proj(pb);
            if (!DentroOuNaBorda(poligono, a, tol) || !DentroOuNaBorda(poligono, bb, tol)) continue;
            if (Dist(a, bb) < 1e-9) continue;
            barras.Add((b, a, bb));
        }
        if (barras.Count == 0)
            return (Array.Empty<CargaPontual>(), "Nenhuma barra está no plano do pano: a carga não teria onde apoiar.");

        // ---- Montar a carga antes de repartir -------------------------------
        var q = pano.ValorKnM2;
        // Load per unit area as a vector. Gravidade points down and is scaled by |n.Z| with
        // PorProjecao, so a 60° slope carries half of q. Normal follows n, whose sign comes from
        // node order. Otherwise the direction of pano.Vetor is used, or straight down when that
        // vector is zero.
        var carga = pano.Direcao switch
        {
            DirecaoDoPano.Gravidade => new Vetor3(0, 0, -q * (pano.PorProjecao ? Math.Abs(n.Z) : 1)),
            DirecaoDoPano.Normal => q * n,
            _ => q * (pano.Vetor.Comprimento < 1e-12 ? new Vetor3(0, 0, -1) : pano.Vetor.Normalizado()),
        };

        // Vão do pano, projetado no plano e escrito no sistema local.
        var vaoLocal = (0.0, 0.0);
        if (pano.Unidirecional)
        {
            // The span is projected into the plane. If it is perpendicular to the plane, u is used
            // instead.
            var vao = pano.DirecaoDoVao - pano.DirecaoDoVao.Ponto(n) * n;
            if (vao.Comprimento < 1e-9) vao = u;
            vao = vao.Normalizado();
            vaoLocal = (vao.Ponto(u), vao.Ponto(v));
        }

        var minX = poligono.Min(p => p.Item1);
        var maxX = poligono.Max(p => p.Item1);
        var minY = poligono.Min(p => p.Item2);
        var maxY = poligono.Max(p => p.Item2);
        var passo = Math.Max(maxX - minX, maxY - minY) / Divisoes;

        // Peso de área acumulado por barra, em faixas ao longo dela.
        var pesos = new Dictionary<int, (double Peso, double XMom)[]>();
        var pesoTotal = 0.0;

        // Strip index is floor(t × 10), clamped so that t = 1 lands in the last strip, and t =
        // 0.35 lands in strip 3. XMom collects t·w so that XMom/Peso gives the strip's weighted
        // mean position.
        void Acumular(int k, double t, double w)
        {
            if (w <= 0) return;
            if (!pesos.TryGetValue(k, out var f)) pesos[k] = f = new (double, double)[FaixasPorBarra];
            var faixa = Math.Clamp((int)(t * FaixasPorBarra), 0, FaixasPorBarra - 1);
            f[faixa] = (f[faixa].Peso + w, f[faixa].XMom + t * w);
            pesoTotal += w;
        }

        // Samples are cell centres. Points outside the outline add nothing, so pesoTotal counts
        // interior cells only.
        for (double px = minX + passo / 2; px < maxX; px += passo)
        for (double py = minY + passo / 2; py < maxY; py += passo)
        {
            var p = (px, py);
            if (!Dentro(poligono, p)) continue;

            // Pano unidirecional: só conta o que cai numa barra no sentido do vão
            // (duas, se o ponto estiver entre duas barras nesse sentido).
            if (pano.Unidirecional)
            {
                // Among the bars crossed by the span line through p, kp is the nearest ahead (s ≥
                // 0) and kn the nearest behind.
                double mp = double.PositiveInfinity, mn = double.PositiveInfinity;
                int kp = -1, kn = -1;
                double tp = 0, tn = 0;
                foreach (var (Id, A, B) in barras)
                {
                    if (!Cruza(p, vaoLocal, A, B, out var s, out var t)) continue;
                    if (s >= 0 && s < mp) { mp = s; kp = Id; tp = t; }
                    if (s < 0 && -s < mn) { mn = -s; kn = Id; tn = t; }
                }
                if (kp >= 0 && kn >= 0)
                {
                    var tot = mp + mn;
                    // The nearer bar gets the larger share. With a bar 1 ahead and another 3
                    // behind, w = 3/4 goes to kp and 1/4 to kn. Zero distances on both sides split
                    // the weight equally.
                    var w = tot < 1e-12 ? 0.5 : mn / tot;
                    Acumular(kp, tp, w);
                    Acumular(kn, tn, 1 - w);
                    continue;
                }
                if (kp >= 0)
                {
                    Acumular(kp, tp, 1);
                    continue;
                }
                if (kn >= 0)
                {
                    Acumular(kn, tn, 1);
                    continue;
                }
            }

            // Used by two-way panels and by one-way samples whose span line meets no bar. On equal
            // distances the first bar in the list wins.
            int melhor = -1;
            double melhorDist = double.PositiveInfinity;
            double melhorT = 0;
            foreach (var (Id, A, B) in barras)
            {
                var (dist, t) = DistanciaAoSegmento(p, A, B);
                if (dist >= melhorDist) continue;
                melhorDist = dist;
                melhor = Id;
                melhorT = t;
            }
            Acumular(melhor, melhorT, 1);
        }

        // This happens when no cell centre falls inside the outline, as with a very thin sliver.
        if (pesoTotal <= 0)
            return (Array.Empty<CargaPontual>(), "O pano é pequeno demais para ser repartido.");

        var cargas = new List<CargaPontual>();
        // Loads are ordered by bar id, then strip. The position is the weighted mean t, and the
        // force is share × area × carga, so all forces sum to area × carga. A strip with 150 of
        // 3000 weight on 12 m² at 5 kN/m² gravity gets 3 kN downward.
        foreach (var (Id, faixas) in pesos.OrderBy(p => p.Key))
        foreach (var (peso, momentoX) in faixas)
        {
            if (peso <= 0) continue;
            var fracao = peso / pesoTotal;
            cargas.Add(new CargaPontual(
                Id,
                momentoX / peso,
                fracao * area * carga,
                ReferenciaDaCarga3D.GlobalNoComprimento));
        }
        return (cargas, null);
    }

    /// <summary>
    /// Área planar do pano (m²).
    /// </summary>
    public static double Area(ModeloLivre m, PanoDeCarga pano)
    {
        // Half the length of the summed cross products gives the area of a planar outline whatever
        // the origin. Unlike Repartir, this method does not check that the nodes are planar.
        var pts = pano.Nos.Where(i => i >= 0 && i < m.Nos.Count).Select(i => m.Nos[i].Posicao).ToList();
        if (pts.Count < 3) return 0;
        var s = Vetor3.Zero;
        for (int i = 0; i < pts.Count; i++) s += pts[i].Vetorial(pts[(i + 1) % pts.Count]);
        return s.Comprimento / 2;
    }

    // ---------------------------------------------------------------------

    private static double AreaComSinal(IReadOnlyList<(double, double)> p)
    {
        // Shoelace formula. The result is positive when the outline runs counter-clockwise in u,v.
        var soma = 0.0;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            soma += a.Item1 * b.Item2 - b.Item1 * a.Item2;
        }
        return soma / 2;
    }

    private static double Dist((double, double) a, (double, double) b) =>
        Math.Sqrt((a.Item1 - b.Item1) * (a.Item1 - b.Item1) + (a.Item2 - b.Item2) * (a.Item2 - b.Item2));

    private static bool Dentro(IReadOnlyList<(double, double)> poligono, (double, double) p)
    {
        var dentro = false;
        // Even-odd ray casting towards +x. The first test excludes horizontal edges, so the
        // division never sees a zero denominator. Points exactly on an edge may fall either way.
        for (int i = 0, j = poligono.Count - 1; i < poligono.Count; j = i++)
        {
            var a = poligono[i];
            var b = poligono[j];
            if ((a.Item2 > p.Item2) != (b.Item2 > p.Item2) &&
                p.Item1 < (b.Item1 - a.Item1) * (p.Item2 - a.Item2) / (b.Item2 - a.Item2) + a.Item1)
                dentro = !dentro;
        }
        return dentro;
    }

    private static bool DentroOuNaBorda(IReadOnlyList<(double, double)> poligono, (double, double) p, double tol)
    {
        if (Dentro(poligono, p)) return true;
        // A point within tol of any edge counts as inside, so bar ends on the outline are kept.
        for (int i = 0; i < poligono.Count; i++)
            if (DistanciaAoSegmento(p, poligono[i], poligono[(i + 1) % poligono.Count]).Dist <= tol)
                return true;
        return false;
    }

    private static (double Dist, double T) DistanciaAoSegmento((double, double) p, (double, double) a, (double, double) b)
    {
        var dx = b.Item1 - a.Item1;
        var dy = b.Item2 - a.Item2;
        var l2 = dx * dx + dy * dy;
        // A zero-length segment returns the distance to a, with t = 0.
        if (l2 < 1e-18) return (Dist(p, a), 0);
        // t is the projection parameter clamped to [0,1]. For a = (0,0), b = (2,0) and p = (3,1),
        // this gives t = 1 and distance 1.
        var t = Math.Clamp(((p.Item1 - a.Item1) * dx + (p.Item2 - a.Item2) * dy) / l2, 0, 1);
        return (Dist(p, (a.Item1 + t * dx, a.Item2 + t * dy)), t);
    }

    /// <summary>
    /// Cruza a reta que passa por <paramref name="p"/> na direção <paramref name="d"/> com o
    /// segmento <paramref name="a"/>–<paramref name="b"/>: <paramref name="s"/> é a posição na
    /// reta e <paramref name="t"/> a posição no segmento.
    /// </summary>
    private static bool Cruza((double, double) p, (double, double) d, (double, double) a, (double, double) b, out double s, out double t)
    {
        s = t = 0;
        var ex = b.Item1 - a.Item1;
        var ey = b.Item2 - a.Item2;
        // A zero determinant means the line and the segment are parallel, so there is no single
        // crossing.
        var det = d.Item1 * ey - d.Item2 * ex;
        if (Math.Abs(det) < 1e-12) return false;
        var wx = a.Item1 - p.Item1;
        var wy = a.Item2 - p.Item2;
        // Cramer's rule solves p + s·d = a + t·(b − a). With d a unit vector, s is the signed
        // distance along the span.
        s = (wx * ey - wy * ex) / det;
        t = (wx * d.Item2 - wy * d.Item1) / det;
        // The small margin lets a crossing exactly at a bar end count.
        return t >= -1e-9 && t <= 1 + 1e-9;
    }
}
