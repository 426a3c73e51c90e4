namespace NordaVex.Structural.Custos;

/// <summary>Preço de um serviço. Uma tabela embutida traz valores de referência e é
/// marcada como tal (<see cref="DeReferencia"/>).</summary>
public sealed record Preco(double Valor, string Unidade, string Fonte, bool DeReferencia = false)
{
    /// <summary>Verdadeiro quando o preço é de referência e não tem valor.
    /// Nesse caso <see cref="Valor"/> é 0 ou menos.</summary>
    public bool SemPreco => DeReferencia && Valor <= 0;

    /// <summary>
    /// A reference price with zero or negative value is shown as unpriced rather than as R$ 0,00; a
    /// positive reference value still prints with the "(ref.)" mark.
    /// </summary>
    public override string ToString() => SemPreco
        ? $"sem preço/{Unidade}"
        : $"R$ {Valor.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}/{Unidade}{(DeReferencia ? " (ref.)" : "")}";
}
