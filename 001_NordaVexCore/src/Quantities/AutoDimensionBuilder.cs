namespace NordaVex.Core.Quantities;

using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

/// <summary>
/// Encadeia cotas a partir de vértices já escolhidos.
///
/// Isto <b>não</b> detecta paredes e não faz nenhum reconhecimento de desenho. Recebe os pontos de referência que o usuário
/// selecionar, ou os extrai de entidades que já existem no desenho com <see cref="PontosDe"/>.
///
/// A cadeia é ordenada ao longo do eixo dado e a cota total, quando pedida, fica afastada da linha de cota.
/// </summary>
public static class AutoDimensionBuilder
{
    /// <summary>Fração do comprimento total do eixo abaixo da qual dois pontos são tratados como um só.</summary>
    public const double FracaoDeAgrupamento = 0.002;

    /// <summary>
    /// Cadeia de cotas sobre um eixo. <paramref name="anguloDaMedida"/> é a direção que a medida toma. Os pontos são
    /// projetados nesse eixo, ordenados e agrupados quando estão próximos demais.
    /// </summary>
    public static List<DimensionEntity> Encadear(
        IReadOnlyList<Point2> pontos, double anguloDaMedida, Point2 linhaDeCota,
        Layer camada, double alturaDoTexto, DimensionStyle? estilo = null, bool comTotal = true)
    {
        // Fewer than two distinct positions along the axis give nothing to measure, so an empty
        // list is returned.
        var cadeia = new List<DimensionEntity>();
        var agrupados = Agrupar(pontos, anguloDaMedida);
        if (agrupados.Count < 2)
            return cadeia;

        for (int i = 0; i < agrupados.Count - 1; i++)
            cadeia.Add(Criar(agrupados[i], agrupados[i + 1], anguloDaMedida, linhaDeCota, camada, alturaDoTexto, estilo));

        // With only two points the total would repeat the single dimension, so it is added from
        // three points up.
        if (comTotal && agrupados.Count > 2)
        {
            // A cota total fica uma fileira adiante, a três alturas de texto da cadeia.
            var totalNaLinha = Afastar(linhaDeCota, anguloDaMedida, alturaDoTexto * 3);
            // Spans from the first to the last grouped point, so it equals the sum of the chain.
            cadeia.Add(Criar(agrupados[0], agrupados[^1], anguloDaMedida, totalNaLinha, camada, alturaDoTexto, estilo));
        }
        return cadeia;
    }

    /// <summary>
    /// Pontos-âncora de medida de entidades já existentes: os pontos de snap de extremidade e de inserção.
    /// </summary>
    public static List<Point2> PontosDe(IEnumerable<Entity> entidades)
    {
        var pontos = new List<Point2>();
        foreach (var entidade in entidades)
            foreach (var p in entidade.GetSnapPoints())
                if (p.Kind is SnapKind.Endpoint or SnapKind.Insertion)
                    pontos.Add(p.Point);
        return pontos;
    }

    /// <summary>Eixo sugerido a partir da caixa de uma seleção: horizontal quando a largura é a maior dimensão, vertical caso contrário.</summary>
    public static double DirecaoSugerida(BoundingBox caixa) =>
        caixa.Largura >= caixa.Altura ? 0.0 : Math.PI / 2.0;

    // ---------------------------------------------------------------
    //  Internos
    // ---------------------------------------------------------------

    internal static List<Point2> Agrupar(IReadOnlyList<Point2> pontos, double angulo)
    {
        // Guards the ordenados[0] and [^1] access below.
        if (pontos.Count == 0) return new List<Point2>();

        var cos = Math.Cos(angulo);
        var sen = Math.Sin(angulo);
        // Projeção ao longo do eixo: a coordenada que de fato separa as cotas da cadeia.
        var ordenados = pontos.Select(p => (Ponto: p, Eixo: p.X * cos + p.Y * sen)).OrderBy(x => x.Eixo).ToList();
        var comprimento = ordenados[^1].Eixo - ordenados[0].Eixo;
        // Tolerance scales with the chain: a 10 000-unit span merges points within 20 units. The
        // 1e-9 floor keeps coincident points merging when the span is zero.
        var tol = Math.Max(comprimento * FracaoDeAgrupamento, 1e-9);

        var saida = new List<Point2> { ordenados[0].Ponto };
        double ultimo = ordenados[0].Eixo;
        foreach (var (p, eixo) in ordenados.Skip(1))
        {
            // Compared with the last kept point, not the previous one, so a run of close points
            // cannot creep past the tolerance.
            if (eixo - ultimo <= tol) continue;   // na mesma posição ao longo do eixo: a medida é a mesma

            // The first point of each cluster in axis order is the one kept, so the dimension's
            // vertex is that point.
            saida.Add(p);
            ultimo = eixo;
        }
        return saida;
    }

    private static DimensionEntity Criar(Point2 a, Point2 b, double angulo, Point2 linha, Layer camada, double altura, DimensionStyle? estilo) =>
        new()
        {
            Layer = camada,
            Color = camada.Color,
            First = a,
            Second = b,
            LinePosition = linha,
            MeasurementAngle = angulo,
            TextHeight = altura,
            Style = estilo,
            ArrowSize = estilo?.SetaParaAltura(altura) ?? altura * 0.6,
        };

    /// <summary>Desloca o ponto perpendicularmente à direção da medida.</summary>
    private static Point2 Afastar(Point2 p, double angulo, double distancia) =>
        new(p.X - Math.Sin(angulo) * distancia, p.Y + Math.Cos(angulo) * distancia);
}
