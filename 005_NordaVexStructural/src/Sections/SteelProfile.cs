using System;
using System.Collections.Generic;
using System.Globalization;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Sections;

/// <summary>
/// Um perfil de aço estrutural: nome, família, propriedades geométricas
/// e, opcionalmente, a forma da seção para cálculos de seção dependentes da geometria.
///
/// Uma barra redonda (ø 10 mm, 12,5 mm, 16 mm, 20 mm, 25 mm ou 32 mm)
/// é mais um Perfil — A = π·d² ÷ 4, Ix = Iy = π·d⁴ ÷ 64,
/// J = 2·Ix (= π·d⁴ ÷ 32), Cw = 0 (conservador).
/// </summary>
/// <param name="Nome">
/// Descrição do perfil.
/// </param>
/// <param name="Familia">Família de perfis.</param>
/// <param name="P">
/// Propriedades geométricas calculadas (área, inércia, módulos resistentes, torção).
/// Todas as grandezas em unidades base (m, m², m⁴, m³).
/// </param>
/// <param name="Aco">
/// Aço do perfil.
/// </param>
/// <param name="Frio">
/// Detalhes do perfil dobrado a frio, quando a família é FormadoAFrio.
/// Caso contrário, nulo.
/// </param>
/// <param name="I">Detalhes da forma do perfil I, ou nulo para outras famílias.</param>
/// <param name="Angulo">Detalhes da forma do perfil de canto, ou nulo para outras famílias.</param>
/// <param name="Tubo">Detalhes da forma do perfil de tubo, ou nulo para outras famílias.</param>
/// <param name="Composto">Detalhes da forma do perfil composto, ou nulo para outras famílias.</param>
public sealed record SteelProfile
{
    /// <inheritdoc cref="SteelProfile"/>
    public required string Nome { get; init; }

    /// <inheritdoc cref="SteelProfile"/>
    public required FamiliaDePerfil Familia { get; init; }

    /// <inheritdoc cref="SteelProfile"/>
    public required SectionProperties P { get; init; }

    /// <inheritdoc cref="SteelProfile"/>
    public required SteelGrade Aco { get; init; }

    /// <inheritdoc cref="SteelProfile"/>
    public ColdFormedShape? Frio { get; init; }

    /// <inheritdoc cref="SteelProfile"/>
    public ISectionShape? I { get; init; }

    /// <inheritdoc cref="SteelProfile"/>
    public AngleShape? Angulo { get; init; }

    /// <inheritdoc cref="SteelProfile"/>
    public TubularShape? Tubo { get; init; }

    /// <inheritdoc cref="SteelProfile"/>
    public CompositeShape? Composto { get; init; }

    /// <summary>Verdadeiro se o perfil é dobrado a frio, ou composto de peças dobradas a frio.</summary>
    public bool FormadoAFrio => Familia switch
    {
        FamiliaDePerfil.FormadoAFrio => true,
        FamiliaDePerfil.Composto => Composto is { FormadoAFrio: true },
        _ => false
    };

    /// <summary>
    /// Verdadeiro se o perfil tem uma seção aberta e simples (forma em U ou
    /// Ω dobrada a frio).
    /// Falso para todas as outras famílias e para os perfis compostos.
    /// </summary>
    public bool EhUSimples
    {
        get
        {
            // Compares against the shape's own family only. A composite profile is excluded even
            // when its piece is a U, and a null Frio makes both comparisons false.
            return (Composto == null) && ((Frio?.Familia == FamiliaFormadaAFrio.U) || (Frio?.Familia == FamiliaFormadaAFrio.Cartola));
        }
    }

    /// <summary>
    /// Perfil dobrado a frio para os cálculos dependentes da geometria (do próprio perfil ou
    /// do perfil composto), ou nulo se não houver.
    /// </summary>
    public ColdFormedShape? PecaDobrada => Frio ?? Composto?.Frio;

    /// <summary>
    /// Número de peças que, unidas, formam o perfil (para todas exceto
    /// compostos = 1; para compostos = 2).
    /// </summary>
    public int Pecas => Familia == FamiliaDePerfil.Composto ? 2 : 1;

    /// <summary>
    /// Tipo de perfil (tipo de seção — "laminado" ou "dobrado a frio").
    /// </summary>
    public TiposDePerfil Tipo => this.TipoDe();

    /// <summary>Massa por metro, em kg/m (refere-se a todo o perfil — todas as peças).</summary>
    public double MassaPorMetro => P.MassaPorMetro;

    /// <summary>
    /// Peso por metro, em kN/m.
    /// </summary>
    public double PesoPorMetro => P.PesoPorMetro;

    /// <summary>Devolve o nome do perfil (para inclusão em expressões e mensagens).</summary>
    public override string ToString() => $"{Nome} ({Aco.Nome}, {MassaPorMetro:0.0} kg/m)";

    /// <summary>Cria um perfil a partir de perfil a frio.</summary>
    public static SteelProfile De(ColdFormedShape forma, SteelGrade aco) => new()
    {
        Nome = forma.Nome,
        Familia = FamiliaDePerfil.FormadoAFrio,
        P = forma.Propriedades(),
        Aco = aco,
        Frio = forma
    };

    /// <summary>Cria um perfil a partir de perfil I.</summary>
    public static SteelProfile De(ISectionShape forma, SteelGrade aco) => new()
    {
        Nome = forma.Nome,
        Familia = FamiliaDePerfil.PerfilI,
        P = forma.Propriedades(),
        Aco = aco,
        I = forma
    };

    /// <summary>Cria um perfil a partir de cantoneira.</summary>
    public static SteelProfile De(AngleShape forma, SteelGrade aco) => new()
    {
        Nome = forma.Nome,
        Familia = FamiliaDePerfil.Cantoneira,
        P = forma.Propriedades(),
        Aco = aco,
        Angulo = forma
    };

    /// <summary>Cria um perfil a partir de tubo.</summary>
    public static SteelProfile De(TubularShape forma, SteelGrade aco) => new()
    {
        Nome = forma.Nome,
        Familia = FamiliaDePerfil.Tubular,
        P = forma.Propriedades(),
        Aco = aco,
        Tubo = forma
    };

    /// <summary>Cria um perfil a partir de um perfil composto.</summary>
    public static SteelProfile De(CompositeShape forma, SteelGrade aco) => new()
    {
        Nome = forma.Nome,
        Familia = FamiliaDePerfil.Composto,
        P = forma.Propriedades(),
        Aco = aco,
        Composto = forma
    };

    /// <summary>Constrói um novo perfil com o mesmo perfil, mas um aço diferente.</summary>
    public SteelProfile ComAco(SteelGrade aco) => this with { Aco = aco };

    /// <summary>
    /// Barra redonda considerada como perfil: A = π·d² ÷ 4, Ix = Iy = π·d⁴ ÷ 64.
    /// J = 2·Ix (= π·d⁴ ÷ 32), Cw = 0.
    /// </summary>
    /// <param name="diametroMm">diâmetro em mm</param>
    /// <param name="aco">aço; padrão A 36</param>
    public static SteelProfile BarraRedonda(double diametroMm, SteelGrade? aco = null)
    {
        // The diameter is given in mm, but all properties are stored in base units. For example,
        // 20 mm becomes 0.02 m.
        double d = diametroMm * 1e-3;
        // For d = 0.02 m, A = π·0.0004 ÷ 4 ≈ 3.1416e-4 m², which gives about 2.466 kg/m at 7850
        // kg/m³.
        double a = Math.PI * d * d / 4.0;
        // Ix and Iy share this value because the circle is symmetric. For d = 0.02 m, I = π·1.6e-7
        // ÷ 64 ≈ 7.854e-9 m⁴.
        double i = Math.PI * Math.Pow(d, 4) / 64.0;
        // This equals I ÷ (d/2). For d = 0.02 m, W = 7.854e-9 ÷ 0.01 ≈ 7.854e-7 m³. All four edge
        // moduli take it because every extreme fibre lies at d/2.
        double w = Math.PI * d * d * d / 32.0; // W = π·d³ ÷ 32
        // The plastic modulus d³/6 is about 1.7 times W. For d = 0.02 m it is about 1.333e-6 m³.
        // Ixy, X0 and Y0 keep their default of 0, so the shear centre sits on the centroid, the
        // principal angle is 0, and R0 reduces to √(Rx² + Ry²). J is the polar inertia, which is
        // exact for a solid circle. Cw is 0, and Aw is left at 0.
        var propriedades = new SectionProperties
        {
            A = a,
            Ix = i,
            Iy = i,
            J = 2.0 * i,
            Cw = 0.0,
            WxSup = w,
            WxInf = w,
            WyDir = w,
            WyEsq = w,
            Zx = d * d * d / 6.0,
            Zy = d * d * d / 6.0,
            Altura = d,
            Largura = d,
            Espessura = d,
            Ysup = d / 2.0,
            Yinf = d / 2.0,
            Xdir = d / 2.0,
            Xesq = d / 2.0
        };
        // The name is formatted with the pt-BR culture, so 12.5 mm reads "ø12,5" and whole
        // diameters lose the decimal, as in "ø16". No shape field is set, so Frio, I, Angulo, Tubo
        // and Composto stay null. As a result, PecaDobrada is null and FormadoAFrio is false for
        // bars. When no grade is passed, A36 is used.
        return new SteelProfile
        {
            Nome = "Barra redonda ø" + diametroMm.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + " mm",
            Familia = FamiliaDePerfil.BarraRedonda,
            Aco = aco ?? SteelGrade.A36,
            P = propriedades
        };
    }

    /// <summary>
    /// Lista de diâmetros de barra redonda disponíveis (mm).
    /// </summary>
    public static IReadOnlyList<double> BitolasDeBarraRedonda { get; } = [10, 12.5, 16, 20, 25, 32];
}
