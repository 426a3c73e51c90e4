using NordaVex.Structural.Reporting;

namespace NordaVex.Structural.Building;

/// <summary>
/// Um cálculo gravado: o projeto de galpão junto com a obra, o cliente e o responsável.
/// </summary>
public sealed record CalculoGravado(ProjetoDeGalpao Projeto, string Obra, string Cliente, string Responsavel)
{
    /// <summary>
    /// As revisões anteriores do cálculo (RF-16), na ordem em que aconteceram.
    /// </summary>
    public IReadOnlyList<RevisaoDoCalculo> Revisoes { get; init; } = Array.Empty<RevisaoDoCalculo>();
}

/// <summary>
/// O cálculo foi gravado num formato de uma versão mais nova do programa e não pode ser aberto.
/// </summary>
public sealed class CalculoDeVersaoFuturaException : Exception
{
    /// <summary>
    /// The version number goes into the message so that the user can see which format the file
    /// needs.
    /// </summary>
    public CalculoDeVersaoFuturaException(int versao) : base(
        "Este arquivo foi gravado por uma versão mais nova do RaltaVik (formato " +
        $"{versao}). Atualize o programa para abri-lo.")
    {
    }
}
