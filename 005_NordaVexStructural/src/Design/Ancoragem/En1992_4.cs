namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Equações do Anexo M do EN 1992‑4 (<i>concrete capacity method</i>) para chumbadores em
/// concreto, e do Anexo N do EN 1993‑1‑8 para a ruptura do corpo do chumbador.
/// Funções puras: as unidades (MPa, mm, N) vão no nome de cada parâmetro.
/// </summary>
public static class En1992_4
{
    /// <summary>
    /// E.g. fyk 250, fuk 400 gives max(1.92, 1.4) = 1.92. Both arguments only need the same units.
    /// </summary>
    public static double GamaMsTracao(double fyk, double fuk) => Math.Max(1.2 * fuk / fyk, 1.4);

    /// <summary>
    /// The 1e-9 slack makes fuk of exactly 800 or a ratio of exactly 0.8 fall into the first branch
    /// despite rounding. E.g. fyk 640, fuk 800 gives max(1.25, 1.25) = 1.25.
    /// </summary>
    public static double GamaMsCortante(double fykMPa, double fukMPa)
        => fukMPa <= 800 + 1e-9 && fykMPa / fukMPa <= 0.8 + 1e-9
            ? Math.Max(fukMPa / fykMPa, 1.25)
            : 1.5;

    public static double GamaMc(double gamaInst) => 1.5 * gamaInst;

    public static double K1(bool posInstalado, bool fissurado) => posInstalado ? (fissurado ? 7.7 : 11) : (fissurado ? 8.9 : 12.7);

    /// <summary>N⁰Rk,c (M.2.4), em N quando fck em MPa e hef em mm.</summary>
    public static double N0Rkc(double k1, double fckMPa, double hefMm)
        => k1 * Math.Sqrt(fckMPa) * Math.Pow(hefMm, 1.5);

    /// <summary>ψs,N (M.13).</summary>
    public static double PsiSN(double c, double ccr) => Math.Min(1, 0.7 + 0.3 * c / ccr);

    /// <summary>ψre,N (M.16): 0,5 + hef/200 ≤ 1 com armadura densa; senão 1,0.</summary>
    public static double PsiReN(double hefMm, bool armaduraDensa)
        => armaduraDensa ? Math.Min(1.0, 0.5 + hefMm / 200.0) : 1.0;

    /// <summary>ψec,N (M.18).</summary>
    public static double PsiEcN(double e, double scr) => Math.Min(1, 1 / (1 + 2 * Math.Abs(e) / scr));

    public static double K2(bool fissurado) => fissurado ? 7.5 : 10.5;

    /// <summary>NRk,p para chumbador com cabeça (M.23): k2 · Ah · fck, em N.</summary>
    public static double NRkpCabeca(double k2, double ahMm2, double fckMPa) => k2 * ahMm2 * fckMPa;

    public static double K3(bool fissurado) => fissurado ? 7.7 : 11;

    /// <summary>N⁰Rk,p para buchas (M.24), em N: ψ⁰sus · τ · π · d · hef.</summary>
    public static double N0Rkp(double psiSus, double tauMPa, double dMm, double hefMm)
        => psiSus * tauMPa * Math.PI * dMm * hefMm;

    /// <summary>Scr,Np (M.26).</summary>
    public static double ScrNp(double dMm, double psiSus, double tauMPa, double hefMm)
        => Math.Min(7.3 * dMm * Math.Sqrt(psiSus * tauMPa), 3 * hefMm);

    /// <summary>τRk,c (M.25), em MPa.</summary>
    public static double TauRkc(double k3, double dMm, double hefMm, double fckMPa)
        => k3 / (Math.PI * dMm) * Math.Sqrt(hefMm * fckMPa);

    /// <summary>ψ⁰g,Np (M.28).</summary>
    public static double Psi0gNp(int n, double tau, double tauC)
    {
        double r = Math.Sqrt(n);
        // The result is never below 1; with n = 1 it is always exactly 1.
        return Math.Max(1, r - (r - 1) * Math.Pow(tau / tauC, 1.5));
    }

    /// <summary>ψg,Np (M.29).</summary>
    public static double PsigNp(double psi0, double s, double scrNp)
        => Math.Max(1, psi0 - Math.Sqrt(Math.Min(1, s / scrNp)) * (psi0 - 1));

    /// <summary>ψsus (M.22): 1,0 se αsus ≤ ψ⁰sus; senão ψ⁰sus + 1,0 − αsus.</summary>
    public static double PsiSus(double alfaSus, double psi0Sus)
        => alfaSus <= psi0Sus ? 1.0 : psi0Sus + 1 - alfaSus;

    public static double K5(bool fissurado) => fissurado ? 8.7 : 12.2;

    /// <summary>N⁰Rk,c em concreto, teoria do campo de compressão (M.31), em N.</summary>
    public static double N0Rkcb(double k5, double c1Mm, double ahMm2, double fckMPa)
        => k5 * c1Mm * Math.Sqrt(ahMm2) * Math.Sqrt(fckMPa);

    /// <summary>ψs,N para grupo perto da borda (M.33).</summary>
    public static double PsiSNb(double c2, double c1) => Math.Min(1, 0.7 + 0.3 * c2 / (2 * c1));

    /// <summary>ψg,N (M.39) para grupo em campo de borda.</summary>
    public static double PsigNb(int n, double s2, double c1)
    {
        double r = Math.Sqrt(n);
        // With s2 ≥ 4·c1 the factor drops to 1; with s2 = 0 it equals √n.
        return Math.Max(1, r + (1 - r) * Math.Min(1, s2 / (4 * c1)));
    }

    public static double K6(double fukMPa) => fukMPa <= 500 + 1e-9 ? 0.6 : 0.5;

    /// <summary>M⁰Rk,s (M.45), em N·mm: 1,2 · fuk · W_el.</summary>
    public static double M0Rks(double asMm2, double fukMPa)
    {
        // The diameter comes from the stressed area through As = πd²/4, then W_el = πd³/32.
        double d = Math.Sqrt(4.0 * asMm2 / Math.PI);
        double wel = Math.PI * d * d * d / 32.0;
        return 1.2 * wel * fukMPa;
    }

    public static double K8(double hefMm) => hefMm < 60 ? 1 : 2;

    public static double K9(bool fissurado) => fissurado ? 1.7 : 2.4;

    /// <summary>l_f para chumbadores (M.49), em mm.</summary>
    public static double Lf(double hefMm, double dnomMm)
        => dnomMm <= 24 + 1e-9
            ? Math.Min(hefMm, 12 * dnomMm)
            : Math.Min(hefMm, Math.Max(8 * dnomMm, 300));

    /// <summary>V⁰Rk,c para chumbadores (M.48), em N.</summary>
    public static double V0Rkc(double k9, double dnomMm, double lfMm, double fckMPa, double c1Mm)
    {
        double a = Alfa(lfMm, c1Mm), b = Beta(dnomMm, c1Mm);
        return k9 * Math.Pow(dnomMm, a) * Math.Pow(lfMm, b) * Math.Sqrt(fckMPa) * Math.Pow(c1Mm, 1.5);
    }

    public static double Alfa(double lfMm, double c1Mm) => 0.1 * Math.Sqrt(lfMm / c1Mm);

    public static double Beta(double dnomMm, double c1Mm) => 0.1 * Math.Pow(dnomMm / c1Mm, 0.2);

    /// <summary>ψs,V para chumbadores afastados de bordas (M.56).</summary>
    public static double PsiSV(double c2, double c1) => Math.Min(1, 0.7 + 0.3 * c2 / (1.5 * c1));

    /// <summary>ψh,V para chumbadores (M.57).</summary>
    public static double PsiHV(double c1, double h) => Math.Max(1, Math.Sqrt(1.5 * c1 / h));

    /// <summary>ψec,V com carga com excentricidade (M.58).</summary>
    public static double PsiEcV(double eV, double c1) => Math.Min(1, 1 / (1 + 2 * Math.Abs(eV) / (3 * c1)));

    /// <summary>ψα,V com carga inclinada (M.60).</summary>
    public static double PsiAlfaV(double alfaRad)
    {
        double c = Math.Cos(alfaRad), s = Math.Sin(alfaRad);
        // At 0 rad the result is 1 and at π/2 it is 2.
        return Math.Max(1, Math.Sqrt(1 / (c * c + 0.25 * s * s)));
    }

    // ----------------------------------------------------------------------------------
    // Geometria de uma comparação entre áreas: interseção e união de retângulos.
    // ----------------------------------------------------------------------------------

    /// <summary>
    /// Área da UNIÃO de quadrados de lado <paramref name="lado"/>, centrados nos
    /// pontos, recortada pelo campo <paramref name="xMin"/>..<paramref name="xMax"/> ×
    /// <paramref name="yMin"/>..<paramref name="yMax"/> — exata, por varredura em grade das
    /// coordenadas distintas.
    /// </summary>
    public static double AreaDaUniao(
        IReadOnlyList<(double X, double Y)> centros, double lado,
        double xMin, double xMax, double yMin, double yMax)
    {
        // Each square is clipped to the field before anything else, so parts outside the concrete
        // never count; a square left with zero or negative width or height is dropped.
        var retangulos = centros
            .Select(c => (
                XMin: Math.Max(xMin, c.X - lado / 2), XMax: Math.Min(xMax, c.X + lado / 2),
                YMin: Math.Max(yMin, c.Y - lado / 2), YMax: Math.Min(yMax, c.Y + lado / 2)))
            .Where(r => r.XMax > r.XMin && r.YMax > r.YMin)
            .ToList();
        // No centres, or every square falling outside the field, gives an area of zero.
        if (retangulos.Count == 0) return 0;

        // The distinct sorted edges split the plane into cells that are either wholly inside or
        // wholly outside every rectangle, so testing one point per cell is exact.
        var xs = retangulos.SelectMany(r => new[] { r.XMin, r.XMax }).Distinct().OrderBy(v => v).ToList();
        var ys = retangulos.SelectMany(r => new[] { r.YMin, r.YMax }).Distinct().OrderBy(v => v).ToList();
        double area = 0;
        // The cost is cells times rectangles, so it grows roughly with the cube of the anchor
        // count.
        for (int i = 0; i + 1 < xs.Count; i++)
            for (int j = 0; j + 1 < ys.Count; j++)
            {
                // The cell centre is strictly inside or outside each rectangle, never on an edge,
                // which is why strict comparisons suffice. Overlaps are counted once, e.g. two
                // 100×100 squares offset by 50 in X give 15 000, not 20 000.
                double mx = (xs[i] + xs[i + 1]) / 2, my = (ys[j] + ys[j + 1]) / 2;
                if (retangulos.Any(r => mx > r.XMin && mx < r.XMax && my > r.YMin && my < r.YMax))
                    area += (xs[i + 1] - xs[i]) * (ys[j + 1] - ys[j]);
            }
        return area;
    }

    /// <summary>
    /// Agrupa os índices de <paramref name="quais"/> cujos chumbadores ficam, em cadeia, a menos
    /// de <paramref name="scr"/> entre si em X e em Y. Cada grupo sai em ordem crescente.
    /// </summary>
    public static List<List<int>> Grupos(IReadOnlyList<(double X, double Y)> pontos, IReadOnlyList<int> quais, double scr)
    {
        // Indices are taken from a copy, so the caller's list is never changed; a duplicate index
        // can land in a group twice.
        var restantes = new List<int>(quais);
        var grupos = new List<List<int>>();
        while (restantes.Count > 0)
        {
            var grupo = new List<int> { restantes[0] };
            restantes.RemoveAt(0);
            // The group grows while it is scanned, so anchors reached only through a newer member
            // still join, which makes the grouping transitive.
            for (int k = 0; k < grupo.Count; k++)
            {
                var (xi, yi) = pontos[grupo[k]];
                // Walking backwards keeps the remaining indices valid after RemoveAt.
                for (int j = restantes.Count - 1; j >= 0; j--)
                {
                    var (xj, yj) = pontos[restantes[j]];
                    // The tolerance makes a spacing exactly equal to scr count as apart; both axes
                    // must be closer than scr.
                    if (Math.Abs(xi - xj) < scr - 1e-9 && Math.Abs(yi - yj) < scr - 1e-9)
                    {
                        grupo.Add(restantes[j]);
                        restantes.RemoveAt(j);
                    }
                }
            }
            grupo.Sort();
            grupos.Add(grupo);
        }
        return grupos;
    }
}
