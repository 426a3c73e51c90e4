using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Acha os pontos de encontro entre duas entidades, no mundo.
///
/// <para>
/// Serve ao apontador de interseção, que usa essa lista na hora de escolher
/// onde casar o cursor.
/// </para>
///
/// <para>
/// Arco está representado como center/radius/startAngle/endAngle segundo
/// <c>ArcEntity</c> (ângulos em radianos), o círculo como center/radius.
/// </para>
/// </summary>
public static class IntersectionFinder
{
    private const double Tolerancia = 1e-9;

    /// <summary>
    /// Interseção entre a entidade candidata (<paramref name="a"/>) e a
    /// <paramref name="b"/> do projeto. Quando <paramref name="prolongarA"/> é
    /// ligado, os trechos retos da candidata são tratados como retas infinitas,
    /// de modo que o ponto pode cair fora do comprimento real dela. A própria
    /// <paramref name="b"/> não é prolongada nesse caso.
    /// </summary>
    public static List<Point2> Between(Entity a, Entity b, bool prolongarA = false)
    {
        var pontos = new List<Point2>();

        // Only straight pieces of a are extended; arcs of a are always tested against b's straight
        // pieces with no extension, and b is never extended.
        foreach (var s1 in Segmentos(a))
        {
            foreach (var s2 in Segmentos(b))
            {
                AcrescentarSegmentoComSegmento(pontos, s1, s2, prolongarA);
            }

            foreach (var arco in Arcos(b))
            {
                AcrescentarSegmentoComArco(pontos, s1, arco, prolongarA);
            }
        }

        foreach (var arco in Arcos(a))
        {
            foreach (var s2 in Segmentos(b))
            {
                // The segment here belongs to b, so it is never extended, whatever prolongarA
                // says.
                AcrescentarSegmentoComArco(pontos, s2, arco, false);
            }

            foreach (var arcoB in Arcos(b))
            {
                AcrescentarArcoComArco(pontos, arco, arcoB);
            }
        }

        return pontos;
    }

    /// <summary>
    /// Trechos retos de uma entidade. Linha dá um trecho; lwpolyline dá um por
    /// par de vértices seguidos (mais o fecho quando <c>IsClosed</c> está
    /// ligado). Arco e círculo não entram: têm tratamento próprio.
    /// </summary>
    private static IEnumerable<(Point2, Point2)> Segmentos(Entity? e)
    {
        switch (e)
        {
            case LineEntity l:
                yield return (l.Start, l.End);
                break;
            case PolylineEntity p when p.Vertices.Count >= 2:
                {
                    // A closed polyline adds the edge from the last vertex back to the first; an
                    // open one has one edge fewer than it has vertices.
                    int total = p.IsClosed ? p.Vertices.Count : p.Vertices.Count - 1;
                    for (int i = 0; i < total; i++)
                    {
                        yield return (p.Vertices[i].Point, p.Vertices[(i + 1) % p.Vertices.Count].Point);
                    }

                    break;
                }
        }
    }

    /// <summary>
    /// Trechos circulares de uma entidade, cada um no mesmo formato de
    /// <c>ArcEntity</c>: centro, raio e ângulos inicial e final em radianos.
    /// O círculo inteiro vira um trecho de 0 a 2π.
    /// </summary>
    private static IEnumerable<(Point2 Centro, double Raio, double Inicio, double Fim)> Arcos(Entity? e)
    {
        switch (e)
        {
            case ArcEntity a:
                yield return (a.Center, a.Radius, a.StartAngle, a.EndAngle);
                break;
            case CircleEntity c:
                // A full circle is given as the span 0 to 2π, which NoTrechoDoArco recognises as
                // accepting every angle.
                yield return (c.Center, c.Radius, 0, Math.PI * 2.0);
                break;
        }
    }

    private static void AcrescentarSegmentoComSegmento(List<Point2> pontos,
        (Point2 A, Point2 B) s1, (Point2 A, Point2 B) s2, bool prolongarPrimeiro)
    {
        double dAx = s1.B.X - s1.A.X;
        double dAy = s1.B.Y - s1.A.Y;
        double dBx = s2.B.X - s2.A.X;
        double dBy = s2.B.Y - s2.A.Y;
        double det = dAx * dBy - dAy * dBx;

        // When det is near zero the segments are parallel or collinear and the solve would divide
        // by almost nothing.
        if (Math.Abs(det) < Tolerancia)
        {
            return; // paralelos ou colineares: sem um ponto só para pegar
        }

        double dx = s2.A.X - s1.A.X;
        double dy = s2.A.Y - s1.A.Y;

        // By Cramer's rule, s1.A + t·dA = s2.A + u·dB. For example, (0,0)-(2,0) against
        // (1,-1)-(1,1) gives det 4, t 0.5 and u 0.5, which is the point (1,0).
        double t = (dx * dBy - dy * dBx) / det; // onde na primeira
        double u = (dx * dAy - dy * dAx) / det; // onde na segunda

        // The tolerance lets an end point of the other segment still count, so corner hits are
        // kept.
        if (u < -Tolerancia || u > 1.0 + Tolerancia)
        {
            return; // o cruzamento fica fora do segundo segmento
        }

        if (!prolongarPrimeiro && (t < -Tolerancia || t > 1.0 + Tolerancia))
        {
            return; // e, sem prolongar, fora do primeiro também
        }

        Adicionar(pontos, new Point2(s1.A.X + t * dAx, s1.A.Y + t * dAy));
    }

    private static void AcrescentarSegmentoComArco(List<Point2> pontos,
        (Point2 A, Point2 B) segmento, (Point2 Centro, double Raio, double Inicio, double Fim) arco,
        bool prolongarSegmento)
    {
        double dx = segmento.B.X - segmento.A.X;
        double dy = segmento.B.Y - segmento.A.Y;
        double fx = segmento.A.X - arco.Centro.X;
        double fy = segmento.A.Y - arco.Centro.Y;

        // This solves |A + t·d − C|² = r² as a·t² + b·t + c = 0, where t is measured along the
        // segment.
        double a = dx * dx + dy * dy;
        if (a < Tolerancia)
        {
            return; // segmento de tamanho zero não tem direção
        }

        double b = 2.0 * (fx * dx + fy * dy);
        double c = fx * fx + fy * fy - arco.Raio * arco.Raio;
        double discriminante = b * b - 4.0 * a * c;

        if (discriminante < 0)
        {
            return; // a reta passa longe do círculo
        }

        double raiz = Math.Sqrt(discriminante);
        // When the discriminant is zero (tangent), both roots are equal, and Adicionar removes the
        // duplicate point.
        foreach (double t in new[] { (-b - raiz) / (2.0 * a), (-b + raiz) / (2.0 * a) })
        {
            if (!prolongarSegmento && (t < -Tolerancia || t > 1.0 + Tolerancia))
            {
                continue; // esse cruzamento fica fora do trecho
            }

            var ponto = new Point2(segmento.A.X + t * dx, segmento.A.Y + t * dy);
            // The segment math treats the arc as a full circle, so each hit must still fall inside
            // the arc's angle span.
            if (NoTrechoDoArco(ponto, arco))
            {
                Adicionar(pontos, ponto);
            }
        }
    }

    private static void AcrescentarArcoComArco(List<Point2> pontos,
        (Point2 Centro, double Raio, double Inicio, double Fim) a1,
        (Point2 Centro, double Raio, double Inicio, double Fim) a2)
    {
        double d = a1.Centro.DistanceTo(a2.Centro);
        if (d < Tolerancia)
        {
            return; // mesmo centro: concêntricos, sem uma interseção só
        }

        double raioTotal = a1.Raio + a2.Raio;
        double diferenca = Math.Abs(a1.Raio - a2.Raio);
        // Outside the range from |r1 − r2| to r1 + r2 the circles do not meet. The tolerance keeps
        // near-tangent cases in.
        if (d > raioTotal + Tolerancia || d < diferenca - Tolerancia)
        {
            return; // um envolve o outro ou afastados demais: sem encontro
        }

        // This is the distance from the first center to the chord foot along the line between the
        // centers. For r1 = r2 = 5 and d = 8, it is (25 − 25 + 64) / 16 = 4, giving a height of 3.
        double aParaP = (a1.Raio * a1.Raio - a2.Raio * a2.Raio + d * d) / (2.0 * d);
        double altura2 = a1.Raio * a1.Raio - aParaP * aParaP;
        // A slightly negative height squared, which only rounding can produce inside the tolerance
        // band, is treated as a tangent with height 0.
        double altura = altura2 > 0 ? Math.Sqrt(altura2) : 0.0;

        double ux = (a2.Centro.X - a1.Centro.X) / d;
        double uy = (a2.Centro.Y - a1.Centro.Y) / d;
        double baseX = a1.Centro.X + aParaP * ux;
        double baseY = a1.Centro.Y + aParaP * uy;

        // dois cruzamentos, um de cada lado da linha entre os centros
        foreach (int sinal in new[] { 1, -1 })
        {
            // The offset is perpendicular to the unit vector (ux, uy), on one side or the other
            // depending on the sign.
            var ponto = new Point2(baseX - sinal * altura * uy, baseY + sinal * altura * ux);
            if (NoTrechoDoArco(ponto, a1) && NoTrechoDoArco(ponto, a2))
            {
                Adicionar(pontos, ponto);
            }

            if (altura < Tolerancia)
            {
                break; // tangente: um ponto só, o segundo sairia igual
            }
        }
    }

    private static bool NoTrechoDoArco(Point2 ponto, (Point2 Centro, double Raio, double Inicio, double Fim) arco)
    {
        // Um trecho que dá a volta inteira (como o círculo, de 0 a 2π) aceita
        // qualquer ponto.
        if (Math.Abs(GeometryUtils.NormalizeAngle(arco.Fim - arco.Inicio)) < Tolerancia
            && Math.Abs(arco.Fim - arco.Inicio) >= Math.Tau - Tolerancia)
        {
            return true;
        }

        double angulo = Math.Atan2(ponto.Y - arco.Centro.Y, ponto.X - arco.Centro.X);
        return GeometryUtils.AngleInArc(angulo, arco.Inicio, arco.Fim);
    }

    private static void Adicionar(List<Point2> pontos, Point2 novo)
    {
        foreach (var existente in pontos)
        {
            // Points closer than 1e-7 count as one, so shared vertices and tangent roots are not
            // listed twice.
            if (existente.DistanceTo(novo) < 1e-7)
            {
                return;
            }
        }

        pontos.Add(novo);
    }
}
