using System;
using System.Collections.Generic;
using NordaVex.Structural.Design.Concrete;

namespace NordaVex.Structural.Design.Fire;

/// <summary>Resultado do método tabular (NBR 15200 ou 16.4.1): o tempo-padrão atingível e o diagnóstico.</summary>
/// <param name="Tempo">TRF,d em minutos (múltiplo de 30); zero se a seção está fora dos limites.</param>
/// <param name="Conta">Os valores Rμ, Ra, Rl, Rb, Rn e a soma algébrica.</param>
/// <param name="ForaDosLimites">As grandezas além do intervalo da tabela de Rs.</param>
public sealed record PilarDeConcretoEmIncendio(double Tempo, string Conta, IReadOnlyList<string> ForaDosLimites)
{
    /// <summary>Verdadeiro quando a seção está dentro dos limites do método tabular.</summary>
    public bool Aplicavel => ForaDosLimites.Count == 0;
}

/// <summary>
/// Resistência ao fogo de pilares de concreto — ABNT NBR 15200:2024, Método B.1 (método tabular):
/// a sobrecarga relativa μfi = η é multiplicada pela soma algébrica das sobrecargas relativas de
/// bitola das armaduras (Rμ), distância do eixo das barras à face (Ra), comprimento de flambagem
/// do pilar em incêndio (Rl), fator de forma (Rb) e número de barras (Rn), e lida em
/// TRF,d,máx = 120·(Rs/120)^1,8 (Tabela B.1 da norma).
/// </summary>
public static class Nbr15200
{
    /// <summary>Fator de combinação μfi da ABNT NBR 15200:2024 (Tabela 6, combinação extraordinária de serviço, combinação frequente).</summary>
    public const double MuFi = 0.70;

    /// <summary>
    /// Resistência ao fogo (múltiplo de 30 min) de um pilar de seção retangular de concreto
    /// segundo o Método B.1.
    /// </summary>
    /// <param name="s">Seção transversal do pilar, em metros.</param>
    /// <param name="bitola">Diâmetro da barra da armadura longitudinal, em metros.</param>
    /// <param name="barras">Número de barras no perímetro da seção.</param>
    /// <param name="lef">Comprimento de flambagem do pilar em incêndio, em metros.</param>
    /// <param name="excentricidade">Excentricidade de cálculo em incêndio, em metros.</param>
    /// <param name="aproveitamento">
    /// η de 6.3.1.2 (μfi = 0,7·η); ausente — padrão conservador da norma (NSd,fi = 0,7·NRk) —,
    /// usa-se 1,0.
    /// </param>
    public static PilarDeConcretoEmIncendio Pilar(
        SecaoRetangular s, double bitola, int barras, double lef, double excentricidade,
        double? aproveitamento = null)
    {
        // η is clamped to [0, 1]; a null η uses 1, so μfi = 0.7.
        double muFi = MuFi * Math.Clamp(aproveitamento ?? 1, 0, 1);
        double menor = Math.Min(s.B, s.H) * 1000, maior = Math.Max(s.B, s.H) * 1000;
        // c1 is the distance from the bar axis to the face: cover plus stirrup plus half a bar,
        // converted from m to mm.
        double c1 = (s.Cobrimento + s.DiametroDoEstribo + bitola / 2) * 1000;
        // The equivalent width b′ applies up to an aspect ratio of 1.5. For example, 200×300 gives
        // 240 mm; beyond that ratio it is 1.2·the smaller side.
        double bl = maior <= 1.5 * menor ? 2 * menor * maior / (menor + maior) : 1.2 * menor;

        var fora = new List<string>();
        if (s.Taxa > 0.04 + 1e-9) fora.Add($"As/Ac = {s.Taxa:P1} > 4%");
        if (c1 < 25 - 1e-9 || c1 > 80 + 1e-9) fora.Add($"c₁ = {c1:0} mm fora de 25 a 80 mm");
        if (bl < 190 - 1e-9) fora.Add($"b′ = {bl:0} mm < 190 mm");
        // The eccentricity limit is 0.15·b in metres, with the smaller side converted back from
        // mm.
        if (excentricidade > 0.15 * menor / 1000 + 1e-9)
            fora.Add($"e = {excentricidade * 100:0.#} cm > 0,15·b = {0.15 * menor / 10:0.#} cm");
        if (lef > 6 + 1e-9) fora.Add($"ℓef,fi = {lef:0.##} m > 6 m");

        double rMu = 83 * (1 - muFi);
        double ra = 1.6 * (c1 - 30);
        double rl = 9.6 * (5 - lef);
        // Rb is capped at 40.5 for b′ above 450 mm, which equals 0.09·450.
        double rb = bl > 450 ? 40.5 : 0.09 * bl;
        // Only more than four bars earns the 12-point bonus.
        double rn = barras > 4 ? 12 : 0;
        double rs = rMu + ra + rl + rb + rn;
        // A non-positive Rs gives zero time instead of raising a negative base to the power. For
        // example, Rs = 120 gives 120 min.
        double tempo = rs > 0 ? 120 * Math.Pow(rs / 120, 1.8) : 0;

        string conta = $"μfi = 0,7·η = {muFi:0.00} → Rμ = {rMu:0.#}; c₁ = {c1:0} mm → Ra = {ra:0.#}; ℓef,fi = {lef:0.##} m → "
                     + $"Rl = {rl:0.#}; b′ = {bl:0} mm → Rb = {rb:0.#}; {barras} barras → Rn = {rn:0}; "
                     + $"TRF = 120·({rs:0.#}/120)^1,8 = {tempo:0} min";
        // When any limit is exceeded, the time is reported as zero, while the calculation string
        // still shows the computed value.
        return new PilarDeConcretoEmIncendio(fora.Count == 0 ? tempo : 0, conta, fora);
    }
}
