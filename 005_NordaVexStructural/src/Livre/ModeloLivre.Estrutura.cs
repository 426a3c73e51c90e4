using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre;

/// <summary>
/// Uma estrutura sem malha: qualquer arranjo de barras no espaço, com os nós e seus apoios, os
/// grupos de perfis, os casos de carga, as opções da análise e os planos de trabalho.
/// </summary>
public sealed record ModeloLivre
{
    /// <summary>Tolerância de geometria: nós mais perto que isto são o mesmo nó.</summary>
    public const double Tolerancia = 1e-4;

    public IReadOnlyList<NoLivre> Nos { get; init; } = Array.Empty<NoLivre>();
    public IReadOnlyList<BarraLivre> Barras { get; init; } = Array.Empty<BarraLivre>();

    /// <summary>
    /// Os grupos de perfis. Uma barra sem grupo próprio pertence ao grupo do seu papel.
    /// </summary>
    public IReadOnlyList<GrupoLivre> Grupos { get; init; } = Array.Empty<GrupoLivre>();

    public IReadOnlyList<CasoLivre> Casos { get; init; } = Array.Empty<CasoLivre>();
    public OpcoesLivres Opcoes { get; init; } = new();

    /// <summary>Os planos de trabalho, na ordem em que foram definidos.</summary>
    public IReadOnlyList<PlanoDeTrabalho> Planos { get; init; } = Array.Empty<PlanoDeTrabalho>();

    /// <summary>De onde este modelo veio.</summary>
    public string Origem { get; init; } = "";

    /// <summary>Os parâmetros lidos da origem, por nome.</summary>
    public IReadOnlyDictionary<string, double> ParametrosDaOrigem { get; init; } =
        new Dictionary<string, double>();

    public bool EhVazio => Barras.Count == 0;

    /// <summary>Comprimento de uma barra.</summary>
    public double Comprimento(BarraLivre b) => (Nos[b.B].Posicao - Nos[b.A].Posicao).Comprimento;

    /// <summary>Comprimento da barra de índice dado.</summary>
    public double Comprimento(int barra) => Comprimento(Barras[barra]);

    /// <summary>
    /// O nome do grupo de uma barra — nunca vazio: o grupo dela, ou, se não tem, o do seu papel.
    /// </summary>
    public static string GrupoEfetivo(BarraLivre b) =>
        b.Grupo.Length > 0 ? b.Grupo : NomeDoPapel(b.Papel);

    /// <summary>O grupo de uma barra (o padrão do papel se o grupo não está na lista).</summary>
    public GrupoLivre GrupoDa(BarraLivre b)
    {
        string nome = GrupoEfetivo(b);
        // An unlisted group name falls back to its role's default, carrying that name.
        return Grupos.FirstOrDefault(g =>
            string.Equals(g.Nome, nome, StringComparison.OrdinalIgnoreCase))
            ?? GrupoLivre.PadraoDo(b.Papel, nome);
    }

    /// <summary>
    /// Os grupos em uso, um por nome, na ordem da primeira barra de cada um.
    /// </summary>
    public IReadOnlyList<GrupoLivre> GruposEmUso()
    {
        var nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var emUso = new List<GrupoLivre>();
        foreach (BarraLivre b in Barras)
        {
            // GrupoDa runs only for the first bar of each name, compared without regard to case.
            if (nomes.Add(GrupoEfetivo(b)))
                emUso.Add(GrupoDa(b));
        }
        return emUso;
    }

    /// <summary>
    /// Com o grupo dado: troca o de mesmo nome, se já existe, e acrescenta-o ao fim da lista.
    /// </summary>
    public ModeloLivre ComGrupo(GrupoLivre g)
    {
        // The replaced group moves to the end of the list, so the list order changes.
        var gs = Grupos.Where(x => !string.Equals(x.Nome, g.Nome, StringComparison.OrdinalIgnoreCase)).ToList();
        gs.Add(g);
        return this with { Grupos = gs };
    }

    /// <summary>O nome do grupo do padrão de um papel.</summary>
    public static string NomeDoPapel(PapelLivre p) => p switch
    {
        PapelLivre.Pilar => "Pilares",
        PapelLivre.Viga => "Vigas",
        PapelLivre.Banzo => "Banzos",
        PapelLivre.Diagonal => "Diagonais",
        PapelLivre.Montante => "Montantes",
        PapelLivre.Terca => "Terças",
        PapelLivre.Caibro => "Caibros",
        PapelLivre.Ripa => "Ripas",
        PapelLivre.Travessa => "Travessas",
        PapelLivre.Tirante => "Tirantes",
        PapelLivre.Contraventamento => "Contraventamento",
        _ => "Barras",
    };

    /// <summary>
    /// Por que o modelo não pode ser analisado, ou <see langword="null"/> se pode.
    /// </summary>
    public string? Problema()
    {
        if (Barras.Count == 0) return "A estrutura não tem barra nenhuma.";

        for (int i = 0; i < Barras.Count; i++)
        {
            BarraLivre b = Barras[i];
            // The index checks come before Comprimento, which would otherwise index outside Nos.
            if (b.A < 0 || b.B < 0 || b.A >= Nos.Count || b.B >= Nos.Count)
                return $"A barra {i + 1} aponta para um nó que não existe.";
            if (Comprimento(b) < Tolerancia) return $"A barra {i + 1} tem comprimento nulo.";
            // Só pilar vertical pode ser de concreto.
            if (GrupoDa(b).DeConcreto && !PilarDeConcretoLivre.EhVertical(this, b))
                return $"A barra {i + 1} está no grupo de concreto “{GrupoEfetivo(b)}”, mas não é " +
                       "vertical: só pilar pode ser de concreto aqui. Mude o perfil dela para aço, " +
                       "ou tire-a do grupo.";
        }

        var usados = new HashSet<int>(Barras.SelectMany(b => new[] { b.A, b.B }));
        // Only supports on nodes reached by some bar count. Supports on loose nodes do not hold
        // the structure.
        int travados = Nos.Where((n, i) => usados.Contains(i)).Sum(n => n.Apoio.Travados);
        if (travados == 0)
            return "A estrutura não tem apoio nenhum — ela flutuaria. Escolha um nó e dê a ele " +
                   "um apoio.";
        // A body in space has six rigid-body motions, so at least six restraints are needed. This
        // counts restraints only and does not check how they are arranged.
        if (travados < 6)
            return "A estrutura tem menos de seis vínculos: no espaço ela ainda pode deslizar ou " +
                   "girar inteira. Engaste a base ou acrescente apoios.";
        if (Casos.Count == 0) return "A estrutura não tem caso de carga nenhum.";

        return null;
    }

    /// <summary>
    /// Une os nós coincidentes, somando os seus apoios, e divide cada barra nos nós que caem sobre
    /// ela. Devolve o modelo normalizado, com as cargas remapeadas, e o mapeamento de índices.
    /// </summary>
    public (ModeloLivre Normalizado, Mapa Mapa) Normalizado()
    {
        var nos = new List<NoLivre>();
        var mapaN = new int[Nos.Count];

        for (int i = 0; i < Nos.Count; i++)
        {
            NoLivre n = Nos[i];
            // Each node merges into the first kept node within the tolerance of it. This is not
            // transitive: a chain of nodes each closer than the tolerance to the next can still
            // end up as several nodes.
            int j = nos.FindIndex(m => (m.Posicao - n.Posicao).Comprimento < Tolerancia);
            if (j < 0) { nos.Add(n); mapaN[i] = nos.Count - 1; continue; }

            NoLivre m2 = nos[j];
            // The kept node's label wins, and the merged node's label is used only when the kept
            // one has none.
            nos[j] = m2 with { Apoio = Somar(m2.Apoio, n.Apoio), Rotulo = m2.Rotulo.Length > 0 ? m2.Rotulo : n.Rotulo };
            mapaN[i] = j;
        }

        var barras = new List<BarraLivre>();
        var mapaB = new List<IReadOnlyList<(int, double, double)>>();

        for (int bIdx = 0; bIdx < Barras.Count; bIdx++)
        {
            BarraLivre b = Barras[bIdx];
            int ai = mapaN[b.A], bi = mapaN[b.B];
            var segs = new List<(int, double, double)>();

            // A bar whose two ends merged into one node yields no pieces. Its map entry stays
            // empty, so its loads disappear.
            if (ai != bi)
            {
                Vetor3 p = nos[ai].Posicao;
                Vetor3 dirB = nos[bi].Posicao - p;
                double compB = dirB.Comprimento;

                // Os nós que caem no interior da barra, com a fração do comprimento em que caem.
                var meio = new List<(double F, int No)>();
                for (int k = 0; k < nos.Count; k++)
                {
                    if (k == ai || k == bi) continue;
                    Vetor3 ap = nos[k].Posicao - p;
                    // Fraction of the bar's length where node k projects onto it. For example,
                    // with A at (0,0,0), B at (4,0,0) and k at (1,0,0), f is 4/16 = 0.25.
                    double f = ap.Ponto(dirB) / (compB * compB);
                    // Nodes within the tolerance of either end, measured in length rather than
                    // fraction, are skipped so no piece shorter than the tolerance is created.
                    // Nodes projecting outside the bar are skipped too.
                    if (f * compB <= Tolerancia || (1 - f) * compB <= Tolerancia) continue;
                    // A node is kept only if its perpendicular distance from the bar's line is
                    // below the tolerance.
                    if ((ap - f * dirB).Comprimento < Tolerancia) meio.Add((f, k));
                }
                meio.Sort((x, y) => x.F.CompareTo(y.F));

                var ordem = new List<(int No, double F)> { (ai, 0) };
                ordem.AddRange(meio.Select(m => (m.No, m.F)));
                ordem.Add((bi, 1));

                for (int i = 0; i + 1 < ordem.Count; i++)
                {
                    int ia = ordem[i].No, ib = ordem[i + 1].No;
                    var novo = b with
                    {
                        A = ia,
                        B = ib,
                        LiberacoesNoInicio = i == 0 ? b.LiberacoesNoInicio : Liberacao.Nenhuma,
                        LiberacoesNoFim = i + 2 == ordem.Count ? b.LiberacoesNoFim : Liberacao.Nenhuma,
                    };

                    // Overlapping bars that produce the same node pair share one bar. The first
                    // bar to create it keeps its section, group and releases, and later bars only
                    // map onto it.
                    int existente = barras.FindIndex(x => x.Liga(ia, ib));
                    if (existente < 0) { barras.Add(novo); existente = barras.Count - 1; }
                    // A shared bar running the other way gets the piece's fractions swapped.
                    segs.Add(barras[existente].A == ia
                        ? (existente, ordem[i].F, ordem[i + 1].F)
                        : (existente, ordem[i + 1].F, ordem[i].F));
                }
            }

            mapaB.Add(segs);
        }

        var novoMapa = new Mapa(mapaN, mapaB);
        var casos = Casos.Select(c => c with
        {
            Cargas = c.Cargas.SelectMany(x => Remapear(x, novoMapa)).ToList(),
        }).ToList();

        // Node and bar indices change here. Anything holding old indices must go through the
        // returned map.
        return (this with { Nos = nos, Barras = barras, Casos = casos }, novoMapa);
    }

    private static Apoio3D Somar(Apoio3D a, Apoio3D b) => new(
        a.Ux || b.Ux, a.Uy || b.Uy, a.Uz || b.Uz,
        a.Rx || b.Rx, a.Ry || b.Ry, a.Rz || b.Rz);

    public sealed record Mapa(IReadOnlyList<int> Nos, IReadOnlyList<IReadOnlyList<(int Barra, double Ini, double Fim)>> Barras);

    /// <summary>
    /// As cargas na numeração nova. Uma barra dividida passa a ter vários pedaços, e cada carga
    /// nela é repartida nos pedaços que ela cobre.
    /// </summary>
    public static IEnumerable<CargaLivre> Remapear(CargaLivre carga, Mapa mapa)
    {
        switch (carga)
        {
            case CargaNoNo nn:
                // A node index outside the map drops the load instead of throwing.
                if (nn.No < 0 || nn.No >= mapa.Nos.Count || mapa.Nos[nn.No] < 0) yield break;
                yield return nn with { No = mapa.Nos[nn.No] };
                break;

            case CargaNaBarra nb:
                if (nb.Barra < 0 || nb.Barra >= mapa.Barras.Count) yield break;
                foreach (var (barra, t0, t1) in mapa.Barras[nb.Barra])
                {
                    // The distributed load is interpolated linearly at each piece's ends. For
                    // example, WInicio 2 and WFim 6 on a piece from 0.25 to 1 give 3 to 6.
                    Vetor3 wi = nb.WInicio + t0 * (nb.WFim - nb.WInicio);
                    Vetor3 wf = nb.WInicio + t1 * (nb.WFim - nb.WInicio);
                    yield return nb with { Barra = barra, WInicio = wi, WFim = wf };
                }
                break;

            case CargaPontual p:
                if (p.Barra < 0 || p.Barra >= mapa.Barras.Count) yield break;
                foreach (var (barra, t0, t1) in mapa.Barras[p.Barra])
                {
                    // The small slack lets a load sitting exactly on a split point match a piece.
                    if (p.Fracao < Math.Min(t0, t1) - 1e-12 || p.Fracao > Math.Max(t0, t1) + 1e-12) continue;
                    // A piece of zero span would divide by zero, so the load is placed at its
                    // start.
                    double t = Math.Abs(t1 - t0) < 1e-12 ? 0 : (p.Fracao - t0) / (t1 - t0);
                    yield return p with { Barra = barra, Fracao = Math.Clamp(t, 0, 1) };
                    // Only the first matching piece gets the load. A load on a split point goes to
                    // the earlier piece at fraction 1, so it is never counted twice.
                    break;
                }
                break;

            case PanoDeCarga pc:
                var nos = new List<int>();
                foreach (int n in pc.Nos)
                {
                    if (n < 0 || n >= mapa.Nos.Count || mapa.Nos[n] < 0) continue;
                    int s = mapa.Nos[n];
                    // Consecutive corners that merged into the same node collapse into one.
                    if (nos.Count == 0 || nos[^1] != s) nos.Add(s);
                }
                // A closing corner equal to the first is dropped. A panel with fewer than three
                // distinct corners is discarded.
                if (nos.Count > 1 && nos[0] == nos[^1]) nos.RemoveAt(nos.Count - 1);
                if (nos.Count >= 3) yield return pc with { Nos = nos };
                break;
        }
    }
}
