using NordaVex.Core.Building;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// Checks whether cold-formed chords and web members nest, and picks the web series that fits.
/// </summary>
public static class EncaixeNaTesoura
{
    // Folga máxima aceita entre o vão interno do banzo e a alma que encaixa nele.
    public const double FolgaMaximaM = 0.010;

    /// <summary>Banzo que tem que encaixar na ALMA: U simples, U enrijecido ou Z enrijecido.</summary>
    public static bool EhBanzoDeEncaixe(SteelProfile p) =>
        p.Familia == FamiliaDePerfil.FormadoAFrio &&
        p.Frio is { Encaixe: false, Familia: FamiliaFormadaAFrio.U or FamiliaFormadaAFrio.Ue
                                      or FamiliaFormadaAFrio.Ze };

    /// <summary>Alma própria pra receber encaixe.</summary>
    public static bool EhAlmaDeEncaixe(SteelProfile p) => p.Frio is { Encaixe: true };

    /// <summary>Folga (m) entre o vão interno do banzo e a alma — positiva = sobra,
    /// negativa = a alma não cabe.</summary>
    public static double Folga(SteelProfile banzo, SteelProfile alma) =>
        banzo.Frio!.VaoInterno - alma.Frio!.Bw;

    /// <summary>
    /// The fit needs clearance from 0 to FolgaMaximaM inclusive, with 1e-9 tolerance for rounding;
    /// a 100 mm inner gap takes webs with Bw from 90 to 100 mm.
    /// </summary>
    public static bool Encaixa(SteelProfile banzo, SteelProfile alma) =>
        Folga(banzo, alma) is var f && f >= -1e-9 && f <= FolgaMaximaM + 1e-9;

    /// <summary>Grupo que o utilizador marcou como banzo.</summary>
    public static bool GrupoDeBanzo(string grupo) =>
        string.Equals(grupo, "Banzo superior", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(grupo, "Banzo inferior", StringComparison.OrdinalIgnoreCase);

    /// <summary>Grupo que faz alma da treliça: nomeado Diagonais ou Montantes, ou cujas barras
    /// são todas diagonais ou montantes da tesoura.</summary>
    public static bool GrupoDeAlma(ProjetoDeGalpao p, string grupo)
    {
        if (string.Equals(grupo, "Diagonais", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(grupo, "Montantes", StringComparison.OrdinalIgnoreCase))
            return true;
        // Chord groups and "Pilares" never count as web, even when their bars are all web members.
        if (GrupoDeBanzo(grupo) || grupo == "Pilares") return false;

        var barras = p.GeometriaDaTesoura.Barras.Where(b =>
            string.Equals(b.GrupoEfetivo, grupo, StringComparison.OrdinalIgnoreCase)).ToList();
        // A group with no bars is not a web group.
        return barras.Count > 0 && barras.All(b => b.Especie is EspecieDeBarra.Diagonal
                                                              or EspecieDeBarra.Montante);
    }

    /// <summary>Menor série (Bw) de alma de encaixe que não é menor que a maior alma nem que o maior
    /// vão interno de banzo menos a folga máxima. Nenhuma cabe → null.</summary>
    public static double? SerieExigida(
        IEnumerable<SteelProfile> banzos,
        IEnumerable<SteelProfile> almas)
    {
        // With no webs or no chords the maximum falls back to 0 instead of throwing on an empty
        // sequence.
        double maiorAlma = almas.Select(a => a.Frio!.Bw).DefaultIfEmpty(0).Max();
        double maiorBanzo = banzos.Select(b => b.Frio!.VaoInterno).DefaultIfEmpty(0).Max();
        // The series must hold the largest web and be no more than FolgaMaximaM below the widest
        // chord gap; gaps of 0.100 and web 0.085 give a minimum of 0.090.
        double minimo = Math.Max(maiorAlma, maiorBanzo - FolgaMaximaM);
        foreach (double serie in Series)
            if (serie >= minimo - 1e-9) return serie;
        return null;
    }

    /// <summary>Bitolas (Bw) das almas que existem no catálogo pra receber encaixe, em ordem crescente.</summary>
    public static IReadOnlyList<double> Series { get; } =
        ProfileCatalog.Todos.Where(EhAlmaDeEncaixe).Select(p => Math.Round(p.Frio!.Bw, 6))
            .Distinct().OrderBy(b => b).ToList();
}
