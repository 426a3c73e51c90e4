/*
 * Builds the calculation report for a shed, either a steel portal or a truss roof, from an already
 * finished calculation result, and optionally from a result for the whole building modelled in
 * three dimensions. Montar creates the Memorial and then calls private section builders in a fixed
 * order. Each builder receives the same Memorial and the same GalpaoCalculado, requests a section
 * through Secao, and fills it with text, value rows, grids, drawings, verification blocks and
 * alerts. Almost every number is read from the calculation objects and only formatted here. The
 * gutter sizing in DasCalhas is the one step that computes, while the report is being written.
 */
using NordaVex.Core.Building;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Design.Fire;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Reporting;

/// <summary>
/// Monta o memorial de cálculo de um galpão a partir do que o cálculo guardou.
/// </summary>
public static class MemorialDoGalpao
{
    /// <summary>
    /// The pt-BR culture is passed explicitly to counts, to the Cpe and Cpi formats, to the
    /// comparison percentages and to the number of roof waters, so those cells get a decimal comma
    /// whatever the thread culture is. Interpolations that pass no culture, such as P1, P0 and N0,
    /// follow the current culture instead.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pt =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// <paramref name="espacial"/> traz a conferência do galpão INTEIRO no espaço, em vez do pórtico
    /// plano: o contraventamento, os pilares de empena, as escoras de beiral e as longarinas.
    /// Sem ele o memorial diz que a conferência espacial não foi feita — nunca afirma que o galpão
    /// está contraventado sem ter calculado o galpão.
    /// </summary>
    public static Memorial Montar(GalpaoCalculado c, string obra = "", string cliente = "", string responsavel = "", GalpaoEspacialCalculado? espacial = null)
    {
        // The title depends only on AlmaCheia: a full-web portal gets the first wording, and every
        // truss form, custom trusses included, gets the second. The three header fields default to
        // empty strings and are stored exactly as received.
        var p = c.Projeto;
        var m = new Memorial
        {
            Titulo = p.AlmaCheia ? "Memorial de cálculo — galpão metálico de alma cheia" : "Memorial de cálculo — galpão com tesoura metálica",
            Obra = obra,
            Cliente = cliente,
            Responsavel = responsavel,
        };

        // The builders ask the memorial for their sections in this order. Only AnaliseEspacial and
        // Limites see the optional spatial result. The crane, columns, foundation loads,
        // foundation, wall plates, mezzanine and connections builders return before calling Secao
        // when their part of the calculation is null or empty, so their headings are left out
        // rather than shown empty.
        Resumo(m, c);
        NormasAplicadas(m);
        DadosDoProjeto(m, c);
        Materiais(m, p);
        Cargas(m, c);
        Combinacoes(m, c);
        Esforcos(m, c);
        AnaliseEspacial(m, c, espacial);
        VerificacoesDaTesoura(m, c);
        Terca(m, c);
        Pilar(m, c);
        Ponte(m, c);
        CargasNaFundacaoDoGalpao(m, c);
        Fundacao(m, c);
        Placas(m, c);
        Mezanino(m, c);
        Ligacoes(m, c);
        Seguranca(m, c);
        ListaDeMaterial(m, c);
        Limites(m, c, espacial);
        return m;
    }

    /// <summary>
    /// Every measured quantity goes through this helper, with two decimals unless another count is
    /// given. Plain counts use ToString(Pt) instead.
    /// </summary>
    private static string Num(double v, int casas = 2) => Memorial.Numero(v, casas);

    private static void Resumo(Memorial m, GalpaoCalculado c)
    {
        // The verdict comes from c.Passa and is written with the emphasis flag set, before any
        // figure. The later rows repeat the headline totals that ListaDeMaterial shows in full.
        var s = m.Secao("Resumo");
        s.Texto(c.Passa ? "Todas as verificações foram atendidas." : "ATENÇÃO: há verificações NÃO ATENDIDAS. Veja o detalhamento adiante.", true);
        // Aproveitamento is a ratio, so P1 prints 0.874 as 87.4 %. The "not passing" note appears
        // only when the ratio is strictly above 1, so a ratio of exactly 1.0 shows no note.
        s.Valor("Taxa de aproveitamento máxima", $"{c.Aproveitamento:P1}", c.Aproveitamento > 1 ? "acima de 100% — não passa" : "");
        // The mass is rounded to whole kilograms. The note about plates, bolts and chains is fixed
        // text and does not check what the total actually contains.
        s.Valor("Massa de aço da estrutura", Num(c.MassaDeAco, 0) + " kg", "inclui as chapas e os parafusos das ligações dimensionadas, e as correntes");
        s.Valor("Consumo por área", Num(c.ConsumoPorM2, 1) + " kg/m²", "referência de mercado para galpão leve: 15 a 40 kg/m²");
        s.Valor("Área de pintura", Num(c.AreaDePinturaM2, 0) + " m²", "");
        // There is one row per truss group, with the profile name and its mass per metre to two
        // decimals. Rows are sorted by GruposDaTesoura.Posicao of the group key rather than by
        // dictionary order, the same ordering VerificacoesDaTesoura uses for its per-group grid.
        foreach (var (grupo, perfil) in c.PerfisPorGrupo.OrderBy(kv => GruposDaTesoura.Posicao(kv.Key)))
            s.Valor(grupo, perfil.Nome, Num(perfil.MassaPorMetro, 2) + " kg/m");
        s.Valor("Terças", c.PerfilDaTerca.Nome, "");
        // The precast column row needs both a concrete section and a bar diameter; if either is
        // missing, nothing is written. Dimensions are stored in metres and multiplied by 100, so
        // 0.40 by 0.60 prints as 40×60 cm, followed by the bar count and the diameter.
        if (c.SecaoDoPilar is not null)
            if (c.BitolaDoPilar is { } pilar)
                s.Valor("Pilar pré-moldado", $"{c.Projeto.PilarBM * 100:0}×{c.Projeto.PilarHM * 100:0} cm, {c.BarrasDoPilar} {pilar}", "");
        s.Desenho("O pórtico — aproveitamento de cada barra", "aproveitamento", 230);
        // The responsibility statement here opens the report, and the same sentence closes it as
        // an emphasized alert in Limites.
        s.Texto("Este memorial foi gerado pelo RaltaVik. A responsabilidade técnica pelo projeto, pela " +
            "adequação das hipóteses e pela conferência dos resultados é do profissional habilitado que o assina.");
    }

    private static void NormasAplicadas(Memorial m)
    {
        var s = m.Secao("Normas aplicadas");
        // The standards section does not read the calculation at all. It lists Normas.Todas and
        // the program version, so it comes out the same for every project calculated by the same
        // version.
        s.Texto("Edição em vigor de cada norma e a edição de onde o programa tirou as fórmulas. Toda " +
            "verificação deste memorial cita a edição que usou (por exemplo, " +
            "“NBR 8800:2008, 5.3.2”).");
        // Each standard becomes one grid row: code, title, edition in force and a worded status.
        // The collection expression is cast to IReadOnlyList<string> because Grade takes rows in
        // that type.
        s.Grade(["Norma", "Assunto", "Em vigor", "No cálculo"],
            Normas.Todas.Select(n => (IReadOnlyList<string>)[n.Codigo, n.Titulo, n.EmVigor, n.SituacaoPorExtenso]).ToList());
        s.Texto("Já pela edição em vigor:", true);
        // The second and third passes walk the same list. Items already updated to the current
        // edition become bullet text, while pending items become alerts, which sets them apart
        // visually. A standard with empty lists adds no line to either part.
        foreach (var n in Normas.Todas)
            foreach (var item in n.JaAtualizado)
                s.Texto($"• {n.Codigo}: {item}");
        s.Texto("Ainda pela edição anterior, ou não feito pelo programa — a conferir por quem assina:", true);
        foreach (var n in Normas.Todas)
            foreach (var item in n.Pendente)
                s.Alertar($"{n.Codigo}: {item}");
        // The version comes from m.VersaoDoPrograma, which ties the results to the build that
        // produced them.
        s.Valor("Programa", "RaltaVik " + m.VersaoDoPrograma,
            "a versão que fez este cálculo — o mesmo projeto em outra versão pode dar outro resultado");
    }

    /// <summary>A descrição do sistema depende do tipo dele.</summary>
    private static string DescricaoDoSistema(ProjetoDeGalpao p)
    {
        // A full-web portal returns at once with a fixed sentence. For trusses the sentence is
        // built from the support condition and, unless the truss is custom, the form and diagonal
        // pattern named by TrussParameters.Nome, with the form lower-cased.
        if (p.AlmaCheia)
            return "Pórtico de alma cheia: viga I inclinada ligada rigidamente ao pilar, com mísula no joelho.";
        // Only LigacaoTesouraPilar.Rigida gives the fixed wording, and any other value prints the
        // pinned one. LigacaoEfetiva is read rather than a raw project setting.
        var apoio = p.LigacaoEfetiva == LigacaoTesouraPilar.Rigida
            ? "engastada no pilar (o pilar sobe até o banzo superior)" : "apoiada no pilar (rotulada)";
        // A customizada tem forma PRÓPRIA — os parâmetros do quadro de tesoura nada dizem sobre ela.
        var tesoura = p.TesouraPersonalizada is not null ? "tesoura desenhada à mão"
            : $"tesoura {TrussParameters.Nome(p.Tesoura.Forma).ToLowerInvariant()} " +
              $"com diagonais {TrussParameters.Nome(p.Tesoura.Padrao)}";
        // The result is a single sentence, for example "Pórtico com tesoura desenhada à mão,
        // apoiada no pilar (rotulada)." for a pinned custom truss.
        return $"Pórtico com {tesoura}, {apoio}.";
    }

    /// <summary>
    /// A conta da calha, no esquema da NBR 10844:1989 — vazão pela área e capacidade por Manning-
    /// Strickler, calha a calha, e a largura mínima do cocho para sair pelas saídas. UMA linha por
    /// calha, com a área que ela recebe.
    /// </summary>
    private static void DasCalhas(SecaoDoMemorial s, ProjetoDeGalpao p)
    {
        // This is called only from DadosDoProjeto and only for a multi-span shed. The adopted
        // gutter section comes from p.Calha, and every per-gutter result comes from the sizing run
        // on the next line.
        var calha = p.Calha;
        // The sizing is computed here, during report writing, so a change to CalhasDoGeminado
        // shows up in the memorial without any stored result in between.
        var dim = CalhasDoGeminado.Dimensionar(p);
        s.Texto("Calhas pela NBR 10844:1989: vazão de projeto Q = I·A/60 (5.3.1), com o período de " +
            "retorno de 5 anos da cobertura (5.1.2); calha retangular, capacidade pela fórmula de " +
            "Manning-Strickler (5.5.7) com a lâmina na altura útil, rugosidade da Tabela 2 e " +
            "declividade não menor que 0,5% (5.4.2). A área de cada calha é a que escoa para UMA " +
            "saída.");
        // The design rain is rounded to whole mm/h. When ChuvaEhReferencia is true the source text
        // gets a "REFERÊNCIA" suffix, to mark a reference value that still needs confirming.
        s.Valor("Chuva de projeto", Num(dim.IntensidadeMmH, 0) + " mm/h",
            dim.OrigemDaChuva + (dim.ChuvaEhReferencia ? " — REFERÊNCIA" : ""));
        // Width and useful depth are in metres and printed in centimetres. The slope is a ratio
        // printed as a percentage to two decimals, so 0.005 becomes 0.50 %.
        s.Valor("Calha adotada", $"{Num(calha.LarguraM * 100, 0)} cm de largura, {Num(calha.AlturaUtilM * 100, 0)} cm de lâmina, " +
            $"i = {Num(calha.Declividade * 100, 2)}%, {calha.Saidas} saída(s)");
        // There is one row per gutter. The result cell has three outcomes: "passa" when the gutter
        // carries its flow; "não passa" followed by the minimum width when LarguraMinimaM has a
        // value, so 0.35 m prints 35 cm; and a bare "não passa" when no width was found.
        var linhas = dim.Calhas.Select(c => (IReadOnlyList<string>)[c.Nome,
            Num(c.LarguraDeContribuicaoM, 1) + " m",
            Num(c.AreaDeContribuicaoM2, 0) + " m²",
            Num(c.VazaoLMin, 0),
            Num(c.CapacidadeLMin, 0),
            Num(c.Aproveitamento * 100, 0) + "%",
            c.Passa ? "passa"
                : c.LarguraMinimaM is { } w ? "não passa — " + Num(w * 100, 0) + " cm"
                : "não passa"]).ToList();
        s.Grade(["Calha", "Recebe", "Área", "Q (L/min)", "Capacidade (L/min)", "Uso", "Resultado"], linhas);
        // If LarguraDoCochoM returns null, no width up to the alert's 1.5 m works, and the
        // emphasized alert is written instead. Otherwise the note traces the fall of the gutter
        // bottom as slope times length divided by the number of outlets: 0.005 × 60 m / 2 × 100
        // gives 15 cm.
        if (dim.LarguraDoCochoM(calha) is { } cocho)
            s.Valor("Cocho mínimo", Num(cocho * 100, 0) + " cm de largura",
                "fundo da calha desce " + Num(calha.Declividade * p.ComprimentoM / calha.Saidas * 100, 0) +
                " cm até a saída");
        else
            s.Alertar("Nenhuma largura até 1,5 m escoa a vazão da calha mais carregada: aumente as saídas " +
                "ou a altura útil.", true);
        // The sizing warnings are written first. The global failure alert follows only when
        // dim.Passa is false, and points back to the minimum widths in the table.
        foreach (var a in dim.Avisos)
            s.Alertar(a);
        if (!dim.Passa)
            s.Alertar("Alguma calha NÃO escoa a vazão de projeto com a seção adotada: aumente o cocho " +
                "(largura mínima na tabela), as saídas ou a altura útil.", true);
    }

    private static void DadosDoProjeto(Memorial m, GalpaoCalculado c)
    {
        var p = c.Projeto;
        // The system sentence from DescricaoDoSistema opens the section with the emphasis flag.
        // Everything after it reads the project, except the closing notes, which come from the
        // calculation and the model geometry.
        var s = m.Secao("Dados do projeto");
        s.Texto(DescricaoDoSistema(p), true);
        // A multi-span shed shows the total width, the list of spans joined by " + ", for example
        // "12,00 m + 12,00 m", and then the gutter sizing. A single-span shed shows only the clear
        // span.
        if (p.Geminado)
        {
            s.Valor("Largura total", Num(p.LarguraM, 2) + " m", "");
            s.Valor("Galpão geminado", $"{p.Vaos.Count} vãos: {string.Join(" + ", p.Vaos.Select(v => Num(v, 2) + " m"))}",
                "uma tesoura por vão, lado a lado; os apoios do meio sentam em pilares centrais. " +
                "O beiral e o cocho não entram na geometria da tesoura nesta versão; a calha é " +
                "dimensionada logo abaixo.");
            DasCalhas(s, p);
        }
        else
            s.Valor("Vão livre (largura)", Num(p.LarguraM, 2) + " m", "");
        s.Valor("Comprimento", Num(p.ComprimentoM, 2) + " m", "");
        s.Valor("Pé-direito", Num(p.PeDireitoM, 2) + " m", "");
        // The parapet row appears only when Platibanda is set. It quotes AlturaDoPilarM because
        // the column continues above the truss support as a cantilever, and it marks the parapet
        // force coefficient as a reference value.
        if (p.Platibanda is { } pl)
            s.Valor("Platibanda", Num(pl.AlturaM, 2) + " m acima do pé-direito, nas duas laterais",
                $"o pilar continua acima do apoio da tesoura em balanço (altura do pilar {Num(p.AlturaDoPilarM, 2)} m); " +
                $"fechamento {Num(pl.PesoKnM2, 2)} kN/m²; vento com coeficiente de força {Num(pl.CoeficienteDeForca, 2)} — " +
                $"REFERÊNCIA a " + "conferir na NBR 6123. A platibanda das empenas não é modelada.");
        // Lado 0 prints left and any other value prints right. Both heights come from the porch's
        // own methods, fed with the project. The wind warning is appended after "ATENÇÃO" only
        // when AvisoDoVento is not null.
        if (p.Puxado is { } pu)
            s.Valor("Puxado (alpendre)", $"{Num(pu.LarguraM, 2)} m do lado {(pu.Lado == 0 ? "esquerdo" : "direito")}, " +
                $"{Num(pu.InclinacaoPercentual, 1)}% de inclinação",
                $"viga rotulada no pilar do galpão a {Num(pu.CotaEfetivaM(p), 2)} m e num pilar de fora de {Num(pu.AlturaDoPilarDeForaM(p), 2)} m, engastado na base; " +
                $"vento como cobertura isolada, sucção {Num(pu.CpSuccao, 2)} e pressão {Num(pu.CpPressao, 2)}, uniformes equivalentes ao trapézio da NBR 6123:2023, " +
                $"tabela 24 ((2·2,0 + tg θ)/3 = {Num(pu.CoeficienteDaNorma, 2)}; o puxado colado ao galpão tratado como " +
                "cobertura isolada é hipótese do programa)" + (pu.AvisoDoVento is { } av ? " — ATENÇÃO: " + av : "") +
                ". A base do pilar de fora não entra no quadro de cargas na fundação nem nas ligações detalhadas.");
        s.Valor("Altura total", Num(p.AlturaTotalM, 2) + " m", "");
        // EspacamentoRealM is the spacing actually used, printed beside the bay and frame counts.
        s.Valor("Vão entre pórticos", Num(p.EspacamentoRealM, 2) + " m", $"{p.NumeroDeBaias} vãos, {p.NumeroDePorticos} pórticos");
        var t = p.ParametrosDaTesoura;
        // Flat and arched trusses have no single roof slope, so the number of waters and the
        // inclination rows are skipped for those two forms only.
        if (p.Tesoura.Forma is not (FormaDaTesoura.Plana or FormaDaTesoura.Arco))
        {
            s.Valor("Águas", p.Aguas.ToString(Pt));
            s.Valor("Inclinação", Num(p.InclinacaoPercentual, 1) + "%", Num(p.InclinacaoGraus, 1) + "°");
        }
        s.Valor("Espaçamento das terças", Num(p.EspacamentoDeTercasM, 2) + " m", "medido na inclinação");
        // A tesoura customizada não tem os parâmetros da fórmula (altura, lanternim, sheds).
        if (!p.AlmaCheia && p.TesouraPersonalizada is null)
        {
            // Each form prints the height that describes it: the support height for triangular,
            // shed and monitor trusses, the depth between chords for parallel-chord and flat ones.
            // A form not listed in the switch prints no height row.
            switch (t.Forma)
            {
                case FormaDaTesoura.Triangular:
                case FormaDaTesoura.Shed:
                case FormaDaTesoura.Lanternim:
                    s.Valor("Altura da tesoura no apoio", Num(t.AlturaNoApoioM, 2) + " m"); break;
                case FormaDaTesoura.BanzosParalelos:
                case FormaDaTesoura.Plana:
                    s.Valor("Altura entre banzos", Num(t.AlturaDaTrelicaM, 2) + " m"); break;
                case FormaDaTesoura.Arco:
                    s.Valor("Flecha do arco", Num(t.FlechaEfetivaM, 2) + " m");
                    // In an arch, the label and the value switch together on BanzoInferiorCurvo:
                    // with a curved bottom chord the depth between chords is printed, otherwise
                    // the height at the support.
                    s.Valor(t.BanzoInferiorCurvo ? "Altura entre banzos" : "Altura no apoio",
                        Num(t.BanzoInferiorCurvo ? t.AlturaDaTrelicaM : t.AlturaNoApoioM, 2) + " m");
                    break;
            }
            // The monitor and sawtooth forms get one extra row each, after the height row written
            // by the switch.
            if (t.Forma == FormaDaTesoura.Lanternim)
                s.Valor("Lanternim", Num(t.LarguraEfetivaDoLanternimM, 2) + " × " + Num(t.AlturaDoLanternimM, 2) + " m",
                    "largura da abertura × altura livre");
            if (t.Forma == FormaDaTesoura.Shed)
                s.Valor("Shed", $"{t.DentesDoShed} dentes, vidro a {Num(t.InclinacaoDoVidroGraus, 0)}°");
        }
        // The knee haunch is always printed for a full-web portal. The ridge haunch is printed
        // only when its length is above 1e-9, a threshold used throughout this class to treat a
        // near-zero length or load as absent.
        if (p.AlmaCheia)
        {
            s.Valor("Mísula no joelho", Num(t.MisulaEfetivaM, 2) + " m", "comprimento em planta");
            if (t.ComprimentoDaMisulaDaCumeeiraM > 1e-9)
                s.Valor("Mísula na cumeeira", Num(t.ComprimentoDaMisulaDaCumeeiraM, 2) + " m");
        }
        if (t.BeiralM > 1e-9)
            s.Valor("Beiral", Num(t.BeiralM, 2) + " m", "em planta, além de cada apoio");
        s.Valor("Base dos pilares", p.BaseEngastada ? "engastada" : "rotulada");
        s.Desenho("Geometria do pórtico", "geometria", 230);
        // Notes on the truss choices become bullets, while geometry warnings from the model become
        // alerts, so the choices read as information and the warnings as things to act on.
        foreach (var a in c.EscolhasDaTesoura)
            s.Texto($"• {a}");
        foreach (var a in c.Modelo.Geometria.Avisos)
            s.Alertar(a);
    }

    private static void Materiais(Memorial m, ProjetoDeGalpao p)
    {
        var s = m.Secao("Materiais");
        s.Valor("Aço dos perfis dobrados", p.AcoDosPerfis.ToString());
        s.Valor("Aço dos laminados e soldados", "conforme o perfil (ASTM A36, A572 Gr.50, A500)");
        // E comes from the steel grade in internal units and is converted by Unidades.ParaMPa. N0
        // then prints it without decimals and with a thousands separator.
        s.Valor("Módulo de elasticidade", $"{Unidades.ParaMPa(Materials.SteelGrade.E):N0} MPa");
        // The three concrete rows appear only for a precast concrete column. The lifting concrete
        // is a separate strength from the 28-day one.
        if (p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto)
        {
            s.Valor("Concreto do pilar", p.ConcretoDoPilar.ToString(), "");
            s.Valor("Concreto no içamento", p.ConcretoNaIdadeDeIcamento.ToString(), "resistência na idade da operação, não aos 28 dias");
            s.Valor("Aço da armadura", p.AcoDaArmadura.ToString(), "");
        }
    }

    private static void Cargas(Memorial m, GalpaoCalculado c)
    {
        var p = c.Projeto;
        var vento = c.Modelo.Vento;
        var s = m.Secao("Ações");
        s.Texto("Ações permanentes e variáveis conforme NBR 6120:2019; vento conforme NBR 6123 " +
            "(fator S₃ pela edição de 2023, S₂ e coeficientes pela de 1988 — ver Normas aplicadas). " +
            "A carga da cobertura chega à tesoura pelas terças, nos nós.");
        s.Valor("Peso da cobertura", Num(p.PesoDaCoberturaKnM2, 3) + " kN/m²", "por m² de superfície inclinada");
        // Solar panels, ceiling and hanging load are optional and printed only when above 1e-9, so
        // a zero value produces no row instead of a row of zeros.
        if (p.PaineisSolaresKnM2 > 1e-9)
            s.Valor("Painéis solares", Num(p.PaineisSolaresKnM2, 3) + " kN/m²", "permanente, sobre a telha");
        if (p.ForroKnM2 > 1e-9)
            s.Valor("Forro", Num(p.ForroKnM2, 3) + " kN/m²", "pendurado no banzo inferior");
        s.Valor("Sobrecarga de cobertura", Num(p.SobrecargaKnM2, 3) + " kN/m²", "por m² de projeção horizontal");
        if (p.CargaPenduradaKn > 1e-9)
            s.Valor("Carga pendurada", Num(p.CargaPenduradaKn, 1) + " kN por pórtico", $"a {Num(p.PosicaoDaCargaPenduradaM, 2)} m do apoio esquerdo");
        s.Valor("Peso próprio", "calculado pelo programa", "a partir da seção de cada barra e de γ = 78,5 kN/m³ (concreto: 25 kN/m³)");
        // The with expression makes a copy of the wind data with the reference height set to the
        // total height. The project's own record is not changed, and S2 below also receives that
        // same height explicitly as z.
        var dados = p.Vento with { AlturaDeReferencia = p.AlturaTotalM };
        // When CidadeDoV0 is set, the note names the city and state and adds the observation only
        // if it is not an empty string. Without a city, the text says the value was typed in by
        // the designer.
        s.Valor("Velocidade básica V₀", Num(dados.V0, 1) + " m/s",
            dados.CidadeDoV0 is { } cidade
                ? $"{cidade.Nome}/{cidade.Uf}, {"mapa de isopletas da NBR 6123 (figura 1), pela lista de municípios da Elgin"}"
                  + (cidade.Observacao.Length > 0 ? " — " + cidade.Observacao : "")
                : "do mapa de isopletas da NBR 6123 (o mesmo em 1988 e 2023) — informada pelo projetista");
        s.Valor("Fator topográfico S₁", Num(Nbr6123.S1(dados), 2), dados.Topografia.ToString());
        s.Valor("Fator S₂", Num(Nbr6123.S2(dados, p.AlturaTotalM), 3),
            $"categoria {dados.Categoria}, classe {dados.Classe}, z = {Num(p.AlturaTotalM, 2)} m");
        // S3Informado above 1e-9 counts as a value typed by the designer. Otherwise S3 is shown as
        // taken from the occupancy group. S3 itself is always read through Nbr6123.S3.
        s.Valor("Fator estatístico S₃", Num(Nbr6123.S3(dados), 2),
            dados.S3Informado > 1e-9 ? $"digitado pelo projetista ({Nbr6123.DescricaoDoGrupo(dados.Grupo)})"
                : $"NBR 6123:2023, {Nbr6123.DescricaoDoGrupo(dados.Grupo)}");
        s.Valor("Velocidade característica Vₖ", Num(Nbr6123.Vk(dados), 1) + " m/s");
        // The pressure shown is vento.Pressao from the model and is not recomputed from the Vk
        // above. The formula in the note only labels it.
        s.Valor("Pressão dinâmica q", Num(vento.Pressao, 3) + " kN/m²", "q = 0,613·Vₖ²");
        // There is one column per wind case. Each case name drops its "V " prefix and turns ",
        // Cpi" into " Cpi", so a name such as "V 90°, Cpi -0,3" becomes "90° Cpi -0,3".
        var cabecalho = new List<string> { "Face" };
        cabecalho.AddRange(vento.Casos.Select(k => k.Nome.Replace("V ", "").Replace(", Cpi", " Cpi")));
        // There is one row per face and one cell per case. The three-part format prints 0.7 as
        // "+0,70", -0.8 as "-0,80" and zero as "0,00". A coefficient typed by the designer gets
        // the "(ed.)" marker.
        var faces = vento.Faces.Select(f =>
        {
            var linha = new List<string> { f.Nome };
            linha.AddRange(vento.Casos.Select(k => vento.Cpe(f, k).ToString("+0.00;-0.00;0.00", Pt) + (vento.Editado(f, k) ? " (ed.)" : "")));
            return (IReadOnlyList<string>)linha;
        }).ToList();
        // Lista removes repeated values before joining them with " e ". A zero falls into the
        // positive section, so [0.2, -0.3, 0.2] prints "+0,2 e -0,3" and 0 prints "+0,0".
        static string Lista(double[] valores) => string.Join(" e ", valores.Distinct().Select(v => v.ToString("+0.0#;-0.0#", Pt)));
        s.Texto("Coeficientes de pressão externa (Cpe) por face e caso de vento. Positivo empurra a face para dentro; negativo (sucção) puxa para fora. “(ed.)” marca valor digitado pelo projetista.");
        s.Grade(cabecalho, faces);
        // The dominant-door branch needs CpiComPortao to return both arrays, for transverse and
        // for longitudinal wind. If either is null, the permeability-based pair below is used
        // instead.
        if (Nbr6123.CpiComPortao(dados, c.Modelo.Vento.AlturaDasParedesM, c.Projeto.LarguraM, c.Projeto.ComprimentoM) is var (compIntPorta, compIntLateralPorta) && compIntPorta is not null && compIntLateralPorta is not null)
            s.Valor("Coeficiente de pressão interna",
                $"vento transversal: {Lista(compIntPorta)}; longitudinal: {Lista(compIntLateralPorta)}",
                $"portão {(dados.Portao == FaceDoPortao.Empena ? "na empena" : "na lateral")} dominante (área {Num(dados.RazaoDoPortao, 1)} vez(es) " +
                $"a das demais aberturas, NBR 6123:1988, 6.2.5 c): a barlavento pela tabela, a sotavento o Cpe da face, " +
                $"paralelo ao vento o da zona de alta sucção (−0,8)");
        else
        {
            // The fallback pair comes from the permeability class alone, and both signs are
            // reported as separate verified cases.
            var (cpiMax, cpiMin) = Nbr6123.CoeficientesInternos(dados.Permeabilidade);
            s.Valor("Coeficiente de pressão interna", $"{cpiMax:+0.0;-0.0} e {cpiMin:+0.0;-0.0}", $"{dados.Permeabilidade} — os DOIS casos são verificados");
        }
        s.Desenho("Coeficientes de vento nas faces (vento 0°)", "vento", 200);
        // Observations from the wind model become alerts at the end of the section, after the
        // drawing.
        foreach (var aviso in vento.Observacoes)
            s.Alertar(aviso);
    }

    private static void Combinacoes(Memorial m, GalpaoCalculado c)
    {
        var s = m.Secao("Combinações de ações");
        s.Texto("Coeficientes de ponderação e fatores de combinação conforme NBR 8681:2025 e NBR 8800:2024 " +
            "(tabelas 1 e 2; sobrecarga de cobertura com ψ0 = 0,8, ψ1 = 0,7, ψ2 = 0,6). Cada caso de vento gera " +
            "a sua combinação — vento transversal e longitudinal não sopram ao mesmo tempo —, e cada um tem também " +
            "a combinação com o peso próprio FAVORÁVEL, que é a do arrancamento.");
        // Each combination becomes one row. Ultimate-limit-state combinations are marked ELU and
        // every other state ELS, followed by the expression as built by the model.
        var linhas = c.Modelo.Combinacoes.Select(comb => (IReadOnlyList<string>)[comb.Nome, comb.Estado == EstadoLimite.Ultimo ? "ELU" : "ELS", comb.Expressao]).ToList();
        s.Grade(["Combinação", "Estado", "Expressão"], linhas);
    }

    private static void Esforcos(Memorial m, GalpaoCalculado c)
    {
        var s = m.Secao("Análise estrutural");
        // The last sentence depends on LigacaoEfetiva: only Rotulada gives the pinned wording, and
        // every other value gives the rigid knee wording.
        s.Texto("Pórtico plano resolvido pelo método da rigidez direta, com três graus de liberdade por nó. " +
            "Montantes e diagonais rotulados nas duas extremidades; banzos contínuos. " +
            (c.Projeto.LigacaoEfetiva == LigacaoTesouraPilar.Rotulada ? "A tesoura apoia no pilar sem transmitir momento." : "O joelho viga–pilar é rígido."));
        s.Valor("Nós do modelo", c.Modelo.Portico.Nos.Count.ToString(Pt));
        s.Valor("Barras do modelo", c.Modelo.Portico.Barras.Count.ToString(Pt));
        s.Valor("Combinações resolvidas", c.Resultados.Count.ToString(Pt));

        // Only ultimate combinations enter the reaction summary. Service combinations are left
        // out, so the extremes are design values.
        var s1 = c.Resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo).ToList();
        // The trackers start at zero. The maximum vertical reaction is recorded only if some Fy is
        // positive, and the minimum only if some Fy is negative; otherwise that row shows 0 with
        // an empty combination name. The base moment keeps no combination name.
        double reacaoMax = 0, reacaoMin = 0, reacaoH = 0, momento = 0;
        string nomeMax = "", nomeMin = "", nomeH = "";
        foreach (var r in s1)
            foreach (var reacao in r.Reacoes)
            {
                if (reacao.Fy > reacaoMax) { reacaoMax = reacao.Fy; nomeMax = r.Combinacao.Nome; }
                if (reacao.Fy < reacaoMin) { reacaoMin = reacao.Fy; nomeMin = r.Combinacao.Nome; }
                // Horizontal reaction and moment are compared in absolute value, so a leftward
                // push of -8 kN beats a rightward push of 5 kN.
                if (Math.Abs(reacao.Fx) > reacaoH) { reacaoH = Math.Abs(reacao.Fx); nomeH = r.Combinacao.Nome; }
                momento = Math.Max(momento, Math.Abs(reacao.Mz));
            }
        // A negative Fy is uplift. The uplift flag needs a minimum below -0.01 kN, so a Fy of -3.2
        // in some combination prints "ARRANCAMENTO (name)" plus the request to check the anchor
        // bolts and the block.
        s.Grade(["Reação", "Valor", "Combinação"],
            [["Vertical máxima (compressão)", Num(reacaoMax, 1) + " kN", nomeMax],
             ["Vertical mínima", Num(reacaoMin, 1) + " kN", reacaoMin < -0.01 ? "ARRANCAMENTO (" + nomeMin + ") — confira chumbador e bloco" : ""],
             ["Horizontal máxima", Num(reacaoH, 1) + " kN", nomeH],
             ["Momento na base", Num(momento, 1) + " kN·m", ""]]);
        s.Desenho("Esforço normal (envoltória: tração em azul, compressão em vermelho)", "normal", 230);
        s.Desenho("Momento fletor (combinação mais severa)", "momento", 230);
        // Com chains checks into a single verification block, so the frame top displacement and
        // the truss deflection are reported together under one heading.
        s.Verificar(new ResultadoDaVerificacao { Peca = "Deslocamento do pórtico", Perfil = "" }
            .Com(c.DeslocamentoDoTopo).Com(c.FlechaDaTesoura));
    }

    /// <summary>
    /// A conferência do galpão INTEIRO, no espaço — o contraventamento que o pórtico plano não
    /// enxergava e toda a conta que, por isso, sumia dali.
    /// </summary>
    private static void AnaliseEspacial(Memorial m, GalpaoCalculado c, GalpaoEspacialCalculado? e)
    {
        var s = m.Secao("Análise espacial (conferência do galpão inteiro)");
        // With no spatial result, the section is still written and says in plain text that the
        // check was not done. The spatial result is also what decides the wording of two bullets
        // in Limites.
        if (e is null)
        {
            s.Texto("A conferência espacial NÃO foi feita para este cálculo: os resultados acima são do " +
                "pórtico plano. O contraventamento, as escoras de beiral e o caminho do vento longitudinal " +
                "não estão dimensionados neste memorial.");
            return;
        }

        // e.Modelo is the spatial model wrapper, and its inner Modelo holds the actual nodes and
        // bars, counted on the rows below.
        var modelo = e.Modelo;
        // Wall bracing is mentioned only when ComContraventamentoDasParedes is true. The
        // second-order paragraph appears if at least one result reports SegundaOrdem; otherwise
        // the text says first-order analysis.
        s.Texto("O galpão inteiro modelado no espaço — todos os pórticos, as terças como barras, as " +
            "mãos-francesas, o contraventamento em X da cobertura" + (modelo.ComContraventamentoDasParedes ? " e das paredes" : "") + ", " +
            "as escoras de beiral e o vento nas empenas —, resolvido pelo método da rigidez com seis " +
            "graus de liberdade por nó. " +
            (e.Resultados.Any(r => r.SegundaOrdem)
                ? "Nas combinações últimas, análise de segunda ordem (P-Δ) com forças nocionais de 0,3% da carga vertical e " +
                  "rigidez a 80% (NBR 8800:2008, 4.9.7); as barras do pórtico são verificadas com K = 1 no plano dele. "
                : "Análise de primeira ordem. ") +
            "Os tirantes trabalham só à tração: o comprimido sai do modelo, e do par de um X fica sempre um.");
        s.Valor("Pórticos", modelo.Porticos.ToString(Pt));
        s.Valor("Nós e barras", modelo.Modelo.Nos.Count.ToString(Pt) + " nós, " + modelo.Modelo.Barras.Count.ToString(Pt) + " barras");
        // Bay indices are stored zero-based and printed one-based, so [0, 5] becomes "1, 6".
        s.Valor("Vãos contraventados", string.Join(", ", modelo.VaosContraventados.Select(v => (v + 1).ToString(Pt))),
            "contados a partir do primeiro pórtico");
        // A non-finite critical load factor prints as a dash. The note names the combination and
        // the dominant group only when GrupoDaFlambagem is not an empty string.
        s.Valor("Fator de carga crítica", double.IsFinite(e.FatorDeFlambagem) ? Num(e.FatorDeFlambagem, 2) : "—",
            e.GrupoDaFlambagem.Length > 0 ? e.CombinacaoDaFlambagem + "; modo dominado por " + e.GrupoDaFlambagem.ToLowerInvariant() : "");
        s.Valor("Contraventamento e escoras", Num(e.MassaDoContraventamentoKg, 0) + " kg");
        // Each bracing connection gets a summary row with its quantity, followed by its own
        // detailed verification.
        foreach (var ligacao in e.LigacoesDoContraventamento)
        {
            s.Valor(ligacao.Nome, ligacao.Resumo, $"{ligacao.Quantidade} un, dimensionada para a resistência da barra");
            s.Verificar(ligacao.Verificacao);
        }
        // The second grid sets each group's worst utilisation in the plane frame beside the one in
        // the spatial model, and P0 prints 0.62 as 62 %.
        s.Grade(["Grupo", "Perfil (dimensionado no espaço)"],
            e.PerfisDoEspaco.Select(kv => (IReadOnlyList<string>)[kv.Key, kv.Value.Nome]).ToList());
        s.Texto("O plano ao lado do espaço — o pior aproveitamento de cada grupo nos dois modelos. " +
            "Uma diferença grande é o que o pórtico plano não estava vendo:");
        s.Grade(["Grupo", "Pórtico plano", "Espaço"],
            e.Comparacao.Select(g => (IReadOnlyList<string>)[g.Grupo, g.Plano.ToString("P0", Pt), g.Espaco.ToString("P0", Pt)]).ToList());
        s.Verificar(new ResultadoDaVerificacao { Peca = "Deslocamentos do galpão (serviço)", Perfil = "" }
            .Com(e.DeslocamentoTransversal).Com(e.DeslocamentoLongitudinal));
        // Only these five group names get a detailed verification here. The keys must match the
        // strings exactly, otherwise a group silently drops out of the detail while still
        // appearing in the comparison grid.
        foreach (var (grupo, v) in e.PiorPorGrupo.Where(kv => kv.Key is "Contraventamento da cobertura" or "Contraventamento das paredes"
                                                              or "Escoras de beiral" or "Mãos-francesas" or "Pilares de empena"))
            s.Verificar(v);
        // The girt block appears only when the spatial result has at least one girt: a summary
        // grid first, then, for each girt, its verification and, if one exists, its end
        // connection.
        if (e.Longarinas.Count > 0)
        {
            s.Texto("Longarinas de fechamento — vigas biapoiadas entre pilares, o vento no eixo forte e o peso do fechamento no eixo fraco (ver os avisos de cada uma):");
            s.Grade(["Longarinas", "Perfil", "Vão", "Espaçamento", "Massa"],
                e.Longarinas.Select(l => (IReadOnlyList<string>)[l.Nome, l.Perfil.Nome, Num(l.VaoM, 2) + " m",
                    Num(l.EspacamentoM, 2) + " m", Num(l.MassaKg, 0) + " kg"]).ToList());
            foreach (var l in e.Longarinas)
            {
                s.Verificar(l.Verificacao);
                // A girt without a Ligacao gets only its member verification. A girt that has one
                // also gets the connection text and the connection check.
                if (l.Ligacao is { } ligL)
                {
                    s.Texto($"{ligL.Nome}: {ligL.Quantidade} pontas — {ligL.Resumo}. Aba pela NBR 8800:2008 (6.3.3 e 6.5); os parafusos e as abas " +
                        $"entram na estimativa de ligações da lista de material, não nos totais das ligações dimensionadas do pórtico.");
                    s.Verificar(ligL.Verificacao);
                }
            }
            s.Valor("Fechamento (pilares de empena e longarinas)", Num(e.MassaDoFechamentoKg, 0) + " kg");
        }
        s.Desenho("O galpão no espaço — aproveitamento de cada barra", "espaco", 260);
        // Warnings from the result and from the model are merged and duplicates removed, so a
        // message raised in both places appears once.
        foreach (var aviso in e.Avisos.Concat(modelo.Avisos).Distinct())
            s.Alertar(aviso);
        // The final emphasized alert depends on e.Passa alone. It is separate from the plane-frame
        // verdict shown in the summary.
        if (!e.Passa)
            s.Alertar("A CONFERÊNCIA ESPACIAL TEM VERIFICAÇÕES NÃO ATENDIDAS — o galpão não está aprovado no espaço.", true);
    }

    private static void Ponte(Memorial m, GalpaoCalculado c)
    {
        // The section needs both crane data on the project and a computed runway beam; if either
        // is missing, nothing is written. r holds the wheel loads derived from the crane statics.
        if (c.Projeto.Ponte is not { } ponte || c.VigaDeRolamento is not { } viga)
            return;
        var s = m.Secao("Ponte rolante e viga de rolamento");
        var r = viga.Rodas;
        // The middle of the paragraph switches on DeConcreto between the precast concrete beam
        // wording and the steel beam wording. Both branches end in the same description of what
        // each column receives.
        s.Texto("As rodas saem da estática da ponte com o trole no fim do curso (a menor aproximação " +
            "do gancho). A viga de rolamento é biapoiada entre pórticos, com as rodas de uma cabeceira " +
            "na posição do " + (viga.DeConcreto
                ? "momento máximo. A viga é de concreto armado pré-moldado (NBR 6118): flexão, cortante "
                  + "e a torção da força transversal no topo do trilho, a flexão horizontal pelas barras de "
                  + "cima, a flecha por Branson e a fadiga da armadura e do concreto (23.5, ψ₁ = 1,0, estádio "
                  + "II com αe = 10). No pórtico, cada pilar "
                : "momento máximo; a força transversal é resistida só pela mesa de cima. No pórtico, cada pilar ") +
            "recebe no consolo a reação das rodas nos dois vãos vizinhos, o momento da excentricidade " +
            "do trilho e o da força transversal no topo do trilho — em quatro posições da ponte, uma por combinação.");
        s.Valor("Capacidade", Num(ponte.CapacidadeKn, 1) + " kN");
        s.Valor("Peso da ponte e do trole", Num(ponte.PesoDaPonteKn, 1) + " kN e " + Num(ponte.PesoDoTroleKn, 1) + " kN");
        s.Valor("Vão da ponte", Num(r.VaoDaPonteM, 2) + " m", "trilho a " + Num(ponte.AfastamentoDoTrilhoM, 2) + " m do eixo do pilar");
        s.Valor("Rodas", $"{ponte.RodasPorCabeceira} por cabeceira, a {Num(ponte.DistanciaEntreRodasM, 2)} m",
            "aproximação do gancho " + Num(ponte.AproximacaoDoGanchoM, 2) + " m");
        // Impacto is a fraction printed with P0, so 0.25 shows as 25 %, next to the wheel loads
        // with impact already applied.
        s.Valor("Roda máxima e mínima", Num(r.RodaMaxima, 1) + " kN e " + Num(r.RodaMinima, 1) + " kN",
            $"com impacto de {ponte.Impacto:P0} ({PonteRolante.Nome(ponte.Comando)}): {Num(r.RodaMaximaComImpacto, 1)} e {Num(r.RodaMinimaComImpacto, 1)} kN");
        s.Valor("Força transversal por roda", Num(r.RodaHorizontal, 2) + " kN", ponte.OrigemDaTransversal);
        // FracaoLongitudinal is applied to the maximum wheel load without impact; 0.10 prints as
        // 10 %.
        s.Valor("Frenagem por roda", Num(r.RodaLongitudinal, 2) + " kN", $"{ponte.FracaoLongitudinal:P0} da roda máxima sem impacto, de cada lado (NBR 6120:2019, C.2)");
        // The coefficients in this row are literals and are formatted here, not read from the
        // combinations the model actually built.
        s.Valor("Combinações", $"γ = {Num(1.5, 2)}; ψ₀ = {Num(0.7, 1)}, ψ₁ = {Num(0.6, 1)}, ψ₂ = {Num(0.4, 1)}",
            "pilares e subestruturas que suportam viga de rolamento (NBR 8800:2008, tabela 2)");
        s.Verificar(viga.Verificacao);
        // The corbel check and the steel corbel row are independent. The row converts metres to
        // millimetres, so a 0.35 m corbel prints 350 mm.
        if (c.Consolo is not null)
            s.Verificar(c.Consolo);
        if (c.DadosDoConsoloMetalico is { } cm)
            s.Valor("Consolo metálico", cm.Perfil.Nome + ", " + Num(cm.ComprimentoM * 1000, 0) + " mm",
                $"soldado na mesa do pilar com filete de {Num(cm.PernaDaSoldaM * 1000, 0)} mm; carga a {Num(cm.BracoM * 1000, 0)} mm da face");
        // The deflection divisors print without decimals, so a divisor of 600 reads "L/600".
        s.Texto($"Regime de trabalho: {ponte.RegimePorExtenso}. Flechas da viga de rolamento pela " +
            "NBR 8800:2024, tabela B.1: " +
            $"vertical L/{ponte.DivisorDaFlechaVertical:0} sem impacto, horizontal L/{ponte.DivisorDaFlechaHorizontal:0}; " +
            "no pórtico, o " +
            "deslocamento no nível da viga de rolamento é limitado a H/500.");
        s.Alertar("O impacto e as forças horizontais seguem o anexo C da NBR 6120:2019 (C.1, C.2 e " +
            "tabela C.1) para edifícios em geral. Em siderurgia, com caçamba ou eletroímã, ou se o " +
            "fabricante da ponte der valores maiores, informe a força transversal do projeto.");
    }

    private static void VerificacoesDaTesoura(Memorial m, GalpaoCalculado c)
    {
        // The per-group grid keeps, for each model group in GruposDaTesoura.Posicao order, the
        // verification with the highest utilisation among that group's bars. Bars without a stored
        // verification, or with an empty list, are skipped. MaxBy returns null for a group left
        // with no candidates, and the Where after it drops that group.
        var s = m.Secao(c.Projeto.AlmaCheia ? "Verificação da viga e dos pilares" : "Verificação das barras da tesoura e dos pilares");
        s.Texto("Perfis formados a frio (inclusive os compostos de peças dobradas) verificados pela NBR 14762:2010; " +
            "laminados, soldados e tubulares, pela NBR 8800:2008. Cada combinação é verificada inteira e por si, e " +
            "vale a pior.");
        // A pior barra de cada grupo e, depois, todas as barras pela ordem do aproveitamento.
        var porGrupo = c.Modelo.Grupos
            .OrderBy(kv => GruposDaTesoura.Posicao(kv.Key))
            .Select(kv => (kv.Key, kv.Value.Count, Critica: kv.Value.Select(b => c.VerificacoesDoPortico.GetValueOrDefault(b.Id)).Where(v => v?.Verificacoes?.Count > 0).MaxBy(v => v!.Aproveitamento)))
            .Where(x => x.Critica is not null)
            .ToList();
        // The Barras column counts every bar in the group, including bars whose verification was
        // skipped. The critical check name falls back to a dash when Critica is null.
        s.Grade(["Grupo", "Perfil", "Barras", "Verificação crítica", "Aprov.", "Situação"],
            porGrupo.Select(x => (IReadOnlyList<string>)[x.Key, x.Critica!.Perfil, x.Count.ToString(Pt),
                x.Critica.Critica?.Nome ?? "—", $"{x.Critica.Aproveitamento:P0}", x.Critica.Passa ? "OK" : "NÃO PASSA"]).ToList());
        // The second grid lists every bar that has at least one check, sorted from highest to
        // lowest utilisation, regardless of group.
        var criticas = c.VerificacoesDoPortico.Values.Where(v => v.Verificacoes.Count > 0).OrderByDescending(v => v.Aproveitamento)
            .Select(v => (IReadOnlyList<string>)[v.Peca, v.Perfil, v.Critica?.Nome ?? "—", $"{v.Aproveitamento:P0}", v.Passa ? "OK" : "NÃO PASSA"]).ToList();
        s.Grade(["Peça", "Perfil", "Verificação crítica", "Aproveitamento", "Situação"], criticas);
        // Full verification detail is written only for the critical bar of each group. Other bars
        // appear only as rows in the grids above.
        foreach (var (_, _, v) in porGrupo)
            s.Verificar(v!);
    }

    private static void Terca(Memorial m, GalpaoCalculado c)
    {
        var p = c.Projeto;
        var s = m.Secao("Terças e linhas de corrente");
        // The first words follow TercaContinua: a continuous purlin over the frames, or a simply
        // supported one between frames.
        s.Texto("Viga " + (p.TercaContinua ? "contínua sobre os pórticos" : "biapoiada entre pórticos") +
            ", verificada pela NBR 14762:2010 em flexão oblíqua: a componente perpendicular à água flete o eixo forte; " +
            "a componente ao longo da água flete o eixo fraco entre as linhas de corrente. A sucção de vento inverte o " +
            "sinal do momento e costuma ser o caso crítico num galpão leve.");
        s.Valor("Perfil adotado", c.PerfilDaTerca.Nome);
        s.Valor("Vão entre pórticos", Num(p.EspacamentoRealM, 2) + " m");
        s.Valor("Linhas de corrente por vão", p.LinhasDeCorrenteEfetivas.ToString(Pt), "");
        s.Valor("Massa linear", Num(c.PerfilDaTerca.MassaPorMetro, 2) + " kg/m");
        // The strength check, the service deflection block and, when it exists, the sag-rod check
        // are written in that order. The deflection is wrapped in a new result that carries the
        // purlin profile name.
        s.Verificar(c.Terca);
        s.Verificar(new ResultadoDaVerificacao { Peca = "Serviço", Perfil = c.PerfilDaTerca.Nome }.Com(c.FlechaDaTerca));
        if (c.Corrente is not null)
            s.Verificar(c.Corrente);
    }

    private static void Pilar(Memorial m, GalpaoCalculado c)
    {
        // The section is written when there is a concrete column check, a steel base plate, or
        // both. Both blocks can appear one after the other.
        if (c.Pilar is null && c.ChapaDeBase is null)
            return;
        var s = m.Secao("Pilares");
        if (c.Pilar is { } pc && c.SecaoDoPilar is not null)
        {
            // The effective length in the longitudinal direction follows
            // ContraventamentoNasParedes: H with braced walls, 2·H for a cantilever column.
            s.Texto("Pilar de concreto pré-moldado, engastado no cálice e livre no topo. Comprimento de " +
                "flambagem Lₑ = 2·H. Efeitos de segunda ordem pelo pilar-padrão: com curvatura aproximada até " +
                "λ = 90 (NBR 6118:2014, 15.8.3.3.2); de 90 a 140, acoplado ao diagrama M-N-1/r da seção " +
                "armada (15.8.3.3.4, com 1,10·fcd e γf3 = 1,1) e com a excentricidade de fluência obrigatória " +
                "(15.8.4), da combinação quase permanente; acima de 140 a seção sobe. Verificado " +
                "combinação a combinação, inclusive nas de tração (arrancamento), e nas DUAS direções: " +
                "na do comprimento do galpão pelo lado b, com " +
                (c.Projeto.ContraventamentoNasParedes ? "as paredes contraventadas (ℓe = H; as forças longitudinais ao contraventamento)" : "o pilar em balanço (ℓe = 2·H; o vento nas empenas e a frenagem na base)") +
                ", e a flexão oblíqua pela interação de 17.2.5 (α = 1,2) — com λ acima de 90 numa direção e momento nas duas, os " +
                "processos aproximados não valem (15.8.3.3.5) e a seção sobe.");
            s.Valor("Seção", $"{c.Projeto.PilarBM * 100:0} × {c.Projeto.PilarHM * 100:0} cm");
            s.Valor("Concreto", c.Projeto.ConcretoDoPilar.ToString());
            // The reinforcement rows need a known bar diameter. The steel area is converted to cm²
            // and the ratio printed with P2, so 0.0123 shows as 1.23 %.
            if (c.BitolaDoPilar is { } bitola)
            {
                s.Valor("Armadura longitudinal", $"{c.BarrasDoPilar} {bitola} " +
                    $"({Num(Unidades.ParaCm2(c.SecaoDoPilar.As), 2)} cm²)", $"taxa = {c.SecaoDoPilar.Taxa:P2}");
                // Nbr6118Column.Estribos derives the stirrups from the section and the
                // longitudinal bar. The diameter and spacing come back in metres and are printed
                // as mm and cm, so 0.005 and 0.15 read "ø5 mm cada 15 cm".
                var (diametro, espacamentoM, origem) = Nbr6118Column.Estribos(c.SecaoDoPilar, bitola);
                s.Valor("Estribos", $"ø{diametro * 1000:0.#} mm cada {espacamentoM * 100:0} cm", origem);
            }
            s.Verificar(pc);
            // The transient phases block is added only when that check exists. It follows the
            // in-service check of the column.
            if (c.FasesTransitorias is not null)
            {
                s.Texto("Fases transitórias (NBR 9062:2017): a peça deitada, sob peso próprio amplificado, com o concreto ainda jovem.");
                s.Verificar(c.FasesTransitorias);
            }
        }
        if (c.ChapaDeBase is not null)
        {
            s.Texto("Pilar metálico, dimensionado com as barras do pórtico (seção 7), com chapa de base (NBR 8800:2008, 6.6).");
            s.Verificar(c.ChapaDeBase);
        }
    }

    /// <summary>
    /// As forças que cada pilar entrega à fundação: os casos característicos (sem γ) e as
    /// envoltórias das combinações últimas e de serviço, com a combinação que governa cada linha.
    /// <c>N</c> positivo COMPRIME e negativo <b>arranca</b>; <c>H</c> para a direita e <c>M</c> no
    /// sentido anti‑horário, no plano do pórtico.
    /// </summary>
    private static void CargasNaFundacaoDoGalpao(Memorial m, GalpaoCalculado c)
    {
        // An empty table means no section at all. The lines hold characteristic cases and
        // combination results together, told apart by Origem.
        var carga = c.QuadroDaFundacao;
        if (carga.Count == 0)
            return;
        var s = m.Secao("Cargas na fundação");
        s.Texto("Forças que cada pilar entrega à fundação, por pórtico. N positivo COMPRIME o bloco; N negativo é arrancamento. " +
            "H positivo para a direita, M positivo no sentido anti-horário, no plano do pórtico. " +
            "Os casos vêm com o valor característico (sem γ), para quem projeta a fundação combinar pela norma dele; " +
            "as envoltórias vêm das combinações deste cálculo.");
        // There is one block per distinct column name: first its characteristic cases, then its
        // ELU and ELS envelopes.
        foreach (var pilar in carga.Select(l => l.Pilar).Distinct())
        {
            s.Texto(pilar + " — casos característicos", true);
            s.Grade(["Caso", "N (kN)", "H (kN)", "M (kN·m)"],
                carga.Where(l => l.Pilar == pilar && l.Origem == OrigemDaCarga.CasoCaracteristico)
                    .Select(l => (IReadOnlyList<string>)[l.Nome, Num(l.N, 1), Num(l.H, 1), Num(l.M, 1)]).ToList());
            // The two envelope kinds are written in a fixed order, ultimate then service. An
            // origin with no lines for that column is skipped, heading included.
            foreach (var (titulo, origem) in new (string, OrigemDaCarga)[]
            {
                ("envoltória das combinações últimas (ELU)", OrigemDaCarga.CombinacaoUltima),
                ("envoltória das combinações de serviço (ELS)", OrigemDaCarga.CombinacaoServico),
            })
            {
                // CargasNaFundacao.Envoltorias picks, for this column and origin, one line per
                // criterion together with the combination that governs it.
                var env = CargasNaFundacao.Envoltorias(carga, pilar, origem);
                if (env.Count == 0)
                    continue;
                s.Texto(pilar + " — " + titulo);
                s.Grade(["Situação", "N (kN)", "H (kN)", "M (kN·m)", "Combinação"],
                    env.Select(x => (IReadOnlyList<string>)[x.Criterio, Num(x.Linha.N, 1), Num(x.Linha.H, 1), Num(x.Linha.M, 1),
                        x.Linha.Nome + ": " + x.Linha.Expressao]).ToList());
                // Single requires exactly one ELU criterion whose label starts with "N mínimo",
                // and throws otherwise. The alert fires when that line's N is below -0.01 kN, so N
                // = -12.34 prints an uplift of 12.3 kN.
                if (origem == OrigemDaCarga.CombinacaoUltima &&
                    env.Single(x => x.Criterio.StartsWith("N mínimo", StringComparison.Ordinal)).Linha is { N: < -0.01 } min)
                    s.Alertar($"{pilar}: ARRANCAMENTO de {Num(-min.N, 1)} kN na combinação {min.Nome} — " +
                        "o bloco e a estaca têm de segurar a tração.", true);
            }
        }
    }

    private static void Fundacao(Memorial m, GalpaoCalculado c)
    {
        // The section needs a socket check or a bored pile check. Inside, the SPT-based
        // foundation, when present, replaces the simple bored pile text through the else branch.
        if (c.Calice is null && c.Estaca is null)
            return;
        var s = m.Secao("Fundação");
        if (c.Calice is not null)
        {
            s.Texto("Ligação pilar–fundação por cálice com colarinho (NBR 9062:2017, 7.7): " +
                "embutimento pela tabela 15, pressões no colarinho por 7.7.3 (interfaces lisas ou rugosas) " +
                "ou 7.7.4 (com chaves de cisalhamento), γn = 1,2 com o pilar engastado e a tesoura articulada, " +
                "paredes de no mínimo 15 cm e fundo de 20 cm.");
            // The socket details row appears only when DadosDoCalice exists. Depths and wall
            // thickness are printed in cm, and steel areas are converted to cm².
            if (c.DadosDoCalice is { } calice)
                s.Valor("Cálice", $"interface {Nbr9062Precast.Nome(calice.Interface)}, embutimento {Num(calice.Embutimento * 100, 0)} cm, " +
                    $"parede {Num(calice.EspessuraDaParede * 100, 0)} cm",
                    $"armadura horizontal {Num(Unidades.ParaCm2(calice.ArmaduraHorizontalSuperior), 2)} cm² e " +
                    $"vertical {Num(Unidades.ParaCm2(calice.ArmaduraVertical), 2)} cm² por parede longitudinal; " +
                    $"suspensão {Num(Unidades.ParaCm2(calice.ArmaduraDeSuspensao), 2)} cm²");
            s.Verificar(c.Calice);
        }
        if (c.Fundacao is { } fundacao)
        {
            s.Texto("Estacas e bloco pela sondagem SPT: capacidade de carga por Aoki-Velloso (1975, com os " +
                "coeficientes de Cintra e Aoki, 2010) e por Décourt-Quaresma (1978, com α e β de Décourt, " +
                "1996); a admissível é a menor das duas dividida por 2, o fator global da NBR 6122 para " +
                "métodos semiempíricos; na tração, só o atrito lateral ÷ 2. O programa escolhe de 2 a 4 " +
                "estacas e o comprimento de menor metragem que passa. O bloco é dimensionado por bielas e " +
                "tirantes (NBR 6118:2014, 22.7), com os nós contra fcd1 e fcd3 (22.3.2). Os métodos " +
                "semiempíricos são estimativa: a estaca é definida pelo projeto de fundações.");
            // The diameter is in metres, so 0.30 prints ø30 cm. The note sets both capacity
            // methods beside the allowable compression and tension and the range of service
            // reactions.
            s.Valor("Estacas", $"{fundacao.Estacas} × ø{Num(fundacao.Diametro * 100, 0)} cm × {Num(fundacao.Comprimento, 0)} m " +
                $"por pilar ({EstacaPeloSpt.Nome(fundacao.Tipo)})",
                $"Aoki-Velloso {Num(fundacao.Aoki.Total, 0)} kN; Décourt-Quaresma {Num(fundacao.Decourt.Total, 0)} kN; " +
                $"admissível {Num(fundacao.AdmissivelCompressao, 0)} kN " +
                $"(tração {Num(fundacao.AdmissivelTracao, 0)} kN); reações de serviço de " +
                $"{Num(fundacao.ReacaoMinima, 0)} a {Num(fundacao.ReacaoMaxima, 0)} kN");
            // The block dimensions are printed in cm, together with the strut angle and the tie
            // force that produce the bar count and diameter.
            s.Valor("Bloco", $"{Num(fundacao.Bloco.Comprimento * 100, 0)} × {Num(fundacao.Bloco.Largura * 100, 0)} × " +
                $"{Num(fundacao.Bloco.Altura * 100, 0)} cm",
                $"biela a {Num(fundacao.Bloco.AnguloDaBielaGraus, 1)}°; tirante {Num(fundacao.Bloco.Tirante, 1)} kN → " +
                $"{fundacao.Bloco.Barras} {fundacao.Bloco.Bitola}");
            s.Verificar(fundacao.Verificacao);
            s.Verificar(fundacao.VerificacaoDoBloco);
        }
        else if (c.Estaca is not null)
        {
            // Without SPT results the text states that geotechnical capacity is not computed, and
            // only c.Estaca is verified.
            s.Texto("Estaca escavada. A capacidade geotécnica é responsabilidade do projeto de fundações e não é calculada por este programa.");
            s.Verificar(c.Estaca);
        }
    }

    /// <summary>
    /// As placas de fechamento das paredes — o peso, a armadura e o içamento de cada uma, pela NBR
    /// 6118 e pela NBR 9062.
    /// </summary>
    private static void Placas(Memorial m, GalpaoCalculado c)
    {
        var p = c.Placa;
        // The wall plate section needs both the plate data and its verification; if either is
        // null, nothing is written.
        if (p is null || c.VerificacaoDaPlaca is null)
            return;
        var s = m.Secao("Placas de fechamento");
        s.Texto("As paredes são de placas de concreto armado pré-moldado, empilhadas e encaixadas nos pilares: cada placa é uma " +
            "laje armada numa direção, biapoiada entre pilares, sob a pressão do vento (o pior coeficiente líquido das paredes e " +
            "das empenas), com a mesma armadura nas duas faces (NBR 6118:2014: 17.2, 17.3.5.2.1, 19.4.1 e tabela 13.3). No saque " +
            "da fôrma a placa é içada deitada a 0,207·L das pontas, com γf·βa = 1,30 × 1,30 (NBR 9062:2017, 5.3.2). A ligação no " +
            "encaixe (NBR 9062, 7.6) e os insertos de içamento são do detalhe.");
        // Thickness is printed in cm and height and span in m. The note gathers the bars, plate
        // weight, wind pressure and reaction per metre at the joint into one row.
        s.Valor("Placa", $"{Num(p.Espessura * 100, 0)} cm × {Num(p.Altura, 2)} m × {Num(p.Vao, 2)} m",
            $"{p.Bitola} c/ {Num(p.EspacamentoDasBarras * 100, 0)} cm nas duas faces; {Num(p.Peso, 1)} kN por placa; " +
            $"p = {Num(p.PressaoDoVento, 3)} kN/m²; reação no encaixe {Num(p.ReacaoNoPilarPorMetro, 2)} kN/m");
        s.Verificar(c.VerificacaoDaPlaca);
    }

    /// <summary>
    /// O mezanino pré-moldado — a laje, as vigas e os pilares dele, e as reações que ele deixa no
    /// pilar do galpão.
    /// </summary>
    private static void Mezanino(Memorial m, GalpaoCalculado c)
    {
        // Without mezzanine results there is no section. The consolo check at the end is read from
        // c, not from mz.
        if (c.Mezanino is not { } mz)
            return;
        var d = mz.Dados;
        var s = m.Secao("Mezanino");
        // IndiceDoLado 0 prints the left wall and any other value the right.
        s.Texto($"Mezanino pré-moldado encostado na parede {(d.IndiceDoLado == 0 ? "esquerda" : "direita")}, de {Num(d.ProfundidadeM, 2)} m " +
            $"de profundidade, com o piso a {Num(d.CotaDoPisoM, 2)} m. A laje vence a profundidade e apoia em duas linhas de viga ao " +
            $"longo do galpão: a da parede, sobre consolos dos pilares do galpão, e a de dentro, sobre pilares próprios do mezanino, " +
            $"um em cada pórtico. Tudo biapoiado. As peças pela NBR 6118:2014 (flexão, cortante, fissuração, flecha; a protendida em " +
            $"pista também pelas perdas de 9.6, o ato da protensão de 17.2.4.3.2 e o nível de protensão da tabela 13.4) e pela NBR " +
            $"9062:2017 (cobrimentos pela durabilidade, 9.2.1.1). A capa entra como carga, sem a seção composta.");
        s.Valor("Uso e sobrecarga", DadosDoMezanino.Nome(d.Uso) + ", " + Num(d.SobrecargaKnM2, 2) + " kN/m²",
            $"ψ₀ = {Num(d.Psi.Psi0, 1)}, ψ₁ = {Num(d.Psi.Psi1, 1)}, ψ₂ = {Num(d.Psi.Psi2, 1)} (NBR 6118:2014, tabela 11.2); " +
            $"revestimento {Num(d.RevestimentoKnM2, 2)} kN/m², capa {Num(d.CapaM * 100, 0)} cm; classe de agressividade {d.Classe}");
        // The hollow-core slab note about reference geometry is added only for
        // LajeDoMezanino.Alveolar.
        s.Valor("Laje", mz.Laje.Nome + ", " + mz.Laje.Armadura,
            $"{mz.Paineis} painéis de {Num(mz.Laje.Secao.Largura, 2)} m; {d.Concreto.Nome}" +
            (d.Laje == LajeDoMezanino.Alveolar ? "; geometria de referência — confirme a da fábrica" : ""));
        // The losses row needs Perdas; the initial and final stresses are converted to MPa.
        if (mz.Laje.Perdas is { } pl)
            s.Valor("Perdas da laje", Num(pl.PercentualTotal, 1) + "%",
                $"σpi = {Num(Unidades.ParaMPa(pl.TensaoInicial), 0)} MPa → σp∞ = {Num(Unidades.ParaMPa(pl.TensaoFinal), 0)} MPa");
        s.Valor("Vigas", mz.Viga.Nome + ", " + mz.Viga.Armadura, $"{mz.Vigas} peças de {Num(mz.Viga.VaoM, 2)} m");
        s.Valor("Pilares do mezanino", $"{Num(mz.Pilar.B * 100, 0)}×{Num(mz.Pilar.H * 100, 0)} cm, {mz.BarrasDoPilar} {mz.BitolaDoPilar}",
            $"{mz.Pilares} pilares de {Num(d.CotaDoPisoM, 2)} m");
        // These reactions are the ones passed into the frame as corbel loads. They are printed
        // split into permanent and variable parts, with the eccentricity from the column axis.
        s.Valor("No pilar do galpão", Num(mz.ReacaoG, 1) + " kN (G) + " + Num(mz.ReacaoQ, 1) + " kN (Q)",
            $"num pórtico interno, a {Num(mz.Excentricidade, 2)} m do eixo — entram no pórtico como cargas no consolo");
        // The slab, beam and column are verified in that order, followed by the extra corbel on
        // the shed column when it exists.
        s.Verificar(mz.VerificacaoDaLaje);
        s.Verificar(mz.VerificacaoDaViga);
        s.Verificar(mz.VerificacaoDoPilar);
        // O consolo que o mezanino acrescenta no pilar do pórtico.
        if (c.ConsoloDoMezanino is not null)
            s.Verificar(c.ConsoloDoMezanino);
    }

    private static void Seguranca(Memorial m, GalpaoCalculado c)
    {
        var s = m.Secao("Durabilidade, incêndio e vibração");
        var p = c.Projeto;
        s.Texto("Durabilidade pela NBR 6118:2014 (seções 6 e 7) e pela NBR 9062:2017 (9.2.1.1): " +
            "a classe de agressividade decide o concreto mínimo e a relação água/cimento (tabela 7.1) " +
            "e o cobrimento nominal (tabela 7.2); a fábrica com controle rigoroso reduz 5 mm (Δc = 5 mm, 7.4.7.4 e " +
            "9.2.1.1.1) e, com fck ≥ 40 MPa e a/c ≤ 0,45, mais 5 mm (9.2.1.1.2), respeitados os pisos de lá. " +
            "Cada peça de concreto foi calculada com o cobrimento exigido.");
        // The cover note shows Δc = 5 mm for factory control and 10 mm for any other control. The
        // water/cement suffix is added only when AguaCimentoAte045 is true.
        s.Valor("Classe de agressividade", p.Durabilidade.Classe.ToString(),
            (p.Durabilidade.Controle == ControleDoCobrimento.Fabrica ? "controle de fábrica, Δc = 5 mm" : "obra corrente, Δc = 10 mm") +
            (p.Durabilidade.AguaCimentoAte045 ? "; concreto de fábrica com a/c ≤ 0,45" : ""));
        // The property pattern writes the durability check only when it exists and holds at least
        // one verification.
        if (c.Durabilidade is { Verificacoes.Count: > 0 } dur)
            s.Verificar(dur);
        // A null Incendio produces an emphasized "not verified" line instead of the fire block.
        // The same null test changes the fire sentence in Limites.
        var inc = c.Incendio;
        if (inc is null)
            s.Texto("Segurança contra incêndio: NÃO VERIFICADA — os dados de incêndio não foram informados (etapa \"Incêndio e durabilidade\").", true);
        else
        {
            s.Texto("Segurança contra incêndio: o TRRF pela NBR 14432 (Tabela A), com as isenções e reduções " +
                "da Instrução Técnica 08/2018 do Corpo de Bombeiros de São Paulo, que reproduz a tabela da norma " +
                "— o regulamento do estado da obra pode pedir outro valor, e então ele é o informado. " +
                "Pilar metálico pela NBR 14323:2013 (método simplificado: incêndio-padrão ISO 834, temperatura " +
                "uniforme na seção, fatores de redução da tabela 1, esforços = 70% dos das combinações últimas " +
                "sem vento); pilar de concreto pelo método analítico da NBR 15200:2012, com μfi = 0,7.");
            // An exempt building prints "isento"; otherwise the required time prints in minutes.
            // Each reasoning step follows as a bullet.
            s.Valor("TRRF", inc.Trrf.Isento ? "isento" : $"{inc.Trrf.Minutos} min", inc.Trrf.Base);
            foreach (var passo in inc.Trrf.Passos)
                s.Texto("• " + passo);
            // The roof exemption bullet appears only when the roof is exempt and the building as a
            // whole is not.
            if (inc.Trrf.CoberturaIsenta && !inc.Trrf.Isento)
                s.Texto("• A cobertura é isenta (A.2.4): não é piso, não é rota de fuga e o colapso dela não " +
                    "compromete as paredes nem a estrutura principal — confirmação do projetista.");
            // The protection row needs both a material and a thickness, and the material
            // properties are printed with the reference caveat.
            if (inc.Protecao is { } pr && inc.EspessuraDaProtecaoMm is { } esp)
                s.Valor("Proteção do pilar", pr.Nome + ", " + Num(esp, 0) + " mm",
                    $"ρ = {Num(pr.Massa, 0)} kg/m³, λ = {Num(pr.Condutividade, 2)} W/m°C, c = {Num(pr.CalorEspecifico, 0)} J/kg°C " +
                    $"(referência da literatura — use as do fabricante)");
            if (inc.TemperaturaDoAco is { } tp)
                s.Valor("Temperatura do aço no TRRF", Num(tp, 0) + " °C");
            if (inc.Pilar is not null)
                s.Verificar(inc.Pilar);
            // Each pending item becomes an emphasized alert prefixed "PENDENTE".
            foreach (var pend in inc.Pendencias)
                s.Alertar("PENDENTE — " + pend, true);
        }
        // A vibração do piso do mezanino, pela NBR 6118, 23.3.
        if (c.Mezanino?.VerificacaoDaVibracao is { } vib)
        {
            // The vibration block is read through the mezzanine, so it appears only when a
            // mezzanine exists and its vibration check was produced.
            s.Texto("Vibração do piso do mezanino pela NBR 6118:2014, 23.3: a frequência própria, tirada do deslocamento " +
                "imediato da laje somado ao da viga (as duas biapoiadas, massa g + ψ₁·q), tem de passar de 1,2·fcrit. " +
                "A viga do mezanino foi dimensionada também para isso.");
            s.Verificar(vib);
        }
    }

    /// <summary>
    /// As ligações dimensionadas no modelo, cada uma com os seus parafusos e a chapa verificada
    /// combinação por combinação, pela NBR 8800 (6.3 e 6.5) e pelo efeito de alavanca de 6.3.5.2.
    /// </summary>
    private static void Ligacoes(Memorial m, GalpaoCalculado c)
    {
        var li = c.Ligacoes;
        // Without connection results there is no section. Totals, the critical connections and the
        // warnings all come from the same object.
        if (li is null)
            return;
        var s = m.Secao("Ligações");
        s.Texto("Cada ligação dimensionada com os esforços da análise, combinação a combinação, pela NBR 8800:2008 " +
            "(seção 6: parafusos com a Tabela 14 e os espaçamentos, o efeito de alavanca pela opção (a) de 6.3.5.2, " +
            "as chapas de ligação de 6.5.3 a 6.5.5 e o colapso por rasgamento de 6.5.6) e, no apoio sobre o " +
            "pilar de concreto, pela NBR 9062:2017 (7.2.2.3 e 7.2.2.4) e pela NBR 6118:2014 (ancoragem). A chapa de " +
            "nó trabalha pela largura de Whitmore — hipótese da literatura, não da norma.");
        // Utilisation is a ratio printed as a percentage with no decimals, so 0.834 shows as 83 %.
        var linhas = li.Itens.Select(i => (IReadOnlyList<string>)[i.Nome, i.Quantidade.ToString(Pt), i.Resumo, Num(i.Aproveitamento * 100, 0) + "%"]).ToList();
        s.Grade(["Ligação", "Qtd.", "Detalhe", "Aprov."], linhas);
        s.Valor("Chapas das ligações", Num(li.MassaDeChapasKg, 0) + " kg");
        s.Valor("Parafusos", $"{li.Parafusos} un ({Num(li.MassaDeParafusosKg, 0)} kg)");
        // The anchor bolt row is written only when at least one anchor bolt was counted.
        if (li.Chumbadores > 0)
            s.Valor("Chumbadores", $"{li.Chumbadores} un ({Num(li.MassaDeChumbadoresKg, 0)} kg)");
        s.Texto("A ligação mais solicitada de cada tipo, com a conta:");
        // Only the most loaded connection of each type gets its full verification; all the others
        // stay as grid rows.
        foreach (var critica in li.Criticas)
            s.Verificar(critica.Verificacao);
        foreach (var aviso in li.Avisos)
            s.Alertar(aviso);
    }

    private static void ListaDeMaterial(Memorial m, GalpaoCalculado c)
    {
        var s = m.Secao("Lista de material");
        // Quantity, length and paint area print a dash when zero or negative, while mass is always
        // printed, so a line with only a mass still shows its weight.
        var linhas = c.ListaDeMaterial.Select(i => (IReadOnlyList<string>)[i.Peca, i.Perfil,
            i.Quantidade > 0 ? i.Quantidade.ToString(Pt) : "—",
            i.ComprimentoTotal > 0 ? Num(i.ComprimentoTotal, 1) + " m" : "—",
            Num(i.MassaTotal, 0) + " kg",
            i.AreaDePinturaM2 > 0 ? Num(i.AreaDePinturaM2, 0) + " m²" : "—"]).ToList();
        s.Grade(["Peça", "Perfil", "Qtd.", "Comprimento", "Massa", "Pintura"], linhas);
        // These three totals repeat the headline figures of the summary section from the same
        // fields, so the two places cannot disagree.
        s.Valor("Massa total de aço", Num(c.MassaDeAco, 0) + " kg");
        s.Valor("Consumo por m² de galpão", Num(c.ConsumoPorM2, 1) + " kg/m²");
        s.Valor("Área de pintura", Num(c.AreaDePinturaM2, 0) + " m²");
        s.Alertar("As linhas marcadas como estimativa (as correntes) não saem de cálculo. As chapas, " +
            "os parafusos e os chumbadores saem das ligações dimensionadas. Telhas, calhas e " +
            "contraventamento entram à parte.");
    }

    private static void Limites(Memorial m, GalpaoCalculado c, GalpaoEspacialCalculado? espacial)
    {
        var s = m.Secao("Hipóteses e limites do cálculo");
        s.Texto("O que este cálculo cobre e o que ele NÃO cobre, para que ninguém descubra na obra:");
        // The first bullet depends on whether a spatial result was passed, the same test used by
        // the bracing bullet below.
        s.Texto(espacial is null
            ? "• Análise ELÁSTICA LINEAR de pórtico PLANO. A conferência espacial (o galpão inteiro, " +
              "com o contraventamento) não foi feita para este cálculo. Não há análise dinâmica."
            : "• Dimensionamento pelo pórtico PLANO, conferido pelo galpão inteiro no ESPAÇO (seção " +
              "própria), em segunda ordem. Análise elástica; não há análise dinâmica.");
        s.Texto("• Efeitos de segunda ordem: no pilar de concreto, pelo pilar-padrão (curvatura " +
            "aproximada até λ = 90; M-N-1/r com fluência até 140; o método geral não é feito); nas " +
            "barras de aço, pelo comprimento de flambagem (no pórtico de joelho rígido, K pelo ábaco " +
            "de pórtico deslocável). Não há análise P-Δ rigorosa nem o método da amplificação dos " +
            "esforços (MAES) da NBR 8800:2008.");
        s.Texto("• A flambagem DISTORCIONAL dos perfis Ue e Ze é calculada pelas faixas finitas (o " +
            "segundo mínimo da curva de assinatura), com as resistências de 9.7.3 e 9.8.2.3 da NBR " +
            "14762:2010. Quando a curva não separa o modo distorcional do local, volta o critério " +
            "geométrico (D/bf), e o programa AVISA.");
        // Math.Max clamps a negative setting to 0, so the text never prints a negative count of
        // purlins between braces.
        s.Texto($"• Travamentos fora do plano adotados: banzo superior nas terças; banzo inferior " +
            $"e mesa inferior da viga a cada {Math.Max(0, c.Projeto.MaosFrancesasACadaTercas)} " +
            $"terça(s), por mãos-francesas ou linhas de travamento — que TÊM de existir na obra.");
        // The fire sentence follows c.Incendio, matching the "not verified" line written in the
        // safety section.
        s.Texto("• Não são verificados: sismo, a fadiga fora da viga de rolamento e a vibração fora do " +
            "piso do mezanino. " +
            (c.Incendio is null ? "A segurança contra incêndio não foi verificada (dados não informados)." :
             "Em incêndio, só os pilares são verificados (a cobertura isenta por A.2.4); o mezanino e as ligações ficam com o projetista."));
        s.Texto(espacial is null
            ? "• O contraventamento de cobertura e de fachada é indispensável e NÃO está dimensionado aqui — faça a conferência espacial (etapa \"Galpão em 3D\")."
            : "• O contraventamento, os pilares de empena e as longarinas estão dimensionados na análise " +
              "espacial; a ponta da barra do contraventamento também (a orelha). As ligações dos pilares " +
              "de empena, das escoras, das mãos-francesas e das longarinas não.");
        s.Texto("• Ligações: o nó da tesoura pela largura de Whitmore com K = 0,65 na chapa comprimida " +
            "(hipótese da literatura); a chapa fina (< 3 mm) soldada ou parafusada pela NBR 8800, e não " +
            "pela NBR 14762; os enrijecedores do pilar no joelho prescritos, sem a conta das forças " +
            "localizadas (5.7); o cone de arrancamento dos chumbadores no concreto não calculado (a " +
            "ancoragem é a da NBR 6118).");
        s.Texto("• A capacidade geotécnica da fundação não é calculada.");
        s.Texto("• Flambagem lateral com torção: Cb calculado pelo diagrama de momentos do trecho " +
            "destravado em cada combinação, limitado a 3,0 e aplicado só na faixa elástica (NBR 8800:2024); 1,0 nos balanços de ponta livre.");
        // Warnings collected during the calculation come last, just before the closing
        // responsibility alert, which is written with the emphasis flag set.
        foreach (var aviso in c.AvisosDoCalculo)
            s.Alertar(aviso);
        s.Alertar("Este memorial foi gerado pelo RaltaVik. A responsabilidade técnica pelo projeto, pela " +
            "adequação das hipóteses e pela conferência dos resultados é do profissional habilitado que o assina.", true);
    }
}
