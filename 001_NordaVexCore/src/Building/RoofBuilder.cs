namespace NordaVex.Core.Building;

using NordaVex.Core.Geometry;

/// <summary>Uma água do telhado: a aresta que a gera, o seu contorno em planta e a inclinação.</summary>
public sealed record AguaDoTelhado(int Aresta, List<Point2> Contorno, double InclinacaoPercentual);

/// <summary>
/// O telhado inclinado do projeto.
///
/// Cada lado do polígono tem a sua própria <b>inclinação percentual</b> — 0 % é
/// laje, 100 % é 45 graus.
///
/// Cada lado inclinado gera um plano de água cuja altura é
/// <c>altura = (distância para dentro da aresta) × (inclinação / 100)</c>. O
/// contorno de cada água é o polígono recortado pelos outros planos.
///
/// <para>
/// A altura do telhado num ponto é o mínimo dos planos nesse ponto.
/// </para>
///
/// <para>
/// A água de um plano é a área onde ele fica abaixo de cada um dos outros: cada
/// comparação entre dois planos corta o polígono por uma recta.
/// </para>
/// </summary>
public static class RoofBuilder
{
    /// <summary>Abaixo disto um lado é horizontal e não desenha plano de água.</summary>
    private const double InclinacaoMinima = 1.0e-6;

    /// <summary>As águas de um contorno, com a percentagem de cada uma.</summary>
    /// <param name="inclinacoes">
    /// Em percentagem, pela ordem do contorno — uma por aresta.
    /// </param>
    public static List<AguaDoTelhado> Aguas(
        IReadOnlyList<Point2> contorno, IReadOnlyList<double> inclinacoes)
    {
        // An empty list is the answer for a degenerate outline, or for one whose sides are all
        // below the minimum slope.
        var resultado = new List<AguaDoTelhado>();

        // From here on the polygon runs counter-clockwise, so every inward normal built later
        // points into the interior.
        var poligono = NoAntiHorario(contorno, inclinacoes, out var declives);
        if (poligono.Count < 3)
        {
            return resultado;
        }

        // A roof made only of flat sides yields no planes, and therefore no faces.
        List<Plano> planos = Planos(poligono, declives);
        if (planos.Count == 0)
        {
            return resultado;
        }

        // A clockwise outline was reversed above, so its edge indices are mapped back to the caller's order.
        bool horario = GeometryUtils.SignedPolygonArea(contorno.ToList()) < 0.0;
        foreach (Plano plano in planos)
        {
            // O polígono inteiro, recortado contra cada um dos outros planos.
            var area = poligono;
            // A plane's face is the region where it is lower than every other plane, so it is
            // clipped against all of them in turn. An area with fewer than three points cannot
            // grow again, so the loop stops early.
            foreach (Plano outro in planos)
            {
                if (!ReferenceEquals(plano, outro))
                {
                    area = RecortarPeloMaisBaixo(area, plano, outro);
                    if (area.Count < 3)
                    {
                        break;
                    }
                }
            }

            // Clipping can leave slivers with almost no area; those are not kept as faces.
            if (area.Count >= 3 && GeometryUtils.PolygonArea(area) > 1.0e-12)
            {
                // The slope is stored as a fraction and is turned back into a percentage, so 0.5
                // becomes 50.
                var aresta = horario
                    ? (poligono.Count - 2 - plano.Aresta + poligono.Count) % poligono.Count
                    : plano.Aresta;
                resultado.Add(new AguaDoTelhado(aresta, area, plano.Declive * 100.0));
            }
        }

        return resultado;
    }

    /// <summary>A altura do telhado no ponto dado, em metros.</summary>
    public static double Altura(
        IReadOnlyList<Point2> contorno, IReadOnlyList<double> inclinacoes, Point2 p)
    {
        // This runs the whole setup again on every call, with no caching. ComprimentoDaCumeeira
        // calls it several times for each edge.
        List<Plano> planos = Planos(
            NoAntiHorario(contorno, inclinacoes, out var declives),
            declives);

        // With no sloped side the roof is flat at height zero.
        if (planos.Count == 0)
        {
            return 0.0;
        }

        var menor = double.MaxValue;
        foreach (Plano plano in planos)
        {
            menor = Math.Min(menor, plano.Em(p));
        }

        // Points outside the outline can give negative heights, and those are clamped to the eave
        // level.
        return Math.Max(menor, 0.0);
    }

    /// <summary>
    /// A razão entre a área de superfície do telhado e a sua área em mapa.
    /// </summary>
    public static double FatorDeArea(
        IReadOnlyList<Point2> contorno, IReadOnlyList<double> inclinacoes)
    {
        // With no faces the roof is treated as flat, with surface equal to plan area.
        List<AguaDoTelhado> aguas = Aguas(contorno, inclinacoes);
        if (aguas.Count == 0)
        {
            return 1.0;
        }

        var emMapa = 0.0;
        var emSuperficie = 0.0;
        foreach (AguaDoTelhado agua in aguas)
        {
            var area = GeometryUtils.PolygonArea(agua.Contorno);
            var declive = agua.InclinacaoPercentual / 100.0;
            emMapa += area;
            // The surface of a plane with slope s is its plan area times the square root of 1 plus
            // s squared. At 100 % slope the factor is about 1.414.
            emSuperficie += area * Math.Sqrt(1.0 + declive * declive);
        }

        return emMapa > 1.0e-12 ? emSuperficie / emMapa : 1.0;
    }

    /// <summary>
    /// O comprimento total da cumeeira, em metros.
    ///
    /// São os troços horizontais entre duas águas, fora do contorno e acima
    /// do beiral.
    /// </summary>
    public static double ComprimentoDaCumeeira(
        IReadOnlyList<Point2> contorno, IReadOnlyList<double> inclinacoes)
    {
        List<AguaDoTelhado> aguas = Aguas(contorno, inclinacoes);
        // A ridge lies between two faces, so a single face has none.
        if (aguas.Count < 2)
        {
            return 0.0;
        }

        var escala = Escala(contorno);
        // The tolerance scales with the size of the building. A 20 m outline gives 2 mm, and the
        // floor is 1e-9 m.
        var folga = Math.Max(escala * 1.0e-4, 1.0e-9);

        // Cada fronteira entre duas águas, contada uma só vez.
        var feitas = new List<(Point2 A, Point2 B)>();
        var total = 0.0;

        foreach (AguaDoTelhado agua in aguas)
        {
            for (var i = 0; i < agua.Contorno.Count; i++)
            {
                var a = agua.Contorno[i];
                var b = agua.Contorno[(i + 1) % agua.Contorno.Count];
                var comprimento = a.DistanceTo(b);
                // Edges shorter than the tolerance are clipping leftovers.
                if (comprimento < folga)
                {
                    continue;
                }

                // No próprio contorno, é aresta de topo, não cumeeira.
                if (SobreOContorno(contorno, a, b, folga))
                {
                    continue;
                }

                // Each shared boundary shows up in the outlines of both faces, so the second copy
                // is skipped.
                if (JaContada(feitas, a, b, folga))
                {
                    continue;
                }

                // A cumeeira é horizontal: as duas pontas ficam à mesma altura.
                if (Math.Abs(Altura(contorno, inclinacoes, a) - Altura(contorno, inclinacoes, b))
                    > Math.Max(escala * 1.0e-4, 1.0e-9))
                {
                    continue;
                }

                // Ao nível do beiral não é cumeeira.
                if (Altura(contorno, inclinacoes, a) <= folga)
                {
                    continue;
                }

                // The segment is recorded so that the neighbouring face will not count it again.
                feitas.Add((a, b));
                total += comprimento;
            }
        }

        return total;
    }

    /// <summary>A escala do projecto, em metros.</summary>
    private static double Escala(IReadOnlyList<Point2> contorno)
    {
        var caixa = BoundingBox.Vazia;
        foreach (Point2 p in contorno)
        {
            caixa.Incluir(p);
        }

        // An empty outline gets scale 1 so the tolerance never falls to zero.
        return caixa.TemConteudo ? Math.Max(caixa.Largura, caixa.Altura) : 1.0;
    }

    /// <summary>Se o meio do troço está sobre o traçado do contorno.</summary>
    private static bool SobreOContorno(
        IReadOnlyList<Point2> contorno, Point2 a, Point2 b, double folga)
    {
        // Only the midpoint is tested, so a segment that touches the outline only at its ends is
        // still treated as interior.
        var media = a.MidPoint(b);
        for (var i = 0; i < contorno.Count; i++)
        {
            var c = contorno[i];
            var d = contorno[(i + 1) % contorno.Count];
            if (GeometryUtils.DistanceToSegment(media, c, d) <= folga)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Se esta cumeeira já foi contada pelo lado da outra água.</summary>
    private static bool JaContada(
        List<(Point2 A, Point2 B)> feitas, Point2 a, Point2 b, double folga)
    {
        foreach ((Point2 c, Point2 d) in feitas)
        {
            // The endpoints are compared in either direction, because neighbouring faces may
            // traverse the shared edge in opposite directions.
            if ((a.DistanceTo(c) <= folga && b.DistanceTo(d) <= folga)
                || (a.DistanceTo(d) <= folga && b.DistanceTo(c) <= folga))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// O contorno no sentido anti-horário, com os declives de cada lado.
    ///
    /// <para>
    /// Se o contorno vier no sentido horário, é invertido e os declives são
    /// reordenados para continuarem a acompanhar os seus lados.
    /// </para>
    /// </summary>
    private static List<Point2> NoAntiHorario(
        IReadOnlyList<Point2> contorno,
        IReadOnlyList<double> inclinacoes,
        out List<double> declives)
    {
        var poligono = contorno.ToList();

        var lista = new List<double>();
        for (var i = 0; i < poligono.Count; i++)
        {
            // Missing slopes count as flat, and negative ones are raised to zero. Slopes are
            // turned from percentages into fractions, so 50 becomes 0.5.
            var incl = i < inclinacoes.Count ? inclinacoes[i] : 0.0;
            lista.Add(Math.Max(incl, 0.0) / 100.0);
        }

        // A negative signed area means the outline runs clockwise.
        if (GeometryUtils.SignedPolygonArea(poligono) < 0.0)
        {
            // Depois de invertido, o lado k é o antigo lado n - 2 - k.
            var n = poligono.Count;
            var dv = new List<double>(n);
            for (var k = 0; k < n; k++)
            {
                // Reversing the vertices sends new edge k from old vertex n-1-k to old vertex
                // n-2-k, which is old edge n-2-k. With n = 4, new edge 0 takes the slope of old
                // edge 2, and new edge 3 takes the slope of old edge 3 (wrapping to index -1 + 4).
                dv.Add(lista[(n - 2 - k + n) % n]);
            }

            poligono.Reverse();
            lista = dv;
        }

        declives = lista;
        return poligono;
    }

    /// <summary>
    /// Os planos de água, um por aresta inclinada.
    /// </summary>
    private static List<Plano> Planos(IReadOnlyList<Point2> poligono, IReadOnlyList<double> declives)
    {
        var planos = new List<Plano>();
        for (var i = 0; i < poligono.Count; i++)
        {
            // Sides below the minimum slope are eaves with no face of their own, but they still
            // bound the other faces through the outline.
            if (declives[i] < InclinacaoMinima)
            {
                continue;
            }

            var a = poligono[i];
            var b = poligono[(i + 1) % poligono.Count];

            var ex = b.X - a.X;
            var ey = b.Y - a.Y;
            var comprimento = Math.Sqrt((ex * ex) + (ey * ey));
            // Zero-length edges, such as repeated vertices, have no direction and so cannot give a
            // normal.
            if (comprimento < 1.0e-12)
            {
                continue;
            }

            // O interior do polígono fica à esquerda do percurso anti-horário;
            // a normal unitária aponta para lá.
            planos.Add(new Plano
            {
                Aresta = i,
                Declive = declives[i],
                Origem = a,
                ParaDentro = new Point2(-ey / comprimento, ex / comprimento),
            });
        }

        return planos;
    }

    /// <summary>
    /// O que sobra do polígono onde este plano fica abaixo do outro.
    ///
    /// <para>
    /// A diferença entre as duas alturas varia linearmente e anula-se numa recta;
    /// fica o semiplano onde ela é negativa. Se os planos forem paralelos, a
    /// diferença é constante: ou o polígono fica inteiro, ou não fica nada.
    /// </para>
    /// </summary>
    private static List<Point2> RecortarPeloMaisBaixo(
        List<Point2> poligono, Plano meu, Plano outro)
    {
        // The height difference, mine minus the other's, is linear: ax·x + ay·y + c. The face
        // keeps the side where it is zero or less.
        var ax = (meu.ParaDentro.X * meu.Declive) - (outro.ParaDentro.X * outro.Declive);
        var ay = (meu.ParaDentro.Y * meu.Declive) - (outro.ParaDentro.Y * outro.Declive);
        var c = (-((meu.Origem.X * meu.ParaDentro.X) + (meu.Origem.Y * meu.ParaDentro.Y))
                 * meu.Declive)
                + ((outro.Origem.X * outro.ParaDentro.X) + (outro.Origem.Y * outro.ParaDentro.Y))
                  * outro.Declive;

        var norma = (ax * ax) + (ay * ay);
        // A gradient of zero means the two planes are parallel in height. The constant c then
        // decides whether the whole polygon stays or none of it does.
        if (norma < 1.0e-18)
        {
            // Os planos são paralelos: a diferença de alturas é a mesma em
            // todo o lado.
            return c <= 1.0e-12 ? poligono : [];
        }

        // O ponto da recta mais próximo da origem.
        var p = new Point2(-(c * ax) / norma, -(c * ay) / norma);

        var comprimento = Math.Sqrt(norma);
        // The direction points against the gradient, toward the side where this plane is the lower
        // one.
        var direcao = new Point2(-ax / comprimento, -ay / comprimento);

        return GeometryUtils.RecortarPorSemiplano(poligono, p, direcao);
    }

    /// <summary>Um plano de água, apoiado numa aresta do polígono.</summary>
    private sealed class Plano
    {
        public required int Aresta { get; init; }

        public required double Declive { get; init; }

        public required Point2 Origem { get; init; }

        public required Point2 ParaDentro { get; init; }

        /// <summary>A altura do plano neste ponto.</summary>
        public double Em(Point2 p)
        {
            // This is the signed distance into the interior from the edge, times the slope. A
            // point 2 m inside at 50 % gives 1 m; points outside come out negative.
            return ((p.X - Origem.X) * ParaDentro.X + (p.Y - Origem.Y) * ParaDentro.Y) * Declive;
        }
    }
}
