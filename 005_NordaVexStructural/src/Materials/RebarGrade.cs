/*
 * Describes a reinforcing steel class with its characteristic yield strength and surface type.
 * Design yield, yield strain and the bond factor are derived from it, and Buscar finds a grade by
 * name, ignoring case, among the three listed grades.
 */
namespace NordaVex.Structural.Materials;

public sealed record RebarGrade(string Nome, double Fyk, bool Nervurado) {
	public const double GamaS = 1.15;
	public const double Es = 210000000.0;
	public static readonly RebarGrade Ca50 = new RebarGrade("CA-50", 500000.0, Nervurado: true);
	public static readonly RebarGrade Ca60 = new RebarGrade("CA-60", 600000.0, Nervurado: true);
	public static readonly RebarGrade Ca25 = new RebarGrade("CA-25", 250000.0, Nervurado: false);
	public static IReadOnlyList<RebarGrade> Catalogo { get; } = new List<RebarGrade> { Ca50, Ca60, Ca25 };
	public double Fyd => Fyk / 1.15;
	/// <summary>
	/// For CA-50: 500000 / 1.15 ≈ 434783, then divided by Es gives a yield strain of about 0.00207.
	/// </summary>
	public double Eyd => Fyd / 210000000.0;
	public double Eta1 {
		get {
			if (!Nervurado) {
				return 1.0;
			}
			// Ribbed bars get the bond factor 2.25 and plain bars get 1.0.
			return 2.25;
		}
	}
	public override string ToString() => $"{Nome} (fyk = {Unidades.ParaMPa(Fyk):0} MPa)";
	public static RebarGrade? Buscar(string nome) {
		return Catalogo.FirstOrDefault((RebarGrade a) => string.Equals(a.Nome, nome, StringComparison.OrdinalIgnoreCase));
	}
}
