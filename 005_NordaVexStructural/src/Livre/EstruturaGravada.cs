namespace NordaVex.Structural.Livre;

/// <summary>
/// O que se grava ao salvar a análise: o modelo e os textos do cabeçalho do relatório — a obra, o cliente, o responsável técnico e a descrição.
/// </summary>
public sealed record EstruturaGravada(ModeloLivre Modelo, string Obra, string Cliente, string Responsavel)
{
    /// <summary>
    /// Optional, and set through the initializer. It defaults to an empty string, never null.
    /// </summary>
    public string Descricao { get; init; } = "";
}
