namespace NordaVex.Core.Geometry;

/// <summary>
/// Tesselador de spline NURBS 2D.
///
/// Avalia a curva pelas funções base de Cox–De Boor nas formas racional (com pesos) e não racional.
/// O número de segmentos é proporcional ao número de pontos de controle menos o grau, então uma
/// spline com muitos pontos de controle gera mais vértices.
/// </summary>
public static class NurbsCurve
{
    /// <summary>
    /// Gera os vértices que representam a curva. Sempre tesseladas: uma spline no plano é um
    /// caminho, não um arco com centro e raio, então o visor, o DXF e o SVG precisam dos pontos.
    /// </summary>
    /// <param name="pesos">Nulo ou vazio: curva não racional. Quando há pesos, devem ter um para cada ponto de controle.</param>
    /// <param name="fechada">Repete o primeiro vértice no fim, fechando a curva.</param>
    /// <param name="porSegmento">Vértices por unidade de parâmetro com curvatura — controla a suavidade.</param>
    public static List<Point2> Tesselar(
        IReadOnlyList<Point2> controle,
        int grau,
        IReadOnlyList<double> nos,
        IReadOnlyList<double>? pesos = null,
        bool fechada = false,
        int porSegmento = 16)
    {
        var pontos = new List<Point2>();
        if (controle.Count == 0) return pontos;
        if (controle.Count == 1) { pontos.Add(controle[0]); return pontos; }

        // Degree is clamped to 1..n-1 because the knot count n + p + 1 and the basis need at least
        // p+1 control points.
        var p = Math.Clamp(grau, 1, controle.Count - 1);
        var nosUsados = NosValidos(nos, controle.Count, p) ?? NosUniformes(controle.Count, p);

        var t0 = nosUsados[p];
        // The valid domain is [u[p], u[n]]; outside it the basis functions do not sum to 1.
        var t1 = nosUsados[controle.Count];
        if (t1 - t0 < 1e-12)
        {
            // Parâmetros inválidos: nada a tesselar legivelmente, devolve os pontos de controle.
            foreach (var c in controle) pontos.Add(c);
            return pontos;
        }

        // Mais pontos de controle = mais curvatura a capturar. Limitado para uma curva exótica
        // não virar milhões de vértices.
        var segmentos = Math.Clamp(Math.Max(controle.Count - p, 1) * porSegmento, 16, 600);

        for (int i = 0; i <= segmentos; i++)
        {
            var t = t0 + (t1 - t0) * i / segmentos;

            // Evita o extremo exato do parâmetro, onde as funções base de grau zero (intervalo
            // semiaberto) se anulam.
            if (i == segmentos) t = Math.BitDecrement(t1);

            pontos.Add(Avaliar(controle, pesos, p, nosUsados, t));
        }

        // Closing happens only if the ends differ by more than 1e-9, so an already closed spline
        // gets no duplicate.
        if (fechada && pontos.Count > 1 && pontos[0].DistanceTo(pontos[^1]) > 1e-9)
            pontos.Add(pontos[0]);

        return pontos;
    }

    private static Point2 Avaliar(IReadOnlyList<Point2> controle, IReadOnlyList<double>? pesos,
                                  int grau, double[] u, double t)
    {
        double x = 0, y = 0, denom = 0;
        for (int i = 0; i < controle.Count; i++)
        {
            var b = BaseB(i, grau, t, u);
            // Zero basis functions are skipped, so only about p+1 control points contribute at
            // each t.
            if (b <= 0) continue;

            // Missing or non-positive weights count as 1, so a short weight list degrades to a
            // non-rational curve.
            var peso = pesos is not null && i < pesos.Count && pesos[i] > 0 ? pesos[i] : 1.0;
            var w = b * peso;
            x += controle[i].X * w;
            y += controle[i].Y * w;
            denom += w;
        }

        // If no basis function is active (t outside the knot domain), the first control point is
        // returned.
        return denom > 1e-12 ? new Point2(x / denom, y / denom) : controle[0];
    }

    /// <summary>Função base B-spline (recursão de Cox–De Boor).</summary>
    private static double BaseB(int i, int grau, double t, double[] u)
    {
        // Half-open interval: at t equal to the last knot every degree-0 basis function is 0,
        // which is why Tesselar nudges t.
        if (grau == 0)
            return t >= u[i] && t < u[i + 1] ? 1 : 0;

        double esquerda = 0;
        var den1 = u[i + grau] - u[i];
        // Repeated knots give 0/0 terms; these are taken as 0, as the Cox–De Boor convention
        // requires.
        if (den1 > 1e-12)
            esquerda = (t - u[i]) / den1 * BaseB(i, grau - 1, t, u);

        double direita = 0;
        var den2 = u[i + grau + 1] - u[i + 1];
        if (den2 > 1e-12)
            direita = (u[i + grau + 1] - t) / den2 * BaseB(i + 1, grau - 1, t, u);

        return esquerda + direita;
    }

    /// <summary>Valida o vetor de nós; devolve null quando não bate com a regra pontos + grau + 1.</summary>
    private static double[]? NosValidos(IReadOnlyList<double> nos, int pontos, int grau)
    {
        var esperado = pontos + grau + 1;
        if (nos.Count != esperado) return null;

        // Knots must be non-decreasing, with 1e-9 tolerance for rounding in files.
        for (int i = 1; i < nos.Count; i++)
            if (nos[i] < nos[i - 1] - 1e-9) return null;

        return nos.ToArray();
    }

    /// <summary>Nós uniformes com extremos repetidos — usados quando a spline não traz nós válidos.</summary>
    private static double[] NosUniformes(int pontos, int grau)
    {
        var n = pontos + grau + 1;
        var u = new double[n];
        var internos = pontos - grau - 1;

        for (int i = 0; i < n; i++)
        {
            // Clamped vector: p+1 zeros and p+1 ones, so the curve starts and ends on the end
            // control points. Example with 4 points, degree 2: 0,0,0,0.5,1,1,1.
            if (i <= grau) u[i] = 0;
            else if (i >= pontos) u[i] = 1;
            else u[i] = (double)(i - grau) / (internos + 1);
        }
        return u;
    }
}
