using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using SkiaSharp;

namespace NordaVex.App.Editing;

/// <summary>
/// Espelhar (<c>MI</c>): clique no 1º e no 2º ponto do eixo e o reflexo acompanha o cursor na hora. Espelha em torno da
/// <b>reta infinita</b> que passa pelos dois pontos — não apenas do segmento desenhado.
///
/// <para>Quando o original é mantido, a seleção passa para as cópias espelhadas.</para>
/// </summary>
public class MirrorTool : Tool
{
    private readonly List<Entity> _alvos;
    private readonly bool _manterOriginal;
    private Point2? _primeiro;

    public MirrorTool(DrawingSession sessao, bool manterOriginal) : base(sessao)
    {
        _manterOriginal = manterOriginal;
        // A snapshot of the selection taken at construction.
        _alvos = sessao.Selection.ToList();
        if (_alvos.Count == 0)
        {
            Finished = true;
        }
    }

    public override string Prompt => _primeiro is null
        ? $"ESPELHAR: clique no primeiro ponto do eixo ({_alvos.Count} objeto(s))"
        : "ESPELHAR: clique no segundo ponto do eixo";

    public override Point2? ReferencePoint => _primeiro;

    public override void Click(Point2 ponto)
    {
        if (_primeiro is not { } primeiro)
        {
            _primeiro = ponto;
            return;
        }

        // Two coincident points define no axis, so the second click is ignored until the points
        // differ.
        if (primeiro.DistanceTo(ponto) < 1e-9)
        {
            return;
        }

        var criados = AplicarTransformacao(_alvos, Transform2.Mirror(primeiro, ponto), _manterOriginal, "Espelhar");
        if (_manterOriginal && criados.Count > 0)
        {
            Session.Selection.Clear();
            Session.Selection.AddRange(criados);
        }
        Finished = true;
    }

    public override void DrawPreview(SKCanvas canvas, SKPaint traco)
    {
        if (_primeiro is not { } primeiro)
        {
            return;
        }

        // A reta do eixo até onde o cursor está — é por ela que o objeto vai refletir.
        canvas.DrawLine((float)primeiro.X, (float)primeiro.Y, (float)Cursor.X, (float)Cursor.Y, traco);

        // The ghost needs a real axis, so while the cursor sits on the first point only the line
        // is drawn.
        if (primeiro.DistanceTo(Cursor) < 1e-9)
        {
            return;
        }

        var espelho = Transform2.Mirror(primeiro, Cursor);
        canvas.Save();
        // The SKMatrix constructor takes values row by row, so the first row is x' = A·x + C·y +
        // Tx and the second is y' = B·x + D·y + Ty.
        var matriz = new SKMatrix(
            (float)espelho.A, (float)espelho.C, (float)espelho.Tx,
            (float)espelho.B, (float)espelho.D, (float)espelho.Ty,
            0, 0, 1);
        canvas.Concat(ref matriz);
        DesenharFantasma(canvas, _alvos, traco, traco.StrokeWidth);
        canvas.Restore();
    }
}
