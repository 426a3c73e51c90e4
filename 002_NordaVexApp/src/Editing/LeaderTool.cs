using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>
/// O LEADER: a linha de chamada, que aponta para um ponto e entrega um texto.
///
/// Os pontos são cliques livres, como os da polilinha; o primeiro é onde a
/// seta aponta. O texto chega pronto, e a ferramenta monta a entidade com
/// ele quando o usuário encerra.
/// </summary>
public class LeaderTool : Tool
{
    private readonly double _alturaTexto;
    private readonly string _texto;
    /// <summary>
    /// The first point is the arrow tip; later points are the bends, in click order.
    /// </summary>
    private readonly List<Point2> _pontos = new();

    public LeaderTool(DrawingSession sessao, string texto, double alturaTexto) : base(sessao)
    {
        _texto = texto;
        _alturaTexto = alturaTexto;
    }

    public override string Prompt
    {
        get
        {
            if (_pontos.Count == 0) return "CHAMADA: clique onde a seta aponta";
            if (_pontos.Count == 1) return "CHAMADA: clique onde a linha dobra (ou Enter para terminar aqui)";
            return "CHAMADA: mais um ponto, ou Enter para encerrar";
        }
    }

    public override Point2? ReferencePoint => _pontos.Count == 0 ? null : _pontos[^1];

    /// <summary>
    /// Clicks only collect points; the entity is built in Commit.
    /// </summary>
    public override void Click(Point2 ponto) => _pontos.Add(ponto);

    public override void Commit()
    {
        // A single point has no segment to draw, so fewer than two points create nothing, and the
        // tool still finishes.
        if (_pontos.Count >= 2)
        {
            var leader = new LeaderEntity
            {
                Layer = Session.ActiveLayer,
                Color = Session.ActiveLayer.Color,
                Text = _texto,
                TextHeight = _alturaTexto,
            };
            leader.Points.AddRange(_pontos);
            Session.Run(new AddEntitiesCommand([Session.Estampar(leader)], "Chamada"));
        }
        else
        {
            Mensagem = "CHAMADA: são necessários pelo menos dois pontos.";
        }

        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        if (_pontos.Count == 0)
            return;

        // Confirmed segments first, then a rubber band from the last point to the cursor.
        for (int i = 0; i < _pontos.Count - 1; i++)
            canvas.DrawLine((float)_pontos[i].X, (float)_pontos[i].Y,
                            (float)_pontos[i + 1].X, (float)_pontos[i + 1].Y, traco);

        var ultimo = _pontos[^1];
        canvas.DrawLine((float)ultimo.X, (float)ultimo.Y, (float)Cursor.X, (float)Cursor.Y, traco);
    }
}
