/*
 * Named, ordered set of buttons, with PainelDaFaixa.Nenhum as the panel unless one is given.
 */
using System.Collections.Generic;

namespace NordaVex.App.Editing
{
    public sealed record GrupoDaFaixa(
        string Nome,
        IReadOnlyList<BotaoDaFaixa> Botoes,
        PainelDaFaixa Painel = PainelDaFaixa.Nenhum);
}
