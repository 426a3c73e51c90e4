using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

namespace NordaVex.Core.Quantities;

/// <summary>
/// Opções da planta de implantação: o desenho do lote e os limites das taxas de ocupação e
/// de aproveitamento.
/// </summary>
public sealed class SitePlanOptions
{
    /// <summary>
    /// A unidade do desenho. Por defeito, centímetros.
    /// </summary>
    public DrawingUnit Unidade { get; init; } = DrawingUnit.Centimetro;

    /// <summary>Altura do texto, em metros.</summary>
    public double AlturaDoTextoM { get; init; } = 0.6;

    /// <summary>Hachurar as superfícies.</summary>
    public bool Hachurar { get; init; } = true;

    /// <summary>Desenhar o polígono do lote.</summary>
    public bool DesenharOLote { get; init; } = true;

    /// <summary>
    /// A taxa de ocupação máxima permitida.
    /// </summary>
    public double TaxaDeOcupacaoMaxima { get; init; }

    /// <summary>O coeficiente de aproveitamento <b>máximo</b> permitido.</summary>
    public double CoeficienteMaximo { get; init; }
    /// <summary>
    /// Derived from the unit on every read; for the default centimetre it converts drawing lengths
    /// to metres.
    /// </summary>
    public double MetrosPorUnidade => MeasurementUnits.MetrosPorUnidade(Unidade);
}
