namespace NordaVex.Core.Geometry;

/// <summary>
/// Arco de polilinha definido por <c>bulge</c> (= tan(ângulo/4)).
/// Converte em centro/raio/ângulos de varredura.
/// </summary>
public readonly struct BulgeArc
{
    public Point2 Center { get; }
    public double Radius { get; }
    public double StartAngle { get; }
    public double SweepAngle { get; }

    private BulgeArc(Point2 center, double radius, double startAngle, double sweepAngle)
    {
        Center = center;
        Radius = radius;
        StartAngle = startAngle;
        SweepAngle = sweepAngle;
    }

    /// <summary>Cria a partir de dois pontos e o bulge entre eles.</summary>
    public static BulgeArc From(Point2 inicio, Point2 fim, double bulge)
    {
        // Equal start and end points give corda 0 and divide by zero below; bulge 0 (a straight
        // segment) gives an infinite radius.
        var corda = inicio.DistanceTo(fim);
        // Included angle, signed: for example bulge 1 gives π, a half circle.
        var angulo = 4 * Math.Atan(bulge);
        // Chord 2 with bulge 1 gives raio 2 / (2·sin(π/2)) = 1.
        var raio = corda / (2 * Math.Abs(Math.Sin(angulo / 2)));

        // Ponto médio da corda
        var mx = (inicio.X + fim.X) / 2;
        var my = (inicio.Y + fim.Y) / 2;

        // Distância do ponto médio ao centro (sempre não-negativa)
        var altura = Math.Sqrt(Math.Max(0, raio * raio - (corda * corda) / 4));

        // Direção unitária da corda
        var dx = (fim.X - inicio.X) / corda;
        var dy = (fim.Y - inicio.Y) / corda;

        // bulge positivo = arco para a esquerda; bulge negativo = arco para a direita
        var lado = Math.Sign(bulge) * (Math.Abs(bulge) > 1 ? -1 : 1);
        var cx = mx - dy * altura * lado;
        var cy = my + dx * altura * lado;
        var centro = new Point2(cx, cy);

        var inicioAng = Math.Atan2(inicio.Y - cy, inicio.X - cx);
        // The sweep is signed, positive counter-clockwise, and spans from the start point to the
        // end point.
        return new BulgeArc(centro, raio, inicioAng, angulo);
    }
}
