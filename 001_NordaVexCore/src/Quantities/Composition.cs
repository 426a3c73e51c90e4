using System.Text.Json;

namespace NordaVex.Core.Quantities;

/// <summary>Um insumo de uma composição: produto ou serviço, com o custo da unidade e a quantidade por unidade da composição.</summary>
public sealed class CompositionItem
{
    public string Codigo { get; init; } = "";
    /// <summary>"produto" ou "servico".</summary>
    public string Tipo { get; init; } = "";
    public string Descricao { get; init; } = "";
    public string Unidade { get; init; } = "";
    public double CustoUnitario { get; init; }
    public double Quantidade { get; init; }
}

/// <summary>Composição de custo: o que se compra e se paga para executar uma unidade do serviço.</summary>
public sealed class Composition
{
    public string Id { get; init; } = "";
    public string Grupo { get; init; } = "";
    public string Descricao { get; init; } = "";
    public string Unidade { get; init; } = "";
    /// <summary>Preço da tabela de referência do NordaVex, não conferido pelo usuário.</summary>
    public bool PrecoDeReferencia { get; init; }
    public string Fonte { get; init; } = "";
    public List<CompositionItem> Componentes { get; init; } = [];

    /// <summary>Custo de uma unidade da composição: a soma de custo × quantidade dos componentes.</summary>
    public double CustoUnitario => Componentes.Sum(c => c.CustoUnitario * c.Quantidade);
}

/// <summary>As composições à mão, pelo id (sem diferenciar maiúsculas); a última acrescentada com um id vale.</summary>
public sealed class CompositionLibrary
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly Dictionary<string, Composition> _porId = new(StringComparer.OrdinalIgnoreCase);

    public int Count => _porId.Count;

    public IReadOnlyCollection<Composition> Todas => _porId.Values;

    public void Acrescentar(Composition composicao) => _porId[composicao.Id] = composicao;

    public Composition? Buscar(string id) => _porId.GetValueOrDefault(id);

    /// <summary>Acrescenta as composições de um texto JSON (uma lista de composições, como a que o sistema de gestão manda).</summary>
    public void Absorver(string json)
    {
        foreach (var c in JsonSerializer.Deserialize<List<Composition>>(json, Json) ?? [])
            if (!string.IsNullOrWhiteSpace(c.Id)) Acrescentar(c);
    }

    /// <summary>Cada item com a sua composição (ou null) e o custo: quantidade × custo unitário da composição.</summary>
    public IReadOnlyList<(QuantityItem Item, Composition? Composicao, double Custo)> Precificar(IEnumerable<QuantityItem> itens) =>
        itens.Select(i => Buscar(i.ComposicaoId) is { } c ? (i, (Composition?)c, i.Quantidade * c.CustoUnitario) : (i, null, 0.0)).ToList();
}
