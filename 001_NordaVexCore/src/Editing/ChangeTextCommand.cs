/*
 * Changes a text's content and height together as one undoable step. Both old values are
 * snapshotted in the constructor, and Execute and Undo assign one pair or the other.
 */
using System.Collections.Generic;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Altera conteúdo e altura de um texto.</summary>
public sealed class ChangeTextCommand : DrawingCommand
{
    private readonly TextEntity _texto;
    private readonly string _anterior;
    private readonly string _novo;
    private readonly double _alturaAnterior;
    private readonly double _alturaNova;

    public ChangeTextCommand(TextEntity texto, string novoConteudo, double novaAltura)
    {
        _texto = texto;
        // The old values are taken at construction, so Undo restores the state from when the
        // command was built.
        _anterior = texto.Value;
        _alturaAnterior = texto.Height;
        _novo = novoConteudo;
        _alturaNova = novaAltura;
    }

    public override string Description => "Alterar texto";

    public override void Execute(Document doc)
    {
        _texto.Value = _novo;
        _texto.Height = _alturaNova;
        // The content-change mark is called only after both value and height are assigned, both
        // here and in Undo.
        _texto.MarcarConteudoAlterado();
    }

    public override void Undo(Document doc)
    {
        _texto.Value = _anterior;
        _texto.Height = _alturaAnterior;
        _texto.MarcarConteudoAlterado();
    }

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Forma(_texto);
}
