namespace NordaVex.Core.Geometry;

/// <summary>Funções geométricas utilitárias.</summary>
public static class GeometryUtils
{
    /// <summary>Tolerância geométrica: abaixo dela, duas medidas contam como iguais.</summary>
    public const double Epsilon = 1e-9;

    /// <summary>Distância de um ponto a um segmento de reta.</summary>
    public static double DistanceToSegment(Point2 p, Point2 a, Point2 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;

        // A degenerate segment collapses to point a; without this, t would divide by zero.
        if (len2 < 1e-18)
            return p.DistanceTo(a);

        var t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        t = Math.Clamp(t, 0, 1);

        var proj = new Point2(a.X + t * dx, a.Y + t * dy);
        return p.DistanceTo(proj);
    }

    /// <summary>Ponto mais próximo de um ponto ao segmento.</summary>
    public static Point2 ClosestPointOnSegment(Point2 p, Point2 a, Point2 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;

        if (len2 < 1e-18)
            return a;

        var t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        t = Math.Clamp(t, 0, 1);
        return new Point2(a.X + t * dx, a.Y + t * dy);
    }

    /// <summary>Normaliza ângulo para [0, 2π).</summary>
    public static double NormalizeAngle(double angulo)
    {
        // The % operator keeps the sign of the dividend, hence the correction below.
        angulo %= 2 * Math.PI;
        return angulo < 0 ? angulo + 2 * Math.PI : angulo;
    }

    /// <summary>Verifica se um ângulo está dentro de um arco.</summary>
    public static bool AngleInArc(double angulo, double inicio, double fim)
    {
        // Both values are measured counter-clockwise from inicio. If inicio equals fim the span is
        // 0 and only that exact angle matches, not a full circle.
        var a = NormalizeAngle(angulo - inicio);
        var span = NormalizeAngle(fim - inicio);
        return a <= span + 1e-12;
    }

    /// <summary>Distância de um ponto ao arco.</summary>
    public static double DistanceToArc(Point2 p, Point2 centro, double raio,
                                       double anguloInicial, double anguloFinal)
    {
        var angulo = Math.Atan2(p.Y - centro.Y, p.X - centro.X);
        if (AngleInArc(angulo, anguloInicial, anguloFinal))
            return Math.Abs(p.DistanceTo(centro) - raio);

        // Ponto fora do arco: distância aos extremos do arco
        var p1 = PointOnCircle(centro, raio, anguloInicial);
        var p2 = PointOnCircle(centro, raio, anguloFinal);
        return Math.Min(p.DistanceTo(p1), p.DistanceTo(p2));
    }

    /// <summary>Ponto em um círculo em um dado ângulo.</summary>
    public static Point2 PointOnCircle(Point2 centro, double raio, double angulo)
        => new(centro.X + Math.Cos(angulo) * raio, centro.Y + Math.Sin(angulo) * raio);

    /// <summary>Ponto-em-polígono (ray casting, par/ímpar).</summary>
    public static bool PointInPolygon(Point2 p, IReadOnlyList<Point2> poligono)
    {
        var dentro = false;
        // j trails i, so the last edge closes back to vertex 0 and the ring needs no repeated
        // first point.
        for (int i = 0, j = poligono.Count - 1; i < poligono.Count; j = i++)
        {
            var xi = poligono[i].X; var yi = poligono[i].Y;
            var xj = poligono[j].X; var yj = poligono[j].Y;
            // The half-open comparison on y counts a vertex touching the ray only once. It also
            // means yj == yi never reaches the division.
            if ((yi > p.Y) != (yj > p.Y) &&
                p.X < (xj - xi) * (p.Y - yi) / (yj - yi) + xi)
                dentro = !dentro;
        }
        return dentro;
    }

    /// <summary>Área do polígono (fórmula de fita).</summary>
    public static double PolygonArea(IReadOnlyList<Point2> poligono)
    {
        if (poligono.Count < 3) return 0;
        double area = 0;
        for (int i = 0; i < poligono.Count; i++)
        {
            var a = poligono[i];
            var b = poligono[(i + 1) % poligono.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        // With holes, subtract the hole areas separately; this routine sees a single ring only.
        return Math.Abs(area) / 2;
    }

    /// <summary>Área com sinal do polígono — positiva no sentido anti-horário.</summary>
    public static double SignedPolygonArea(IReadOnlyList<Point2> poligono)
    {
        if (poligono.Count < 3) return 0;
        double area = 0;
        for (int i = 0; i < poligono.Count; i++)
        {
            var a = poligono[i];
            var b = poligono[(i + 1) % poligono.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }

    /// <summary>Perímetro do polígono.</summary>
    public static double PolygonPerimeter(IReadOnlyList<Point2> poligono)
    {
        if (poligono.Count < 2) return 0;
        double per = 0;
        for (int i = 0; i < poligono.Count; i++)
            per += poligono[i].DistanceTo(poligono[(i + 1) % poligono.Count]);
        return per;
    }

    /// <summary>Centroide do polígono (área-ponderado).</summary>
    public static Point2 PolygonCentroid(IReadOnlyList<Point2> poligono)
    {
        if (poligono.Count == 0) return Point2.Origin;
        // Below 3 vertices, or with near-zero area (collinear points), falls back to the plain
        // vertex mean to avoid dividing by about 0.
        if (poligono.Count < 3) return Media(poligono);

        // Signed area keeps the formula valid for either winding. Example: unit square gives area6
        // = 6 and centroid (0.5, 0.5).
        var area6 = SignedPolygonArea(poligono) * 6;
        if (Math.Abs(area6) < 1e-12) return Media(poligono);

        double cx = 0, cy = 0;
        for (int i = 0; i < poligono.Count; i++)
        {
            var a = poligono[i];
            var b = poligono[(i + 1) % poligono.Count];
            var cruz = a.X * b.Y - b.X * a.Y;
            cx += (a.X + b.X) * cruz;
            cy += (a.Y + b.Y) * cruz;
        }
        return new Point2(cx / area6, cy / area6);
    }

    private static Point2 Media(IReadOnlyList<Point2> pontos)
        => new(pontos.Average(p => p.X), pontos.Average(p => p.Y));

    // -------------------------------------------------------------------------
    //  Interseção de retas e segmentos
    // -------------------------------------------------------------------------

    /// <summary>Interseção de duas retas (reta infinita para reta infinita).
    /// Retorna null se forem paralelas.</summary>
    public static Point2? LineIntersection(Point2 p1, Point2 d1, Point2 p2, Point2 d2)
    {
        var denom = d1.X * d2.Y - d1.Y * d2.X;
        if (Math.Abs(denom) < 1e-12)
            return null;

        // t is measured along d1, so the result is p1 + t·d1. The direction vectors need not be
        // unit length.
        var t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / denom;
        return new Point2(p1.X + t * d1.X, p1.Y + t * d1.Y);
    }

    /// <summary>Interseção de dois segmentos de reta. Retorna null se não cruzam dentro.</summary>
    public static Point2? SegmentIntersection(Point2 a1, Point2 a2, Point2 b1, Point2 b2)
    {
        var ax = a2.X - a1.X;
        var ay = a2.Y - a1.Y;
        var bx = b2.X - b1.X;
        var by = b2.Y - b1.Y;
        var denom = ax * by - ay * bx;
        if (Math.Abs(denom) < 1e-12)
            return null;

        var t = ((b1.X - a1.X) * by - (b1.Y - a1.Y) * bx) / denom;
        var u = ((b1.X - a1.X) * ay - (b1.Y - a1.Y) * ax) / denom;

        // Endpoints count as crossings, so segments that only touch return the touching point.
        // Collinear overlaps return null.
        if (t < 0 || t > 1 || u < 0 || u > 1)
            return null;

        return new Point2(a1.X + t * ax, a1.Y + t * ay);
    }

    // -------------------------------------------------------------------------
    //  Recorte de polígono por semiplano (Sutherland–Hodgman)
    // -------------------------------------------------------------------------

    /// <summary>
    /// Recorta um polígono por um semiplano.
    /// O semiplano é definido pela reta passando por <paramref name="pontoDaReta"/> com a normal
    /// <paramref name="normal"/>; o polígono é mantido no lado <c>dot(p - pontoDaReta, normal) &gt;= 0</c>.
    /// </summary>
    public static List<Point2> RecortarPorSemiplano(
        IReadOnlyList<Point2> poligono, Point2 pontoDaReta, Point2 normal)
    {
        double Lado(Point2 p)
            => (p.X - pontoDaReta.X) * normal.X + (p.Y - pontoDaReta.Y) * normal.Y;

        var resultado = new List<Point2>();
        if (poligono.Count < 3) return resultado;

        for (int i = 0; i < poligono.Count; i++)
        {
            var atual = poligono[i];
            var proximo = poligono[(i + 1) % poligono.Count];
            var ladoAtual = Lado(atual);
            var ladoProximo = Lado(proximo);

            // Points exactly on the line count as inside and are kept.
            if (ladoAtual >= 0)
                resultado.Add(atual);

            if ((ladoAtual >= 0) != (ladoProximo >= 0))
            {
                // Reached only when the sign changes, so the denominator is nonzero and t lies in
                // [0, 1].
                var t = ladoAtual / (ladoAtual - ladoProximo);
                resultado.Add(new Point2(
                    atual.X + (proximo.X - atual.X) * t,
                    atual.Y + (proximo.Y - atual.Y) * t));
            }
        }
        // A convex polygon stays convex. A concave one can come back with degenerate edges running
        // along the line. Fewer than 3 points means nothing is left.
        return resultado;
    }
}
