/*
 * Meters per DrawingUnit from MeasurementUnits, replacing any result at or below 1e-12 with 0.01.
 */
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.App;

internal static class UnidadeSegura
{
    public static double MetrosPorUnidadeSegura(this DrawingUnit unidade)
    {
        double metros = MeasurementUnits.MetrosPorUnidade(unidade);
        return metros > 1e-12 ? metros : 0.01;
    }
}
