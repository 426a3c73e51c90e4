using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// O Trim: corta a parte do objeto sob o cursor até o próximo cruzamento, nos
/// dois sentidos do ponto clicado — a metade entre dois cruzamentos some e
/// vira, no lugar, um objeto (ou dois) com o mesmo tipo, layer e cor. Suportado
/// para linha, arco, círculo e polilinha simples — o mesmo recorte de <see cref="IntersectionFinder"/>.
/// Os pedaços resultantes são devolvidos, não inseridos: quem chama remove o
/// objeto original e adiciona os pedaços como UM comando só, para que um Ctrl+Z
/// desfaça o corte inteiro. Um corte cujo pedaço ficaria degenerado (cruzamento
/// numa ponta, por exemplo) é tratado como corte nenhum: não há onde cortar.
/// </summary>
public static class TrimBuilder
{
    /// <summary>
    /// Returns the pieces that replace the target, an empty list when the clicked span runs end to
    /// end, or null with a reason when nothing can be cut. The caller removes the original and adds
    /// the pieces as one command.
    /// </summary>
    public static List<Entity>? Trim(Entity alvo, Point2 clique,
        IEnumerable<Entity> cortantes, out string? motivo)
    {
        motivo = null;
        var cruzamentos = ColetarCruzamentos(alvo, cortantes);
        if (cruzamentos.Count == 0)
        {
            motivo = "nada cruza esse objeto aqui — não há onde cortar";
            return null;
        }

        List<Entity>? pedacos = alvo switch
        {
            LineEntity linha => TrimLinha(linha, clique, cruzamentos),
            ArcEntity arco => TrimArco(arco, clique, cruzamentos),
            CircleEntity circulo => TrimCirculo(circulo, clique, cruzamentos),
            PolylineEntity polilinha => TrimPolilinha(polilinha, clique, cruzamentos, out motivo),
            _ => null,
        };

        // Unsupported types and cuts that land only on endpoints also come back as null, so they
        // share the "nothing crosses" reason unless the polyline path already set a more specific
        // one.
        if (pedacos == null && motivo == null)
            motivo = "nada cruza esse objeto aqui — não há onde cortar";
        return pedacos;
    }

    public static bool Suporta(Entity e) => e is LineEntity or ArcEntity or CircleEntity or PolylineEntity;

    private static List<Point2> ColetarCruzamentos(Entity alvo, IEnumerable<Entity> cortantes)
    {
        var pontos = new List<Point2>();
        foreach (var outra in cortantes)
        {
            // The target is skipped by reference so it is never cut by itself when the caller
            // passes the whole drawing as cutters.
            if (ReferenceEquals(outra, alvo)) continue;
            pontos.AddRange(IntersectionFinder.Between(alvo, outra, false));
        }
        return pontos;
    }

    private static List<Entity>? TrimLinha(LineEntity linha, Point2 clique, List<Point2> cruzamentos)
    {
        if (linha.Start.DistanceTo(linha.End) < 1e-12) return null;
        var cortes = new List<double>();
        foreach (var p in cruzamentos)
        {
            double t = ParametroNaLinha(linha, p);
            // Crossings within 1e-9 of either end are dropped, since a cut there would leave a
            // zero-length piece.
            if (t > 1e-9 && t < 1.0 - 1e-9) cortes.Add(t);
        }
        if (cortes.Count == 0) return null;
        cortes.Sort();

        // Clamping keeps a click beyond the line's ends on the nearest end span. For example, t =
        // 1.3 becomes 1.0 and trims from the last cut to the end.
        double tClique = Math.Clamp(ParametroNaLinha(linha, clique), 0.0, 1.0);
        var (inicio, fim) = TrechoAoRedor(cortes, tClique, 0.0, 1.0);

        var pedacos = new List<Entity>();
        // Each side is kept only if it has length. If the clicked span reached an end, that side
        // yields no piece, so there can be 0, 1 or 2 pieces.
        if (inicio > 1e-9) pedacos.Add(PedacoDeLinha(linha, 0.0, inicio));
        if (fim < 1.0 - 1e-9) pedacos.Add(PedacoDeLinha(linha, fim, 1.0));
        return pedacos;
    }

    private static double ParametroNaLinha(LineEntity linha, Point2 p)
    {
        double dx = linha.End.X - linha.Start.X, dy = linha.End.Y - linha.Start.Y;
        double t2 = dx * dx + dy * dy;
        // A zero-length line maps every point to t = 0 instead of dividing by zero.
        if (t2 < GeometryUtils.Epsilon * GeometryUtils.Epsilon) return 0.0;
        return ((p.X - linha.Start.X) * dx + (p.Y - linha.Start.Y) * dy) / t2;
    }

    private static Entity PedacoDeLinha(LineEntity original, double de, double ate)
    {
        // Cloning keeps layer, colour and any other properties of the original. Only the endpoints
        // change.
        var pedaco = (LineEntity)original.CloneEntity();
        pedaco.Start = PontoNaLinha(original, de);
        pedaco.End = PontoNaLinha(original, ate);
        return pedaco;
    }

    private static Point2 PontoNaLinha(LineEntity linha, double t) => new(
        linha.Start.X + (linha.End.X - linha.Start.X) * t,
        linha.Start.Y + (linha.End.Y - linha.Start.Y) * t);

    private static List<Entity>? TrimArco(ArcEntity arco, Point2 clique, List<Point2> cruzamentos)
    {
        // Angles are measured from StartAngle so the arc runs over 0..sweep, which makes crossings
        // across the 0/2π seam sortable. For example, start 350° and end 10° gives a sweep of 20°.
        double sweep = GeometryUtils.NormalizeAngle(arco.EndAngle - arco.StartAngle);
        if (sweep < 1e-9) return null;

        var cortes = new List<double>();
        foreach (var p in cruzamentos)
        {
            double ang = GeometryUtils.NormalizeAngle(Math.Atan2(p.Y - arco.Center.Y, p.X - arco.Center.X) - arco.StartAngle);
            if (ang > 1e-9 && ang < sweep - 1e-9) cortes.Add(ang);
        }
        if (cortes.Count == 0) return null;
        cortes.Sort();

        double angClique = GeometryUtils.NormalizeAngle(
            Math.Atan2(clique.Y - arco.Center.Y, clique.X - arco.Center.X) - arco.StartAngle);
        // A click outside the arc's angular range is clamped to the nearer bound numerically, not
        // angularly.
        angClique = Math.Clamp(angClique, 0.0, sweep);
        var (inicio, fim) = TrechoAoRedor(cortes, angClique, 0.0, sweep);

        var pedacos = new List<Entity>();
        if (inicio > 1e-9) pedacos.Add(PedacoDeArco(arco, 0.0, inicio));
        if (fim < sweep - 1e-9) pedacos.Add(PedacoDeArco(arco, fim, sweep));
        return pedacos;
    }

    private static Entity PedacoDeArco(ArcEntity original, double de, double ate)
    {
        var pedaco = (ArcEntity)original.CloneEntity();
        pedaco.StartAngle = original.StartAngle + de;
        pedaco.EndAngle = original.StartAngle + ate;
        return pedaco;
    }

    private static List<Entity>? TrimCirculo(CircleEntity circulo, Point2 clique, List<Point2> cruzamentos)
    {
        var angulos = new List<double>();
        foreach (var p in cruzamentos)
        {
            double ang = GeometryUtils.NormalizeAngle(Math.Atan2(p.Y - circulo.Center.Y, p.X - circulo.Center.X));
            // Crossings within Epsilon of an already collected angle are counted once, for example
            // a tangent reported twice.
            if (angulos.Any(existente => Math.Abs(existente - ang) < GeometryUtils.Epsilon)) continue;
            angulos.Add(ang);
        }
        // One distinct crossing cannot bound a span on a closed circle, so at least two are
        // required.
        if (angulos.Count < 2) return null;
        angulos.Sort();

        double aClique = GeometryUtils.NormalizeAngle(
            Math.Atan2(clique.Y - circulo.Center.Y, clique.X - circulo.Center.X));
        // O corte que delimita o arco onde o cursor caiu: o maior ângulo de
        // cruzamento <= ao do cursor ("a partir dele", sentido anti-horário)...
        int idx = angulos.FindLastIndex(a => a <= aClique);
        // When no crossing is at or below the click angle, the click lies in the span that wraps
        // past 0, which starts at the largest angle.
        double inicio = idx >= 0 ? angulos[idx] : angulos[^1];
        // ...até o próximo cruzamento, dando a volta no círculo se preciso.
        double fim = idx >= 0 && idx + 1 < angulos.Count ? angulos[idx + 1] : angulos[0];

        // The result keeps the complement of the clicked span, running counter-clockwise from the
        // span's end back around to its start.
        var arco = new ArcEntity
        {
            Layer = circulo.Layer,
            Color = circulo.Color,
            Center = circulo.Center,
            Radius = circulo.Radius,
            StartAngle = fim,
            EndAngle = inicio,
            IsModified = true,
        };
        return [arco];
    }

    private static List<Entity>? TrimPolilinha(PolylineEntity polilinha, Point2 clique,
        List<Point2> cruzamentos, out string? motivo)
    {
        motivo = null;
        if (polilinha.Vertices.Count < 2) return null;
        // A closed polyline has one extra span, from the last vertex back to the first.
        int trechos = polilinha.IsClosed ? polilinha.Vertices.Count : polilinha.Vertices.Count - 1;

        var cortes = new List<double>();
        foreach (var p in cruzamentos)
        {
            double t = ParametroNaPolilinha(polilinha, p, trechos);
            // On a closed polyline the first vertex is no end, so a crossing there is a cut at 0.
            if (polilinha.IsClosed && t > trechos - 1e-9) t = 0;
            // The parameter runs 0..trechos. For example, 3 open spans give 0..3, and 1.5 is the
            // middle of the second span. A crossing on a vertex, reported by both its spans, counts
            // once.
            if ((t > 1e-9 || polilinha.IsClosed) && t < trechos - 1e-9 && !cortes.Any(c => Math.Abs(c - t) < 1e-9))
                cortes.Add(t);
        }
        if (cortes.Count == 0) return null;
        cortes.Sort();

        // The click is projected onto its nearest span, so it always gets a parameter even when it
        // is off the polyline.
        double tClique = ParametroNaPolilinha(polilinha, clique, trechos);
        var (inicio, fim) = TrechoAoRedor(cortes, tClique, 0.0, trechos);
        if (polilinha.IsClosed)
        {
            // On a closed polyline the first vertex is no cut: the clicked span wraps around to
            // the crossing on the other side, and one crossing alone cannot bound a span.
            if (cortes.Count < 2) return null;
            if (tClique < cortes[0]) inicio = cortes[^1] - trechos;
            if (tClique > cortes[^1]) fim = cortes[0] + trechos;
        }

        // Only straight spans can be split by linear interpolation here, so a cut inside a bulged
        // span refuses the whole trim.
        if (TemCurvaturaEm(polilinha, (inicio + trechos) % trechos) || TemCurvaturaEm(polilinha, fim % trechos))
        {
            motivo = "o corte cairia num trecho curvo da polilinha, que ainda não é suportado";
            return null;
        }

        var pedacos = new List<Entity>();
        if (polilinha.IsClosed)
        {
            // Polilinha fechada: um pedaço só — os dois lados do corte do
            // clique, ligados pelo trecho que faltava.
            var ligado = PedacoDePolilinha(polilinha, fim, inicio + trechos, trechos);
            if (ligado != null) pedacos.Add(ligado);
        }
        else
        {
            // Polilinha aberta: até DOIS pedaços, o lado do ponto inicial e o
            // do ponto final — cada um herda os vértices do seu lado, com o
            // vértice do corte novo nas pontas.
            var antes = PedacoDePolilinha(polilinha, 0.0, inicio, trechos);
            if (antes != null) pedacos.Add(antes);
            var depois = PedacoDePolilinha(polilinha, fim, trechos, trechos);
            if (depois != null) pedacos.Add(depois);
        }
        return pedacos;
    }

    private static double ParametroNaPolilinha(PolylineEntity polilinha, Point2 p, int trechos)
    {
        // Parâmetro = (índice de trecho a partir do primeiro vértice) + (0..1
        // dentro do trecho): o inteiro é o número de trechos já percorridos.
        double melhor = 0.0;
        double melhorDist = double.MaxValue;
        for (int i = 0; i < trechos; i++)
        {
            var a = polilinha.Vertices[i].Point;
            var b = polilinha.Vertices[(i + 1) % polilinha.Vertices.Count].Point;
            double d = GeometryUtils.DistanceToSegment(p, a, b);
            // Ties keep the earlier span, so a point on a shared vertex resolves to the lower
            // index.
            if (d >= melhorDist) continue;
            melhorDist = d;

            double dx = b.X - a.X, dy = b.Y - a.Y;
            double t2 = dx * dx + dy * dy;
            double tLocal = t2 < GeometryUtils.Epsilon * GeometryUtils.Epsilon
                ? 0.0
                : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / t2, 0.0, 1.0);
            melhor = i + tLocal;
        }
        return melhor;
    }

    private static bool TemCurvaturaEm(PolylineEntity polilinha, double parametro)
    {
        int trecho = (int)Math.Floor(parametro);
        // Cuts exactly on a vertex sit on no span interior, so they have no curvature to split.
        if (parametro - trecho < 1e-9 || trecho < 0 || trecho >= polilinha.Vertices.Count) return false;
        return Math.Abs(polilinha.Vertices[trecho].Bulge) > 1e-12;
    }

    /// <summary>
    /// O pedaço de polilinha entre os parâmetros <paramref name="de"/> e
    /// <paramref name="ate"/> (numa fechada, <paramref name="ate"/> pode passar
    /// de <paramref name="trechos"/> e dar a volta). Devolve null quando o
    /// pedaço seria degenerado — intervalo vazio ou pontas coincidentes.
    /// </summary>
    private static PolylineEntity? PedacoDePolilinha(PolylineEntity original, double de, double ate, int trechos)
    {
        if (ate - de < 1e-9) return null;

        var pedaco = new PolylineEntity
        {
            Layer = original.Layer,
            Color = original.Color,
            IsClosed = false,
            IsModified = true,
        };
        pedaco.Vertices.Add(new PolylineVertex(PontoNaPolilinha(original, de, trechos), 0.0));
        // Only whole vertices strictly between the two cut parameters are copied. The modulo lets
        // closed pieces wrap past the last vertex.
        for (int i = (int)Math.Ceiling(de + 1e-9); i < ate - 1e-9; i++)
        {
            var v = original.Vertices[i % original.Vertices.Count];
            // O bulge fica no vértice de SAÍDA do trecho que ele arqueia: todo
            // i neste laço é o início de um trecho inteiro copiado.
            pedaco.Vertices.Add(v);
        }
        pedaco.Vertices.Add(new PolylineVertex(PontoNaPolilinha(original, ate, trechos), 0.0));

        // Sem pelo menos dois vértices distintos não sobrou nada de verdade
        // — só a fronteira do corte (ou nem isso), e isso é "nada sobrou",
        // não um pedaço válido.
        return pedaco.Vertices.Count >= 2
            && pedaco.Vertices[0].Point.DistanceTo(pedaco.Vertices[^1].Point) > GeometryUtils.Epsilon
            ? pedaco
            : null;
    }

    private static Point2 PontoNaPolilinha(PolylineEntity polilinha, double parametro, int trechos)
    {
        // Closed polylines wrap the parameter into 0..trechos, while open ones clamp to the ends.
        double p = polilinha.IsClosed
            ? parametro - Math.Floor(parametro / trechos) * trechos
            : Math.Clamp(parametro, 0.0, trechos);

        int trecho = (int)Math.Floor(p);
        double tLocal = p - trecho;
        // A parameter equal to trechos is mapped to the end of the last span instead of an
        // out-of-range span.
        if (trecho >= trechos) { trecho = trechos - 1; tLocal = 1.0; }

        var a = polilinha.Vertices[trecho % polilinha.Vertices.Count].Point;
        var b = polilinha.Vertices[(trecho + 1) % polilinha.Vertices.Count].Point;
        return new Point2(a.X + (b.X - a.X) * tLocal, a.Y + (b.Y - a.Y) * tLocal);
    }

    private static (double Inicio, double Fim) TrechoAoRedor(List<double> cortes, double clique,
        double limiteInferior, double limiteSuperior)
    {
        double inicio = limiteInferior, fim = limiteSuperior;
        foreach (var c in cortes)
        {
            // Cuts equal to the click count on both sides, so a click exactly on a cut gives an
            // empty span.
            if (c <= clique && c > inicio) inicio = c;
            if (c >= clique && c < fim) fim = c;
        }
        return (inicio, fim);
    }
}
