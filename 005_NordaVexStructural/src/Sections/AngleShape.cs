/*
 * Models an L-shaped angle from two leg lengths and one shared thickness, stored in metres, and
 * derives its section properties. The factory methods scale millimetre inputs by 1e-3.
 * Propriedades first runs Problema and throws if it reports a fault. It then splits the angle into
 * a full-height vertical leg and a horizontal leg that leaves out the corner, and combines their
 * areas, centroids and inertias.
 */
using System.Globalization;

namespace NordaVex.Structural.Sections;

/// <summary>
/// Uma cantoneira. Assimétrica em geral: os eixos principais não coincidem
/// com os eixos das abas.
/// </summary>
public sealed record AngleShape
{
    /// <summary>Aba vertical.</summary>
    public required double A1 { get; init; }

    /// <summary>Aba horizontal.</summary>
    public required double A2 { get; init; }

    /// <summary>Espessura de ambas as abas.</summary>
    public required double T { get; init; }

    public string Nome
    {
        get
        {
            CultureInfo pt = CultureInfo.GetCultureInfo("pt-BR");
            // Turns metres back into millimetres with at most two decimals and a comma separator,
            // so 0.0635 gives "63,5".
            string mm(double v) => (v / 1e-3).ToString("0.##", pt);
            // Legs equal within 1e-9 give the short form such as "L 50x5"; otherwise both legs are
            // listed before the thickness.
            return Math.Abs(A1 - A2) < 1e-9 ? $"L {mm(A1)}x{mm(T)}" : $"L {mm(A1)}x{mm(A2)}x{mm(T)}";
        }
    }

    public string? Problema()
    {
        if (T <= 0) return "A espessura tem de ser positiva.";
        if (A1 <= T || A2 <= T) return "As abas têm de ser maiores que a espessura.";
        return null;
    }

    public SectionProperties Propriedades()
    {
        string? problema = Problema();
        if (problema is not null) throw new InvalidOperationException($"{Nome}: {problema}");

        double H = A1, B = A2, t = T;

        double aa = t * H;                    // aba vertical
        // The horizontal leg spans only B - t, so the corner square is counted once, inside the
        // vertical leg.
        double ab = (B - t) * t;              // aba horizontal
        double a = aa + ab;

        double ya = H / 2, yb = t / 2;        // centroides
        double xa = t / 2, xb = t + (B - t) / 2;

        // cg is measured up from the bottom edge and cy in from the outer face of the vertical
        // leg; with H=B=10, t=1 this gives cg = (50+4.5)/19 ≈ 2.87.
        double cg = (aa * ya + ab * yb) / a;
        double cy = (aa * xa + ab * xb) / a;

        // Parallel-axis sums: each rectangle's own inertia plus its area times the squared offset
        // of its centroid.
        double ix = (t * Math.Pow(H, 3) / 12.0) + (aa * Math.Pow(ya - cg, 2))
                  + ((B - t) * Math.Pow(t, 3) / 12.0) + (ab * Math.Pow(yb - cg, 2));

        double iy = (H * Math.Pow(t, 3) / 12.0) + (aa * Math.Pow(xa - cy, 2))
                  + (t * Math.Pow(B - t, 3) / 12.0) + (ab * Math.Pow(xb - cy, 2));

        // Each rectangle's own product term is zero, so only the offset terms remain.
        double ixy = (aa * (ya - cg) * (xa - cy)) + (ab * (yb - cg) * (xb - cy));

        double j = ((H * Math.Pow(t, 3)) + ((B - t) * Math.Pow(t, 3))) / 3.0;

        double ysup = H - cg, yinf = cg, xdir = B - cy, xesq = cy;

        return new SectionProperties
        {
            A = a,
            Ix = ix, Iy = iy, Ixy = ixy,
            WxSup = ix / ysup, WxInf = ix / yinf,
            WyDir = iy / xdir, WyEsq = iy / xesq,
            J = j, Cw = 0,
            X0 = t / 2 - cy, Y0 = t / 2 - cg,
            Altura = H, Largura = B, Espessura = t,
            Ysup = ysup, Yinf = yinf, Xdir = xdir, Xesq = xesq,
            Aw = H * t
        };
    }

    public static AngleShape IguaisMm(double aba, double t) => new() { A1 = aba * 1e-3, A2 = aba * 1e-3, T = t * 1e-3 };

    public static AngleShape DesiguaisMm(double a1, double a2, double t)
        => new() { A1 = a1 * 1e-3, A2 = a2 * 1e-3, T = t * 1e-3 };
}
