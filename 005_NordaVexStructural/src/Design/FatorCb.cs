namespace NordaVex.Structural.Design;

/// <summary>C<sub>b</sub> — o fator que corrige o momento crítico em FLT (flambagem lateral com torção):
/// vale 1 quando o momento é constante entre contenções laterais, e passa de 1 quando o momento varia
/// ao longo do trecho.</summary>
public static class FatorCb
{
    /// <summary>A fórmula da AISC para um diagrama descrito pelo módulo do momento máximo e pelos de
    /// três pontos internos igualmente espaçados, nos 1/4, 1/2 e 3/4 do trecho.</summary>
    public static double Formula(double mMax, double mA, double mB, double mC)
    {
        // The formula uses magnitudes only, so the sign convention of the diagram has no effect on
        // the result.
        mMax = Math.Abs(mMax);
        double denominador = 2.5 * mMax + 3 * Math.Abs(mA) + 4 * Math.Abs(mB) + 3 * Math.Abs(mC);
        // A null moment or a near-zero denominator returns 1, the constant-moment value, instead
        // of dividing by zero. Worked example: uniform M gives 12.5M/(12.5M) = 1, and a linear
        // diagram from 0 to M gives 12.5/(2.5+0.75+2+2.25) ≈ 1.67.
        if (mMax < 1e-12 || denominador < 1e-12) return 1.0;
        return 12.5 * mMax / denominador;
    }

    /// <summary>O C<sub>b</sub> de um diagrama trecho a trecho (pontos em ordem crescente de posição).
    /// Mmáx é o maior módulo da curva inteira; os módulos nos 1/4, 1/2 e 3/4 saem por interpolação
    /// linear entre os pontos.</summary>
    public static double DoDiagrama(IReadOnlyList<(double X, double M)> pontos)
    {
        // Fewer than two points, or a span of length zero, leaves no diagram to read, so the
        // result is 1.
        if (pontos.Count < 2) return 1.0;
        double x0 = pontos[0].X, comprimento = pontos[^1].X - x0;
        if (comprimento < 1e-9) return 1.0;
        double mMax = pontos.Max(p => Math.Abs(p.M));
        return Formula(mMax,
                       Em(pontos, x0 + 0.25 * comprimento),
                       Em(pontos, x0 + 0.5 * comprimento),
                       Em(pontos, x0 + 0.75 * comprimento));
    }

    /// <summary>O módulo do momento na posição pedida, interpolado entre os pontos vizinhos; onde dois
    /// trechos a cobrem, vale o maior.</summary>
    private static double Em(IReadOnlyList<(double X, double M)> pontos, double xAlvo)
    {
        double melhor = 0; bool achou = false;
        for (int i = 0; i + 1 < pontos.Count; i++)
        {
            var (xi, mi) = pontos[i]; var (xj, mj) = pontos[i + 1];
            // The 1e-12 tolerance lets a target sitting exactly on a node match both neighbouring
            // segments.
            if (xAlvo < xi - 1e-12 || xAlvo > xj + 1e-12) continue;
            double t = xj - xi > 1e-12 ? (xAlvo - xi) / (xj - xi) : 0;
            // Interpolation uses the signed values and takes the magnitude afterwards, so a sign
            // change between two points passes through zero. Clamping keeps the factor within the segment
            // when the tolerance lets xAlvo fall just outside it.
            double modulo = Math.Abs(mi + (mj - mi) * Math.Clamp(t, 0, 1));
            // Where a position falls on a jump between two segments at the same x, the larger
            // magnitude is kept.
            melhor = achou ? Math.Max(melhor, modulo) : modulo;
            achou = true;
        }
        return achou ? melhor : 0;
    }

    /// <summary>O C<sub>b</sub> de um trecho de flexão como a verificação o usa, guardado no resultado da
    /// análise. Sozinho é o diagrama da barra; um trecho feito de várias barras coloca os diagramas em
    /// sequência.</summary>
    public static double DoTrecho(Model.Barra barra, Analysis.ResultadoDaAnalise res)
    {
        var chave = barra.Id;
        // The cache is keyed by bar id alone, so each bar is worked out only once per analysis
        // result.
        return res.CacheDeCb.GetOrAdd(chave, _ => Calcular(barra, res));
    }

    private static double Calcular(Model.Barra barra, Analysis.ResultadoDaAnalise res)
    {
        if (barra.CbUnitario) return 1.0;
        var trecho = barra.TrechoDeFlt is { Count: > 1 } t ? t : (IReadOnlyList<Model.Barra>)new[] { barra };
        if (trecho.Count == 1)
        {
            if (!res.Esforcos.TryGetValue(barra.Id, out var esf))
                return 1.0;
            var diagrama = esf.Secoes.OrderBy(s => s.X).Select(s => (s.X, s.M)).ToList();

            double comprimento = barra.Comprimento;
            double lb = barra.Lb;
            // An unbraced length longer than the bar cannot be judged from this bar's diagram
            // alone, so the result is 1.
            if (lb > comprimento + 1e-6) return 1.0;
            if (lb >= comprimento - 1e-6) return DoDiagrama(diagrama);

            // Mais de um comprimento destravado cabe no mesmo tramo: cada um tem o seu próprio diagrama,
            // e vale o menor fator.
            double pior = double.PositiveInfinity;
            // Each unbraced stretch of length lb is resampled at 21 evenly spaced points. A last
            // stretch shorter than lb ends at the bar's end, and the smallest factor found is
            // kept.
            for (double a = 0; a < comprimento - 1e-6; a += lb)
            {
                double b = Math.Min(comprimento, a + lb);
                var parcela = new List<(double X, double M)>();
                for (int k = 0; k <= 20; k++)
                {
                    double x = a + (b - a) * k / 20.0;
                    parcela.Add((x, Em(diagrama, x)));
                }
                pior = Math.Min(pior, DoDiagrama(parcela));
            }
            return double.IsFinite(pior) ? pior : 1.0;
        }

        // Várias barras seguidas: os diagramas vão em sequência, cada barra orientada pelo nó que
        // compartilha com a anterior; barras que não se encontram ficam com fator 1.
        var diag = new List<(double X, double M)>();
        double x0 = 0;
        Model.No? fim = null;
        for (int i = 0; i < trecho.Count; i++)
        {
            var b = trecho[i];
            if (!res.Esforcos.TryGetValue(b.Id, out var er)) return 1.0;
            bool nasceNoInicio;
            if (i == 0)
            {
                var segundo = trecho[1];
                // The first bar is oriented by whichever of its nodes touches the second bar; if
                // its end node is not shared, its start node is used.
                var compartilhado = ReferenceEquals(b.Fim, segundo.Inicio) || ReferenceEquals(b.Fim, segundo.Fim) ? b.Fim : b.Inicio;
                nasceNoInicio = ReferenceEquals(compartilhado, b.Fim);
            }
            else
            {
                // If a bar does not share a node with the previous one, the chain is broken and
                // the factor falls back to 1.
                if (!ReferenceEquals(fim, b.Inicio) && !ReferenceEquals(fim, b.Fim)) return 1.0;
                nasceNoInicio = ReferenceEquals(b.Inicio, fim);
            }
            var comprimento = b.Comprimento;
            foreach (var s in er.Secoes)
                diag.Add((x0 + (nasceNoInicio ? s.X : comprimento - s.X), s.M));
            fim = nasceNoInicio ? b.Fim : b.Inicio;
            x0 += comprimento;
        }
        // The sections within a bar may be in any order, so the joined diagram is sorted before
        // interpolation.
        diag.Sort((a, b) => a.X.CompareTo(b.X));
        return DoDiagrama(diag);
    }
}
