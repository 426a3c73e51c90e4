namespace NordaVex.Structural.Design.Concrete;

/// <summary>Tipo de treliça de catálogo.</summary>
/// <param name="Nome">Denominação.</param>
/// <param name="AlturaCm">h nominal.</param>
/// <param name="BanzoSuperiorMm">Diâmetro do banzo superior.</param>
/// <param name="DiagonalMm">Diâmetro da diagonal.</param>
/// <param name="BanzoInferiorMm">Diâmetro de cada um dos dois banzos inferiores.</param>
public sealed record TipoDeTrelica(string Nome, double AlturaCm, double BanzoSuperiorMm,
    double DiagonalMm, double BanzoInferiorMm)
{
    /// <summary>Área dos dois banzos inferiores (cm²).</summary>
    public double AsInferiorCm2 => 2 * System.Math.PI * BanzoInferiorMm * BanzoInferiorMm / 4d / 100d;

    /// <summary>Massa (kg/m) = soma dos banzos (7 850 kg/m³) + 20 comprimentos de diagonal (L² = h² + 0,012025).</summary>
    public double MassaKgM
    {
        get
        {
            // Steel wire mass per metre: area in mm² divided by 1e6 gives m², times 7850 kg/m³. An
            // 8 mm bar gives about 0.395 kg/m.
            double fio(double mm) => System.Math.PI * mm * mm / 4e6 * 7850d;
            double h = AlturaCm / 100d;
            // Diagonal length per panel from the height and a fixed horizontal term of 0.012025
            // m²; a 12 cm truss gives L ≈ 0.164 m.
            double L = System.Math.Sqrt(0.012025 + h * h);
            // Two bottom chords, one top chord, and 20 diagonal lengths per metre.
            return fio(BanzoSuperiorMm) + 2 * fio(BanzoInferiorMm) + 20 * L * fio(DiagonalMm);
        }
    }
}
