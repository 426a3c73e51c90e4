namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Os atributos de solo da sapata. Não devem ser confundidos com os atributos
/// do elemento SOLO (apoio de mola), que descrevem as molas de um apoio. Este
/// aqui é solo no sentido geotécnico: o terreno onde a sapata se assenta,
/// do qual saem a tensão admissível e o peso do solo sobre a sapata.
/// </summary>
/// <param name="TensaoAdmissivel">Favorável, nunca menor que zero (N/m²).</param>
/// <param name="Profundidade">Profundidade de assentamento da sapata (m) — o apoio é calculado nesta cota.</param>
/// <param name="PesoEspecificoMedio">Médio do solo sobre a sapata, água incluída (kN/m³).</param>
/// <param name="TangenteDoAtrito">Tangente do ângulo de atrito interno do solo — vai para o coeficiente de atrito da fundação.</param>
public sealed record SoloDaSapata(
    double TensaoAdmissivel,
    double Profundidade,
    double PesoEspecificoMedio,
    double TangenteDoAtrito);
