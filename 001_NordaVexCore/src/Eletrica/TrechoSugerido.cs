using NordaVex.Core.Building;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Eletrica;

/// <summary>
/// Trecho sugerido para um circuito: o caminho pelos seus pontos, quantos pontos atende e
/// os condutores que passam por ele.
/// </summary>
/// <param name="Condutores">Condutores que passam no trecho.</param>
/// <param name="Caminho">Pontos do caminho do circuito.</param>
public sealed record TrechoSugerido(Circuit Circuito, IReadOnlyList<Point2> Caminho,
    int Pontos, IReadOnlyList<Conductor> Condutores);
