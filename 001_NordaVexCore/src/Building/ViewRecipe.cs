using System.Text.Json;
using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;

namespace NordaVex.Core.Building;

/// <summary>
/// A receita de uma vista: a espécie, o título, onde fica e para onde olha.
/// </summary>
public sealed class ViewRecipe
{
    /// <summary>Os campos lidos que esta versão não conhece, guardados como vieram.</summary>
    public IReadOnlyDictionary<string, JsonElement>? CamposDesconhecidos { get; set; }

    public required ViewKind Especie { get; init; }

    public required string Titulo { get; set; }

    public Point2 Onde { get; set; }

    public Point2 De { get; init; }

    public Point2 Ate { get; init; }

    public Point2 LadoQueSeVe { get; init; }

    public double ProfundidadeM { get; init; }

    public Guid PavimentoId { get; init; }

    public string Letra { get; init; } = "";

    /// <summary>
    /// Defaults to looking along +Y when not set.
    /// </summary>
    public Point3 Direcao { get; init; } = new Point3(0, 1, 0);
}
