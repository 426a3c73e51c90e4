/*
 * Sizes cold-water supply from a survey of rooms. Each room branch and the riser get the smallest
 * pipe that keeps velocity at or below 3 m/s. Pressure at the worst point is checked from the
 * water column minus the riser's losses. The storage tank is sized from residents, per-capita
 * consumption and days of storage. Dimensionar runs these steps in order and gathers all warnings
 * into one list returned with the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Core.Hidro;

/// <summary>Resultado do dimensionamento da água fria a partir do modelo.</summary>
public sealed record DimensionamentoDaAguaFria(
    IReadOnlyList<RamalDeAguaFria> Ramais,
    int DnDaPrumada,
    double VazaoTotalLs,
    double PressaoNoPontoKpa,
    ReservatorioCalculado Reservatorio,
    IReadOnlyList<string> Avisos);

public static class AguaFriaDoModelo
{
    /// <summary>Tubo liso (PVC) para as perdas, em mm.</summary>
    public const double RugosidadePvcMm = 0.0015;

    /// <summary>Série comercial de tubos (DN, diâmetro interno em mm), do menor ao maior.</summary>
    public static readonly (int Dn, double DiamInterno)[] Tubos =
    {
        (20, 17.0), (25, 21.6), (32, 27.8), (40, 35.2), (50, 44.0),
        (60, 53.4), (75, 66.6), (85, 75.6), (110, 97.8),
    };

    /// <summary>Capacidades comerciais de caixa d'água, em litros.</summary>
    public static readonly int[] CapacidadesComerciais =
        { 250, 310, 500, 750, 1000, 1500, 2000, 3000, 5000, 10000 };

    /// <summary>Moradores a assumir de um ambiente: 2 por dormitório, no mínimo 2 no todo.</summary>
    public static int MoradoresDeReferencia(IEnumerable<string> ambientes)
    {
        // Matching is by case-insensitive substring, so names like "Quarto 2" or "Suíte master"
        // each count as one bedroom.
        int dormitorios = ambientes.Count(a =>
        {
            var n = a.ToLowerInvariant();
            return n.Contains("dormit") || n.Contains("quarto") || n.Contains("suíte") || n.Contains("suite");
        });
        // Two per bedroom with a floor of 2: no bedrooms gives 2, three bedrooms give 6.
        return Math.Max(2, 2 * dormitorios);
    }

    public static DimensionamentoDaAguaFria Dimensionar(LevantamentoHidro lev, DadosDaAguaFria dados)
    {
        var avisos = new List<string>();
        var ramais = new List<RamalDeAguaFria>();

        foreach (var amb in lev.Ambientes)
        {
            var (dn, velocidade) = MenorTubo(amb.VazaoProvavelLs);
            ramais.Add(new RamalDeAguaFria(amb.Nome, amb.VazaoProvavelLs, dn, velocidade));
        }

        var (dnPrumada, velPrumada) = MenorTubo(lev.VazaoProvavelLs);
        // dnPrumada always comes from Tubos, so First finds a match.
        var diamPrumada = Tubos.First(t => t.Dn == dnPrumada).DiamInterno;

        // Velocity can only exceed 3 m/s here when even the largest pipe fails, because MenorTubo
        // returns the first pipe that fits.
        if (velPrumada > 3.0)
            avisos.Add($"Vazão de {lev.VazaoProvavelLs:0.00} L/s passa do maior tubo da série ({velPrumada:0.0} m/s): divida a alimentação.");

        // Pressão no ponto mais desfavorável: coluna d'água menos as perdas da prumada.
        var trecho = AguaFria.VerificarTrecho(
            AguaFria.PressaoDaColunaKpa(dados.AlturaDaColunaM),
            lev.VazaoProvavelLs, diamPrumada, dados.ComprimentoEquivalenteM, RugosidadePvcMm, 0, 0);

        double pressao = trecho.PressaoFinalKpa;
        // Velocity warnings are dropped because riser velocity is already handled by the check
        // above.
        avisos.AddRange(trecho.Avisos.Where(x => !x.Contains("Velocidade")));
        avisos.AddRange(AguaFria.VerificarPonto(pressao, AguaFria.PressaoDaColunaKpa(dados.AlturaDaColunaM)));
        if (pressao < 10)
            avisos.Add("Pressão no ponto mais desfavorável abaixo de 10 kPa: suba o reservatório, aumente o diâmetro ou pressurize.");

        double consumoDiario = dados.Moradores * dados.ConsumoPorPessoaLDia;
        double util = consumoDiario * dados.DiasDeReservacao;
        // FirstOrDefault returns 0 when no listed capacity is large enough. For example, 4
        // residents × 200 L × 2 days = 1600 L selects 2000.
        int capacidade = CapacidadesComerciais.FirstOrDefault(c => c >= util);
        if (capacidade == 0)
        {
            // Rounds up to the next thousand litres, so 12400 L becomes 13000.
            capacidade = (int)Math.Ceiling(util / 1000.0) * 1000;
            avisos.Add("Volume acima da maior caixa comercial da lista: use mais de um reservatório.");
        }

        // The 1e-9 margin keeps a volume exactly at the limit from being flagged by rounding
        // error.
        bool passou = util > AguaFria.VolumeMaximoRecomendadoL(consumoDiario) + 1e-9;
        if (passou)
            avisos.Add("Reservação acima de 3 dias de consumo: a norma recomenda no máximo isso (6.5.6.3), por causa da qualidade da água.");

        var reservatorio = new ReservatorioCalculado(
            consumoDiario, util, capacidade,
            AguaFria.VazaoDeAbastecimentoLh(consumoDiario, true), passou);

        avisos.Add("Pesos relativos e Q = 0,3·√ΣP são do método clássico (fora do texto da NBR 5626:2020): referência a conferir. O consumo per capita de 200 L/dia, os 2 moradores por dormitório e o comprimento equivalente são valores do projetista.");

        return new DimensionamentoDaAguaFria(ramais, dnPrumada, lev.VazaoProvavelLs, pressao, reservatorio, avisos);
    }

    /// <summary>Menor tubo da série em que a velocidade fica até 3 m/s para a vazão dada.</summary>
    public static (int Dn, double Velocidade) MenorTubo(double vazaoLs)
    {
        // Relies on Tubos being ordered from smallest to largest, so the first fit is the
        // smallest.
        foreach (var (dn, diam) in Tubos)
        {
            double vel = AguaFria.Velocidade(vazaoLs, diam);
            if (vel <= 3.0) return (dn, vel);
        }
        // If no pipe fits, returns the largest pipe with a velocity above 3 m/s, which Dimensionar
        // turns into a warning.
        var ultimo = Tubos[^1];
        return (ultimo.Dn, AguaFria.Velocidade(vazaoLs, ultimo.DiamInterno));
    }
}
