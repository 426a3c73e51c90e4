namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Esforços de cálculo em um pilar: normal e momentos de 1ª ordem no topo e na base.
/// </summary>
public readonly record struct EsforcosDoPilar(double Nd, double MdTopo, double MdBase)
{
    /// <summary>Momento na base.</summary>
    public double MyBase { get; init; }

    /// <summary>O maior, em módulo, dos momentos de 1ª ordem nas extremidades.</summary>
    public double M1dMaior => Math.Max(Math.Abs(MdTopo), Math.Abs(MdBase));

    /// <summary>O menor, em módulo, dos momentos de 1ª ordem nas extremidades (com sinal).</summary>
    public double M1dMenor => Math.Abs(MdTopo) > Math.Abs(MdBase) ? MdBase : MdTopo;
}
