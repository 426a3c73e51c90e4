/*
 * Groups nodal, distributed and point loads under one named load case with an optional set of
 * combination factors. Each helper method only appends a load record to its list. A uniform load
 * is stored as a trapezoid with equal end values, so readers of Distribuidas handle a single
 * shape.
 */
namespace NordaVex.Structural.Model;

public sealed class CasoDeCarga {
	public required TipoDeCarga Tipo { get; init; }
	public required string Nome { get; init; }
	/// <summary>
	/// Can be null and can be set after construction.
	/// </summary>
	public FatoresPsi? Coeficientes { get; set; }
	/// <summary>
	/// The lists cannot be replaced, but callers may add to or remove from them directly, bypassing
	/// the helper methods.
	/// </summary>
	public List<CargaNodal> Nodais { get; } = new List<CargaNodal>();
	public List<CargaDistribuida> Distribuidas { get; } = new List<CargaDistribuida>();
	public List<CargaConcentrada> Concentradas { get; } = new List<CargaConcentrada>();
	public void Nodal(No no, double fx, double fy, double mz = 0.0) {
		Nodais.Add(new CargaNodal(no, fx, fy, mz));
	}

	public void Uniforme(Barra barra, double w, ReferenciaDaCarga referencia = ReferenciaDaCarga.GlobalNoComprimento, bool transversal = true) {
		Distribuidas.Add(new CargaDistribuida(barra, w, w, referencia, transversal));
	}

	public void Trapezoidal(Barra barra, double wInicio, double wFim, ReferenciaDaCarga referencia = ReferenciaDaCarga.GlobalNoComprimento, bool transversal = true) {
		Distribuidas.Add(new CargaDistribuida(barra, wInicio, wFim, referencia, transversal));
	}

	public void Concentrada(Barra barra, double distancia, double p, ReferenciaDaCarga referencia = ReferenciaDaCarga.GlobalNoComprimento, bool transversal = true) {
		Concentradas.Add(new CargaConcentrada(barra, distancia, p, referencia, transversal));
	}

	/// <summary>
	/// True only when all three lists are empty.
	/// </summary>
	public bool Vazio {
		get {
			if (Nodais.Count == 0 && Distribuidas.Count == 0) {
				return Concentradas.Count == 0;
			}
			return false;
		}
	}

	public override string ToString() {
		return $"{Nome} ({Tipo})";
	}
}
