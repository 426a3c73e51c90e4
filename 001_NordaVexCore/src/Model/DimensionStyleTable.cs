namespace NordaVex.Core.Model;

/// <summary>Tabela de estilos de cota do documento (estilo Standard mais os que o aluno criar).</summary>
public sealed class DimensionStyleTable
{
    public const string Padrao = "Standard";

    /// <summary>
    /// Names are case-insensitive, so "standard" finds Padrao and Add with a name differing only in
    /// case replaces the existing entry.
    /// </summary>
    private readonly Dictionary<string, DimensionStyle> _estilos =
        new(StringComparer.OrdinalIgnoreCase);

    public DimensionStyleTable()
    {
        Add(new DimensionStyle
        {
            Name = Padrao, Arrow = ArrowStyle.Obliquo, TextHeight = 25,
            ArrowSize = 15, ExtensionLineExtension = 12.5, ExtensionLineOffset = 6.25,
            TextGap = 10, DecimalPlaces = 2
        });
        Current = Padrao;
    }

    /// <summary>Nome do estilo atual (ficha nova de cota nasce dele).</summary>
    public string Current { get; set; }

    public IReadOnlyCollection<DimensionStyle> Todos => _estilos.Values;
    public int Count => _estilos.Count;

    public bool Contains(string nome) => nome is not null && _estilos.ContainsKey(nome);

    /// <summary>
    /// Replaces any style with the same name, including Standard; it never throws on duplicates.
    /// </summary>
    public void Add(DimensionStyle estilo) => _estilos[estilo.Name] = estilo;

    /// <summary>Ficha do estilo; nome null ou desconhecido devolve o estilo Standard.</summary>
    public DimensionStyle Get(string nome) => nome is not null && _estilos.TryGetValue(nome, out var e)
        ? e : _estilos[Padrao];

    /// <summary>Ficha do estilo atual.</summary>
    public DimensionStyle Atual => Get(Current);

    /// <summary>Nomes ordenados (tela do aluno).</summary>
    public IEnumerable<string> Nomes => _estilos.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase);
}
