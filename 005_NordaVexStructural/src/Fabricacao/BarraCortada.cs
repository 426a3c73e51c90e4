namespace NordaVex.Structural.Fabricacao;

/// <summary>Uma barra em estoque e o que foi serrado dela.</summary>
public sealed record BarraCortada(
    double ComprimentoM,
    IReadOnlyList<(string Identificador, double ComprimentoM)> Pecas,
    double PerdaNoCorteM)
{
    /// <summary>Tudo que foi serrado mais o corte que se come.</summary>
    public double UsadoM => Pecas.Sum(x => x.ComprimentoM) + Math.Max(0, Pecas.Count - 1) * PerdaNoCorteM;
    /// <summary>
    /// Clamped at zero, so an overfilled bar reports no leftover rather than a negative one.
    /// </summary>
    public double SobraM => Math.Max(0, ComprimentoM - UsadoM);

    public bool Especial { get; init; }
    public bool SobMedida { get; init; }
}
