using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

namespace NordaVex.Core.Quantities;

// O recuo de um lado do lote até à construção, com o segmento que o mede.
public readonly record struct Recuo(string Lado, double MetrosAteAConstrucao, Point2 De, Point2 Ate);

public sealed class SitePlanResult
{
    // As entidades desenhadas e o aviso do cálculo.
    public List<Entity> Entidades { get; } = new();
    /// <summary>
    /// Empty when the calculation produced no warning.
    /// </summary>
    public string Aviso { get; set; } = "";
    public double AreaDoLoteM2 { get; set; }
    public double AreaProjetadaM2 { get; set; }

    public double AreaConstruidaM2 { get; set; }

    // Taxa de ocupação: 0 quando o lote não tem área.
    public double TaxaDeOcupacao => AreaDoLoteM2 > 1e-9
        ? AreaProjetadaM2 / AreaDoLoteM2 : 0;

    /// <summary>
    /// Floor-area ratio uses built area, while occupancy uses projected area; both return 0 rather
    /// than dividing by a lot with no area.
    /// </summary>
    public double CoeficienteDeAproveitamento => AreaDoLoteM2 > 1e-9
        ? AreaConstruidaM2 / AreaDoLoteM2 : 0;
    public List<Recuo> Recuos { get; } = new();
}
