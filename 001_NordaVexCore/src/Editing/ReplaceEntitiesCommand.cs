using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Troca em bloco um conjunto de entidades por outro, atômico para desfazer.
///
/// O que sumiu vai para a lista por valor (os objetos mesmo), com o índice de cada um
/// guardado na execução; Undo tira as incluídas e devolve cada removida à posição de antes.
/// </summary>
public sealed class ReplaceEntitiesCommand : DrawingCommand
{
    private readonly List<Entity> _removidas;
    private readonly List<Entity> _incluidas;
    private List<(int Indice, Entity Entidade)> _posicoes = [];

    public ReplaceEntitiesCommand(IEnumerable<Entity> removidas, IEnumerable<Entity> incluidas, string descricao)
    {
        _removidas = [.. removidas];
        _incluidas = [.. incluidas];
        Description = descricao;
    }

    public override string Description { get; }

    public IReadOnlyList<Entity> Incluidas => _incluidas;

    public override void Execute(Document doc)
    {
        // The positions are taken during Execute, so Undo is only valid after Execute has run.
        _posicoes = ListaDeDesenho.Remover(doc.Entities, _removidas);
        doc.Entities.AddRange(_incluidas);
    }

    public override void Undo(Document doc)
    {
        // The added entities come out first, so the saved indices point into the list as it was
        // before Execute.
        ListaDeDesenho.Remover(doc.Entities, _incluidas);
        ListaDeDesenho.Reinserir(doc.Entities, _posicoes);
    }

    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
    {
        // Only entities that were actually found and removed are reported, not every one that was
        // requested.
        var saem = _posicoes.Select(p => p.Entidade).ToArray();
        return desfazendo
            ? [new MudancaNoDesenho(_incluidas, saem, [])]
            : [new MudancaNoDesenho(saem, _incluidas, [])];
    }
}
