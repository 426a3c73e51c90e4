/*
 * Builds one Memorial document for a computed free-form structure, in four sections: the
 * structure, the dimensioned steel, the direct cost and the assumptions. It reads the model's
 * nodes, bars and profile groups from the computed result. It takes the connections from
 * LigacoesDoGalpao and the priced items from OrcamentoDaEstruturaLivre.Calcular with the given
 * cost table. All numbers are written as text in pt-BR culture, and the filled Memorial is
 * returned with no state kept between calls.
 */
using System.Globalization;
using NordaVex.Structural.Building;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;
using NordaVex.Structural.Reporting;

namespace NordaVex.Structural.Custos;

/// <summary>Monta o memorial único (resumo técnico + custo) da estrutura-livre: o cabeçalho
/// (obra, cliente, responsável), o texto explicativo, o desenho da estrutura, o quadro de perfis,
/// as ligações, o custo abaixo e o aviso de custo incompleto. O memorial de cálculo é um
/// documento à parte.</summary>
public static class PropostaDaEstruturaLivre
{
    // O memorial é em português do Brasil: vírgula decimal.
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Formats with at most two decimals, a decimal comma and no trailing zeros: 12.345 gives
    /// "12,35" and 6.0 gives "6".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", Pt);

    // A chave do desenho da estrutura na imagem do memorial.
    public const string ChaveDoSolido = "livre-solido";

    /// <summary>
    /// Sections are added in the order they should appear, so moving a block changes the document
    /// layout.
    /// </summary>
    public static Memorial Montar(
        ModeloLivreCalculado c, TabelaDeCustos t, string obra, string cliente, string responsavel,
        string descricao = "")
    {
        var modelo = c.Modelo;
        // The lookup may return null, and the code allows for it: the title then falls back to a
        // generic name and the parameter rows further down are skipped.
        var pronto = CatalogoDeModelos.Buscar(modelo.Origem);
        var memorial = new Memorial
        {
            Titulo = (pronto?.Nome ?? "Estrutura metálica") + " — resumo técnico e custo",
            Obra = obra, Cliente = cliente, Responsavel = responsavel,
            AvisoDeResponsabilidade =
                "Resumo do RaltaVik: custo direto pela tabela de custos, sem BDI nem impostos. " +
                "A responsabilidade técnica pelo projeto é do profissional habilitado que o assina.",
        };

        var caracterizacao = memorial.Secao("A estrutura");
        if (descricao.Trim().Length > 0)
            caracterizacao.Texto(descricao.Trim());
        // A failed check puts the warning at the top of the first section, before any figure is
        // shown.
        if (!c.Passa)
            caracterizacao.Alertar("O CÁLCULO TEM VERIFICAÇÕES NÃO ATENDIDAS. Este resumo não deve " +
                "ir ao cliente antes de a estrutura ser revista.", true);

        // Dimensões externas da caixa, tomadas dos nós usados pelas barras.
        var nos = modelo.Barras.SelectMany(b => new[] { b.A, b.B }).Distinct().Select(i => modelo.Nos[i]).ToList();
        // Only nodes referenced by some bar count, so loose nodes don't widen the box; with no
        // bars the Dimensions row is left out.
        if (nos.Count > 0)
        {
            // Spans are per axis: nodes at X from 0 to 12 and Y from 0 to 30 give "12 × 30 m em
            // planta".
            double larg = nos.Max(n => n.X) - nos.Min(n => n.X),
                   comp = nos.Max(n => n.Y) - nos.Min(n => n.Y),
                   alt = nos.Max(n => n.Z) - nos.Min(n => n.Z);
            var partes = new List<string>();
            // A span of 0.01 m or less counts as flat; when only one horizontal span is larger, it
            // is written as a single width.
            if (larg > 0.01 && comp > 0.01) partes.Add(N(larg) + " × " + N(comp) + " m em planta");
            else if (Math.Max(larg, comp) > 0.01) partes.Add(N(Math.Max(larg, comp)) + " m de largura"); // pórtico plano
            if (alt > 0.01) partes.Add(N(alt) + " m de altura");
            // If every span is 0.01 m or less, the row is still added, with empty text.
            caracterizacao.Valor("Dimensões", string.Join(", ", partes));
        }
        // Only parameters that the model actually stored for its origin are shown.
        if (pronto != null)
            foreach (var p in pronto.Parametros)
                if (modelo.ParametrosDaOrigem.TryGetValue(p.Chave, out var val))
                    caracterizacao.Valor(p.Rotulo,
                        p.Opcoes is { Count: > 0 } ops ? ops.FirstOrDefault(o => o.Valor == val).Rotulo ?? N(val) : N(val));

        // The image is found later through ChaveDoSolido, so the key must match whoever supplies
        // the drawing.
        caracterizacao.Desenho("A estrutura", ChaveDoSolido, 300f);

        // Estrutura dimensionada: perfis por grupo, sem os grupos que têm peças compradas.
        var aco = memorial.Secao("Estrutura dimensionada");
        aco.Texto(c.Passa
            ? "Todas as verificações do cálculo foram atendidas. O memorial de cálculo, com a conta de cada peça, é um documento à parte."
            : "Há verificações não atendidas — veja o memorial de cálculo.", !c.Passa);
        // A whole group is dropped if any of its bars is a purchased part, and ordinal sorting
        // keeps row order the same between runs.
        aco.Grade(["Grupo", "Perfil"],
            c.Perfis.Where(p => !c.Barras.Any(b => b.PecaComprada && b.Grupo == p.Key)).OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => (IReadOnlyList<string>)[p.Key, p.Value.Nome]).ToList());

        // Ligações: as bases dos pilares uma a uma, as demais somadas numa linha só.
        var ligas = LigacoesDoGalpao.TodasDaEstruturaLivre(c, null);
        // Column bases get one row each; every other connection type is folded into the count
        // below.
        foreach (var g in ligas.Itens.Where(l => l.Tipo == TipoDeLigacao.BaseDoPilar))
            aco.Valor(g.Nome, $"{g.Quantidade} un — {g.Resumo}");
        // Quantities are summed across types, and the row is left out when the sum is zero.
        int unidadesLar = ligas.Itens.Where(l => l.Tipo != TipoDeLigacao.BaseDoPilar).Sum(l => l.Quantidade);
        if (unidadesLar > 0)
            aco.Valor("Ligações entre barras", $"{unidadesLar} un (detalhe no memorial de cálculo)");
        // Plate mass from the connections is added to the profile mass, then rounded to whole
        // kilograms.
        aco.Valor("Aço estrutural", Memorial.Numero(c.MassaKg + ligas.MassaDeChapasKg, 0) + " kg",
            "perfis e chapas das ligações");
        // Purchased parts are left out; with no other bars the value falls back to 0, and 0.874
        // shows as 87 percent.
        aco.Valor("Maior aproveitamento", c.Barras.Where(b => !b.PecaComprada).Select(b => b.Aproveitamento).DefaultIfEmpty(0).Max().ToString("P0", Pt));
        if (c.Barras.Any(b => b.DeConcreto))
        {
            // Named aco2 because aco already holds the section; these quantities are only
            // reported, never priced.
            var (vol, forma, aco2) = PilarDeConcretoLivre.Quantidades(c);
            aco.Valor("Pilares de concreto armado",
                $"{Memorial.Numero(vol, 2)} m³ de concreto, {Memorial.Numero(forma, 1)} m² de forma, " +
                $"{Memorial.Numero(aco2, 0)} kg de aço (estimativa)");
            aco.Texto("Os pilares de concreto não estão no custo abaixo (o orçamento tem só o aço): " +
                      "oriente-os à parte.");
        }
        if (c.Barras.Any(b => b.PecaComprada))
            aco.Texto("As peças de catálogo (dobradiças, roldanas) são escolhidas no fabricante pelo esforço do cálculo.");

        // Custo direto — a mesma tabela que o orçamento da estrutura publica.
        var custo = memorial.Secao("Custo direto");
        var itens = OrcamentoDaEstruturaLivre.Calcular(c, t);
        // Quantities in "un" get no decimals and others get two; unpriced rows show "sem preço"
        // and a dash instead of amounts.
        custo.Grade(["Item", "Quantidade", "Preço unitário", "Total"],
            itens.Select(i => (IReadOnlyList<string>)[i.Descricao,
                    Memorial.Numero(i.Quantidade, i.Preco.Unidade == "un" ? 0 : 2) + " " + i.Preco.Unidade,
                    i.Preco.SemPreco ? "sem preço" : "R$ " + Memorial.Numero(i.Preco.Valor, 2) + (i.Preco.DeReferencia ? " (ref.)" : ""),
                    i.Preco.SemPreco ? "—" : "R$ " + Memorial.Numero(i.Total, 2)]).ToList());
        custo.Valor("Custo direto", "R$ " + Memorial.Numero(itens.Sum(i => i.Total), 2));
        // The 1e-9 threshold keeps unpriced items with zero quantity from raising the warning.
        if (itens.Any(i => i.Preco.SemPreco && i.Quantidade > 1e-9))
            custo.Alertar("Sem preço na tabela de custos — o custo direto acima NÃO inclui: " +
                string.Join("; ", itens.Where(i => i.Preco.SemPreco && i.Quantidade > 1e-9).Select(i => i.Descricao)) +
                ". Ponha esses preços (SINAPI, a sua planilha ou digitando) antes de fechar a proposta.", false);
        // Unpriced items are excluded here, so each item shows up in at most one of the two
        // warnings.
        if (itens.Any(i => i.Preco.DeReferencia && !i.Preco.SemPreco))
            custo.Alertar("As linhas marcadas (ref.) usam preço de referência, que ninguém conferiu " +
                "nesta tabela: " + string.Join("; ", itens.Where(i => i.Preco.DeReferencia && !i.Preco.SemPreco).Select(i => i.Descricao)) +
                ". Confira esses preços antes de fechar a proposta.", false);

        var premissas = memorial.Secao("Premissas e o que não está incluído");
        // t.Origem names where the table's prices came from.
        premissas.Texto("Preços: " + t.Origem + ", com o que foi editado na tabela de custos do RaltaVik.");
        premissas.Texto("As bases dos pilares saem dimensionadas (chapa e chumbadores); os nós entre barras " +
                        "seguem o detalhe padrão da fábrica. O concreto do bloco foi tomado como C25 de referência.");
        premissas.Texto("Não estão incluídos: montagem, fundação (blocos e projeto), cobertura e " +
                        "fechamentos, peças de catálogo (dobradiças, roldanas, fechaduras, motor), instalações " +
                        "e o que mais não constar da tabela acima.");
        return memorial;
    }
}
