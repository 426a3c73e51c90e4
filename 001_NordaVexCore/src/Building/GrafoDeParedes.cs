using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Um trecho de parede ligando dois nós do grafo: o pedaço do eixo da parede `Parede`
/// entre dois cortes consecutivos (pontas, junções em T ou cruzamentos).
/// </summary>
public sealed record TrechoDeParede(int De, int Ate, Guid Parede);

/// <summary>
/// Nó do grafo: ponta, junção em T ou cruzamento de eixos, com as paredes que passam por ele.
/// </summary>
public sealed record NoDeParede(int Indice, Point2 Posicao, IReadOnlyList<Guid> Paredes);

/// <summary>
/// Face fechada do grafo: ciclo de trechos que delimita uma região (cômodos, varandas...).
/// `ParedesDoLado` guarda, para cada aresta do contorno, as paredes que a formam.
/// </summary>
public sealed class FaceDeParedes
{
    internal FaceDeParedes(List<Point2> contorno, List<Guid> paredes,
        List<IReadOnlyList<Guid>> paredesDoLado)
    {
        Contorno = contorno;
        Paredes = paredes;
        ParedesDoLado = paredesDoLado;
        Area = Math.Abs(GeometryUtils.PolygonArea(contorno));
    }

    /// Paredes da aresta i do contorno (de Contorno[i] a Contorno[i + 1]).
    public IReadOnlyList<IReadOnlyList<Guid>> ParedesDoLado { get; }
    public IReadOnlyList<Point2>     Contorno { get; }
    public IReadOnlyList<Guid>       Paredes  { get; }
    public double                    Area     { get; }

    /// A face cobre `ponto`?
    public bool Contem(Point2 ponto) => GeometryUtils.PointInPolygon(ponto, Contorno);
}

/// <summary>
/// Grafo pronto pra consumo dos sistemas que querem responder perguntas como: "parede X 
/// está conectada a quais?"; "essa região é um cômodo?"; "que paredes formam esse 
/// ambiente?".
/// <br></br><br></br>
/// Construído a partir das paredes por `Montar`.
/// </summary>
public sealed class GrafoDeParedes
{
    private readonly Dictionary<Guid, HashSet<Guid>> _vizinhas = new();

    private GrafoDeParedes(List<NoDeParede> nos, List<TrechoDeParede> trechos,
        List<FaceDeParedes> faces)
    {
        Nos = nos;
        Trechos = trechos;
        Faces = faces;

        // Two walls are neighbours exactly when they share a node; the relation is symmetric and
        // excludes the wall itself.
        foreach (var no in nos)
            foreach (var a in no.Paredes)
            {
                if (!_vizinhas.TryGetValue(a, out var conj))
                    _vizinhas[a] = conj = new HashSet<Guid>();
                foreach (var b in no.Paredes)
                    if (b != a) conj.Add(b);
            }
    }

    public IReadOnlyList<NoDeParede>         Nos      { get; }
    public IReadOnlyList<TrechoDeParede>     Trechos  { get; }
    public IReadOnlyList<FaceDeParedes>      Faces    { get; }

    /// Paredes que compartilham algum nó com a `parede` (vazio se ela não está em
    /// nenhum nó).
    public IReadOnlyCollection<Guid> VizinhasDe(Guid parede)
        => _vizinhas.TryGetValue(parede, out var conj) ? conj : Array.Empty<Guid>();

    /// Face que contém `ponto`: a última da lista que o contém (a de menor área, já que
    /// `Faces` vem em ordem decrescente de área). `null` se nenhuma o contém.
    public FaceDeParedes? FaceEm(Point2 ponto)
    {
        for (int i = Faces.Count - 1; i >= 0; i--)
            if (Faces[i].Contem(ponto)) return Faces[i];
        return null;
    }

    /// Faces cujo contorno usa a parede `parede`.
    public IEnumerable<FaceDeParedes> FacesDa(Guid parede)
        => Faces.Where(f => f.Paredes.Contains(parede));

    /// <summary>
    /// Constrói o grafo a partir das paredes. `metrosPorUnidade` é o fator que converte a
    /// espessura (em metros) pra unidade de desenho: as folgas de conexão são
    /// proporcionais à espessura de cada parede. Paredes de comprimento nulo são ignoradas.
    /// </summary>
    public static GrafoDeParedes Montar(IReadOnlyList<WallElement> paredes,
        double metrosPorUnidade)
    {
        // Floor avoids division by zero or by a negative factor when computing half-thicknesses.
        double fator = Math.Max(metrosPorUnidade, 1e-12);
        // Zero-length walls have no direction for projection and are skipped entirely.
        var todas = paredes.Where(p => p.Comprimento > 1e-9).ToList();
        var metade = todas.Select(p => p.Tipo.EspessuraM / fator).ToArray();
        int n = todas.Count;

        // 1) nós: pontos próximos (dentro da folga) se fundem num só nó, cuja posição é a
        // média dos pontos.
        var nos = new List<NoEmObra>();
        int NoPerto(Point2 p, double folga, Guid parede)
        {
            for (int k = 0; k < nos.Count; k++)
                if (nos[k].Posicao.DistanceTo(p) <= Math.Max(Math.Max(folga, nos[k].Folga), 1e-9))
                {
                    // The position is the running mean of all merged points, e.g. points (0,0) and
                    // (2,0) give a node at (1,0); it can drift as more points join.
                    nos[k].Soma = new Point2(nos[k].Soma.X + p.X, nos[k].Soma.Y + p.Y);
                    nos[k].Pontos++;
                    // A node's tolerance only grows, so later points match against the widest wall
                    // that reached it.
                    nos[k].Folga = Math.Max(nos[k].Folga, folga);
                    if (!nos[k].Paredes.Contains(parede)) nos[k].Paredes.Add(parede);
                    return k;
                }
            var novo = new NoEmObra { Soma = p, Pontos = 1, Folga = folga };
            novo.Paredes.Add(parede);
            nos.Add(novo);
            return nos.Count - 1;
        }

        void AdicionarParede(int no, Guid parede)
        {
            if (!nos[no].Paredes.Contains(parede)) nos[no].Paredes.Add(parede);
        }

        // posição de `p` ao longo do eixo da parede (0 no início)
        static double Projetar(WallElement parede, Point2 p)
        {
            var dir = parede.Direcao;
            return (p.X - parede.Inicio.X) * dir.X + (p.Y - parede.Inicio.Y) * dir.Y;
        }

        static Point2 NoEixo(WallElement parede, double t)
        {
            var dir = parede.Direcao;
            return new Point2(parede.Inicio.X + dir.X * t, parede.Inicio.Y + dir.Y * t);
        }

        // 2) nós de ponta: uma ponta que não encosta na ponta de outra parede e cai no
        // interior de outra parede (junção em T) divide essa outra parede ali.
        var trechos = new List<TrechoDeParede>();
        var divisoes = new List<(double T, int No)>[n];
        for (int i = 0; i < n; i++)
            divisoes[i] = new List<(double T, int No)>();

        for (int i = 0; i < n; i++)
            foreach (var ini in new[] { true, false })
            {
                var P = ini ? todas[i].Inicio : todas[i].Fim;
                var tPonta = ini ? 0d : todas[i].Comprimento;
                bool colado = false;
                for (int j = 0; j < n && !colado; j++)
                    if (j != i)
                    {
                        // Two ends count as touching within half the larger half-thickness value,
                        // so a thick wall tolerates a wider gap than a thin one.
                        var folga = Math.Max(metade[i], metade[j]) * 0.5;
                        colado = P.DistanceTo(todas[j].Inicio) <= folga
                              || P.DistanceTo(todas[j].Fim)    <= folga;
                    }
                if (!colado)
                {
                    // Buscar uma parede `j` em cujo interior esse ponto cai.
                    int alvo = -1;
                    double tAlvo = 0;
                    for (int j = 0; j < n; j++)
                    {
                        if (j == i) continue;
                        var tj = Projetar(todas[j], P);
                        // só no interior da parede, longe das pontas, e a até uma
                        // espessura do eixo
                        if (tj <= metade[j] || tj >= todas[j].Comprimento - metade[j]) continue;
                        if (GeometryUtils.DistanceToSegment(P, todas[j].Inicio,
                                todas[j].Fim) > metade[j]) continue;
                        alvo = j;
                        tAlvo = tj;
                        break;
                    }

                    if (alvo >= 0)
                    {
                        // o nó fica sobre o eixo da parede alvo, que também é dividida nele
                        var noEx = NoPerto(NoEixo(todas[alvo], tAlvo), metade[i] * 0.5, todas[i].Id);
                        AdicionarParede(noEx, todas[alvo].Id);
                        divisoes[i].Add((tPonta, noEx));
                        divisoes[alvo].Add((tAlvo, noEx));
                        continue;
                    }
                }
                divisoes[i].Add((tPonta, NoPerto(P, metade[i] * 0.5, todas[i].Id)));
            }

        // 3) cruzamentos de eixos: se a interseção das linhas cai no interior das duas
        // paredes (fora das folgas das pontas), as duas são divididas nesse nó.
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                var x = GeometryUtils.LineIntersection(todas[i].Inicio, todas[i].Direcao,
                    todas[j].Inicio, todas[j].Direcao);
                if (x == null) continue;
                var p = x.Value;
                double ti = Projetar(todas[i], p), tj = Projetar(todas[j], p);
                // Each axis uses the other wall's value as its end margin: a crossing closer to an
                // end than the other wall is thick is treated as an end contact, not a split.
                double fi = metade[j]; // a folga de cada eixo é a espessura da outra parede
                double fj = metade[i];
                if (ti <= fi || ti >= todas[i].Comprimento - fi
                    || tj <= fj || tj >= todas[j].Comprimento - fj)
                    continue;
                // NoPerto may merge this crossing with an existing node, so both walls are then
                // attached to that node.
                int no = NoPerto(p, Math.Max(metade[i], metade[j]) * 0.5, todas[i].Id);
                AdicionarParede(no, todas[j].Id);
                divisoes[i].Add((ti, no));
                divisoes[j].Add((tj, no));
            }

        // 4) dividir cada parede nos seus nós, na ordem ao longo do eixo (cortes seguidos
        // no mesmo nó não geram trecho).
        for (int i = 0; i < n; i++)
        {
            // Sorting by position along the axis makes consecutive cuts adjacent nodes; cuts
            // landing on the same node are skipped so no zero-length segment appears.
            var corte = divisoes[i].OrderBy(c => c.T).ToList();
            for (int k = 1; k < corte.Count; k++)
                if (corte[k].No != corte[k - 1].No)
                    trechos.Add(new TrechoDeParede(corte[k - 1].No, corte[k].No, todas[i].Id));
        }

        var finais = nos.Select((no, i) => new NoDeParede(i, no.Posicao,
            no.Paredes.ToList())).ToList();

        return new GrafoDeParedes(finais, trechos, AcharFaces(finais, trechos));
    }

    private sealed class NoEmObra
    {
        public Point2 Soma;
        public int Pontos;
        public double Folga;
        public readonly List<Guid> Paredes = new();

        /// <summary>
        /// Pontos is at least 1 from creation, so the division is always defined.
        /// </summary>
        public Point2 Posicao => new(Soma.X / Pontos, Soma.Y / Pontos);
    }

    /// <summary>
    /// Faces do grafo: aparando pontas penduradas (nós de grau 1, repetidamente) e depois
    /// percorrendo cada arco dirigido uma só vez. Só ciclos de área positiva viram face;
    /// o resultado vem em ordem decrescente de área.
    /// </summary>
    private static List<FaceDeParedes> AcharFaces(List<NoDeParede> nos,
        List<TrechoDeParede> trechos)
    {
        // Paredes de cada par de nós (mais de uma se paredes se sobrepõem).
        var noTrecho = new Dictionary<(int Menor, int Maior), List<Guid>>();
        foreach (var trecho in trechos)
        {
            // Key is the unordered node pair so segments in both directions share one entry;
            // overlapping walls add their ids to the same list.
            var chave = trecho.De < trecho.Ate ? (trecho.De, trecho.Ate) : (trecho.Ate, trecho.De);
            if (!noTrecho.TryGetValue(chave, out var lista))
                noTrecho[chave] = lista = new List<Guid>();
            if (!lista.Contains(trecho.Parede)) lista.Add(trecho.Parede);
        }

        var g = new Dictionary<int, HashSet<int>>();
        foreach (var chave in noTrecho.Keys)
        {
            var (a, b) = chave;
            if (!g.TryGetValue(a, out var conjA)) g[a] = conjA = new HashSet<int>();
            if (!g.TryGetValue(b, out var conjB)) g[b] = conjB = new HashSet<int>();
            conjA.Add(b);
            conjB.Add(a);
        }

        // Pruning dangling ends first keeps open wall stubs out of face walks; removing a leaf can
        // create a new leaf, which is queued again.
        var fila = new Queue<int>(g.Where(v => v.Value.Count == 1).Select(v => v.Key));
        while (fila.Count > 0)
        {
            var no = fila.Dequeue();
            // A node may be queued twice or have lost its last neighbour since being queued; only
            // nodes still of degree exactly one are pruned.
            if (!g.TryGetValue(no, out var conj) || conj.Count != 1) continue;
            int outro = conj.First();
            conj.Clear();
            g[outro].Remove(no);
            if (g[outro].Count == 1) fila.Enqueue(outro);
        }

        // Vizinhos de cada nó ordenados pelo ângulo ao redor dele.
        var adjacencia = new Dictionary<int, List<int>>();
        foreach (var (v, conjV) in g)
        {
            // Nodes emptied by pruning get no adjacency list, so walks never start or pass through
            // them.
            if (conjV.Count == 0) continue;
            var p = nos[v].Posicao;
            // Atan2 yields angles in (-π, π], giving counter-clockwise order around the node.
            adjacencia[v] = conjV.OrderBy(u => Math.Atan2(
                nos[u].Posicao.Y - p.Y, nos[u].Posicao.X - p.X)).ToList();
        }

        // Cada arco dirigido (u, v) é percorrido uma só vez: a partir de v segue-se ao
        // vizinho anterior a u na ordem angular, até voltar ao arco inicial.
        var faces = new List<FaceDeParedes>();
        var visitados = new HashSet<(int, int)>();
        foreach (var (inicio, depoisDe) in adjacencia)
            foreach (var depoisVia in depoisDe)
            {
                if (visitados.Contains((inicio, depoisVia))) continue;

                var ciclo = new List<int>();
                int u = inicio, v = depoisVia;
                bool fechou = false;
                // Guard bound: each directed arc is visited at most once overall, so a single walk
                // can never exceed twice the number of segments; the extra margin covers tiny
                // graphs.
                for (int prot = 0; prot <= trechos.Count * 2 + 2; prot++)
                {
                    // A repeated arc before returning to the starting arc means the walk cannot
                    // close, so the partial cycle is discarded below.
                    if (!visitados.Add((u, v))) break;
                    ciclo.Add(u);
                    var viz = adjacencia[v];
                    int idx = viz.IndexOf(u);
                    // The angular successor rule: arriving at v from u, the next vertex is the
                    // neighbour just before u in counter-clockwise order, so each walk turns as
                    // far right as possible and traces one face with the region on its left.
                    int proximo = viz[(idx - 1 + viz.Count) % viz.Count];
                    u = v;
                    v = proximo;
                    if (u == inicio && v == depoisVia) { fechou = true; break; }
                }

                if (!fechou || ciclo.Count < 3) continue;

                var contorno = ciclo.Select(v => nos[v].Posicao).ToList();
                // Bounded faces come out with positive signed area; the outer boundary of each
                // connected piece is walked clockwise and is dropped here, as are degenerate
                // zero-area cycles.
                if (GeometryUtils.SignedPolygonArea(contorno) <= 1e-9) continue;

                var paredes = new List<Guid>();
                var paredesDoLado = new List<IReadOnlyList<Guid>>();
                for (int i = 0; i < ciclo.Count; i++)
                {
                    // Edge i runs from ciclo[i] to the next vertex, wrapping to the first at the
                    // end, which keeps ParedesDoLado aligned with Contorno edges.
                    var chave = ciclo[i] < ciclo[(i + 1) % ciclo.Count]
                        ? (ciclo[i], ciclo[(i + 1) % ciclo.Count])
                        : (ciclo[(i + 1) % ciclo.Count], ciclo[i]);
                    var lado = noTrecho[chave];
                    paredesDoLado.Add(lado.ToList());
                    foreach (var parede in lado)
                        if (!paredes.Contains(parede)) paredes.Add(parede);
                }
                faces.Add(new FaceDeParedes(contorno, paredes, paredesDoLado));
            }

        // Descending area lets FaceEm scan from the end and return the smallest containing face
        // first.
        return faces.OrderByDescending(f => f.Area).ToList();
    }
}
