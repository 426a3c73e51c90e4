using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

public sealed class NamedView
{
    public required string Name { get; init; }
    /// <summary>
    /// The centre of the saved view, in drawing units.
    /// </summary>
    public double CenterX { get; set; }
    public double CenterY { get; set; }

    // Quadro (largura × altura) da janela no enquadramento salvo, em unidades
    // de DESENHO.
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>
    /// Verdadeiro quando a vista veio do arquivo aberto.
    /// </summary>
    public bool VeioDoArquivo { get; set; }
    /// <summary>
    /// Set when the view changes in this session, separate from where it came from.
    /// </summary>
    public bool AlteradaAqui { get; set; }
}
