namespace NordaVex.Core.Hidro;

using NordaVex.Core.Building;

/// <summary>
/// O sistema hidro-sanitário do projeto: agrupa os aparelhos pelos ambientes e
/// dimensiona os ramais todos de uma vez.
/// </summary>
public static class Hidrossanitario
{
    /// <summary>
    /// Levanta o sistema a partir do modelo: toma os <b>aparelhos</b> do seu
    /// catálogo, agrupa-os pelo
    /// ambiente em que cada um está e dimensiona os ramais de uma vez — ramal de
    /// esgoto + ventilação por ambiente; coletor, subcoletor e ramal de água fria
    /// pelo total da casa. É o que transforma os pontos do desenho no projeto
    /// hidro-sanitário. Um pavimento (se dado) restringe a ele os aparelhos.
    /// </summary>
    public static LevantamentoHidro Levantar(BuildingModel modelo, Level? pavimento = null)
    {
        IEnumerable<BuildingElement> elementos = pavimento is null ? modelo.Elementos : modelo.Do(pavimento);
        // A camada é comparada por texto exato; pontos de outra camada nem são contados nos
        // avisos.
        var pontos = elementos.OfType<DeviceElement>().Where(p => p.Tipo.Camada == "FLEX-HIDRAULICA").ToList();
        var observacoes = new List<string>();

        // Conta como fora do catálogo só o ponto que não é aparelho nem dispositivo; um
        // dispositivo não é avisado, mas também não entra na soma.
        int semAparelho = pontos.Count(p => AparelhosDoCatalogo.De(p.Tipo) is null && AparelhosDoCatalogo.DispositivoDe(p.Tipo) is null);
        if (semAparelho > 0)
            observacoes.Add($"{semAparelho} ponto(s) de tipo criado à mão não entram na conta (só os aparelhos do catálogo do NordaVex).");
        int semAmbiente = pontos.Count(p => p.Ambiente.Length == 0);
        if (semAmbiente > 0)
            observacoes.Add($"{semAmbiente} aparelho(s) sem ambiente: ficam juntos em \"Sem ambiente\". Use RECONHECER no quadro de cargas ou nomeie os cômodos.");
        // Só os aparelhos do catálogo entram na soma.
        var aparelhos = pontos.Select(p => (Ponto: p, Ap: AparelhosDoCatalogo.De(p.Tipo)))
            .Where(x => x.Ap is not null).ToList();
        // Aparelhos sem ambiente ficam num grupo comum; a chave ignora maiúsculas, então "Sala" e
        // "sala" somam juntos no mesmo ambiente.
        var grupos = aparelhos.GroupBy(x => x.Ponto.Ambiente.Length > 0 ? x.Ponto.Ambiente : "Sem ambiente",
            StringComparer.CurrentCultureIgnoreCase);

        var ambientes = new List<AmbienteHidro>();
        foreach (var g in grupos.OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            var lista = g.Select(x => x.Ap!.Value).ToList();
            double soma = lista.Sum(a => Esgoto.DoAparelho(a).Uhc);
            double peso = lista.Sum(a => AguaFria.PesoRelativoDeReferencia(a, false));
            int caixa = lista.Max(a => Esgoto.DoAparelho(a).MaiorDesconector);
            // Com vaso no ambiente, o ramal de ventilação é dimensionado de outra forma.
            bool baciaNoAmbiente = lista.Contains(Aparelho.BaciaSanitaria);
            ambientes.Add(new AmbienteHidro(
                g.Key, lista, soma,
                Esgoto.DnDoRamalDeEsgoto(soma),
                caixa,
                peso,
                AguaFria.VazaoProvavelClassicaLs(peso),
                Esgoto.DnDoRamalDeVentilacao(soma, baciaNoAmbiente)));
        }

        // A UHC da casa sai do conjunto de listas por ambiente, não da soma das UHC de cada um,
        // por isso pode diferir de somar UhcTotal.
        double uhcTotal = Esgoto.UhcResidencialDoColetor(ambientes.Select(a => a.Aparelhos));
        double pesoTotal = ambientes.Sum(a => a.SomaDosPesos);
        // Ramal nulo quer dizer soma acima da faixa da tabela; o ambiente continua na lista e só
        // recebe o aviso.
        foreach (var a in ambientes.Where(a => a.DnDoRamalDeEsgoto is null))
            observacoes.Add($"{a.Nome}: {a.UhcTotal:0.#} UHC passa de 160 — fora da Tabela 5.");

        return new LevantamentoHidro(
            ambientes,
            uhcTotal, Esgoto.DnDoSubcoletor(uhcTotal, 0.01),
            pesoTotal, AguaFria.VazaoProvavelClassicaLs(pesoTotal),
            semAmbiente, semAparelho,
            observacoes);
    }
}
