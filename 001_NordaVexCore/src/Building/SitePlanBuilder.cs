/*
 * Builds a site plan from a building model and a lot outline. It computes the lot area, the built
 * area and the projected area in square metres, then adds drawing entities to the result: the lot,
 * its side lengths, the floor outlines with optional hatching, setback dimensions, a north arrow
 * and an area table. Gerar checks the lot, collects per-level outlines through Pavimentos, sets
 * the areas and only then calls Desenhar. Desenhar fans out to Recuos, Norte and Quadro, and
 * Quadro reads the areas already stored on the result. Areas scale by the square of
 * MetrosPorUnidade, and lengths scale linearly.
 */
using System.Globalization;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

/// <summary>
/// Implantação: a planta de situação do lote com a área construída, as áreas
/// do quadro de áreas, a taxa de ocupação e os recuos medidos até a divisa
/// mais próxima de cada parte.
///
/// Os recuos saem da menor distância entre os vértices da construção e cada
/// aresta do lote; o rumo de cada recuo sai da normal da divisa, apontando
/// para fora do lote.
/// </summary>
public static class SitePlanBuilder
{
    /// <summary>
    /// Gera a implantação a partir dos pisos do <paramref name="modelo"/>.
    ///
    /// O <paramref name="lote"/> é o contorno da divisa, em unidades do
    /// desenho.
    /// </summary>
    public static SitePlanResult Gerar(
        BuildingModel modelo,
        IReadOnlyList<Point2> lote,
        Document documento,
        SitePlanOptions opcoes)
    {
        var resultado = new SitePlanResult();
        double metrosPorUnidade = opcoes.MetrosPorUnidade;

        // With fewer than three vertices no area can be formed, so the method returns at once with
        // only the warning set and nothing drawn.
        if (lote.Count < 3)
        {
            resultado.Aviso = "O lote precisa de um contorno fechado com pelo menos três lados.";
            return resultado;
        }

        // Area scales by the square of the unit factor: with MetrosPorUnidade 0.01, a polygon of
        // 200000 square units gives 20 m².
        resultado.AreaDoLoteM2 =
            GeometryUtils.PolygonArea(lote) * metrosPorUnidade * metrosPorUnidade;

        // Área construída: a soma do piso de cada pavimento; a projeção da
        // edificação é o maior deles.
        var pavimentos = Pavimentos(modelo, metrosPorUnidade);
        // All polygons of all levels are flattened into one list, so the setbacks and the hatching
        // consider every floor together.
        var construcao = pavimentos
            .SelectMany(p => p.Poligonos)
            .ToList();

        // A sum of per-level areas, not a union. For levels of 100 m² and 80 m², the built area is
        // 180 and the projection is 100, the largest single level.
        resultado.AreaConstruidaM2 = pavimentos.Sum(p => p.AreaM2);
        resultado.AreaProjetadaM2 = pavimentos.Count > 0
            ? pavimentos.Max(p => p.AreaM2)
            : 0.0;

        // The warning does not stop the drawing: the lot, its side lengths, the north arrow and
        // the table are still produced, and Recuos returns early.
        if (construcao.Count == 0)
        {
            resultado.Aviso = "O modelo não tem laje nem piso, então não há área construída a apurar. Desenhe o piso de cada pavimento com LAJE — é dele que a taxa de ocupação sai.";
        }

        // This must run after the areas are assigned, because Quadro prints them from the result.
        Desenhar(resultado, lote, pavimentos, construcao, documento, opcoes);
        return resultado;
    }

    /// <summary>
    /// Contorno do piso de cada pavimento, para o desenho e para o quadro.
    /// Sem piso desenhado, vale a laje do pavimento; sem nenhum dos dois, o
    /// pavimento fica de fora.
    /// </summary>
    private static List<(Level Nivel, List<List<Point2>> Poligonos, double AreaM2)> Pavimentos(
        BuildingModel modelo, double metrosPorUnidade)
    {
        var pavimentos = new List<(Level, List<List<Point2>>, double)>();

        foreach (Level nivel in modelo.Pavimentos)
        {
            // Elements with fewer than three contour points are dropped before any choice between
            // floor and slab.
            List<AreaElement> areas = modelo.Do(nivel)
                .OfType<AreaElement>()
                .Where(a => a.Contorno.Count >= 3)
                .ToList();

            List<AreaElement> pisos = areas
                .Where(a => a.Tipo.Especie == ElementKind.Piso)
                .ToList();

            // A slab is used only when the level has no floor element at all; a level with at
            // least one floor ignores its slabs.
            if (pisos.Count == 0)
            {
                pisos = areas
                    .Where(a => a.Tipo.Especie == ElementKind.Laje)
                    .ToList();
            }

            // A level with neither is skipped, so it gets no row in the area table and adds
            // nothing to the totals.
            if (pisos.Count == 0)
            {
                continue;
            }

            double areaM2 = pisos.Sum(a => a.AreaEmPlanta) * metrosPorUnidade * metrosPorUnidade;
            // Each contour is copied with ToList, so later drawing works on lists owned by this
            // result.
            pavimentos.Add((nivel, pisos.Select(a => a.Contorno.ToList()).ToList(), areaM2));
        }

        return pavimentos;
    }

    // Desenho: o lote, a construção, as cotas dos lados, os recuos, o norte e
    // o quadro de áreas.
    private static void Desenhar(
        SitePlanResult resultado,
        IReadOnlyList<Point2> lote,
        List<(Level Nivel, List<List<Point2>> Poligonos, double AreaM2)> pavimentos,
        List<List<Point2>> construcao,
        Document documento,
        SitePlanOptions opcoes)
    {
        double metrosPorUnidade = opcoes.MetrosPorUnidade;
        // Text height is given in metres and converted to drawing units: 0.25 m at 0.01 metres per
        // unit gives 25 units.
        double altura = opcoes.AlturaDoTextoM / metrosPorUnidade;

        // Layers are ensured by name on the document before any entity refers to them, even when a
        // layer ends up unused.
        Layer camadaLote = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-TERRENO");
        Layer camadaParede = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-PAREDE");
        Layer camadaHachura = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-HACHURA");
        Layer camadaCota = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-COTA");
        Layer camadaTexto = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-TEXTO");

        if (opcoes.DesenharOLote)
        {
            resultado.Entidades.Add(Polilinha(camadaLote, lote, 0.6));
        }

        // Cota de cada divisa do lote.
        for (int i = 0; i < lote.Count; i++)
        {
            Point2 de = lote[i];
            // The modulo pairs the last vertex with the first, which closes the outline.
            Point2 ate = lote[(i + 1) % lote.Count];
            double comprimentoM = de.DistanceTo(ate) * metrosPorUnidade;
            // Zero-length sides, such as repeated vertices, get no length label.
            if (comprimentoM < 1e-6)
            {
                continue;
            }

            Point2 meio = de.MidPoint(ate);
            double angulo = Math.Atan2(ate.Y - de.Y, ate.X - de.X);
            // O texto nunca sai de cabeça para baixo.
            if (angulo > Math.PI / 2 || angulo < -Math.PI / 2)
            {
                // Angles outside ±90° are turned half a circle: a side running at -135° is
                // labelled at 45°, so the text reads left to right.
                angulo += Math.PI;
            }

            // The label is lifted by 0.4 of the text height along the drawing's Y axis, whatever
            // the rotation.
            resultado.Entidades.Add(new TextEntity
            {
                Layer = camadaLote,
                Color = camadaLote.Color,
                Value = Metros(comprimentoM) + " m",
                Position = new Point2(meio.X, meio.Y + altura * 0.4),
                Height = altura,
                Rotation = angulo
            });
        }

        // Construção em planta, hachurada.
        foreach (List<Point2> poligono in construcao)
        {
            resultado.Entidades.Add(Polilinha(camadaParede, poligono, 0.5));

            if (opcoes.Hachurar)
            {
                // The scale makes the hatch lines land 0.30 m apart. At 0.01 metres per unit it is
                // 0.30 / 0.03175 ≈ 9.45, and 9.45 × 3.175 ≈ 30 units, which is 0.30 m.
                var hachura = new HatchEntity
                {
                    Layer = camadaHachura,
                    Color = camadaHachura.Color,
                    PatternName = "ANSI31",
                    // A hachura ANSI31 rende 3,175 mm de espaçamento.
                    PatternScale = 0.30 / (3.175 * opcoes.MetrosPorUnidade)
                };
                // The loop receives its own copy of the polygon, separate from the outline
                // polyline.
                hachura.Loops.Add(poligono.ToList());
                resultado.Entidades.Add(hachura);
            }
        }

        Recuos(resultado, lote, construcao, camadaCota, altura, metrosPorUnidade);
        Norte(resultado, lote, camadaTexto, altura);
        Quadro(resultado, pavimentos, lote, camadaTexto, opcoes);
    }

    // Recuo da construção até cada divisa: a menor distância de um vértice da
    // construção à aresta do lote.
    private static void Recuos(
        SitePlanResult resultado,
        IReadOnlyList<Point2> lote,
        List<List<Point2>> construcao,
        Layer camadaCota,
        double altura,
        double metrosPorUnidade)
    {
        if (construcao.Count == 0)
        {
            return;
        }

        for (int i = 0; i < lote.Count; i++)
        {
            Point2 a = lote[i];
            Point2 b = lote[(i + 1) % lote.Count];
            if (a.DistanceTo(b) < 1e-9)
            {
                continue;
            }

            // double.MaxValue marks that no vertex has been measured yet for this side.
            double distancia = double.MaxValue;
            Point2 pontoDaDivisa = default;
            foreach (List<Point2> poligono in construcao)
            {
                foreach (Point2 vertice in poligono)
                {
                    // Only construction vertices are measured against the side, not construction
                    // edges.
                    double d = GeometryUtils.DistanceToSegment(vertice, a, b);
                    if (d < distancia)
                    {
                        distancia = d;
                        pontoDaDivisa = vertice;
                    }
                }
            }

            // The distance stays at the sentinel only if no vertex was examined, and then the side
            // gets no setback.
            if (distancia == double.MaxValue)
            {
                continue;
            }

            // The foot of the perpendicular on the lot side is the other end of the setback
            // dimension.
            Point2 pontoNoLote = GeometryUtils.ClosestPointOnSegment(pontoDaDivisa, a, b);
            // (-dy, dx) is the side direction turned 90° counterclockwise; Rumo flips it if it
            // points into the lot.
            string rumo = Rumo(new Point2(-(b.Y - a.Y), b.X - a.X), lote, a.MidPoint(b));
            double distanciaMetros = distancia * metrosPorUnidade;

            // Every measured side is recorded, including zero setbacks where a vertex touches the
            // boundary.
            resultado.Recuos.Add(new Recuo(rumo, distanciaMetros, pontoNoLote, pontoDaDivisa));

            // A zero-length dimension cannot be drawn, so a touching vertex gets a record but no
            // dimension.
            if (distancia < 1e-9)
            {
                continue;
            }

            resultado.Entidades.Add(new DimensionEntity
            {
                Layer = camadaCota,
                Color = camadaCota.Color,
                First = pontoNoLote,
                Second = pontoDaDivisa,
                LinePosition = pontoNoLote.MidPoint(pontoDaDivisa),
                MeasurementAngle = Math.Atan2(pontoDaDivisa.Y - pontoNoLote.Y,
                                              pontoDaDivisa.X - pontoNoLote.X),
                TextHeight = altura,
                ArrowSize = altura * 0.6
            });
        }
    }

    // Rumo da divisa: 8 direções da bússola, pela normal da divisa voltada
    // para fora do lote.
    private static string Rumo(Point2 normal, IReadOnlyList<Point2> lote, Point2 meioDaDivisa)
    {
        // Aponta para fora do lote.
        bool paraDentro = GeometryUtils.PointInPolygon(
            new Point2(meioDaDivisa.X + normal.X * 1e-4, meioDaDivisa.Y + normal.Y * 1e-4), lote);
        // The probe point is 1e-4 times the unnormalised normal away from the side's midpoint, so
        // the offset grows with the side's length. If the probe falls inside the lot, the normal
        // is reversed.
        if (paraDentro)
        {
            normal = new Point2(-normal.X, -normal.Y);
        }

        double angulo = Math.Atan2(normal.Y, normal.X);
        string[] rumos = { "Leste", "Nordeste", "Norte", "Noroeste", "Oeste", "Sudoeste", "Sul", "Sudeste" };
        // The angle is rounded to the nearest multiple of 45°, one step per entry of rumos,
        // starting at Leste. A normal of (0, 1) gives π/2, index 2, Norte. The % 8 folds a rounded
        // value of 8 back to Leste.
        int indice = (int)Math.Round(GeometryUtils.NormalizeAngle(angulo) / (Math.PI / 4)) % 8;
        return rumos[indice];
    }

    private static void Norte(
        SitePlanResult resultado,
        IReadOnlyList<Point2> lote,
        Layer camadaTexto,
        double altura)
    {
        // The box around the lot places the arrow beside the drawing instead of over it.
        BoundingBox caixa = BoundingBox.Vazia;
        foreach (Point2 ponto in lote)
        {
            caixa.Incluir(ponto);
        }

        double tamanho = altura * 2.0;
        // The arrow sits two arrow sizes to the right of the lot, with its tip level with the
        // lot's top edge.
        Point2 origem = new Point2(caixa.MaxX + tamanho * 2.0, caixa.MaxY - tamanho);
        var seta = new PolylineEntity
        {
            Layer = camadaTexto,
            Color = camadaTexto.Color,
            IsClosed = true,
            LineWeightMm = 0.5
        };
        // Ponta voltada para o Norte, que é o eixo Y do desenho.
        Point2[] formato =
        {
            new Point2(origem.X, origem.Y + tamanho),
            new Point2(origem.X + tamanho * 0.45, origem.Y - tamanho),
            new Point2(origem.X, origem.Y - tamanho * 0.5),
            new Point2(origem.X - tamanho * 0.45, origem.Y - tamanho)
        };
        foreach (Point2 ponto in formato)
        {
            seta.Vertices.Add(new PolylineVertex(ponto));
        }

        resultado.Entidades.Add(seta);
        // The "N" sits just above the arrow tip at +tamanho and is shifted left by about half a
        // character.
        resultado.Entidades.Add(new TextEntity
        {
            Layer = camadaTexto,
            Color = camadaTexto.Color,
            Value = "N",
            Position = new Point2(origem.X - altura * 0.35, origem.Y + tamanho * 1.2),
            Height = altura
        });
    }

    private static void Quadro(
        SitePlanResult resultado,
        List<(Level Nivel, List<List<Point2>> Poligonos, double AreaM2)> pavimentos,
        IReadOnlyList<Point2> lote,
        Layer camadaTexto,
        SitePlanOptions opcoes)
    {
        double metrosPorUnidade = opcoes.MetrosPorUnidade;
        double altura = opcoes.AlturaDoTextoM / metrosPorUnidade;
        var tabela = new TableSpec
        {
            AlturaDoTexto = altura,
            AlturaDaLinha = altura * 2.2
        };
        tabela.Cabecalho.Add("QUADRO DE ÁREAS");
        tabela.Cabecalho.Add("m²");
        // Column widths follow the text height, so the table keeps its proportions at any unit or
        // text size.
        tabela.Larguras.Add(altura * 22);
        tabela.Larguras.Add(altura * 9);

        tabela.Linhas.Add(new List<string> { "Área do lote", Metros(resultado.AreaDoLoteM2) });
        // There is one row per level that has a floor or slab, in the order of modelo.Pavimentos.
        foreach ((Level nivel, _, double areaM2) in pavimentos)
        {
            tabela.Linhas.Add(new List<string> { "Área construída — " + nivel.Nome, Metros(areaM2) });
        }

        tabela.Linhas.Add(new List<string> { "Área construída total", Metros(resultado.AreaConstruidaM2) });
        tabela.Linhas.Add(new List<string> { "Projeção da edificação", Metros(resultado.AreaProjetadaM2) });
        // The limit is appended only when the option is positive, so zero or a negative value
        // hides it.
        tabela.Linhas.Add(new List<string>
        {
            "Taxa de ocupação",
            Percentagem(resultado.TaxaDeOcupacao) +
                (opcoes.TaxaDeOcupacaoMaxima > 0 ? " (máx. " + Percentagem(opcoes.TaxaDeOcupacaoMaxima) + ")" : "")
        });
        // The coefficient is formatted with Metros only to get two decimals with a comma; it is
        // not a length.
        tabela.Linhas.Add(new List<string>
        {
            "Coef. de aproveitamento",
            Metros(resultado.CoeficienteDeAproveitamento) +
                (opcoes.CoeficienteMaximo > 0 ? " (máx. " + Metros(opcoes.CoeficienteMaximo) + ")" : "")
        });

        BoundingBox caixa = BoundingBox.Vazia;
        foreach (Point2 ponto in lote)
        {
            caixa.Incluir(ponto);
        }

        // The anchor is to the right of the lot, and the vertical offset equals the height of all
        // rows plus the header above the lot's lowest point.
        resultado.Entidades.AddRange(TableBuilder.Build(
            tabela, new Point2(caixa.MaxX + altura * 4, caixa.MinY + tabela.AlturaDaLinha * (tabela.Linhas.Count + 1)), camadaTexto));
    }

    // Polyline espessa, fechada — o lote e a construção.
    private static PolylineEntity Polilinha(Layer camada, IEnumerable<Point2> pontos, double espessuraMm)
    {
        // A closed polyline with the given line weight, taking the layer's colour.
        var entidade = new PolylineEntity
        {
            Layer = camada,
            Color = camada.Color,
            IsClosed = true,
            LineWeightMm = espessuraMm
        };
        foreach (Point2 ponto in pontos)
        {
            entidade.Vertices.Add(new PolylineVertex(ponto));
        }

        return entidade;
    }

    private static string Metros(double valor)
    {
        // The format uses a fixed two decimals and no thousands separator, and the invariant point
        // becomes a comma: 12.5 becomes "12,50".
        return valor.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    private static string Percentagem(double fracao)
    {
        // The fraction becomes a percentage with one decimal: 0.4567 gives "45,7%".
        return (fracao * 100.0).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + "%";
    }
}
