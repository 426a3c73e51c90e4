namespace NordaVex.Core.Gas;

/// <summary>Um trecho da rede de gás já dimensionado.</summary>
/// <param name="Nome">Identificação do trecho.</param>
/// <param name="DiametroNominalMm">Diâmetro nominal do tubo adotado (mm).</param>
/// <param name="DiametroInternoMm">Diâmetro interno do tubo adotado (mm).</param>
/// <param name="VazaoNm3H">Vazão de gás (Nm³/h).</param>
/// <param name="ComprimentoTotalM">Comprimento com equivalência (m).</param>
/// <param name="PressaoInicialKPa">Pressão no início do trecho (kPa).</param>
/// <param name="PressaoFinalKPa">Pressão no fim do trecho (kPa).</param>
/// <param name="VelocidadeMs">Velocidade do gás na pressão de operação (m/s).</param>
public sealed record TrechoDimensionado(
    string Nome,
    int DiametroNominalMm,
    double DiametroInternoMm,
    double VazaoNm3H,
    double ComprimentoTotalM,
    double PressaoInicialKPa,
    double PressaoFinalKPa,
    double VelocidadeMs);

/// <summary>Resultado do dimensionamento de uma rede de gás.</summary>
/// <param name="Trechos">Trechos na ordem recebida.</param>
/// <param name="Atende">Perda dentro do limite.</param>
/// <param name="Avisos">Avisos do dimensionamento.</param>
public sealed record ResultadoDaRedeDeGas(
    IReadOnlyList<TrechoDimensionado> Trechos,
    bool Atende,
    IReadOnlyList<string> Avisos);

/// <summary>Dimensionamento de rede de gás (NBR 15526).</summary>
public static class RedeDeGas
{
    /// <summary>
    /// Dimensiona uma árvore de trechos (do ramal ao ponto mais distante) adotando o menor
    /// diâmetro do catálogo que mantém todos os aparelhos dentro da perda máxima admitida.
    /// </summary>
    /// <param name="trechos">Trechos da rede; cada um referencia o trecho pai pelo nome.</param>
    /// <param name="gas">Tipo de gás.</param>
    /// <param name="pressaoDeOperacaoKPa">Pressão de operação (kPa).</param>
    /// <param name="perdaMaximaFracao">Fração máxima de queda de pressão (0,10 = 10 %).</param>
    public static ResultadoDaRedeDeGas Dimensionar(
        IReadOnlyList<TrechoDeGas> trechos,
        TipoDeGas gas,
        double pressaoDeOperacaoKPa,
        double perdaMaximaFracao = 0.10)
    {
        var avisos = new List<string>();
        if (pressaoDeOperacaoKPa > 150.0) // NBR 15526, 6.2
            avisos.Add($"Pressão de {pressaoDeOperacaoKPa:0.#} kPa acima do máximo da rede (150 kPa, 6.2).");

        int n = trechos.Count;
        // Segment names must be unique, because ToDictionary throws on a duplicate.
        var indice = trechos.Select((t, i) => (t.Nome, i)).ToDictionary(x => x.Nome, x => x.i);

        // nivel[i] – índice, no catálogo de tubos, do tubo adotado para o trecho i.
        var nivel = new int[n];
        var tubos = Nbr15526.TubosDeCobre;
        for (int i = 0; i < n; i++)
        {
            // The search stops at the largest tube even if the speed is still above 20 m/s.
            double q = Nbr15526.Vazao(trechos[i].PotenciaAdotadaKcalH, gas);
            // Velocidade acima de 20 m/s: usa-se um tubo de maior diâmetro.
            while (nivel[i] < tubos.Length - 1 &&
                   Nbr15526.Velocidade(q, Nbr15526.KPaParaKgfCm2(pressaoDeOperacaoKPa), tubos[nivel[i]].InternoMm) > 20.0)
                nivel[i]++;
        }

        var r = Calcular();
        bool conv = false;
        // Cada passo sobe o tubo de um trecho; o número máximo de passos é a própria soma dos níveis possíveis.
        for (int passo = 0; passo < n * tubos.Length + 1; passo++)
        {
            int subir = -1;
            // Only the first leaf over its limit is handled in each pass. One tube is raised, then
            // all pressures are recomputed before leaves are checked again.
            for (int i = 0; i < n && subir == -1; i++)
            {
                if (trechos.Any(t => t.Pai == trechos[i].Nome)) continue; // só as folhas aferem o ponto mais distante
                // Leaves that feed an appliance use perdaMaximaFracao and the others allow 30 %.
                // For example, at 2.8 kPa with 0.10 the limit is 0.28 kPa, or 0.84 kPa for a
                // non-appliance leaf.
                double limite = pressaoDeOperacaoKPa * (trechos[i].AlimentaAparelho ? perdaMaximaFracao : 0.30);
                // The 1e-9 tolerance keeps floating-point noise from forcing an extra tube size on
                // a leaf that sits exactly at the limit.
                if (pressaoDeOperacaoKPa - r[i].PressaoFinalKPa <= limite + 1e-9) continue;
                // Sobe o trecho do caminho que mais perde pressão e ainda tem diâmetro para subir.
                int melhor = -1;
                double melhorPerda = -1;
                // This walks from the failing leaf up through each parent to the root. A leaf with
                // no parent only considers itself. Only a segment below the catalogue's largest
                // tube can be chosen, and among those the one with the largest pressure loss wins.
                for (int cursor = i; ; cursor = indice[trechos[cursor].Pai!])
                {
                    double perda = r[cursor].PressaoInicialKPa - r[cursor].PressaoFinalKPa;
                    if (nivel[cursor] < tubos.Length - 1 && perda > melhorPerda)
                    {
                        melhorPerda = perda;
                        melhor = cursor;
                    }
                    if (trechos[cursor].Pai == null) break;
                }
                if (melhor < 0)
                {
                    avisos.Add($"{trechos[i].Nome}: nem o maior tubo do catálogo segura a perda de {perdaMaximaFracao:P0}.");
                    subir = -2;
                }
                else
                {
                    nivel[melhor]++;
                    subir = melhor;
                }
            }

            // No leaf exceeds its limit, so the sizing has converged.
            if (subir == -1) { conv = true; break; }
            if (subir == -2) break; // nem o maior tubo do catálogo atende à perda máxima
            r = Calcular();
        }

        // Any warning makes the result fail, including the 150 kPa pressure warning, even when
        // sizing converged.
        bool atende = conv && avisos.Count == 0;
        return new ResultadoDaRedeDeGas(r, atende, avisos);

        // Calcula as pressões de todos os trechos, partindo do ramal em direção às folhas.
        TrechoDimensionado[] Calcular()
        {
            var r = new TrechoDimensionado[n];
            double Recursiva(int i)
            {
                // Results are memoized, so each segment is computed once and its parent always
                // before it.
                if (r[i] != null) return r[i].PressaoFinalKPa; // já calculado
                var t = trechos[i];
                // A root segment starts at the operating pressure, and a child starts at its
                // parent's final pressure.
                double pIni = t.Pai == null ? pressaoDeOperacaoKPa : Recursiva(indice[t.Pai]);
                var tubo = tubos[nivel[i]];
                var (eq90, eq45, eqTe) = Nbr15526.ComprimentoEquivalente(tubo.NominalMm);
                double comp = t.ComprimentoM + t.Cotovelos90 * eq90 + t.Cotovelos45 * eq45 + t.Tes * eqTe;
                double q = Nbr15526.Vazao(t.PotenciaAdotadaKcalH, gas);
                // Zero length or zero flow gives no friction loss.
                double perda = comp > 0 && q > 0 ? Nbr15526.PerdaDeCarga(gas, pressaoDeOperacaoKPa, q, tubo.InternoMm, comp) : 0;
                // A vertical run changes the final pressure by a gain, according to its height and
                // direction.
                double ganho = t.AlturaVerticalM != 0 ? Nbr15526.GanhoNoTrechoVertical(gas, t.AlturaVerticalM, t.Ascendente) : 0;
                double pFin = pIni - perda + ganho;
                r[i] = new TrechoDimensionado(t.Nome, tubo.NominalMm, tubo.InternoMm, q, comp, pIni, pFin,
                    Nbr15526.Velocidade(q, Nbr15526.KPaParaKgfCm2(pressaoDeOperacaoKPa), tubo.InternoMm));
                return pFin;
            }

            for (int i = 0; i < n; i++) Recursiva(i);
            return r.Select(x => x).ToArray();
        }
    }
}
