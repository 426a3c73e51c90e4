namespace NordaVex.Core.Geometry;

/// <summary>
/// Ponto de snap calculado. Carrega o que ele é (endpoint, midpoint...) para o
/// marcador ter um ícone semântico e para a prioridade do cursor importar.
/// </summary>
public readonly record struct SnapPoint(Point2 Point, SnapKind Kind)
{
    /// <summary>
    /// Kinds not listed here, including any added to SnapKind later, fall to the default "Próximo"
    /// label.
    /// </summary>
    public string Label => Kind switch
    {
        SnapKind.Endpoint => "Extremidade",
        SnapKind.Midpoint => "Ponto médio",
        SnapKind.Center => "Centro",
        SnapKind.Quadrant => "Quadrante",
        SnapKind.Intersection => "Interseção",
        SnapKind.Perpendicular => "Perpendicular",
        SnapKind.Tangent => "Tangente",
        SnapKind.Node => "Nó",
        SnapKind.Insertion => "Inserção",
        _ => "Próximo",
    };

    /// <summary>Prioridade para resolver conflito quando dois snaps estão perto.</summary>
    public int Priority => Kind switch
    {
        SnapKind.Endpoint => 0,
        SnapKind.Node => 1,
        SnapKind.Intersection => 2,
        SnapKind.Midpoint => 3,
        SnapKind.Center => 4,
        SnapKind.Quadrant => 5,
        SnapKind.Insertion => 6,
        SnapKind.Perpendicular => 7,
        SnapKind.Tangent => 8,
        _ => 9,
    };
}
