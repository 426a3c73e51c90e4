/*
 * Builds a three-dimensional frame of a house from its levels and solves it under permanent, live
 * and horizontal load cases. Columns are added first, then beams, slab panels and lateral loads,
 * and all of them share one node dictionary keyed by rounded coordinates, so beams and panels
 * attach to nodes that earlier stages created. For each of the four horizontal directions it
 * applies either wind or out-of-plumb forces, whichever gives the larger base moment. It then
 * solves the γz and frequent-wind cases and the full set of combinations. From these it derives α,
 * service drifts, column forces, base reactions and beam moments. It returns null when a required
 * input is empty or when the solver raises one of the two instability exceptions.
 */
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Building;

/// <summary>
/// O pórtico espacial da residência (NBR 6118:2014): os pilares e as vigas com a rigidez secante de 15.7.3
/// (0,8·Eci·Ic nos pilares, 0,4·Eci·Ic nas vigas), as lajes como chapa no plano, as cargas das vigas, o vento da NBR 6123 por pavimento nas
/// quatro direções (com a excentricidade de torção) ou o desaprumo de 11.3.3.4.1 quando ele é o maior, o
/// parâmetro α (15.5.2), o γz (15.5.3) com a majoração de 0,95·γz dos esforços horizontais (15.7.2), os
/// deslocamentos de serviço (13.3, H/1700 e h/850) e, das combinações, os esforços dos pilares, as reações de
/// base e os momentos das vigas.
/// </summary>
public static class PorticoEspacialDeConcreto
{
    /// <summary>
    /// Unit weight of concrete; multiplied by a section area in square metres it gives the
    /// self-weight per metre used for columns and for beam spans with no given load.
    /// </summary>
    private const double PesoDoConcreto = 25;

    /// <summary>
    /// Links each input column to its bar, its scaled plan position and the section sizes actually
    /// used, so results can be mapped back to the column.
    /// </summary>
    private sealed class Pilar
    {
        public required PilarCalculado Dados;
        public required Barra3D Barra;
        public required Point2 Posicao;
        public double DimX, DimY;
    }

    /// <summary>Monta e resolve o pórtico; null quando não há pilar ou viga para montá-lo, ou quando ele é um
    /// mecanismo.</summary>
    public static ResultadoDoPortico? Analisar(BuildingModel modelo, double m, DadosDoVentoDaResidencia vento, ConcreteGrade concreto,
        GeometriaParaPortico geo, IReadOnlyList<PilarCalculado> pilares, double sobrecargaKnM2, IReadOnlyList<MolaDeSapata>? molas)
    {
        // Sorted by elevation: niveis[0] is the base level, which gets the supports and is the
        // height origin, and niveis[^1] is the roof used for total height and α.
        var niveis = modelo.Pavimentos.OrderBy(l => l.CotaM).ToList();
        if (pilares.Count == 0 || geo.Vigas.Count == 0 || niveis.Count == 0) return null;
        var avisos = new List<string>();
        var f = new Frame3D();
        // Coordinates are rounded to centimetres, so x = 3.004 and 3.0041 share node key 300,
        // while 3.006 rounds to 301; two points in the same bucket become one node.
        var nos = new Dictionary<(long, long, long), No3D>();
        No3D No(double x, double y, double z)
        {
            var k = ((long)Math.Round(x * 100), (long)Math.Round(y * 100), (long)Math.Round(z * 100));
            if (!nos.TryGetValue(k, out var n)) nos[k] = n = f.AcrescentarNo(x, y, z);
            return n;
        }
        // Looks a level up by name; columns, beams and panels whose level name is not found are
        // silently skipped.
        Level? Nivel(string nome) => niveis.FirstOrDefault(l => l.Nome == nome);
        // Beams, slabs and lateral forces all sit at this top elevation, which is base elevation
        // plus storey height.
        double Topo(Level l) => l.CotaM + l.PeDireitoM;

        var casoG = new CasoDeCarga { Tipo = TipoDeCarga.Permanente, Nome = "G" };
        var casoQ = new CasoDeCarga { Tipo = TipoDeCarga.Sobrecarga, Nome = "Q" };
        var g = f.Caso(casoG);
        var q = f.Caso(casoQ);
        // Accumulates each level's vertical service load: column self-weight times storey height
        // plus beam G+Q times segment length. It feeds out-of-plumb forces, γz and α.
        var cargaPorNivel = niveis.ToDictionary(l => l.Nome, _ => 0.0);

        // — Pilares: do piso ao teto de cada pavimento; os do pavimento mais baixo engastados (ou sobre molas) —
        var lista = new List<Pilar>();
        foreach (var p in pilares)
        {
            if (Nivel(p.Pavimento) is not { } l) continue;
            double x = p.Posicao.X * m, y = p.Posicao.Y * m;
            // Columns without ComPortico take H and B as their plan sizes instead of DimXM and
            // DimYM.
            double dx = p.ComPortico ? p.DimXM : p.H, dy = p.ComPortico ? p.DimYM : p.B;
            var baixo = No(x, y, l.CotaM);
            var cima = No(x, y, Topo(l));
            // Eixo local y do pilar ao longo de X: a dimensão em X é a "altura" da seção.
            var barra = f.AcrescentarBarra(baixo, cima, RigidezDaBarra.Retangular($"P {dx * 100:0}×{dy * 100:0}", concreto.Eci, dy, dx, 0.8),
                PapelDaBarra.Pilar, Vetor3.EixoX);
            double pp = PesoDoConcreto * dx * dy;
            g.Uniforme(barra, new Vetor3(0, 0, -pp));
            // A column's whole weight is charged to the level it stands on.
            cargaPorNivel[l.Nome] += pp * l.PeDireitoM;
            // Only base-level columns receive supports; upper columns connect to lower ones
            // through the shared top and bottom nodes.
            if (ReferenceEquals(l, niveis[0]))
            {
                // A spring is matched to the column by plan position within 1 mm; with a match,
                // the node gets a partial support plus the spring's Kz, Krx and Kry, otherwise the
                // Engaste support.
                var mola = molas?.FirstOrDefault(s => s.Posicao.DistanceTo(new Point2(x, y)) < 1e-3);
                baixo.Apoio = mola is null ? Apoio3D.Engaste : new Apoio3D(true, true, false, false, false, true);
                if (mola is not null) baixo.Mola = new MolaDeApoio3D(0, 0, mola.Kz, mola.Krx, mola.Kry, 0);
            }
            lista.Add(new Pilar { Dados = p, Barra = barra, Posicao = new Point2(x, y), DimX = dx, DimY = dy });
        }
        // Null when no column matched any level.
        if (lista.Count == 0) return null;

        // — Vigas: partidas nos pilares que tocam o eixo e nos limites dos vãos, com a carga G e Q de cada vão —
        var trechos = new List<List<Barra3D>>();
        foreach (var v in geo.Vigas)
        {
            var doTrecho = new List<Barra3D>();
            trechos.Add(doTrecho);
            if (Nivel(v.Pavimento) is not { } l) continue;
            double z = Topo(l), comprimento = v.A.DistanceTo(v.B);
            if (comprimento < 1e-3) continue;
            var eixo = new Point2((v.B.X - v.A.X) / comprimento, (v.B.Y - v.A.Y) / comprimento);
            var cortes = new SortedSet<double> { 0, comprimento };
            foreach (var vao in v.Vaos) { cortes.Add(Math.Clamp(vao.T0, 0, comprimento)); cortes.Add(Math.Clamp(vao.T1, 0, comprimento)); }
            // t is the projection of a node on the beam axis and d its perpendicular distance. For
            // A=(0,0), B=(5,0) and a node at (2.5, 0.01), t = 2.5 and d = 0.01, so a cut is added
            // at 2.5. Nodes created by previously processed beams also count.
            foreach (var n in nos.Values.Where(n => Math.Abs(n.Z - z) < 1e-3))
            {
                double t = (n.X - v.A.X) * eixo.X + (n.Y - v.A.Y) * eixo.Y;
                double d = Math.Abs((n.X - v.A.X) * eixo.Y - (n.Y - v.A.Y) * eixo.X);
                if (d < 0.02 && t > -0.02 && t < comprimento + 0.02) cortes.Add(Math.Clamp(t, 0, comprimento));
            }
            // Drops cuts within 1 cm of the last kept one: {0, 2.5, 2.505, 5} becomes {0, 2.5, 5}.
            var pontos = cortes.Aggregate(new List<double>(), (acc, t) => { if (acc.Count == 0 || t - acc[^1] > 0.01) acc.Add(t); return acc; });
            for (int i = 0; i + 1 < pontos.Count; i++)
            {
                double t0 = pontos[i], t1 = pontos[i + 1], meio = (t0 + t1) / 2;
                var a = No(v.A.X + eixo.X * t0, v.A.Y + eixo.Y * t0, z);
                var b = No(v.A.X + eixo.X * t1, v.A.Y + eixo.Y * t1, z);
                var barra = f.AcrescentarBarra(a, b, RigidezDaBarra.Retangular($"V {v.BwM * 100:0}×{v.HM * 100:0}", concreto.Eci, v.BwM, v.HM, 0.4),
                    PapelDaBarra.Viga, Vetor3.EixoZ);
                doTrecho.Add(barra);
                // The span is chosen by the segment midpoint; outside every span the segment
                // carries only the beam's own weight and no Q.
                var vao = v.Vaos.FirstOrDefault(x => meio >= x.T0 - 1e-9 && meio <= x.T1 + 1e-9);
                double gv = vao?.GKnM ?? PesoDoConcreto * v.BwM * v.HM, qv = vao?.QKnM ?? 0;
                g.Uniforme(barra, new Vetor3(0, 0, -gv));
                if (qv > 0) q.Uniforme(barra, new Vetor3(0, 0, -qv));
                cargaPorNivel[l.Nome] += (gv + qv) * (t1 - t0);
            }
        }
        if (geo.Vigas.Any(v => v.Vaos.Any(x => Math.Abs(x.TGKnMPorM) + Math.Abs(x.TQKnMPorM) > 1e-9)))
            avisos.Add("A torção das lajes em balanço nas vigas fica com a viga contínua; o pórtico leva só as cargas verticais delas.");

        // — Lajes como chapa no plano: cada painel, duas diagonais biarticuladas entre os nós dos cantos com o EA que dá ao X a
        //   rigidez do painel ao cisalhamento, Gc·t·a/b = 2·EA·a²/L³ (Gc = Ecs/2,4, NBR 6118, 8.2.9). As cargas da laje já descem
        //   pelas vigas; da sobrecarga, o painel dá a parte variável da carga do nível —
        var sobrecargaPorNivel = niveis.ToDictionary(l => l.Nome, _ => 0.0);
        foreach (var p in geo.Paineis)
        {
            if (Nivel(p.Pavimento) is not { } l) continue;
            double z = Topo(l), a = p.X1 - p.X0, b = p.Y1 - p.Y0, d = Math.Sqrt(a * a + b * b);
            sobrecargaPorNivel[l.Nome] += sobrecargaKnM2 * a * b;
            // Takes the existing slab-level node nearest the corner, by summed x and y distance,
            // within 15 cm on each axis; null when none is close enough.
            No3D? Canto(double x, double y) => nos.Values.Where(n => Math.Abs(n.Z - z) < 1e-3 && Math.Abs(n.X - x) <= 0.15 && Math.Abs(n.Y - y) <= 0.15)
                .MinBy(n => Math.Abs(n.X - x) + Math.Abs(n.Y - y));
            var cantos = new[] { Canto(p.X0, p.Y0), Canto(p.X1, p.Y1), Canto(p.X1, p.Y0), Canto(p.X0, p.Y1) };
            // Skips the panel when a corner is missing or two corners resolve to the same node.
            if (cantos.Any(c => c is null) || cantos.Distinct().Count() < 4) continue;
            // Solving Gc·t·a/b = 2·EA·a²/L³ gives EA = Gc·t·L³/(2·a·b). For a = 4, b = 3, L = 5
            // and t = 0.1, EA = Gc·0.1·125/24 ≈ 0.52·Gc.
            double ea = concreto.Ecs / 2.4 * p.EspessuraM * d * d * d / (2 * a * b);
            // The three remaining stiffness terms are 1e-6·EA, and both ends are then released by
            // Rotular, so the diagonals act essentially axially.
            var chapa = new RigidezDaBarra($"L {p.EspessuraM * 100:0}", ea, 1e-6 * ea, 1e-6 * ea, 1e-6 * ea);
            f.AcrescentarBarra(cantos[0]!, cantos[1]!, chapa, PapelDaBarra.Contraventamento).Rotular();
            f.AcrescentarBarra(cantos[2]!, cantos[3]!, chapa, PapelDaBarra.Contraventamento).Rotular();
        }

        // — Ações horizontais: vento da NBR 6123 por nível, ou o desaprumo quando ele dá mais momento na base —
        double xMin = lista.Min(p => p.Posicao.X), xMax = lista.Max(p => p.Posicao.X);
        double yMin = lista.Min(p => p.Posicao.Y), yMax = lista.Max(p => p.Posicao.Y);
        // lx and ly are the column-grid extents, floored at 1 m; the total height runs from the
        // base elevation to the top of the highest level.
        double lx = Math.Max(xMax - xMin, 1), ly = Math.Max(yMax - yMin, 1), alturaTotal = Topo(niveis[^1]) - niveis[0].CotaM;
        // Tributary height is half of this storey plus half of the next one; the roof takes half
        // its own. With storeys of 3.0 and 2.8 m these are 2.9 and 1.4 m.
        var niveisDoVento = niveis.Select((l, i) => new NivelParaVento(l.Nome, Topo(l) - niveis[0].CotaM,
            i + 1 < niveis.Count ? (niveis[i].PeDireitoM + niveis[i + 1].PeDireitoM) / 2 : niveis[i].PeDireitoM / 2)).ToList();
        // Counts the base-level columns, which sets n in the θa reduction.
        int nPilares = lista.Count(p => ReferenceEquals(Nivel(p.Dados.Pavimento), niveis[0]));
        // θ1 = 1/(100·√H), kept between 1/300 and 1/200. With H = 6 m this gives 1/245; with H =
        // 16 m it gives 1/400, which is raised to 1/300.
        double theta1 = Math.Clamp(1 / (100 * Math.Sqrt(alturaTotal)), 1.0 / 300, 1.0 / 200);
        // With four columns the factor is √0.625 ≈ 0.79, so θ1 = 1/245 becomes θa ≈ 1/310.
        double thetaA = theta1 * Math.Sqrt((1 + 1.0 / Math.Max(1, nPilares)) / 2);
        var horizontais = new List<(VentoNaDirecao Vento, CasoDeCarga Caso, double MVento, double MDesaprumo, string Regra, double[] Forcas)>();
        foreach (var (emX, sentido) in new[] { (true, 1), (true, -1), (false, 1), (false, -1) })
        {
            var vd = VentoNaResidencia.Direcao(vento, emX, sentido, lx, ly, niveisDoVento);
            double mVento = vd.MomentoNaBaseKnM;
            // The out-of-plumb forces are θa times each level's load and are the same in all four
            // directions.
            var desaprumo = niveis.Select(l => thetaA * cargaPorNivel[l.Nome]).ToArray();
            double mDesaprumo = niveis.Select((l, i) => desaprumo[i] * (Topo(l) - niveis[0].CotaM)).Sum();
            // A tie goes to wind.
            bool usaVento = mVento >= mDesaprumo;
            string regra = usaVento
                ? $"vento (momento {mVento:0} kN·m ≥ desaprumo {mDesaprumo:0} kN·m, θa = 1/{1 / thetaA:0})"
                : $"desaprumo θa = 1/{1 / thetaA:0} (momento {mDesaprumo:0} kN·m > vento {mVento:0} kN·m)";
            // Wind forces are taken by index, so vd.Forcas must follow the order of niveis.
            var forcas = usaVento ? vd.Forcas.Select(x => x.ForcaKn).ToArray() : desaprumo;
            // The trailing + or − in the name is read back later with EndsWith to recover the
            // sign.
            var caso = new CasoDeCarga { Tipo = emX ? TipoDeCarga.Vento0 : TipoDeCarga.Vento90, Nome = $"H{(emX ? 'X' : 'Y')}{(sentido > 0 ? "+" : "−")}" };
            var c3 = f.Caso(caso);
            for (int i = 0; i < niveis.Count; i++)
            {
                double z = Topo(niveis[i]);
                // Only nodes that start or end a column bar at this level top receive the
                // horizontal force.
                var doNivel = nos.Values.Where(n => Math.Abs(n.Z - z) < 1e-3 && f.Barras.Any(b => b.Papel == PapelDaBarra.Pilar && (b.Inicio == n || b.Fim == n))).ToList();
                if (doNivel.Count == 0) continue;
                // A força do nível repartida pelos nós dos pilares, com o binário da excentricidade (NBR 6123, 6.6)
                // repartido como num diafragma rígido.
                double xc = doNivel.Average(n => n.X), yc = doNivel.Average(n => n.Y);
                double j = doNivel.Sum(n => Math.Pow(n.X - xc, 2) + Math.Pow(n.Y - yc, 2));
                // T is the level force times the wind eccentricity; under out-of-plumb there is no
                // torque.
                double F = sentido * forcas[i], T = usaVento ? F * vd.ExcentricidadeM : 0;
                foreach (var n in doNivel)
                {
                    double fx = emX ? F / doNivel.Count : 0, fy = emX ? 0 : F / doNivel.Count;
                    // Torque is distributed like a rigid diaphragm: with T = 10, y − yc = 2 and j
                    // = 20, fx is reduced by 1.0.
                    if (j > 1e-9) { fx += -T * (n.Y - yc) / j; fy += T * (n.X - xc) / j; }
                    c3.Nodal(n, new Vetor3(fx, fy, 0));
                }
            }
            avisos.AddRange(vd.Avisos);
            horizontais.Add((vd, caso, mVento, mDesaprumo, regra, forcas));
        }

        // — Combinações: ELU com Q ou H principal; serviço característico; e o vento frequente para os deslocamentos —
        Combinacao Comb(string nome, EstadoLimite e, double fg, double fq, CasoDeCarga? h, double fh)
        {
            var c = new Combinacao { Nome = nome, Estado = e };
            c.Fatores[casoG] = fg;
            c.Fatores[casoQ] = fq;
            if (h is not null) c.Fatores[h] = fh;
            return c;
        }
        List<ResultadoDaAnalise3D> resultados;
        var gamaZ = new double[horizontais.Count];
        var deslocamentoFrequente = new List<ResultadoDaAnalise3D>();
        try
        {
            // γz de cada direção: ΔM das cargas verticais de cálculo da combinação (1,4·G + 1,4·0,5·Q) nos deslocamentos da 1ª
            // ordem sobre M1.
            for (int k = 0; k < horizontais.Count; k++)
            {
                var h = horizontais[k];
                // First-order solution under 1.4·G + 0.7·Q + 1.4·H.
                var r = StiffnessSolver3D.Resolver(f, Comb("γz " + h.Caso.Nome, EstadoLimite.Ultimo, 1.4, 1.4 * 0.5, h.Caso, 1.4));
                bool emX = h.Caso.Tipo == TipoDeCarga.Vento0;
                // M1 is 1.4 times the sum of each level force times its height above the base.
                double m1 = 1.4 * niveis.Select((l, i) => h.Forcas[i] * (Topo(l) - niveis[0].CotaM)).Sum(), dm = 0;
                for (int i = 0; i < niveis.Count; i++)
                {
                    double z = Topo(niveis[i]);
                    var ds = nos.Values.Where(n => Math.Abs(n.Z - z) < 1e-3).Select(n => r.Deslocamentos[n.Id]).ToList();
                    // Uses the mean displacement, along the load direction, of all nodes at the
                    // level top.
                    if (ds.Count > 0) dm += 1.4 * (cargaPorNivel[niveis[i].Nome] - 0.5 * sobrecargaPorNivel[niveis[i].Nome]) * Math.Abs(ds.Average(d => emX ? d.Ux : d.Uy));
                }
                // γz = 1/(1 − ΔM/M1): ΔM = 5 and M1 = 100 give 1.053. When M1 is near zero or ΔM ≥
                // M1, γz is set to 1.
                gamaZ[k] = m1 > 1e-9 && dm < m1 ? 1 / (1 - dm / m1) : 1;
                // Frequent case: 0.3·H alone, with G and Q factors of zero; it drives α and the
                // drift checks.
                deslocamentoFrequente.Add(StiffnessSolver3D.Resolver(f, Comb("frequente " + h.Caso.Nome, EstadoLimite.Servico, 0, 0, h.Caso, 0.3)));
            }
            var combinacoes = new List<Combinacao> { Comb("ELU G+Q", EstadoLimite.Ultimo, 1.4, 1.4, null, 0) };
            for (int k = 0; k < horizontais.Count; k++)
            {
                var h = horizontais[k];
                // Horizontal factors are amplified only when γz > 1.1; for γz = 1.15 they are
                // multiplied by 1.0925.
                double amplia = gamaZ[k] > 1.1 ? 0.95 * gamaZ[k] : 1;
                combinacoes.Add(Comb($"ELU Q + 0,6·{h.Caso.Nome}", EstadoLimite.Ultimo, 1.4, 1.4, h.Caso, 1.4 * 0.6 * amplia));
                combinacoes.Add(Comb($"ELU {h.Caso.Nome} + 0,5·Q", EstadoLimite.Ultimo, 1.4, 1.4 * 0.5, h.Caso, 1.4 * amplia));
                combinacoes.Add(Comb($"serviço Q + 0,6·{h.Caso.Nome}", EstadoLimite.Servico, 1, 1, h.Caso, 0.6));
                combinacoes.Add(Comb($"serviço {h.Caso.Nome} + 0,5·Q", EstadoLimite.Servico, 1, 0.5, h.Caso, 1));
            }
            resultados = StiffnessSolver3D.ResolverTodas(f, combinacoes).ToList();
        }
        catch (Exception e) when (e is ModeloInstavelException or InstabilidadeException)
        {
            return null;
        }

        // — α de cada direção, pela rigidez equivalente do topo sob as forças do nível —
        double nk = cargaPorNivel.Values.Sum();
        int andares = niveis.Count;
        // α1 is 0.3, 0.4 and 0.5 for one, two and three storeys, and 0.5 above that.
        double alfa1 = andares <= 3 ? 0.2 + 0.1 * andares : 0.5;
        double Alfa(int k)
        {
            var h = horizontais[k];
            var r = deslocamentoFrequente[k];
            bool emX = h.Caso.Tipo == TipoDeCarga.Vento0;
            double topo = Topo(niveis[^1]);
            var ds = nos.Values.Where(n => Math.Abs(n.Z - topo) < 1e-3).Select(n => Math.Abs(emX ? r.Deslocamentos[n.Id].Ux : r.Deslocamentos[n.Id].Uy)).ToList();
            double delta = ds.Count > 0 ? ds.Average() : 0;
            // With no top displacement, α is reported as 0.
            if (delta < 1e-12) return 0;
            // Equivalent EI is the summed cantilever tip deflection of 0.3·F at each height a,
            // F·a²(3H − a)/(6EI), divided by the measured top displacement.
            double ei = niveis.Select((l, i) => 0.3 * h.Forcas[i] * Math.Pow(Topo(l) - niveis[0].CotaM, 2) * (3 * alturaTotal - (Topo(l) - niveis[0].CotaM)) / 6).Sum() / delta;
            return alturaTotal * Math.Sqrt(nk / ei);
        }

        // — Deslocamentos de serviço (vento frequente, ψ1 = 0,3) —
        double topoMax = 0, entreMax = 0, hEntre = niveis.Min(l => l.PeDireitoM);
        foreach (var r in deslocamentoFrequente)
        {
            double anterior = 0;
            foreach (var l in niveis)
            {
                double z = Topo(l);
                // Takes the largest resultant horizontal displacement at each level; drift is the
                // change from the level below.
                var u = nos.Values.Where(n => Math.Abs(n.Z - z) < 1e-3).Select(n => Math.Sqrt(Math.Pow(r.Deslocamentos[n.Id].Ux, 2) + Math.Pow(r.Deslocamentos[n.Id].Uy, 2))).DefaultIfEmpty(0).Max();
                entreMax = Math.Max(entreMax, Math.Abs(u - anterior));
                anterior = u;
                topoMax = Math.Max(topoMax, u);
            }
        }

        // — Esforços: pilares, reações de base e vigas —
        var ultimos = resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo).ToList();
        var pilaresNoPortico = lista.Select(p => new PilarNoPortico(p.Dados.Pavimento, p.Posicao, p.DimX, p.DimY,
            ultimos.Select(r =>
            {
                var s = r.Esforcos[p.Barra.Id].Secoes;
                // Axial force is sign-flipped from the first section; moments come from the first
                // and last sections.
                return new CandidatoDoPilar(r.Combinacao.Nome, -s[0].N, s[^1].Mz, s[0].Mz, s[^1].My, s[0].My);
            }).ToList())).ToList();
        var reacoes = resultados.SelectMany(r => r.Reacoes.Select(x => new ReacaoDeBase(new Point2(x.No.X, x.No.Y), r.Combinacao.Nome,
            x.Forca.Z, x.Forca.X, x.Forca.Y, x.Momento.X, x.Momento.Y))).ToList();
        // Per beam: the largest positive Mz and the largest negative Mz magnitude over all its
        // segments and ultimate results, or 0 when there are none.
        var vigas = trechos.Select((barras, i) => new VigaNoPortico(i, geo.Vigas[i].Pavimento,
            barras.SelectMany(b => ultimos.SelectMany(r => r.Esforcos[b.Id].Secoes)).Select(s => s.Mz).DefaultIfEmpty(0).Max() is var mp && mp > 0 ? mp : 0,
            Math.Max(0, -barras.SelectMany(b => ultimos.SelectMany(r => r.Esforcos[b.Id].Secoes)).Select(s => s.Mz).DefaultIfEmpty(0).Min())))
            .ToList();

        var direcoes = horizontais.Select((h, k) => new DirecaoDoPortico(h.Caso.Tipo == TipoDeCarga.Vento0 ? 'X' : 'Y',
            h.Caso.Nome.EndsWith('+') ? 1 : -1, h.Vento.Ca, h.Vento.ForcaTotalKn, h.MVento, h.MDesaprumo, h.Regra, gamaZ[k],
            gamaZ[k] > 1.1 ? 0.95 * gamaZ[k] : 1)).ToList();
        // Indices 0–1 are X and 2–3 are Y, following the order of the direction loop.
        double gzx = Math.Max(gamaZ[0], gamaZ[1]), gzy = Math.Max(gamaZ[2], gamaZ[3]);
        if (Math.Max(gzx, gzy) > 1.3)
            avisos.Add($"γz = {Math.Max(gzx, gzy):0.00} acima de 1,3: a estrutura é muito deslocável para o processo de 15.7.2; enrijeça os pórticos.");
        // Displacements and limits are converted to millimetres; H = 6 m gives a limit of 3.53 mm.
        return new ResultadoDoPortico(andares, alturaTotal, direcoes, Math.Max(Alfa(0), Alfa(1)), Math.Max(Alfa(2), Alfa(3)), alfa1,
            gzx, gzy, Math.Max(gzx, gzy) <= 1.1, topoMax * 1000, alturaTotal / 1700 * 1000, entreMax * 1000, hEntre / 850 * 1000,
            pilaresNoPortico, reacoes, vigas, avisos.Distinct().ToList());
    }
}
