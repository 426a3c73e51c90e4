using NordaVex.Core.Geometry;

namespace NordaVex.Core.Editing;

/// <summary>
/// Resposta a um pedido de ponto: o ponto informado e a forma como ele foi dado.
/// </summary>
public readonly record struct PointInputResult(Point2 Point, PointInputKind Kind);
