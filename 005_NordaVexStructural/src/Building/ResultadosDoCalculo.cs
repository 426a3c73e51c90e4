using NordaVex.Core.Geometry;
using NordaVex.Structural.Design.Concrete;

namespace NordaVex.Structural.Building;

/// <summary>Resultado do cálculo de um <see cref="Lajes.Balanco"/>.</summary>
public sealed record BalancoCalculado(
    string Pavimento,
    Point2 A,
    Point2 B,
    double BalancoM,
    double ComprimentoDoApoioM,
    ResultadoDaLajeEmBalanco Resultado,
    IReadOnlyList<string> Avisos)
{
    /// <summary>A laje em balanço passa quando o cálculo é válido e o estado limite último é atendido.</summary>
    public bool Passa => Resultado?.Passa ?? false;
}

/// <summary>Resultado do cálculo de um <see cref="Pilar"/>.</summary>
/// <remarks>
/// <para><b>Hipótese simplificada de flexão:</b> a seção de concreto é dimensionada para
/// <c>NdKn</c> aplicado com só 2 % da excentricidade acidental de 1a ordem (<c>e = h/50</c>) —
/// mínimo da ABNT NBR 6118:2023 §15.3.2. Os momentos de 1ª ordem deste pilar (topo e base) por
/// si só não flexionam a seção: uma placa sobre pilar isolado produziria momentos iguais nos
/// dois nós. A flexão vem do pórtico — a sismo (vento) pelo cisalhamento que a placa transfere
/// ao pilar, ou as assimetrias de carga, da própria ABNT (§15.3.2, “no caso de pórticos que não
/// possuam contraventamento... os momentos de 1ª ordem podem ser particularmente diferentes em
/// determinados andares”). Essas também admitem 2 %, o mesmo §; o método P–∆ que as
/// multiplicaria está na própria lista de exclusões printada pelo motor.
/// <b>O que isto NÃO é:</b> o momento buscado no pórtico de nós deslocáveis. Quando do usuário
/// chegar um ψ_b por pilar (nó), <c>MomentoDeTopoKnM</c> entra no dimensionamento da seção; até
/// lá, ele é indicador do que falta, nunca esforço de cálculo. <c>H = V · h / 2</c> é a conta do
/// cisalhamento da placa, não a do pórtico. ψ_b por pilar é análise de nós deslocáveis
/// (ABNT NBR 6118 §15.8.2 / §E.3) — fora do motor até o usuário ter a peça em mãos. Restam o
/// §15.4 (fluência — análise complementar no ELU, uso secundário) e o §15.8 (<c>γ_z</c>, só
/// verificado pelo projetista do pórtico).</para>
/// <para><b>O que é:</b> registro concordado com o RN: pilar simples/comprimido, ambas as
/// extremidades articuladas, sem imperfeições geométricas, sem fluência (fluência é análise
/// complementar no ELU — seção complementar da ABNT), sem carga transversal e
/// carga aproximadamente normal ao eixo. Restam o suficiente para não corroer a ferragem.
/// <c>NdKn = 1.4 · NgKn + 1.4 · NqKn</c> — a carga acidental (usualmente de vento) entra em valor
/// de cálculo, ABNT NBR 6118:2023 §17.2.2. Mesmos parâmetros da seção dos pilares intermediários.</para>
/// </remarks>
public sealed record PilarCalculado(
    string Nome,
    string Pavimento,
    Point2 Posicao,
    double NdKn,
    double NServicoKn,
    double MomentoDeTopoKnM,
    double B,
    double H,
    bool SecaoMudou,
    int Barras,
    string Bitola,
    bool Passa,
    IReadOnlyList<string> Avisos)
{
    /// <summary>Dimensão do pilar em X, em metros. Expõe <c>B</c>/<c>H</c> ramificados da seção.</summary>
    public double DimXM { get; init; }
    /// <summary>Dimensão do pilar em Y, em metros. Expõe <c>B</c>/<c>H</c> ramificados da seção.</summary>
    public double DimYM { get; init; }
    /// <summary>
    /// Pórtico (<see cref="Portico"/>) deu esforço a este pilar. Quando ligado,
    /// <see cref="MomentoDoPorticoKnM"/> é o maior módulo de <c>M_from_short</c> resolvido no topo e
    /// <see cref="MomentoDeTopoKnM"/> foi trocado por ele na combinação de flexão. Pilares de extremidades
    /// articuladas (báculos, sem rigidez em nó) ficam de fora e seguem em 2 % de <c>e₁</c>.
    /// </summary>
    public bool ComPortico { get; init; }
    /// <summary>
    /// Momento do pórtico no nó de topo deste pilar, em kN·m — maior módulo de <c>M_from_short</c> dos
    /// nós incidentes.
    /// </summary>
    public double MomentoDoPorticoKnM { get; init; }
}

/// <summary>Resultado do cálculo de uma <see cref="Sapata"/> de um <see cref="Pilar"/>.</summary>
public sealed record SapataCalculada(
    string Pilar,
    double NServicoKn,
    SapataDimensionada Sapata,
    bool Passa,
    IReadOnlyList<string> Avisos);

/// <summary>Quantidades (levantamento) da estrutura de concreto armado.</summary>
public sealed record QuantidadesDaEstrutura(double ConcretoM3, double FormaM2, double AcoKg);
