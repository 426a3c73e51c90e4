namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Esforços de uma placa nas duas direções: momentos em kN·m/m.
/// </summary>
public sealed record ResultadoDaPlaca(
    double MxPositivo,
    double MyPositivo,
    double MxNegativoNaBorda,
    double MyNegativoNaBorda,
    double DeflexaoCentralVezesD,
    double MxNoCentro,
    double MyNoCentro);
