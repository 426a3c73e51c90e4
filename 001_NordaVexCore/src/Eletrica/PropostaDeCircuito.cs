using NordaVex.Core.Building;

namespace NordaVex.Core.Eletrica;

/// <summary>
/// Circuito <b>sugerido</b> por <see cref="DividirCircuitos"/> — ainda não criado.
/// É um rascunho: o chamador decide o que fazer com ele.
/// </summary>
public sealed record PropostaDeCircuito(
    string Nome,
    CircuitKind Especie,
    IReadOnlyList<PontoDaDivisao> Pontos,
    double CorrenteA,
    double SecaoMm2,
    int DisjuntorA)
{
    /// <summary>Demanda acumulada dos pontos, em VA.</summary>
    public double PotenciaVA => Pontos.Sum(p => p.PotenciaVA);
}
