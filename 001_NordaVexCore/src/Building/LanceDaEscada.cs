/*
 * Immutable stair flight: two plan points, base level, height and Espelhos count.
 */
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

public sealed record LanceDaEscada(
    Point2 Inicio, Point2 Fim, double CotaDoPeM, double AlturaM, int Espelhos);
