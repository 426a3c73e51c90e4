using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Ancoragem;
/// <summary>
/// Chapa de ancoragem fixada ao topo do pilar por parafusos, à qual o inserto é soldado.
/// <para>
/// Em folha metálica (§18.14.4.1) a chapa deve ter área maior que 2 vezes a área da face
/// interna do inserto. O critério usado aqui é mais conservador por padrão: a chapa envolve
/// todo o perímetro da base do inserto (largura e altura da chapa maiores que a mesa estendida),
/// o que elimina o problema de alinhamento e baixa concentração de tensão.
/// </para>
/// <para>
/// A chapa quadrada (300x300x12,5) do traço original agora é apenas o valor-padrão do
/// construtor. Se o perímetro do inserto for maior que isso, a verificação avisa que a
/// chapa é insuficiente.
/// </para>
/// </summary>
public sealed record ChapaDaAncoragem
{
    /// <summary>X da chapa, em metros.</summary>
    public double Largura { get; init; } = 0.300;

    /// <summary>Y da chapa, em metros.</summary>
    public double Altura { get; init; } = 0.300;

    /// <summary>Espessura da chapa, em metros. Padrão 1/2" = 12,5 mm.</summary>
    public double Espessura { get; init; } = 0.0125;

    /// <summary>Aço da chapa.</summary>
    public SteelGrade Aco { get; init; } = SteelGrade.A36;

    /// <summary>X do perímetro do inserto, em metros. 0 = sem peça.</summary>
    public double PecaLargura { get; init; }

    /// <summary>Y do perímetro do inserto, em metros.</summary>
    public double PecaAltura { get; init; }

    /// <summary>Forma da peça do inserto.</summary>
    public FormaDaPeca FormaDaPeca { get; init; } = FormaDaPeca.Retangular;

    /// <summary>Espessura da aba/mesa da peça.</summary>
    public double PecaEspessuraMesa { get; init; } = 0.012;

    /// <summary>Espessura da alma da peça (vale para T/I).</summary>
    public double PecaEspessuraAlma { get; init; } = 0.008;

    /// <summary>Se a peça é girada 90 no plano da chapa.</summary>
    public bool PecaGirada90 { get; init; }

    /// <summary>X local da peça (meio da chapa) no plano da chapa.</summary>
    public double PecaX { get; init; }

    /// <summary>Y local da peça.</summary>
    public double PecaY { get; init; }

    /// <summary>
    /// The plate counts as carrying an insert only when both perimeter sides exceed 1e-9 m, so zero
    /// or negative sizes mean no insert; with PecaLargura 0.2 and PecaAltura 0 this is false even
    /// though a width is set.
    /// </summary>
    public bool TemPeca => PecaLargura > 1e-9 && PecaAltura > 1e-9;

    /// <summary>Graute abaixo da chapa, em metros (default 25 mm).</summary>
    public double Graute { get; init; } = 0.025;

    /// <summary>
    /// A chapa apoia-se diretamente sobre porcas de ajuste empilhadas, sem graute abaixo
    /// dela (só a folga da própria rosca). O comportamento de flexão muda. Default false.
    /// </summary>
    public bool SobrePorcasSemGraute { get; init; }
}
