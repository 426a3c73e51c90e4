using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>
/// Camada do desenho. Tem cor, tipo de linha, espessura e controles — como a
/// tabela de camadas do AutoCAD (LAYER).
/// </summary>
public class Layer
{
    /// <summary>
    /// Name is the key that LineTypeTable and the per-viewport frozen sets use to refer to a layer.
    /// </summary>
    public required string Name { get; init; }

    public ColorRgb Color { get; set; } = ColorRgb.Branco;
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public bool IsPlottable { get; set; } = true;

    // Espessura padrão de uma camada nova, em milímetros.
    public const double EspessuraPadrao = 0.25;

    /// <summary>
    /// A new layer starts at 0.25 mm and uses the Continuous line type.
    /// </summary>
    public double LineWeightMm { get; set; } = EspessuraPadrao;

    /// <summary>Tipo de linha desta camada ("Continuous", "Tracejada", …).</summary>
    public string LineTypeName { get; set; } = LineTypeTable.Continua;
}
