/*
 * Six interactive drawing tools built on Tool. Each keeps its clicked points in private fields and
 * draws a SkiaSharp preview from them plus the live Cursor. A finished shape is passed through
 * Session.Estampar and added with an AddEntitiesCommand run by Session.Run, on the active layer
 * and in that layer's color. Click moves a tool to its next stage, Opcoes offers keywords that
 * depend on that stage, and AplicarOpcao acts on them. Setting Finished ends the tool. Line,
 * polyline and spline tools keep going until a keyword or Commit; circle, rectangle and arc end on
 * their last click.
 */
using SkiaSharp;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>Ferramenta que desenha uma linha, ponto a ponto, até o usuário interromper.</summary>
public class LineTool : Tool
{
    /// <summary>
    /// The last clicked point, which is where the next segment starts; it stays null until the
    /// first click.
    /// </summary>
    private Point2? _anterior;
    /// <summary>
    /// The first point of the current chain, so Fechar can draw the closing segment back to it.
    /// </summary>
    private Point2? _primeiro;
    /// <summary>
    /// Each line this tool has added, in order, so Desfazer can delete the newest one from the
    /// document.
    /// </summary>
    private readonly List<LineEntity> _feitas = new();

    public LineTool(DrawingSession sessao) : base(sessao) { }

    public override string Prompt =>
        _anterior.HasValue ? "LINHA: próximo ponto" : "LINHA: clique no primeiro ponto (Esc cancela)";

    public override Point2? ReferencePoint => _anterior;

    public override KeywordCollection Opcoes
    {
        get
        {
            // Close needs at least two segments; with only one, closing would just draw back over
            // it.
            if (_feitas.Count == 0)
                return KeywordCollection.Vazia;
            if (_feitas.Count < 2)
                return new KeywordCollection(new Keyword("Desfazer", "D"));
            return new KeywordCollection(new Keyword("Fechar"), new Keyword("Desfazer", "D"));
        }
    }

    public override void AplicarOpcao(string chave)
    {
        switch (chave)
        {
            // If either point is missing, the guard fails and nothing happens, because "Fechar"
            // matches no other case.
            case "Fechar" when _primeiro.HasValue && _anterior.HasValue:
                Desenhar(_anterior.Value, _primeiro.Value);
                Finished = true;
                break;
            case "Desfazer":
                if (_feitas.Count == 0)
                    Mensagem = "Não há trecho para desfazer.";
                else
                {
                    // Undo deletes the newest line and resumes the chain at its Start. Example:
                    // clicks A, B, C give lines AB and BC; one undo leaves _anterior = B; a second
                    // undo leaves both _anterior and _primeiro at A.
                    var ultimo = _feitas[^1];
                    _feitas.RemoveAt(_feitas.Count - 1);
                    Session.Run(new DeleteEntitiesCommand(new[] { ultimo }));
                    _anterior = ultimo.Start;
                    if (_feitas.Count == 0)
                        _primeiro = ultimo.Start;
                }
                break;
        }
    }

    public override void Click(Point2 ponto)
    {
        // The first click only fixes the chain's start; each later click draws from the previous
        // point. Either way, the clicked point becomes the new _anterior.
        if (_anterior is not { } anterior)
            _primeiro = ponto;
        else
            Desenhar(anterior, ponto);
        _anterior = ponto;
    }

    private void Desenhar(Point2 de, Point2 ate)
    {
        var linha = new LineEntity { Layer = Session.ActiveLayer, Color = Session.ActiveLayer.Color, Start = de, End = ate };
        Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(linha) }, "Desenhar linha"));
        _feitas.Add(linha);
    }

    public override void DrawPreview(SKCanvas canvas, SKPaint traco)
    {
        if (_anterior is not { } anterior)
            return;
        // A rubber band from the last fixed point to the cursor.
        canvas.DrawLine((float)anterior.X, (float)anterior.Y, (float)Cursor.X, (float)Cursor.Y, traco);
    }
}

/// <summary>Ferramenta que desenha um círculo a partir do centro e de um ponto de referência.</summary>
public class CircleTool : Tool
{
    private Point2? _centro;
    /// <summary>
    /// True makes the second click give the diameter. Any keyword other than "Diâmetro" resets it
    /// to radius.
    /// </summary>
    private bool _porDiametro;

    public CircleTool(DrawingSession sessao) : base(sessao) { }

    public override KeywordCollection Opcoes =>
        _centro is null
            ? KeywordCollection.Vazia
            : new KeywordCollection(new Keyword("Raio", "R"), new Keyword("Diâmetro", "D"));

    public override void AplicarOpcao(string chave) => _porDiametro = chave == "Diâmetro";

    public override string Prompt => _centro is not null
        ? (_porDiametro ? "CÍRCULO: clique para definir o diâmetro" : "CÍRCULO: clique para definir o raio")
        : "CÍRCULO: clique no centro (Esc cancela)";

    public override Point2? ReferencePoint => _centro;

    public override void Click(Point2 ponto)
    {
        if (_centro is not { } centro)
        {
            _centro = ponto;
            return;
        }
        // Example: center (0,0) and click (4,3) give a distance of 5, so the radius is 5, or 2.5
        // in diameter mode.
        var raio = centro.DistanceTo(ponto);
        if (_porDiametro)
            raio /= 2;
        // A radius at or below 1e-9 adds nothing, but the tool still finishes.
        if (raio > 1e-9)
        {
            var circulo = new CircleEntity { Layer = Session.ActiveLayer, Color = Session.ActiveLayer.Color, Center = centro, Radius = raio };
            Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(circulo) }, "Desenhar círculo"));
        }
        Finished = true;
    }

    public override void DrawPreview(SKCanvas canvas, SKPaint traco)
    {
        if (_centro is not { } centro)
            return;
        var raio = (float)centro.DistanceTo(Cursor);
        // Nothing is drawn while the cursor sits on the center.
        if (raio > 0)
            canvas.DrawCircle((float)centro.X, (float)centro.Y, raio, traco);
    }
}

/// <summary>Ferramenta que desenha um retângulo a partir de dois cantos opostos.</summary>
public class RectangleTool : Tool
{
    private Point2? _primeiro;

    public RectangleTool(DrawingSession sessao) : base(sessao) { }

    public override string Prompt =>
        _primeiro.HasValue ? "RETÂNGULO: clique no canto oposto" : "RETÂNGULO: clique no primeiro canto (Esc cancela)";

    public override Point2? ReferencePoint => _primeiro;

    public override void Click(Point2 ponto)
    {
        if (_primeiro is not { } inicio)
        {
            _primeiro = ponto;
            return;
        }
        // Both width and height must be nonzero. Example: corners (0,0) and (5,3) give vertices
        // (0,0), (5,0), (5,3), (0,3), closed with zero bulge. A flat click adds nothing but still
        // finishes.
        if (Math.Abs(ponto.X - inicio.X) > 1e-9 && Math.Abs(ponto.Y - inicio.Y) > 1e-9)
        {
            var retangulo = new PolylineEntity { Layer = Session.ActiveLayer, Color = Session.ActiveLayer.Color, IsClosed = true };
            retangulo.Vertices.Add(new PolylineVertex(inicio, 0));
            retangulo.Vertices.Add(new PolylineVertex(new Point2(ponto.X, inicio.Y), 0));
            retangulo.Vertices.Add(new PolylineVertex(ponto, 0));
            retangulo.Vertices.Add(new PolylineVertex(new Point2(inicio.X, ponto.Y), 0));
            Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(retangulo) }, "Desenhar retângulo"));
        }
        Finished = true;
    }

    public override void DrawPreview(SKCanvas canvas, SKPaint traco)
    {
        if (_primeiro is not { } inicio)
            return;
        // Min and max keep the preview rectangle normalized whichever side of the first corner the
        // cursor is on.
        canvas.DrawRect(new SKRect(
            (float)Math.Min(inicio.X, Cursor.X), (float)Math.Min(inicio.Y, Cursor.Y),
            (float)Math.Max(inicio.X, Cursor.X), (float)Math.Max(inicio.Y, Cursor.Y)), traco);
    }
}

/// <summary>Ferramenta que desenha uma polilinha ponto a ponto.</summary>
public class PolylineTool : Tool
{
    private readonly List<Point2> _pontos = new();
    private bool _fechar;

    public PolylineTool(DrawingSession sessao) : base(sessao) { }

    public override string Prompt => _pontos.Count == 0
        ? "POLILINHA: clique no primeiro ponto (Esc cancela)"
        : $"POLILINHA: {_pontos.Count} ponto(s) — Enter encerra";

    public override Point2? ReferencePoint => _pontos.Count > 0 ? _pontos[^1] : null;

    public override KeywordCollection Opcoes =>
        _pontos.Count switch
        {
            0 => KeywordCollection.Vazia,
            < 2 => new KeywordCollection(new Keyword("Desfazer", "D")),
            _ => new KeywordCollection(new Keyword("Fechar"), new Keyword("Desfazer", "D")),
        };

    public override void AplicarOpcao(string chave)
    {
        switch (chave)
        {
            case "Fechar":
                // The flag must be set before Commit, which reads it when building the entity.
                _fechar = true;
                Commit();
                break;
            case "Desfazer":
                if (_pontos.Count == 0)
                    Mensagem = "Não há ponto para desfazer.";
                else
                    _pontos.RemoveAt(_pontos.Count - 1);
                break;
        }
    }

    /// <summary>
    /// Clicks only collect points; nothing reaches the document until Commit.
    /// </summary>
    public override void Click(Point2 ponto) => _pontos.Add(ponto);

    public override void Commit()
    {
        // With fewer than two points, nothing is added, yet the tool is still marked finished.
        if (_pontos.Count >= 2)
        {
            var polilinha = new PolylineEntity { Layer = Session.ActiveLayer, Color = Session.ActiveLayer.Color, IsClosed = _fechar };
            foreach (var p in _pontos)
                polilinha.Vertices.Add(new PolylineVertex(p, 0));
            Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(polilinha) }, "Desenhar polilinha"));
        }
        Finished = true;
    }

    public override void DrawPreview(SKCanvas canvas, SKPaint traco)
    {
        if (_pontos.Count == 0)
            return;
        // The preview path runs through every point and ends at the cursor. Detach yields the
        // SKPath, which is disposed after drawing.
        var path = new SKPathBuilder();
        path.MoveTo((float)_pontos[0].X, (float)_pontos[0].Y);
        for (var i = 1; i < _pontos.Count; i++)
            path.LineTo((float)_pontos[i].X, (float)_pontos[i].Y);
        path.LineTo((float)Cursor.X, (float)Cursor.Y);
        using var shape = path.Detach();
        canvas.DrawPath(shape, traco);
    }
}

/// <summary>Ferramenta que desenha um arco com três pontos: o começo, qualquer outro ponto por onde
/// ele passa, e o fim.</summary>
public class ArcTool : Tool
{
    /// <summary>
    /// Clicks arrive as start, then end, then a point the arc passes through.
    /// </summary>
    private Point2? _inicio;
    private Point2? _fim;

    public ArcTool(DrawingSession sessao) : base(sessao) { }

    public override string Prompt
    {
        get
        {
            if (_inicio is null)
                return "ARCO: clique onde o arco começa (Esc cancela)";
            if (_fim is null)
                return "ARCO: clique onde o arco termina";
            return "ARCO: clique num ponto por onde ele deve passar";
        }
    }

    /// <summary>
    /// Once the end is set, it becomes the reference point in place of the start.
    /// </summary>
    public override Point2? ReferencePoint => _fim ?? _inicio;

    public override void Click(Point2 ponto)
    {
        if (_inicio is null)
        {
            _inicio = ponto;
            return;
        }
        if (_fim is null)
        {
            // A second click on the start point is ignored, so the tool keeps asking for the end.
            if (_inicio.Value.DistanceTo(ponto) > 1e-9)
                _fim = ponto;
            return;
        }
        // ArcoPorTresPontos takes start, through-point, end, which is not the order the clicks
        // arrived in.
        var arco = ShapeBuilder.ArcoPorTresPontos(_inicio.Value, ponto, _fim.Value, Session.ActiveLayer);
        // A null result means the points are collinear. The tool stays open so another
        // through-point can be clicked.
        if (arco is null)
        {
            Mensagem = "ARCO: os três pontos ficaram em linha reta — não há arco possível.";
            return;
        }
        arco.Color = Session.ActiveLayer.Color;
        Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(arco) }, "Desenhar arco"));
        Finished = true;
    }

    public override void DrawPreview(SKCanvas canvas, SKPaint traco)
    {
        if (_inicio is not { } inicio)
            return;
        if (_fim is not { } fim)
        {
            canvas.DrawLine((float)inicio.X, (float)inicio.Y, (float)Cursor.X, (float)Cursor.Y, traco);
            return;
        }
        // The cursor acts as the through-point. When no arc exists, the preview falls back to the
        // chord from start to end.
        var arco = ShapeBuilder.ArcoPorTresPontos(inicio, Cursor, fim, Session.ActiveLayer);
        if (arco is not null)
            DocumentRenderer.DrawHighlighted(canvas, arco, traco.Color, traco.StrokeWidth);
        else
            canvas.DrawLine((float)inicio.X, (float)inicio.Y, (float)fim.X, (float)fim.Y, traco);
    }
}

/// <summary>Ferramenta que desenha uma spline passando pelos pontos marcados (spline "de ajuste",
/// como a do AutoCAD): pontos marcados seguidos ligados por uma curva suave, amarrada ao
/// primeiro e ao último.</summary>
/// <remarks>O resultado é gravado como uma polilinha densa sobre essa curva, e a mensagem final
/// avisa disso, em vez de fingir que é exata.</remarks>
public class SplineTool : Tool
{
    private readonly List<Point2> _pontos = new();
    /// <summary>
    /// Set by Fechar. It takes effect only with at least three points.
    /// </summary>
    private bool _fechar;

    public SplineTool(DrawingSession sessao) : base(sessao) { }

    public override string Prompt => _pontos.Count == 0
        ? "SPLINE: clique no primeiro ponto (Esc cancela)"
        : $"SPLINE: {_pontos.Count} ponto(s) — Enter encerra";

    public override Point2? ReferencePoint => _pontos.Count > 0 ? _pontos[^1] : null;

    public override KeywordCollection Opcoes =>
        _pontos.Count switch
        {
            0 => KeywordCollection.Vazia,
            < 2 => new KeywordCollection(new Keyword("Desfazer", "D")),
            _ => new KeywordCollection(new Keyword("Fechar"), new Keyword("Desfazer", "D")),
        };

    public override void AplicarOpcao(string chave)
    {
        switch (chave)
        {
            case "Fechar":
                _fechar = true;
                Commit();
                break;
            case "Desfazer":
                if (_pontos.Count == 0)
                    Mensagem = "Não há ponto para desfazer.";
                else
                    _pontos.RemoveAt(_pontos.Count - 1);
                break;
        }
    }

    public override void Click(Point2 ponto) => _pontos.Add(ponto);

    public override void Commit()
    {
        if (_pontos.Count >= 2)
        {
            // The curve is closed only with three or more points. The same condition drives
            // IsClosed below, so the polyline matches the sampled curve.
            var curva = SplineBuilder.Curva(_pontos, _fechar && _pontos.Count >= 3, 16);
            var polilinha = new PolylineEntity { Layer = Session.ActiveLayer, Color = Session.ActiveLayer.Color, IsClosed = _fechar && _pontos.Count >= 3 };
            foreach (var p in curva)
                polilinha.Vertices.Add(new PolylineVertex(p, 0));
            Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(polilinha) }, "Desenhar spline"));
            // A curva fica aproximada por uma polilinha — e a mensagem diz.
            Mensagem = $"Spline por {_pontos.Count} ponto(s), gravada como polilinha de {curva.Count} vértices.";
        }
        Finished = true;
    }

    public override void DrawPreview(SKCanvas canvas, SKPaint traco)
    {
        if (_pontos.Count == 0)
            return;
        // The cursor is appended to a copy as a temporary last point, leaving _pontos untouched.
        // The preview curve is always open.
        var temporario = new List<Point2>(_pontos) { Cursor };
        var curva = SplineBuilder.Curva(temporario, false, 16);
        // Nothing is drawn unless the curve has at least two points to join.
        if (curva.Count < 2)
            return;
        var path = new SKPathBuilder();
        path.MoveTo((float)curva[0].X, (float)curva[0].Y);
        for (var i = 1; i < curva.Count; i++)
            path.LineTo((float)curva[i].X, (float)curva[i].Y);
        using var shape = path.Detach();
        canvas.DrawPath(shape, traco);
    }
}
