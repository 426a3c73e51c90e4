/*
 * Replaces a dimension's forced text as one undoable step. The constructor captures the current
 * OverrideText, Execute writes the new value and Undo writes the captured one back, and both mark
 * the dimension modified.
 */
using System.Collections.Generic;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Altera o texto forçado de uma cota. Vazio ("") significa "medição automática".</summary>
public sealed class ChangeDimensionTextCommand : DrawingCommand
{
    private readonly DimensionEntity _cota;
    private readonly string _anterior;
    private readonly string _novo;

    public ChangeDimensionTextCommand(DimensionEntity cota, string novoTexto)
    {
        _cota = cota;
        // The old text is read when the command is built, so Undo returns to that value even if
        // the text changed in between.
        _anterior = cota.OverrideText;
        _novo = novoTexto;
    }

    public override string Description => "Alterar texto da cota";

    public override void Execute(Document doc)
    {
        _cota.OverrideText = _novo;
        _cota.IsModified = true;
    }

    public override void Undo(Document doc)
    {
        _cota.OverrideText = _anterior;
        _cota.IsModified = true;
    }

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Forma(_cota);
}
