using NordaVex.Core.Geometry;

namespace NordaVex.Core.Editing;

// Comando SPLINE: só os cliques viram vértices de controle — a curva entra passando por eles
// (curva cúbica de Catmull-Rom com pontas refletidas), em vez de uma poliline reta. A curva é
// gerada aqui como lista de pontos.
public static class SplineBuilder
{
    public const int TrechosPorVao = 16;

    public static List<Point2> Curva(IReadOnlyList<Point2> clicados, bool fechada, int trechosPorVao = TrechosPorVao)
    {
        var ctrl = new List<Point2>();
        foreach (var p in clicados)
        {
            // Consecutive clicks within 1e-9 of each other are dropped; a zero-length span would
            // make the spline parameters degenerate.
            if (ctrl.Count != 0 && ctrl[^1].DistanceTo(p) <= 1e-9) continue;
            ctrl.Add(p);
        }
        // On a closed curve a last click that repeats the first is dropped, because wrapping
        // around already joins them.
        if (fechada && ctrl.Count > 1 && ctrl[0].DistanceTo(ctrl[^1]) <= 1e-9) ctrl.RemoveAt(ctrl.Count - 1);
        if (ctrl.Count < 2) return ctrl;
        // With two points the straight segment is returned as it is, and a closed curve needs at
        // least three distinct points.
        if (ctrl.Count == 2 || (fechada && ctrl.Count < 3)) return ctrl;

        int n = ctrl.Count;
        int faixas = fechada ? n : n - 1;
        var pontos = new List<Point2>();
        for (int i = 0; i < faixas; i++)
        {
            var p1 = ctrl[i];
            var p2 = ctrl[(i + 1) % n];
            // On an open curve the missing neighbour at each end is the mirror image of the
            // adjacent point, e.g. p1=(0,0), p2=(1,0) gives p0=(-1,0).
            var p0 = fechada ? ctrl[(i - 1 + n) % n] : (i == 0 ? Refletir(p1, p2) : ctrl[i - 1]);
            var p3 = fechada ? ctrl[(i + 2) % n] : (i + 2 >= n ? Refletir(p2, p1) : ctrl[i + 2]);

            // Each span is sampled for t in [0, 1) so neighbouring spans never emit their shared
            // point twice; an open curve adds its last point afterwards.
            for (int t = 0; t < trechosPorVao; t++)
            {
                pontos.Add(CatmullRom(p0, p1, p2, p3, (double)t / trechosPorVao));
            }
        }
        if (!fechada) pontos.Add(ctrl[^1]);
        return pontos;
    }

    private static Point2 Refletir(Point2 a, Point2 b) => new(2 * a.X - b.X, 2 * a.Y - b.Y);

    // Catmull-Rom centrípeta na forma de Barry–Goldman: passa exatamente pelos cliques e não
    // forma laços nem oscila perto dos vértices.
    private static Point2 CatmullRom(Point2 p0, Point2 p1, Point2 p2, Point2 p3, double u)
    {
        const double a = 0d;
        // Knot spacing is the square root of the chord length, clamped at 1e-9, so a zero-length
        // chord never divides by zero in Mistura.
        double b = a + Math.Pow(Math.Max(p0.DistanceTo(p1), 1e-9), 0.5);
        double c = b + Math.Pow(Math.Max(p1.DistanceTo(p2), 1e-9), 0.5);
        double d = c + Math.Pow(Math.Max(p2.DistanceTo(p3), 1e-9), 0.5);
        // u in [0,1] maps to the middle interval [b,c], which is the one between p1 and p2.
        double t = b + (c - b) * u;

        var a1 = Mistura(p0, p1, a, b, t);
        var a2 = Mistura(p1, p2, b, c, t);
        var a3 = Mistura(p2, p3, c, d, t);
        var b1 = Mistura(a1, a2, a, c, t);
        var b2 = Mistura(a2, a3, b, d, t);
        return Mistura(b1, b2, b, c, t);
    }

    private static Point2 Mistura(Point2 a, Point2 b, double ta, double tb, double t)
    {
        double f = (t - ta) / (tb - ta);
        return new Point2(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
    }
}
