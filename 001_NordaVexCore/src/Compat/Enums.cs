/*
 * Declares EstadoDoConflito, with two members, and TipoDeConflito, with six members.
 */
namespace NordaVex.Core.Compat;

public enum EstadoDoConflito
{
    Aberto,
    Aceito,
}

public enum TipoDeConflito
{
    RedeNoPilar,
    RedeNaViga,
    PontoNoPilar,
    MovelNaParede,
    MovelNoPilar,
    RedeCruzaRede,
}
