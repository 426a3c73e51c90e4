namespace NordaVex.Structural;

/// <summary>
/// Fatores de conversão para as unidades internas.
/// Comprimentos em metro, forças em quilonewton, tensões e módulos em kN/m².
/// </summary>
public static class Unidades
{
    /// <summary>1 MPa = 1000 kN/m² = 10^6 Pa.</summary>
    public const double MPa = 1000.0;

    /// <summary>1 GPa = 10^6 kN/m².</summary>
    public const double GPa = 1_000_000.0;

    /// <summary>1 kN/cm² = 10000 kN/m².</summary>
    public const double KnPorCm2 = 10_000.0;

    /// <summary>1 mm = 1 cm/10.</summary>
    public const double Mm = 0.001;

    /// <summary>1 cm.</summary>
    public const double Cm = 0.01;

    /// <summary>1 cm².</summary>
    public const double Cm2 = 1e-4;

    /// <summary>1 cm⁴.</summary>
    public const double Cm4 = 1e-8;

    /// <summary>1 cm³ — módulo de resistência elástica.</summary>
    public const double Cm3 = 1e-6;

    /// <summary>1 cm⁶ — empenamento.</summary>
    public const double Cm6 = 1e-12;

    /// <summary>1 kgf = 9.80665e-3 kN.</summary>
    public const double Kgf = 9.80665e-3;

    /// <summary>1 tf = 9.80665 kN — a "tonelada-força", como escrevem os livros de estrutura metálica.</summary>
    public const double Tf = 9.80665;

    /// <summary>Gravidade padrão ao nível do mar (m/s²).</summary>
    public const double Gravidade = 9.80665;

    /// <summary>Converte kN/m² para MPa.</summary>
    public static double ParaMPa(double tensao) => tensao / MPa;

    /// <summary>Converte metro quadrado para cm².</summary>
    public static double ParaCm2(double area) => area / Cm2;

    /// <summary>Converte metro⁴ para cm⁴.</summary>
    public static double ParaCm4(double inercia) => inercia / Cm4;

    /// <summary>Converte metro³ para cm³.</summary>
    public static double ParaCm3(double modulo) => modulo / Cm3;

    /// <summary>Converte metro⁶ para cm⁶.</summary>
    public static double ParaCm6(double empenamento) => empenamento / Cm6;

    /// <summary>Converte metro para cm.</summary>
    public static double ParaCm(double comprimento) => comprimento / Cm;

    /// <summary>Converte metro para mm.</summary>
    public static double ParaMm(double comprimento) => comprimento / Mm;

    /// <summary>Converte kN/m para o kg/m usado na tabela de bitolas.</summary>
    public static double ParaKgPorM(double pesoPorMetro) => pesoPorMetro * MPa / Gravidade;
}
