namespace NordaVex.Structural.Sections;

/// <summary>
/// Os nomes dos perfis do catálogo: os banzos e as almas.
/// </summary>
public static class PerfisDaFlex
{
    /// <summary>
    /// Nine names: three web-by-flange sizes in mm times three thicknesses, built from the
    /// ColdFormedShape U profile names.
    /// </summary>
    public static IReadOnlyList<string> Banzos { get; } =
    [
        .. from s in new (double B, double H)[] { (100, 40), (127, 50), (150, 50) }
          from t in new[] { 2.25, 2.65, 3.00 }
          select ColdFormedShape.UsimplesMm(s.B, s.H, t).Nome,
    ];

    /// <summary>
    /// Twelve names: three sizes times four thicknesses, using the fitted U variant.
    /// </summary>
    public static IReadOnlyList<string> Alma { get; } =
    [
        .. from s in new (double B, double H)[] { (92, 30), (120, 40), (142, 40) }
          from t in new[] { 2.00, 2.25, 2.65, 3.00 }
          select ColdFormedShape.UencaixeMm(s.B, s.H, t).Nome,
    ];
}
