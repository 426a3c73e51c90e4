using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Uma alteracao no desenho que sabe se desfazer.</summary>
public abstract class DrawingCommand
{
    public abstract string Description { get; }

    public abstract void Execute(Document doc);

    public abstract void Undo(Document doc);

    /// <summary>O que um comando faz, em termos do que a tela mostra: que objetos <i>aparecem</i> ou
    /// <i>deixam de aparecer</i>, ao executar ou ao desfazer.</summary>
    /// <remarks>null — o comando nao sabe dizer — faz o editor reconstruir os desenhos de uma vez:
    /// errar para o lado seguro (uma reconstrucao) nunca e pior do que deixar a tela errada.</remarks>
    public virtual IReadOnlyList<MudancaNoDesenho>? Mudancas(bool desfazendo) => null;
}
