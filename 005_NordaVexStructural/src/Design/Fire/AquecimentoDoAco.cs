using System;

namespace NordaVex.Structural.Design.Fire;

/// <summary>Aquecimento do aço em incêndio — NBR 14323:2013, Anexo B (método simplificado).</summary>
public static class AquecimentoDoAco
{
    /// <summary>Massa do aço, kg/m³.</summary>
    public const double MassaDoAco = 7850;

    /// <summary>
    /// Temperatura dos gases do incêndio-padrão, θg = 20 + 345·log10(8t + 1), em °C (NBR 14323, eq. B.2).
    /// </summary>
    public static double Gases(double minutos) => 20 + 345 * Math.Log10(8 * minutos + 1);

    /// <summary>Calor específico do aço, ca (NBR 14323, eq. B.3); em J/(kg·K).</summary>
    public static double CalorEspecifico(double t)
    {
        // Below 600 °C the cubic in θ applies; at 20 °C it gives about 440 J/(kg·K).
        if (t < 600) return 425 + 0.773 * t - 0.00169 * t * t + 2.22e-6 * t * t * t;
        // Between 600 and 735 °C the denominator 738 − θ stays positive and shrinks, so ca peaks
        // sharply just below 735 °C.
        if (t < 735) return 666 + 13002 / (738 - t);
        // From 735 to 900 °C the denominator θ − 731 is at least 4, so there is no division by
        // zero at this branch boundary.
        if (t < 900) return 545 + 17820 / (t - 731);
        return 650;
    }

    /// <summary>
    /// Variação da temperatura θa de um elemento de aço não furado, em incremento de dois segundos —
    /// o método simplificado da NBR 14323, Anexo B.2.1 (B.4.1.1).
    /// </summary>
    /// <param name="massividade">Am/V do elemento, em 1/m.</param>
    public static double SemProtecao(double minutos, double massividade, double ksh = 1)
    {
        double temperatura = 20;
        // Explicit integration uses fixed 2 s steps, so the time in minutes is rounded to a whole
        // number of steps. For example, 30 min gives 900 steps.
        int passos = (int)Math.Round(minutos * 60 / 2);
        for (int i = 1; i <= passos; i++)
        {
            double momento = i * 2.0 / 60;
            double tg = Gases(momento);
            // The net heat flux combines convection at 25 W/(m²·K) with radiation at emissivity
            // 0.7 and the Stefan–Boltzmann constant, with temperatures converted to kelvin.
            double hnet = 25 * (tg - temperatura)
                        + 0.7 * 5.67e-8 * (Math.Pow(tg + 273, 4) - Math.Pow(temperatura + 273, 4));   // W/m²
            // ca is evaluated at the start-of-step steel temperature, which keeps each step
            // explicit.
            double ca = CalorEspecifico(temperatura);
            temperatura += ksh * massividade / (ca * MassaDoAco) * hnet * 2;                           // s
        }
        return temperatura;
    }

    /// <summary>
    /// Variação da temperatura θa de um elemento de aço protegido por um material de revestimento —
    /// o método simplificado da NBR 14323, Anexo B.2.2 (B.4.1.2).
    /// </summary>
    /// <param name="massividade">Am/V do elemento, em 1/m.</param>
    /// <param name="espessuraM">Espessura dp do material de revestimento, em m.</param>
    public static double ComProtecao(double minutos, double massividade, PropriedadesDaProtecao m, double espessuraM)
    {
        double temperatura = 20, gasAnterior = 20;
        // The protected member uses 5 s steps, and 5 also appears as Δt in the eq. B.18 term
        // below.
        int passos = (int)Math.Round(minutos * 60 / 5);
        for (int i = 1; i <= passos; i++)
        {
            double momento = i * 5.0 / 60;
            double tg = Gases(momento);
            double ca = CalorEspecifico(temperatura);
            // A ksi of zero, from zero espessuraM or massividade, makes 4/ksi infinite, so the
            // gas-rise term vanishes. Zero espessuraM also zeroes the denominator of the first
            // term.
            double ksi = m.CalorEspecifico * m.Massa * espessuraM * massividade / (ca * MassaDoAco);  // eq. B.19
            double dg = tg - gasAnterior;
            double dTa = m.Condutividade * massividade * (tg - temperatura) * 5
                       / (espessuraM * ca * MassaDoAco * (1 + ksi / 4)) - dg / (4 / ksi + 1);          // eq. B.18
            // While the gas is still heating, a negative increment is clamped to zero, so the
            // steel temperature never drops in that phase.
            if (dg > 0 && dTa < 0) dTa = 0;                                                              // eq. B.22
            temperatura += dTa;
            // gasAnterior must be updated after dTa, because dg needs the previous step's gas
            // temperature.
            gasAnterior = tg;
        }
        return temperatura;
    }

    // (θa, ky,θ, kE,θ, kσ,θ) dos aços estruturais segundo a NBR 14323, Anexo A (Tabela A.1 e eq. A.1).
    private static readonly (double T, double Ky, double Ke, double Ksigma)[] Fatores =
    [
        (20, 1, 1, 1),
        (100, 1, 1, 1),
        (200, 1, 0.90, 0.89),
        (300, 1, 0.80, 0.78),
        (400, 1, 0.70, 0.65),
        (500, 0.78, 0.60, 0.53),
        (600, 0.47, 0.31, 0.30),
        (700, 0.23, 0.13, 0.13),
        (800, 0.11, 0.09, 0.07),
        (900, 0.06, 0.0675, 0.05),
        (1000, 0.04, 0.045, 0.03),
        (1100, 0.02, 0.0225, 0.02),
        (1200, 0, 0, 0)
    ];

    private static double Interpolar(double t, Func<(double T, double Ky, double Ke, double Ksigma), double> f)
    {
        // Temperatures at or below 20 °C take the first row unchanged.
        if (t <= Fatores[0].T) return f(Fatores[0]);
        for (int i = 1; i < Fatores.Length; i++)
            if (t <= Fatores[i].T)
            {
                var anterior = Fatores[i - 1];
                var proximo = Fatores[i];
                // Values are interpolated linearly between neighbouring rows. For example, ky at
                // 550 °C is 0.78 + (0.47 − 0.78)·0.5 = 0.625.
                return f(anterior) + (f(proximo) - f(anterior)) * (t - anterior.T) / (proximo.T - anterior.T);
            }
        return 0;   // ≥ 1200 °C: perfil totalmente desprezado
    }

    /// <summary>Fator de redução ky,θ (limite de escoamento) a uma temperatura do aço.</summary>
    public static double Ky(double t) => Interpolar(t, x => x.Ky);

    /// <summary>Fator de redução kE,θ (módulo de elasticidade) a uma temperatura do aço.</summary>
    public static double Ke(double t) => Interpolar(t, x => x.Ke);

    /// <summary>Fator de redução kσ,θ (limite de proporcionalidade) a uma temperatura do aço.</summary>
    public static double Ksigma(double t) => Interpolar(t, x => x.Ksigma);
}
