using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

/// <summary>
/// Estender (<c>EX</c>): clica-se perto da ponta que deve crescer e o objeto é estendido até um dos objetos
/// vizinhos.
/// </summary>
public class ExtendTool : Tool
{
    private int _estendidos;

    public ExtendTool(DrawingSession sessao) : base(sessao) { }

    public override string Prompt =>
        "ESTENDER: clique perto da ponta que deve crescer (Enter encerra)";

    public override void Click(Point2 ponto)
    {
        Mensagem = null;

        // The selection uses the same pick rule as Trim, restricted to types the extend builder
        // accepts.
        Entity? alvo = TrimTool.ObjetoSobOCursor(Session, ponto, ExtendBuilder.Suporta);
        if (alvo is null)
        {
            Mensagem = "ESTENDER: clique em cima de uma linha ou arco.";
            return;
        }

        // Estender alcança objetos que ficam depois do ponto final — a vizinhança mais larga aqui de propósito.
        List<Entity> vizinhos = TrimTool.VizinhosDe(Session, alvo, folgaRelativa: 3.0);
        Entity? estendido = ExtendBuilder.Extend(alvo, ponto, vizinhos);

        if (estendido is null)
        {
            Mensagem = "ESTENDER: não há nada nessa direção para alcançar.";
            return;
        }

        // The extended object keeps the original's layer and replaces it in one undoable step.
        estendido.Layer = alvo.Layer;
        Session.Selection.Remove(alvo);
        Session.Run(new ReplaceEntitiesCommand(new[] { alvo }, new[] { estendido }, "Estender"));

        _estendidos++;
        Mensagem = $"ESTENDER: {_estendidos} objeto(s) — continue clicando ou tecle Enter.";
    }
}
