using System;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Monta as formas geométricas do desenho em camadas, como nos aplicativos de CAD-CAM
/// convencionais: o arco por três pontos, a elipse pelo centro e o polígono regular.
/// Cada uma volta como entidade pronta, já na camada pedida, ou nula quando a forma
/// degenera.
/// </summary>
public static class ShapeBuilder
{
    /// <summary>
    /// O arco passa pelos três pontos do croqui: o de início é um extremo, o do meio é o
    /// dorso, e o do fim é o outro extremo. Quando os três estão numa reta não há
    /// circunferência que os una; aí não é arco nenhum e o resultado é nulo.
    /// </summary>
    public static ArcEntity? ArcoPorTresPontos(Point2 inicio, Point2 meio, Point2 fim, Layer camada)
    {
        if (CentroDoCirculo(inicio, meio, fim) is not { } centro) return null;
        var raio = centro.DistanceTo(inicio);
        // Guards against a centre that lands on the start point through rounding.
        if (raio < 1e-9) return null;

        var anguloInicio = Math.Atan2(inicio.Y - centro.Y, inicio.X - centro.X);
        var anguloMeio = Math.Atan2(meio.Y - centro.Y, meio.X - centro.X);
        var anguloFim = Math.Atan2(fim.Y - centro.Y, fim.X - centro.X);

        // O dorso diz o sentido em que o arco corre da partida até a chegada.
        var anticlockwise = GeometryUtils.AngleInArc(anguloMeio, anguloInicio, anguloFim);
        return new ArcEntity
        {
            Layer = camada,
            Center = centro,
            Radius = raio,
            StartAngle = anticlockwise ? anguloInicio : anguloFim,
            EndAngle = anticlockwise ? anguloFim : anguloInicio,
            IsModified = true,
        };
    }

    /// <summary>Centro da circunferência que passa pelos três pontos; nulo quando colineares.</summary>
    public static Point2? CentroDoCirculo(Point2 a, Point2 b, Point2 c)
    {
        // This is twice the cross product of the triangle's sides, which is zero when the three
        // points are collinear. For example, a(0,0), b(1,1), c(2,0) give -4 and a centre of (1,0).
        var determinante = 2d * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(determinante) < 1e-12) return null;

        var modA = a.X * a.X + a.Y * a.Y;
        var modB = b.X * b.X + b.Y * b.Y;
        var modC = c.X * c.X + c.Y * c.Y;
        return new Point2(
            (modA * (b.Y - c.Y) + modB * (c.Y - a.Y) + modC * (a.Y - b.Y)) / determinante,
            (modA * (c.X - b.X) + modB * (a.X - c.X) + modC * (b.X - a.X)) / determinante);
    }

    /// <summary>
    /// Elipse pelo centro, com o eixo maior dado pela reta até <paramref name="pontaDoEixo"/>
    /// e o menor pelo raio perpendicular a ela. O desenho vai em polígono fechado de
    /// <paramref name="lados"/> lados.
    /// <para>
    /// Nulo quando um dos raios é praticamente zero: uma elipse degenerada não é elipse.
    /// </para>
    /// </summary>
    public static PolylineEntity? Elipse(Point2 centro, Point2 pontaDoEixo, double raioMenor, Layer camada, int lados = 72)
    {
        var raioMaior = centro.DistanceTo(pontaDoEixo);
        // A negative minor radius is rejected here as well.
        if (raioMaior < 1e-9 || raioMenor < 1e-9) return null;

        var angulo = Math.Atan2(pontaDoEixo.Y - centro.Y, pontaDoEixo.X - centro.X);
        var cos = Math.Cos(angulo);
        var sen = Math.Sin(angulo);

        var elipse = new PolylineEntity { Layer = camada, IsClosed = true, IsModified = true };
        for (var i = 0; i < lados; i++)
        {
            // The parameter steps evenly around the ellipse, so 72 sides gives 5-degree steps. The
            // first vertex, at t=0, is exactly pontaDoEixo.
            var t = i * 2 * Math.PI / lados;
            var xLocal = Math.Cos(t) * raioMaior;
            var yLocal = Math.Sin(t) * raioMenor;
            // Each local point is rotated by the major axis angle and then moved to the centre.
            elipse.Vertices.Add(new PolylineVertex(new Point2(
                centro.X + xLocal * cos - yLocal * sen,
                centro.Y + xLocal * sen + yLocal * cos), 0d));
        }
        return elipse;
    }

    /// <summary>
    /// Polígono regular de N lados. Em <paramref name="inscrito"/> a distância até a
    /// referência vai do centro a um vértice; senão é a distância do centro ao meio de
    /// uma aresta, e o polígono fica circunscrito a essa circunferência.
    /// </summary>
    public static PolylineEntity? Poligono(Point2 centro, Point2 referencia, int lados, bool inscrito, Layer camada)
    {
        // Fewer than three sides can't close an area.
        if (lados < 3) return null;
        var distancia = centro.DistanceTo(referencia);
        if (distancia < 1e-9) return null;

        // For a circumscribed polygon the given distance is the apothem, so the vertex radius is
        // the apothem / cos(pi/n). For example, a hexagon with apothem 10 has radius about 11.547.
        var raio = inscrito ? distancia : distancia / Math.Cos(Math.PI / lados);
        // The first vertex lies in the direction of the reference point, and the rest follow
        // anticlockwise.
        var anguloInicial = Math.Atan2(referencia.Y - centro.Y, referencia.X - centro.X);

        // Os vértices formam uma polilinha fechada, como na elipse.
        var poligono = new PolylineEntity { Layer = camada, IsClosed = true, IsModified = true };
        for (var i = 0; i < lados; i++)
            poligono.Vertices.Add(new PolylineVertex(GeometryUtils.PointOnCircle(
                centro, raio, anguloInicial + i * 2 * Math.PI / lados), 0d));
        return poligono;
    }
}
