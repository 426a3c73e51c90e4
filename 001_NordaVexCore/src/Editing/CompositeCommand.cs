using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Varios comandos executados (e desfeitos) como se fossem um so.</summary>
public sealed class CompositeCommand : DrawingCommand
{
    private readonly List<DrawingCommand> _passos;

    public CompositeCommand(IEnumerable<DrawingCommand> passos, string descricao)
    {
        _passos = passos.ToList();
        Description = descricao;
    }

    public override string Description { get; }

    public IReadOnlyList<DrawingCommand> Passos => _passos;

    public override void Execute(Document doc)
    {
        foreach (var passo in _passos)
        {
            passo.Execute(doc);
        }
    }

    public override void Undo(Document doc)
    {
        // Steps are undone in reverse order because later steps can depend on the state left by
        // earlier ones.
        for (int i = _passos.Count - 1; i >= 0; i--)
        {
            _passos[i].Undo(doc);
        }
    }

    // Um comando composto so acompanha na tela se todos os passos souberem declarar. Basta um passo nao
    // saber para devolver null: acompanhar so a metade e pior do que redesenhar.
    public override IReadOnlyList<MudancaNoDesenho>? Mudancas(bool desfazendo)
    {
        var todas = new List<MudancaNoDesenho>();
        for (int i = 0; i < _passos.Count; i++)
        {
            // When undoing, the changes are collected in reverse step order, matching the order in
            // which Undo runs.
            var parcial = _passos[desfazendo ? _passos.Count - 1 - i : i].Mudancas(desfazendo);
            if (parcial is null)
            {
                return null;
            }

            todas.AddRange(parcial);
        }

        return todas;
    }
}
