using System.Collections.Concurrent;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Flexão de placas retangulares (Kirchhoff) por diferenças finitas. Calcula os momentos fletores da placa
/// (grandezas por unidade de largura, compatíveis com o cálculo de seção) de uma placa com bordas
/// engastadas ou apoiadas.
/// </summary>
public static class PlacaRetangular
{
    /// <summary>
    /// Momentos de flexão de uma placa retangular <c>lx × ly</c> sob carga uniforme <paramref name="q"/>,
    /// calculados por diferenças finitas. A malha é resolvida com carga unitária e os resultados saem
    /// multiplicados por <paramref name="q"/>.
    /// </summary>
    /// <param name="lx">Vão na direção <c>x</c>, em metros.</param>
    /// <param name="ly">Vão na direção <c>y</c>, em metros.</param>
    /// <param name="bordaX0">Vinculação da borda <c>x = 0</c>.</param>
    /// <param name="bordaXL">Vinculação da borda <c>x = lx</c>.</param>
    /// <param name="bordaY0">Vinculação da borda <c>y = 0</c>.</param>
    /// <param name="bordaYL">Vinculação da borda <c>y = ly</c>.</param>
    /// <param name="q">Carga uniforme, em kN/m².</param>
    /// <param name="poisson">Coeficiente de Poisson do material (≈ 0,20 para concreto).</param>
    /// <param name="divisoes">Número de divisões da malha nas duas direções.</param>
    public static ResultadoDaPlaca Resolver(
        double lx, double ly,
        BordaDaPlaca bordaX0, BordaDaPlaca bordaXL, BordaDaPlaca bordaY0, BordaDaPlaca bordaYL,
        double q, double poisson = 0.2, int divisoes = 24)
    {
        // Spans are rounded to six decimals so that nearly equal inputs share one cached solution;
        // q is left out of the key because the cached result is always for unit load.
        var chave = (System.Math.Round(lx, 6), System.Math.Round(ly, 6), bordaX0, bordaXL, bordaY0, bordaYL, poisson, divisoes);

        // Os momentos da placa são proporcionais à carga, então a malha é resolvida uma única vez, com
        // carga unitária, e os resultados são escalados por q — reaproveitando o cache.
        var base_ = Cache.GetOrAdd(chave, _ => ResolverComCarga(lx, ly, bordaX0, bordaXL, bordaY0, bordaYL, 1d, poisson, divisoes));
        return new ResultadoDaPlaca(
            base_.MxPositivo * q,
            base_.MyPositivo * q,
            base_.MxNegativoNaBorda * q,
            base_.MyNegativoNaBorda * q,
            base_.DeflexaoCentralVezesD * q,
            base_.MxNoCentro * q,
            base_.MyNoCentro * q);
    }

    // ============================================================================================
    //  Resolução da malha: montagem do sistema de diferenças finitas, solução e recuperação dos esforços.
    // ============================================================================================

    private static readonly ConcurrentDictionary<(double, double, BordaDaPlaca, BordaDaPlaca, BordaDaPlaca, BordaDaPlaca, double, int), ResultadoDaPlaca> Cache = new();

    // --- Auxiliares de baixo nível (estado compartilhado mínimo: matriz do sistema e deflexões) ---

    private static int Indice(int i, int j, ref Malha a) => (i - 1) * a.nyInterno + (j - 1);

    /// <summary>
    /// Callers pass only offsets outside the plate, so a negative i means the x = 0 edge and
    /// anything else the x = lx edge.
    /// </summary>
    private static BordaDaPlaca BordaX(int i, ref Malha a) => i >= 0 ? a.bordaXL : a.bordaX0;

    private static BordaDaPlaca BordaY(int j, ref Malha a) => j >= 0 ? a.bordaYL : a.bordaY0;

    /// <summary>
    /// Maps a node outside the plate back to its mirror inside. A fixed edge mirrors the deflection
    /// with sign +1 and a supported edge with -1. Nodes that land on the boundary return null
    /// because their deflection is zero.
    /// </summary>
    private static (int i, int j, double s)? Refletir(int i, int j, ref Malha a)
    {
        double s = 1.0;
        if (i < 0)
        {
            s *= (BordaX(i, ref a) == BordaDaPlaca.Engastada) ? 1 : -1;
            i = -i;
        }
        else if (i > a.nx)
        {
            s *= (BordaX(i, ref a) == BordaDaPlaca.Engastada) ? 1 : -1;
            // Mirror about the far edge: with nx = 24, node 25 maps to 23 and node 26 to 22.
            i = 2 * a.nx - i;
        }
        if (j < 0)
        {
            s *= (BordaY(j, ref a) == BordaDaPlaca.Engastada) ? 1 : -1;
            j = -j;
        }
        else if (j > a.ny)
        {
            s *= (BordaY(j, ref a) == BordaDaPlaca.Engastada) ? 1 : -1;
            j = 2 * a.ny - j;
        }
        // Boundary nodes are not unknowns of the system, so their coefficients are dropped and
        // their deflection is read as zero.
        if (i == 0 || i == a.nx || j == 0 || j == a.ny) return null;
        return (i, j, s);
    }

    /// <summary>
    /// Adds coefficient c for node (ii, jj) to row b.r, folding ghost nodes into their interior
    /// image with the reflection sign.
    /// </summary>
    private static void Acumular(int ii, int jj, double c, ref Malha a, ref Linha b)
    {
        var r = Refletir(ii, jj, ref a);
        if (r is not (var i, var j, var s)) return;
        a.rigidez[b.r, Indice(i, j, ref a)] += c * s;
    }

    // --- Auxiliares pós-processamento: deflexões nodais e momentos por diferenças finitas centrais ---

    private static double Deflexao(int i, int j, ref Malha a)
    {
        var r = Refletir(i, j, ref a);
        if (r is not (var ii, var jj, var s)) return 0.0;
        return a.w[Indice(ii, jj, ref a)] * s;
    }

    /// <summary>
    /// Mx = -(w_xx + ν·w_yy) per unit D. Boundary and ghost values come through Deflexao, so this
    /// also works on the edge nodes.
    /// </summary>
    private static double MomentoX(int i, int j, ref Malha a) => -((Deflexao(i - 1, j, ref a) - 2 * Deflexao(i, j, ref a) + Deflexao(i + 1, j, ref a)) / (a.dx * a.dx) + a.poisson * (Deflexao(i, j - 1, ref a) - 2 * Deflexao(i, j, ref a) + Deflexao(i, j + 1, ref a)) / (a.dy * a.dy));

    private static double MomentoY(int i, int j, ref Malha a) => -((Deflexao(i, j - 1, ref a) - 2 * Deflexao(i, j, ref a) + Deflexao(i, j + 1, ref a)) / (a.dy * a.dy) + a.poisson * (Deflexao(i - 1, j, ref a) - 2 * Deflexao(i, j, ref a) + Deflexao(i + 1, j, ref a)) / (a.dx * a.dx));

    // --- Solução do sistema linear ---

    private static double[] Gauss(double[,] a, int n)
    {
        // Eliminação de Gauss com pivô parcial na matriz estendida (n×(n+1)), seguida de substituição regressiva.
        for (int k = 0; k < n; k++)
        {
            // Partial pivoting: the row with the largest magnitude in column k becomes the pivot
            // row, which limits round-off on large meshes.
            int p = k;
            for (int i = k + 1; i < n; i++)
                if (System.Math.Abs(a[i, k]) > System.Math.Abs(a[p, k])) p = i;

            // A near-zero pivot means the matrix is singular, for example when the supports leave
            // the plate free to move as a rigid body.
            if (System.Math.Abs(a[p, k]) < 1e-14)
                throw new System.InvalidOperationException("Placa instável.");

            // The swap runs up to column n so that the load column moves with its row.
            if (p != k)
                for (int c = k; c <= n; c++) (a[k, c], a[p, c]) = (a[p, c], a[k, c]);

            for (int i = k + 1; i < n; i++)
            {
                double m = a[i, k] / a[k, k];
                // The biharmonic matrix is banded, so many multipliers are exactly zero and
                // skipping them saves a full row pass.
                if (m == 0.0) continue;
                for (int j = k; j <= n; j++) a[i, j] -= m * a[k, j];
            }
        }

        var w = new double[n];
        for (int k = n - 1; k >= 0; k--)
        {
            double soma = a[k, n];
            for (int j = k + 1; j < n; j++) soma -= a[k, j] * w[j];
            w[k] = soma / a[k, k];
        }
        return w;
    }

    /// <summary>
    /// Momentos de flexão de uma placa retangular <c>lx × ly</c> sob carga uniforme <paramref name="q"/>,
    /// calculados por diferenças finitas.
    /// </summary>
    private static ResultadoDaPlaca ResolverComCarga(
        double lx, double ly,
        BordaDaPlaca bordaX0, BordaDaPlaca bordaXL, BordaDaPlaca bordaY0, BordaDaPlaca bordaYL,
        double q, double poisson, int divisoes)
    {
        var ctx = new Malha
        {
            bordaX0 = bordaX0, bordaXL = bordaXL, bordaY0 = bordaY0, bordaYL = bordaYL, poisson = poisson,
        };

        // At least 4 divisions are needed so that the 13-point stencil from any interior node
        // reaches no further than one ghost row beyond an edge.
        if (lx <= 0 || ly <= 0 || divisoes < 4)
            throw new System.ArgumentException("Dimensões e malha inválidas.");

        ctx.nx = divisoes;
        ctx.ny = divisoes;
        ctx.dx = lx / ctx.nx;
        ctx.dy = ly / ctx.ny;

        // Unknowns are the interior nodes only. With divisoes = 24 there are 23·23 = 529
        // equations, and the matrix is dense, so memory and time grow steeply with the mesh.
        int nxi = ctx.nx - 1;
        ctx.nyInterno = ctx.ny - 1;
        int nm = nxi * ctx.nyInterno;

        // The extra column holds the right-hand side (the load), which Gauss reads as column nm.
        ctx.rigidez = new double[nm, nm + 1];
        double caux = 1.0 / System.Math.Pow(ctx.dx, 4);
        double caux1 = 1.0 / System.Math.Pow(ctx.dy, 4);
        double caux2 = 2.0 / (ctx.dx * ctx.dx * ctx.dy * ctx.dy);

        // Malha principal: operador biarmônico de 13 pontos em cada nó interno.
        for (int i = 1; i <= nxi; i++)
            for (int j = 1; j <= ctx.nyInterno; j++)
            {
                var t = new Linha();
                t.r = Indice(i, j, ref ctx);
                // Centre coefficient of the biharmonic operator. With dx = dy = h it is 20/h⁴ (6 +
                // 6 + 4·2).
                Acumular(i, j, 6 * caux + 6 * caux1 + 4 * caux2, ref ctx, ref t);
                Acumular(i - 1, j, -4 * caux - 2 * caux2, ref ctx, ref t);
                Acumular(i + 1, j, -4 * caux - 2 * caux2, ref ctx, ref t);
                Acumular(i, j - 1, -4 * caux1 - 2 * caux2, ref ctx, ref t);
                Acumular(i, j + 1, -4 * caux1 - 2 * caux2, ref ctx, ref t);
                Acumular(i - 2, j, caux, ref ctx, ref t);
                Acumular(i + 2, j, caux, ref ctx, ref t);
                Acumular(i, j - 2, caux1, ref ctx, ref t);
                Acumular(i, j + 2, caux1, ref ctx, ref t);
                Acumular(i - 1, j - 1, caux2, ref ctx, ref t);
                Acumular(i + 1, j - 1, caux2, ref ctx, ref t);
                Acumular(i - 1, j + 1, caux2, ref ctx, ref t);
                Acumular(i + 1, j + 1, caux2, ref ctx, ref t);
                // With unit q, every result is w·D / q. Deflections are solved for D = 1, so
                // DeflexaoCentralVezesD means w·D.
                ctx.rigidez[t.r, nm] = q;
            }

        ctx.w = Gauss(ctx.rigidez, nm);

        double mx = 0.0, my = 0.0, mxBorda = 0.0, myBorda = 0.0;
        // Moments are scanned over every node, edges included, so that the negative moments at
        // fixed edges are captured. Corners are skipped because both curvatures come from
        // reflections there.
        for (int i = 0; i <= ctx.nx; i++)
            for (int j = 0; j <= ctx.ny; j++)
            {
                if ((i == 0 || i == ctx.nx) && (j == 0 || j == ctx.ny)) continue;

                double momentoX = MomentoX(i, j, ref ctx);
                double momentoY = MomentoY(i, j, ref ctx);
                // The maxima start at zero, so a moment that is negative everywhere reports as 0
                // rather than a negative value.
                mx = System.Math.Max(mx, momentoX);
                my = System.Math.Max(my, momentoY);

                // Only fixed edges produce a hogging moment worth reporting; at a supported edge
                // the moment is zero.
                if ((i == 0 && ctx.bordaX0 == BordaDaPlaca.Engastada) || (i == ctx.nx && ctx.bordaXL == BordaDaPlaca.Engastada))
                    mxBorda = System.Math.Max(mxBorda, -momentoX);
                if ((j == 0 && ctx.bordaY0 == BordaDaPlaca.Engastada) || (j == ctx.ny && ctx.bordaYL == BordaDaPlaca.Engastada))
                    myBorda = System.Math.Max(myBorda, -momentoY);
            }

        // Integer division gives the centre node only for even divisoes. With an odd count the
        // node just before the centre is used.
        int nn = ctx.nx / 2;
        int mm = ctx.ny / 2;
        return new ResultadoDaPlaca(mx, my, mxBorda, myBorda, ctx.w[Indice(nn, mm, ref ctx)], MomentoX(nn, mm, ref ctx), MomentoY(nn, mm, ref ctx));
    }

    private struct Malha
    {
        public int nyInterno;
        public BordaDaPlaca bordaX0, bordaXL, bordaY0, bordaYL;
        public int nx, ny;
        public double[,] rigidez;
        public double[] w;
        public double dx, poisson, dy;
    }

    private struct Linha
    {
        public int r;
    }
}
