namespace NordaVex.Core.Editing;

// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES
public enum AngleMode
{
    Livre,
    Orto,
    Polar45,
}
#endif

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
