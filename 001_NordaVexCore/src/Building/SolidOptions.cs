using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

/// <summary>
/// Opções da volumetria 3D.
/// </summary>
public sealed class SolidOptions
{
    /// <summary>
    /// Changing the unit changes MetrosPorUnidade, and every conversion to metres depends on it.
    /// </summary>
    public DrawingUnit Unidade { get; init; } = DrawingUnit.Centimetro;

    public double MetrosPorUnidade => MeasurementUnits.MetrosPorUnidade(Unidade);

    /// <summary>Inclui o terreno.</summary>
    public bool ComTerreno { get; init; }

    /// <summary>Inclui as esquadrias; ligado por padrão.</summary>
    public bool ComEsquadrias { get; init; } = true;
}
