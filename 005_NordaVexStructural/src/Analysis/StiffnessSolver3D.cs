/*
 * Performs first-order and second-order static analysis of a 3D frame for load combinations, and
 * finds the elastic buckling factor and mode. Each call builds a new Contexto. It gathers each
 * bar's local stiffness, rotation, fixed-end loads and released degrees, orders the nodes to
 * narrow the matrix profile, and sums the combination's nodal loads. Its Resolver loop assembles,
 * numbers equations, factors a skyline LDLᵀ matrix and solves. It then updates axial forces and
 * switches tension-only bars on or off until the active set settles and, in second order, the
 * displacements converge. FatorCritico reuses the factored matrix and the axial forces for the
 * buckling eigenproblem.
 */
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Analysis;

/// <summary>
/// Rigidez direta (método dos deslocamentos) para um quadro espacial, com seis graus de
/// liberdade por nó.
///
/// A numeração dentro de uma barra é sempre a da <see cref="Barra3D"/>: 0–5 no nó inicial
/// (N, Vy, Vz, T, My, Mz) e 6–11 no final, na mesma ordem. Os graus marcados numa
/// <see cref="Liberacao"/> são condensados da matriz local da barra.
///
/// Comprimentos em metros, forças em kN, módulos em kN/m² e momentos em kN·m.
/// </summary>
public static class StiffnessSolver3D
{
  /// <summary>Estações de cada barra em que os esforços são tabelados, incluídas as duas
  /// extremidades.</summary>
  public const int EstacoesPorBarra = 21;

  /// <summary>
  /// Each combination gets its own independent analysis. Results keep the order of the input list,
  /// and an empty list gives an empty result.
  /// </summary>
  public static IReadOnlyList<ResultadoDaAnalise3D> ResolverTodas(
    Frame3D modelo, IReadOnlyList<Combinacao> combinacoes, OpcoesDaAnalise3D? opcoes = null)
    => combinacoes.Select(c => Resolver(modelo, c, opcoes)).ToList();

  public static ResultadoDaAnalise3D Resolver(
    Frame3D modelo, Combinacao combinacao, OpcoesDaAnalise3D? opcoes = null)
  {
    // With no options, the first-order preset is used.
    var o = opcoes ?? OpcoesDaAnalise3D.PrimeiraOrdem;
    // A new context per call keeps the tie-bar active flags and swap counters of one combination
    // from carrying over to another.
    var contexto = new Contexto(modelo, combinacao, o);
    return contexto.Resolver();
  }

  /// <summary>Fator crítico do carregamento da combinação.</summary>
  public static double FatorDeFlambagem(Frame3D modelo, Combinacao combinacao, OpcoesDaAnalise3D? opcoes = null)
    => ModoDeFlambagem(modelo, combinacao, opcoes).CargaCritica;

  /// <summary>Fator crítico do carregamento e a configuração de flambagem, com seis componentes
  /// por nó, normalizada para que o maior valor seja 1.</summary>
  public static (double CargaCritica, IReadOnlyDictionary<int, Deslocamento3D> Modo) ModoDeFlambagem(
    Frame3D modelo, Combinacao combinacao, OpcoesDaAnalise3D? opcoes = null)
  {
    // As normais vêm sempre de uma análise de primeira ordem.
    var basica = (opcoes ?? OpcoesDaAnalise3D.PrimeiraOrdem) with { SegundaOrdem = false };
    // Resolver runs here only for what it leaves behind: each bar's N and the factored stiffness
    // _k that FatorCritico reads. The two calls must stay in this order.
    var contexto = new Contexto(modelo, combinacao, basica);
    contexto.Resolver();
    var carga = contexto.FatorCritico(out var modoGlobal);
    var modoPorNo = new Dictionary<int, Deslocamento3D>();
    // FatorCritico already scales the mode to a largest value of 1, so this usually divides by 1.
    // An all-zero mode (no free equations) has maximum zero, and the 1e-300 guard then divides by
    // 1 instead of 0.
    double maximo = modoGlobal.Select(Math.Abs).DefaultIfEmpty(0.0).Max();
    if (maximo < 1e-300) maximo = 1.0;
    for (int i = 0; i < modelo.Nos.Count; i++)
    {
      // Six global components per node, in the order of Nos, the same numbering the context uses.
      int b = 6 * i;
      modoPorNo[modelo.Nos[i].Id] = new Deslocamento3D(
        modoGlobal[b] / maximo, modoGlobal[b + 1] / maximo, modoGlobal[b + 2] / maximo,
        modoGlobal[b + 3] / maximo, modoGlobal[b + 4] / maximo, modoGlobal[b + 5] / maximo);
    }
    return (carga, modoPorNo);
  }

  // ------------------------------------------------------------------
  // Matriz de rigidez da barra no sistema local: axial, torção e flexão nos dois planos.
  // A matriz sai cheia e simétrica; as liberações são aplicadas depois.
  // ------------------------------------------------------------------

  private static double[,] RigidezLocal(double L, double ea, double eiz, double eiy, double gj)
  {
    // Builds the Euler–Bernoulli beam matrix: EA/L on the axial pair 0/6, GJ/L on the torsion pair
    // 3/9, and bending in two planes, with no shear-deformation term.
    var k = new double[12, 12];
    // S adds to both symmetric positions at once, so each off-diagonal term is written only once.
    // Writing the same pair twice would double it.
    void S(int i, int j, double v) { k[i, j] += v; if (i != j) k[j, i] += v; }
    S(0, 0, ea / L); S(0, 6, -ea / L); S(6, 6, ea / L);
    S(3, 3, gj / L); S(3, 9, -gj / L); S(9, 9, gj / L);
    // Plane xy uses EIz on the lateral displacements 1/7 and the rotations about z 5/11. Example:
    // L = 2, EIz = 8 gives 12, 12, 16 and 8 for the four coefficients.
    double c = 12 * eiz / (L * L * L), c0 = 6 * eiz / (L * L), c1 = 4 * eiz / L, c2 = 2 * eiz / L;
    S(1, 1, c); S(1, 5, c0); S(1, 7, -c); S(1, 11, c0);
    S(5, 5, c1); S(5, 7, -c0); S(5, 11, c2);
    S(7, 7, c); S(7, 11, -c0);
    S(11, 11, c1);
    // Plane xz uses EIy on 2/8 and the rotations about y 4/10. The coupling terms flip sign
    // because a positive rotation about y turns the bar axis towards −z.
    c = 12 * eiy / (L * L * L); c0 = 6 * eiy / (L * L); c1 = 4 * eiy / L; c2 = 2 * eiy / L;
    S(2, 2, c); S(2, 4, -c0); S(2, 8, -c); S(2, 10, -c0);
    S(4, 4, c1); S(4, 8, c0); S(4, 10, c2);
    S(8, 8, c); S(8, 10, c0);
    S(10, 10, c1);
    return k;
  }

  /// <summary>Soma a matriz geométrica de uma barra com normal <paramref name="n"/> (positiva de
  /// tração). Consistente: a matriz cúbica de flexão nos dois planos; caso contrário, só o termo
  /// de corda n/L nas translações transversais.</summary>
  private static void SomarGeometrica(double[,] k, double L, double n, bool consistente)
  {
    void S(int i, int j, double v) { k[i, j] += v; if (i != j) k[j, i] += v; }
    // Non-consistent mode: only the string term n/L between the two ends in both transverse
    // directions; rotations get nothing.
    if (!consistente)
    {
      var c = n / L;
      S(1, 1, c); S(1, 7, -c); S(7, 7, c);
      S(2, 2, c); S(2, 8, -c); S(8, 8, c);
      return;
    }
    // Consistent coefficients from cubic shape functions. N is tension-positive, so compression
    // makes them negative and softens the matrix. Example: N = −100 kN and L = 5 m give m = −24, b
    // = −10, d ≈ −66.7 and e ≈ −16.7.
    double m = 6 * n / (5 * L), b = n / 10, d = 2 * n * L / 15, e = n * L / 30;
    S(1, 1, m); S(1, 5, b); S(1, 7, -m); S(1, 11, b);
    S(5, 5, d); S(5, 7, -b); S(5, 11, -e);
    S(7, 7, m); S(7, 11, -b);
    S(11, 11, d);
    // The xz plane repeats the pattern with the signs tied to rotations about y reversed, as in
    // RigidezLocal.
    S(2, 2, m); S(2, 4, -b); S(2, 8, -m); S(2, 10, -b);
    S(4, 4, d); S(4, 8, b); S(4, 10, -e);
    S(8, 8, m); S(8, 10, b);
    S(10, 10, d);
  }

  /// <summary>Leva a geométrica ao espaço dos graus não condensados: os graus liberados seguem os
  /// demais pela condensação estática de <paramref name="k"/>.</summary>
  private static double[,] ReduzirGeometrica(double[,] k, double[,] g, int[] condensados)
  {
    // Without releases, the geometric matrix is used as it stands.
    if (condensados.Length == 0) return g;
    int C = condensados.Length;
    var L = new double[12, 12];
    // L maps the free degrees onto all twelve: identity on the free ones. Columns of condensed
    // degrees stay zero.
    for (int i = 0; i < 12; i++) if (Array.IndexOf(condensados, i) < 0) L[i, i] = 1;
    var kCC = new double[C, C];
    // kCC is the stiffness among the condensed degrees. FatorCritico passes the elastic KLocal,
    // without geometric terms.
    for (int a = 0; a < C; a++) for (int b = 0; b < C; b++) kCC[a, b] = k[condensados[a], condensados[b]];
    for (int i = 0; i < 12; i++)
    {
      if (Array.IndexOf(condensados, i) >= 0) continue;
      var rhs = new double[C];
      // For each free degree i, solving kCC·x = −k[C,i] gives how the released degrees move, with
      // zero released end forces, when i moves by one. If kCC is singular, ResolverPequeno returns
      // zeros and the released degrees do not follow.
      for (int a = 0; a < C; a++) rhs[a] = -k[condensados[a], i];
      var x = ResolverPequeno(kCC, rhs);
      for (int a = 0; a < C; a++) L[condensados[a], i] = x[a];
    }
    // The congruence Lᵀ·g·L keeps the result symmetric. Rows and columns of condensed degrees come
    // out zero, matching the condensed elastic matrix.
    return Multiplicar(Transpor(L), Multiplicar(g, L));
  }

  /// <summary>Engastamento perfeito no sistema local para as cargas distribuídas lineares (axial,
  /// em y e em z) e as pontuais em x. Devolve o oposto das reações de engastamento, que é como a
  /// barra as soma a k·u.</summary>
  private static double[] Engastamento(
    double L,
    (double A, double B) wa, (double A, double B) wy, (double A, double B) wz,
    IReadOnlyList<(double X, double P, double Py, double Pz)> pontuais)
  {
    // Entries follow the local numbering of the class summary. Loads are first built with the sign
    // of the applied load and negated at the end.
    var fl = new double[12];
    // Axial: (2·wa + wb)·L/6 e (wa + 2·wb)·L/6.
    fl[0] = L * (2 * wa.A + wa.B) / 6; fl[6] = L * (wa.A + 2 * wa.B) / 6;
    // Flexão no plano xy, carga trapezoidal.
    fl[1] = L * (7 * wy.A + 3 * wy.B) / 20; fl[7] = L * (3 * wy.A + 7 * wy.B) / 20;
    // Trapezoid end moments. Example: a uniform 10 kN/m on L = 6 m gives end shears of 30 and 30
    // and moments of ±30, which is wL²/12.
    fl[5] = L * L * (3 * wy.A + 2 * wy.B) / 60; fl[11] = -L * L * (2 * wy.A + 3 * wy.B) / 60;
    // Flexão no plano xz, com os sinais das rotações em torno de y.
    fl[2] = L * (7 * wz.A + 3 * wz.B) / 20; fl[8] = L * (3 * wz.A + 7 * wz.B) / 20;
    // Same formulas with the moment signs swapped, because rotation about y runs opposite to the
    // xz bending direction.
    fl[4] = -L * L * (3 * wz.A + 2 * wz.B) / 60; fl[10] = L * L * (2 * wz.A + 3 * wz.B) / 60;
    // Pontuais em x = a, com b = L − a.
    foreach (var (x, p, py, pz) in pontuais)
    {
      // A position outside the bar is clamped to its ends. The axial part is split by the lever
      // rule: p·b/L to the start and p·a/L to the end.
      double a = Math.Clamp(x, 0, L), b = L - a;
      double l3 = L * L * L, l2 = L * L;
      fl[0] += p * b / L; fl[6] += p * a / L;
      // Cubic-beam end shears and moments for a point load. Example: L = 6, a = 2, b = 4, Py = 9
      // give shears 6.67 and 2.33 (summing to 9) and moments 8 and −4.
      fl[1] += py * b * b * (L + 2 * a) / l3;
      fl[7] += py * a * a * (L + 2 * b) / l3;
      fl[5] += py * a * b * b / l2;
      fl[11] += -py * a * a * b / l2;
      fl[2] += pz * b * b * (L + 2 * a) / l3;
      fl[8] += pz * a * a * (L + 2 * b) / l3;
      fl[4] += -pz * a * b * b / l2;
      fl[10] += pz * a * a * b / l2;
    }
    // The negation gives the vector that Montar subtracts from the nodal loads and that
    // ForcasLocais adds to k·u.
    for (int i = 0; i < 12; i++) fl[i] = -fl[i];
    return fl;
  }

  /// <summary>Condensa o grau <paramref name="c"/> de uma barra: elimina sua linha e coluna e
  /// leva sua parcela do vetor de forças aos demais graus.</summary>
  private static void Condensar(double[,] k, double[] f, int c)
  {
    // One Gaussian elimination step on pivot c, applied to the 12×12 matrix and its load vector
    // together so the two stay consistent.
    double div = k[c, c];
    // A practically zero pivot leaves k and f untouched, so that degree is simply not condensed.
    if (Math.Abs(div) < 1e-30) return;
    for (int i = 0; i < 12; i++)
    {
      if (i == c) continue;
      // a is read before row i changes, and the inner loop skips column c, so k[i,c] keeps its
      // value until it is cleared below.
      double a = k[i, c] / div;
      f[i] -= a * f[c];
      for (int j = 0; j < 12; j++)
        if (j != c) k[i, j] -= a * k[c, j];
    }
    // Clearing row, column and load of c leaves a zero diagonal there, so that degree adds no
    // stiffness to the global assembly.
    for (int i = 0; i < 12; i++) { k[i, c] = 0; k[c, i] = 0; }
    f[c] = 0;
  }

  /// <summary>Matriz de rotação bloco-diagonal (quatro blocos 3×3), tal que
  /// u_local = T · u_global.</summary>
  private static double[,] Transformacao(double[,] r)
  {
    // The same 3×3 rotation repeats for the translations and rotations of each end. The rows of r
    // are the local axes in global coordinates.
    var t = new double[12, 12];
    for (int b = 0; b < 4; b++)
      for (int i = 0; i < 3; i++)
        for (int j = 0; j < 3; j++)
          t[3 * b + i, 3 * b + j] = r[i, j];
    return t;
  }

  /// <summary>Eliminação de Gauss com pivotagem parcial para sistemas pequenos, sobre cópias;
  /// devolve zeros quando o sistema é singular.</summary>
  private static double[] ResolverPequeno(double[,] a, double[] b)
  {
    int n = b.Length;
    var m = (double[,])a.Clone();
    var x = (double[])b.Clone();
    for (int i = 0; i < n; i++)
    {
      int pivo = i;
      for (int s = i + 1; s < n; s++) if (Math.Abs(m[s, i]) > Math.Abs(m[pivo, i])) pivo = s;
      // Returns all zeros at the first pivot below 1e-30 instead of throwing. In both callers, a
      // singular block therefore leaves the condensed degrees with zero motion.
      if (Math.Abs(m[pivo, i]) < 1e-30) return new double[n];
      // Swaps whole rows of the copy and the right-hand side together, so the pivot is the largest
      // in its column.
      if (pivo != i) { for (int j = 0; j < n; j++) (m[i, j], m[pivo, j]) = (m[pivo, j], m[i, j]); (x[i], x[pivo]) = (x[pivo], x[i]); }
      for (int s = i + 1; s < n; s++)
      {
        double fator = m[s, i] / m[i, i];
        for (int j = i; j < n; j++) m[s, j] -= fator * m[i, j];
        x[s] -= fator * x[i];
      }
    }
    var sol = new double[n];
    // Back substitution on the upper-triangular system left by the elimination.
    for (int i = n - 1; i >= 0; i--)
    {
      double soma = x[i];
      for (int j = i + 1; j < n; j++) soma -= m[i, j] * sol[j];
      sol[i] = soma / m[i, i];
    }
    return sol;
  }

  private static double[,] Transpor(double[,] a)
  {
    int n = a.GetLength(0), m = a.GetLength(1);
    var t = new double[m, n];
    for (int i = 0; i < n; i++) for (int j = 0; j < m; j++) t[j, i] = a[i, j];
    return t;
  }

  private static double[,] Multiplicar(double[,] a, double[,] b)
  {
    int n = a.GetLength(0), k = a.GetLength(1), p = b.GetLength(1);
    var r = new double[n, p];
    for (int i = 0; i < n; i++)
      for (int t = 0; t < k; t++)
      {
        double ait = a[i, t];
        // Skipping zero factors pays off with the block-diagonal rotation matrices, which are
        // mostly zeros.
        if (ait == 0) continue;
        for (int j = 0; j < p; j++) r[i, j] += ait * b[t, j];
      }
    return r;
  }

  private static double[] MultiplicarVetor(double[,] a, double[] v)
  {
    int n = a.GetLength(0), m = a.GetLength(1);
    var r = new double[n];
    for (int i = 0; i < n; i++)
    {
      double s = 0;
      for (int j = 0; j < m; j++) s += a[i, j] * v[j];
      r[i] = s;
    }
    return r;
  }

  /// <summary>Estado de uma barra durante a análise: a montagem deixa a matriz no sistema
  /// global, e o solver escreve a força normal ao fim de cada iteração. <c>N</c> é a força
  /// normal (positiva de tração) e define, na segunda ordem, a matriz geométrica.</summary>
  sealed class DadosDaBarra
  {
    public required Barra3D Barra { get; init; }
    public required double L { get; init; }
    /// <summary>
    /// Rows are the local x, y and z axes expressed in global coordinates.
    /// </summary>
    public required double[,] R { get; init; }
    public required double[,] KLocal { get; init; }
    /// <summary>
    /// Fixed-end vector from Engastamento, before any condensation.
    /// </summary>
    public required double[] FfLocal { get; init; }
    /// <summary>
    /// Local degree indices 0–11 removed by the releases, start releases first.
    /// </summary>
    public required int[] Condensados { get; init; }
    public required (double A, double B) Wa { get; init; }
    public required (double A, double B) Wy { get; init; }
    public required (double A, double B) Wz { get; init; }
    public required IReadOnlyList<(double X, double P, double Py, double Pz)> Pontuais { get; init; }
    /// <summary>
    /// Condensed local matrix and loads from the last assembly.
    /// </summary>
    public double[,] KCond = new double[12, 12];
    public double[] FCond = new double[12];
    /// <summary>
    /// The condensed matrix rotated to global axes. Fatorar, GirosSemRigidez and FatorCritico all
    /// assemble from it.
    /// </summary>
    public double[,] KGlobal = new double[12, 12];
    public double[] FGlobal = new double[12];
    /// <summary>
    /// Full local matrix, with the geometric term when second order applies, saved before
    /// condensation so ForcasLocais can recover the released degrees.
    /// </summary>
    public double[,] KCheiaDaVolta = new double[12, 12];
    /// <summary>
    /// Set to zero while the bar is inactive.
    /// </summary>
    public double N;
    /// <summary>
    /// Global load shares sent to the end nodes' translations when the bar is switched off.
    /// </summary>
    public required Vetor3 LumpInicio { get; init; }
    public required Vetor3 LumpFim { get; init; }
  }

  /// <summary>Matriz simétrica guardada por colunas em perfil: a coluna j vai da linha
  /// <c>Primeira[j]</c> até a diagonal. A fatoração LDLᵀ é feita no lugar.</summary>
  sealed class Skyline
  {
    /// <summary>
    /// For column j, Primeira[j] ≤ j is the first stored row, so the column holds j − Primeira[j] +
    /// 1 values.
    /// </summary>
    public readonly int[] Primeira;
    readonly double[][] _col;
    double[]? _diagOriginal;

    public Skyline(int[] primeira)
    {
      Primeira = primeira;
      _col = new double[primeira.Length][];
      for (int j = 0; j < primeira.Length; j++) _col[j] = new double[j - primeira[j] + 1];
    }

    /// <summary>Soma na posição (<paramref name="i"/>, <paramref name="j"/>) com i ≤ j; a
    /// montagem só soma dentro do perfil.</summary>
    public void Somar(int i, int j, double v) => _col[j][i - Primeira[j]] += v;

    /// <summary>
    /// Raw access, valid only for Primeira[j] ≤ i ≤ j.
    /// </summary>
    double A(int i, int j) => _col[j][i - Primeira[j]];

    /// <summary>
    /// Returns −1 on success, otherwise the first equation whose pivot fails. The matrix is then
    /// left partly factored and is not used.
    /// </summary>
    public int Fatorar()
    {
      int n = Primeira.Length;
      _diagOriginal = new double[n];
      // The original diagonal is kept so each pivot is judged against its own scale.
      for (int j = 0; j < n; j++) _diagOriginal[j] = A(j, j);
      for (int j = 0; j < n; j++)
      {
        int p = Primeira[j];
        var colj = _col[j];
        // Active-column reduction: each entry above the diagonal loses the products with earlier
        // columns, over the rows both profiles share, starting at the later first row.
        for (int i = p; i < j; i++)
        {
          int começo = Math.Max(Primeira[i], p);
          double soma = colj[i - p];
          var coli = _col[i];
          int pi = Primeira[i];
          for (int k = começo; k < i; k++) soma -= coli[k - pi] * colj[k - p];
          colj[i - p] = soma;
        }
        double d = colj[j - p];
        // Turns the reduced entries u into factors l = u/d_i and subtracts l·u from the diagonal,
        // leaving d_j of LDLᵀ.
        for (int i = p; i < j; i++)
        {
          double u = colj[i - p];
          double l = u / _col[i][i - Primeira[i]];
          d -= l * u;
          colj[i - p] = l;
        }
        // A pivot must exceed 1e-9 times the original diagonal. Zero, negative, NaN and infinite
        // pivots all fail, which catches matrices that are not positive definite. Example: an
        // original diagonal of 1e6 rejects any pivot up to 1e-3.
        if (!(d > 1e-9 * Math.Abs(_diagOriginal[j])) || double.IsNaN(d) || double.IsInfinity(d)) return j;
        colj[j - p] = d;
      }
      return -1;
    }

    /// <summary>
    /// Solves in place with the factors: forward substitution with unit L, division by D, then back
    /// substitution with Lᵀ. It is meaningful only after a successful Fatorar.
    /// </summary>
    public void Resolver(double[] f)
    {
      int n = Primeira.Length;
      for (int j = 0; j < n; j++)
      {
        int p = Primeira[j];
        double soma = f[j];
        for (int i = p; i < j; i++) soma -= _col[j][i - p] * f[i];
        f[j] = soma;
      }
      for (int i = 0; i < n; i++) f[i] /= _col[i][i - Primeira[i]];
      for (int j = n - 1; j >= 0; j--)
      {
        int p = Primeira[j];
        double w = f[j];
        for (int i = p; i < j; i++) f[i] -= _col[j][i - p] * w;
      }
    }

    /// <summary>
    /// Reads the stored upper entries as a symmetric matrix, so it gives K·x only for a matrix that
    /// has not been factored. FatorCritico applies it to kg and km, which never are.
    /// </summary>
    public double[] Multiplicar(double[] x)
    {
      int n = Primeira.Length;
      var y = new double[n];
      for (int j = 0; j < n; j++)
      {
        int p = Primeira[j];
        var colj = _col[j];
        for (int i = p; i < j; i++)
        {
          y[i] += colj[i - p] * x[j];
          y[j] += colj[i - p] * x[i];
        }
        y[j] += colj[j - p] * x[j];
      }
      return y;
    }
  }

  /// <summary>
  /// Holds the analysis of one combination: node index, bar data, active flags of tension-only
  /// bars, and the factored stiffness that later calls reuse.
  /// </summary>
  sealed class Contexto
  {
    private readonly Frame3D _m;
    private readonly Combinacao _c;
    private readonly OpcoesDaAnalise3D _o;
    /// <summary>
    /// Maps a node Id to its position in Nos. Each global degree is 6·position + component.
    /// </summary>
    private readonly Dictionary<int, int> _indice = new();
    /// <summary>
    /// Each node's rank in reverse Cuthill–McKee order, used only to number the equations.
    /// </summary>
    private readonly int[] _posicao;
    private readonly DadosDaBarra[] _barras;
    private readonly bool[] _ativa;
    /// <summary>
    /// Counts how many times each bar was switched on or off. Reactivation stops once a bar reaches
    /// four.
    /// </summary>
    private readonly int[] _trocas;
    /// <summary>
    /// Index of the paired bar, or −1 when there is none or it is not among the model's bars.
    /// </summary>
    private readonly int[] _par;
    /// <summary>
    /// The combination's nodal loads, summed once. Each assembly starts from a copy.
    /// </summary>
    private readonly double[] _fNodal;
    private readonly int _n;
    /// <summary>
    /// Extra stiffness blocks indexed by equation numbers, rebuilt in every Fatorar.
    /// </summary>
    private List<(int[] Equacoes, double[,] K)> _molas = new();
    private Skyline? _k;
    private int[] _equacao = Array.Empty<int>();
    private double[] _u = Array.Empty<double>();
    /// <summary>
    /// Loads added outside _fNodal (lumped shares of inactive bars and notional forces), kept so
    /// Resultado can count them in the reactions.
    /// </summary>
    private double[] _extras = Array.Empty<double>();
    /// <summary>
    /// Becomes true after the first solve. Until then no axial forces exist, and Montar adds no
    /// geometric matrix.
    /// </summary>
    private bool _resolvido;

    public Contexto(Frame3D m, Combinacao c, OpcoesDaAnalise3D o)
    {
      // The model's own consistency check runs first; any problem it reports aborts before
      // assembly.
      if (m.Problema() is { } problema)
        throw new ModeloInstavelException(problema, null, null);
      _m = m; _c = c; _o = o;
      _n = m.Nos.Count;
      for (int i = 0; i < _n; i++) _indice[m.Nos[i].Id] = i;
      // The ordering reads _indice, so it must come after the loop above.
      _posicao = CuthillMcKeeReverso();
      // KLocal and FfLocal are built once here. Only the geometric term, the condensation and the
      // rotation are redone on each pass.
      _barras = m.Barras.Select(Montar).ToArray();
      _ativa = Enumerable.Repeat(true, _barras.Length).ToArray();
      _trocas = new int[_barras.Length];
      var indiceDaBarra = new Dictionary<Barra3D, int>();
      for (int i = 0; i < _barras.Length; i++) indiceDaBarra[_barras[i].Barra] = i;
      // A pair is kept only if the lookup finds it among the model's bars; otherwise the entry is
      // −1.
      _par = _barras.Select(d => d.Barra.Par is { } par && indiceDaBarra.TryGetValue(par, out var i) ? i : -1).ToArray();
      _fNodal = new double[6 * _n];
      foreach (var caso in m.Casos)
      {
        double fator = c.Fator(caso.Caso);
        // Cases whose factor is practically zero are skipped. Bar loads in Montar use the same
        // test.
        if (Math.Abs(fator) < 1e-12) continue;
        foreach (var nodal in caso.Nodais)
        {
          int b = 6 * _indice[nodal.No.Id];
          _fNodal[b + 0] += fator * nodal.Forca.X;
          _fNodal[b + 1] += fator * nodal.Forca.Y;
          _fNodal[b + 2] += fator * nodal.Forca.Z;
          _fNodal[b + 3] += fator * nodal.Momento.X;
          _fNodal[b + 4] += fator * nodal.Momento.Y;
          _fNodal[b + 5] += fator * nodal.Momento.Z;
        }
      }
    }

    // ------------------------------------------------------------------
    // Laço da análise: monta, fatora e resolve; depois atualiza as normais, desativa os
    // tirantes comprimidos e reativa os alongados, repetindo até que nada mude e, em segunda
    // ordem, até que os deslocamentos convirjam.
    // ------------------------------------------------------------------

    public ResultadoDaAnalise3D Resolver()
    {
      int iteracoes = 0;
      double[]? anterior = null;
      var passosSemTroca = 0;
      while (true)
      {
        iteracoes++;
        // Assembly uses N from the previous pass. In second order the first pass is therefore
        // linear, and each later pass updates the geometric matrix.
        Montar(out var fComNocional);
        // The flag only chooses the error. After a second-order pass without switching, a failed
        // factorization is reported as exceeding the critical load rather than as a mechanism.
        Fatorar(_o.SegundaOrdem && passosSemTroca > 0);
        _u = Resolver(fComNocional);
        _resolvido = true;
        bool mudou = false;
        for (int b = 0; b < _barras.Length; b++)
        {
          var d = _barras[b];
          // An inactive tension-only bar comes back when the solution stretches it by more than
          // 1e-9·L, while it has fewer than four switches. For L = 5 m the threshold is 5e-9 m.
          if (!_ativa[b])
          {
            var retomada = d.Barra.SoTracao && _trocas[b] < 4
              && Alongamento(d) > 1e-9 * d.L;
            if (retomada) { _ativa[b] = true; _trocas[b]++; mudou = true; }
            // An inactive bar carries no axial force, which also keeps it out of the geometric
            // matrix.
            d.N = 0;
            continue;
          }
          var fl = ForcasLocais(d);
          // Component 0 is the axial force at the start. Its opposite is the tension-positive N.
          d.N = -fl[0];
        }
        var nova = new List<int>();
        for (int b = 0; b < _barras.Length; b++)
        {
          var d = _barras[b];
          // Only active tension-only bars compressed beyond −1e-9 kN are candidates to switch off.
          if (!_ativa[b] || !d.Barra.SoTracao) continue;
          if (d.N >= -1e-9) continue;
          bool ganhar = false;
          var p = _par[b];
          // Of a compressed pair, only one leaves per pass. A bar is spared if its pair is off, or
          // if both are compressed and the pair is more compressed, or, on equal N, the pair has
          // the lower index. Example: pair at −8, this bar at −3 — this bar stays and the pair
          // goes.
          if (p >= 0 && (!_ativa[p] || _barras[p].N < -1e-9)
            && (!_ativa[p] || _barras[p].N < d.N || (_barras[p].N == d.N && p < b)))
            ganhar = true;
          if (!ganhar) nova.Add(b);
        }
        // Switches are applied after every bar is judged, so all decisions see the same solution.
        foreach (var b in nova) { _ativa[b] = false; _trocas[b]++; mudou = true; }
        // First order stops as soon as the active set holds.
        if (!mudou && !_o.SegundaOrdem) break;
        // Second order also needs the displacements of two consecutive passes without switching to
        // agree.
        if (!mudou && (anterior is not null && Convergiu(anterior, _u))) break;
        // Reaching the iteration cap throws instead of returning an unconverged result.
        if (iteracoes >= _o.MaximoDeIteracoes)
          throw new InstabilidadeException(
            "A análise não convergiu: os tirantes ficam entrando e saindo, ou a segunda ordem não estabiliza. Confira o contraventamento.");
        // A switch drops the convergence reference, so comparison restarts from the next pass
        // without switching.
        if (mudou)
          anterior = null;
        else { passosSemTroca++; anterior = (double[])_u.Clone(); }
      }
      return Resultado(iteracoes);
    }

    static bool Convergiu(double[] a, double[] b)
    {
      double diferenca = 0, escala = 0;
      for (int i = 0; i < a.Length; i++) { diferenca += (a[i] - b[i]) * (a[i] - b[i]); escala += b[i] * b[i]; }
      // Relative test on squared norms: it passes when ‖a − b‖ ≤ 1e-6·‖b‖. Example: ‖b‖ = 0.02 m
      // allows a change of up to 2e-8 m.
      return diferenca <= 1e-12 * Math.Max(escala, 1e-30);
    }

    /// <summary>Monta a matriz de cada barra no sistema global e o vetor de forças nodais;
    /// devolve o vetor sem o nocional e, em <paramref name="fComNocional"/>, com ele.</summary>
    private double[] Montar(out double[] fComNocional)
    {
      // Geometric terms need N from an already solved pass.
      bool segundaOrdem = _o.SegundaOrdem && _resolvido;
      var b = (double[])_fNodal.Clone();
      // Rebuilt on every call, so after the loop it reflects the last assembly only.
      _extras = new double[b.Length];
      for (int i = 0; i < _barras.Length; i++)
      {
        var d = _barras[i];
        int inicio = 6 * _indice[d.Barra.Inicio.Id];
        int fim = 6 * _indice[d.Barra.Fim.Id];
        // An inactive bar adds no stiffness. Its loads reach the nodes only through the lumped
        // shares, on translations.
        if (!_ativa[i])
        {
          b[inicio + 0] += d.LumpInicio.X; b[inicio + 1] += d.LumpInicio.Y; b[inicio + 2] += d.LumpInicio.Z;
          b[fim + 0] += d.LumpFim.X; b[fim + 1] += d.LumpFim.Y; b[fim + 2] += d.LumpFim.Z;
          _extras[inicio + 0] += d.LumpInicio.X; _extras[inicio + 1] += d.LumpInicio.Y; _extras[inicio + 2] += d.LumpInicio.Z;
          _extras[fim + 0] += d.LumpFim.X; _extras[fim + 1] += d.LumpFim.Y; _extras[fim + 2] += d.LumpFim.Z;
          continue;
        }
        var kl = (double[,])d.KLocal.Clone();
        if (segundaOrdem) SomarGeometrica(kl, d.L, d.N, _o.GeometricaConsistente);
        // Copy kept before condensation, because Condensar works on kl in place.
        d.KCheiaDaVolta = (double[,])kl.Clone();
        var fl = (double[])d.FfLocal.Clone();
        // Releases are condensed one by one in list order, each on the already reduced matrix.
        foreach (var grau in d.Condensados) Condensar(kl, fl, grau);
        d.KCond = kl;
        d.FCond = fl;
        var t = Transformacao(d.R);
        // Kg = Tᵀ·k·T and Fg = Tᵀ·f bring the condensed bar to global axes.
        d.KGlobal = Multiplicar(Transpor(t), Multiplicar(kl, t));
        d.FGlobal = MultiplicarVetor(Transpor(t), fl);
        for (int j = 0; j < 6; j++)
        {
          // Subtracting the fixed-end vector adds the bar's load shares to the node loads.
          b[inicio + j] -= d.FGlobal[j];
          b[fim + j] -= d.FGlobal[6 + j];
        }
      }
      fComNocional = b;
      // Notional loads: a node with a net downward load gets FracaoNocional times that load
      // horizontally, along the option's XY direction. Example: a Z load of −200 kN, fraction
      // 0.003 and direction (1, 0) give +0.6 kN in X.
      if (_o.FracaoNocional > 0)
      {
        fComNocional = (double[])b.Clone();
        var dir = new Vetor3(_o.DirecaoNocional.X, _o.DirecaoNocional.Y, 0).Normalizado();
        for (int i = 0; i < _n; i++)
        {
          // Reads b, so bar load shares and lumped loads count too. Nodes with a zero or upward
          // resultant get nothing.
          double reacao = -b[6 * i + 2];
          if (reacao <= 0) continue;
          fComNocional[6 * i + 0] += _o.FracaoNocional * reacao * dir.X;
          fComNocional[6 * i + 1] += _o.FracaoNocional * reacao * dir.Y;
          _extras[6 * i + 0] += _o.FracaoNocional * reacao * dir.X;
          _extras[6 * i + 1] += _o.FracaoNocional * reacao * dir.Y;
        }
      }
      return b;
    }

    /// <summary>Numera as equações, monta o perfil (primeira entrada por coluna), soma os termos
    /// de cada barra e das molas e fatora. Roda a cada iteração da análise.</summary>
    private void Fatorar(bool segundaOrdem)
    {
      // Equations are renumbered on every call because the set of active bars can change between
      // passes.
      int n = 6 * _n;
      var diagonal = new double[n];
      for (int i = 0; i < _barras.Length; i++)
      {
        if (!_ativa[i]) continue;
        var d = _barras[i];
        int inicio = 6 * _indice[d.Barra.Inicio.Id];
        int fim = 6 * _indice[d.Barra.Fim.Id];
        for (int j = 0; j < 6; j++) { diagonal[inicio + j] += d.KGlobal[j, j]; diagonal[fim + j] += d.KGlobal[6 + j, 6 + j]; }
      }
      for (int i = 0; i < _n; i++)
      {
        if (_m.Nos[i].Mola is not { } mola) continue;
        for (int j = 0; j < 6; j++)
          if (!_m.Nos[i].Apoio.Trava(j)) diagonal[6 * i + j] += mola.De(j);
      }
      // The largest diagonal entry; the near-zero tests below are relative to it.
      double escala = diagonal.Select(Math.Abs).DefaultIfEmpty(0.0).Max();
      if (escala < 1e-30) throw new ModeloInstavelException("A estrutura não tem rigidez nenhuma.", null, null);
      _equacao = new int[n];
      int equacoes = 0;
      // Nodes are taken in RCM rank order, six degrees each, and restrained degrees get −1.
      foreach (var i in Enumerable.Range(0, _n).OrderBy(i => _posicao[i]).ToArray())
      {
        var apoio = _m.Nos[i].Apoio;
        for (int j = 0; j < 6; j++)
        {
          int gdl = 6 * i + j;
          bool travado = apoio.Trava(j);
          // A free degree with almost no diagonal stiffness: a translation throws, naming the
          // node, while a rotation is held as if restrained, getting no equation and zero
          // displacement.
          if (!travado && Math.Abs(diagonal[gdl]) < 1e-9 * escala)
          {
            if (j < 3) throw new ModeloInstavelException(
              $"O nó {_m.Nos[i].Id} pode {Direcao(j)} sem que nada resista: nenhuma barra o segura nessa direção.",
              null, _m.Nos[i].Posicao);
            travado = true;
          }
          _equacao[gdl] = travado ? -1 : equacoes++;
        }
      }
      // Catches rotations that each have stiffness but together form a direction with none.
      _molas = GirosSemRigidez(escala);
      for (int i = 0; i < _n; i++)
      {
        if (_m.Nos[i].Mola is not { } mola) continue;
        for (int j = 0; j < 6; j++)
        {
          var apoio = _m.Nos[i].Apoio;
          double rigidez = apoio.Trava(j) ? 0 : mola.De(j);
          int eq = _equacao[6 * i + j];
          // Node springs act only on unrestrained degrees that kept an equation. Each becomes a
          // 1×1 block.
          if (rigidez > 0 && eq >= 0) _molas.Add((new[] { eq }, new[,] { { rigidez } }));
        }
      }
      // With every degree restrained there is nothing to factor, and Resolver returns zero
      // displacements.
      if (equacoes == 0) { _k = null; return; }
      // Each column starts at its own diagonal, then rises to the lowest equation of any active
      // bar touching it. Spring blocks join degrees of a node that an active bar already links, so
      // they stay inside this profile.
      var primeira = Enumerable.Range(0, equacoes).ToArray();
      for (int b = 0; b < _barras.Length; b++)
      {
        if (!_ativa[b]) continue;
        var equ = EquacoesDa(_barras[b]);
        // A bar with every degree restrained gives int.MaxValue and lowers nothing.
        int minima = Enumerable.Min(equ.Where(e => e >= 0).DefaultIfEmpty(int.MaxValue)!);
        foreach (var gdl in equ)
          if (gdl >= 0 && minima < primeira[gdl]) primeira[gdl] = minima;
      }
      var matriz = new Skyline(primeira);
      for (int b = 0; b < _barras.Length; b++)
      {
        if (!_ativa[b]) continue;
        var equ = EquacoesDa(_barras[b]);
        var k = _barras[b].KGlobal;
        for (int i = 0; i < 12; i++)
        {
          if (equ[i] < 0) continue;
          for (int j = 0; j < 12; j++)
            if (equ[j] >= 0 && equ[i] <= equ[j]) matriz.Somar(equ[i], equ[j], k[i, j]);
        }
      }
      SomarMolas(matriz);
      int falha = matriz.Fatorar();
      if (falha >= 0)
      {
        // The failed equation is traced back to its global degree and node so the message can name
        // them.
        int gdl = Array.IndexOf(_equacao, falha);
        var no = _m.Nos[gdl / 6];
        if (segundaOrdem)
          throw new InstabilidadeException(
            $"A estrutura perde a estabilidade em segunda ordem (no nó {no.Id}): a carga desta combinação "
            + "passa da crítica. Enrijeça o contraventamento ou os pilares.");
        throw new ModeloInstavelException(
          $"A estrutura é um mecanismo: o nó {no.Id} ({no.X:0.##}; {no.Y:0.##}; {no.Z:0.##}) pode {Direcao(gdl % 6)} "
          + "sem que nada resista. Confira se as barras se encontram no MESMO nó, se há "
          + "contraventamento nas duas direções e se não há rótulas demais no mesmo ponto.", null, no.Posicao);
      }
      _k = matriz;
    }

    /// <summary>
    /// Sums, per node, the 3×3 rotational blocks of every active bar in global axes (rows 3–5 at
    /// the start, 9–11 at the end), then returns stabilising spring blocks.
    /// </summary>
    private List<(int[] Equacoes, double[,] K)> GirosSemRigidez(double escala)
    {
      var molas = new List<(int[], double[,])>();
      var acumulada = new double[_n][,];
      for (int b = 0; b < _barras.Length; b++)
      {
        if (!_ativa[b]) continue;
        var d = _barras[b];
        foreach (var (no, comeco) in new[] { (_indice[d.Barra.Inicio.Id], 3), (_indice[d.Barra.Fim.Id], 9) })
        {
          acumulada[no] ??= new double[3, 3];
          for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
              acumulada[no][i, j] += d.KGlobal[comeco + i, comeco + j];
        }
      }
      for (int no = 0; no < _n; no++)
      {
        if (acumulada[no] is null) continue;
        var livres = Enumerable.Range(3, 3).Where(g => _equacao[6 * no + g] >= 0).ToArray();
        // With fewer than two free rotations, the diagonal test in Fatorar already covers the
        // node.
        if (livres.Length < 2) continue;
        var m = new double[livres.Length, livres.Length];
        for (int i = 0; i < livres.Length; i++)
          for (int j = 0; j < livres.Length; j++)
            m[i, j] = acumulada[no][livres[i] - 3, livres[j] - 3];
        // The eigenvectors of the free rotational block expose combined directions without
        // stiffness, even when every diagonal entry is nonzero.
        var (autoValores, autoVetores) = Jacobi(m);
        double maior = autoValores.Max(Math.Abs);
        for (int i = 0; i < livres.Length; i++)
        {
          // Only eigenvalues below 1e-9·escala get a spring.
          if (Math.Abs(autoValores[i]) > 1e-9 * escala) continue;
          // The spring acts only along that eigenvector, as amplitude·v·vᵀ, with amplitude equal
          // to the largest eigenvalue but at least 1e-6·escala. Example: largest eigenvalue 500
          // and escala 1e5 give amplitude 500.
          double amplitude = Math.Max(maior, 1e-6 * escala);
          var modo = new double[livres.Length, livres.Length];
          for (int a = 0; a < livres.Length; a++)
            for (int j = 0; j < livres.Length; j++)
              modo[a, j] = amplitude * autoVetores[a, i] * autoVetores[j, i];
          molas.Add((livres.Select(g => _equacao[6 * no + g]).ToArray(), modo));
        }
      }
      return molas;
    }

    private void SomarMolas(Skyline k)
    {
      foreach (var (equacoes, m) in _molas)
        for (int i = 0; i < equacoes.Length; i++)
          for (int j = 0; j < equacoes.Length; j++)
            if (equacoes[i] <= equacoes[j]) k.Somar(equacoes[i], equacoes[j], m[i, j]);
    }

    /// <summary>Decomposição espectral de uma matriz simétrica pequena por rotações de Jacobi.
    /// Devolve os autovalores e os autovetores (em colunas) na mesma ordem.</summary>
    private static (double[] Valores, double[,] Vetores) Jacobi(double[,] a0)
    {
      int n = a0.GetLength(0);
      var a = (double[,])a0.Clone();
      var v = new double[n, n];
      for (int i = 0; i < n; i++) v[i, i] = 1;
      // Cyclic Jacobi: up to 50 sweeps over all off-diagonal pairs, stopping when their squared
      // sum falls below an absolute 1e-30.
      for (int varrida = 0; varrida < 50; varrida++)
      {
        double fora = 0;
        for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++) fora += a[i, j] * a[i, j];
        if (fora < 1e-30) break;
        for (int p = 0; p < n; p++) for (int q = p + 1; q < n; q++)
        {
          if (Math.Abs(a[p, q]) < 1e-300) continue;
          double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
          // The smaller root of t² + 2θt − 1 = 0 keeps each rotation angle at or below 45°.
          double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
          double cos = 1 / Math.Sqrt(t * t + 1), sen = t * cos;
          for (int i = 0; i < n; i++)
          {
            double ap = a[i, p], aq = a[i, q];
            a[i, p] = cos * ap - sen * aq; a[i, q] = sen * ap + cos * aq;
          }
          // The rotation is applied to the columns and then the rows of a, and accumulated into
          // the columns of v.
          for (int i = 0; i < n; i++)
          {
            double ap = a[p, i], aq = a[q, i];
            a[p, i] = cos * ap - sen * aq; a[q, i] = sen * ap + cos * aq;
          }
          for (int i = 0; i < n; i++)
          {
            double vp = v[i, p], vq = v[i, q];
            v[i, p] = cos * vp - sen * vq; v[i, q] = sen * vp + cos * vq;
          }
        }
      }
      return (Enumerable.Range(0, n).Select(i => a[i, i]).ToArray(), v);
    }

    private static string Direcao(int grau) => grau switch
    {
      0 => "deslocar-se em X", 1 => "deslocar-se em Y", 2 => "deslocar-se em Z",
      3 => "girar em torno de X", 4 => "girar em torno de Y", _ => "girar em torno de Z"
    };

    /// <summary>Os 12 números de equação de uma barra: translações e rotações de cada
    /// extremidade, −1 nos graus travados.</summary>
    private int[] EquacoesDa(DadosDaBarra d)
    {
      int inicio = 6 * _indice[d.Barra.Inicio.Id];
      int fim = 6 * _indice[d.Barra.Fim.Id];
      var g = new int[12];
      for (int j = 0; j < 6; j++) { g[j] = _equacao[inicio + j]; g[6 + j] = _equacao[fim + j]; }
      return g;
    }

    /// <summary>Resolve K·u = f com a matriz fatorada; os graus travados ficam com deslocamento
    /// zero.</summary>
    private double[] Resolver(double[] f)
    {
      // Uses the current numbering. With no free equations, or no factored matrix, every
      // displacement is zero.
      int equacoes = _equacao.Count(e => e >= 0);
      if (equacoes == 0 || _k is null) return new double[f.Length];
      var R = new double[equacoes];
      // Gathers f into equation order, solves in place and scatters the result back; restrained
      // degrees stay at zero.
      for (int i = 0; i < f.Length; i++) if (_equacao[i] >= 0) R[_equacao[i]] = f[i];
      _k.Resolver(R);
      var u = new double[f.Length];
      for (int i = 0; i < f.Length; i++) if (_equacao[i] >= 0) u[i] = R[_equacao[i]];
      return u;
    }

    private double[] DeslocamentosGlobais(DadosDaBarra d)
    {
      int inicio = 6 * _indice[d.Barra.Inicio.Id];
      int fim = 6 * _indice[d.Barra.Fim.Id];
      var u = new double[12];
      for (int j = 0; j < 6; j++) { u[j] = _u[inicio + j]; u[6 + j] = _u[fim + j]; }
      return u;
    }

    /// <summary>Alongamento da barra ao longo do eixo — positivo tracionando, usado para retomar
    /// um tirante que tinha sido desativado por compressão.</summary>
    private double Alongamento(DadosDaBarra d)
    {
      var u = DeslocamentosGlobais(d);
      // Row 0 of R is the local x axis, so this projects the relative end displacement on the bar
      // axis.
      return d.R[0, 0] * (u[6] - u[0]) + d.R[0, 1] * (u[7] - u[1]) + d.R[0, 2] * (u[8] - u[2]);
    }

    /// <summary>
    /// Recomputes the end forces from the local displacements that ForcasLocais reconstructs, using
    /// the matrix of the last assembly.
    /// </summary>
    private double[] ForcasInternas(DadosDaBarra d)
    {
      var fl = new double[12];
      ForcasLocais(d, fl);
      var kl = d.KCheiaDaVolta;
      var f = new double[12];
      for (int i = 0; i < 12; i++)
      {
        double soma = d.FfLocal[i];
        for (int j = 0; j < 12; j++) soma += kl[i, j] * fl[j];
        f[i] = soma;
      }
      return f;
    }

    /// <summary>Leva os deslocamentos da barra ao sistema local, reconstitui os graus condensados
    /// pela matriz cheia da última montagem e devolve as forças de extremidade no local. Os
    /// deslocamentos locais podem ser copiados em <paramref name="ulSaida"/>.</summary>
    private double[] ForcasLocais(DadosDaBarra d, double[]? ulSaida = null)
    {
      // Uses the full matrix of the last assembly, geometric part included in second order, not
      // the condensed one.
      var ul = MultiplicarVetor(Transformacao(d.R), DeslocamentosGlobais(d));
      var kl = d.KCheiaDaVolta;
      // Released degrees have no place in the global solution. They are found from the rows of the
      // condensed degrees by making those end forces zero, given the other local displacements.
      if (d.Condensados.Length > 0)
      {
        int C = d.Condensados.Length;
        var A = new double[C, C];
        var rhs = new double[C];
        for (int p = 0; p < C; p++)
        {
          int ip = d.Condensados[p];
          double soma = d.FfLocal[ip];
          for (int j = 0; j < 12; j++) if (Array.IndexOf(d.Condensados, j) < 0) soma += kl[ip, j] * ul[j];
          rhs[p] = -soma;
          for (int q = 0; q < C; q++) A[p, q] = kl[ip, d.Condensados[q]];
        }
        var x = ResolverPequeno(A, rhs);
        // The recovered values replace the released entries of ul before the forces are computed.
        for (int p = 0; p < C; p++) ul[d.Condensados[p]] = x[p];
      }
      var f = new double[12];
      for (int i = 0; i < 12; i++)
      {
        double soma = d.FfLocal[i];
        for (int j = 0; j < 12; j++) soma += kl[i, j] * ul[j];
        f[i] = soma;
      }
      if (ulSaida is not null) Array.Copy(ul, ulSaida, 12);
      return f;
    }

    /// <summary>
    /// Builds the output from the last pass: node displacements, station forces and support
    /// reactions.
    /// </summary>
    private ResultadoDaAnalise3D Resultado(int iteracoes)
    {
      var deslocamentos = new Dictionary<int, Deslocamento3D>(_n);
      for (int i = 0; i < _n; i++)
      {
        int b = 6 * i;
        deslocamentos[_m.Nos[i].Id] = new Deslocamento3D(
          _u[b], _u[b + 1], _u[b + 2], _u[b + 3], _u[b + 4], _u[b + 5]);
      }
      var esforcos = new Dictionary<int, EsforcosDaBarra3D>(_barras.Length);
      var reacao = new double[6 * _n];
      for (int i = 0; i < _barras.Length; i++)
      {
        var d = _barras[i];
        // Inactive bars are reported with zeros at every station and Ativa set to false.
        if (!_ativa[i])
        { esforcos[d.Barra.Id] = new EsforcosDaBarra3D { Barra = d.Barra, Ativa = false,
            Secoes = Enumerable.Range(0, EstacoesPorBarra).Select(s => new SecaoDaBarra3D(d.L * s / (EstacoesPorBarra - 1), 0, 0, 0, 0, 0, 0)).ToList() }; continue; }
        var fl = ForcasLocais(d);
        esforcos[d.Barra.Id] = new EsforcosDaBarra3D { Barra = d.Barra, Secoes = Estacoes(d, ForcasInternas(d)) };
        // End forces back in global axes; summed per node, they are the loads the bars take from
        // each node.
        var g = MultiplicarVetor(Transpor(Transformacao(d.R)), fl);
        int inicio = 6 * _indice[d.Barra.Inicio.Id];
        int fim = 6 * _indice[d.Barra.Fim.Id];
        for (int j = 0; j < 6; j++)
        {
          reacao[inicio + j] += g[j];
          reacao[fim + j] += g[6 + j];
        }
      }
      var fComNocional = new double[_fNodal.Length];
      // Applied loads here include _extras (lumped shares and notional forces of the last
      // assembly) but not the fixed-end shares, which are already in the bar end forces.
      for (int i = 0; i < fComNocional.Length; i++) fComNocional[i] = _fNodal[i] + _extras[i];
      var reacoes = new List<Reacao3D>();
      for (int i = 0; i < _n; i++)
      {
        var no = _m.Nos[i];
        // Only nodes with a restraint or a spring get a reaction entry.
        if (!no.Apoio.AlgumTravado && !(no.Mola?.Alguma ?? false)) continue;
        var r = new double[6];
        for (int j = 0; j < 6; j++)
        {
          // At a restrained degree the reaction is the bars' end forces minus the applied nodal
          // load; at a spring degree it is −k·u. Example: a support with no applied load whose bar
          // end force is 50 kN in Z gets 50.
          if (no.Apoio.Trava(j)) r[j] = reacao[6 * i + j] - fComNocional[6 * i + j];
          else if (no.Mola is { } m && m.De(j) > 0) r[j] = -m.De(j) * _u[6 * i + j];
        }
        reacoes.Add(new Reacao3D(no, new Vetor3(r[0], r[1], r[2]), new Vetor3(r[3], r[4], r[5])));
      }
      return new ResultadoDaAnalise3D
      {
        Combinacao = _c, Deslocamentos = deslocamentos, Esforcos = esforcos, Reacoes = reacoes,
        Iteracoes = iteracoes,
        BarrasInativas = _barras.Where((d, i) => !_ativa[i]).Select(d => d.Barra).ToList(),
        SegundaOrdem = _o.SegundaOrdem
      };
    }

    /// <summary>Esforços nas <see cref="EstacoesPorBarra"/> estações da barra, a partir das
    /// forças da extremidade inicial somadas às cargas distribuídas e pontuais até cada
    /// estação.</summary>
    private static List<SecaoDaBarra3D> Estacoes(DadosDaBarra d, double[] fl)
    {
      double L = d.L;
      var lista = new List<SecaoDaBarra3D>(EstacoesPorBarra);
      for (int k = 0; k < EstacoesPorBarra; k++)
      {
        // 21 stations split the bar into 20 equal steps; for L = 6 m they are 0.3 m apart.
        double x = L * k / (EstacoesPorBarra - 1), e = x / L;
        double pY = 0, pZ1 = 0, pZ2 = 0, pM = 0, pMy = 0;
        foreach (var (a2, py, pz1, pz2) in d.Pontuais)
        {
          // A point load counts at stations at or beyond its position. The 1e-12 tolerance
          // includes a load that sits exactly on a station.
          if (a2 > x + 1e-12) continue;
          pY += py; pZ1 += pz1; pZ2 += pz2;
          pM += pz1 * (x - a2);
          pMy += pz2 * (x - a2);
        }
        // Adds the start end force, the integrated distributed load (Rampa) and the point loads up
        // to x. N is negated to stay tension-positive. Rampa example: wA = 2, wB = 4, L = 10, x =
        // 5 gives w(x) = 3 and 5·(2 + 3)/2 = 12.5.
        double n = -(fl[0] + Rampa(d.Wa, x, e) + pY);
        double vy = fl[1] + Rampa(d.Wy, x, e) + pZ1;
        double vz = fl[2] + Rampa(d.Wz, x, e) + pZ2;
        // Torsion is constant along the bar, since no distributed torque is applied.
        double t = -fl[3];
        // The xy moment combines the start moment, the start shear times x, and the moment of the
        // loads between 0 and x. The xz moment follows the rotation-about-y sign.
        double momentoPlanoXY = -fl[5] + fl[1] * x + Integral(d.Wy, x, e) + pM;
        double momentoPlanoXZ = -(fl[4] + fl[2] * x + Integral(d.Wz, x, e) + pMy);
        lista.Add(new SecaoDaBarra3D(x, n, vy, vz, t, momentoPlanoXZ, momentoPlanoXY));
      }
      return lista;
    }

    /// <summary>Carga distribuída linear entre wa e wb integrada de 0 até x (e = x/L).</summary>
    private static double Rampa((double A, double B) w, double x, double e)
        => x * (w.A + (w.A + (w.B - w.A) * e)) / 2;

    /// <summary>Momento, na seção x, da carga distribuída linear entre 0 e x (e = x/L).</summary>
    private static double Integral((double A, double B) w, double x, double e)
        => x * x * (2 * w.A + (w.A + (w.B - w.A) * e)) / 6;

    /// <summary>Monta a matriz de rigidez local, a rotação <c>R</c>, as cargas da combinação
    /// sobre a barra (distribuídas e pontuais), o engastamento perfeito e os graus condensados
    /// pelas liberações.</summary>
    private DadosDaBarra Montar(Barra3D barra)
    {
      double L = barra.Comprimento;
      var (ex, ey, ez) = barra.Eixos();
      // ParaLocal projects a global vector on the three local axes; ParaGlobal rebuilds it from
      // local components.
      var r = new double[,] { { ex.X, ex.Y, ex.Z }, { ey.X, ey.Y, ey.Z }, { ez.X, ez.Y, ez.Z } };
      Vetor3 ParaLocal(Vetor3 v) => new(ex.Ponto(v), ey.Ponto(v), ez.Ponto(v));
      // A custom stiffness is used as given; otherwise the profile properties times the steel
      // moduli and FatorDeRigidez. Torsion is floored at 1e-12 times the strong-axis value, so the
      // torsion pair never has zero stiffness.
      Vetor3 ParaGlobal(Vetor3 v) => v.X * ex + v.Y * ey + v.Z * ez;
      // Rigidez dada na barra ou, na falta dela, a do perfil com os módulos do aço.
      var kLocal = barra.Rigidez is { } custom
        ? RigidezLocal(L, custom.EA, custom.EIForte, custom.EIFraco, Math.Max(custom.GJ, 1e-12 * custom.EIForte))
        : RigidezLocal(L, Materials.SteelGrade.E * _o.FatorDeRigidez * barra.Perfil.P.A, Materials.SteelGrade.E * _o.FatorDeRigidez * barra.Perfil.P.Ix,
            Materials.SteelGrade.E * _o.FatorDeRigidez * barra.Perfil.P.Iy, Materials.SteelGrade.G * _o.FatorDeRigidez * Math.Max(barra.Perfil.P.J, 1e-12 * barra.Perfil.P.Ix));
      // Cargas no sistema local da barra e, para o caso de a barra ser desativada, as parcelas
      // que cabem a cada nó no sistema global.
      double wa = 0, wb = 0, wyInicio = 0, wyFim = 0, wzInicio = 0, wzFim = 0;
      var pontuais = new List<(double X, double P, double Py, double Pz)>();
      Vetor3 somaW = Vetor3.Zero, somaY = Vetor3.Zero;
      // The bar length projected on the XY plane, used to scale loads given per horizontal metre.
      double peso = Math.Sqrt(Math.Pow(barra.Fim.X - barra.Inicio.X, 2) + Math.Pow(barra.Fim.Y - barra.Inicio.Y, 2));
      foreach (var caso in _m.Casos)
      {
        double fator = _c.Fator(caso.Caso);
        if (Math.Abs(fator) < 1e-12) continue;
        foreach (var dist in caso.Distribuidas.Where(d => ReferenceEquals(d.Barra, barra)))
        {
          // Loads are brought to global axes first, summed into the lumped shares, and then
          // projected to local axes.
          var wi = fator * dist.WInicio;
          var wf = fator * dist.WFim;
          if (dist.Referencia == ReferenciaDaCarga3D.Local)
          {
            wi = ParaGlobal(wi);
            wf = ParaGlobal(wf);
          }
          else if (dist.Referencia == ReferenciaDaCarga3D.GlobalProjetada)
          {
            // Carga dada por metro de projeção horizontal: reduz-se pela razão entre o
            // comprimento projetado no plano XY e o comprimento da barra.
            double escala = peso / L;
            // Example: L = 10 m with an 8 m horizontal projection turns 5 kN/m into 4 kN/m.
            wi = escala * wi; wf = escala * wf;
          }
          // Trapezoid shares for a switched-off bar: L/6·(2wi + wf) to the start and L/6·(wi +
          // 2wf) to the end. For 10 kN/m over 6 m, each end gets 30 kN.
          somaW += L / 6 * (2 * wi + wf); somaY += L / 6 * (wi + 2 * wf);
          var li = ParaLocal(wi); var lf = ParaLocal(wf);
          wa += li.X; wb += lf.X;
          wyInicio += li.Y; wyFim += lf.Y;
          wzInicio += li.Z; wzFim += lf.Z;
        }
        foreach (var con in caso.Concentradas.Where(c => ReferenceEquals(c.Barra, barra)))
        {
          var pp = fator * con.P;
          if (con.Referencia == ReferenciaDaCarga3D.Local) pp = ParaGlobal(pp);
          // Point loads are clamped to the bar and shared by the lever rule. At d = 2 on L = 8, a
          // 40 kN load gives 30 kN to the start and 10 kN to the end.
          double d = Math.Clamp(con.Distancia, 0, L);
          somaW += (L - d) / L * pp; somaY += d / L * pp;
          var lp = ParaLocal(pp);
          pontuais.Add((d, lp.X, lp.Y, lp.Z));
        }
      }
      // Fixed-end forces are computed once, from the summed local loads of all cases.
      var fl = Engastamento(L, (wa, wb), (wyInicio, wyFim), (wzInicio, wzFim), pontuais);
      var condensados = new List<int>();
      // Each flag adds one local degree, the start block at 0 and the end block at 6, in the order
      // N, Vy, Vz, T, My, Mz.
      void Liberar(Liberacao lib, int base0)
      {
        if (lib.HasFlag(Liberacao.N)) condensados.Add(base0);
        if (lib.HasFlag(Liberacao.Vy)) condensados.Add(base0 + 1);
        if (lib.HasFlag(Liberacao.Vz)) condensados.Add(base0 + 2);
        if (lib.HasFlag(Liberacao.T)) condensados.Add(base0 + 3);
        if (lib.HasFlag(Liberacao.My)) condensados.Add(base0 + 4);
        if (lib.HasFlag(Liberacao.Mz)) condensados.Add(base0 + 5);
      }
      Liberar(barra.LiberacoesNoInicio, 0);
      Liberar(barra.LiberacoesNoFim, 6);
      return new DadosDaBarra
      {
        Barra = barra, L = L, R = r,
        KLocal = kLocal,
        FfLocal = fl,
        Condensados = condensados.ToArray(),
        Wa = (wa, wb), Wy = (wyInicio, wyFim), Wz = (wzInicio, wzFim), Pontuais = pontuais,
        LumpInicio = somaW, LumpFim = somaY
      };
    }

    /// <summary>Ordem dos nós por Cuthill–McKee reverso sobre a adjacência das barras, para
    /// estreitar o perfil da matriz de rigidez.</summary>
    private int[] CuthillMcKeeReverso()
    {
      // Adjacency uses every bar of the model, active or not, so the ordering is fixed for all
      // passes.
      var viz = Enumerable.Range(0, _n).Select(_ => new HashSet<int>()).ToArray();
      foreach (var b in _m.Barras)
      {
        int ini = _indice[b.Inicio.Id], fim = _indice[b.Fim.Id];
        viz[ini].Add(fim);
        viz[fim].Add(ini);
      }
      var ordem = new List<int>(_n);
      var visto = new bool[_n];
      // Each unvisited node of lowest degree starts a breadth-first search, so disconnected parts
      // are ordered too. Neighbours join the queue by ascending degree, then index.
      foreach (var comeco in Enumerable.Range(0, _n).OrderBy(i => viz[i].Count).ThenBy(i => i))
      {
        if (visto[comeco]) continue;
        var fila = new Queue<int>();
        fila.Enqueue(comeco);
        visto[comeco] = true;
        while (fila.Count > 0)
        {
          int i = fila.Dequeue();
          ordem.Add(i);
          foreach (int v in viz[i].Where(v => !visto[v]).OrderBy(v => viz[v].Count).ThenBy(v => v))
          {
            visto[v] = true;
            fila.Enqueue(v);
          }
        }
      }
      // Reversing the order and storing each node's rank gives the position used for numbering.
      ordem.Reverse();
      var posicao = new int[_n];
      for (int p = 0; p < ordem.Count; p++) posicao[ordem[p]] = p;
      return posicao;
    }

    // ------------------------------------------------------------------
    // Flambagem: [K + λ·KG]·φ = 0, com KG montada a partir das normais da análise. Procura-se
    // o maior μ de −K⁻¹·KG, e o fator crítico é 1/μ.
    // ------------------------------------------------------------------

    /// <summary>Fator crítico do carregamento e a configuração da flambagem
    /// (<paramref name="modoGlobal"/> com seis componentes por nó).</summary>
    public double FatorCritico(out double[] modoGlobal)
    {
      int total = 6 * _n;
      modoGlobal = new double[total];
      // With no free equations there is no buckling: the factor is infinite and the mode is zero.
      if (_k is null) return double.PositiveInfinity;
      var primeira = _k.Primeira;
      // kg and km share the profile of the factored K, because the active set and the numbering
      // are those of the last Fatorar.
      var kg = new Skyline(primeira);
      var km = new Skyline(primeira);
      for (int b = 0; b < _barras.Length; b++)
      {
        if (!_ativa[b]) continue;
        var d = _barras[b];
        var kgLocal = new double[12, 12];
        SomarGeometrica(kgLocal, d.L, d.N, _o.GeometricaConsistente);
        // The geometric matrix is reduced through the releases with the elastic local matrix, then
        // rotated like KGlobal.
        var kgReduzida = ReduzirGeometrica(d.KLocal, kgLocal, d.Condensados);
        var rT = Transformacao(d.R);
        var kgGlobal = Multiplicar(Transpor(rT), Multiplicar(kgReduzida, rT));
        var equacoes = EquacoesDa(d);
        for (int i = 0; i < 12; i++)
        {
          if (equacoes[i] < 0) continue;
          for (int j = 0; j < 12; j++)
            if (equacoes[j] >= 0 && equacoes[i] <= equacoes[j])
            {
              kg.Somar(equacoes[i], equacoes[j], kgGlobal[i, j]);
              // km repeats the elastic matrix in unfactored form, since _k keeps only its factors
              // and the eigen solvers need products K·x.
              km.Somar(equacoes[i], equacoes[j], d.KGlobal[i, j]);
            }
        }
      }
      // km gets the same extra springs as _k, so both describe the same K.
      SomarMolas(km);
      int m = primeira.Length;
      double autovalor;
      double[] local;
      // Subspace iteration first. If its projection fails, plain power iteration follows, shifted
      // when the first estimate is not positive.
      if (Subespaco(kg, km, m) is { } sub)
        (autovalor, local) = sub;
      else
      {
        (autovalor, local) = IteracaoInversa(0);
        // Adding 1.01·|μ| to every eigenvalue changes which one has the largest magnitude, so the
        // iteration can settle on a positive one.
        if (autovalor <= 0) (autovalor, local) = IteracaoInversa(Math.Abs(autovalor) * 1.01);
      }
      // λ = 1/μ. With μ = 0.25 the loads can grow four times before buckling. μ at or below 1e-12
      // means no buckling under this load and gives infinity.
      double fator = autovalor > 1e-12 ? 1 / autovalor : double.PositiveInfinity;
      // Normaliza para que o maior valor do modo seja 1.
      double maximo = local.Select(Math.Abs).DefaultIfEmpty(0.0).Max();
      // Scaled so its largest component is ±1, then placed on the free degrees; restrained degrees
      // stay zero.
      if (maximo > 0) for (int i = 0; i < m; i++) local[i] /= maximo;
      for (int gdl = 0; gdl < modoGlobal.Length; gdl++)
        if (_equacao[gdl] >= 0) modoGlobal[gdl] = local[_equacao[gdl]];
      return fator;

      // Iteração de potência sobre −K⁻¹·KG, com deslocamento s, a partir de um vetor
      // pseudoaleatório de semente fixa.
      (double Valor, double[] Modo) IteracaoInversa(double s)
      {
        var x = new double[m];
        // The fixed seed makes the start vector, and so the result, repeatable. Every component
        // lies between 1 and 2.
        var aleatorio = new Random(7);
        for (int p = 0; p < m; p++) x[p] = 1 + aleatorio.NextDouble();
        double valor = 0, anterior = double.NaN;
        for (int passo = 0; passo < 2000; passo++)
        {
          var y = kg.Multiplicar(x);
          for (int p = 0; p < m; p++) y[p] = -y[p];
          // Solving with the factored _k applies K⁻¹ without forming it.
          _k!.Resolver(y);
          for (int p = 0; p < m; p++) y[p] += s * x[p];
          // Normalizes in the K-norm √(yᵀKy), clamped at zero against rounding.
          double norma = Math.Sqrt(Math.Max(Produto(y, km.Multiplicar(y)), 0));
          if (norma < 1e-300) return (0, x);
          for (int p = 0; p < m; p++) y[p] /= norma;
          // With yᵀKy = 1 this is the Rayleigh quotient of the unshifted problem, so the shift
          // never enters the returned value.
          valor = -Produto(y, kg.Multiplicar(y));
          x = y;
          // Stops when the estimate changes by at most 1e-8 relative, or after 2000 steps.
          if (!double.IsNaN(anterior) && Math.Abs(valor - anterior) <= 1e-8 * Math.Max(Math.Abs(valor), 1e-300)) break;
          anterior = valor;
        }
        return (valor, x);
      }
    }

    /// <summary>Iteração por subespaço de até 12 vetores, com projeção de Rayleigh–Ritz por
    /// Cholesky e Jacobi. Devolve o maior autovalor positivo e seu modo; sem autovalor positivo,
    /// repete com deslocamento. <c>null</c> quando a projeção falha.</summary>
    private (double Valor, double[] Modo)? Subespaco(Skyline kg, Skyline kl, int m)
    {
      // Returns null when there is no factored K or no equation.
      if (_k is null || m == 0) return null;
      // At most 12 trial vectors, fewer for small systems.
      int q = Math.Min(12, m);
      var inicial = Iterar(0);
      if (inicial is not { } r) return null;
      // A positive largest value is the answer. Values that are non-negative but never above 1e-12
      // mean no buckling: 0 here, infinity in FatorCritico.
      if (r.Maior > 1e-12) return (r.Maior, r.Modo);
      if (r.Menor >= 0) return (0, r.Modo);
      // Otherwise the attempt is repeated with a shift of 0.6 times the most negative value's
      // magnitude; if that also fails, null is returned.
      var deslocado = Iterar(Math.Abs(r.Menor) * 0.6);
      if (deslocado is { } r2) return (r2.Maior, r2.Modo);
      return null;

      (double Maior, double[] Modo, double Menor)? Iterar(double s)
      {
        var aleatorio = new Random(7);
        var vetores = new double[q][];
        for (int a = 0; a < q; a++)
        {
          vetores[a] = new double[m];
          // Same seed as the power iteration. The first vector is all-positive and the others are
          // centred on zero, spreading the starting set.
          for (int i = 0; i < m; i++) vetores[a][i] = a == 0 ? 1 + aleatorio.NextDouble() : aleatorio.NextDouble() - 0.5;
        }
        double anterior = double.NaN, maior = 0, menor = 0;
        double[]? modo = null;
        for (int passo = 0; passo < 400; passo++)
        {
          var novos = new double[q][];
          for (int a = 0; a < q; a++)
          {
            // Each vector is mapped through −K⁻¹·KG, plus s times itself when shifted.
            var y = kg.Multiplicar(vetores[a]);
            for (int i = 0; i < m; i++) y[i] = -y[i];
            _k!.Resolver(y);
            if (s != 0) for (int i = 0; i < m; i++) y[i] += s * vetores[a][i];
            novos[a] = y;
          }
          var kNovos = new double[q][];
          var kgNovos = new double[q][];
          for (int a = 0; a < q; a++)
          {
            kNovos[a] = kl.Multiplicar(novos[a]);
            var g = kg.Multiplicar(novos[a]);
            for (int i = 0; i < m; i++) g[i] = -g[i];
            kgNovos[a] = g;
          }
          // Rayleigh–Ritz: q×q symmetric projections of K and −KG on the new vectors.
          var kProjetada = new double[q, q];
          var kgProjetada = new double[q, q];
          for (int a = 0; a < q; a++)
            for (int b = a; b < q; b++)
            {
              kProjetada[a, b] = kProjetada[b, a] = Produto(novos[a], kNovos[b]);
              kgProjetada[a, b] = kgProjetada[b, a] = Produto(novos[a], kgNovos[b]);
            }
          // Cholesky fails when the vectors have become nearly dependent, and the whole attempt
          // then returns null.
          var cholesky = CholeskyPequena(kProjetada);
          if (cholesky is null) return null;
          // L⁻¹·A·L⁻ᵀ turns the generalised projected problem into a standard symmetric one.
          // VoltarPorCholesky maps its eigenvectors back to coefficients of the current vectors.
          var (valores, vetoresProjetados) = Jacobi(SimetrizarPorCholesky(cholesky, kgProjetada));
          var coeficientes = VoltarPorCholesky(cholesky, vetoresProjetados);
          var combinados = new double[q][];
          for (int a = 0; a < q; a++)
          {
            var v = new double[m];
            for (int b = 0; b < q; b++)
            {
              double coef = coeficientes[b, a];
              if (coef == 0) continue;
              var nb = novos[b];
              for (int i = 0; i < m; i++) v[i] += coef * nb[i];
            }
            combinados[a] = v;
          }
          // The Ritz vectors become the trial set for the next step.
          vetores = combinados;
          int melhor = -1;
          maior = 0;
          menor = 0;
          for (int a = 0; a < q; a++)
          {
            // maior starts at 0, so only positive values are picked. If there is none, the first
            // Ritz vector is returned as the mode.
            if (valores[a] > maior) { maior = valores[a]; melhor = a; }
            menor = Math.Min(menor, valores[a]);
          }
          modo = melhor >= 0 ? vetores[melhor] : vetores[0];
          // Runs at least three steps, then stops when the largest value changes by at most 1e-6
          // relative, with 400 steps at most.
          if (passo >= 2 && !double.IsNaN(anterior) && Math.Abs(maior - anterior) <= 1e-6 * Math.Max(Math.Abs(maior), 1e-300)) break;
          anterior = maior;
        }
        return (maior, modo!, menor);
      }
    }

    /// <summary>Fator de Cholesky (triangular inferior) de uma matriz simétrica pequena;
    /// <c>null</c> quando ela não é positiva definida.</summary>
    private static double[,]? CholeskyPequena(double[,] a)
    {
      int n = a.GetLength(0);
      var l = new double[n, n];
      double maior = 0;
      for (int i = 0; i < n; i++) maior = Math.Max(maior, Math.Abs(a[i, i]));
      for (int j = 0; j < n; j++)
      {
        double d = a[j, j];
        for (int k = 0; k < j; k++) d -= l[j, k] * l[j, k];
        // A pivot at or below 1e-14 times the largest diagonal counts as not positive definite.
        if (d <= 1e-14 * Math.Max(maior, 1e-300)) return null;
        l[j, j] = Math.Sqrt(d);
        for (int i = j + 1; i < n; i++)
        {
          double soma = a[i, j];
          for (int k = 0; k < j; k++) soma -= l[i, k] * l[j, k];
          l[i, j] = soma / l[j, j];
        }
      }
      return l;
    }

    /// <summary>L⁻¹·B·L⁻ᵀ, simetrizada.</summary>
    private static double[,] SimetrizarPorCholesky(double[,] l, double[,] b)
    {
      int n = l.GetLength(0);
      var c = new double[n, n];
      // First C = L⁻¹·B by forward substitution down each column, then D = C·L⁻ᵀ by forward
      // substitution along each row.
      for (int j = 0; j < n; j++)
        for (int i = 0; i < n; i++)
        {
          double soma = b[i, j];
          for (int k = 0; k < i; k++) soma -= l[i, k] * c[k, j];
          c[i, j] = soma / l[i, i];
        }
      var d = new double[n, n];
      for (int i = 0; i < n; i++)
        for (int j = 0; j < n; j++)
        {
          double soma = c[i, j];
          for (int k = 0; k < j; k++) soma -= l[j, k] * d[i, k];
          d[i, j] = soma / l[j, j];
        }
      // Averaging the two triangles removes rounding asymmetry before Jacobi, whose rotations
      // assume a symmetric matrix.
      for (int i = 0; i < n; i++)
        for (int j = i + 1; j < n; j++)
          d[i, j] = d[j, i] = 0.5 * (d[i, j] + d[j, i]);
      return d;
    }

    /// <summary>Resolve Lᵀ·X = Z, coluna a coluna.</summary>
    private static double[,] VoltarPorCholesky(double[,] l, double[,] z)
    {
      int n = l.GetLength(0);
      var x = new double[n, n];
      // Back substitution with Lᵀ, reading its entries from L transposed.
      for (int j = 0; j < n; j++)
        for (int i = n - 1; i >= 0; i--)
        {
          double soma = z[i, j];
          for (int k = i + 1; k < n; k++) soma -= l[k, i] * x[k, j];
          x[i, j] = soma / l[i, i];
        }
      return x;
    }

    /// <summary>
    /// Loops over a's length, so b must be at least as long.
    /// </summary>
    private static double Produto(double[] a, double[] b)
    {
      double soma = 0;
      for (int i = 0; i < a.Length; i++) soma += a[i] * b[i];
      return soma;
    }
  }
}
