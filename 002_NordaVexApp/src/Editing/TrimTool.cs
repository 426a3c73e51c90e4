using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>
/// Aparar (<c>TR</c>): clica-se no pedaço que deve desaparecer. O corte vem da interseção com os objetos
/// vizinhos.
///
/// O objeto é substituído pelos pedaços que sobram, na mesma camada, e já sai da seleção. Nada vizinho é
/// alterado.
/// </summary>
public class TrimTool : Tool
{
    private int _aparados;

    public TrimTool(DrawingSession sessao) : base(sessao) { }

    public override string Prompt =>
        "APARAR: clique no pedaço que deve sumir (Enter encerra)";

    public override void Click(Point2 ponto)
    {
        Mensagem = null;

        // Only types the trim builder supports can be picked; anything else counts as a miss.
        Entity? alvo = ObjetoSobOCursor(Session, ponto, TrimBuilder.Suporta);
        if (alvo is null)
        {
            Mensagem = "APARAR: clique em cima de uma linha, arco, círculo ou polilinha.";
            return;
        }

        List<Entity> vizinhos = VizinhosDe(Session, alvo);
        // A null result means no cut was possible here, and the reason text is shown to the user.
        List<Entity>? pedacos = TrimBuilder.Trim(alvo, ponto, vizinhos, out string porque);

        if (pedacos is null)
        {
            Mensagem = "APARAR: " + porque + ".";
            return;
        }

        foreach (Entity pedaco in pedacos)
        {
            // The pieces take the original's layer so the trim does not move geometry to another
            // layer.
            pedaco.Layer = alvo.Layer;
        }

        // The original is taken out of the selection before it is replaced, so the selection never
        // holds a removed object.
        Session.Selection.Remove(alvo);
        // Running through the session makes the trim a single undoable replacement.
        Session.Run(new ReplaceEntitiesCommand(new[] { alvo }, pedacos, "Aparar"));

        _aparados++;
        Mensagem = $"APARAR: {_aparados} corte(s) — continue clicando ou tecle Enter.";
    }

    /// <summary>
    /// Objetos visíveis que podem cortar este: os que tocam a caixa do objeto ampliada por uma folga proporcional
    /// ao seu tamanho (mais uma folga mínima fixa).
    /// </summary>
    internal static List<Entity> VizinhosDe(DrawingSession sessao, Entity alvo, double folgaRelativa = 0.05)
    {
        var caixa = BoundingBox.Vazia;
        alvo.ExpandBounds(ref caixa);
        if (!caixa.TemConteudo)
        {
            return new List<Entity>();
        }

        // The margin scales with the larger side of the box. For example, a 100×20 box with the
        // default 0.05 gets a margin of 5 plus 1e-6. The fixed part keeps a zero-size box from
        // getting no margin at all.
        double folga = Math.Max(caixa.Largura, caixa.Altura) * folgaRelativa + 1e-6;
        var janela = BoundingBox.Vazia;
        janela.Incluir(new Point2(caixa.MinX - folga, caixa.MinY - folga));
        janela.Incluir(new Point2(caixa.MaxX + folga, caixa.MaxY + folga));

        // Hidden layers neither cut nor extend other objects.
        return sessao.Index.Query(janela).Where(e => e.Layer.IsVisible).ToList();
    }

    /// <summary>O objeto visível mais próximo do cursor que o tipo do comando aceita.</summary>
    internal static Entity? ObjetoSobOCursor(DrawingSession sessao, Point2 ponto, Func<Entity, bool> aceita)
    {
        double tolerancia = sessao.ToleranciaDeClique;
        Entity? melhor = null;
        // Starting from the tolerance means nothing farther than the click tolerance is ever
        // picked.
        double melhorDistancia = tolerancia;

        foreach (Entity e in sessao.Index.QueryNear(ponto, tolerancia))
        {
            if (!e.Layer.IsVisible || !aceita(e))
            {
                continue;
            }

            double distancia = e.DistanceTo(ponto);
            // With '<=', an exact tie goes to the object that comes later in the query.
            if (distancia <= melhorDistancia)
            {
                melhorDistancia = distancia;
                melhor = e;
            }
        }

        return melhor;
    }
}
