using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>
/// O RAIO e o DIÂMETRO: dois cliques, o primeiro em cima do círculo ou do arco a
/// cotar, o segundo do lado em que o número da cota fica.
///
/// O primeiro clique não cria nada — só pega o alvo. A cota nasce no segundo.
///
/// A cota sai inteira, com texto e seta, num único `AddEntitiesCommand`.
/// </summary>
public class RadialDimensionTool : Tool
{
    private readonly bool _diametro;
    private readonly double _alturaTexto;
    /// <summary>
    /// Null until the first click lands on a circle or arc; while null, every click is a pick
    /// attempt.
    /// </summary>
    private Entity? _alvo;

    public RadialDimensionTool(DrawingSession sessao, bool diametro, double alturaTexto)
        : base(sessao)
    {
        _diametro = diametro;
        _alturaTexto = alturaTexto;
    }

    private string Nome => _diametro ? "DIÂMETRO" : "RAIO";

    public override string Prompt => _alvo is null
        ? $"{Nome}: clique no círculo ou arco a cotar (Esc cancela)"
        : $"{Nome}: clique de que lado o número fica";

    public override void Click(Point2 ponto)
    {
        // Primeiro clique: pegar o círculo ou o arco.
        if (_alvo is null)
        {
            // A miss leaves the target null, so the tool stays on the first step and the next
            // click tries again.
            _alvo = TrimTool.ObjetoSobOCursor(
                Session, ponto, e => e is CircleEntity || e is ArcEntity);
            if (_alvo is null)
                Mensagem = $"{Nome}: clique em cima de um círculo ou de um arco.";
            return;
        }

        // Segundo clique: onde fica o número.
        var (centro, raio) = _alvo switch
        {
            CircleEntity circulo => (circulo.Center, circulo.Radius),
            ArcEntity arco => (arco.Center, arco.Radius),
            _ => (Point2.Origin, 0.0),
        };

        var cota = new RadialDimensionEntity
        {
            Layer = Session.ActiveLayer,
            Color = Session.ActiveLayer.Color,
            Center = centro,
            Radius = raio,
            Angle = Math.Atan2(ponto.Y - centro.Y, ponto.X - centro.X),
            IsDiameter = _diametro,
            TextHeight = _alturaTexto,
            ArrowSize = Session.Document.DimensionStyles.Atual.SetaParaAltura(_alturaTexto),
            Style = Session.Document.DimensionStyles.Atual,
        };

        Session.Run(new AddEntitiesCommand([Session.Estampar(cota)],
            $"Cotar {Nome.ToLowerInvariant()}"));
        Mensagem = $"{Nome}: {cota.DisplayText}.";
        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        // O alvo do primeiro clique aceso, antes de o número aparecer.
        if (_alvo is not null)
            DocumentRenderer.DrawHighlighted(canvas, _alvo, traco.Color, traco.StrokeWidth);
    }
}
