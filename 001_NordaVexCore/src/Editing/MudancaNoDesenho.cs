using System.Collections.Generic;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Uma linha do diário: quais objetos saíram da lista da planta nessa mudança e quais entraram.
///
/// Qualquer alteração do desenho pode ser contada nesses termos: apagar sai com
/// o que saiu da lista; aplicar hachura, esticar uma polilinha ou editar um bloco
/// mudam a feição do objeto.
///
/// A classificação fica na implementação de DrawingCommand, no único
/// lugar que conhece cada comando.
/// </summary>
public sealed record MudancaNoDesenho(
    IReadOnlyCollection<Entity> Sairam,
    IReadOnlyCollection<Entity> Entraram,
    IReadOnlyCollection<Entity> Mudaram)
{
    /// <summary>Nada mudou.</summary>
    public static readonly IReadOnlyList<MudancaNoDesenho> Nada = [];

    /// <summary>
    /// Reports only departures; Entraram and Mudaram are empty. Each factory returns a one-item
    /// list, so callers iterate the same shape as Nada.
    /// </summary>
    public static IReadOnlyList<MudancaNoDesenho> Saida(IReadOnlyCollection<Entity> sairam)
        => [new(sairam, [], [])];

    public static IReadOnlyList<MudancaNoDesenho> Entrada(IReadOnlyCollection<Entity> entraram)
        => [new([], entraram, [])];

    public static IReadOnlyList<MudancaNoDesenho> Forma(IReadOnlyCollection<Entity> mudaram)
        => [new([], [], mudaram)];

    /// <summary>
    /// Convenience for the common single-entity case; wraps the entity in a one-element collection.
    /// </summary>
    public static IReadOnlyList<MudancaNoDesenho> Forma(Entity mudou)
        => Forma([mudou]);
}
