using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Move uma ou mais entidades para outra camada (Português: Propriedades — Camada).
/// O que muda é o <see cref="Entity.Layer"/> de cada entidade, nada mais; a camada antiga
/// de cada uma é guardada para o desfazer.
/// </summary>
public sealed class ChangeLayerCommand : DrawingCommand
{
    private readonly List<(Entity Entidade, Layer Antiga)> _alteradas;
    private readonly Layer _destino;

    public ChangeLayerCommand(IEnumerable<Entity> entidades, Layer destino)
    {
        _destino = destino;
        // Each entity's current layer is read now; the pairs keep each entity with its own old
        // layer.
        _alteradas = [.. entidades.Select(e => (e, e.Layer))];
    }

    public override string Description => _alteradas.Count == 1
        ? $"Mover 1 objeto para a camada {_destino.Name}"
        : $"Mover {_alteradas.Count} objetos para a camada {_destino.Name}";

    public override void Execute(Document doc)
    {
        foreach (var (entidade, _) in _alteradas)
        {
            entidade.Layer = _destino;
            entidade.IsModified = true;
        }
    }

    public override void Undo(Document doc)
    {
        // Each entity goes back to its own former layer, even when the group started out on mixed
        // layers.
        foreach (var (entidade, antiga) in _alteradas)
        {
            entidade.Layer = antiga;
            entidade.IsModified = true;
        }
    }

    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Forma(_alteradas.Select(a => a.Entidade).ToArray());
}
