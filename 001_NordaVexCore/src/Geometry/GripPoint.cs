namespace NordaVex.Core.Geometry;

/// <summary>Ponto de pegão de uma entidade.</summary>
public readonly record struct GripPoint(Point2 Point, int Index, GripKind Kind);
