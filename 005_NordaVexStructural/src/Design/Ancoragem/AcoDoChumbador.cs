/*
 * Holds a fixed set of anchor steels, each a name with characteristic yield and ultimate strengths
 * in kPa, gathers them into two read-only lists and finds one by name.
 */
namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Aço de um chumbador: fyk é o escoamento e fuk o limite de resistência, ambos em kPa.
/// </summary>
public sealed record AcoDoChumbador(string Nome, double Fyk, double Fuk)
{
    public static AcoDoChumbador A36 { get; } = new("ASTM A36", 250_000, 400_000);
    public static AcoDoChumbador F1554Gr36 { get; } = new("ASTM F1554 Gr. 36", 250_000, 400_000);
    public static AcoDoChumbador F1554Gr55 { get; } = new("ASTM F1554 Gr. 55", 380_000, 517_000);
    public static AcoDoChumbador Classe46 { get; } = new("Classe 4.6", 240_000, 400_000);
    public static AcoDoChumbador Classe58 { get; } = new("Classe 5.8", 400_000, 500_000);
    public static AcoDoChumbador Classe88 { get; } = new("Classe 8.8", 640_000, 800_000);
    public static AcoDoChumbador A193B7 { get; } = new("ASTM A193 B7", 720_000, 860_000);
    public static AcoDoChumbador PinoIso13918 { get; } = new("Pino ISO 13918 (S235J2+C450)", 350_000, 450_000);
    public static AcoDoChumbador CA50 { get; } = new("CA-50", 500_000, 540_000);

    /// <summary>
    /// Declared after the presets because static initializers run in source order; placed earlier,
    /// the list would capture nulls instead of the steels.
    /// </summary>
    public static IReadOnlyList<AcoDoChumbador> Catalogo { get; } =
    [
        A36, F1554Gr36, F1554Gr55, Classe46, Classe58, Classe88, A193B7, PinoIso13918, CA50,
    ];

    /// <summary>
    /// Same presets as Catalogo minus PinoIso13918 and CA50, in the same order.
    /// </summary>
    public static IReadOnlyList<AcoDoChumbador> DasBarrasRosqueadas { get; } =
    [
        A36, F1554Gr36, F1554Gr55, Classe46, Classe58, Classe88, A193B7,
    ];

    /// <summary>
    /// Case-insensitive search over Catalogo only; a null or unmatched name yields null.
    /// </summary>
    public static AcoDoChumbador? DoNome(string nome) => Catalogo.FirstOrDefault(a => string.Equals(a.Nome, nome, StringComparison.OrdinalIgnoreCase));
}
