namespace NordaVex.Core.Eletrica;

/// <summary>Circuitos alocados, carga de cada fase e grau de desequilíbrio entre elas.</summary>
public sealed record DistribuicaoDeFases(
    IReadOnlyList<CircuitoNaFase> Circuitos,
    IReadOnlyList<CargaPorFase> Cargas,
    double DesequilibrioPercentual);

public sealed record CircuitoNaFase(DimensionamentoDoCircuito Dimensionamento, string Fases);

public sealed record CargaPorFase(string Fase, double VA);

/// <summary>Acomoda os circuitos nas fases de forma gulosa: cada carga entra inteira
/// na fase menos carregada, circuitos na tensão entre fases dividem a carga ao meio entre a de menor
/// e a segunda de menor carga. O desequilíbrio é a diferença entre a maior e a menor carga, relativa à média.</summary>
public static class FasesDoQuadro
{
    private static readonly string[] Nomes = ["R", "S", "T"];

    public static DistribuicaoDeFases Distribuir(IReadOnlyList<DimensionamentoDoCircuito> circuitos, DadosDaEntrada entrada)
    {
        int fases = entrada.Fases;
        var carga = new double[fases];
        var alocados = new List<CircuitoNaFase>();

        // Largest loads are placed first so the smaller ones can even out the phases. The
        // tie-break on circuit number keeps the result repeatable.
        foreach (var item in circuitos.OrderByDescending(c => c.Carga.PotenciaVA).ThenBy(c => c.Carga.Circuito.Numero))
        {
            double va = item.Carga.PotenciaVA;
            // A circuit counts as two-phase when its voltage reaches the line-to-line voltage,
            // with 1 V of tolerance. A single-phase supply never splits.
            bool bifasico = fases >= 2 && item.Carga.Circuito.TensaoV >= entrada.TensaoEntreFasesV - 1;
            if (bifasico)
            {
                // Takes the two least loaded phases, then re-sorts them by index so the label
                // always reads in R, S, T order, e.g. "R-S" and never "S-R".
                int[] fixadas = Enumerable.Range(0, fases).OrderBy(i => carga[i]).Take(2).OrderBy(i => i).ToArray();
                foreach (int i in fixadas)
                    carga[i] += va / 2;
                alocados.Add(new CircuitoNaFase(item, $"{Nomes[fixadas[0]]}-{Nomes[fixadas[1]]}"));
                continue;
            }

            // OrderBy is stable, so on a tie the lowest-index phase wins.
            int menor = Enumerable.Range(0, fases).OrderBy(i => carga[i]).First();
            carga[menor] += va;
            alocados.Add(new CircuitoNaFase(item, Nomes[menor]));
        }

        double media = carga.Average();
        // Example: loads 3000, 2000 and 1000 VA give a mean of 2000 and (3000-1000)/2000*100 =
        // 100%. With no load at all the result is 0.
        double desequilibrio = media > 0 ? (carga.Max() - carga.Min()) / media * 100.0 : 0;

        return new DistribuicaoDeFases(
            alocados.OrderBy(c => c.Dimensionamento.Carga.Circuito.Numero).ToList(),
            carga.Select((v, i) => new CargaPorFase(Nomes[i], v)).ToList(),
            desequilibrio);
    }
}
