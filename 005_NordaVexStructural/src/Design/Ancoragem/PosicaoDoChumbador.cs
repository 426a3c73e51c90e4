namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Onde o eixo do chumbador está em planta.
/// </summary>
public readonly record struct PosicaoDoChumbador(double X, double Y);
