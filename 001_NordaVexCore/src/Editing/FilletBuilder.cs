using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// A fillet fills Arco, except when the radius is zero, which gives a sharp corner. A chamfer fills
/// Chanfro. Ligacao is null when neither is set.
/// </summary>
public class FilletResult
{
    public required LineEntity PrimeiraAjustada { get; init; }
    public required LineEntity SegundaAjustada { get; init; }

    /// <summary>O arco adicionado. Só no fillet; no chanfro é nulo e fica <see cref="Chanfro"/>.</summary>
    public ArcEntity? Arco { get; init; }

    /// <summary>O segmento do chanfro, quando se faz um chanfro em vez de um fillet.</summary>
    public LineEntity? Chanfro { get; init; }

    /// <summary>O que liga as duas linhas: o arco do fillet ou o segmento do chanfro; nulo no canto vivo.</summary>
    public Entity? Ligacao => Arco ?? (Entity?)Chanfro;
}

/// <summary>
/// Lima o vértice comum de duas linhas e liga as pontas por um arco tangente a
/// ambas. Só linhas.
///
/// Raio nulo é válido — é o canto vivo, que corta as pontas mas não põe arco.
/// </summary>
public static class FilletBuilder
{
    /// <summary>
    /// Cada linha é aparada do lado em que foi clicada. Sem isto, em vértices
    /// de ângulo recto escolhia-se sempre a direcção errada.
    /// </summary>
    public static FilletResult? Fillet(
        LineEntity primeira, LineEntity segunda, double raio,
        Point2 cliquePrimeira, Point2 cliqueSegunda)
    {
        // This is the intersection of the infinite lines, so the corner can lie beyond both
        // segments.
        Point2? intersecao = InterseccaoDeRetas(primeira, segunda);
        if (intersecao is null) return null;   // paralelas não se unem com arco

        // Para cada recta, a direcção do troço que fica: aquele onde se carregou.
        Point2? sentidoPrimeira = DirecaoMantida(primeira, intersecao.Value, cliquePrimeira);
        Point2? sentidoSegunda  = DirecaoMantida(segunda,  intersecao.Value, cliqueSegunda);
        if (sentidoPrimeira is not { } d1 || sentidoSegunda is not { } d2) return null;

        double angulo = AnguloEntre(d1, d2);
        // Directions that are either the same or opposite have no corner to round off.
        if (angulo < 1e-6 || angulo > Math.PI - 1e-6) return null;   // alinhadas, não há vértice

        var tangencia1 = intersecao.Value;
        var tangencia2 = intersecao.Value;
        ArcEntity? arco = null;

        if (raio > 1e-9)
        {
            // Quanto à frente de cada vértice a tangência fica.
            double aoLongo = raio / Math.Tan(angulo / 2);
            double aoCentro = raio / Math.Sin(angulo / 2);

            // Se o arco pedido é maior que as próprias linhas, o comando partia os
            // extremos por comprimentos que não existiam.
            if (aoLongo > ComprimentoDisponivel(primeira, intersecao.Value, d1)
                || aoLongo > ComprimentoDisponivel(segunda,  intersecao.Value, d2))
                return null;

            tangencia1 = Somar(intersecao.Value, d1, aoLongo);
            tangencia2 = Somar(intersecao.Value, d2, aoLongo);

            // O centro fica a `raio` de cada tangência, na bissectriz do ângulo interior.
            // Os dois vectores estão no sentido do troço a manter a partir da intersecção,
            // pelo que a sua soma aponta para o interior do ângulo.
            if (Normalizar(new Point2(d1.X + d2.X, d1.Y + d2.Y)) is not { } bissectriz)
                return null;

            Point2 centro = Somar(intersecao.Value, bissectriz, aoCentro);

            double anguloTangencia1 = Math.Atan2(tangencia1.Y - centro.Y, tangencia1.X - centro.X);
            double anguloTangencia2 = Math.Atan2(tangencia2.Y - centro.Y, tangencia2.X - centro.X);
            // The angles are ordered so that the arc, going counter-clockwise, covers the short
            // path between the two tangent points and not the other 2π minus that path.
            if (GeometryUtils.NormalizeAngle(anguloTangencia2 - anguloTangencia1) > Math.PI)
                (anguloTangencia1, anguloTangencia2) = (anguloTangencia2, anguloTangencia1);

            arco = new ArcEntity
            {
                Layer = primeira.Layer,
                Color = primeira.Color,
                Center = centro, Radius = raio,
                StartAngle = anguloTangencia1, EndAngle = anguloTangencia2,
                IsModified = true,
            };
        }

        // Chanfro is not set here, so a fillet with zero radius has no Ligacao.
        return new FilletResult
        {
            PrimeiraAjustada = AjustarAte(primeira, intersecao.Value, d1, tangencia1),
            SegundaAjustada  = AjustarAte(segunda,  intersecao.Value, d2, tangencia2),
            Arco = arco,
        };
    }

    /// <summary>
    /// A linha vai até <paramref name="destino"/>. Move-se o extremo do lado do
    /// vértice: o que fica mais longe na direcção mantida não se mexe.
    /// </summary>
    private static LineEntity AjustarAte(
        LineEntity linha, Point2 vertice, Point2 direcaoMantida, Point2 destino)
    {
        var nova = (LineEntity)linha.CloneEntity();
        // These are the projections of the two ends onto the kept direction. The end nearer the
        // corner, with the smaller projection, is the one moved to destino.
        double projFim      = Projetar(linha.Start, vertice, direcaoMantida);
        double projAlvo     = Projetar(linha.End,   vertice, direcaoMantida);

        if (projFim >= projAlvo) nova.End = destino;   // o início é o que fica longe
        else  nova.Start = destino;
        return nova;
    }

    /// <summary>
    /// A direcção, saindo do vértice, do troço em que se carregou. null se o clique
    /// foi no mesmo vértice (erro de selecção, não há troço para manter).
    /// </summary>
    private static Point2? DirecaoMantida(LineEntity linha, Point2 vertice, Point2 clique)
    {
        var paraClique = new Point2(clique.X - vertice.X, clique.Y - vertice.Y);
        if (Math.Sqrt(paraClique.X * paraClique.X + paraClique.Y * paraClique.Y) < 1e-12) return null;

        // Qual dos dois sentidos da linha aponta, a partir do vértice, para o
        // lado do clique. Não depende de o clique ter sido perto ou longe do comum.
        double dirX = linha.End.X - linha.Start.X, dirY = linha.End.Y - linha.Start.Y;
        Point2? paraLinha = Normalizar(new Point2(dirX, dirY));
        if (paraLinha is not { } pl) return null;

        // A click exactly perpendicular gives 0, and that counts as the line's own direction.
        double comClique = pl.X * paraClique.X + pl.Y * paraClique.Y;
        return comClique >= 0 ? pl : new Point2(-pl.X, -pl.Y);
    }

    /// <summary>Até onde, ao longo de `direcao`, a linha chega a partir do vértice.</summary>
    private static double ComprimentoDisponivel(LineEntity linha, Point2 vertice, Point2 direcao)
        => Math.Max(Projetar(linha.Start, vertice, direcao), Projetar(linha.End, vertice, direcao));

    private static double Projetar(Point2 ponto, Point2 origem, Point2 direcao)
        => (ponto.X - origem.X) * direcao.X + (ponto.Y - origem.Y) * direcao.Y;

    /// <summary>Ângulo geométrico entre dois vectores, em [0, π].</summary>
    private static double AnguloEntre(Point2 a, Point2 b)
        => Math.Acos(Math.Clamp(a.X * b.X + a.Y * b.Y, -1.0, 1.0));

    private static Point2 Somar(Point2 origem, Point2 direcao, double distancia)
        => new(origem.X + direcao.X * distancia, origem.Y + direcao.Y * distancia);

    private static Point2? Normalizar(Point2 v)
    {
        double c = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        return c < 1e-12 ? null : new Point2(v.X / c, v.Y / c);
    }

    /// <summary>
    /// Chanfro: corta cada linha a uma distância do vértice e fecha a abertura
    /// com um segmento — o mesmo princípio do fillet, mas cada linha tem a sua
    /// distância. Com as duas distâncias iguais é o chanfro a 45°.
    ///
    /// O segmento do chanfro vai desde as novas pontas das duas linhas, e as
    /// linhas ficam a acabar nele exactamente.
    /// </summary>
    public static FilletResult? Chanfro(
        LineEntity primeira, LineEntity segunda,
        double distanciaPrimeira, double distanciaSegunda,
        Point2 cliquePrimeira, Point2 cliqueSegunda)
    {
        Point2? intersecao = InterseccaoDeRetas(primeira, segunda);
        if (intersecao is null) return null;   // paralelas não têm vértice para cortar

        Point2? sentidoPrimeira = DirecaoMantida(primeira, intersecao.Value, cliquePrimeira);
        Point2? sentidoSegunda  = DirecaoMantida(segunda,  intersecao.Value, cliqueSegunda);
        if (sentidoPrimeira is not { } d1 || sentidoSegunda is not { } d2) return null;

        // Uma linha que não chega até à distância do chanfro partia um extremo por um
        // comprimento inexistente: o mesmo erro do fillet, o mesmo teste salta-lhe por cima.
        if (distanciaPrimeira > ComprimentoDisponivel(primeira, intersecao.Value, d1)
            || distanciaSegunda  > ComprimentoDisponivel(segunda,  intersecao.Value, d2))
            return null;

        Point2 toque1 = Somar(intersecao.Value, d1, distanciaPrimeira);
        Point2 toque2 = Somar(intersecao.Value, d2, distanciaSegunda);
        // If both distances are zero, the touch points are the same point and the result is null.
        // A single zero distance still produces a chamfer.
        if (toque1.DistanceTo(toque2) < 1e-9) return null;   // distâncias a 0: é um canto vivo, não um chanfro

        return new FilletResult
        {
            PrimeiraAjustada = AjustarAte(primeira, intersecao.Value, d1, toque1),
            SegundaAjustada  = AjustarAte(segunda,  intersecao.Value, d2, toque2),
            Arco = null,
            Chanfro = new LineEntity
            {
                Layer = primeira.Layer,
                Color = primeira.Color,
                LineWeightMm = primeira.LineWeightMm,
                LineTypeName = primeira.LineTypeName,
                Start = toque1, End = toque2,
                IsModified = true,
            },
        };
    }

    /// <summary>
    /// Intersecção das rectas que contêm os dois segmentos, ou null se são
    /// paralelas. Não verifica se o ponto cai dentro dos segmentos: um vértice
    /// fora dos dois trechos também serve.
    /// </summary>
    private static Point2? InterseccaoDeRetas(LineEntity a, LineEntity b)
    {
        double dax = a.End.X - a.Start.X, day = a.End.Y - a.Start.Y;
        double dbx = b.End.X - b.Start.X, dby = b.End.Y - b.Start.Y;

        double det = dax * dby - day * dbx;
        // A determinant near zero means parallel or collinear lines. The same happens when either
        // line has zero length.
        if (Math.Abs(det) < 1e-12) return null;

        double difX = b.Start.X - a.Start.X;
        double difY = b.Start.Y - a.Start.Y;
        // t is the parameter along a, so t = 0 is a.Start and t = 1 is a.End.
        double t = (difX * dby - difY * dbx) / det;

        return new Point2(a.Start.X + t * dax, a.Start.Y + t * day);
    }
}
