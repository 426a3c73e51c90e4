using NordaVex.Core.Geometry;

namespace NordaVex.Core.Editing;

public static partial class CrossingTest
{
    /// <summary>Se o segmento passa pela janela (uma ponta dentro, ou atravessando uma borda).</summary>
    /// <remarks>Recorte do segmento pelos quatro lados da janela: sobra um pedaço, ele cruza.</remarks>
    private static bool SegmentoCruza(Point2 a, Point2 b, BoundingBox area)
    {
        double t0 = 0.0, t1 = 1.0;
        double dx = b.X - a.X, dy = b.Y - a.Y;
        return Recorta(-dx, a.X - area.MinX) && Recorta(dx, area.MaxX - a.X)
            && Recorta(-dy, a.Y - area.MinY) && Recorta(dy, area.MaxY - a.Y);

        bool Recorta(double p, double q)
        {
            if (p == 0.0) return q >= 0.0;
            double r = q / p;
            if (p < 0.0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }
    }
}
