using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Building;

namespace NordaVex.App.Editing;

/// <summary>
/// Uma aba da faixa: o nome, os grupos de botões, e de quem ela é.
/// </summary>
public sealed partial record AbaDaFaixa(
    string Nome,
    IReadOnlyList<GrupoDaFaixa> Grupos,
    Disciplina? Disciplina = null,
    bool SoNoProjeto = false,
    bool Contextual = false)
{
    /// <summary>Esta aba aparece num modelo de disciplina?</summary>
    /// <remarks>
    /// Num projeto, uma aba com <see cref="Disciplina"/> só aparece na janela dessa
    /// disciplina; sem disciplina de um dos lados, ela aparece.
    /// </remarks>
    public bool VisivelEm(bool projeto, Disciplina? disciplina) =>
        projeto
            ? Disciplina is not { } d || disciplina is not { } projetoDe || d == projetoDe
            : !DoProjeto;

    /// <summary>Esta aba não tem botão em aba ganha: ela existe inteira no menu.</summary>
    public bool SoNoMenu =>
        Grupos.All(g => g.Painel == PainelDaFaixa.Nenhum)
        && Grupos.SelectMany(g => g.Botoes).All(b => b.SoNoMenu);
}
