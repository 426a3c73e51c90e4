/*
 * Holds a fixed table of rows keyed by nominal inch size and bar diameter in millimetres, and
 * picks the row covering a requested diameter.
 */
namespace NordaVex.Structural.Design.Connections;

public sealed record LinhaDaTabela18(
    string Polegada,
    double DbMm,
    double A1,
    double A2,
    double A3,
    double H1,
    double H2,
    double R1,
    double R2,
    double Df,
    double EspessuraDaArruela,
    double LadoDaArruela,
    double En,
    double FckMin,
    double NbMin,
    double EstriboS,
    double EstriboFi);

public static class Tabela18DaNbr8800
{
    /// <summary>
    /// Rows are listed in ascending DbMm, which Para relies on to return the smallest qualifying
    /// diameter.
    /// </summary>
    public static IReadOnlyList<LinhaDaTabela18> Linhas { get; } =
    [
        new("3/4", 19, 40, 80, 120, 450, 150, 175, 50, 33, 6.3, 50, 40, 20, 800, 125, 10),
        new("7/8", 22, 45, 90, 140, 465, 200, 225, 50, 40, 6.3, 65, 50, 20, 800, 100, 10),
        new("1", 25, 50, 100, 160, 465, 200, 225, 50, 45, 8, 75, 60, 25, 800, 125, 12.5),
        new("1 1/4", 32, 65, 130, 190, 525, 225, 250, 60, 50, 9.5, 75, 60, 25, 900, 100, 12.5),
        new("1 1/2", 38, 80, 160, 230, 610, 250, 275, 70, 60, 9.5, 90, 70, 25, 1200, 150, 16),
        new("1 3/4", 44, 90, 180, 270, 700, 300, 325, 70, 70, 12.5, 100, 80, 25, 1300, 125, 16),
        new("2", 50, 100, 200, 300, 850, 350, 375, 100, 80, 16, 125, 90, 30, 1300, 100, 16),
    ];

    public static LinhaDaTabela18 Para(double diametroMm, out bool exata)
    {
        // Takes the first row within 0.5 mm below or any amount above: 24 mm gives threshold 23.5,
        // selecting the 25 mm row; above 50.5 mm nothing qualifies and linha is null.
        var linha = Linhas.FirstOrDefault(x => x.DbMm >= diametroMm - 0.5);
        // Exact only within 0.5 mm either side, so 24 mm mapping to 25 mm reports false.
        exata = linha is not null && Math.Abs(linha.DbMm - diametroMm) <= 0.5;
        return linha;
    }
}
