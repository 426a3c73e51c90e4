using System.Globalization;

namespace NordaVex.Structural.Design;

/// <summary>Um passo da memória de cálculo: o que foi calculado, com a fórmula escrita simbolicamente,
/// os mesmos números dentro dela e o resultado — (grandeza) = (fórmula) = (números) = (resultado).</summary>
public sealed record PassoDeCalculo(string Grandeza, string Formula, string Numeros, string Resultado)
{
    /// <summary>Uma linha de texto só, sem fórmula nem resultado — um comentário dentro da conta.</summary>
    public static PassoDeCalculo Nota(string texto) => new(texto, "", "", "");

    /// <summary>Se o passo é uma nota: sem fórmula nem resultado.</summary>
    public bool EhNota => Formula.Length == 0 && Resultado.Length == 0;

    public override string ToString()
    {
        // A note prints only its text. The other forms drop whichever of formula or numbers is
        // empty, so no "= =" appears.
        if (EhNota) return Grandeza;
        if (Numeros.Length == 0) return $"{Grandeza} = {Formula} = {Resultado}";
        if (Formula.Length == 0) return $"{Grandeza} = {Numeros} = {Resultado}";
        return $"{Grandeza} = {Formula} = {Numeros} = {Resultado}";
    }
}

/// <summary>A memória de cálculo das verificações de aço: os passos da conta e as notas, na ordem em
/// que foram registrados.</summary>
public sealed class MemoriaDeCalculo
{
    /// <summary>
    /// This is a read-only view of the list; steps are only added through Passo and Nota, in the
    /// order they are recorded.
    /// </summary>
    public IReadOnlyList<PassoDeCalculo> Passos => _passos;

    /// <summary>Registra um passo da conta: a grandeza calculada, a fórmula escrita simbolicamente, os
    /// mesmos números dentro dela e o resultado.</summary>
    public MemoriaDeCalculo Passo(string grandeza, string formula, string numeros, string resultado)
    {
        _passos.Add(new PassoDeCalculo(grandeza, formula, numeros, resultado));
        return this;
    }

    /// <summary>Registra uma linha de texto solta dentro da conta — um comentário, não um passo.</summary>
    public MemoriaDeCalculo Nota(string texto)
    {
        _passos.Add(PassoDeCalculo.Nota(texto));
        return this;
    }

    /// <summary>Um número com um número fixo de casas decimais para a memória de cálculo.</summary>
    public static string N(double v, int casas = 2) => double.IsFinite(v) ? v.ToString($"N{casas}", Pt) : "∞";

    /// <summary>Um número de cerca de quatro algarismos significativos para a memória de cálculo.</summary>
    public static string G(double v)
    {
        if (!double.IsFinite(v)) return "∞";
        double a = Math.Abs(v);
        // Fewer decimals are used as the magnitude grows, to keep about four figures. For example
        // 1234.5 prints as "1.235" and 12.345 as "12,35".
        int casas = a >= 1000 ? 0 : a >= 100 ? 1 : a >= 10 ? 2 : a >= 1 ? 3 : 4;
        return v.ToString($"N{casas}", Pt);
    }

    /// <summary>Um comprimento em metros, como centímetros na memória de cálculo (1 m = 100 cm).</summary>
    public static double Cm(double m) => m * 100.0;

    /// <summary>Uma área em m², como centímetros quadrados na memória de cálculo (1 m² = 10000 cm²).</summary>
    public static double Cm2(double m2) => m2 * 1e4;

    /// <summary>Um módulo de resistência em m³, como centímetros cúbicos na memória de cálculo.</summary>
    public static double Cm3(double m3) => m3 * 1e6;

    /// <summary>Um momento de inércia em m⁴, como centímetros de quarta potência na memória de cálculo.</summary>
    public static double Cm4(double m4) => m4 * 1e8;

    /// <summary>Uma grandeza em m⁶, como centímetros de sexta potência na memória de cálculo.</summary>
    public static double Cm6(double m6) => m6 * 1e12;

    /// <summary>Uma tensão em kN/m², como kN/cm² na memória de cálculo (1 kN/m² = 1e-4 kN/cm²).</summary>
    public static double KnCm2(double knM2) => knM2 * 1e-4;

    /// <summary>Passa um valor para a unidade em centímetros da memória de cálculo, multiplicando por 100.</summary>
    public static double KnCm(double knM) => knM * 100.0;

    /// <summary>E = 200 GPa, o módulo de elasticidade do aço, em kN/cm².</summary>
    public static string E => G(KnCm2(2.0e8));

    /// <summary>G = 77 GPa, o módulo de elasticidade ao cisalhamento do aço, em kN/cm².</summary>
    public static string Gc => G(KnCm2(Materials.SteelGrade.G));

    private readonly List<PassoDeCalculo> _passos = new();
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");
}
