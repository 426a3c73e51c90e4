/*
 * Three-member enum SituacaoDaNorma; EmDia is zero and the default.
 */
namespace NordaVex.Structural;
public enum SituacaoDaNorma { EmDia, Parcial, EdicaoAnterior }
