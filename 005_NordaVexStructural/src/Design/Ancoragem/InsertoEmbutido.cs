namespace NordaVex.Structural.Design.Ancoragem;
/// <summary>
/// Inserto que emerge da peça: sua aba exposta, sua forma, a excentricidade de carga.
/// </summary>
public sealed record InsertoEmbutido
{
    /// <summary>Geometria visível pela face do concreto.</summary>
    public FormaDoInserto Forma { get; init; } = FormaDoInserto.ChapaEmbutida;

    /// <summary>
    /// h_p — profundidade exposta do inserto no plano peça-pilar, medida a partir da face do
    /// concreto, em metros.
    /// <para>
    /// Para tubo/perfil U, a aba do canal. Para cantoneira, aba (perna) do ângulo — nunca
    /// a seção toda. Para T/I, alma ou aba, conforme o lado do eixo verificado.
    /// </para>
    /// </summary>
    public double AbaExposta { get; init; } = 0.100;

    /// <summary>
    /// e — distância do eixo da carga à faixa de contato, perpendicular a ela, em metros.
    /// <para>
    /// Se ficar em 0, <see cref="ExcentricidadeEfetiva"/> adota metade da aba exposta.
    /// </para>
    /// </summary>
    public double Excentricidade { get; init; }

    /// <summary>
    /// Any eccentricity at or below 1e-9 m, including negative values, falls back to half the
    /// exposed flange; e.g. AbaExposta 0.100 and Excentricidade 0 give 0.050 m.
    /// </summary>
    public double ExcentricidadeEfetiva =>
        Excentricidade > 1e-9 ? Excentricidade : AbaExposta / 2;

    /// <summary>
    /// Angle sections are singled out because for them the exposed depth is a single leg, never the
    /// whole section.
    /// </summary>
    public bool Cantoneira => Forma == FormaDoInserto.Cantoneira;
}
