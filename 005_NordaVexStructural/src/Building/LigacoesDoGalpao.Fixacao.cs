/*
 * Designs and checks the steel-to-concrete fixings of the building's connections and turns them
 * into connection records with plates, anchors, welds and drawings. Two geometry helpers give a
 * face normal and a pair of plate axes square to it. DimensionarParaTodas alternates anchorage
 * sizing with a worst-case concrete check. VerificarNaFundacaoLivre builds the concrete element
 * from the chosen foundation and hands it to VerificarNaFundacao, which deepens the anchors until
 * the concrete modes pass, or else falls back to suspension reinforcement.
 * ForcasLocalizadasNoPilar checks the column under a beam and adds stiffeners and web doubler
 * plates. Results go into the LigacaoProjetada's Verificacao and warnings, and its Ancoragem is
 * replaced by the accepted check.
 */
using NordaVex.Core.Geometry;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

public static partial class LigacoesDoGalpao
{
    /// <summary>A normal da face a que a barra pertence, ou a direção média das barras.</summary>
    internal static Vetor3 NormalDaFace(FaceDoConcreto face, IEnumerable<Vetor3> barras) => face switch
    {
        FaceDoConcreto.XPositivo => Vetor3.EixoX,
        FaceDoConcreto.XNegativo => -Vetor3.EixoX,
        FaceDoConcreto.YPositivo => Vetor3.EixoY,
        FaceDoConcreto.YNegativo => -Vetor3.EixoY,
        FaceDoConcreto.ZPositivo => Vetor3.EixoZ,
        FaceDoConcreto.ZNegativo => -Vetor3.EixoZ,
        _ => MediaOuZ(barras),
    };

    /// <summary>
    /// Sums the bar vectors. Normalising the sum gives the same direction as normalising their
    /// mean. An empty list, or bars that cancel out such as (1,0,0) and (-1,0,0), gives a near-zero
    /// sum, and then Z is used.
    /// </summary>
    private static Vetor3 MediaOuZ(IEnumerable<Vetor3> barras)
    {
        var m = barras.Aggregate(Vetor3.Zero, (acc, v) => acc + v);
        return m.Comprimento > 1e-9 ? m.Normalizado() : Vetor3.EixoZ;
    }

    /// <summary>Dois eixos da chapa, perpendiculares entre si e à normal da face.</summary>
    internal static (Vetor3 Abas, Vetor3 Direcao) EixosDaChapa(Vetor3 normal)
    {
        // The reference must not be nearly parallel to the normal, or its projection below would
        // be tiny and unstable. When |Z| is 0.9 or more, X is used instead.
        var referencia = Math.Abs(normal.Z) < 0.9 ? Vetor3.EixoZ : Vetor3.EixoX;
        // Removes the component along the normal from the reference. This assumes the normal is
        // already unit length. For normal EixoX the reference Z has no X component, so abas is Z.
        var abas = (referencia - referencia.Ponto(normal) * normal).Normalizado();
        return (abas, normal.Vetorial(abas));
    }

    /// <summary>
    /// Returns the last worst-case check. It can still fail after all attempts, so callers must
    /// read Passa.
    /// </summary>
    internal static AncoragemVerificada DimensionarParaTodas(
        LigacaoAcoConcreto modelo, IReadOnlyList<EsforcosNaAncoragem> esforcos)
    {
        // The candidate load cases are derived once and reused in every attempt, so each new size
        // is judged against the same set.
        var candidatas = ConcretoNaLigacao.Candidatas(esforcos);
        var ligacao = modelo;
        var verificada = ConcretoNaLigacao.Pior(ligacao, candidatas);
        // Runs at most four sizing rounds and stops as soon as the worst case passes.
        for (var tentativa = 0; tentativa < 4 && !verificada.Passa; tentativa++)
        {
            var d = DimensionamentoDaAncoragem.Dimensionar(verificada.Ligacao, null);
            var escolhido = d.Escolhida.Ligacao;
            // If sizing returns the same anchor and plate, another round would repeat an identical
            // check.
            if (escolhido.Chumbador == ligacao.Chumbador && escolhido.Chapa == ligacao.Chapa)
                break;
            ligacao = escolhido;
            verificada = ConcretoNaLigacao.Pior(ligacao, candidatas);
            // A candidate is still checked once when sizing found no passing option, but the loop
            // ends there.
            if (!d.Achou) break;
        }
        return verificada;
    }

    /// <summary>
    /// lado is the square plate side in metres. It is also used for the plate outline, the drawing
    /// and the mm figures in the summary.
    /// </summary>
    private static LigacaoProjetada LigacaoDaFixacao(
        AncoragemVerificada a, string nome, SteelProfile perfil, double lado)
    {
        var l = a.Ligacao;
        var r = new ResultadoDaVerificacao { Peca = nome, Perfil = perfil.Nome };
        // The anchorage's checks and warnings are copied, so the connection record carries the
        // concrete results.
        r.Verificacoes.AddRange(a.Resultado.Verificacoes);
        r.Avisos.AddRange(a.Resultado.Avisos);
        r.Avisos.Add(
            $"Chapa quadrada do perfil mais 8 cm de cada lado, {l.Posicoes.Count} chumbadores em grade a 5 cm das bordas, " +
            $"encostada no concreto (hipóteses do programa); a solda do perfil na chapa é a da ligação do perfil — detalhe da fábrica.");

        var lig = new LigacaoProjetada
        {
            Nome = nome,
            Tipo = TipoDeLigacao.FixacaoEmConcreto,
            Quantidade = 1,
            Verificacao = r,
            Ancoragem = a,
        };
        var e = l.Chapa.Espessura;
        lig.Chapas.Add(new ChapaDaLigacao("Chapa de fixação", e, DesenhoDaLigacao.Retangulo(-lado / 2, -lado / 2, lado / 2, lado / 2), 1));
        var ch = l.Chumbador;
        // The total anchor length from the detail is divided by 1000 to match the metre lengths
        // used by the other bolt and plate data.
        var comp = DetalheDaAncoragem.ComprimentoTotal(ch, l.Chapa, false) / 1000;
        lig.Parafusos.Add(new ParafusosDaLigacao(new ClasseDeParafuso(ch.Produto?.Nome ?? ch.Nome, ch.Fuk, false), ch.Diametro, comp, l.Posicoes.Count, ""));
        // For example, e = 0.016 and lado = 0.35 give "chapa 16 × 350 × 350".
        lig.Resumo = $"chapa {e * 1000:0.##} × {lado * 1000:0} × {lado * 1000:0}; {l.Posicoes.Count} × {ch.Produto?.Nome ?? ch.Nome}";

        var desenho = lig.Desenho;
        desenho.Chapas.Add(DesenhoDaLigacao.Retangulo(-lado / 2, -lado / 2, lado / 2, lado / 2));
        // The profile footprint is drawn centred on the plate, with its height along X and its
        // width along Y.
        desenho.Pecas.Add(DesenhoDaLigacao.Retangulo(-perfil.P.Altura / 2, -perfil.P.Largura / 2, perfil.P.Altura / 2, perfil.P.Largura / 2));
        foreach (var f in l.Posicoes)
            desenho.Furos.Add((new Point2(f.X, f.Y), ch.Diametro + 0.002));
        desenho.Cotas.Add(new CotaDoDetalhe(new Point2(-lado / 2, -lado / 2), new Point2(lado / 2, -lado / 2), -0.04, "lado = perfil + 80 mm"));
        desenho.Textos.Add((new Point2(-lado / 2, lado / 2 + 0.03), "Fixação " + perfil.Nome));
        return lig;
    }

    /// <summary>
    /// A verificação do PILAR no nó da viga — as forças localizadas e o cisalhamento do painel
    /// de alma do pilar (NBR 8800:2024, 5.7.7). Acrescenta os enrijecedores e as chapas de
    /// reforço da alma à ligação.
    /// </summary>
    private static void ForcasLocalizadasNoPilar(
        ResultadoDaVerificacao r, LigacaoProjetada lig,
        SteelProfile pilar, SteelProfile viga,
        double tp, double bp,
        List<(double N, double V, double M)> esforcos,
        List<(double N, double V, double M)>? doPilar,
        SteelGrade acoDasChapas, OpcoesDasLigacoes o)
    {
        var d = viga.P.Altura;
        var tfb = viga.I?.Tf ?? Math.Max(viga.P.Espessura, 0.008);
        // The lever arm between beam flange centres is d − tfb, never below 5 cm, so a zero or
        // shallow depth cannot blow up |M|/hb.
        var hb = Math.Max(d - tfb, 0.05);
        var dc = pilar.P.Altura;
        var bcp = pilar.P.Largura;
        var tfc = pilar.I?.Tf ?? EspessuraDaPeca(pilar);
        var twc = pilar.I?.Tw ?? EspessuraDaPeca(pilar);
        var kdet = Math.Max(dc - 2 * tfc, Folga);
        var fyC = pilar.Aco.Fy;

        // Flange force is |M|/hb plus half of the axial tension. The compression side adds half of
        // the axial compression instead. For M = 100, hb = 0.4 and N = 20, fTrac = 260 and fComp =
        // 250. An empty list gives 0.
        var fTrac = esforcos.Select(x => Math.Abs(x.M) / hb + Math.Max(0, x.N) / 2).DefaultIfEmpty(0).Max();
        var fComp = esforcos.Select(x => Math.Abs(x.M) / hb + Math.Max(0, -x.N) / 2).DefaultIfEmpty(0).Max();

        var ln = tfb + 2 * tp;
        var k = tfc;
        // Taking the force at tfb/2 from the column end applies the end-of-member formulas, as the
        // hypothesis text states.
        var distanciaAExtremidade = tfb / 2;

        // Flange bending is left out entirely when the width rule allows it, so it adds no row to
        // the checks.
        double? flexaoDaMesa = Nbr8800ForcasLocalizadas.DispensaFlexaoLocalDaMesa(bp, bcp)
            ? null
            : Nbr8800ForcasLocalizadas.FlexaoLocalDaMesa(tfc, fyC, distanciaAExtremidade);
        var escoamento = Nbr8800ForcasLocalizadas.EscoamentoLocalDaAlma(k, ln, twc, fyC, dc, distanciaAExtremidade);
        var enrugamento = Nbr8800ForcasLocalizadas.EnrugamentoDaAlma(dc, twc, tfc, ln, fyC, distanciaAExtremidade);

        var verificacoes = new List<(string Nome, string Item, double Sd, double Rd)>();
        if (flexaoDaMesa is { } rdMesa)
            verificacoes.Add(("Flexão local da mesa do pilar", "5.7.2", fTrac, rdMesa));
        verificacoes.Add(("Escoamento local da alma do pilar (tração)", "5.7.3", fTrac, escoamento));
        verificacoes.Add(("Escoamento local da alma do pilar (compressão)", "5.7.3", fComp, escoamento));
        verificacoes.Add(("Enrugamento da alma do pilar", "5.7.4", fComp, enrugamento));
        // The largest shortfall over all checks decides whether the stiffener welds must carry
        // load. It is 0 when every check passes.
        var excesso = verificacoes.Select(x => Math.Max(0, x.Sd - x.Rd)).DefaultIfEmpty(0).Max();

        // The stiffener fills the flange outstand beside the web, less 5 mm, and is never narrower
        // than 30 mm.
        var bEnr = Math.Max((bcp - twc) / 2 - 0.005, 0.03);
        var hEnr = kdet;
        // Thickness is the largest of tfb, tp/2 and bEnr/16, rounded to a commercial plate.
        var tEnr = ElementosDeLigacao.EspessuraComercial(Math.Max(Math.Max(tfb, tp / 2), bEnr / 16));
        var areaEnr = 2 * bEnr * tEnr;
        var fyEnr = acoDasChapas.Fy;
        var hipotese = $"F_t = {fTrac:0.#} kN e F_c = {fComp:0.#} kN (|M|/{Mm(hb)} ± N/2, a pior combinação); ℓn = {Mm(ln)}, k = {Mm(k)}; " +
                       "a força junto da extremidade do pilar (hipótese a favor da segurança)";

        foreach (var (nome, item, sd, rd) in verificacoes)
        {
            var comEnrijecedor = sd > rd + 1e-9;
            // A failing check gets the pair of stiffeners' area times fy/1.1 added to the web's
            // own resistance.
            var resistencia = comEnrijecedor ? rd + areaEnr * fyEnr / 1.1 : rd;
            r.Acrescentar(
                nome, "NBR 8800:2024, " + item + (comEnrijecedor ? " e 5.7.9" : ""),
                sd, resistencia, "kN",
                comEnrijecedor
                    ? $"a alma sozinha resiste a {rd:0.#} kN: os enrijecedores levam o resto ({areaEnr * 10000:0.#} cm²); {hipotese}"
                    : "sem enrijecedor; " + hipotese,
                (Func<IReadOnlyList<PassoDeCalculo>>?)null);
        }

        // Four stiffeners are added whether or not a check needed them. The warning below explains
        // them as prescriptive.
        lig.Chapas.Add(new ChapaDaLigacao("Enrijecedor do pilar", tEnr, DesenhoDaLigacao.Retangulo(0, 0, bEnr, hEnr), 4));
        var acoDaSolda = MaisFraco(pilar.Aco, acoDasChapas);
        var perna = ElementosDeLigacao.PernaMinima(Math.Min(tfc, tEnr));
        lig.Soldas.Add(new SoldaDaLigacao("Enrijecedores no pilar", perna, 8 * (hEnr + bEnr)));

        // A dimension problem is recorded as a failing check with demand 1 and capacity 0,
        // carrying the problem text.
        var problema = Nbr8800ForcasLocalizadas.ProblemaDoEnrijecedor(bEnr, tEnr, twc, Math.Max(bp, viga.P.Largura), Math.Max(tp, tfb));
        if (problema != null)
            r.Acrescentar("Enrijecedor do pilar (dimensões mínimas)", "NBR 8800:2024, 5.7.9.5", 1, 0, "—", problema,
                (Func<IReadOnlyList<PassoDeCalculo>>?)null);

        if (excesso > 1e-9)
        {
            // Only the excess over the web's resistance goes to the welds, shared by four cords of
            // length hEnr.
            var porMetro = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, acoDaSolda).Item1;
            r.Acrescentar(
                "Solda dos enrijecedores na alma do pilar", "NBR 8800:2024, 5.7.9.1 e 6.2.5",
                excesso, 4 * hEnr * porMetro, "kN",
                $"a diferença de {excesso:0.#} kN transferida à alma por 4 cordões de {Mm(perna)} × {Mm(hEnr)}",
                (Func<IReadOnlyList<PassoDeCalculo>>?)null);
        }
        else
        {
            r.Avisos.Add("A alma do pilar resiste sozinha às forças localizadas da viga; os enrijecedores na altura das mesas da viga ficam por prescrição (rigidez do nó), com as dimensões mínimas de 5.7.9.5.");
        }

        // Panel shear needs the column's forces at the node. Without them, it is reported as
        // unchecked and the method ends.
        if (doPilar == null)
        {
            r.Avisos.Add("O cisalhamento do painel de alma do pilar (NBR 8800:2024, 5.7.7) não foi verificado: esta ligação não recebeu os esforços do pilar no nó.");
            return;
        }

        // Beam and column combinations are paired by index. If the lists differ in length, Zip
        // drops the extra entries.
        var fPainel = esforcos.Zip(doPilar, (b, p) => Math.Abs(b.M) / hb + Math.Abs(p.V)).DefaultIfEmpty(0).Max();
        var nPilar = doPilar.Select(x => Math.Abs(x.N)).DefaultIfEmpty(0).Max();
        var nEscoamento = pilar.P.A * fyC;
        var vRd = Nbr8800ForcasLocalizadas.CisalhamentoDoPainel(dc, kdet, twc, fyC, nPilar, nEscoamento);
        // When the column axial force exceeds 0.4 Ny, the doubler contribution is scaled by 1.4 −
        // N/Ny. For example, N/Ny = 0.6 gives 0.8.
        var reducao = nPilar > 0.4 * nEscoamento ? 1.4 - nPilar / nEscoamento : 1;
        var tReforco = 0.0;
        var vComReforco = vRd;
        // The doubler grows one commercial thickness at a time, for at most 20 steps, and two
        // plates are counted. If it is still short, the check below shows the failure.
        for (var i = 0; i < 20 && vComReforco < fPainel; i++)
        {
            tReforco = ElementosDeLigacao.EspessuraComercial(tReforco + 0.001);
            vComReforco = vRd + 2 * Nbr8800ForcasLocalizadas.CortanteDaAlma(dc * tReforco, kdet, tReforco, fyC) * reducao;
        }

        r.Acrescentar(
            "Cisalhamento do painel de alma do pilar",
            tReforco > 0 ? "NBR 8800:2024, 5.7.7.1 e 5.7.7.2" : "NBR 8800:2024, 5.7.7.1",
            fPainel, vComReforco, "kN",
            tReforco > 0
                ? $"a alma de {Mm(twc)} resiste a {vRd:0.#} kN: chapas de reforço de {Mm(tReforco)} dos dois lados; F_Sd = |M|/{Mm(hb)} + |V_pilar|"
                : $"V_Rd = {vRd:0.#} kN (A_w = d_c·t_w, k_v = 5,0); F_Sd = |M|/{Mm(hb)} + |V_pilar| (o cortante do pilar somado, a favor da segurança)",
            (Func<IReadOnlyList<PassoDeCalculo>>?)null);

        if (tReforco > 0)
        {
            // Height hb + 0.3 extends each plate 150 mm beyond both beam flanges.
            lig.Chapas.Add(new ChapaDaLigacao("Chapa de reforço da alma do pilar", tReforco, DesenhoDaLigacao.Retangulo(0, 0, kdet, hb + 0.3), 2));
            r.Avisos.Add("Chapas de reforço da alma do pilar de " + Mm(tReforco) + ", uma de cada lado, soldadas às duas mesas e estendidas 150 mm além das mesas da viga (5.7.7.2); a solda delas às mesas não é dimensionada neste programa.");
        }
    }

    /// <summary>
    /// Anchor positions come from the drawing's holes, so their count and order follow the drawing.
    /// </summary>
    internal static IReadOnlyList<PosicaoDoChumbador> PosicoesDoDesenho(DesenhoDaLigacao d) =>
        d.Furos.Select(f => new PosicaoDoChumbador(f.Item1.X, f.Item1.Y)).ToList();

    internal static void VerificarNaFundacaoLivre(
        ModeloLivreCalculado c, ApoiosDaBase g, LigacaoProjetada lig, Nbr8800Connections.ChapaDeBase cb,
        double tBase, double ancoragem, IReadOnlyList<(double, double, double)> esforcos,
        FundacaoDoApoioLivre? fundacao, SteelGrade aco)
    {
        var dados = c.Modelo.Opcoes.Fundacao;
        // When no foundation type is set, the default concrete of the free foundation is used.
        var concreto = dados.Tipo == default ? ConcretoDaFundacaoLivre : dados.Concreto;

        // A pad footing or pile cap uses its own dimensions. Without a foundation, a reference
        // block of height anchorage + 0.1 with zero plan sizes is used, which the warning below
        // describes as far from edges.
        var elemento = fundacao switch
        {
            { Sapata: { } sapata } => ConcretoNaLigacao.Retangular(
                concreto.Fck, sapata.Altura, sapata.A, sapata.B, true, ArmaduraDaBorda.Nenhuma),
            { Estacas: { } estacas } => ConcretoNaLigacao.Retangular(
                concreto.Fck, estacas.Bloco.Altura, estacas.Bloco.Comprimento, estacas.Bloco.Largura, true, ArmaduraDaBorda.Nenhuma),
            _ => ConcretoNaLigacao.Retangular(concreto.Fck, ancoragem + 0.1, 0, 0, true, ArmaduraDaBorda.Nenhuma),
        };

        // Each combination is doubled with its third component negated, so both directions of that
        // force are checked.
        var esforcosNaAncoragem = esforcos.SelectMany(x => new[]
        {
            new EsforcosNaAncoragem(x.Item1, x.Item2, 0, 0, x.Item3, 0),
            new EsforcosNaAncoragem(x.Item1, x.Item2, 0, 0, -x.Item3, 0),
        });

        var hef = VerificarNaFundacao(
            lig,
            new LigacaoAcoConcreto
            {
                Concreto = elemento,
                Chapa = new ChapaDaAncoragem
                {
                    Largura = cb.Comprimento,
                    Altura = cb.Largura,
                    Espessura = tBase,
                    Aco = aco,
                    Graute = Graute,
                },
                Chumbador = Chumbador.ComGancho(cb.DiametroDoChumbador, AcoDoChumbador.A36, ancoragem, false),
                Posicoes = PosicoesDoDesenho(lig.Desenho),
            },
            esforcosNaAncoragem,
            fundacao?.Sapata is not null ? "sapata" : fundacao != null ? "bloco" : "bloco de referência");
        ChumbadorMaisFundo(lig, ancoragem, hef);

        if (fundacao == null)
        {
            lig.Verificacao.Avisos.Add(
                "Sem a fundação calculada, o concreto foi conferido longe das bordas: o bloco tem de ter os " +
                $"chumbadores a pelo menos {Mm(1.5 * ancoragem)} (1,5·hef) das faces e {Mm(ancoragem + 0.1)} " +
                "de altura — escolha a fundação na etapa Ligações e fundação para conferir com as medidas dela.");
        }
    }

    /// <summary>
    /// Returns the anchor depth finally adopted. This is the requested depth when nothing is
    /// checked or when deepening cannot make the concrete pass.
    /// </summary>
    internal static double VerificarNaFundacao(
        LigacaoProjetada lig, LigacaoAcoConcreto modelo, IEnumerable<EsforcosNaAncoragem> esforcos, string onde)
    {
        // Only the concrete-failure modes decide whether deepening the anchor helped. Steel modes
        // are ignored here.
        static bool ConcretoPassa(AncoragemVerificada x) =>
            x.Modos.Where(m => m.Familia == FamiliaDoModo.Concreto).All(m => m.V.Passa);

        var lista = esforcos.ToList();
        var hefPedido = modelo.Chumbador.Hef;
        // With no anchor positions, or no governing result from Pior, nothing is recorded and the
        // requested depth is kept.
        if (modelo.Posicoes.Count == 0)
            return hefPedido;

        modelo = modelo with { Nome = lig.Nome };
        var r = lig.Verificacao;
        var pior = ConcretoNaLigacao.Pior(modelo, lista);
        if (pior == null)
            return hefPedido;

        var verificada = pior;
        var hef = hefPedido;
        // The anchor stops 10 cm short of the concrete thickness.
        var hefMaximo = modelo.Concreto.Espessura - 0.1;
        // Deepens in 5 cm steps. For a thickness of 0.6 and a start of 0.30, it tries 0.35, 0.40,
        // 0.45 and 0.50, then stops.
        while (!ConcretoPassa(verificada) && hef + 0.05 <= hefMaximo + 1e-9)
        {
            hef += 0.05;
            verificada = ConcretoNaLigacao.Pior(modelo with { Chumbador = modelo.Chumbador with { Hef = hef } }, lista);
        }

        if (ConcretoPassa(verificada))
        {
            lig.Ancoragem = verificada;
            ConcretoNaLigacao.Acrescentar(r, verificada, onde, null);
            if (hef > hefPedido + 1e-9)
                r.Avisos.Add(
                    $"O chumbador desce a {hef * 100:0} cm no {onde} (a ancoragem pedia {hefPedido * 100:0}) para o cone de concreto " +
                    "segurar a tração.");
            return hef;
        }

        // On failure, the result at the requested depth is restored. The failing concrete modes
        // are left out of the report because suspension reinforcement replaces them.
        verificada = pior;
        lig.Ancoragem = verificada;
        ConcretoNaLigacao.Acrescentar(r, verificada, onde, m => !(Reprovado(m) && m.Familia == FamiliaDoModo.Concreto));

        var tracao = ConcretoNaLigacao.MaiorTracaoDoGrupo(modelo, lista);
        var alvo = verificada;
        // The suspension description is also stored on the restored anchorage through the
        // callback.
        var suspensao = ArmaduraDeSuspensao(
            r, tracao, 0, hefPedido, modelo.Concreto.Espessura, modelo.Concreto.Fck, modelo.Posicoes.Count,
            onde, "estribos verticais", s => alvo.Suspensao = s);

        var reprovados = verificada.Modos
            .Where(Reprovado)
            .Where(m => m.Familia == FamiliaDoModo.Concreto)
            .Select(m => $"{m.V.Nome} {m.V.Aproveitamento:P0}")
            .ToList();
        r.Avisos.Add(
            $"O cone do {onde} não segura a tração nem com o chumbador a {hefMaximo * 100:0} cm: ponha a ARMADURA DE SUSPENSÃO — {suspensao}, " +
            "com gancho no fundo, envolvendo os chumbadores tracionados (hipótese do programa; a 7.2.1.9 da " +
            "EN 1992-4 não foi conferida). Sem ela, a EN 1992-4 daria: " + string.Join("; ", reprovados) + ".");
        return hefPedido;
    }
}
