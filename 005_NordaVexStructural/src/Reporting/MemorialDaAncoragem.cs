/*
 * Builds the calculation report (a Memorial) for a steel-to-concrete anchorage from an already
 * verified AncoragemVerificada, and does not run any check itself. Montar reads the connection,
 * anchor, concrete and plate from the verified result and fills sections in a fixed order: the
 * connection data with three drawings, method text chosen by insert, product and anchor type, the
 * per-anchor force grid, the mode summary, the verification list, materials and notes from
 * DetalheDaAncoragem, and the limits of the calculation. NomeDaFamilia turns a mode family into
 * the label used in the summary grid.
 */
using System;
using System.Collections.Generic;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;

namespace NordaVex.Structural.Reporting;

/// <summary>
/// O memorial da ligação aço × concreto.
///
/// Monta o <see cref="Memorial"/>: seções de texto, grades, desenhos e verificações.
/// </summary>
public static class MemorialDaAncoragem
{
    /// <summary>Chaves dos desenhos (PNG) que quem usa o memorial tem de passar no PngByKey.</summary>
    public const string ChaveDaPlanta = "ancoragem-planta";
    /// <summary>
    /// ChaveDoCorteX feeds the drawing titled Corte A-A and ChaveDoCorteY feeds Corte B-B, both
    /// added with a size argument of 220 against 260 for the plan.
    /// </summary>
    public const string ChaveDoCorteX = "ancoragem-corte-x";
    public const string ChaveDoCorteY = "ancoragem-corte-y";

    /// <summary>
    /// Shorthand for Memorial.Numero with two decimals by default; lengths arrive in metres and are
    /// multiplied by 1000 at each call to print millimetres.
    /// </summary>
    private static string N(double v, int casas = 2) => Memorial.Numero(v, casas);

    public static Memorial Montar(AncoragemVerificada a, string obra, string cliente, string responsavel,
                                  string descricao = "")
    {
        // Edge distance in metres printed in whole millimetres, so 0.15 gives "150 mm"; infinity
        // or NaN prints "longe", so an absent edge can be passed as infinity.
        static string Borda(double w) => double.IsFinite(w) ? N(w * 1000, 0) + " mm" : "longe";

        var lig = a.Ligacao;
        var c = lig.Chumbador;
        var bet = lig.Concreto;
        var cha = lig.Chapa;
        var m = new Memorial
        {
            Titulo = "Memória de cálculo — ligação aço × concreto",
            Obra = obra,
            Cliente = cliente,
            Responsavel = responsavel,
        };

        var sA = m.Secao("A ligação");
        // A description that is empty or only whitespace adds no text; otherwise it is added
        // trimmed.
        if (descricao.Trim().Length > 0) sA.Texto(descricao.Trim(), false);
        sA.Valor("Ligação", lig.Nome, "");
        sA.Valor("Chumbador", c.Nome, "");
        sA.Valor("Quantidade", $"{lig.Posicoes.Count}", "");
        // A catalogue product shows its drilling data and γinst; without one, the anchor's own
        // steel and area are shown instead.
        if (c.Produto is { } prod)
        {
            sA.Valor("Fabricante", prod.Fabricante, "");
            sA.Valor("Furo", $"broca ø{N(prod.DiametroDaBroca * 1000, 1)} mm, profundidade {N(prod.ProfundidadeDoFuro * 1000, 0)} mm", "");
            if (prod.TorqueNm > 0) sA.Valor("Torque", N(prod.TorqueNm, 0) + " N·m", "");
            // The note says the value is from the Technical Assessment when either cracked
            // resistance (NRkp or τRk) is positive; otherwise it shows the 1,2 program assumption
            // text. Only the note changes, since the printed value is always prod.GamaInst.
            sA.Valor("γinst", N(prod.GamaInst, 1), prod.NRkpFissurado > 0 || prod.TauRkFissurado > 0
                ? "da Avaliação Técnica" : "sem ETA: 1,2 (hipótese do programa)");
        }
        else
        {
            // Fyk and Fuk are divided by 1000 to print MPa, so 500000 shows as "500"; a null Aco
            // leaves the name blank.
            sA.Valor(c.PinoSoldado ? "Aço do pino" : "Aço da barra",
                $"{c.Aco?.Nome} (fyk {N(c.Fyk / 1000, 0)} MPa, fuk {N(c.Fuk / 1000, 0)} MPa)",
                c.PinoSoldado ? "referência da ISO 13918; o certificado do fornecedor manda" : "");
            // Welded studs and welded bars report the shank area, and other anchors the threaded
            // tensile area; m² × 1e6 gives mm², so 0.000157 prints "157,0 mm²" or "157.0 mm²"
            // according to Memorial.Numero.
            if (c.PinoSoldado || c.BarraSoldada) sA.Valor("Área da haste",
                N(c.AreaResistente * 1e6, 1) + " mm²", "");
            else sA.Valor("Área resistente da rosca", N(c.AreaResistente * 1e6, 1) + " mm²", "");
        }
        if (lig.Inserto is { } ins)
        {
            // An angle insert describes the exposed leg and the effective load eccentricity; a
            // flat insert describes the plate with studs or CA-50 bars behind it.
            sA.Valor("Inserto", ins.Cantoneira
                ? $"cantoneira embutida: aba com os {(c.PinoSoldado ? "pinos" : "barras")} rente ao concreto, aba de {N(ins.AbaExposta * 1000, 0)} mm saindo na borda +y; carga a {N(ins.ExcentricidadeEfetiva * 1000, 0)} mm da superfície"
                : "chapa embutida rente ao concreto, com " + (c.PinoSoldado ? "pinos com cabeça soldados por arco" : "barras CA-50 soldadas") + " por trás", "");
        }
        sA.Valor("Chapa", $"{N(cha.Largura * 1000, 0)} × {N(cha.Altura * 1000, 0)} × {N(cha.Espessura * 1000, 1)} mm, {cha.Aco.Nome}", "");
        // The welded member is listed when there is no insert or the insert is a flat plate, but
        // never for an angle insert.
        if (a.Pegada is { } peca && (lig.Inserto is not { Cantoneira: true }))
            sA.Valor("Peça soldada na chapa", peca.Descricao, "");
        // Grout is reported only for a base plate, that is, when there is no embedded insert.
        if (lig.Inserto is null) sA.Valor("Graute", cha.SobrePorcasSemGraute ? "chapa sobre porcas, sem graute" : N(cha.Graute * 1000, 0) + " mm", "");
        // Uncracked concrete is flagged with the condition that it must be shown not to crack in
        // service.
        sA.Valor("Concreto", $"fck = {N(bet.FckMPa, 0)} MPa, espessura {N(bet.Espessura * 1000, 0)} mm, " + (bet.Fissurado ? "fissurado" : "NÃO fissurado"),
            bet.Fissurado ? "o lado seguro" : "só vale com a demonstração de que o concreto não fissura em serviço");
        sA.Valor("Bordas (do centro da chapa)", $"x− {Borda(bet.BordaXNegativa)}; x+ {Borda(bet.BordaXPositiva)}; " +
            $"y− {Borda(bet.BordaYNegativa)}; y+ {Borda(bet.BordaYPositiva)}", "");
        var esf = lig.Esforcos;
        sA.Valor("Forças de cálculo", $"N = {N(esf.N, 2)} kN (tração +); Vx = {N(esf.Vx, 2)} kN; Vy = {N(esf.Vy, 2)} kN", "");
        sA.Valor("Momentos de cálculo", $"Mx = {N(esf.Mx, 2)}; My = {N(esf.My, 2)}; Mz = {N(esf.Mz, 2)} kN·m", "");
        // For an angle insert the forces moved to the centre of the embedded leg are listed as
        // well, with the transfer formula as the remark.
        if (lig.Inserto is { Cantoneira: true })
        {
            var nac = lig.EsforcosNaChapa;
            sA.Valor("No centro da aba embutida", $"N = {N(nac.N, 2)} kN; Mx = {N(nac.Mx, 2)}; My = {N(nac.My, 2)}; Mz = {N(nac.Mz, 2)} kN·m",
                "os da carga na aba exposta, levados ao centro (Mx + N·a − Vy·e; My + Vx·e; Mz − a·Vx)");
        }
        // These keys must match the PNGs the caller supplies, or the drawings cannot be rendered.
        sA.Desenho("Planta", ChaveDaPlanta, 260f);
        sA.Desenho("Corte A-A", ChaveDoCorteX, 220f);
        sA.Desenho("Corte B-B", ChaveDoCorteY, 220f);

        var sMet = m.Secao("Método e normas");
        sMet.Texto(
            "Os modos de ruptura do aço e do concreto pela EN 1992-4:2018 (Eurocódigo 2, parte 4 — projeto de fixações em concreto), a norma das fichas técnicas dos fabricantes. O método e os coeficientes parciais dela vêm juntos: γc = 1,5 no concreto (vezes o γinst da instalação na tração), e no aço os γMs da EN 1992-4, 4.4.2. Trocar só os coeficientes pelos da NBR 6118 daria um número sem norma por trás.");
        sMet.Texto(
            "As forças nos chumbadores saem com a chapa rígida (seções planas): o concreto sob a chapa só comprime, o chumbador só traciona, e o cortante é dividido igualmente, mais a torção pela distância polar.");
        // If there is a welded member and a positive extra width, the full plate model text is
        // added. If there is no member and no insert, the rigid-plate text is added instead. With
        // a member, zero width and no insert, neither is added.
        if (a.Pegada is not null && a.LarguraAdicional > 0)
            sMet.Texto("O modelo completo da chapa (EN 1993-1-8, 6.2.5): só uma faixa de largura c = " + N(a.LarguraAdicional * 1000, 0) + " mm em volta das paredes da peça comprime o concreto — além dela a chapa dobraria —, e as forças nos chumbadores saem com o concreto só nessa área efetiva. A chapa é conferida na linha dos chumbadores tracionados (plástica, a resistência; elástica, a rigidez que a distribuição da EN 1992-4 supõe).");
        else if (a.Pegada is null && lig.Inserto is null)
            sMet.Texto("A peça soldada na chapa não foi informada: a chapa inteira foi tomada como rígida, e a espessura dela não é conferida.");
        if (lig.Inserto is not null)
            sMet.Texto("O inserto é um chumbador moldado no local: os pinos com cabeça seguem os modos da EN 1992-4 do chumbador com cabeça (k1 = 8,9 fissurado e 12,7 não fissurado), e as barras soldadas a ancoragem da NBR 6118 com a dobra. A chapa embutida rente ao concreto passa o cortante sem braço de alavanca.");
        if (c.Tipo == TipoDeChumbador.MoldadoComGancho)
            sMet.Texto("O chumbador com gancho não é recomendado pela EN 1992-4; a ancoragem dele sai da NBR 6118:2014 (9.4), e o cone é conferido com a profundidade do trecho reto.");
        // The manufacturer table is checked against design forces when its loads are already
        // design values. Otherwise it is checked in service with the design forces divided by
        // GamaFMedio.
        if (c.Produto?.Tabela is { CargasDeCalculo: true } ficha)
            sMet.Texto("O produto não tem Avaliação Técnica com os dados da EN 1992-4: além dos modos do concreto pela norma, a tabela do fabricante (" + ficha.Fonte + ") é conferida com as forças de cálculo — as cargas dela já são de cálculo." + (ficha.ReduzirPelaGeometria ? " A ficha não dá fatores de espaçamento e de borda; a tração da tabela é reduzida pela área projetada e pelo ψs da EN 1992-4 com o scr e o ccr da ficha (hipótese do programa, do lado seguro)." : ""));
        else if (c.Produto?.Tabela is { } aps)
            sMet.Texto($"O produto não tem Avaliação Técnica com os dados da EN 1992-4: além dos modos do concreto pela norma, a " +
              $"tabela do fabricante ({aps.Fonte}) é conferida em serviço, com as forças de cálculo ÷ γF = {N(lig.GamaFMedio, 2)}.");
        // Product remarks are printed only for a chemical product without a table, with a positive
        // uncracked τRk and a non-empty Observacao.
        if (c.Produto is { } pib && pib.Tipo == TipoDeChumbador.Quimico && pib.Tabela is null
            && pib.TauRkNaoFissurado > 0 && pib.Observacao.Length > 0)
            sMet.Texto("Dados do produto: " + pib.Observacao, false);
        // The plate-check description depends on whether the plate is a base plate or an embedded
        // insert, with an extra sentence for the angle corner.
        sMet.Texto(lig.Inserto is null
            ? "A chapa: furos e distâncias pela NBR 8800:2008 (6.3.9 e 6.3.12), contato no concreto pela 6.6.1 e a espessura na linha dos chumbadores tracionados (momento plástico) e a rigidez (elástico)."
            : "A chapa embutida: espaçamento dos pinos de 4·d (ACI 318-19, 17.9.2, referência), espessura mínima de d/2,5 sob o pino (AISC 360-16, I8.1, referência), contato pela NBR 8800 6.6.1 e a espessura e a rigidez na linha tracionada." + (lig.Inserto.Cantoneira ? " Na cantoneira, o canto leva o momento V·e (NBR 8800, 5.4.2)." : ""));

        var sF = m.Secao("Forças nos chumbadores");
        var grade = new List<IReadOnlyList<string>>();
        // Forcas[i] is read for each position, so the distribution must hold one force per
        // position, in the same order as Posicoes.
        for (int i = 0; i < lig.Posicoes.Count; i++)
        {
            var f = a.Distribuicao.Forcas[i];
            grade.Add(new[] { $"{i + 1}", N(lig.Posicoes[i].X * 1000, 0), N(lig.Posicoes[i].Y * 1000, 0),
                N(f.N, 2), N(f.Vx, 2), N(f.Vy, 2), N(f.V, 2) });
        }
        sF.Grade(new[] { "Chumbador", "x (mm)", "y (mm)", "N (kN)", "Vx (kN)", "Vy (kN)", "V (kN)" }, grade);
        // The 1e-9 kN threshold hides the compression line when the plate does not bear on the
        // concrete; area × 1e4 converts m² to cm².
        if (a.Distribuicao.Compressao > 1e-9)
            sF.Valor("Compressão no concreto", N(a.Distribuicao.Compressao, 2) + " kN",
                $"em {N(a.Distribuicao.AreaComprimida * 1e4, 0)} cm², no ponto ({N(a.Distribuicao.XDaCompressao * 1000, 0)}; {N(a.Distribuicao.YDaCompressao * 1000, 0)}) mm");
        // A problem reported by the force distribution is shown as an alert in this section.
        if (a.Distribuicao.Problema is { } prob) sF.Alertar(prob, true);

        var sR = m.Secao("Resumo dos modos");
        // Each verified mode becomes one row; Aproveitamento is formatted as a whole percentage,
        // so 0.873 shows as 87 with the current culture's percent sign.
        sR.Grade(new[] { "Modo", "Família", "Chumbadores", "Sd", "Rd", "Aprov." },
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select<ModoVerificado, IReadOnlyList<string>>(a.Modos, x =>
            new[] { x.V.Nome, NomeDaFamilia(x.Familia), x.Chumbadores,
                N(x.V.Solicitante, 2), N(x.V.Resistente, 2), $"{x.V.Aproveitamento:P0}" })));
        // When a critical mode exists, its name, its usage and the overall pass or fail line are
        // stated; otherwise nothing is added.
        if (a.Critico is { } cr)
            sR.Texto($"Manda: {cr.V.Nome} — {cr.V.Aproveitamento:P0}. {(a.Passa ? "A ligação passa." : "A LIGAÇÃO NÃO PASSA.")}", true);
        // The verification list comes straight from a.Resultado.
        m.Secao("Verificações").Verificar(a.Resultado);

        // Materials grid and execution notes are built from the same verified result, each note as
        // a bullet line.
        var det = DetalheDaAncoragem.Montar(a);
        var sM = m.Secao("Materiais e execução");
        sM.Grade(DetalheDaAncoragem.CabecalhoDosMateriais, det.Materiais);
        foreach (var nota in det.Notas) sM.Texto("• " + nota, false);

        // Fixed limitation texts; the last one adds the stud-weld sentence only for an insert with
        // welded studs.
        var sN = m.Secao("O que o cálculo não faz");
        sN.Texto(
            "Não verifica o fendilhamento (EN 1992-4, 7.2.1.7) por conta: ele é garantido pelas distâncias e pela espessura " +
            "mínimas do produto, ou pela armadura de borda; nem a transmissão das forças ao resto do elemento (EN 1992-4, anexo A) " +
            "— o bloco ou a viga onde a ligação chega é verificado à parte.");
        sN.Texto(
            "Não considera a armadura de suspensão (a alternativa ao cone e à borda), o atrito sob a chapa (o lado seguro), " +
            "a fadiga nem o sismo. O ψM,N do cone, que favorece a compressão perto do chumbador, é tomado 1.");
        sN.Texto(
            "Na chapa, a largura que trabalha na linha tracionada é a dispersão a 45° (bef = 2·m), mais curta que as linhas de " +
            "plastificação da EN 1993-1-8 (o lado seguro); a força localizada no perfil e a solda do perfil na chapa são da " +
            "ligação do perfil, verificadas à parte." +
            (lig.Inserto is not null && c.PinoSoldado
                ? " A solda por arco do pino não é calculada: o procedimento qualificado a faz valer o pino, e o ensaio de dobramento confere."
                : ""));
        return m;
    }

    /// <summary>
    /// Any family not listed, including values added later to FamiliaDoModo, is labelled
    /// "geometria".
    /// </summary>
    public static string NomeDaFamilia(FamiliaDoModo f) => f switch
    {
        FamiliaDoModo.Aco => "aço",
        FamiliaDoModo.Concreto => "concreto",
        FamiliaDoModo.Fabricante => "fabricante",
        FamiliaDoModo.Chapa => "chapa",
        _ => "geometria",
    };
}
