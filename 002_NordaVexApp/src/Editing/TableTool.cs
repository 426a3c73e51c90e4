using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;

namespace NordaVex.App.Editing;

/// <summary>
/// A TABELA: um clique no canto superior esquerdo, e a grade sai pronta ali.
///
/// Toda a matemática está em <see cref="TableBuilder"/>; esta classe só recolhe
/// a posição do clique e entrega a grade pronta ao editor.
///
/// O preview desenha a grade inteira no cursor.
/// </summary>
public class TableTool : Tool
{
    private readonly TableSpec _tabela;

    public TableTool(DrawingSession sessao, TableSpec tabela) : base(sessao)
    {
        _tabela = tabela;
    }

    public override string NomeDoComando => "Tabela";

    public override string Prompt =>
        $"TABELA: clique no canto superior esquerdo " +
        $"({_tabela.Linhas.Count + 1} linha(s) × {_tabela.Colunas} coluna(s))";

    public override void Click(Point2 ponto)
    {
        // The builder runs again on each click and each preview frame; the click builds the real
        // entities at the click point.
        var entidades = TableBuilder.Build(_tabela, ponto, Session.ActiveLayer);

        // An empty result adds no command, so there is no empty step to undo.
        if (entidades.Count == 0)
        {
            Mensagem = "TABELA: não há o que desenhar.";
            Finished = true;
            return;
        }

        Session.Run(new AddEntitiesCommand(entidades, "Tabela"));
        Mensagem = $"TABELA: {entidades.Count} objetos — linhas e textos comuns, " +
            "editáveis em qualquer CAD.";
        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        // The whole grid is rebuilt at the cursor on every frame.
        foreach (var entidade in TableBuilder.Build(_tabela, Cursor, Session.ActiveLayer))
            DocumentRenderer.DrawHighlighted(
                canvas, entidade, traco.Color, traco.StrokeWidth);
    }
}
