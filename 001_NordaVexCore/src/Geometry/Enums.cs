/*
 * Declares GripKind and SnapKind; SnapKind repeats the ten SnapModes names as sequential values,
 * not combinable flags.
 */
namespace NordaVex.Core.Geometry;

public enum GripKind
{
    Esticar,
    Mover,
    Redimensionar,
}

public enum SnapKind
{
    Endpoint,
    Midpoint,
    Center,
    Quadrant,
    Intersection,
    Perpendicular,
    Nearest,
    Tangent,
    Node,
    Insertion,
}
