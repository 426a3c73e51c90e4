namespace NordaVex.Structural.Building;

/// <summary>
/// Candidato da busca por pior caso de um pilar do portico: a <paramref name="Combinacao"/> de
/// origem, o esforco normal de calculo <paramref name="NdKn"/> e os momentos fletores Mz/My
/// nas pontas de topo e base do pilar.
/// Unidades: forcas kN, momento kN*m.
/// </summary>
public sealed record CandidatoDoPilar(
    string Combinacao,
    double NdKn,
    double MzTopo,
    double MzBase,
    double MyTopo,
    double MyBase);
