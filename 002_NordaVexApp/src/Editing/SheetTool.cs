using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

namespace NordaVex.App.Editing;

/// <summary>
/// O comando PRANCHA: o usuário clica onde quer o canto inferior esquerdo da
/// folha, e a ferramenta monta tudo ali — carimbo e o resto da prancha.
///
/// É uma ferramenta de clique único e depois a ferramenta termina, do jeito
/// de todas as outras que montam um objeto pronto (tabela, nuvem). A função
/// `Montar` do pedido arma a prancha no ponto do clique.
///
/// O preview acompanha o cursor com o retângulo da folha naquela escala —
/// só a caixa do papel. O clique final monta tudo, e o resumo na linha de
/// comando diz o tamanho que a prancha ocupa.
/// </summary>
public class SheetTool : Tool
{
    /// <summary>
    /// The spec carries the paper, scale, unit and the builder; this tool only supplies the click
    /// point and the active layer.
    /// </summary>
    private readonly SheetSpec _spec;

    public SheetTool(DrawingSession sessao, SheetSpec spec) : base(sessao)
    {
        _spec = spec;
    }

    public override string Prompt =>
        $"PRANCHA {_spec.Papel.Nome} 1:{_spec.Escala:0.##}: clique no canto inferior esquerdo da folha";

    public override void Click(Point2 ponto)
    {
        var resultado = _spec.Montar(ponto, Session.ActiveLayer);

        // The title-block definition is stored before the entities run, so any insert among them
        // finds its block by name; a sheet with the same block name replaces the earlier
        // definition.
        Session.Document.Blocks[resultado.Carimbo.Name] = resultado.Carimbo;
        Session.Run(new AddEntitiesCommand(resultado.Entidades, "Inserir prancha"));

        Mensagem = $"Prancha {_spec.Papel.Nome} em 1:{_spec.Escala:0.##} colocada " +
            $"({resultado.LarguraDesenho:0.#} × {resultado.AlturaDesenho:0.#} unidades).";
        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        // A caixa do papel na escala pedida, no mundo.
        double fator = _spec.Escala / PlotScale.MilimetrosPorUnidade(_spec.Unidade);
        double larguraMm = _spec.Papel.LarguraMm * fator;
        double alturaMm = _spec.Papel.AlturaMm * fator;

        canvas.DrawRect(new SkiaSharp.SKRect(
            (float)Cursor.X, (float)Cursor.Y,
            (float)(Cursor.X + larguraMm), (float)(Cursor.Y + alturaMm)), traco);
    }
}
