using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

// Esticar: a janela seleciona entidades pelo volume envolvente; as pontas que estão dentro da
// janela são levadas junto e as demais ficam onde estão.
public readonly record struct StretchPlan(
    Entity Entidade,
    IReadOnlyList<(int Indice, Point2 Origem)> Alcas,
    bool Inteira);

public static class StretchBuilder
{
    // Para cada alvo (camada destravada — camada travada não estica): entidade cujo volume
    // envolvente está DENTRO da janela inteira → translada sem distorcer; senão anda as
    // pontas caídas dentro da janela e deixa o resto no lugar.
    public static List<StretchPlan> Planejar(IEnumerable<Entity> alvos, BoundingBox janela)
    {
        var plano = new List<StretchPlan>();
        foreach (var entidade in alvos)
        {
            if (entidade.Layer.IsLocked) continue;
            var volume = BoundingBox.Vazia;
            entidade.ExpandBounds(ref volume);
            if (janela.Contem(volume))
            {
                // An empty grip list is enough here, because Aplicar never reads Alcas when
                // Inteira is true.
                plano.Add(new StretchPlan(entidade, Array.Empty<(int, Point2)>(), Inteira: true));
                continue;
            }

            var alcas = new List<(int Indice, Point2 Origem)>();
            foreach (var alca in entidade.GetGrips())
            {
                // Only endpoint grips are stretched; any other grip kind inside the window is left
                // where it is.
                if (alca.Kind != GripKind.Esticar) continue;
                if (!janela.Contem(alca.Point)) continue;
                alcas.Add((alca.Index, alca.Point));
            }
            // An entity with no endpoint inside the window is left out of the plan entirely, so
            // the command never touches it.
            if (alcas.Count > 0) plano.Add(new StretchPlan(entidade, alcas, Inteira: false));
        }
        return plano;
    }
}

public sealed class StretchEntitiesCommand : DrawingCommand
{
    private readonly List<StretchPlan> _planos;
    private readonly double _dx, _dy;

    public override string Description => $"Esticar {_planos.Count} objeto(s)";

    public StretchEntitiesCommand(IEnumerable<StretchPlan> planos, double dx, double dy)
    {
        // The plans are copied into a list so that Execute and Undo both walk the same fixed set
        // of entities.
        _planos = planos.ToList();
        _dx = dx;
        _dy = dy;
    }

    public override void Execute(Document doc) => Aplicar(esticando: true);
    public override void Undo(Document doc) => Aplicar(esticando: false);

    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Forma(_planos.Select(p => p.Entidade).ToArray());

    private void Aplicar(bool esticando)
    {
        foreach (var plano in _planos)
        {
            if (plano.Inteira)
            {
                // Whole entities are restored by translating back by the negated offset, so undo
                // depends on Translate being exactly reversible.
                plano.Entidade.Translate(esticando ? _dx : -_dx, esticando ? _dy : -_dy);
                continue;
            }
            foreach (var (indice, origem) in plano.Alcas)
            {
                // Undo puts each grip back at the position captured when planning, not at destino
                // minus the offset; this is exact only if the grip still sits where the plan
                // recorded it.
                var destino = esticando ? new Point2(origem.X + _dx, origem.Y + _dy) : origem;
                plano.Entidade.MoveGrip(indice, destino);
            }
        }
    }
}
