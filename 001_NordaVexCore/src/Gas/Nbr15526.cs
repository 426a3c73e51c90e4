namespace NordaVex.Core.Gas;

/// <summary>
/// Tubo de cobre: o diâmetro nominal e o interno, em milímetros.
/// </summary>
public readonly record struct TuboDeGas(int NominalMm, double InternoMm);

/// <summary>
/// Aparelho a gás e a potência de projeto adotada para ele.
/// </summary>
public readonly record struct AparelhoAGas(string Nome, double KcalH);

/// <summary>
/// NBR 15526 — Redes de distribuição interna para gases combustíveis em instalações residenciais
/// e comerciais.
///
/// A perda de carga é a de Renouard, <b>sem a altura geométrica</b>: o ganho ou a perda de um
/// trecho vertical fica separado, para que cada trecho possa levar a sua componente de pressão.
/// </summary>
public static class Nbr15526
{
    // ── PCI ───────────────────────────────────────────────────────────────────
    /// <summary>PCI do gás natural (kcal/m³).</summary>
    public const double PciGnKcalM3 = 8600;

    /// <summary>
    /// LPG lower heating value. At about 2.8 times the natural gas value, the same power needs
    /// roughly a third of the flow.
    /// </summary>
    public const double PciGlpKcalM3 = 24000;

    /// <summary>Densidade relativa do gás natural (ar = 1).</summary>
    public const double DensidadeGn = 0.6;

    /// <summary>Densidade relativa do GLP (ar = 1).</summary>
    public const double DensidadeGlp = 1.8;

    // ── Velocidade e pressão ──────────────────────────────────────────────────
    /// <summary>A pressão máxima da rede: 150 kPa.</summary>
    public const double PressaoMaximaDaRedeKPa = 150;

    /// <summary>7,5 kPa de pressão de operação na unidade.</summary>
    public const double PressaoMaximaNaUnidadeKPa = 7.5;

    /// <summary>A perda máxima entre o regulador e o aparelho.</summary>
    public const double PerdaMaximaAteOAparelho = 0.10;

    /// <summary>A perda máxima entre a saída do medidor e o regulador.</summary>
    public const double PerdaMaximaAteORegulador = 0.30;

    /// <summary>A velocidade máxima do gás na tubulação.</summary>
    public const double VelocidadeMaximaMs = 20.0;

    // ── Abrigo do medidor (7.5.2) ─────────────────────────────────────────────
    /// <summary>A ventilação mínima do abrigo, em relação à sua área em planta.</summary>
    public const double FracaoDeVentilacaoDoAbrigo = 0.10;

    /// <summary>A largura mínima do vão de entrada do abrigo: 0,60 m.</summary>
    public const double AcessoLarguraMinimaM = 0.60;

    /// <summary>A altura mínima do vão de entrada do abrigo: 1,20 m.</summary>
    public const double AcessoAlturaMinimaM = 1.20;

    /// <summary>Comprimentos equivalentes de peça, em metros de tubo reto.</summary>
    public static (double Cot90, double Cot45, double Tes) ComprimentoEquivalente(int nominalMm) => nominalMm switch
    {
        15 => (1.10, 0.40, 2.3),
        22 => (1.20, 0.50, 2.4),
        28 => (1.50, 0.70, 3.10),
        _ => (2.00, 1.00, 4.60),
    };

    /// <summary>
    /// Any gas other than Natural is treated as LPG. For example, 9288 kcal/h gives 9288 / 8600 ≈
    /// 1.08 Nm³/h of natural gas, or 9288 / 24000 ≈ 0.39 Nm³/h of LPG.
    /// </summary>
    public static double Pci(TipoDeGas g) => g == TipoDeGas.Natural ? PciGnKcalM3 : PciGlpKcalM3;

    /// <summary>
    /// The same two-way split as Pci: anything other than Natural takes the LPG density of 1.8.
    /// </summary>
    public static double Densidade(TipoDeGas g) => g == TipoDeGas.Natural ? DensidadeGn : DensidadeGlp;

    /// <summary>
    /// Vazão de gás (Nm³/h) de um aparelho, dada a sua potência de projeto e o PCI do gás.
    /// </summary>
    public static double Vazao(double potenciaKcalH, TipoDeGas gas) => potenciaKcalH / Pci(gas);

    /// <summary>
    /// A potência adotada no trecho: a potência computada vezes o fator de simultaneidade (%).
    /// </summary>
    public static double PotenciaAdotada(double potenciaComputadaKcalH, double fatorDeSimultaneidadePercentual)
        => fatorDeSimultaneidadePercentual * potenciaComputadaKcalH / 100.0;

    /// <summary>
    /// A perda de carga (kPa) de um trecho, com a vazão em Nm³/h — <b>sem a altura geométrica</b>.
    /// <para>Acima de 7,5 kPa é a Renouard II; quando a contribuição é maior que P1², a raiz se
    /// anula e a pressão final chega a ZERO. Até 7,5 kPa é a Renouard I.</para>
    /// </summary>
    public static double PerdaDeCarga(
        TipoDeGas gas, double pressaoDeOperacaoKPa, double vazaoNm3H, double diametroInternoMm, double comprimentoM)
    {
        // A zero value would make the diameter power divide by zero or produce a meaningless loss,
        // so these inputs are rejected with an exception instead.
        if (vazaoNm3H <= 0 || diametroInternoMm <= 0 || comprimentoM <= 0)
            throw new ArgumentException("Vazão, diâmetro e comprimento têm de ser positivos.");

        double d = Densidade(gas);

        if (pressaoDeOperacaoKPa > PressaoMaximaNaUnidadeKPa)
        {
            // Renouard II — P1² − P2².
            double contribuição = 467000.0 * d * comprimentoM * Math.Pow(vazaoNm3H, 1.82) / Math.Pow(diametroInternoMm, 4.82);
            // The clamp keeps the square root real. When the contribution reaches P1², the loss
            // equals the whole operating pressure. For example, P1 = 10 kPa with a contribution of
            // 100 or more gives a loss of 10 kPa.
            double dentroDaRaiz = Math.Sqrt(Math.Max(0, pressaoDeOperacaoKPa * pressaoDeOperacaoKPa - contribuição));
            return pressaoDeOperacaoKPa - dentroDaRaiz;
        }

        if (gas == TipoDeGas.Natural)
        {
            // The natural gas branch at low pressure uses exponents 1.8 on flow and 4.8 on
            // diameter, unlike the 1.82 and 4.82 used for LPG and Renouard II.
            double forma = Math.Pow(vazaoNm3H, 0.9) / 0.0222;
            return forma * forma * Math.Pow(d, 0.8) * comprimentoM / Math.Pow(diametroInternoMm, 4.8);
        }

        // GLP: Renouard I (sem a altura).
        return 2273.0 * d * comprimentoM * Math.Pow(vazaoNm3H, 1.82) / Math.Pow(diametroInternoMm, 4.82) / 10.0;
    }

    /// <summary>
    /// O ganho em um trecho vertical: <c>|0.01318·h·(Sg−1)|</c>, positivo quando o gás natural
    /// sobe ou o GLP desce, negativo no sentido contrário.
    /// </summary>
    public static double GanhoNoTrechoVertical(TipoDeGas gas, double alturaM, bool ascendente)
    {
        // GN → ganho quando sobe; GLP → ganho quando desce.
        double hgás = Math.Abs(0.01318 * alturaM * (Densidade(gas) - 1.0));
        // Natural gas is lighter than air, so rising is a gain. LPG is heavier, so falling is the
        // gain. For example, 10 m of rise for natural gas gives |0.01318 · 10 · (0.6 − 1)| ≈
        // 0.053, positive.
        bool gaseiformeMaisLeve = gas == TipoDeGas.Natural ? ascendente : !ascendente;
        return gaseiformeMaisLeve ? hgás : -hgás;
    }

    /// <summary>
    /// V = 354 · Q / (P + 1,033) / D² — a velocidade do gás, com a pressão em kgf/cm² e o
    /// diâmetro interno em milímetros.
    /// </summary>
    public static double Velocidade(double vazaoNm3H, double pressaoKgfCm2, double diametroInternoMm)
        => 354.0 * vazaoNm3H / (pressaoKgfCm2 + 1.033) / (diametroInternoMm * diametroInternoMm);

    // ── Conversões de pressão ─────────────────────────────────────────────────
    /// <summary>1 kgf/cm² = 98,0665 kPa.</summary>
    public static double KPaParaKgfCm2(double kPa) => kPa / 98.0665;

    // ── O abrigo do medidor (7.5.2) ───────────────────────────────────────────
    /// <summary>
    /// A ventilação mínima do abrigo: 10% da sua área em planta.
    /// </summary>
    public static double AreaMinimaDeVentilacaoDoAbrigoM2(double areaEmPlantaDoAbrigoM2)
        => areaEmPlantaDoAbrigoM2 * FracaoDeVentilacaoDoAbrigo;

    /// <summary>Os tubos que o catálogo carrega (DN15..35).</summary>
    public static readonly TuboDeGas[] TubosDeCobre =
    [
        new TuboDeGas(15, 14.0),
        new TuboDeGas(22, 20.8),
        new TuboDeGas(28, 26.8),
        new TuboDeGas(35, 33.6),
    ];

    // ── Potências dos aparelhos ───────────────────────────────────────────────
    /// <summary>Os aparelhos do catálogo e a potência de projeto de cada um (kcal/h).</summary>
    public static readonly IReadOnlyList<AparelhoAGas> Aparelhos =
    [
        new("Fogão 4 bocas sem forno", 6_966),
        new("Fogão 4 bocas com forno", 9_288),
        new("Fogão 5 bocas com forno", 13_390),
        new("Fogão 6 bocas com forno", 13_390),
        new("Forno de parede", 3_010),
        new("Aquecedor de passagem 6 L/min", 9_000),
        new("Aquecedor de passagem 8 L/min", 12_000),
        new("Aquecedor de passagem 10-12 L/min", 15_000),
        new("Aquecedor de passagem 15 L/min", 22_000),
        new("Aquecedor de acumulação 100 L", 7_078),
        new("Secadora de roupas", 6_020),
    ];
}
