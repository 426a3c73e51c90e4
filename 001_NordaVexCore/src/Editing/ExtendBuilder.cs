using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Estende uma linha ou arco até ao primeiro limite que encontre à frente.
/// O clique escolhe o extremo: perto do fim, estende-se para a frente; perto
/// do princípio, puxa-se o princípio para trás. Só estes dois tipos de
/// entidade, e só estas duas operações — estender outras geometrias é
/// redesenhar, não estender.
/// </summary>
public static class ExtendBuilder
{
    public static bool Suporta(Entity e) => e is LineEntity or ArcEntity;

    /// <summary>
    /// Nova entidade (clone do alvo) até ao limite mais próximo na direcção;
    /// null se não houver limite nenhum.
    /// </summary>
    public static Entity? Extend(Entity alvo, Point2 clique, IEnumerable<Entity> limites)
        => alvo switch
        {
            LineEntity linha => EstenderLinha(linha, clique, limites),
            ArcEntity arco => EstenderArco(arco, clique, limites),
            _ => null,
        };

    private static Entity? EstenderLinha(LineEntity linha, Point2 clique, IEnumerable<Entity> limites)
    {
        // O extremo a mover é o mais próximo do clique.
        bool extremoFim     = clique.DistanceTo(linha.End) <= clique.DistanceTo(linha.Start);
        // On a tie in distance, the end point is the one that moves.
        Point2 parado       = extremoFim ? linha.Start : linha.End;
        Point2 extremo      = extremoFim ? linha.End : linha.Start;
        double dirX = extremo.X - parado.X, dirY = extremo.Y - parado.Y;
        double comprimento  = Math.Sqrt(dirX * dirX + dirY * dirY);
        if (comprimento < 1e-12) return null;

        Point2? encontrado  = null;
        double melhor       = double.MaxValue;
        foreach (Entity limite in limites)
        {
            if (ReferenceEquals(limite, linha)) continue;
            // The true argument goes to IntersectionFinder.Between. The projection test that
            // follows discards any point behind the moved end.
            foreach (Point2 p in IntersectionFinder.Between(linha, limite, true))
            {
                // proj: quanto, ao longo da direcção, o ponto fica para lá do extremo
                double proj = ((p.X - parado.X) * dirX + (p.Y - parado.Y) * dirY) / comprimento - comprimento;
                // Points at the end itself, or behind it, are rejected, which keeps a boundary
                // that is already touched from being chosen again. The nearest point ahead wins.
                if (proj <= 1e-9 || proj >= melhor) continue;
                melhor = proj;
                encontrado = p;
            }
        }
        if (encontrado is null) return null;

        var resultado = (LineEntity)linha.CloneEntity();
        if (extremoFim) resultado.End = encontrado.Value;
        else  resultado.Start = encontrado.Value;
        return resultado;
    }

    private static Entity? EstenderArco(ArcEntity arco, Point2 clique, IEnumerable<Entity> limites)
    {
        double span        = GeometryUtils.NormalizeAngle(arco.EndAngle - arco.StartAngle);
        bool   extremoFim  = clique.DistanceTo(arco.EndPoint) <= clique.DistanceTo(arco.StartPoint);
        // The arc's full circle is used so that intersections beyond the current ends are found.
        // The circle is temporary and is never added anywhere.
        var suporte        = new CircleEntity { Layer = arco.Layer, Center = arco.Center, Radius = arco.Radius };

        double melhor      = double.MaxValue;
        double? angulo     = null;
        foreach (Entity limite in limites)
        {
            if (ReferenceEquals(limite, arco)) continue;
            foreach (Point2 p in IntersectionFinder.Between(suporte, limite, false))
            {
                double a = Math.Atan2(p.Y - arco.Center.Y, p.X - arco.Center.X);
                // quanto tem de girar, no sentido do arco, para ir do extremo
                // escolhido até ao ponto de intersecção
                double giro = extremoFim
                    ? GeometryUtils.NormalizeAngle(a - arco.EndAngle)
                    : GeometryUtils.NormalizeAngle(arco.StartAngle - a);
                // The turn has to stay within the gap of 2π − span. Otherwise the arc would reach
                // around onto itself, covering more than the full circle.
                if (giro <= 1e-9 || giro >= 2 * Math.PI - span - 1e-9 || giro >= melhor) continue;
                melhor = giro;
                angulo = a;
            }
        }
        if (angulo is null) return null;

        var resultado = (ArcEntity)arco.CloneEntity();
        if (extremoFim) resultado.EndAngle = angulo.Value;
        else  resultado.StartAngle = angulo.Value;
        return resultado;
    }
}
