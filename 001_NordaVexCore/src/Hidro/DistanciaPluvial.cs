namespace NordaVex.Core.Hidro;

/// <summary>Trecho entre duas caixas.</summary>
/// <param name="De">Caixa de origem.</param>
/// <param name="Ate">Caixa de destino.</param>
/// <param name="Metros">Comprimento medido.</param>
/// <param name="Atende">Se o trecho respeita o mínimo da planta.</param>
public sealed record DistanciaPluvial(
    string De,
    string Ate,
    double Metros,
    bool Atende);
