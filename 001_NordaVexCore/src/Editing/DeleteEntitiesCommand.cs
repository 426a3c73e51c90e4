using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Apaga entidades. Desfazer reinsere cada uma na mesma posição em que estava,
/// em ordem crescente de índice — assim tudo volta ao lugar mesmo quando o
/// conjunto apagado é não contíguo na lista de desenho.
/// </summary>
public sealed class DeleteEntitiesCommand : DrawingCommand
{
    private readonly List<Entity> _entities;
    /// <summary>
    /// Filled by Execute; until then it is empty, so Undo and Mudancas before any Execute do
    /// nothing and report no entities.
    /// </summary>
    private List<(int Index, Entity Entity)> _removidas = [];

    public DeleteEntitiesCommand(IEnumerable<Entity> entities) => _entities = [.. entities];

    public override string Description => _entities.Count == 1 ? "Apagar 1 objeto" : $"Apagar {_entities.Count} objetos";

    /// <summary>As entidades apagadas.</summary>
    public IReadOnlyList<Entity> Entities => _entities;

    /// <summary>
    /// Keeps the original indices, in ascending order, which is the order Reinserir requires.
    /// Entities not found in the list are simply absent from it.
    /// </summary>
    public override void Execute(Document doc) => _removidas = ListaDeDesenho.Remover(doc.Entities, _entities);

    public override void Undo(Document doc) => ListaDeDesenho.Reinserir(doc.Entities, _removidas);

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
    {
        // Reports what was actually removed, not what was requested, so entities that were never
        // in the list are left out.
        var apagadas = _removidas.Select(r => r.Entity).ToArray();

        return desfazendo
            ? MudancaNoDesenho.Entrada(apagadas)
            : MudancaNoDesenho.Saida(apagadas);
    }
}
