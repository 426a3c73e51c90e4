using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Traça o <em>contorno das linhas em volta</em> de um ponto, devolvendo o
/// polígono fechado de um compartimento.
/// </summary>
/// <remarks>
/// <para><b>Funcionamento.</b> Recolhem-se os trechos das entidades visíveis no
/// alcance (linha, vértices de polylinha, arco e círculo tesselados); partem-se
/// os que se cruzam; constrói-se um grafo cujos nós são os extremos dos trechos
/// e que liga os extremos de cada um (dois trechos que se tocam no mesmo ponto
/// partilham o nó). Lança-se um raio de <c>pontoInterno</c> para +X até ao
/// trecho mais próximo e, em cada nó, segue-se pelo vizinho com o menor ângulo
/// medido a partir da aresta de entrada. Assim anda-se ao longo do contorno do
/// compartimento e volta-se ao nó inicial. Se o ponto não estiver num
/// compartimento fechado o percurso pode estourar o limite de passos ou parar
/// num nó sem saída e devolve <c>null</c>.</para>
/// </remarks>
public static class BoundaryTracer
{
    /// <summary>
    /// Tolerance scales with the search range. For example, a range of 5000 gives tol 0.005, and
    /// nodes merge when they are within 0.05 (10·tol).
    /// </summary>
    private const double ToleranciaRelativa = 1e-6;

    /// <summary>
    /// Traça o contorno do compartimento em que <paramref name="pontoInterno"/>
    /// está, considerando apenas os trechos das entidades que passam a menos de
    /// <c>2·alcance</c> do ponto.
    /// </summary>
    /// <returns>
    /// O polígono SEM o ponto repetido no fim; <c>null</c> se o ponto não
    /// estiver num compartimento.
    /// </returns>
    public static List<Point2>? Trace(Point2 pontoInterno,
                                      IEnumerable<Entity> candidatas,
                                      double alcance)
    {
        var trechos = RecolherTrechos(candidatas, pontoInterno, alcance);
        // Fewer than three segments cannot enclose any area.
        if (trechos.Count < 3)
            return null;

        // Tolerância relativa ao alcance, com `1e-9` como piso absoluto.
        double tol = Math.Max(alcance * ToleranciaRelativa, 1e-9);
        // Splitting must happen before the graph is built. Otherwise a crossing in mid-segment is
        // not a node, and the walk cannot turn there.
        var partidos = PartirNosCruzamentos(trechos, tol);

        // Endpoints within 10·tol of each other become one node, so segments that nearly touch
        // still connect.
        var malha = new Malha(tol);
        foreach (var (a, b) in partidos)
            malha.Ligar(a, b);

        // If the +X ray meets no segment, nothing lies to the right of the point, so it cannot be
        // enclosed.
        if (!AchouPrimeiroTrecho(partidos, pontoInterno, out var de, out var para))
            return null;

        // Só a orientação do primeiro trecho que deixa o ponto à esquerda
        // do trecho atingido pelo raio (o percurso vira sempre à esquerda).
        var orientacoes = de.Y < para.Y
            ? new[] { (de, para) }
            : new[] { (para, de) };
        // The polygon is accepted only if it contains the point.
        foreach (var (partida, segundo) in orientacoes)
        {
            var poligono = Caminhar(malha, partida, segundo);
            if (poligono is not null && poligono.Count >= 3
                && GeometryUtils.PointInPolygon(pontoInterno, poligono))
            {
                return poligono;
            }
        }
        return null;
    }

    // --- recolha dos trechos ---------------------------------------------

    /// <summary>
    /// Tesselagem de um arco: passo máximo de 10° (9 trechos por quadrante).
    /// </summary>
    private const double AngulaMaxTesselagem = Math.PI / 18.0;   // 10°

    private static List<(Point2 A, Point2 B)> RecolherTrechos(
        IEnumerable<Entity> candidatas, Point2 centro, double alcance)
    {
        var trechos = new List<(Point2, Point2)>();
        foreach (var entidade in candidatas)
        {
            if (!entidade.Layer.IsVisible)
                continue;                      // camada desligada não conta
            switch (entidade)
            {
                case LineEntity ln:
                    Acrescentar(trechos, ln.Start, ln.End);
                    break;
                case PolylineEntity pl when pl.Vertices.Count >= 2:
                    // A closed polyline has one extra segment, from the last vertex back to the
                    // first through the modulo. An open one stops at Count-1.
                    int n = pl.IsClosed ? pl.Vertices.Count : pl.Vertices.Count - 1;
                    for (int i = 0; i < n; i++)
                        Acrescentar(trechos, pl.Vertices[i].Point, pl.Vertices[(i + 1) % pl.Vertices.Count].Point);
                    break;
                case CircleEntity c:
                    // A full circle sweeps 2π, giving 36 segments of 10°.
                    TesselarArco(trechos, c.Center, c.Radius, 0, 2 * Math.PI);
                    break;
                case ArcEntity a:
                    TesselarArco(trechos, a.Center, a.Radius, a.StartAngle,
                        GeometryUtils.NormalizeAngle(a.EndAngle - a.StartAngle));
                    break;
            }
            // The cap is checked only after a whole entity is added, so the list can pass 4000 by
            // up to one entity's segments (180 for an arc).
            if (trechos.Count > 4_000)       // desenho maluco: não varrer mais
                break;
        }
        // Recorta os trechos ao alcance, ligeiramente mais largo para que as
        // arestas que apontam ao ponto NÃO sejam cortadas a meio.
        double limite = alcance * 2;
        // Filtering happens after collecting, so entities count toward the 4000 cap even when all
        // their segments are later discarded.
        return [.. trechos.Where(t => GeometryUtils.DistanceToSegment(centro, t.Item1, t.Item2) <= limite)];
    }

    private static void Acrescentar(List<(Point2, Point2)> trechos, Point2 a, Point2 b)
    {
        // Zero-length segments are dropped. They would create nodes with no direction.
        if (a.DistanceTo(b) > 1e-12)
            trechos.Add((a, b));
    }

    /// <summary>
    /// Arco tesselado com mais trechos em arcos maiores: passo máximo de
    /// <see cref="AngulaMaxTesselagem"/> (10°, 18 trechos para 180°), com um
    /// mínimo de 3 e um tecto de 180 trechos por arco.
    /// </summary>
    private static void TesselarArco(List<(Point2, Point2)> trechos, Point2 centro,
                                     double raio, double inicio, double varredura)
    {
        // Examples: a 90° sweep gives ceil(9) = 9 steps, 15° gives 2 and is raised to 3, and 360°
        // gives 36.
        int passos = Math.Clamp((int)Math.Ceiling(Math.Abs(varredura) / AngulaMaxTesselagem), 3, 180);
        var anterior = GeometryUtils.PointOnCircle(centro, raio, inicio);
        for (int i = 1; i <= passos; i++)
        {
            // Each angle is computed from i/passos instead of being accumulated, so the last point
            // lands exactly at inicio+varredura with no drift.
            var actual = GeometryUtils.PointOnCircle(centro, raio, inicio + varredura * i / passos);
            Acrescentar(trechos, anterior, actual);
            anterior = actual;
        }
    }

    /// <summary>
    /// Substitui cada trecho pelo conjunto dos seus sub-trechos partidos nos
    /// pontos onde os outros o cruzam — sem isto dois compartimentos
    /// contíguos partilham um trecho e o contorno entra por ali ao fim de um
    /// só passo.
    /// </summary>
    private static List<(Point2, Point2)> PartirNosCruzamentos(
        List<(Point2, Point2)> trechos, double tolerancia)
    {
        var resultado = new List<(Point2, Point2)>(trechos.Count * 2);
        for (int i = 0; i < trechos.Count; i++)
        {
            var (a, b) = trechos[i];
            // Keeping 0 and 1 means the original endpoints always bound the first and last pieces.
            var cortes = new List<double> { 0, 1 };
            for (int j = 0; j < trechos.Count; j++)
            {
                if (i == j)
                    continue;
                var ponto = GeometryUtils.SegmentIntersection(a, b, trechos[j].Item1, trechos[j].Item2);
                if (ponto is null)
                    continue;
                double t = Parametro(a, b, ponto.Value);
                // Cuts at or next to an endpoint are ignored, because they would only add
                // zero-length pieces.
                if (t > 1e-9 && t < 1 - 1e-9)
                    cortes.Add(t);
            }
            cortes.Sort();
            for (int k = 0; k < cortes.Count - 1; k++)
            {
                var p = Interpolar(a, b, cortes[k]);
                var q = Interpolar(a, b, cortes[k + 1]);
                // Pieces shorter than the tolerance are dropped. Their ends already merge into one
                // node in the graph.
                if (p.DistanceTo(q) > tolerancia)
                    resultado.Add((p, q));
            }
        }
        return resultado;
    }

    private static double Parametro(Point2 a, Point2 b, Point2 p)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double d2 = dx * dx + dy * dy;
        // A degenerate segment returns parameter 0 instead of dividing by zero.
        return d2 < 1e-18 ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / d2;
    }

    private static Point2 Interpolar(Point2 a, Point2 b, double t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>
    /// Raio para +X a partir do ponto: devolve o trecho atravessado mais
    /// próximo, de <paramref name="de"/> para <paramref name="para"/> na
    /// ordem em que foi recolhido.
    /// </summary>
    private static bool AchouPrimeiroTrecho(
        List<(Point2, Point2)> trechos, Point2 ponto, out Point2 de, out Point2 para)
    {
        de = para = Point2.Origin;
        double melhor = double.MaxValue;
        bool achou = false;
        foreach (var (a, b) in trechos)
        {
            // This test is half-open. A vertex exactly at ponto.Y belongs to only one side, so a
            // shared vertex is not counted twice. Horizontal segments always fail it, which keeps
            // the division below away from zero.
            if ((a.Y > ponto.Y) == (b.Y > ponto.Y))
                continue;                    // o raio não corta este trecho
            double t = (ponto.Y - a.Y) / (b.Y - a.Y);
            double x = a.X + (b.X - a.X) * t;
            // Hits exactly at the point's X count as behind it.
            if (x <= ponto.X)
                continue;                    // intersecção para trás
            double distancia = x - ponto.X;
            if (distancia < melhor)
            {
                melhor = distancia;
                de = a;
                para = b;
                achou = true;
            }
        }
        return achou;
    }

    // --- percurso ----------------------------------------------------------

    /// <summary>
    /// A partir do nó <paramref name="inicio"/>, atravessa para <paramref name="segundo"/>
    /// e segue de nó em nó pela saída escolhida em <see cref="Malha.ProximaSaida"/>.
    /// O percurso pára quando volta ao nó inicial; se o polígono contém o
    /// ponto verifica-se depois com o <see cref="GeometryUtils.PointInPolygon"/>.
    /// </summary>
    private static List<Point2>? Caminhar(Malha malha, Point2 inicio, Point2 segundo)
    {
        var poligono = new List<Point2> { inicio };
        var anterior = inicio;
        var actual = segundo;
        // The bound comes from the number of links. For example, 100 links allow 216 steps before
        // giving up.
        int limiteDePassos = malha.TotalDeLigacoes * 2 + 16;
        for (int passo = 0; passo < limiteDePassos; passo++)
        {
            // The start node is never added again, because the loop returns before reaching it.
            // This is why the polygon has no repeated closing point.
            poligono.Add(actual);
            var proximo = malha.ProximaSaida(actual, anterior);
            if (proximo is null)
                return null;
            if (malha.MesmoNo(proximo.Value, inicio) && malha.MesmoNo(actual, segundo) && passo > 0)
                return poligono;             // fechou o compartimento
            // Any return to the start node closes the polygon, whatever edge it arrives by.
            if (malha.MesmoNo(proximo.Value, inicio))
                return poligono;             // regressou ao início por outro lado
            anterior = actual;
            actual = proximo.Value;
        }
        // Mais passos que o limite: devolve-se a falha.
        return null;
    }

    private sealed class Malha
    {
        private readonly double _tolerancia;
        private readonly List<Point2> _nos = [];
        private readonly List<List<int>> _vizinhos = [];

        public Malha(double tolerancia) { _tolerancia = tolerancia; }

        public int TotalDeLigacoes { get; private set; }

        public void Ligar(Point2 a, Point2 b)
        {
            // The two ends collapse to one node when they lie within the merge distance, and then
            // no link is made.
            int i = Indice(a), j = Indice(b);
            if (i == j)
                return;
            if (!_vizinhos[i].Contains(j)) _vizinhos[i].Add(j);
            if (!_vizinhos[j].Contains(i)) _vizinhos[j].Add(i);
            // The counter also increases for links that already existed, so it can exceed the true
            // number of edges.
            TotalDeLigacoes++;
        }

        public bool MesmoNo(Point2 a, Point2 b) => a.DistanceTo(b) <= _tolerancia * 10;

        /// <summary>
        /// O vizinho de <paramref name="atual"/> com o menor ângulo, de 0 a
        /// 360°, entre a aresta de entrada (vinda de <paramref name="anterior"/>)
        /// e a de saída. Assim anda-se sempre pelo bordo do compartimento.
        /// <para><b>Dead-ends</b> (vértices de grau 1, ex. o final de uma
        /// parede em aberto na planta): quando o único vizinho é o nó de
        /// onde se chegou, devolve-se esse mesmo nó — volta-se pela mesma
        /// aresta.</para>
        /// </summary>
        public Point2? ProximaSaida(Point2 atual, Point2 anterior)
        {
            int i = Procurar(atual);
            if (i < 0 || _vizinhos[i].Count == 0)
                return null;
            // All angles are measured around the current node, starting from the direction back
            // toward the previous node.
            double de = Math.Atan2(anterior.Y - _nos[i].Y, anterior.X - _nos[i].X);
            int melhor = -1;
            double melhorAngulo = double.MaxValue;
            foreach (var k in _vizinhos[i])
            {
                var candidato = _nos[k];
                // Going back along the incoming edge is allowed only when it is the sole neighbour
                // (a dead end).
                if (MesmoNo(candidato, anterior) && _vizinhos[i].Count > 1)
                    continue;                // entrar-se-ia pela mesma aresta
                double para = Math.Atan2(candidato.Y - _nos[i].Y, candidato.X - _nos[i].X);
                double diferenca = GeometryUtils.NormalizeAngle(de - para);
                // A candidate collinear with the incoming edge gets 2π, so it ranks last instead
                // of first.
                if (diferenca <= 1e-12)
                    diferenca += 2 * Math.PI;
                if (diferenca < melhorAngulo)
                {
                    melhorAngulo = diferenca;
                    melhor = k;
                }
            }
            return melhor < 0 ? null : _nos[melhor];
        }

        private int Indice(Point2 p)
        {
            int existente = Procurar(p);
            if (existente >= 0)
                return existente;
            _nos.Add(p);
            _vizinhos.Add([]);
            return _nos.Count - 1;
        }

        /// <summary>
        /// This is a linear scan, so building the graph costs O(n²) in the number of nodes.
        /// </summary>
        private int Procurar(Point2 p)
        {
            for (int i = 0; i < _nos.Count; i++)
                if (_nos[i].DistanceTo(p) <= _tolerancia * 10)
                    return i;
            return -1;
        }
    }
}
