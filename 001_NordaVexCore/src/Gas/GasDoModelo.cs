using NordaVex.Core.Building;
using NordaVex.Core.Hidro;
using NordaVex.Core.Output;

namespace NordaVex.Core.Gas;

/// <summary>O levantamento de gás do modelo: os pontos, a tubulação traçada e o dimensionamento
/// em GN e GLP.</summary>
public static class GasDoModelo
{
    /// <summary>A pressão de operação adotada para a rede de gás natural.</summary>
    public const double PressaoGnPadraoKPa = 2.5;

    /// <summary>
    /// Working pressure adopted for the LPG network; it is used next to the natural gas one so that
    /// both gases are sized for the same run.
    /// </summary>
    public const double PressaoGlpPadraoKPa = 2.8;

    /// <summary>A potência do tipo (Kcal/h) quando a entidade não a trouxer; 0 se o tipo nasceu
    /// de uma entidade do DWG e o projetista ainda não a preencheu.</summary>
    public static double PotenciaPadrao(ElementType tipo) => tipo.Id switch
    {
        "GAS-PT-FOGAO" => 9288,
        "GAS-PT-AQUEC" => 15000,
        _ => 0,
    };

    /// <summary>
    /// Builds the gas survey. Every problem found becomes a warning in the returned list, and
    /// nothing is thrown for missing data.
    /// </summary>
    public static LevantamentoDeGas Levantar(BuildingModel modelo, DrawingUnit unidade)
    {
        var avisos = new List<string>();

        var aparelhos = modelo.Elementos.OfType<DeviceElement>()
            .Where(p => p.Tipo.Simbolo == SymbolKind.PontoDeGas)
            .ToList();
        var medidores = modelo.Elementos.OfType<DeviceElement>()
            .Count(p => p.Tipo.Simbolo == SymbolKind.MedidorDeGas);

        // ── os aparelhos ──────────────────────────────────────────────────────
        double somaDasPotencias = 0;
        foreach (var ponto in aparelhos)
        {
            // Power typed on the point takes precedence over the type's default. A value of zero
            // or less falls back to the type.
            var p = ponto.PotenciaGasKcalH > 0 ? ponto.PotenciaGasKcalH : PotenciaPadrao(ponto.Tipo);
            if (p <= 0)
            {
                avisos.Add($"\"{ponto.Tipo.Nome}\": sem potência (tipo criado à mão) — digite a do fabricante no ponto.");
                // The point still counts in aparelhos.Count but adds no power. If every point
                // lacks power, the total stays 0 and sizing is skipped.
                continue;   // entra na conta como zero e o projetista corrige
            }
            somaDasPotencias += p;
        }

        var potencia = somaDasPotencias;

        // ── o tubo: o comprimento e as peças ──────────────────────────────────
        // O traçado do gás tem de estar desenhado — sem comprimento não há perda de carga.
        var tubulação = PecasDaRede.Levantar(modelo, unidade, null, "FLEX-GAS");
        double comprimento = tubulação.Sum(t => t.Metros);
        int cot90 = tubulação.Sum(t => t.Joelhos90);
        int cot45 = tubulação.Sum(t => t.Joelhos45);
        int tes = tubulação.Sum(t => t.Tes);

        // The drawn diameter is the largest thickness on the FLEX-GAS layer, converted from metres
        // to mm (for example, 0.022 becomes 22). It is 0 when no such pipe exists, and the
        // comparison below then skips it.
        int nominalTraçado = modelo.Elementos.OfType<NetworkElement>()
            .Where(r => r.Tipo.Camada == "FLEX-GAS")
            .Select(r => (int)Math.Round(r.Tipo.EspessuraM * 1000))
            .DefaultIfEmpty(0).Max();

        // ── o dimensionamento: GN e GLP ───────────────────────────────────────
        var dimensionamento = new List<GasDimensionado>();
        // Only the first matching problem is reported, so a missing run is not flagged while there
        // are no points.
        if (aparelhos.Count == 0)
            avisos.Add("Não há ponto de gás lançado. Use PONTOGAS.");
        else if (comprimento <= 0)
            avisos.Add("Não há tubulação de gás traçada. Use REDEGAS — sem comprimento não há perda de carga.");
        else if (potencia > 0)
        {
            // A rede inteira num único trecho em série — o caso mais desfavorável.
            IReadOnlyList<TrechoDeGas> trecho = [new TrechoDeGas("rede", null, potencia, comprimento,
                Cotovelos90: cot90, Cotovelos45: cot45, Tes: tes)];

            foreach (var (gas, pressão) in new[]
            {
                (TipoDeGas.Natural, PressaoGnPadraoKPa),
                (TipoDeGas.Glp, PressaoGlpPadraoKPa),
            })
            {
                // The 0.10 loss fraction equals Nbr15526.PerdaMaximaAteOAparelho.
                var resultado = RedeDeGas.Dimensionar(trecho, gas, pressão, 0.10);
                var t = resultado.Trechos[0];
                dimensionamento.Add(new GasDimensionado(
                    gas, pressão, t.VazaoNm3H,
                    resultado.Atende ? t.DiametroNominalMm : null,
                    pressão - t.PressaoFinalKPa,
                    resultado.Atende));
            }

            // A gas whose sizing fails has no diameter and counts as 99 mm, which is larger than
            // any catalog tube. The minimum is the larger result of the two gases.
            int minimo = dimensionamento.Max(d => d.DiametroMinimoMm ?? 99);
            if (nominalTraçado > 0 && nominalTraçado < minimo)
                avisos.Add($"A tubulação traçada tem Ø{nominalTraçado} mm e a conta pede Ø{minimo} mm " +
                           "(a rede inteira em série, o caso mais desfavorável).");
            if (dimensionamento.Any(d => !d.Atende))
                avisos.Add("Em algum gás nem o maior tubo do catálogo atende — divida a rede em trechos " +
                           "(RedeDeGas) ou aumente a pressão de operação.");
        }

        // This check runs whatever the sizing outcome was.
        if (aparelhos.Count > 0 && medidores == 0)
            avisos.Add("Não há medidor lançado: o abrigo de medição (7.5.2) não foi conferido.");

        return new LevantamentoDeGas(aparelhos.Count, potencia, comprimento, nominalTraçado, medidores,
            dimensionamento, avisos);
    }
}
