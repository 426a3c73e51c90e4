namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Trecho da face da peça (o concreto da faixa de idealização) em plano, no plano da face
/// — (X0,Y0) até (X1,Y1).
/// </summary>
public readonly record struct ParedeDaPeca(double X0, double Y0, double X1, double Y1)
{
    /// <summary>
    /// The ends are stored as given, so X0 may exceed X1 and a segment with both ends equal has
    /// zero length.
    /// </summary>
    public double X0 { get; init; } = X0;
    public double Y0 { get; init; } = Y0;
    public double X1 { get; init; } = X1;
    public double Y1 { get; init; } = Y1;

    /// <summary>
    /// Unpacking yields the start point and then the end point, in that order.
    /// </summary>
    public void Deconstruct(out double X0, out double Y0, out double X1, out double Y1)
    {
        X0 = this.X0;
        Y0 = this.Y0;
        X1 = this.X1;
        Y1 = this.Y1;
    }
}
