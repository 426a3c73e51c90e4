/*
 * Builds a graph of a pipe network and searches it for shortest paths. The ends of each pipe path
 * and each given point become nodes, and nearby points within the tolerance share one node. Each
 * pipe is then cut at every node lying on its path, giving edges weighted by their length along
 * that path. MenorCaminho and Alcancar run Dijkstra over the adjacency lists built here.
 * PosicaoNoCaminho and Giro are geometric helpers that use no graph state.
 */
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Hidro;

/// <summary>
/// Grafo da rede. Cada ponta de tubo e cada ponto dado vira um nó, e cada
/// trecho de tubo entre dois nós vira uma aresta.
/// </summary>
internal sealed class GrafoDeTubos
{
    public readonly List<Point2> Nos = new();
    public readonly List<Aresta> Arestas = new();
    /// <summary>
    /// Adj[k] holds the indexes into Arestas of the edges touching node k, and it stays parallel to
    /// Nos because No appends to both together.
    /// </summary>
    public readonly List<List<int>> Adj = new();

    private readonly double _tol;

    private GrafoDeTubos(double tolerancia) => _tol = tolerancia;

    /// <summary>
    /// Does a linear scan and returns the first existing node within _tol of p. Only when none is
    /// close enough does it add a new node, so repeated points collapse into one index.
    /// </summary>
    public int No(Point2 p)
    {
        for (int k = 0; k < Nos.Count; k++)
            if (Nos[k].DistanceTo(p) <= _tol) return k;
        Nos.Add(p);
        Adj.Add(new List<int>());
        return Nos.Count - 1;
    }

    public static GrafoDeTubos Construir(IReadOnlyList<NetworkElement> tubos,
        IEnumerable<Point2> pontos, double tolerancia)
    {
        var g = new GrafoDeTubos(tolerancia);
        foreach (var t in tubos)
        {
            // All nodes must exist before the splitting loop below, because that loop checks every
            // node against every pipe.
            g.No(t.Caminho[0]);
            g.No(t.Caminho[^1]);
        }
        foreach (var p in pontos) g.No(p);

        // Cada tubo é quebrado nos nós que ficam sobre o seu caminho.
        foreach (var t in tubos)
        {
            var posicoes = new List<(double Pos, int No)>();
            for (int k = 0; k < g.Nos.Count; k++)
            {
                // The position is the distance along the path. For example, nodes found at 0, 2.5
                // and 6 give edges of length 2.5 and 3.5.
                if (PosicaoNoCaminho(t.Caminho, g.Nos[k], tolerancia) is { } pos)
                    posicoes.Add((pos, k));
            }
            posicoes.Sort((a, b) => a.Pos.CompareTo(b.Pos));

            for (int k = 1; k < posicoes.Count; k++)
            {
                if (posicoes[k].No == posicoes[k - 1].No) continue;
                var ar = new Aresta
                {
                    A = posicoes[k - 1].No,
                    B = posicoes[k].No,
                    Comprimento = posicoes[k].Pos - posicoes[k - 1].Pos,
                    Tubo = t,
                };
                // The new edge's index is Arestas.Count before the Add, so these two lines must
                // come before it.
                g.Adj[ar.A].Add(g.Arestas.Count);
                g.Adj[ar.B].Add(g.Arestas.Count);
                g.Arestas.Add(ar);
            }
        }
        return g;
    }

    /// <summary>
    /// If no is not one of the edge's ends, this returns A.
    /// </summary>
    public int OutroLado(int aresta, int no) =>
        Arestas[aresta].A == no ? Arestas[aresta].B : Arestas[aresta].A;

    /// <summary>
    /// Distância de uma ou várias fontes a todos os nós, a aresta anterior de
    /// cada um e a fonte de onde ele é alcançado.
    /// </summary>
    public (double[] Dist, int[] Aresta, int[] Fonte) MenorCaminho(
        IReadOnlyList<int> fontes)
    {
        var dist = Enumerable.Repeat(double.PositiveInfinity, Nos.Count).ToArray();
        var anterior = Enumerable.Repeat(-1, Nos.Count).ToArray();
        var fonte = Enumerable.Repeat(-1, Nos.Count).ToArray();
        var fila = new PriorityQueue<int, double>();
        foreach (var f in fontes)
        {
            dist[f] = 0;
            fonte[f] = f;
            fila.Enqueue(f, 0);
        }
        while (fila.TryDequeue(out var k, out var d))
        {
            // PriorityQueue has no decrease-key, so a node can be queued more than once. Outdated
            // entries with a larger distance are skipped here.
            if (d > dist[k]) continue;
            foreach (var ar in Adj[k])
            {
                var outro = OutroLado(ar, k);
                var nd = d + Arestas[ar].Comprimento;
                // The 1e-12 margin means a tie never replaces a path, so the path found first is
                // kept.
                if (nd < dist[outro] - 1e-12)
                {
                    dist[outro] = nd;
                    anterior[outro] = ar;
                    // Each node inherits the source of its predecessor, so Fonte labels every node
                    // with its nearest source. Unreached nodes keep -1.
                    fonte[outro] = fonte[k];
                    fila.Enqueue(outro, nd);
                }
            }
        }
        return (dist, anterior, fonte);
    }

    /// <summary>
    /// Menor caminho de um nó até cada destino, sem passar através dos nós de
    /// barreira. Devolve o comprimento e as arestas do percurso, do destino
    /// para a origem.
    /// </summary>
    public IEnumerable<(int No, double Comprimento, List<int> Arestas)> Alcancar(
        int de, IEnumerable<int> destinos, ISet<int> barreiras)
    {
        var dist = Enumerable.Repeat(double.PositiveInfinity, Nos.Count).ToArray();
        var anterior = Enumerable.Repeat(-1, Nos.Count).ToArray();
        var fila = new PriorityQueue<int, double>();
        dist[de] = 0;
        fila.Enqueue(de, 0);
        while (fila.TryDequeue(out var k, out var d))
        {
            if (d > dist[k]) continue;
            // A barrier node still gets a distance and can be a destination, but paths never
            // continue through it. The start node is exempt.
            if (k != de && barreiras.Contains(k)) continue;
            foreach (var ar in Adj[k])
            {
                var outro = OutroLado(ar, k);
                var nd = d + Arestas[ar].Comprimento;
                if (nd < dist[outro] - 1e-12)
                {
                    dist[outro] = nd;
                    anterior[outro] = ar;
                    fila.Enqueue(outro, nd);
                }
            }
        }
        // This is an iterator, so the search above only runs when the result is enumerated, and it
        // runs again on every enumeration.
        foreach (var destino in destinos.Distinct())
        {
            if (destino == de) continue;
            if (double.IsPositiveInfinity(dist[destino])) continue;
            var caminho = new List<int>();
            var atual = destino;
            // Walks back until it reaches de, whose predecessor is -1.
            while (anterior[atual] >= 0)
            {
                caminho.Add(anterior[atual]);
                atual = OutroLado(anterior[atual], atual);
            }
            yield return (destino, dist[destino], caminho);
        }
    }

    public static double? PosicaoNoCaminho(IReadOnlyList<Point2> caminho, Point2 p, double tol)
    {
        // Starting melhor at tol accepts only projections within tol of the path. If none is close
        // enough, the result is null.
        double acumulado = 0, melhor = tol;
        double? posicao = null;
        for (int k = 0; k < caminho.Count - 1; k++)
        {
            var a = caminho[k];
            var b = caminho[k + 1];
            var vx = b.X - a.X;
            var vy = b.Y - a.Y;
            var len2 = vx * vx + vy * vy;
            var len = Math.Sqrt(len2);
            // A zero-length segment projects to its start point.
            var t = len2 < 1e-24
                ? 0
                : Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2, 0, 1);
            var longe = p.DistanceTo(new Point2(a.X + t * vx, a.Y + t * vy));
            // With <=, a later segment at equal distance wins. For the path (0,0)-(4,0)-(4,3) and
            // p=(4,1), the second segment gives distance 0 at t=1/3, so the position is 4+1=5.
            if (longe <= melhor)
            {
                melhor = longe;
                posicao = acumulado + t * len;
            }
            acumulado += len;
        }
        return posicao;
    }

    // Ângulo, em graus, entre os trechos a-b e b-c.
    public static double Giro(Point2 a, Point2 b, Point2 c)
    {
        var ux = b.X - a.X; var uy = b.Y - a.Y;
        var wx = c.X - b.X; var wy = c.Y - b.Y;
        var lu = Math.Sqrt(ux * ux + uy * uy);
        var lw = Math.Sqrt(wx * wx + wy * wy);
        // A zero-length leg gives 0. Otherwise, going straight gives 0, a right angle gives 90 and
        // reversing gives 180.
        if (lu < 1e-12 || lw < 1e-12) return 0;
        var cos = Math.Clamp((ux * wx + uy * wy) / (lu * lw), -1, 1);
        return Math.Acos(cos) * 180.0 / Math.PI;
    }
}

/// <summary>
/// Construir fills only A, B, Comprimento and Tubo. The other fields keep their default values
/// here.
/// </summary>
internal sealed class Aresta
{
    public int A, B;
    public double Comprimento;
    public NetworkElement? Tubo;
    public double Uhc;
    public int DnMinimo;
    public bool Coletor;
}
