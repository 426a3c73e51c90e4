using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>
/// A NUVEM DE REVISÃO: dois cliques marcam os cantos da área revisada, e a
/// nuvem sai toda feita de arcos — um comando, uma polilinha fechada
/// abaulada. O comprimento do arco chega pronto, em unidades do desenho.
/// </summary>
public class RevisionCloudTool : Tool
{
    private readonly double _comprimentoDoArco;
    private Point2? _canto;

    public RevisionCloudTool(DrawingSession sessao, double comprimentoDoArco) : base(sessao)
    {
        _comprimentoDoArco = comprimentoDoArco;
    }

    public override string NomeDoComando => "Nuvem de revisão";

    public override string Prompt => _canto is null
        ? "NUVEM: clique num canto da área revisada"
        : "NUVEM: clique no canto oposto";

    public override Point2? ReferencePoint => _canto;

    public override void Click(Point2 ponto)
    {
        if (_canto is not { } primeiro)
        {
            _canto = ponto;
            return;
        }

        // Null means the box is too small for the arc length.
        var nuvem = NordaVex.Core.Editing.RevisionCloudBuilder.Retangular(
            primeiro, ponto, _comprimentoDoArco, Session.ActiveLayer);

        if (nuvem is null)
        {
            Mensagem = "NUVEM: a área ficou pequena demais. Tente de novo.";
            // On a too-small area only the first corner is dropped, so the user starts the two
            // clicks again without leaving the tool.
            _canto = null;
            return;
        }

        Session.Run(new AddEntitiesCommand([Session.Estampar(nuvem)], "Nuvem de revisão"));
        // The vertex count is shown as the arc count: one bulged segment per vertex in the closed
        // polyline.
        Mensagem = $"NUVEM: {nuvem.Vertices.Count} arcos.";
        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        if (_canto is not { } primeiro)
            return;

        // The preview uses the same builder as the click, so what is shown is what gets added;
        // nothing is drawn while the box is too small.
        var nuvem = NordaVex.Core.Editing.RevisionCloudBuilder.Retangular(
            primeiro, Cursor, _comprimentoDoArco, Session.ActiveLayer);
        if (nuvem is not null)
            DocumentRenderer.DrawHighlighted(
                canvas, nuvem, traco.Color, traco.StrokeWidth);
    }
}
