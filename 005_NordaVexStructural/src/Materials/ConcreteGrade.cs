/*
 * Describes a concrete strength class and derives its design properties from fck, which is stored
 * as the MPa value times 1000 (De(30) stores 30000). Every derived property first converts Fck
 * with Unidades.ParaMPa, then picks one formula for classes up to 50 MPa (40 MPa for EtaC) and
 * another above. Results in stress units are multiplied back by 1000, so they share the stored
 * scale. Named grades are built through De with granite aggregate, and Buscar resolves names only
 * against Catalogo.
 */
namespace NordaVex.Structural.Materials;

public sealed record ConcreteGrade(string Nome, double Fck, AgregadoGraudo Agregado = AgregadoGraudo.Granito) {
	public const double GamaC = 1.4;
	public const double PesoEspecifico = 25.0;
	public static readonly ConcreteGrade C20 = De(20);
	public static readonly ConcreteGrade C25 = De(25);
	public static readonly ConcreteGrade C30 = De(30);
	public static readonly ConcreteGrade C35 = De(35);
	public static readonly ConcreteGrade C40 = De(40);
	public static readonly ConcreteGrade C45 = De(45);
	public static readonly ConcreteGrade C50 = De(50);
	/// <summary>
	/// C20 is listed last, so code that walks this list in order sees it after C50; Buscar is
	/// unaffected because names are unique.
	/// </summary>
	public static IReadOnlyList<ConcreteGrade> Catalogo { get; } = new List<ConcreteGrade> { C25, C30, C35, C40, C45, C50, C20 };
	/// <summary>
	/// Scales the modulus by aggregate type; any enum value not listed falls back to the granite
	/// factor of 1.0.
	/// </summary>
	public double AlfaE => Agregado switch {
		AgregadoGraudo.Basalto => 1.2,
		AgregadoGraudo.Granito => 1.0,
		AgregadoGraudo.Calcario => 0.9,
		AgregadoGraudo.Arenito => 0.7,
		_ => 1.0,
	};
	public double Eci {
		get {
			double mPa = Unidades.ParaMPa(Fck);
			// With granite and fck 30 MPa: 1.0 × 5600 × √30 ≈ 30672, then × 1000 to return to the
			// stored scale.
			return ((mPa <= 50.0) ? (AlfaE * 5600.0 * Math.Sqrt(mPa)) : (21500.0 * AlfaE * Math.Pow(mPa / 10.0 + 1.25, 1.0 / 3.0))) * 1000.0;
		}
	}
	/// <summary>
	/// The factor is capped at 1.0; for 30 MPa it is 0.8 + 0.2 × 30 / 80 = 0.875.
	/// </summary>
	public double Ecs => Math.Min(1.0, 0.8 + 0.2 * Unidades.ParaMPa(Fck) / 80.0) * Eci;
	/// <summary>
	/// The literal 1.4 equals GamaC, so changing that constant alone does not change Fcd.
	/// </summary>
	public double Fcd => Fck / 1.4;
	public double EtaC {
		get {
			double fckMPa = Unidades.ParaMPa(Fck);
			if (!(fckMPa <= 40.0)) {
				// At 50 MPa this gives (40 / 50)^(1/3) ≈ 0.928.
				return Math.Pow(40.0 / fckMPa, 1.0 / 3.0);
			}
			return 1.0;
		}
	}
	public double Fctm {
		get {
			double mPa = Unidades.ParaMPa(Fck);
			return ((mPa <= 50.0) ? (0.3 * Math.Pow(mPa, 2.0 / 3.0)) : (2.12 * Math.Log(1.0 + 0.11 * mPa))) * 1000.0;
		}
	}
	public double FctkInf => 0.7 * Fctm;
	public (double GamaC, double Epsilon2, double Epsilon3) DiagramaParabolaRetangulo {
		get {
			double mPa = Unidades.ParaMPa(Fck);
			if (mPa <= 50.0) {
				return (GamaC: 2.0, Epsilon2: 0.002, Epsilon3: 0.0035);
			}
			// The tuple's first item holds the curve exponent n, which is 2.0 up to 50 MPa.
			double n = 1.4 + 23.4 * Math.Pow((90.0 - mPa) / 100.0, 4.0);
			double epsilonC2 = (2.0 + 0.085 * Math.Pow(mPa - 50.0, 0.53)) / 1000.0;
			double epsilonCu = (2.6 + 35.0 * Math.Pow((90.0 - mPa) / 100.0, 4.0)) / 1000.0;
			return (GamaC: n, Epsilon2: epsilonC2, Epsilon3: epsilonCu);
		}
	}
	public double AlfaC {
		get {
			double fckMPa = Unidades.ParaMPa(Fck);
			if (!(fckMPa <= 50.0)) {
				// At 60 MPa: 0.85 × (1 − 10 / 200) = 0.8075.
				return 0.85 * (1.0 - (fckMPa - 50.0) / 200.0);
			}
			return 0.85;
		}
	}
	public double Lambda {
		get {
			double fckMPa = Unidades.ParaMPa(Fck);
			if (!(fckMPa <= 50.0)) {
				// At 60 MPa: 0.8 − 10 / 400 = 0.775.
				return 0.8 - (fckMPa - 50.0) / 400.0;
			}
			return 0.8;
		}
	}
	public override string ToString() => $"{Nome} (fck = {Unidades.ParaMPa(Fck):0} MPa)";
	public static ConcreteGrade De(int fckMPa, AgregadoGraudo agregado = AgregadoGraudo.Granito) {
		return new ConcreteGrade($"C{fckMPa}", fckMPa * 1000.0, agregado);
	}
	/// <summary>
	/// Matches names without regard to case and returns null when none match; grades built by De
	/// with a non-default aggregate are not in Catalogo and cannot be found here.
	/// </summary>
	public static ConcreteGrade? Buscar(string nome) {
		return Catalogo.FirstOrDefault((ConcreteGrade c) => string.Equals(c.Nome, nome, StringComparison.OrdinalIgnoreCase));
	}
}
