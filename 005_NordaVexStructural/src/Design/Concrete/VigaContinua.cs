using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>Dimensiona a armadura de uma <b>viga contínua</b> pela NBR 6118.</summary>
/// <remarks>
/// Calcula <b>duas</b> coisas: a envoltória dos esforços e, em cada secção, a armadura que cobre a pior das combinações.
///
/// Os esforços vêm do método dos deslocamentos, com apoio simples em todos os nós; as incógnitas são as rotações dos apoios.
/// </remarks>
public static class VigaContinua
{
    /// <summary>Coeficiente de majoração das cargas para o ELU.</summary>
    public const double GamaF = 1.4;
    /// <summary>Número de divisões de cada vão (21 pontos, de apoio a apoio).</summary>
    private const int Estacoes = 20;

    /// <summary>Envoltória dos esforços de cálculo de uma viga contínua, vão a vão, para todas as combinações de sobrecarga.</summary>
    /// <remarks>
    /// A carga permanente fica em todos os vãos; a variável entra ou sai vão a vão, e em cada estação guarda-se o maior e o
    /// menor momento e cortante. Para n ≤ 10 percorrem-se as 2ⁿ combinações.
    /// </remarks>
    /// <exception cref="ArgumentException">A viga não tem de um a dez vãos, ou tem vão de comprimento nulo.</exception>
    public static IReadOnlyList<IReadOnlyList<EsforcosNaSecao>> Envoltoria(IReadOnlyList<VaoDaViga> vaos)
    {
        int n = vaos.Count;
        if (n < 1 || n > 10)
            throw new ArgumentException("A viga contínua tem de 1 a 10 vãos.", nameof(vaos));
        if (vaos.Any(v => v.Comprimento <= 1e-6))
            throw new ArgumentException("Vão de comprimento zero.", nameof(vaos));

        // (M máx, M mín, V máx, V mín) em cada vão, para cada uma das 21 estações.
        var envoltoria = new List<List<(double a, double b, double c, double d)>>();
        for (int p = 0; p < n; p++)
            envoltoria.Add([.. Enumerable.Range(0, Estacoes + 1).Select(_ => (double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity))]);

        // With at most ten spans this is at most 1024 load patterns, each needing one full solve
        // of the rotations.
        for (int padrao = 0; padrao < (1 << n); padrao++)
        {
            var w = new double[n];
            for (int p = 0; p < n; p++)
                w[p] = GamaF * (vaos[p].G + ((padrao >> p) & 1) * vaos[p].Q);   // o bit ligado, Q

            var (Me, Md) = MomentosNasPontas(vaos, w);
            for (int p = 0; p < n; p++)
            {
                double L = vaos[p].Comprimento;
                for (int k = 0; k <= Estacoes; k++)
                {
                    double x = L * k / Estacoes;
                    // This is the simply supported parabola plus a straight line between the two
                    // end moments, with sagging positive. For example, w = 10, L = 6 and no end
                    // moments give 10·3·3/2 = 45 at x = 3, which is w·L²/8.
                    double m = w[p] * x * (L - x) / 2d + Me[p] * (1d - x / L) + Md[p] * (x / L);
                    // This is the derivative of the moment line above. The end-moment term only
                    // shifts the shear by a constant along the span.
                    double v = w[p] * L / 2d - w[p] * x + (Md[p] - Me[p]) / L;
                    var e = envoltoria[p][k];
                    // Each station keeps its own extremes, so the max and min at one station may
                    // come from different patterns.
                    envoltoria[p][k] = (Math.Max(e.a, m), Math.Min(e.b, m), Math.Max(e.c, v), Math.Min(e.d, v));
                }
            }
        }

        var resultado = new List<IReadOnlyList<EsforcosNaSecao>>();
        for (int p = 0; p < n; p++)
            resultado.Add([.. envoltoria[p].Select((e, k) => new EsforcosNaSecao(vaos[p].Comprimento * k / Estacoes, e.a, e.b, e.c, e.d))]);
        return resultado;
    }

    /// <summary>Resolve o método dos deslocamentos: equilíbrio dos momentos em cada nó, cargas uniformes nos vãos.</summary>
    /// <remarks>
    /// Convenção: cada nó põe <c>4·θ/L</c> no seu vão e <c>2·θ/L</c> no adjacente; a carga do vão põe <c>∓q·L²/12</c> em cada
    /// ponta.
    /// </remarks>
    internal static (double[] Me, double[] Md) MomentosNasPontas(IReadOnlyList<VaoDaViga> vaos, double[] w)
    {
        int n = vaos.Count;
        int apoios = n + 1;
        // This is an augmented matrix: one rotation unknown per support, and the last column holds
        // the load terms.
        double[,] m = new double[apoios, apoios + 1];
        for (int p = 0; p < n; p++)
        {
            double L = vaos[p].Comprimento;
            // Fixed-end moment of a uniform load. For example, w = 12 and L = 5 give 25.
            double momentoDeEngaste = w[p] * L * L / 12d;
            m[p, p] += 4d / L;
            m[p, p + 1] += 2d / L;
            // The two ends of a span get opposite signs, matching the ∓q·L²/12 convention in the
            // remarks.
            m[p, apoios] -= momentoDeEngaste;
            m[p + 1, p] += 2d / L;
            m[p + 1, p + 1] += 4d / L;
            m[p + 1, apoios] += momentoDeEngaste;
        }

        double[] theta = Resolver(m, apoios);
        var Me = new double[n];
        var Md = new double[n];
        for (int p = 0; p < n; p++)
        {
            double L = vaos[p].Comprimento;
            double momentoDeEngaste = w[p] * L * L / 12d;
            // The sign is flipped here so that Me feeds the sagging-positive formula in Envoltoria
            // directly.
            Me[p] = -(4d * theta[p] / L + 2d * theta[p + 1] / L + momentoDeEngaste);   // momento na secção junto ao apoio esquerdo
            Md[p] = 2d * theta[p] / L + 4d * theta[p + 1] / L - momentoDeEngaste;      // e ao apoio direito
        }
        return (Me, Md);
    }

    /// <summary>Eliminação de Gauss com pivotagem parcial. Pivô nulo = viga instável (apoios insuficientes).</summary>
    private static double[] Resolver(double[,] a, int m)
    {
        for (int k = 0; k < m; k++)
        {
            int piv = k;
            for (int i = k + 1; i < m; i++)
                if (Math.Abs(a[i, k]) > Math.Abs(a[piv, k])) piv = i;
            if (Math.Abs(a[piv, k]) < 1e-14)
                throw new InvalidOperationException("Viga instável (apoios insuficientes).");
            if (piv != k)
                for (int j = 0; j <= m; j++)
                    (a[k, j], a[piv, j]) = (a[piv, j], a[k, j]);
            for (int i = 0; i < m; i++)
            {
                // Rows above and below the pivot are both cleared. The matrix ends up diagonal, so
                // the back-substitution needs only the one division in the return.
                if (i == k) continue;
                double f = a[i, k] / a[k, k];
                if (f == 0) continue;
                for (int j = k; j <= m; j++)
                    a[i, j] -= f * a[k, j];
            }
        }
        return [.. Enumerable.Range(0, m).Select(i => a[i, m] / a[i, i])];
    }

    // ------------------------------------------------------------------
    // Dimensionamento, por estação de cálculo
    // ------------------------------------------------------------------

    /// <summary>Armaduras de flexão para um momento numa secção retangular; armadura dupla quando x/d passaria de 0,45.</summary>
    public static ArmaduraDeFlexao Flexao(double md, double bw, double d, double dLinha, ConcreteGrade c, RebarGrade aco)
    {
        // Only the magnitude is designed. The caller decides which face is in tension.
        md = Math.Abs(md);
        double tensaoNoConcreto = c.AlfaC * c.EtaC * c.Fcd;
        double lambda = c.Lambda;
        // The yield stress is capped at 435 000, in the same units as Fyd, so a higher steel grade
        // adds no strength here.
        double fyd = Math.Min(aco.Fyd, 435_000d);

        double mu = md / (bw * d * d * tensaoNoConcreto);
        // Limite de ductilidade x/d = 0,45.
        double muLimite = lambda * 0.45 * (1d - lambda * 0.45 / 2d);
        if (mu <= muLimite + 1e-12)
        {
            // This inverts μ = λ·ξ·(1 − λ·ξ/2) for ξ = x/d, taking the smaller root.
            double xSobreD = (1d - Math.Sqrt(1d - 2d * mu)) / lambda;
            double z = d * (1d - lambda * xSobreD / 2d);
            double asSimples = md / (fyd * z);
            return new(asSimples, 0d, xSobreD, ComDupla: false, Passa: true,
                Conta: $"Md = {md:0.#} kN·m; μ = Md/(bw·d²·σcd) = {mu:0.###}; x/d = {xSobreD:0.###}; z = {z * 100:0.#} cm; As = Md/(fyd·z) = {asSimples * 1e4:0.##} cm²");
        }

        // Seção dupla: o que a seção simples não resiste fica com a armadura comprimida, com braço d − d'.
        double mResistente = muLimite * bw * d * d * tensaoNoConcreto;
        double deltaM = md - mResistente;
        double zResistente = d * (1d - lambda * 0.45 / 2d);
        // The tension steel carries both parts: the limiting moment on lever arm zResistente, and
        // ΔM on lever arm d − d'.
        double asTracao = mResistente / (fyd * zResistente) + deltaM / (fyd * (d - dLinha));
        // The compression steel is assumed to yield, so it uses the same fyd as the tension steel.
        double asCompressao = deltaM / (fyd * (d - dLinha));
        return new(asTracao, asCompressao, 0.45, ComDupla: true, Passa: true,
            Conta: $"Md = {md:0.#} kN·m acima do que a seção simples resiste ({mResistente:0.#} kN·m com x/d = 0,45): armadura dupla, " +
                   $"As = {asTracao * 1e4:0.##} cm² embaixo e A's = {asCompressao * 1e4:0.##} cm² em cima");
    }

    /// <summary>Armadura mínima de flexão: a maior entre 0,15%·bw·h e a que resiste ao momento mínimo 0,8·W0·fctk,sup.</summary>
    public static double ArmaduraMinima(double bw, double h, double d, ConcreteGrade c, RebarGrade aco)
    {
        // W0 is the elastic section modulus of the gross rectangle.
        double wo = bw * h * h / 6d;
        double mFissuracao = 0.8 * wo * 1.3 * c.Fctm;             // fctk,sup = 1,3·fctm
        double fyd = Math.Min(aco.Fyd, 435_000d);
        // This uses an approximate lever arm of 0,9·d.
        return Math.Max(0.0015 * bw * h, mFissuracao / (fyd * 0.9 * d));
    }

    /// <summary>Armadura transversal (NBR 6118, modelo I, bielas a 45°).</summary>
    public static ArmaduraDeCortante Cortante(double vsd, double bw, double d, ConcreteGrade c, RebarGrade estribo)
    {
        vsd = Math.Abs(vsd);
        double fck = Unidades.ParaMPa(c.Fck);
        // fck goes in MPa for αv2. For example, fck = 25 gives 0,9.
        double av2 = 1d - fck / 250d;
        double vRd2 = 0.27 * av2 * c.Fcd * bw * d;                 // θ = 45°
        double fctd = c.FctkInf / 1.4;
        double vc = 0.6 * fctd * bw * d;                           // flexão simples
        double fywd = Math.Min(estribo.Fyd, 435_000d);
        // When Vc already covers Vsd the computed steel is zero, and the minimum then governs.
        double aswPorMetro = Math.Max(0d, vsd - vc) / (0.9 * d * fywd);
        double aswMinimaPorMetro = 0.2 * c.Fctm / estribo.Fyk * bw;
        string conta = $"Vsd = {vsd:0.#} kN; VRd2 = 0,27·αv2·fcd·bw·d = {vRd2:0.#} kN; Vc = 0,6·fctd·bw·d = {vc:0.#} kN; " +
                       $"Asw/s = (Vsd − Vc)/(0,9·d·fywd) = {aswPorMetro * 1e4:0.##} cm²/m (mínimo {aswMinimaPorMetro * 1e4:0.##} cm²/m)";
        // The returned Asw/s is never below the minimum. BielaPassa reports the strut check
        // separately and does not change the steel.
        return new(vRd2, vc, Math.Max(aswPorMetro, aswMinimaPorMetro), aswMinimaPorMetro, BielaPassa: vsd <= vRd2, Conta: conta);
    }

    public sealed record ArmaduraDeFlexao(double AsTracao, double AsCompressao, double XSobreD, bool ComDupla, bool Passa, string Conta);

    public sealed record ArmaduraDeCortante(double VRd2, double Vc, double AswPorMetro, double AswMinimaPorMetro, bool BielaPassa, string Conta);
}
