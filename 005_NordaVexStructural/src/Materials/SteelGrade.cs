/*
 * Describes a structural steel grade by yield and ultimate strength, with shared elastic constants
 * and partial factors. Fyd and Fud divide the strengths by GamaA1 and GamaA2. Buscar searches only
 * Catalogo, ignoring case.
 */
namespace NordaVex.Structural.Materials;

public sealed record SteelGrade(string Nome, double Fy, double Fu) {
	public const double E = 200000000.0;
	public const double G = 77000000.0;
	public const double Poisson = 0.3;
	public const double DilatacaoTermica = 1.2E-05;
	public const double MassaEspecifica = 7850.0;
	/// <summary>
	/// Equals MassaEspecifica × 9.80665 / 1000, which is 76982.2025 / 1000.
	/// </summary>
	public const double PesoEspecifico = 76.9822025;
	public const double GamaA1 = 1.1;
	public const double GamaA2 = 1.35;
	public static readonly SteelGrade Zar230 = new SteelGrade("ZAR-230", 230000.0, 310000.0);
	public static readonly SteelGrade Zar250 = new SteelGrade("ZAR-250", 250000.0, 360000.0);
	public static readonly SteelGrade Zar345 = new SteelGrade("ZAR-345", 345000.0, 430000.0);
	public static readonly SteelGrade A36 = new SteelGrade("ASTM A36", 250000.0, 400000.0);
	public static readonly SteelGrade A572_50 = new SteelGrade("ASTM A572 Gr.50", 345000.0, 450000.0);
	public static readonly SteelGrade Mr250 = new SteelGrade("MR-250", 250000.0, 400000.0);
	public static readonly SteelGrade Ar350 = new SteelGrade("AR-350", 350000.0, 485000.0);
	public static readonly SteelGrade A500B = new SteelGrade("ASTM A500 Gr.B", 290000.0, 400000.0);
	/// <summary>
	/// This grade is not in Catalogo, so Buscar never returns it; it can only be used through this
	/// field.
	/// </summary>
	public static readonly SteelGrade TuboIndustrial = new SteelGrade("Tubo industrial (ref. fy 180)", 180000.0, 300000.0);
	/// <summary>
	/// The list order is the order in which the grades are enumerated, and Buscar returns the first
	/// name match.
	/// </summary>
	public static IReadOnlyList<SteelGrade> Catalogo { get; } = new List<SteelGrade> { A36, Zar250, Zar230, Zar345, A572_50, Mr250, Ar350, A500B };
	/// <summary>
	/// For ZAR-250: 250000 / 1.1 ≈ 227273.
	/// </summary>
	public double Fyd => Fy / 1.1;
	/// <summary>
	/// For ZAR-250: 360000 / 1.35 ≈ 266667.
	/// </summary>
	public double Fud => Fu / 1.35;
	public override string ToString() => $"{Nome} (fy = {Unidades.ParaMPa(Fy):0} MPa, fu = {Unidades.ParaMPa(Fu):0} MPa)";
	public static SteelGrade? Buscar(string nome) {
		return Catalogo.FirstOrDefault((SteelGrade a) => string.Equals(a.Nome, nome, StringComparison.OrdinalIgnoreCase));
	}
}
