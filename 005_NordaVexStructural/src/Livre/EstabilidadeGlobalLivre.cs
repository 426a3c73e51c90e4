namespace NordaVex.Structural.Livre;

/// <summary>
/// Estabilidade global da estrutura (NBR 8800:2024, 5.3) — γz de cada direção: a pior combinação últimas normal
/// de equilíbrio (Fx/Fy) e a sua gama por correção elástica, no desaprumo θ1 da ponderação das cargas (5.3.5.1).
/// </summary>
public sealed record EstabilidadeGlobalLivre(double GamaX, string CombinacaoX, double GamaY, string CombinacaoY, double Desaprumo, bool SegundaOrdemNaAnalise, bool RecalculadaEmSegundaOrdem, int CombinacoesAvaliadas)
{
    /// <summary>Limite para estrutura de nós fixos — o γ1 das ações gravitacionais (NBR 8800:2024, 5.3.5.7.3.1).</summary>
    public const double LimiteDeNosFixos = 1.1;

    /// <summary>Limite para estrutura de nós móveis (NBR 8800:2024, 5.3.5.7.3.3).</summary>
    public const double LimiteDeNosMoveis = 1.3;
    public double Gama => Math.Max(GamaX, GamaY);
    /// <summary>
    /// The 1e-9 tolerance keeps a gamma computed as exactly 1.1 from being rejected by rounding.
    /// </summary>
    public bool NosFixos => Gama <= LimiteDeNosFixos + 1e-9;
    /// <summary>
    /// A frame above the fixed-node limit passes only when second order was included in the
    /// analysis; above 1.3 it never passes.
    /// </summary>
    public bool Passa => Gama <= LimiteDeNosMoveis + 1e-9 && (NosFixos || SegundaOrdemNaAnalise);
    public string Classificacao => NosFixos ? "estrutura de nós fixos" : Gama <= LimiteDeNosMoveis + 1e-9 ? "estrutura de nós móveis" : "deslocável demais";
    /// <summary>
    /// Desaprumo must be nonzero; for example, 0.003 prints as 1/333.
    /// </summary>
    public string Detalhe => $"amplificação dos deslocamentos horizontais pela segunda ordem (P-Δ, rigidez dos pilares de concreto a 80%): X {Formato(GamaX)} ({CombinacaoX}), Y {Formato(GamaY)} ({CombinacaoY}); desaprumo θ1 = 1/{1 / Desaprumo:0}; {CombinacoesAvaliadas} combinação(ões) últimas das mais carregadas";

    /// <summary>
    /// Infinite gamma marks an unstable frame and is shown as such instead of a number, always with
    /// pt-BR decimal comma.
    /// </summary>
    private static string Formato(double g) => double.IsInfinity(g) ? "∞ (instável)" : g.ToString("0.000", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
}
