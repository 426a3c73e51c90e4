/*
 * Collects three clicks in order: the vertex, a point on the first side, and a point on the second
 * side. The third click builds the angular dimension entity, runs it as a single add command and
 * ends the tool. _vertice and _primeiro fill in that order, and Prompt, ReferencePoint and the
 * preview read them to know the current step.
 */
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>
/// O ÂNGULO: três cliques, um para o vértice e um para cada lado.
///
/// Um clique sobre um lado só guarda o ponto; o raio do arco da cota sai do
/// lado mais curto.
/// </summary>
public class AngularDimensionTool : Tool
{
    private readonly double _alturaTexto;
    private Point2? _vertice;
    private Point2? _primeiro;

    public AngularDimensionTool(DrawingSession sessao, double alturaTexto) : base(sessao)
    {
        _alturaTexto = alturaTexto;
    }

    public override string Prompt => _vertice is null
        ? "ÂNGULO: clique no vértice (o canto onde as duas linhas se encontram)"
        : _primeiro is null
            ? "ÂNGULO: clique sobre o primeiro lado"
            : "ÂNGULO: clique sobre o segundo lado";

    public override Point2? ReferencePoint => _vertice;

    public override void Click(Point2 ponto)
    {
        if (_vertice is null)
        {
            _vertice = ponto;
            return;
        }
        if (_primeiro is null)
        {
            // A point on top of the vertex would give the side no direction, so it is dropped
            // without a message and the same prompt is shown again.
            if (_vertice.Value.DistanceTo(ponto) > 1e-9)
                _primeiro = ponto;
            return;
        }
        if (_vertice.Value.DistanceTo(ponto) < 1e-9)
            return;

        var cota = new AngularDimensionEntity
        {
            Layer = Session.ActiveLayer,
            Color = Session.ActiveLayer.Color,
            Vertex = _vertice.Value,
            First = _primeiro.Value,
            Second = ponto,
            ArcRadius = Math.Min(_vertice.Value.DistanceTo(_primeiro.Value),
                                 _vertice.Value.DistanceTo(ponto)) * 0.6,
            TextHeight = _alturaTexto,
            Style = Session.Document.DimensionStyles.Atual,
        };

        Session.Run(new AddEntitiesCommand([Session.Estampar(cota)], "Cotar ângulo"));
        Mensagem = $"ÂNGULO: {cota.DisplayText}.";
        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        // Nothing is drawn before the vertex exists. After that, a rubber line follows the cursor,
        // and the first side is drawn fixed once it is chosen.
        if (_vertice is not { } vertex)
            return;

        canvas.DrawLine((float)vertex.X, (float)vertex.Y, (float)Cursor.X, (float)Cursor.Y, traco);
        if (_primeiro is { } first)
            canvas.DrawLine((float)vertex.X, (float)vertex.Y, (float)first.X, (float)first.Y, traco);
    }
}
