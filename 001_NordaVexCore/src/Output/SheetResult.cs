/*
 * Bundles a sheet's entities, its block and the drawing's width and height, all set only at
 * initialization.
 */
namespace NordaVex.Core.Output;

using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

public class SheetResult
{
    public required List<Entity> Entidades { get; init; }

    public required Block Carimbo { get; init; }

    /// <summary>
    /// Not required, so it stays zero when the initializer leaves it out.
    /// </summary>
    public double LarguraDesenho { get; init; }

    public double AlturaDesenho { get; init; }
}
