using System;
using System.Linq;

namespace NordaVex.Structural.Sections;

/// <summary>
/// Propriedades geométricas calculadas de um perfil de aço (área, inércia, módulos elásticos,
/// raios de giração, torção). Modelo de valor imutável.
///
/// Todas as grandezas são armazenadas em unidades base (m, m², m⁴, m³) — nunca em mm ou cm⁴.
/// </summary>
public sealed record SectionProperties
{
    /// <summary>Área da seção bruta (m²).</summary>
    public required double A { get; init; }

    /// <summary>
    /// Momento de inércia em torno do eixo x (forte), m⁴.
    /// </summary>
    public required double Ix { get; init; }

    /// <summary>
    /// Momento de inércia em torno do eixo y (fraco), m⁴.
    /// </summary>
    public required double Iy { get; init; }

    /// <summary>
    /// Produto de inércia, m⁴.
    /// </summary>
    public double Ixy { get; init; }

    /// <summary>
    /// Módulo resistente ao momento elástico, na borda superior, m³.
    /// Wx = Ix ÷ distância até a fibra extrema superior.
    /// </summary>
    public required double WxSup { get; init; }

    /// <summary>Módulo resistente ao momento elástico, na borda inferior, m³.</summary>
    public required double WxInf { get; init; }

    /// <summary>Módulo resistente ao momento elástico, na borda direita, m³.</summary>
    public required double WyDir { get; init; }

    /// <summary>Módulo resistente ao momento elástico, na borda esquerda, m³.</summary>
    public required double WyEsq { get; init; }

    /// <summary>Constante de torção de Saint-Venant, m⁴.</summary>
    public required double J { get; init; }

    /// <summary>
    /// Constante de empenamento, m⁶.
    /// </summary>
    public required double Cw { get; init; }

    /// <summary>Abscissa (x₀) do centro de cisalhamento em relação ao centróide, m.</summary>
    public double X0 { get; init; }

    /// <summary>Ordenada (y₀) do centro de cisalhamento em relação ao centróide, m.</summary>
    public double Y0 { get; init; }

    /// <summary>Altura da seção, m.</summary>
    public required double Altura { get; init; }

    /// <summary>Largura da seção, m.</summary>
    public required double Largura { get; init; }

    /// <summary>Espessura característica da seção, m.</summary>
    public double Espessura { get; init; }

    /// <summary>Distância do centróide até a fibra extrema superior, m.</summary>
    public required double Ysup { get; init; }

    /// <summary>Distância do centróide até a fibra extrema inferior, m.</summary>
    public required double Yinf { get; init; }

    /// <summary>Distância do centróide até a fibra extrema direita, m.</summary>
    public required double Xdir { get; init; }

    /// <summary>Distância do centróide até a fibra extrema esquerda, m.</summary>
    public required double Xesq { get; init; }

    /// <summary>Área de alma, m².</summary>
    public double Aw { get; init; }

    /// <summary>Módulo resistente plástico em torno do eixo x, m³.</summary>
    public double Zx { get; init; }

    /// <summary>Módulo resistente plástico em torno do eixo y, m³.</summary>
    public double Zy { get; init; }

    /// <summary>Rx = √(Ix ÷ A), m.</summary>
    public double Rx => Math.Sqrt(Ix / A);

    /// <summary>Ry = √(Iy ÷ A), m.</summary>
    public double Ry => Math.Sqrt(Iy / A);

    /// <summary>
    /// Ângulo do eixo principal de inércia (eixo com Imax), em radianos, medido a partir de x (anti-horário positivo).
    /// θp = ½·atan2(–2·Ixy, Ix – Iy).
    /// </summary>
    public double AnguloPrincipal
    {
        // Returns the angle in radians of the axis carrying I1, measured from x with
        // counter-clockwise positive, so the result lies between -π/2 and π/2.
        get
        {
            // When Ix equals Iy and Ixy is zero, as for a round bar or a square tube, every axis
            // is principal, so 0 is returned. Without the check, rounding noise in those values
            // would swing atan2 to an arbitrary angle. The 1e-18 m⁴ tolerance is far below the
            // inertias of real sections in base units.
            if (System.Math.Abs(Ix - Iy) < 1e-18 && System.Math.Abs(Ixy) < 1e-18)
                return 0.0;
            // Atan2 keeps the quadrant from the signs of both terms, so a negative Ixy gives a
            // positive angle. For example, Ix = 4, Iy = 2, Ixy = -1 gives ½·atan2(2, 2) = π/8.
            return 0.5 * System.Math.Atan2(-2.0 * Ixy, Ix - Iy);
        }
    }

    /// <summary>I₁ = ½·(Ix + Iy) + √((½·(Ix – Iy))² + Ixy²) — momento principal máximo, m⁴.</summary>
    public double I1
    {
        get
        {
            // This is the centre of Mohr's circle for the inertia tensor.
            double media = (Ix + Iy) / 2.0;
            // This is the radius of Mohr's circle. It is zero only when Ix = Iy and Ixy = 0, and
            // then I1 = I2. For example, Ix = 4, Iy = 2, Ixy = 1 gives a centre of 3, a radius of
            // √2 ≈ 1.414, and I1 ≈ 4.414.
            double raio = System.Math.Sqrt(System.Math.Pow((Ix - Iy) / 2.0, 2.0) + Ixy * Ixy);
            return media + raio;
        }
    }

    /// <summary>I₂ = ½·(Ix + Iy) − √((½·(Ix – Iy))² + Ixy²) — momento principal mínimo, m⁴.</summary>
    public double I2
    {
        get
        {
            // The centre and radius are recomputed, not shared with I1, so each property stays
            // independent of the other.
            double media = (Ix + Iy) / 2.0;
            double raio = System.Math.Sqrt(System.Math.Pow((Ix - Iy) / 2.0, 2.0) + Ixy * Ixy);
            // With the same example values, I2 ≈ 3 − 1.414 = 1.586. I1 + I2 always equals Ix + Iy.
            return media - raio;
        }
    }

    /// <summary>Raio de giração na direção do eixo principal de máxima inércia = √(I₁ ÷ A), m.</summary>
    public double RMax => System.Math.Sqrt(I1 / A);

    /// <summary>Raio de giração na direção do eixo principal de mínima inércia = √(I₂ ÷ A), m.</summary>
    public double RMin => System.Math.Sqrt(I2 / A);

    /// <summary>R₀ = √(Rx² + Ry² + x₀² + y₀²) — raio de giração polar a partir do centro de cisalhamento, m.</summary>
    public double R0 => System.Math.Sqrt(Rx * Rx + Ry * Ry + X0 * X0 + Y0 * Y0);

    /// <summary>Módulo resistente elástico usual = min(WxSup, WxInf), m³.</summary>
    public double Wx => System.Math.Min(WxSup, WxInf);

    /// <summary>Módulo resistente elástico usual em y = min(WyDir, WyEsq), m³.</summary>
    public double Wy => System.Math.Min(WyDir, WyEsq);

    /// <summary>
    /// Peso por metro, em kN/m, a 76,9822025 kN/m³.
    /// </summary>
    public double PesoPorMetro => A * 76.9822025;

    /// <summary>Massa por metro (kg/m), a 7850 kg/m³.</summary>
    public double MassaPorMetro => A * 7850.0;
}
