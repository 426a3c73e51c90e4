using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre;

/// <summary>
/// O cálculo do modelo livre: monta o pórtico 3D, combina as cargas pela NBR 8681,
/// dimensiona os grupos de perfis (aço e pilares de concreto) e verifica flecha,
/// deslocamentos dos nós, fator de carga crítica e estabilidade global.
/// </summary>
public static class CalculoLivre
{
    /// <summary>Quantos pedaços cada barra é partida para a norma acompanhar o pilar e a carga no meio do vão.</summary>
    public const int TrechosPorBarra = 4;

    /// <summary>K da ponta livre de um balanço.</summary>
    public const double KDoBalanco = 2.1;

    private const int MaximoDeVoltas = 8;

    /// <summary>
    /// Os comprimentos efetivos K × L; na segunda ordem o eixo forte fica com K = 1,
    /// salvo K dado na barra ou ponta em balanço.
    /// </summary>
    private static (double Lx, double Ly) ComprimentosEfetivos(ModeloLivre m, int barra,
        FlambagemDaBarra f)
    {
        // In second-order analysis the P-Δ model already carries sway, so the strong axis drops to
        // K = 1; a K given on the bar, or a cantilever tip (K ≥ 2.1), is kept as is.
        double kx = m.Opcoes.SegundaOrdem && m.Barras[barra].KForte is null && f.KForte < KDoBalanco - 1e-9
            ? 1.0 : f.KForte;
        return (kx * f.LForte, f.KFraco * f.LFraco);
    }

    /// <summary>Os esforços do pilar em cada combinação do ELU, médios do trecho.</summary>
    private static List<EsforcosNaCombinacao> EsforcosDoPilar(Montado montado, int barra, out bool cargaTransversal)
    {
        var lista = new List<EsforcosNaCombinacao>();
        cargaTransversal = false;
        var trechos = montado.Trechos[barra];
        foreach (var r in montado.Resultados)
        {
            if (r.Combinacao.Estado != EstadoLimite.Ultimo) continue;
            var secoes = Secoes(trechos, r);
            if (secoes.Count == 0) continue;
            double ncmax = secoes.Min(x => x.N), nvmax = secoes.Max(x => x.N);
            // Compression is negative N, so the design axial force is the largest compression as a
            // positive number; with no compression anywhere it becomes minus the smallest tension.
            // Example: N from -120 to -80 gives 120; N from 30 to 50 gives -30.
            double nd = ncmax < 0 ? -ncmax : -nvmax;

            // Momento nas pontas e o maior ao longo do vão; se o diagrama se afasta
            // da reta entre as pontas, há carga transversal no vão.
            double ma = secoes[0].Mz, mb = secoes[^1].Mz;
            var comMaisMomento = secoes.MaxBy(x => Math.Abs(x.Mz))!;
            double mmax = Math.Max(Math.Abs(ma), Math.Abs(mb));
            double me = ma, md = mb;
            // The span moment only replaces the left end moment when it beats both ends; the right
            // end moment always stays as it is.
            if (Math.Abs(comMaisMomento.Mz) > mmax + 1e-9) me = comMaisMomento.Mz;

            double comp = secoes[^1].X - secoes[0].X;
            // Transverse load is flagged when any section strays from the straight line between
            // the end moments by more than 5% of the peak moment, with a floor of 0.05. Example:
            // peak 4, ends 0 and 0, mid 4: deviation 4 > 0.2, so it is flagged. Once set by one
            // combination, the flag stays set.
            if (comp > 1e-9 && secoes.Max(x => Math.Abs(x.Mz - (ma + (mb - ma) * (x.X - secoes[0].X) / comp)))
                > Math.Max(0.05, 0.05 * Math.Abs(comMaisMomento.Mz)))
                cargaTransversal = true;

            double mybase = secoes.Max(x => Math.Abs(x.My));
            lista.Add(new EsforcosNaCombinacao(
                r.Combinacao.Nome, new EsforcosDoPilar(nd, md, me) { MyBase = mybase },
                new EsforcosDeCortanteDoPilar(r.Combinacao.Nome, nd,
                    secoes.Max(x => Math.Abs(x.Vy)), secoes.Max(x => Math.Abs(x.Vz)),
                    secoes.Max(x => Math.Abs(x.Mz)), mybase)));
        }
        return lista;
    }

    private readonly record struct EsforcosNaCombinacao(
        string Combinacao, EsforcosDoPilar Esforcos, EsforcosDeCortanteDoPilar Cortante);

    /// <summary>Se o pilar de concreto cabe nesta seção: há armadura que o faz passar em todas as combinações, e o cortante passa com ela.</summary>
    private static bool PassaPilarDeConcreto(ModeloLivre m, Montado montado, int barra,
        SteelProfile candidato, FlambagemDaBarra f)
    {
        var c = m.GrupoDa(m.Barras[barra]).Concreto!;
        var (lx, ly) = ComprimentosEfetivos(m, barra, f);
        var esf = EsforcosDoPilar(montado, barra, out bool transv);
        var cand = PilarDeConcretoLivre.SecaoDe(candidato, c);
        var direcao = new DirecaoFraca(ly);
        var arm = Nbr6118Column.ArmarParaTodas(cand, esf.Select(x => x.Esforcos).ToList(),
            lx, transv, fraca: direcao);
        if (arm is null) return false;
        return CortanteDoPilarLivre.Dimensionar(arm.Value.Secao, arm.Value.Bitola,
            esf.Select(x => x.Cortante).ToList()).Passa;
    }

    /// <summary>O pilar de concreto verificado pela NBR 6118; se ela não fica satisfeita, fica a máxima armadura, como reprovado.</summary>
    private static VerificacaoDaBarraLivre VerificarPilarDeConcreto(ModeloLivre m, Montado montado, int barra,
        SteelProfile perfil, FlambagemDaBarra f)
    {
        var c = m.GrupoDa(m.Barras[barra]).Concreto!;
        string grupo = ModeloLivre.GrupoEfetivo(m.Barras[barra]);
        string nome = NomeDa(m, barra);
        var (lx, ly) = ComprimentosEfetivos(m, barra, f);
        var direcao = new DirecaoFraca(ly);
        var esf = EsforcosDoPilar(montado, barra, out bool transv);
        var cand = PilarDeConcretoLivre.SecaoDe(perfil, c);

        // A armadura usada é a menor que faz o pilar passar em todas as combinações —
        // o estribo depois sai do cortante dessa armadura já escolhida, não do maior.
        var arm = Nbr6118Column.ArmarParaTodas(cand, esf.Select(x => x.Esforcos).ToList(),
            lx, transv, fraca: direcao);
        // When no reinforcement up to 4% works, the 4% symmetric section is still checked, so the
        // report shows the failure.
        var secao = arm?.Secao ?? cand.ComArmaduraSimetrica(0.04 * cand.Ac);

        ResultadoDaVerificacao? pior = null;
        string critica = "";
        foreach (var (combinacao, esforcos, _) in esf)
        {
            var r = Nbr6118Column.VerificarTodas(secao, [esforcos], lx, transv, nome, fraca: direcao);
            if (pior is null || r.Aproveitamento > pior.Aproveitamento) { pior = r; critica = combinacao; }
        }
        // With no ULS combination the column is still checked under zero forces, so that pior is
        // never null below.
        pior ??= Nbr6118Column.Verificar(secao, new EsforcosDoPilar(0, 0, 0), lx, transv, nome, fraca: direcao);
        if (critica.Length > 0) pior.Avisos.Insert(0, $"Combinação crítica: {critica}.");
        if (arm is null)
            pior.Avisos.Insert(0, "Nenhuma armadura até 4% da seção faz este pilar passar: aumente a seção, encurte o comprimento de flambagem (trave o pilar) ou use concreto mais forte.");
        double esbeltez = Nbr6118Column.Esbeltez(lx, secao.H);
        if (esbeltez > 90)
            pior.Avisos.Add($"Pilar esbelto (λ = {esbeltez:0}): M-N-1/r com fluência — a parcela permanente foi tomada como toda a carga de cálculo (lado seguro), por falta da combinação quase permanente separada.");

        // With no reinforcement chosen, the stirrup is sized from the first commercial bar of at
        // least 12.5 mm.
        var barraDe = arm?.Bitola ?? RebarSize.Comerciais.First(b => b.Diametro >= 12.5e-3 - 1e-9);
        var cortante = CortanteDoPilarLivre.Dimensionar(secao,
            barraDe, esf.Select(x => x.Cortante).ToList());
        double estriboMm = cortante.EstriboM, passoCm = cortante.EspacamentoM;
        if (cortante.VRd2 > 0)
            pior.Acrescentar("Cortante — biela comprimida", "NBR 6118:2014, 17.4.2.2",
                cortante.VSdBiela, cortante.VRd2, "kN",
                $"VRd2 = 0,27·αv2·fcd·bw·d ({cortante.DirecaoDaBiela})");
        if (cortante.AswNecessariaCm2PorM > 0)
            pior.Acrescentar("Cortante — armadura transversal", "NBR 6118:2014, 17.4.2.2 e 17.4.1.1.1",
                cortante.AswNecessariaCm2PorM, cortante.AswProvidaCm2PorM, "cm²/m", cortante.Conta);
        pior.Avisos.Add($"Estribo fechado ø{estriboMm * 1000:0.#} c/ {passoCm * 100:0} cm: o maior entre o cortante calculado e o mínimo de 18.4.3 (diâmetro, espaçamento).");
        return new VerificacaoDaBarraLivre
        {
            Barra = barra, Grupo = grupo, Perfil = perfil, Resistencia = pior, Flambagem = f,
            CombinacaoCritica = critica,
            Armadura = new ArmaduraDoPilarLivre(secao, arm?.Bitola, arm?.N ?? 0,
                estriboMm, passoCm, arm is not null, lx, ly)
        };
    }

    /// <summary>Monta o modelo com o perfil fixo ou o menor perfil de cada grupo e devolve a mensagem e o ponto do mecanismo, se o modelo é instável.</summary>
    internal static (string Mensagem, Vetor3? Ponto)? ConferirMecanismo(ModeloLivre modelo)
    {
        var m = modelo.Normalizado().Normalizado;
        if (m.Problema() is not null) return null;
        var perfis = new Dictionary<string, SteelProfile>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in m.GruposEmUso())
        {
            var fixo = g.PerfilFixo is { } nomeFixo ? PerfilPeloNome(nomeFixo, m.Opcoes) : null;
            var lista = Candidatos(g, m.Opcoes, GrupoPrincipal(m, g.Nome));
            if (lista.Count == 0)
                lista = Candidatos(g with { Tipos = GrupoLivre.TiposPadrao(PapelLivre.Outro), BarraRedonda = false },
                    m.Opcoes, GrupoPrincipal(m, g.Nome));
            // A fixed profile wins; otherwise the lightest candidate is used, which is the least
            // stiff case for spotting a mechanism.
            perfis[g.Nome] = fixo ?? lista[0];
        }
        // The empty warning list is thrown away: only the mechanism exception matters here.
        try { Montar(m, perfis, [], false); return null; }
        catch (ModeloInstavelException x) { return (x.Message, x.Ponto); }
    }

    /// <summary>
    /// Verifica o modelo e devolve as barras com o perfil de cada papel, o maior
    /// aproveitamento e as reações nas bases.
    /// </summary>
    public static ModeloLivreCalculado Calcular(ModeloLivre modelo) => Calcular(modelo, recalculada: false);

    private static ModeloLivreCalculado Calcular(ModeloLivre modelo, bool recalculada)
    {
        var (m, _) = modelo.Normalizado();
        string? erro = m.Problema();
        if (erro is not null)
            throw new InvalidOperationException(erro);

        var avisos = new List<string>();
        var grupos = m.GruposEmUso();
        var candidatos = new Dictionary<string, IReadOnlyList<SteelProfile>>(StringComparer.OrdinalIgnoreCase);
        var perfis = new Dictionary<string, SteelProfile>(StringComparer.OrdinalIgnoreCase);
        var indice = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in grupos)
        {
            var concreto = g.Concreto;
            if (concreto is not null)
            {
                if (concreto.SecaoAutomatica)
                {
                    // O pilar de concreto descobre a própria seção: começa do menor e
                    // cresce até caber.
                    var lista = PilarDeConcretoLivre.Candidatos(concreto, m.Opcoes.SegundaOrdem);
                    candidatos[g.Nome] = lista;
                    indice[g.Nome] = 0;
                    perfis[g.Nome] = lista[0];
                }
                else perfis[g.Nome] = PilarDeConcretoLivre.Equivalente(concreto, concreto.BM!.Value,
                    concreto.HM!.Value, m.Opcoes.SegundaOrdem);
                continue;
            }
            if (g.PerfilFixo is { } fixo)
            {
                var escolhido = PerfilPeloNome(fixo, m.Opcoes);
                if (escolhido is null)
                    avisos.Add($"O perfil \"{fixo}\" do grupo {g.Nome} não está no catálogo: o grupo passou ao automático.");
                else { perfis[g.Nome] = escolhido; continue; }
            }
            var lista2 = Candidatos(g, m.Opcoes, GrupoPrincipal(m, g.Nome));
            if (lista2.Count == 0)
            {
                // Grupo sem tipo de perfil marcado não pode sumir do cálculo em
                // silêncio: ele volta para os tipos padrão.
                lista2 = Candidatos(g with { Tipos = GrupoLivre.TiposPadrao(PapelLivre.Outro), BarraRedonda = false },
                    m.Opcoes, GrupoPrincipal(m, g.Nome));
                avisos.Add($"O grupo {g.Nome} não tinha tipo de perfil marcado: o automático usou os tipos usuais.");
            }
            candidatos[g.Nome] = lista2;
            indice[g.Nome] = 0;
            perfis[g.Nome] = lista2[0];
        }

        var flambagens = Flambagens(m);
        if (flambagens.Any(f => f.Automatico))
            avisos.Add("Os comprimentos de flambagem marcados como automáticos saíram dos nós travados de cada barra (e K = 2,1 na ponta livre de um balanço). Confira-os no painel da barra — o automático não sabe, por exemplo, que uma barra que chega num nó é ela mesma frouxa.");
        var montado = Montar(m, perfis, avisos, segundaOrdem: false);

        int voltas = 0;
        // The loop runs at most 8 times; from the third pass on, Ajustar may only move a group up,
        // so two profiles cannot swap back and forth for ever. If voltas ends above the limit, the
        // loop ran out of passes without settling.
        while (candidatos.Count > 0 && voltas++ < MaximoDeVoltas)
        {
            // Each new pass re-runs the analysis, because changing a profile changes the stiffness
            // and so the force distribution.
            if (!Ajustar(soSobe: voltas >= 3)) break;
            montado = Montar(m, perfis, avisos, segundaOrdem: false);
        }
        if (voltas > MaximoDeVoltas)
            avisos.Add("O dimensionamento não convergiu nas voltas permitidas: confira os perfis — a estrutura pode estar no limite entre dois perfis.");

        // Deslocamento limite dos nós: enquanto um nó passa do limite, sobe um passo
        // o grupo automático de maior energia de deformação na combinação crítica.
        if (m.Nos.Any(x => x.DeslocamentoLimiteMm is not null) && candidatos.Count > 0)
        {
            // At most 15 one-step increases. The critical combination is found from the name that
            // DeslocamentosDosNos puts in brackets at the end of Detalhe, so that text format and
            // this match must stay in step.
            for (int volta = 0; volta < 15; volta++)
            {
                var pior = DeslocamentosDosNos(m, montado).Where(x => !x.Item2.Passa)
                    .OrderByDescending(x => x.Item2.Aproveitamento).FirstOrDefault();
                if (pior.Item2 is null) break;
                var r = montado.Resultados.FirstOrDefault(x =>
                    pior.Item2.Detalhe.EndsWith($"({x.Combinacao.Nome})", StringComparison.Ordinal));
                if (r is null) break;
                // Only groups that can still move up one profile are considered. The one with the
                // largest strain energy under the critical combination is raised.
                string? grupo = candidatos.Where(c => indice[c.Key] + 1 < c.Value.Count)
                    .OrderByDescending(c => EnergiaDoGrupo(m, montado, r, c.Key, perfis[c.Key]))
                    .Select(c => c.Key).FirstOrDefault();
                if (grupo is null)
                {
                    avisos.Add("O deslocamento de um nó passa do limite, e não há mais perfil para subir nos grupos automáticos.");
                    break;
                }
                indice[grupo]++;
                perfis[grupo] = candidatos[grupo][indice[grupo]];
                montado = Montar(m, perfis, avisos, segundaOrdem: false);
            }
        }

        bool instavel = false;
        if (m.Opcoes.SegundaOrdem)
        {
            // Up to 4 rounds: solve second order, then let the groups only move up. The loop stops
            // once nothing changes. The design below uses the last montado, which may predate the
            // final increase in that round.
            for (int volta = 0; volta < 4; volta++)
            {
                try { montado = Montar(m, perfis, avisos, segundaOrdem: true); }
                catch (InstabilidadeException x)
                {
                    instavel = true;
                    // Instability keeps the last successful first-order montado.
                    avisos.Add($"INSTÁVEL EM SEGUNDA ORDEM: {x.Message} Os resultados mostrados são os de primeira ordem.");
                    break;
                }
                bool subiu = candidatos.Count > 0 && Ajustar(soSobe: true);
                if (!subiu) break;
            }
        }

        var barras = new List<VerificacaoDaBarraLivre>();
        for (int b = 0; b < m.Barras.Count; b++)
        {
            string grupo = ModeloLivre.GrupoEfetivo(m.Barras[b]);
            var perfil = perfis[grupo];
            // Peça de catálogo: não é verificada aqui.
            if (m.GrupoDa(m.Barras[b]).PecaComprada)
            {
                var sem = new ResultadoDaVerificacao { Peca = NomeDa(m, b), Perfil = "peça de catálogo" };
                sem.Avisos.Add("Peça de catálogo: não verificada aqui. Escolha-a no catálogo do fabricante pelos esforços dela (a reação que ela transmite).");
                barras.Add(new VerificacaoDaBarraLivre
                {
                    Barra = b, Grupo = grupo, Perfil = perfil, Resistencia = sem,
                    Flambagem = flambagens[b], PecaComprada = true,
                });
                continue;
            }
            if (PilarDeConcretoLivre.EhDeConcreto(perfil))
                barras.Add(VerificarPilarDeConcreto(m, montado, b, perfil, flambagens[b]));
            else
            {
                var (resultado, critica) = Verificar(m, montado, b, perfil, flambagens[b]);
                barras.Add(new VerificacaoDaBarraLivre
                {
                    Barra = b, Grupo = grupo, Perfil = perfil, Resistencia = resultado, Flambagem = flambagens[b],
                    Flecha = Flecha(m, montado, b), CombinacaoCritica = critica,
                });
            }
        }

        double fatorCritico = double.PositiveInfinity;
        if (m.Opcoes.FatorCritico)
        {
            // Above 1500 analysis nodes the buckling eigenproblem is skipped and fatorCritico
            // stays at infinity, so neither warning below fires.
            if (montado.Analise.Nos.Count > 1500)
                avisos.Add("A estrutura é grande demais para o fator de carga crítica ser calculado aqui; ele ficou de fora.");
            else
                foreach (var c in montado.Resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo)
                    .OrderByDescending(r => r.Esforcos.Values.Sum(e => e.CompressaoMaxima * e.Barra.Comprimento)).Take(3)
                    .Select(r => r.Combinacao))
                {
                    try
                    {
                        fatorCritico = Math.Min(fatorCritico,
                            StiffnessSolver3D.FatorDeFlambagem(montado.Analise, c));
                    }
                    catch (InvalidOperationException)
                    {
                        // A combinação não comprime (ou não comprime bem) em nenhuma direção.
                    }
                }
            if (fatorCritico < 1)
                avisos.Add($"FATOR DE CARGA CRÍTICA {fatorCritico:0.00}: a estrutura flamba como um todo antes da carga de " +
                    "cálculo. Faltam travamentos (contraventamento) ou rigidez.");
            else if (fatorCritico < 10 && !m.Opcoes.SegundaOrdem)
                avisos.Add($"Fator de carga crítica {fatorCritico:0.0}, abaixo de 10: a segunda ordem pesa. Ligue a análise " +
                    "de segunda ordem nas opções do cálculo.");
        }

        EstabilidadeGlobalLivre? estabilidade = null;
        if (m.Barras.Any(x => m.GrupoDa(x).DeConcreto)
            && !instavel)
        {
            if (montado.Analise.Nos.Count > 1500)
                avisos.Add("A estrutura é grande demais para a estabilidade global ser medida aqui; ela ficou de fora — confira-a à parte.");
            else
            {
                estabilidade = AvaliarEstabilidade(m, montado, recalculada);
                // Estrutura de nós móveis com amplificação até 1,3 e sem segunda ordem
                // ligada: o cálculo é refeito com a segunda ordem, e os pilares vão
                // verificados com os esforços dela.
                if (!estabilidade.NosFixos && !m.Opcoes.SegundaOrdem && !recalculada
                    && estabilidade.Gama <= 1.3)
                {
                    // Recurses once: recalculada = true stops a second jump. The whole design,
                    // group sizing included, is redone with second order on.
                    var comSegunda = Calcular(m with { Opcoes = m.Opcoes with { SegundaOrdem = true } },
                        recalculada: true);
                    comSegunda.Avisos.Insert(0, $"A estrutura é de nós móveis (amplificação {estabilidade.Gama:0.00} na análise de 1ª ordem, acima de 1,1 — NBR 6118, 15.4.2): o cálculo passou sozinho à análise de 2ª ordem (P-Δ) e os pilares foram verificados com os esforços dela.");
                    return comSegunda;
                }
                if (!estabilidade.Passa)
                    avisos.Add(estabilidade.Gama > 1.3
                        ? $"ESTABILIDADE GLOBAL: a segunda ordem amplifica os deslocamentos horizontais em {estabilidade.Gama:0.00}, acima de 1,3 " +
                          "(NBR 6118, 15.7.2): a estrutura é deslocável demais — enrijeça-a (contraventamento, pilares maiores, engaste)."
                        : "ESTABILIDADE GLOBAL: estrutura de nós móveis sem a análise de segunda ordem — ligue-a nas opções do cálculo.");
            }
        }

        var resultado1 = new ModeloLivreCalculado
        {
            Estabilidade = estabilidade,
            Modelo = m,
            Perfis = perfis,
            Analise = montado.Analise,
            Trechos = montado.Trechos,
            NosDaAnalise = montado.Nos,
            Combinacoes = montado.Combinacoes,
            Resultados = montado.Resultados,
            Barras = barras,
            FatorCritico = fatorCritico,
            InstavelEmSegundaOrdem = instavel,
            DeslocamentosDosNos = DeslocamentosDosNos(m, montado),
        };
        // Distinct, because Montar is called many times and adds the same load warnings on every
        // call.
        resultado1.Avisos.AddRange(avisos.Distinct());
        if (m.Opcoes.SegundaOrdem)
            resultado1.Avisos.Add("Segunda ordem (P-Δ) com forças nocionais de 0,3% e rigidez a 80% (NBR 8800:2008, 4.9.7), cada combinação resolvida com a imperfeição em X e em Y.");
        resultado1.Avisos.Add("Não verificada no cálculo das barras: a torção dos perfis abertos. As ligações e a fundação saem nas seções delas.");
        return resultado1;

        // Uma passada pelos grupos automáticos: cada grupo fica com o perfil mais
        // leve que passa em todas as suas barras, a partir do atual quando soSobe.
        bool Ajustar(bool soSobe)
        {
            bool mudou = false;
            foreach (var grupo in candidatos.Keys.ToList())
            {
                var lista = candidatos[grupo];
                var barrasDoGrupo = Enumerable.Range(0, m.Barras.Count)
                    .Where(b => string.Equals(ModeloLivre.GrupoEfetivo(m.Barras[b]), grupo,
                        StringComparison.OrdinalIgnoreCase)).ToList();
                // With soSobe the search starts at the current profile, so the group can never
                // move down.
                int j = soSobe ? indice[grupo] : 0;
                int subir = -1;
                for (; j < lista.Count; j++)
                    if (barrasDoGrupo.All(b => Passa(m, montado, b, lista[j], perfis[grupo], flambagens[b])))
                    { subir = j; break; }
                if (subir < 0)
                {
                    // Nothing passes, so the heaviest is used; the warning appears only the first
                    // time the group jumps to it.
                    subir = lista.Count - 1; // nenhum passa: o mais pesado, reprovado
                    if (indice[grupo] != subir)
                        avisos.Add($"Nenhum perfil dos tipos marcados no grupo {grupo} passa: ficou o mais pesado, reprovado.");
                }
                if (subir != indice[grupo])
                {
                    indice[grupo] = subir;
                    perfis[grupo] = lista[subir];
                    mudou = true;
                }
            }
            return mudou;
        }
    }

    /// <summary>
    /// O perfil com aquele nome no catálogo. Perfil formado a frio sai com o aço
    /// marcado nas opções para os dobrados. Bitola de barra redonda é achada pelo nome.
    /// </summary>
    public static SteelProfile? PerfilPeloNome(string nome, OpcoesLivres opcoes)
    {
        var p = ProfileCatalog.Buscar(nome);
        // Cold-formed catalogue profiles always take the steel chosen for folded sections.
        if (p is not null) return p.FormadoAFrio ? p.ComAco(opcoes.AcoDosDobrados) : p;

        foreach (double d in SteelProfile.BitolasDeBarraRedonda)
        {
            var b = SteelProfile.BarraRedonda(d);
            if (string.Equals(b.Nome, nome, StringComparison.OrdinalIgnoreCase)) return b;
        }
        return null;
    }

    /// <summary>Os perfis do grupo, na ordem do catálogo; `principal` decide a espessura mínima aceita.</summary>
    public static IReadOnlyList<SteelProfile> Candidatos(GrupoLivre g, OpcoesLivres opcoes, bool principal = true)
    {
        if (g.BarraRedonda)
            return SteelProfile.BitolasDeBarraRedonda.Select(d => SteelProfile.BarraRedonda(d)).ToList();
        return ProfileCatalog.DosTipos(g.Tipos)
            .Where(p => ProfileCatalog.AtendeEspessuraMinima(p, principal))
            .Select(p => p.FormadoAFrio ? p.ComAco(opcoes.AcoDosDobrados) : p).ToList();
    }

    /// <summary>O grupo tem alguma barra de papel principal (ou não tem barra nenhuma).</summary>
    public static bool GrupoPrincipal(ModeloLivre m, string grupo) =>
        m.Barras.Where(b => string.Equals(ModeloLivre.GrupoEfetivo(b), grupo, StringComparison.OrdinalIgnoreCase))
            .Select(b => b.Papel).DefaultIfEmpty(PapelLivre.Outro).Any(p => p is PapelLivre.Pilar or PapelLivre.Viga
                or PapelLivre.Caibro or PapelLivre.Banzo or PapelLivre.Terca);

    private sealed class Montado
    {
        public required Frame3D Analise { get; init; }
        public required List<IReadOnlyList<Barra3D>> Trechos { get; init; }
        public required List<No3D?> Nos { get; init; }
        public required IReadOnlyList<Combinacao> Combinacoes { get; init; }
        /// <summary>As combinações da NBR 8681, antes das cópias com força nocional.</summary>
        public required IReadOnlyList<Combinacao> CombinacoesBase { get; init; }
        public required IReadOnlyList<ResultadoDaAnalise3D> Resultados { get; init; }
    }

    private static Montado Montar(ModeloLivre m, IReadOnlyDictionary<string, SteelProfile> perfis,
        List<string> avisos, bool segundaOrdem)
    {
        var modelo = new Frame3D();
        // Only nodes touched by some bar go into the analysis; the rest stay null in nos, so
        // indices still match m.Nos.
        var porNo = new HashSet<int>(m.Barras.SelectMany(b => new[] { b.A, b.B }));
        var nos = new List<No3D?>();
        for (int i = 0; i < m.Nos.Count; i++)
        {
            if (!porNo.Contains(i)) { nos.Add(null); continue; }
            var n = m.Nos[i];
            nos.Add(modelo.AcrescentarNo(n.X, n.Y, n.Z, n.Apoio, n.Rotulo));
        }

        // Cada barra vira uns trechos, e o perfil dela sai do grupo.
        var trechosPorBarra = new List<IReadOnlyList<Barra3D>>();
        for (int b = 0; b < m.Barras.Count; b++)
        {
            var barra = m.Barras[b];
            var perfil = perfis[ModeloLivre.GrupoEfetivo(barra)];
            var no1 = nos[barra.A]!;
            var no2 = nos[barra.B]!;
            // Barra só de tração (ou barra redonda) fica de um pedaço só.
            bool soTracao = barra.SoTracao || perfil.Familia == FamiliaDePerfil.BarraRedonda;
            // Four pieces give mid-span sections for the column and for span loads; tension-only
            // bars stay as one piece so they do not turn into a mechanism.
            int trechos = soTracao ? 1 : TrechosPorBarra;
            var referencia = Referencia(m, barra);
            var partes = new List<Barra3D>();
            var atual = no1;
            for (int t = 1; t <= trechos; t++)
            {
                var proximo = t == trechos ? no2 : modelo.AcrescentarNo(
                    no1.X + (no2.X - no1.X) * t / trechos,
                    no1.Y + (no2.Y - no1.Y) * t / trechos,
                    no1.Z + (no2.Z - no1.Z) * t / trechos, null);
                var trecho = modelo.AcrescentarBarra(atual, proximo, perfil, PapelDaAnalise(barra.Papel), referencia);
                trecho.Grupo = ModeloLivre.GrupoEfetivo(barra);
                trecho.SoTracao = soTracao;
                // Releases apply only at the real ends of the bar, never at the inner joints.
                if (t == 1) trecho.LiberacoesNoInicio = barra.LiberacoesNoInicio;
                if (t == trechos) trecho.LiberacoesNoFim = barra.LiberacoesNoFim;
                // Only a round bar is pinned; a tension-only profile keeps its rigid ends.
                if (soTracao && perfil.Familia == FamiliaDePerfil.BarraRedonda)
                    trecho.Rotular(); // a barra redonda é rotulada nas pontas
                partes.Add(trecho);
                atual = proximo;
            }
            trechosPorBarra.Add(partes);
        }

        // Um caso de carga da análise para cada caso do desenho; depois as
        // combinações da NBR 8681, com os grupos excludentes.
        var casos = new List<CasoDeCarga>();
        foreach (var caso in m.Casos)
        {
            var c = new CasoDeCarga { Tipo = caso.Tipo, Nome = caso.Nome, Coeficientes = caso.Coeficientes };
            var c3 = modelo.Caso(c);
            casos.Add(c);
            if (caso.IncluiPesoProprio)
                foreach (var trecho in trechosPorBarra.SelectMany(x => x).Where(t => !PilarDeConcretoLivre.EhDeConcreto(t.Perfil)))
                    c3.Uniforme(trecho, new Vetor3(0, 0, -trecho.Perfil.PesoPorMetro), ReferenciaDaCarga3D.GlobalNoComprimento);
            foreach (var carga in caso.Cargas)
                Lancar(m, modelo, c3, carga, nos, trechosPorBarra, avisos, caso.Nome);
        }
        // O peso próprio dos pilares de concreto entra como caso permanente à parte.
        var concreto = trechosPorBarra.SelectMany(x => x).Where(t => PilarDeConcretoLivre.EhDeConcreto(t.Perfil)).ToList();
        if (concreto.Count > 0)
        {
            var caso = new CasoDeCarga { Tipo = TipoDeCarga.Permanente, Nome = "Peso próprio dos pilares de concreto" };
            var c3 = modelo.Caso(caso);
            casos.Add(caso);
            foreach (var t in concreto)
                c3.Uniforme(t, new Vetor3(0, 0, -PilarDeConcretoLivre.PesoPorMetro(t.Perfil)), ReferenciaDaCarga3D.GlobalNoComprimento);
        }
        var base8681 = Combinar(m, casos);

        var combinacoes = base8681;

        // Sem segunda ordem e sem concreto: primeira ordem, todas as combinações de uma vez.
        IReadOnlyList<ResultadoDaAnalise3D> resultados;
        bool temConcreto = concreto.Count > 0;
        // Concrete also forces the notional-force route, even in first order, so concrete columns
        // see imperfections.
        if (!segundaOrdem && !temConcreto)
            resultados = StiffnessSolver3D.ResolverTodas(modelo, combinacoes, OpcoesDaAnalise3D.PrimeiraOrdem);
        else
        {
            var opcoesX = new OpcoesDaAnalise3D
            {
                SegundaOrdem = segundaOrdem,
                // A força nocional sai do desaprumo do modelo.
                FracaoNocional = Desaprumo(m),
                // 80% da rigidez inclui a não linearidade física (NBR 8800:2008, 4.9.7).
                FatorDeRigidez = segundaOrdem ? 0.8 : 1.0,
                DirecaoNocional = Vetor3.EixoX,
            };
            var opcoesY = opcoesX with { DirecaoNocional = Vetor3.EixoY };
            var comNocional = new List<ResultadoDaAnalise3D>();
            var dimensionar = new List<Combinacao>();
            foreach (var c in combinacoes)
            {
                // Sem segunda ordem, as combinações de serviço são resolvidas uma vez,
                // sem imperfeição; as outras, com a força nocional em X e em Y.
                if (!segundaOrdem && c.Estado != EstadoLimite.Ultimo)
                {
                    comNocional.Add(StiffnessSolver3D.Resolver(modelo, c, OpcoesDaAnalise3D.PrimeiraOrdem));
                    dimensionar.Add(c);
                    continue;
                }
                // Each ULS combination turns into two copies, with the notional force in X and in
                // Y. The " · nocional" suffix is what AvaliarEstabilidade matches on to link
                // copies back to the base.
                var nomeX = Copia(c, c.Nome + " · nocional X");
                var nomeY = Copia(c, c.Nome + " · nocional Y");
                comNocional.Add(StiffnessSolver3D.Resolver(modelo, nomeX, opcoesX));
                comNocional.Add(StiffnessSolver3D.Resolver(modelo, nomeY, opcoesY));
                dimensionar.Add(nomeX); dimensionar.Add(nomeY);
            }
            resultados = comNocional;
            combinacoes = dimensionar;
        }
        return new Montado
        {
            Analise = modelo, Trechos = trechosPorBarra, Nos = nos,
            Combinacoes = combinacoes, CombinacoesBase = base8681, Resultados = resultados,
        };
    }

    private static Combinacao Copia(Combinacao c, string nome)
    {
        var novo = new Combinacao { Nome = nome, Estado = c.Estado, Principal = c.Principal };
        foreach (var (caso, fator) in c.Fatores)
            novo.Fatores[caso] = fator;
        return novo;
    }

    /// <summary>O eixo de referência da barra: perpendicular a ela, girado pelo giro da barra.</summary>
    public static Vetor3 Referencia(ModeloLivre m, BarraLivre b)
    {
        var eixo = (m.Nos[b.B].Posicao - m.Nos[b.A].Posicao).Normalizado();
        // Near-vertical bars (|Z| > 0.999) use X as the guide, because Z would be almost parallel
        // to the bar and the projection would be close to zero.
        var guia = Math.Abs(eixo.Z) > 0.999 ? Vetor3.EixoX : Vetor3.EixoZ;
        // Gram-Schmidt: takes the component of the guide along the bar out, leaving a unit vector
        // perpendicular to the bar.
        var perp = (guia - guia.Ponto(eixo) * eixo).Normalizado();
        if (Math.Abs(b.GiroGraus) < 1e-9) return perp;
        double t = b.GiroGraus * Math.PI / 180;
        // Rodrigues rotation of perp about the bar axis; perp is perpendicular to the axis, so the
        // axial term drops out.
        return Math.Cos(t) * perp + Math.Sin(t) * eixo.Vetorial(perp);
    }

    private static PapelDaBarra PapelDaAnalise(PapelLivre p) => p switch
    {
        PapelLivre.Pilar => PapelDaBarra.Pilar,
        PapelLivre.Viga or PapelLivre.Caibro or PapelLivre.Ripa or PapelLivre.Travessa => PapelDaBarra.Viga,
        PapelLivre.Banzo => PapelDaBarra.BanzoSuperior,
        PapelLivre.Diagonal => PapelDaBarra.Diagonal,
        PapelLivre.Montante => PapelDaBarra.Montante,
        PapelLivre.Terca => PapelDaBarra.Terca,
        PapelLivre.Tirante or PapelLivre.Contraventamento => PapelDaBarra.Contraventamento,
        _ => PapelDaBarra.Outro,
    };

    private static void Lancar(ModeloLivre m, Frame3D f, CasoDeCarga3D c3, CargaLivre carga,
        IReadOnlyList<No3D?> nos, IReadOnlyList<IReadOnlyList<Barra3D>> trechos, List<string> avisos, string caso)
    {
        switch (carga)
        {
            // Loads on a node with no bar (null) or with an index out of range fall through to the
            // next case and are reported.
            case CargaNoNo n when n.No >= 0 && n.No < nos.Count && nos[n.No] is { } no:
                c3.Nodal(no, n.Forca, n.Momento);
                break;
            case CargaNoNo n:
                avisos.Add($"Uma carga do caso {caso} está num nó sem barra e ficou de fora.");
                break;
            case CargaNaBarra bc when bc.Barra >= 0 && bc.Barra < trechos.Count:
                var partes = trechos[bc.Barra];
                // Cada trecho recebe o pedaço do diagrama trapezoidal que lhe cabe.
                for (int t = 0; t < partes.Count; t++)
                {
                    // Linear interpolation per piece. Example: 4 pieces, w from 2 to 6: piece 1
                    // gets 3 to 4.
                    double u1 = (double)t / partes.Count, u2 = (double)(t + 1) / partes.Count;
                    c3.Trapezoidal(partes[t],
                        bc.WInicio + u1 * (bc.WFim - bc.WInicio), bc.WInicio + u2 * (bc.WFim - bc.WInicio),
                        bc.Referencia);
                }
                break;
            case CargaPontual p:
                LancarPontual(c3, p, trechos);
                break;
            case PanoDeCarga pano:
                // O pano é repartido em cargas pontuais nas barras.
                var (pontuais, erro) = RepartirPano.Repartir(m, pano);
                if (erro is not null) avisos.Add($"Pano do caso {caso}: {erro}");
                foreach (var cp in pontuais) LancarPontual(c3, cp, trechos);
                break;
        }
    }

    private static void LancarPontual(CasoDeCarga3D c3, CargaPontual p, IReadOnlyList<IReadOnlyList<Barra3D>> trechos)
    {
        if (p.Barra < 0 || p.Barra >= trechos.Count) return;
        var partes = trechos[p.Barra];
        // A fraction of 1 gives u = count; the clamp puts it on the last piece.
        double u = Math.Clamp(p.Fracao, 0, 1) * partes.Count;
        int parte = Math.Clamp((int)Math.Floor(u), 0, partes.Count - 1);
        var trecho = partes[parte];
        // A carga fica num ponto interno do trecho, nunca na junção com o outro.
        double x = Math.Clamp((u - parte) * trecho.Comprimento, 1e-6 * trecho.Comprimento,
            trecho.Comprimento * (1 - 1e-6));
        c3.Concentrada(trecho, x, p.P, p.Referencia);
    }

    /// <summary>
    /// As combinações da NBR 8681; se nenhuma é de ELU, entra uma cheia (1,25 no
    /// permanente, 1,35 no resto) e, se faltar, uma de serviço com todos os casos.
    /// </summary>
    private static IReadOnlyList<Combinacao> Combinar(ModeloLivre m, IReadOnlyList<CasoDeCarga> casos)
    {
        var normais = CombinarComExcludentes(m, casos);
        if (normais.Any(c => c.Estado == EstadoLimite.Ultimo)) return normais;

        var lista = normais.ToList();
        var cheia = new Combinacao { Nome = "ELU 01", Estado = EstadoLimite.Ultimo };
        var servico = new Combinacao { Nome = "ELS 01", Estado = EstadoLimite.Servico };
        foreach (var c in casos)
        {
            // The fallback ULS combination is added only when NBR 8681 produced none; each case
            // gets a single factor, with no split into favourable and unfavourable.
            cheia.Fatores[c] = c.Tipo == TipoDeCarga.Permanente ? 1.25 : 1.35;
            servico.Fatores[c] = 1.0;
        }
        lista.Insert(0, cheia);
        if (!lista.Any(c => c.Estado == EstadoLimite.Servico)) lista.Add(servico);
        return lista;
    }

    /// <summary>Os casos de um mesmo grupo excludente nunca entram juntos: a NBR 8681 é gerada para cada escolha de um caso por grupo.</summary>
    private static IReadOnlyList<Combinacao> CombinarComExcludentes(ModeloLivre m, IReadOnlyList<CasoDeCarga> casos)
    {
        var grupos = m.Casos.Select((c, i) => (Grupo: c.GrupoExcludente, Caso: casos[i]))
            .Where(x => x.Grupo.Length > 0).GroupBy(x => x.Grupo, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Select(x => x.Caso).ToList()).ToList();
        if (grupos.Count == 0) return Nbr8681.Gerar(casos);

        // Analysis cases past m.Casos (the concrete self-weight case) have no exclusive group and
        // always go in.
        var base8681 = casos.Where((_, i) => i >= m.Casos.Count || m.Casos[i].GrupoExcludente.Length == 0).ToList();
        IEnumerable<List<CasoDeCarga>> escolhas = [[]];
        foreach (var g in grupos)
            escolhas = escolhas.SelectMany(e => g.Select(c => new List<CasoDeCarga>(e) { c })).ToList();

        // Combinações repetidas (os mesmos fatores) ficam de fora.
        var vistos = new HashSet<string>();
        var lista = new List<Combinacao>();
        int u = 1, s = 1;
        foreach (var local in escolhas)
            foreach (var c in Nbr8681.Gerar(base8681.Concat(local).ToArray()))
            {
                // The key is the limit state plus the non-zero factors sorted by name, to 3
                // decimals, so the same combination reached from different choices counts once.
                string chave = c.Estado + "|" + string.Join(";", c.Fatores
                    .Where(p => Math.Abs(p.Value) > 1e-9).OrderBy(p => p.Key.Nome, StringComparer.Ordinal)
                    .Select(p => $"{p.Key.Nome}={p.Value:0.000}"));
                if (!vistos.Add(chave)) continue;
                // A numeração é por estado-limite.
                string nome = !c.Nome.Contains("QP")
                    ? c.Estado == EstadoLimite.Ultimo ? $"ELU {u++:00}"
                        + (c.Nome.Contains("favorável") ? " (PP favorável)" : "") : $"ELS {s++:00}"
                    : $"ELS QP {s++:00}";
                var n = new Combinacao { Nome = nome, Estado = c.Estado, Principal = c.Principal };
                foreach (var (caso, fator) in c.Fatores) n.Fatores[caso] = fator;
                lista.Add(n);
            }
        return lista;
    }

    /// <summary>
    /// O comprimento de flambagem de cada barra em cada eixo: a cadeia de barras
    /// alinhadas até os nós travados; ponta livre dá o K de balanço. O que a barra
    /// traz dado prevalece.
    /// </summary>
    public static IReadOnlyList<FlambagemDaBarra> Flambagens(ModeloLivre m)
    {
        var porNo = new List<int>[m.Nos.Count];
        for (int i = 0; i < m.Nos.Count; i++) porNo[i] = [];
        for (int b = 0; b < m.Barras.Count; b++)
        {
            porNo[m.Barras[b].A].Add(b);
            porNo[m.Barras[b].B].Add(b);
        }

        var saida = new List<FlambagemDaBarra>();
        for (int b = 0; b < m.Barras.Count; b++)
        {
            var barra = m.Barras[b];
            var eixo = (m.Nos[barra.B].Posicao - m.Nos[barra.A].Posicao).Normalizado();
            var forte = Referencia(m, barra);
            // O eixo fraco completa o triedro da mão direita.
            var fraco = eixo.Vetorial(forte);
            var (lf, kf, emendada1) = Cadeia(m, porNo, b, forte);
            var (lg, kg, emendada2) = Cadeia(m, porNo, b, fraco);
            // A bar counts as spliced only on an axis whose length was not given.
            bool emendada = !barra.LForteM.HasValue && emendada1
                          || !barra.LFracoM.HasValue && emendada2;
            bool automatico = barra.LForteM is null || barra.LFracoM is null || barra.KForte is null
                || barra.KFraco is null || barra.LbM is null;
            double lFraco = barra.LFracoM ?? lg;
            // Without its own Lb, the bar takes the weak-axis length.
            saida.Add(new(barra.LForteM ?? lf, lFraco, barra.LbM ?? lFraco, barra.KForte ?? kf, barra.KFraco ?? kg,
                automatico, emendada));
        }
        return saida;
    }

    private static (double Comprimento, double K, bool Emendada) Cadeia(ModeloLivre m,
        List<int>?[] porNo, int barra, Vetor3 direcao)
    {
        var b = m.Barras[barra];
        var eixo = (m.Nos[b.B].Posicao - m.Nos[b.A].Posicao).Normalizado();
        double soma = m.Comprimento(b);
        bool balanco = false;
        bool emendada = false;

        foreach (var (final, versor) in new[] { (b.B, eixo), (b.A, -eixo) })
        {
            int no = final, veio = barra;
            // The cap of 200 steps stops an endless walk when aligned bars close a loop.
            for (int passo = 0; passo++ < 200;) // no máximo 200 barras na cadeia
            {
                // O travamento desta ponta pode estar só na outra direção.
                if (Travado(m, porNo, no, veio, eixo, direcao)) break;

                int seguinte = -1;
                foreach (int outra in porNo[no]!)
                {
                    if (outra == veio) continue;
                    var o = m.Barras[outra];
                    int longe = o.A == no ? o.B : o.A;
                    var dir = (m.Nos[longe].Posicao - m.Nos[no].Posicao).Normalizado();
                    // Only a bar almost collinear (cos > 0.9998, about 1.1°) and going the same
                    // way continues the chain.
                    if (dir.Ponto(versor) > 0.9998) { seguinte = outra; break; }
                }
                if (seguinte < 0)
                { balanco = true; break; }
                soma += m.Comprimento(seguinte);
                emendada = true;
                var proxima = m.Barras[seguinte];
                no = proxima.A == no ? proxima.B : proxima.A;
                veio = seguinte;
            }
        }
        // Both ends are added to the same sum; a free end found at either one gives K = 2.1 for
        // the whole chain.
        return (soma, balanco ? KDoBalanco : 1.0, emendada);
    }

    /// <summary>
    /// O nó trava a barra na direção dada: apoio nessa direção, outra barra que sai
    /// nessa direção, ou outra barra não rotulada ali e não só de tração.
    /// </summary>
    private static bool Travado(ModeloLivre m, List<int>?[] porNo, int no, int barraDaCadeia,
        Vetor3 eixo, Vetor3 direcao)
    {
        var apoio = m.Nos[no].Apoio;
        // A support fixed in a translation counts when the buckling direction has more than 0.3 of
        // that component.
        if (apoio.Ux && Math.Abs(direcao.X) > 0.3 || apoio.Uy && Math.Abs(direcao.Y) > 0.3 ||
            apoio.Uz && Math.Abs(direcao.Z) > 0.3) return true;

        foreach (int outra in porNo[no]!)
        {
            if (outra == barraDaCadeia) continue;
            var bo = m.Barras[outra];
            int longe = bo.A == no ? bo.B : bo.A;
            var dir = (m.Nos[longe].Posicao - m.Nos[no].Posicao).Normalizado();
            if (Math.Abs(dir.Ponto(eixo)) > 0.9998) continue; // a barra alinhada não trava
            // A bar leaving with at least 0.3 of the buckling direction braces it, even when it is
            // pinned.
            if (Math.Abs(dir.Ponto(direcao)) >= 0.3) return true;
            bool rotula = ((bo.A == no ? bo.LiberacoesNoInicio : bo.LiberacoesNoFim) & Liberacao.Rotula) != 0;
            if (!rotula && !bo.SoTracao) return true;
        }
        return false;
    }

    /// <summary>As seções de todos os trechos da barra, com X medido desde o início dela.</summary>
    public static IReadOnlyList<SecaoDaBarra3D> Secoes(IReadOnlyList<Barra3D> trechos, ResultadoDaAnalise3D r)
    {
        var secoes = new List<SecaoDaBarra3D>();
        double x0 = 0;
        foreach (var t in trechos)
        {
            if (r.Esforcos.TryGetValue(t.Id, out var e))
                secoes.AddRange(e.Secoes.Select(s => s with { X = s.X + x0 }));
            x0 += t.Comprimento;
        }
        return secoes;
    }

    private static Barra Procuradora(ModeloLivre m, int barra, SteelProfile perfil, FlambagemDaBarra f)
    {
        // Uma barra plana do comprimento real, com os comprimentos de flambagem e os K da barra.
        double comp = m.Comprimento(barra);
        var proxy = new Barra { Id = barra + 1, Inicio = new No { Id = -1, X = 0, Y = 0 }, Fim = new No { Id = -2, X = comp, Y = 0 }, Perfil = perfil };
        proxy.Papel = PapelDaAnalise(m.Barras[barra].Papel);
        proxy.LxLivre = f.LForte;
        proxy.LyLivre = f.LFraco;
        proxy.LbLivre = f.Lb;
        // Same K rule as ComprimentosEfetivos, but this one also resets a cantilever's K to 1
        // under second order, since it has no KDoBalanco test.
        proxy.Kx = m.Opcoes.SegundaOrdem && m.Barras[barra].KForte is null ? 1.0 : f.KForte;
        proxy.Ky = f.KFraco;
        proxy.CbUnitario = f.CadeiaDeBarras;
        return proxy;
    }

    /// <summary>Os esforços de cálculo de uma barra na combinação em questão.</summary>
    private static EsforcosDeCalculo Esforcos(IReadOnlyList<SecaoDaBarra3D> s, FlambagemDaBarra f)
    {
        if (s.Count == 0) return EsforcosDeCalculo.Nenhum;
        // Tension and compression come apart, each as a positive value or 0; they can come from
        // different sections.
        double t = Math.Max(0, s.Max(x => x.N));
        double c = Math.Max(0, -s.Min(x => x.N));
        double mz = s.Max(x => Math.Abs(x.Mz));
        double my = s.Max(x => Math.Abs(x.My));
        double v = s.Max(x => Math.Max(Math.Abs(x.Vy), Math.Abs(x.Vz)));
        // Cb pelo diagrama de momentos; na barra que continua por outras, 1,0.
        double cb = f.CadeiaDeBarras ? 1.0 : FatorCb.DoDiagrama(
            s.Select(x => (x.X, x.Mz)).ToList());
        return new EsforcosDeCalculo(t, c, mz, my, v) { Cb = cb };
    }

    private static string NomeDa(ModeloLivre m, int barra) => $"{ModeloLivre.GrupoEfetivo(m.Barras[barra])} — barra {barra + 1}";

    private static (ResultadoDaVerificacao Resultado, string Critica) Verificar(ModeloLivre m,
        Montado montado, int barra, SteelProfile perfil, FlambagemDaBarra f)
    {
        string nome = NomeDa(m, barra);
        var trechos = montado.Trechos[barra];

        if (perfil.Familia == FamiliaDePerfil.BarraRedonda)
        {
            // A peça não faz flexão nem cortante: entra a máxima tração de cálculo.
            double nt = 0.0;
            string critica = "";
            foreach (var r in montado.Resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo))
            {
                // Compression in a round bar counts as zero tension, through Max with the default
                // value.
                double tracao = Secoes(trechos, r).Select(x => x.N).DefaultIfEmpty(0).Max();
                if (tracao > nt) { nt = tracao; critica = r.Combinacao.Nome; }
            }
            return (SteelCheck.VerificarTirante(perfil, new EsforcosDeCalculo(nt, 0, 0, 0, 0), nome), critica);
        }

        var proxy = Procuradora(m, barra, perfil, f);
        ResultadoDaVerificacao? pior = null;
        string crit = "";
        foreach (var r in montado.Resultados)
        {
            if (r.Combinacao.Estado != EstadoLimite.Ultimo) continue;
            var verificacao = SteelCheck.Verificar(proxy, Esforcos(Secoes(trechos, r), f), nome);
            if (pior is null || verificacao.Aproveitamento > pior.Aproveitamento)
            { pior = verificacao; crit = r.Combinacao.Nome; }
        }
        pior ??= new ResultadoDaVerificacao { Peca = nome, Perfil = perfil.Nome };
        if (crit.Length > 0) pior.Avisos.Insert(0, $"Combinação crítica: {crit}.");
        return (pior, crit);
    }

    private static bool Passa(ModeloLivre m, Montado montado, int barra, SteelProfile candidato,
        SteelProfile atual, FlambagemDaBarra f)
    {
        var trechos = montado.Trechos[barra];
        if (PilarDeConcretoLivre.EhDeConcreto(candidato))
            return PassaPilarDeConcreto(m, montado, barra, candidato, f);
        if (candidato.Familia == FamiliaDePerfil.BarraRedonda)
        {
            // Tirante só entende tração: passa se nenhuma combinação a excede.
            double mt = montado.Resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo)
                .Select(r => Secoes(trechos, r).Select(x => x.N).DefaultIfEmpty(0).Max()).DefaultIfEmpty(0).Max();
            return SteelCheck.VerificarTirante(candidato, new EsforcosDeCalculo(mt, 0, 0, 0, 0), "").Passa;
        }
        var proxy = Procuradora(m, barra, candidato, f);
        var esforcos = montado.Resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo)
            .Select(r => Esforcos(Secoes(trechos, r), f)).ToList();
        if (esforcos.Count > 0)
        {
            // O envelope das combinações: se ele passa (tração e compressão em separado),
            // não é preciso verificar cada combinação.
            var eps = new EsforcosDeCalculo(esforcos.Max(e => e.NtSd), esforcos.Max(e => e.NcSd),
                esforcos.Max(e => e.MxSd), esforcos.Max(e => e.MySd), esforcos.Max(e => e.VSd))
            { Cb = esforcos.Min(e => e.Cb <= 0 ? 1.0 : e.Cb) };
            // The envelope is checked twice, with no tension and then with no compression, because
            // one combination never has both at once. Only if it fails is each combination checked
            // one by one.
            bool envelopePassa = SteelCheck.Verificar(proxy, eps with { NtSd = 0 }, "").Passa
                && SteelCheck.Verificar(proxy, eps with { NcSd = 0 }, "").Passa;
            if (!envelopePassa && !esforcos.All(e => SteelCheck.Verificar(proxy, e, "").Passa))
                return false;
        }

        // Flecha: a do perfil atual, escalada pela razão das inércias.
        var flecha = Flecha(m, montado, barra);
        if (flecha is not null && flecha.Resistente > 0)
        {
            // The deflection comes from the current profile, so it is scaled by
            // Ix_current/Ix_candidate. Example: 12 mm with Ix 2000 on a candidate of 4000 gives 6
            // mm.
            double inerciaRelativa = atual.P.Ix / Math.Max(candidato.P.Ix, 1e-30);
            if (flecha.Solicitante * inerciaRelativa > flecha.Resistente * (1 + 1e-4)) return false;
        }
        return true;
    }

    /// <summary>A flecha da barra nas combinações de serviço contra L/divisor, ou 2L/divisor no balanço (NBR 8800:2024, tabela B.1).</summary>
    private static Verificacao? Flecha(ModeloLivre m, Montado montado, int barra)
    {
        // Ponta solta: nó sem apoio travado onde só esta barra chega.
        bool SoltaNo(int no) => !m.Nos[no].Apoio.AlgumTravado && m.Barras.Count(z => z.Toca(no)) == 1;

        var b = m.Barras[barra];
        double limite = b.DivisorDaFlechaEfetivo;
        if (limite <= 0) return null;
        var trechos = montado.Trechos[barra];
        double l = m.Comprimento(b);
        var eixo = (m.Nos[b.B].Posicao - m.Nos[b.A].Posicao).Normalizado();
        bool soltoB = SoltaNo(b.B), soltoA = SoltaNo(b.A);
        // XOR: a bar free at both ends is not treated as a cantilever.
        bool balanco = soltoB ^ soltoA;
        double pior = 0;
        string nomeDoPior = "";

        // No balanço, o deslocamento da ponta livre em relação à outra; senão, o maior
        // afastamento entre a barra deformada e a corda das pontas, transversal a ela.
        void TestarCaso(ResultadoDaAnalise3D r)
        {
            if (r.Combinacao.Estado != EstadoLimite.Servico) return;
            var nos = new List<(double Posicao, Vetor3 Desl)>
            {
                (0, Desl(r, trechos[0].Inicio)),
            };
            for (int i = 0; i < trechos.Count; i++)
                nos.Add(((double)(i + 1) / trechos.Count, Desl(r, trechos[i].Fim)));
            double solicitante;
            if (balanco)
            {
                // Displacement of the free tip relative to the fixed one, taking the part along
                // the bar out.
                var fimLivre = soltoB ? nos[^1].Desl - nos[0].Desl : nos[0].Desl - nos[^1].Desl;
                solicitante = (fimLivre - fimLivre.Ponto(eixo) * eixo).Comprimento;
            }
            else
            {
                solicitante = 0.0;
                var p1 = nos[0].Desl;
                var p2 = nos[^1].Desl;
                foreach (var (u, desl) in nos)
                {
                    // Subtracts the rigid motion interpolated along the chord, leaving only
                    // bending.
                    var relativo = desl - ((1 - u) * p1 + u * p2);
                    solicitante = Math.Max(solicitante, (relativo - relativo.Ponto(eixo) * eixo).Comprimento);
                }
            }
            if (solicitante > pior) { pior = solicitante; nomeDoPior = r.Combinacao.Nome; }
        }
        foreach (var r in montado.Resultados) TestarCaso(r);

        // A cantilever uses 2L. Example: L = 3 m, divisor 250: 24 mm, against 12 mm for a beam.
        double resistente = (balanco ? 2.0 * l : l) / limite;
        return new Verificacao("Flecha", "NBR 8800:2024, tabela B.1", pior * 1000, resistente * 1000, "mm",
            (balanco ? $"balanço: 2L/{limite:0}" : $"L/{limite:0}") +
            $" = {resistente * 1000:0.#} mm; flecha = {pior * 1000:0.#} mm" + (nomeDoPior.Length > 0 ? $" ({nomeDoPior})" : ""));
    }

    /// <summary>A energia de deformação do grupo na combinação r: Σ dx·(Mz²/EIx + My²/EIy + N²/EA) com o perfil dado.</summary>
    private static double EnergiaDoGrupo(ModeloLivre m, Montado montado, ResultadoDaAnalise3D r,
        string grupo, SteelProfile p)
    {
        // A fixed E = 2e8 (kN/m² for steel) is enough for ranking groups against each other. The
        // 1e-12 floors avoid dividing by zero.
        const double e = SteelGrade.E;
        double total = 0;
        for (int b = 0; b < m.Barras.Count; b++)
        {
            if (!string.Equals(ModeloLivre.GrupoEfetivo(m.Barras[b]), grupo, StringComparison.OrdinalIgnoreCase)) continue;
            // Soma por retângulos entre seções consecutivas: basta para escolher onde subir.
            var secoes = Secoes(montado.Trechos[b], r);
            for (int i = 0; i + 1 < secoes.Count; i++)
            {
                double dist = secoes[i + 1].X - secoes[i].X;
                if (dist <= 0) continue;
                var s = secoes[i];
                total += dist * (s.Mz * s.Mz / (e * Math.Max(p.P.Ix, 1e-12))
                    + s.My * s.My / (e * Math.Max(p.P.Iy, 1e-12))
                    + s.N * s.N / (e * Math.Max(p.P.A, 1e-12)));
            }
        }
        return total;
    }

    /// <summary>O maior deslocamento de cada nó com limite, nas combinações de serviço, contra o limite dele.</summary>
    private static IReadOnlyList<(int No, Verificacao V)> DeslocamentosDosNos(ModeloLivre m, Montado montado)
    {
        var lista = new List<(int, Verificacao)>();
        for (int n = 0; n < m.Nos.Count; n++)
        {
            if (m.Nos[n].DeslocamentoLimiteMm is not { } limite) continue;
            if (montado.Nos[n] is not { } no) continue;
            double pior = 0;
            string nome = "";
            foreach (var r in montado.Resultados.Where(x => x.Combinacao.Estado == EstadoLimite.Servico))
            {
                double mm = Desl(r, no).Comprimento * 1000;
                if (mm > pior) { pior = mm; nome = r.Combinacao.Nome; }
            }
            lista.Add((n, new Verificacao("Deslocamento do nó", "critério do projeto", pior, limite, "mm",
                $"{pior:0.#} mm de {limite:0.#} mm" + (nome.Length > 0 ? $" ({nome})" : ""))));
        }
        return lista;
    }

    private static Vetor3 Desl(ResultadoDaAnalise3D r, No3D n) =>
        r.Deslocamentos.TryGetValue(n.Id, out var d) ? new Vetor3(d.Ux, d.Uy, d.Uz) : Vetor3.Zero;

    /// <summary>A inclinação das forças nocionais: 1/(100·√H), entre 1/300 e 1/200; 1/200 se algum pilar de concreto tem o topo solto; 0,003 sem pilar de concreto.</summary>
    public static double Desaprumo(ModeloLivre m)
    {
        var concreto = Enumerable.Range(0, m.Barras.Count).Where(i => m.GrupoDa(m.Barras[i]).DeConcreto).ToList();
        // With no concrete column, 0.003 is used, the same 0.3% given in the second-order notice.
        if (concreto.Count == 0) return 0.003;
        double baseZ = m.Barras.SelectMany(b => new[] { m.Nos[b.A].Z, m.Nos[b.B].Z }).Min();
        double altura = Math.Max(m.Barras.SelectMany(b => new[] { m.Nos[b.A].Z, m.Nos[b.B].Z }).Max() - baseZ, 1.0);
        // Example: H = 16 m gives 1/400, clamped to 1/300. H under 1 m is taken as 1 m, giving
        // 1/100, clamped to 1/200.
        double n = Math.Clamp(1d / (100d * Math.Sqrt(altura)), 1d / 300d, 1d / 200d);
        // Pilar de concreto com o topo solto (nenhuma outra barra, nenhum apoio): 1/200.
        if (concreto.Any(b =>
        {
            var barra = m.Barras[b];
            int cima = m.Nos[barra.A].Z > m.Nos[barra.B].Z ? barra.A : barra.B;
            return m.Barras.Count(x => x.Toca(cima)) == 1 && !m.Nos[cima].Apoio.AlgumTravado;
        }))
            n = 1d / 200d;
        // Redundant with the clamp above; it keeps the floor at 1/300.
        return Math.Max(1d / 300d, n);
    }

    /// <summary>
    /// A estabilidade global: a razão entre os deslocamentos horizontais de 2ª e de 1ª
    /// ordem, com a força nocional em X e em Y, nas combinações de ELU de maior carga vertical.
    /// </summary>
    private static EstabilidadeGlobalLivre AvaliarEstabilidade(ModeloLivre m, Montado montado, bool recalculada)
    {
        double n = Desaprumo(m);
        // Over 400 nodes only 3 combinations are used, otherwise 6.
        int limite = montado.Analise.Nos.Count > 400 ? 3 : 6;
        var combinacoes = montado.CombinacoesBase
            .Where(c => c.Estado == EstadoLimite.Ultimo)
            .OrderByDescending(c => montado.Resultados
                .Where(r => r.Combinacao.Nome == c.Nome || r.Combinacao.Nome.StartsWith(c.Nome + " ·", StringComparison.Ordinal))
                .Select(r => r.Reacoes.Sum(x => x.Forca.Z)).DefaultIfEmpty(0).Max())
            .Take(limite).ToList(); // segunda ordem em todas estouraria a conta em modelo grande
        double gammaX = 1, gammaY = 1;
        string crit = "—", critY = "—";
        foreach (var direcao in new[] { (Vetor3.EixoX, true), (Vetor3.EixoY, false) })
        {
            var m1 = new OpcoesDaAnalise3D { FracaoNocional = n, DirecaoNocional = direcao.Item1,
                FatorDeRigidez = m.Opcoes.SegundaOrdem ? 0.8 : 1.0 };
            var m2 = m1 with { SegundaOrdem = true };
            foreach (var c in combinacoes)
            {
                // Instável em segunda ordem: amplificação infinita.
                double amplificacao;
                try
                {
                    double h1 = NormaHorizontal(StiffnessSolver3D.Resolver(montado.Analise, c, m1));
                    // A combination with almost no horizontal displacement is skipped: the ratio
                    // would be meaningless. If all are skipped, gamma stays at 1.
                    if (h1 < 1e-9) continue;
                    amplificacao = NormaHorizontal(StiffnessSolver3D.Resolver(montado.Analise, c, m2)) / h1;
                }
                catch (InstabilidadeException) { amplificacao = double.PositiveInfinity; }
                if (direcao.Item2 && amplificacao > gammaX) { gammaX = amplificacao; crit = c.Nome; }
                if (!direcao.Item2 && amplificacao > gammaY) { gammaY = amplificacao; critY = c.Nome; }
            }
        }
        return new EstabilidadeGlobalLivre(gammaX, crit, gammaY, critY,
            n, m.Opcoes.SegundaOrdem, recalculada, combinacoes.Count);
    }

    private static double NormaHorizontal(ResultadoDaAnalise3D r) =>
        Math.Sqrt(r.Deslocamentos.Values.Sum(d => d.Ux * d.Ux + d.Uy * d.Uy));
}
