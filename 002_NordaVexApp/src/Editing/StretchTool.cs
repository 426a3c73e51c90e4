/*
 * Stretches geometry in two phases of two clicks each. The first two clicks are the corners of a
 * window, and the second of them queries the spatial index for entities in visible layers.
 * StretchBuilder.Planejar turns those entities into plans. The next two clicks, a base and a
 * destination, give the displacement that StretchEntitiesCommand applies to every plan. While
 * _planos is null the tool is still choosing the window. If the window catches nothing, the tool
 * ends. ReferencePoint prefers the base and falls back to the first corner.
 */
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>ESTICAR: o que entrar na janela vai junto, o que atravessar só esticado.</summary>
public class StretchTool : Tool
{
    private Point2? _cantoDaJanela;
    /// <summary>
    /// This field only holds a meaningful value once _planos has been set.
    /// </summary>
    private BoundingBox _janela;
    private List<StretchPlan>? _planos;
    private Point2? _base;

    /// <summary>
    /// This limit applies only to the preview. The command itself always receives the full list of
    /// plans.
    /// </summary>
    private const int MaximoDeFantasmasEsticados = 400;

    public StretchTool(DrawingSession sessao) : base(sessao) { }

    public override string NomeDoComando => "Esticar";

    public override string Prompt => _planos is null
        ? (_cantoDaJanela is null
            ? "ESTICAR: clique no primeiro canto da janela (o que ficar dentro é puxado)"
            : "ESTICAR: clique no canto oposto")
        : (_base is null
            ? $"ESTICAR: clique no ponto de base ({_planos.Count} objeto(s) alcançado(s))"
            : "ESTICAR: clique no destino");

    public override Point2? ReferencePoint => _base ?? _cantoDaJanela;

    public override void Click(Point2 ponto)
    {
        if (_planos is null)
        {
            if (_cantoDaJanela is not { } a)
            {
                _cantoDaJanela = ponto;
                return;
            }

            // Starting from an empty box and including both corners gives a normalized min/max
            // whatever the click order. For example, clicks at (10,2) and (4,8) give a minimum of
            // (4,2) and a maximum of (10,8).
            _janela = BoundingBox.Vazia;
            _janela.Incluir(a);
            _janela.Incluir(ponto);
            _planos = StretchBuilder.Planejar(
                Session.Index.Query(_janela).Where(e => e.Layer.IsVisible), _janela);

            if (_planos.Count == 0)
            {
                Mensagem = "ESTICAR: a janela não pegou nada. Comando encerrado.";
                Finished = true;
            }
            return;
        }

        if (_base is not { } b)
        {
            _base = ponto;
            return;
        }

        // The displacement is the destination minus the base. For example, a base at (1,1) and a
        // destination at (4,5) give dx = 3 and dy = 4.
        Session.Run(new StretchEntitiesCommand(_planos, ponto.X - b.X, ponto.Y - b.Y));
        int inteiras = _planos.Count(p => p.Inteira);
        Mensagem = $"ESTICAR: {_planos.Count} objeto(s) — {inteiras} movido(s) inteiro(s), " +
            $"{_planos.Count - inteiras} esticado(s).";
        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        if (_planos is null)
        {
            if (_cantoDaJanela is not { } a)
                return;
            // Min and max keep the rectangle well formed when the user drags toward any corner.
            canvas.DrawRect(new SkiaSharp.SKRect(
                (float)Math.Min(a.X, Cursor.X), (float)Math.Min(a.Y, Cursor.Y),
                (float)Math.Max(a.X, Cursor.X), (float)Math.Max(a.Y, Cursor.Y)), traco);
            return;
        }

        canvas.DrawRect(new SkiaSharp.SKRect(
            (float)_janela.MinX, (float)_janela.MinY,
            (float)_janela.MaxX, (float)_janela.MaxY), traco);

        if (_base is not { } origem)
            return;

        canvas.DrawLine((float)origem.X, (float)origem.Y, (float)Cursor.X, (float)Cursor.Y, traco);

        double dx = Cursor.X - origem.X;
        double dy = Cursor.Y - origem.Y;
        foreach (var plano in _planos.Take(MaximoDeFantasmasEsticados))
        {
            if (plano.Inteira)
            {
                // Save and Restore keep this translation from carrying over to the plans drawn
                // after this one.
                canvas.Save();
                canvas.Translate((float)dx, (float)dy);
                DocumentRenderer.DrawHighlighted(canvas, plano.Entidade, traco.Color, traco.StrokeWidth);
                canvas.Restore();
                continue;
            }

            // Plans that are only stretched show each handle as a segment from its current
            // position to where it will land.
            foreach (var (_, alca) in plano.Alcas)
                canvas.DrawLine((float)alca.X, (float)alca.Y,
                    (float)(alca.X + dx), (float)(alca.Y + dy), traco);
        }
    }
}
