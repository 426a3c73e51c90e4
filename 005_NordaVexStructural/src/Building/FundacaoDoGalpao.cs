using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Building;

/// <summary>
/// A fundação de um dos galpões por <b>estacas</b>, a partir da <b>sondagem</b> do local: a
/// capacidade da estaca pelos métodos semiempíricos da NBR 6122 (Aoki-Velloso e Décourt-Quaresma),
/// a metragem pela reação de serviço e o bloco sobre as estacas (<see cref="BlocoSobreEstacas"/>).
/// </summary>
public static class FundacaoDoGalpao
{
    /// <summary>
    /// Quantas estacas e de que comprimento: para 2, 3 e 4 estacas, o menor comprimento (de metro em
    /// metro, de 3 m até 1 m antes do fim da sondagem) em que a maior reação de SERVIÇO, com o peso do
    /// bloco, cabe na capacidade à compressão e a menor, quando traciona, na capacidade à tração; fica
    /// o número com a menor metragem total (estacas × comprimento). As cargas ÚLTIMAS verificam a estaca
    /// e dimensionam o bloco. Sem sondagem, <c>null</c>; se nenhum conjunto passa, volta a fundação de
    /// 4 estacas até o fim da sondagem com a falha anotada na verificação.
    /// </summary>
    public static FundacaoProjetada? Dimensionar(
        ProjetoDeGalpao p, IReadOnlyList<(double N, double Vento)> servico,
        IReadOnlyList<(double N, double Vento)> ultimo, double ap, double bp)
    {
        var spt = p.Sondagem;
        if (spt is null || spt.Count <= 1) return null;
        return Dimensionar(spt, p.TipoDeEstaca, p.DiametroDaEstacaM, p.ConcretoDoPilar, p.AcoDaArmadura,
            servico, ultimo, ap, bp, numeros: null);
    }

    /// <summary>
    /// O mesmo dimensionamento, com a sondagem, o tipo e o diâmetro da estaca e os materiais dados;
    /// <paramref name="numeros"/> restringe os números de estacas tentados (nulo: 2, 3 e 4).
    /// </summary>
    public static FundacaoProjetada? Dimensionar(
        IReadOnlyList<LeituraSpt> spt, TipoDeEstaca tipo, double d, ConcreteGrade concreto, RebarGrade aco,
        IReadOnlyList<(double N, double Vento)> servico, IReadOnlyList<(double N, double Vento)> ultimo,
        double ap, double bp, IReadOnlyList<int>? numeros = null)
    {
        // At least two readings are needed to size a pile.
        if (spt is null || spt.Count <= 1) return null;
        // Piles stop 1 m above the deepest reading. If the boring is shallower than 4 m, no length
        // is tried and the fallback runs.
        double maxProf = spt.Max(x => x.ProfundidadeM) - 1.0;
        (int n, double metros, double reacaoMaxima, double reacaoMinima, double admC, double admT,
            CapacidadeDaEstaca aoki, CapacidadeDaEstaca decourt)? achada = null;
        foreach (int n in numeros ?? [2, 3, 4])
        {
            double s3 = 3.0 * d;
            var posicoes = BlocoSobreEstacas.Posicoes(n, s3);
            // Cap weight is 25 kN/m³ × plan × 0.8 m. Each side is the pile span plus d plus 0.3,
            // but never less than the column side plus 0.3. For example, with a 1.2 m by 0 m span,
            // d = 0.4 and ap = bp = 0.4, the cap is 1.9 × 0.7 m and weighs 26.6 kN.
            double peso = 25.0 * Math.Max(posicoes.Max(x => x.X) - posicoes.Min(x => x.X) + d + 0.3, ap + 0.3)
                * Math.Max(posicoes.Max(x => x.Y) - posicoes.Min(x => x.Y) + d + 0.3, bp + 0.3) * 0.8;
            // The cap weight is added to each service N. With no service cases both extremes are
            // 0, so the first length of 3 m passes.
            double reacaoMaxima = servico.SelectMany(c => BlocoSobreEstacas.Reacoes(n, s3, c.N + peso, c.Vento)).DefaultIfEmpty(0.0).Max();
            double reacaoMinima = servico.SelectMany(c => BlocoSobreEstacas.Reacoes(n, s3, c.N + peso, c.Vento)).DefaultIfEmpty(0.0).Min();
            // The small tolerance keeps the last whole-metre length even after floating-point
            // drift in l.
            for (double l = 3.0; l <= maxProf + 1e-9; l += 1.0)
            {
                var (ca, ot, aoki, decourt) = EstacaPeloSpt.Admissivel(spt, tipo, d, l);
                // A length is skipped when the worst compression exceeds the compressive capacity,
                // or when some pile is in tension beyond the tensile capacity. The first length
                // that passes is therefore the shortest for this n.
                if (reacaoMaxima > ca || reacaoMinima < 0 && -reacaoMinima > ot) continue;
                // Lengths only grow within this loop, so once n × l is no shorter than the best
                // total found so far, no later length of this n can win. A tie keeps the earlier,
                // smaller pile count.
                if (achada is { } a && n * l >= a.n * a.metros - 1e-9) break;
                achada = (n, l, reacaoMaxima, reacaoMinima, ca, ot, aoki, decourt);
                break;
            }
        }

        var ensaio = new ResultadoDaVerificacao
        {
            Peca = $"Estacas {EstacaPeloSpt.Nome(tipo)} ø{d * 100.0:0} cm",
            Perfil = "pela sondagem",
        };
        if (achada is not { } e)
        {
            // The fallback sizes 4 piles at the deepest allowed length, with a 3 m floor, so a
            // capacity is always reported.
            var (caG, otG, aokiG, decourtG) = EstacaPeloSpt.Admissivel(spt, tipo, d, Math.Max(3.0, maxProf));
            ensaio.Acrescentar("Capacidade geotécnica", "NBR 6122:2019 (Aoki-Velloso e Décourt-Quaresma)",
                servico.Select(c => c.N).DefaultIfEmpty(0.0).Max() / 4.0,
                caG, "kN", $"nem 4 estacas de {maxProf:0} m (o fim da sondagem) dão conta: aumente o diâmetro ou aprofunde a sondagem");
            var (blocoG, verificacaoDoBlocoG) = BlocoSobreEstacas.Dimensionar(4, d, ap, bp, [.. ultimo.Select(c => (c.N, c.Vento))], concreto, aco, null);
            var projeto = new FundacaoProjetada
            {
                Tipo = tipo, Diametro = d, Estacas = 4, Comprimento = Math.Max(3.0, maxProf),
                AdmissivelCompressao = caG, AdmissivelTracao = otG, Aoki = aokiG, Decourt = decourtG, ReacaoMaxima = 0, ReacaoMinima = 0,
                Bloco = blocoG,
                Verificacao = ensaio, VerificacaoDoBloco = verificacaoDoBlocoG,
            };
            return projeto;
        }
        ensaio.Acrescentar("Capacidade à compressão", "NBR 6122:2019 (Aoki-Velloso e Décourt-Quaresma)", e.reacaoMaxima, e.admC, "kN",
            $"{e.n} estacas de {e.metros:0} m: Aoki-Velloso {e.aoki.Total:0} kN (ponta {e.aoki.Ponta:0}, atrito {e.aoki.Lateral:0}), " +
            $"Décourt-Quaresma {e.decourt.Total:0} kN (ponta {e.decourt.Ponta:0}, atrito {e.decourt.Lateral:0}); a menor ÷ 2 = {e.admC:0} kN; " +
            $"maior reação de serviço {e.reacaoMaxima:0.#} kN (com o peso do bloco)");
        // The tension line is recorded only when some service case pulls a pile.
        if (e.reacaoMinima < 0)
        {
            ensaio.Acrescentar("Capacidade à tração", "NBR 6122:2019", -e.reacaoMinima, e.admT, "kN",
                $"o menor atrito ÷ 2 = {e.admT:0} kN; a estaca mais tracionada leva {-e.reacaoMinima:0.#} kN");
        }
        double s = 3.0 * d;
        // Ultimate reactions exclude the cap weight and use the chosen pile count and the 3d
        // spacing.
        double cargaUltima = ultimo.SelectMany(c => BlocoSobreEstacas.Reacoes(e.n, s, c.N, c.Vento)).DefaultIfEmpty(0.0).Max();
        foreach (var v in Nbr9062Precast.VerificarEstaca(d, e.metros, concreto, cargaUltima, 0.0, 0.0).Verificacoes)
        {
            ensaio.Acrescentar(v);
        }

        ensaio.Avisos.Add($"Pela sondagem: {e.n} estacas {EstacaPeloSpt.Nome(tipo)} ø{d * 100.0:0} cm × {e.metros:0} m por pilar, a menor " +
            "metragem que passa. Os métodos semiempíricos são estimativa: o projeto de fundações, com a sondagem completa e o critério do engenheiro geotécnico, é que define a estaca (NBR 6122).");
        var (bloco, verificacaoDoBloco) = BlocoSobreEstacas.Dimensionar(e.n, d, ap, bp, [.. ultimo.Select(c => (c.N, c.Vento))], concreto, aco);
        return new FundacaoProjetada
        {
            Tipo = tipo, Diametro = d, Estacas = e.n, Comprimento = e.metros,
            AdmissivelCompressao = e.admC, AdmissivelTracao = e.admT, Aoki = e.aoki, Decourt = e.decourt,
            ReacaoMaxima = e.reacaoMaxima, ReacaoMinima = e.reacaoMinima,
            Bloco = bloco, Verificacao = ensaio, VerificacaoDoBloco = verificacaoDoBloco,
        };
    }
}
