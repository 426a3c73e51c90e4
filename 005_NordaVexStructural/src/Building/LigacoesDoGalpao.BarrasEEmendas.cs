/*
 * Sizes and checks truss-bar connections to a gusset plate, either welded or bolted, and rebuilds
 * splice connections when fabrication uses a non-default maximum piece length. The welded and
 * bolted routines go through each bar and choose a weld length or a bolt count. They write the
 * connection length and end position back onto the bar and append every check to the shared result
 * object. The bolted routine depends on ParafusosNecessarios and ResistenciaDosParafusos, which
 * apply the same per-bolt resistance. ParaAFabricacao either returns the stored connections or
 * replaces only their splice items with ones recomputed by Emendas.
 */
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

public static partial class LigacoesDoGalpao
{
    /// <summary>
    /// Each bar's weld length is the largest of: force over total weld strength, the minimum weld
    /// length, the face width and, when eccentric, ec/0.4. pernaAdotada reports the largest leg
    /// over all bars, or 0 for an empty list.
    /// </summary>
    private static void VerificarBarrasSoldadas(List<BarraNoNo> barras, double t, SteelGrade aco, OpcoesDasLigacoes o,
        ResultadoDaVerificacao r, out double pernaAdotada)
    {
        pernaAdotada = 0;
        foreach (BarraNoNo b in barras)
        {
            SteelProfile perfil = b.Barra.Perfil;
            double tBarra = EspessuraDaPeca(perfil);
            // The leg is sized from the thinner of the bar and the plate.
            double perna = ElementosDeLigacao.PernaAdotada(Math.Min(tBarra, t), tBarra);
            pernaAdotada = Math.Max(pernaAdotada, perna);
            // Weld strength is based on the weaker of the bar and plate steels.
            SteelGrade acoDaSolda = MaisFraco(perfil.Aco, aco);
            (double porMetro, string criterio) = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, acoDaSolda);
            // There are two fillet lines per piece, so a double profile has four.
            int cordoes = 2 * perfil.Pecas;
            double ec = Excentricidade(perfil);
            // Example: NMax = 200 and porMetro = 500 per metre with 2 lines give 200/(2·500) = 0.2
            // m, unless the minimum weld length is larger.
            double comprimento = Math.Max(b.NMax / (cordoes * porMetro), ElementosDeLigacao.CordaoMinimo(perna));
            comprimento = Math.Max(comprimento, b.Face);
            // With L ≥ ec/0.4, ec/L ≤ 0.4, which keeps Ct = 1 − ec/L at 0.6 or more. The bolted
            // routine uses the same limit.
            if (ec > 1e-9) comprimento = Math.Max(comprimento, ec / 0.4);
            // The length is rounded up to 0.01.
            comprimento = Acima(comprimento, 0.01);
            b.Ligacao = comprimento;
            b.Fim = b.Inicio + comprimento;
            string rotulo = b.Rotulo + " " + perfil.Nome;

            // The calculation memory is passed as a delegate, so it is only built if the result
            // asks for it.
            r.Acrescentar("Solda — " + rotulo, "NBR 8800:2008, 6.2.5", b.NMax, porMetro * cordoes * comprimento, "kN",
                $"{cordoes} cordões de {Mm(perna)} × {Mm(comprimento)}; {criterio}",
                () => new MemoriaDeCalculo().Passo("Fw,Rd", "nº de cordões · L · fw,Rd por metro",
                    $"{cordoes}·{MemoriaDeCalculo.N(MemoriaDeCalculo.Cm(comprimento), 2)}·{MemoriaDeCalculo.G(porMetro / 100)}",
                    MemoriaDeCalculo.G(porMetro * cordoes * comprimento) + " kN").Passos);
            // This is only a warning; the check still uses the 8800 weld values.
            if (perna > tBarra + 1e-9)
            {
                r.Avisos.Add($"{rotulo}: a chapa da barra ({Mm(tBarra)}) é mais fina que a perna mínima da Tabela 10 — para chapa fina vale a NBR 14762 (ligações soldadas), que este programa não confere: a conta usa a 8800.");
            }

            if (b.Tracao > 1e-9)
            {
                // Net-section rupture of the bar end uses Ae = Ct·Ag, since welds remove no area,
                // with the 1.35 resistance factor.
                double ct = Ct(ec, comprimento);
                r.Acrescentar("Ruptura da ponta — " + rotulo, "NBR 8800:2008, 5.2.3 e 5.2.5", b.Tracao,
                    ct * perfil.P.A * perfil.Aco.Fu / 1.35, "kN",
                    $"Ae = Ct·Ag, Ct = 1 − ec/ℓc = 1 − {Mm(ec)}/{Mm(comprimento)} = {ct:0.###}");
            }

            // The Whitmore width spreads from the face width along the weld length, and the plate
            // area is bw·t.
            double bw = ElementosDeLigacao.LarguraDeWhitmore(b.Face, comprimento);
            double areaWhitmore = bw * t;
            if (b.Tracao > 1e-9)
            {
                r.Acrescentar("Chapa tracionada (Whitmore) — " + rotulo, "NBR 8800:2008, 6.5.3 (largura de Whitmore: hipótese)",
                    b.Tracao, ElementosDeLigacao.TracaoNaChapa(areaWhitmore, areaWhitmore, aco, false), "kN",
                    $"bw = w + 2·L·tg 30° = {Mm(b.Face)} + 2·{Mm(comprimento)}·0,577 = {Mm(bw)}; t = {Mm(t)}");
            }
            if (b.Compressao > 1e-9)
            {
                // The buckling length is the distance from the bar start back past the clearance,
                // never less than Folga, and it is taken with K = 0.65.
                double livre = Math.Max(b.Inicio - Folga, Folga);
                (double resistencia, double esbeltez, double chi) = ElementosDeLigacao.CompressaoNaChapa(areaWhitmore, t, 0.65 * livre, aco);
                r.Acrescentar("Chapa comprimida (Whitmore) — " + rotulo, "NBR 8800:2008, 6.5.4 (Whitmore e K = 0,65: hipótese)",
                    b.Compressao, resistencia, "kN",
                    $"bw = {Mm(bw)}; KL/r = 0,65·{Mm(livre)}/(t/√12) = {esbeltez:0.#}; χ = {chi:0.###}");
            }

            // Block shear has two shear planes along the weld length and tension across the face.
            // Gross and net areas are equal because there are no holes.
            double agv = 2 * comprimento * t;
            double ant = b.Face * t;
            r.Acrescentar("Rasgamento da chapa — " + rotulo, "NBR 8800:2008, 6.5.6", b.NMax,
                ElementosDeLigacao.Rasgamento(agv, agv, ant, aco, 1), "kN",
                $"Agv = Anv = 2·{Mm(comprimento)}·{Mm(t)}, Ant = {Mm(b.Face)}·{Mm(t)}, Cts = 1,0");
        }
    }

    /// <summary>
    /// Picks one bolt size for all bars and then, for each bar, a bolt count that covers NMax and
    /// keeps Ct ≥ 0.6. The count and the connection geometry are stored on the bar.
    /// </summary>
    private static void VerificarBarrasParafusadas(List<BarraNoNo> barras, double t, SteelGrade aco, OpcoesDasLigacoes o,
        ResultadoDaVerificacao r, out BitolaDeParafuso usada)
    {
        // Sem bitola escolhida, a menor das quatro primeiras do catálogo que resolve todas as barras com até 5 parafusos.
        BitolaDeParafuso bitola = o.Bitola ?? BitolaDeParafuso.Catalogo.Take(4)
            .FirstOrDefault(candidata => barras.All(b => ParafusosNecessarios(b, candidata, t, aco, o) <= 5), BitolaDeParafuso.P22);
        // When none of the four candidates works for every bar, P22 is used even if it needs more
        // than 5 bolts.
        usada = bitola;
        double diametro = bitola.Diametro;
        double furoLiquido = ElementosDeLigacao.FuroNaAreaLiquida(diametro);
        double borda = ElementosDeLigacao.DistanciaABordaPadrao(diametro);
        double passo = ElementosDeLigacao.EspacamentoPadrao(diametro);
        foreach (BarraNoNo b in barras)
        {
            SteelProfile perfil = b.Barra.Perfil;
            // ParafusosNecessarios returns 13 when 12 are not enough, and that count is used as
            // is.
            int n = Math.Max(2, ParafusosNecessarios(b, bitola, t, aco, o));
            double ec = Excentricidade(perfil);
            while (ec > 1e-9 && Ct(ec, (n - 1) * passo) < 0.6 && n < 12) n++;
            // Bolts are added until Ct ≥ 0.6 or n reaches 12. Example: ec = 0.03 and passo = 0.075
            // give Ct(0.03, 0.075) = 0.6 at n = 2, so no bolt is added.
            b.Parafusos = n;
            double comprimento = (n - 1) * passo;
            b.Ligacao = comprimento;
            // The occupied length is the bolt line plus one edge distance at each end.
            b.Fim = b.Inicio + 2 * borda + comprimento;
            string rotulo = b.Rotulo + " " + perfil.Nome;

            double resistencia = ResistenciaDosParafusos(b, bitola, t, aco, o, n, out string detalhe);
            r.Acrescentar("Parafusos — " + rotulo, Nbr8800Connections.ItemDoCisalhamento(o.Classe) + " e 6.3.3.3", b.NMax, resistencia, "kN",
                $"{n} × ø{bitola.Nome} {o.Classe.Nome}; e = {Mm(borda)} (Tabela 14), s = {Mm(passo)} (6.3.9); {detalhe}");

            double tBarra = EspessuraDaPeca(perfil);
            if (b.Tracao > 1e-9)
            {
                double ct = Ct(ec, comprimento);
                // One hole is deducted per piece, through the bar's own thickness.
                double an = perfil.P.A - perfil.Pecas * furoLiquido * tBarra;
                r.Acrescentar("Ruptura da ponta — " + rotulo, "NBR 8800:2008, 5.2.3 e 5.2.5", b.Tracao,
                    ct * an * perfil.Aco.Fu / 1.35, "kN",
                    $"Ae = Ct·An, An = Ag − {perfil.Pecas}·{Mm(furoLiquido)}·{Mm(tBarra)}, Ct = 1 − {Mm(ec)}/{Mm(comprimento)} = {ct:0.###}");
            }

            // The Whitmore width is taken from the bolt line alone, with zero face width. The net
            // area deducts one hole.
            double bw = ElementosDeLigacao.LarguraDeWhitmore(0, comprimento);
            if (b.Tracao > 1e-9)
            {
                r.Acrescentar("Chapa tracionada (Whitmore) — " + rotulo, "NBR 8800:2008, 6.5.3 (largura de Whitmore: hipótese)",
                    b.Tracao, ElementosDeLigacao.TracaoNaChapa(bw * t, (bw - furoLiquido) * t, aco, false), "kN",
                    $"bw = 2·{Mm(comprimento)}·tg 30° = {Mm(bw)}, menos um furo de {Mm(furoLiquido)}");
            }
            if (b.Compressao > 1e-9)
            {
                // The compressed plate width is at least two edge distances, so a short bolt line
                // does not shrink it.
                double livre = Math.Max(b.Inicio - Folga, Folga);
                (double resistenciaDaChapa, double esbeltez, double chi) =
                    ElementosDeLigacao.CompressaoNaChapa(Math.Max(bw, 2 * borda) * t, t, 0.65 * livre, aco);
                r.Acrescentar("Chapa comprimida (Whitmore) — " + rotulo, "NBR 8800:2008, 6.5.4 (Whitmore e K = 0,65: hipótese)",
                    b.Compressao, resistenciaDaChapa, "kN", $"KL/r = {esbeltez:0.#}; χ = {chi:0.###}");
            }

            // Block shear has one shear line from the edge through the bolt line and deducts n −
            // 0.5 holes. The tension face is the edge distance minus half a hole.
            double agv = (borda + comprimento) * t;
            double anv = agv - (n - 0.5) * furoLiquido * t;
            double ant = (borda - 0.5 * furoLiquido) * t;
            r.Acrescentar("Rasgamento da chapa — " + rotulo, "NBR 8800:2008, 6.5.6", b.NMax,
                ElementosDeLigacao.Rasgamento(agv, anv, ant, aco, 1), "kN",
                $"Agv = {Mm(borda + comprimento)}·t, Anv = Agv − {n - 0.5:0.#} furos, Ant = (e − furo/2)·t; Cts = 1,0");
        }
    }

    /// <summary>
    /// Returns the smallest n from 2 to 12 whose resistance reaches NMax; 13 means no count in that
    /// range is enough.
    /// </summary>
    private static int ParafusosNecessarios(BarraNoNo b, BitolaDeParafuso bitola, double t, SteelGrade aco, OpcoesDasLigacoes o)
    {
        for (int n = 2; n <= 12; n++)
        {
            if (ResistenciaDosParafusos(b, bitola, t, aco, o, n, out _) >= b.NMax) return n;
        }
        return 13;
    }

    private static double ResistenciaDosParafusos(BarraNoNo b, BitolaDeParafuso bitola, double t, SteelGrade aco,
        OpcoesDasLigacoes o, int n, out string detalhe)
    {
        SteelProfile perfil = b.Barra.Perfil;
        double db = bitola.Diametro;
        double furo = ElementosDeLigacao.FuroPadrao(db);
        double borda = ElementosDeLigacao.DistanciaABordaPadrao(db);
        double passo = ElementosDeLigacao.EspacamentoPadrao(db);
        // Perfil duplo que não é caixa abraça a chapa: dois planos de corte.
        int planos = perfil.Pecas == 2 && perfil.Composto?.Tipo != TipoDeComposto.Caixa ? 2 : 1;
        double tPeca = EspessuraDaPeca(perfil);

        // Bearing is the lesser of the plate and the sum over the bar pieces, each with its own
        // thickness and steel.
        double Contato(double lf) => Math.Min(Nbr8800Connections.PressaoDeContato(db, t, lf, aco),
            perfil.Pecas * Nbr8800Connections.PressaoDeContato(db, tPeca, lf, perfil.Aco));

        double corte = Nbr8800Connections.CisalhamentoDoParafuso(db, o.Classe, true, planos);
        // The end bolt's bearing uses the clear edge distance (edge minus half a hole), and inner
        // bolts use the clear pitch. Example: ponta 80, demais 100, n = 3 gives 80 + 2·100 = 280.
        double ponta = Math.Min(corte, Contato(borda - furo / 2));
        double demais = Math.Min(corte, Contato(passo - furo));
        detalhe = $"{planos} plano(s) de corte; por parafuso: {corte:0.#} kN (corte), ponta {ponta:0.#} kN, demais {demais:0.#} kN";
        return ponta + (n - 1) * demais;
    }

    /// <summary>
    /// As ligações para a fabricação. Com o comprimento máximo de peça padrão valem as já calculadas;
    /// com outro, as emendas são refeitas nos pontos de emenda que esse comprimento define.
    /// </summary>
    public static IReadOnlyList<LigacaoProjetada> ParaAFabricacao(GalpaoCalculado c, OpcoesDeFabricacao opcoes)
    {
        LigacoesProjetadas ligacoes = c.Ligacoes;
        // With no stored connections there is nothing to return.
        if (ligacoes is null) return Array.Empty<LigacaoProjetada>();
        // A new OpcoesDeFabricacao supplies the default length. If the requested length matches
        // it, the stored items already fit.
        double p = new OpcoesDeFabricacao().ComprimentoMaximoDePecaM;
        if (opcoes is null || Math.Abs(opcoes.ComprimentoMaximoDePecaM - p) < 1e-9)
        {
            return ligacoes.Itens;
        }
        var ent = new Entrada
        {
            Projeto = c.Projeto, Modelo = c.Modelo, Resultados = c.Resultados, PerfilDaTerca = c.PerfilDaTerca,
        };
        // Splices are sized from ultimate-limit-state combinations only.
        var ult = c.Resultados.Where(x => x.Combinacao.Estado == EstadoLimite.Ultimo).ToList();
        // Warnings raised while rebuilding the splices go into a throwaway list.
        IEnumerable<LigacaoProjetada> emendas = Emendas(ent, OpcoesDasLigacoes.Do(c.Projeto), ult, new List<string>(), opcoes);
        // The old truss and beam splices are dropped, and the recomputed ones are appended after
        // the other items.
        return ligacoes.Itens
            .Where(i => i.Tipo != TipoDeLigacao.EmendaDoBanzo && i.Tipo != TipoDeLigacao.EmendaDaViga)
            .Concat(emendas).ToList();
    }

    /// <summary>
    /// Builds one splice per splice point from the model and the fabrication options, then groups
    /// the list by the number of frames.
    /// </summary>
    private static IEnumerable<LigacaoProjetada> Emendas(Entrada e, OpcoesDasLigacoes o, List<ResultadoDaAnalise> ult, List<string> avisos,
        OpcoesDeFabricacao? daFabrica = null)
    {
        ProjetoDeGalpao proj = e.Projeto;
        IReadOnlyList<PontoDeEmenda> pontos = Fabricacao.Fabricacao.PontosDeEmenda(e.Modelo, daFabrica);
        var lista = new List<LigacaoProjetada>();
        foreach (PontoDeEmenda pe in pontos)
        {
            // Em cada combinação, o maior esforço entre as duas barras que chegam ao ponto de emenda.
            var esforcos = ult.Select(r =>
            {
                // The axial force keeps the sign of the larger-magnitude end, while shear and
                // moment keep only the larger magnitude. Example: N = −40 and +30 give −40.
                SecaoDaBarra antes = NaPonta(r, pe.Antes, pe.No), depois = NaPonta(r, pe.Depois, pe.No);
                return (Math.Abs(antes.N) >= Math.Abs(depois.N) ? antes.N : depois.N,
                    Math.Max(Math.Abs(antes.V), Math.Abs(depois.V)), Math.Max(Math.Abs(antes.M), Math.Abs(depois.M)));
            }).ToList();
            if (proj.AlmaCheia)
            {
                // Viga de alma cheia: emenda com chapa de topo.
                lista.Add(ChapaDeTopo($"Emenda da viga em x = {pe.No.X:0.00} m", TipoDeLigacao.EmendaDaViga, pe.Antes.Perfil, esforcos, o, null, avisos));
            }
            else
            {
                lista.Add(EmendaDoBanzo(pe, esforcos, o));
            }
        }
        return Agrupar(lista, proj.NumeroDePorticos);
    }

    /// <summary>
    /// A chord splice is sized as a piece splice of the incoming bar's profile, with its group and
    /// transport flag.
    /// </summary>
    private static LigacaoProjetada EmendaDoBanzo(PontoDeEmenda pe, List<(double N, double V, double M)> esforcos, OpcoesDasLigacoes o)
        => EmendaDePeca(pe.Antes.Perfil, pe.Grupo, pe.DeTransporte, esforcos, o);
}
