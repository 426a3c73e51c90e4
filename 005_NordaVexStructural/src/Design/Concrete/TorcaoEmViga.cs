using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Torção simples em vigas retangulares de concreto, por analogia de treliça espacial
/// (NBR 6118:2023, item 17.7).
///
/// Verifica o estado-limite último por torção, em interação com o cortante, e devolve
/// a armadura transversal de torção por ramo de estribo e a longitudinal adicional.
/// </summary>
public static class TorcaoEmViga
{
    /// <summary>
    /// Verifica a torção simples.
    /// </summary>
    /// <param name="tsd">Momento torçor de cálculo, kN·m.</param>
    /// <param name="vsd">Força cortante de cálculo, kN — concorre na interação.</param>
    /// <param name="bw">Largura da alma da seção retangular, m.</param>
    /// <param name="h">Altura da seção, m.</param>
    /// <param name="d">Altura útil da longitudinal de tração na flexão, m.</param>
    /// <param name="c1M">Cobrimento nominal dos estribos cE1, m.</param>
    /// <param name="c">Classe do concreto; deve ser a da seção avaliada.</param>
    /// <param name="estribo">Classe do aço dos estribos; deve ser a da seção avaliada.</param>
    /// <returns>
    /// As armaduras transversal e longitudinal exigidas e o quadro de verificação.
    /// </returns>
    public static Resultado Verificar(double tsd, double vsd,
        double bw, double h, double d, double c1M,
        ConcreteGrade c, RebarGrade estribo)
    {
        // Only magnitudes matter for the strut checks and steel areas, so sign conventions of the
        // inputs do not change the result.
        tsd = Math.Abs(tsd);
        vsd = Math.Abs(vsd);

        // αv2 uses fck in MPa. For example, fck = 25 MPa gives 1 − 25/250 = 0.90.
        double fck = Unidades.ParaMPa(c.Fck);
        double alphaV2 = 1.0 - fck / 250.0;

        // Espessura equivalente he = A/u da seção vazada; Ae e ue são a área e o
        // perímetro limitados pela linha média da parede.
        double a = bw * h;
        double u = 2.0 * (bw + h);
        // For example, bw = 0.20 m and h = 0.50 m give A = 0.10 m², u = 1.40 m and he ≈ 0.0714 m.
        double he = a / u;

        // Se he for menor que duas vezes o cobrimento, Ae e ue passam a ser medidos
        // entre os eixos dos estribos.
        double ae, ue;
        if (he >= 2.0 * c1M)
        {
            ae = (bw - he) * (h - he);
            ue = 2.0 * ((bw - he) + (h - he));
        }
        else
        {
            // The floor keeps Ae positive, so the later divisions by Ae never divide by zero when
            // the cover eats the whole section.
            ae = Math.Max((bw - 2.0 * c1M) * (h - 2.0 * c1M), 1e-9);
            ue = 2.0 * ((bw - 2.0 * c1M) + (h - 2.0 * c1M));
        }

        // Forces are in kN and lengths in m, so stresses are in kPa. The cap limits fywd to 435
        // MPa.
        double fywd = Math.Min(estribo.Fyd, 435000.0);
        const double theta = 45.0 * Math.PI / 180.0;

        // Resistências das diagonais comprimidas à torção e ao cortante, e a
        // interação entre os dois esforços.
        double trd2 = 0.5 * alphaV2 * c.Fcd * ae * he * Math.Sin(2.0 * theta);
        double vrd2 = 0.27 * alphaV2 * c.Fcd * bw * d;
        // A zero or negative strength makes its term infinite, so the section always fails instead
        // of dividing by zero.
        double interacao = (vrd2 > 0 ? vsd / vrd2 : double.PositiveInfinity) +
                           (trd2 > 0 ? tsd / trd2 : double.PositiveInfinity);

        // A90/s vale por ramo; o estribo de dois ramos soma o dobro.
        double a90PorMetro = tsd / (fywd * 2.0 * ae / Math.Tan(theta));
        // This is a per-metre area for both legs of a closed stirrup, in m²/m.
        double aswDaTorcao = 2.0 * a90PorMetro;

        double asl = tsd * ue * Math.Tan(theta) / (2.0 * ae * fywd);

        // Taxa mínima: onera a longitudinal ao longo de ue e o estribo total na
        // largura da alma.
        double taxaMinima = 0.2 * c.Fctm / Math.Min(estribo.Fyk, 500000.0);
        double aslMinima = taxaMinima * he * ue;
        double aswMinima = taxaMinima * bw;

        // Areas are multiplied by 10⁴ to show cm², and lengths by 100 to show cm.
        string conta = $"TSd = {tsd:0.#} kN·m; he = A/u = {he * 100:0.0} cm, " +
                       $"Ae = {ae * 10000:0} cm², ue = {ue * 100:0} cm; " +
                       $"TRd2 = 0,50·αv2·fcd·Ae·he·sen 2θ = {trd2:0.#} kN·m; " +
                       $"VSd/VRd2 + TSd/TRd2 = {vsd:0.#}/{vrd2:0.#} + {tsd:0.#}/{trd2:0.#} = {interacao:0.00} (≤ 1); " +
                       $"A90/s = TSd/(2·Ae·fywd·cotg θ) = {a90PorMetro * 10000:0.##} cm²/m por ramo; " +
                       $"Asℓ = TSd·ue·tg θ/(2·Ae·fywd) = {asl * 10000:0.##} cm² " +
                       $"(mínimo {aslMinima * 10000:0.##} cm²; estribo total ≥ {aswMinima * 10000:0.##} cm²/m)";

        bool passa = interacao <= 1.0 + 1e-9 &&
                     (he >= 2.0 * c1M - 1e-9 || he <= bw - 2.0 * c1M + 1e-9);

        // The returned longitudinal area is never below the minimum, while the stirrup areas are
        // returned without it.
        return new Resultado(tsd, he, ae, ue, trd2, vrd2, interacao, passa,
            a90PorMetro, aswDaTorcao, Math.Max(asl, aslMinima), aslMinima, conta);
    }

    /// <summary>Resultado da torção simples numa seção.</summary>
    public sealed record Resultado(
        double TSdKnM,
        double HeM,
        double AeM2,
        double UeM,
        double TRd2KnM,
        double VRd2KnM,
        double Interacao,
        bool Passa,
        double A90PorMetroM2,
        double AswDaTorcaoPorMetroM2,
        double AslM2,
        double AslMinimaM2,
        string Conta);
}
