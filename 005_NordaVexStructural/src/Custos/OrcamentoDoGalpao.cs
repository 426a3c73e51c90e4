using System.Globalization;
using System.Text;
using NordaVex.Core;
using NordaVex.Structural.Building;

namespace NordaVex.Structural.Custos;

/// <summary>
/// Um item do custo — a quantidade que a estrutura pede, o preço da unidade e o total.
///
/// `ComposicaoErp` é o código da composição do ERP a que o preço corresponde. Fica anotado
/// no item e sai na exportação.
/// </summary>
public sealed record ItemDeCusto(
    string Grupo,
    string Descricao,
    double Quantidade,
    Preco  Preco,
    string ComposicaoErp = "")
{
    /// <summary>
    /// The price value is per unit of the item: kg, m³, metre or piece as the quantity is counted.
    /// </summary>
    public double Total => Quantidade * Preco.Valor;
}

/// <summary>
/// O custo direto do galpão: os itens, o total 
/// e a margem que a obra não vê.
///
/// O BDI entra à parte, como número: é a margem da construtora (overhead, impostos, lucro),
/// e ela é dela — não é escolhida aqui, é uma decisão de negócio de quem orça.
/// </summary>
public sealed class OrcamentoDoGalpao
{
    public required IReadOnlyList<ItemDeCusto> Itens { get; init; }
    public required double AreaDoGalpaoM2 { get; init; }
    public required double MassaDeAcoKg { get; init; }
    /// <summary>
    /// A percentage, e.g. 25 gives a factor of 1.25.
    /// </summary>
    public required double BdiPercentual { get; init; }

    public double Total => Itens.Sum(i => i.Total);
    public double TotalComBdi => Total * (1 + BdiPercentual / 100);
    /// <summary>
    /// With no area the cost per m² reads 0 instead of dividing by zero.
    /// </summary>
    public double PorM2 => AreaDoGalpaoM2 > 1e-9 ? Total / AreaDoGalpaoM2 : 0;

    /// <summary>O total por grupo.</summary>
    public IReadOnlyList<(string Grupo, double Total)> PorGrupo =>
        Itens.GroupBy(i => i.Grupo).Select(g => (g.Key, g.Sum(i => i.Total))).ToList();

    /// <summary>Os itens com preço de referência e total que não é desprezível.</summary>
    public IReadOnlyList<ItemDeCusto> ComPrecoDeReferencia => Itens.Where(i => i.Preco.DeReferencia && i.Total > 0.005).ToList();

    /// <summary>
    /// Os itens sem preço: o que o galpão pede mas a tabela não tem valor
    /// — e que entram como zero até alguém pôr o valor.
    /// </summary>
    public IReadOnlyList<ItemDeCusto> SemPreco =>
        Itens.Where(i => i.Preco.SemPreco && i.Quantidade > 1e-9).ToList();

    /// <summary>
    /// Todos os itens com quantidade estão sem preço. O rodapé do orçamento não pode dizer
    /// "R$ 0 de custo direto" como se o custo tivesse acabado.
    /// </summary>
    public bool TudoSemPreco => Itens.Count > 0 && Itens.Where(i => i.Quantidade > 1e-9).All(i => i.Preco.SemPreco);

    /// <summary>
    /// O custo, na primeira linha do quadro de resumo. R$ 0 não é custo — é a falta dele,
    /// e mostrar o zero faria o orçamento parecer pronto quando nada tinha sido posto.
    /// </summary>
    public string CustoParaOResumo(CultureInfo pt)
        => TudoSemPreco
            ? "sem preços: ponha os seus na tabela de custos"
            : $"R$ {Total.ToString("N0", pt)} de custo direto"
              + (SemPreco.Count > 0 ? $" ({SemPreco.Count} item(ns) sem preço)" : "");

    // ---- CSV ---------------------------------------------------------------

    /// <summary>O orçamento em CSV (vírgula decimal pt-BR), com a composição do ERP de cada item
    /// e a origem do preço.</summary>
    public string ParaCsv()
    {
        // pt-BR uses a comma as decimal separator, which is why fields are separated by
        // semicolons.
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        var sb = new StringBuilder();
        sb.AppendLine("Grupo;Item;Quantidade;Unidade;Preço unitário (R$);Total (R$);Composição do ERP;Origem do preço");
        // Semicolons in description and source are replaced with commas so they cannot split a
        // column.
        foreach (var i in Itens)
            sb.Append(i.Grupo).Append(';').Append(i.Descricao.Replace(';', ',')).Append(';')
              .Append(i.Quantidade.ToString("0.###", pt)).Append(';').Append(i.Preco.Unidade).Append(';')
              .Append(i.Preco.Valor.ToString("0.00", pt)).Append(';').Append(i.Total.ToString("0.00", pt)).Append(';')
              .Append(i.ComposicaoErp).Append(';')
              .Append((i.Preco.DeReferencia ? "REFERÊNCIA — " : "") + i.Preco.Fonte.Replace(';', ',')).AppendLine();
        // Empty fields keep the total in the Total column and the row at eight columns.
        sb.Append("Total (custo direto);;;;;").Append(Total.ToString("0.00", pt)).AppendLine(";;");
        // The BDI row is written only for a positive percentage.
        if (BdiPercentual > 1e-9)
        {
            sb.Append($"Total com BDI de {BdiPercentual.ToString("0.##", pt)}%;;;;;").Append(TotalComBdi.ToString("0.00", pt)).AppendLine(";;");
        }
        return sb.ToString();
    }

}
