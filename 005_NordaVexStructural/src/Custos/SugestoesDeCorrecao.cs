using System.Globalization;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Reporting;

namespace NordaVex.Structural.Custos;

/// <summary>Sugere <b>mudanças no galpão</b> quando ele não passa — as do tipo
/// "coloque um perfil maior", não "aumente o limite".</summary>
/// <remarks>
/// <see cref="Candidatas"/> propõe as mudanças; <see cref="Testar"/> recalcula cada uma com
/// <see cref="CalculoDoGalpao.Calcular"/> e as ordena: as que passam primeiro, pelo custo.
/// Assim a sugestão é a resposta do projeto, não uma hipótese do Custos.
/// </remarks>
public static class SugestoesDeCorrecao
{
    /// <summary>Monta os candidatos. Não recalcula nada. Limitado a um passo por
    /// sugestão: não tenta inventar uma combinação de mudanças.</summary>
    public static IReadOnlyList<SugestaoCandidata> Candidatas(GalpaoCalculado c)
    {
        var lista = new List<SugestaoCandidata>();
        // A shed that already passes gets an empty list, so Testar recalculates nothing.
        if (c.Passa) return lista;

        var p = c.Projeto;
        // Quais partes falharam, para não sugerir mexer no que já passa.
        var partes = ResumoDoResultado.Partes(c).ToDictionary(x => x.Parte);
        string I(double v) => v.ToString("0.##", Pt);

        // ----- As terças, a flecha da terça ou a corrente não passam. -----
        bool tercas =
            !(c.Terca.Passa && c.FlechaDaTerca.Passa) || !(c.Corrente?.Passa ?? true);

        // ----- O pórtico ou a flecha da tesoura não passam. -----
        bool tesoura =
            !c.VerificacoesDoPortico.Values.All(v => v.Passa)
            || !c.FlechaDaTesoura.Passa;

        if (tercas)
        {
            // 1. Terça no automático.
            var fixa = p.PerfilDaTerca;
            if (fixa is not null)
                Adiciona($"Terça no automático (em vez de {fixa.Nome})",
                    "o automático escolhe a terça mais leve que passa",
                    p with { PerfilDaTerca = null });
        }

        // 2. Grupo com perfil fixo e barra que não passa: volta ao automático.
        foreach (var grupo in p.PerfisFixos.Keys)
        {
            if (c.Modelo.Grupos.TryGetValue(grupo, out var barras)
                && barras.Any(TemVerificacaoQueFalhou))
            {
                // The fixed profiles are rebuilt without this group, keeping the case-insensitive
                // key comparison so lookups behave as before.
                var sem = p.PerfisFixos.Where(kv =>
                        !string.Equals(kv.Key, grupo, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                Adiciona($"{grupo} no automático (em vez de {p.PerfisFixos[grupo].Nome})",
                    "o automático escolhe o perfil mais leve que passa nesse grupo",
                    p with { PerfisFixos = sem });
            }
        }

        if (tercas)
        {
            // 3. Terça contínua: menos momento e menos flecha que a biapoiada.
            if (!p.TercaContinua)
                Adiciona("Terça contínua", "a terça contínua tem menos momento e menos flecha que a biapoiada",
                    p with { TercaContinua = true });

            // 4. Mais linhas de corrente: travam a terça no eixo fraco e encurtam o comprimento de flambagem.
            int linhas = p.LinhasDeCorrenteEfetivas;
            // Brace lines grow one at a time and stop being suggested once three are in use.
            if (linhas < 3)
                Adiciona($"{linhas + 1} linhas de corrente por vão",
                    "trava a terça no eixo fraco e encurta a flambagem lateral",
                    p with { LinhasDeCorrente = linhas + 1 });

            // 5. Terças mais próximas: menos carga por terça.
            if (p.EspacamentoDeTercasM > 1.0)
            {
                // Steps down by 0.25 m but never below 1.0 m, e.g. 1.15 m becomes 1.0 m and 1.6 m
                // becomes 1.35 m.
                double e = Math.Round(Math.Max(1.0, p.EspacamentoDeTercasM - 0.25), 2);
                Adiciona($"Terças a cada {I(e)} m", "menos telha por terça: menos carga em cada uma",
                    p with { EspacamentoDeTercasM = e });
            }
        }

        // 6. Pórticos mais próximos: menos carga por pórtico e vão menor para as terças.
        if ((tercas || tesoura) && p.VaoEntrePorticosM > 4.5)
        {
            // Only offered above 4.5 m, so the new spacing is always above 3.5 m, e.g. 6.0 m
            // becomes 5.0 m.
            var e = Math.Round(p.VaoEntrePorticosM - 1.0, 2);
            Adiciona($"Pórticos a cada {I(e)} m", "cada pórtico recebe menos carga, e a terça vence um vão menor",
                p with { VaoEntrePorticosM = e });
        }

        if (tesoura)
        {
            // Banzos mais curtos: mais inclinação, ou mais altura no apoio.
            if (!p.AlmaCheia && p.TesouraPersonalizada is null)
            {
                // Slope rises by 5 points and is only offered while it stays at or below 30%, e.g.
                // 25% becomes 30% but 28% gives no suggestion.
                var incl = p.InclinacaoPercentual + 5;
                if (incl <= 30d)
                    Adiciona($"Inclinação de {I(incl)}%", "a tesoura fica mais alta: os banzos levam menos esforço",
                        p with { InclinacaoPercentual = incl });

                var altura = Math.Round(p.AlturaNoApoioM + 0.25, 2);
                Adiciona($"Tesoura com {I(altura)} m no apoio",
                    "mais altura no apoio diminui o esforço nos banzos perto do pilar",
                    p with { AlturaNoApoioM = altura });
            }

            if (p.UsarListaDaFabrica)
                Adiciona("Automático no catálogo inteiro (fora da lista da fábrica)",
                    "a lista da fábrica pode não ter um perfil que sirva; o catálogo dos tipos marcados tem mais",
                    p with { UsarListaDaFabrica = false });
        }

        // ----- O pilar: cálice com chaves, base engastada, paredes contraventadas, outro tipo de pilar. -----
        var pilar = partes[ParteDoGalpao.PilarEFundacao];
        // The column suggestions only apply when that part exists and fails; a shed without it
        // gets none of them.
        if (pilar is not null && pilar.Existe && !pilar.Passa)
        {
            // Cálice com interface lisa: a sugestão é a interface ter chaves.
            if (p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto
                && p.InterfaceDoCalice == InterfaceDoCalice.Lisa)
                Adiciona("Cálice com chaves de cisalhamento",
                    "o cálice liso não serve para pilar que o vento arranca (NBR 9062, 7.7.2.2); "
                    + "a fôrma do pilar e a do cálice precisam fazer as chaves (1 cm de profundidade a cada 5 cm)",
                    p with { InterfaceDoCalice = InterfaceDoCalice.ComChaves });

            if (!p.BaseEngastada)
                Adiciona("Base engastada", "o pilar engastado desloca muito menos no topo e divide o momento com a base",
                    p with { BaseEngastada = true });

            if (p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto && !p.ContraventamentoNasParedes)
                Adiciona("Paredes contraventadas",
                    "trava o pilar na direção do comprimento: a esbeltez nessa direção deixa de mandar",
                    p with { ContraventamentoNasParedes = true });

            Adiciona(p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto ? "Pilar metálico" : "Pilar pré-moldado",
                "o outro tipo de pilar pode fechar onde este não fecha",
                p with {
                    TipoDePilar = p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto
                        ? TipoDePilar.Metalico : TipoDePilar.PreMoldadoDeConcreto
                });
        }

        void Adiciona(string descricao, string porque, ProjetoDeGalpao mudado)
        {
            // A change that makes the project invalid is dropped, and so is a repeated
            // description; the first candidate with a given text wins.
            if (mudado.Problema() is not null) return;                       // impossível
            if (lista.Any(s => s.Descricao == descricao)) return;            // já está na lista
            lista.Add(new(descricao, porque, mudado));
        }

        return lista;
        bool TemVerificacaoQueFalhou(NordaVex.Structural.Model.Barra b)
            => c.VerificacoesDoPortico.TryGetValue(b.Id, out var v) && !v.Passa;
    }

    /// <summary>Recalcula cada candidato e ordena: os que passam primeiro, pelo custo do resumo.</summary>
    public static IReadOnlyList<SugestaoTestada> Testar(GalpaoCalculado c, TabelaDeCustos custos,
        IProgress<int>? progresso = null, CancellationToken cancelar = default)
    {
        var candidatas = Candidatas(c);
        var saida = new System.Collections.Concurrent.ConcurrentBag<(int, SugestaoTestada)>();
        int feitas = 0;

        try
        {
            Parallel.For(0, candidatas.Count, new ParallelOptions
            {
                CancellationToken = cancelar,
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
            }, i =>
            {
                var cand = candidatas[i];
                SugestaoTestada t;
                try
                {
                    var calculado = CalculoDoGalpao.Calcular(cand.Projeto);
                    t = new(cand, calculado, Orcamento.Calcular(calculado, custos).Total,
                        calculado.MassaDeAco, null);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // A candidate whose recalculation throws stays in the list with infinite cost
                    // and mass and the message, instead of aborting the other candidates.
                    // Cancellation is not caught here so it can stop the loop.
                    t = new(cand, null, double.PositiveInfinity, double.PositiveInfinity, e.Message);
                }
                saida.Add((i, t));
                // Progress reports the count of finished candidates, not the index; Interlocked
                // keeps the count exact across threads.
                progresso?.Report(Interlocked.Increment(ref feitas));
            });
        }
        catch (OperationCanceledException) { /* parou no meio: conta o que já foi feito */ }

        // Order is passing first, then by cost, then by candidate index, so equal costs keep the
        // order Candidatas produced despite the bag filling in any order. Failed recalculations
        // carry infinite cost and sort last.
        return saida.OrderBy(x => x.Item2.Passa ? 0 : 1).ThenBy(x => x.Item2.Custo).ThenBy(x => x.Item1)
            .Select(x => x.Item2).ToList();
    }

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");
}
