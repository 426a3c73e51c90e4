/*
 * Moves one grip of an entity, chosen by its index, between two points. Execute sends the grip to
 * the destination and Undo sends it back to the origin, both through the entity's MoveGrip.
 */
using System.Collections.Generic;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Arrasta um grip de edição de uma entidade de origem até o destino.</summary>
public sealed class MoveGripCommand : DrawingCommand
{
    private readonly Entity _entidade;
    private readonly int _indice;
    private readonly Point2 _origem;
    private readonly Point2 _destino;

    public MoveGripCommand(Entity entidade, int indice, Point2 origem, Point2 destino)
    {
        _entidade = entidade;
        _indice = indice;
        // The origin comes from the caller and is not read from the entity, so Undo returns the
        // grip to exactly the point passed in.
        _origem = origem;
        _destino = destino;
    }

    public override string Description => "Esticar objeto pela alça";

    public override void Execute(Document doc) => _entidade.MoveGrip(_indice, _destino);

    public override void Undo(Document doc) => _entidade.MoveGrip(_indice, _origem);

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Forma(_entidade);
}
