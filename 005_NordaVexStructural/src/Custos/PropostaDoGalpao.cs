/*
 * Builds a client-facing technical summary (a Memorial) from a calculated shed, its cost budget
 * and the cost table. Montar fills four sections in a fixed order: the shed's description, the
 * dimensioned members and steel quantities, the direct-cost table with a subtotal per group, and
 * the assumptions and exclusions. Private helpers turn the truss, column and foundation data into
 * short phrases. N formats every free number with the pt-BR culture. Alerts are added when the
 * calculation fails, when items have no price, or when items use reference prices.
 */
using System.Globalization;
using NordaVex.Structural.Building;
using NordaVex.Structural.Reporting;

namespace NordaVex.Structural.Custos;

/// <summary>
/// Traduz o galpão calculado em um memorial de texto direto: o que foi dimensionado e quanto
/// custa em materiais, pela tabela de custos do RaltaVik.
/// </summary>
/// <remarks>
/// É a peça que transforma o cálculo em uma proposta técnica. O aviso de responsabilidade do memorial
/// resguarda o autor técnico e não pode ser retirado nem atenuado.
/// </remarks>
public static class PropostaDoGalpao
{
    /// <summary>
    /// Montar assigns this text to the disclaimer of every memorial it builds.
    /// </summary>
    public const string Aviso =
        "Resumo do RaltaVik: custo direto pela tabela de custos, sem BDI nem impostos. A responsabilidade técnica pelo " +
        "projeto é do profissional habilitado que o assina.";

    /// <summary>
    /// A BDI percentage at or below this value counts as zero, so a zero BDI, or one that is only
    /// floating-point noise, adds no BDI line.
    /// </summary>
    private const double Tol = 1e-9;

    /// <summary>
    /// A fixed pt-BR culture keeps the decimal comma whatever culture the machine has; for example,
    /// N(12.5) gives "12,5".
    /// </summary>
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The memorial is returned even when the calculation fails; the failure is shown through
    /// alerts and text instead of stopping the build. The obra, cliente and responsavel values are
    /// copied unchanged into the header.
    /// </summary>
    public static Memorial Montar(GalpaoCalculado c, OrcamentoDoGalpao o, TabelaDeCustos t,
        string obra, string cliente, string responsavel)
    {
        ProjetoDeGalpao p = c.Projeto;

        var m = new Memorial
        {
            Titulo = $"Galpão {N(p.LarguraM)} × {N(p.ComprimentoM)} m — resumo técnico e custo",
            Obra = obra,
            Cliente = cliente,
            Responsavel = responsavel,
            AvisoDeResponsabilidade = Aviso,
        };

        // ---- O que foi projetado -------------------------------------------------------------------

        SecaoDoMemorial proj = m.Secao("O galpão");
        // A failing calculation puts a grave alert at the top of the first section. The text at
        // the start of the dimensioned section also switches to its highlighted failure message.
        if (!c.Passa)
        {
            proj.Alertar("O CÁLCULO TEM VERIFICAÇÕES NÃO ATENDIDAS. Este resumo não deve ir ao cliente antes de a estrutura ser revista.", grave: true);
        }

        // Only the roofing-type name from the returned tuple is used here.
        string tipoTelha = Orcamento.TelhaDoProjeto(p, t).Item1;

        proj.Valor("Dimensões", $"{N(p.LarguraM)} × {N(p.ComprimentoM)} m, pé-direito de {N(p.PeDireitoM)} m");
        // Covered area is width times length with two decimals; for example, 20 × 50 gives 1000
        // m².
        proj.Valor("Área coberta", Memorial.Numero(p.LarguraM * p.ComprimentoM, 2) + " m²");
        proj.Valor("Pórticos", $"{p.NumeroDePorticos}, a cada {N(p.EspacamentoRealM)} m");
        // Only Aguas == 2 reads as two slopes; any other value is described as a single slope.
        proj.Valor("Cobertura", $"{(p.Aguas == 2 ? "duas águas" : "uma água")} a {N(p.InclinacaoPercentual)}% — {tipoTelha.ToLowerInvariant()}");
        proj.Valor("Estrutura da cobertura", DescreverATesoura(p));
        proj.Valor("Pilares", DescreverOsPilares(c));
        proj.Valor("Fundação", DescreverAFundacao(c));
        proj.Valor("Vento", "V0 = " + N(p.Vento.V0) + " m/s (NBR 6123)");

        proj.Desenho("Pórtico típico", "geometria", 230);

        // ---- O que foi dimensionado ----------------------------------------------------------------

        SecaoDoMemorial dim = m.Secao("Estrutura dimensionada");
        dim.Texto(c.Passa
            ? "Todas as verificações do cálculo foram atendidas. O memorial de cálculo, com a conta de cada peça, é um documento à parte."
            : "Há verificações não atendidas — veja o memorial de cálculo.",
            destaque: !c.Passa);

        var pecas = new List<IReadOnlyList<string>>();
        // The ordinal sort gives a steady row order that does not depend on culture. The "Pilares"
        // group is shown as steel columns.
        foreach (KeyValuePair<string, Sections.SteelProfile> par in c.PerfisPorGrupo.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            (string grupo, Sections.SteelProfile perfil) = par;
            pecas.Add(new[] { grupo == "Pilares" ? "Pilares metálicos" : grupo, perfil.Nome });
        }
        pecas.Add(new[] { "Terças", c.PerfilDaTerca.Nome });
        // The tie-rod row appears only when there is a tie rod and its diameter is positive.
        if (c.Corrente is not null && c.DiametroDaCorrenteMm > 0)
        {
            pecas.Add(new[] { "Linhas de corrente", $"barra redonda ø{N(c.DiametroDaCorrenteMm)} mm" });
        }
        dim.Grade(new[] { "Peça", "Perfil" }, pecas);

        dim.Valor("Aço estrutural", $"{Memorial.Numero(c.MassaDeAco, 0)} kg ({Memorial.Numero(c.ConsumoPorM2, 1)} kg/m² de galpão)",
            "inclui as chapas e os parafusos das ligações dimensionadas");

        dim.Valor("Pintura", $"{Memorial.Numero(c.AreaDePinturaM2, 0)} m²");
        // Utilization is shown as a whole-number percentage, so a value of 0.873 reads as 87.
        dim.Valor("Maior aproveitamento", c.Aproveitamento.ToString("P0", Pt));

        // ---- O custo -------------------------------------------------------------------------------

        SecaoDoMemorial cus = m.Secao("Custo direto");

        var linhas = new List<IReadOnlyList<string>>();
        // GroupBy keeps the order in which the groups first appear and the item order within each
        // group. Every group ends with a subtotal row that sums Total over all of its items.
        foreach (IGrouping<string, ItemDeCusto> grupo in o.Itens.GroupBy(i => i.Grupo))
        {
            foreach (ItemDeCusto it in grupo)
            {
                linhas.Add(new[]
                {
                    it.Descricao,
                    $"{Memorial.Numero(it.Quantidade, it.Preco.Unidade == "un" ? 0 : 2)} {it.Preco.Unidade}",
                    it.Preco.SemPreco ? "sem preço" : $"R$ {Memorial.Numero(it.Preco.Valor, 2)}{(it.Preco.DeReferencia ? " (ref.)" : "")}",
                    it.Preco.SemPreco ? "—" : $"R$ {Memorial.Numero(it.Total, 2)}",
                });
            }
            linhas.Add(new[] { "Subtotal — " + grupo.Key.ToLowerInvariant(), "", "", $"R$ {Memorial.Numero(grupo.Sum(i => i.Total), 2)}" });
        }
        cus.Grade(new[] { "Item", "Quantidade", "Preço unitário", "Total" }, linhas);

        cus.Valor("Custo direto", $"R$ {Memorial.Numero(o.Total, 2)}");
        cus.Valor("Por m² de galpão", $"R$ {Memorial.Numero(o.PorM2, 2)}");

        // The BDI line is added only when the budget has a BDI above Tol.
        if (o.BdiPercentual > Tol)
        {
            cus.Valor("Com BDI de " + N(o.BdiPercentual) + "%", $"R$ {Memorial.Numero(o.TotalComBdi, 2)}");
        }

        // The descriptions of unpriced items are joined with "; " into one alert, because the
        // direct cost above leaves them out.
        if (o.SemPreco.Count > 0)
        {
            cus.Alertar("Sem preço na tabela de custos — o custo direto acima NÃO inclui: " +
                string.Join("; ", o.SemPreco.Select(i => i.Descricao)) +
                ". Ponha esses preços (SINAPI, a sua planilha ou digitando) antes de fechar a proposta.");
        }

        if (o.ComPrecoDeReferencia.Count > 0)
        {
            cus.Alertar("As linhas marcadas (ref.) usam preço de referência, que ninguém conferiu nesta tabela: " +
                string.Join("; ", o.ComPrecoDeReferencia.Select(i => i.Descricao)) + ". Confira esses preços antes de fechar a proposta.");
        }

        // ---- O que não entra -----------------------------------------------------------------------

        SecaoDoMemorial aviso = m.Secao("Premissas e o que não está incluído");
        aviso.Texto("Preços: " + t.Origem + ", com o que foi editado na tabela de custos do RaltaVik.");
        aviso.Texto("O contraventamento é estimado pela área de cobertura: ele não é dimensionado neste cálculo, e o projeto de execução o define.");
        aviso.Texto("As ligações saem dimensionadas, com as chapas, os parafusos e os chumbadores de cada uma; o concreto do cálice, pela geometria das paredes e do fundo.");
        aviso.Texto("Não estão incluídos: fechamentos laterais e frontais, calhas e rufos, piso, portões, instalações, movimento de terra, projeto de fundação (sondagem) e o que mais não constar da tabela acima.");

        return m;
    }

    // ========================================================================

    private static string N(double v) => v.ToString("0.##", Pt);

    /// <summary>
    /// The checks run in order: a solid-web frame wins over a custom truss, and a custom truss wins
    /// over the standard shape and diagonal-pattern names.
    /// </summary>
    private static string DescreverATesoura(ProjetoDeGalpao p)
    {
        if (p.AlmaCheia)
        {
            return "pórtico de alma cheia (viga I com mísula)";
        }

        if (p.TesouraPersonalizada is not null)
        {
            return "tesoura treliçada desenhada no editor do RaltaVik";
        }

        return $"tesoura {NordaVex.Core.Building.TrussParameters.Nome(p.Tesoura.Forma).ToLowerInvariant()}, " +
               $"diagonais {NordaVex.Core.Building.TrussParameters.Nome(p.Tesoura.Padrao)}";
    }

    private static string DescreverOsPilares(GalpaoCalculado c)
    {
        ProjetoDeGalpao p = c.Projeto;

        if (p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto)
        {
            // The rebar suffix is added only when a bar gauge is present and the bar count is
            // positive.
            string armadura = c.BitolaDoPilar is { } bt && c.BarrasDoPilar > 0
                ? $", {c.BarrasDoPilar} barras {bt}"
                : "";
            // Section dimensions are stored in metres and shown in centimetres; for example, 0.3
            // becomes 30.
            return $"pré-moldados de concreto {N(p.PilarBM * 100)}×{N(p.PilarHM * 100)} cm, {p.ConcretoDoPilar.Nome}{armadura}";
        }

        // A steel column shows its profile name only when the "Pilares" group exists.
        return c.PerfisPorGrupo.TryGetValue("Pilares", out Sections.SteelProfile pf)
            ? $"metálicos, {pf.Nome}"
            : "metálicos";
    }

    private static string DescreverAFundacao(GalpaoCalculado c)
    {
        ProjetoDeGalpao p = c.Projeto;
        var partes = new List<string>();

        // The socket and the piles are listed together when both apply. When neither applies, the
        // text defers to the foundation design.
        if (c.DadosDoCalice is not null)
        {
            partes.Add("cálice com embutimento de " + N(c.DadosDoCalice.Embutimento) + " m");
        }

        if (p.ComEstacas)
        {
            partes.Add($"estaca ø{N(p.DiametroDaEstacaM * 100)} cm × {N(p.ProfundidadeDaEstacaM)} m sob cada pilar");
        }

        return partes.Count > 0 ? string.Join("; ", partes) : "a definir pelo projeto de fundação";
    }
}
