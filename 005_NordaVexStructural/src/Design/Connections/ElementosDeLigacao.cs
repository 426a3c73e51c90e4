using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Connections;

/// <summary>
/// As regras dos ELEMENTOS DE LIGAÇÃO da NBR 8800:2008 — furos, distâncias de borda e espaçamentos dos parafusos,
/// resistências das chapas (tração, compressão, cisalhamento, rasgamento), pernas e cordões de solda de filete.
/// Tudo em metros e kN.
/// </summary>
public static class ElementosDeLigacao
{
    /// <summary>O fator de redução por efeito de alavanca.</summary>
    public const double ReducaoPorAlavanca = 0.67;

    /// <summary>As espessuras comerciais de chapa (m), da mais fina à mais grossa.</summary>
    public static IReadOnlyList<double> EspessurasComerciais { get; } =
        [0.00475, 0.0063, 0.008, 0.0095, 0.0125, 0.016, 0.019, 0.0222, 0.025, 0.0317, 0.0381];

    /// <summary>Tabela 14: diâmetro (mm), distância mínima à borda cortada e à borda laminada (mm).</summary>
    private static readonly (double Db, double BordaCortada, double BordaLaminada)[] Tabela14 =
    {
        (12.7, 22, 19), (16, 29, 22), (19.05, 32, 26), (20, 35, 27), (22.225, 38, 29), (24, 42, 31),
        (25.4, 44, 32), (28.575, 50, 38), (30, 53, 39), (31.75, 57, 42), (36, 64, 46)
    };

    /// <summary>A menor espessura comercial não inferior à mínima; a maior do catálogo se nenhuma basta.</summary>
    public static double EspessuraComercial(double minima)
        => EspessurasComerciais.FirstOrDefault(t => t >= minima - 1e-9, EspessurasComerciais[EspessurasComerciais.Count - 1]);

    /// <summary>O furo-padrão: db + 1,5 mm (28,5 mm para o parafuso de 27 mm).</summary>
    public static double FuroPadrao(double db)
    {
        // Only the 27 mm bolt deviates from the db + 1.5 mm rule; a ±0.1 mm tolerance catches
        // floating-point input.
        if (Math.Abs(db - 0.027) < 0.0001) return 0.0285;
        return db + 0.0015;
    }

    /// <summary>O furo a descontar na área líquida: o furo-padrão + 2 mm.</summary>
    public static double FuroNaAreaLiquida(double db) => FuroPadrao(db) + 0.002;

    /// <summary>A distância mínima do centro do furo à borda (Tabela 14); acima de 36 mm, 1,75·db (cortada) ou 1,25·db (laminada).</summary>
    public static double DistanciaMinimaABorda(double db, bool bordaLaminada = false)
    {
        var mm = db * 1000d;
        // Above 36 mm the multiples of db apply. Example: a 40 mm cut edge needs 1.75·40 = 70 mm.
        if (mm > 36d + 1e-6) return (bordaLaminada ? 1.25 : 1.75) * db;
        foreach (var (dbTabela, cortada, laminada) in Tabela14)
        {
            // The 0.2 mm margin lets inch diameters slightly above a table row still match that
            // row. For example, 15.875 ≤ 16 matches the 16 mm row.
            if (mm <= dbTabela + 0.2) return (bordaLaminada ? laminada : cortada) / 1000d;
        }
        // This is only reached within 0.2 mm above 36 mm, past the last row.
        return (bordaLaminada ? 1.25 : 1.75) * db;
    }

    /// <summary>O espaçamento-padrão entre furos: 3·db, arredondado para cima a múltiplo de 5 mm.</summary>
    public static double EspacamentoPadrao(double db) => Math.Ceiling(3d * db * 1000d / 5d - 1e-9) * 5d / 1000d;

    /// <summary>O espaçamento máximo: 24·t, no máximo 300 mm.</summary>
    public static double EspacamentoMaximo(double tMaisFina) => Math.Min(24d * tMaisFina, 0.3);

    /// <summary>A distância máxima à borda: 12·t, no máximo 150 mm.</summary>
    public static double DistanciaMaximaABorda(double t) => Math.Min(12d * t, 0.15);

    /// <summary>A distância à borda padrão: a mínima (borda cortada) arredondada para cima a múltiplo de 5 mm.</summary>
    public static double DistanciaABordaPadrao(double db) => Math.Ceiling(DistanciaMinimaABorda(db) * 1000d / 5d - 1e-9) * 5d / 1000d;

    /// <summary>A chapa tracionada: escoamento da seção bruta e ruptura da líquida (limitada a 0,85·Ag nas emendas parafusadas).</summary>
    public static double TracaoNaChapa(double ag, double an, SteelGrade aco, bool emendaParafusada)
    {
        // Only bolted splices are capped at 0.85·Ag. Example: An = 0.9·Ag is reduced to 0.85·Ag.
        var ae = emendaParafusada ? Math.Min(an, 0.85 * ag) : an;
        return Math.Min(ag * aco.Fy / SteelGrade.GamaA1, ae * aco.Fu / SteelGrade.GamaA2);
    }

    /// <summary>A chapa comprimida: sem redução até esbeltez 25; acima, a curva de flambagem da norma.
    /// Devolve a resistência, a esbeltez e o fator de redução.</summary>
    public static (double Resistencia, double Esbeltez, double Chi) CompressaoNaChapa(double ag, double t, double kl, SteelGrade aco)
    {
        // This is the radius of gyration of a rectangle about its thin axis, t/√12. A zero
        // thickness gives infinite slenderness and a zero strength.
        var r = t / Math.Sqrt(12d);
        var esbeltez = r > 1e-12 ? kl / r : double.PositiveInfinity;
        if (esbeltez <= 25d) return (ag * aco.Fy / SteelGrade.GamaA1, esbeltez, 1d);
        // 2e8 kN/m² is the elastic modulus E; λ0 = (KL/r)/π·√(Fy/E).
        var lambda0 = esbeltez / Math.PI * Math.Sqrt(aco.Fy / SteelGrade.E);
        // The curve branches at λ0 = 1.5: 0.658^λ0² below it and 0.877/λ0² above it.
        var chi = lambda0 <= 1.5 ? Math.Pow(0.658, lambda0 * lambda0) : 0.877 / (lambda0 * lambda0);
        return (chi * ag * aco.Fy / SteelGrade.GamaA1, esbeltez, chi);
    }

    /// <summary>A chapa ao cisalhamento: escoamento da seção bruta e ruptura da líquida.</summary>
    public static double CisalhamentoNaChapa(double ag, double anv, SteelGrade aco)
        => Math.Min(0.6 * ag * aco.Fy / SteelGrade.GamaA1, 0.6 * anv * aco.Fu / SteelGrade.GamaA2);

    /// <summary>O rasgamento (colapso por cisalhamento de bloco).</summary>
    public static double Rasgamento(double agv, double anv, double ant, SteelGrade aco, double cts = 1d)
    {
        // Both failure modes carry the same tension term Fu·Ant; cts scales only that term.
        var ruptura = (0.6 * aco.Fu * anv + cts * aco.Fu * ant) / SteelGrade.GamaA2;
        var escoamento = (0.6 * aco.Fy * agv + cts * aco.Fu * ant) / SteelGrade.GamaA2;
        return Math.Min(ruptura, escoamento);
    }

    /// <summary>A largura de Whitmore: a largura inicial mais o espalhamento a 30° de cada lado.</summary>
    public static double LarguraDeWhitmore(double larguraNoInicio, double comprimento)
        => larguraNoInicio + 2d * comprimento * Math.Tan(Math.PI / 6d);

    /// <summary>A largura de influência de um parafuso para o efeito de alavanca.</summary>
    public static double LarguraDeInfluencia(double ladoA, double ladoB, double b, double db)
        => Math.Min(ladoA, b + 0.5 * db) + Math.Min(ladoB, b + 0.5 * db);

    /// <summary>A espessura que dispensa a verificação do efeito de alavanca.</summary>
    public static double EspessuraContraAlavanca(double ftSd, double b, double p, SteelGrade aco)
    {
        // A zero or NaN bolt spacing returns infinity, so any plate fails the thickness test.
        if (!(p > 1e-12)) return double.PositiveInfinity;
        return Math.Sqrt(4d * ftSd * b * 1.1 / (p * aco.Fy));
    }

    /// <summary>A perna mínima do filete pela chapa mais fina.</summary>
    public static double PernaMinima(double tMaisFina)
    {
        if (tMaisFina <= 0.00635 + 1e-9) return 0.003;
        if (tMaisFina <= 0.0125 + 1e-9) return 0.005;
        if (tMaisFina <= 0.019 + 1e-9) return 0.006;
        return 0.008;
    }

    /// <summary>A perna máxima do filete ao longo de uma borda: a espessura, menos 1,5 mm a partir de 6,35 mm.</summary>
    public static double PernaMaxima(double tDaBorda) => tDaBorda < 0.00635 ? tDaBorda : tDaBorda - 0.0015;

    /// <summary>A perna adotada: a mínima, limitada à máxima, nunca menor que 3 mm.</summary>
    public static double PernaAdotada(double tMaisFina, double tDaBorda)
        => Math.Max(0.003, Math.Min(PernaMinima(tMaisFina), PernaMaxima(tDaBorda)));

    /// <summary>O comprimento mínimo do cordão: 4 pernas, no mínimo 40 mm.</summary>
    public static double CordaoMinimo(double perna) => Math.Max(4d * perna, 0.04);

    /// <summary>A força por metro no cordão mais solicitado de um par de cordões paralelos de comprimento l,
    /// a distância d entre si (ou um só alinhamento, com d nulo).</summary>
    public static double ForcaNoCordao(double v, double h, double m, double l, double d, int cordoes = 2)
    {
        // A zero length returns infinite force, which fails any strength comparison instead of
        // dividing by zero.
        if (l <= 1e-9) return double.PositiveInfinity;
        var fv = Math.Abs(v) / (cordoes * l);
        var fh = Math.Abs(h) / (cordoes * l);
        // With d set, the moment becomes a force couple shared by the two lines. Without d, the
        // elastic section l²/6 of a single line is used.
        var fm = d > 1e-6 ? Math.Abs(m) / (d * l) : 6d * Math.Abs(m) / (cordoes * l * l);
        // For paired lines the moment force is parallel to v; for a single line it is parallel to
        // h.
        if (d > 1e-6) return Math.Sqrt((fv + fm) * (fv + fm) + fh * fh);
        return Math.Sqrt(fv * fv + (fh + fm) * (fh + fm));
    }

    /// <summary>A força por metro máxima num grupo de cordões (x1, y1, x2, y2) tratados como linhas, sob fx, fy e o
    /// momento m, com as forças aplicadas no ponto (px, py).</summary>
    public static double ForcaNoGrupo(IReadOnlyList<(double X1, double Y1, double X2, double Y2)> cordoes,
                                      double fx, double fy, double m, double px = 0d, double py = 0d)
    {
        var comprimento = 0d;
        var cx = 0d;
        var cy = 0d;
        foreach (var (x1, y1, x2, y2) in cordoes)
        {
            var l = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            comprimento += l;
            cx += l * (x1 + x2) / 2d;
            cy += l * (y1 + y2) / 2d;
        }
        if (comprimento <= 1e-9) return double.PositiveInfinity;
        cx /= comprimento;
        cy /= comprimento;
        var inerciaPolar = 0d;
        foreach (var (x1, y1, x2, y2) in cordoes)
        {
            var l = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            var dx = (x1 + x2) / 2d - cx;
            var dy = (y1 + y2) / 2d - cy;
            // Each segment adds its own l³/12 about its midpoint, which is exact only for straight
            // lines.
            inerciaPolar += l * (dx * dx + dy * dy) + l * l * l / 12d;
        }
        // The moment is transferred from the load point to the centroid of the welds.
        var momento = m + (px - cx) * fy - (py - cy) * fx;
        var maxima = 0d;
        foreach (var (x1, y1, x2, y2) in cordoes)
        {
            // Only the segment ends are checked, since they lie farthest from the centroid along
            // each straight line.
            foreach (var (x, y) in new[] { (x1, y1), (x2, y2) })
            {
                var qx = fx / comprimento - (inerciaPolar > 1e-12 ? momento / inerciaPolar * (y - cy) : 0d);
                var qy = fy / comprimento + (inerciaPolar > 1e-12 ? momento / inerciaPolar * (x - cx) : 0d);
                maxima = Math.Max(maxima, Math.Sqrt(qx * qx + qy * qy));
            }
        }
        return maxima;
    }

    /// <summary>A massa do parafuso (kg): a haste mais cabeça e porca (1,8·db), a 7850 kg/m³.</summary>
    public static double MassaDoParafuso(double db, double comprimento)
        => Math.PI * db * db / 4d * (comprimento + 1.8 * db) * 7850d;

    /// <summary>O comprimento do parafuso: a pega + 1,2·db + 5 mm, arredondado para cima a múltiplo de 5 mm.</summary>
    public static double ComprimentoDoParafuso(double db, double pega)
        => Math.Ceiling((pega + 1.2 * db + 0.005) * 1000d / 5d - 1e-9) * 5d / 1000d;
}
