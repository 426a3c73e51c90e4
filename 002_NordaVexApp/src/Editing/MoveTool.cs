using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>
/// MOVER e COPIAR: a partir da seleção, pede um ponto de base e um de destino e
/// desloca (ou cria uma cópia deslocada de) tudo que estava selecionado.
///
/// Fica dentro do padrão dos demais editores: as transformações vêm de
/// <see cref="Transform2"/> e a edição passa pelo pipeline de comandos. No
/// COPIAR, cada clique de destino cria mais uma cópia até o usuário encerrar.
/// </summary>
public class MoveTool : Tool
{
    private readonly bool _copiar;
    private readonly List<Entity> _alvos;
    private Point2? _base;
    /// <summary>
    /// Counts copies only for the message; each copy is its own command, so each can be undone
    /// alone.
    /// </summary>
    private int _copiasFeitas;

    public MoveTool(DrawingSession sessao, bool copiar) : base(sessao)
    {
        _copiar = copiar;
        // Instantâneo da seleção no início do comando: só esses objetos recebem a
        // transformação, mesmo que a seleção mude enquanto o usuário responde ao prompt.
        _alvos = Session.Selection.ToList();

        // With an empty selection the tool ends at once, before any prompt.
        if (_alvos.Count == 0)
            Finished = true;
    }

    public override string Prompt
    {
        get
        {
            string verbo = _copiar ? "COPIAR" : "MOVER";
            if (_base is null)
                return $"{verbo}: clique no ponto de base ({_alvos.Count} objeto(s) selecionado(s))";
            return $"{verbo}: clique no destino";
        }
    }

    public override Point2? ReferencePoint => _base;

    public override void Click(Point2 ponto)
    {
        if (_base is not { } a)
        {
            _base = ponto;
            return;
        }

        // The offset is destination minus base, so the base point lands on the destination.
        var transform = Transform2.Translation(ponto.X - a.X, ponto.Y - a.Y);
        if (_copiar)
        {
            // In COPY the base stays fixed, so every destination is measured from the same base,
            // not from the last copy.
            AplicarTransformacao(_alvos, transform, copiar: true, acao: "Copiar");
            _copiasFeitas++;
            Mensagem = $"COPIAR: {_copiasFeitas} cópia(s) criada(s) — clique outro ponto " +
                "de destino ou Enter/Esc para terminar.";
        }
        else
        {
            AplicarTransformacao(_alvos, transform, copiar: false, acao: "Mover");
            Finished = true;
        }
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        if (_base is not { } a)
            return;

        canvas.DrawLine((float)a.X, (float)a.Y, (float)Cursor.X, (float)Cursor.Y, traco);
        canvas.Save();
        // The ghost is drawn through a canvas translation, so the preview leaves the entities
        // unchanged.
        canvas.Translate((float)(Cursor.X - a.X), (float)(Cursor.Y - a.Y));
        DesenharFantasma(canvas, _alvos, traco, traco.StrokeWidth);
        canvas.Restore();
    }
}
