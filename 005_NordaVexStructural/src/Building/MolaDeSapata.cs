using NordaVex.Core.Geometry;

namespace NordaVex.Structural.Building;

/// <summary>
/// Mola de fundacao pelo modelo de Winkler posicionada no ponto de fundacao. O solo atua como
/// apoio elastico: <c>Kz = Ks x AM x BM</c>, onde <c>AM x BM</c> e a area nominal da sapata.
/// <c>KsKnM3</c> e o Ks unitario de Winkler em kN/m3.
/// </summary>
/// <param name="Posicao">Centro da mola.</param>
/// <param name="AM">Comprimento da sapata em metros.</param>
/// <param name="BM">Largura da sapata em metros.</param>
/// <param name="KsKnM3">Ks unitario de Winkler em kN/m3.</param>
public sealed record MolaDeSapata(
    Point2 Posicao,
    double AM,
    double BM,
    double KsKnM3)
{
    /// <summary>Kz = Ks · AM · BM em kN/m: rigidez vertical do solo sob a sapata.</summary>
    public double Kz => KsKnM3 * AM * BM;

    /// <summary>
    /// Krx rigidez a rotacao sobre o eixo X = Ks * AM * BM^3/12 em kN*m.
    /// </summary>
    public double Krx => KsKnM3 * AM * BM * BM * BM / 12d;

    /// <summary>
    /// Kry rigidez a rotacao sobre o eixo Y = Ks * BM * AM^3/12 em kN*m,
    /// mesmo raciocinio de Krx trocando BM por AM.
    /// </summary>
    public double Kry => KsKnM3 * BM * AM * AM * AM / 12d;
}
