/*
 * Builds and runs a validation battery. Each case pairs an expected number obtained outside the
 * program (a closed-form mechanics result, a design-code formula evaluated by hand, or a published
 * worked example) with a deferred call into the program. Montar assembles the list once, when
 * Casos is first initialised. It computes the expected values right away and keeps the program
 * calls as lambdas that run only when a case is run. RodarTodos runs every case, and ComoDocumento
 * turns those results into a Memorial: a summary, then one table plus notes per area, then an
 * optional table for reference buildings. The private helpers build small models or redo code
 * formulas, all in kN, metres and kPa (E = 200e6).
 */
using System.Globalization;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Reporting;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Validacao;

/// <summary>
/// O manual de validação: cada caso compara um número que o RaltaVik devolve com um número que NÃO
/// vem dele — a solução exata da resistência dos materiais, a fórmula da norma refeita à parte com
/// os mesmos dados, ou um exemplo resolvido e publicado por terceiros, com a referência para quem
/// quiser conferir.
/// </summary>
public static class ManualDeValidacao
{
    /// <summary>
    /// pt-BR formatting is used for every number written into the document, so decimals take a
    /// comma and thousands a period: 1234.56 under N1 becomes "1.234,6".
    /// </summary>
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Os casos em ordem.</summary>
    public static IReadOnlyList<CasoDeValidacao> Casos { get; } = Montar();

    /// <summary>Roda a bateria toda: o que o programa devolve no momento, em cada caso.</summary>
    public static IReadOnlyList<ResultadoDoCaso> RodarTodos() =>
        Casos.Select(static c => c.Rodar()).ToList();

    /// <summary>O mesmo que <see cref="RodarTodos"/>, em documento, com os gabaritos (que moram fora
    /// do programa) contados junto quando são passados; com <paramref name="resultados"/>, a bateria já rodada.</summary>
    public static Memorial ComoDocumento(IReadOnlyList<GalpaoGabarito>? gabaritos = null,
        IReadOnlyList<ResultadoDoCaso>? resultados = null)
    {
        // The battery runs here only when the caller passed no results. Passing results that were
        // already computed avoids running every case a second time and keeps the document equal to
        // them.
        resultados ??= RodarTodos();
        var doc = new Memorial { Titulo = "Manual de validação do RaltaVik" };

        var resumo = doc.Secao("Sobre este manual");
        resumo.Texto("Cada caso compara um número calculado pelo RaltaVik com um número que NÃO sai do " +
            "programa: a solução exata da resistência dos materiais, a fórmula da norma refeita à parte " +
            "com os mesmos dados, ou um exemplo resolvido e publicado por terceiros — com a referência " +
            "para quem quiser conferir. A tolerância é o desvio relativo aceito; quando ela é maior que " +
            "o arredondamento, a razão está escrita no caso.");
        resumo.Valor("Casos", resultados.Count.ToString(Pt));
        resumo.Valor("Atendidos", resultados.Count(r => r.Passa).ToString(Pt),
            resultados.All(r => r.Passa) ? "todos" : "HÁ CASOS FORA DA TOLERÂNCIA");
        resumo.Valor("Programa", $"RaltaVik {doc.VersaoDoPrograma}");
        // This fixed alert is printed in every document, whatever the results are.
        resumo.Alertar("Os exemplos dos livros de referência (Pfeil; Fakury, Silva e Caldas; manuais do CBCA " +
            "e da ABCIC; El Debs) entram quando as edições estiverem disponíveis: sem o livro na mão, citar a " +
            "página de memória seria inventar a fonte.");

        // GroupBy keeps the groups in the order each area first appears, and keeps the case order
        // inside each group, so the sections follow the order of Montar. An area repeated further
        // down the list would join its first group rather than open a new section.
        foreach (var grupo in resultados.GroupBy(static r => r.Caso.Area))
        {
            var secao = doc.Secao(grupo.Key);
            // One row per case. A NaN obtained value prints "erro" and a non-finite deviation
            // prints a dash, so such a case still gets a full row. Deviation and tolerance are
            // relative values multiplied by 100 and shown with up to three decimals.
            secao.Grade(["Caso", "O que se calcula", "Esperado", "RaltaVik", "Desvio", "Situação"],
                grupo.Select(r => (IReadOnlyList<string>)new[]
                {
                    r.Caso.Id,
                    $"{r.Caso.Titulo} — {r.Caso.Grandeza}",
                    Formatar(r.Caso.Esperado),
                    double.IsNaN(r.Obtido) ? "erro" : Formatar(r.Obtido),
                    double.IsFinite(r.Desvio)
                        ? $"{r.Desvio * 100:0.###}% (≤ {r.Caso.Tolerancia * 100:0.###}%)"
                        : "—",
                    r.Passa ? "OK" : "FORA",
                }).ToList());
            // After the table, each case gets a note with its source kind and reference. When the
            // case has an observation, the note appends it as the reason for the tolerance.
            foreach (var r in grupo)
            {
                // Any source type other than the exact-solution and hand-calculation ones falls
                // into the default arm and is labelled as a published example.
                var origem = r.Caso.Tipo switch
                {
                    TipoDeFonte.SolucaoExata => "solução exata",
                    TipoDeFonte.ContaANorma => "conta à mão pela norma",
                    _ => "exemplo publicado",
                };
                secao.Texto($"{r.Caso.Id} ({origem}): {r.Caso.Fonte}." +
                    (r.Caso.Observacao.Length > 0 ? " Tolerância de " + r.Caso.Observacao + "." : ""));
                // Erro is tested through Length, so it must be non-null. A non-empty message
                // becomes a serious alert under the note.
                if (r.Erro.Length > 0)
                    secao.Alertar(r.Caso.Id + ": " + r.Erro, grave: true);
            }
        }

        // The reference-building section is always written; with no buildings it only explains
        // what a reference building is.
        var gab = doc.Secao("Galpões-gabarito da Ortalis");
        if (gabaritos is null || gabaritos.Count == 0)
        {
            gab.Texto("Nenhum galpão-gabarito cadastrado ainda. Um gabarito é um galpão real já calculado " +
                "por engenheiro ou por outro programa, com os resultados de referência (aço total, perfis, " +
                "reações), que o RaltaVik tem de reproduzir dentro da tolerância declarada. Eles entram " +
                "como arquivos na pasta de gabaritos, sem nome de cliente.");
        }
        else
        {
            // Each reference building can yield several checked quantities. SelectMany flattens
            // them into a single table and repeats the building name on each row, with deviations
            // shown to one decimal.
            gab.Grade(["Gabarito", "Grandeza", "Referência", "RaltaVik", "Desvio", "Situação"],
                gabaritos.SelectMany(static g => g.Conferir().Select(x => (IReadOnlyList<string>)new[]
                {
                    g.Nome,
                    x.Grandeza,
                    Formatar(x.Esperado),
                    Formatar(x.Obtido),
                    $"{x.Desvio * 100:0.#}% (≤ {x.Tolerancia * 100:0.#}%)",
                    x.Passa ? "OK" : "FORA",
                })).ToList());
        }
        return doc;
    }

    /// <summary>
    /// Precision depends on magnitude and is chosen from the absolute value, so a negative number
    /// formats like its positive: 786 → "786,0", 22.5 → "22,500", 0.9283 → "0,9283".
    /// </summary>
    private static string Formatar(double v) =>
        Math.Abs(v) >= 100 ? v.ToString("N1", Pt)
            : Math.Abs(v) >= 1 ? v.ToString("N3", Pt)
            : v.ToString("N4", Pt);

    /// <summary>
    /// This is expression-bodied, so every read builds a new SteelProfile from the millimetre
    /// dimensions. The analysis models and the exact formulas of the cases both take P.Ix and P.Iy
    /// from it, so both sides use the same section.
    /// </summary>
    private static SteelProfile W200 =>
        SteelProfile.De(ISectionShape.Mm("W 200x26,6", 207, 133, 5.8, 8.4), SteelGrade.A572_50);

    // ---- a bateria: um lugar só, para a tela e o documento não divergirem ----

    private static List<CasoDeValidacao> Montar()
    {
        int n = 1;
        // Id captures n and post-increments it, which gives V-01, V-02, … in the order Add is
        // called, once per loop iteration. Ids therefore depend on position: inserting or removing
        // a case renumbers every case after it. The list as written yields V-01 to V-45.
        string Id() => $"V-{n++:00}";
        var casos = new List<CasoDeValidacao>();

        // ============ análise estrutural, contra a resistência dos materiais ============
        casos.Add(new CasoDeValidacao(Id(), "Análise",
            "Viga biapoiada, carga distribuída — momento no meio do vão",
            "Solução exata: M = q·L²/8, com q = 10 kN/m e L = 6 m",
            TipoDeFonte.SolucaoExata, "M (kN·m)", 10 * 6 * 6.0 / 8, 0.001,
            () => MomentoMaximo(Viga(6, 10, Apoio.Fixo, Apoio.Movel))));

        // With E = 200e6 kPa and Ix in m⁴ the formula gives metres, so both sides are multiplied
        // by 1000 to get mm. The model side reads the largest vertical displacement of the
        // 12-element beam.
        casos.Add(new CasoDeValidacao(Id(), "Análise",
            "Viga biapoiada, carga distribuída — flecha no meio do vão",
            "Solução exata: δ = 5·q·L⁴/(384·E·I), W 200×26,6",
            TipoDeFonte.SolucaoExata, "δ (mm)", 5 * 10 * 1296.0 / (384 * 200e6 * W200.P.Ix) * 1000, 0.001,
            () => Viga(6, 10, Apoio.Fixo, Apoio.Movel).DeslocamentoVerticalMaximo * 1000));

        // With both ends clamped, 10·36/12 = 30 kN·m at the supports. That exceeds the mid-span
        // value 10·36/24 = 15 kN·m, so the maximum over all elements picks the end moment.
        casos.Add(new CasoDeValidacao(Id(), "Análise",
            "Viga biengastada, carga distribuída — momento no engaste",
            "Solução exata: M = q·L²/12",
            TipoDeFonte.SolucaoExata, "M (kN·m)", 10 * 6 * 6.0 / 12, 0.001,
            () => MomentoMaximo(Viga(6, 10, Apoio.Engaste, Apoio.Engaste))));

        // The clamp is at x = 0 and the roller at x = 6 m, so R = 3·10·6/8 = 22.5 kN. The X > 1
        // filter keeps only the right-end reaction, and Single throws if the filter matches none
        // or more than one.
        casos.Add(new CasoDeValidacao(Id(), "Análise",
            "Viga engastada e apoiada, carga distribuída — reação no apoio simples",
            "Solução exata: R = 3·q·L/8",
            TipoDeFonte.SolucaoExata, "R (kN)", 3 * 10 * 6 / 8.0, 0.001,
            () => Viga(6, 10, Apoio.Engaste, Apoio.Movel).Reacoes.Single(r => r.No.X > 1).Fy));

        // Tip deflection: 10·3³ = 270 over 3·E·Ix, converted to mm. The model is a single element
        // loaded at its free node.
        casos.Add(new CasoDeValidacao(Id(), "Análise",
            "Balanço com carga na ponta — flecha da ponta",
            "Solução exata: δ = P·L³/(3·E·I), P = 10 kN, L = 3 m",
            TipoDeFonte.SolucaoExata, "δ (mm)", 10 * 27.0 / (3 * 200e6 * W200.P.Ix) * 1000, 0.001,
            () => Balanco(3, 10).DeslocamentoVerticalMaximo * 1000));

        // With pinned bases, each column takes 5 kN of the 10 kN horizontal force. Over 4 m of
        // height that gives 20 kN·m at the knee.
        casos.Add(new CasoDeValidacao(Id(), "Análise",
            "Pórtico biarticulado simétrico, força horizontal no topo — momento no joelho",
            "Solução exata pela antissimetria: cada pilar leva H/2, M = H·h/2 (H = 10 kN, h = 4 m)",
            TipoDeFonte.SolucaoExata, "M (kN·m)", 10 * 4 / 2.0, 0.001,
            () => Portico(10, 4, 8)));

        // Three 10 kN loads on a symmetric span give R = 15 kN at each support. Cutting the second
        // panel and taking moments about the bottom node at x = 4 m gives 15·4 − 10·2 = 40 kN·m;
        // over the 2 m depth that is 20 kN in the top chord.
        casos.Add(new CasoDeValidacao(Id(), "Análise",
            "Treliça Pratt isostática — força no banzo superior do segundo painel",
            "Método das seções: N = (R·4 − P·2)/h = (15·4 − 10·2)/2, compressão",
            TipoDeFonte.SolucaoExata, "N (kN)", (15 * 4 - 10 * 2) / 2.0, 0.001,
            () => TrelicaPratt()));

        // ============ análise espacial ============
        casos.Add(new CasoDeValidacao(Id(), "Análise espacial",
            "Pilar biarticulado no espaço — carga crítica pelo eixo fraco",
            "Euler: Pcr = π²·E·Iy/L², L = 5 m (dez trechos, matriz geométrica consistente)",
            TipoDeFonte.SolucaoExata, "Pcr (kN)", Math.PI * Math.PI * 200e6 * W200.P.Iy / (5.0 * 5.0), 0.005,
            () => EulerNoEspaco(5)));

        // The bar runs along global x and is loaded in y, so it bends about the weak axis:
        // 5·27/(3·E·Iy), in mm.
        casos.Add(new CasoDeValidacao(Id(), "Análise espacial",
            "Balanço no espaço, força transversal no eixo fraco — deslocamento da ponta",
            "Solução exata: δ = P·L³/(3·E·Iy), P = 5 kN, L = 3 m",
            TipoDeFonte.SolucaoExata, "δ (mm)", 5 * 27.0 / (3 * 200e6 * W200.P.Iy) * 1000, 0.001,
            () => BalancoNoEspaco(3, 5)));

        // ============ a placa, contra Bryan ============
        const double b = 0.2, t = 0.002;
        // Plate bending stiffness D = E·t³/(12·(1 − ν²)) in kN·m, with E in kPa: 200e6·8e-9 = 1.6,
        // and 1.6/10.92 ≈ 0.1465.
        double rigidezDaPlaca = 200e6 * t * t * t / (12 * (1 - 0.3 * 0.3));
        // σcr = 4·π²·0.1465/(0.04·0.002) ≈ 72,300 kPa, divided by 1000 to about 72.3 MPa. The
        // strip result on the model side is divided the same way.
        casos.Add(new CasoDeValidacao(Id(), "Análise espacial",
            "Placa apoiada nas quatro bordas, compressão uniforme — faixas finitas",
            "Bryan: σcr = 4·π²·D/(b²·t), b = 200 mm, t = 2 mm, ν = 0,3",
            TipoDeFonte.SolucaoExata, "σcr (MPa)", 4 * Math.PI * Math.PI * rigidezDaPlaca / (b * b * t) / 1000, 0.01,
            () => PlacaDeBryan(b, t) / 1000,
            "Oito faixas na largura e a meia-onda varrida: o mínimo cai a menos de 1% da solução exata."));

        // ============ a norma, conta feita à parte ============
        SteelProfile w = W200;
        // Of the cases below, only the shear expected value reads fy directly.
        double fy = w.Aco.Fy;
        // The expected value is CompressaoDaNorma for 3 m. The model side asks the check for its
        // compression resistance on a 3 m bar with 3 m unbraced lengths under a unit axial design
        // force.
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "Compressão de W 200×26,6 com 3 m nos dois eixos (A572 Gr. 50)",
            "Conta à mão, NBR 8800:2008, 5.3: Ne,y = π²·E·Iy/L²; λ₀ = √(A·fy/Ne); χ = 0,658^λ₀²; " +
            "Nc,Rd = χ·A·fy/1,10 (Q = 1: bf/2tf e h/tw abaixo dos limites)",
            TipoDeFonte.ContaANorma, "Nc,Rd (kN)", CompressaoDaNorma(w, 3), 0.002,
            () => Resistencia(Nbr8800Check.Verificar(BarraDe(w, 3, 3), new EsforcosDeCalculo(0, 1, 0, 0, 0)), "Compressão")));

        // Each unbraced length gets its own case and id. The observation text is chosen by lb >
        // 4.0 alone, not by comparing λ with λr, so it has to be kept consistent by hand if the
        // lengths change.
        foreach (var lb in new[] { 2.5, 6.0 })
        {
            casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
                $"FLT de W 200×26,6 com {lb.ToString("0.#", Pt)} m destravados (Cb = 1)",
                "Conta à mão, NBR 8800:2008, Anexo G: λ = Lb/ry; λp = 1,76·√(E/fy); λr pela fórmula de β₁; " +
                "faixa inelástica ou Mcr = π²·E·Iy/Lb²·√(Cw/Iy·(1 + 0,039·J·Lb²/Cw)); MRd = Mrk/1,10",
                TipoDeFonte.ContaANorma, "MRd (kN·m)", FltDaNorma(w, lb), 0.002,
                () => Resistencia(Nbr8800Check.Verificar(BarraDe(w, lb, lb), new EsforcosDeCalculo(0, 0, 1, 0, 0)), "Flexão em x"),
                lb > 4.0 ? "faixa elástica — o caso que o defeito de unidade escondia" : "faixa inelástica"));
        }

        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "Cortante de W 200×26,6",
            "Conta à mão, NBR 8800:2008, 5.4.3: h/tw < 1,10·√(kv·E/fy) ⇒ VRd = 0,6·d·tw·fy/1,10",
            TipoDeFonte.ContaANorma, "VRd (kN)", 0.6 * w.I!.D * w.I!.Tw * fy / 1.10, 0.002,
            () => Resistencia(Nbr8800Check.Verificar(BarraDe(w, 3, 3), new EsforcosDeCalculo(0, 0, 0, 0, 1)), "Cortante")));

        // ============ a norma, contra exemplos que NÃO são nossos — exemplo publicado ============
        var w150 = SteelProfile.De(ISectionShape.Mm("W 150x37,1", 162, 154, 8.1, 11.6), SteelGrade.A36);
        // Lengths are passed as effective lengths KL. Here ly = 0.001 m represents a bar braced
        // about its weak axis, so only the 3 m strong-axis length matters.
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "W 150×37,1 (A36), 3 m rotulado, travado no eixo fraco — compressão",
            "Pfeil, W.; Pfeil, M. Estruturas de Aço: dimensionamento prático, 8ª ed., LTC, 2009 " +
                "(NBR 8800:2008), problema 5.8.1a, p. 139",
            TipoDeFonte.ExemploPublicado, "Nc,Rd (kN)", 982.1, 0.025,
            () => CompressaoDoLivro(w150, 3, 0.001),
            "2,5%: o programa não modela os raios de concordância do laminado (A = 46,97 cm² contra 47,8 " +
                "da tabela do livro), e o livro lê χ na tabela"));
        // Both axes are unbraced over 3 m, so the weak axis governs.
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "W 150×37,1 (A36), 3 m rotulado, sem travamento — compressão",
            "Pfeil, W.; Pfeil, M. Estruturas de Aço: dimensionamento prático, 8ª ed., LTC, 2009 " +
                "(NBR 8800:2008), problema 5.8.1b, p. 140",
            TipoDeFonte.ExemploPublicado, "Nc,Rd (kN)", 786, 0.025,
            () => CompressaoDoLivro(w150, 3, 3),
            "2,5%: o programa não modela os raios de concordância do laminado (A = 46,97 cm² contra 47,8 " +
                "da tabela do livro), e o livro lê χ na tabela"));
        // K = 2 on 3 m enters as a 6 m effective length in both axes; K is never passed on its
        // own.
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "W 150×37,1 (A36), 3 m engastado e livre (K = 2) — compressão",
            "Pfeil, W.; Pfeil, M. Estruturas de Aço: dimensionamento prático, 8ª ed., LTC, 2009 " +
                "(NBR 8800:2008), problema 5.8.2, p. 140",
            TipoDeFonte.ExemploPublicado, "Nc,Rd (kN)", 308, 0.025,
            () => CompressaoDoLivro(w150, 6, 6),
            "2,5%: o programa não modela os raios de concordância do laminado (A = 46,97 cm² contra 47,8 " +
                "da tabela do livro), e o livro lê χ na tabela"));
        // K = 0.7 on 3 m enters as 2.1 m in both axes.
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "W 150×37,1 (A36), 3 m engastado e rotulado (K = 0,7) — compressão",
            "Pfeil, W.; Pfeil, M. Estruturas de Aço: dimensionamento prático, 8ª ed., LTC, 2009 " +
                "(NBR 8800:2008), problema 5.8.2, p. 140",
            TipoDeFonte.ExemploPublicado, "Nc,Rd (kN)", 921, 0.025,
            () => CompressaoDoLivro(w150, 2.1, 2.1),
            "2,5%: o programa não modela os raios de concordância do laminado (A = 46,97 cm² contra 47,8 " +
                "da tabela do livro), e o livro lê χ na tabela"));

        // The welded shape is made by copying the shape record with Soldado set, using a with
        // expression; the record returned by ISectionShape.Mm is not changed.
        var vs500 = SteelProfile.De(ISectionShape.Mm("VS 500x86", 500, 250, 6.3, 16) with { Soldado = true }, SteelGrade.Mr250);
        // An unbraced length of 0.001 m through FlexaoDoLivro gives the moment of a beam that is
        // fully restrained laterally.
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "VS 500×86 (MR250) contido lateralmente — momento resistente",
            "Pfeil, W.; Pfeil, M. Estruturas de Aço: dimensionamento prático, 8ª ed., LTC, 2009 " +
                "(NBR 8800:2008), problema 6.5.1b, p. 184",
            TipoDeFonte.ExemploPublicado, "MRd (kN·m)", 518.4, 0.002,
            () => FlexaoDoLivro(vs500, 0.001)));
        // Shear resistance of the VS 500 on a 3 m bar under a unit shear force. The tolerance is
        // 1% because of the Cv rounding named in the observation.
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "VS 500×86 (MR250) — cortante sem enrijecedores (faixa inelástica)",
            "Pfeil, W.; Pfeil, M. Estruturas de Aço: dimensionamento prático, 8ª ed., LTC, 2009 " +
                "(NBR 8800:2008), problema 6.5.3, p. 186",
            TipoDeFonte.ExemploPublicado, "VRd (kN)", 404, 0.010,
            () => Resistencia(Nbr8800Check.Verificar(BarraDe(vs500, 3, 3),
                new EsforcosDeCalculo(0, 0, 0, 0, 1)), "Cortante"),
            "1%: o livro arredonda Cv para 0,94 (λp/λ = 0,9365)"));
        var vs400 = SteelProfile.De(ISectionShape.Mm("VS 400x49", 400, 200, 6.3, 9.5) with { Soldado = true }, SteelGrade.Mr250);
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "VS 400×49 (MR250) — momento de plastificação (Z = 970,6 cm³)",
            "Pfeil, W.; Pfeil, M. Estruturas de Aço: dimensionamento prático, 8ª ed., LTC, 2009 " +
                "(NBR 8800:2008), problema 6.5.8, p. 194",
            TipoDeFonte.ExemploPublicado, "MRd (kN·m)", 220.5, 0.002,
            () => FlexaoDoLivro(vs400, 0.001)));
        var ps500 = SteelProfile.De(ISectionShape.Mm("PS 500x89", 500, 300, 8, 12.5) with { Soldado = true }, SteelGrade.Ar350);
        // The same restrained-beam path as the VS cases, now with 350 MPa steel and a welded
        // flange, so the flange local buckling branch with kc is the one being exercised.
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "PS 500×89 (fy 350) contido lateralmente — mesa soldada semicompacta (FLM com kc)",
            "Fakury, R. H.; Silva, A. L. R. C.; Caldas, R. B. Dimensionamento de elementos estruturais de " +
                "aço e mistos de aço e concreto, apostila UFMG, versão 41 (NBR 8800:2008), exemplo 8.10.1, " +
                "p. 240–241",
            TipoDeFonte.ExemploPublicado, "MRd (kN·m)", 651.56, 0.002,
            () => FlexaoDoLivro(ps500, 0.001)));
        // The expected value is the bracket term 677.11 kN·m divided by γ = 1.10, about 615.6
        // kN·m. The program's isolated check uses Cb = 1, so that term governs, not Mpl.
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "PS 500×89 (fy 350) com 5 m destravados, Cb = 1 — FLT inelástica",
            "Fakury, R. H.; Silva, A. L. R. C.; Caldas, R. B. Dimensionamento de elementos estruturais de " +
                "aço e mistos de aço e concreto, apostila UFMG, versão 41 (NBR 8800:2008), exemplo 8.10.1, " +
                "p. 241–242: o termo entre colchetes de MRk = Cb·[Mpl − (Mpl − Mr)(λ − λp)/(λr − λp)] com os " +
                "números do livro (λ = 70,82; λp = 42,07; λr = 111,41) dá 67.711 kN·cm",
            TipoDeFonte.ExemploPublicado, "MRd (kN·m)", 677.11 / 1.10, 0.005,
            () => FlexaoDoLivro(ps500, 5.0),
            "o livro multiplica por Cb = 1,67 e cai no Mpl; com Cb = 1 (o que a conferência " +
                "isolada usa) manda o termo entre colchetes"));
        var pilar650 = SteelProfile.De(ISectionShape.Mm("PS 650x400", 650, 400, 8, 9.5) with { Soldado = true }, SteelGrade.A572_50);
        // lx = 10 m and ly = 5 m. BarraDe also sets LbLivre to 5 m, and the observation records
        // that torsion then uses the same length as out-of-plane flexure.
        casos.Add(new CasoDeValidacao(Id(), "NBR 8800",
            "Pilar soldado 650×400×8×9,5 (fy 345), mesa e alma esbeltas (Q = Qs·Qa) — compressão",
            "Fakury, R. H.; Silva, A. L. R. C.; Caldas, R. B. Dimensionamento de elementos estruturais de " +
                "aço e mistos de aço e concreto, apostila UFMG, versão 41 (NBR 8800:2008), exemplo 7.7.1, " +
                "p. 172–175 (KxLx = 10 m, KyLy = KzLz = 5 m)",
            TipoDeFonte.ExemploPublicado, "Nc,Rd (kN)", 1543, 0.015,
            () => CompressaoDoLivro(pilar650, 10, 5),
            "1,5%: o livro arredonda Q para 0,43 (0,4294) e lê χ = 0,908 na tabela. O exemplo 7.7.2 (torção " +
                "com 20 m e flexão com 5 m) não entra: o programa toma o comprimento de torção igual ao de " +
                "flexão fora do plano"));

        var u = ColdFormedShape.UsimplesMm(150, 50, 2);
        // Worked numbers, with Bw = 0.150 m, Bf = 0.050 m and t = 0.002 m at 250 MPa. The web flat
        // is 0.146 m with λp = 73/53.74 ≈ 1.358, so bef ≈ 0.090 m. Each flange flat is 0.048 m
        // with λp ≈ 1.362, so bef ≈ 0.0296 m. The lost area is 2·0.0185·0.002 + 0.056·0.002 ≈
        // 1.86e-4 m², or about 1.86 cm² off the gross area.
        casos.Add(new CasoDeValidacao(Id(), "NBR 14762",
            "Área efetiva de U 150×50×2,0 comprimido a 250 MPa",
            "Conta à mão, NBR 14762:2010, 9.2.2: bef = b·(1 − 0,22/λp)/λp, " +
                "λp = (b/t)/(0,95·√(k·E/σ)); mesas com k = 0,43 e alma com k = 4",
            TipoDeFonte.ContaANorma, "Aef (cm²)", AreaEfetivaDoU(u, 250e3) / 1e-4, 0.000001,
            () => SecaoEfetiva.Compressao(u, 250e3).Area / 1e-4));

        // The hand value follows KDoEnrijecedorDaNorma with a 90 mm flange, 8 mm lip, 2 mm
        // thickness and 250 MPa. The program call receives the same numbers plus 0.010, and only
        // the first element of its returned tuple is compared.
        casos.Add(new CasoDeValidacao(Id(), "NBR 14762",
            "Enrijecedor de borda insuficiente — coeficiente k da mesa",
            "",
            TipoDeFonte.ContaANorma, "k", KDoEnrijecedorDaNorma(), 1e-9,
            () => SecaoEfetiva.EnrijecedorDeBorda(0.09, 0.008, 0.010, 0.002, 250e3).Item1));

        var ue = ColdFormedShape.UenrijecidoMm(150, 60, 20, 2);
        // The expected value uses the program's own effective area, so this case tests only χ ≈ 1
        // and γ = 1.20 inside the check. A 0.05 m bar leaves almost no global buckling, and the 1%
        // tolerance absorbs what remains.
        casos.Add(new CasoDeValidacao(Id(), "NBR 14762",
            "Compressão de Ue 150×60×20×2,0 muito curto (sem flambagem global)",
            "Conta à mão, NBR 14762:2010, 9.7.2: χ ≈ 1 ⇒ Nc,Rd = Aef·fy/γ, com γ = 1,20",
            TipoDeFonte.ContaANorma, "Nc,Rd (kN)", SecaoEfetiva.Compressao(ue, 250e3).Area * 250e3 / 1.20, 0.01,
            () => Resistencia(Nbr14762Check.Verificar(BarraDe(SteelProfile.De(ue, SteelGrade.Zar250), 0.05, 0.05),
                new EsforcosDeCalculo(0, 1, 0, 0, 0)), "Compressão"),
            "1%: com 5 cm de comprimento o χ não é exatamente 1"));

        // ============ concreto, contra o artigo do fator de fragilidade ============
        foreach (var (fck, ex, h, asDoArtigo, fonte) in new[]
        {
            (40, 0.05, 0.20, 19.5845, "tabela 1"),
            (50, 0.05, 0.20, 16.1503, "tabela 1"),
            (40, 0.10, 0.40, 15.9331, "tabela 2"),
            (50, 0.10, 0.40, 12.8288, "tabela 2"),
        })
        {
            // Each tuple holds fck in MPa, the eccentricity, the section depth in the bending
            // direction, the published area per face and the table cited. Since Med = 2000·e, the
            // cases ask for 100 kN·m (e = 5 cm) and 200 kN·m (e = 10 cm) under Nd = 2000 kN.
            casos.Add(new CasoDeValidacao(Id(), "NBR 6118",
                $"Pilar 20×40 cm, Nd = 2.000 kN, e = {ex * 100:0} cm, C{fck} — armadura por face",
                "Souza, Santos e Oliveira (2024), “Avaliação da influência do novo fator de fragilidade " +
                    $"ηc na taxa de armadura de pilares”, Contribuciones a las Ciencias Sociales v.17 n.8, " +
                    $"DOI 10.55905/revconv.17n.8-260, {fonte} (NBR 6118:2023, com ηc)",
                TipoDeFonte.ExemploPublicado, "As (cm²)", asDoArtigo, 0.04,
                () => ArmaduraDoPilarDoArtigo(fck, ex, h),
                "4%: o programa integra o diagrama parábola-retângulo e o artigo usa o retângulo " +
                    "simplificado — dá de 1,9% a 3,3% mais aço, nunca menos"));
        }

        // (40/50)^(1/3) = 0.8^(1/3) ≈ 0.9283, compared within 0.02%.
        casos.Add(new CasoDeValidacao(Id(), "NBR 6118",
            "Fator de fragilidade ηc do C50",
            "Souza, Santos e Oliveira (2024), “Avaliação da influência do novo fator de fragilidade ηc na " +
                "taxa de armadura de pilares”, Contribuciones a las Ciencias Sociales v.17 n.8, DOI " +
                "10.55905/revconv.17n.8-260, tabela 1: ηc = 0,9283 (NBR 6118:2023: ηc = (40/fck)^(1/3))",
            TipoDeFonte.ExemploPublicado, "ηc", 0.9283, 0.0002,
            () => ConcreteGrade.C50.EtaC));

        // ============ vento, fator S₂, pressão dinâmica e S₃ ============
        var vento = new DadosDeVento { V0 = 45, Categoria = CategoriaDeTerreno.III, Classe = ClasseDaEdificacao.B };
        // At z = 10 m the power term is 1, so S₂ = 0.94·0.98 = 0.9212, compared within 1e-9.
        casos.Add(new CasoDeValidacao(Id(), "Vento",
            "Fator S₂ — categoria III, classe B, z = 10 m",
            "Conta à mão, NBR 6123:1988, tabela 2: S₂ = b·Fr·(z/10)^p = 0,94·0,98·1",
            TipoDeFonte.ContaANorma, "S₂", 0.94 * 0.98, 1e-9,
            () => Nbr6123.S2(vento, 10)));
        // S₁ = 1 and is left out of the product. S₂ = 0.9212·0.675^0.105 ≈ 0.884, so Vk =
        // 45·0.884·0.95 ≈ 37.8 m/s and q = 0.613·37.8² ≈ 875 N/m², or 0.875 kN/m² after dividing
        // by 1000. The with expression copies the wind data and sets only the group, which the
        // title calls group 4.
        casos.Add(new CasoDeValidacao(Id(), "Vento",
            "Pressão dinâmica — V₀ = 45 m/s, categoria III, classe B, z = 6,75 m, grupo 4",
            "Conta à mão, NBR 6123: Vk = V₀·S₁·S₂·S₃, S₂ = 0,94·0,98·(6,75/10)^0,105, S₃ = 0,95 (2023); " +
                "q = 0,613·Vk²",
            TipoDeFonte.ContaANorma, "q (kN/m²)", 0.613 * Math.Pow(45.0 * 0.94 * 0.98 * Math.Pow(0.675, 0.105) * 0.95, 2) / 1000, 1e-9,
            () => Nbr6123.PressaoDinamica(vento with { Grupo = GrupoDeSeguranca.BaixaOcupacao }, 6.75)));
        // Essencial is the group the title calls group 1.
        casos.Add(new CasoDeValidacao(Id(), "Vento",
            "Fator S₃ do grupo 1",
            "NBR 6123:2023, tabela do fator S₃: grupo 1 passou de 1,10 para 1,11 " +
                "(divulgado pela revisão)",
            TipoDeFonte.ExemploPublicado, "S₃", 1.11, 1e-9,
            () => Nbr6123.S3(GrupoDeSeguranca.Essencial)));

        // ============ ligações, contra um exemplo publicado ============
        casos.Add(new CasoDeValidacao(Id(), "Ligações",
            "Cisalhamento de parafuso M20 ASTM A325, rosca no plano de corte",
            "Exemplo de aplicação da NBR 8800:2024, 6.3.3.2: 0,45 × 314 mm² × 830 MPa / 1,35 ≈ 86,5 kN " +
                "(Master em Modelagem, “NBR 8800:2024 — principais mudanças”)",
            TipoDeFonte.ExemploPublicado, "Fv,Rd (kN)", 86.5, 0.01,
            () => Nbr8800Connections.CisalhamentoDoParafuso(0.02, ClasseDeParafuso.A325, comRoscaNoPlano: true, 1),
            "1%: o exemplo usa fub = 830 MPa e o programa, 825 MPa (o mínimo da ASTM A325)"));

        // ============ os modelos livres, contra a solução exata ============
        var w193 = ProfileCatalog.Buscar("W 200x19,3");
        // The expected value takes Ix from the same catalogue entry, "W 200x19,3", that the free
        // model's group names, so the model and the formula share one section.
        casos.Add(new CasoDeValidacao(Id(), "Estrutura livre",
            "Viga biapoiada desenhada como estrutura livre — flecha no meio do vão",
            "Solução exata: δ = 5·q·L⁴/(384·E·I), q = 10 kN/m, L = 6 m, W 200×19,3 " +
                "(a barra é partida em trechos na análise)",
            TipoDeFonte.SolucaoExata, "δ (mm)",
            5 * 10 * Math.Pow(6, 4) / (384 * 200e6 * w193.P.Ix) * 1000, 1e-3,
            () => FlechaDaVigaLivre(carga: 10, l: 6) * 1000));

        // A closed 4 × 3 m rectangle under 2 kN/m² must carry 24 kN down to the supports by
        // equilibrium.
        casos.Add(new CasoDeValidacao(Id(), "Estrutura livre",
            "Pano de carga de 4 × 3 m com 2 kN/m² — soma das reações",
            "Equilíbrio: R = q·A = 2 · 12",
            TipoDeFonte.SolucaoExata, "R (kN)", 2 * 4 * 3, 1e-6,
            () => ReacaoDoPano(soOCaibroDoMeio: false)));

        // The panel spans along x between the edge beams at x = 0 and x = 4 and the joist at x =
        // 2, which gives two 2 m spans. Half of each span goes to the joist: 2 m wide × 3 m × 2
        // kN/m² = 12 kN.
        casos.Add(new CasoDeValidacao(Id(), "Estrutura livre",
            "Pano unidirecional de 4 × 3 m — carga no caibro do meio",
            "Faixa de influência: a barra do meio leva a metade dos dois vãos de 2 m: 2 kN/m² · 2 m · 3 m",
            TipoDeFonte.SolucaoExata, "P (kN)", 2 * 2 * 3, 0.02,
            () => ReacaoDoPano(soOCaibroDoMeio: true),
            "O pano é repartido por pontos da superfície (60 divisões no lado maior): a faixa sai a menos " +
            "de 2% da exata, e a soma do pano é exata."));

        // ============ ancoragem, contra o relatório publicado do Hilti PROFIS Engineering ============
        casos.Add(new CasoDeValidacao(Id(), "Ancoragem",
            "Cone de concreto do grupo tracionado (EN 1992-4, 7.2.1.4)",
            "Relatório publicado do Hilti PROFIS Engineering 3.0.84 (h_n3rqw3rbpk): HIT-HY 200-A + HAS-U " +
                "5.8 M16, hef 80, C30/37 fissurado, h = 350, chapa 430 × 500, quatro chumbadores",
            TipoDeFonte.ExemploPublicado, "NRd,c (kN)", 36.879, 0.003,
            () => ModoDoHilti("Cone de concreto")));
        // Each resistance case reruns the whole anchorage check through ModoDoHilti and picks the
        // mode by name prefix. The prefix must match a mode name produced by the check, otherwise
        // First throws.
        casos.Add(new CasoDeValidacao(Id(), "Ancoragem",
            "Aderência com o cone do químico (EN 1992-4, 7.2.1.6)",
            "Relatório publicado do Hilti PROFIS Engineering 3.0.84 (h_n3rqw3rbpk): HIT-HY 200-A + HAS-U " +
                "5.8 M16, hef 80, C30/37 fissurado, h = 350, chapa 430 × 500, quatro chumbadores",
            TipoDeFonte.ExemploPublicado, "NRd,p (kN)", 43.499, 0.003,
            () => ModoDoHilti("Aderência com o cone")));
        casos.Add(new CasoDeValidacao(Id(), "Ancoragem",
            "Pryout do grupo (EN 1992-4, 7.2.2.4)",
            "Relatório publicado do Hilti PROFIS Engineering 3.0.84 (h_n3rqw3rbpk): HIT-HY 200-A + HAS-U " +
                "5.8 M16, hef 80, C30/37 fissurado, h = 350, chapa 430 × 500, quatro chumbadores",
            TipoDeFonte.ExemploPublicado, "VRd,cp (kN)", 73.766, 0.003,
            () => ModoDoHilti("Pryout")));
        // The 367 mm in the title is the right edge at 0.507 m minus the anchor column at x = 0.14
        // m. The left column is 0.41 − 0.11 = 0.30 m from its edge, and the "x+" prefix selects
        // the positive-x edge.
        casos.Add(new CasoDeValidacao(Id(), "Ancoragem",
            "Quebra da borda a 367 mm, com ψh,V (EN 1992-4, 7.2.2.5)",
            "Relatório publicado do Hilti PROFIS Engineering 3.0.84 (h_n3rqw3rbpk): HIT-HY 200-A + HAS-U " +
                "5.8 M16, hef 80, C30/37 fissurado, h = 350, chapa 430 × 500, quatro chumbadores",
            TipoDeFonte.ExemploPublicado, "VRd,c (kN)", 59.161, 0.003,
            () => ModoDoHilti("Quebra da borda x+")));
        // 157e-6 m² × 500e3 kPa = 78.5 kN characteristic. The reference value 52.333 kN is 78.5
        // divided by 1.5.
        casos.Add(new CasoDeValidacao(Id(), "Ancoragem",
            "Aço do chumbador na tração, classe 5.8 (EN 1992-4, 7.2.1.3)",
            "Relatório publicado do Hilti PROFIS Engineering 3.0.84 (h_n3rqw3rbpk): HIT-HY 200-A + HAS-U " +
                "5.8 M16, hef 80, C30/37 fissurado, h = 350, chapa 430 × 500, quatro chumbadores",
            TipoDeFonte.ExemploPublicado, "NRd,s (kN)", 52.333, 0.002,
            () => ModoDoHilti("Aço na tração")));
        // This case alone uses the variant with the U piece on the plate. It reads entry 0 of
        // Forcas as the most tensioned anchor, so the comparison depends on that ordering.
        casos.Add(new CasoDeValidacao(Id(), "Ancoragem",
            "Força no chumbador mais tracionado, chapa rígida com a área efetiva em volta do perfil U",
            "Relatório publicado do Hilti PROFIS Engineering 3.0.84 (h_n3rqw3rbpk): HIT-HY 200-A + HAS-U " +
                "5.8 M16, hef 80, C30/37 fissurado, h = 350, chapa 430 × 500, quatro chumbadores — a " +
                "\"equivalent rigid baseplate\"",
            TipoDeFonte.ExemploPublicado, "N (kN)", 9.155, 0.08,
            () => AncoragemDoHilti(true).Distribuicao.Forcas[0].N,
            "8%: com o perfil U 470 × 403 × 12 do relatório, só a faixa de largura c em volta das " +
                "paredes dele comprime o concreto (EN 1993-1-8, 6.2.5) — 8,60 kN, contra 8,10 com a chapa " +
                "inteira. O resto da diferença é a rigidez das molas: o PROFIS usa a rigidez do chumbador " +
                "dos ensaios e o fjd com kj = 3; aqui, Es·As e fck/(γc·γn)"));

        // Expected values are already computed at this point. Because Montar runs while Casos is
        // being initialised, an exception in any of those computations fails the type
        // initialisation of the whole class.
        return casos;
    }

    /// <summary>
    /// Returns the buckling factor of a pinned column under a 1 kN axial load. With that load, the
    /// factor equals the critical load in kN.
    /// </summary>
    private static double EulerNoEspaco(double l)
    {
        // Dez trechos de L/10, para a matriz geométrica da carga axial.
        var m = new Frame3D();
        // The base sets the first three flags and the sixth, while the loaded top sets only the
        // first two. The unit load acts along z, which is the bar axis.
        var atual = m.AcrescentarNo(0, 0, 0, new Apoio3D(true, true, true, false, false, true));
        for (int i = 1; i <= 10; i++)
        {
            // Node i sits at z = l·i/10. Only the tenth node gets a support; the nine below it are
            // free.
            var proximo = m.AcrescentarNo(0, 0, l * i / 10.0, i == 10 ? new Apoio3D(true, true, false, false, false, false) : null);
            m.AcrescentarBarra(atual, proximo, W200);
            atual = proximo;
        }
        var caso = m.Caso(TipoDeCarga.Permanente, "P");
        // A unit force along −z compresses the column through its axis.
        caso.Nodal(atual, new Vetor3(0, 0, -1));
        var combinacao = new Combinacao { Nome = "P", Estado = EstadoLimite.Ultimo };
        // A factor of 1 on the single case keeps the load at exactly 1 kN, so the returned factor
        // reads directly as Pcr.
        combinacao.Fatores[caso.Caso] = 1.0;
        // The consistent geometric matrix over ten elements is what allows the 0.5% tolerance
        // against Euler.
        return StiffnessSolver3D.FatorDeFlambagem(m, combinacao,
            new OpcoesDaAnalise3D { GeometricaConsistente = true });
    }

    private static double BalancoNoEspaco(double l, double p)
    {
        var m = new Frame3D();
        var engaste = m.AcrescentarNo(0, 0, 0, Apoio3D.Engaste);
        var livre = m.AcrescentarNo(l, 0, 0);
        m.AcrescentarBarra(engaste, livre, W200);
        var caso = m.Caso(TipoDeCarga.Permanente, "P");
        caso.Nodal(livre, new Vetor3(0, p, 0));
        var combinacao = new Combinacao { Nome = "P", Estado = EstadoLimite.Ultimo };
        combinacao.Fatores[caso.Caso] = 1.0;
        var r = StiffnessSolver3D.Resolver(m, combinacao);
        // The absolute value of Uy at the free node makes the result independent of the sign
        // convention. Multiplying by 1000 gives mm.
        return Math.Abs(r.Deslocamentos[livre.Id].Uy) * 1000;
    }

    // Bryan: placa apoiada nas quatro bordas, em oito faixas finitas, com a meia-onda varrida.
    private static double PlacaDeBryan(double b, double t)
    {
        // Splits the flat line of width b into pieces of b/8, giving eight strips across the
        // width.
        var linha = NordaVex.Structural.Sections.FaixasFinitas.Subdividir(
            [new PontoDaSecao(0, 0), new PontoDaSecao(b, 0)], b / 8);
        // Only the first and last nodes of the line get a support, with the first three flags set;
        // the interior nodes are free.
        var apoios = linha.Select((_, i) => i == 0 || i == linha.Count - 1
            ? new NordaVex.Structural.Sections.FaixasFinitas.Apoio(true, true, true, false)
            : NordaVex.Structural.Sections.FaixasFinitas.Apoio.Livre).ToList();
        // A unit stress at every node makes the curve's load factor the critical stress itself, in
        // kPa, which the case then divides by 1000.
        var unitaria = linha.Select(_ => 1.0).ToList();
        // The half-wave lengths swept come from MeiasOndas with these arguments, and Minimos[0] is
        // taken as the governing minimum of the curve.
        return NordaVex.Structural.Sections.FaixasFinitas
            .Curva(linha, t, unitaria, NordaVex.Structural.Sections.FaixasFinitas.MeiasOndas(0.05, 1.0, 61), apoios)
            .Minimos[0].Fator;
    }

    // ---- as contas à mão pela norma ----

    private static double CompressaoDaNorma(SteelProfile p, double l)
    {
        var s = p.P;
        // Uses the smaller of Ix and Iy with the same length for both axes, so the weak axis
        // always governs. Q = 1 is assumed.
        double ne = Math.PI * Math.PI * 200e6 * Math.Min(s.Ix, s.Iy) / (l * l);
        double lambda0 = Math.Sqrt(s.A * p.Aco.Fy / ne);
        // At λ₀ = 1.5 both branches give about 0.39 (0.658^2.25 ≈ 0.390 and 0.877/2.25 ≈ 0.390),
        // so the curve is continuous at the switch.
        double chi = lambda0 <= 1.5 ? Math.Pow(0.658, lambda0 * lambda0) : 0.877 / (lambda0 * lambda0);
        // A in m² times fy in kPa gives kN, which is then divided by γa1 = 1.10.
        return chi * s.A * p.Aco.Fy / 1.10;
    }

    private static double FltDaNorma(SteelProfile p, double lb)
    {
        var s = p.P;
        double e = 200e6;
        double fy = p.Aco.Fy;
        // The plastic moment is capped at 1.5·W·fy.
        double mpl = Math.Min(s.Zx * fy, 1.5 * s.Wx * fy);
        double mr = 0.7 * fy * s.Wx;
        double lambda = lb / s.Ry;
        // For fy = 345e3 kPa, λp = 1.76·√(200e6/345e3) ≈ 1.76·24.08 ≈ 42.4.
        double lambdaP = 1.76 * Math.Sqrt(e / fy);
        double beta1 = mr / (e * s.J);
        // λr depends on β₁, J, Iy, ry and Cw. Every quantity has to be in metres and kPa, or β₁ =
        // Mr/(E·J) loses its meaning.
        double lambdaR = 1.38 * Math.Sqrt(s.Iy * s.J) / (s.Ry * s.J * beta1)
            * Math.Sqrt(1 + Math.Sqrt(1 + 27 * s.Cw * beta1 * beta1 / s.Iy));
        // Three branches. Up to λp the section reaches Mpl; between λp and λr the moment falls
        // linearly from Mpl to Mr; beyond λr it is the elastic Mcr, with Cb = 1 throughout.
        double mrk = lambda <= lambdaP ? mpl
            : lambda <= lambdaR ? mpl - (mpl - mr) * (lambda - lambdaP) / (lambdaR - lambdaP)
            : Math.PI * Math.PI * e * s.Iy / (lb * lb) * Math.Sqrt(s.Cw / s.Iy * (1 + 0.039 * s.J * lb * lb / s.Cw));
        // The Min caps every branch at Mpl before dividing by 1.10.
        return Math.Min(mrk, mpl) / 1.10;
    }

    private static double AreaEfetivaDoU(ColdFormedShape u, double sigma)
    {
        double t = u.T;
        double Bef(double b, double k)
        {
            // The slenderness of one plate element under stress sigma. With k = 4 and 250 MPa,
            // √(4·200e6/250e3) ≈ 56.6.
            double lambdaP = b / t / (0.95 * Math.Sqrt(k * 200e6 / sigma));
            // Up to λp = 0.673 the full width is effective; above it, the reduced-width formula
            // applies.
            return lambdaP <= 0.673 ? b : b * (1 - 0.22 / lambdaP) / lambdaP;
        }
        // Flange and web flats are the outer dimensions less one and two thicknesses respectively.
        double mesa = u.Bf - t;
        double alma = u.Bw - 2 * t;
        // The loss is the ineffective width times t: two flanges with k = 0.43 plus one web with k
        // = 4. The lips of stiffened shapes are not included.
        double perda = 2 * (mesa - Bef(mesa, 0.43)) * t + (alma - Bef(alma, 4)) * t;
        // The effective area is the gross area of the shape minus that loss, in m².
        return u.Propriedades().A - perda;
    }

    private static double KDoEnrijecedorDaNorma()
    {
        double t = 0.002;
        double bf = 0.09;
        double d = 0.008;
        double sigma = 250e3;
        // Worked numbers: b/t = 45 and 0.623·√800 ≈ 17.62, so λp0 ≈ 2.554.
        double lambdaP0 = bf / t / (0.623 * Math.Sqrt(200e6 / sigma));
        // The first term gives ≈ 306·t⁴ and the second (56·2.554 + 5) ≈ 148·t⁴. The smaller,
        // 148·t⁴ ≈ 2.37e-9 m⁴, becomes Ia.
        double ia = Math.Min(399 * Math.Pow(t, 4) * Math.Pow(0.487 * lambdaP0 - 0.328, 3),
            Math.Pow(t, 4) * (56 * lambdaP0 + 5));
        // The lip's own inertia is d³·t/12 ≈ 8.53e-11 m⁴, so the ratio is ≈ 0.036 and stays below
        // the cap of 1.
        double razao = Math.Min(1, d * d * d * t / 12 / ia);
        // 0.582 − 0.122·2.554 ≈ 0.270, which is below 1/3, so the exponent is 1/3.
        double expoente = Math.Max(1.0 / 3, 0.582 - 0.122 * lambdaP0);
        // 3.57·0.036^(1/3) + 0.43 ≈ 3.57·0.330 + 0.43 ≈ 1.61. This is far from the cap of 4, which
        // is why the stiffener counts as insufficient.
        return Math.Min(4, 3.57 * Math.Pow(razao, expoente) + 0.43);
    }

    // ---- a ancoragem do relatório publicado ----

    private static AncoragemVerificada AncoragemDoHilti(bool comPerfil = false)
    {
        // Anchor data in metres and kPa: M16, 80 mm embedment, 157 mm² stressed area, and bond
        // strengths of 8.5 and 18 MPa for cracked and uncracked concrete.
        var produto = new ProdutoDeAncoragem
        {
            Id = "validacao-hit-hy-200-m16",
            Fabricante = "Hilti",
            Linha = "HIT-HY 200-A",
            Modelo = "HAS-U 5.8 M16",
            Tipo = TipoDeChumbador.Quimico,
            Diametro = 0.016,
            DiametroExterno = 0.016,
            Hef = 0.08,
            FuroNaChapa = 0.018,
            AreaResistente = 157e-6,
            Fyk = 400e3,
            Fuk = 500e3,
            GamaInst = 1,
            TauRkFissurado = 8500,
            TauRkNaoFissurado = 18000,
            ExpoenteDoFck = 0.1,
            Psi0Sus = 0.74,
        };
        // comPerfil changes only the plate: with it, a U piece of 403 × 470 mm with 12 mm walls
        // sits on the 430 × 500 plate; without it, the plate is bare. The four anchors lie on a
        // 0.25 × 0.2 m grid from x = −0.11 to 0.14, off-centre in x.
        var ligacao = new LigacaoAcoConcreto
        {
            Concreto = new ElementoDeConcreto
            {
                Fck = 30e3, Espessura = 0.35, BordaXNegativa = 0.41, BordaXPositiva = 0.507, Fissurado = true,
            },
            Chapa = comPerfil
                ? new ChapaDaAncoragem
                {
                    Largura = 0.43, Altura = 0.5, Espessura = 0.012, Graute = 0,
                    Aco = new SteelGrade("S 355", 355e3, 490e3),
                    FormaDaPeca = FormaDaPeca.PerfilU,
                    PecaLargura = 0.403, PecaAltura = 0.47, PecaEspessuraMesa = 0.012, PecaEspessuraAlma = 0.012,
                }
                : new ChapaDaAncoragem { Largura = 0.43, Altura = 0.5, Espessura = 0.012, Graute = 0 },
            Chumbador = Chumbador.DoProduto(produto),
            Posicoes =
            [
                new PosicaoDoChumbador(-0.11, -0.1),
                new PosicaoDoChumbador(0.14, -0.1),
                new PosicaoDoChumbador(-0.11, 0.1),
                new PosicaoDoChumbador(0.14, 0.1),
            ],
            Esforcos = new EsforcosNaAncoragem(1.5, 0.56, 0, 0, 4.8044, 0),
        };
        // Every call builds the product, the connection and the check again from scratch, so no
        // state is shared between calls.
        return VerificacaoDaAncoragem.Verificar(ligacao);
    }

    /// <summary>
    /// Always uses the variant without the U piece. The match is an ordinal StartsWith on the mode
    /// name, and First throws when no mode has that prefix.
    /// </summary>
    private static double ModoDoHilti(string nome) =>
        AncoragemDoHilti().Modos.First(m => m.V.Nome.StartsWith(nome, StringComparison.Ordinal)).V.Resistente;

    // ---- os modelos livres ----

    private static double FlechaDaVigaLivre(double carga, double l)
    {
        // Two nodes and one bar: the bar is split into segments inside the analysis, not in the
        // model. The two supports differ in their flags, and DivisorDaFlecha only sets the
        // span/250 limit, which does not enter the computed deflection.
        var modelo = new ModeloLivre
        {
            Nos =
            [
                new NoLivre(0, 0, 0) { Apoio = new Apoio3D(true, true, true, true, false, false) },
                new NoLivre(l, 0, 0) { Apoio = new Apoio3D(false, true, true, false, false, false) },
            ],
            Barras = [new BarraLivre(0, 1) { Grupo = "V", DivisorDaFlecha = 250 }],
            Grupos = [new GrupoLivre("V") { PerfilFixo = "W 200x19,3" }],
            Casos =
            [
                new CasoLivre("G", TipoDeCarga.Permanente)
                {
                    // Equal intensities at both ends along −Z in the global frame, spread over the
                    // length, give a uniform q.
                    Cargas = [new CargaNaBarra(0, new Vetor3(0, 0, -carga), new Vetor3(0, 0, -carga), ReferenciaDaCarga3D.GlobalNoComprimento)],
                },
            ],
            Opcoes = new OpcoesLivres { FatorCritico = false },
        };
        // Solicitante is divided by 1000 and the case multiplies it back by 1000, so the compared
        // number is in Solicitante's own unit, set against the expected value in mm.
        return CalculoLivre.Calcular(modelo).Barras[0].Flecha.Solicitante / 1000;
    }

    private static double ReacaoDoPano(bool soOCaibroDoMeio)
    {
        // A single bar template, with the group that fixes its profile, is reused for every bar
        // the editor creates.
        var barra = new BarraLivre(0, 0) { Grupo = "V" };
        var m = new ModeloLivre { Grupos = [new GrupoLivre("V") { PerfilFixo = "W 200x19,3" }] };
        // The five points close the 4 × 3 m rectangle at z = 3 by returning to the first corner.
        m = EditorLivre.Sequencia(m,
            [new Vetor3(0, 0, 3), new Vetor3(4, 0, 3), new Vetor3(4, 3, 3), new Vetor3(0, 3, 3), new Vetor3(0, 0, 3)],
            barra).Modelo;
        // Adds the middle joist at x = 2, which splits the panel into two 2 m spans.
        m = EditorLivre.NovaBarra(m, new Vetor3(2, 0, 3), new Vetor3(2, 3, 3), barra).Modelo;
        // Four columns from the ground up to each corner; pe with { Z = 3 } reuses the corner's x
        // and y.
        foreach (var pe in new[] { new Vetor3(0, 0, 0), new Vetor3(4, 0, 0), new Vetor3(4, 3, 0), new Vetor3(0, 3, 0) })
            m = EditorLivre.NovaBarra(m, pe, pe with { Z = 3 }, barra).Modelo;
        // Every node at ground level (Z below 1e-9) becomes a clamped support; the roof nodes
        // remain free.
        m = EditorLivre.AlterarNos(m, Enumerable.Range(0, m.Nos.Count).Where(i => m.Nos[i].Z < 1e-9),
            x => x with { Apoio = Apoio3D.Engaste }).Modelo;

        // The panel's corners are looked up as existing nodes within 1e-4 m, and the 2 is the load
        // in kN/m².
        var pano = new PanoDeCarga(
            new[] { new Vetor3(0, 0, 3), new Vetor3(4, 0, 3), new Vetor3(4, 3, 3), new Vetor3(0, 3, 3) }
                .Select(x => EditorLivre.NoEm(m, x, 1e-4)).ToList(), 2)
        {
            // Only the joist case spans one way, along x. The total case spreads the load in both
            // directions, which does not change the 24 kN sum.
            Unidirecional = soOCaibroDoMeio,
            DirecaoDoVao = Vetor3.EixoX,
        };

        if (soOCaibroDoMeio)
        {
            // The panel is only distributed, not analysed. BarrasSobre collects every bar lying on
            // the line x = 2, whatever pieces the joist was split into.
            var cargas = RepartirPano.Repartir(m, pano).Item1;
            var caibro = EditorLivre.BarrasSobre(m, new Vetor3(2, 0, 3), new Vetor3(2, 3, 3)).ToHashSet();
            // Loads point along −Z, so the sum is negated to give a positive 12 kN.
            return -cargas.Where(c => caibro.Contains(c.Barra)).Sum(c => c.P.Z);
        }

        // Applies the panel to case "G" as a permanent load, and turns off the critical-factor
        // calculation.
        m = EditorLivre.AplicarCargas(m, "G", [pano], TipoDeCarga.Permanente)
            with { Opcoes = new OpcoesLivres { FatorCritico = false } };
        // Takes the first service-limit-state combination and sums the vertical reactions, which
        // should equal 2·12 = 24 kN.
        return CalculoLivre.Calcular(m).Resultados
            .First(r => r.Combinacao.Estado == EstadoLimite.Servico).Reacoes.Sum(x => x.Forca.Z);
    }

    // ---- os modelos planos ----

    private static double MomentoMaximo(ResultadoDaAnalise r) =>
        r.Esforcos.Values.Max(x => x.MomentoMaximo);

    /// <summary>
    /// A beam of length l split into 12 equal elements, each with a downward uniform load in global
    /// coordinates. The supports go only on the first and last nodes.
    /// </summary>
    private static ResultadoDaAnalise Viga(double l, double carga, Apoio esquerdo, Apoio direito)
    {
        var m = new Frame2D();
        var caso = m.Caso(TipoDeCarga.Permanente, "G");
        var anterior = m.AcrescentarNo(0, 0, esquerdo);
        for (int i = 1; i <= 12; i++)
        {
            var proximo = m.AcrescentarNo(l * i / 12.0, 0, i == 12 ? direito : null);
            caso.Uniforme(m.AcrescentarBarra(anterior, proximo, W200, PapelDaBarra.Viga), -carga,
                ReferenciaDaCarga.GlobalNoComprimento, true);
            anterior = proximo;
        }
        // Resolver wraps the single case in a combination with factor 1, so results match the
        // unfactored load.
        return Resolver(m, caso);
    }

    /// <summary>
    /// A cantilever as one element, clamped at x = 0, with a downward nodal force at the tip.
    /// </summary>
    private static ResultadoDaAnalise Balanco(double l, double carga)
    {
        var m = new Frame2D();
        var engaste = m.AcrescentarNo(0, 0, Apoio.Engaste);
        var ponta = m.AcrescentarNo(l, 0);
        m.AcrescentarBarra(engaste, ponta, W200, PapelDaBarra.Viga);
        var caso = m.Caso(TipoDeCarga.Permanente, "P");
        caso.Nodal(ponta, 0, -carga, 0);
        return Resolver(m, caso);
    }

    /// <summary>
    /// h is the horizontal force and altura the column height. The pinned bases with a force at the
    /// top of the left column make up the antisymmetric case.
    /// </summary>
    private static double Portico(double h, double altura, double vao)
    {
        var m = new Frame2D();
        var baseEsquerda = m.AcrescentarNo(0, 0, Apoio.Fixo);
        var topoEsquerdo = m.AcrescentarNo(0, altura);
        var topoDireito = m.AcrescentarNo(vao, altura);
        var baseDireita = m.AcrescentarNo(vao, 0, Apoio.Fixo);
        m.AcrescentarBarra(baseEsquerda, topoEsquerdo, W200, PapelDaBarra.Pilar);
        m.AcrescentarBarra(topoEsquerdo, topoDireito, W200, PapelDaBarra.Viga);
        m.AcrescentarBarra(topoDireito, baseDireita, W200, PapelDaBarra.Pilar);
        var caso = m.Caso(TipoDeCarga.Vento0, "H");
        // The load case type does not affect the result, because Resolver gives the case a factor
        // of 1.
        caso.Nodal(topoEsquerdo, h, 0, 0);
        var r = Resolver(m, caso);
        var pilar = m.Barras[0];
        // Barras[0] is the left column, built from base to top, so its last section in X order is
        // at the knee.
        return Math.Abs(r.Esforcos[pilar.Id].Secoes.OrderBy(s => s.X).Last().M);
    }

    /// <summary>
    /// A Pratt truss with four 2 m panels and 2 m height, pinned at x = 0 and on a roller at x = 8,
    /// with 10 kN at each inner bottom node.
    /// </summary>
    private static double TrelicaPratt()
    {
        var m = new Frame2D();
        var i0 = m.AcrescentarNo(0, 0, Apoio.Fixo);
        var i1 = m.AcrescentarNo(2, 0);
        var i2 = m.AcrescentarNo(4, 0);
        var i3 = m.AcrescentarNo(6, 0);
        var i4 = m.AcrescentarNo(8, 0, Apoio.Movel);
        var s1 = m.AcrescentarNo(2, 2);
        var s2 = m.AcrescentarNo(4, 2);
        var s3 = m.AcrescentarNo(6, 2);
        var perfil = W200;
        var barras = new List<Barra>
        {
            m.AcrescentarBarra(i0, i1, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(i1, i2, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(i2, i3, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(i3, i4, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(s1, s2, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(s2, s3, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(i0, s1, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(s3, i4, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(i1, s1, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(i2, s2, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(i3, s3, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(s1, i2, perfil, PapelDaBarra.Outro),
            m.AcrescentarBarra(s3, i2, perfil, PapelDaBarra.Outro),
        };
        foreach (var barra in barras)
        {
            // Hinges at both ends of every bar remove bending, so members carry axial force only
            // and the method of sections applies.
            barra.RotulaNoInicio = true;
            barra.RotulaNoFim = true;
        }
        var caso = m.Caso(TipoDeCarga.Permanente, "P");
        foreach (var no in new[] { i1, i2, i3 })
            caso.Nodal(no, 0, -10, 0);
        var r = Resolver(m, caso);
        // Index 4 is the top chord from x = 2 to x = 4, the bar cut in the second panel.
        var banzoSuperior = barras[4];
        return r.Esforcos[banzoSuperior.Id].CompressaoMaxima;
    }

    private static ResultadoDaAnalise Resolver(Frame2D m, CasoDeCarga caso)
    {
        // An ultimate combination with the case factor set to 1, so the solver sees the case
        // exactly as loaded.
        var combinacao = new Combinacao { Nome = "validação", Estado = EstadoLimite.Ultimo };
        combinacao.Fatores[caso] = 1.0;
        return StiffnessSolver.Resolver(m, combinacao);
    }

    /// <summary>
    /// Builds a bar on its own pinned-roller frame only to give the checks a geometry. LbLivre and
    /// LyLivre both take the unbraced length passed in.
    /// </summary>
    private static Barra BarraDe(SteelProfile perfil, double comprimento, double destravado)
    {
        var m = new Frame2D();
        var inicio = m.AcrescentarNo(0, 0, Apoio.Fixo);
        var fim = m.AcrescentarNo(comprimento, 0, Apoio.Movel);
        var barra = m.AcrescentarBarra(inicio, fim, perfil, PapelDaBarra.Viga);
        barra.LbLivre = destravado;
        barra.LyLivre = destravado;
        return barra;
    }

    private static double CompressaoDoLivro(SteelProfile perfil, double lx, double ly)
    {
        // ly is floored at 1 mm, so a bar braced about its weak axis still gets a positive
        // unbraced length, and LxLivre is set to the bar length.
        var b = BarraDe(perfil, lx, Math.Max(ly, 0.001));
        b.LxLivre = lx;
        return Resistencia(Nbr8800Check.Verificar(b, new EsforcosDeCalculo(0, 1, 0, 0, 0)), "Compressão");
    }

    /// <summary>
    /// A 3 m bar under a unit moment about x; lb is floored at 1 mm like the compression path.
    /// </summary>
    private static double FlexaoDoLivro(SteelProfile perfil, double lb) =>
        Resistencia(Nbr8800Check.Verificar(BarraDe(perfil, 3, Math.Max(lb, 0.001)),
            new EsforcosDeCalculo(0, 0, 1, 0, 0)), "Flexão em x");

    /// <summary>
    /// Single requires exactly one check with that name, so a renamed or duplicated check name
    /// throws.
    /// </summary>
    private static double Resistencia(ResultadoDaVerificacao r, string nome) =>
        r.Verificacoes.Single(v => v.Nome == nome).Resistente;

    // ---- os pilares do artigo do fator de fragilidade ----

    private static double ArmaduraDoPilarDoArtigo(int fck, double excentricidade, double h)
    {
        // For h = 0.20 the section lies as 40 wide by 20 deep, otherwise 20 wide by 40 deep,
        // matching the two tables of tuples.
        double b = h == 0.20 ? 0.40 : 0.20;
        double Med = 2000 * excentricidade;
        // A bisection on the total steel area between 0 and 0.01 m². It relies on the resisting
        // moment rising with area.
        double a = 0.0, c = 0.01;
        for (int i = 0; i < 80; i++)
        {
            double m = (a + c) / 2;
            // An area that reaches Med becomes the new upper bound. After 80 halvings the interval
            // is 0.01/2⁸⁰, so c is the smallest sufficient area; if even 0.01 m² falls short, c
            // stays at 0.01.
            if (DiagramaDeInteracao.MomentoResistente(Secao(m), 2000, false) >= Med) c = m; else a = m;
        }
        // Metade da área total em cada face, em cm².
        return c / 2 / 1e-4;

        // The area is split into two equal layers 4 cm from each face, so c/2 is one face's steel,
        // converted from m² to cm² by dividing by 1e-4.
        SecaoRetangular Secao(double area) => new SecaoRetangular
        {
            B = b,
            H = h,
            Concreto = ConcreteGrade.De(fck, AgregadoGraudo.Granito),
            Aco = RebarGrade.Ca50,
            Camadas = [new CamadaDeArmadura(area / 2, 0.04), new CamadaDeArmadura(area / 2, h - 0.04)],
        };
    }
}
