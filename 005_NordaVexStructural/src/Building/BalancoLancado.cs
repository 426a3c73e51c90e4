using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Design.Concrete;

namespace NordaVex.Structural.Building;

/// <summary>Balanço (laje em balanço) lançado a partir de um AreaElement da planta.</summary>
public sealed record BalancoLancado(
    AreaElement Elemento,
    Point2 A,
    Point2 B,
    Point2 Normal,
    double BalancoM,
    ResultadoDaLajeEmBalanco? Resultado,
    IReadOnlyList<string> Avisos)
{
    /// <summary>Comprimento do apoio (metros).</summary>
    public double ComprimentoDoApoioM => A.DistanceTo(B);

    /// <summary>True quando há resultado de cálculo para o balanço.</summary>
    public bool Calculada => Resultado is not null;

    /// <summary>True quando a verificação passou.</summary>
    public bool Passa => Resultado?.Passa ?? false;
}
