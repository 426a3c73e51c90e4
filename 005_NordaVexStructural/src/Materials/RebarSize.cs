/*
 * Represents a bar diameter in millimetres with its area in m² and its mass per metre. It also
 * chooses, from the commercial list, the diameter and even bar count that cover a required area
 * with the least steel.
 */
namespace NordaVex.Structural.Materials;

public readonly record struct RebarSize(double DiametroMm) {
	public static IReadOnlyList<RebarSize> Comerciais { get; } = new List<RebarSize> {
		new RebarSize(5.0),
		new RebarSize(6.3),
		new RebarSize(8.0),
		new RebarSize(10.0),
		new RebarSize(12.5),
		new RebarSize(16.0),
		new RebarSize(20.0),
		new RebarSize(25.0),
		new RebarSize(32.0),
		new RebarSize(40.0)
	};
	public double Diametro => DiametroMm * 0.001;
	public double Area => Math.PI * Diametro * Diametro / 4.0;
	/// <summary>
	/// A density of 7850 kg/m³ times the area in m² gives kg/m.
	/// </summary>
	public double MassaPorMetro => Area * 7850.0;
	public override string ToString() => $"ø{DiametroMm:0.#} mm";
	/// <summary>
	/// Returns null when no diameter fits within maximoDeBarras. When two diameters give equal
	/// area, the earlier and smaller one is kept because the comparison is strict. Example for 8e-4
	/// m²: ø16 needs 4 bars (8.04e-4), ø12.5 needs 8 (9.82e-4), and ø20 is raised to the minimum of
	/// 4 (12.57e-4), so 4 × ø16 wins.
	/// </summary>
	public static (RebarSize Diametro, int Barras)? Escolher(double areaNecessaria, int minimoDeBarras = 4, int maximoDeBarras = 20, double diametroMinimoMm = 0.0) {
		(RebarSize, int)? result = null;
		double menorArea = double.MaxValue;
		foreach (RebarSize comercial in Comerciais) {
			if (comercial.DiametroMm < diametroMinimoMm - 1E-09) {
				continue;
			}
			// Subtracting 1E-09 stops an exact multiple from rounding up to one extra bar.
			int barras = Math.Max(minimoDeBarras, (int)Math.Ceiling(areaNecessaria / comercial.Area - 1E-09));
			// Odd counts, including an odd minimum, are raised to the next even number.
			if (barras % 2 != 0) {
				barras++;
			}
			if (barras <= maximoDeBarras) {
				double area = barras * comercial.Area;
				if (area < menorArea) {
					menorArea = area;
					result = (comercial, barras);
				}
			}
		}
		return result;
	}
}
