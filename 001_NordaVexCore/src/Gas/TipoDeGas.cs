/*
 * Declares TipoDeGas, an enum with two members: Natural and Glp.
 */
namespace NordaVex.Core.Gas;

public enum TipoDeGas
{
    Natural,
    Glp,
}
