using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using SkiaSharp;

namespace NordaVex.App.Editing;

/// <summary>
/// Repetir em círculo (<c>REPETIR</c>): clique no centro e pronto. A quantidade já veio por parâmetro, então
/// repetir um parafuso seis vezes não pede nada além de onde fica o centro.
/// </summary>
public class PolarArrayTool : Tool
{
    private readonly List<Entity> _alvos;
    private readonly int _quantidade;
    private readonly bool _girarItens;

    public PolarArrayTool(DrawingSession sessao, int quantidade, bool girarItens) : base(sessao)
    {
        _quantidade = quantidade;
        _girarItens = girarItens;
        _alvos = sessao.Selection.ToList();
        if (_alvos.Count == 0)
        {
            Finished = true;
        }
    }

    public override string Prompt =>
        $"REPETIR EM CÍRCULO: clique no centro ({_quantidade} cópias de {_alvos.Count} objeto(s))";

    public override void Click(Point2 ponto)
    {
        // The copies are spread over a full turn, 2π.
        var criados = ArrayBuilder.Polar(_alvos, ponto, _quantidade, 2 * Math.PI, _girarItens);
        // The count is fixed by the command, so clicking a different centre could not help; the
        // tool ends instead of waiting.
        if (criados.Count == 0)
        {
            Mensagem = "REPETIR: nada foi criado — confira a quantidade.";
            Finished = true;   // a quantidade veio do comando; outro centro não mudaria o resultado
            return;
        }

        Session.Run(new AddEntitiesCommand(criados, $"Repetir em círculo ({_quantidade})"));
        Mensagem = $"REPETIR: {criados.Count} cópia(s) criada(s).";
        Finished = true;
    }

    public override void DrawPreview(SKCanvas canvas, SKPaint traco)
    {
        // Raio das cópias: do centro, no cursor, até o meio do primeiro objeto.
        foreach (Entity e in _alvos.Take(1))
        {
            var caixa = BoundingBox.Vazia;
            e.ExpandBounds(ref caixa);
            if (caixa.TemConteudo)
            {
                Point2 centro = caixa.Centro;
                canvas.DrawLine((float)Cursor.X, (float)Cursor.Y, (float)centro.X, (float)centro.Y, traco);
                canvas.DrawCircle((float)Cursor.X, (float)Cursor.Y, (float)Cursor.DistanceTo(centro), traco);
            }
        }
    }
}
