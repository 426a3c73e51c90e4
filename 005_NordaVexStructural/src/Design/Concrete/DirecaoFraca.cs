/*
 * Holds the effective length used for a column's weak direction.
 */
namespace NordaVex.Structural.Design.Concrete;

public sealed record DirecaoFraca(double ComprimentoEfetivo);
