namespace NordaVex.App;

/// <summary>Uma linha de composição, já pronta para exibição.</summary>
public sealed class LinhaDeComposicaoVm
{
    /// <summary>
    /// All three values are already formatted strings, so the row does no formatting or unit work
    /// of its own.
    /// </summary>
    public required string ComposicaoId { get; init; }
    public required string Descricao     { get; init; }
    public required string Quantidade    { get; init; }
}
