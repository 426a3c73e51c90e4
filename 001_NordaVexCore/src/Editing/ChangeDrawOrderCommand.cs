using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Envia o alvo para trás das demais entidades ou o traz para a frente,
/// preservando a ordem relativa de todas as outras. Guarda a ordem de
/// desenho completa para desfazer.
/// </summary>
public sealed class ChangeDrawOrderCommand : DrawingCommand
{
    private readonly List<Entity> _alvos;
    private readonly bool _paraFrente;
    /// <summary>
    /// Snapshot of the full order, taken on each Execute. Undo puts back exactly this list,
    /// including entities the targets were mixed among.
    /// </summary>
    private List<Entity> _ordemAnterior = [];

    public ChangeDrawOrderCommand(IEnumerable<Entity> alvos, bool paraFrente)
    {
        _alvos = [.. alvos];
        _paraFrente = paraFrente;
    }

    public override string Description => _paraFrente
        ? $"Trazer {_alvos.Count} objeto(s) para a frente"
        : $"Enviar {_alvos.Count} objeto(s) para trás";

    public override void Execute(Document doc)
    {
        _ordemAnterior = [.. doc.Entities];
        // Targets absent from the document are ignored. Only entities present in the list move,
        // keeping their current relative order.
        var alvos = _alvos.ToHashSet();
        var ficam = doc.Entities.Where(e => !alvos.Contains(e)).ToList();
        // Where, not the _alvos order, decides order, so moved entities keep their order from the
        // document.
        var movem = doc.Entities.Where(alvos.Contains).ToList();

        doc.Entities.Clear();
        if (_paraFrente)
        {
            doc.Entities.AddRange(ficam);
            doc.Entities.AddRange(movem);
        }
        else
        {
            doc.Entities.AddRange(movem);
            doc.Entities.AddRange(ficam);
        }
    }

    public override void Undo(Document doc)
    {
        doc.Entities.Clear();
        doc.Entities.AddRange(_ordemAnterior);
    }

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Nada;
}
