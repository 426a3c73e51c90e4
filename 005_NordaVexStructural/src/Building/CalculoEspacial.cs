using System.Collections.Concurrent;
using System.Diagnostics;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// A verificação do galpão no espaço: os pórticos no plano, juntos, com o painel de telha e o
/// contraventamento, o vento dos quatro lados, e o tirante verificado no espaço e dimensionado.
/// </summary>
public static class CalculoEspacial
{
    /// <summary>
    /// Calcula o galpão no espaço a partir do galpão já calculado no plano.
    /// </summary>
    public static GalpaoEspacialCalculado Calcular(GalpaoCalculado c, OpcoesDoGalpaoEspacial? opcoes = null,
        CancellationToken cancelar = default)
    {
        // The elapsed time is reported with the result, so the clock starts before the options are
        // merged and the model is built.
        var seletor = Stopwatch.StartNew();
        var o = opcoes ?? new OpcoesDoGalpaoEspacial();
        if (c.Projeto.FechamentoEmPlacas)
        {
            // Panel cladding in the project overrides the options passed in, so the spatial model
            // and the purlin and girt sizing always follow the project.
            o = o with
            {
                FechamentoEmPlacas = true,
                AlturaDaPlacaM = c.Projeto.AlturaDaPlacaM,
            };
        }
        var m = GalpaoEspacial.Montar(c, o);
        var p = c.Projeto;

        // This first analysis uses the profiles the model was assembled with. The sizing cycles
        // below read their forces from it.
        var resultados = Analisar(m, o, cancelar);

        // Até quatro ciclos: o contraventamento em barra redonda toma a menor bitola que resiste à
        // maior tração de ELU que o modelo dá a ele (NBR 8800:2024, seção 8.4.2), e as demais
        // barras dimensionadas no espaço procuram o seu perfil no catálogo. Se algum perfil mudou,
        // a análise é refeita.
        var perfisDoEspaco = new Dictionary<string, SteelProfile>(StringComparer.OrdinalIgnoreCase);
        // At most four passes. Each pass resizes from the forces of the previous analysis, so the
        // profiles can still be changing after the last pass; the last-pass warning in the strut
        // sizing marks that case.
        for (int ciclo = 0; ciclo < 4; ciclo++)
        {
            bool mudou = false;
            foreach (string grupo in new[] { "Contraventamento da cobertura", "Contraventamento das paredes" })
            {
                if (!m.Grupos.TryGetValue(grupo, out var barras) || barras.Count == 0)
                {
                    continue;
                }
                // The worst ULS tension over every bar of the group, so the whole group takes one
                // diameter. With no ULS combination, the value is zero and the smallest diameter
                // passes.
                double nMax = barras.Max(b => resultados
                    .Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo)
                    .Select(r => r.Esforcos[b.Id].TracaoMaxima).DefaultIfEmpty(0).Max());
                // The first catalogue diameter that passes as a tie. If none passes, the largest
                // one is kept, and its own check later reports the failure.
                var bitola = SteelProfile.BitolasDeBarraRedonda.Select(d => SteelProfile.BarraRedonda(d)).FirstOrDefault(pr =>
                    SteelCheck.VerificarTirante(pr, new EsforcosDeCalculo(nMax, 0, 0, 0, 0), grupo).Passa)
                    ?? SteelProfile.BarraRedonda(SteelProfile.BitolasDeBarraRedonda[^1]);
                perfisDoEspaco[grupo] = bitola;
                // Only the first bar is compared, because every bar of a group is always given the
                // same profile.
                if (barras[0].Perfil.Nome != bitola.Nome)
                {
                    foreach (var b in barras)
                    {
                        b.Perfil = bitola;
                    }
                    mudou = true;
                }
            }
            // As escoras de beiral, as mãos-francesas e os pilares de empena: o primeiro perfil das
            // famílias admitidas que tem capacidade para os esforços de ELU e passa na verificação
            // de todas as barras do grupo.
            foreach (var (grupo, familias, papel) in new (string, FamiliaDePerfil[], string)[]
            {
                ("Escoras de beiral", new[] { FamiliaDePerfil.FormadoAFrio, FamiliaDePerfil.Tubular }, "escora de beiral"),
                ("Mãos-francesas", new[] { FamiliaDePerfil.Cantoneira, FamiliaDePerfil.FormadoAFrio }, "mão-francesa"),
                ("Pilares de empena", new[] { FamiliaDePerfil.FormadoAFrio, FamiliaDePerfil.Tubular, FamiliaDePerfil.PerfilI }, "pilar de empena"),
            })
            {
                if (!m.Grupos.TryGetValue(grupo, out var barras) || barras.Count == 0)
                {
                    continue;
                }
                // U-section fit-in profiles are excluded. Knee braces use the relaxed
                // minimum-thickness rule (false), and the other groups use the strict one.
                var candidatos = ProfileCatalog.Candidatos(familias)
                    .Where(pr => pr.Tipo != TiposDePerfil.UEncaixe
                        && ProfileCatalog.AtendeEspessuraMinima(pr, grupo != "Mãos-francesas")).ToList();
                var ultimos = resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo).ToList();
                // Tension and compression are merged into one axial demand, because the capacity
                // test below compares it with A·fy in either sense.
                double nMax = barras.Max(b => ultimos.Select(r => Math.Max(r.Esforcos[b.Id].TracaoMaxima,
                    r.Esforcos[b.Id].CompressaoMaxima)).DefaultIfEmpty(0).Max());
                // The larger of the two bending maxima, in either axis, is compared with one
                // section capacity. This is a quick filter ahead of the full check in
                // PassaComPerfil.
                double mMax = barras.Max(b => ultimos.Select(r => Math.Max(r.Esforcos[b.Id].MzMaximo, r.Esforcos[b.Id].MyMaximo)).DefaultIfEmpty(0).Max());
                // O raio de giração mínimo para esbeltez 200 com metade do comprimento, só quando
                // alguma barra comprime nas combinações de ELU.
                bool comprime = barras.Any(b => ultimos.Any(r => r.Esforcos[b.Id].CompressaoMaxima > 1e-9));
                // With slenderness 200 on half the longest bar, a 6 m bar needs r ≥ 3 m / 200 =
                // 0.015 m. When nothing is compressed, this criterion is switched off.
                double rMinimo = comprime ? 0.5 * barras.Max(b => b.Comprimento) / 200d : 0;
                // The tolerances stop a profile that sits exactly at the demand from failing on
                // rounding.
                bool Capacidade(SteelProfile pr) => pr.P.A * pr.Aco.Fy >= nMax - 1e-9
                    && MomentoResistente(pr) >= mMax - 1e-9 && Math.Min(pr.P.Rx, pr.P.Ry) >= rMinimo - 1e-12;
                var atual = barras[0].Perfil;
                // Letting the profile get lighter after the first pass could make the choice flip
                // between two profiles from cycle to cycle and never settle.
                if (ciclo > 0)
                {
                    // Depois do primeiro ciclo só vai para perfil de massa igual ou maior.
                    candidatos = candidatos.Where(pr => pr.MassaPorMetro >= atual.MassaPorMetro - 1e-9).ToList();
                }
                // The cheap capacity filter runs first, so the full per-combination check only
                // runs on profiles that could pass.
                var emUso = candidatos.FirstOrDefault(pr => Capacidade(pr) && barras.All(b => PassaComPerfil(m, b, pr, resultados, o)));
                if (emUso == null && candidatos.Count > 0)
                {
                    // Nenhum passa: o primeiro outro perfil com o dobro da menor inércia do atual,
                    // senão o último do catálogo; no último ciclo, ou sem troca, fica o aviso.
                    double rigidez = Math.Min(atual.P.Ix, atual.P.Iy);
                    // Doubling the weaker inertia gives a clearly stiffer section. That changes
                    // how the bar takes load in the next analysis, so the next pass may find one
                    // that passes.
                    emUso = candidatos.FirstOrDefault(pr => pr.Nome != atual.Nome
                        && Math.Min(pr.P.Ix, pr.P.Iy) >= 2d * rigidez - 1e-15) ?? candidatos[^1];
                    // The warning is written only when no further pass can improve the result:
                    // either this is the final cycle, or the fallback is the same profile already
                    // in use.
                    if (ciclo == 3 || emUso.Nome == atual.Nome)
                    {
                        m.Avisos.Add($"Nenhum perfil do catálogo serve de {papel} com o esforço da análise: ficou "
                            + $"{emUso.Nome}, conferido abaixo. Confira o contraventamento.");
                    }
                }
                // This only applies when no candidate is left after the filters. The current
                // profile is then kept, and mudou stays false for this group.
                emUso ??= atual;
                perfisDoEspaco[grupo] = emUso;
                if (barras[0].Perfil.Nome != emUso.Nome)
                {
                    foreach (var b in barras)
                    {
                        b.Perfil = emUso;
                    }
                    mudou = true;
                }
            }
            // No profile changed, so the last analysis already matches the model and does not need
            // to be repeated.
            if (!mudou)
            {
                break;
            }
            // The profiles changed, so the stiffness and the force distribution changed too. All
            // combinations are solved again before the next sizing pass or the final checks.
            resultados = Analisar(m, o, cancelar);
        }

        // A verificação de todas as barras, exceto o pré-moldado e o diafragma da telha.
        var verificacoes = new ConcurrentDictionary<int, ResultadoDaVerificacao>();
        // The purlin bending is computed once, outside the parallel loop, because every purlin
        // check reads the same table.
        var flexaoDaTerca = FlexaoDaTerca(m);
        // Each bar writes only its own key, so the concurrent dictionary is enough. The resultados
        // list is only read here.
        Parallel.ForEach(m.Modelo.Barras, new ParallelOptions { CancellationToken = cancelar }, b =>
        {
            if (b.Perfil.Familia == FamiliaDePerfil.ConcretoEquivalente)
            {
                return; // O pré-moldado não é verificado aqui.
            }
            if (b.Grupo == "Telha (diafragma)")
            {
                return; // O diafragma da telha não é verificado como barra.
            }
            verificacoes[b.Id] = b.Papel == PapelDaBarra.Terca
                ? VerificarTerca(m, b, resultados, flexaoDaTerca)
                : VerificarBarra(m, b, resultados, o);
        });

        // A pior barra de cada grupo na tabela da listagem.
        var piorPorGrupo = new Dictionary<string, ResultadoDaVerificacao>(StringComparer.OrdinalIgnoreCase);
        foreach (var (grupo, _) in m.Grupos)
        {
            // Bars that were skipped (precast, roof diaphragm) have no entry and are left out. A
            // group with no checked bars gets no entry at all.
            var piorDoGrupo = m.Grupos[grupo].Where(b => verificacoes.ContainsKey(b.Id))
                .Select(b => verificacoes[b.Id]).MaxBy(v => v.Aproveitamento);
            if (piorDoGrupo != null)
            {
                piorPorGrupo[grupo] = piorDoGrupo;
            }
        }
        var comparacao = new List<ComparacaoDoGrupo>();
        // The plane model's groups are used here, so groups that exist only in space (bracing,
        // struts) are left out of the comparison. Purlins are added separately.
        foreach (var (grupo, barras) in c.Modelo.Grupos)
        {
            // A bar without a plane check counts as zero, and so does an empty group.
            double planoMax = barras.Select(b => c.VerificacoesDoPortico.TryGetValue(b.Id, out var v) ? v.Aproveitamento : 0d)
                .DefaultIfEmpty(0d).Max();
            double espacoMax = piorPorGrupo.TryGetValue(grupo, out var pv) ? pv.Aproveitamento : 0d;
            comparacao.Add(new ComparacaoDoGrupo(grupo, planoMax, espacoMax));
        }
        double planoTerca = c.Terca.Aproveitamento;
        double espacoTerca = piorPorGrupo.GetValueOrDefault("Terças")?.Aproveitamento ?? 0d;
        comparacao.Add(new ComparacaoDoGrupo("Terças", planoTerca, espacoTerca));

        // Os nós do espaço que correspondem aos apoios do pórtico plano, em cada pórtico, e os seus
        // maiores deslocamentos nos dois sentidos nas combinações de serviço.
        var noTopo = new HashSet<int>(m.Nos.SelectMany(doPortico => c.Modelo.Apoios
            .Select(a => doPortico[c.Modelo.Portico.Nos.IndexOf(a)].Id)));
        double maxTransversal = 0, maxLongitudinal = 0;
        string combTransv = "", combLong = "";
        // Only serviceability combinations count for displacement. If there is none, both maxima
        // stay zero and the combination names stay blank.
        foreach (var r in resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Servico))
        {
            foreach (int id in noTopo)
            {
                var d = r.Deslocamentos[id];
                if (Math.Abs(d.Ux) > maxTransversal)
                {
                    maxTransversal = Math.Abs(d.Ux);
                    combTransv = r.Combinacao.Nome;
                }
                if (Math.Abs(d.Uy) > maxLongitudinal)
                {
                    maxLongitudinal = Math.Abs(d.Uy);
                    combLong = r.Combinacao.Nome;
                }
            }
        }
        // For example, a 6 m eave height with a divisor of 300 gives a limit of 0.02 m, printed as
        // 20 mm.
        double limite = p.PeDireitoM / p.DivisorDoDeslocamentoEfetivo;
        var deslocamentoTransv = new Verificacao("Deslocamento do topo (transversal)", "NBR 8800:2024, tabela B.1",
            maxTransversal, limite, "m",
            $"H/{p.DivisorDoDeslocamentoEfetivo:0} = {limite * 1000:0.#} mm; δ = {maxTransversal * 1000:0.#} mm ({combTransv})");
        var deslocamentoLong = new Verificacao("Deslocamento do topo (longitudinal)", "NBR 8800:2024, tabela B.1",
            maxLongitudinal, limite, "m",
            $"H/{p.DivisorDoDeslocamentoEfetivo:0} = {limite * 1000:0.#} mm; δ = {maxLongitudinal * 1000:0.#} mm ({combLong})");

        // O fator de carga crítica de flambagem de cada combinação de ELU, e o da pior delas.
        var fatores = new (double fator, string grupo)[m.Combinacoes.Count];
        // Serviceability combinations get an infinite factor, so MinBy never picks them as the
        // worst.
        Parallel.For(0, fatores.Length, new ParallelOptions { CancellationToken = cancelar }, i =>
        {
            var cb = m.Combinacoes[i];
            if (cb.Estado != EstadoLimite.Ultimo)
            {
                fatores[i] = (double.PositiveInfinity, "");
                return;
            }
            // When the analysis is second order, the stiffness is reduced to 80 % here as well, so
            // the buckling factor matches the reduced stiffness used in the analysis.
            var (fator, modo) = StiffnessSolver3D.ModoDeFlambagem(m.Modelo, cb,
                OpcoesDaAnalise3D.PrimeiraOrdem with { FatorDeRigidez = o.SegundaOrdem ? 0.8 : 1.0 });
            // resultados is indexed in the same order as m.Combinacoes, so resultados[i] holds the
            // forces for cb.
            var grupo = double.IsFinite(fator) ? GrupoQueFlamba(m, modo, resultados[i]) : "";
            fatores[i] = (fator, grupo);
        });
        // MinBy throws on an empty sequence, so at least one combination is required.
        int pior = Enumerable.Range(0, fatores.Length).MinBy(i => fatores[i].fator);
        double fatorDeFlambagem = fatores[pior].fator;
        string grupoDaFlambagem = fatores[pior].grupo;

        // As massas de aço do contraventamento, das longarinas e dos pilares de empena.
        double massaContraventamento = new[] { "Contraventamento da cobertura", "Contraventamento das paredes", "Escoras de beiral", "Mãos-francesas" }
            .Where(g => m.Grupos.ContainsKey(g))
            .SelectMany(g => m.Grupos[g]).Sum(b => b.Comprimento * b.Perfil.MassaPorMetro);
        // The eave span is passed as zero when the model has no gable positions.
        var longarinas = o.FechamentoEmPlacas
            ? Array.Empty<LongarinaDimensionada>() // Sem longarinas, as placas vencem o vão sozinhas
            : Longarinas.Dimensionar(c, o.EspacamentoDasLongarinasM,
                m.PosicoesDaEmpena.Count > 0 ? m.VaoDaEmpenaM : 0);
        double massaDoFechamento = longarinas.Sum(l => l.MassaKg)
            + (m.Grupos.TryGetValue("Pilares de empena", out var pilaresDeEmpena)
                ? pilaresDeEmpena.Sum(b => b.Comprimento * b.Perfil.MassaPorMetro)
                : 0d);

        // O maior momento na base pelas reações de ELU dos apoios ao nível do chão.
        var bases = new HashSet<int>(m.Modelo.Nos.Where(n => n.Apoio.Uz && n.Z < 1e-9).Select(n => n.Id));
        double momentoNaBase = resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo)
            .SelectMany(r => r.Reacoes).Where(rx => bases.Contains(rx.No.Id)).Select(rx => Math.Abs(rx.Momento.X))
            .DefaultIfEmpty(0).Max();

        var galpaoEspacial = new GalpaoEspacialCalculado
        {
            Modelo = m,
            Resultados = resultados,
            Verificacoes = verificacoes,
            PiorPorGrupo = piorPorGrupo,
            PerfisDoEspaco = perfisDoEspaco,
            Comparacao = comparacao,
            DeslocamentoTransversal = deslocamentoTransv,
            DeslocamentoLongitudinal = deslocamentoLong,
            FatorDeFlambagem = fatorDeFlambagem,
            CombinacaoDaFlambagem = m.Combinacoes[pior].Nome,
            GrupoDaFlambagem = grupoDaFlambagem,
            MassaDoContraventamentoKg = massaContraventamento,
            LigacoesDoContraventamento = new[] { "Contraventamento da cobertura", "Contraventamento das paredes" }
                .Where(g => m.Grupos.TryGetValue(g, out var grupoDeBarras) && grupoDeBarras.Count > 0)
                .Select(g => LigacoesDoGalpao.Contraventamento(g, m.Grupos[g][0].Perfil, m.Grupos[g].Count,
                    OpcoesDasLigacoes.Do(p)))
                .ToList(),
            Longarinas = longarinas,
            MassaDoFechamentoKg = massaDoFechamento,
            MomentoLongitudinalNaBase = momentoNaBase,
            Tempo = seletor.Elapsed,
        };
        galpaoEspacial.Avisos.AddRange(m.Avisos);
        if (o.SegundaOrdem)
        {
            galpaoEspacial.Avisos.Add("Análise espacial em segunda ordem (P-Δ) com forças nocionais de 0,3% "
                + "e rigidez a 80% (NBR 8800:2008, 4.9.7): as barras foram verificadas com K = 1 no plano do "
                + "pórtico. O P-δ dentro da barra fica com a verificação de flexo-compressão.");
        }
        if (p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto && momentoNaBase > 1e-6)
        {
            galpaoEspacial.Avisos.Add($"O pilar pré-moldado recebe também {momentoNaBase:0.0} kN·m na base na "
                + "direção do comprimento (vento longitudinal). A flexão oblíqua do pilar entra com o "
                + "pré-moldado completo (Etapa 5); hoje ele é verificado no plano do pórtico.");
        }
        if (o.FechamentoEmPlacas)
        {
            galpaoEspacial.Avisos.Add($"Paredes em placas de concreto de {o.AlturaDaPlacaM:0.##} m: sem "
                + "longarinas — a placa vence o vão entre pilares e leva o vento a eles (já nas cargas de "
                + "parede). As placas, o encaixe delas no pilar e o peso delas na fundação são "
                + "dimensionados com o pré-moldado (Etapa 5); aqui não.");
        }
        // An infinite factor (no ULS buckling found) gives no warning. Below 10, the message says
        // whether the local mode of a truss group or global sway dominates.
        if (fatorDeFlambagem < 10 && double.IsFinite(fatorDeFlambagem))
        {
            galpaoEspacial.Avisos.Add($"Fator de carga crítica {fatorDeFlambagem:0.0} ({m.Combinacoes[pior].Nome}), "
                + $"num modo dominado por {grupoDaFlambagem.ToLowerInvariant()}"
                + (EhBarraDaTesoura(m, grupoDaFlambagem) ? ": é a flambagem dessas barras entre os "
                    + "travamentos, que a verificação delas já cobre." : ": é o galpão como um todo — "
                    + "abaixo de 10 a segunda ordem pesa, e por isso a análise a considera."));
        }
        galpaoEspacial.Avisos.Add("A terça é verificada no espaço com o esforço normal que o "
            + "contraventamento lhe dá, somado à flexão do modelo dela (a viga sobre os pórticos, nos dois "
            + "eixos) em cada combinação do modelo dela — o maior normal de todas as combinações do espaço, "
            + "do lado seguro.");
        return galpaoEspacial;
    }

    /// <summary>O grupo de barras que responde pelo modo crítico da flambagem: o que soma a maior
    /// parcela de compressão vezes o deslocamento transversal relativo entre os nós das suas barras.</summary>
    private static string GrupoQueFlamba(GalpaoEspacial.ModeloEspacial m, IReadOnlyDictionary<int, Deslocamento3D> modo, ResultadoDaAnalise3D r)
    {
        var soma = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in m.Modelo.Barras)
        {
            // Tension bars, inactive bars and bars with no result are skipped, because a
            // tension-only member cannot drive the buckling mode.
            if (!r.Esforcos.TryGetValue(b.Id, out var e) || !e.Ativa || e.NormalMedio >= 0)
            {
                continue; // Só a que comprime, no trecho ativo (a tirante não flamba)
            }
            var dI = modo[b.Inicio.Id];
            var dF = modo[b.Fim.Id];
            var dUp = new Vetor3(dF.Ux - dI.Ux, dF.Uy - dI.Uy, dF.Uz - dI.Uz);
            var eixo = (b.Fim.Posicao - b.Inicio.Posicao).Normalizado();
            // Only the displacement across the bar bends it. The axial part is removed by
            // subtracting its projection onto the unit axis.
            var dUperp = dUp - dUp.Ponto(eixo) * eixo; // A componente que não é alongamento da barra
            string grupo = string.IsNullOrWhiteSpace(b.Grupo) ? b.Papel.ToString() : b.Grupo!;
            // -N/L·|Δu⊥|² is positive for compression. For example, N = -50 kN, L = 5 m and |Δu⊥|
            // = 0.1 give 10·0.01 = 0.1 added to the group.
            soma[grupo] = soma.GetValueOrDefault(grupo) - e.NormalMedio / b.Comprimento * dUperp.Ponto(dUperp);
        }
        // An empty string means no compressed bar took part in the mode.
        return soma.Count == 0 ? "" : soma.MaxBy(kv => kv.Value).Key;
    }

    // Os grupos do pórtico plano, exceto os pilares, flambam entre os seus travamentos.
    private static bool EhBarraDaTesoura(GalpaoEspacial.ModeloEspacial m, string grupo) =>
        m.Plano.Modelo.Grupos.ContainsKey(grupo) && !string.Equals(grupo, "Pilares", StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<ResultadoDaAnalise3D> Analisar(GalpaoEspacial.ModeloEspacial m, OpcoesDoGalpaoEspacial o,
        CancellationToken cancelar)
    {
        var resultados = new ResultadoDaAnalise3D[m.Combinacoes.Count];
        Parallel.For(0, resultados.Length, new ParallelOptions { CancellationToken = cancelar }, i =>
        {
            var cb = m.Combinacoes[i];
            // Second order applies only to ULS combinations. The notional loads are laid in the
            // wind direction of the combination.
            var opcoesAnalise = o.SegundaOrdem && cb.Estado == EstadoLimite.Ultimo
                ? OpcoesDaAnalise3D.SegundaOrdemDaNorma(DirecaoHorizontal(cb))
                : OpcoesDaAnalise3D.PrimeiraOrdem;
            resultados[i] = StiffnessSolver3D.Resolver(m.Modelo, cb, opcoesAnalise);
        });
        return resultados;
    }

    /// <summary>A direção do vento da combinação (para carregar o campo de imperfeições no lado certo).</summary>
    private static Vetor3 DirecaoHorizontal(Combinacao cb)
    {
        var principal = cb.Principal;
        // A principal wind name containing "180" is read as wind in the negative X direction.
        // Every other 0-degree case is read as positive X.
        if (principal?.Tipo == TipoDeCarga.Vento90)
        {
            return Vetor3.EixoY;
        }
        if (principal?.Tipo == TipoDeCarga.Vento0)
        {
            return principal.Nome.Contains("180", StringComparison.Ordinal) ? -Vetor3.EixoX : Vetor3.EixoX;
        }
        // Sem vento principal: o primeiro caso de vento da combinação.
        var vento = cb.Fatores.Keys.FirstOrDefault(k => k.Tipo is TipoDeCarga.Vento0 or TipoDeCarga.Vento90);
        if (vento?.Tipo == TipoDeCarga.Vento90)
        {
            return Vetor3.EixoY;
        }
        return vento != null && vento.Nome.Contains("180", StringComparison.Ordinal) ? -Vetor3.EixoX : Vetor3.EixoX;
    }

    private static ResultadoDaVerificacao VerificarBarra(GalpaoEspacial.ModeloEspacial m, Barra3D b,
        IReadOnlyList<ResultadoDaAnalise3D> resultados, OpcoesDoGalpaoEspacial o)
    {
        string nome = NomeDa(m, b);
        // A round bar is checked for tension only. Compression and bending are ignored, because
        // the rod is taken to slacken under them.
        if (b.Perfil.Familia == FamiliaDePerfil.BarraRedonda)
        {
            // O tirante só resiste a esforço de tração (NBR 8800:2024, seção 8.4.2): a maior tração
            // dele nas combinações de ELU do espaço.
            double nMax = resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo)
                .Select(r => r.Esforcos[b.Id].TracaoMaxima).DefaultIfEmpty(0).Max();
            return SteelCheck.VerificarTirante(b.Perfil, new EsforcosDeCalculo(nMax, 0, 0, 0, 0), nome);
        }
        // The proxy is built once and reused for every combination, because only the forces change
        // between them.
        var proxy = Proxy(m, b, o);
        // O maior aproveitamento sobre as combinações de ELU da análise espacial.
        ResultadoDaVerificacao? maior = null;
        string? combinacao = null;
        foreach (var r in resultados)
        {
            if (r.Combinacao.Estado != EstadoLimite.Ultimo)
            {
                continue;
            }
            var v = SteelCheck.Verificar(proxy, Esforcos(m, b, r), nome);
            if (maior == null || v.Aproveitamento > maior.Aproveitamento)
            {
                maior = v;
                combinacao = r.Combinacao.Nome;
            }
        }
        // With no ULS combination, an empty result is returned so the caller still has an entry
        // for the bar.
        maior ??= new ResultadoDaVerificacao { Peca = nome, Perfil = b.Perfil.Nome };
        if (combinacao != null)
        {
            // Inserted first, so the critical combination heads the bar's notes.
            maior.Avisos.Insert(0, $"Combinação crítica no espaço: {combinacao}.");
        }
        return maior;
    }

    /// <summary>
    /// Os esforços de flexão da terça pelo modelo dela (a viga sobre os pórticos), em cada combinação
    /// de ELU do espaço: para cada trecho entre apoios, o maior momento, o maior cortante, o momento
    /// do esforço tangencial e o fator Cb do diagrama (NBR 8800:2024, B.2.1).
    /// </summary>
    private static IReadOnlyDictionary<Combinacao, IReadOnlyList<EsforcosDeCalculo>> FlexaoDaTerca(GalpaoEspacial.ModeloEspacial m)
    {
        var c = m.Plano;
        var vento = c.Modelo.Vento;
        // The purlin model is rebuilt from the plane project. Its bending comes from this
        // continuous beam, not from the spatial bar.
        var t = GalpaoEstrutural.MontarTerca(c.Projeto, c.PerfilDaTerca, vento);
        var abscissa = new List<double>();
        foreach (var b in t.Barras)
        {
            // There are 11 points per bar, and both ends are included. Shared support points
            // appear twice, once from each adjacent bar.
            for (int i = 0; i <= 10; i++)
            {
                abscissa.Add(b.Inicio.X + i * b.Comprimento / 10d);
            }
        }
        // Os diagramas de momento e de cortante de cada caso, lidos em onze pontos por barra.
        var vazio = (new double[abscissa.Count], new double[abscissa.Count]);
        (double[] M, double[] V) CurvasDoCaso(CasoDeCarga caso)
        {
            var combinacao = new Combinacao { Nome = caso.Nome, Estado = EstadoLimite.Ultimo };
            combinacao.Fatores[caso] = 1;
            var r = StiffnessSolver.Resolver(t.Modelo, combinacao);
            var m = new List<double>();
            var v = new List<double>();
            foreach (var b in t.Barras)
            {
                var secoes = r.Esforcos[b.Id].Secoes;
                for (int i = 0; i <= 10; i++)
                {
                    var (M, V) = Interpolar(secoes, i * b.Comprimento / 10d);
                    m.Add(M);
                    v.Add(V);
                }
            }
            return (m.ToArray(), v.ToArray());
        }
        (double[] M, double[] V) Curvas(TipoDeCarga tipo)
        {
            var caso = t.Modelo.Casos.FirstOrDefault(k => k.Tipo == tipo);
            if (caso == null)
            {
                // A missing load case contributes zero arrays of the same length, so the sums
                // below never need a null check.
                return vazio;
            }
            return CurvasDoCaso(caso);
        }
        double Tangencial(TipoDeCarga tipo) => t.Tangencial.Where(kv => kv.Key.Tipo == tipo).Sum(kv => kv.Value);
        var mPeso = Curvas(TipoDeCarga.PesoProprio);
        var mPerm = Curvas(TipoDeCarga.Permanente);
        var mSobr = Curvas(TipoDeCarga.Sobrecarga);
        // O diagrama do vento por unidade de coeficiente: o primeiro caso de vento da terça com
        // carga, reescalado à pressão dinâmica vezes a largura de influência.
        (double[] M, double[] V) mVento = vazio;
        foreach (var caso in t.Modelo.Casos.Where(k => k.Tipo is TipoDeCarga.Vento0 or TipoDeCarga.Vento90))
        {
            // Only the first distributed load's starting value is used as the reference intensity
            // w of the wind case.
            double w = caso.Distribuidas.Select(d => d.WInicio).FirstOrDefault();
            double pressao = vento.Pressao * t.Influencia;
            // A zero w or zero pressure would make the scale meaningless, so that case is skipped.
            // If none qualifies, the wind diagram stays zero.
            if (!(Math.Abs(w) < 1e-12) && !(pressao < 1e-12))
            {
                // After this scaling, the diagram corresponds to a net coefficient of 1, taken
                // with the suction sign. eta then multiplies it by the combination's coefficient
                // sum.
                double escala = -pressao / w;
                var curvas = CurvasDoCaso(caso);
                mVento = (curvas.M.Select(x => x * escala).ToArray(), curvas.V.Select(x => x * escala).ToArray());
                break;
            }
        }
        var faces = vento.Faces.Where(f => f.Tipo == TipoDeFace.Cobertura).ToList();
        var resultado = new Dictionary<Combinacao, IReadOnlyList<EsforcosDeCalculo>>();
        foreach (var cb in m.Combinacoes.Where(x => x.Estado == EstadoLimite.Ultimo))
        {
            // Os fatores das cargas da combinação e, para o vento, os coeficientes extremos
            // (sucção e pressão) sobre as faces da cobertura; a envolvente sai das duas somas.
            double FatorDo(TipoDeCarga tipo) => cb.Fatores.Where(kv => kv.Key.Tipo == tipo)
                .Select(kv => kv.Value).DefaultIfEmpty(0).Max();
            double fPeso = FatorDo(TipoDeCarga.PesoProprio);
            double fPerm = FatorDo(TipoDeCarga.Permanente);
            // Live loads are summed, while permanent factors take the maximum. A combination can
            // carry several live cases, each with its own factor.
            double fSobr = cb.Fatores.Where(kv => kv.Key.Tipo == TipoDeCarga.Sobrecarga).Sum(kv => kv.Value);
            double etaMin = 0, etaMax = 0;
            foreach (var (k, fator) in cb.Fatores.Where(kv => kv.Key.Tipo is TipoDeCarga.Vento0 or TipoDeCarga.Vento90))
            {
                var cv = vento.Casos.FirstOrDefault(x => x.Nome == k.Nome);
                if (cv == null || faces.Count == 0)
                {
                    continue;
                }
                // The net coefficient on each roof face, cpe - cpi. Negative values are suction
                // and positive values are pressure.
                var pressoes = faces.Select(f => vento.Cpe(f, cv) - cv.Cpi).ToArray();
                // Suction and pressure are accumulated separately, each clipped at zero, so that
                // the two envelope cases come out.
                etaMin += fator * Math.Min(0, pressoes.Min());
                etaMax += fator * Math.Max(0, pressoes.Max());
            }
            double pesoTan = Math.Abs(fPeso * Tangencial(TipoDeCarga.PesoProprio)
                + fPerm * Tangencial(TipoDeCarga.Permanente) + fSobr * Tangencial(TipoDeCarga.Sobrecarga));
            // The tangential load bends the weak axis over the tie-line span as a simple span
            // (wL²/8). For example, 0.5 kN/m over 2 m gives 0.25 kN·m.
            double mTan = pesoTan * t.VaoFraco * t.VaoFraco / 8d;
            var lista = new List<EsforcosDeCalculo>();
            // Distinct removes the duplicate when there is no wind (both are zero), so the same
            // case is not checked twice.
            foreach (double eta in new[] { etaMin, etaMax }.Distinct())
            {
                var mx = new double[abscissa.Count];
                var vx = new double[abscissa.Count];
                for (int i = 0; i < mx.Length; i++)
                {
                    mx[i] = fPeso * mPeso.M[i] + fPerm * mPerm.M[i] + fSobr * mSobr.M[i] + eta * mVento.M[i];
                    vx[i] = fPeso * mPeso.V[i] + fPerm * mPerm.V[i] + fSobr * mSobr.V[i] + eta * mVento.V[i];
                }
                double xFinal = abscissa[^1];
                // The beam is scanned in windows of the weak span. Each window gives one set of
                // forces, with its own Cb from its own diagram.
                for (double x0 = 0; x0 < xFinal - 1e-9; x0 += t.VaoFraco)
                {
                    var idx = Enumerable.Range(0, abscissa.Count)
                        .Where(i => abscissa[i] >= x0 - 1e-9 && abscissa[i] <= x0 + t.VaoFraco + 1e-9).ToList();
                    if (idx.Count < 2)
                    {
                        continue;
                    }
                    double m1 = idx.Max(i => Math.Abs(mx[i]));
                    double v1 = idx.Max(i => Math.Abs(vx[i]));
                    double cb1 = FatorCb.DoDiagrama(idx.Select(i => (abscissa[i] - x0, mx[i])).ToList());
                    lista.Add(new EsforcosDeCalculo(0, 0, m1, mTan, v1) { Cb = cb1 });
                }
            }
            resultado[cb] = lista;
        }
        return resultado;
    }

    /// <summary>
    /// Linear interpolation between section stations. Outside the range, the nearest end value is
    /// used, and coincident stations return the earlier value.
    /// </summary>
    private static (double M, double V) Interpolar(IReadOnlyList<SecaoDaBarra> secoes, double x)
    {
        if (x <= secoes[0].X)
        {
            return (secoes[0].M, secoes[0].V);
        }
        for (int i = 1; i < secoes.Count; i++)
        {
            if (x <= secoes[i].X + 1e-12)
            {
                var a = secoes[i - 1];
                var d = secoes[i];
                double f = d.X - a.X > 1e-12 ? (x - a.X) / (d.X - a.X) : 0;
                return (a.M + f * (d.M - a.M), a.V + f * (d.V - a.V));
            }
        }
        return (secoes[^1].M, secoes[^1].V);
    }

    private static ResultadoDaVerificacao VerificarTerca(GalpaoEspacial.ModeloEspacial m, Barra3D b,
        IReadOnlyList<ResultadoDaAnalise3D> resultados,
        IReadOnlyDictionary<Combinacao, IReadOnlyList<EsforcosDeCalculo>> flexao)
    {
        // Default options are used, so the plane K stays even in a second-order run. The purlin
        // has no plane bar anyway.
        var proxy = Proxy(m, b, new OpcoesDoGalpaoEspacial());
        string nome = NomeDa(m, b);
        // Os esforços normais do espaço somados à flexão do modelo da terça, combinação a
        // combinação; fica o maior dos aproveitamentos.
        ResultadoDaVerificacao? maior = null;
        string? combinacao = null;
        foreach (var r in resultados)
        {
            if (r.Combinacao.Estado != EstadoLimite.Ultimo
                || !flexao.TryGetValue(r.Combinacao, out var pontos))
            {
                continue;
            }
            var e = r.Esforcos[b.Id];
            foreach (var p in pontos)
            {
                // The axial forces of the spatial combination are combined with each bending
                // window of the purlin model for that same combination.
                var v = SteelCheck.Verificar(proxy, p with { NtSd = e.TracaoMaxima, NcSd = e.CompressaoMaxima }, nome);
                if (maior == null || v.Aproveitamento > maior.Aproveitamento)
                {
                    maior = v;
                    combinacao = r.Combinacao.Nome;
                }
            }
        }
        maior ??= new ResultadoDaVerificacao { Peca = nome, Perfil = b.Perfil.Nome };
        if (combinacao != null)
        {
            maior.Avisos.Insert(0, $"Combinação crítica no espaço: {combinacao}.");
        }
        return maior;
    }

    // Se a barra, com o perfil dado, passa em todas as combinações de ELU.
    private static bool PassaComPerfil(GalpaoEspacial.ModeloEspacial m, Barra3D b, SteelProfile perfil, IReadOnlyList<ResultadoDaAnalise3D> resultados, OpcoesDoGalpaoEspacial o)
    {
        var proxy = Proxy(m, b, o);
        // Only the profile is swapped. The buckling lengths stay those of the bar, so candidates
        // are compared under the same bracing.
        proxy.Perfil = perfil;
        foreach (var r in resultados)
        {
            if (r.Combinacao.Estado == EstadoLimite.Ultimo && !SteelCheck.Verificar(proxy, Esforcos(m, b, r), "").Passa)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>O momento de referência do perfil: o maior módulo plástico, ou o dobro do maior
    /// módulo elástico se este for maior, vezes a resistência ao escoamento do aço.</summary>
    internal static double MomentoResistente(SteelProfile pr) => Math.Max(Math.Max(pr.P.Zx, pr.P.Zy),
        2d * new[] { pr.P.WxSup, pr.P.WxInf, pr.P.WyDir, pr.P.WyEsq }.Max()) * pr.Aco.Fy;

    /// <summary>A barra como o cálculo de 2D a veria: um eixo no plano com o comprimento dela, o
    /// perfil e os dados de flambagem que ela tem na estrutura.</summary>
    private static Barra Proxy(GalpaoEspacial.ModeloEspacial m, Barra3D b, OpcoesDoGalpaoEspacial o)
    {
        // A purlin is checked over one frame spacing, not over the length of its spatial element.
        double trecho = b.Papel == PapelDaBarra.Terca ? m.Plano.Projeto.EspacamentoRealM : b.Comprimento;
        var barra = new Barra
        {
            Id = b.Id,
            // O eixo no plano do pórtico: o primeiro nó na origem e o segundo na abscissa da barra.
            Inicio = new No { Id = -1, X = 0, Y = 0 },
            Fim = new No { Id = -2, X = trecho, Y = 0 },
            Perfil = b.Perfil,
            Papel = b.Papel,
        };
        if (m.BarraDoPlano.TryGetValue(b, out var deOrigem))
        {
            barra.AlmaNaHorizontal = deOrigem.AlmaNaHorizontal;
            barra.MomentosNosEixosDaSecao = true;
            // Os comprimentos livres e os coeficientes de flambagem da barra do plano.
            barra.LxLivre = deOrigem.LxLivre;
            barra.LyLivre = deOrigem.LyLivre;
            barra.LbLivre = deOrigem.LbLivre;
            // Em segunda ordem, K = 1 no plano do pórtico.
            barra.Kx = o.SegundaOrdem ? 1 : deOrigem.Kx;
            barra.Ky = deOrigem.Ky;
            barra.CbUnitario = true;
        }
        else if (b.Grupo == "Pilares de empena")
        {
            // Travado fora do plano pela parede; Lb fica com o trecho inteiro.
            barra.LyLivre = Math.Min(trecho, Math.Max(0.5, o.TravamentoNaParedeM));
            barra.LbLivre = trecho;
        }
        else if (b.Papel == PapelDaBarra.Terca)
        {
            // A terça travada pelas linhas de corrente do projeto.
            int travamentos = m.Plano.Projeto.LinhasDeCorrenteEfetivas;
            // For example, a 6 m bay with 2 tie lines gives 2 m between restraints.
            barra.LyLivre = trecho / (travamentos + 1);
            barra.LbLivre = trecho / (travamentos + 1);
        }
        return barra;
    }

    /// <summary>Os esforços da barra do espaço, com Cb = 1 quando a barra do plano de origem tem mais
    /// de um trecho de flambagem lateral ou pede Cb unitário.</summary>
    private static EsforcosDeCalculo Esforcos(GalpaoEspacial.ModeloEspacial m, Barra3D b, ResultadoDaAnalise3D r)
    {
        var e = r.Esforcos[b.Id];
        // O cortante de cálculo é o maior das seções, nos dois eixos.
        double vSd = e.Secoes.Max(s => Math.Max(Math.Abs(s.Vy), Math.Abs(s.Vz)));
        double cb = FatorCb.DoDiagrama(e.Secoes.Select(s => (s.X, s.Mz)).ToList());
        // Several lateral-buckling segments, or a plane bar that asks for unit Cb, means one
        // diagram over the whole bar would give an unconservative Cb.
        if (m.BarraDoPlano.TryGetValue(b, out var origem)
            && ((origem.TrechoDeFlt is { Count: > 1 }) || origem.CbUnitario))
        {
            cb = 1;
        }
        return new EsforcosDeCalculo(e.TracaoMaxima, e.CompressaoMaxima, e.MzMaximo, e.MyMaximo, vSd) { Cb = cb };
    }

    private static string NomeDa(GalpaoEspacial.ModeloEspacial m, Barra3D b)
    {
        // The frame number comes from the Y coordinate, counted from 1. The lower bound keeps a
        // zero spacing from dividing by zero.
        int portico = (int)Math.Round(b.Inicio.Y / Math.Max(m.Plano.Projeto.EspacamentoRealM, 1e-9)) + 1;
        string nome = string.IsNullOrWhiteSpace(b.Grupo) ? b.Papel.ToString() : b.Grupo!;
        return m.BarraDoPlano.ContainsKey(b) ? $"{nome} {b.Id} (pórtico {portico})" : $"{nome} {b.Id}";
    }
}
