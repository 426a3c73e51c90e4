using System.Collections.Generic;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Verificação de uma laje treliçada num vão: momentos, armadura positiva
/// necessária e adicional à da treliça, armadura negativa, cortante, flecha,
/// mesa e avisos.
/// </summary>
public sealed record ResultadoDaLajeTrelicada(
    TipoDeLajeTrelicada Tipo,
    double VaoM,
    double MomentoPositivoKnM,
    double MomentoNegativoKnM,
    double AsNecessariaCm2,
    double AsDaTrelicaCm2,
    double AdicionalMm,
    int AdicionalBarras,
    double AsNegativaCm2PorM,
    double VSdKn,
    double VRd1Kn,
    bool CortantePassa,
    double FlechaM,
    double FlechaLimiteM,
    bool FlechaPassa,
    bool MesaPassa,
    IReadOnlyList<string> Avisos)
{
    /// <summary>
    /// Any warning fails the slab even when the shear, deflection and flange checks all pass.
    /// </summary>
    public bool Passa => Avisos.Count == 0 && CortantePassa && FlechaPassa && MesaPassa;

    /// <summary>
    /// Taken from the catalogue entry, not recomputed from the result's values.
    /// </summary>
    public double PesoProprioKnM2 => Tipo.PesoKnM2;

    /// <summary>Aço de reforço, em kg por m² de laje em planta.</summary>
    public double AcoDeReforcoKgPorM2 { get; init; }
}
