namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Laje treliçada (vigota de concreto + treliça de aço + enchimento). O aço da
/// treliça (banzos + diagonais) vem da massa linear da treliça e do intereixo.
/// </summary>
public sealed record TipoDeLajeTrelicada(
    string Id, string Nome,
    double LajotaM, double CapaM, double IntereixoM,
    double LarguraDaNervuraM, double PesoKnM2,
    TipoDeTrelica Trelica)
{
    /// <summary>
    /// Total slab depth is block plus topping. For example, TR-H12 is 0.08 + 0.04 = 0.12 m.
    /// </summary>
    public double AlturaTotalM => LajotaM + CapaM;

    /// <summary>Concreto com capa: capa sempre, nervura a fração da lajota.</summary>
    public double ConcretoM3PorM2 => CapaM + LarguraDaNervuraM * LajotaM / IntereixoM;

    /// <summary>Treliça, em linear, por área em planta da laje.</summary>
    public double TrelicaMPorM2 => 1.0 / IntereixoM;

    /// <summary>
    /// Truss mass per metre times metres of truss per m². With a 0.42 m spacing that is about 2.38
    /// m of truss per m².
    /// </summary>
    public double AcoDaTrelicaKgPorM2 => Trelica.MassaKgM * TrelicaMPorM2;
}
