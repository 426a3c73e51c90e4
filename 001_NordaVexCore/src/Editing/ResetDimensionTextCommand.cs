using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// O número da cota de volta ao lugar que normalmente tem.
/// Desfazer devolve o número, pela alça do texto (grip 3), à posição em que estava.
/// </summary>
public sealed class ResetDimensionTextCommand : DrawingCommand
{
    /// <summary>
    /// Only dimensions whose text had been moved by hand are kept, with that position, so Undo has
    /// a point to return each one to.
    /// </summary>
    private readonly List<(DimensionEntity Cota, Point2? Encontrado)> _cotas;

    public ResetDimensionTextCommand(IEnumerable<DimensionEntity> cotas)
        => _cotas = [.. cotas
            .Where(c => c.TextoManual.HasValue)
            .Select(c => (c, c.TextoManual))];

    public override string Description => "Número da cota de volta ao lugar";

    /// <summary>
    /// Zero means no selected dimension had manual text, and the command changes nothing.
    /// </summary>
    public int Quantas => _cotas.Count;

    public override void Execute(Document doc)
    {
        foreach (var (cota, _) in _cotas)
            cota.TextoNaPosicaoAutomatica();
    }

    public override void Undo(Document doc)
    {
        foreach (var (cota, encontrado) in _cotas)
            if (encontrado is { } p)
                cota.MoveGrip(3, p);
    }

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Forma([.. _cotas.Select(c => c.Cota)]);
}
