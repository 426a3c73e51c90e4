/*
 * Checks a steel-to-concrete anchorage failure mode by failure mode and collects every check into
 * one result. Verificar builds the plate footprint and the effective bearing width, has
 * DistribuicaoNaChapa find the force in each anchor, then wraps the connection and the result in a
 * Contexto that every later check reads and writes. Order matters: Tracao and Cortante fill the
 * per-anchor steel ratios and the largest concrete ratios, and Interacoes then combines them. Each
 * check goes through Contexto.Modo. Most carry a calculation memo built from the same numbers the
 * check used, so the printed steps match the verdict.
 */
using NordaVex.Core.Building;
using NordaVex.Structural.Design.Connections;

namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// A verificação da ligação aço–concreto pela EN 1992-4:2018, por componente: o aço do chumbador,
/// e o concreto no cone, na aderência, no arrancamento, na borda, no pryout e nas interações.
/// Confere também a tabela do fabricante, quando há, a geometria, os furos da chapa pela NBR 8800
/// (Tabela 14), o contato no concreto, a espessura da chapa e a solda do chumbador.
/// </summary>
public static class VerificacaoDaAncoragem
{
    /// <summary>
    /// Clause label used only by the early-exit checks in Verificar. The individual failure modes
    /// cite their own clause strings.
    /// </summary>
    const string Norma = "EN 1992-4:2018";

    /// <summary>
    /// Always returns an AncoragemVerificada, even when no mode can be checked. With no anchors, or
    /// with a product-data problem, it records one check of demand 1 against capacity 0 and returns
    /// before any mode runs. A plate-equilibrium problem is recorded the same way, but the modes
    /// still run after it.
    /// </summary>
    public static AncoragemVerificada Verificar(LigacaoAcoConcreto l)
    {
        var ch = l.Chumbador;
        var co = l.Concreto;
        var resultado = new ResultadoDaVerificacao { Peca = l.Nome, Perfil = ch.Nome };
        var chapa = l.ChapaDeCalculo;
        // The footprint may be null. The bearing width, the effective area and the plate-thickness
        // checks in Chapa all depend on it being present.
        var pegada = PegadaDaPeca.Da(chapa, l.Inserto);
        var largura = 0.0;
        Func<double, double, bool>? naArea = null;
        // The effective bearing strip is used only when a footprint exists, the plate is not
        // resting on levelling nuts without grout, and the insert is not an angle. Otherwise
        // largura stays 0, naArea stays null and AreaEfetiva is reported as 0.
        if (pegada != null && !chapa.SobrePorcasSemGraute
                           && l.Inserto is not { Cantoneira: true })
        {
            // Width of the strip around the member walls that can carry bearing, from plate
            // thickness, plate steel fy and concrete bearing strength. Chapa's memo shows the
            // formula t·√(fy/(3·fjd·γa1)) for this value.
            largura = PegadaDaPeca.LarguraAdicional(chapa.Espessura, chapa.Aco.Fy,
                                                    PegadaDaPeca.ResistenciaDeContato(co.Fck));
            // The predicate is handed to the distribution so that only plate points near the
            // member walls count as bearing on the concrete.
            naArea = (x, y) => pegada.DistanciaQuadrada(x, y) <= largura + 1e-12;
        }
        // The distribution runs before Contexto is built, because Contexto copies the per-anchor
        // forces from res.Distribuicao.
        var distribuicao = DistribuicaoNaChapa.Calcular(l.Posicoes, ch, chapa, co,
                                                        l.EsforcosNaChapa, naArea);
        var res = new AncoragemVerificada
        {
            Ligacao = l,
            Distribuicao = distribuicao,
            Resultado = resultado,
            Pegada = pegada,
            LarguraAdicional = largura,
            AreaEfetiva = naArea != null ? pegada!.AreaEfetiva(chapa, largura, 200) : 0,
        };
        // The context must be created after res exists. Its constructor reads the distribution's
        // forces, and every check appends to res through it.
        var x = new Contexto(l, res);

        // An empty anchor list would make later code that takes a minimum or maximum over the
        // anchors fail, so this case is reported and the method returns.
        if (l.Posicoes.Count == 0)
        {
            x.Modo(FamiliaDoModo.Geometria, EsforcoDoModo.Outro, "",
                new Verificacao("Chumbadores", Norma, 1, 0, "", "não há chumbador na chapa"));
            return res;
        }

        // Problema yields null when the product data is usable. Any message stops the checks,
        // because the modes read values from the product.
        var produto = ch.Produto?.Problema();
        if (produto != null)
        {
            x.Modo(FamiliaDoModo.Geometria, EsforcoDoModo.Outro, "",
                new Verificacao("Dados do produto", Norma, 1, 0, "", produto));
            return res;
        }

        // Unlike the two exits above, an equilibrium problem only adds a check. The forces from
        // the distribution are still used by the modes below.
        if (distribuicao.Problema != null)
        {
            x.Modo(FamiliaDoModo.Geometria, EsforcoDoModo.Outro, "",
                new Verificacao("Equilíbrio da chapa", "EN 1992-4:2018, 6.2",
                    1, 0, "", distribuicao.Problema));
        }

        // Tension runs before shear, and both run before Interacoes, which reads the BetaNAco,
        // BetaVAco, BetaNConcreto and BetaVConcreto values they write.
        Tracao(x);
        Cortante(x);
        Interacoes(x);
        // The manufacturer-table check runs only when the product carries a table. Geometria and
        // Chapa run in every case.
        if (ch.Produto?.Tabela != null) Fabricante(x);
        Geometria(x);
        Chapa(x);
        // Warns about a product whose data sheet is for uncracked concrete only, when the concrete
        // is taken as cracked. Without a table, bond gets no result at all. With a table, the
        // warning says that the EN 1992-4 calculation governs instead.
        if (co.Fissurado && ch.Produto is { SoNaoFissurado: true, Tabela: null } so)
            res.Resultado.Avisos.Add($"{so.Nome}: a ficha dá a aderência (τRk) só para concreto NÃO " +
                                     "fissurado, e o concreto foi tomado fissurado — a aderência não é " +
                                     "calculada e a ligação não passa. Use um produto com ETA para " +
                                     "concreto fissurado, ou demonstre que o concreto não fissura em serviço.");
        else if (co.Fissurado && ch.Produto is { SoNaoFissurado: true })
            res.Resultado.Avisos.Add($"{ch.Produto.Nome}: a ficha dá cargas para concreto NÃO fissurado, " +
                                     "e o concreto foi tomado fissurado. A tabela do fabricante não vale " +
                                     "ali — o cálculo pela EN 1992-4 (com o k1 de fissurado) é o que conta; " +
                                     "para usar o produto onde o concreto fissura, peça a ficha com ETA " +
                                     "para concreto fissurado.");
        var mp = ch.Produto;
        // Ultimate loads whose safety factor did not come from the data sheet get a warning to
        // confirm that factor with the manufacturer.
        if (mp?.Tabela is { CargasUltimas: true } tab && !tab.CoeficienteDaFicha)
            res.Resultado.Avisos.Add(
                $"{mp.Nome}: as cargas da ficha são de ruptura, e o coeficiente de segurança " +
                $"{tab.CoeficienteDeSeguranca:0.0#} é referência (a página da ficha que o dá não estava " +
                "no material recebido). Confirme com o fabricante.");
        // A post-installed product with no positive pull-out or bond value in either concrete
        // state is treated as having no technical assessment. The warning states the γinst = 1,2
        // assumption used for its concrete modes.
        if (ch.PosInstalado)
        {
            var mq = ch.Produto;
            if (mq != null && mq.NRkpFissurado <= 0 && mq.NRkpNaoFissurado <= 0
                           && mq.TauRkFissurado <= 0 && mq.TauRkNaoFissurado <= 0)
                res.Resultado.Avisos.Add("O produto não tem Avaliação Técnica (ETA): os modos do concreto " +
                                         "saem da EN 1992-4 com a profundidade da ficha e o γinst = 1,2 " +
                                         "(hipótese do programa); o arrancamento e o aço são conferidos pela tabela do fabricante.");
        }
        return res;
    }

    /// <summary>Distância à borda em mm, ou "longe" quando a peça não chega nela.</summary>
    static string Mm(double v) => double.IsFinite(v) ? MemoriaDeCalculo.N(v, 0) + " mm" : "longe (sem borda)";

    /// <summary>
    /// Cada verificação guarda o modelo que a fez: a memória de cálculo desenrola ESTES dados,
    /// então nunca se afasta do que foi verificado. Montada sob demanda.
    /// </summary>
    static Func<IReadOnlyList<PassoDeCalculo>> Memo(Action<MemoriaDeCalculo> montar) => () =>
    {
        var m = new MemoriaDeCalculo();
        montar(m);
        return m.Passos;
    };

    // ========================== tração ==========================

    sealed class Contexto
    {
        /// <summary>
        /// Shared state for one verification. It holds the inputs converted to mm and MPa, and the
        /// running utilisation values that the tension and shear checks write and Interacoes reads.
        /// </summary>
        public readonly LigacaoAcoConcreto L;
        public readonly ChapaDaAncoragem Chapa;
        public readonly AncoragemVerificada Res;
        public readonly Chumbador Ch;
        public readonly ElementoDeConcreto Co;
        public readonly IReadOnlyList<ForcaNoChumbador> F;
        /// <summary>
        /// Anchor positions, converted from metres to millimetres, in the same order as the forces
        /// in F.
        /// </summary>
        public readonly List<(double X, double Y)> P; // mm
        /// <summary>
        /// Concrete thickness, embedment and the two diameters are in mm, and As is in mm²,
        /// converted from m² by ×1e6. The En1992_4 formulas below take these mm values.
        /// </summary>
        public readonly double Fck, H, Hef, D, Dnom, As;
        /// <summary>
        /// Element edges around the anchor group. The negative sides are stored as negative
        /// coordinates, so Bordas gives positive distances. A side with no edge can make a distance
        /// infinite, which the IsFinite tests downstream handle.
        /// </summary>
        public readonly double XMin, XMax, YMin, YMax; // bordas do elemento, em mm
        public readonly bool Fiss;
        /// <summary>
        /// Updated only by Acrescentar, as the largest utilisation among the concrete modes in
        /// tension and in shear.
        /// </summary>
        public double BetaNConcreto, BetaVConcreto; // o maior aproveitamento dos modos do concreto
        /// <summary>
        /// One entry per anchor. They stay zero when the anchor has no steel check (TemAco false),
        /// and then the steel interaction is skipped.
        /// </summary>
        public readonly double[] BetaNAco, BetaVAco;   // só os modos do aço

        public Contexto(LigacaoAcoConcreto l, AncoragemVerificada res)
        {
            L = l; Chapa = l.ChapaDeCalculo; Res = res;
            Ch = l.Chumbador; Co = l.Concreto;
            F = res.Distribuicao.Forcas;
            // Positions arrive in metres, so 0.15 becomes 150 mm.
            P = l.Posicoes.Select(p => (p.X * 1000, p.Y * 1000)).ToList();
            Fck = Co.FckMPa; Fiss = Co.Fissurado;
            H = Co.Espessura * 1000;
            Hef = Ch.Hef * 1000;
            D = Ch.Diametro * 1000;
            Dnom = Ch.DiametroExterno * 1000;
            As = Ch.AreaResistente * 1e6;
            XMin = -Co.BordaXNegativa * 1000; XMax = Co.BordaXPositiva * 1000;
            YMin = -Co.BordaYNegativa * 1000; YMax = Co.BordaYPositiva * 1000;
            // Arrays sized to the anchor count, so Interacoes can index them by anchor.
            BetaNAco = new double[P.Count]; BetaVAco = new double[P.Count];
        }

        /// <summary>
        /// Fyk and Fuk are held in kN/m², so dividing by 1000 gives MPa. For example, 400000 gives
        /// 400 MPa.
        /// </summary>
        public double FykMPa => Ch.Fyk / 1000;
        public double FukMPa => Ch.Fuk / 1000;

        /// <summary>Distância do chumbador às quatro bordas (x−, x+, y−, y+), em mm.</summary>
        public double[] Bordas(int i) =>
        [
            P[i].X - XMin, XMax - P[i].X, P[i].Y - YMin, YMax - P[i].Y,
        ];

        /// <summary>
        /// Smallest edge distance over the given anchors. It returns +∞ when the list is empty, or
        /// when every distance is infinite.
        /// </summary>
        public double MenorBorda(IEnumerable<int> quais) =>
            quais.Select(i => Bordas(i).Min()).DefaultIfEmpty(double.PositiveInfinity).Min();

        /// <summary>
        /// Each check goes to both the overall result and the list of modes. The mode entry keeps
        /// its family, its action and the anchors involved, for the report.
        /// </summary>
        public void Modo(FamiliaDoModo fam, EsforcoDoModo esf, string quais, Verificacao v)
        {
            Res.Resultado.Acrescentar(v);
            Res.Modos.Add(new ModoVerificado(fam, esf, quais, v));
        }

        /// <summary>Os números dos chumbadores do grupo, numerados a partir de 1 (como no relatório).</summary>
        public static string Ids(IEnumerable<int> quais) => string.Join(", ", quais.Select(i => i + 1));
    }

    /// <summary>
    /// Aço na tração, arrancamento (da cabeça, do gancho ou pela ficha), cone e aderência por grupo
    /// de chumbadores tracionados e, com cabeça, o arrancamento lateral.
    /// </summary>
    static void Tracao(Contexto x)
    {
        // Anchors carrying more than 1e-6 kN of tension. Compressed or unloaded anchors are left
        // out of every tension mode.
        var tracionados = Enumerable.Range(0, x.P.Count).Where(i => x.F[i].N > 1e-6).ToList();
        if (tracionados.Count == 0) return;
        // The most tensioned anchor governs the single-anchor modes (steel, pull-out, hook). If
        // several are tied, MaxBy picks the first.
        var pior = tracionados.MaxBy(i => x.F[i].N);
        var nPior = x.F[pior].N;
        var ch = x.Ch;

        // Aço na tração (EN 1992-4, 7.2.1.3).
        if (ch.TemAco)
        {
            // Steel resistance of one anchor. Example: As = 245 mm² and fuk = 400 MPa give NRk,s =
            // 98 kN. Dividing by γMs gives the design value.
            var gamaMs = En1992_4.GamaMsTracao(x.FykMPa, x.FukMPa);
            var nrks = x.As * x.FukMPa / 1000.0;
            var nrds = nrks / gamaMs;
            x.Modo(FamiliaDoModo.Aco, EsforcoDoModo.Tracao, (pior + 1).ToString(),
                new Verificacao("Aço na tração", "EN 1992-4:2018, 7.2.1.3",
                    nPior, nrds, "kN",
                    $"NRk,s = As·fuk = {MemoriaDeCalculo.N(x.As, 1)}·{MemoriaDeCalculo.N(x.FukMPa, 0)} = " +
                    $"{MemoriaDeCalculo.N(nrks, 2)} kN; γMs = {MemoriaDeCalculo.N(gamaMs, 2)}")
                {
                    Memoria = Memo(m => m
                        .Passo("NRk,s", "As·fuk", $"{MemoriaDeCalculo.N(x.As, 1)} mm² · {MemoriaDeCalculo.N(x.FukMPa, 0)} MPa",
                               $"{MemoriaDeCalculo.N(nrks, 2)} kN")
                        .Passo("γMs", "1,2·fuk/fyk ≥ 1,4", $"1,2·{MemoriaDeCalculo.N(x.FukMPa, 0)}/{MemoriaDeCalculo.N(x.FykMPa, 0)}",
                               MemoriaDeCalculo.N(gamaMs, 2))
                        .Passo("NRd,s", "NRk,s/γMs", $"{MemoriaDeCalculo.N(nrks, 2)}/{MemoriaDeCalculo.N(gamaMs, 2)}",
                               $"{MemoriaDeCalculo.N(nrds, 2)} kN")
                        .Passo("NEd", "o chumbador mais tracionado", $"chumbador {pior + 1}",
                               $"{MemoriaDeCalculo.N(nPior, 2)} kN")),
                });
            // Steel tension ratio of every anchor, not only the worst one. Interacoes needs each
            // anchor's ratio, and compressed anchors get a ratio of zero or less.
            for (var i = 0; i < x.P.Count; i++) x.BetaNAco[i] = x.F[i].N / nrds;
        }

        // Arrancamento (EN 1992-4, 7.2.1.5).
        var gamaMc = En1992_4.GamaMc(ch.GamaInst);
        // Pull-out of the head applies only to headed cast-in anchors. The same gamaMc is used by
        // every concrete tension mode in this method.
        if (ch.Tipo == TipoDeChumbador.MoldadoComCabeca)
        {
            // A cabeça conta até 6·th + d; o k2 sai do concreto fissurado ou não.
            var ah = ch.AreaDaCabeca * 1e6;
            // k2 depends only on whether the concrete is cracked. The head bearing area, converted
            // to mm², is multiplied by fck to give NRk,p.
            var k2 = En1992_4.K2(x.Fiss);
            var nrkp = En1992_4.NRkpCabeca(k2, ah, x.Fck) / 1000.0;
            var nrdp = nrkp / gamaMc;
            Acrescentar(x, FamiliaDoModo.Concreto, EsforcoDoModo.Tracao, (pior + 1).ToString(),
                new Verificacao("Arrancamento da cabeça", "EN 1992-4:2018, 7.2.1.5",
                    nPior, nrdp, "kN",
                    $"Ah = {MemoriaDeCalculo.N(ah, 0)} mm²; k2 = {MemoriaDeCalculo.N(k2, 1)}")
                {
                    Memoria = Memo(m => m
                        .Nota(ch.MedidaEfetivaDaCabeca < ch.MedidaDaCabeca - 1e-9
                            ? $"A cabeça conta só até 6·th + d = {MemoriaDeCalculo.N(ch.MedidaEfetivaDaCabeca * 1000, 1)} mm " +
                              "(não é rígida além disso)."
                            : "A cabeça inteira conta (dentro de 6·th + d).")
                        .Passo("Ah", "área de apoio da cabeça menos a da barra", "",
                               $"{MemoriaDeCalculo.N(ah, 0)} mm²")
                        .Passo("NRk,p", "k2·Ah·fck", $"{MemoriaDeCalculo.N(k2, 1)}·{MemoriaDeCalculo.N(ah, 0)}·{MemoriaDeCalculo.N(x.Fck, 0)}",
                               $"{MemoriaDeCalculo.N(nrkp, 2)} kN")
                        .Passo("NRd,p", "NRk,p/γMc", $"{MemoriaDeCalculo.N(nrkp, 2)}/{MemoriaDeCalculo.N(gamaMc, 2)}",
                               $"{MemoriaDeCalculo.N(nrdp, 2)} kN")),
                }, pior);
        }
        // O chumbador com gancho não é chumbador de base da EN 1992-4: a ancoragem dele sai da
        // NBR 6118:2014, item 9.4.2.
        else if (ch.Tipo == TipoDeChumbador.MoldadoComGancho) Gancho(x, pior, nPior);
        // O chumbador mecânico: o arrancamento pelo NRk,p da ficha, quando ela o dá.
        else if (ch.Tipo == TipoDeChumbador.Mecanico && ch.Produto is { } p)
        {
            // Mechanical anchors use the data-sheet pull-out value for the concrete state in use.
            // When that value is missing or zero, no pull-out check is recorded.
            var nrkpTab = x.Fiss ? p.NRkpFissurado : p.NRkpNaoFissurado;
            if (nrkpTab > 0)
            {
                // ψc scales the sheet value for the actual fck before γMc is applied.
                var psiC = p.PsiC(x.Fck);
                var nrkp = nrkpTab * psiC;
                var nrdp = nrkp / gamaMc;
                Acrescentar(x, FamiliaDoModo.Concreto, EsforcoDoModo.Tracao, (pior + 1).ToString(),
                    new Verificacao("Arrancamento (ficha)", "EN 1992-4:2018, 7.2.1.5",
                        nPior, nrdp, "kN",
                        $"NRk,p = {MemoriaDeCalculo.N(nrkpTab, 2)} kN da ficha × ψc {MemoriaDeCalculo.N(psiC, 3)}")
                    {
                        Memoria = Memo(m => m
                            .Passo("NRk,p", "NRk,p(ficha)·ψc", $"{MemoriaDeCalculo.N(nrkpTab, 2)}·{MemoriaDeCalculo.N(psiC, 3)}",
                                   $"{MemoriaDeCalculo.N(nrkp, 2)} kN")
                            .Passo("γMp", "γc·γinst", $"1,5·{MemoriaDeCalculo.N(p.GamaInst, 1)}", MemoriaDeCalculo.N(gamaMc, 2))
                            .Passo("NRd,p", "NRk,p/γMp", $"{MemoriaDeCalculo.N(nrkp, 2)}/{MemoriaDeCalculo.N(gamaMc, 2)}",
                                   $"{MemoriaDeCalculo.N(nrdp, 2)} kN")),
                    }, pior);
            }
        }

        // O coeficiente k1 do cone, pelo tipo de chumbador (pós-instalado ou moldado) e pelo concreto.
        var c = En1992_4.K1(ch.PosInstalado, x.Fiss);

        // Cone e aderência por grupo de chumbadores tracionados.
        var scrGrupo = ch.Produto is { } pg ? pg.ScrNEfetivo * 1000 : 3 * x.Hef;
        // Tensioned anchors are grouped by the critical spacing, from the product or 3·hef. Each
        // group gets one cone check, and chemical anchors also get a bond check on the same group.
        foreach (var grupo in En1992_4.Grupos(x.P, tracionados, scrGrupo))
        {
            Cone(x, grupo, c, gamaMc, pior);
            // Blow-out (the BlowOut call just below) is checked only for headed cast-in anchors,
            // because only a buried head can break out sideways.
            if (ch.Tipo == TipoDeChumbador.Quimico) Aderencia(x, grupo, c, gamaMc);
        }

        // O blow-out só nasce na cabeça embutida.
        if (ch.Tipo == TipoDeChumbador.MoldadoComCabeca) BlowOut(x, tracionados, gamaMc);
    }

    /// <summary>
    /// Acrescenta a verificação e, nos modos do concreto, guarda o maior aproveitamento na tração
    /// e no cortante.
    /// </summary>
    static void Acrescentar(Contexto x, FamiliaDoModo fam, EsforcoDoModo esf, string quais, Verificacao v, int _ = -1)
    {
        // Every check is recorded. Only concrete-family checks update the running maxima that feed
        // the concrete interaction, because steel ratios are kept per anchor elsewhere.
        x.Modo(fam, esf, quais, v);
        if (fam != FamiliaDoModo.Concreto) return;
        if (esf == EsforcoDoModo.Tracao) x.BetaNConcreto = Math.Max(x.BetaNConcreto, v.Aproveitamento);
        else if (esf == EsforcoDoModo.Cortante) x.BetaVConcreto = Math.Max(x.BetaVConcreto, v.Aproveitamento);
    }

    // ========================== chumbador com gancho (NBR 6118) ==========================

    /// <summary>
    /// Capacidade ao arrancamento do chumbador com gancho na ponta: a aderência do trecho reto
    /// mais o gancho (NBR 6118:2014, item 9.4.2), limitada pelo escoamento da barra. Sem o
    /// comprimento mínimo de ancoragem, a capacidade é nula.
    /// </summary>
    static void Gancho(Contexto x, int pior, double nPior)
    {
        // Ribbed bars use the CA50 bond category and plain bars CA25. The category also supplies
        // fyk when the anchor has none.
        var categoria = x.Ch.BarraNervurada ? CategoriaDoVergalhao.CA50 : CategoriaDoVergalhao.CA25;
        var fbd = RebarDetailing.Fbd(x.Fck, categoria, x.D, true, 1.4);
        var lb = RebarDetailing.AncoragemBasica(x.D, x.Fck, categoria, true, 1.4);
        // Minimum anchorage length. Example: lb = 500 mm and φ = 20 give max(150; 200; 100) = 200
        // mm.
        var lbMin = Math.Max(0.3 * lb, Math.Max(10 * x.D, 100));
        // Falls back to the category's fyk when the anchor's own fyk is not positive, then divides
        // by 1.15.
        var fyd = x.FykMPa > 0 ? x.FykMPa / 1.15 : RebarDetailing.FykMPa(categoria) / 1.15;
        var areaDaBarra = Math.PI / 4 * x.D * x.D;
        // Below the minimum length the capacity is 0. Otherwise it is the lesser of bond and bar
        // yield. Example: φ 20, hef 300, fbd 2.9 MPa give π·20·300·2.9/0.7 ≈ 78.1 kN against
        // 314·434.8 ≈ 136.6 kN, so 78.1 kN governs.
        var frd = x.Hef + 1e-9 >= lbMin
            ? Math.Min(Math.PI * x.D * x.Hef * fbd / 0.7, areaDaBarra * fyd) / 1000.0
            : 0;
        Acrescentar(x, FamiliaDoModo.Concreto, EsforcoDoModo.Tracao, (pior + 1).ToString(),
            new Verificacao("Ancoragem do gancho", "NBR 6118:2014, 9.4.2", nPior, frd, "kN",
                $"fbd = {MemoriaDeCalculo.N(fbd, 2)} MPa; lb,disp = {MemoriaDeCalculo.N(x.Hef, 0)} mm; " +
                $"lb,mín = {MemoriaDeCalculo.N(lbMin, 0)} mm")
            {
                Memoria = Memo(m => m
                    .Nota("A EN 1992-4 não recomenda o chumbador com gancho; a ancoragem dele sai da NBR " +
                          "6118 (aderência do trecho reto mais o gancho, α = 0,7), e o cone do concreto " +
                          "é conferido com hef igual ao trecho reto.")
                    .Passo("fbd", "η1·η2·η3·0,7·0,3·fck^(2/3)/γc", "", $"{MemoriaDeCalculo.N(fbd, 2)} MPa")
                    .Passo("lb", "(φ/4)·(fyd/fbd) ≥ 25φ", "", $"{MemoriaDeCalculo.N(lb, 0)} mm")
                    .Passo("lb,mín", "máx(0,3·lb; 10φ; 100 mm)", "", $"{MemoriaDeCalculo.N(lbMin, 0)} mm")
                    .Passo("FRd", "π·φ·lb,disp·fbd/α ≤ As·fyd", $"π·{MemoriaDeCalculo.N(x.D, 1)}·{MemoriaDeCalculo.N(x.Hef, 0)}·{MemoriaDeCalculo.N(fbd, 2)}/{MemoriaDeCalculo.N(0.7, 1)}",
                        $"{MemoriaDeCalculo.N(frd, 2)} kN")),
            }, pior);
    }

    // ========================== cone do concreto N°Rkc ==========================

    /// <summary>
    /// N°Rkc (kN) do grupo, com a área projetada recortada pelas bordas do elemento e os coeficientes
    /// da EN 1992-4 (7.2.1.4). Com a peça estreita — três ou mais bordas a menos de ccr,N — o
    /// comprimento de embutimento entra reduzido, h'ef = máx(cmáx/ccr,N · hef; smáx/scr,N · hef).
    /// <paramref name="comExcentricidade"/>: o ψec,N do grupo (no pryout ele não se aplica).
    /// </summary>
    static (double Nrkc, MemoriaDeCalculo Memo, AreaProjetada Area) NRkc(
        Contexto x, IReadOnlyList<int> grupo, double k1, double scrBase, double ccrBase,
        bool comExcentricidade, string rotulo)
    {
        var m = new MemoriaDeCalculo();
        var hef = x.Hef;
        var scr = scrBase;
        var ccr = ccrBase;
        var bordas = grupo.Select(x.Bordas).ToList();
        // For each side, the smallest distance from any anchor in the group to that edge. Only
        // sides closer than ccr,N count toward the narrow-member test.
        var menores = Enumerable.Range(0, 4).Select(k => bordas.Min(b => b[k])).Where(c => c < ccr - 1e-9).ToList();
        // Three or more close edges mark a narrow member. Embedment is then reduced only if the
        // result comes out below hef.
        if (menores.Count >= 3)
        {
            var cMax = menores.Max();
            var sMax = Math.Max(grupo.Max(i => x.P[i].X) - grupo.Min(i => x.P[i].X),
                                  grupo.Max(i => x.P[i].Y) - grupo.Min(i => x.P[i].Y));
            var ampliado = Math.Max(cMax / ccr * hef, sMax / scr * hef);
            if (ampliado < hef)
            {
                m.Nota($"Elemento estreito: {menores.Count} bordas a menos de ccr,N = {MemoriaDeCalculo.N(ccr, 0)} mm.");
                m.Passo("h'ef", "máx(cmáx/ccr,N·hef; smáx/scr,N·hef)",
                        $"máx({MemoriaDeCalculo.N(cMax, 0)}/{MemoriaDeCalculo.N(ccr, 0)}·{MemoriaDeCalculo.N(hef, 0)}; " +
                        $"{MemoriaDeCalculo.N(sMax, 0)}/{MemoriaDeCalculo.N(scr, 0)}·{MemoriaDeCalculo.N(hef, 0)})",
                        $"{MemoriaDeCalculo.N(ampliado, 1)} mm");
                // scr and ccr shrink in proportion with hef. Example: hef 200, ccr 300, scr 600,
                // cmáx 150, smáx 200 give h'ef = max(100; 66.7) = 100, so scr becomes 300 and ccr
                // 150.
                scr *= ampliado / hef; ccr *= ampliado / hef; hef = ampliado;
            }
        }
        // The base cone uses the possibly reduced hef and is converted from N to kN.
        var n0 = En1992_4.N0Rkc(k1, x.Fck, hef) / 1000.0;
        var ac0 = scr * scr;
        var pontos = grupo.Select(i => x.P[i]).ToList();
        // Union of the anchors' square projected areas of side scr, clipped to the element edges.
        // Its ratio to scr² is the area factor.
        var ac = En1992_4.AreaDaUniao(pontos, scr, x.XMin, x.XMax, x.YMin, x.YMax);
        // Taken over the group only. An infinite result means no edge is near, and the memo then
        // prints "sem borda perto".
        var cmin = x.MenorBorda(grupo);
        var psiS = En1992_4.PsiSN(cmin, ccr);
        var psiRe = En1992_4.PsiReN(hef, x.Co.ArmaduraDensa);
        var psiEc = 1.0;
        var psiEc2 = 1.0;
        var exX = 0.0;
        var exY = 0.0;
        // Pryout passes false here, so ψec,N stays 1 for that mode.
        if (comExcentricidade)
        {
            // A excentricidade da resultante de tração em relação ao centro do grupo reduz o cone (ψec,N).
            var somaN = grupo.Sum(i => x.F[i].N);
            if (somaN > 1e-9)
            {
                // Tension-weighted centroid compared with the geometric centre of the group. The
                // offsets in x and y each reduce the cone through their own ψec,N. If the group's
                // total tension is not positive, both factors stay 1.
                var xn = grupo.Sum(i => x.F[i].N * x.P[i].X) / somaN;
                var yn = grupo.Sum(i => x.F[i].N * x.P[i].Y) / somaN;
                var xc = grupo.Average(i => x.P[i].X);
                var yc = grupo.Average(i => x.P[i].Y);
                exX = Math.Abs(xn - xc);
                exY = Math.Abs(yn - yc);
                psiEc = En1992_4.PsiEcN(exX, scr);
                psiEc2 = En1992_4.PsiEcN(exY, scr);
            }
        }
        // ψM,N is not computed and is taken as 1, as the memo step below records.
        var nrkc = n0 * ac / ac0 * psiS * psiRe * psiEc * psiEc2; // psiM,N = 1 (o lado seguro)
        m.Passo("N⁰Rk,c", "k1·√fck·hef^1,5", $"{MemoriaDeCalculo.N(k1, 1)}·√{MemoriaDeCalculo.N(x.Fck, 0)}·{MemoriaDeCalculo.N(hef, 0)}^1,5",
                $"{MemoriaDeCalculo.N(n0, 2)} kN")
          .Passo("A⁰c,N", "scr,N²", $"{MemoriaDeCalculo.N(scr, 0)}²", $"{MemoriaDeCalculo.N(ac0, 0)} mm²")
          .Passo("Ac,N", "área projetada do grupo, recortada nas bordas", "",
                 $"{MemoriaDeCalculo.N(ac, 0)} mm²")
          .Passo("ψs,N", "0,7 + 0,3·c/ccr,N ≤ 1", double.IsFinite(cmin)
                 ? $"0,7 + 0,3·{MemoriaDeCalculo.N(cmin, 0)}/{MemoriaDeCalculo.N(ccr, 0)}" : "sem borda perto",
                 $"{MemoriaDeCalculo.N(psiS, 3)}")
          .Passo("ψre,N", x.Co.ArmaduraDensa ? "0,5 + hef/200 ≤ 1" : "sem armadura densa", "",
                 $"{MemoriaDeCalculo.N(psiRe, 3)}")
          .Passo("ψec,N", "1/(1 + 2·eN/scr,N), em x e em y",
                 $"eN = {MemoriaDeCalculo.N(exX, 1)} e {MemoriaDeCalculo.N(exY, 1)} mm",
                 $"{MemoriaDeCalculo.N(psiEc, 3)} · {MemoriaDeCalculo.N(psiEc2, 3)}")
          .Passo("ψM,N", "tomado 1 (o lado seguro)", "", "1,000")
          .Passo("NRk,c", "N⁰Rk,c·Ac,N/A⁰c,N·ψs,N·ψre,N·ψec,N·ψM,N", "",
                 $"{MemoriaDeCalculo.N(nrkc, 2)} kN");
        // Bounding rectangle of the group's projected area, clipped to the element edges. It is
        // returned in metres for drawing, not for the calculation.
        var minX = Math.Max(x.XMin, pontos.Min(p => p.X) - scr / 2);
        var maxX = Math.Min(x.XMax, pontos.Max(p => p.X) + scr / 2);
        var minY = Math.Max(x.YMin, pontos.Min(p => p.Y) - scr / 2);
        var maxY = Math.Min(x.YMax, pontos.Max(p => p.Y) + scr / 2);
        return (nrkc, m, new AreaProjetada(minX / 1000, minY / 1000, maxX / 1000, maxY / 1000, rotulo));
    }

    /// <summary>
    /// Cone check for one group of tensioned anchors. Without a product, scr,N = 3·hef and ccr,N =
    /// 1.5·hef.
    /// </summary>
    static void Cone(Contexto x, List<int> grupo, double k1, double gamaMc, int pior)
    {
        // scr,N e ccr,N do chumbador da ficha; senão 3·hef e 1,5·hef.
        var scrBase = x.Ch.Produto is { } mc ? mc.ScrNEfetivo * 1000 : 3 * x.Hef;
        var ccrBase = x.Ch.Produto is { } md ? md.CcrNEfetivo * 1000 : 1.5 * x.Hef;
        var (nrkc, memo, area) = NRkc(x, grupo, k1, scrBase, ccrBase, comExcentricidade: true, "cone");
        // Design demand is the summed tension of the group. Group members come from the tensioned
        // list, so the sum is positive.
        var ned = grupo.Sum(i => x.F[i].N);
        var nrdc = nrkc / gamaMc;
        memo.Passo("γMc", "γc·γinst", $"1,5·{MemoriaDeCalculo.N(x.Ch.GamaInst, 1)}", MemoriaDeCalculo.N(gamaMc, 2))
            .Passo("NRd,c", "NRk,c/γMc", $"{MemoriaDeCalculo.N(nrkc, 2)}/{MemoriaDeCalculo.N(gamaMc, 2)}",
                   $"{MemoriaDeCalculo.N(nrdc, 2)} kN")
            .Passo("NEd", "soma dos chumbadores tracionados do grupo", Contexto.Ids(grupo),
                   $"{MemoriaDeCalculo.N(ned, 2)} kN");
        // The area is stored so the report can draw the cone footprint next to its check.
        x.Res.Areas.Add(area);
        Acrescentar(x, FamiliaDoModo.Concreto, EsforcoDoModo.Tracao, Contexto.Ids(grupo),
            new Verificacao("Cone de concreto", "EN 1992-4:2018, 7.2.1.4", ned, nrdc, "kN",
                $"grupo {Contexto.Ids(grupo)}; NRk,c = {MemoriaDeCalculo.N(nrkc, 2)} kN; γMc = {MemoriaDeCalculo.N(gamaMc, 2)}")
            { Memoria = () => memo.Passos }, -1);
    }

    // ========================== aderência ==========================

    static void Aderencia(Contexto x, List<int> grupo, double k1, double gamaMc)
    {
        // Bond check, reached only for chemical anchors. The characteristic bond stress comes from
        // the product for the concrete state in use.
        var produto = x.Ch.Produto!;
        var tau = (x.Fiss ? produto.TauRkFissurado : produto.TauRkNaoFissurado) / 1000; // MPa
        // With no bond value for the current state, one of two things happens. In cracked concrete
        // with only an uncracked value, the method records a zero-capacity check. Otherwise it
        // returns with no bond check at all.
        if (tau <= 0)
        {
            // Concreto fissurado sem dado de aderência: o τRk não fissurado correria do lado não
            // conservador — a aderência não é calculada e a ligação não passa.
            if (x.Fiss && produto.TauRkNaoFissurado > 0)
                x.Modo(FamiliaDoModo.Concreto, EsforcoDoModo.Tracao, Contexto.Ids(grupo),
                    new Verificacao("Aderência no concreto fissurado", "EN 1992-4:2018, 7.2.1.6",
                        grupo.Sum(i => x.F[i].N), 0, "kN",
                        $"a ficha não dá τRk para concreto fissurado: sem dado, não se calcula. Use um " +
                        $"produto com ETA para fissurado, ou demonstre que o concreto não fissura e " +
                        $"desmarque \"Concreto fissurado\"."));
            return;
        }
        // τRk is scaled for the actual fck by ψc.
        var psiC = produto.PsiC(x.Fck);
        var tauRkc = tau * psiC;
        // ψsus comes from the share of permanent load and the product's ψ⁰sus.
        var psiSus = En1992_4.PsiSus(x.L.FracaoPermanente, produto.Psi0Sus);
        // A distância crítica usa o τRk do concreto não fissurado, quando a ficha o dá.
        var tauUcr = produto.TauRkNaoFissurado > 0 ? produto.TauRkNaoFissurado / 1000 : tauRkc;
        // The bond critical spacing generally differs from the cone's, so the cone group is split
        // again here by this spacing.
        var scr = En1992_4.ScrNp(x.D, psiSus, tauUcr, x.Hef);
        foreach (var g in En1992_4.Grupos(x.P, grupo, scr))
        {
            var n0rkp = En1992_4.N0Rkp(psiSus, tauRkc, x.D, x.Hef) / 1000;
            var scr2 = scr * scr;
            var ap = En1992_4.AreaDaUniao(g.Select(i => x.P[i]).ToList(), scr, x.XMin, x.XMax, x.YMin, x.YMax);
            // Concrete-side reference bond stress from k3, d, hef and fck. Comparing it with τRk
            // sets how strongly group action reduces the capacity through ψ⁰g.
            var tauRkcT = En1992_4.TauRkc(En1992_4.K3(x.Fiss), x.D, x.Hef, x.Fck);
            var psi0g = En1992_4.Psi0gNp(g.Count, tauRkc, tauRkcT);
            var maior = MaiorEspacamentoAoVizinho(x, g);
            // A single anchor has no group effect. For several, the spacing used is the largest
            // nearest-neighbour distance, which the memo calls the safe side.
            var psig = g.Count > 1 ? En1992_4.PsigNp(psi0g, maior, scr) : 1.0; // 1 para chumbador único
            var cmin = x.MenorBorda(g);
            // The edge factor uses ccr,Np = scr,Np/2, the same pairing used in NRkpDoGrupo.
            var psiS = En1992_4.PsiSN(cmin, scr / 2);
            var psiRe = En1992_4.PsiReN(x.Hef, x.Co.ArmaduraDensa);
            var ned = g.Sum(i => x.F[i].N);
            // A excentricidade do grupo reduz a área de ruptura da aderência.
            var xn = ned > 0 ? g.Sum(i => x.F[i].N * x.P[i].X) / ned : 0;
            var yn = ned > 0 ? g.Sum(i => x.F[i].N * x.P[i].Y) / ned : 0;
            var exX = Math.Abs(xn - g.Average(i => x.P[i].X));
            var exY = Math.Abs(yn - g.Average(i => x.P[i].Y));
            var psiEc = En1992_4.PsiEcN(exX, scr) * En1992_4.PsiEcN(exY, scr);
            // Product of the base resistance, the area ratio Ap/scr² and the group, edge,
            // reinforcement and eccentricity factors. For example, a ratio of 0.75 with all
            // factors 1 gives 0.75·N⁰Rk,p.
            var nrkp = n0rkp * ap / scr2 * psig * psiS * psiRe * psiEc;
            var nrdp = nrkp / gamaMc;
            // Built eagerly from this iteration's locals. Each loop pass captures its own memo in
            // the closure below.
            var memo = new MemoriaDeCalculo()
                .Passo("τRk", "τRk(ficha)·ψc", $"{MemoriaDeCalculo.N(tau, 2)}·{MemoriaDeCalculo.N(psiC, 3)}", MemoriaDeCalculo.N(tauRkc, 2) + " MPa")
                .Passo("ψsus", "1 se αsus ≤ ψ⁰sus; senão ψ⁰sus + 1 − αsus",
                       $"αsus = {MemoriaDeCalculo.N(x.L.FracaoPermanente, 2)}; ψ⁰sus = {MemoriaDeCalculo.N(produto.Psi0Sus, 2)}",
                       MemoriaDeCalculo.N(psiSus, 3))
                .Passo("N⁰Rk,p", "ψsus·τRk·π·d·hef",
                       $"{MemoriaDeCalculo.N(psiSus, 3)}·{MemoriaDeCalculo.N(tauRkc, 2)}·π·{MemoriaDeCalculo.N(x.D, 1)}·{MemoriaDeCalculo.N(x.Hef, 0)}",
                       $"{MemoriaDeCalculo.N(n0rkp, 2)} kN")
                .Passo("scr,Np", "7,3·d·√(ψsus·τRk,ucr) ≤ 3·hef",
                       $"7,3·{MemoriaDeCalculo.N(x.D, 1)}·√({MemoriaDeCalculo.N(psiSus, 3)}·{MemoriaDeCalculo.N(tauUcr, 2)})",
                       $"{MemoriaDeCalculo.N(scr, 1)} mm")
                .Passo("Ap,N / A⁰p,N", "área projetada do grupo / scr,Np²", $"{MemoriaDeCalculo.N(ap, 0)} / {MemoriaDeCalculo.N(scr2, 0)}",
                       MemoriaDeCalculo.N(ap / scr2, 3))
                .Passo("τRk,c", "k3/(π·d)·√(hef·fck)",
                       $"{MemoriaDeCalculo.N(En1992_4.K3(x.Fiss), 1)}/(π·{MemoriaDeCalculo.N(x.D, 1)})·√({MemoriaDeCalculo.N(x.Hef, 0)}·{MemoriaDeCalculo.N(x.Fck, 0)})",
                       MemoriaDeCalculo.N(tauRkcT, 2) + " MPa")
                .Passo("ψ⁰g,Np", "√n − (√n − 1)·(τRk/τRk,c)^1,5 ≥ 1", $"n = {g.Count}", MemoriaDeCalculo.N(psi0g, 3))
                .Passo("ψg,Np", "ψ⁰g,Np − (s/scr,Np)^0,5·(ψ⁰g,Np − 1) ≥ 1",
                       $"s = {MemoriaDeCalculo.N(maior, 0)} mm (o maior ao vizinho, o lado seguro)", MemoriaDeCalculo.N(psig, 3))
                .Passo("ψs,Np", "0,7 + 0,3·c/ccr,Np ≤ 1", $"c = {Mm(cmin)}", MemoriaDeCalculo.N(psiS, 3))
                .Passo("ψec,Np", "1/(1 + 2·eN/scr,Np), em x e em y",
                       $"eN = {MemoriaDeCalculo.N(exX, 1)} e {MemoriaDeCalculo.N(exY, 1)} mm", MemoriaDeCalculo.N(psiEc, 3))
                .Passo("NRk,p", "N⁰Rk,p·Ap,N/A⁰p,N·ψg,Np·ψs,Np·ψre,N·ψec,Np", "", $"{MemoriaDeCalculo.N(nrkp, 2)} kN")
                .Passo("NRd,p", "NRk,p/γMp", $"{MemoriaDeCalculo.N(nrkp, 2)}/{MemoriaDeCalculo.N(gamaMc, 2)}", $"{MemoriaDeCalculo.N(nrdp, 2)} kN");
            Acrescentar(x, FamiliaDoModo.Concreto, EsforcoDoModo.Tracao, Contexto.Ids(g),
                new Verificacao("Aderência com o cone (químico)", "EN 1992-4:2018, 7.2.1.6", ned, nrdp, "kN",
                    $"grupo {Contexto.Ids(g)}; τRk = {MemoriaDeCalculo.N(tauRkc, 2)} MPa")
                { Memoria = () => memo.Passos }, -1);
        }
    }

    /// <summary>O maior, entre os chumbadores do grupo, espaçamento ao vizinho mais próximo (mm).</summary>
    static double MaiorEspacamentoAoVizinho(Contexto x, IReadOnlyList<int> g)
    {
        // Fewer than two anchors have no neighbour, so 0 is returned.
        if (g.Count < 2) return 0;
        // Nearest-neighbour distance of each anchor, then the largest of those. Example: anchors
        // on a line at 0, 100 and 300 mm give 100, 100 and 200, so the result is 200.
        return g.Max(i => g.Where(k => k != i).Min(k =>
            Math.Sqrt(Math.Pow(x.P[i].X - x.P[k].X, 2) + Math.Pow(x.P[i].Y - x.P[k].Y, 2))));
    }

    // ========================== blow-out ==========================

    static void BlowOut(Contexto x, List<int> tracionados, double gamaMc)
    {
        // Head bearing area, from m² to mm².
        var ah = x.Ch.AreaDaCabeca * 1e6; // Ah da cabeça (mm²)
        // k5 do item 7.2.1.8.
        var k5 = En1992_4.K5(x.Fiss);
        // The names follow the order of Bordas: x−, x+, y−, y+.
        string[] nomes = ["x−", "x+", "y−", "y+"];
        // Each edge is checked separately with the anchors whose heads are near it.
        for (var k = 0; k < 4; k++)
        {
            // Blow-out needs the head closer than 0.5·hef to that edge. With hef 250, only anchors
            // within 125 mm qualify.
            var comBorda = tracionados.Where(i => x.Bordas(i)[k] < 0.5 * x.Hef - 1e-9).ToList();
            if (comBorda.Count == 0) continue;
            var c1 = comBorda.Min(i => x.Bordas(i)[k]);
            // Sides 0 and 1 are the x edges, so the side face spreads along y. For sides 2 and 3
            // it spreads along x.
            bool aoLongoDeY = k < 2;
            double lMin = aoLongoDeY ? x.YMin : x.XMin;
            double lMax = aoLongoDeY ? x.YMax : x.XMax;
            double posOf(int i) => aoLongoDeY ? x.P[i].Y : x.P[i].X;
            // The side-face width runs 2·c1 past the outermost qualifying anchors and is clipped
            // to the element.
            var l1 = Math.Max(lMin, comBorda.Min(posOf) - 2 * c1);
            var l2 = Math.Min(lMax, comBorda.Max(posOf) + 2 * c1);
            // The depth band runs from hef − 2·c1 (not above the surface) to hef + 2·c1, capped by
            // the element thickness.
            var h2 = x.Hef - 2 * c1;
            var h1 = Math.Min(x.H, x.Hef + 2 * c1);
            // Example: c1 = 50, hef = 250, H = 400 and one anchor far from other edges give a
            // width of 200 and a depth of 350 − 150 = 200. That is 40000 mm², equal to A⁰ =
            // 16·50², so the area ratio is 1.
            var ach = Math.Max(0, l2 - l1) * Math.Max(0, h1 - Math.Max(0, h2));
            var ac0 = 16 * c1 * c1;
            // c2 is the smallest distance from any qualifying anchor to the nearer perpendicular
            // edge.
            var c2 = comBorda.Min(i => posOf(i) - lMin < lMax - posOf(i) ? posOf(i) - lMin : lMax - posOf(i));
            var psiS = En1992_4.PsiSNb(c2, c1);
            // s2 is the mean spacing along the edge, the span divided by the gaps. Three anchors
            // over 200 mm give 100 mm.
            var s2 = comBorda.Count > 1
                ? (comBorda.Max(posOf) - comBorda.Min(posOf)) / (comBorda.Count - 1)
                : 0;
            var psiG = comBorda.Count > 1 ? En1992_4.PsigNb(comBorda.Count, s2, c1) : 1.0;
            var n0 = En1992_4.N0Rkcb(k5, c1, ah, x.Fck) / 1000;
            var nrk = n0 * ach / ac0 * psiS * psiG;
            var nrd = nrk / gamaMc;
            // Demand is the total tension of the anchors near this edge.
            var ed = comBorda.Sum(i => x.F[i].N); // o que as cabeças do lado passam
            var memo = new MemoriaDeCalculo()
                .Nota($"A cabeça fica a c1 = {MemoriaDeCalculo.N(c1, 0)} mm da borda {nomes[k]}, menos que 0,5·hef = {MemoriaDeCalculo.N(0.5 * x.Hef, 0)} mm.")
                .Passo("N⁰Rk,cb", "k5·c1·√Ah·√fck", $"{MemoriaDeCalculo.N(k5, 1)}·{MemoriaDeCalculo.N(c1, 0)}·√{MemoriaDeCalculo.N(ah, 0)}·√{MemoriaDeCalculo.N(x.Fck, 0)}",
                       $"{MemoriaDeCalculo.N(n0, 2)} kN")
                .Passo("A⁰c,Nb", "(4·c1)²", $"(4·{MemoriaDeCalculo.N(c1, 0)})²", $"{MemoriaDeCalculo.N(ac0, 0)} mm²")
                .Passo("Ac,Nb", "área na face lateral, recortada", "", $"{MemoriaDeCalculo.N(ach, 0)} mm²")
                .Passo("ψs,Nb", "0,7 + 0,3·c2/(2·c1) ≤ 1", $"c2 = {Mm(c2)}", MemoriaDeCalculo.N(psiS, 3))
                .Passo("ψg,Nb", "√n + (1 − √n)·s2/(4·c1) ≥ 1", $"n = {comBorda.Count}; s2 = {MemoriaDeCalculo.N(s2, 0)} mm",
                       MemoriaDeCalculo.N(psiG, 3))
                .Passo("NRk,cb", "N⁰Rk,cb·Ac,Nb/A⁰c,Nb·ψs,Nb·ψg,Nb", "", $"{MemoriaDeCalculo.N(nrk, 2)} kN")
                .Passo("NRd,cb", "NRk,cb/γMc", $"{MemoriaDeCalculo.N(nrk, 2)}/{MemoriaDeCalculo.N(gamaMc, 2)}",
                       $"{MemoriaDeCalculo.N(nrd, 2)} kN");
            Acrescentar(x, FamiliaDoModo.Concreto, EsforcoDoModo.Tracao, Contexto.Ids(comBorda),
                new Verificacao($"Arrancamento lateral na borda {nomes[k]}", "EN 1992-4:2018, 7.2.1.8",
                    ed, nrd, "kN", $"c1 = {MemoriaDeCalculo.N(c1, 0)} mm")
                { Memoria = () => memo.Passos }, -1);
        }
    }

    // ========================== cortante ==========================

    static void Cortante(Contexto x)
    {
        // Anchors with shear above 1e-6 kN. Pryout groups are formed only from these anchors.
        var cortantes = Enumerable.Range(0, x.P.Count).Where(i => x.F[i].V > 1e-6).ToList();
        if (cortantes.Count == 0) return;
        var ch = x.Ch;
        // The steel shear check uses the anchor with the largest shear.
        var pior = cortantes.MaxBy(i => x.F[i].V);
        var vEd = x.F[pior].V;

        // Aço no cortante.
        if (ch.TemAco)
        {
            // Sem braço de alavanca (graute de até d/2 ou inserto rente): o k7 = 1 da EN 1992-4,
            // 7.2.2.3; com braço, o momento resistente do chumbador.
            var gamaMsV = En1992_4.GamaMsCortante(x.FykMPa, x.FukMPa);
            double vkAco;
            double vRdAco;
            string tituloCortante;
            MemoriaDeCalculo memoCortante;
            // Graute and Diametro are both in metres here. Example: 10 mm of grout with a 20 mm
            // anchor is within d/2, so the no-lever-arm formula applies. A plate on levelling nuts
            // without grout always has a lever arm.
            var semBraco = !x.Chapa.SobrePorcasSemGraute && x.Chapa.Graute <= ch.Diametro / 2 + 1e-9;
            if (semBraco)
            {
                // k6 depends on fuk. The resistance is k6·As·fuk, with k7 = 1 as the memo records.
                var k6 = En1992_4.K6(x.FukMPa);
                var vRkAco = k6 * x.As * x.FukMPa / 1000.0;
                vkAco = vRkAco / gamaMsV;
                vRdAco = vkAco;
                tituloCortante = "Aço no cortante (sem braço)";
                memoCortante = new MemoriaDeCalculo()
                    .Nota(x.L.Inserto != null
                        ? "Inserto: a chapa embutida, rente ao concreto e soldada no chumbador — o " +
                          "cortante entra sem braço de alavanca."
                        : $"Graute de {MemoriaDeCalculo.N(x.Chapa.Graute * 1000, 0)} mm ≤ d/2: o cortante entra sem braço de " +
                          $"alavanca (graute de 30 MPa ou mais).")
                    .Passo("VRk,s", "k7·k6·As·fuk", $"1,0·{MemoriaDeCalculo.N(k6, 1)}·{MemoriaDeCalculo.N(x.As, 1)}·{MemoriaDeCalculo.N(x.FukMPa, 0)}",
                           $"{MemoriaDeCalculo.N(vRkAco, 2)} kN")
                    .Passo("γMs,V", "fuk/fyk ≥ 1,25", $"{MemoriaDeCalculo.N(x.FukMPa, 0)}/{MemoriaDeCalculo.N(x.FykMPa, 0)}",
                           MemoriaDeCalculo.N(gamaMsV, 2))
                    .Passo("VRd,s", "VRk,s/γMs,V", $"{MemoriaDeCalculo.N(vRkAco, 2)}/{MemoriaDeCalculo.N(gamaMsV, 2)}",
                           $"{MemoriaDeCalculo.N(vkAco, 2)} kN");
            }
            else
            {
                // Graute acima de d/2 ou chapa sobre porcas: o chumbador trabalha com braço de
                // alavanca (EN 1992-4, 7.2.2.3).
                var nrdChum = x.As * x.FukMPa / 1000.0 / En1992_4.GamaMsTracao(x.FykMPa, x.FukMPa);
                // Design tension resistance of one anchor, used to reduce the bending resistance
                // by the worst anchor's tension.
                var mRks = En1992_4.M0Rks(x.As, x.FukMPa);
                // Clamped at 0, so an anchor at or above its tension resistance has no bending
                // capacity left for shear.
                var fatN = Math.Max(0, 1 - x.F[pior].N / nrdChum);
                var mRk = mRks * fatN;
                var grauteMm = x.Chapa.Graute * 1000;
                // The lever arm runs from mid-plate through the grout to half a diameter into the
                // concrete. Example: grout 30 mm, plate 25 mm and dnom 20 mm give 42.5 + 10 = 52.5
                // mm.
                var lA = grauteMm + x.Chapa.Espessura * 1000 / 2;
                var alavanca = 0.5 * x.Dnom + lA;
                // mRk is in N·mm, so 2·mRk/ℓa is in N, and dividing by 1000 gives kN.
                var vRk = 2 * mRk / alavanca / 1000.0; // com a chapa presa pelo engaste da porca de cima e pela de nivelamento (αM = 2)
                vkAco = vRk / gamaMsV;
                vRdAco = vkAco;
                tituloCortante = "Aço no cortante (com braço)";
                memoCortante = new MemoriaDeCalculo()
                    .Nota(x.Chapa.SobrePorcasSemGraute
                        ? "A chapa fica sobre porcas de nivelamento, sem graute que encoste: o chumbador " +
                          "trabalha com braço de alavanca."
                        : $"Graute de {MemoriaDeCalculo.N(grauteMm, 0)} mm, mais que d/2: o chumbador " +
                          $"trabalha com braço de alavanca.")
                    .Passo("M⁰Rk,s", "1,2·Wel·fuk", "Wel = π·ds³/32 com ds = √(4·As/π)", $"{MemoriaDeCalculo.N(mRks / 1e6, 3)} kN·m")
                    .Passo("MRk,s", "M⁰Rk,s·(1 − NEd/NRd,s)", $"{MemoriaDeCalculo.N(mRks / 1e6, 3)}·(1 − {MemoriaDeCalculo.N(x.F[pior].N, 2)}/{MemoriaDeCalculo.N(nrdChum, 2)})",
                           $"{MemoriaDeCalculo.N(mRk / 1e6, 3)} kN·m")
                    .Passo("ℓa", "0,5·dnom + e1", $"0,5·{MemoriaDeCalculo.N(x.Dnom, 1)} + {MemoriaDeCalculo.N(lA, 1)}",
                           $"{MemoriaDeCalculo.N(alavanca, 1)} mm")
                    .Passo("VRk,s,M", "αM·MRk,s/ℓa", $"2·{MemoriaDeCalculo.N(mRk / 1e6, 3)}/{MemoriaDeCalculo.N(alavanca / 1000, 4)}",
                           $"{MemoriaDeCalculo.N(vRk, 2)} kN")
                    .Nota("αM = 2: a chapa presa pela porca de cima e pela de nivelamento não gira.")
                    .Passo("VRd,s,M", "VRk,s,M/γMs,V", $"{MemoriaDeCalculo.N(vRk, 2)}/{MemoriaDeCalculo.N(gamaMsV, 2)}",
                           $"{MemoriaDeCalculo.N(vkAco, 2)} kN");
            }
            x.Modo(FamiliaDoModo.Aco, EsforcoDoModo.Cortante, (pior + 1).ToString(),
                new Verificacao(tituloCortante, "EN 1992-4:2018, 7.2.2.3", vEd,
                    vRdAco, "kN", $"γMs,V = {MemoriaDeCalculo.N(gamaMsV, 2)}")
                { Memoria = () => memoCortante.Passos });
            // Per-anchor shear ratios against the same resistance, for the steel interaction.
            for (var i = 0; i < x.P.Count; i++) x.BetaVAco[i] = x.F[i].V / vRdAco;
        }

        // Pryout (EN 1992-4, 7.2.2.4) e a ruptura da borda.
        const string pry = "EN 1992-4:2018, 7.2.2.4";
        // Pryout uses the cone's k1 coefficient, which depends on the anchor type and on cracking.
        var k3Pry = En1992_4.K1(ch.PosInstalado, x.Fiss); // o k1 do cone
        // Fixed γMc for the shear modes. It is used by both pryout and edge breakout, which
        // receives it as gamaMcV.
        const double gamaMcPry = 1.5;                     // γMc no cortante
        // Pryout resistance is k8 times the tension capacity. The memo states k8 = 1 below hef 60
        // mm and 2 above.
        var k8 = En1992_4.K8(x.Hef);                      // 1 com hef < 60 mm; 2 acima
        const double scrFator = 3;

        // Cada grupo tem o seu scr (3·hef, pela EN 1992-4, ou o da ficha).
        var scrPry = x.Ch.Produto is { } md ? md.ScrNEfetivo * 1000 : scrFator * x.Hef;
        var ccrPry = x.Ch.Produto is { } mf ? mf.CcrNEfetivo * 1000 : 1.5 * x.Hef;
        // Groups of shear-loaded anchors by the product or 3·hef spacing. Each group gets its own
        // pryout check and projected area.
        foreach (var grupo in En1992_4.Grupos(x.P, cortantes, scrPry))
        {
            // Cone sob tração no grupo inteiro (N°Rkc) com os espaçamentos e bordas do pryout.
            // Com chumbador químico, a aderência do grupo entra quando é menor.
            var (nrkc, memoPryout, area) = NRkc(x, grupo, k3Pry, scrPry, ccrPry, comExcentricidade: false, "pryout");
            var capacidadeTracao = nrkc;
            // O rótulo diz qual capacidade à tração governou.
            var rotuloModo = "NRk,c";
            if (ch.Tipo == TipoDeChumbador.Quimico && ch.Produto is { } pq)
            {
                // For chemical anchors the group's bond resistance replaces the cone when it is
                // lower. The label then names NRk,p in the memo.
                var nrkpGrupo = NRkpDoGrupo(x, grupo, pq);
                if (nrkpGrupo < capacidadeTracao)
                {
                    capacidadeTracao = nrkpGrupo;
                    rotuloModo = "NRk,p";
                }
                memoPryout.Passo("NRk,p", "aderência do grupo (7.2.1.6)", "",
                               $"{MemoriaDeCalculo.N(nrkpGrupo, 2)} kN");
            }
            var vrkc = k8 * capacidadeTracao;
            var vRdc = vrkc / gamaMcPry;
            // Demand is the summed shear of the group, against k8·capacity/1.5.
            var ned = grupo.Sum(i => x.F[i].V);
            memoPryout
                .Passo("k8", "1 com hef < 60 mm; 2 acima", "", MemoriaDeCalculo.N(k8, 0))
                .Passo("VRk,cp", "k8·" + rotuloModo, $"{MemoriaDeCalculo.N(k8, 0)}·{MemoriaDeCalculo.N(capacidadeTracao, 2)}", $"{MemoriaDeCalculo.N(vrkc, 2)} kN")
                .Passo("VRd,cp", "VRk,cp/γMc", $"{MemoriaDeCalculo.N(vrkc, 2)}/1,50", $"{MemoriaDeCalculo.N(vRdc, 2)} kN");
            Acrescentar(x, FamiliaDoModo.Concreto, EsforcoDoModo.Cortante, Contexto.Ids(grupo),
                new Verificacao("Pryout (alavanca no concreto)", pry, ned, vRdc, "kN",
                    $"grupo {Contexto.Ids(grupo)}")
                { Memoria = () => memoPryout.Passos }, -1);
        }

        // Edge breakout works from the plate's total shear, not from per-anchor forces, so it runs
        // once after the group loop.
        Borda(x, gamaMcPry);
    }

    /// <summary>
    /// A resistência à aderência do grupo (EN 1992-4, 7.2.1.6), para o pryout do chumbador químico:
    /// a área projetada recortada pelas bordas do elemento, sem a excentricidade do grupo.
    /// </summary>
    static double NRkpDoGrupo(Contexto x, List<int> g, ProdutoDeAncoragem p)
    {
        // With no bond value for the current concrete state, this returns +∞, so the pryout
        // comparison keeps the cone capacity.
        var tauRkc = (x.Fiss ? p.TauRkFissurado : p.TauRkNaoFissurado) / 1000 * p.PsiC(x.Fck);
        if (tauRkc <= 0) return double.PositiveInfinity;
        // Repeats the Aderencia chain (ψsus, scr,Np, N⁰Rk,p, area and ψg, ψs, ψre) without the
        // eccentricity factor.
        var psiSus = En1992_4.PsiSus(x.L.FracaoPermanente, p.Psi0Sus);
        var tauUcr = p.TauRkNaoFissurado > 0 ? p.TauRkNaoFissurado / 1000 : tauRkc;
        var scr = En1992_4.ScrNp(x.D, psiSus, tauUcr, x.Hef);
        var n0 = En1992_4.N0Rkp(psiSus, tauRkc, x.D, x.Hef) / 1000;
        var ap = En1992_4.AreaDaUniao(g.Select(i => x.P[i]).ToList(), scr, x.XMin, x.XMax, x.YMin, x.YMax);
        var tauRkcT = En1992_4.TauRkc(En1992_4.K3(x.Fiss), x.D, x.Hef, x.Fck);
        var psi0g = En1992_4.Psi0gNp(g.Count, tauRkc, tauRkcT);
        var psig = g.Count > 1 ? En1992_4.PsigNp(psi0g, MaiorEspacamentoAoVizinho(x, g), scr) : 1.0;
        var psiS = En1992_4.PsiSN(x.MenorBorda(g), scr / 2);
        var psiRe = En1992_4.PsiReN(x.Hef, x.Co.ArmaduraDensa);
        // Returned in kN, so it can be compared directly with NRk,c from NRkc.
        return n0 * ap / (scr * scr) * psig * psiS * psiRe;
    }

    // ========================== ruptura da borda ==========================

    /// <summary>
    /// A ruptura da borda no cortante (EN 1992-4, 7.2.2.5): confere cada borda com a fila de
    /// chumbadores mais próxima dela.
    /// </summary>
    static void Borda(Contexto x, double gamaMcV)
    {
        // Uses the resultant shear and moment on the plate. The full shear is checked against each
        // edge's front row.
        var ed = x.L.EsforcosNaChapa;
        var vRes = ed.V; // módulo do cortante
        if (vRes <= 1e-9) return;
        string[] nomes = ["x−", "x+", "y−", "y+"];
        (double Ux, double Uy)[] ladoUnit = [(-1, 0), (1, 0), (0, -1), (0, 1)];
        var kEdge = En1992_4.K9(x.Fiss);
        var lf = En1992_4.Lf(x.Hef, x.Dnom);
        // ψre,V is 1.4 only for cracked concrete with an edge bar and stirrups. Otherwise it is 1.
        var kCr = x.Fiss && x.Co.ArmaduraDaBorda == ArmaduraDaBorda.BarraComEstribos ? 1.4 : 1.0; // ψre,V: na borda fissurada com estribos
        var n = x.P.Count;
        for (var k = 0; k < 4; k++)
        {
            var lado = k;
            var bordas = Enumerable.Range(0, n).Select(i => x.Bordas(i)[lado]).ToList();
            var cMin = bordas.Min();
            // A side with no edge (an infinite distance) has no breakout.
            if (!double.IsFinite(cMin)) continue;
            // Cosine between the shear and the outward normal. Example: Vx = 10 and Vy = 0 give
            // cos 1 (α = 0) for x+ and cos −1 for x−.
            var cos = (ed.Vx * ladoUnit[lado].Ux + ed.Vy * ladoUnit[lado].Uy) / vRes;
            var alfa = Math.Acos(Math.Clamp(cos, -1, 1));
            var vUsado = vRes;
            string memoAlfa = "";
            // Shear pointing away from this edge is replaced by its parallel component at α = 90°.
            // Shear exactly away has a zero component, and the edge is skipped.
            if (cos < -1e-9)
            {
                // O cortante se afasta desta borda: confere-se a componente paralela a ela, com
                // o ψα,V de 90°.
                vUsado = vRes * Math.Sin(alfa);
                if (vUsado <= 1e-9) continue;
                alfa = Math.PI / 2;
                memoAlfa = "O cortante se afasta desta borda: confere-se a componente paralela a ela, com o ψα,V de 90°.";
            }
            // The front row is every anchor within 1 mm of the nearest distance to this edge.
            var match = Enumerable.Range(0, n).Where(i => x.Bordas(i)[lado] <= cMin + 1).ToList();
            bool aoLongoDeY = lado < 2;
            double posOf(int i) => aoLongoDeY ? x.P[i].Y : x.P[i].X;
            double lMin = aoLongoDeY ? x.YMin : x.XMin;
            double lMax = aoLongoDeY ? x.YMax : x.XMax;
            double c1 = cMin;
            // c2 is the smallest distance from a front-row anchor to either perpendicular edge.
            var c2 = match.Min(i => Math.Min(posOf(i) - lMin, lMax - posOf(i)));
            var s2 = match.Max(posOf) - match.Min(posOf);
            var memo = new MemoriaDeCalculo();
            if (!string.IsNullOrEmpty(memoAlfa)) memo.Nota(memoAlfa);
            // Estreito e delgado (as bordas ao lado e a espessura menores que 1,5·c1): vale o c1'.
            var limitH = match.Min(i => posOf(i) - lMin);
            var limitS = match.Min(i => lMax - posOf(i));
            // The c1' reduction applies only when both side distances and the thickness are all
            // below 1.5·c1. It is adopted only if it comes out smaller than c1.
            if (limitH < 1.5 * c1 && limitS < 1.5 * c1 && x.H < 1.5 * c1)
            {
                // Example: side distances 90 and 120, H = 150, s2 = 60 and c1 = 200 give max(80;
                // 100; 20) = 100 mm.
                var c1p = Math.Max(Math.Max(Math.Max(limitH, limitS) / 1.5, x.H / 1.5), s2 / 3);
                if (c1p < c1)
                {
                    memo.Passo("c1'", "máx(c2,máx/1,5; h/1,5; s2,máx/3)",
                           $"máx({MemoriaDeCalculo.N(Math.Max(limitH, limitS), 0)}/1,5; {MemoriaDeCalculo.N(x.H, 0)}/1,5; {MemoriaDeCalculo.N(s2, 0)}/3)",
                           $"{MemoriaDeCalculo.N(c1p, 0)} mm")
                        .Nota("Elemento estreito e delgado: vale o c1' no lugar de c1.");
                    c1 = c1p;
                }
            }
            var v0 = En1992_4.V0Rkc(kEdge, x.Dnom, lf, x.Fck, c1) / 1000;
            var a0 = 4.5 * c1 * c1;
            // Breakout width runs 1.5·c1 past the row ends and is clipped to the element. The
            // depth is capped at 1.5·c1 by min(H; 1.5·c1).
            var lb = Math.Min(lMax, match.Max(posOf) + 1.5 * c1) - Math.Max(lMin, match.Min(posOf) - 1.5 * c1);
            var h = Math.Min(x.H, 1.5 * c1);
            var ac = Math.Max(0, lb) * h;
            var psiS = En1992_4.PsiSV(c2, c1);
            var psiH = En1992_4.PsiHV(c1, x.H);
            var psiAlfa = En1992_4.PsiAlfaV(alfa);
            // a excentricidade do cortante em relação à fila gira o cone
            var magUsada = Math.Max(1e-9, Math.Abs(ed.Vx * ladoUnit[lado].Ux + ed.Vy * ladoUnit[lado].Uy));
            double xCarga;
            if (aoLongoDeY)
            {
                // Load position along the row, from the moment divided by the shear component,
                // converted from m to mm.
                xCarga = -ed.Mz / (ed.Vx == 0 ? double.PositiveInfinity : ed.Vx) * 1000;
            }
            else
            {
                xCarga = ed.Mz / (ed.Vy == 0 ? double.PositiveInfinity : ed.Vy) * 1000;
            }
            // When the position cannot be found, the eccentricity becomes zero, so ψec,V = 1.
            if (!double.IsFinite(xCarga) || Math.Abs(magUsada) < 1e-6) xCarga = match.Average(posOf);
            var eX = Math.Abs(xCarga - match.Average(posOf));
            var psiEc = En1992_4.PsiEcV(eX, c1);
            // Base resistance times the area ratio and the edge, thickness, angle, eccentricity
            // and edge-reinforcement factors, divided by γMc = 1.5.
            var vRk = v0 * ac / a0 * psiS * psiH * psiAlfa * psiEc * kCr;
            var vRd = vRk / gamaMcV;
            memo.Passo("lf", "mín(hef; 12·dnom)", $"mín({MemoriaDeCalculo.N(x.Hef, 0)}; 12·{MemoriaDeCalculo.N(x.Dnom, 1)})",
                       MemoriaDeCalculo.N(lf, 1) + " mm")
                .Passo("α / β", "0,1·(lf/c1)^0,5 / 0,1·(dnom/c1)^0,2", "",
                       MemoriaDeCalculo.N(En1992_4.Alfa(lf, c1), 3) + " / " + MemoriaDeCalculo.N(En1992_4.Beta(x.Dnom, c1), 3))
                .Passo("V⁰Rk,c", "k9·dnom^α·lf^β·√fck·c1^1,5",
                       $"{MemoriaDeCalculo.N(kEdge, 1)}·{MemoriaDeCalculo.N(x.Dnom, 1)}^α·{MemoriaDeCalculo.N(lf, 1)}^β·√{MemoriaDeCalculo.N(x.Fck, 0)}·{MemoriaDeCalculo.N(c1, 0)}^1,5",
                       $"{MemoriaDeCalculo.N(v0, 2)} kN")
                .Passo("A⁰c,V", "4,5·c1²", $"4,5·{MemoriaDeCalculo.N(c1, 0)}²", $"{MemoriaDeCalculo.N(a0, 0)} mm²")
                .Passo("Ac,V", "largura × mín(h; 1,5·c1)", $"{MemoriaDeCalculo.N(lb, 0)} × {MemoriaDeCalculo.N(h, 0)}",
                       $"{MemoriaDeCalculo.N(ac, 0)} mm²")
                .Passo("ψs,V", "0,7 + 0,3·c2/(1,5·c1) ≤ 1", $"c2 = {Mm(c2)}", MemoriaDeCalculo.N(psiS, 3))
                .Passo("ψh,V", "(1,5·c1/h)^0,5 ≥ 1", $"(1,5·{MemoriaDeCalculo.N(c1, 0)}/{MemoriaDeCalculo.N(x.H, 0)})^0,5",
                       MemoriaDeCalculo.N(psiH, 3))
                .Passo("ψα,V", "√(1/(cos²α + (0,5·sen α)²)) ≥ 1", $"α = {MemoriaDeCalculo.N(alfa * 180 / Math.PI, 1)}°",
                       MemoriaDeCalculo.N(psiAlfa, 3))
                .Passo("ψec,V", "1/(1 + 2·eV/(3·c1))", $"eV = {MemoriaDeCalculo.N(eX, 1)} mm", MemoriaDeCalculo.N(psiEc, 3))
                .Passo("ψre,V", kCr > 1 ? "barra de borda com estribos" : "sem armadura de borda", "",
                       MemoriaDeCalculo.N(kCr, 2))
                .Passo("VRk,c", "V⁰Rk,c·Ac,V/A⁰c,V·ψs,V·ψh,V·ψα,V·ψec,V·ψre,V", "", $"{MemoriaDeCalculo.N(vRk, 2)} kN")
                .Passo("VRd,c", "VRk,c/γMc", $"{MemoriaDeCalculo.N(vRk, 2)}/1,50", $"{MemoriaDeCalculo.N(vRd, 2)} kN")
                .Passo("VEd", "o cortante inteiro pela fila da frente", Contexto.Ids(match), $"{MemoriaDeCalculo.N(vUsado, 2)} kN");
            // Each edge adds a concrete shear check, so the largest one becomes βV for the
            // concrete interaction.
            Acrescentar(x, FamiliaDoModo.Concreto, EsforcoDoModo.Cortante, Contexto.Ids(match),
                new Verificacao("Quebra da borda " + nomes[lado], "EN 1992-4:2018, 7.2.2.5", vUsado, vRd, "kN",
                    $"c1 = {MemoriaDeCalculo.N(c1, 0)} mm")
                { Memoria = () => memo.Passos }, -1);

            // A zona desta ruptura de borda, entre a fila e a borda.
            if (aoLongoDeY)
            {
                // The drawn zone spans from the element edge to the first front-row anchor's
                // coordinate, across the row's width extended by 1.5·c1.
                var y1 = Math.Max(lMin, match.Min(posOf) - 1.5 * c1);
                var y2 = Math.Min(lMax, match.Max(posOf) + 1.5 * c1);
                var xc = lado == 0 ? x.XMin : x.XMax;
                var xPlaca = x.P[match[0]].X;
                var xa = Math.Min(xc, xPlaca);
                var xb = Math.Max(xc, xPlaca);
                x.Res.Areas.Add(new AreaProjetada(xa / 1000, y1 / 1000, xb / 1000, y2 / 1000, "borda " + nomes[lado]));
            }
            else
            {
                var x1 = Math.Max(lMin, match.Min(posOf) - 1.5 * c1);
                var x2 = Math.Min(lMax, match.Max(posOf) + 1.5 * c1);
                var yc = lado == 2 ? x.YMin : x.YMax;
                var yPlaca = x.P[match[0]].Y;
                var ya = Math.Min(yc, yPlaca);
                var yb = Math.Max(yc, yPlaca);
                x.Res.Areas.Add(new AreaProjetada(x1 / 1000, ya / 1000, x2 / 1000, yb / 1000, "borda " + nomes[lado]));
            }
        }
    }

    // ========================== interações ==========================

    /// <summary>
    /// As interações do chumbador (aço) e do concreto (EN 1992-4, 7.2.3): βN² + βV² no aço, no
    /// chumbador de maior soma, e βN^1,5 + βV^1,5 com os maiores aproveitamentos do concreto.
    /// </summary>
    static void Interacoes(Contexto x)
    {
        if (x.Ch.TemAco)
        {
            // Picks the anchor with the largest βN² + βV², so one anchor's own pair is combined.
            // Example: (0.6; 0.5) gives 0.61.
            var k = Enumerable.Range(0, x.P.Count).MaxBy(i => x.BetaNAco[i] * x.BetaNAco[i] + x.BetaVAco[i] * x.BetaVAco[i]);
            var a = x.BetaNAco[k];
            var v = x.BetaVAco[k];
            // Only anchors carrying both tension and shear get the check. With either ratio zero,
            // it is skipped.
            if (a > 1e-9 && v > 1e-9)
            {
                var soma = a * a + v * v;
                x.Modo(FamiliaDoModo.Aco, EsforcoDoModo.Interacao, (k + 1).ToString(),
                    new Verificacao("Interação no aço", "EN 1992-4:2018, 7.2.3", soma, 1, "",
                        $"βN² + βV² = {MemoriaDeCalculo.N(a, 3)}² + {MemoriaDeCalculo.N(v, 3)}²")
                    { Memoria = Memo(m => m.Passo("βN² + βV²", "≤ 1",
                        $"{MemoriaDeCalculo.N(a, 3)}² + {MemoriaDeCalculo.N(v, 3)}²", MemoriaDeCalculo.N(soma, 3))) });
            }
        }
        // These are maxima over all concrete modes and groups, so βN and βV may come from
        // different anchors.
        var an = x.BetaNConcreto;
        var av = x.BetaVConcreto;
        if (an > 1e-9 && av > 1e-9)
        {
            // Example: 0.6^1.5 + 0.5^1.5 = 0.465 + 0.354 = 0.818, recorded as demand against a
            // limit of 1.
            var soma = Math.Pow(an, 1.5) + Math.Pow(av, 1.5);
            x.Modo(FamiliaDoModo.Concreto, EsforcoDoModo.Interacao, "",
                new Verificacao("Interação no concreto", "EN 1992-4:2018, 7.2.3", soma, 1, "",
                    $"βN^1,5 + βV^1,5 = {MemoriaDeCalculo.N(an, 3)}^1,5 + {MemoriaDeCalculo.N(av, 3)}^1,5")
                { Memoria = Memo(m => m
                    .Nota("βN e βV são os maiores aproveitamentos dos modos do concreto na tração e no cortante.")
                    .Passo("βN^1,5 + βV^1,5", "≤ 1", $"{MemoriaDeCalculo.N(an, 3)}^1,5 + {MemoriaDeCalculo.N(av, 3)}^1,5",
                        MemoriaDeCalculo.N(soma, 3))) });
        }
    }

    // ========================== tabela do fabricante ==========================

    /// <summary>
    /// A conferência pela tabela do fabricante: as cargas da ficha reduzidas pelos fatores de
    /// espaçamento e de borda de cada chumbador, e a interação Nk/Nadm + Vk/Vadm. As forças de
    /// cálculo são divididas por γF quando a ficha dá cargas de serviço; o pior chumbador é o de
    /// maior aproveitamento, e esse é o do relatório.
    /// </summary>
    static void Fabricante(Contexto x)
    {
        var p = x.Ch.Produto!;
        var t = p.Tabela!;
        // Table loads interpolated at fck. A null result means fck is outside the table, which is
        // recorded as a zero-capacity check.
        var cargas = t.Cargas(x.Fck);
        var fonte = "ficha " + p.Fabricante;
        if (cargas == null)
        {
            x.Modo(FamiliaDoModo.Fabricante, EsforcoDoModo.Outro, "",
                new Verificacao("Tabela do fabricante", fonte, 1, 0, "",
                    $"fck = {MemoriaDeCalculo.N(x.Fck, 0)} MPa fora da tabela do produto"));
            return;
        }

        var (tn, vkAdm, nota) = cargas.Value;
        var coef = t.CoeficienteDe(x.L.TipoDeCarga);
        // Ultimate loads are divided by the safety factor for the load type. Admissible or design
        // loads are used as they are.
        var div = t.CargasUltimas ? coef : 1.0;
        var nBase = tn / div;
        var vBase = vkAdm / div;

        if (t.AcimaDaTabela(x.Fck))
            x.Res.Resultado.Avisos.Add($"{p.Nome}: fck = {MemoriaDeCalculo.N(x.Fck, 0)} MPa passa do maior da tabela do fabricante; vale o valor dela, sem ganho.");

        // Forces are brought down to service level by the mean γF, which is never below 1.
        // Design-load tables use the design forces directly.
        var carga = t.CargasDeCalculo ? 1.0 : Math.Max(1.0, x.L.GamaFMedio);

        int n = x.P.Count;
        var pior = 0;
        double bN = 0, bV = 0, bA = 0, nAdmQ = 0, vAdmQ = 0, nkQ = 0, vkQ = 0;
        string fatoresTexto = "";
        for (var i = 0; i < n; i++)
        {
            double fn = 1, fv = 1;
            var quais = new List<string>();
            // Each neighbour multiplies in its own spacing factors, for tension and shear
            // separately. Only factors below 1 are listed in the memo text.
            for (var j = 0; j < n; j++)
            {
                if (j == i) continue;
                var dist = Math.Sqrt(Math.Pow(x.P[i].X - x.P[j].X, 2) +
                                     Math.Pow(x.P[i].Y - x.P[j].Y, 2)) / 1000;
                var fnv = TabelaDoFabricante.Fator(t.EspacamentoTracao, dist, t.ScrTracao);
                var fvv = TabelaDoFabricante.Fator(t.EspacamentoCorte, dist, t.ScrCorte);
                if (fnv < 1 || fvv < 1)
                    quais.Add($"vizinho {j + 1} a {MemoriaDeCalculo.N(dist * 1000, 0)} mm: " +
                              $"{MemoriaDeCalculo.N(fnv, 2)}/{MemoriaDeCalculo.N(fvv, 2)}");
                fn *= fnv; fv *= fvv;
            }
            // Geometria do grupo pela EN 1992-4, com o scr,N e o ccr,N da ficha.
            if (t.ReduzirPelaGeometria && t.ScrTracao > 0 && t.CcrTracao > 0)
            {
                // Optional geometric reduction by the EN 1992-4 area ratio, using the sheet's scr
                // and ccr in place of its spacing table.
                var scrQ = t.ScrTracao * 1000;
                var ccrQ = t.CcrTracao * 1000;
                // Re-groups all anchors, not just tensioned ones, and keeps the group that holds
                // anchor i.
                var grupoQ = En1992_4.Grupos(x.P, Enumerable.Range(0, n).ToList(), scrQ)
                    .First(g => g.Contains(i));
                var areaQ = En1992_4.AreaDaUniao(grupoQ.Select(k => x.P[k]).ToList(), scrQ,
                    x.XMin, x.XMax, x.YMin, x.YMax);
                // Clipped union area over n·scr², capped at 1, times ψs. Example: two anchors 100
                // mm apart, scr 300 and no edges give 120000/180000 = 0.667.
                var fatorQ = Math.Min(1.0, areaQ / (grupoQ.Count * scrQ * scrQ))
                             * En1992_4.PsiSN(x.Bordas(i).Min(), ccrQ);
                if (fatorQ < 0.999999999)
                    quais.Add($"geometria (EN 1992-4 com scr {MemoriaDeCalculo.N(scrQ, 0)} e ccr {MemoriaDeCalculo.N(ccrQ, 0)} da ficha): " +
                              $"{MemoriaDeCalculo.N(fatorQ, 2)}");
                fn *= fatorQ;
            }
            // Every finite edge distance adds its own edge factors, so a corner anchor is reduced
            // twice.
            foreach (var bd in x.Bordas(i))
                if (double.IsFinite(bd))
                {
                    var db = bd / 1000;
                    var fnb = TabelaDoFabricante.Fator(t.BordaTracao, db, t.CcrTracao);
                    var fvb = TabelaDoFabricante.Fator(t.BordaCorte, db, t.CcrCorte);
                    if (fnb < 1 || fvb < 1)
                        quais.Add($"borda a {MemoriaDeCalculo.N(bd, 0)} mm: " +
                                  $"{MemoriaDeCalculo.N(fnb, 2)}/{MemoriaDeCalculo.N(fvb, 2)}");
                    fn *= fnb; fv *= fvb;
                }
            var nAdm = nBase * fn;
            var vAdm = vBase * fv;
            var nk = x.F[i].N / carga;
            var vk = x.F[i].V / carga;
            // Zero allowable load with real demand gives an infinite ratio. Zero demand gives 0.
            var ratioN = nAdm > 1e-12 ? nk / nAdm : (nk > 1e-9 ? double.PositiveInfinity : 0.0);
            var ratioV = vAdm > 1e-12 ? vk / vAdm : (vk > 1e-9 ? double.PositiveInfinity : 0.0);
            // Linear interaction divided by the table's limit, so 1 means the limit is reached.
            var betaA = (ratioN + ratioV) / t.LimiteDaInteracao;
            // The worst anchor is the one whose largest ratio beats every ratio seen so far. Its
            // values and factor list are kept for the three checks and memos below.
            if (Math.Max(Math.Max(ratioN, ratioV), betaA) > Math.Max(Math.Max(bN, bV), bA))
            {
                pior = i; nAdmQ = nAdm; vAdmQ = vAdm; nkQ = nk; vkQ = vk;
                fatoresTexto = quais.Count == 0 ? "sem redução por vizinho ou borda" : string.Join("; ", quais);
            }
            bN = Math.Max(bN, ratioN); bV = Math.Max(bV, ratioV); bA = Math.Max(bA, betaA);
        }

        // Describes the safety factor for the memo. Separate tension and shear factors take
        // priority, then a per-load-type factor, then the single factor.
        var cs = t.CoeficienteDeSegurancaCorte > 0
            ? $"CS {MemoriaDeCalculo.N(t.CoeficienteDeSeguranca, 2)} na tração e {MemoriaDeCalculo.N(t.CoeficienteDeSegurancaCorte, 2)} no corte"
            : t.CoeficientePorTipoDeCarga != null
                ? $"CS {MemoriaDeCalculo.N(coef, 0)} (carga {NomeDoTipoDeCarga(x.L.TipoDeCarga)})"
                : "CS " + MemoriaDeCalculo.N(t.CoeficienteDeSeguranca, 1);
        var cargasTxt = t.CargasUltimas
            ? $"última {MemoriaDeCalculo.N(tn, 2)} kN / {MemoriaDeCalculo.N(vkAdm, 2)} kN ÷ {cs}"
            : t.CargasDeCalculo
                ? $"de cálculo {MemoriaDeCalculo.N(tn, 2)} kN / {MemoriaDeCalculo.N(vkAdm, 2)} kN ({cs} já aplicado)"
                : $"admissível {MemoriaDeCalculo.N(tn, 2)} kN / {MemoriaDeCalculo.N(vkAdm, 2)} kN ({cs} já aplicado)";
        // A local function so that each of the three checks gets a fresh memo, with its own final
        // step appended.
        MemoriaDeCalculo MemoDaTabela() => new MemoriaDeCalculo()
            .Nota(t.CargasDeCalculo
                ? $"Conferência pela tabela de {p.Fabricante} ({t.Fonte}): as cargas da ficha são de cálculo e se comparam com as forças de cálculo."
                : $"Conferência em serviço pela tabela de {p.Fabricante} ({t.Fonte}); forças de serviço = de cálculo ÷ γF = {MemoriaDeCalculo.N(carga, 2)}.")
            .Passo("Carga da tabela", "fck = " + MemoriaDeCalculo.N(x.Fck, 0) + " MPa" + (nota.Length > 0 ? $" ({nota})" : ""),
                cargasTxt, $"{MemoriaDeCalculo.N(nBase, 2)} kN / {MemoriaDeCalculo.N(vBase, 2)} kN")
            .Passo("Fatores", "um por vizinho e um por borda (tração / corte)", fatoresTexto,
                $"{MemoriaDeCalculo.N(nAdmQ, 2)} kN / {MemoriaDeCalculo.N(vAdmQ, 2)} kN");
        x.Modo(FamiliaDoModo.Fabricante, EsforcoDoModo.Tracao, (pior + 1).ToString(),
            new Verificacao(t.CargasDeCalculo ? "Tração de cálculo (fabricante)" : "Tração admissível (fabricante)", fonte,
                nkQ, nAdmQ, "kN", t.CargasDeCalculo ? "forças de cálculo" : "em serviço")
            { Memoria = () => MemoDaTabela().Passo("Nk", t.CargasDeCalculo ? "NEd" : "NEd/γF", "", $"{MemoriaDeCalculo.N(nkQ, 2)} kN").Passos });
        x.Modo(FamiliaDoModo.Fabricante, EsforcoDoModo.Cortante, (pior + 1).ToString(),
            new Verificacao(t.CargasDeCalculo ? "Corte de cálculo (fabricante)" : "Corte admissível (fabricante)", fonte,
                vkQ, vAdmQ, "kN", t.CargasDeCalculo ? "forças de cálculo" : "em serviço")
            { Memoria = () => MemoDaTabela().Passo("Vk", t.CargasDeCalculo ? "VEd" : "VEd/γF", "", $"{MemoriaDeCalculo.N(vkQ, 2)} kN").Passos });
        // The interaction is recorded only when the worst anchor has both tension and shear. A
        // zero allowable load drops its term.
        if (nkQ > 1e-9 && vkQ > 1e-9)
        {
            var soma = (nAdmQ > 0 ? nkQ / nAdmQ : 0) + (vAdmQ > 0 ? vkQ / vAdmQ : 0);
            x.Modo(FamiliaDoModo.Fabricante, EsforcoDoModo.Interacao, (pior + 1).ToString(),
                new Verificacao("Interação (fabricante)", fonte, soma, t.LimiteDaInteracao, "",
                    t.InteracaoDaFicha ? "limite da ficha" : "limite 1,0 adotado (a ficha não dá)")
                { Memoria = () => MemoDaTabela()
                    .Passo("Nk/Nadm + Vk/Vadm", "≤ " + MemoriaDeCalculo.N(t.LimiteDaInteracao, 1),
                    $"{MemoriaDeCalculo.N(nkQ, 2)}/{MemoriaDeCalculo.N(nAdmQ, 2)} + {MemoriaDeCalculo.N(vkQ, 2)}/{MemoriaDeCalculo.N(vAdmQ, 2)}",
                    MemoriaDeCalculo.N(soma, 3)).Passos });
        }
    }

    // ========================== geometria e chapa ==========================

    /// <summary>
    /// Geometria: com a ficha do produto, a espessura do concreto, o espaçamento, a distância à
    /// borda mínimos e a espessura fixável; sem ficha, a espessura mínima do concreto e o aviso do
    /// fendilhamento (EN 1992-4, 7.2.1.7), que não é calculado.
    /// </summary>
    static void Geometria(Contexto x)
    {
        // Smallest centre-to-centre spacing in mm. With one anchor it stays +∞, which is why the
        // spacing checks need n > 1.
        var n = x.P.Count;
        var menorClaro = double.PositiveInfinity;
        for (var i = 0; i < n; i++)
            for (var j = i + 1; j < n; j++)
                menorClaro = Math.Min(menorClaro,
                    Math.Sqrt(Math.Pow(x.P[i].X - x.P[j].X, 2) + Math.Pow(x.P[i].Y - x.P[j].Y, 2)));
        var cMin = x.MenorBorda(Enumerable.Range(0, n)); // menor borda de todos, em mm
        var p = x.Ch.Produto;
        if (p != null)
        {
            var hmin = p.EspessuraMinimaDoConcreto * 1000;
            var fonte = "ficha " + p.Fabricante;
            // Minimum values are passed as demand and the actual value as capacity. A ratio above
            // 1 therefore means the actual value falls short of the required minimum.
            if (hmin > 0) x.Modo(FamiliaDoModo.Geometria, EsforcoDoModo.Outro, "", new Verificacao("Espessura do concreto", fonte, hmin, x.H, "mm", $"h = {MemoriaDeCalculo.N(x.H, 0)} ≥ hmín = {MemoriaDeCalculo.N(hmin, 0)} mm"));
            if (n > 1 && p.EspacamentoMinimo > 0) x.Modo(FamiliaDoModo.Geometria, EsforcoDoModo.Outro, "", new Verificacao("Espaçamento mínimo", fonte, p.EspacamentoMinimo * 1000, menorClaro, "mm", $"s = {MemoriaDeCalculo.N(menorClaro, 0)} mm"));
            if (double.IsFinite(cMin) && p.BordaMinima > 0) x.Modo(FamiliaDoModo.Geometria, EsforcoDoModo.Outro, "", new Verificacao("Distância mínima à borda", fonte, p.BordaMinima * 1000, cMin, "mm", $"c = {MemoriaDeCalculo.N(cMin, 0)} mm"));
            if (p.EspessuraMaximaFixavel > 0)
            {
                // O comprimento escolhido tem um trecho livre máximo: chapa mais grossa que ele
                // não fixa.
                var tChapa = x.Chapa.Espessura * 1000;
                x.Modo(FamiliaDoModo.Geometria, EsforcoDoModo.Outro, "", new Verificacao(
                    "Espessura fixável do produto", fonte, tChapa, p.EspessuraMaximaFixavel * 1000, "mm",
                    $"chapa {MemoriaDeCalculo.N(tChapa, 1)} mm ≤ {MemoriaDeCalculo.N(p.EspessuraMaximaFixavel * 1000, 0)} mm do comprimento escolhido"));
            }
        }
        else
        {
            // Without a product, the required thickness is embedment plus head thickness plus end
            // cover. Example: 200 + 10 + 50 = 260 mm.
            var hmin = x.Hef + x.Ch.EspessuraDaCabeca * 1000 + x.L.CobrimentoDaPonta * 1000;
            x.Modo(FamiliaDoModo.Geometria, EsforcoDoModo.Outro, "", new Verificacao("Espessura do concreto", "EN 1992-4:2018 (espessura mínima) — hipótese do programa",
                hmin, x.H, "mm", $"hef + cabeça + cobrimento de {MemoriaDeCalculo.N(x.L.CobrimentoDaPonta * 1000, 0)} mm = {MemoriaDeCalculo.N(hmin, 0)} mm"));
            // The splitting warning appears only without a product, with a bolt closer than
            // 1,5·hef to an edge and no edge bar with stirrups (the same test as ψre,V above).
            if (double.IsFinite(cMin) && cMin < 1.5 * x.Hef && x.Co.ArmaduraDaBorda != ArmaduraDaBorda.BarraComEstribos)
                x.Res.Resultado.Avisos.Add(
                    $"Chumbador a {MemoriaDeCalculo.N(cMin, 0)} mm da borda, menos que 1,5·hef = {MemoriaDeCalculo.N(1.5 * x.Hef, 0)} mm: o " +
                    "fendilhamento (EN 1992-4, 7.2.1.7) não é calculado — ponha armadura de borda que segure o fendilhamento, ou afaste o chumbador.");
        }
    }

    /// <summary>
    /// Conferências da chapa: furos e espaçamentos (NBR 8800), ou, com inserto, o espaçamento dos
    /// pinos ou barras, a chapa para o pino, a solda da barra e a aba da cantoneira; o contato no
    /// concreto; e a espessura e a rigidez da chapa na linha dos chumbadores tracionados.
    /// </summary>
    static void Chapa(Contexto x)
    {
        var chapa = x.Chapa;
        var aco = chapa.Aco;
        var n = x.P.Count;
        var dCh = x.Ch.Diametro;
        var ins = x.L.Inserto;          // o perfil embutido, na ponta do chumbador
        // Unlike Geometria, this spacing is in metres, because it reads Posicoes directly. Each
        // use multiplies it by 1000.
        var menorClaro = double.PositiveInfinity;
        for (var i = 0; i < n; i++)
            for (var j = i + 1; j < n; j++)
                menorClaro = Math.Min(menorClaro,
                    Math.Sqrt(Math.Pow(x.L.Posicoes[i].X - x.L.Posicoes[j].X, 2) +
                              Math.Pow(x.L.Posicoes[i].Y - x.L.Posicoes[j].Y, 2)));
        if (ins == null)
        {
            // O mínimo até a borda e o espaçamento dos furos pela Tabela 14, pelo diâmetro.
            var cFurBorda = ElementosDeLigacao.DistanciaMinimaABorda(dCh, bordaLaminada: false);
            // Positions are measured from the plate centre, so the distance to each plate edge is
            // half the width or height plus or minus the coordinate. The smallest over all anchors
            // is kept.
            var cBarBorda = Enumerable.Range(0, n).Min(i => Math.Min(
                Math.Min(x.L.Posicoes[i].X + chapa.Largura / 2, chapa.Largura / 2 - x.L.Posicoes[i].X),
                Math.Min(x.L.Posicoes[i].Y + chapa.Altura / 2, chapa.Altura / 2 - x.L.Posicoes[i].Y)));
            x.Modo(FamiliaDoModo.Chapa, EsforcoDoModo.Outro, "", new Verificacao(
                "Furo até a borda da chapa", "NBR 8800:2008, 6.3.12", cFurBorda * 1000, cBarBorda * 1000, "mm",
                $"mínimo da Tabela 14 para d = {MemoriaDeCalculo.N(dCh * 1000, 1)} mm"));
            // Hole spacing must be at least 3·d, both in mm.
            if (n > 1)
                x.Modo(FamiliaDoModo.Chapa, EsforcoDoModo.Outro, "", new Verificacao("Espaçamento dos furos",
                    "NBR 8800:2008, 6.3.9", 3 * dCh * 1000, menorClaro * 1000, "mm", "mínimo de 3·d"));
        }
        else
        {
            // Embedded inserts use 4·d between pins or bars, with that clause cited as a
            // reference.
            if (n > 1)
                x.Modo(FamiliaDoModo.Geometria, EsforcoDoModo.Outro, "", new Verificacao(
                    x.Ch.PinoSoldado ? "Espaçamento dos pinos" : "Espaçamento das barras",
                    "ACI 318-19, 17.9.2 (referência)", 4 * dCh * 1000, menorClaro * 1000, "mm",
                    "mínimo de 4·d para o chumbador moldado sem torque"));
            // Stud welding needs a plate at least d/2.5 thick. Example: d 19 mm needs 7.6 mm.
            if (x.Ch.PinoSoldado)
                x.Modo(FamiliaDoModo.Chapa, EsforcoDoModo.Outro, "", new Verificacao("Chapa para soldar o pino",
                    "AISC 360-16, I8.1 (referência)", dCh / 2.5 * 1000, chapa.Espessura * 1000, "mm",
                    "d ≤ 2,5·t: a chapa fina demais fura na solda por arco")
                { Memoria = Memo(m => m.Nota("O pino é soldado por arco (ISO 13918 e ISO 14555, ou AWS D1.1): a solda " +
                    "feita no procedimento qualificado desenvolve a resistência do pino, e não é calculada à parte — confere-se " +
                    "na obra pelo ensaio de dobramento da norma.")
                    .Passo("t mín.", "d/2,5", MemoriaDeCalculo.N(dCh * 1000, 1) + "/2,5", MemoriaDeCalculo.N(dCh / 2.5 * 1000, 1) + " mm")) });
            if (x.Ch.BarraSoldada) SoldaDaBarra(x);
            if (ins.Cantoneira) AbaExposta(x, ins);
        }

        var dist = x.Res.Distribuicao;
        var peg = x.Res.Pegada;
        var fjd = PegadaDaPeca.ResistenciaDeContato(x.Co.Fck);
        var cAd = x.Res.LarguraAdicional;
        // Bearing is checked only when the distribution finds compression. The stress is compared
        // in kN/m² with fjd.
        if (dist.Compressao > 1e-9)
        {
            var areaTxt = peg != null && cAd > 0
                ? $"na área efetiva, a até c = {MemoriaDeCalculo.N(cAd * 1000, 0)} mm de {peg.Descricao}"
                : "sob a chapa inteira";
            x.Modo(FamiliaDoModo.Chapa, EsforcoDoModo.Outro, "", new Verificacao(
                "Contato no concreto", "NBR 8800:2008, 6.6.1", dist.TensaoMedia, fjd, "kN/m²",
                $"C = {MemoriaDeCalculo.N(dist.Compressao, 2)} kN em {MemoriaDeCalculo.N(dist.AreaComprimida * 1e4, 0)} cm² ({areaTxt}); " +
                $"σ = {MemoriaDeCalculo.N(dist.TensaoMedia / 1000, 2)} MPa")
            {
                Memoria = Memo(m =>
                {
                    m.Passo("fjd", "fck/(γc·γn)", $"{MemoriaDeCalculo.N(x.Fck, 0)}/(1,4·1,4)",
                        MemoriaDeCalculo.N(fjd / 1000, 2) + " MPa");
                    if (peg != null && cAd > 0)
                        m.Nota("O modelo completo da chapa (EN 1993-1-8, 6.2.5): só uma faixa de largura c " +
                               "em volta das paredes da peça leva compressão ao concreto — além dela a chapa " +
                               "dobraria. As forças nos chumbadores saíram com o concreto só nessa área.")
                         .Passo("c", "t·√(fy/(3·fjd·γa1))",
                                $"{MemoriaDeCalculo.N(chapa.Espessura * 1000, 1)}·√({MemoriaDeCalculo.N(aco.Fy / 1000, 0)}/(3·{MemoriaDeCalculo.N(fjd / 1000, 2)}·1,10))",
                                $"{MemoriaDeCalculo.N(cAd * 1000, 1)} mm")
                         .Passo("Aef", "a área a até c das paredes, dentro da chapa", "",
                                $"{MemoriaDeCalculo.N(x.Res.AreaEfetiva * 1e4, 0)} cm²");
                    m.Passo("σ", "C/A comprimida", $"{MemoriaDeCalculo.N(dist.Compressao, 2)}/{MemoriaDeCalculo.N(dist.AreaComprimida * 1e4, 0)} cm²",
                        MemoriaDeCalculo.N(dist.TensaoMedia / 1000, 2) + " MPa");
                }),
            });
        }
        // All remaining plate checks need the footprint, to measure each anchor's distance to the
        // nearest member wall.
        if (peg == null) return;

        // Espessura da chapa na linha dos chumbadores tracionados.
        var fy = aco.Fy / 1.10;
        // Plastic and elastic thickness of the governing anchor, in metres.
        double tTrac = 0, tEl = 0;
        var quemT = "";
        for (var i = 0; i < n; i++)
        {
            var tr = x.F[i].N;
            if (tr <= 1e-9) continue;
            // m is the distance to the nearest footprint wall. An anchor on the wall needs no
            // bending and is skipped.
            var m = peg.Distancia(x.L.Posicoes[i].X, x.L.Posicoes[i].Y);
            if (m <= 1e-9) continue;
            // Working width starts at 2·m and is cut to the spacing to each other anchor, never
            // below 1e-6 m.
            var bef = 2 * m;
            for (var j = 0; j < n; j++)
                if (j != i)
                {
                    var sj = Math.Sqrt(Math.Pow(x.L.Posicoes[i].X - x.L.Posicoes[j].X, 2) + Math.Pow(x.L.Posicoes[i].Y - x.L.Posicoes[j].Y, 2));
                    bef = Math.Min(bef, Math.Max(sj, 1e-6)); // largura que trabalha: dispersão a 45°, no máximo o vizinho
                }
            // Example: T 20 kN, m 0.05 m, bef 0.1 m and fyd 227273 kN/m² give √(4/22727) ≈ 13.3 mm
            // plastic and √(6/22727) ≈ 16.3 mm elastic.
            var tP = Math.Sqrt(4 * tr * m / (bef * fy));
            var tE = Math.Sqrt(6 * tr * m / (bef * fy));
            // The governing anchor is the one with the largest plastic thickness. Its elastic
            // thickness is stored alongside.
            if (tP > tTrac)
            {
                tTrac = tP; tEl = tE;
                quemT = $"chumbador {i + 1}: T = {MemoriaDeCalculo.N(tr, 2)} kN, m = {MemoriaDeCalculo.N(m * 1000, 0)} mm, bef = {MemoriaDeCalculo.N(bef * 1000, 0)} mm";
            }
        }
        // Stores the elastic thickness as the plate thickness needed.
        x.Res.EspessuraNecessariaDaChapa = tEl;
        // Na compressão a chapa trabalha inteira quando a largura c alcança o maior balanço.
        var balanco = peg.MaiorBalanco(chapa);
        // The plate counts as fully bearing when there is no strip, when the strip reaches the
        // largest overhang, or when the plate sits on nuts without grout.
        var inteira = cAd <= 0 || cAd >= balanco - 1e-9 || chapa.SobrePorcasSemGraute;
        // Thickness and rigidity are checked only when some anchor is in tension at a distance
        // from a wall.
        if (tTrac > 0)
        {
            x.Modo(FamiliaDoModo.Chapa, EsforcoDoModo.Outro, "", new Verificacao(
                "Espessura da chapa", "NBR 8800:2008, 5.4.2", tTrac * 1000, chapa.Espessura * 1000, "mm",
                "na linha dos chumbadores tracionados — " + quemT)
            {
                Memoria = Memo(m => m
                    .Nota("A chapa dobra entre o chumbador tracionado e a parede mais próxima de " + peg.Descricao + ", como um T-stub sem " +
                          "alavanca (o chumbador longo não deixa a alavanca se formar), com a largura que trabalha bef = 2·m, " +
                          "no máximo o espaçamento ao vizinho — a dispersão a 45°, mais curta que as linhas de plastificação da EN 1993-1-8 (o " +
                          "lado seguro).")
                    .Passo("t (plástico)", "√(4·T·m/(bef·fyd))", quemT, MemoriaDeCalculo.N(tTrac * 1000, 1) + " mm")),
            });
            // Rigidez da chapa (EN 1992-4, 6.2.1): a distribuição como chapa rígida pede que a
            // chapa não escoe na linha tracionada.
            x.Modo(FamiliaDoModo.Chapa, EsforcoDoModo.Outro, "", new Verificacao(
                "Rigidez da chapa", "EN 1992-4:2018, 6.2.1", tEl * 1000, chapa.Espessura * 1000, "mm",
                "a chapa não escoa na linha dos chumbadores: a distribuição como chapa rígida vale")
            {
                Memoria = Memo(m => m
                    .Nota("A EN 1992-4 distribui as forças com a chapa rígida. Na linha tracionada isso " +
                          "pede a chapa elástica (o momento no módulo elástico, t²/6, e não no plástico, t²/4): " +
                          "se ela escoasse, a força se redistribuiria e o chumbador mais carregado levaria mais " +
                          "do que a conta diz.")
                    .Passo("t (elástico)", "√(6·T·m/(bef·fyd))", quemT, MemoriaDeCalculo.N(tEl * 1000, 1) + " mm")
                    .Nota(inteira
                        ? $"Na compressão a chapa trabalha inteira (c = {MemoriaDeCalculo.N(cAd * 1000, 0)} mm alcança o maior balanço, {MemoriaDeCalculo.N(balanco * 1000, 0)} mm)."
                        : $"Na compressão a chapa não alcança a borda (c = {MemoriaDeCalculo.N(cAd * 1000, 0)} mm < balanço de {MemoriaDeCalculo.N(balanco * 1000, 0)} mm): o " +
                          "concreto só trabalha na área efetiva, e as forças nos chumbadores já saíram desse modelo.")),
            });
        }
    }

    /// <summary>
    /// A solda da barra na chapa: um filete em toda a volta da barra, com a menor perna que passa
    /// a força √(N² + V²) do chumbador mais carregado (NBR 8800:2008, 6.2.5).
    /// </summary>
    static void SoldaDaBarra(Contexto x)
    {
        // The governing anchor is the one with the largest resultant √(N² + V²).
        var n = x.P.Count;
        var pior = Enumerable.Range(0, n).MaxBy(i => Math.Sqrt(x.F[i].N * x.F[i].N + x.F[i].V * x.F[i].V));
        var F = Math.Sqrt(x.F[pior].N * x.F[pior].N + x.F[pior].V * x.F[pior].V);
        var d = x.Ch.Diametro;
        var perim = Math.PI * d;
        var eletrodo = Eletrodo.E70;
        // The smallest permitted leg depends on the thinner of the plate and the bar.
        var pernaMin = ElementosDeLigacao.PernaMinima(Math.Min(x.Chapa.Espessura, d));
        // The largest leg is d/2, rounded down to the millimetre but never below the minimum.
        // Example: d 25 mm gives 12 mm.
        var pernaMax = Math.Max(pernaMin, Math.Floor(0.5 * d * 1000) / 1000); // d/2, no milímetro de baixo
        var perna = pernaMin;
        // Grows the leg 1 mm at a time until the weld around the bar carries F. If nothing up to
        // d/2 carries F, it stops at d/2 and the check compares F with that capacity.
        while (perna < pernaMax - 1e-9 &&
               perim * Nbr8800Connections.FiletePorMetro(perna, eletrodo, x.Chapa.Aco).Item1 < F)
            perna += 0.001;
        // Recomputes the resistance per metre and its detail text for the chosen leg.
        var (porMetro, det) = Nbr8800Connections.FiletePorMetro(perna, eletrodo, x.Chapa.Aco);
        x.Res.PernaDaSoldaDaBarra = perna;
        var rd = perim * porMetro;
        x.Modo(FamiliaDoModo.Aco, EsforcoDoModo.Outro, (pior + 1).ToString(),
            new Verificacao("Solda da barra na chapa", "NBR 8800:2008, 6.2.5",
                F, rd, "kN",
                $"filete de {MemoriaDeCalculo.N(perna * 1000, 0)} mm em volta da barra (π·d = {MemoriaDeCalculo.N(perim * 1000, 0)} mm); {det}")
            {
                Memoria = Memo(m => m.Nota("A barra CA-50 soldada atrás da chapa por um filete em toda a volta. Use barra CA-50 " +
                    "soldável (NBR 7480) ou solda com procedimento qualificado: o CA-50 comum perde resistência no calor da solda.")
                    .Passo("F", "√(N² + V²) da barra mais carregada", "barra " + (pior + 1), MemoriaDeCalculo.N(F, 2) + " kN")
                    .Passo("perna", "a menor que passa, de " + MemoriaDeCalculo.N(pernaMin * 1000, 0) + " mm (mínima) a " + MemoriaDeCalculo.N(pernaMax * 1000, 0) + " mm (d/2)", "", MemoriaDeCalculo.N(perna * 1000, 0) + " mm")
                    .Passo("FRd", "π·d·(resistência do filete por metro)", MemoriaDeCalculo.N(perim * 1000, 0) + " mm · " + MemoriaDeCalculo.N(porMetro, 0) + " kN/m", MemoriaDeCalculo.N(rd, 2) + " kN")),
            });
    }

    /// <summary>
    /// A aba exposta da cantoneira embutida: a carga a e da superfície gira a cantoneira, e o canto
    /// passa o momento Vy·e de uma aba para a outra. Confere-se que a carga cai dentro da aba, a
    /// flexão da cantoneira no canto (NBR 8800:2008, 5.4.2) e o cisalhamento da aba (5.4.3).
    /// </summary>
    static void AbaExposta(Contexto x, InsertoEmbutido ins)
    {
        var chapa = x.Chapa;
        var t = chapa.Espessura;                 // m
        var L = chapa.Largura;                  // m — o vão da aba embutida
        // The effective load eccentricity is in metres, so Vy·e gives kN·m.
        var e = ins.ExcentricidadeEfetiva;      // m
        var fy = chapa.Aco.Fy / 1.10;

        // A carga tem que cair dentro da aba.
        if (e > ins.AbaExposta + 1e-9)
            x.Modo(FamiliaDoModo.Geometria, EsforcoDoModo.Outro, "", new Verificacao(
                "Carga dentro da aba", "geometria", e * 1000, ins.AbaExposta * 1000, "mm",
                $"a carga a {MemoriaDeCalculo.N(e * 1000, 0)} mm da superfície cai fora da aba de {MemoriaDeCalculo.N(ins.AbaExposta * 1000, 0)} mm"));

        // Uses the connection's own Vy, not the plate forces. The sign is dropped.
        var vy = Math.Abs(x.L.Esforcos.Vy);        // cortante de cálculo
        var msd = vy * e;                          // o momento da carga, em kN·m
        // Plastic moment of the leg over width L. Example: L 0.2 m, t 12.5 mm and fyd 227273 kN/m²
        // give 0.2·1.5625e-4/4·227273 ≈ 1.78 kN·m.
        var mrd = L * t * t / 4 * fy;
        x.Modo(FamiliaDoModo.Chapa, EsforcoDoModo.Outro, "", new Verificacao(
            "Flexão da cantoneira no canto", "NBR 8800:2008, 5.4.2",
            msd, mrd, "kN·m",
            $"Vy = {MemoriaDeCalculo.N(vy, 2)} kN a {MemoriaDeCalculo.N(e * 1000, 0)} mm da superfície; " +
            $"L = {MemoriaDeCalculo.N(L * 1000, 0)} mm, t = {MemoriaDeCalculo.N(t * 1000, 1)} mm")
        {
            Memoria = Memo(m => m
                .Nota("A carga na aba exposta, a e da superfície, gira a cantoneira: o calcanhar é " +
                      "puxado para fora (os pinos de cima tracionam) e a borda de baixo da aba embutida " +
                      "aperta o concreto. O canto passa o momento V·e de uma aba para a outra; a aba " +
                      "embutida trabalha inteira (rígida), sem a área efetiva.")
                .Passo("MSd", "Vy·e", $"{MemoriaDeCalculo.N(vy, 2)}·{MemoriaDeCalculo.N(e * 1000, 0)} mm",
                       $"{MemoriaDeCalculo.N(msd, 3)} kN·m")
                .Passo("MRd", "L·t²/4·fy/γa1",
                       $"{MemoriaDeCalculo.N(L * 1000, 0)}·{MemoriaDeCalculo.N(t * 1000, 1)}²/4·{MemoriaDeCalculo.N(chapa.Aco.Fy / 1000, 0)}/1,10",
                       $"{MemoriaDeCalculo.N(mrd, 3)} kN·m")),
        });

        // O cisalhamento da aba: 0,6·fy·L·t/γa1.
        var vRd = 0.6 * fy * L * t;
        // Shear capacity of the leg, 0.6·fyd·L·t in kN, compared with the same Vy.
        x.Modo(FamiliaDoModo.Chapa, EsforcoDoModo.Outro, "", new Verificacao(
            "Cisalhamento da aba exposta", "NBR 8800:2008, 5.4.3", vy, vRd, "kN",
            $"0,6·fy·L·t/γa1, L = {MemoriaDeCalculo.N(L * 1000, 0)} mm"));
    }


    /// <summary>
    /// Any load type not listed, including static, gets the static wording in the safety-factor
    /// text.
    /// </summary>
    public static string NomeDoTipoDeCarga(TipoDeCargaNaFicha t) => t switch
    {
        TipoDeCargaNaFicha.Variavel => "variável",
        TipoDeCargaNaFicha.Choque => "de choque",
        TipoDeCargaNaFicha.Dinamica => "dinâmica",
        _ => "estática ou de pouca variação",
    };
}
