using NordaVex.Core.Building;

namespace NordaVex.Core.Climatizacao;

/// <summary>
/// Liga o modelo ao cálculo: cada ponto de ar lançado no projeto carrega um
/// ambiente; tirando a área do ambiente direto do desenho, o FLEX escolhe o
/// aparelho.
/// </summary>
public static class CargaTermicaDoModelo
{
    /// <summary>
    /// Groups the air points by room name, in case-insensitive culture order, and sizes each room
    /// that has a drawn area. Rooms with no name or no area get a note instead of an entry.
    /// </summary>
    public static LevantamentoClimatizacao Levantar(
        BuildingModel modelo,
        IReadOnlyDictionary<string, double> areaM2PorAmbiente)
    {
        List<string> observacoes = new();
        List<DeviceElement> pontos = modelo.Elementos
            .OfType<DeviceElement>()
            .Where(p => p.Tipo.Simbolo == SymbolKind.PontoDeAr)
            .ToList();
        List<AmbienteClimatizado> ambientes = new();

        foreach (var grupo in pontos.GroupBy(p => p.Ambiente)
                               .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            string nome = grupo.Key.Length > 0 ? grupo.Key : "Sem ambiente";
            // Points with an empty room name are counted in a note only. With no area there is no
            // load, so they add nothing to the total.
            if (grupo.Key.Length == 0)
            {
                observacoes.Add(
                    $"{grupo.Count()} ponto(s) de ar sem ambiente: sem a área não há carga. Use RECONHECER no quadro de cargas.");
                continue;
            }
            // A room that is missing from the map, or has zero or negative area, is skipped with a
            // note. This keeps the load estimate from running on a meaningless area.
            if (!areaM2PorAmbiente.TryGetValue(grupo.Key, out double areaM2) || areaM2 <= 0)
            {
                observacoes.Add($"{nome}: não achei a área do ambiente no desenho (AMBIENTES).");
                continue;
            }

            // A ocupação pode ter sido lançada na planta: vale a primeira do grupo que a tiver.
            var (ocupacaoPadrao, equipamentoPadraoW) = OcupacaoPadrao.Para(grupo.Key);
            // The first point with a positive occupancy wins. If no point has one, the room type's
            // default is used.
            int pessoas = grupo.Select(p => p.Pessoas).FirstOrDefault(x => x > 0, ocupacaoPadrao);
            // Extra equipment from every point in the room adds to the type's default. It does not
            // replace it.
            double equipamentoW = equipamentoPadraoW + grupo.Sum(p => p.EquipamentosExtraW);
            // A single point marked with afternoon sun puts the whole room under sunset exposure.
            Insolacao insolacao = grupo.Any(p => p.SolDaTarde) ? Insolacao.Tarde : Insolacao.Manha;

            CargaTermicaDoAmbiente carga = CargaTermica.Estimar(areaM2, pessoas, equipamentoW, insolacao);

            // Cada aparelho atende uma parte igual do ambiente.
            double porAparelho = carga.BtuH / grupo.Count();
            // Takes the first commercial capacity, in list order, that covers the per-unit load.
            // It is null when none does.
            int? comercial = CargaTermica.CapacidadesComerciais.Where(c => c >= porAparelho).Cast<int?>()
                .FirstOrDefault();
            if (comercial is null)
            {
                observacoes.Add(
                    $"{nome}: {porAparelho:0} BTU/h por aparelho passa do maior split — use mais pontos ou projeto específico.");
            }

            // The room is listed even when no commercial size fits, with a null size, so its load
            // still counts toward the total.
            ambientes.Add(new AmbienteClimatizado(
                nome, grupo.Count(), carga, porAparelho, comercial));
        }

        // This note appears only when the model has no air point at all.
        if (pontos.Count == 0)
        {
            observacoes.Add("Não há ponto de ar lançado. Use PONTOAR.");
        }

        // The total sums only the rooms listed, so skipped rooms add nothing.
        return new LevantamentoClimatizacao(ambientes, ambientes.Sum(a => a.Carga.BtuH), observacoes);
    }
}
