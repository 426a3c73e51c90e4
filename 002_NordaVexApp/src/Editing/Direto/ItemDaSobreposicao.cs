using NordaVex.Core.Geometry;

namespace NordaVex.App.Editing.Direto;

/// <summary>
/// Um item da sobreposição de edição direta: a etiqueta mostrada e a ação que um
/// clique nela dispara. O item fica num ponto do desenho (<see cref="NoMundo"/>)
/// ou num ponto da tela (<see cref="NaTela"/>).
/// </summary>
public sealed class ItemDaSobreposicao
{
    /// <summary>Identifica o item.</summary>
    public required string Chave { get; init; }
    /// <summary>
    /// The label shown for the item.
    /// </summary>
    public required string Texto { get; init; }
    /// <summary>O tipo do item.</summary>
    public EspecieDoItem Especie { get; init; }
    /// <summary>
    /// Onde o item está, em coordenadas de mundo; <c>null</c> quando não está preso ao desenho.
    /// </summary>
    public Point2? NoMundo { get; init; }
    /// <summary>
    /// Onde o item está, em coordenadas de tela.
    /// </summary>
    public (double X, double Y)? NaTela { get; init; }
    /// <summary>Deslocamento do item em relação à sua posição.</summary>
    public (double X, double Y) Deslocamento { get; init; }
    /// <summary>
    /// Grupo ao qual o item pertence.
    /// </summary>
    public string Grupo { get; init; } = "";
    /// <summary>
    /// The action run when the item is clicked. It is not marked required, so an initializer may
    /// leave it unset.
    /// </summary>
    public System.Action AoClicar { get; init; }
    /// <summary>
    /// Optional hint text; null means the item has none.
    /// </summary>
    public string? Dica { get; init; }
    /// <summary>Item realçado.</summary>
    public bool Destaque { get; init; }
}
