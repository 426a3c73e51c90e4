using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;
// NBR 6118:2014, 22.6 e 19.5.3 (rigidez, punção, cortante); CEB-70 (Bastos, 2023) (armadura); NBR 6122:2019 (solo).

/// <summary>Dimensionamento e verificação de sapata isolada rígida.</summary>
public static class SapataIsolada
{
    /// <summary>Peso próprio mínimo, como fração de N.</summary>
    public const double PesoProprioMinimo = 0.10;

    /// <summary>Lado mínimo da sapata, em m.</summary>
    public const double LadoMinimo = 0.60;

    /// <summary>As dimensões são arredondadas para múltiplos de 5 cm.</summary>
    public const double Passo = 0.05;

    /// <summary>Distância da armadura à face em contato com o solo.</summary>
    public const double Recobrimento = 0.05;

    /// <summary>
    /// Momentos e armaduras nas seções de referência do CEB-70 (0,15 da dimensão do pilar para dentro dele):
    /// As = M/(0,85·d·fyd).
    /// </summary>
    public static (double M1a, double M1b, double As1a, double As1b) ArmaduraCeb70(
        double a, double b, double ap, double bp, double d, double pd, RebarGrade aco)
    {
        // The overhangs cA and cB run from the column face to the edge. xA and xB reach 0.15 of
        // the column side past that face. For example, a = 2.00 and ap = 0.40 give cA = 0.80 and
        // xA = 0.86 m.
        var cA = (a - ap) / 2.0;
        var cB = (b - bp) / 2.0;
        var xA = cA + 0.15 * ap;
        var xB = cB + 0.15 * bp;
        // This is the cantilever moment of a uniform pressure pd over the length xA, across the
        // full width b.
        var m1a = pd * xA * xA * b / 2.0;
        var m1b = pd * xB * xB * a / 2.0;
        // o braço útil não passa de 1,5 vez o balanço
        var daA = Math.Min(d, 1.5 * Math.Max(cA, 1e-6));
        // The 1e-6 floor keeps the arm positive when the footing side equals the column side.
        var daB = Math.Min(d, 1.5 * Math.Max(cB, 1e-6));
        return (m1a, m1b, m1a / (0.85 * daA * aco.Fyd), m1b / (0.85 * daB * aco.Fyd));
    }

    /// <summary>τRd2 da NBR 6118:2014 — 27% de αv·fcd (αv = 1 − fck[MPa]/250).</summary>
    public static double TensaoResistenteDiagonal(ConcreteGrade c) =>
        0.27 * (1.0 - Unidades.ParaMPa(c.Fck) / 250.0) * c.Fcd;

    /// <summary>O menor lado que atende ao solo e ao tombamento, e a espessura e a armadura dele.</summary>
    public static (SapataDimensionada Dimensionada, ResultadoDaVerificacao Verificacao) Dimensionar(
        double ap, double bp, IReadOnlyList<CargaNaSapata> servico, IReadOnlyList<CargaNaSapata> ultimo,
        SoloDaSapata solo, ConcreteGrade concreto, RebarGrade aco,
        double alturaMinima = 0, double ladoMinimoA = 0, double ladoMinimoB = 0)
    {
        // The foundation depth is also the lever arm that turns the horizontal forces into base
        // moments.
        double h = solo.Profundidade;
        // O menor lado que atende ao solo e à estabilidade: cresce 2,5 cm de cada lado, até no máximo 6,00 m.
        var cLivre = Math.Max(0, (LadoMinimo - Math.Min(ap, bp)) / 2);
        double a = 0, b = 0;
        (double solo, double bal, double desl, double maxEcc) verS = default;
        bool atende = false;

        // Each pass adds 2.5 cm per side, so 5 cm per dimension. The loop ends at the first size
        // that passes, or at 6 m with atende left false.
        for (var l = cLivre; ; l += 0.025)
        {
            a = Math.Max(Math.Max(LadoMinimo, ap + 2 * l), ladoMinimoA);
            b = Math.Max(Math.Max(LadoMinimo, bp + 2 * l), ladoMinimoB);
            verS = Servico(a, b, servico, solo);
            if (verS.solo <= solo.TensaoAdmissivel + 1e-9 && verS.bal <= 1.0 + 1e-9 && verS.desl <= 1.0 + 1e-9) { atende = true; break; }
            if (Math.Max(a, b) >= 6.0 - 1e-9) { break; }
        }
        // Rounding to the 5 cm step happens only after the search. The service checks are not
        // rerun for the rounded size.
        a = Acima(a);
        b = Acima(b);

        // Sapata rígida (NBR 6118:2014, 22.6.1): h ≥ (A − ap)/3 e (B − bp)/3, no mínimo 25 cm.
        var ha = Acima(Math.Max(Math.Max((a - ap) / 3, (b - bp) / 3), Math.Max(alturaMinima, 0.25)));
        // The edge height never exceeds the full height ha.
        var ha2 = Math.Min(ha, Acima(Math.Max(ha / 3, 0.15))); // a altura na borda: h/3, no mínimo 15 cm
        var d = ha - Recobrimento;
        // armaduras pela maior pressão das combinações últimas
        double maiorNu = 0; double maiorN = 0;
        foreach (var s in ultimo)
        {
            // Uplift combinations are skipped here, which also keeps the division by N away from
            // zero or negative values.
            if (s.N <= 0) { continue; }
            var exA = (Math.Abs(s.My) + Math.Abs(s.Hx) * h) / s.N;
            var exB = (Math.Abs(s.Mx) + Math.Abs(s.Hy) * h) / s.N;
            // This is the linear (trapezoid) peak pressure. nuNoPilar spreads N over the reduced
            // area (a − 2e)(b − 2e), floored at 5% of the base so it stays finite. The larger of
            // the two is kept.
            var nu = s.N / (a * b) * (1 + 6 * exA / a + 6 * exB / b);
            var nuNoPilar = s.N / Math.Max((a - 2 * exA) * (b - 2 * exB), 0.05 * a * b);
            maiorNu = Math.Max(maiorNu, Math.Max(nu, nuNoPilar));
            maiorN = Math.Max(maiorN, s.N);
        }
        var arma = ArmaduraCeb70(a, b, ap, bp, d, maiorNu, aco);
        var m1a = arma.M1a; var m1b = arma.M1b; var as1a = arma.As1a; var as1b = arma.As1b;

        // A armadura menor nunca abaixo de 1/5 da maior.
        var maior = Math.Max(as1a, as1b);
        // For example, 10 and 1 cm² become 10 and 2 cm².
        as1a = Math.Max(as1a, maior / 5);
        as1b = Math.Max(as1b, maior / 5);
        var (barraA, nA, espA) = Barras(as1a, b);
        var (barraB, nB, espB) = Barras(as1b, a);

        // The concrete volume is a prism at edge height plus a frustum up to the column plus 5 cm,
        // using V = h/3·(A1 + A2 + √(A1·A2)).
        var baseBal = a * b * ha2 + (ha - ha2) / 3 * (a * b + (ap + 0.05) * (bp + 0.05) + Math.Sqrt(a * b * (ap + 0.05) * (bp + 0.05)));
        var comprimentoHorizontal = Math.Max(ha2 - 0.10, 0.10);
        // Each bar is the side less 10 cm of cover plus two hooks of ha2 − 0.10 m, with each hook
        // at least 0.10 m.
        var peso = nA * (a - 0.10 + 2 * comprimentoHorizontal) * barraA.MassaPorMetro + nB * (b - 0.10 + 2 * comprimentoHorizontal) * barraB.MassaPorMetro;
        var dim = new SapataDimensionada(a, b, ha, ha2, d, as1a, as1b, barraA, nA, espA, barraB, nB, espB, baseBal, peso);

        var v = new ResultadoDaVerificacao { Peca = $"Sapata {a * 100:0} × {b * 100:0} cm", Perfil = concreto.Nome };
        v.Acrescentar("Tensão no solo", "NBR 6122:2019 (tensão admissível)", verS.solo, solo.TensaoAdmissivel, "kN/m²", $"σmax da base rígida sobre o solo que não puxa (trapézio enquanto 6eA/A + 6eB/B ≤ 1; além disso, a área comprimida resolvida numa malha), a pior combinação de serviço; P = o maior entre {PesoProprioMinimo:P0} de N e o peso real (γ = {solo.PesoEspecificoMedio:0} kN/m³ × A·B × {h:0.##} m)");
        v.Acrescentar("Área comprimida ≥ 2/3 da base", "NBR 6122:2019", verS.bal, 1.0, "—", $"(2/3) ÷ (área comprimida / área da base), com o peso real; menor fração comprimida: {(verS.bal > 1e-9 ? (2.0 / 3) / verS.bal : 1.0):P0}; tombamento com coeficiente {verS.maxEcc:0.0}");
        v.Acrescentar("Deslizamento", "NBR 6122:2019", verS.desl, 1.0, "—", $"1,5·H ÷ ((N + P)·tg δ), tg δ = {solo.TangenteDoAtrito:0.00}");
        v.Acrescentar("Sapata rígida", "NBR 6118:2014, 22.6.1", Math.Max((a - ap) / 3, (b - bp) / 3), ha, "m", $"h ≥ (A − ap)/3 e (B − bp)/3; rígida, dispensa a punção e o cortante (22.6.2.2)");
        var perim = 2 * (ap + bp);
        // The largest N is taken over the column perimeter, regardless of which combination gave
        // the largest pressure.
        var tau = maiorN / (perim * d);
        var tauR = TensaoResistenteDiagonal(concreto);
        v.Acrescentar("Compressão diagonal junto ao pilar", "NBR 6118:2014, 19.5.3.1", tau, tauR, "kN/m²", $"τSd = FSd/(u0·d), u0 = 2·(ap + bp) = {perim * 100:0} cm, d = {d * 100:0} cm; τRd2 = 0,27·(1 − fck/250)·fcd");
        v.Acrescentar("Armadura ao longo de A", "CEB-70 (Bastos, 2023)", as1a, nA * barraA.Area, "m²", $"M1A = p·xA²·B/2 = {m1a:0.#} kN·m (p = {maiorNu:0} kN/m², xA = cA + 0,15·ap); As = M/(0,85·d·fyd)");
        v.Acrescentar("Armadura ao longo de B", "CEB-70 (Bastos, 2023)", as1b, nB * barraB.Area, "m²", $"M1B = p·xB²·A/2 = {m1b:0.#} kN·m; a menor nunca abaixo de 1/5 da maior");
        if (!atende) { v.Avisos.Add("Nem com 6 m de lado a sapata atende: a carga pede estacas, ou um solo melhor (confira a sondagem)."); }
        if (ultimo.Any(u => u.N <= 0)) { v.Avisos.Add("Há combinação última com arrancamento: o peso da sapata e do solo segura (conferido em serviço), mas a armadura de cima, para o solo sobre a sapata, não é dimensionada aqui."); }
        v.Avisos.Add("Barras de ponta a ponta com gancho; cobrimento de 4 cm e lastro de 5 cm de concreto magro. A armadura mínima de flexão da sapata não é aplicada além da regra de 1/5 — confira no projeto de fundações.");
        return (dim, v);
    }

    private static (double solo, double bal, double desl, double maxEcc) Servico(double a, double b, IReadOnlyList<CargaNaSapata> servico, SoloDaSapata solo)
    {
        var pesoT = solo.PesoEspecificoMedio * a * b * solo.Profundidade;
        double pMax = 0, maxBal = 0, maxDesl = 0;
        var maxEcc = double.PositiveInfinity;
        foreach (var c in servico)
        {
            // exA and exB hold moments (kN·m), not eccentricities. They are divided by the axial
            // load further down.
            var exA = Math.Abs(c.My) + Math.Abs(c.Hx) * solo.Profundidade;
            var exB = Math.Abs(c.Mx) + Math.Abs(c.Hy) * solo.Profundidade;
            // Soil pressure uses the larger of 10% of N and the real weight. The compressed-area
            // and sliding checks use only the real weight (basico).
            var nComPesoMinimo = c.N + Math.Max(PesoProprioMinimo * Math.Max(c.N, 0), pesoT);
            var basico = c.N + pesoT;
            if (nComPesoMinimo > 0) { pMax = Math.Max(pMax, PressaoNaBase(a, b, nComPesoMinimo, exA / nComPesoMinimo, exB / nComPesoMinimo).max); }
            var fracao = basico > 0 ? PressaoNaBase(a, b, basico, exA / basico, exB / basico).fracao : 0;
            // A ratio above 1 means less than 2/3 of the base is compressed. No compression at all
            // gives infinity.
            maxBal = Math.Max(maxBal, fracao <= 1e-9 ? double.PositiveInfinity : (2.0 / 3) / fracao);
            var h = Math.Sqrt(c.Hx * c.Hx + c.Hy * c.Hy);
            // A horizontal force with no net downward load cannot be resisted, so this gives
            // infinity. With no force at all it gives zero.
            maxDesl = Math.Max(maxDesl, basico <= 0 ? (h > 1e-9 ? double.PositiveInfinity : 0) : (1.5 * h) / (basico * solo.TangenteDoAtrito));
            // This is the resisting moment N·a/2 over the overturning moment. It is 99 when no
            // combination has a moment.
            if (exA > 1e-9) { maxEcc = Math.Min(maxEcc, basico * a / 2 / exA); }
            if (exB > 1e-9) { maxEcc = Math.Min(maxEcc, basico * b / 2 / exB); }
        }
        return (pMax, maxBal, maxDesl, double.IsInfinity(maxEcc) ? 99 : maxEcc);
    }

    /// <summary>
    /// A base rígida sobre o solo que não puxa (só compressão): trapézio enquanto a resultante fica no núcleo
    /// central, e depois disso a área comprimida resolvida numa malha.
    /// </summary>
    public static (double max, double fracao) PressaoNaBase(double a, double b, double n, double ea, double eb)
    {
        ea = Math.Abs(ea); eb = Math.Abs(eb);
        if (n <= 0) { return (0, 0); }
        // Inside the central kern the whole base is compressed, so the linear formula applies and
        // the fraction is 1.
        if (6 * ea / a + 6 * eb / b <= 1 + 1e-12) { return (n / (a * b) * (1 + 6 * ea / a + 6 * eb / b), 1); }
        // A resultant at or past an edge gives infinite pressure and no compressed area.
        if (ea >= a / 2 - 1e-9 || eb >= b / 2 - 1e-9) { return (double.PositiveInfinity, 0); }
        // excentricidade num só eixo: a área comprimida é um triângulo de pressões
        if (eb < 1e-12 || ea < 1e-12)
        {
            var (comp, larg) = eb < 1e-12 ? (a, b) : (b, a);
            var ext = eb < 1e-12 ? ea : eb;
            // In the triangular block of length 3(comp/2 − e), a = 2 m with e = 0.5 m gives 1.5 m.
            // That means a fraction of 0.75 and a peak of 2N/(b·1.5).
            var compDaRegiao = 3 * (comp / 2 - ext);
            return (2 * n / (larg * compDaRegiao), compDaRegiao / comp);
        }
        // excentricidade nos dois eixos: o plano de pressões é ajustado por Newton sobre uma malha de 60 × 60
        const int m = 60;
        var passo = a / m; var passoY = b / m; var h = passo * passoY;
        var x = new double[m]; var y = new double[m];
        for (var i = 0; i < m; i++) { x[i] = -a / 2 + (i + 0.5) * passo; y[i] = -b / 2 + (i + 0.5) * passoY; }
        var iB = b * a * a * a / 12; var iA = a * b * b * b / 12;
        // Newton starts from the linear plane.
        var c0 = n / (a * b); var cx = n * ea / iB; var cy = n * eb / iA;
        for (var it = 0; it < 200; it++)
        {
            // resíduos da força e dos momentos, e a derivada deles
            double f1 = -n, f2 = -n * ea, f3 = -n * eb;
            double s = 0, sx = 0, sy = 0, sxx = 0, sxy = 0, syy = 0;
            for (var i = 0; i < m; i++) for (var j = 0; j < m; j++)
                {
                    var xr = x[i]; var yr = y[j];
                    var sigma = c0 + cx * xr + cy * yr;
                    // Only compressed cells take part, which makes the system nonlinear.
                    if (sigma <= 0) { continue; }
                    f1 += sigma * h; f2 += sigma * xr * h; f3 += sigma * yr * h;
                    s += h; sx += xr * h; sy += yr * h; sxx += xr * xr * h; sxy += xr * yr * h; syy += yr * yr * h;
                }
            // The tolerances are relative to n, n·a and n·b, so they do not depend on the units.
            if (Math.Abs(f1) < 1e-9 * n && Math.Abs(f2) < 1e-9 * n * a && Math.Abs(f3) < 1e-9 * n * b) { break; }
            var det = s * (sxx * syy - sxy * sxy) - sx * (sx * syy - sxy * sy) + sy * (sx * sxy - sxx * sy);
            if (Math.Abs(det) < 1e-30) { break; }
            // Cramer's rule solves the 3×3 Jacobian system for the plane's corrections.
            var da = (-f1 * (sxx * syy - sxy * sxy) + f2 * (sx * syy - sxy * sy) - f3 * (sx * sxy - sxx * sy)) / det;
            var dbx = (s * (-f2 * syy + sxy * f3) - sx * (-f1 * syy + sy * f3) + sy * (-f1 * sxy + sy * f2)) / det;
            var dby = (s * (-sxx * f3 + f2 * sxy) - sx * (-sx * f3 + f1 * sxy) + sy * (-sx * f2 + f1 * sxx)) / det;
            c0 += da; cx += dbx; cy += dby;
        }
        var maxBruto = 0.0; var nComp = 0;
        for (var i = 0; i < m; i++) for (var j = 0; j < m; j++) { if (c0 + cx * x[i] + cy * y[j] > 0) { nComp++; } }
        // The peak of a plane over a rectangle is always at a corner.
        foreach (var xr in new[] { -a / 2, a / 2 }) foreach (var yr in new[] { -b / 2, b / 2 }) { maxBruto = Math.Max(maxBruto, c0 + cx * xr + cy * yr); }
        // The fraction is counted in cells, so its resolution is 1/3600.
        return (maxBruto, (double)nComp / (m * m));
    }

    /// <summary>A menor bitola comercial, a partir de 10 mm, com espaçamento entre 10 e 20 cm; senão, a maior delas.</summary>
    private static (RebarSize Barra, int N, double Espacamento) Barras(double area, double largura)
    {
        var disponivel = Math.Max(largura - 0.10, 0.10); // a largura descontados os cobrimentos
        foreach (var barraCom in RebarSize.Comerciais.Where(x => x.DiametroMm >= 10 - 1e-9))
        {
            var nFaltando = (int)Math.Ceiling(area / barraCom.Area - 1e-9);
            // Bars needed to keep spacing at or below 20 cm. For example, 1.90 m available gives
            // ⌈9.5⌉ + 1 = 11 bars at 0.19 m.
            var nApertando = (int)Math.Ceiling(disponivel / 0.20 - 1e-9) + 1;
            var n = Math.Max(Math.Max(nFaltando, nApertando), 2);
            var esp = disponivel / (n - 1);
            // If the area forces spacing under 10 cm, the next diameter is tried.
            if (esp >= 0.10 - 1e-9) { return (barraCom, n, esp); }
        }
        // With the largest bar, spacing is no longer held to 10 cm.
        var barra = RebarSize.Comerciais[RebarSize.Comerciais.Count - 1];
        var n2 = Math.Max((int)Math.Ceiling(area / barra.Area - 1e-9), 2);
        return (barra, n2, disponivel / (n2 - 1));
    }

    /// <summary>
    /// The 1e-9 keeps exact multiples from moving up a step. For example, 1.23 becomes 1.25 and
    /// 1.25 stays 1.25.
    /// </summary>
    private static double Acima(double v) => Math.Ceiling(v / Passo - 1e-9) * Passo;
}
