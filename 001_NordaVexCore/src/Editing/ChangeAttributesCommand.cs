using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Atribui um mesmo conjunto de valores a várias inserções de bloco de uma só vez.
/// O comando recorda os valores de cada uma antes de mexer, para continuar valendo como
/// uma única alteração no desenho: desfazer volta cada bloco ao que era, campo a campo.
/// </summary>
public sealed class ChangeAttributesCommand : DrawingCommand
{
    private readonly List<(InsertEntity Insercao, Dictionary<string, string> Antes)> _alteradas;
    private readonly Dictionary<string, string> _novos;

    public ChangeAttributesCommand(
        IEnumerable<InsertEntity> insercoes,
        IReadOnlyDictionary<string, string> novosValores)
    {
        // Tags match case-insensitively, so "ALT" and "alt" count as the same field.
        _novos = new Dictionary<string, string>(novosValores, StringComparer.OrdinalIgnoreCase);
        // The previous values are captured at construction, not in Execute, so the snapshot
        // reflects the state when the command is built.
        _alteradas = insercoes.Select(i => (
            Insercao: i,
            Antes: new Dictionary<string, string>(i.AttributeValues, StringComparer.OrdinalIgnoreCase)
        )).ToList();
    }

    public override string Description
        => _alteradas.Count == 1 ? "Preencher campos de 1 bloco" : $"Preencher campos de {_alteradas.Count} blocos";

    public override void Execute(Document doc)
    {
        foreach (var (insercao, _) in _alteradas)
        {
            // Only the tags in _novos are written. Other fields of each insertion keep their
            // current values.
            foreach (var (tag, valor) in _novos)
                insercao.AttributeValues[tag] = valor;
            insercao.IsModified = true;
        }
    }

    public override void Undo(Document doc)
    {
        foreach (var (insercao, antes) in _alteradas)
        {
            // Clear before restoring, so tags that Execute added and that did not exist before
            // disappear on undo.
            insercao.AttributeValues.Clear();
            foreach (var (tag, valor) in antes)
                insercao.AttributeValues[tag] = valor;
            // Set on undo too: from the model's point of view, restoring values is also a change.
            insercao.IsModified = true;
        }
    }

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Forma(_alteradas.Select(a => (Entity)a.Insercao).ToArray());
}
