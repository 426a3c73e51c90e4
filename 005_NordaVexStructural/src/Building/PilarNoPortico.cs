using NordaVex.Core.Geometry;

namespace NordaVex.Structural.Building;

/// <summary>
/// Pilar declarado na planta do portico: posicao, secao `DimX × DimY m` e os
/// <paramref name="Candidatos"/> de pior caso de carga, que podem ser vazios.
/// </summary>
public sealed record PilarNoPortico(
    string Pavimento,
    Point2 Posicao,
    double DimXM,
    double DimYM,
    IReadOnlyList<CandidatoDoPilar> Candidatos);
