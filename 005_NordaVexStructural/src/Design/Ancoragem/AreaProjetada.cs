namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Uma área no plano da face do concreto.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="X0"/>–<paramref name="Y0"/> é o canto inferior–esquerdo e
/// <paramref name="X1"/>–<paramref name="Y1"/> é o superior–direito;
/// <paramref name="Rotulo"/> identifica a área.
/// </para>
/// </remarks>
public sealed record AreaProjetada(
    double X0, double Y0, double X1, double Y1, string Rotulo);
