namespace NordaVex.Core.Editing;


public enum PointInputKind
{
    DistanciaDireta,
    Absoluto,
    Relativo,
    PolarAbsoluto,
    PolarRelativo,
}

[Flags]
public enum SnapModes
{
    /// <summary>
    /// Bit values so several modes combine in one value.
    /// </summary>
    None = 0,
    Endpoint = 1,
    Midpoint = 2,
    Center = 4,
    Quadrant = 8,
    Intersection = 16,
    Nearest = 32,
    Perpendicular = 64,
    Tangent = 128,
    Node = 256,
    Insertion = 512,
    /// <summary>
    /// Nearest, Tangent and Insertion are off by default.
    /// </summary>
    Default = Endpoint | Midpoint | Center | Quadrant | Intersection | Perpendicular | Node,
}
