/*
 * Declares Insolacao, an enum with two members: Manha and Tarde.
 */
namespace NordaVex.Core.Climatizacao;

public enum Insolacao
{
    Manha,
    Tarde,
}
