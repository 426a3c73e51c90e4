using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Hidro;

/// <summary>
/// O levantamento do ESGOTO do edifício (NBR 8160): os aparelhos ligados, os tubos de esgoto, os tubos de queda,
/// as caixas de inspeção e de gordura e os avisos do que a norma pede. Em cada pavimento a tubulação de esgoto
/// vira um <see cref="GrafoDeTubos"/> e cada aparelho segue o menor caminho até um SUMIDOURO - o tubo de queda,
/// a caixa de inspeção ou a caixa de gordura. Pelo caminho somam-se o UHC de cada trecho, o DN mínimo dos
/// aparelhos e o fundo do ramal (declividade mínima de cada trecho).
/// </summary>
public static class EsgotoDoModelo
{
    /// <summary>Tolerância para ligar a ponta de um tubo a outro tubo ou a um dispositivo (0,10 m).</summary>
    public const double ToleranciaDeLigacaoM = 0.1;

    /// <summary>Distância até a qual tubos de queda de pavimentos diferentes são a mesma prumada e recebem o
    /// mesmo nome (0,30 m).</summary>
    public const double ToleranciaDaPrumadaM = 0.3;

    /// <summary>Distância máxima entre dispositivos de inspeção (norma 4.2.6.2-a): 25 m.</summary>
    public const double DistanciaMaximaEntreInspecoesM = 25.0;

    /// <summary>Distância máxima, pelo caminho da tubulação, entre a bacia sanitária e o dispositivo de inspeção
    /// (norma 4.2.6.2-c): 10,00 m.</summary>
    public const double DistanciaMaximaDoRamalM = 10.0;

    /// <summary>Profundidade máxima da caixa de inspeção: mais fundo, é poço de visita (norma 5.1.5.3).</summary>
    public const double ProfundidadeMaximaDaCaixaM = 1.0;

    /// <summary>
    /// Levanta o esgoto do edifício. A tubulação de esgoto são os elementos de rede do sistema Esgoto com dois ou
    /// mais pontos; os aparelhos e os dispositivos (tubo de queda, caixa de inspeção, caixa de gordura) são os
    /// <see cref="DeviceElement"/>. Sem <paramref name="dados"/>, o fundo do ramal no aparelho fica a 0,20 m
    /// abaixo do piso.
    /// </summary>
    public static LevantamentoDoEsgoto Levantar(
        BuildingModel modelo,
        DrawingUnit unidade,
        DadosDoEsgoto? dados = null)
    {
        dados ??= new DadosDoEsgoto(0.2);
        var porPavimento = modelo.Elementos.GroupBy(e => e.Pavimento).ToList();

        var m = MeasurementUnits.MetrosPorUnidade(unidade);
        // Tolerances are given in metres and turned into drawing units, so 0,10 m in a drawing in
        // millimetres is 100 units.
        var tolerancia = ToleranciaDeLigacaoM / m;
        var avisos = new List<string>();
        var aparelhos = new List<AparelhoLigado>();
        var tubos = new List<TuboDoEsgoto>();
        var distancias = new List<DistanciaDeInspecao>();
        var sumidourosDoModelo = new List<Sumidouro>();
        var demaisDeTubo = 0;
        // Names are given over the whole model before the floor loop, so a stack at the same point
        // on several floors keeps one name and can be summed as one riser below.
        var nomes = NomearDispositivos(modelo, m);

        foreach (var grupo in porPavimento)
        {
            var redes = grupo.OfType<NetworkElement>()
                .Where(t => AparelhosDoCatalogo.SistemaDaRede(t.Tipo) == SistemaDeRede.Esgoto && t.Caminho.Count >= 2)
                .ToList();
            var dvs = grupo.OfType<DeviceElement>().ToList();
            var aparelhosDoGrupo = dvs.Where(p => AparelhosDoCatalogo.De(p.Tipo) is not null).ToList();
            var sumidourosDoGrupo = dvs.Where(p => AparelhosDoCatalogo.DispositivoDe(p.Tipo)
                is DispositivoHidro.TuboDeQueda or DispositivoHidro.CaixaDeInspecao or DispositivoHidro.CaixaDeGordura).ToList();
            if (aparelhosDoGrupo.Count == 0 && sumidourosDoGrupo.Count == 0 && redes.Count == 0)
                continue;

            var grafo = GrafoDeTubos.Construir(redes, aparelhosDoGrupo.Select(a => a.Posicao)
                .Concat(sumidourosDoGrupo.Select(c => c.Posicao)), tolerancia);
            var noDeAparelho = aparelhosDoGrupo.ToDictionary(a => a, p => grafo.No(p.Posicao));
            var noDeSumidouro = sumidourosDoGrupo.ToDictionary(c => c, c => grafo.No(c.Posicao));
            var arestas = grafo.Arestas;

            // Mudança de direção de 90° num trecho: a norma pede peças de até 45°.
            foreach (var t in redes)
                for (var i = 1; i < t.Caminho.Count - 1; i++)
                    if (GrafoDeTubos.Giro(t.Caminho[i - 1], t.Caminho[i], t.Caminho[i + 1]) >= 67.5)
                        demaisDeTubo++;

            // Um sumidouro por tubo de queda, caixa de inspeção ou caixa de gordura, na ordem da planta.
            var sumidouros = new List<Sumidouro>();
            // Sorting by X then Y keeps the sink order stable, so equal-distance ties and the
            // listing come out the same on each run.
            foreach (var c in sumidourosDoGrupo.OrderBy(c => c.Posicao.X).ThenBy(c => c.Posicao.Y))
                sumidouros.Add(new Sumidouro
                {
                    Tipo = AparelhosDoCatalogo.DispositivoDe(c.Tipo)!.Value,
                    Pavimento = grupo.Key,
                    Posicao = c.Posicao,
                    No = noDeSumidouro[c],
                    Nome = nomes[c.Id],
                });
            sumidourosDoModelo.AddRange(sumidouros);

            // MenorCaminho runs from all sinks at once, so each node gets its distance to the
            // nearest sink (raiz), the edge it came in through (anterior) and the sink node it
            // reached (origem). A fixture goes to the closest sink on its floor's pipes, never to
            // one on another floor.
            var (raiz, anterior, origem) = grafo.MenorCaminho(
                sumidouros.Select(s => s.No).ToList());
            foreach (var a in aparelhosDoGrupo.OrderBy(d => d.Ambiente).ThenBy(d => d.Posicao.X))
            {
                var aparelho = AparelhosDoCatalogo.De(a.Tipo)!.Value;
                var sigla = AparelhosDoCatalogo.Sigla(a.Tipo)!;
                var ambiente = a.Ambiente.Length > 0 ? a.Ambiente : "Sem ambiente";
                var no = noDeAparelho[a];

                // An infinite distance or a negative origin means the fixture's node has no pipe
                // path to any sink. It is still listed, with no destination, zero distance and
                // zero depth, and it adds no UHC anywhere.
                if (double.IsPositiveInfinity(raiz[no]) || origem[no] < 0)
                {
                    aparelhos.Add(new AparelhoLigado(grupo.Key, ambiente, sigla, aparelho, null, 0, 0));
                    continue;
                }

                var (uhc, dnMinimo) = Esgoto.DoAparelho(aparelho);
                // A node that is the origin of a finite path is always one of the sinks, so First
                // finds a match. Two sinks snapped to the same node would share it, and the first
                // in plan order takes the load.
                var destino = sumidouros.First(s => s.No == origem[no]);
                var profundidade = dados.ProfundidadeInicialM;
                // Walks back from the fixture to the sink along anterior: i is the edge index,
                // depois is the node on the sink side of it, and the walk ends when anterior is
                // negative at the sink. Each edge on the way gets the fixture's UHC and minimum
                // DN, so shared stretches sum every fixture upstream.
                for (int i = anterior[no], depois = no; i >= 0; depois = grafo.OutroLado(i, depois), i = anterior[depois])
                {
                    var e = arestas[i];
                    e.Uhc += uhc;
                    e.DnMinimo = Math.Max(e.DnMinimo, dnMinimo);
                    // The depth grows by length in metres times the minimum slope for that pipe's
                    // DN, with DN 50 assumed when the type gives none. For example, 0.20 m + 4 m ×
                    // 2% = 0.28 m at the sink.
                    profundidade += e.Comprimento * m * Esgoto.DeclividadeMinima(
                        AparelhosDoCatalogo.DiametroDoTubo(e.Tubo.Tipo) ?? 50);
                }
                destino.Uhc += uhc;
                destino.DnMinimoDosAparelhos = Math.Max(destino.DnMinimoDosAparelhos, dnMinimo);
                destino.ProfundidadeMaxima = Math.Max(destino.ProfundidadeMaxima, profundidade);
                destino.Ligados.Add((aparelho, ambiente));

                aparelhos.Add(new AparelhoLigado(grupo.Key, ambiente, sigla, aparelho, destino.Nome,
                    raiz[no] * m, profundidade));

                // Distância da bacia até a caixa que a recebe, pelo caminho da tubulação (4.2.6.2-c).
                var distanciaMaxima = DistanciaMaximaDoRamalM;
                if (aparelho == Aparelho.BaciaSanitaria && destino.Tipo is DispositivoHidro.CaixaDeInspecao or DispositivoHidro.CaixaDeGordura
                    && raiz[no] * m > distanciaMaxima + 1e-9)
                {
                    avisos.Add($"{ambiente}: o ramal da bacia até {destino.Nome} tem {raiz[no] * m:0.0} m; a norma limita a "
                        + $"{distanciaMaxima:0} m até o dispositivo de inspeção (4.2.6.2-c).");
                }
            }

            var caixas = sumidouros.Where(s => s.Tipo is DispositivoHidro.CaixaDeInspecao or DispositivoHidro.CaixaDeGordura).ToList();
            var destinosPossiveis = new HashSet<int>(sumidouros.Select(s => s.No));
            foreach (var origemDaCaixa in caixas)
            {
                // Alcancar starts from this box and reports each sink it reaches with the distance
                // and edge indices. Stacks are reported too, but they only feed the 2 m check
                // below.
                foreach (var (noOutro, metros, trecho) in grafo.Alcancar(origemDaCaixa.No, sumidouros.Select(x => x.No), destinosPossiveis))
                {
                    var outro = sumidouros.First(x => x.No == noOutro);
                    if (outro.Tipo is not (DispositivoHidro.CaixaDeInspecao or DispositivoHidro.CaixaDeGordura))
                    {
                        // Em prédio de mais de dois pavimentos a caixa de inspeção fica a pelo menos 2 m do tubo de
                        // queda (4.2.6.2).
                        if (outro.Tipo == DispositivoHidro.TuboDeQueda && origemDaCaixa.Tipo == DispositivoHidro.CaixaDeInspecao
                            && modelo.Elementos.Select(x => x.Pavimento).Distinct().Count() > 2 && metros * m < 2.0)
                        {
                            avisos.Add($"{origemDaCaixa.Nome} está a {metros * m:0.0} m de {outro.Nome}; em prédio de mais de dois "
                                + "pavimentos a caixa de inspeção fica a pelo menos 2 m do tubo de queda (4.2.6.2).");
                        }
                        continue;
                    }
                    // Each pair of boxes is found twice, once from each end. Only the pair whose
                    // first name sorts lower is kept, so a distance is listed once and the
                    // collector edges are still marked.
                    if (string.CompareOrdinal(origemDaCaixa.Nome, outro.Nome) > 0) continue;
                    // Edges between two boxes are collector pipes, and ExigidoPeloTubo then asks
                    // at least DN 100 for any pipe with one such edge.
                    foreach (var i in trecho) arestas[i].Coletor = true;
                    distancias.Add(new DistanciaDeInspecao(origemDaCaixa.Nome, outro.Nome, metros * m,
                        DistanciaMaximaEntreInspecoesM, metros * m <= DistanciaMaximaEntreInspecoesM + 1e-9));
                }
            }

            // Graph edges are pieces of drawn pipes, so each drawn pipe is grouped back into one
            // row. It is checked against the largest UHC and DN of any of its pieces, with the
            // length summed over them.
            foreach (var g in arestas.GroupBy(a => a.Tubo))
            {
                var dn = AparelhosDoCatalogo.DiametroDoTubo(g.Key.Tipo) ?? 50;
                var maiorUhc = g.Max(a => a.Uhc);
                var alcanca = g.Any(a => a.Coletor);
                var exigido = ExigidoPeloTubo(maiorUhc, g.Max(a => a.DnMinimo), alcanca);
                var declividade = Esgoto.DeclividadeMinima(dn);
                var metros = g.Sum(a => a.Comprimento) * m;
                tubos.Add(new TuboDoEsgoto(grupo.Key, dn, metros, maiorUhc, exigido, alcanca, declividade,
                    metros * declividade));
            }
        }

        // Tubos de queda: uma prumada por nome, somando os pavimentos em que aparece.
        var dispositivos = new List<DispositivoDoEsgoto>();
        var numeroDeAndares = aparelhos.Select(a => a.Pavimento).Distinct().Count();
        // A riser is every stack sharing a name, over all floors. Its UHC is the sum of what each
        // floor's stack took in.
        foreach (var g in sumidourosDoModelo.Where(s => s.Tipo == DispositivoHidro.TuboDeQueda).GroupBy(s => s.Nome))
        {
            // Floors missing from modelo.Pavimentos get index -1 and sort first, so
            // pavimentosDaTorre[0] may be one of those.
            var pavimentosDaTorre = g.OrderBy(s => modelo.Pavimentos.FindIndex(p => p.Nome == s.Pavimento)).ToList();
            var uhc = pavimentosDaTorre.Sum(s => s.Uhc);
            var andares = pavimentosDaTorre.Select(s => s.Pavimento).Distinct().Count();
            var dnDosAparelhos = pavimentosDaTorre.Max(s => s.DnMinimoDosAparelhos);
            // O tubo de queda não fica abaixo do maior DN dos aparelhos que recebe.
            var dnPrincipal = Esgoto.DnDoTuboDeQueda(uhc, numeroDeAndares > 3);
            var exigido = dnPrincipal is { } dnDaTabela
                ? Math.Max(dnDaTabela, dnDosAparelhos) : (int?)null;
            var ligados = pavimentosDaTorre.SelectMany(s => s.Ligados).ToList();

            // Comprimento da prumada: a diferença de cota entre os pisos extremos.
            var alturaPisos = ComprimentoDaPrumada(modelo, pavimentosDaTorre.Select(s => s.Pavimento));
            var complemento = alturaPisos is null
                ? "o tubo vertical NÃO entra no quantitativo"
                : $"cerca de {alturaPisos:0.0} m de altura entre os pisos extremos (mais a descida até o coletor); "
                  + "o tubo vertical NÃO entra no quantitativo";
            // Pia e bacia no mesmo tubo de queda em prédio de dois ou mais andares (4.2.4.4).
            if (ligados.Any(l => l.Item1 == Aparelho.PiaDeCozinhaResidencial || l.Item1 == Aparelho.MaquinaDeLavarLoucas)
                && ligados.Any(l => l.Item1 == Aparelho.BaciaSanitaria) && andares > 1)
            {
                avisos.Add($"{pavimentosDaTorre[0].Nome}: recebe pia e bacia em prédio de dois ou mais andares; a norma pede "
                    + "tubo de queda especial para pias, ligado a caixa de gordura coletiva (4.2.4.4).");
            }
            if (exigido is null) avisos.Add($"{pavimentosDaTorre[0].Nome}: {uhc:0.#} UHC passa do DN 300 da Tabela 6.");
            dispositivos.Add(new DispositivoDoEsgoto(DispositivoHidro.TuboDeQueda, pavimentosDaTorre[0].Nome,
                string.Join(", ", pavimentosDaTorre.Select(s => s.Pavimento).Distinct()), uhc,
                ligados.Count, 0, exigido, complemento));
        }

        // Caixas de inspeção.
        foreach (var s in sumidourosDoModelo.Where(t => t.Tipo == DispositivoHidro.CaixaDeInspecao))
        {
            // A box deeper than 1,00 m gets the well note, and a box with no direct fixture gets
            // its own note. Depth wins when both apply. The 1e-9 margin keeps a depth of exactly
            // 1,00 m within the limit despite floating-point sums.
            var avisosDaCaixa = s.ProfundidadeMaxima > ProfundidadeMaximaDaCaixaM + 1e-9
                ? $"fundo a {s.ProfundidadeMaxima:0.00} m: passa de 1,00 m, é poço de visita (5.1.5.3)"
                : s.Ligados.Count == 0 ? "sem aparelho ligado direto" : "";
            if (s.ProfundidadeMaxima > ProfundidadeMaximaDaCaixaM + 1e-9)
                avisos.Add($"{s.Nome}: o fundo do tubo chega a {s.ProfundidadeMaxima:0.00} m de profundidade; caixa de "
                    + "inspeção vai até 1,00 m, acima disso é poço de visita (5.1.5.3).");
            dispositivos.Add(new DispositivoDoEsgoto(
                DispositivoHidro.CaixaDeInspecao, s.Nome, s.Pavimento, s.Uhc, s.Ligados.Count, s.ProfundidadeMaxima, null, avisosDaCaixa));
        }

        // Caixas de gordura: o tamanho pelo número de cozinhas ligadas (5.1.5.1.1).
        var caixasDeGordura = sumidourosDoModelo.Where(s => s.Tipo == DispositivoHidro.CaixaDeGordura).ToList();
        foreach (var s in caixasDeGordura)
        {
            // Kitchens are counted as distinct rooms with a sink or dishwasher, not as fixtures. A
            // sink and a dishwasher in one kitchen count once for sizing.
            var pias = s.Ligados.Where(l => l.Item1 == Aparelho.PiaDeCozinhaResidencial
                || l.Item1 == Aparelho.MaquinaDeLavarLoucas).Select(l => l.Item2).Distinct().Count();
            var caixa = pias <= 1 ? "pequena (CGP, ø 30 cm) ou simples (CGS, ø 40 cm)"
                : pias == 2 ? "simples (CGS) ou dupla (CGD, ø 60 cm)"
                : pias <= 12 ? "dupla (CGD, ø 60 cm)" : "especial (CGE), V = 2N + 20";
            var numero = pias == 0 ? "nenhuma pia ligada; " : "";
            var descricao = numero + $"{pias} cozinha(s): caixa {caixa} (5.1.5.1.1)";
            if (s.ProfundidadeMaxima > ProfundidadeMaximaDaCaixaM + 1e-9)
                avisos.Add($"{s.Nome}: o fundo do tubo chega a {s.ProfundidadeMaxima:0.00} m de profundidade.");
            dispositivos.Add(new DispositivoDoEsgoto(DispositivoHidro.CaixaDeGordura,
                s.Nome, s.Pavimento, s.Uhc, s.Ligados.Count, s.ProfundidadeMaxima, null, descricao));
        }

        // Pia de cozinha fora da caixa de gordura (4.2.6.1): recomendação, nunca exigência.
        var piasSemCaixa = 0;
        // Grease appliances that reached a stack or inspection box are counted here. Unconnected
        // fixtures are not in any Ligados list, so they are left out.
        foreach (var s in sumidourosDoModelo.Where(x => x.Tipo != DispositivoHidro.CaixaDeGordura))
            piasSemCaixa += s.Ligados.Count(l => l.Item1 == Aparelho.PiaDeCozinhaResidencial
                || l.Item1 == Aparelho.MaquinaDeLavarLoucas);
        if (piasSemCaixa > 0)
        {
            avisos.Add($"{piasSemCaixa} pia(s) de cozinha não passam por caixa de gordura. A NBR 8160 recomenda quando há resíduo gorduroso e "
                + "deixa ao projetista se a autoridade não exigir (4.2.6.1).");
        }

        var semTubo = aparelhos.Count(a => a.Destino is null);
        if (semTubo > 0)
        {
            avisos.Add($"{semTubo} aparelho(s) sem tubo de esgoto até uma caixa de inspeção, caixa de gordura ou tubo "
                + $"de queda. Trace a tubulação (REDEHIDRO) com a ponta no aparelho e no dispositivo (a menos de 10 cm).");
        }
        if (demaisDeTubo > 0)
        {
            avisos.Add($"{demaisDeTubo} mudança(s) de direção de 90° em trecho horizontal. A norma pede peças de até 45° (duas de 45°) ou "
                + $"caixa de inspeção; vertical para horizontal pode ser a 90° (4.2.3.3 e 4.2.3.4).");
        }

        foreach (var t in tubos.Where(t => !t.Atende))
            avisos.Add(t.DnExigido is { } dn
                ? $"Tubo de esgoto DN {t.DnTracado} ({t.Pavimento}, {t.ComprimentoM:0.0} m) recebe {t.Uhc:0.#} UHC: a norma pede DN {dn} ou mais."
                : $"Tubo de esgoto DN {t.DnTracado} ({t.Pavimento}) recebe {t.Uhc:0.#} UHC, mais que a Tabela 5 admite.");
        foreach (var d in distancias.Where(d => !d.Atende))
            avisos.Add($"{d.De} a {d.Ate}: {d.Metros:0.0} m entre dispositivos de inspeção; o limite é {DistanciaMaximaEntreInspecoesM:0} m (4.2.6.2-a).");

        if (aparelhos.Count == 0)
            avisos.Add("Não há aparelho lançado: use APARELHO e trace a rede de esgoto com REDEHIDRO.");
        if (tubos.Count == 0 && aparelhos.Count > 0)
            avisos.Add("Não há tubulação de esgoto traçada (tipo \"Tubo de esgoto PVC DN …\" no REDEHIDRO).");

        avisos.Add($"Profundidade do fundo do ramal no aparelho: {dados.ProfundidadeInicialM:0.00} m abaixo do piso "
            + "(HIPÓTESE do programa), com a declividade "
            + "mínima da norma (2% até DN 75, 1% de DN 100 para cima, 4.2.3.2): conferir com o projeto e com o nível do terreno.");
        avisos.Add("Não conferidos: ventilação, fecho hídrico, zonas de sobrepressão (4.2.4.3) e a distância de 15 m ao ramal público (4.2.6.2-b).");

        return new LevantamentoDoEsgoto(aparelhos, tubos, dispositivos, distancias, dados.ProfundidadeInicialM, avisos);
    }

    /// <summary>
    /// O DN que o tubo pede: pelo UHC que leva (Tabela 5), não menos que o DN mínimo dos aparelhos que passam por
    /// ele, e 100 mm no mínimo quando é coletor entre caixas.
    /// </summary>
    private static int? ExigidoPeloTubo(double uhc, int dnDosAparelhos, bool coletor)
    {
        // A pipe that carries no UHC is given DN 40 from the table step. A null from Tabela 5
        // means the load is beyond it and gives no required DN.
        var porUhc = uhc > 0 ? Esgoto.DnDoRamalDeEsgoto(uhc) : 40;
        if (porUhc is null) return null;
        var dn = Math.Max(porUhc.Value, dnDosAparelhos);
        // The collector floor of 100 mm applies after the fixture minimum, so it only ever raises
        // the DN.
        return coletor ? Math.Max(dn, 100) : dn;
    }

    /// <summary>O comprimento da prumada: a diferença de cota entre o piso do pavimento mais alto e o do mais
    /// baixo em que o tubo de queda aparece; null quando há menos de duas cotas conhecidas.</summary>
    private static double? ComprimentoDaPrumada(BuildingModel modelo, IEnumerable<string> pavimentos)
    {
        // Floors with no known level are dropped. One known level gives no height, and neither
        // does none.
        var cotas = pavimentos.Distinct().Select(n => modelo.Pavimentos.FirstOrDefault(p => p.Nome == n)?.CotaM)
            .Where(c => c.HasValue).Select(c => c!.Value).ToList();
        return cotas.Count < 2 ? null : cotas.Max() - cotas.Min();
    }

    /// <summary>
    /// Os nomes dos dispositivos: caixa de inspeção e de gordura recebem CI e CG numeradas na ordem da planta (por
    /// pavimento, depois X e Y); tubos de queda recebem TQ, com o mesmo nome para os que estão no mesmo ponto em
    /// pavimentos diferentes.
    /// </summary>
    private static Dictionary<Guid, string> NomearDispositivos(BuildingModel modelo, double m)
    {
        var toleranciaDaPrumada = ToleranciaDaPrumadaM / m;
        var nomes = new Dictionary<Guid, string>();
        var prumadas = new List<(Point2 Ponto, string Nome)>();
        int ci = 0, cg = 0;
        foreach (var d in modelo.Elementos.OfType<DeviceElement>()
            .Where(x => AparelhosDoCatalogo.DispositivoDe(x.Tipo)
                is DispositivoHidro.CaixaDeInspecao or DispositivoHidro.CaixaDeGordura or DispositivoHidro.TuboDeQueda)
            .OrderBy(x => modelo.Pavimentos.FindIndex(p => p.Nome == x.Pavimento))
            .ThenBy(x => x.Posicao.X).ThenBy(x => x.Posicao.Y))
        {
            var tipo = AparelhosDoCatalogo.DispositivoDe(d.Tipo);
            // CI and CG numbers run over the whole building in floor-then-plan order, so adding a
            // box on a lower floor renumbers the ones after it.
            if (tipo == DispositivoHidro.CaixaDeInspecao) { nomes[d.Id] = $"CI {++ci}"; continue; }
            if (tipo == DispositivoHidro.CaixaDeGordura) { nomes[d.Id] = $"CG {++cg}"; continue; }
            // A stack within 0,30 m of an already named stack takes that name, whatever floor it
            // is on. The first stack found sets the reference point, not an average.
            var indice = prumadas.FindIndex(x => x.Ponto.DistanceTo(d.Posicao) <= toleranciaDaPrumada);
            if (indice < 0) { prumadas.Add((d.Posicao, $"TQ {prumadas.Count + 1}")); indice = prumadas.Count - 1; }
            nomes[d.Id] = prumadas[indice].Nome;
        }
        return nomes;
    }

    private sealed class Sumidouro
    {
        public DispositivoHidro Tipo;
        public string Pavimento = "";
        public Point2 Posicao;
        public int No;
        public string Nome = "";
        public double Uhc;
        public double ProfundidadeMaxima;
        public int DnMinimoDosAparelhos;
        public List<(Aparelho, string)> Ligados = new();
    }
}
