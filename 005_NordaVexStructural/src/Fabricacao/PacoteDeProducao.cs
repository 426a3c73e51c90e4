/*
 * Builds a production package from fabrication data and writes it as indented JSON. Montar makes
 * one order per assembly, one per piece that belongs to no assembly, one for connection plates and
 * bolts when either list is non-empty, and one for the precast column when present. It then
 * derives the batch code from a SHA-256 hash of the serialized orders plus the job name, so the
 * same orders for the same job give the same code. Numbers in texts use pt-BR formatting.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordaVex.Structural.Fabricacao;

/// <summary>O que precisa ser PRODUZIDO num local da obra (galpão ou pista do canteiro) — só isso, em
/// JSON estável. O *como produzir* (traço do concreto, posição de cada peça) fica no módulo de
/// fabricação, que recebe este pacote.</summary>
public sealed class PacoteDeProducao
{
    public const string Formato = "flex-producao";

    public static PacoteDeProducao Montar(FabricacaoDoGalpao f, string obra, string origem, DateTime quando) =>
        Montar(f.Conjuntos, f.Pecas, f.Chapas, f.Parafusos, f.Pilar, obra, origem, quando);

    public static PacoteDeProducao Montar(
        IReadOnlyList<ConjuntoDeFabricacao> conjuntos,
        IReadOnlyList<PecaDeFabricacao> pecas,
        IReadOnlyList<ChapaDeFabricacao> chapas,
        IReadOnlyList<ParafusoDeFabricacao> parafusos,
        ArmacaoDoPilar? pilar,
        string obra, string origem, DateTime quando)
    {
        var ordens = new List<OrdemDoPacote>();
        foreach (var c in conjuntos)
        {
            // Members are grouped by profile name, and mass is cut length times mass per metre;
            // for example, two 6 m members at 10 kg/m give 120 kg.
            var materiais = c.Membros.GroupBy(m => m.Perfil.Nome)
                .Select(g => Aco(g.First().Perfil.Nome, g.Sum(m => m.ComprimentoDeCorteM * m.Perfil.MassaPorMetro))).ToList();
            ordens.Add(new OrdemDoPacote($"{c.Marca} — {c.Descricao}", "un", c.Quantidade,
                $"{c.Membros.Count} barras, {c.ComprimentoM.ToString("0.##", Pt)} m × {c.AlturaM.ToString("0.##", Pt)} m, {c.MassaKg.ToString("N1", Pt)} kg cada.", materiais));
        }
        // Pieces linked to any assembly are skipped here, so each remaining piece gets its own
        // order showing its cut angles.
        foreach (var p in pecas.Where(p => p.Conjuntos.Count == 0))
            ordens.Add(new OrdemDoPacote($"{p.Marca} — {p.Descricao} ({p.PerfilNome}, L = {p.ComprimentoDeCorteM.ToString("0.###", Pt)} m)", "un", p.Quantidade,
                $"Corte {p.AnguloInicioGraus.ToString("0.#", Pt)}° / {p.AnguloFimGraus.ToString("0.#", Pt)}°.",
                new[] { Aco(p.PerfilNome, p.ComprimentoDeCorteM * p.MassaPorMetro) }));

        if (chapas.Count > 0 || parafusos.Count > 0)
        {
            var comps = new List<MaterialDaOrdem>();
            // Thickness is in metres and is scaled by 1000 for the label; for example, 0.0125
            // becomes "12,5 mm". Groups are sorted by thickness, and each group's mass is rounded
            // to 3 decimals.
            foreach (var e in chapas.GroupBy(ch => ch.Espessura).OrderBy(g => g.Key))
                comps.Add(new MaterialDaOrdem("", "Chapa de aço " + (e.Key * 1000).ToString("0.##", Pt) + " mm (ligações)", "kg", Math.Round(e.Sum(ch => ch.MassaTotalKg), 3)));
            foreach (var pa in parafusos)
                comps.Add(new MaterialDaOrdem("", pa.Descricao, "un", pa.Quantidade));
            ordens.Add(new OrdemDoPacote("Chapas e parafusos das ligações", "cj", 1,
                $"{chapas.Sum(ch => ch.Quantidade)} chapas com marca ({string.Join(", ", chapas.Select(ch => ch.Marca).Take(12))}{(chapas.Count > 12 ? "…" : "")}).", comps));
        }

        if (pilar is not null)
        {
            var comps = new List<MaterialDaOrdem> { new("", $"Concreto {pilar.Concreto} (pilar pré-moldado)", "m³", Math.Round(pilar.VolumeM3, 4)) };
            foreach (var ga in pilar.Posicoes.GroupBy(x => x.DiametroMm).OrderBy(g => g.Key))
                comps.Add(new MaterialDaOrdem("", "Aço CA-50 ø" + ga.Key.ToString("0.#", Pt) + " mm", "kg", Math.Round(ga.Sum(x => x.MassaKg), 3)));
            // Section sides are multiplied by 100 for centimetres; for example, 0.3 × 0.4 gives
            // "30×40".
            ordens.Add(new OrdemDoPacote($"Pilar pré-moldado {(pilar.B * 100).ToString("0", Pt)}×{(pilar.H * 100).ToString("0", Pt)} × {pilar.Comprimento.ToString("0.##", Pt)} m",
                "un", pilar.Quantidade, $"{pilar.MassaDeAcoKg.ToString("N1", Pt)} kg de aço por pilar; içamento a {pilar.Icamento.ToString("0.##", Pt)} m de cada ponta.", comps));
        }

        var pac = new PacoteDeProducao { Origem = origem, Obra = obra, Ordens = ordens };
        // The hash covers only the orders and the job name, not the origin. Keeping 12 hex
        // characters leaves 6 bytes of the digest.
        var lote = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(pac.Ordens) + "|" + obra))).Substring(0, 12);
        return new PacoteDeProducao { Origem = origem, Obra = obra, Ordens = ordens, Lote = "FC-" + lote };
    }

    /// <summary>
    /// The pt-BR culture writes a decimal comma and dot thousands separators in all texts.
    /// </summary>
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    private static MaterialDaOrdem Aco(string perfil, double kg) => new("", "Perfil " + perfil, "kg", Math.Round(kg, 3));

    [JsonPropertyName("formato")] public string FormatoDoArquivo { get; init; } = Formato;
    [JsonPropertyName("versao")] public int Versao { get; init; } = 1;
    [JsonPropertyName("origem")] public string Origem { get; init; } = "";
    [JsonPropertyName("obra")] public string Obra { get; init; } = "";
    [JsonPropertyName("lote")] public string Lote { get; init; } = "";
    [JsonPropertyName("ordens")] public IReadOnlyList<OrdemDoPacote> Ordens { get; init; } = Array.Empty<OrdemDoPacote>();

    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public string ParaJson() => JsonSerializer.Serialize(this, Opcoes);
}
