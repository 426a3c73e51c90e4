/*
 * Describes a requested floor plan. ComodoPedido asks for a room by name, area and role.
 * ComodoColocado is an axis-aligned rectangle anchored at X,Y that derives its area, far corner
 * and centre. PlanBrief holds the footprint, ceiling height, drawing unit and optional wall, door
 * and window types.
 */
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;

namespace NordaVex.Core.Building;

public sealed record ComodoPedido(string Nome, double AreaM2, RoomRole Papel);

public sealed record ComodoColocado(string Nome, RoomRole Papel, double X, double Y, double Largura, double Profundidade)
{
    public double AreaM2 => Largura * Profundidade;
    public double MaxX => X + Largura;
    public double MaxY => Y + Profundidade;
    /// <summary>
    /// A 4 by 3 room at the origin has its centre at (2, 1.5).
    /// </summary>
    public Point2 Centro => new Point2(X + Largura / 2, Y + Profundidade / 2);
}

public sealed class PlanBrief
{
    public double LarguraM { get; init; } = 10.0;
    public double ProfundidadeM { get; init; } = 8.0;
    public List<ComodoPedido> Comodos { get; } = new();
    public DrawingUnit Unidade { get; init; } = DrawingUnit.Centimetro;
    public double PeDireitoM { get; init; } = 2.8;
    public ElementType? ParedeExterna { get; init; }
    public ElementType? ParedeInterna { get; init; }
    public ElementType? Porta { get; init; }
    public ElementType? Janela { get; init; }
}
