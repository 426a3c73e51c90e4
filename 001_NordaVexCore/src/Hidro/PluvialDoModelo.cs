/*
 * Sizes rain drainage from the building model. Each roof's plan area gives a design flow, which is
 * split across the downpipe devices placed on or near that roof. On each level that flow is then
 * routed through the rain pipes to the nearest sand box, loading every pipe segment on the way.
 * Levantar does everything in one pass: roofs claim downpipes first, then for each level a pipe
 * graph is built, shortest paths from the sand boxes are walked back from every downpipe, and pipe
 * sizes, bends and sand-box spacing are checked. Invalid rain intensity or gutter slope throws;
 * every other problem becomes a text warning.
 */
namespace NordaVex.Core.Hidro;

using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

/// <summary>A ligação dos despejos pluviais modelados: as coberturas do modelo, a vazão de
/// projeto pela intensidade da chuva, e o lançamento da água pelos pontos de dreno criados
/// com o aparelho “Condutor pluvial” (ND 5.7.5). O programa não inventa onde a água desce:
/// o arquiteto marca o condutor vertical dentro de cada cobertura.</summary>
/// <remarks>A área é a do contorno (a projeção horizontal); o acréscimo da Figura 2 da
/// norma para superfícies inclinadas não é aplicado, e fica registrado. O condutor vertical
/// adota o diâmetro do horizontal da mesma vazão (no mínimo 70 mm), hipótese própria em vez
/// da leitura dos ábacos da Figura 3; o vertical escoa mais que o horizontal na mesma
/// declividade, o que fica do lado da segurança. A repartição da água entre os condutores
/// de uma mesma cobertura é igualitária.</remarks>
public static class PluvialDoModelo
{
    /// <summary>Projeção máxima de um condutor sobre uma cobertura (ND 4.5.1.a).</summary>
    public const double AlcanceDoCondutorM = 0.5;

    /// <summary>
    /// Passing a level limits every step, roofs included, to that level; otherwise all elements are
    /// used and the per-level loop runs once for each level present.
    /// </summary>
    public static LevantamentoPluvial Levantar(BuildingModel modelo, DrawingUnit unidade,
        double intensidadeMmH, int periodoDeRetornoAnos,
        MaterialDeCalha material = MaterialDeCalha.PlasticoFibrocimentoAcoMetaisNaoFerrosos,
        double declividadeDaCalha = 0.005,
        Level? pavimento = null)
    {
        if (intensidadeMmH <= 0)
            throw new ArgumentException("A intensidade da chuva tem de ser positiva.", nameof(intensidadeMmH));
        // The floor equals the parameter's default, so the default slope always passes.
        if (declividadeDaCalha < 0.005)
            throw new ArgumentException($"A norma pede declividade de calha de no mínimo {0.005:P1}.",
                nameof(declividadeDaCalha));

        IEnumerable<BuildingElement> todos = pavimento is null ? modelo.Elementos : modelo.Do(pavimento);
        List<BuildingElement> elementos = [.. todos];
        double rugosidade = Pluvial.RugosidadeDoMaterial(material);
        // Converts drawing units to metres; its inverse turns metre limits into drawing units.
        // With centimetres it is 0.01, so the 0.5 m reach becomes 50 units.
        double metrosPorUnidade = MeasurementUnits.MetrosPorUnidade(unidade);

        List<string> avisos = [];
        List<CoberturaPluvial> coberturas = [];
        List<DescidaPluvial> descidas = [];
        List<TuboPluvial> tubos = [];
        List<DistanciaPluvial> distancias = [];

        int numero = 0;
        List<DeviceElement> condutoresPluviais = [.. elementos.OfType<DeviceElement>()
            .Where(d => AparelhosDoCatalogo.DispositivoDe(d.Tipo) == DispositivoHidro.CondutorPluvial)];
        List<DeviceElement> caixasDeAreia = [.. elementos.OfType<DeviceElement>()
            .Where(d => AparelhosDoCatalogo.DispositivoDe(d.Tipo) == DispositivoHidro.CaixaDeAreia)];
        // Pool of downpipes no roof has claimed yet. Each roof removes what it takes, so a
        // downpipe near two roofs counts only for the first roof in element order. Whatever is
        // left at the end is reported as lying outside every roof.
        List<DeviceElement> emExcesso = [.. condutoresPluviais];
        // Maps each claimed downpipe to its roof name, level and carried flow in L/min; the item
        // named Uhc holds that flow, and the pipe graph accumulates it later.
        Dictionary<DeviceElement, (string Cobertura, string Pavimento, double Uhc)> condutoresDaConta = new();
        foreach (AreaElement cobertura in elementos.OfType<AreaElement>()
            .Where(a => a.Tipo.Especie == ElementKind.Cobertura))
        {
            // The counter advances before the empty-area check, so a skipped roof still uses up
            // its number and the names stay in step with the warnings.
            numero++;
            // Net plan area is the contour minus its holes, clamped at zero, so a roof fully
            // covered by holes is skipped with a warning.
            double areaDoPlano = GeometryUtils.PolygonArea(cobertura.Contorno)
                - cobertura.Furos.Sum(f => GeometryUtils.PolygonArea(f));
            double areaM2 = MeasurementUnits.ParaMetrosQuadrados(Math.Max(0, areaDoPlano), unidade);
            if (areaM2 <= 0)
            {
                avisos.Add($"Cobertura {numero}: contorno sem área.");
                continue;
            }
            string nome = $"Cobertura {numero}";
            double vazao = Pluvial.VazaoDeProjeto(intensidadeMmH, areaM2);

            // A downpipe belongs to this roof if it is on the same level and either inside the
            // contour or within 0.5 m of its edge, measured in drawing units.
            List<DeviceElement> condutores = emExcesso
                .Where(d => d.Pavimento == cobertura.Pavimento
                    && (GeometryUtils.PointInPolygon(d.Posicao, cobertura.Contorno)
                        || DistanciaAoContorno(d.Posicao, cobertura.Contorno) <= AlcanceDoCondutorM / metrosPorUnidade))
                .ToList();
            foreach (DeviceElement d in condutores)
                emExcesso.Remove(d);
            // With no downpipes the divisor stays 1, so one imagined downpipe takes all the water:
            // 300 L/min gives 100 each over three downpipes, and 300 over none.
            int n = Math.Max(1, condutores.Count);
            double porCondutor = vazao / n;
            double? diametroDaCalha = DiametroDaCalha(porCondutor, rugosidade, declividadeDaCalha);
            double? diametroDoTubo = Pluvial.DiametroDoCondutorHorizontal(porCondutor, rugosidade, declividadeDaCalha);
            if (diametroDaCalha is null)
                avisos.Add($"{nome}: {porCondutor:0} L/min por condutor passa da maior calha da Tabela 4 — lance mais condutores.");
            if (condutores.Count == 0)
                avisos.Add($"{nome}: nenhum condutor vertical lançado (APARELHO → \"Condutor pluvial\"); a conta supõe um só para toda a água.");
            foreach (DeviceElement d in condutores)
                condutoresDaConta[d] = (nome, cobertura.Pavimento, porCondutor);
            // The per-downpipe flow is stored only when real downpipes exist.
            coberturas.Add(new CoberturaPluvial(nome, cobertura.Pavimento, areaM2, vazao,
                diametroDaCalha, diametroDoTubo, condutores.Count, condutores.Count > 0 ? porCondutor : null));
        }
        if (coberturas.Count == 0)
            avisos.Add("O modelo não tem coberturas: lance a laje de cobertura ou o telhado.");

        List<DeviceElement> foraDasCoberturas = [.. emExcesso];
        if (foraDasCoberturas.Count > 0)
            avisos.Add($"{foraDasCoberturas.Count} condutor(es) vertical(is) fora de qualquer cobertura (a mais de {AlcanceDoCondutorM:0.0} m do contorno): não entram na conta.");
        // A 0.1 m snap distance in drawing units. It merges pipe ends and device points into
        // shared graph nodes and decides whether a bend sits at a sand box.
        double tolerancia = 0.1 / metrosPorUnidade;

        int curvas = 0;
        // Each level is its own network; a downpipe or sand box never connects to pipes on another
        // level.
        foreach (IGrouping<string, BuildingElement> grupo in elementos.GroupBy(e => e.Pavimento))
        {
            List<NetworkElement> tuboDoPavimento = [.. grupo.OfType<NetworkElement>()
                .Where(t => AparelhosDoCatalogo.SistemaDaRede(t.Tipo) == SistemaDeRede.Pluvial && t.Caminho.Count >= 2)];
            List<KeyValuePair<DeviceElement, (string Cobertura, string Pavimento, double Uhc)>> condutoresDoPavimento =
                [.. condutoresDaConta.Where(kv => kv.Key.Pavimento == grupo.Key)];
            List<DeviceElement> dreno = [.. caixasDeAreia.Where(c => c.Pavimento == grupo.Key)];
            if (tuboDoPavimento.Count == 0 && condutoresDoPavimento.Count == 0 && dreno.Count == 0)
                continue;

            GrafoDeTubos grafo = GrafoDeTubos.Construir(tuboDoPavimento,
                condutoresDoPavimento.Select(kv => kv.Key.Posicao)
                    .Concat(dreno.Select(c => c.Posicao)), tolerancia);
            // Sand boxes are labelled CA 1, CA 2 and so on in element order, and the numbering
            // restarts on every level.
            List<(DeviceElement CaixaDeAreia, int No, string Rotulo)> caixas = [.. dreno
                .Select((c, i) => (CaixaDeAreia: c, No: grafo.No(c.Posicao), Rotulo: $"CA {i + 1}"))];
            // Multi-source shortest path from all sand boxes on the level. For each node it gives
            // the distance to the nearest box, the edge arriving on that path and the box node the
            // path reaches.
            var (distancia, antecessora, raiz) = grafo.MenorCaminho([.. caixas.Select(x => x.No)]);

            foreach ((DeviceElement condutor, (string cobertura, string pavimentoDoCondutor, double uhc)) in condutoresDoPavimento)
            {
                int no = grafo.No(condutor.Posicao);
                // The downpipe reuses the horizontal sizing for its own flow, raised to at least
                // 70 mm; when no table row is large enough, the null also becomes 70.
                int diametroDaDescida = (int)Math.Max(
                    70,
                    Pluvial.DiametroDoCondutorHorizontal(uhc, rugosidade, declividadeDaCalha) ?? 70);
                // A downpipe with no route to a sand box is still listed, with no box and no
                // distance, which raises a warning later.
                if (double.IsPositiveInfinity(distancia[no]) || raiz[no] < 0)
                {
                    descidas.Add(new DescidaPluvial(cobertura, pavimentoDoCondutor, uhc, diametroDaDescida, null, null));
                    continue;
                }
                // Follows predecessor edges from the downpipe back to its box and adds this flow
                // to every segment passed, so a segment shared by several downpipes carries their
                // sum.
                int aresta = antecessora[no];
                int extremo = no;
                while (aresta >= 0)
                {
                    grafo.Arestas[aresta].Uhc += uhc;
                    extremo = grafo.OutroLado(aresta, extremo);
                    aresta = antecessora[extremo];
                }
                descidas.Add(new DescidaPluvial(cobertura, pavimentoDoCondutor, uhc, diametroDaDescida,
                    caixas.First(x => x.No == raiz[no]).Rotulo, distancia[no] * metrosPorUnidade));
            }

            // Edges are regrouped by the drawn pipe they came from, which gives one result per
            // drawn pipe.
            foreach ((NetworkElement Tubo, List<Aresta> Trechos) porTubo in grafo.Arestas
                .GroupBy(a => a.Tubo).Select(g => (Tubo: g.Key, Trechos: g.ToList())))
            {
                // A pipe is judged by its most loaded segment, and its length is the sum of its
                // segments' lengths.
                double pior = porTubo.Trechos.Max(a => a.Uhc);
                // A pipe type with no catalogue diameter is taken as DN 100.
                int diametroTracado = AparelhosDoCatalogo.DiametroDoTubo(porTubo.Tubo.Tipo) ?? 100;
                // An unloaded pipe needs no diameter; for a loaded pipe, null means no diameter in
                // the table is enough.
                double? diametroExigido = pior <= 0 ? null
                    : Pluvial.DiametroDoCondutorHorizontal(pior, rugosidade, declividadeDaCalha);
                tubos.Add(new TuboPluvial(grupo.Key, diametroTracado,
                    porTubo.Trechos.Sum(a => a.Comprimento) * metrosPorUnidade, pior, (int?)diametroExigido));
                // Inner vertices where the path turns by 22.5 degrees or more count as bends,
                // unless a sand box lies within the snap tolerance of that vertex.
                for (int i = 1; i < porTubo.Tubo.Caminho.Count - 1; i++)
                    if (GrafoDeTubos.Giro(porTubo.Tubo.Caminho[i - 1], porTubo.Tubo.Caminho[i],
                        porTubo.Tubo.Caminho[i + 1]) >= 22.5)
                        if (!dreno.Any(c => c.Posicao.DistanceTo(porTubo.Tubo.Caminho[i]) <= tolerancia))
                            curvas++;
            }

            HashSet<int> notaveis = [.. caixas.Select(x => x.No)];
            foreach ((DeviceElement CaixaDeAreia, int No, string Rotulo) caixa in caixas)
            {
                // Lists the sand boxes reachable from this one, with the other boxes acting as
                // stopping nodes.
                foreach (var (outroNo, metros, _) in grafo.Alcancar(caixa.No, caixas.Select(x => x.No), notaveis))
                {
                    (DeviceElement _, _, string rotuloOutro) = caixas.First(x => x.No == outroNo);
                    // Each pair is found from both ends, so only the ordinal-smaller label is kept
                    // first. The 1e-9 margin lets a spacing of exactly 20 m pass.
                    if (string.CompareOrdinal(caixa.Rotulo, rotuloOutro) <= 0)
                        distancias.Add(new DistanciaPluvial(caixa.Rotulo, rotuloOutro,
                            metros * metrosPorUnidade, metros * metrosPorUnidade <= 20 + 1e-9));
                }
            }
        }

        foreach (DescidaPluvial descida in descidas.Where(d => d.Caixa is null))
            avisos.Add($"{descida.Cobertura}: um condutor vertical não tem tubo até uma caixa de areia; a ligação do vertical ao horizontal leva caixa de areia ou inspeção (5.7.5).");
        // A descent with no box has a null distance, which compares false against 20, so it is
        // reported only by the warning above.
        foreach (DescidaPluvial descida in descidas.Where(d => d.DistanciaAteACaixaM > 20))
            avisos.Add($"{descida.Cobertura}: {descida.DistanciaAteACaixaM:0.0} m do condutor até a caixa de areia; no máximo 20 m (5.7.4).");
        foreach (DistanciaPluvial distancia in distancias.Where(d => !d.Atende))
            avisos.Add($"{distancia.De} a {distancia.Ate}: {distancia.Metros:0.0} m; caixas de areia a cada 20 m no máximo (5.7.4).");
        foreach (TuboPluvial tubo in tubos.Where(t => !t.Atende))
            avisos.Add(tubo.DnExigido is { } exigido
                ? $"Tubo pluvial DN {tubo.DnTracado} ({tubo.Pavimento}) leva {tubo.VazaoLMin:0} L/min: a Tabela 4 pede DN {exigido} ou mais na declividade de {declividadeDaCalha:P1}."
                : $"Tubo pluvial DN {tubo.DnTracado} ({tubo.Pavimento}) leva {tubo.VazaoLMin:0} L/min, mais que a maior linha da Tabela 4.");
        if (curvas > 0)
            avisos.Add($"{curvas} mudança(s) de direção em tubo pluvial sem caixa de areia (ou inspeção) (5.7.3 e 5.7.4).");
        if (descidas.Count > 0)
            avisos.Add("O tubo vertical dos condutores NÃO entra no quantitativo (o comprimento depende da altura da cobertura, que o ponto não carrega).");
        avisos.Add("Área = projeção horizontal; o acréscimo da Figura 2 da norma não é calculado. O condutor vertical adota o diâmetro do horizontal da mesma vazão, no mínimo 70 mm (a Figura 3, ábacos, não está transcrita; o vertical escoa mais que o horizontal a 0,5%: lado seguro). A água de cada cobertura é repartida por igual entre os condutores dentro dela (hipótese do programa).");

        // The totals include only roofs that had area.
        return new LevantamentoPluvial(coberturas, coberturas.Sum(c => c.AreaM2), coberturas.Sum(c => c.VazaoLMin),
            intensidadeMmH, periodoDeRetornoAnos, avisos, descidas, tubos, distancias);
    }

    /// <summary>
    /// Shortest distance from p to the closed outline, in drawing units. Each edge, including the
    /// one from the last vertex back to the first, gets p's projection clamped to [0,1], and a
    /// zero-length edge uses its start point. An empty contour yields positive infinity.
    /// </summary>
    private static double DistanciaAoContorno(Point2 p, IReadOnlyList<Point2> contorno)
    {
        double melhor = double.PositiveInfinity;
        for (int i = 0; i < contorno.Count; i++)
        {
            Point2 a = contorno[i];
            Point2 b = contorno[(i + 1) % contorno.Count];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double c = dx * dx + dy * dy;
            double t = c < 1e-24 ? 0
                : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / c, 0, 1);
            melhor = Math.Min(melhor, p.DistanceTo(new Point2(a.X + t * dx, a.Y + t * dy)));
        }
        return melhor;
    }

    /// <summary>
    /// Returns the first Table 4 diameter whose semicircular gutter at this roughness and slope
    /// carries at least the flow; null means one downpipe takes more water than any listed gutter
    /// can carry.
    /// </summary>
    private static double? DiametroDaCalha(double vazaoLMin, double n, double declividade)
    {
        foreach (double diametro in Pluvial.DiametrosDaTabela4Mm)
            if (Pluvial.CalhaSemicircular(diametro, n, declividade) >= vazaoLMin)
                return diametro;
        return null;
    }
}
