/*
 * Holds NBR 6120 live loads and specific weights as constants, plus two helpers. One derives a
 * light-roof live load from the roof slope. The other maps a tile type name to one of the tile
 * weights.
 */
namespace NordaVex.Structural.Loads;

/// <summary>
/// Sobrecargas e pesos específicos da NBR 6120.
/// </summary>
public static class Nbr6120
{
    public static double SobrecargaDeCoberturaLeve(double inclinacaoPercentual)
    {
        // A negative slope is treated as flat.
        var i = Math.Max(0d, inclinacaoPercentual);
        // The value is 1.0 up to 2 %, falls linearly from 1.0 to 0.5 between 2 % and 3 %, and
        // stays at 0.5 beyond that. For example, 2.5 % gives 2 − 1.25 = 0.75, and the method
        // returns 0.375 after halving.
        double porMetro2 = i <= 2 ? 1.0 : i < 3 ? 2 - 0.5 * i : 0.5;
        return porMetro2 * 0.5;
    }

    public const double TelhaZincada043 = 0.05;
    public const double TelhaZincada050 = 0.06;
    public const double TelhaSanduicheEps = 0.10;
    public const double TelhaFibrocimento = 0.18;
    public const double TelhaCeramica = 0.90;

    public const double SobrecargaCobertura = 0.25;
    public const double CargaConcentradaNaCobertura = 1.0;
    public const double SobrecargaLajeDeCobertura = 1.0;
    public const double SobrecargaLajeDeCoberturaComPlacas = 1.5;
    public const double SobrecargaCoberturaComAcesso = 0.5;

    public const double ResidencialAmbientes = 1.5;
    public const double ResidencialServico = 2.0;
    public const double ResidencialEscada = 2.5;
    public const double ResidencialVaranda = 2.0;
    public const double AlvenariaCeramicaFurada = 13.0;
    public const double InstalacoesPenduradas = 0.05;
    public const double Forro = 0.15;

    public const double ConcretoArmado = 25.0;
    public const double ConcretoSimples = 24.0;
    public const double AlvenariaBlocoConcreto = 14.0;
    public const double Aco = 78.5;

    /// <summary>
    /// Matching ignores case and surrounding spaces, and accented and unaccented spellings both
    /// match. Any unrecognised name, including an empty one, falls back to TelhaZincada043.
    /// TelhaZincada050 is never returned.
    /// </summary>
    public static double PesoDaTelha(string tipo)
        => tipo.Trim().ToUpperInvariant() switch
        {
            "ZINCADA" => TelhaZincada043,
            "EPS" or "SANDUICHE" or "SANDUÍCHE" => TelhaSanduicheEps,
            "CERAMICA" or "CERÂMICA" => TelhaCeramica,
            "FIBROCIMENTO" => TelhaFibrocimento,
            _ => TelhaZincada043,
        };
}
