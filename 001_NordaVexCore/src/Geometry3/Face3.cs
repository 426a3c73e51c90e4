namespace NordaVex.Core.Geometry3;

/// <summary>
/// Polígono planar da malha de sólidos. Os índices referem-se aos pontos da <see cref="Mesh3"/>.
/// </summary>
public sealed record Face3(int[] Indices, Guid Elemento, FaceKind Especie, bool DoisLados = false);
