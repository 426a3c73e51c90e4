/*
 * Declares ModuloDeVenda, with nine members, and SituacaoDaLicenca, with eleven members.
 */
namespace NordaVex.Core.Licenca;

public enum ModuloDeVenda
{
    Desenho,
    Projeto,
    Estrutura,
    Eletrica,
    Hidrossanitario,
    Incendio,
    Fotovoltaico,
    Alvenaria,
    RaltaVik,
}

/// <summary>
/// Ativa is listed first, so an unassigned SituacaoDaLicenca defaults to Ativa.
/// </summary>
public enum SituacaoDaLicenca
{
    Ativa,
    Teste,
    TesteAntigo,
    SemLicenca,
    Vencida,
    SemConferir,
    RelogioVoltou,
    OutraMaquina,
    Invalida,
    VersaoAntiga,
    Desenvolvimento,
}
