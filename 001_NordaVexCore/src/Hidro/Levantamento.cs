using NordaVex.Core.Building;

namespace NordaVex.Core.Hidro;

/// <summary>
/// Resumo de um ambiente: os aparelhos, a UHC total, os diâmetros dos
/// ramais, a soma dos pesos e a vazão provável.
/// </summary>
public sealed record AmbienteHidro(
    string Nome,
    IReadOnlyList<Aparelho> Aparelhos,
    double UhcTotal,
    int? DnDoRamalDeEsgoto,
    int DnDoRamalDeDescargaMaior,
    double SomaDosPesos,
    double VazaoProvavelLs,
    int? DnDoRamalDeVentilacao = null);

/// <summary>
/// Liga os tipos do catálogo aos aparelhos e dispositivos hidráulicos, com a
/// sigla de cada um, e lê o sistema e o diâmetro dos tipos de tubo.
/// </summary>
public static class AparelhosDoCatalogo
{
    public static Aparelho? De(ElementType tipo) =>
        Mapa.TryGetValue(tipo.Id, out var m) ? m.Tipo : null;

    /// <summary>
    /// Fixtures are checked before devices. "TQ" is the code both for the laundry tub and for the
    /// downpipe, so the code alone does not tell them apart.
    /// </summary>
    public static string Sigla(ElementType tipo) =>
        Mapa.TryGetValue(tipo.Id, out var m) ? m.Sigla
        : Dispositivos.TryGetValue(tipo.Id, out var d) ? d.Sigla
        : "";

    public static DispositivoHidro? DispositivoDe(ElementType tipo) =>
        Dispositivos.TryGetValue(tipo.Id, out var d) ? d.Tipo : null;

    /// <summary>
    /// The system comes only from the id prefix, with ordinal comparison; ids with any other prefix
    /// have no system.
    /// </summary>
    public static SistemaDeRede? SistemaDaRede(ElementType tipo) => tipo.Id switch
    {
        var id when id.StartsWith("HID-AF-", StringComparison.Ordinal) => SistemaDeRede.AguaFria,
        var id when id.StartsWith("HID-ES-", StringComparison.Ordinal) => SistemaDeRede.Esgoto,
        var id when id.StartsWith("HID-PL-", StringComparison.Ordinal) => SistemaDeRede.Pluvial,
        _ => null,
    };

    /// <summary>
    /// Reads the text after the last dash as the diameter, so "HID-ES-100" gives 100. Ids whose
    /// last part is not an integer, or that contain no dash, give null.
    /// </summary>
    public static int? DiametroDoTubo(ElementType tipo)
    {
        var traco = tipo.Id.LastIndexOf('-');
        return traco >= 0 && int.TryParse(tipo.Id[(traco + 1)..], out var dn) ? dn : null;
    }

    /// <summary>
    /// Keys must match catalogue ids exactly; any type not listed is not a fixture.
    /// </summary>
    static readonly Dictionary<string, (Aparelho Tipo, string Sigla)> Mapa = new()
    {
        ["HID-BACIA"] = (Aparelho.BaciaSanitaria, "BS"),
        ["HID-LAV"] = (Aparelho.LavatorioResidencial, "LV"),
        ["HID-CHUV"] = (Aparelho.ChuveiroResidencial, "CH"),
        ["HID-BANH"] = (Aparelho.BanheiraResidencial, "BN"),
        ["HID-BIDE"] = (Aparelho.Bide, "BD"),
        ["HID-PIA"] = (Aparelho.PiaDeCozinhaResidencial, "PC"),
        ["HID-TANQUE"] = (Aparelho.TanqueDeLavarRoupas, "TQ"),
        ["HID-MAQ"] = (Aparelho.MaquinaDeLavarRoupas, "ML"),
    };

    static readonly Dictionary<string, (DispositivoHidro Tipo, string Sigla)> Dispositivos = new()
    {
        ["HID-CI"] = (DispositivoHidro.CaixaDeInspecao, "CI"),
        ["HID-CG"] = (DispositivoHidro.CaixaDeGordura, "CG"),
        ["HID-TQ"] = (DispositivoHidro.TuboDeQueda, "TQ"),
        ["HID-CP"] = (DispositivoHidro.CondutorPluvial, "CP"),
        ["HID-CA"] = (DispositivoHidro.CaixaDeAreia, "CA"),
    };
}

/// <summary>
/// O que o calculador encontrou na planta: os ambientes, os totais do
/// coletor, as contagens de aparelhos sem ambiente ou não reconhecidos e os
/// avisos.
/// </summary>
public sealed record LevantamentoHidro(
    IReadOnlyList<AmbienteHidro> Ambientes,
    double UhcDoColetor,
    int? DnDoColetor,
    double SomaDosPesos,
    double VazaoProvavelLs,
    int SemAmbiente,
    int AparelhosNaoReconhecidos,
    IReadOnlyList<string> Avisos);
