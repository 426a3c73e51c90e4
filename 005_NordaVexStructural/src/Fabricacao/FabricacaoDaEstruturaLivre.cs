namespace NordaVex.Structural.Fabricacao;

/// <summary>Uma peça física: a marca, as barras que a compõem e os nós por onde passa.</summary>
public sealed record PecaFisicaLivre(string Marca, IReadOnlyList<int> Barras, IReadOnlyList<int> Nos);

/// <summary>
/// Groups the fabrication results of one calculated structure, with mass totals and lookups by mark
/// and by bar.
/// </summary>
public sealed class FabricacaoDaEstruturaLivre
{
    public required NordaVex.Structural.Livre.ModeloLivreCalculado Calculo { get; init; }

    public required OpcoesDeFabricacao Opcoes { get; init; }

    public required IReadOnlyList<PecaDeFabricacao> Pecas { get; init; }

    public required IReadOnlyList<PecaFisicaLivre> Fisicas { get; init; }

    /// <summary>
    /// Sums the plates only. It is zero when Chapas is left at its empty default.
    /// </summary>
    public double MassaDasChapasKg => Chapas.Sum(c => c.MassaTotalKg);

    /// <summary>Chapas + parafusos de ligação (sem os chumbadores).</summary>
    public double MassaDasLigacoesKg => MassaDasChapasKg +
        Parafusos.Where(x => !x.Descricao.StartsWith("Chumbador", StringComparison.Ordinal)).Sum(x => x.MassaTotalKg);

    /// <summary>Soma das marcas, sem as chapas de ligação: o "sem chapas".</summary>
    public double MassaDasMarcasKg => Pecas.Sum(p => p.MassaTotalKg);

    public required PlanoDeCorte PlanoDeCorte { get; init; }

    public IReadOnlyList<NordaVex.Structural.Building.LigacaoProjetada> Ligacoes { get; init; } =
        Array.Empty<NordaVex.Structural.Building.LigacaoProjetada>();

    /// <summary>
    /// Empty defaults keep the mass totals at zero instead of failing when no connections were
    /// designed.
    /// </summary>
    public IReadOnlyList<ChapaDeFabricacao> Chapas { get; init; } = Array.Empty<ChapaDeFabricacao>();

    public IReadOnlyList<ParafusoDeFabricacao> Parafusos { get; init; } = Array.Empty<ParafusoDeFabricacao>();

    /// <summary>
    /// Only the list reference is fixed. Callers append warnings to it after construction.
    /// </summary>
    public List<string> Avisos { get; } = new();

    /// <summary>
    /// Exact, case-sensitive match on the mark. With duplicate marks the first in list order wins,
    /// and it returns null when none matches.
    /// </summary>
    public PecaDeFabricacao? Peca(string marca) => Pecas.FirstOrDefault(p => p.Marca == marca);

    /// <summary>A marca da peça física que contém a barra.</summary>
    public string? MarcaDaBarra(int barra) => Fisicas.FirstOrDefault(f => f.Barras.Contains(barra))?.Marca;
}
