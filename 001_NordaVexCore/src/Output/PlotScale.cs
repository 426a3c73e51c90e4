namespace NordaVex.Core.Output;

/// <summary>
/// Escala em que o desenho é <b>impresso</b>, 1:n, e as conversões entre medidas
/// do desenho e medidas no papel.
/// </summary>
public static class PlotScale
{
    /// <summary>Milímetros por polegada.</summary>
    private const double MilimetrosPorPolegada = 25.4;

    /// <summary>Texto das cotas (PAREDE 3,04 m; LARG / ALT; 280 / 100) em altura do papel.</summary>
    public const double AlturaDeCotaNoPapelMm = 2.5;

    /// <summary>
    /// Milímetros de uma unidade do desenho: m=1000, cm=10, mm=1; as demais unidades contam como milímetro.
    /// </summary>
    public static double MilimetrosPorUnidade(DrawingUnit unidade) => unidade switch
    {
        DrawingUnit.Milimetro => 1,
        DrawingUnit.Centimetro => 10,
        DrawingUnit.Metro => 1000,
        _ => 1
    };

    /// <summary>
    /// Fator pelo qual medidas do desenho multiplicam para chegar ao papel, a partir da
    /// unidade do documento, do denominador da escala e das unidades por polegada.
    /// </summary>
    public static double Fator(
        DrawingUnit unidade, double denominadorDaEscala,
        double unidadesPorPolegada)
    {
        // A denominator of zero or less would divide by zero or flip the drawing, so it is
        // rejected.
        if (denominadorDaEscala <= 0)
            throw new ArgumentOutOfRangeException(nameof(denominadorDaEscala), "A escala precisa ser maior que zero.");
        // Example: metres at 1:100 with 25.4 units per inch gives 1000 / 100 × 25.4 / 25.4 = 10.
        return MilimetrosPorUnidade(unidade) / denominadorDaEscala * unidadesPorPolegada / MilimetrosPorPolegada;
    }

    /// <summary>
    /// Medida que o desenho ocupa no papel, a partir da que estava no desenho.
    /// </summary>
    public static double MilimetrosNoPapel(double medidaNoDesenho, DrawingUnit unidade, double denominadorDaEscala) =>
        medidaNoDesenho * MilimetrosPorUnidade(unidade) / denominadorDaEscala;

    /// <summary>
    /// Altura no desenho de um texto que tem de medir <paramref name="alturaNoPapelMm"/>
    /// milímetros no papel.
    /// </summary>
    public static double AlturaNoDesenho(double alturaNoPapelMm, DrawingUnit unidade, double denominadorDaEscala)
    {
        // Non-positive unit sizes or denominators return the paper height unchanged instead of
        // dividing by them. Example: 2.5 mm at 1:50 in metres gives 2.5 × 50 / 1000 = 0.125.
        var mm = MilimetrosPorUnidade(unidade);
        return mm <= 0 || denominadorDaEscala <= 0 ? alturaNoPapelMm : alturaNoPapelMm * denominadorDaEscala / mm;
    }

    /// <summary>Escalas usuais de projeto, de detalhe até setor (1:20, 1:25, 1:50, 1:75, 1:100, 1:200, 1:500).</summary>
    public static readonly double[] EscalasDeProjeto = [20, 25, 50, 75, 100, 200, 500];
}
