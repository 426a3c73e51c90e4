namespace NordaVex.Structural.Fabricacao;

/// <summary>
/// A forma do cálice do pilar pré-moldado: as cotas do oco e da cuba, o embutimento, o fundo,
/// a parede e a armadura horizontal de cima.
/// </summary>
/// <param name="InternoB">Largura livre do oco (o pilar com folga), em metros.</param>
/// <param name="InternoH">Comprimento livre do oco, em metros.</param>
/// <param name="ExternoB">Largura externa da cuba: o oco mais duas paredes, em metros.</param>
/// <param name="ExternoH">Comprimento externo da cuba, em metros.</param>
/// <param name="Embutimento">Profundidade do cálice, em metros.</param>
/// <param name="Fundo">Espessura do fundo da cuba, em metros.</param>
/// <param name="Parede">Espessura da parede do cálice, em metros.</param>
/// <param name="ArmaduraHorizontalCm2">A armadura horizontal de cima, em cm².</param>
public sealed record FormaDoCalice(
    double InternoB, double InternoH, double ExternoB, double ExternoH,
    double Embutimento, double Fundo, double Parede, double ArmaduraHorizontalCm2)
{
    /// <summary>A altura total da cuba: embutimento mais fundo.</summary>
    public double Altura => Embutimento + Fundo;

    /// <summary>O volume de concreto da cuba: as paredes ao longo do embutimento mais o fundo cheio, em m³.</summary>
    public double VolumeM3 => (ExternoB * ExternoH - InternoB * InternoH) * Embutimento + ExternoB * ExternoH * Fundo;

    /// <summary>
    /// A parede pronta da forma: o que pede o dimensionamento, arredondado para cima no centímetro inteiro.
    /// </summary>
    /// <param name="paredeDoCalculo">A espessura da parede do dimensionamento, em metros.</param>
    /// <returns>A parede que o pedido manda fazer, em metros.</returns>
    public static double ParedeDeFabrica(double paredeDoCalculo) => Math.Ceiling(paredeDoCalculo * 100 - 1e-9) / 100;
}
