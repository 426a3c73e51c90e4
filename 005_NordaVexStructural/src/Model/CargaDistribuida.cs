namespace NordaVex.Structural.Model
{
    /// <summary>
    /// Carga distribuída trapezoidal em uma barra, por unidade de comprimento (N/mm),
    /// variando linearmente entre as intensidades W_i (início) e W_j (fim). Pode ser uma
    /// carga transversal ou axial (longitudinal à barra).
    /// </summary>
    public readonly record struct CargaDistribuida(
        Barra Barra,
        double WInicio,
        double WFim,
        ReferenciaDaCarga Referencia = ReferenciaDaCarga.GlobalNoComprimento,
        bool Transversal = true);
}
