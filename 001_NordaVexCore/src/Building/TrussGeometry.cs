using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Uma tesoura treliçada: os nós, as barras entre eles, cada uma da sua espécie, e os
/// nós que sentam nos pilares. Sai uma só linha, de apoio a apoio; várias tesouras
/// justapostas, uma ao lado da outra, saem de <see cref="LadoALado"/>.
/// </summary>
public sealed record TrussGeometry
{
    /// <summary>
    /// Distância abaixo da qual dois nós são considerados o mesmo, em metros.
    /// A descoberta de nós no meio de uma barra parte do mesmo número.
    /// </summary>
    public const double Tolerancia = 0.001;

    public required IReadOnlyList<Point2> Nos { get; init; }

    /// <summary>Barras da tesoura, cada uma ligando o nó A ao nó B.</summary>
    public required IReadOnlyList<TrussBar> Barras { get; init; }

    /// <summary>Índices dos nós que sentam nos pilares.</summary>
    public required IReadOnlyList<int> Apoios { get; init; }

    /// <summary>Índices (em <see cref="Nos"/>) dos nós por onde a tesoura apoia as terças.</summary>
    public IReadOnlyList<int> Tercas { get; init; } = Array.Empty<int>();

    /// <summary>Vão da tesoura, em metros.</summary>
    public double VaoM { get; init; }

    public IReadOnlyDictionary<int, int> PainelDaDiagonal { get; init; } =
        new Dictionary<int, int>();

    public int PaineisAlinhados { get; init; }

    /// <summary>Avisos sobre a geometria, sem repetição.</summary>
    public IReadOnlyList<string> Avisos { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A truss with nodes but no bars counts as empty as well.
    /// </summary>
    public bool EhVazia => Barras.Count == 0 || Nos.Count == 0;
    public double MinX => Nos.Count == 0 ? 0 : Nos.Min(n => n.X);
    public double MaxX => Nos.Count == 0 ? 0 : Nos.Max(n => n.X);
    public double MinY => Nos.Count == 0 ? 0 : Nos.Min(n => n.Y);
    public double MaxY => Nos.Count == 0 ? 0 : Nos.Max(n => n.Y);
    public double ComprimentoTotal => Barras.Sum(Comprimento);

    /// <summary>Comprimento da barra (distância entre os seus dois nós).</summary>
    public double Comprimento(TrussBar b) => Nos[b.A].DistanceTo(Nos[b.B]);

    /// <summary>Os segmentos da tesoura, com a espécie de cada barra.</summary>
    public List<BarraDaTesoura> Segmentos() =>
        Barras.Select(b => new BarraDaTesoura(Nos[b.A], Nos[b.B], b.Especie)).ToList();

    /// <summary>
    /// Onde as terças apoiam, em metros. Vem dos <see cref="Tercas"/> válidos e
    /// <b>está ordenado da esquerda para a direita</b> (por x e, no empate, por y).
    /// </summary>
    public List<Point2> PontosDeTerca() =>
        Tercas.Where(i => i >= 0 && i < Nos.Count).Select(i => Nos[i]).OrderBy(p => p.X).ThenBy(p => p.Y).ToList();

    /// <summary>
    /// Os grupos de barras da tesoura, sem repetição (sem distinguir maiúsculas),
    /// na ordem de <see cref="GruposDaTesoura.Posicao"/> e, no empate, pelo nome.
    /// </summary>
    public IReadOnlyList<string> Grupos =>
        Barras.Select(b => b.GrupoEfetivo)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(GruposDaTesoura.Posicao)
            .ThenBy(g => g, StringComparer.Ordinal)
            .ToList();

    /// <summary>Quanto mede todo o grupo <paramref name="grupo"/>, em metros (para quantitativo).</summary>
    public double ComprimentoDoGrupo(string grupo) =>
        Barras.Where(b => string.Equals(b.GrupoEfetivo, grupo, StringComparison.OrdinalIgnoreCase))
            .Sum(Comprimento);

    /// <summary>Altura do apoio <paramref name="k"/>, em metros.</summary>
    public double AlturaDoApoio(int k) =>
        k >= 0 && k < Apoios.Count && Apoios[k] < Nos.Count ? Nos[Apoios[k]].Y : 0;

    /// <summary>
    /// A mesma forma, com o vão esticado: os nós dentro do vão são escalados em x,
    /// os que passam à direita do vão andam o tanto que o vão cresceu e os de x
    /// negativo ficam onde estão. Vão nulo ou igual ao atual devolve a própria tesoura.
    /// </summary>
    public TrussGeometry Esticar(double novoVaoM)
    {
        // A zero or negative span would make the scale factor divide by zero or flip the shape, so
        // those cases and an unchanged span return the same instance.
        if (VaoM < 1e-9 || novoVaoM < 1e-9 || Math.Abs(novoVaoM - VaoM) < 1e-9)
            return this;

        // Example: span 10 m stretched to 12 m gives a factor of 1.2; a node at x = 5 goes to 6,
        // and an eave tip at x = 10.5 goes to 12.5, keeping its 0.5 m overhang.
        var fator = novoVaoM / VaoM;
        return this with
        {
            Nos = Nos.Select(p =>
                p.X < 0 ? p :                                   // pontas negativas: ficam
                p.X > VaoM ? new Point2(p.X - VaoM + novoVaoM,  // pontas à direita: só o vão
                                        p.Y) :
                new Point2(p.X * fator, p.Y)                    // o resto: uma escala
            ).ToList(),
            VaoM = novoVaoM,
        };
    }

    /// <summary>
    /// Justapõe tesouras lado a lado no eixo X: cada uma começa onde a anterior
    /// acabou. Os nós, barras, apoios e terças são reunidos, os avisos entram sem
    /// repetição e o resultado é <see cref="Normalizada"/>.
    /// </summary>
    public static TrussGeometry LadoALado(IReadOnlyList<TrussGeometry> tesouras)
    {
        if (tesouras.Count == 0) return Vazia;
        // A single truss is returned as it is, without Normalizada.
        if (tesouras.Count == 1) return tesouras[0];

        var nos = new List<Point2>();
        var barras = new List<TrussBar>();
        var apoios = new List<int>();
        var tercas = new List<int>();
        var avisos = new List<string>();
        double x0 = 0;

        foreach (var t in tesouras)
        {
            var base0 = nos.Count;
            // Cada tesoura é deslocada para que o seu primeiro apoio caia em x0.
            var inicio = t.Apoios.Count > 0 ? t.Nos[t.Apoios[0]].X : 0;
            nos.AddRange(t.Nos.Select(p => new Point2(p.X - inicio + x0, p.Y)));
            // Bar indices are offset by the node count already gathered, so each truss's bars keep
            // pointing at its own nodes in the joined list.
            barras.AddRange(t.Barras.Select(b => b with { A = b.A + base0, B = b.B + base0 }));
            apoios.AddRange(t.Apoios.Select(i => i + base0));
            tercas.AddRange(t.Tercas.Select(i => i + base0));
            foreach (var a in t.Avisos) if (!avisos.Contains(a)) avisos.Add(a);
            // The next truss starts one span further on, not at this truss's last node, so
            // overhangs past the span overlap the neighbour and are merged by Normalizada.
            x0 += t.VaoM;
        }

        return new TrussGeometry
        {
            Nos = nos, Barras = barras, Apoios = apoios, Tercas = tercas, VaoM = x0, Avisos = avisos,
        }.Normalizada();
    }

    /// <summary>
    /// O espelho da tesoura: os nós passam para <c>VaoM - x</c> e os apoios são
    /// reordenados da esquerda para a direita.
    /// </summary>
    public TrussGeometry Espelhada()
    {
        var nos = Nos.Select(p => new Point2(VaoM - p.X, p.Y)).ToList();
        // Mirroring reverses left and right, so the supports are sorted again to keep the first
        // one on the left.
        var apoios = Apoios.OrderBy(i => nos[i].X).ToList();
        return this with { Nos = nos, Apoios = apoios };
    }

    /// <summary>
    /// Se a tesoura é simétrica: todo nó tem um espelho (em <c>VaoM - x</c>) entre os
    /// nós, a menos de <paramref name="tolerancia"/>, e toda barra tem uma barra espelhada
    /// da mesma espécie.
    /// </summary>
    public bool EhSimetrica(double tolerancia = Tolerancia)
    {
        if (EhVazia) return true;
        // mapa[k] holds the index of the first node found at the mirror of node k; a node on the
        // axis maps to itself.
        var mapa = new int[Nos.Count];
        for (int k = 0; k < Nos.Count; k++)
        {
            var espelho = new Point2(VaoM - Nos[k].X, Nos[k].Y);
            var j = -1;
            for (int i = 0; i < Nos.Count; i++)
                if (Nos[i].DistanceTo(espelho) <= tolerancia) { j = i; break; }
            if (j < 0) return false;
            mapa[k] = j;
        }
        foreach (var b in Barras)
        {
            var ea = mapa[b.A];
            var eb = mapa[b.B];
            // Liga is called with the mirrored ends, so a bar is matched to its mirror whatever
            // direction the mirrored bar is stored in.
            if (!Barras.Any(x => x.Liga(ea, eb) && x.Especie == b.Especie)) return false;
        }
        return true;
    }

    /// <summary>
    /// A mesma tesoura com os nós coincidentes reunidos num só, as barras repetidas
    /// descartadas, as barras que passam por cima de um nó partidas nesse nó e os nós
    /// que nenhuma barra usa retirados. Apoios e terças seguem os novos índices; os
    /// apoios saem ordenados da esquerda para a direita.
    /// </summary>
    public TrussGeometry Normalizada()
    {
        // os nós que estão, na prática, no mesmo lugar viram um só
        var finais = new List<Point2>();
        var mapa = new int[Nos.Count];
        for (int k = 0; k < Nos.Count; k++)
        {
            var j = -1;
            for (int i = 0; i < finais.Count; i++)
                if (finais[i].DistanceTo(Nos[k]) <= Tolerancia) { j = i; break; }
            // Nodes are matched against the first kept node within tolerance, not against a mean,
            // so a chain of nodes each 0.8 mm apart can merge into one, or split, depending on
            // order.
            if (j < 0) { finais.Add(Nos[k]); j = finais.Count - 1; }
            mapa[k] = j;
        }

        var barras = new List<TrussBar>();
        foreach (var b in Barras)
        {
            // Bars pointing at nodes that do not exist are dropped here rather than reported;
            // Problema reports them on a truss that has not been normalized.
            if (b.A < 0 || b.B < 0 || b.A >= mapa.Length || b.B >= mapa.Length) continue;
            var a = mapa[b.A];
            var c = mapa[b.B];
            // Bars whose two ends merged into one node, and bars repeating an existing pair, are
            // discarded; the first such bar wins, with its kind and group.
            if (a != c && !barras.Any(x => x.Liga(a, c))) barras.Add(b with { A = a, B = c });
        }

        // Uma barra que passa por cima de um nó é partida nesse nó; cada metade só
        // entra se ainda não houver barra ligando os mesmos dois nós.
        bool dividiu = true;
        // Each pass splits at most one bar and then restarts the scan, because the list changed
        // under the index; 64 passes caps the work, so a truss needing more splits keeps the rest
        // unsplit.
        for (int rodada = 0; dividiu && rodada++ < 64; )
        {
            dividiu = false;
            for (int i = 0; i < barras.Count && !dividiu; i++)
            {
                var b = barras[i];
                var p = finais[b.A];
                var q = finais[b.B];
                for (int k = 0; k < finais.Count; k++)
                {
                    if (k == b.A || k == b.B || !NoMeioDoSegmento(finais[k], p, q)) continue;
                    barras.RemoveAt(i);
                    // The first half keeps the hinge at the start and the second keeps the hinge
                    // at the end; the new inner node gets no hinge on either side, so the split
                    // does not add a joint that was not there.
                    Acrescentar(barras, b with { B = k, RotulaNoFim = false });
                    Acrescentar(barras, b with { A = k, RotulaNoInicio = false });
                    dividiu = true;
                    break;
                }
            }
        }

        // nó que nenhuma barra usa sai, e os índices são renumerados
        var usados = new HashSet<int>();
        foreach (var b in barras) { usados.Add(b.A); usados.Add(b.B); }
        var novoIndice = new Dictionary<int, int>();
        var nos2 = new List<Point2>();
        for (int k = 0; k < finais.Count; k++)
            if (usados.Contains(k)) { novoIndice[k] = nos2.Count; nos2.Add(finais[k]); }
        var barras2 = barras.Select(b => b with { A = novoIndice[b.A], B = novoIndice[b.B] }).ToList();
        // Supports and purlin nodes go through mapa first and then novoIndice; an index whose node
        // no bar uses is dropped, and merged duplicates appear only once.
        IReadOnlyList<int> Filtra(IReadOnlyList<int> lista) =>
            lista.Where(i => i >= 0 && i < mapa.Length && novoIndice.ContainsKey(mapa[i]))
                 .Select(i => novoIndice[mapa[i]]).Distinct().ToList();
        var apoios2 = Apoios.ToList();
        var tercas2 = Tercas.ToList();
        IReadOnlyList<int> OrdenaPorX(IReadOnlyList<int> lista) =>
            lista.OrderBy(i => nos2[i].X).ToList();
        // Only the supports are sorted by x; the purlin nodes keep their order, and PontosDeTerca
        // sorts them when they are read.
        return this with { Nos = nos2, Barras = barras2, Apoios = OrdenaPorX(Filtra(apoios2)), Tercas = Filtra(tercas2) };
    }

    static void Acrescentar(List<TrussBar> barras, TrussBar b)
    {
        // Skips degenerate halves and halves that would repeat an existing pair.
        if (b.A == b.B || barras.Any(x => x.Liga(b.A, b.B))) return;
        barras.Add(b);
    }

    /// <summary>
    /// O ponto está sobre o segmento, por dentro dele: não nas pontas, tudo dentro
    /// da <see cref="Tolerancia"/>.
    /// </summary>
    internal static bool NoMeioDoSegmento(Point2 ponto, Point2 p, Point2 q)
    {
        double dx = q.X - p.X, dy = q.Y - p.Y;
        double d2 = dx * dx + dy * dy;
        // A bar shorter than a micrometre has no direction to project onto, and dividing by d2
        // would blow up.
        if (d2 < 1e-12) return false;
        double t = ((ponto.X - p.X) * dx + (ponto.Y - p.Y) * dy) / d2;
        var comprimento = Math.Sqrt(d2);
        // The node must sit more than Tolerancia from both ends along the bar, in metres; for a 2
        // m bar, t = 0.0004 is 0.8 mm from p and counts as an end, not the middle.
        if (t * comprimento <= Tolerancia || (1 - t) * comprimento <= Tolerancia) return false;
        var sobre = new Point2(p.X + dx * t, p.Y + dy * t);
        return sobre.DistanceTo(ponto) <= Tolerancia;
    }

    /// <summary>Por que a geometria não dá uma tesoura de verdade (null se pode desenhar).</summary>
    public string? Problema()
    {
        if (Nos.Count < 2 || Barras.Count == 0) return "A tesoura não tem barras.";
        if (Apoios.Count < 2) return "A tesoura precisa de dois apoios (os nós que sentam nos pilares).";
        foreach (var a in Apoios)
            if (a < 0 || a >= Nos.Count) return "Um dos apoios aponta para um nó que não existe.";
        foreach (var b in Barras)
        {
            if (b.A < 0 || b.B < 0 || b.A >= Nos.Count || b.B >= Nos.Count)
                return "Há barra ligada a nó que não existe.";
            // The check uses the same Tolerancia that Normalizada uses to merge nodes, so a
            // normalized truss never fails it.
            if (Nos[b.A].DistanceTo(Nos[b.B]) < Tolerancia)
                return "Há barra de comprimento zero (os dois nós estão no mesmo ponto).";
        }
        // This takes the first and last supports as the leftmost and rightmost, which holds after
        // Normalizada or Espelhada sorts them.
        if (Nos[Apoios[^1]].X - Nos[Apoios[0]].X < 0.5)
            return "Os apoios estão a menos de 50 cm um do outro.";
        return null;
    }

    /// <summary>Uma tesoura sem nós, barras nem apoios.</summary>
    public static TrussGeometry Vazia { get; } = new TrussGeometry
    {
        Nos = Array.Empty<Point2>(), Barras = Array.Empty<TrussBar>(), Apoios = Array.Empty<int>(),
    };
}
