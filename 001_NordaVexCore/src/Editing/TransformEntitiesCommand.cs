using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Aplica uma <see cref="Transform2"/> a um conjunto de entidades (Português: uma das
/// transformações de edição de posição — mover, girar, escalar, espelhar): aplica a
/// transformação a cada entidade no <see cref="Execute(Document)"/> e a inversa em
/// <see cref="Undo(Document)"/>.
///
/// O desfazer aqui é a inversa algébrica, e nada além: nenhum dado antigo de entidade é
/// guardado.
/// </summary>
public sealed class TransformEntitiesCommand : DrawingCommand
{
    private readonly List<Entity> _entities;
    private readonly Transform2 _transformacao;

    public TransformEntitiesCommand(IEnumerable<Entity> entities, Transform2 transformacao, string descricao)
    {
        _entities = [.. entities];
        _transformacao = transformacao;
        Description = descricao;
    }

    public override string Description { get; }

    public IReadOnlyList<Entity> Entities => _entities;

    public override void Execute(Document doc)
    {
        foreach (var e in _entities)
            e.ApplyTransform(_transformacao);
    }

    public override void Undo(Document doc)
    {
        // Undo depends on the transform being invertible; for example, a scale factor of 0 cannot
        // be undone this way.
        var inversa = _transformacao.Inverse();
        // After a round trip, values can drift by floating-point rounding, because nothing is
        // restored from a saved state.
        foreach (var e in _entities)
            e.ApplyTransform(inversa);
    }

    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo) => MudancaNoDesenho.Forma(_entities);

    public static TransformEntitiesCommand Mover(IEnumerable<Entity> alvos, double dx, double dy)
    {
        // The enumerable is turned into a list once, so the count in the label matches the
        // entities transformed.
        var lista = alvos.ToList();
        return new TransformEntitiesCommand(lista, Transform2.Translation(dx, dy), Rotulo("Mover", lista.Count));
    }

    public static TransformEntitiesCommand Girar(IEnumerable<Entity> alvos, Point2 centro, double angulo)
    {
        var lista = alvos.ToList();
        return new TransformEntitiesCommand(
            lista, Transform2.Rotation(centro, angulo), Rotulo("Girar", lista.Count));
    }

    public static TransformEntitiesCommand Escalar(IEnumerable<Entity> alvos, Point2 centro, double fator)
    {
        var lista = alvos.ToList();
        return new TransformEntitiesCommand(
            lista, Transform2.Scaling(centro, fator, fator), Rotulo("Escalar", lista.Count));
    }

    public static TransformEntitiesCommand Espelhar(IEnumerable<Entity> alvos, Point2 a, Point2 b)
    {
        var lista = alvos.ToList();
        return new TransformEntitiesCommand(
            lista, Transform2.Mirror(a, b), Rotulo("Espelhar", lista.Count));
    }

    private static string Rotulo(string acao, int quantidade) =>
        quantidade == 1 ? $"{acao} 1 objeto" : $"{acao} {quantidade} objetos";
}
