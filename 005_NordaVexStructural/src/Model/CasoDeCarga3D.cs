/*
 * Collects one load case's nodal, distributed and concentrated loads in three lists that the add
 * methods only append to, with no check for duplicates. A uniform load is stored as a trapezoidal
 * one whose start and end intensities are the same vector.
 */
namespace NordaVex.Structural.Model;

/// <summary>Um caso de carga no modelo tridimensional.</summary>
public sealed class CasoDeCarga3D
{
    public required CasoDeCarga Caso { get; init; }
    public List<CargaNodal3D> Nodais { get; } = new();
    public List<CargaDistribuida3D> Distribuidas { get; } = new();
    public List<CargaConcentrada3D> Concentradas { get; } = new();

    /// <summary>
    /// A missing moment is stored as Vetor3.Zero, so every nodal entry carries a moment vector.
    /// </summary>
    public void Nodal(No3D no, Vetor3 forca, Vetor3? momento = null) => Nodais.Add(new(no, forca, momento ?? Vetor3.Zero));
    public void Uniforme(Barra3D barra, Vetor3 w, ReferenciaDaCarga3D referencia = ReferenciaDaCarga3D.GlobalNoComprimento) => Distribuidas.Add(new(barra, w, w, referencia));
    public void Trapezoidal(Barra3D barra, Vetor3 wInicio, Vetor3 wFim, ReferenciaDaCarga3D referencia = ReferenciaDaCarga3D.GlobalNoComprimento) => Distribuidas.Add(new(barra, wInicio, wFim, referencia));
    /// <summary>
    /// The distance is stored as given, with no check against the bar's length.
    /// </summary>
    public void Concentrada(Barra3D barra, double distancia, Vetor3 p, ReferenciaDaCarga3D referencia = ReferenciaDaCarga3D.GlobalNoComprimento) => Concentradas.Add(new(barra, distancia, p, referencia));
    public override string ToString() => Caso.ToString();
}
