/*
 * Builds a floor's logical survey from the model's device and network elements. Levantar keeps the
 * devices whose layer is network or automation and whose floor matches, and groups them into one
 * row per room name. Each row counts device symbols, adds area and the distance to the nearest
 * Wi-Fi point when a drawn room matches, and may add warnings. Rack, hub and cable totals then
 * come from the whole model, and everything is returned as one LevantamentoLogico.
 */
namespace NordaVex.Core.Rede;

using System.Globalization;
using System.Text;
using NordaVex.Core.Building;
using NordaVex.Core.Quantities;

/// <summary>Levantamento lógico de um pavimento: o que existe, em cada ambiente, e o que a configuração do modelo implica.</summary>
public static class LogicaDoModelo
{
    /// <summary>Raio de referência usado na previsão de Wi-Fi, em metros. É uma referência de mercado para ponto de acesso em ambiente residencial, não uma regra de norma conferida — o programa o exibe como tal.</summary>
    public const double RaioDoWifiM = 8.0;

    /// <summary>
    /// Shared row for every device with an empty Ambiente; unless a drawn room has this exact name,
    /// the row gets zero area and no Wi-Fi distance.
    /// </summary>
    public const string SemAmbiente = "Sem ambiente";

    /// <summary>
    /// Matched as substrings of the accent-free lowercase room name, so "Quarto 2" or "Suíte
    /// Master" count as rooms expected to have a data point.
    /// </summary>
    private static readonly string[] AmbientesDeDados = { "quarto", "suite", "dormitorio", "sala", "escritorio", "office" };

    /// <summary>
    /// metrosPorUnidade turns drawing units into metres: lengths are multiplied once and areas
    /// twice, so an area of 120000 at 0.01 gives 12 m².
    /// </summary>
    public static LevantamentoLogico Levantar(BuildingModel modelo, IEnumerable<Room> ambientes, double metrosPorUnidade, string pavimentoAtual)
    {
        var avisos = new List<string>();
        var todos = modelo.Elementos.OfType<DeviceElement>().ToList();
        // Rooms with an empty name are dropped, so they neither make rows nor supply area.
        var salas = ambientes.Where(s => s.Nome.Length > 0).ToList();

        int Contar(IEnumerable<DeviceElement> lote, SymbolKind simbolo)
            => lote.Count(p => p.Tipo.Simbolo == simbolo);

        // Floor names are compared ignoring case, and only Wi-Fi points on this floor are used as
        // coverage sources.
        bool IsWifi(DeviceElement p) => p.Tipo.Simbolo == SymbolKind.PontoWifi && string.Equals(p.Pavimento, pavimentoAtual, StringComparison.OrdinalIgnoreCase);
        var apsNaPlanta = todos.Where(IsWifi).ToList();

        // Adds up, in metres, the lengths of all network elements in the model whose type id
        // matches, whatever their floor.
        double CabixKm(string tipoId) => modelo.Elementos.OfType<NetworkElement>()
            .Where(r => string.Equals(r.Tipo.Id, tipoId, StringComparison.OrdinalIgnoreCase))
            .Sum(r => r.Comprimento * metrosPorUnidade);

        var estaAQuantidade = new List<AmbienteLogico>();
        // Row names come from named rooms plus every room name that network or automation devices
        // on this floor cite, merged ignoring case, so a device naming a room not drawn still gets
        // a row with zero area.
        var logicosDoPavimento = todos.Where(p => IsLogico(p) && string.Equals(p.Pavimento, pavimentoAtual, StringComparison.OrdinalIgnoreCase)).ToList();
        var nomes = salas.Select(s => s.Nome)
            .Concat(logicosDoPavimento.Select(NomeDoAmbiente))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase);

        foreach (var nome in nomes)
        {
            var lote = logicosDoPavimento.Where(p => string.Equals(NomeDoAmbiente(p), nome, StringComparison.CurrentCultureIgnoreCase)).ToList();
            // If two drawn rooms share a name ignoring case, only the first one gives area and
            // distance; devices still merge into the one row.
            var sala = salas.FirstOrDefault(s => string.Equals(s.Nome, nome, StringComparison.CurrentCultureIgnoreCase));

            double? distanciaMax = null;
            // The distance runs from the room centre to the nearest access point on this floor;
            // 900 units at 0.01 gives 9 m, above the 8 m reference, so the warning below fires.
            if (sala is not null && apsNaPlanta.Count > 0)
                distanciaMax = apsNaPlanta.Min(p => p.Posicao.DistanceTo(sala.Centro)) * metrosPorUnidade;

            var ambiente = new AmbienteLogico(
                nome,
                sala is null ? 0 : sala.Area * metrosPorUnidade * metrosPorUnidade,
                Contar(lote, SymbolKind.PontoDeDados), Contar(lote, SymbolKind.PontoDeTv), Contar(lote, SymbolKind.PontoWifi),
                Contar(lote, SymbolKind.CameraCftv), Contar(lote, SymbolKind.Interfone), Contar(lote, SymbolKind.SensorDeAlarme),
                Contar(lote, SymbolKind.ModuloDeAutomacao), Contar(lote, SymbolKind.SensorDePresenca), Contar(lote, SymbolKind.MotorDeCortina),
                distanciaMax);
            estaAQuantidade.Add(ambiente);

            var normalizado = Normalizar(nome);
            // Keyed to the room's name, not to its devices: the Dados count of 0 is what raises
            // the warning.
            if (AmbientesDeDados.Any(normalizado.Contains) && ambiente.Dados == 0)
                avisos.Add($"{nome}: ambiente de permanência sem ponto de dados (RJ45) — prática de mercado, não exigência de norma conferida.");
            if (normalizado.Contains("sala") && ambiente.Tv == 0)
                avisos.Add($"{nome}: sem ponto de TV.");
            if (distanciaMax is { } d && d > RaioDoWifiM && sala is not null)
                avisos.Add($"{nome}: a {d:0.0} m do ponto de acesso mais perto — acima do raio de referência de {RaioDoWifiM:0} m (indicativo, sem contar paredes).");
        }

        // These counts and the warnings below use every device in the model, not only those on the
        // current floor.
        var racks = todos.Count(p => p.Tipo.Simbolo == SymbolKind.RackDeRede);
        var centrais = todos.Count(p => p.Tipo.Simbolo == SymbolKind.CentralDeAutomacao);
        var pontosDeRede = todos.Count(p => p.Tipo.Simbolo is SymbolKind.PontoDeDados or SymbolKind.PontoWifi or SymbolKind.CameraCftv);
        if (pontosDeRede > 0 && racks == 0)
            avisos.Add($"Há {pontosDeRede} ponto(s) de dados, Wi-Fi ou CFTV e nenhum rack / centro de distribuição lançado (RACK).");
        var pontosDeAutomacao = todos.Count(p => p.Tipo.Simbolo is SymbolKind.ModuloDeAutomacao or SymbolKind.SensorDePresenca or SymbolKind.MotorDeCortina);
        if (pontosDeAutomacao > 0 && centrais == 0)
            avisos.Add($"Há {pontosDeAutomacao} dispositivo(s) de automação e nenhuma central lançada.");
        // Fires when this floor has no Wi-Fi point while the model has data points on any floor.
        if (apsNaPlanta.Count == 0 && todos.Any(p => p.Tipo.Simbolo == SymbolKind.PontoDeDados))
            avisos.Add("Nenhum ponto de acesso Wi-Fi lançado neste pavimento: a cobertura não pôde ser avaliada.");

        return new LevantamentoLogico(
            estaAQuantidade, racks, centrais,
            CabixKm("RED-CABO-CAT6"), CabixKm("RED-CABO-RG6"), avisos);
    }

    private static string NomeDoAmbiente(DeviceElement p) => p.Ambiente.Length > 0 ? p.Ambiente : SemAmbiente;

    private static bool IsLogico(DeviceElement p) => p.Tipo.Camada is "FLEX-REDE" or "FLEX-AUTOMACAO";

    /// <summary>
    /// FormD splits a letter such as "ç" into "c" plus a combining mark; dropping the marks keeps
    /// only the base letters.
    /// </summary>
    private static string Normalizar(string s)
    {
        // Sem acentos, em minúsculas, para comparar "Escritório" com "escritorio".
        var d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}
