using SkiaSharp;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>Base das ferramentas interativas: recebe cliques e movimento do cursor e desenha a prévia.</summary>
public abstract class Tool
{
    /// <summary>Acima deste número de alvos, a prévia mostra só a caixa que os envolve.</summary>
    protected const int MaximoDeFantasmas = 400;

    protected Tool(DrawingSession sessao)
    {
        Session = sessao;
    }

    protected DrawingSession Session { get; }

    public abstract string Prompt { get; }

    /// <summary>Nome do comando tirado do prompt (o trecho antes dos dois-pontos).</summary>
    public virtual string NomeDoComando
    {
        get
        {
            var prompt = Prompt;
            // Only a colon between positions 1 and 24 counts as the command name, so a prompt
            // starting with ':' or with no colon near the start falls back to "Comando".
            var separador = prompt.IndexOf(':');
            if (separador <= 0 || separador > 24)
                return "Comando";
            var nome = prompt.Substring(0, separador).Trim();
            if (nome.Length == 0)
                return "Comando";
            // Gives the name in sentence case, e.g. "LINHA: próximo ponto" becomes "Linha".
            return char.ToUpperInvariant(nome[0]) + nome.Substring(1).ToLowerInvariant();
        }
    }

    public bool Finished { get; protected set; }

    public string Mensagem { get; protected set; }

    public virtual Point2? ReferencePoint => null;

    public virtual KeywordCollection Opcoes => KeywordCollection.Vazia;

    public virtual void AplicarOpcao(string chave) { }

    public virtual bool Digitar(string texto) => false;

    public abstract void Click(Point2 ponto);

    public virtual void Hover(Point2 ponto) => Cursor = ponto;

    public virtual void Commit() => Finished = true;

    public virtual void Cancel() => Finished = true;

    protected Point2 Cursor { get; private set; }

    public virtual void DrawPreview(SKCanvas canvas, SKPaint traco) { }

    /// <summary>Chamado para as entidades que pertencem a um elemento dono, que a ferramenta não transforma sozinha.</summary>
    public Action<IReadOnlyList<Entity>, Transform2, bool> AoTransformarComDono { get; set; }

    /// <summary>Move (ou copia) os alvos; devolve as cópias criadas.</summary>
    protected List<Entity> AplicarTransformacao(IReadOnlyList<Entity> alvos, Transform2 t, bool copiar, string acao)
    {
        // Entities with an owner element go to the callback only when one is set. Otherwise they
        // are moved here like any loose entity, so nothing in the selection is ever skipped.
        var soltas = new List<Entity>();
        var comDono = new List<Entity>();
        foreach (var entidade in alvos)
        {
            if (entidade.OwnerElement.HasValue && AoTransformarComDono != null)
                comDono.Add(entidade);
            else
                soltas.Add(entidade);
        }

        var copias = new List<Entity>();
        if (soltas.Count > 0)
        {
            // Builds the undo description, e.g. acao "Mover" with 3 loose entities gives "Mover 3
            // objetos".
            var descricao = soltas.Count == 1 ? acao + " 1 objeto" : $"{acao} {soltas.Count} objetos";
            if (copiar)
            {
                // Each copy is cloned and then transformed, so the originals stay where they are.
                // All copies go in one command, so a single undo removes them together.
                foreach (var entidade in soltas)
                {
                    var copia = entidade.CloneEntity();
                    copia.ApplyTransform(t);
                    copias.Add(copia);
                }
                Session.Run(new AddEntitiesCommand(copias, descricao));
            }
            else
            {
                Session.Run(new TransformEntitiesCommand(soltas, t, descricao));
            }
        }

        if (comDono.Count > 0)
            AoTransformarComDono(comDono, t, copiar);
        return copias;
    }

    /// <summary>Desenha os alvos realçados; quando são muitos, desenha só a caixa que os envolve.</summary>
    protected static void DesenharFantasma(SKCanvas canvas, IReadOnlyList<Entity> alvos, SKPaint traco, float espessura)
    {
        // Up to MaximoDeFantasmas targets are each drawn highlighted. Above that, only their
        // combined box is drawn, which keeps the preview cheap while dragging.
        if (alvos.Count <= MaximoDeFantasmas)
        {
            foreach (var entidade in alvos)
                DocumentRenderer.DrawHighlighted(canvas, entidade, traco.Color, espessura);
            return;
        }

        var caixa = BoundingBox.Vazia;
        foreach (var entidade in alvos)
            entidade.ExpandBounds(ref caixa);
        // An empty box, e.g. from entities that add no extent, draws nothing rather than a
        // degenerate rectangle.
        if (!caixa.TemConteudo)
            return;

        // The paint is cloned so the width change stays off the caller's paint.
        using var pincel = traco.Clone();
        pincel.StrokeWidth = espessura;
        canvas.DrawRect(new SKRect((float)caixa.MinX, (float)caixa.MinY, (float)caixa.MaxX, (float)caixa.MaxY), pincel);
    }
}
