namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Esforços na base do pilar da combinação determinante, já no sentido global
/// (não confundido com local). <paramref name="Hx"/> e <paramref name="Hy"/> são
/// as forças cortantes nas direções X e Y.
/// </summary>
public readonly record struct CargaNaSapata(
    double N, double Mx, double My, double Hx, double Hy);
