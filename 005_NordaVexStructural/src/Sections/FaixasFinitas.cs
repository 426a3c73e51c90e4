namespace NordaVex.Structural.Sections;

/// <summary>Um ponto da curva de assinatura: meia-onda e fator λ_cr.</summary>
public readonly record struct PontoDaAssinatura(double MeiaOnda, double Fator);

/// <summary>O fator λ_cr como função da meia-onda da flambagem.</summary>
public sealed class CurvaDeAssinatura
{
    /// <summary>Os pontos em ordem de meia-onda crescente.</summary>
    public required IReadOnlyList<PontoDaAssinatura> Pontos { get; init; }

    /// <summary>
    /// Os mínimos locais interiores — locais, e não globais, porque em barras curtas o primeiro mínimo é a
    /// flambagem da chapa embutida, não a distorcional.
    /// </summary>
    public IReadOnlyList<PontoDaAssinatura> Minimos
    {
        get
        {
            var minimos = new List<PontoDaAssinatura>();
            // End points are never minima, and a plateau counts once: the strict drop on the left
            // and non-strict rise on the right pick its first point.
            for (int i = 1; i + 1 < Pontos.Count; i++)
                if (Pontos[i].Fator < Pontos[i - 1].Fator && Pontos[i].Fator <= Pontos[i + 1].Fator)
                    minimos.Add(Pontos[i]);

            return minimos;
        }
    }

    /// <summary>
    /// Fator λ_cr por interpolação linear no logaritmo da meia-onda — abaixo do intervalo, o do primeiro ponto;
    /// acima, o do último.
    /// </summary>
    public double FatorEm(double meiaOnda)
    {
        if (meiaOnda <= Pontos[0].MeiaOnda)
            return Pontos[0].Fator;
        // Negated comparison so a NaN half-wavelength falls through to the last point instead of
        // interpolating.
        for (int i = 1; i < Pontos.Count; i++)
            if (!(meiaOnda > Pontos[i].MeiaOnda))
            {
                // Interpolation in log of the half-wavelength, matching the log spacing of
                // MeiasOndas; a point equal to Pontos[i] gives t=1 exactly.
                var t = Math.Log(meiaOnda / Pontos[i - 1].MeiaOnda) / Math.Log(Pontos[i].MeiaOnda / Pontos[i - 1].MeiaOnda);
                return Pontos[i - 1].Fator + t * (Pontos[i].Fator - Pontos[i - 1].Fator);
            }

        return Pontos[^1].Fator;
    }
}

/// <summary>
/// Método das faixas finitas para barras de paredes finas simplesmente apoiadas nas extremidades: a curva de
/// assinatura da flambagem elástica sob uma distribuição dada de tensões longitudinais.
/// </summary>
public static class FaixasFinitas
{
    /// <summary>Coeficiente de Poisson do aço.</summary>
    public const double Poisson = 0.3;

    /// <summary>Vínculos de um nó: <c>true</c> em cada grau de liberdade impedido.</summary>
    public readonly record struct Apoio(bool U, bool V, bool W, bool Theta)
    {
        /// <summary>Nó sem vínculos.</summary>
        public static readonly Apoio Livre = new(false, false, false, false);
    }

    /// <summary>A curva de assinatura, com a malha constituída pelos nós dados e, se dados, os vínculos de cada nó.</summary>
    public static CurvaDeAssinatura Curva(IReadOnlyList<PontoDaSecao> nos, double t, IReadOnlyList<double> tensao,
        IEnumerable<double> meiasOndas, IReadOnlyList<Apoio>? apoios = null)
    {
        var n = nos.Count;
        var g = 4 * n;
        var livres = new List<int>();
        // Graus de liberdade não impedidos, 4 por nó
        for (int i = 0; i < n; i++)
        {
            // apoios, when given, must have one entry per node.
            var apoio = apoios != null ? apoios[i] : Apoio.Livre;
            if (!apoio.U) livres.Add(4 * i);
            if (!apoio.V) livres.Add(4 * i + 1);
            if (!apoio.W) livres.Add(4 * i + 2);
            if (!apoio.Theta) livres.Add(4 * i + 3);
        }
        var pontos = new List<PontoDaAssinatura>();
        foreach (var meiaOnda in meiasOndas)
        {
            // Matrices are rebuilt for each half-wavelength, since every strip term depends on m =
            // π/a.
            var rigidez = new double[g, g];
            var geometrica = new double[g, g];
            for (int i = 0; i + 1 < n; i++)
                Faixa(nos[i], nos[i + 1], t, tensao[i], tensao[i + 1], meiaOnda, rigidez, geometrica, 4 * i, 4 * (i + 1));

            var k = Reduzir(rigidez, livres);
            var kg = Reduzir(geometrica, livres);
            // A non-positive-definite stiffness yields NaN and no positive eigenvalue yields +∞;
            // both enter the curve as points, and NaN comparisons never mark a minimum.
            double fator = MenorFatorPositivo(k, kg);
            pontos.Add(new PontoDaAssinatura(meiaOnda, fator));
        }

        return new CurvaDeAssinatura { Pontos = pontos };
    }

    /// <summary>
    /// Meia-ondas logaritmicamente espaçadas de <paramref name="de"/> a <paramref name="ate"/>.
    /// </summary>
    public static IReadOnlyList<double> MeiasOndas(double de, double ate, int quantas)
    {
        var ondas = new double[quantas];
        for (int i = 0; i < quantas; i++)
            ondas[i] = de * Math.Pow(ate / de, i / (double)(quantas - 1));

        return ondas;
    }

    /// <summary>
    /// Subdivide cada trecho da linha em faixas iguais de largura até <paramref name="tamanho"/>, no mínimo duas
    /// por trecho.
    /// </summary>
    public static IReadOnlyList<PontoDaSecao> Subdividir(IReadOnlyList<PontoDaSecao> linha, double tamanho)
    {
        var malha = new List<PontoDaSecao> { linha[0] };
        for (int i = 1; i < linha.Count; i++)
        {
            var p1 = linha[i - 1];
            var p2 = linha[i];
            var comprimento = Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
            // The 1e-9 tolerance stops a length that is an exact multiple of tamanho, blurred by
            // rounding, from gaining one extra strip.
            int faixas = Math.Max(2, (int)Math.Ceiling(comprimento / tamanho - 1e-9));
            for (int j = 1; j <= faixas; j++)
                malha.Add(new PontoDaSecao(
                    p1.X + (p2.X - p1.X) * j / faixas,
                    p1.Y + (p2.Y - p1.Y) * j / faixas));
        }

        return malha;
    }

    // A matriz de rigidez da faixa finita e a geométrica associada à tensão, linear de s1 a s2 — funções de
    // membrana lineares e de flexão cúbicas de Hermite: 4 graus de liberdade por nó, u v w θ.
    private static void Faixa(PontoDaSecao p1, PontoDaSecao p2, double t, double s1, double s2, double a, double[,] k, double[,] kg,
        int i1, int i2)
    {
        var dx = p2.X - p1.X;
        var dy = p2.Y - p1.Y;
        var largura = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length segment contributes nothing rather than dividing by zero.
        if (largura < 1e-12)
            return;

        // Cossenos diretores local ← global
        var cx = dx / largura;
        var cy = dy / largura;

        // Módulo de elasticidade do aço
        const double e = Materials.SteelGrade.E;
        double ep = e / (1 - Poisson * Poisson);
        double emu = Poisson * ep;
        double eg = e / (2 * (1 + Poisson));
        double euj = e * t * t * t / (12 * (1 - Poisson * Poisson));
        // m = π/a is the longitudinal wavenumber of a single sine half-wave over length a, the
        // simply supported case.
        double m = Math.PI / a;

        // Integração de Gauss de 5 pontos
        var kl = new double[8, 8];
        var kgl = new double[8, 8];
        for (int p = 0; p < 5; p++)
        {
            // x̄ ∈ [0;1] ao longo da largura, com Jacobiano largura/2
            var s = (GaussX[p] + 1) / 2;
            // Gauss weights on [−1;1] sum to 2, so halving them and multiplying by the width
            // integrates over the strip width.
            var wp = GaussW[p] / 2 * largura;

            var n1 = 1 - s;
            var n2 = s;

            // Derivadas das funções de forma de membrana
            var rmu = new double[8];
            var rmv = new double[8];
            var rku = new double[8];
            rmu[0] = -1 / largura;
            rmu[4] = 1 / largura;
            rmv[1] = -m * n1;
            rmv[5] = -m * n2;
            rku[0] = m * n1;
            rku[4] = m * n2;
            rku[1] = -1 / largura;
            rku[5] = 1 / largura;

            // Funções de Hermite da flexão
            var rbw = new double[8];
            rbw[2] = 1 - 3 * s * s + 2 * s * s * s;
            rbw[3] = largura * (s - 2 * s * s + s * s * s);
            rbw[6] = 3 * s * s - 2 * s * s * s;
            rbw[7] = largura * (s * s * s - s * s);
            // Suas primeiras derivadas na largura
            var rkv = new double[8];
            rkv[2] = (-6 * s + 6 * s * s) / largura;
            rkv[3] = 1 - 4 * s + 3 * s * s;
            rkv[6] = (6 * s - 6 * s * s) / largura;
            rkv[7] = 3 * s * s - 2 * s;
            // E as segundas
            var rbx = new double[8];
            rbx[2] = (-6 + 12 * s) / (largura * largura);
            rbx[3] = (-4 + 6 * s) / largura;
            rbx[6] = (6 - 12 * s) / (largura * largura);
            rbx[7] = (6 * s - 2) / largura;

            // Curvaturas e torção da placa, e os gradientes longitudinais sob a tensão de membrana
            var kx = new double[8];
            var ky = new double[8];
            var kxy = new double[8];
            var gu = new double[8];
            var gv = new double[8];
            var gw = new double[8];
            gu[0] = m * n1;
            gu[4] = m * n2;
            gv[1] = m * n1;
            gv[5] = m * n2;
            for (int i = 0; i < 8; i++)
            {
                kx[i] = -rbx[i];
                ky[i] = m * m * rbw[i];
                kxy[i] = -2 * m * rkv[i];
                gw[i] = m * rbw[i];
            }

            // Membrane stress varies linearly across the strip between the nodal values s1 and s2,
            // multiplied by thickness to give a force per unit width.
            var tensaoT = (s1 * n1 + s2 * n2) * t;

            for (int i = 0; i < 8; i++)
                for (int j = 0; j < 8; j++)
                {
                    // Plane-stress membrane energy: ep for direct strains, emu for the Poisson
                    // coupling, eg for shear.
                    double membrana = t * (ep * (rmu[i] * rmu[j] + rmv[i] * rmv[j]) + emu * (rmu[i] * rmv[j] + rmv[i] * rmu[j]) +
                                           eg * rku[i] * rku[j]);
                    double flexao = euj * (kx[i] * kx[j] + ky[i] * ky[j] + Poisson * (kx[i] * ky[j] + ky[i] * kx[j])) +
                                    euj * (1 - Poisson) / 2 * kxy[i] * kxy[j];
                    kl[i, j] += wp * (membrana + flexao);
                    // Geometric stiffness from the work of the longitudinal stress on the
                    // gradients of u, v and w along the member.
                    kgl[i, j] += wp * tensaoT * (gu[i] * gu[j] + gv[i] * gv[j] + gw[i] * gw[j]);
                }
        }

        // Rotação para o referencial global dos nós da faixa
        var R = new double[8, 8];
        // v and θ lie along the member axis and in the section plane respectively and are not
        // rotated; only u and w mix through the direction cosines.
        for (int i = 0; i < 2; i++)
        {
            int o = i * 4;
            R[o, o] = cx;
            R[o, o + 2] = cy;
            R[o + 1, o + 1] = 1;
            R[o + 2, o] = -cy;
            R[o + 2, o + 2] = cx;
            R[o + 3, o + 3] = 1;
        }

        var idx = new[] { i1, i1 + 1, i1 + 2, i1 + 3, i2, i2 + 1, i2 + 2, i2 + 3 };
        for (int i = 0; i < 8; i++)
            for (int j = 0; j < 8; j++)
            {
                double a2 = 0, b2 = 0;
                for (int i2i = 0; i2i < 8; i2i++)
                {
                    // R is sparse, so zero entries are skipped; the result is Rᵀ·k·R scattered
                    // into the global rows of both nodes.
                    if (R[i2i, i] == 0) continue;
                    for (int j2i = 0; j2i < 8; j2i++)
                    {
                        if (R[j2i, j] == 0) continue;
                        a2 += R[i2i, i] * kl[i2i, j2i] * R[j2i, j];
                        b2 += R[i2i, i] * kgl[i2i, j2i] * R[j2i, j];
                    }
                }

                k[idx[i], idx[j]] += a2;
                kg[idx[i], idx[j]] += b2;
            }
    }

    // Pontos e pesos de Gauss de 5 pontos, em [−1;1]
    private static readonly double[] GaussX = [-0.906179845938664, -0.538469310105683, 0.0, 0.538469310105683, 0.906179845938664];
    private static readonly double[] GaussW = [0.236926885056189, 0.478628670499366, 0.568888888888889, 0.478628670499366, 0.236926885056189];

    // A submatriz dos graus de liberdade livres.
    private static double[,] Reduzir(double[,] a, IReadOnlyList<int> livres)
    {
        var n = livres.Count;
        var r = new double[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                r[i, j] = a[livres[i], livres[j]];
        return r;
    }

    // O problema K φ = λ K_σ φ por transformação congruente: R da decomposição de Cholesky de K,
    // R⁻¹ K_σ R⁻ᵀ simétrica, e o λ_cr é o inverso do seu maior autovalor. K não definida positiva dá NaN.
    private static double MenorFatorPositivo(double[,] k, double[,] kg)
    {
        var n = k.GetLength(0);

        // Cholesky: K = R Rᵀ, R triangular inferior
        var R = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            double pivo = k[i, i];
            for (int j = 0; j < i; j++)
                pivo -= R[i, j] * R[i, j];
            // Relative tolerance rejects pivots that are near zero compared with the original
            // diagonal, such as an unrestrained rigid-body mode, as well as negative pivots.
            if (pivo <= 1e-14 * Math.Abs(k[i, i]) || pivo <= 0)
                return double.NaN;

            R[i, i] = Math.Sqrt(pivo);
            for (int l = i + 1; l < n; l++)
            {
                var soma = k[l, i];
                for (int j = 0; j < i; j++)
                    soma -= R[l, j] * R[i, j];
                R[l, i] = soma / R[i, i];
            }
        }

        // Y = R⁻¹ K_σ: por coluna, resolvendo R Y = K_σ
        var y = new double[n, n];
        // Forward substitution column by column, valid because R is lower triangular with a
        // nonzero diagonal.
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                var soma = kg[i, j];
                for (int l = 0; l < i; l++)
                    soma -= R[i, l] * y[l, j];
                y[i, j] = soma / R[i, i];
            }

        // W = Y R⁻ᵀ: por linha, resolvendo W Rᵀ = Y
        var wmat = new double[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                var soma = y[i, j];
                for (int l = 0; l < j; l++)
                    soma -= wmat[i, l] * R[j, l];
                wmat[i, j] = soma / R[j, j];
            }

        // Simetriza a assimetria residual do arredondamento
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                var media = 0.5 * (wmat[i, j] + wmat[j, i]);
                wmat[i, j] = media;
                wmat[j, i] = media;
            }

        // K φ = λ K_σ φ becomes W ψ = (1/λ) ψ, so the largest eigenvalue of W gives the smallest
        // positive λ.
        var maior = AutovaloresSimetricos(wmat).Max();
        // Sem autovalor positivo não há flambagem: o λ_cr é infinito
        return maior > 1e-300 ? 1 / maior : double.PositiveInfinity;
    }

    // Autovalores de uma simétrica real — tridiagonalização de Householder e algoritmo QL implícito.
    private static double[] AutovaloresSimetricos(double[,] a0)
    {
        var n = a0.GetLength(0);
        // Works on a copy so the caller's matrix is left unchanged.
        var a = (double[,])a0.Clone();
        var d = new double[n];
        var e = new double[n];

        for (int i = n - 1; i > 0; i--)
        {
            int l = i - 1;
            double g = 0, h = 0;
            if (l > 0)
            {
                // Reflexão de Householder
                for (int k = 0; k <= l; k++)
                    h += Math.Abs(a[i, k]);
                // A row already zero left of the subdiagonal needs no reflection.
                if (h == 0)
                {
                    e[i] = a[i, l];
                }
                else
                {
                    for (int k = 0; k <= l; k++)
                    {
                        a[i, k] /= h;
                        g += a[i, k] * a[i, k];
                    }

                    var f = a[i, l];
                    var sinal = f >= 0 ? -Math.Sqrt(g) : Math.Sqrt(g);
                    e[i] = h * sinal;
                    g -= f * sinal;
                    a[i, l] = f - sinal;

                    f = 0;
                    for (int j = 0; j <= l; j++)
                    {
                        sinal = 0;
                        for (int k = 0; k <= j; k++)
                            sinal += a[j, k] * a[i, k];
                        for (int k = j + 1; k <= l; k++)
                            sinal += a[k, j] * a[i, k];
                        e[j] = sinal / g;
                        f += e[j] * a[i, j];
                    }

                    var h2 = f / (g + g);
                    for (int j = 0; j <= l; j++)
                    {
                        f = a[i, j];
                        e[j] = sinal = e[j] - h2 * f;
                        for (int k = 0; k <= j; k++)
                            a[j, k] -= f * e[k] + sinal * a[i, k];
                    }
                }
            }
            else
            {
                e[i] = a[i, l];
            }

            // d[i] is scratch here and is overwritten by the diagonal immediately after the loop.
            d[i] = g;
        }

        for (int i = 0; i < n; i++)
            d[i] = a[i, i];

        // Subdiagonal deslocada para e[0..n−2]
        for (int i = 1; i < n; i++)
            e[i - 1] = e[i];
        if (n > 0)
            e[n - 1] = 0;

        // Algoritmo QL implícito — no máximo 60 iterações por autovalor.
        const double eps = 1e-15;
        for (int l = 0; l < n; l++)
        {
            int iter = 0;
            while (true)
            {
                int m = l;
                for (; m < n - 1; m++)
                {
                    var soma = Math.Abs(d[m]) + Math.Abs(d[m + 1]);
                    // Subdiagonal entry negligible relative to its neighbours splits the matrix;
                    // the block from l to m is then iterated.
                    if (Math.Abs(e[m]) <= eps * soma)
                        break;
                }

                if (m == l)
                    break;
                // After 60 iterations the current d[l] is accepted unconverged rather than looping
                // forever.
                if (iter++ == 60)
                    break;

                var g = (d[l + 1] - d[l]) / (2 * e[l]);
                var r = Math.Sqrt(g * g + 1);
                g = d[m] - d[l] + e[l] / (g + (g >= 0 ? Math.Abs(r) : -Math.Abs(r)));

                double s = 1, c = 1, p = 0;
                int i = m - 1;
                for (; i >= l; i--)
                {
                    var f = s * e[i];
                    var b = c * e[i];
                    e[i + 1] = r = Math.Sqrt(f * f + g * g);
                    // Exact zero underflow: deflate at i+1 and restart the sweep without the final
                    // update below.
                    if (r == 0)
                    {
                        d[i + 1] -= p;
                        e[m] = 0;
                        break;
                    }

                    s = f / r;
                    c = g / r;
                    g = d[i + 1] - p;
                    r = (d[i] - g) * s + 2 * c * b;
                    d[i + 1] = g + (p = s * r);
                    g = c * r - b;
                }

                if (r != 0 || i < l)
                {
                    d[l] -= p;
                    e[l] = g;
                    e[m] = 0;
                }
            }
        }

        return d;
    }
}
