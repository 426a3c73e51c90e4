using System.Collections.Generic;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Adiciona entidades ao desenho (por padrão no final da lista).</summary>
public sealed class AddEntitiesCommand : DrawingCommand
{
    private readonly List<Entity> _entities;
    private readonly bool _atras;

    public AddEntitiesCommand(IEnumerable<Entity> entities, string descricao, bool atras = false)
    {
        // Copies the input so a caller changing its own collection later cannot alter what Execute
        // and Undo add or remove.
        _entities = [.. entities];
        Description = descricao;
        _atras = atras;
    }

    public override string Description { get; }

    /// <summary>Entidades adicionadas — o bloco que acabou de ser inserido, por exemplo.</summary>
    public IReadOnlyList<Entity> Entities => _entities;

    public override void Execute(Document doc)
    {
        // With atras the entities go to index 0, drawn first and so behind everything else;
        // otherwise they are appended on top.
        if (_atras)
            doc.Entities.InsertRange(0, _entities);
        else
            doc.Entities.AddRange(_entities);
    }

    /// <summary>
    /// Removal is by reference, so it takes out these exact instances wherever they sit now, even
    /// if the order changed since Execute.
    /// </summary>
    public override void Undo(Document doc) => ListaDeDesenho.Remover(doc.Entities, _entities);

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => desfazendo
            ? MudancaNoDesenho.Saida(_entities)
            : MudancaNoDesenho.Entrada(_entities);
}
