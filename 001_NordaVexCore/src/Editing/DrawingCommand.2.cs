using System.Collections.Generic;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Um comando repetível no desenho. Executa, desfaz, desfaz o que desfez.
/// O histórico de desfazer monta-se empilhando destes.
/// </summary>
public abstract class DrawingCommand
{
    /// <summary>Descrição em português do que o comando faz.</summary>
    public abstract string Description { get; }

    /// <summary>Executa. A primeira execução e cada repetição passam por aqui.</summary>
    public abstract void Execute(Document doc);

    /// <summary>Desfaz tudo o que <see cref="Execute"/> fez.</summary>
    public abstract void Undo(Document doc);

    /// <summary>Mudanças no desenho, à ida (<see cref="Execute"/>) e à volta (<see cref="Undo"/>).</summary>
    public virtual IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Nada;
}
