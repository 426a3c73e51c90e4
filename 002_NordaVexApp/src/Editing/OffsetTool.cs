using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>
/// Cópia paralela (offset): clica-se num objeto e depois do lado para onde a cópia deve ir. O lado sai do cursor,
/// então o preview mostra exatamente o que vai ser criado antes de confirmar.
/// </summary>
public class OffsetTool : Tool
{
    private readonly double _distancia;
    private Entity? _escolhido;
    private int _criadas;

    public OffsetTool(DrawingSession sessao, double distancia) : base(sessao)
    {
        _distancia = distancia;
    }

    public override string Prompt => _escolhido is null
        ? $"OFFSET ({_distancia:0.##}): clique no objeto a copiar (Enter encerra)"
        : "OFFSET: clique do lado para onde a cópia deve ir";

    public override void Click(Point2 ponto)
    {
        Mensagem = null;

        // The first click chooses the object, and the second chooses the side.
        if (_escolhido is null)
        {
            _escolhido = EntidadeMaisProxima(ponto);
            if (_escolhido is null)
            {
                Mensagem = "OFFSET: nenhum objeto nesse ponto — clique em cima da linha.";
            }

            return;
        }

        Entity? paralela = OffsetBuilder.Build(_escolhido, _distancia, ponto);
        if (paralela is null)
        {
            // After a failure the chosen object is cleared as well, so the next click chooses a
            // new object.
            Mensagem = "OFFSET: este tipo de objeto ainda não aceita paralela.";
        }
        else
        {
            paralela.Layer = _escolhido.Layer;
            Session.Run(new AddEntitiesCommand(new[] { paralela }, "Offset"));
            _criadas++;
            Mensagem = $"OFFSET: {_criadas} paralela(s) criada(s) — escolha outro objeto ou tecle Enter.";
        }

        _escolhido = null;
    }

    /// <summary>
    /// A folga de clique é a própria distância da paralela, e não a folga padrão. Para distância zero, uma folga
    /// mínima permite clicar na linha exata.
    /// </summary>
    private Entity? EntidadeMaisProxima(Point2 ponto)
    {
        // The pick tolerance is the offset distance. For example, at distance 10, objects within
        // 10 of the click can be chosen; at distance 0, the 1e-6 floor still lets an exact click
        // hit.
        double tolerancia = Math.Max(_distancia, 1e-6);
        Entity? melhor = null;
        double melhorDistancia = tolerancia;

        foreach (Entity e in Session.Index.QueryNear(ponto, tolerancia))
        {
            // Unlike the shared pick rule, no type filter is applied here; unsupported types are
            // caught later when building the parallel copy.
            if (!e.Layer.IsVisible)
            {
                continue;
            }

            double distancia = e.DistanceTo(ponto);
            if (distancia <= melhorDistancia)
            {
                melhorDistancia = distancia;
                melhor = e;
            }
        }

        return melhor;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        if (_escolhido is null)
        {
            return;
        }

        // The preview is built with the same call and arguments as the click, using the cursor as
        // the side, so it matches what a click there would create.
        Entity? paralela = OffsetBuilder.Build(_escolhido, _distancia, Cursor);
        if (paralela is not null)
        {
            DocumentRenderer.DrawHighlighted(canvas, paralela, traco.Color, traco.StrokeWidth);
        }
    }
}
