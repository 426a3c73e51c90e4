namespace NordaVex.Core.Geometry3;

/// <summary>
/// Uma reta no espaço, pela origem e um sentido. Nasce do clique: o pixel
/// vira um raio que atravessa a cena, e a primeira coisa que ele acerta é o
/// que o usuário apontava.
///
/// A direção não precisa vir unitária — quando precisa, é de quem monta.
/// </summary>
public readonly record struct Raio3(Point3 Origem, Point3 Direcao)
{
    /// <summary>
    /// Onde o raio cruza o plano de cota <paramref name="z"/>. Nulo quando ele anda
    /// paralelo (nunca encontra) ou quando o plano fica para trás.
    /// </summary>
    public Point3? InterseccaoComZ(double z)
    {
        // A direction nearly flat in Z counts as parallel. Dividing by it would throw the point
        // effectively to infinity.
        if (Math.Abs(Direcao.Z) < 1e-9) return null;
        double t = (z - Origem.Z) / Direcao.Z;
        // t = 0 is accepted, so an origin lying on the plane returns itself.
        return t < 0 ? null : Origem + Direcao * t;
    }
}
