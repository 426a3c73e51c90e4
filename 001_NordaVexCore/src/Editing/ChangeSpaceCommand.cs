using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Passa objetos de um espaco para outro — o "trazer" e o "levar" entre o modelo e as pranchas.
///
/// O comando entrega copias <i>transformadas</i> dos objetos, no lugar em que ficam no espaco de destino.
/// Sem manter a origem, os originais saem do espaco de origem, e o desfazer os devolve nas mesmas
/// posicoes.</summary>
public sealed class ChangeSpaceCommand : DrawingCommand
{
    private readonly Layout? _origem;
    private readonly Layout? _destino;
    private readonly List<Entity> _originais;
    private readonly List<Entity> _copias;
    private readonly bool _manterOrigem;
    private List<(int indice, Entity)> _removidas = new();

    /// <param name="entidades">Os objetos no espaco de origem (modelo ou prancha). As janelas de vista
    /// nao entram — sao a propria moldura de uma prancha, nao conteudo.</param>
    /// <param name="origem">null = o espaco do modelo.</param>
    /// <param name="destino">null = o espaco do modelo.</param>
    /// <param name="transformacao">Como cada objeto e levado para o espaco de destino.</param>
    /// <param name="manterOrigem">true = copia (deixa os originais no espaco de origem).</param>
    public ChangeSpaceCommand(IEnumerable<Entity> entidades, Layout? origem, Layout? destino, Transform2 transformacao, bool manterOrigem = false)
    {
        // Viewports are dropped here, so Copias and the count shown in Description never include
        // them.
        _originais = entidades.Where(e => e is not ViewportEntity).ToList();
        _origem = origem;
        _destino = destino;
        _manterOrigem = manterOrigem;

        // Cada copia passa adiante com a camada que o original tinha.
        _copias = new List<Entity>(_originais.Count);
        foreach (var original in _originais)
        {
            var copia = original.CloneEntity();
            copia.Layer = original.Layer;
            copia.ApplyTransform(transformacao);
            _copias.Add(copia);
        }
    }

    public override string Description => (_manterOrigem ? "Copiar " : "Mover ")
        + (_originais.Count == 1 ? "1 objeto" : $"{_originais.Count} objetos")
        + (_destino is null ? " para o modelo" : " para a prancha " + _destino.Name);

    /// <summary>Os objetos como ficaram no espaco de destino (ja transformados).</summary>
    public IReadOnlyList<Entity> Copias => _copias;

    private static List<Entity> Lista(Document doc, Layout? espaco) => espaco?.Entities ?? doc.ModelEntities;

    public override void Execute(Document doc)
    {
        var lOrigem = Lista(doc, _origem);
        // Indices are recorded fresh on every Execute, so a redo after other edits uses the
        // current positions.
        _removidas = new List<(int, Entity)>();
        if (!_manterOrigem)
        {
            foreach (var original in _originais)
            {
                int i = lOrigem.IndexOf(original);
                if (i >= 0) { _removidas.Add((i, original)); }
            }
            // Removing from the highest index down keeps the lower recorded indices valid;
            // ascending removal would shift them.
            foreach (var (i, _) in _removidas.OrderByDescending(r => r.indice))
            {
                lOrigem.RemoveAt(i);
            }
        }

        Lista(doc, _destino).AddRange(_copias);
    }

    public override void Undo(Document doc)
    {
        foreach (var copia in _copias)
        {
            Lista(doc, _destino).Remove(copia);
        }
        // De volta para os originais, nas mesmas posicoes (a ordem do desenho importa: e o que fica por
        // cima de que).
        var lOrigem = Lista(doc, _origem);
        // Reinserting in ascending order rebuilds the original positions: inserting at 2 and then
        // at 5 leaves each item where it was. Math.Min clamps an index past the end if the list
        // has since shrunk.
        foreach (var (indice, entidade) in _removidas.OrderBy(r => r.indice))
        {
            lOrigem.Insert(Math.Min(indice, lOrigem.Count), entidade);
        }
    }

    /// <summary>A transformacao que leva uma entidade do espaco de papel para o do modelo, usando a
    /// janela de vista que as mostra. Ao redor do centro da janela de vista: e onde se olha.</summary>
    public static Transform2 PapelParaModelo(ViewportEntity janela)
    {
        double escala = janela.Escala;
        // A near-zero scale falls back to a zoom of 1 instead of dividing by zero. Example: scale
        // 0.01 gives zoom 100, so 1 paper unit spans 100 model units.
        double zoom = Math.Abs(escala) > 1e-12 ? 1.0 / escala : 1.0;
        return Transform2.Translation(-janela.Center.X, -janela.Center.Y)
            .Then(Transform2.Scaling(Point2.Origin, zoom, zoom))
            .Then(Transform2.Rotation(Point2.Origin, janela.Giro))
            .Then(Transform2.Translation(janela.ViewCenter.X, janela.ViewCenter.Y));
    }

    /// <summary>
    /// The inverse is derived from PapelParaModelo, so both directions always stay consistent with
    /// each other.
    /// </summary>
    public static Transform2 ModeloParaPapel(ViewportEntity janela) => PapelParaModelo(janela).Inverse();
}
