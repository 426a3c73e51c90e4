/*
 * Designs the support of a truss on a column top, for a concrete column (hooked anchors under a
 * bearing plate) or a steel column (two plates joined by four bolts), and returns a
 * LigacaoProjetada with its plates, fasteners, welds, summary string and drawing. Each design
 * check goes into one ResultadoDaVerificacao as a demand against a capacity. The concrete routine
 * searches layouts and diameters for the first passing anchor set. It then sizes the plate,
 * anchorage and weld from that choice and draws the detail. It finally passes the drawn hole
 * positions to the column-top check, which may lengthen the anchors. The steel routine takes a
 * fixed bolt size and layout and only sizes the plate and the perimeter weld.
 */
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

public static partial class LigacoesDoGalpao
{
    /// <summary>
    /// Apoio de uma tesoura em um pilar de concreto: uma chapa de apoio sobre o topo
    /// do pilar, presa por chumbadores com gancho.
    ///
    /// Varrem-se as bitolas, a quantidade (2 ou 4) e a posição dos chumbadores — ao
    /// lado da peça ou, sem tração lateral, também entre eles a 4ø — e adota-se a
    /// primeira combinação em que tração e corte passam (NBR 8800, 6.3.3.4; NBR 9062:2017,
    /// 7.2.2.4), com o fator γm das bordas e dos espaçamentos.
    ///
    /// A chapa sai do contato no concreto (NBR 8800, 6.6.5) e da alavanca dos
    /// chumbadores; o comprimento ℓb dos chumbadores vem da NBR 6118, 9.4.2.4 e 9.4.2.5,
    /// e é revisto pela verificação no topo do pilar quando esta pede mais.
    /// </summary>
    private static LigacaoProjetada ApoioNoConcreto(
        string nome, List<(double N, double Vt, double Vl)> esforcos, double larguraDaPeca,
        Entrada e, OpcoesDasLigacoes o, List<string> avisos)
    {
        var projeto = e.Projeto;
        // b is the column side across the truss (the drawing's y axis) and h the side along it (x
        // axis); an explicit column section overrides the project defaults.
        double b = e.SecaoDoPilar?.B ?? projeto.PilarBM, h = e.SecaoDoPilar?.H ?? projeto.PilarHM;
        ConcreteGrade fck = projeto.ConcretoDoPilar;
        ClasseDeParafuso classe = ClasseDeParafuso.ChumbadorA36;
        SteelGrade aco = o.AcoDasChapas;

        // Com esforço lateral, os chumbadores ficam só ao lado da peça
        bool temEsforcoLateral = esforcos.Any(x => Math.Abs(x.Vl) > 0.5);

        var check = new ResultadoDaVerificacao { Peca = nome, Perfil = "" };
        var ligacao = new LigacaoProjetada
        {
            Nome = nome,
            Tipo = TipoDeLigacao.ApoioNoPilarDeConcreto,
            Quantidade = 1,
            Verificacao = check,
        };

        // Diameters are in metres and ascending, so the first passing one is the smallest; the
        // adopted diameter defaults to the largest until a combination is tried.
        double[] Diametros = [0.0125, 0.016, 0.020, 0.022, 0.025, 0.032];
        double DiametroAdotado = Diametros[^1];
        double DistanciaEntreColunas = 0, DistanciaEntreLinhas = 0, DistanciaABordaDoPilar = 0, BordaNaAltura = 0;
        // These hold the last combination tried, whether it passed or not; AproveitadoNoParafuso
        // starts at infinity and is always overwritten, either in the search or in the no-fit
        // branch below.
        double FatorGamaM = 0, TracaoAdotada = 0, CisalhamentoAdotado = 0, AproveitadoNoParafuso = double.PositiveInfinity;
        int QuantidadeEscolhida = 2;
        string piorCombinacao = "";
        // tem_solucao means some layout geometrically fits the column; aprovado means a fitting
        // layout also has interaction ≤ 1.
        bool tem_solucao = false, chumbadoresAlemDoBanzo = false, aprovado = false;

        // Search order: anchors beside the piece first, then anchors together; within each, 2
        // anchors before 4; within each count, diameters ascending. With lateral effort, only
        // beside-the-piece with 4 anchors is tried.
        foreach (bool colunasJuntas in temEsforcoLateral ? new[] { false } : new[] { false, true })
        {
            foreach (int nChumbadores in temEsforcoLateral ? new[] { 4 } : new[] { 2, 4 })
            {
                // The together layout is only explored when no beside-the-piece layout fit at all;
                // a fit that merely failed the strength check does not trigger it.
                if (colunasJuntas && tem_solucao) break;
                foreach (double d in Diametros)
                {
                    // Duas colunas: a 4ø entre si, ou uma de cada lado da peça
                    double distanciaEntreColunas = colunasJuntas
                        ? 4 * d
                        : larguraDaPeca + 2 * (ElementosDeLigacao.FuroPadrao(d) / 2 + Graute);
                    // Duas linhas, com 4 chumbadores: no mínimo 4ø entre elas, bordas até 7ø
                    double distanciaEntreLinhas = nChumbadores == 4
                        ? Math.Max(4 * d, h - 2 * Math.Min(7 * d, (h - 4 * d) / 2))
                        : 0;
                    // Worked example, h = 0.40 m, d = 16 mm, 4 anchors: 7ø = 0.112, (h − 4ø)/2 =
                    // 0.168, so row spacing = max(0.064, 0.40 − 0.224) = 0.176 and the edge =
                    // (0.40 − 0.176)/2 = 0.112 = 7ø. With 2 anchors beside the piece they sit on
                    // the column's mid-line (h/2); together, they sit 7ø from one edge.
                    double bordaY = nChumbadores == 4 ? (h - distanciaEntreLinhas) / 2 : (colunasJuntas ? Math.Min(7 * d, h / 2) : h / 2);
                    // O espaçamento entre colunas que dá o maior γm, com 4ø de borda de cada lado
                    double melhorGama = -1, melhorEntreColunas = 0, melhorBordaLateral = 0;
                    // Column spacing grows in 5 mm steps from its minimum while each side edge
                    // keeps at least 4ø. Example: b = 0.30, d = 0.016 gives 8ø = 0.128, so spacing
                    // runs up to 0.172. If the minimum already leaves less than 4ø, the loop does
                    // not run and melhorGama stays −1.
                    for (double dc = distanciaEntreColunas; b - dc >= 8 * d - 1e-9; dc += 0.005)
                    {
                        double dlateral = (b - dc) / 2;
                        // The factor uses the smaller of the lateral and along-column edges, in
                        // diameters, times the spacing factor(s); with 4 anchors the row spacing
                        // contributes a second GamaM2 term.
                        double cand = GamaM1(Math.Min(dlateral, bordaY) / d)
                                    * GamaM2(dc / d)
                                    * (nChumbadores == 4 ? GamaM2(distanciaEntreLinhas / d) : 1);
                        // The tolerance on the comparison keeps the first, smallest spacing among
                        // equal factors.
                        if (cand > melhorGama + 1e-12) { melhorBordaLateral = dlateral; melhorEntreColunas = dc; melhorGama = cand; }
                    }
                    // Skips this diameter when no spacing was tried or every one gave a
                    // non-positive factor.
                    if (melhorGama <= 0) continue; // no pilar não cabe a parafusagem
                    tem_solucao = true;

                    // Only the tension resistance is scaled by γm; shear resistance is the plain
                    // anchor value.
                    double resistenciaAtracao = melhorGama * Nbr8800Connections.TracaoDoParafuso(d, classe),
                           resistenciaCorte = Nbr8800Connections.CisalhamentoDoParafuso(d, classe, true, 1);
                    double maiorAproveitamento = 0;
                    string esforcoDoPior = "";
                    foreach (var (n, vt, vl) in esforcos)
                    {
                        // Only positive N (tension) is shared equally by the anchors. With 4
                        // anchors, Vl acts as a couple: it is divided by the row spacing and split
                        // between the two anchors of a row. With 2 anchors it is ignored, which
                        // the search allows only when every |Vl| ≤ 0.5.
                        double t = Math.Max(0, n) / nChumbadores + (nChumbadores == 4 ? Math.Abs(vl) / (distanciaEntreLinhas * 2) : 0);
                        double v = Math.Abs(vt) / nChumbadores;
                        // Quadratic interaction; e.g. t/Ft = 0.6 and v/Fv = 0.7 give 0.36 + 0.49 =
                        // 0.85, which passes.
                        double aproveitamento = Math.Pow(t / resistenciaAtracao, 2) + Math.Pow(v / resistenciaCorte, 2);
                        if (aproveitamento > maiorAproveitamento) { maiorAproveitamento = aproveitamento; esforcoDoPior = $"T = {t:0.##} kN, V = {v:0.##} kN"; }
                    }

                    // Every tried combination is recorded, so when none passes, the report shows
                    // the last one tried with its utilization above 1.
                    piorCombinacao = esforcoDoPior;
                    AproveitadoNoParafuso = maiorAproveitamento;
                    CisalhamentoAdotado = resistenciaCorte;
                    TracaoAdotada = resistenciaAtracao;
                    FatorGamaM = melhorGama;
                    BordaNaAltura = bordaY;
                    DistanciaABordaDoPilar = melhorBordaLateral;
                    DistanciaEntreLinhas = distanciaEntreLinhas;
                    DistanciaEntreColunas = melhorEntreColunas;
                    QuantidadeEscolhida = nChumbadores;
                    DiametroAdotado = d;
                    chumbadoresAlemDoBanzo = colunasJuntas;
                    // Stops at the first passing combination; the two breaks below leave the outer
                    // loops as well.
                    if (maiorAproveitamento <= 1) { aprovado = true; break; }
                }
                if (aprovado) break;
            }
            if (aprovado) break;
        }

        // No layout fit. The smallest anchors beside the piece are reported anyway; the side edge
        // may come out below 4ø or negative. A check is added comparing the required width
        // (spacing + 8ø) to b. The anchor check then shows zero utilization and an empty worst
        // combination.
        if (!tem_solucao)
        {
            // Nem 2 chumbadores com 4ø de borda cabem: os menores, um de cada lado da peça
            double d = Diametros[0];
            DistanciaEntreColunas = larguraDaPeca + 2 * (ElementosDeLigacao.FuroPadrao(d) / 2 + Graute);
            DistanciaABordaDoPilar = (b - DistanciaEntreColunas) / 2;
            BordaNaAltura = h / 2;
            DiametroAdotado = d;
            AproveitadoNoParafuso = 0;
            check.Acrescentar("Chumbadores ao lado da peça", "NBR 9062:2017, 7.2.2.3.4",
                DistanciaEntreColunas + 8 * d, b,
                "m", $"a peça ({Mm(larguraDaPeca)}) com os chumbadores e 4ø de borda pede {Mm(DistanciaEntreColunas + 8 * d)}; o pilar tem {Mm(b)}");
        }

        check.Acrescentar("Chumbadores (tração e corte)", "NBR 8800:2008, 6.3.3.4; NBR 9062:2017, 7.2.2.4",
            AproveitadoNoParafuso, 1, "—",
            $"{QuantidadeEscolhida} × ø{DiametroAdotado * 1000:0} mm {classe.Nome}; a pior combinação: {piorCombinacao}; " +
            $"Ft,Rd = γm·0,75·Ab·fu/γa2 = {TracaoAdotada:0.##} kN " +
            $"(γm = {FatorGamaM:0.###}), Fv,Rd = {CisalhamentoAdotado:0.##} kN");
        if (chumbadoresAlemDoBanzo)
            check.Avisos.Add($"O pilar ({Mm(b)}) é estreito para os chumbadores dos lados da peça " +
                $"({Mm(larguraDaPeca)}): eles ficam além da ponta do banzo, a " +
                $"{Mm(BordaNaAltura)} da borda do pilar — a tesoura termina no apoio.");
        // The governing edge is the smaller of the side edge and the along-column edge, checked
        // against 4ø.
        check.Acrescentar("Distância à borda do pilar", "NBR 9062:2017, 7.2.2.3.4 e Tabela 12",
            4 * DiametroAdotado, Math.Min(DistanciaABordaDoPilar, BordaNaAltura), "m",
            $"mínima 4ø = {Mm(4 * DiametroAdotado)}; adotada {Mm(Math.Min(DistanciaABordaDoPilar, BordaNaAltura))} (crítica 7ø = {Mm(7 * DiametroAdotado)})");

        // A chapa de apoio: 4 cm menor que o topo do pilar
        double b1 = b - 0.04, h1 = h - 0.04;
        // Example b = 0.30, h = 0.40: the plate is 0.26 × 0.36, A1 = 0.0936 and A2 = 0.12, so
        // √(A2/A1) ≈ 1.13 raises fck/1.96 but never above fck.
        double A1 = b1 * h1, A2 = b * h;
        double fcd = Math.Min(fck.Fck / (1.4 * 1.4) * Math.Sqrt(A2 / A1), fck.Fck);
        // Bearing stress combines compression only (−N over A1) with Vl as a moment over the
        // plate's section modulus b1·h1²/6; an empty list of efforts gives 0.
        double ap = esforcos.Select(x => Math.Max(0, -x.N) / A1 + 6 * Math.Abs(x.Vl) / (b1 * h1 * h1)).DefaultIfEmpty(0).Max();
        check.Acrescentar("Contato no concreto", "NBR 8800:2008, 6.6.5", ap, fcd, "kN/m²",
            $"A1 = {Mm(b1)} × {Mm(h1)}, A2 = topo do pilar; σc,Rd = fck/(γc·γn)·√(A2/A1) ≤ fck");
        // Plate cantilever for bearing: beyond a central 100 mm band, but never below Folga;
        // tPressao = c·√(2·σ·1.1/fy).
        double balancoAoPilarParaFixar = Math.Max((h1 - 0.1) / 2, Folga);
        double tPressao = balancoAoPilarParaFixar * Math.Sqrt(2 * ap * 1.1 / aco.Fy);

        // Same per-anchor tension as in the search, recomputed for the adopted layout.
        double maiorTracao = esforcos.Select(x => Math.Max(0, x.N) / QuantidadeEscolhida
            + (QuantidadeEscolhida == 4 ? Math.Abs(x.Vl) / (DistanciaEntreLinhas * 2) : 0)).DefaultIfEmpty(0).Max();

        // Prying lever arm from the anchor line to 50 mm inside it, but never below Folga; with 4
        // anchors, half the row spacing sets the tributary width.
        double balancoDaAlavanca = Math.Max(DistanciaEntreColunas / 2 - 0.05, Folga);
        var wEfetiva = ElementosDeLigacao.LarguraDeInfluencia(BordaNaAltura, QuantidadeEscolhida == 4 ? DistanciaEntreLinhas / 2 : BordaNaAltura, balancoDaAlavanca, DiametroAdotado);
        double tAlavanca = maiorTracao > 0 ? ElementosDeLigacao.EspessuraContraAlavanca(maiorTracao, balancoDaAlavanca, wEfetiva, aco) : 0;

        // Thickness is the larger of bearing and prying, at least 12.5 mm, then taken to a
        // commercial size.
        double cap = ElementosDeLigacao.EspessuraComercial(Math.Max(Math.Max(tPressao, tAlavanca), 0.0125));
        check.Acrescentar("Espessura da chapa de apoio", "NBR 8800:2008, 6.3.5.2-a e 6.6",
            Math.Max(tPressao, tAlavanca), cap, "m", $"pressão (balanço de {Mm(balancoAoPilarParaFixar)}): {Mm(tPressao)}; alavanca dos chumbadores: {Mm(tAlavanca)}");

        // A ancoragem dos chumbadores, reduzida pela fração da tração resistente usada
        double fracaoDaTracao = TracaoAdotada > 1e-9 ? Math.Min(1, maiorTracao / TracaoAdotada) : 0;
        // Required anchorage is scaled by the used fraction of tension resistance, but by no less
        // than 0.3. The diameter goes in as mm and fck divided by 1000, and the result comes back
        // in mm, is converted to metres and passed through Acima with a 50 mm step.
        double ancoragem = Acima(RebarDetailing.AncoragemNecessaria(DiametroAdotado * 1000, fck.Fck / 1000,
            CategoriaDoVergalhao.CA25, true, Math.Max(fracaoDaTracao, 0.3), true, 1.4) / 1000, 0.050);
        // Total anchor length = anchorage + grout + plate + 1.2ø + 30 mm; the same formula is
        // reused if the column-top check asks for more anchorage.
        double comprimentodaRaiz = ancoragem + Graute + cap + 1.2 * DiametroAdotado + 0.03;
        check.Avisos.Add($"Chumbadores com gancho, ancorados {ancoragem * 100:0} cm no pilar " +
            $"(NBR 6118:2014, 9.4.2.4 e 9.4.2.5, barra lisa) — comprimento total " +
            $"{comprimentodaRaiz * 100:0} cm. O cone, o pryout e a quebra da borda do topo do pilar " +
            "saem pela EN 1992-4 com as bordas do pilar; a armadura longitudinal dele " +
            "faz a suspensão da tração — confira o adensamento dos estribos no topo.");

        // A solda da tesoura na chapa
        double vmax = esforcos.Select(x => Math.Abs(x.Vt)).DefaultIfEmpty(0).Max(),
               nmax = esforcos.Select(x => Math.Max(0, x.N)).DefaultIfEmpty(0).Max();
        // Each of the two weld lines is as long as the plate along the truss, capped at 200 mm.
        var comprimentoDaTesoura = Math.Min(h1, 0.2);
        var perna = ElementosDeLigacao.PernaAdotada(0.005, cap);
        double tensaoDeDesignDoFilete = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, aco).Item1;
        check.Acrescentar("Solda da tesoura na chapa de apoio", "NBR 8800:2008, 6.2.5",
            ElementosDeLigacao.ForcaNoCordao(vmax, nmax, 0, comprimentoDaTesoura, 0, 2), tensaoDeDesignDoFilete, "kN/m",
            $"dois cordões de {Mm(perna)} × {Mm(comprimentoDaTesoura)}");

        // The plate outline uses the drawing axes, x along h and y along b, centred on the column.
        ligacao.Chapas.Add(new ChapaDaLigacao("Chapa de apoio",
            cap, DesenhoDaLigacao.Retangulo(-h1 / 2, -b1 / 2, h1 / 2, b1 / 2), 1));
        ligacao.Parafusos.Add(new ParafusosDaLigacao(classe, DiametroAdotado, comprimentodaRaiz, QuantidadeEscolhida, ""));
        ligacao.Soldas.Add(new SoldaDaLigacao("Tesoura na chapa de apoio", perna, 2 * comprimentoDaTesoura));
        ligacao.Resumo = $"chapa {cap * 1000:0.##} × {b1 * 1000:0} × {h1 * 1000:0}; {QuantidadeEscolhida} chumbadores ø{DiametroAdotado * 1000:0} × {comprimentodaRaiz * 1000:0} mm";

        var desenho = ligacao.Desenho;
        desenho.Pecas.Add(DesenhoDaLigacao.Retangulo(-h / 2, -b / 2, h / 2, b / 2));
        desenho.Chapas.Add(DesenhoDaLigacao.Retangulo(-h1 / 2, -b1 / 2, h1 / 2, b1 / 2));
        // Truss outline: when anchors are together, it begins at twice the anchor edge distance,
        // past the anchor line; otherwise it runs 100 mm beyond the plate on both ends.
        desenho.Pecas.Add(DesenhoDaLigacao.Retangulo(chumbadoresAlemDoBanzo ? -h / 2 + 2 * BordaNaAltura : -h1 / 2 - 0.1,
            -larguraDaPeca / 2, h1 / 2 + 0.1, larguraDaPeca / 2));
        // Anchor columns sit at ±half the column spacing in y; rows sit at ±half the row spacing
        // in x, or on one line at x = 0, or at the edge distance when the anchors are together.
        foreach (double y in new[] { -DistanciaEntreColunas / 2, DistanciaEntreColunas / 2 })
        {
            foreach (double x in QuantidadeEscolhida == 4
                ? new[] { -DistanciaEntreLinhas / 2, DistanciaEntreLinhas / 2 }
                : new[] { chumbadoresAlemDoBanzo ? -h / 2 + BordaNaAltura : 0 })
            {
                // Holes are drawn 6 mm larger than the anchor.
                desenho.Furos.Add((new Point2(x, y), DiametroAdotado + 0.006));
            }
        }
        desenho.Eixos.Add((new Point2(-h / 2 - 0.05, 0), new Point2(h / 2 + 0.05, 0)));
        desenho.Eixos.Add((new Point2(0, -b / 2 - 0.05), new Point2(0, b / 2 + 0.05)));
        desenho.Cotas.Add(new CotaDoDetalhe(new Point2(-h / 2, -b / 2), new Point2(h / 2, -b / 2), -0.04, ""));
        desenho.Cotas.Add(new CotaDoDetalhe(new Point2(-h / 2, -DistanciaEntreColunas / 2), new Point2(-h / 2, DistanciaEntreColunas / 2), 0.04, ""));
        desenho.Textos.Add((new Point2(-h / 2, b / 2 + 0.03), $"Topo do pilar {b * 100:0}×{h * 100:0}"));
        desenho.Textos.Add((new Point2(-h / 2, -b / 2 - FolgaDaChapaDeFixacao),
            $"{QuantidadeEscolhida} chumbadores ø{DiametroAdotado * 1000:0}, gancho, ℓb = {ancoragem * 100:0} cm"));

        // The column-top check reads the hole positions back from the drawing, so the holes must
        // be added before this call.
        if (tem_solucao)
        {
            // A verificação no topo do pilar pode pedir uma ancoragem maior
            double x0 = chumbadoresAlemDoBanzo ? -h / 2 + BordaNaAltura : 0;
            // The concrete element, plate width and hole positions are re-centred on the anchor
            // line x0, so the edges are measured from the anchor group. The plate loses 2|x0| of
            // width when the anchors sit off-centre.
            double ancoragemNoTopo = VerificarNoTopoDoPilar(ligacao, new LigacaoAcoConcreto
            {
                Concreto = new ElementoDeConcreto
                {
                    Fck = fck.Fck,
                    Espessura = projeto.AlturaDoPilarM,
                    BordaXNegativa = h / 2 + x0,
                    BordaXPositiva = h / 2 - x0,
                    BordaYNegativa = b / 2,
                    BordaYPositiva = b / 2,
                    ArmaduraDaBorda = ArmaduraDaBorda.BarraComEstribos,
                },
                Chapa = new ChapaDaAncoragem
                {
                    Largura = h1 - 2 * Math.Abs(x0),
                    Altura = b1,
                    Espessura = cap,
                    Aco = aco,
                    Graute = Graute,
                },
                Chumbador = Chumbador.ComGancho(DiametroAdotado, AcoDoChumbador.A36, ancoragem, false),
                Posicoes = PosicoesDoDesenho(desenho).Select(q => q with { X = q.X - x0 }).ToList(),
            },
            esforcos.Select(x => new EsforcosNaAncoragem(x.N, x.Vt, 0, 0, x.Vl, 0)),
            e.SecaoDoPilar, projeto.AcoDaArmadura, projeto.AlturaDoPilarM, x0);
            // The anchorage is only ever lengthened here, never shortened.
            if (ancoragemNoTopo > ancoragem + 1e-9)
            {
                comprimentodaRaiz = ancoragemNoTopo + Graute + cap + 1.2 * DiametroAdotado + 0.03;
                // Index 0 is the single anchor entry added above; the record is replaced with a
                // new length, and the summary is rebuilt to match.
                ligacao.Parafusos[0] = ligacao.Parafusos[0] with { Comprimento = comprimentodaRaiz };
                ligacao.Resumo = $"chapa {cap * 1000:0.##} × {b1 * 1000:0} × {h1 * 1000:0}; {QuantidadeEscolhida} chumbadores ø{DiametroAdotado * 1000:0} × {comprimentodaRaiz * 1000:0} mm";
            }
        }

        return ligacao;
    }

    /// <summary>
    /// Apoio de uma tesoura no pilar de aço: uma chapa no topo do pilar e outra sob a
    /// tesoura, unidas por 4 parafusos. Os parafusos e a espessura das chapas saem das
    /// combinações (tração reduzida pela alavanca); o pilar é soldado em volta na chapa de topo.
    /// </summary>
    private static LigacaoProjetada ApoioNoMetalico(string nome,
        List<(double N, double Vt, double Vl)> esforcos, SteelProfile pilar, OpcoesDasLigacoes o)
    {
        var aco = o.AcoDasChapas;
        var check = new ResultadoDaVerificacao { Peca = nome, Perfil = pilar.Nome };
        var l = new LigacaoProjetada
        {
            Nome = nome,
            Tipo = TipoDeLigacao.ApoioNoPilarMetalico,
            Quantidade = 1,
            Verificacao = check,
        };
        var classe = o.Classe;
        // The bolt size comes from the options, with P16 when none is given; there is no search.
        var bitola = o.Bitola ?? BitolaDeParafuso.P16;
        double d = bitola.Diametro; // metros
        double furo = ElementosDeLigacao.FuroPadrao(d);
        double borda = ElementosDeLigacao.DistanciaABordaPadrao(d);
        double altura = pilar.P.Altura, largura = pilar.P.Largura;
        // Holes stand off the profile face by ø + 15 mm, passed through Acima with a 5 mm step.
        double afastamentoDoPerfil = Acima(d + 0.015, 0.005);
        // Plate length along the profile depth covers the depth, the stand-off and an edge
        // distance on each side.
        double height = Acima(altura + 2 * (afastamentoDoPerfil + borda), 0.010);
        // Plate depth is at least the profile width, and at least two edges plus one standard
        // spacing.
        double profundidade = Acima(Math.Max(largura, 2 * borda + ElementosDeLigacao.EspacamentoPadrao(d)), 0.010);
        // Centre-to-centre spacing of the four holes in each direction.
        double profundidade_de_furos = profundidade - 2 * borda, height_de_furos = height - 2 * borda;
        // O maior esforço, dividido entre os quatro parafusos, com o momento
        // tomado entre as linhas de furos
        double ft = 0.67 * Nbr8800Connections.TracaoDoParafuso(d, classe);
        double fv = Nbr8800Connections.CisalhamentoDoParafuso(d, classe, true, 1);
        double maiorIndex = 0;
        double tmaior = 0;
        foreach (var (n, vt, vl) in esforcos)
        {
            // As in the concrete support, positive N is shared by four bolts, and Vl acts as a
            // couple over the hole spacing, split between the two bolts of a line.
            double tracao = Math.Max(0, n) / 4 + Math.Abs(vl) / (2 * height_de_furos);
            tmaior = Math.Max(tmaior, tracao);
            // Shear Vt is shared by four bolts; the quadratic interaction keeps the worst
            // combination, while tmaior keeps the worst tension for the plate check.
            maiorIndex = Math.Max(maiorIndex, Math.Pow(tracao / ft, 2) + Math.Pow(Math.Abs(vt) / 4 / fv, 2));
        }
        check.Acrescentar("Parafusos (tração e corte)", "NBR 8800:2008, 6.3.3.4 e 6.3.5.2-a",
            maiorIndex, 1, "—", $"4 × ø{bitola.Nome} {classe.Nome}; tração resistente reduzida em 33% (alavanca)");
        // A espessura das chapas, pela alavanca
        double b = Math.Max((height - altura) / 2 - borda, 0.015);
        double w2 = ElementosDeLigacao.LarguraDeInfluencia(borda, profundidade_de_furos / 2, b, d);
        double t = ElementosDeLigacao.EspessuraContraAlavanca(tmaior, b, w2, aco);
        double tcom = ElementosDeLigacao.EspessuraComercial(Math.Max(t, 0.0125));
        check.Acrescentar("Espessura das chapas (alavanca)", "NBR 8800:2008, 6.3.5.2-a", t, tcom, "m",
            "b = " + Mm(b) + ", p = " + Mm(w2));

        // A solda do pilar na chapa de topo: filete em todo o contorno do perfil
        double p = 2 * (altura + largura);
        // The weld leg is limited by the thinner of the profile and the chosen plate.
        double perna = ElementosDeLigacao.PernaAdotada(Math.Min(EspessuraDaPeca(pilar), tcom), EspessuraDaPeca(pilar));
        // Weld strength uses the weaker of the column steel and the plate steel.
        double tensaoDeDesignDoFilete = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, MaisFraco(pilar.Aco, aco)).Item1;
        // The largest N and the largest Vt are taken independently, possibly from different
        // combinations, and combined as a vector against the strength of the whole perimeter.
        double nmax = esforcos.Select(x => Math.Max(0, x.N)).DefaultIfEmpty(0).Max(), vmax = esforcos.Select(x => Math.Abs(x.Vt)).DefaultIfEmpty(0).Max();
        check.Acrescentar("Solda do pilar na chapa de topo", "NBR 8800:2008, 6.2.5",
            Math.Sqrt(nmax * nmax + vmax * vmax), tensaoDeDesignDoFilete * p, "kN", $"filete {Mm(perna)} em volta do perfil ({Mm(p)})");

        var t_ = DesenhoDaLigacao.Retangulo(-height / 2, -profundidade / 2, height / 2, profundidade / 2);
        // Quantity 2: the column-top plate and the truss plate share the same outline and
        // thickness.
        l.Chapas.Add(new ChapaDaLigacao("Chapa de topo do pilar e de apoio da tesoura", tcom,
            t_,
            2
        ));
        // The bolt grip is the two plates together.
        l.Parafusos.Add(new ParafusosDaLigacao(classe, d, ElementosDeLigacao.ComprimentoDoParafuso(d, 2 * tcom), 4, bitola.Nome));
        l.Soldas.Add(new SoldaDaLigacao("Pilar na chapa de topo", perna, p));
        l.Resumo = $"2 chapas {tcom * 1000:0.##} × {profundidade * 1000:0} × {height * 1000:0}; 4 parafusos ø{bitola.Nome}";

        var c = l.Desenho;
        c.Pecas.Add(DesenhoDaLigacao.Retangulo(-altura / 2, -largura / 2, altura / 2, largura / 2));
        c.Chapas.Add(t_);
        // The four holes sit at the corners of the hole-spacing rectangle, matching the layout
        // assumed in the bolt check.
        var coordenada_em_x = new[] { -height_de_furos / 2, height_de_furos / 2 };
        var coordenada_em_y = new[] { -profundidade_de_furos / 2, profundidade_de_furos / 2 };
        foreach (var x in coordenada_em_x)
        {
            foreach (var y in coordenada_em_y)
                c.Furos.Add((new Point2(x, y), furo));
        }
        c.Cotas.Add(new CotaDoDetalhe(new Point2(-height / 2, -profundidade / 2), new Point2(height / 2, -profundidade / 2), -0.04, ""));
        c.Textos.Add((new Point2(-height / 2, profundidade / 2 + 0.03), "Topo do pilar " + pilar.Nome));
        return l;
    }
}
