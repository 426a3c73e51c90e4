using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Grava a reescrita dos vértices de uma polilinha (Português: vertex-editing — Descurvar,
/// Inserir vértice, Remover vértice). A <see cref="PolylineEntity"/> nunca é trocada: é o
/// mesmo objeto, com a lista e o fechamento reescritos (via
/// <see cref="PolylineEntity.Remodelar"/>). As listas vão por valor no comando.
/// </summary>
public sealed class EditPolylineCommand : DrawingCommand
{
    private readonly PolylineEntity _polilinha;
    private readonly PolylineVertex[] _antes;
    private readonly bool _fechadaAntes;
    private readonly PolylineVertex[] _depois;
    private readonly bool _fechadaDepois;

    public EditPolylineCommand(
        PolylineEntity polilinha,
        IEnumerable<PolylineVertex> vertices,
        bool fechada,
        string descricao)
    {
        _polilinha = polilinha;
        // The vertices are copied when the command is built, so the undo state is the polyline as
        // it was then.
        _antes = polilinha.Vertices.ToArray();
        _fechadaAntes = polilinha.IsClosed;
        _depois = [.. vertices];
        _fechadaDepois = fechada;
        Description = descricao;
    }

    public override string Description { get; }

    public override void Execute(Document doc) => _polilinha.Remodelar(_depois, _fechadaDepois);

    public override void Undo(Document doc) => _polilinha.Remodelar(_antes, _fechadaAntes);

    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo) => MudancaNoDesenho.Forma(_polilinha);
}

/// <summary>
/// Os três algoritmos do modo de vertex-editing de polilinha, como funções puras da lista de
/// vértices — sem documento, sem desenho, com o <see cref="EditPolylineCommand"/> como quem
/// grava o resultado. O <c>Bulge</c> de um vértice descreve o segmento que sai dali.
/// </summary>
public static class PolylineVertexEditor
{
    /// <summary>
    /// Descurvar: cada vértice fica no mesmo ponto, só o bulge zera. A lista não cresce nem
    /// encolhe.
    /// </summary>
    public static List<PolylineVertex> Descurvar(IEnumerable<PolylineVertex> vertices)
        => vertices.Select(v => v with { Bulge = 0 }).ToList();

    /// <summary>
    /// Inserir vértice: acha o segmento mais próximo do ponto (distância ponto-a-segmento
    /// mínima), projeta o ponto nele (fração entre 0 e 1) e insere o novo vértice entre os dois
    /// pontos do segmento. Volta nulo na polilinha de menos de dois vértices, no segmento em
    /// arco e no segmento de comprimento nulo.
    /// </summary>
    public static List<PolylineVertex>? Inserir(IReadOnlyList<PolylineVertex> vertices, bool fechada, Point2 ponto)
    {
        var total = vertices.Count;
        if (total < 2) return null;
        // An open polyline of n vertices has n-1 segments; a closed one adds the segment from the
        // last vertex back to the first, so it has n.
        var ligacoes = fechada ? total : total - 1;
        var melhor = -1;
        var menorDistancia = double.MaxValue;
        for (var i = 0; i < ligacoes; i++)
        {
            var distancia = GeometryUtils.DistanceToSegment(ponto, vertices[i].Point, vertices[(i + 1) % total].Point);
            // With a strict "less than", a tie goes to the first segment found.
            if (distancia >= menorDistancia) continue;
            menorDistancia = distancia;
            melhor = i;
        }
        // An arc segment (non-zero bulge) is refused, since the straight projection below would
        // not lie on the arc.
        if (melhor < 0 || Math.Abs(vertices[melhor].Bulge) > 1e-9) return null;
        var p1 = vertices[melhor].Point;
        var p2 = vertices[(melhor + 1) % total].Point;
        var dx = p2.X - p1.X;
        var dy = p2.Y - p1.Y;
        var comprimento2 = dx * dx + dy * dy;
        // Guards the division below; the two ends of a zero-length segment coincide.
        if (comprimento2 < 1e-18) return null;
        // t is the projection clamped to the segment. For example, from (0,0) to (10,0) with the
        // point at (3,5), t is 0.3 and the new vertex is at (3,0).
        var t = Math.Clamp(((ponto.X - p1.X) * dx + (ponto.Y - p1.Y) * dy) / comprimento2, 0, 1);
        // The new vertex starts a straight segment, so its bulge is 0.
        var novo = new PolylineVertex(new Point2(p1.X + t * dx, p1.Y + t * dy), 0);
        var infla = vertices.ToList();
        // Inserted after the start of the segment; on the closing segment of a closed polyline
        // this places it at the end of the list.
        infla.Insert(melhor + 1, novo);
        return infla;
    }

    /// <summary>
    /// Remover vértice: o vértice da lista mais perto do ponto sai, e o vértice anterior a ele
    /// passa a sair em reta (bulge zerado). Uma polilinha que ficaria com menos de dois
    /// vértices (três, se fechada) volta nulo.
    /// </summary>
    public static List<PolylineVertex>? Remover(IReadOnlyList<PolylineVertex> vertices, bool fechada, Point2 ponto)
    {
        var total = vertices.Count;
        // The removal must leave at least 2 vertices (3 if closed); for example, a closed polyline
        // with 3 vertices returns null.
        if (total - 1 < (fechada ? 3 : 2)) return null;
        var indiceMaisProximo = 0;
        var menorDistancia = double.MaxValue;
        for (var i = 0; i < total; i++)
        {
            var distancia = vertices[i].Point.DistanceTo(ponto);
            if (distancia >= menorDistancia) continue;
            menorDistancia = distancia;
            indiceMaisProximo = i;
        }
        var minimizado = vertices.ToList();
        minimizado.RemoveAt(indiceMaisProximo);
        var anterior = indiceMaisProximo - 1;
        // On a closed polyline, removing the first vertex makes the last vertex the one before it.
        // On an open polyline the first vertex has none, so no bulge changes.
        if (anterior < 0 && fechada) anterior = minimizado.Count - 1;
        // That vertex's bulge was meant for its old segment; the new segment it starts is made
        // straight.
        if (anterior >= 0) minimizado[anterior] = minimizado[anterior] with { Bulge = 0 };
        return minimizado;
    }
}
