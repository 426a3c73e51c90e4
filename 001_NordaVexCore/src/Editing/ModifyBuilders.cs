using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Construtores das ferramentas de MODIFICAÇÃO: quebrar, alongar, dividir,
/// medir e alinhar.
///
/// Todas trabalham com GEOMETRIA PURA — recebem entidades e pontos e devolvem
/// o que deve mudar.
/// </summary>
public static class ModifyBuilders
{
    // -------------------------------------------------------------------- Quebrar

    /// <summary>
    /// Quebra a entidade nos DOIS pontos escolhidos e devolve as peças que
    /// SOBRAM (a parte entre os pontos é removida).
    ///
    /// É a regra do CAD de mesa: o segmento escolhido some, o resto fica.
    /// Linha, arco e círculo quebram; devolve nulo se a entidade não dá pra quebrar
    /// ou se os pontos ficam encostados (não há o que tirar).
    /// </summary>
    public static List<Entity>? Quebrar(Entity alvo, Point2 de, Point2 ate)
    {
        // Only lines, arcs and circles break; any other entity type gives null, which matches
        // PodeQuebrar.
        switch (alvo)
        {
            case LineEntity l:
            {
                // Both picks are projected onto the line and clamped to 0..1, so a click beyond an
                // end counts as that end.
                double t1 = ParametroNaReta(l.Start, l.End, de);
                double t2 = ParametroNaReta(l.Start, l.End, ate);
                // The order of the picks does not matter: after the swap t1 is the one nearer
                // Start.
                if (t1 > t2)
                    (t1, t2) = (t2, t1);

                // If both picks clamp to the same end there is nothing to remove, so null is
                // returned instead of an unchanged line.
                if (t2 <= 1e-9 || t1 >= 1 - 1e-9)
                    return null;            // quebra nas pontas = nada a tirar

                var partes = new List<Entity>();
                // A piece is kept only when it has real length; breaking from Start to mid-line
                // leaves just the far piece.
                if (t1 > 1e-9) partes.Add(TrechoDeReta(l, 0, t1));
                if (t2 < 1 - 1e-9) partes.Add(TrechoDeReta(l, t2, 1));
                // An empty list would mean the whole line was removed, and the caller gets null
                // for that case too.
                return partes.Count > 0 ? partes : null;
            }

            case ArcEntity a:
            {
                // Only the angle of each pick around the centre matters; its distance from the
                // centre is ignored.
                double ad = Math.Atan2(de.Y - a.Center.Y, de.X - a.Center.X);
                double af = Math.Atan2(ate.Y - a.Center.Y, ate.X - a.Center.X);

                // Os dois pontos tem que cair no ARCO desenhado — clicar no
                // segmento oposto do mesmo círculo não quebra nada daqui.
                if (!GeometryUtils.AngleInArc(ad, a.StartAngle, a.EndAngle)
                    || !GeometryUtils.AngleInArc(af, a.StartAngle, a.EndAngle))
                    return null;

                // The picks are compared by their sweep from StartAngle, not by raw angle, so the
                // order holds even when the arc crosses the 0/2π seam.
                double ia = GeometryUtils.NormalizeAngle(ad - a.StartAngle);
                double iz = GeometryUtils.NormalizeAngle(af - a.StartAngle);
                // After the swap ad is the pick nearer StartAngle, so the two pieces are
                // StartAngle→ad and af→EndAngle.
                if (ia > iz)
                    (ad, af) = (af, ad);

                // Two arcs always come back, even when a pick sits on an end and one of them has
                // zero sweep.
                return new List<Entity>
                {
                    ArcoDe(a, a.StartAngle, ad),
                    ArcoDe(a, af, a.EndAngle)
                };
            }

            // The kept arc runs counter-clockwise from the second pick to the first, so the span
            // from the first pick to the second is what gets removed.
            case CircleEntity c:
            {
                // Em CIRCULO os dois pontos sempre quebram (o circulo e
                // fechado): ele vira um ARCO — o trecho entre o 1o e o 2o
                // ponto, no sentido anti-horario, que e o que o programa le.
                double i1 = Math.Atan2(de.Y - c.Center.Y, de.X - c.Center.X);
                double i2  = Math.Atan2(ate.Y - c.Center.Y, ate.X - c.Center.X);
                // Two picks at the same angle leave no span to remove.
                if (Math.Abs(GeometryUtils.NormalizeAngle(i2 - i1)) < 1e-9) return null;

                return new List<Entity> { new ArcEntity
                {
                    Layer = c.Layer, Color = c.Color,
                    Center = c.Center, Radius = c.Radius,
                    StartAngle = i2, EndAngle = i1
                }};
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Entidade aceita pela ferramenta Quebrar (LINHA, ARCO ou CIRCULO — o
    /// circulo vira arco). Polilinha, ponto, etc. nao dao pra quebrar.
    /// </summary>
    public static bool PodeQuebrar(Entity e) => e is LineEntity or ArcEntity or CircleEntity;

    // --------------------------------------------------------------- Alinhar

    /// <summary>
    /// Calcula a transformação que faz uma figura ficar alinhada ao destino,
    /// baseada em DOIS pontos.
    ///
    /// <paramref name="origem1"/> e <paramref name="origem2"/> são dois pontos
    /// da figura que será movida; <paramref name="destino1"/> e
    /// <paramref name="destino2"/> são onde esses pontos devem cair.
    /// Com <paramref name="escalar"/> ligado a figura também é ampliada/
    /// reduzida para o segundo ponto coincidir com a distância do primeiro
    /// ao segundo de destino.
    ///
    /// Devolve nulo se os dois pontos de origem (ou de destino) forem
    /// coincidentes — não há direção para usar.
    /// </summary>
    public static Transform2? Alinhar(
        Point2 origem1, Point2 origem2,
        Point2 destino1, Point2 destino2,
        bool escalar)
    {
        // Both reference pairs need a real length, because the rotation is taken from their
        // directions.
        double distOrg = origem1.DistanceTo(origem2);
        double distDst = destino1.DistanceTo(destino2);

        if (distOrg < 1e-9 || distDst < 1e-9)
            return null;

        double angOrg = Math.Atan2(origem2.Y - origem1.Y, origem2.X - origem1.X);
        double angDst = Math.Atan2(destino2.Y - destino1.Y, destino2.X - destino1.X);

        // With scaling on, a 10-unit source pair and a 25-unit target pair give a factor of 2.5;
        // without it the size stays as it is.
        double fator = escalar ? distDst / distOrg : 1;

        // Translada O PONTO DE ORIGEM para a origem do sistema, para que a
        // rotação/escala usem origem = (0,0) e sejam determinísticas.
        var t = Transform2.Translation(-origem1.X, -origem1.Y);

        // The rotation is the angle between the two directions, so origem2 ends up on the line
        // from destino1 toward destino2.
        t = t.Then(Transform2.Rotation(Point2.Origin, angDst - angOrg));

        if (escalar)
            t = t.Then(Transform2.Scaling(Point2.Origin, fator, fator));

        // The final move takes the point that is now at the origin (origem1) onto destino1.
        return t.Then(Transform2.Translation(destino1.X, destino1.Y));
    }

    // ------------------------------------------------------------- Dividir

    /// <summary>
    /// Pontos que dividem a figura em <paramref name="partes"/> trechos iguais
    /// (sem quebrar nada — o projetista desenha marcadores em cima delas).
    /// </summary>
    public static List<Point2> Dividir(Entity alvo, int partes)
    {
        var pontos = new List<Point2>();

        // Fewer than two parts gives no division points, and neither does a zero-length or
        // unsupported entity, for which Comprimento returns 0.
        if (partes < 2 || Comprimento(alvo) < 1e-9)
            return pontos;

        double total = Comprimento(alvo);

        // An open figure gets only interior points, partes − 1 of them: with 4 parts of a 100-unit
        // line they fall at 25, 50 and 75. A closed figure also gets its start point, partes in all.
        int inicio = alvo is CircleEntity || alvo is PolylineEntity { IsClosed: true } ? 0 : 1;
        for (int i = inicio; i < partes; i++)
            if (PontoNaDistancia(alvo, total * i / partes) is { } p)
                pontos.Add(p);

        return pontos;
    }

    // ------------------------------------------------------------- Medir

    /// <summary>
    /// Pontos a cada <paramref name="intervalo"/> unidades da figura.
    /// Se o comprimento não for múltiplo exato, os pontos param antes do fim.
    /// </summary>
    public static List<Point2> Medir(Entity alvo, double intervalo)
    {
        var pontos = new List<Point2>();

        // A zero or negative interval would never move forward, so it returns an empty list.
        if (intervalo < 1e-9)
            return pontos;

        double total = Comprimento(alvo);
        const int limite = 10000;   // proteção: intervalo minúsculo não pode travar

        // The tolerance keeps a point from landing on the end itself: interval 25 on a 100-unit
        // line gives 25, 50 and 75.
        for (double d = intervalo; d < total - 1e-9 && pontos.Count < limite; d += intervalo)
            if (PontoNaDistancia(alvo, d) is { } p)
                pontos.Add(p);

        return pontos;
    }

    // ------------------------------------------------------------- Alongar

    /// <summary>
    /// Alonga (ou encurta) a extremidade de um LINE ou ARC até um comprimento
    /// fixo. A outra ponta NÃO se mexe — é o que distingue "alongar a entidade"
    /// de "esticar o desenho".
    ///
    /// Devolve a entidade alterada, ou nulo se o tipo não for suportado ou o
    /// comprimento for inválido.
    /// </summary>
    public static Entity? Alongar(Entity alvo, double novoComprimento, bool peloFim)
    {
        // A zero or negative target length is refused rather than turning the entity inside out.
        if (novoComprimento < 1e-9)
            return null;

        switch (alvo)
        {
            case LineEntity l:
            {
                double atual = l.Start.DistanceTo(l.End);
                if (atual < 1e-9) return null;

                // The ratio scales the vector from the fixed end: a line of 10 stretched to 15
                // moves the dragged end 1.5 times as far along the same direction.
                double escala = novoComprimento / atual;

                // A ponta que NÃO é arrastada vira a âncora — ela fica parada.
                var r = (LineEntity)l.CloneEntity();

                if (peloFim)
                    r.End = new Point2(l.Start.X + (l.End.X - l.Start.X) * escala,
                                       l.Start.Y + (l.End.Y - l.Start.Y) * escala);
                else
                    r.Start = new Point2(l.End.X + (l.Start.X - l.End.X) * escala,
                                         l.End.Y + (l.Start.Y - l.End.Y) * escala);
                return r;
            }

            case ArcEntity a:
            {
                // O arco vive sobre um raio fixo: o comprimento se mede pelo
                // angulo varrido, e cada ponta e um angulo independente.
                if (a.Radius <= 1e-9) return null;

                // The arc length is turned into the sweep angle: length 3π on radius 3 gives a
                // sweep of π.
                double sweep = novoComprimento / a.Radius;
                if (sweep > 2 * Math.PI) return null;       // maior que o circulo — invalido

                var r = (ArcEntity)a.CloneEntity();

                // Only the dragged angle is rewritten, so the other end of the arc stays where it
                // was.
                if (peloFim) r.EndAngle   = a.StartAngle + sweep;
                else         r.StartAngle = a.EndAngle - sweep;
                return r;
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Comprimento do contorno aberto da entidade.
    /// Linha e distância entre pontas; arco, raio × ângulo varrido;
    /// círculo, a circunferência; polilinha, soma dos trechos.
    /// </summary>
    public static double Comprimento(Entity e)
    {
        return e switch
        {
            LineEntity l    => l.Start.DistanceTo(l.End),
            ArcEntity a     => a.Radius * GeometryUtils.NormalizeAngle(a.EndAngle - a.StartAngle),
            CircleEntity c  => 2 * Math.PI * c.Radius,
            PolylineEntity p => ComprimentoDaPolilinha(p),
            _               => 0
        };
    }

    private static double ComprimentoDaPolilinha(PolylineEntity p)
    {
        double total = 0;
        // A closed polyline has one more segment, the closing one from the last vertex back to the
        // first.
        int trechos = p.IsClosed ? p.Vertices.Count : p.Vertices.Count - 1;

        for (int i = 0; i < trechos; i++)
        {
            Point2 a = p.Vertices[i].Point;
            Point2 b = p.Vertices[(i + 1) % p.Vertices.Count].Point;
            total += a.DistanceTo(b);
        }
        return total;
    }

    /// <summary>Ponto a uma distância (contada desde o início) sobre a entidade.</summary>
    private static Point2? PontoNaDistancia(Entity e, double distancia)
    {
        switch (e)
        {
            case LineEntity l:
            {
                double comprimento = l.Start.DistanceTo(l.End);
                if (comprimento < 1e-9) return null;

                double t = distancia / comprimento;
                return new Point2(l.Start.X + (l.End.X - l.Start.X) * t,
                                  l.Start.Y + (l.End.Y - l.Start.Y) * t);
            }

            case ArcEntity a when a.Radius > 1e-9:
                // Arcs are walked counter-clockwise from StartAngle: a distance equal to the
                // radius lands one radian further on.
                return GeometryUtils.PointOnCircle(a.Center, a.Radius, a.StartAngle + distancia / a.Radius);

            case CircleEntity c when c.Radius > 1e-9:
                // Circles are walked from angle 0, since they have no start angle of their own.
                return GeometryUtils.PointOnCircle(c.Center, c.Radius, distancia / c.Radius);

            case PolylineEntity p:
                double acumulado = 0;
                int trechos = p.IsClosed ? p.Vertices.Count : p.Vertices.Count - 1;

                for (int i = 0; i < trechos; i++)
                {
                    Point2 a = p.Vertices[i].Point;
                    Point2 b = p.Vertices[(i + 1) % p.Vertices.Count].Point;
                    double trecho = a.DistanceTo(b);

                    // The first segment whose running total reaches the distance holds the point;
                    // segments of zero length are skipped so the division below cannot be by zero.
                    if (acumulado + trecho >= distancia - 1e-9 && trecho > 1e-12)
                    {
                        double t = (distancia - acumulado) / trecho;
                        return new Point2(a.X + (b.X - a.X) * t,
                                          a.Y + (b.Y - a.Y) * t);
                    }

                    acumulado += trecho;
                }
                return null;

            default:
                return null;
        }
    }

    /// <summary>Onde um ponto cai sobre um LINE (t entre 0 e 1).</summary>
    private static double ParametroNaReta(Point2 a, Point2 b, Point2 p)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double d2 = dx * dx + dy * dy;
        // A line of zero length has no direction, so every point is treated as its start.
        if (d2 < 1e-18) return 0;
        return Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / d2, 0, 1);
    }

    /// <summary>Pedaço de um LINE entre dois parâmetros (0=início, 1=fim).</summary>
    private static LineEntity TrechoDeReta(LineEntity l, double t1, double t2)
    {
        var r = (LineEntity)l.CloneEntity();
        r.Start = new Point2(l.Start.X + (l.End.X - l.Start.X) * t1,
                             l.Start.Y + (l.End.Y - l.Start.Y) * t1);
        r.End   = new Point2(l.Start.X + (l.End.X - l.Start.X) * t2,
                             l.Start.Y + (l.End.Y - l.Start.Y) * t2);
        return r;
    }

    /// <summary>Pedaço de um ARCO, mesmo raio e centro, entre dois ângulos.</summary>
    private static ArcEntity ArcoDe(ArcEntity molde, double inicio, double fim)
    {
        // The copy keeps the layer, colour, centre and radius; only the two angles change.
        var r = (ArcEntity)molde.CloneEntity();
        r.StartAngle = inicio;
        r.EndAngle = fim;
        return r;
    }
}
