namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Vão resistente de uma viga da linha de apoios.
/// </summary>
/// <param name="Comprimento">Vão livre entre apoios, m.</param>
/// <param name="G">Carga permanente distribuída da viga em si, kN/m.</param>
/// <param name="Q">Carga acidental distribuída da viga em si, kN/m.</param>
public readonly record struct VaoDaViga(double Comprimento, double G, double Q);

/// <summary>Esforços numa seção da viga, em valor de cálculo.</summary>
/// <param name="X">Abscissa ao longo do eixo da viga, m.</param>
/// <param name="MomentoMax">Momento positivo de maior valor, kN·m.</param>
/// <param name="MomentoMin">Momento negativo de maior módulo, kN·m.</param>
/// <param name="CortanteMax">Cortante de maior valor na seção, kN.</param>
/// <param name="CortanteMin">Cortante de menor valor na seção, kN.</param>
public sealed record EsforcosNaSecao(
    double X, double MomentoMax, double MomentoMin,
    double CortanteMax, double CortanteMin);
