/*
 * Sizes the reinforced-concrete structure of a house storey by storey, starting at the highest
 * elevation and ending at the lowest. On each storey it lays out the slabs and merges collinear
 * beams into continuous chains. Slab-edge, cantilever and wall loads are spread over the chain
 * spans, and each chain's reactions and end moments are summed onto its columns. Columns then get
 * designed, and their axial loads pass down to the next storey through a dictionary keyed by plan
 * position. With wind data, a space-frame pass resizes columns and beams before footings are sized
 * under the lowest columns, so the footings use the resized columns. The rebar schedule's mass
 * finally replaces the running steel estimate, and Relatorio turns the result into the text
 * summary.
 */
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NordaVex.Structural.Building;

/// <summary>
/// Dimensionamento assistido da estrutura de concreto de uma residência.
///
/// A ordem é lajes → vigas → pilares → pórtico espacial (com vento) → sapatas, do pavimento mais alto ao mais baixo. Cada passo usa as
/// ações e as reações do anterior: a carga dos pilares de cima desce para os de baixo, e a fundação só é calculada depois dela.
/// </summary>
public static class EstruturaDeConcreto
{
    // Cadeias de vigas: vigas colineares que se tocam nas pontas viram uma só viga contínua, apoiada nos pilares que caem sobre ela.
    //
    // A carga da viga é o seu peso próprio, a reação das lajes (área de influência pelas charneiras de 14.7.6.1) na faixa da viga, a reação
    // e o momento de torção das lajes em balanço e o peso das paredes do pavimento de cima sobre ela.

    private const double Gama = 1.4;

    /// <param name="modelo">A planta da residência (paredes, pilares, vigas e lajes, com os pavimentos empilhados).</param>
    /// <param name="unidade">A unidade do desenho (para converter para metros).</param>
    /// <param name="dados">As lajes, as ações e o solo.</param>
    public static ResultadoDaResidencia Calcular(BuildingModel modelo, DrawingUnit unidade, DadosDaResidencia dados)
    {
        // Every drawing coordinate is multiplied by m before use, so chains, load lines, position
        // keys and frame data are all in metres.
        double m = MeasurementUnits.MetrosPorUnidade(unidade);                    // metros por unidade de desenho
        // One concrete grade, from the slab fck with granite aggregate, is shared by every slab,
        // beam, column, ground beam and footing.
        var concreto = ConcreteGrade.De(dados.Lajes.FckMpa, AgregadoGraudo.Granito);

        // Warnings from every step land here, most of them prefixed with the storey name so the
        // report can say where each one comes from.
        var avisos = new List<string>();

        // Pavimentos do mais alto ao mais baixo.
        var niveis = modelo.Pavimentos.OrderByDescending(p => p.CotaM).ToList();
        // A model without storeys still runs the loop once, over a single unnamed level.
        if (niveis.Count == 0)
        {
            // Um modelo sem pavimento: um único nível sem nome
            niveis.Add(new Level { Nome = "" });
        }

        var lajesTodas = new List<LajeLancada>();
        var vigasTodas = new List<VigaCalculada>();
        var pilaresTodos = new List<PilarCalculado>();
        // The key is the column centre rounded to whole centimetres, so a column directly under
        // another one inherits that column's design load Nd and service load Ns. Columns offset by
        // more than the rounding start again from zero.
        var dimensionadosPorPosicao = new Dictionary<(long, long), (double, double)>(); // posição do pilar → carga acumulada (Nd, Ns) dos pavimentos de cima
        // Sums the slab and cantilever loads (G + Q) times area or support length, and the report
        // prints it beside the column reactions as an equilibrium check.
        double cargaTotalDasLajes = 0;

        // As quantidades da estrutura
        double vol = 0, forma = 0, aco = 0;
        // Os pilares do nível mais baixo (o das sapatas): (dimensionamento, o desenho que descreve o pilar).
        var pilaresDoNivelMaisBaixo = new List<(PilarCalculado Pilar, ColumnElement Colunha)>();
        // Holds one entry per beam chain that has at least one span, in the form the space frame
        // takes.
        var pilaresDasVigas = new List<VigaParaPortico>();
        var baldramesAbaixo = new List<BaldrameCalculado>();
        // Grows in step with pilaresDasVigas, so the index a frame beam carries also finds its
        // designed VigaCalculada here.
        var resDasVigasDoPortico = new List<VigaCalculada>();
        var paineisDoPortico = new List<PainelParaPortico>();
        var balancos = new List<BalancoCalculado>();

        // Storeys go from highest to lowest, so each storey's column loads are already in
        // dimensionadosPorPosicao when the storey below reads them.
        for (int i = 0; i < niveis.Count; i++)
        {
            var nivel = niveis[i];
            // niveis[i - 1] is the storey handled on the previous pass, which is the higher one.
            // Its walls stand on this storey's beams.
            var nivelAbaixo = i > 0 ? niveis[i - 1] : null;
            // ehTopo is true only on the last pass, which is the lowest storey. Ground beams are
            // designed only there, and only its columns receive footings.
            bool ehTopo = i == niveis.Count - 1;

            // — Lajes do nível —
            var lajesDoNivel = LancamentoDeLajes.Lancar(modelo, unidade, dados.Lajes, nivel);
            lajesTodas.AddRange(lajesDoNivel);
            foreach (var la in lajesDoNivel) avisos.AddRange(la.Avisos.Select(a => $"[{nivel.Nome}] Laje: {a}"));

            // Beams and columns come from the storey being processed. The walls come from the
            // storey above.
            var vigasDoNivel = modelo.Do(nivel).OfType<BeamElement>().ToList();
            var pilaresDoNivel = modelo.Do(nivel).OfType<ColumnElement>().ToList();

            // — Cadeias de vigas: as vigas colineares do nível, cada uma como viga contínua —
            var cadeias = MontarCadeias(vigasDoNivel, m, avisos, nivel.Nome);

            // A largura da cadeia é a média das espessuras das vigas.
            foreach (var c in cadeias)
            {
                // The chain width is the plain average of its beams' thicknesses. For example,
                // beams of 12 and 14 cm give a 13 cm chain.
                c.Bw = c.Vigas.Average(v => v.Tipo.EspessuraM);
            }

            // A altura da cadeia é a média das larguras desenhadas (30 cm onde não há).
            foreach (var c in cadeias)
            {
                // A drawn width of zero or less counts as 30 cm in the average, so an
                // undimensioned beam still starts with a usable depth.
                c.H = c.Vigas.Average(v => v.Tipo.LarguraM > 0 ? v.Tipo.LarguraM : 0.30);
            }

            // Each entry is a segment in metres with its G and Q load per metre.
            // DefinirApoiosECargas later projects these segments onto every chain.
            var linhasDoNivel = new List<(Point2, Point2, double, double)>();                    // cada borda de laje ou parede: o trecho, a carga G e a carga Q por metro
            var torsoesDoNivel = new List<(Point2, Point2, double, double, Point2)>();         // idem com o momento de torção G e Q por metro e a normal do balanço

            // Cantilever slabs load the beam along their support line both vertically and in
            // torsion.
            foreach (var bal in LancamentoDeLajes.LancarBalancos(modelo, unidade, dados.Lajes, nivel))
            {
                balancos.Add(new BalancoCalculado(nivel.Nome, bal.A, bal.B, bal.BalancoM, bal.ComprimentoDoApoioM, bal.Resultado, bal.Avisos));
                avisos.AddRange(bal.Avisos.Select(a => $"[{nivel.Nome}] Laje em balanço: {a}"));
                var rb = bal.Resultado;
                // A cantilever that failed to calculate is still listed in balancos, but it adds
                // no load, torque or quantity.
                if (rb is null) continue;
                double compBal = bal.ComprimentoDoApoioM;
                // A reação e o torque são por metro de apoio.
                linhasDoNivel.Add((bal.A, bal.B, rb.ReacaoGKnPorM, rb.ReacaoQKnPorM));
                torsoesDoNivel.Add((bal.A, bal.B, rb.TorqueGKnMPorM, rb.TorqueQKnMPorM, bal.Normal));
                // The reactions are per metre of support, so multiplying by the support length
                // gives kN. For example, 5 + 3 kN/m over 4 m adds 32 kN.
                cargaTotalDasLajes += (rb.ReacaoGKnPorM + rb.ReacaoQKnPorM) * compBal;
                vol += rb.H * bal.BalancoM * compBal;
                forma += bal.BalancoM * compBal;
                double acoNeg = rb.Negativa?.AsCm2PorM ?? 0;
                // 0.785 is the mass in kg of 1 cm² of steel over 1 m at 7850 kg/m³. This running
                // estimate, like every later increment to aco, is overwritten by the schedule mass
                // at the end.
                aco += (acoNeg * 1.3 * bal.BalancoM + rb.SecundariaCm2PorM * bal.BalancoM + rb.InferiorDeSegurancaCm2PorM) * 0.785 * compBal;
            }

            foreach (var la in lajesDoNivel)
            {
                // Slabs that were not calculated carry no load to the beams, so a beam under one
                // gets only its self-weight and the other loads.
                if (!la.Calculada) continue;
                // The null-forgiving operator relies on every calculated slab having a rectangle.
                var ret = LancamentoDeLajes.Retangular(la.Elemento, m)!;
                double area = (ret.X1 - ret.X0) * (ret.Y1 - ret.Y0);
                double qKn = dados.Lajes.SobrecargaKnM2;
                double gKn, hPainel;
                double[] areas;
                if (la.Trelicada is { } trelica)
                {
                    // — Laje treliçada: as vigotas vencem o vão menor e descarregam nas duas bordas que o limitam —
                    hPainel = trelica.Tipo.CapaM;                                       // capa de concreto, para a rigidez do painel no pórtico
                    gKn = dados.Lajes.CargaPermanenteExtraKnM2 + trelica.Tipo.PesoKnM2;
                    vol += trelica.Tipo.ConcretoM3PorM2 * area;
                    aco += (trelica.Tipo.AcoDaTrelicaKgPorM2 + trelica.AcoDeReforcoKgPorM2) * area;
                    // The joists span the shorter side, so that side's two bounding edges split
                    // the area. A 3 × 5 m slab gives 7.5 m² to each edge at x = X0 and x = X1, and
                    // nothing to the Y edges.
                    areas = ret.X1 - ret.X0 <= ret.Y1 - ret.Y0 ? new double[] { area / 2, area / 2, 0, 0 } : new double[] { 0, 0, area / 2, area / 2 };
                }
                else
                {
                    var resL = la.Resultado;
                    double hLaje = resL.H;     // espessura da laje maciça
                    hPainel = hLaje;
                    gKn = dados.Lajes.CargaPermanenteExtraKnM2 + LajeUmaDirecao.PesoProprioKnM2(hLaje);
                    vol += hLaje * area;
                    aco += AcoDaLaje(resL) * area;
                    // Solid slabs split their area by yield lines, and each edge's support
                    // condition shifts the split.
                    areas = AreasDeInfluencia(ret, la.X0, la.XL, la.Y0, la.YL);
                }
                cargaTotalDasLajes += (gKn + qKn) * area;
                forma += area;
                // The frame stiffens the floor with the topping thickness for trussed slabs and
                // the full thickness for solid ones.
                paineisDoPortico.Add(new PainelParaPortico(nivel.Nome, ret.X0, ret.Y0, ret.X1, ret.Y1, hPainel));

                // The edge order is X0, X1, Y0, Y1, which matches the order of the areas array
                // from both branches above. Swapping either order would put loads on the wrong
                // beams.
                var bordas = new[]
                {
                    (new Point2(ret.X0, ret.Y0), new Point2(ret.X0, ret.Y1)),
                    (new Point2(ret.X1, ret.Y0), new Point2(ret.X1, ret.Y1)),
                    (new Point2(ret.X0, ret.Y0), new Point2(ret.X1, ret.Y0)),
                    (new Point2(ret.X0, ret.Y1), new Point2(ret.X1, ret.Y1)),
                };
                for (int k = 0; k < 4; k++)
                {
                    double b = bordas[k].Item1.DistanceTo(bordas[k].Item2);
                    // Each edge's area is turned into a uniform load per metre of edge. For a 4 ×
                    // 4 m slab with four equal 4 m² shares and g = 5 kN/m², each edge gets 5 × 4 /
                    // 4 = 5 kN/m.
                    linhasDoNivel.Add((bordas[k].Item1, bordas[k].Item2, gKn * areas[k] / b, qKn * areas[k] / b));
                }
            }

            // — A parede do pavimento de cima descarrega nas vigas daqui —
            List<WallElement> paredesDeAcima = nivelAbaixo is null
                ? new List<WallElement>()
                : modelo.Do(nivelAbaixo).OfType<WallElement>().ToList();
            foreach (var p in paredesDeAcima)
            {
                // The wall height comes from the storey the wall belongs to, not from the storey
                // whose beams carry it.
                double alt = p.AlturaEfetivaM(nivelAbaixo!.PeDireitoM);                  // a própria, não a do pavimento que a recebe
                var b = ConcreteWallLoad(p, alt);
                // Wall weight goes in as permanent load only, with Q set to zero.
                linhasDoNivel.Add((new Point2(p.Inicio.X * m, p.Inicio.Y * m), new Point2(p.Fim.X * m, p.Fim.Y * m), b, 0));
            }

            // — Vigas baldrame: um trecho contínuo sobre os pilares, descarregando o peso da parede (e sem ajuda do solo) —
            if (ehTopo)
            {
                // On the lowest storey, the ground beams carry the walls of that same storey, with
                // their heights taken from its own floor-to-floor height.
                var novosBaldrames = BaldrameDeConcreto.Calcular(
                    modelo, m, concreto, nivel,
                    p => ConcreteWallLoad(p, p.AlturaEfetivaM(nivel.PeDireitoM)));
                baldramesAbaixo.AddRange(novosBaldrames);
                foreach (var b in novosBaldrames)
                {
                    vol += b.Bw * b.H * b.ComprimentoM;
                    // Ground-beam formwork counts only the two side faces.
                    forma += 2 * b.H * b.ComprimentoM;
                    avisos.AddRange(b.Avisos.Select(a => $"[{nivel.Nome}] Baldrame {b.Nome}: {a}"));
                }
            }

            // Supports and span loads have to be set before CalcularCadeia, which reads the
            // Apoios, G, Q, Lp and torque lists they fill.
            foreach (var c in cadeias) DefinirApoiosECargas(c, pilaresDoNivel, linhasDoNivel, torsoesDoNivel, m, dados, avisos, nivel.Nome);

            var cargasDosPilares = new Dictionary<ColumnElement, (double Nd, double Ns, double MTopo, string Direcao)>();
            foreach (var c in cadeias)
            {
                var (viga, cargasDoPilar) = CalcularCadeia(c, concreto, dados, nivel);
                // The designed beam takes the chain's end points in metres, so the schedule and
                // the frame refer to the same line.
                viga = viga with { A = c.A, B = c.B };
                vigasTodas.Add(viga);
                if (c.Faixas.Count > 0 && c.Faixas.Count == c.G.Count)
                {
                    // O pórtico espacial recebe o peso próprio da seção calculada aqui, no lugar do da cadeia bruta.
                    double pp = viga.Bw * viga.H * 25.0;
                    var vaosPortico = c.Faixas.Select((f, k) => new VaoParaPortico(f.De, f.Ate, c.G[k] - c.Pp + pp, c.Q[k], c.TG[k], c.TQ[k])).ToList();
                    pilaresDasVigas.Add(new VigaParaPortico(nivel.Nome, c.A, c.B, viga.Bw, viga.H, vaosPortico));
                    resDasVigasDoPortico.Add(viga);
                }

                vol += viga.Bw * viga.H * c.Comprimento;
                forma += (2 * viga.H + viga.Bw) * c.Comprimento;
                // Positive steel is counted over half the length and negative steel over a third.
                // Stirrups use half the Asw per leg over the section perimeter.
                aco += (viga.AsPositivaCm2 * 0.785 * c.Comprimento) / 2 +
                       (viga.AsNegativaCm2 * 0.785 * c.Comprimento) / 3 +
                       (viga.AswCm2PorM / 2) * 0.785 * (2 * (viga.Bw + viga.H)) * c.Comprimento;

                // Acumula nos pilares as reações e o momento de topo que a cadeia lhes transmite.
                foreach (var (pilar, ndViga, nsViga, mViga) in cargasDoPilar)
                {
                    var (ndAcum, nsAcum, mAcum, _) = cargasDosPilares.TryGetValue(pilar, out var atual) ? atual : (0.0, 0.0, 0.0, "");
                    // Reactions from several chains add up, but the column keeps only the largest
                    // top moment. The direction string comes from the chain handled last: "x" when
                    // its first beam changes in X, otherwise "y".
                    cargasDosPilares[pilar] = (ndAcum + ndViga, nsAcum + nsViga, Math.Max(mAcum, mViga), c.Vigas[0].Fim.X != c.Vigas[0].Inicio.X ? "x" : "y");
                }
            }

            // — Cargas acumuladas nos pilares do nível: vigas + peso próprio + pisos de cima —
            foreach (var pc in pilaresDoNivel)
            {
                var k = Chave(pc.Centro, m);
                var (nd, ns) = dimensionadosPorPosicao.TryGetValue(k, out var acum) ? acum : (0.0, 0.0);
                var (ndDasVigas, nsDasVigas, mTopo, dirT) = cargasDosPilares.TryGetValue(pc, out var t) ? t : (0.0, 0.0, 0.0, "");
                nd += ndDasVigas; ns += nsDasVigas;
                // Column self-weight over the storey height uses 25 kN/m³, factored by 1.4 for
                // design, and the section is square when no width is drawn. For example, 0.20 ×
                // 0.20 × 2.8 m adds 2.8 kN in service and 3.92 kN in design.
                nd += Gama * pc.Tipo.EspessuraM * (pc.Tipo.LarguraM > 0 ? pc.Tipo.LarguraM : pc.Tipo.EspessuraM) * nivel.PeDireitoM * 25;
                ns     += pc.Tipo.EspessuraM * (pc.Tipo.LarguraM > 0 ? pc.Tipo.LarguraM : pc.Tipo.EspessuraM) * nivel.PeDireitoM * 25;

                var dim = CalcularPilar(pc, nivel, nd, ns, mTopo, dirT, concreto);
                pilaresTodos.Add(dim);
                // The stored totals include this storey's share, so the column below at the same
                // key starts from them.
                dimensionadosPorPosicao[k] = (nd, ns);
                vol += dim.B * dim.H * nivel.PeDireitoM;
                forma += 2 * (dim.B + dim.H) * nivel.PeDireitoM;
                // Bar area in m² × 10000 gives cm², and × 0.785 gives kg per metre, scaled by the
                // storey height and 1.15.
                aco += dim.Barras * (Math.PI * Math.Pow(DiametroDe(dim.Bitola) / 2000.0, 2)) * 10000 * 0.785 * nivel.PeDireitoM * 1.15;
                // Each lowest-storey column is kept with its drawing element, because footing
                // design and the spring positions come from this list.
                if (ehTopo) pilaresDoNivelMaisBaixo.Add((dim, pc));
            }
        }

        // — O pórtico espacial: as vigas e os pilares, ligados pelas dimensões reais, com os painéis de laje e o vento —
        ResultadoDoPortico? portico = null;
        // With no wind data there is no frame at all, so portico stays null and the footings use
        // the continuous-beam column loads.
        if (dados.Vento is not null)
        {
            var geo = new GeometriaParaPortico(pilaresDasVigas, paineisDoPortico);
            IReadOnlyList<MolaDeSapata>? molasAnteriores = null;
            string? avisoGrelha = null;
            // Rigidez do solo (k_s): até 6 voltas entre o pórtico e as sapatas, até as medidas das sapatas pararem de mudar.
            int voltas = dados.ComRigidezDoSolo ? 6 : 1;
            for (int volta = 0; volta < voltas; volta++)
            {
                // On the first pass molasAnteriores is null. Each later pass uses the springs from
                // the footings of the pass before.
                portico = PorticoEspacialDeConcreto.Analisar(
                    modelo, m, dados.Vento, concreto, geo, pilaresTodos, dados.Lajes.SobrecargaKnM2, molasAnteriores);
                // Every pass resizes the columns and beams again, starting from the already
                // resized ones, and updates the quantities by difference.
                if (portico is not null && portico.Pilares is { Count: > 0 }) ReforcarComOPortico(portico);
                if (!dados.ComRigidezDoSolo || portico is null) break;
                if (portico.Pilares is not { Count: > 0 }) break;
                // Dimensiona as sapatas das cargas DESTE pórtico e monta as molas da volta seguinte; se as medidas não mudam mais de
                // uma volta para a outra, o resultado vale.
                var novasMolas = new List<MolaDeSapata>();
                // This list holds the resized columns because ReforcarComOPortico replaces its
                // entries. A footing with no solution gives no spring.
                foreach (var (pD, _) in pilaresDoNivelMaisBaixo)
                {
                    var b = CalcularSapata(pD, dados, concreto, portico, m);
                    if (b.Sapata is { } s) novasMolas.Add(new MolaDeSapata(new Point2(pD.Posicao.X * m, pD.Posicao.Y * m), s.A, s.B, dados.KsKnM3));
                }
                // Convergence means the new footings match the previous ones in position within 1
                // mm and in sides within 1e-6 m. The first pass can never converge because nothing
                // precedes it.
                if (molasAnteriores is not null && MesmasMolas(molasAnteriores, novasMolas))
                {
                    // The message shows the ks used and says whether it came from the input
                    // coefficient or from the reference estimate.
                    avisoGrelha = $"Rigidez do solo: as sapatas e o pórtico convergiram em {volta + 1} volta(s) (ks = {dados.KsKnM3:0} kN/m³"
                        + (dados.CoeficienteDeReacaoKnM3 is > 0 ? ")." : $", ESTIMATIVA DE REFERÊNCIA {120:0}·σadm — Bowles; a NBR 6122 não traz o coeficiente: use o da sondagem ou do ensaio de placa).");
                    break;
                }
                molasAnteriores = novasMolas;
                // On the last allowed pass without convergence, the last frame and springs stand,
                // and a warning says so.
                if (volta == voltas - 1)
                    avisoGrelha = $"Rigidez do solo: as medidas das sapatas não pararam de mudar em {voltas} voltas; o resultado vale para a última — reveja o solo ou as seções.";
            }
            if (avisoGrelha is not null) avisos.Add(avisoGrelha);
            if (portico is not null)
            {
                // Frame warnings are added whenever the analysis returned a result, prefixed so
                // they can be told apart from element warnings.
                if (portico.Pilares is { Count: > 0 }) avisos.AddRange(portico.Avisos.Select(a => $"Pórtico espacial: {a}"));
                else avisos.AddRange(portico.Avisos.Select(a => $"Pórtico espacial: {a}"));
            }
        }

        // — Sapatas isoladas sob os pilares do nível mais baixo —
        var sapatas = new List<SapataCalculada>();
        foreach (var (p, _) in pilaresDoNivelMaisBaixo)
        {
            // The final footing sizing reads the frame's base reactions when they exist. Without a
            // frame, the footing takes only the column's axial load and top moment.
            var sap = CalcularSapata(p, dados, concreto, portico, m);
            sapatas.Add(sap);
            if (sap.Sapata is { } s)
            {
                // Footing concrete is added to the volume. Its steel mass is superseded by the
                // schedule below.
                vol += s.Volume;
                aco += s.MassaDeAcoKg;
            }
        }

        // A lista de barras de cada elemento; a massa de aço das quantidades passa a ser a dela.
        var posicoes = new List<PosicaoDeAco>();
        foreach (var la in lajesTodas)
        {
            var ret = LancamentoDeLajes.Retangular(la.Elemento, m);
            // Slabs without a rectangle get no bars in the schedule.
            if (ret is null) continue;
            double lx = ret.X1 - ret.X0, ly = ret.Y1 - ret.Y0;
            // Slab marks use the rectangle sides in metres, so two slabs of the same size share a
            // label.
            string marca = $"Laje {lx:0.0}×{ly:0.0}";
            if (la.Trelicada is { } tr)
            {
                // Trussed slabs are detailed with the truss span and the longer side of the
                // rectangle.
                posicoes.AddRange(DetalhamentoDeAco.ArmaduraDeLajeTrelicada(marca, tr, tr.VaoM, Math.Max(lx, ly)));
            }
            else if (la.Resultado is not null)
            {
                posicoes.AddRange(DetalhamentoDeAco.ArmaduraDeLajeMacica(marca, la, lx, ly));
            }
        }
        foreach (var v in vigasTodas) posicoes.AddRange(DetalhamentoDeAco.ArmaduraDeViga($"{v.Pavimento} viga {v.Nome}", v.ComprimentoTotalM, v.Vaos, v.Bw, v.H, v.AsPositivaCm2, v.AsNegativaCm2, v.AswCm2PorM, concreto));
        // A ground beam's span count is its support count minus one, but never less than one.
        foreach (var b in baldramesAbaixo) posicoes.AddRange(DetalhamentoDeAco.ArmaduraDeViga($"baldrame {b.Nome}", b.ComprimentoM, Math.Max(b.Apoios - 1, 1), b.Bw, b.H, b.AsPositivaCm2, b.AsNegativaCm2, b.AswCm2PorM, concreto));
        foreach (var p in pilaresTodos)
        {
            // A column whose storey name is not found is detailed with a 2.8 m height.
            double alt = modelo.Pavimentos.FirstOrDefault(n => n.Nome == p.Pavimento)?.PeDireitoM ?? 2.8;
            posicoes.AddRange(DetalhamentoDeAco.ArmaduraDePilar($"{p.Pavimento} {p.Nome}", p, alt));
        }
        foreach (var sap in sapatas)
        {
            if (sap.Sapata is { } s) posicoes.AddRange(DetalhamentoDeAco.ArmaduraDeSapata($"sapata {sap.Pilar}", s));
        }
        var detalhamento = new DetalhamentoDeAco(posicoes);
        // From here on, the steel quantity is the schedule total, and every running estimate above
        // is discarded.
        aco = detalhamento.MassaTotalKg;

        // The match is by reference, so it depends on ReforcarComOPortico having put the resized
        // column objects into pilaresDoNivelMaisBaixo.
        double cargaNosPilares = pilaresTodos.Where(p => pilaresDoNivelMaisBaixo.Any(b => ReferenceEquals(b.Pilar, p))).Sum(p => p.NServicoKn);

        // Portico, the cantilevers, the ground beams, the steel schedule and the concrete grade
        // are set as init properties after the main record is built.
        return new ResultadoDaResidencia(
            lajesTodas, vigasTodas, pilaresTodos, sapatas,
            new QuantidadesDaEstrutura(vol, forma, aco),
            cargaTotalDasLajes, cargaNosPilares, avisos)
        { Portico = portico, Balancos = balancos, Baldrames = baldramesAbaixo, Aco = detalhamento, Concreto = concreto };

        // Redimensiona os pilares e reforça as vigas com os esforços do pórtico espacial, acertando as quantidades.
        void ReforcarComOPortico(ResultadoDoPortico pt)
        {
            // Each designed column is matched to its frame column by storey name and by centre
            // position in metres within 1 mm.
            for (int iPilar = 0; iPilar < pilaresTodos.Count; iPilar++)
            {
                var velho = pilaresTodos[iPilar];
                var pn = pt.Pilares.FirstOrDefault(q => q.Pavimento == velho.Pavimento
                    && q.Posicao.DistanceTo(new Point2(velho.Posicao.X * m, velho.Posicao.Y * m)) < 1e-3);
                var nivelDoPilar = modelo.Pavimentos.FirstOrDefault(l => l.Nome == velho.Pavimento);
                // A column with no frame counterpart, or whose storey name is unknown, keeps its
                // continuous-beam design.
                if (pn is null || nivelDoPilar is null) continue;

                var novo = RedimensionarComPortico(velho, pn, nivelDoPilar, concreto);
                pilaresTodos[iPilar] = novo;
                // The lowest-storey list must point at the new object, or the footings and the
                // final load sum would still use the old column.
                for (int iBase = 0; iBase < pilaresDoNivelMaisBaixo.Count; iBase++)
                {
                    if (ReferenceEquals(pilaresDoNivelMaisBaixo[iBase].Pilar, velho))
                        pilaresDoNivelMaisBaixo[iBase] = (novo, pilaresDoNivelMaisBaixo[iBase].Colunha);
                }
                // Concrete, formwork and steel change by the difference between the new and old
                // sections over the storey height.
                vol += (novo.B * novo.H - velho.B * velho.H) * nivelDoPilar.PeDireitoM;
                forma += 2 * (novo.B + novo.H - (velho.B + velho.H)) * nivelDoPilar.PeDireitoM;
                aco += (AcoDoPilar(novo) - AcoDoPilar(velho)) * nivelDoPilar.PeDireitoM;
            }

            for (int iViga = 0; iViga < pt.Vigas.Count; iViga++)
            {
                var vp = pt.Vigas[iViga];
                // vp.Indice indexes resDasVigasDoPortico, and an out-of-range index is ignored.
                if (vp.Indice < 0 || vp.Indice >= resDasVigasDoPortico.Count) continue;
                var antiga = resDasVigasDoPortico[vp.Indice];
                // IndexOf finds the same beam in vigasTodas so both lists can be updated. Writing
                // back to resDasVigasDoPortico lets a later soil-stiffness pass start from the
                // reinforced beam.
                int idx = vigasTodas.IndexOf(antiga);
                if (idx < 0) continue;
                var nova = ReforcarVigaComPortico(antiga, vp, concreto);
                vigasTodas[idx] = nova;
                resDasVigasDoPortico[vp.Indice] = nova;
                // Only the longitudinal steel changes here, counted with the same half-length and
                // third-length rules used at the chain step.
                aco += (nova.AsPositivaCm2 - antiga.AsPositivaCm2) * 0.785 * (nova.ComprimentoTotalM / 2)
                     + (nova.AsNegativaCm2 - antiga.AsNegativaCm2) * 0.785 * (nova.ComprimentoTotalM / 3);
            }
        }
    }

    /// <summary>
    /// The wall load per metre is height × (thickness × 13 + 1). A 15 cm wall 2.8 m high gives 2.8
    /// × (1.95 + 1) ≈ 8.26 kN/m.
    /// </summary>
    private static double ConcreteWallLoad(WallElement p, double alturaM) =>
        alturaM * (p.Tipo.EspessuraM * 13 + 1); // 13 kN/m³ de alvenaria + 1 kN/m² de revestimento

    /// <summary>
    /// Estimates kg per m² of slab: both positive meshes in full and half of the negative meshes,
    /// times 0.785 kg per cm²·m and 1.1. A missing reinforcement counts as zero.
    /// </summary>
    private static double AcoDaLaje(ResultadoDaLajeDuasDirecoes r) => ((r.PositivaX?.AsCm2PorM ?? 0) + (r.PositivaY?.AsCm2PorM ?? 0) + 0.5 * ((r.NegativaX?.AsCm2PorM ?? 0) + (r.NegativaY?.AsCm2PorM ?? 0))) * 0.785 * 1.1;

    /// <summary>
    /// Rounds to centimetres in metres. For example, a centre at 3.456 m becomes 346, so columns
    /// within about half a centimetre share a key.
    /// </summary>
    private static (long, long) Chave(Point2 p, double m) => ((long)Math.Round(p.X * m * 100), (long)Math.Round(p.Y * m * 100));

    private static double DiametroDe(string bitola)
    {
        // Os algarismos da bitola ("12.5", "Ø 8"), com a vírgula lida como ponto.
        string s = new string(bitola.Where(ch => char.IsDigit(ch) || ch is '.' or ',').ToArray()).Replace(',', '.');
        // A bitola with no digits that parse as a number falls back to 12.5 mm.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 12.5;
    }

    /// <summary>
    /// Área de influência de cada borda da laje (X0, XL, Y0, YL) pelas charneiras de 14.7.6.1: cada ponto da laje vai para a borda mais
    /// próxima, com a distância às bordas engastadas dividida por √3. Integração numérica numa malha de 240 × 240.
    /// </summary>
    internal static double[] AreasDeInfluencia(LancamentoDeLajes.Retangulo r, BordaDaPlaca x0, BordaDaPlaca xL, BordaDaPlaca y0, BordaDaPlaca yL)
    {
        // A fixed edge has its distances divided by √3, so it claims points up to √3 times farther
        // away than a simply supported edge. The dividing line therefore leans away from the fixed
        // edge.
        double raiz3 = Math.Sqrt(3);
        double[] profundidade = { x0 == BordaDaPlaca.Engastada ? raiz3 : 1, xL == BordaDaPlaca.Engastada ? raiz3 : 1, y0 == BordaDaPlaca.Engastada ? raiz3 : 1, yL == BordaDaPlaca.Engastada ? raiz3 : 1 };
        double lx = r.X1 - r.X0, ly = r.Y1 - r.Y0;
        var areas = new double[4];
        const int n = 240;
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                // Each cell of the 240 × 240 grid is sampled at its centre, in coordinates
                // relative to X0, Y0.
                double x = (i + 0.5) * lx / n, y = (j + 0.5) * ly / n;
                double[] d = { x / profundidade[0], (lx - x) / profundidade[1], y / profundidade[2], (ly - y) / profundidade[3] };
                int p = 0;
                // With the strict comparison, a tie goes to the edge with the lower index. Every
                // cell goes to exactly one edge, so the four areas add up to lx × ly.
                for (int q = 1; q < 4; q++) if (d[q] < d[p]) p = q;
                // For a 4 × 4 m slab with all edges simply supported, each edge collects 4 m².
                areas[p] += lx * ly / (n * n);
            }
        }
        return areas;
    }

    private static List<Cadeia> MontarCadeias(List<BeamElement> vigas, double m, List<string> avisos, string nivel)
    {
        // The chaining is greedy: it takes the first remaining beam and grows it at both ends
        // until no remaining beam attaches.
        var restantes = vigas.ToList();
        var cadeias = new List<Cadeia>();

        while (restantes.Count > 0)
        {
            var v0 = restantes[0];
            restantes.RemoveAt(0);
            var c = new Cadeia
            {
                A = new Point2(v0.Inicio.X * m, v0.Inicio.Y * m),
                B = new Point2(v0.Fim.X * m, v0.Fim.Y * m),
            };
            c.Vigas.Add(v0);

            // Estende pelas duas pontas enquanto achar viga colinear encadeada.
            bool cresceu = true;
            while (cresceu)
            {
                cresceu = false;
                // The loop runs over a copy so beams can be removed from restantes inside it.
                // After any growth it breaks and rescans, so later checks use the new end point.
                foreach (var v in restantes.ToList())
                {
                    var i = new Point2(v.Inicio.X * m, v.Inicio.Y * m);
                    var f = new Point2(v.Fim.X * m, v.Fim.Y * m);
                    // Each beam is tried in both directions, so the drawing direction of the beams
                    // does not matter.
                    foreach (var (viaIni, viaFim) in new[] { (i, f), (f, i) })
                    {
                        // A beam is added at end B only when one of its ends lies within 2 cm of B
                        // and its far end stays within 2 cm of the line through A and B. Beams
                        // meeting B at an angle start their own chain.
                        if (viaIni.DistanceTo(c.B) < 0.02 && Colinear(c.A, c.B, viaFim))
                        {
                            c.B = viaFim;
                            restantes.Remove(v); c.Vigas.Add(v); cresceu = true; break;
                        }
                        // The same rule applies at end A, with the line taken from B through A.
                        if (viaIni.DistanceTo(c.A) < 0.02 && Colinear(c.B, c.A, viaFim))
                        {
                            c.A = viaFim;
                            restantes.Remove(v); c.Vigas.Add(v); cresceu = true; break;
                        }
                    }
                    if (cresceu) break;
                }
            }
            cadeias.Add(c);
        }

        return cadeias;
    }

    private static bool Colinear(Point2 a, Point2 b, Point2 c)
    {
        double d = a.DistanceTo(b);
        if (d < 1e-9) return true;
        // The cross product divided by the length of AB is the perpendicular distance of c from
        // that line, in metres. When a and b coincide, any point counts as collinear.
        return Math.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) / d < 0.02;
    }

    /// <summary>Projeta um ponto na cadeia; devolve a abscissa (0..L) e a distância da cadeia.</summary>
    private static (double T, double Dist) Projetar(Cadeia c, Point2 p)
    {
        double ux = c.B.X - c.A.X, uy = c.B.Y - c.A.Y;
        double len = Math.Sqrt(ux * ux + uy * uy);
        // t is measured from A along AB in metres and can be negative or exceed the length. For
        // A(0,0), B(4,0) and p(1, 0.1), t = 1 and dist = 0.1.
        double t = ((p.X - c.A.X) * ux + (p.Y - c.A.Y) * uy) / len;
        double dist = Math.Abs((p.X - c.A.X) * uy - (p.Y - c.A.Y) * ux) / len;
        return (t, dist);
    }

    /// <summary>
    /// A null Pilar marks a rigid end support with no column, whose reaction goes nowhere.
    /// </summary>
    private sealed record Apoio(ColumnElement? Pilar, double T);

    /// <summary>
    /// Lp, Faixas, G, Q, TG, TQ and TQabs are appended together, one entry per kept span, so the
    /// same index refers to the same span in every list. G and Q are uniform loads in kN/m, and the
    /// torque lists are in kN·m/m.
    /// </summary>
    private sealed class Cadeia
    {
        public Point2 A;
        public Point2 B;
        public double Bw;
        public double H;
        public double Comprimento => A.DistanceTo(B);
        /// <summary>
        /// Self-weight per metre of the averaged section at 25 kN/m³.
        /// </summary>
        public double Pp => Bw * H * 25;
        public List<BeamElement> Vigas = new();
        public List<Apoio> Apoios = new();
        public List<double> G = new();
        public List<double> Q = new();
        public List<double> TG = new();
        public List<double> TQ = new();
        public List<double> TQabs = new();
        public List<double> Lp = new();
        public List<(double De, double Ate)> Faixas = new();
    }

    private static void DefinirApoiosECargas(Cadeia c, List<ColumnElement> pilares,
        List<(Point2 A, Point2 B, double G, double Q)> linhas, List<(Point2, Point2, double, double, Point2 Normal)> torcoes,
        double m, DadosDaResidencia dados, List<string> avisos, string nivel)
    {
        double comprimento = c.Comprimento;

        // Apoios: pilares cujo eixo cai sobre a cadeia.
        foreach (var pil in pilares)
        {
            var (t, dist) = Projetar(c, new Point2(pil.Centro.X * m, pil.Centro.Y * m));
            // A column supports the chain when its centre lies within half its larger side plus 5
            // cm of the chain axis, lengthwise and crosswise. A 20 × 40 cm column gets 0.25 m.
            double meiaSecao = Math.Max(pil.Tipo.EspessuraM, pil.Tipo.LarguraM) / 2 + 0.05;
            if (dist <= meiaSecao && t >= -meiaSecao && t <= comprimento + meiaSecao)
            {
                // Clamping pins a column just beyond an end to the end itself, so t always lies in
                // 0..L.
                c.Apoios.Add(new Apoio(pil, Math.Clamp(t, 0, comprimento)));
            }
        }
        c.Apoios.Sort((a, b) => a.T.CompareTo(b.T));

        // A cadeia termina, em princípio, em pilares. Uma ponta que não cai em pilar ganha um apoio rígido sem pilar.
        if (c.Apoios.Count == 0 || c.Apoios[0].T > 0.05)
        {
            c.Apoios.Insert(0, new Apoio(null, 0));
            avisos.Add($"[{nivel}] Viga {Nome(c)}: a ponta inicial não cai em pilar (apoia em outra viga): tomada como apoio rígido, a reação não é transferida.");
        }
        if (c.Apoios[^1].T < comprimento - 0.05)
        {
            c.Apoios.Add(new Apoio(null, comprimento));
            avisos.Add($"[{nivel}] Viga {Nome(c)}: a ponta final não cai em pilar (apoia em outra viga): tomada como apoio rígido, a reação não é transferida.");
        }

        // Cargas por faixa entre apoios consecutivos, pela parte de cada borda carregada que cai na faixa.
        for (int i = 0; i + 1 < c.Apoios.Count; i++)
        {
            double a = c.Apoios[i].T, b = c.Apoios[i + 1].T, vao = b - a;
            // Spans shorter than 20 cm, such as two columns at nearly the same point, are skipped.
            // CalcularCadeia repeats this rule to map supports to spans.
            if (vao < 0.2) continue;
            c.Lp.Add(vao);
            c.Faixas.Add((a, b));

            // Each span starts from the averaged section's self-weight. CalcularCadeia later swaps
            // it for the weight of the section it tries.
            double g = c.Pp, q = 0;
            foreach (var (l0, l1, lg, lq) in linhas)
            {
                if (l0.DistanceTo(l1) < 1e-9) continue;
                var (ta, da) = Projetar(c, l0);
                var (tb, db) = Projetar(c, l1);
                // Both ends of the segment must lie within 15 cm of the axis, so edges crossing
                // the beam, or running alongside it farther away, are ignored.
                if (da > 0.15 || db > 0.15) continue; // borda longe da viga não reparte deste lado

                double s0 = Math.Max(Math.Min(ta, tb), a), s1 = Math.Min(Math.Max(ta, tb), b);
                if (s1 <= s0) continue;
                // The part of the edge that overlaps the span is smeared over the whole span. An
                // edge load of 6 kN/m over 2 m of a 4 m span adds 3 kN/m.
                double frac = (s1 - s0) / vao;
                g += lg * frac;
                q += lq * frac;
            }

            c.G.Add(g);
            c.Q.Add(q);

            // Torção: o momento que as lajes em balanço aplicam em torno da viga, com o sinal dado pela normal do balanço.
            double tg = 0, tq = 0, tqAbs = 0;
            double ux = (c.B.X - c.A.X) / Math.Max(c.Comprimento, 1e-9);                // unitário ao longo da viga
            double uy = (c.B.Y - c.A.Y) / Math.Max(c.Comprimento, 1e-9);
            foreach (var (l0, l1, torqueG, torqueQ, normal) in torcoes)
            {
                if (l0.DistanceTo(l1) < 1e-9) continue;
                var (ta, da) = Projetar(c, l0);
                var (tb, db) = Projetar(c, l1);
                if (da > 0.15 || db > 0.15) continue;
                double s0 = Math.Max(Math.Min(ta, tb), a), s1 = Math.Min(Math.Max(ta, tb), b);
                if (s1 <= s0) continue;
                double frac = (s1 - s0) / vao;
                // Measured against the direction A→B, a cantilever whose normal points to the
                // right gives +1 and one pointing to the left gives −1. Opposite cantilevers
                // therefore cancel in tg and tq.
                double signNormal = -(normal.X * -uy + normal.Y * ux);                   // sinal do momento em torno dela
                tg += signNormal * torqueG * frac;
                tq += signNormal * torqueQ * frac;
                // tqAbs adds the variable torque without the sign factor, so opposite cantilevers
                // do not cancel there.
                tqAbs += torqueQ * frac;
            }
            c.TG.Add(tg); c.TQ.Add(tq); c.TQabs.Add(tqAbs);
        }
    }

    /// <summary>
    /// The name is the chain end coordinates in metres to one decimal place, so it doubles as the
    /// beam's label in warnings and the schedule.
    /// </summary>
    private static string Nome(Cadeia c) => $"({c.A.X:0.0};{c.A.Y:0.0})→({c.B.X:0.0};{c.B.Y:0.0})";

    // — Dimensionamento da cadeia: envoltória da viga contínua, com a altura crescendo até a seção passar —

    private static (VigaCalculada Viga, List<(ColumnElement Pilar, double Nd, double Ns, double MTopo)> Cargas) CalcularCadeia(Cadeia c, ConcreteGrade concreto, DadosDaResidencia dados, Level nivel)
    {
        var avisos = new List<string>();
        var vaos = c.G.Select((g, i) => new VaoDaViga(c.Lp[i], g, c.Q[i])).ToList();
        string nome = Nome(c);

        // A chain with no kept span returns a failing beam with zero results and no column loads,
        // so its columns get nothing from it.
        if (vaos.Count == 0)
        {
            return (new VigaCalculada(nome, nivel.Nome, 0, 0, c.Bw, c.H, false, 0, 0, 0, 0, 0, 0, 0, 0, false,
                new[] { "Viga sem vão entre pilares." }), new());
        }

        // O peso próprio da viga entra na carga de projeto e muda com a seção: a cada tentativa, o da cadeia é trocado pelo da seção tentada.
        double alturaInicial = c.H;
        double h = alturaInicial;
        // The width starts from the averaged thickness, raised to at least 12 cm.
        double bw = Math.Max(c.Bw, 0.12);
        double larguraInicial = bw;
        VigaCalculada? ultima = null;
        // The depth grows in 5 cm steps up to 80 cm, for example 40, 45, … 80 cm. At the limit,
        // only a failing torsion check widens the beam by 5 cm, up to 30 cm, and restarts from the
        // initial depth. Any other failure keeps the last attempt.
        while (true)
        {
            // Each attempt replaces the chain's averaged self-weight with that of the section
            // being tried, so deeper sections carry their own extra weight.
            var vaosComPeso = vaos.Select(v => new VaoDaViga(v.Comprimento, v.G - c.Pp + bw * h * 25.0, v.Q)).ToList();
            ultima = DimensionarCadeia(c, vaosComPeso, bw, h, alturaInicial, concreto, dados, nivel);
            if (ultima.Passa) break;
            if (h >= 0.8 - 1e-9)
            {
                // Na altura máxima, só a torção de equilíbrio (NBR 6118:2026, 17.5.1) ainda pede seção maior: a largura cresce de
                // 5 em 5 cm até 30 cm, recomeçando da altura inicial.
                if (ultima.Torcao is { Passa: false } && bw < 0.30 - 1e-9)
                {
                    bw = bw + 0.05; h = alturaInicial;
                    continue;
                }
                break;
            }
            h = h + 0.05;
        }

        // Se a largura mudou, o resumo anuncia a alteração.
        if (bw > larguraInicial + 1e-9) ultima = ultima with
        {
            Avisos = ultima.Avisos.Concat(new[] { $"largura aumentada de {larguraInicial * 100:0} para {bw * 100:0} cm pela torção de equilíbrio da laje em balanço (NBR 6118:2026, 17.5.1): confira a seção no desenho" }).ToList()
        };

        var cargas = new List<(ColumnElement, double, double, double)>();
        // The column loads use the final section's self-weight, so they agree with the designed
        // beam.
        var vf = vaos.Select(v => new VaoDaViga(v.Comprimento, v.G - c.Pp + bw * ultima.H * 25.0, v.Q)).ToList();
        var servico = vf.Select(v => v.G + v.Q).ToArray();
        var calculo = servico.Select(w => Gama * w).ToArray();
        // End moments of each span come from the continuous-beam analysis, once with the factored
        // load (1.4 × service) and once with the service load.
        var (m1Calculo, m2Calculo) = VigaContinua.MomentosNasPontas(vf, calculo);
        var (m1Servico, m2Servico) = VigaContinua.MomentosNasPontas(vf, servico);

        for (int k = 0; k < c.Apoios.Count; k++)
        {
            var pil = c.Apoios[k].Pilar;
            if (pil is null) continue;

            // Os vãos que tocam o apoio k, pela mesma regra de faixas curtas de DefinirApoiosECargas.
            int esq = -1, dir = -1, j = 0;
            for (int i = 0; i + 1 < c.Apoios.Count; i++)
            {
                if (c.Apoios[i + 1].T - c.Apoios[i].T < 0.2) continue;
                if (i == k) dir = j;
                if (i + 1 == k) esq = j;
                j++;
            }

            // Reação no apoio k: a dos vãos à esquerda e à direita, com o efeito dos momentos nas pontas.
            double Reacao(double[] w, double[] ma, double[] mb)
            {
                double acum = 0;
                if (esq >= 0) // vão à esquerda
                {
                    int idx = esq; double comp = vf[idx].Comprimento;
                    // For a span on either side, the reaction is the simple-beam share w·l/2
                    // corrected by the end-moment difference over the length. With equal end
                    // moments, w = 10 kN/m and l = 4 m give 20 kN from each side.
                    acum += -(-w[idx] * comp / 2 + (mb[idx] - ma[idx]) / comp);
                }
                if (dir >= 0) // vão à direita
                {
                    int idx = dir; double comp = vf[idx].Comprimento;
                    acum += w[idx] * comp / 2 + (mb[idx] - ma[idx]) / comp;
                }
                return acum;
            }

            double nd = Reacao(calculo, m1Calculo, m2Calculo);
            double ns = Reacao(servico, m1Servico, m2Servico);

            // Pilar de extremidade: o momento de engastamento da viga, repartido pela rigidez dos lances de pilar acima e abaixo.
            double mTopo = 0;
            // Only the first and last supports get a top moment: the fixed-end moment wl²/12 of
            // their end span, times the lower column's stiffness over the sum of the beam's and
            // both column lengths' stiffnesses.
            if (k == 0 || k == c.Apoios.Count - 1)
            {
                int idx = k == 0 ? 0 : vf.Count - 1;
                double mEngaste = calculo[idx] * vf[idx].Comprimento * vf[idx].Comprimento / 12;
                double rViga = bw * Math.Pow(ultima.H, 3) / 12 / vf[idx].Comprimento;
                // The column inertia uses a square of its larger side, and both column lengths
                // take half the storey height, so ksup equals ksinf. For example, 14 kN/m over 5 m
                // gives 29.2 kN·m, and with three equal stiffnesses mTopo ≈ 9.7 kN·m.
                double ip = Math.Pow(Math.Max(pil.Tipo.EspessuraM, pil.Tipo.LarguraM), 4) / 12;
                double hi = nivel.PeDireitoM;
                double ksup = ip / (hi / 2), ksinf = ip / (hi / 2);
                mTopo = mEngaste * ksinf / (rViga + ksup + ksinf);
            }

            cargas.Add((pil, nd, ns, mTopo));
        }

        return (ultima with { Avisos = ultima.Avisos.Concat(avisos).ToList() }, cargas);
    }

    private static VigaCalculada DimensionarCadeia(Cadeia c, List<VaoDaViga> vaos, double bw, double h, double h0, ConcreteGrade concreto, DadosDaResidencia dados, Level nivel)
    {
        var avisos = new List<string>();
        var aco = RebarGrade.Ca50;
        // The effective depth is h minus 2.5 cm cover, 0.5 cm stirrup and 0.625 cm half bar. A 50
        // cm beam gives 46.375 cm.
        double alturaUtil = h - 0.025 - 0.005 - 0.00625; // cobrimento, estribo e meia barra

        // Flexão: envoltória de todos os casos.
        var env = VigaContinua.Envoltoria(vaos);
        double mFinal = env.Max(v => v.Max(s => s.MomentoMax));
        // tracao is the largest hogging moment as a positive number.
        double tracao = -env.Min(v => v.Min(s => s.MomentoMin));

        // Positivo mínimo (14.6.6.1): o do engastamento perfeito nos vãos internos e o do vão apoiado-engastado nos extremos.
        for (int i = 0; i < vaos.Count; i++)
        {
            double qm = Gama * (vaos[i].G + vaos[i].Q), l = vaos[i].Comprimento;
            bool primeiro = i == 0, ultimo = i == vaos.Count - 1;
            // A single span has no minimum. End spans use 9ql²/128 and interior spans ql²/24. For
            // q = 14 kN/m and l = 4 m, these give 15.75 and 9.33 kN·m.
            double mMinimo = primeiro && ultimo ? 0 : primeiro || ultimo ? 9 * qm * l * l / 128 : qm * l * l / 24;
            mFinal = Math.Max(mFinal, mMinimo);
        }

        // Negativo nos apoios extremos (Figura 14.8): o engastamento perfeito repartido pela rigidez dos pilares.
        double mg = Gama * (vaos[0].G + vaos[0].Q), mch = mg * vaos[0].Comprimento * vaos[0].Comprimento / 12;
        double mqq = Gama * (vaos[^1].G + vaos[^1].Q), mchq = mqq * vaos[^1].Comprimento * vaos[^1].Comprimento / 12;
        double iVigep = bw * h * h * h / 12;
        double ConPilar(int k) { var pil = c.Apoios[k].Pilar; if (pil is null) return 0; double it = iVigep/(k==0?vaos[0].Comprimento:vaos[^1].Comprimento), ip = Math.Pow(Math.Max(pil.Tipo.EspessuraM,pil.Tipo.LarguraM),4)/12/(nivel.PeDireitoM/2); return 2*ip/(it+2*ip); }
        double mSup = Math.Max(mch * ConPilar(0), mchq * ConPilar(c.Apoios.Count - 1));
        tracao = Math.Max(tracao, mSup);

        var fFinal = VigaContinua.Flexao(mFinal, bw, alturaUtil, 0.04, concreto, aco);
        // The tiny lower bound keeps the hogging design from being called with zero moment.
        var fTracao = VigaContinua.Flexao(Math.Max(tracao, 1e-9), bw, alturaUtil, 0.04, concreto, aco);
        double aMin = VigaContinua.ArmaduraMinima(bw, h, alturaUtil, concreto, aco);
        double asPositiva = Math.Max(fFinal.AsTracao, aMin);
        double asNegativa = Math.Max(fTracao.AsTracao, aMin);
        // Double reinforcement also makes the beam fail below, which pushes the depth loop to try
        // a deeper section.
        if (fFinal.ComDupla || fTracao.ComDupla) avisos.Add("pede armadura dupla (aumente a altura)");

        // Cortante: a maior sobre a cadeia inteira.
        double vMax = env.Max(v => v.Max(s => Math.Max(Math.Abs(s.CortanteMax), Math.Abs(s.CortanteMin))));
        var cortante = VigaContinua.Cortante(vMax, bw, alturaUtil, concreto, aco);
        if (!cortante.BielaPassa) avisos.Add($"biela comprimida esmagada (Vsd {vMax:0} kN > VRd2 {cortante.VRd2:0})");

        // Torção de equilíbrio (viga que recebe laje em balanço, NBR 6118:2026, 17.5.1): soma o aço de torção transversal e a parte
        // do longitudinal nas faces inferior e superior.
        TorcaoEmViga.Resultado? torcao = null;
        double aswTorcao = 0;
        if (c.TG.Count == vaos.Count)
        {
            double tMax = 0;
            // A uniform torque t over a span of length l gives t·l/2 at each support, factored by
            // 1.4. For TG = 2, TQabs = 1 and l = 4 m, this is 1.4 × 3 × 2 = 8.4 kN·m.
            for (int i = 0; i < vaos.Count; i++) tMax = Math.Max(tMax, Gama * (Math.Abs(c.TG[i]) + c.TQabs[i]) * vaos[i].Comprimento / 2);
            if (tMax > 1e-6)
            {
                const double eixoDaBarra = 0.025 + 0.005 + 0.00625;
                torcao = TorcaoEmViga.Verificar(tMax, vMax, bw, h, alturaUtil, eixoDaBarra, concreto, aco);
                aswTorcao = torcao.AswDaTorcaoPorMetroM2;
                double perimetro = 2 * (bw - 2 * eixoDaBarra + (h - 2 * eixoDaBarra));
                // The torsion longitudinal steel is spread round the bar-axis perimeter, and the
                // share on one horizontal face goes to each of the positive and negative areas.
                // For 20 × 50 cm, that is 0.1275 / 1.11 ≈ 0.115.
                double fracaoDaFace = Math.Max(bw - 2 * eixoDaBarra, 0) / Math.Max(perimetro, 1e-9);
                asPositiva += torcao.AslM2 * fracaoDaFace;
                asNegativa += torcao.AslM2 * fracaoDaFace;
                if (!torcao.Passa) avisos.Add($"torção: VSd/VRd2 + TSd/TRd2 = {torcao.Interacao:0.00} acima de 1 (17.7.2.2) — a seção cresce ou o balanço reduz");
            }
        }

        var sPositiva = new SecaoDeServico(bw, h, alturaUtil, 0.04, asPositiva, 0);
        // The support section counts a quarter of the positive steel as compression steel. The
        // same support section is used at both ends of every span.
        var sNegativa = new SecaoDeServico(bw, h, alturaUtil, 0.04, asNegativa, asPositiva * 0.25);
        var arm = new ArmaduraDoVao(sNegativa, sPositiva, sNegativa);

        // Flecha e fissura com as ações de serviço, vão a vão.
        double flechaPior = 0, limitePior = 0;
        for (int i = 0; i < vaos.Count; i++)
        {
            var flecha = VigaContinuaServico.Flecha(vaos, i, arm, concreto, 0.30, 1.0, 70, false);
            // The deflection kept is the one with the largest ratio to its limit, not the largest
            // in absolute terms.
            if (flecha.Total / flecha.Limite >= flechaPior / Math.Max(limitePior, 1e-9)) { flechaPior = flecha.Total; limitePior = flecha.Limite; }
        }

        double msPositivo = 0; // mesma carga de serviço de g + ψ₁·q que alimenta a flecha
        var gs = vaos.Select(v => v.G + 0.4 * v.Q).ToArray();
        var (ms1, ms2) = VigaContinua.MomentosNasPontas(vaos, gs);
        // The midspan service moment is gs·l²/8 plus the mean of the two end moments, using G +
        // 0.4·Q, the same load as the deflection check.
        for (int i = 0; i < vaos.Count; i++) msPositivo = Math.Max(msPositivo, gs[i] * vaos[i].Comprimento * vaos[i].Comprimento / 8 + (ms1[i] + ms2[i]) / 2);
        var fissura = VigaContinuaServico.Fissura(Math.Max(msPositivo, 1e-9), sPositiva, concreto, aco, 0.0125, 0.025, dados.Lajes.ClasseDeAgressividade);

        bool flechaOk = flechaPior <= limitePior + 1e-12;
        if (!flechaOk) avisos.Add($"flecha {flechaPior * 1000:0.0} mm acima de ℓ/250 = {limitePior * 1000:0.0} mm");
        if (!fissura.Passa) avisos.Add($"fissuras {fissura.WkMm:0.00} mm acima de {fissura.LimiteMm:0.0} mm");

        // A beam passes only if it avoids double reinforcement in both signs and passes the strut,
        // deflection, crack and torsion checks. A beam without torsion passes that check.
        bool passa = fFinal.ComDupla == false && fTracao.ComDupla == false && cortante.BielaPassa && flechaOk && fissura.Passa && (torcao?.Passa ?? true);
        // The results change units here: steel areas from m² to cm² (× 1e4) and deflections from m
        // to mm (× 1000). AlturaMudou compares the final depth with the initial one.
        return new VigaCalculada(Nome(c), nivel.Nome, vaos.Count, c.Comprimento, bw, h, Math.Abs(h - h0) > 1e-9,
            mFinal, tracao, asPositiva * 1e4, asNegativa * 1e4, (cortante.AswPorMetro + aswTorcao) * 1e4, flechaPior * 1000, limitePior * 1000, fissura.WkMm, passa, avisos)
        {
            Torcao = torcao,
        };
    }

    /// <summary>As duas listas têm as mesmas sapatas (posição e medidas).</summary>
    private static bool MesmasMolas(IReadOnlyList<MolaDeSapata> a, IReadOnlyList<MolaDeSapata> b)
        => a.Count == b.Count && a.All(x => b.Any(y => y.Posicao.DistanceTo(x.Posicao) < 1e-3 && Math.Abs(y.AM - x.AM) < 1e-6 && Math.Abs(y.BM - x.BM) < 1e-6));

    // — Pilar —

    private static PilarCalculado CalcularPilar(ColumnElement pil, Level nivel, double nd, double ns, double mTopo, string dir, ConcreteGrade concreto)
    {
        var avisos = new List<string>();
        double a = pil.Tipo.EspessuraM;
        double b = pil.Tipo.LarguraM > 0 ? pil.Tipo.LarguraM : a;

        // A seção de partida é a do tipo desenhado, orientada pela direção das vigas que chegam ao pilar; sem direção, H é o lado maior.
        double d = dir == "y" ? b : a, bb = dir == "y" ? a : b;
        // With no direction, H is the larger drawn side, and B the smaller.
        if (dir == "") { d = Math.Max(a, b); bb = Math.Min(a, b); }
        double h = nivel.PeDireitoM;
        bool secaoMudou = false;

        const double cobrimento = 0.03;
        // Each failed attempt adds 5 cm to H until it reaches 60 cm, then adds to B. Starting from
        // 20 × 20, H reaches 60 cm on the ninth attempt and B reaches 35 cm by the twelfth.
        for (int tentativa = 0; tentativa < 12; tentativa++)
        {
            var secao = new SecaoRetangular { B = bb, H = d, Concreto = concreto, Aco = RebarGrade.Ca50, Cobrimento = cobrimento };
            var esf = new EsforcosDoPilar(nd, mTopo, 0);
            // The single design case is Nd with the top moment, no base moment, and the storey
            // height as length. A null result means no reinforcement fits this section.
            var arm = Nbr6118Column.Armar(secao, esf, h, false, null, null);
            if (arm is not null)
            {
                var (secaoArmada, bitola, barras) = arm.Value;
                Nbr6118Column.Verificar(secaoArmada, esf, h, false, "Pilar", null, null);
                var (dimX, dimY) = DimensoesEmXY(a, b, dir, d, bb);
                // The name uses the drawing coordinates of the centre, not metres.
                return new PilarCalculado($"P({pil.Centro.X:0};{pil.Centro.Y:0})", nivel.Nome, pil.Centro, nd, ns, mTopo, bb, d, secaoMudou, barras, bitola.ToString() ?? "", true, avisos)
                {
                    DimXM = dimX,
                    DimYM = dimY,
                };
            }

            // A seção cresce de 5 em 5 cm: primeiro H até 60 cm, depois B.
            if (d < 0.6) d += 0.05; else bb += 0.05;
            secaoMudou = true;
            if (bb > 0.600000001) break;
        }

        // When no attempt works, the column is returned failing with the last section tried and no
        // bars.
        avisos.Add($"Nenhuma seção até 60 cm armada passa com Nd = {nd:0} kN: reveja a carga ou use outro sistema.");
        var (dimFX, dimFY) = DimensoesEmXY(a, b, dir, d, bb);
        return new PilarCalculado($"P({pil.Centro.X:0};{pil.Centro.Y:0})", nivel.Nome, pil.Centro, nd, ns, mTopo, bb, d, secaoMudou, 0, "", false, avisos)
        {
            DimXM = dimFX,
            DimYM = dimFY,
        };
    }

    /// <summary>
    /// Leva as medidas H e B da seção do pilar para as direções X e Y da planta.
    /// </summary>
    internal static (double X, double Y) DimensoesEmXY(double a, double b, string dir, double h, double bb)
        => dir switch { "y" => (bb, h), "x" => (h, bb), _ => a >= b ? (h, bb) : (bb, h) };

    // — Sapata isolada —

    private static SapataCalculada CalcularSapata(PilarCalculado p, DadosDaResidencia dados, ConcreteGrade concreto,
        ResultadoDoPortico? portico = null, double m = 1)
    {
        var avisos = new List<string>();
        var solo = new SoloDaSapata(dados.TensaoAdmissivelDoSoloKpa, dados.ProfundidadeDaFundacaoM, 18, 0.4);
        // The top moment was stored as a design value, so dividing by 1.4 gives its service
        // counterpart.
        double mTopoServico = p.MomentoDeTopoKnM / Gama;

        var listaServico = new List<CargaNaSapata> { new CargaNaSapata(p.NServicoKn, 0, mTopoServico, 0, 0) };
        var listaFinal = new List<CargaNaSapata> { new CargaNaSapata(p.NdKn, 0, p.MomentoDeTopoKnM, 0, 0) };

        if (portico is not null && portico.ReacoesDeBase is { Count: > 0 })
        {
            var pos = new Point2(p.Posicao.X * m, p.Posicao.Y * m);
            // Base reactions belong to this column when they sit within 1 mm of its centre in
            // metres. Their combination names split them into service cases and ultimate cases.
            var reacoesPilar = portico.ReacoesDeBase.Where(r => r.Posicao.DistanceTo(pos) < 1e-3).ToList();
            var serv = reacoesPilar.Where(r => r.Combinacao.StartsWith("serviço")).Select(r => new CargaNaSapata(r.NKn, r.MxKnM, r.MyKnM, r.HxKn, r.HyKn)).ToList();
            var ulti = reacoesPilar.Where(r => !r.Combinacao.StartsWith("serviço")).Select(r => new CargaNaSapata(r.NKn, r.MxKnM, r.MyKnM, r.HxKn, r.HyKn)).ToList();
            // The frame reactions replace the single case only when both sets are present.
            if (serv.Count > 0 && ulti.Count > 0)
            {
                listaServico = serv;
                listaFinal = ulti;
                avisos.Add("Sapata com as reações do pórtico espacial (vento): a tensão admissível não foi majorada para a ação do vento.");
            }
        }

        // Resized columns give their plan X and Y sides. Other columns give H and B.
        var (sapata, resultado) = SapataIsolada.Dimensionar(
            p.ComPortico ? p.DimXM : p.H, p.ComPortico ? p.DimYM : p.B,
            listaServico, listaFinal, solo, concreto, RebarGrade.Ca50);
        bool passa = resultado.Passa;
        if (!passa) avisos.Add("A sapata isolada não passa até 6 m de lado: use fundação profunda ou sapata associada.");
        // This warning fires only when the admissible stress is exactly 150.
        if (dados.TensaoAdmissivelDoSoloKpa == 150) avisos.Add("Tensão admissível do solo de REFERÊNCIA (150 kN/m²): substitua pela da sondagem.");

        return new SapataCalculada(p.Nome, p.NServicoKn, sapata, passa, avisos);
    }

    private static double AcoDoPilar(PilarCalculado p)
        => p.Barras * (Math.PI * Math.Pow(DiametroDe(p.Bitola) / 2000.0, 2) * 10000) * 0.785 * 1.15;

    /// <summary>
    /// Redimensiona o pilar com os esforços do pórtico espacial (vento e desaprumo) somados ao esforço da viga contínua: vale o pior.
    /// </summary>
    private static PilarCalculado RedimensionarComPortico(PilarCalculado velho, PilarNoPortico pn, Level nivel, ConcreteGrade concreto)
    {
        var avisos = velho.Avisos.ToList();
        double h = nivel.PeDireitoM;

        // A direção com o maior momento do pórtico é tratada como a fraca; a outra vai como momento de base complementar.
        double mFraco = pn.Candidatos.Count == 0 ? 0 : pn.Candidatos.Max(c => Math.Max(Math.Abs(c.MzTopo), Math.Abs(c.MzBase)));
        double mForte = pn.Candidatos.Count == 0 ? 0 : pn.Candidatos.Max(c => Math.Max(Math.Abs(c.MyTopo), Math.Abs(c.MyBase)));
        bool fracaEmZ = mFraco >= mForte;

        // The most tensile combination is reported. All combinations with Nd ≤ 0 are left out of
        // the design.
        var tracao = pn.Candidatos.Where(c => c.NdKn <= 0).OrderBy(c => c.NdKn).FirstOrDefault();
        if (tracao is not null)
            avisos.Add($"Tração no pilar ({tracao.NdKn:0} kN, {tracao.Combinacao}): o pórtico mostra levantamento da base — confira a ancoragem e a fundação; essa combinação não entra no dimensionamento à compressão.");        

        var esf = new List<EsforcosDoPilar>();
        foreach (var c in pn.Candidatos.Where(c => c.NdKn > 0))
        {
            double mt = fracaEmZ ? c.MzTopo : c.MyTopo, mb = fracaEmZ ? c.MzBase : c.MyBase;
            // O maior momento da outra direção acompanha a combinação.
            double mf = fracaEmZ ? Math.Max(Math.Abs(c.MyTopo), Math.Abs(c.MyBase)) : Math.Max(Math.Abs(c.MzTopo), Math.Abs(c.MzBase));
            // Each compressive combination keeps its weak-direction top and base moments, with the
            // largest strong-direction moment as MyBase.
            esf.Add(new EsforcosDoPilar(c.NdKn, mt, mb) { MyBase = mf });
        }
        // The continuous-beam case is always in the list, so the new section also covers the loads
        // used before.
        esf.Add(new EsforcosDoPilar(velho.NdKn, velho.MomentoDeTopoKnM, 0));

        // Parte das medidas do pilar no pórtico.
        double dimFraco = fracaEmZ ? pn.DimXM : pn.DimYM;
        double dimForte = fracaEmZ ? pn.DimYM : pn.DimXM;
        bool secaoMudou = velho.SecaoMudou;
        const double cobrimento = 0.03;
        const double passo = 0.05;
        // The search starts from the frame's section and grows the weak side to 60 cm and then the
        // strong side, for at most 14 attempts, until one arrangement passes every case.
        for (int tentativa = 0; tentativa < 14; tentativa++)
        {
            var secao = new SecaoRetangular { B = dimForte, H = dimFraco, Concreto = concreto, Aco = RebarGrade.Ca50, Cobrimento = cobrimento };
            var arm = Nbr6118Column.ArmarParaTodas(secao, esf, h, false, null, new DirecaoFraca(h));
            if (arm is not null)
            {
                var (_, bitola, barras) = arm.Value;
                double dimX = fracaEmZ ? dimFraco : dimForte;
                double dimY = fracaEmZ ? dimForte : dimFraco;
                bool trocou = Math.Abs(dimX - velho.DimXM) > 1e-9 || Math.Abs(dimY - velho.DimYM) > 1e-9;
                avisos.Add("Dimensionado com os esforços do pórtico espacial (vento e desaprumo, NBR 6118:2026) e os da viga contínua: vale o pior.");
                return velho with
                {
                    NdKn = Math.Max(velho.NdKn, esf.Max(x => x.Nd)),
                    MomentoDeTopoKnM = Math.Max(velho.MomentoDeTopoKnM, Math.Max(mFraco, mForte)),
                    B = dimForte,
                    H = dimFraco,
                    SecaoMudou = secaoMudou || trocou,
                    Barras = barras,
                    Bitola = bitola.ToString() ?? "",
                    Passa = true,
                    Avisos = avisos,
                    DimXM = dimX,
                    DimYM = dimY,
                    ComPortico = true,
                    MomentoDoPorticoKnM = Math.Max(mFraco, mForte),
                };
            }
            if (dimFraco < 0.6) dimFraco += 0.05; else dimForte += passo;
            if (dimForte > 0.600000001) break;
        }

        avisos.Add($"Nenhuma seção até 60 cm passa com os esforços do pórtico (M = {Math.Max(mFraco, mForte):0} kN·m): enrijeça a estrutura ou reveja o vento.");
        // On failure the old section and bars stay, with the plan sides reset to the frame's and
        // the column marked as failing.
        return velho with { Passa = false, Avisos = avisos, ComPortico = true, MomentoDoPorticoKnM = Math.Max(mFraco, mForte), DimXM = pn.DimXM, DimYM = pn.DimYM };
    }

    /// <summary>Reforça a armadura longitudinal da viga onde o pórtico espacial dá momentos maiores que os da viga contínua.</summary>
    private static VigaCalculada ReforcarVigaComPortico(VigaCalculada v, VigaNoPortico vp, ConcreteGrade concreto)
    {
        var avisos = v.Avisos.ToList();
        // The effective depth is recomputed from the beam's current depth.
        double ho = v.H - 0.0250 - 0.005 - 0.00625;               // mesma altura útil do dimensionamento da cadeia

        double positiva = Math.Max(v.MomentoPositivoMaxKnM, vp.MomentoPositivoKnM), negativa = Math.Max(v.MomentoNegativoMaxKnM, vp.MomentoNegativoKnM);
        double asPositiva = v.AsPositivaCm2, asNegativa = v.AsNegativaCm2;
        bool passa = v.Passa;

        // Steel is redesigned only when the frame moment exceeds the continuous-beam moment by
        // more than 0.5 kN·m. Taking the maximum keeps the torsion share already added to the old
        // area.
        if (vp.MomentoPositivoKnM > v.MomentoPositivoMaxKnM + 0.5)
        {
            var f = VigaContinua.Flexao(vp.MomentoPositivoKnM, v.Bw, ho, 0.04, concreto, RebarGrade.Ca50);
            asPositiva = Math.Max(asPositiva, f.AsTracao * 1e4);
            if (f.ComDupla) { passa = false; avisos.Add("pórtico: M+ pede armadura dupla (aumente a altura)"); }
            avisos.Add($"pórtico espacial: M+ {vp.MomentoPositivoKnM:0} kN·m (contínua: {v.MomentoPositivoMaxKnM:0})");
        }
        if (vp.MomentoNegativoKnM > v.MomentoNegativoMaxKnM + 0.5)
        {
            var f = VigaContinua.Flexao(vp.MomentoNegativoKnM, v.Bw, ho, 0.04, concreto, RebarGrade.Ca50);
            asNegativa = Math.Max(asNegativa, f.AsTracao * 1e4);
            if (f.ComDupla) { passa = false; avisos.Add("pórtico: M− pede armadura dupla (aumente a altura)"); }
            avisos.Add($"pórtico espacial: M− {vp.MomentoNegativoKnM:0} kN·m (contínua: {v.MomentoNegativoMaxKnM:0})");
        }

        // Stirrups and section are unchanged. Only the moments, longitudinal areas, pass flag and
        // warnings are replaced.
        return v with { MomentoPositivoMaxKnM = positiva, MomentoNegativoMaxKnM = negativa, AsPositivaCm2 = asPositiva, AsNegativaCm2 = asNegativa, Passa = passa, Avisos = avisos };
    }

    // — Relatório —

    /// <summary>Texto do resumo do cálculo: lajes, vigas, pilares, sapatas, quantidades e avisos agregados.</summary>
    public static string Relatorio(ResultadoDaResidencia r)
    {
        var sb = new StringBuilder();
        sb.AppendLine("ESTRUTURA DE CONCRETO DA RESIDÊNCIA — NBR 6118:2026 · NBR 6120:2019 · NBR 6122");
        // The overall result comes from r.Passa.
        sb.AppendLine(r.Passa ? "Resultado: todos os elementos passaram." : "Resultado: HÁ ELEMENTOS QUE NÃO PASSARAM — veja os avisos.");
        sb.AppendLine();

        sb.AppendLine($"LAJES ({r.Lajes.Count})");
        foreach (var l in r.Lajes)
        {
            if (l.Trelicada is { } trel)
            {
                sb.AppendLine($"  · {l.Lx:0.0} × {l.Ly:0.0} m  {trel.Tipo.Nome}  vão {trel.VaoM:0.00} m  M {trel.MomentoPositivoKnM:0.00} kN·m/nervura  As {trel.AsNecessariaCm2:0.00} cm² (treliça {trel.AsDaTrelicaCm2:0.00}{(trel.AdicionalBarras > 0 ? $" + {trel.AdicionalBarras} ø{trel.AdicionalMm:0.#}" : "")}){(trel.AsNegativaCm2PorM > 0 ? $"  −As {trel.AsNegativaCm2PorM:0.00} cm²/m" : "")}  flecha {trel.FlechaM * 1000:0.0}/{trel.FlechaLimiteM * 1000:0.0} mm  {(trel.Passa ? "OK" : "NÃO PASSA")}");
                continue;
            }

            // An uncalculated slab prints its own warnings in place of results.
            if (l.Resultado is null) { sb.AppendLine($"  · {l.Lx:0.0} × {l.Ly:0.0} m: não calculada — {string.Join("; ", l.Avisos)}"); continue; }
            var lr = l.Resultado;
            sb.AppendLine($"  · {l.Lx:0.0} × {l.Ly:0.0} m  h = {lr.H * 100:0.#} cm  +X {lr.PositivaX}  +Y {lr.PositivaY}"
                          + (lr.NegativaX is null ? "" : $"  −X {lr.NegativaX}")
                          + (lr.NegativaY is null ? "" : $"  −Y {lr.NegativaY}")
                          + $"  flecha {lr.FlechaTotalM * 1000:0.0}/{lr.FlechaLimiteM * 1000:0.0} mm  {(lr.Passa ? "OK" : "NÃO PASSA")}");
        }

        sb.AppendLine();
        sb.AppendLine($"VIGAS ({r.Vigas.Count})");
        foreach (var v in r.Vigas)
        {
            sb.AppendLine($"  · {v.Pavimento} {v.Nome}  {v.Vaos} vão(s), {v.ComprimentoTotalM:0.0} m  "
                          + $"{v.Bw * 100:0}×{v.H * 100:0} cm{(v.AlturaMudou ? " (altura mudou)" : "")}  "
                          + $"M+ {v.MomentoPositivoMaxKnM:0} / M− {v.MomentoNegativoMaxKnM:0} kN·m  As+ {v.AsPositivaCm2:0.0} As− {v.AsNegativaCm2:0.0} cm²  "
                          + $"Asw {v.AswCm2PorM:0.0} cm²/m  flecha {v.FlechaMm:0.0}/{v.FlechaLimiteMm:0.0} mm  w {v.AberturaDeFissuraMm:0.00} mm  {(v.Passa ? "OK" : "NÃO PASSA")}");
        }
        // A torção de equilíbrio de cada viga que a tem.
        foreach (var v in r.Vigas.Where(v => v.Torcao is not null))
        {
            // Torsion steel is shown separately but was already added to the beam's Asw and As.
            sb.AppendLine($"    torção de equilíbrio, viga {v.Pavimento} {v.Nome} (NBR 6118:2026, 17.5.1 e 17.7): {v.Torcao!.Conta}; já somados ao Asw e ao As acima.");
        }

        if (r.Balancos.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"LAJES EM BALANÇO ({r.Balancos.Count})");
            foreach (var b in r.Balancos)
            {
                if (b.Resultado is null) { sb.AppendLine($"  · {b.Pavimento}: não calculada — {string.Join("; ", b.Avisos)}"); continue; }
                var rb = b.Resultado;
                sb.AppendLine($"  · {b.Pavimento}  balanço {b.BalancoM:0.00} m × {b.ComprimentoDoApoioM:0.0} m de apoio  h = {rb.H * 100:0.#} cm  γn = {rb.GamaN:0.00}  " +
                              $"Md = {rb.MdKnMPorM:0.0} kN·m/m  −As {rb.Negativa}  inferior de segurança (20.6) {rb.InferiorDeSegurancaCm2PorM:0.00} cm²/m  " +
                              $"reação G {rb.ReacaoGKnPorM:0.0} + Q {rb.ReacaoQKnPorM:0.0} kN/m e torque G {rb.TorqueGKnMPorM:0.0} + Q {rb.TorqueQKnMPorM:0.0} kN·m/m na viga  {(rb.Passa ? "OK" : "NÃO PASSA")}");
            }
            sb.AppendLine("    NBR 6118:2026 13.2.4.1 (h ≥ 10 cm, γn da Tabela 13.2), 19.4.1 e 20.6; ações da NBR 6120:2019 (sacada residencial 2,5 kN/m²; borda 2 kN/m; horizontal 1,0 kN/m a 1,1 m). A flecha do balanço não é verificada.");
        }

        sb.AppendLine();
        sb.AppendLine($"PILARES ({r.Pilares.Count})");
        foreach (var p in r.Pilares)
        {
            sb.AppendLine($"  · {p.Pavimento} {p.Nome}  Nd {p.NdKn:0} kN  {p.B * 100:0}×{p.H * 100:0} cm{(p.SecaoMudou ? " (seção mudou)" : "")}  {p.Barras} {p.Bitola}  {(p.Passa ? "OK" : "NÃO PASSA")}");
        }

        sb.AppendLine();
        sb.AppendLine($"SAPATAS ISOLADAS ({r.Sapatas.Count})");
        foreach (var s in r.Sapatas)
        {
            sb.AppendLine($"  · {s.Pilar}  N {s.NServicoKn:0} kN  {s.Sapata?.Resumo ?? "sem solução"}  {(s.Passa ? "OK" : "NÃO PASSA")}");
        }

        if (r.Baldrames.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"BALDRAMES ({r.Baldrames.Count})");
            foreach (var b in r.Baldrames)
                sb.AppendLine($"  · {b.Nome}  {b.ComprimentoM:0.0} m  {b.Bw * 100:0}×{b.H * 100:0} cm  parede {b.CargaDaParedeKnM:0.0} kN/m  {b.Apoios} apoio(s)  "
                              + $"M+ {b.MomentoPositivoKnM:0} / M− {b.MomentoNegativoKnM:0} kN·m  As+ {b.AsPositivaCm2:0.0} As− {b.AsNegativaCm2:0.0} cm²  Asw {b.AswCm2PorM:0.0} cm²/m  {(b.Passa ? "OK" : "NÃO PASSA")}");
        }

        sb.AppendLine();
        sb.AppendLine("QUANTIDADES");
        // Steel per cubic metre is printed as zero when there is no concrete.
        sb.AppendLine($"  concreto {r.Quantidades.ConcretoM3:0.0} m³ · forma {r.Quantidades.FormaM2:0} m² · aço {r.Quantidades.AcoKg:0} kg ({(r.Quantidades.ConcretoM3 > 0 ? r.Quantidades.AcoKg / r.Quantidades.ConcretoM3 : 0):0} kg/m³, pela lista de barras — o detalhamento de obra manda)");

        if (r.Aco is { Posicoes.Count: > 0 } aco)
        {
            sb.AppendLine("  aço por bitola (corte e dobra do ERP quando existe a composição):");
            // Each diameter row names its matching composition when one exists. Rows with no
            // diameter are reported as truss sold by the metre.
            foreach (var aB in aco.PorBitola())
                sb.AppendLine($"    {aB.Rotulo,-22} {aB.Aco}  {aB.ComprimentoM,8:0.0} m  {aB.MassaKg,8:0.0} kg  "
                              + (aB.ComposicaoErp is not null ? "composição " + aB.ComposicaoErp
                                 : aB.DiametroMm > 0 ? "sem composição no ERP" : "treliça: compra por metro"));
        }

        // The column sum includes self-weights and wall loads, so it is expected to exceed the
        // slab total.
        sb.AppendLine($"  equilíbrio: cargas das lajes {r.CargaTotalDasLajesKn:0} kN; reações nos pilares do pavimento mais baixo {r.CargaTotalNosPilaresKn:0} kN (serviço, com pesos próprios).");

        // The frame section appears only when the frame reported at least one wind direction.
        if (r.Portico is { Direcoes.Count: > 0 } pto)
        {
            sb.AppendLine();
            sb.AppendLine("PÓRTICO ESPACIAL E VENTO — NBR 6123:2023 · NBR 6118:2026 (14.6.6, 11.3.3.4.1, 15.5, 15.7, 13.3)");
            sb.AppendLine($"  {pto.Andares} andar(es), H = {pto.AlturaTotalM:0.0#} m · {(pto.NosFixos ? "estrutura de NÓS FIXOS" : "estrutura de NÓS MÓVEIS")}");
            foreach (var d in pto.Direcoes)
                sb.AppendLine($"  · vento {(d.Sentido > 0 ? "+" : "−")}{d.Eixo}: C_a {d.Ca:0.00}, F {d.VentoKn:0} kN, M tombamento {d.MomentoDoVentoKnM:0} kN·m; "
                              + $"desaprumo {d.MomentoDoDesaprumoKnM:0} kN·m — regra {d.RegraDoDesaprumo}; γz {d.GamaZ:0.000}"
                              + (d.FatorDeAmplificacao > 1 ? $", forças × {d.FatorDeAmplificacao:0.000}" : ""));
            sb.AppendLine($"  parâmetro α: X {pto.AlfaX:0.00} · Y {pto.AlfaY:0.00} (limite α₁ = {pto.Alfa1:0.00}); γz: X {pto.GamaZX:0.000} · Y {pto.GamaZY:0.000}");
            sb.AppendLine($"  deslocamento horizontal com 0,30·vento (combinação frequente): topo {pto.DeslocamentoNoTopoMm:0.0} mm (limite H/1700 = {pto.LimiteNoTopoMm:0.0}); "
                          + $"entre pavimentos {pto.DeslocamentoEntrePavimentosMm:0.0} mm (limite Hi/850 = {pto.LimiteEntrePavimentosMm:0.0}) — {(pto.DeslocamentosOk ? "OK" : "NÃO PASSA")}");
            foreach (var p in r.Pilares.Where(p => p.ComPortico))
                sb.AppendLine($"  · {p.Pavimento} {p.Nome}: M do pórtico {p.MomentoDoPorticoKnM:0} kN·m → {p.B * 100:0}×{p.H * 100:0} cm, {p.Barras} {p.Bitola}");
        }

        // Global warnings come first, then each beam's, column's and footing's own warnings with
        // their labels. Distinct drops repeated lines.
        var todos = r.Avisos.Concat(r.Vigas.SelectMany(v => v.Avisos.Select(a => $"[{v.Pavimento}] Viga {v.Nome}: {a}")))
                    .Concat(r.Pilares.SelectMany(p => p.Avisos.Select(a => $"[{p.Pavimento}] {p.Nome}: {a}")))
                    .Concat(r.Sapatas.SelectMany(s => s.Avisos.Select(a => $"{s.Pilar}: {a}")))
                    .Distinct().ToList();
        if (todos.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("AVISOS");
            foreach (var a in todos) sb.AppendLine("  ! " + a);
        }

        sb.AppendLine();
        sb.AppendLine("HIPÓTESES: vigas contínuas apoiadas em pilares rígidos, com as correções de 14.6.6.1 (positivo ≥ engastamento perfeito; apoios extremos pela Figura 14.8);");
        // The hypotheses sentence changes with whether a frame with wind directions was run.
        sb.AppendLine("reações de laje pelas charneiras de 14.7.6.1; paredes do pavimento de cima nas vigas deste; "
                      + (r.Portico is { Direcoes.Count: > 0 }
                            ? "com pórtico espacial e vento (rode VENTORESIDENCIAL para trocar os dados do vento)."
                            : "sem vento e sem pórtico espacial (rode VENTORESIDENCIAL para incluí-los).")
                      + " Lajes pré-moldadas calculadas como treliçadas pelo catálogo de REFERÊNCIA (confira com o fabricante); baldrame como viga contínua sobre os pilares, sem ajuda do solo; lista de aço pelas regras de contagem do memorial. Quem assina confere.");
        return sb.ToString();
    }
}
