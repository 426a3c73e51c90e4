namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Pilar esbelto isolado (NBR 6118:2014): imperfeição geométrica, carga de Euler, excentricidade
/// de fluência, coeficiente de fluência pela tabela 8.2 e momento total de segunda ordem obtido
/// pela relação momento-curvatura da própria seção.
/// </summary>
public static class PilarEsbelto
{
    /// <summary>Coeficiente γf3 usado na análise não linear da seção.</summary>
    public const double GamaF3 = 1.1;

    /// <summary>Desaprumo θ1 usado na excentricidade de imperfeição.</summary>
    public const double Theta1EmBalanco = 0.005;

    /// <summary>Número de fatias de concreto na integração da resultante da seção.</summary>
    private const int Fatias = 40;

    /// <summary>Excentricidade de imperfeição: θ1·le/2.</summary>
    public static double ExcentricidadeAcidental(double comprimentoEfetivo) => Theta1EmBalanco * comprimentoEfetivo / 2;

    /// <summary>Carga de Euler usada no ELU simplificado: <c>N = 10 Eci·I/le²</c>.</summary>
    public static double CargaDeEuler(SecaoRetangular s, double comprimentoEfetivo) =>
        10 * s.Concreto.Eci * (s.B * s.H * s.H * s.H / 12) / (comprimentoEfetivo * comprimentoEfetivo);

    /// <summary>Excentricidade de fluência do esbelto isolado (NBR 6118:2014).</summary>
    public static double ExcentricidadeDeFluencia(SecaoRetangular s, double comprimentoEfetivo, DadosDeFluencia f)
    {
        double n = Math.Max(f.Nsg, 0);
        // Zero or tensile quasi-permanent normal and zero φ give no creep eccentricity; a negative
        // Nsg is clamped to 0 before this test.
        if (n < 1e-9 || f.Phi <= 0) return 0;
        double nEuler = CargaDeEuler(s, comprimentoEfetivo);
        // At or above the Euler load the exponent's denominator is zero or negative, so the
        // eccentricity is reported as unbounded instead of a finite value.
        if (n >= nEuler) return double.PositiveInfinity;
        double et = ExcentricidadeAcidental(comprimentoEfetivo);
        // With Phi = 2 and Nsg at a quarter of the Euler load the exponent is 2·1/3 ≈ 0.667, so
        // the bracket is multiplied by about 0.95.
        return (Math.Abs(f.Msg) / n + et) * (Math.Pow(2.718, f.Phi * n / (nEuler - n)) - 1);
    }

    /// <summary>Momento resistente da seção para a normal e a curvatura dadas (<c>null</c> se o equilíbrio exige deformações fora dos limites).</summary>
    public static double? Momento(SecaoRetangular s, double normal, double curvatura)
    {
        (double N, double ec2, double ecu) = s.Concreto.DiagramaParabolaRetangulo;
        double pico = GamaF3 * s.Concreto.Fcd;
        // The lower bracket starts at the -0.01 tension limit.
        double topoInf = -0.01, topoSup = ecu;
        double NormalEm(double e) => Resultante(s, e, curvatura, N, ec2, pico).n;
        // If even the largest top strain cannot reach the requested normal, the section cannot
        // carry it at this curvature.
        if (NormalEm(topoSup) < normal) return null;
        // At high curvature the bracket is widened so the bottom fibre, not the top, sits at the
        // tension limit.
        if (NormalEm(topoInf) > normal) topoInf = -0.01 - curvatura * s.H;
        // Fifty halvings shrink the strain bracket by about 2^-50, well below any meaningful
        // strain.
        for (int i = 0; i < 50; i++) { double meio = (topoInf + topoSup) / 2; if (NormalEm(meio) < normal) topoInf = meio; else topoSup = meio; }
        double topo = (topoInf + topoSup) / 2;
        double fundo = topo - curvatura * s.D;
        // The equilibrium strain is checked against ecu at the top and -0.01 at depth D; a
        // violation returns null rather than a moment past the limits.
        if (topo > ecu + 1e-9 || fundo < -0.01 - 1e-9) return null;
        return Resultante(s, topo, curvatura, N, ec2, pico).m;
    }

    /// <summary>
    /// Momento total de cálculo e curvatura de equilíbrio do pilar: procura a menor curvatura em que
    /// o momento resistente da seção alcança <c>M1d + Nd·le²/10·(1/r)</c>
    /// (<c>null</c> se a seção não equilibra a normal ou não alcança o momento).
    /// </summary>
    public static (double momentoTotal, double curvatura)? MomentoTotal(SecaoRetangular s, double nd, double m1d, double comprimentoEfetivo)
    {
        double fator = nd * comprimentoEfetivo * comprimentoEfetivo / 10;
        double Diferenca(double g)
        {
            // The normal is divided by γf3 and the moment multiplied back by it, so the section is
            // analysed at Nd/γf3 as the nonlinear method requires.
            double m = Momento(s, nd / GamaF3, g) is { } mm ? mm : double.NaN;
            return GamaF3 * m - (m1d + fator * g);
        }
        // The curvature scan stops where ecu at the top and -0.01 at depth D are reached together,
        // the largest curvature the strain limits allow.
        double gMax = (s.Concreto.DiagramaParabolaRetangulo.Item3 + 0.01) / s.D;
        double gA = 0;
        for (int i = 1; i <= 60; i++)
        {
            // Sixty coarse steps find the first sign change, which the bisection then refines; a
            // null section moment along the way ends the search with null.
            double gB = gMax * i / 60, m = Diferenca(gB);
            if (double.IsNaN(m)) return null;
            if (m >= 0)
            {
                double lo = gA, hi = gB;
                // A NaN midpoint is treated as not reached, so the bisection keeps hi on a
                // curvature where the section is known to resist.
                for (int j = 0; j < Fatias; j++) { double mid = (lo + hi) / 2, v = Diferenca(mid); if (!double.IsNaN(v) && v >= 0) hi = mid; else lo = mid; }
                // The returned moment is the required total at the bracket's upper end, not the
                // section's resisting moment.
                return (m1d + fator * hi, hi);
            }
            gA = gB;
        }
        return null;
    }

    /// <summary>
    /// Coeficiente de fluência pela tabela 8.2 da NBR 6118:2014, interpolado em umidade, espessura
    /// fictícia e idade de carregamento, com a descrição do cálculo.
    /// </summary>
    public static (double phi, string descricao) Coeficiente(NordaVex.Structural.Materials.ConcreteGrade concreto, double umidadePercentual, double espessuraFicticiaCm, double idadeDias)
    {
        // φ2c ratio from Annex A, used only to scale values below the 20 cm notional thickness.
        double Phi2c(double t) => (42 + t) / (20 + t);

        double[] umidades = { 40, 55, 75, 90 };
        double[] espessuras = { 20, 60 };
        double[] idades = { 5, 30, 60 };
        bool grupoI = Unidades.ParaMPa(concreto.Fck) <= 45.000000001;
        double[,,] tabela = grupoI
            ? new double[,,]
            {
                { { 4.6, 3.8 }, { 3.9, 3.3 }, { 2.8, 2.4 }, { 2.0, 1.9 } },
                { { 3.4, 3.0 }, { 2.9, 2.6 }, { 2.2, 2.0 }, { 1.6, 1.5 } },
                { { 2.9, 2.7 }, { 2.5, 2.3 }, { 1.9, 1.8 }, { 1.4, 1.4 } },
            }
            : new double[,,]
            {
                { { 2.7, 2.4 }, { 2.4, 2.1 }, { 1.9, 1.8 }, { 1.6, 1.5 } },
                { { 2.0, 1.8 }, { 1.7, 1.6 }, { 1.4, 1.3 }, { 1.1, 1.1 } },
                { { 1.7, 1.6 }, { 1.5, 1.4 }, { 1.2, 1.2 }, { 1.0, 1.0 } },
            };
        var foraDaTabela = new List<string>();

        (int indice, double fracao) Localizar(double[] eixo, double v, string nome)
        {
            // Values beyond an axis are clamped to its edge and the axis name is recorded for the
            // warning in the description.
            if (v < eixo[0] || v > eixo[eixo.Length - 1]) foraDaTabela.Add(nome);
            v = Math.Clamp(v, eixo[0], eixo[eixo.Length - 1]);
            for (int k = 0; k < eixo.Length - 1; k++)
                if (v <= eixo[k + 1] + 1e-12) return (k, (v - eixo[k]) / (eixo[k + 1] - eixo[k]));
            return (eixo.Length - 2, 1);
        }

        (int iu, double tu) = Localizar(umidades, umidadePercentual, "umidade");
        // Below 20 cm the table is read at 20 cm and corrected afterwards, so that thickness is
        // not reported as out of the table.
        bool abaixo = espessuraFicticiaCm < espessuras[0];
        (int ie, double te) = Localizar(espessuras, abaixo ? espessuras[0] : espessuraFicticiaCm, "espessura fictícia");
        (int ia, double ta) = Localizar(idades, idadeDias, "idade");

        double PorEspessura(int a, int u) => tabela[a, u, ie] + te * (tabela[a, u, ie + 1] - tabela[a, u, ie]);
        double PorUmidade(int a) => PorEspessura(a, iu) + tu * (PorEspessura(a, iu + 1) - PorEspessura(a, iu));

        double phi = PorUmidade(ia) + ta * (PorUmidade(ia + 1) - PorUmidade(ia));
        // Thickness is floored at 5 cm before the correction; e.g. 10 cm gives (52/30)/(62/40) ≈
        // 1.118.
        double correcao = abaixo ? Phi2c(Math.Max(espessuraFicticiaCm, 5)) / Phi2c(20) : 1;
        phi *= correcao;
        string descricao = $"tabela 8.2 ({(grupoI ? "C20 a C45" : "C50 a C90")}): UR {umidadePercentual:0}%, " +
                           $"2Ac/u = {espessuraFicticiaCm:0.#} cm, t₀ = {idadeDias:0} dias → φ = {phi:0.##}" +
                           (abaixo ? $" (abaixo de 20 cm: × φ2c(h)/φ2c(20) = {correcao:0.###}, Anexo A)" : "");
        if (foraDaTabela.Count > 0)
            descricao += " (" + string.Join(", ", foraDaTabela) + " fora da tabela: usado o valor da borda — confira pelo Anexo A)";
        return (phi, descricao);
    }

    /// <summary>
    /// Resultante da seção (normal e momento em relação ao meio da altura) para a deformação no topo
    /// e a curvatura dadas: concreto integrado em fatias pelo diagrama parábola-retângulo e camadas de armadura.
    /// </summary>
    private static (double n, double m) Resultante(SecaoRetangular s, double epsTopo, double curvatura,
        double N, double ec2, double pico)
    {
        double nc = 0, mc = 0;
        double fatia = s.H / Fatias;
        for (int i = 0; i < Fatias; i++)
        {
            double y = (i + 0.5) * fatia;
            double eps = epsTopo - curvatura * y;
            // Concrete in tension contributes nothing; only compressed slices enter the
            // integration.
            if (eps <= 0) continue;
            double sigma = eps < ec2 ? pico * (1 - Math.Pow(1 - eps / ec2, N)) : pico;
            double f = sigma * s.B * fatia;
            nc += f;
            mc += f * (s.H / 2 - y);
        }
        foreach (CamadaDeArmadura camada in s.Camadas)
        {
            double eps = epsTopo - curvatura * camada.Y;
            // Steel is elastic-perfectly-plastic with the modulus written in kN/m², the same sign
            // as its strain in tension and compression.
            double sigma = Math.Sign(eps) * Math.Min(Math.Abs(eps) * 2.1e8, s.Aco.Fyd);
            double nsi = camada.Area * sigma;
            nc += nsi;
            mc += nsi * (s.H / 2 - camada.Y);
        }
        return (nc, mc);
    }
}
