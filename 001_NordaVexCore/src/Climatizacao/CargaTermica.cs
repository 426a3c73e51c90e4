namespace NordaVex.Core.Climatizacao;

/// <summary>O resultado da conta: os dados de entrada e a capacidade pedida, com um aparelho comercial.</summary>
/// <param name="AreaM2">A área do ambiente, em metros quadrados.</param>
/// <param name="Pessoas">O número de pessoas do ambiente.</param>
/// <param name="EquipamentosW">Os equipamentos, em watts: computadores, televisões, monitores.</param>
/// <param name="Sol">O lado da fachada que pega sol a tarde — pede a correção do fator.</param>
/// <param name="BtuH">A capacidade pedida pela conta: área, mais pessoas, mais equipamentos.</param>
/// <param name="CapacidadeComercialBtuH">A capacidade do aparelho comercial: a faixa que cobre a conta, ou <c>null</c>.</param>
public sealed record CargaTermicaDoAmbiente(
    double AreaM2,
    int Pessoas,
    double EquipamentosW,
    Insolacao Sol,
    double BtuH,
    int? CapacidadeComercialBtuH);

/// <summary>
/// A conta da capacidade de refrigeração pela fórmula prática.
///
/// <code>
/// BTU/h = área × fator de insolação + 600 × (pessoas − 2) + equipamentos em W × 3,412
/// </code>
/// </summary>
/// <remarks>
/// O fator é 600 BTU/h por metro quadrado com o sol controlado e 800 com o sol à tarde; cada pessoa além
/// das duas já contadas na área soma 600 BTU/h.
///
/// O aparelho comercial é o primeiro da lista que cobre a conta; acima do maior, fica <c>null</c>.
/// </remarks>
public static class CargaTermica
{
    /// <summary>BTU/h por metro quadrado com o sol controlado.</summary>
    public const double BtuPorM2Manha = 600;

    /// <summary>BTU/h por metro quadrado com o sol à tarde.</summary>
    public const double BtuPorM2Tarde = 800;

    /// <summary>Os 600 BTU/h somados para cada pessoa além das duas que a conta já inclui.</summary>
    public const double BtuPorPessoaAdicional = 600;

    /// <summary>As pessoas já contadas pela área no cálculo simplificado.</summary>
    public const int PessoasJaContadasNoM2 = 2;

    /// <summary>BTU/h por watt: 1 W = 3,412 BTU/h.</summary>
    public const double BtuPorWatt = 3.412;

    /// <summary>Capacidades comerciais padrão, em BTU/h: 7000, 9000, 12000, 18000, 24000, 30000, 36000, 48000 e 60000.</summary>
    public static readonly int[] CapacidadesComerciais = { 7000, 9000, 12000, 18000, 24000, 30000, 36000, 48000, 60000 };

    /// <summary>
    /// Carga térmica do ambiente e o aparelho comercial que a cobre.
    /// </summary>
    public static CargaTermicaDoAmbiente Estimar(double areaM2, int pessoas, double equipamentosW, Insolacao sol)
    {
        // A zero or negative area is rejected. People and equipment may be zero.
        if (areaM2 <= 0) throw new ArgumentException("A área tem de ser positiva.", nameof(areaM2));
        if (pessoas < 0 || equipamentosW < 0)
            throw new ArgumentException("Pessoas e equipamentos não podem ser negativos.");

        // Any value other than Tarde uses the morning factor.
        double porM2 = sol == Insolacao.Tarde ? BtuPorM2Tarde : BtuPorM2Manha;
        // Only people beyond the two counted in the area add load, and Math.Max keeps one or zero
        // people from subtracting. Example: 12 m² with afternoon sun, 3 people and 200 W gives
        // 9600 + 600 + 682.4 = 10882.4 BTU/h, which picks the 12000 unit.
        double bruto = areaM2 * porM2
                     + Math.Max(0, pessoas - PessoasJaContadasNoM2) * BtuPorPessoaAdicional
                     + equipamentosW * BtuPorWatt;

        int? comercial = null;
        foreach (int capacidade in CapacidadesComerciais)
        {
            // The capacities are in ascending order, so the first one that covers the load is the
            // smallest that does. If none covers it, the unit stays null.
            if (capacidade >= bruto) { comercial = capacidade; break; }
        }

        // BtuH keeps the raw load, not rounded to the unit size.
        return new CargaTermicaDoAmbiente(areaM2, pessoas, equipamentosW, sol, bruto, comercial);
    }
}
