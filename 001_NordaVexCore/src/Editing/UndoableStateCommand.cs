using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Aplica um estado e o seu inverso por delegados (Português: passo único com memória).
/// Serve para mudanças no <see cref="Document"/> que não mexem nas entidades. O par de
/// delegados carrega a mudança em si; o comando não informa mudança no desenho.
/// </summary>
public sealed class UndoableStateCommand : DrawingCommand
{
    private readonly Action _fazer;
    private readonly Action _desfazer;

    public UndoableStateCommand(string descricao, Action fazer, Action desfazer)
    {
        Description = descricao;
        _fazer = fazer;
        _desfazer = desfazer;
    }

    public override string Description { get; }

    public override void Execute(Document doc) => _fazer();

    public override void Undo(Document doc) => _desfazer();

    /// <summary>
    /// Reports no drawing change, so the delegates must not touch entities.
    /// </summary>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo) => MudancaNoDesenho.Nada;

    /// <summary>
    /// Troca de conteúdo numa lista por um snapshot completo guardado de antemão:
    /// <c>Execute</c> aplica o conteúdo novo, <c>Undo</c> devolve o antigo.
    /// </summary>
    public static UndoableStateCommand TrocarLista<T>(string descricao, List<T> lista, IEnumerable<T> novoConteudo)
    {
        // Both snapshots are taken now. Undo brings back this exact content, even if the list
        // changed in between.
        var antes = lista.ToList();
        var depois = novoConteudo.ToList();
        return new UndoableStateCommand(descricao,
            () => { lista.Clear(); lista.AddRange(depois); },
            () => { lista.Clear(); lista.AddRange(antes); });
    }
}
