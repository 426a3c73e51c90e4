namespace NordaVex.Structural.Building;

/// <summary>
/// Geometria MISTA do portico: vigas + paineis (alvenaria).
/// </summary>
/// <param name="Vigas">Conjunto de vigas do portico.</param>
/// <param name="Paineis">Conjunto de paineis de alvenaria do portico.</param>
public sealed record GeometriaParaPortico(
    IReadOnlyList<VigaParaPortico> Vigas,
    IReadOnlyList<PainelParaPortico> Paineis);
