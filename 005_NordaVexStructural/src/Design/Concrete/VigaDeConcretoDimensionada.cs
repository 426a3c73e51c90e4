/*
 * Describes a sized rectangular concrete beam and derives its label, self-weight, volume and steel
 * schedule for a given length. Posicoes turns cover and stirrup spacing into bar counts and cut
 * lengths, and MassaDeAco sums that list.
 */
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

public sealed record VigaDeConcretoDimensionada(double LarguraM, double AlturaM, double AlturaUtilM,
    RebarSize Bitola, int Barras, int Camadas, RebarSize BitolaDeCima, int BarrasDeCima,
    RebarSize BitolaDeTorcao, int BarrasDeTorcao, RebarSize Estribo, double EspacamentoDosEstribosM)
{
    public double CobrimentoM { get; init; } = 0.030;

    public string Nome => $"VR {LarguraM * 100:0}×{AlturaM * 100:0} cm";
    public double AreaDeBaixo => Barras * Bitola.Area;
    /// <summary>
    /// Unit weight of 25 times section area, so 0.20 × 0.50 gives 2.5 per metre.
    /// </summary>
    public double PesoPorMetroKn => 25.0 * LarguraM * AlturaM;

    public double Volume(double comprimento) => LarguraM * AlturaM * comprimento;
    public double ComprimentoLongitudinal(double comprimento) => comprimento - 2.0 * CobrimentoM;

    public double ComprimentoDoEstribo
    {
        get
        {
            var c = CobrimentoM + Estribo.Diametro / 2.0;
            // Perimeter along the stirrup centreline, inset by cover plus half a diameter on each
            // face, plus 20 diameters extra.
            return 2.0 * ((LarguraM - 2.0 * c) + (AlturaM - 2.0 * c)) + 20.0 * Estribo.Diametro;
        }
    }

    public int NumeroDeEstribos(double comprimento) =>
        (int)Math.Floor(ComprimentoLongitudinal(comprimento) / EspacamentoDosEstribosM + 1e-9) + 1;

    public IReadOnlyList<(string marca, RebarSize bitola, int quantidade, double comprimento)> Posicoes(double comprimento)
    {
        var longitudinal = ComprimentoLongitudinal(comprimento);
        var itens = new List<(string, RebarSize, int, double)>
        {
            ("V1", Bitola, Barras, longitudinal),
            ("V2", BitolaDeCima, BarrasDeCima, longitudinal)
        };
        // The torsion entry holds twice BarrasDeTorcao and is left out when that count is zero.
        if (BarrasDeTorcao > 0) itens.Add(("V3", BitolaDeTorcao, 2 * BarrasDeTorcao, longitudinal));
        itens.Add(("V4", Estribo, NumeroDeEstribos(comprimento), ComprimentoDoEstribo));
        return itens;
    }

    public double MassaDeAco(double comprimento) =>
        Posicoes(comprimento).Sum(x => x.quantidade * x.comprimento * x.bitola.MassaPorMetro);
}
