using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Inverte o sentido da própria entidade (Português: Inverter objeto). O flip desce das
/// <c>Inverter()</c> das próprias entidades, sem reescrever nenhuma.
/// </summary>
public sealed class ReverseEntitiesCommand : DrawingCommand
{
    private readonly List<Entity> _entities;

    /// <summary>
    /// Entities of other kinds are dropped here, so the count and the description cover only lines
    /// and polylines.
    /// </summary>
    public ReverseEntitiesCommand(IEnumerable<Entity> entities)
        => _entities = entities.Where(PodeInverter).ToList();

    /// <summary>
    /// Quais classes de entidade o comando sabe inverter: <see cref="LineEntity"/> e
    /// <see cref="PolylineEntity"/>.
    /// </summary>
    public static bool PodeInverter(Entity e) => e is LineEntity or PolylineEntity;

    /// <summary>
    /// Quantas entram no cálculo (do que sobrou depois da triagem de <see cref="PodeInverter"/>).
    /// </summary>
    public int Quantas => _entities.Count;

    public override string Description =>
        _entities.Count == 1 ? "Inverter 1 objeto" : $"Inverter {_entities.Count} objetos";

    public override void Execute(Document doc) => Virar();

    /// <summary>
    /// Autoinversa: a classe não guarda dado antigo próprio, então só repete o flip.
    /// </summary>
    public override void Undo(Document doc) => Virar();

    private void Virar()
    {
        foreach (var e in _entities)
        {
            switch (e)
            {
                case LineEntity linha: linha.Inverter(); break;
                case PolylineEntity poli: poli.Inverter(); break;
            }
        }
    }

    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo) => MudancaNoDesenho.Forma(_entities);
}
