namespace NordaVex.Core.Output;

/// <summary>
/// Informações do carimbo que o projeto traz.
/// </summary>
public record TitleBlockData
{
    /// <summary>Impressa na caixa CONTRATANTE.</summary>
    public string Empresa { get; init; } = "";

    /// <summary>
    /// Text fields default to empty strings rather than null, so they can be printed directly.
    /// </summary>
    public string Obra { get; init; } = "";

    public string Cliente { get; init; } = "";
    public string Responsavel { get; init; } = "";
    public string Data { get; init; } = "";
    /// <summary>
    /// Defaults to sheet one of one.
    /// </summary>
    public string Prancha { get; init; } = "01/01";
    public string Conteudo { get; init; } = "";

    /// <summary>
    /// Logotipo do carimbo: caminho do arquivo e tamanho em pixels.
    /// </summary>
    public LogoDoCarimbo? Logo { get; init; }
}

/// <summary>
/// Logotipo do carimbo: caminho do arquivo e tamanho em pixels.
/// </summary>
public sealed record LogoDoCarimbo(string Caminho, double LarguraPx, double AlturaPx);
