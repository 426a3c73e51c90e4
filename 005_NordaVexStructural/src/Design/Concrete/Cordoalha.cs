namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Cordoalha de aço de baixa relaxação (<c>CP 190 RB</c>) para protensão do concreto — 7 fios, com área de
/// aço <see cref="AreaMm2"/> (NBR 7483). Fornece a tensão de escoamento e de ruptura de cálculo
/// (<c>fpyd</c> e <c>fptd</c>) usadas no ELU de ruptura para seções protendidas.
/// </summary>
public sealed record Cordoalha(string Nome, double DiametroMm, double AreaMm2)
{
    /// <summary>Cordoalha CP 190 RB Ø 9,5 mm (área de aço 54,8 mm²).</summary>
    public static readonly Cordoalha Cp190Rb95 = new("CP 190 RB ø9,5", 9.5, 54.8);

    /// <summary>Cordoalha CP 190 RB Ø 12,7 mm (área de aço 98,7 mm²).</summary>
    public static readonly Cordoalha Cp190Rb127 = new("CP 190 RB ø12,7", 12.7, 98.7);

    /// <summary>Cordoalha CP 190 RB Ø 15,2 mm (área de aço 140 mm²).</summary>
    public static readonly Cordoalha Cp190Rb152 = new("CP 190 RB ø15,2", 15.2, 140.0);

    /// <summary>Catálogo de cordoalhas CP 190 RB — Ø 12,7, 9,5 e 15,2 mm.</summary>
    public static IReadOnlyList<Cordoalha> Catalogo { get; } = [Cp190Rb127, Cp190Rb95, Cp190Rb152];

    /// <summary>Diâmetro da cordoalha, em metros.</summary>
    public double Diametro => DiametroMm * 0.001;

    /// <summary>Área de aço, em m².</summary>
    public double Area => AreaMm2 * 1e-6;

    /// <summary><c>fptk</c> da cordoalha CP 190 — 190 kN/cm² (kN/m²).</summary>
    public const double Fptk = 1.900e6;

    /// <summary><c>fpyk</c> da cordoalha CP 190 (90 % da ruptura) — 171 kN/cm² (kN/m²).</summary>
    public const double Fpyk = 1.710e6;

    /// <summary>Módulo de deformação da cordoalha (NBR 6118) — 200 GPa.</summary>
    public const double Ep = 2.0e8;

    /// <summary><c>εuk</c> da cordoalha CP 190 — 3,5 % de deformação máxima.</summary>
    public const double EpsilonUk = 0.035;

    /// <summary><c>fpyd = fpyk/γs</c> (γs = 1,15): <see cref="Fpyk"/><c>/1,15</c>.</summary>
    public static double Fpyd => Fpyk / 1.15;

    /// <summary><c>fptd = fptk/γs</c> (γs = 1,15): <see cref="Fptk"/><c>/1,15</c>.</summary>
    public static double Fptd => Fptk / 1.15;

    /// <summary>Massa por metro de comprimento da cordoalha, em kg (<c>Area × 7 850 kg/m³</c>).</summary>
    public double MassaPorMetro => Area * 7850.0;

    public override string ToString() => Nome;

    /// <summary>Busca uma cordoalha do <see cref="Catalogo"/> pelo seu <see cref="Nome"/>, ignorando diferenças de maiúsculas/minúsculas; retorna <see langword="null"/> se não existir.</summary>
    public static Cordoalha? Buscar(string nome) =>
        Catalogo.FirstOrDefault(c => string.Equals(c.Nome, nome, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tensão de cálculo para a deformação total de um fio: linear (<c>Ep·ε</c>) até o escoamento
    /// (<see cref="Fpyd"/><c>/Ep</c>) e, daí até a ruptura (<c>εuk</c> = <see cref="EpsilonUk"/>),
    /// linear até <see cref="Fptd"/>. Deformações negativas → 0.
    /// </summary>
    public static double TensaoDeCalculo(double deformacao)
    {
        // Yield strain epsy = Fpyd/Ep ≈ 1,4870e6/2e8 ≈ 0,00743.
        double epsy = Fpyd / Ep;
        // Compressive strains give zero stress, since the strand is taken as carrying tension
        // only.
        if (deformacao <= epsy) return Ep * System.Math.Max(0.0, deformacao);
        // Strain above εuk is capped, so the stress never exceeds Fptd.
        double eps = System.Math.Min(deformacao, EpsilonUk);
        // Linear hardening from Fpyd to Fptd. At ε = 0,035 the result is 1,9e6/1,15 ≈ 1,652e6
        // kN/m².
        return Fpyd + (Fptd - Fpyd) * (eps - epsy) / (EpsilonUk - epsy);
    }
}
