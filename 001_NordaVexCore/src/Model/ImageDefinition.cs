namespace NordaVex.Core.Model;

/// <summary>
/// Imagem raster inserida no desenho (IMAGEDEF/IMAGE) ou página de PDF inserida como se fosse imagem
/// (IMAGEDEF/PDFUNDERLAY): uma definição compartilhada e várias instâncias apontando para ela.
///
/// Os pixels nunca entram no desenho: o DWG guarda o caminho, e a leitura guarda o caminho do arquivo
/// na máquina atual (<see cref="ResolvedPath"/>).
/// </summary>
public sealed class ImageDefinition
{
    /// <summary>
    /// Several image entities share one definition, so changing a path here affects all of them.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>Caminho gravado no DWG.</summary>
    public required string FilePath { get; set; }

    /// <summary>Caminho do arquivo na máquina atual; null se não foi achado por nenhum dos caminhos de busca.</summary>
    public string? ResolvedPath { get; set; }

    /// <summary>True quando <see cref="FilePath"/> é um arquivo .PDF (imagem declarada como PDFUNDERLAY).</summary>
    public bool IsPdf { get; set; }

    /// <summary>Verdadeiro quando o caminho acompanha a localização do desenho (relativo).</summary>
    public bool AcompanhaODesenho { get; set; }

    public bool Encontrada => ResolvedPath is not null;

    /// <summary>
    /// Chave do arquivo no repositório de imagens; para PDF inclui a página.
    /// </summary>
    public string ChaveDoArquivo => IsPdf ? $"{ResolvedPath}|{PageNumber}" : ResolvedPath ?? "";

    /// <summary>
    /// Page 1 is left out of the display name.
    /// </summary>
    public override string ToString() => IsPdf && PageNumber > 1 ? $"{Name} (página {PageNumber})" : Name;

    /// <summary>Tamanho natural, em pixels.</summary>
    public double PixelWidth { get; set; } = 1;
    /// <summary>
    /// Defaults of 1 keep the aspect ratio finite before the real size is known.
    /// </summary>
    public double PixelHeight { get; set; } = 1;

    /// <summary>Página do PDF que o underlay mostra.</summary>
    public int PageNumber { get; set; } = 1;
}
