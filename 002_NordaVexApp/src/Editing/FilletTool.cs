/*
 * Builds a fillet or chamfer from two clicks on straight lines. The first click stores the line
 * and the click point, and the second click passes both lines and both points to FilletBuilder. On
 * success, one ReplaceEntitiesCommand swaps the two lines for the adjusted lines plus any
 * connecting arc. After each attempt, success or failure, the tool resets so the next click starts
 * a new pair.
 */
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>
/// Concordar / Chanfro: clique em duas linhas, cada uma no lado que fica, e o canto entre elas é cortado e
/// substituído.
/// </summary>
public class FilletTool : Tool
{
    /// <summary>
    /// Used only when _chanfro is null; otherwise the setback drives both the builder and the
    /// prompt.
    /// </summary>
    private readonly double _raio;
    private readonly double? _chanfro;   // recuo de quando for CHANFRO; null quando for concordância
    private LineEntity? _primeira;
    private Point2 _cliquePrimeira;

    /// <param name="chanfro">Recuo de cada linha; <c>null</c> para concordância.</param>
    public FilletTool(DrawingSession sessao, double raio, double? chanfro = null) : base(sessao)
    {
        _raio = raio;
        _chanfro = chanfro;
    }

    private string Nome => _chanfro is null ? "CONCORDÂNCIA" : "CHANFRO";

    /// <summary>
    /// The prompt shows the chamfer setback if one is set, else the radius; for example, a radius
    /// of 5 with no chamfer gives "CONCORDÂNCIA (5): …".
    /// </summary>
    public override string Prompt => _primeira is null
        ? $"{Nome} ({(_chanfro ?? _raio):0.##}): clique na primeira linha, no lado que fica"
        : $"{Nome}: clique na segunda linha, no lado que fica";

    public override void Click(Point2 ponto)
    {
        Mensagem = null;

        var linha = TrimTool.ObjetoSobOCursor(Session, ponto, e => e is LineEntity) as LineEntity;
        if (linha is null)
        {
            Mensagem = "CONCORDÂNCIA: clique em cima de uma linha reta.";
            return;
        }

        if (_primeira is null)
        {
            _primeira = linha;
            _cliquePrimeira = ponto;   // em que lado da 1ª o usuário quer o canto
            return;
        }

        // Picking the same line again keeps the first selection and waits for a different line.
        if (ReferenceEquals(linha, _primeira))
        {
            Mensagem = "CONCORDÂNCIA: escolha uma segunda linha, diferente da primeira.";
            return;
        }

        // A chamfer uses the same setback on both lines, and each click point tells the builder
        // which side of its line stays.
        FilletResult? resultado = _chanfro is { } recuo
            ? FilletBuilder.Chanfro(_primeira, linha, recuo, recuo, _cliquePrimeira, ponto)
            : FilletBuilder.Fillet(_primeira, linha, _raio, _cliquePrimeira, ponto);

        if (resultado is null)
        {
            Mensagem = Nome + ": não deu — as linhas são paralelas ou a medida não cabe nelas.";
            // Clears the first line so a failed pair does not block the next attempt.
            _primeira = null;
            return;
        }

        var novas = new List<Entity> { resultado.PrimeiraAjustada, resultado.SegundaAjustada };
        if (resultado.Ligacao is { } arco)
        {
            novas.Add(arco);
        }

        Session.Selection.Remove(_primeira);
        Session.Selection.Remove(linha);
        // Both originals are replaced together under one command named after the mode.
        Session.Run(new ReplaceEntitiesCommand(new Entity[] { _primeira, linha }, novas, Nome));

        _primeira = null;
        Mensagem = Nome + ": pronto — escolha outro par ou tecle Enter.";
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        // Only the pending first line is highlighted, so the user sees which line is waiting for
        // its partner.
        if (_primeira is not null)
        {
            DocumentRenderer.DrawHighlighted(canvas, _primeira, traco.Color, traco.StrokeWidth);
        }
    }
}
