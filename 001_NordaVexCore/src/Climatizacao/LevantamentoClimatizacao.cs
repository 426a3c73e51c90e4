namespace NordaVex.Core.Climatizacao;

/// <summary>
/// Levantamento para climatização — capacidade de refrigeração pela fórmula prática usual + número de
/// aparelhos inteiros.
/// </summary>
/// <param name="Ambientes">Os ambientes levantados, na ordem em que vieram.</param>
/// <param name="BtuTotal">Soma das capacidades dos ambientes.</param>
/// <param name="Avisos">Ressalvas que valem para o resultado inteiro.</param>
public sealed record LevantamentoClimatizacao(
    IReadOnlyList<AmbienteClimatizado> Ambientes,
    double BtuTotal,
    IReadOnlyList<string> Avisos);
