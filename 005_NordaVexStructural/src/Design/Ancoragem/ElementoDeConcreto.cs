namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// O concreto que recebe os chumbadores: fck em kPa, espessura, fissuração, armadura e as
/// distâncias da origem do grupo a cada borda. `Infinity`, o padrão, quer dizer que não há
/// borda daquele lado.
/// </summary>
public sealed record ElementoDeConcreto
{
    /// <summary>
    /// Fck is in kPa, so the default 25_000 is 25 MPa.
    /// </summary>
    public double Fck { get; init; } = 25_000;
    public double Espessura { get; init; } = 500;
    /// <summary>
    /// The edge distances are measured from the group origin, so an anchor at x has BordaXNegativa
    /// + x to the X− edge.
    /// </summary>
    public double BordaXNegativa { get; init; } = double.PositiveInfinity;
    public double BordaXPositiva { get; init; } = double.PositiveInfinity;
    public double BordaYNegativa { get; init; } = double.PositiveInfinity;
    public double BordaYPositiva { get; init; } = double.PositiveInfinity;
    public bool Fissurado { get; init; } = true;
    public bool ArmaduraDensa { get; init; }
    public ArmaduraDaBorda ArmaduraDaBorda { get; init; } = ArmaduraDaBorda.Moderada;

    /// <summary>fck em MPa (N/mm²), como as equações do Anexo M pedem.</summary>
    public double FckMPa => Fck / 1000.0;

    /// <summary>
    /// As quatro distâncias do eixo `(x, y)` a cada uma das bordas, nessa ordem:
    /// X-, X+, Y-, Y+. `Infinity` onde não há borda.
    /// </summary>
    public (double XMenos, double XMais, double YMenos, double YMais) Distancias(double x, double y)
        => (BordaXNegativa + x, BordaXPositiva - x, BordaYNegativa + y, BordaYPositiva - y);

    /// <summary>A menor distância do eixo `(x, y)` às bordas.</summary>
    public double MenorDistancia(double x, double y)
    {
        // A missing edge stays at Infinity after adding or subtracting x, so with no edges at all
        // the smallest distance is Infinity. An anchor beyond an edge gives a negative distance.
        var (xm, xp, ym, yp) = Distancias(x, y);
        return Math.Min(Math.Min(xm, xp), Math.Min(ym, yp));
    }
}
