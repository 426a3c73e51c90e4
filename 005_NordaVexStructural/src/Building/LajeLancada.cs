using NordaVex.Core.Building;
using NordaVex.Structural.Design.Concrete;

namespace NordaVex.Structural.Building;

/// <summary>Laje maciça lançada (Lx × Ly) a partir de um AreaElement retangular da planta.</summary>
public sealed record LajeLancada(
    AreaElement Elemento,
    double Lx,
    double Ly,
    BordaDaPlaca X0,
    BordaDaPlaca XL,
    BordaDaPlaca Y0,
    BordaDaPlaca YL,
    ResultadoDaLajeDuasDirecoes? Resultado,
    IReadOnlyList<string> Avisos)
{
    /// <summary>Resultado do cálculo como laje treliçada, quando houver.</summary>
    public ResultadoDaLajeTrelicada? Trelicada { get; init; }

    /// <summary>True quando há resultado de cálculo (maciça ou treliçada).</summary>
    public bool Calculada => Resultado is not null || Trelicada is not null;

    /// <summary>True quando a verificação passou (maciça ou, na falta dela, treliçada).</summary>
    public bool Passa => Resultado?.Passa ?? Trelicada?.Passa ?? false;
}
