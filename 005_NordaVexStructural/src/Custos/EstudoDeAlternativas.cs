using System.Collections.Concurrent;

using NordaVex.Core.Building;
using NordaVex.Structural.Building;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Custos;

/// <summary>O conjunto de opções que o estudo percorre. Cada lista guarda apenas os valores que o chamador quer comparar; uma lista
/// vazia mantém o valor do projeto sendo estudado.</summary>
public sealed record VariacaoDoEstudo
{
    /// <summary>Formas de tesoura a tentar; com alma cheia o padrão de diagonais fica o do projeto.</summary>
    public IReadOnlyList<FormaDaTesoura> Formas { get; init; }

    /// <summary>Padrões de diagonais a tentar.</summary>
    public IReadOnlyList<PadraoDeDiagonais> Padroes { get; init; }

    /// <summary>Vãos entre pórticos, em metros.</summary>
    public IReadOnlyList<double> VaosEntrePorticos { get; init; }

    /// <summary>Inclinações da cobertura, em %.</summary>
    public IReadOnlyList<double> Inclinacoes { get; init; }

    /// <summary>Tipos de pilar a tentar.</summary>
    public IReadOnlyList<TipoDePilar> TiposDePilar { get; init; }

    /// <summary><c>true</c> para terças contínuas, <c>false</c> para biapoiadas.</summary>
    public IReadOnlyList<bool> TercaContinua { get; init; }

    /// <summary>Aços dos perfis a tentar.</summary>
    public IReadOnlyList<SteelGrade> Acos { get; init; }

    /// <summary>Telhas a tentar. O peso de cada uma vem de <see cref="OpcoesDoEstudo.PesoDaTelha"/>; com a lista vazia fica o peso
    /// da cobertura do projeto.</summary>
    public IReadOnlyList<TelhaDoEstudo> Telhas { get; init; }

    /// <summary>Fundações a tentar, aplicadas sobre o projeto por <see cref="OpcoesDoEstudo.ComFundacao"/>.</summary>
    public IReadOnlyList<FundacaoDoEstudo> Fundacoes { get; init; }

    /// <summary>As combinações possíveis (o produto das opções), para a tela avisar quando o limite as corta.</summary>
    public int Combinacoes => Math.Max(1, Formas.Count) * Math.Max(1, Padroes.Count) * Math.Max(1, VaosEntrePorticos.Count)
                            * Math.Max(1, Inclinacoes.Count) * Math.Max(1, TiposDePilar.Count) * Math.Max(1, TercaContinua.Count)
                            * Math.Max(1, Acos.Count) * Math.Max(1, Telhas.Count) * Math.Max(1, Fundacoes.Count);

    /// <summary>Variação com nada a comparar: o projeto sozinho.</summary>
    public VariacaoDoEstudo()
    {
        Formas = Array.Empty<FormaDaTesoura>();
        Padroes = Array.Empty<PadraoDeDiagonais>();
        VaosEntrePorticos = Array.Empty<double>();
        Inclinacoes = Array.Empty<double>();
        TiposDePilar = Array.Empty<TipoDePilar>();
        TercaContinua = Array.Empty<bool>();
        Acos = Array.Empty<SteelGrade>();
        Telhas = Array.Empty<TelhaDoEstudo>();
        Fundacoes = Array.Empty<FundacaoDoEstudo>();
    }

    // Marcar ou desmarcar um valor de uma das listas (as caixas do estudo); a ordem das marcadas fica.
    public VariacaoDoEstudo ComForma(FormaDaTesoura f, bool marcado) => this with { Formas = Com(Formas, f, marcado) };
    public VariacaoDoEstudo ComPadrao(PadraoDeDiagonais p, bool marcado) => this with { Padroes = Com(Padroes, p, marcado) };
    public VariacaoDoEstudo ComTipoDePilar(TipoDePilar t, bool marcado) => this with { TiposDePilar = Com(TiposDePilar, t, marcado) };
    public VariacaoDoEstudo ComTercaContinua(bool continua, bool marcado) => this with { TercaContinua = Com(TercaContinua, continua, marcado) };
    public VariacaoDoEstudo ComAco(SteelGrade a, bool marcado) => this with { Acos = Com(Acos, a, marcado) };
    public VariacaoDoEstudo ComTelha(TelhaDoEstudo t, bool marcado) => this with { Telhas = Com(Telhas, t, marcado) };
    public VariacaoDoEstudo ComFundacao(FundacaoDoEstudo f, bool marcado) => this with { Fundacoes = Com(Fundacoes, f, marcado) };

    private static IReadOnlyList<T> Com<T>(IReadOnlyList<T> lista, T valor, bool marcado) =>
        marcado ? (lista.Contains(valor) ? lista : [.. lista, valor]) : lista.Where(x => !EqualityComparer<T>.Default.Equals(x, valor)).ToList();
}

/// <summary>Monta o conjunto de alternativas de um projeto (o projeto, modificado por cada combinação) e as ordena por custo. É o que
/// alimenta a tabela comparativa: o mesmo galpão em formas, padrões e vãos diferentes, lado a lado, com o aço e o custo de cada um.</summary>
public static class EstudoDeAlternativas
{
    /// <summary>Vírgula decimal, na cultura pt-BR.</summary>
    static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Teto de alternativas geradas; cada uma exige o cálculo completo do galpão.</summary>
    public const int Limite = 200;

    /// <summary>As variantes do projeto, na ordem em que são geradas (forma > padrão > vão > inclinação). O projeto original vem
    /// primeiro: a combinação de cada cota com o valor atual, de modo que a alternativa que repete o projeto aparece como o que é.</summary>
    /// <param name="baseDoEstudo">O projeto de partida; entra como está nas combinações que repetem o valor atual de cada cota.</param>
    /// <param name="v">O que variar; cada cota varia em cada alternativa, as demais ficam na base.</param>
    public static IReadOnlyList<(string Descricao, ProjetoDeGalpao Projeto)> Variantes(ProjetoDeGalpao baseDoEstudo, VariacaoDoEstudo v)
    {
        // Duas combinações idênticas geram o mesmo relatório e empatam na ordenação; comparar pelo que deixa a cobertura igual evita
        // duplicar a mesma linha e queimar o limite com repetição.
        static string Chave(ProjetoDeGalpao z)
            => $"{z.Tesoura.Forma}|{(z.AlmaCheia ? "" : z.Tesoura.Padrao.ToString())}|{z.VaoEntrePorticosM:0.###}|{z.InclinacaoPercentual:0.###}|{z.TipoDePilar}|{z.TercaContinua}|{z.AcoDosPerfis.Nome}|{z.PesoDaCoberturaKnM2:0.####}|{z.ComEstacas}|{z.TipoDeEstaca}";

        // Insertion order is kept, so the index of each entry becomes its Ordem in Comparar.
        var lista = new List<(string Descricao, ProjetoDeGalpao Projeto)>();
        var vistos = new HashSet<string>();

        // O projeto entra primeiro, quando é coerente: as combinações que repetem o valor atual da cota produzem o mesmo projeto e
        // caem na deduplicação.
        if (baseDoEstudo.Problema() is null)
        {
            // Registering the base key first makes the combination that repeats every current
            // value collapse into this entry instead of appearing twice.
            vistos.Add(Chave(baseDoEstudo));
            lista.Add((Descrever(baseDoEstudo), baseDoEstudo));
        }

        // Opts turns an empty list into the single current value, so each empty dimension
        // contributes a factor of 1, matching Combinacoes. Example: 2 shapes, 3 spans and nothing
        // else gives 6 combinations.
        foreach (var forma in Opts(v.Formas, baseDoEstudo.Tesoura.Forma)) foreach (var padrao in Opts(v.Padroes, baseDoEstudo.Tesoura.Padrao))
        {
            // Alma cheia troca o traçado da tesoura: o padrão da forma do projeto fica, o que cada "padrão" da lista marcava naquela
            // forma se perde.
            var pad = forma == FormaDaTesoura.AlmaCheia ? baseDoEstudo.Tesoura.Padrao : padrao;
            // A hand-drawn truss belongs to the original shape and pattern; once either changes it
            // is dropped, otherwise it stays so a repeat of the project keeps its own drawing.
            var personalizado = forma != baseDoEstudo.Tesoura.Forma || pad != baseDoEstudo.Tesoura.Padrao;

            foreach (var vao in Opts(v.VaosEntrePorticos, baseDoEstudo.VaoEntrePorticosM))
                foreach (var incl in Opts(v.Inclinacoes, baseDoEstudo.InclinacaoPercentual))
                    foreach (var pilar in Opts(v.TiposDePilar, baseDoEstudo.TipoDePilar))
                        foreach (var continua in Opts(v.TercaContinua, baseDoEstudo.TercaContinua))
                            foreach (var aco in Opts(v.Acos, baseDoEstudo.AcoDosPerfis))
                                foreach (var telha in Opts(v.Telhas, OpcoesDoEstudo.TelhaDe(baseDoEstudo)))
                                    foreach (var fund in Opts(v.Fundacoes, OpcoesDoEstudo.FundacaoDe(baseDoEstudo)))
                                    {
                                        // Every combination starts from the base via a
                                        // with-expression, so fields not listed here (and not set
                                        // by telha or fundação below) always keep the project's
                                        // values.
                                        ProjetoDeGalpao p = baseDoEstudo with
                                        {
                                            Tesoura = baseDoEstudo.Tesoura with { Forma = forma, Padrao = pad },
                                            TesouraPersonalizada = personalizado ? null : baseDoEstudo.TesouraPersonalizada,
                                            VaoEntrePorticosM = vao, InclinacaoPercentual = incl,
                                            TipoDePilar = pilar, TercaContinua = continua, AcoDosPerfis = aco,
                                        };

                                        // Sem a lista, a alternativa mantém o peso do projeto.
                                        if (v.Telhas.Count > 0) p = p with { PesoDaCoberturaKnM2 = OpcoesDoEstudo.PesoDaTelha(telha) + 0.05 };
                                        // Applied after the roof weight, so ComFundacao receives
                                        // the variant with its chosen roofing already set.
                                        if (v.Fundacoes.Count > 0) p = OpcoesDoEstudo.ComFundacao(p, fund);

                                        // The key is added only for coherent projects, and
                                        // HashSet.Add returns false on a repeat, so an invalid or
                                        // duplicate combination never spends a slot under Limite.
                                        if (p.Problema() is null && vistos.Add(Chave(p)))
                                        {
                                            lista.Add((Descrever(p), p));
                                            // Generation stops at Limite even mid-loop, so later
                                            // shapes or patterns can be left out entirely;
                                            // Combinacoes lets the caller see how many were cut.
                                            if (lista.Count >= Limite) return lista;
                                        }
                                    }
        }
        return lista;
    }

    /// <summary>As cotas de uma alternativa, numa linha curta para a tabela.</summary>
    public static string Descrever(ProjetoDeGalpao p)
    {
        // Alma cheia is checked first, so a hand-drawn truss on a solid-web project is still
        // described as alma cheia.
        string forma = p.AlmaCheia ? "alma cheia"
            : p.TesouraPersonalizada is not null ? "tesoura desenhada à mão"
            : TrussParameters.Nome(p.Tesoura.Forma).ToLowerInvariant() + " " + TrussParameters.Nome(p.Tesoura.Padrao);
        string pilar = p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto ? "pilar pré-moldado" : "pilar metálico";
        // Numbers use the pt-BR culture so the comma decimal separator appears regardless of the
        // thread culture.
        string cotas = $"{forma}; pórticos a {p.VaoEntrePorticosM.ToString("0.##", Pt)} m; {p.InclinacaoPercentual.ToString("0.#", Pt)}%; "
                     + $"{pilar}; terça {(p.TercaContinua ? "contínua" : "biapoiada")}; aço {p.AcoDosPerfis.Nome}; "
                     + $"telha {OpcoesDoEstudo.Nome(OpcoesDoEstudo.TelhaDe(p))}; ";
        return cotas + OpcoesDoEstudo.Nome(OpcoesDoEstudo.FundacaoDe(p));
    }

    /// <summary>Calcula e orça cada alternativa do projeto, em paralelo, deixando um processador livre.</summary>
    /// <param name="baseDoEstudo">O projeto de partida de todas as alternativas.</param>
    /// <param name="variacao">O que variar sobre o projeto-base; veja <see cref="VariacaoDoEstudo"/>.</param>
    /// <param name="custos">O preçário que orça cada alternativa.</param>
    /// <param name="progresso">Informa quantas alternativas já foram calculadas, uma vez por alternativa concluída.</param>
    /// <param name="cancelar">Para o estudo quando o cliente desconecta ou o usuário cancela; <see cref="ParallelOptions"/> propaga o token e o que já foi calculado sai.</param>
    public static IReadOnlyList<Alternativa> Comparar(ProjetoDeGalpao baseDoEstudo, VariacaoDoEstudo variacao, TabelaDeCustos custos,
                                                      IProgress<int>? progresso = null, CancellationToken cancelar = default)
    {
        var variantes = Variantes(baseDoEstudo, variacao);

        var resultados = new ConcurrentBag<Alternativa>();
        bool temOProjeto = baseDoEstudo.Problema() is null;
        int feitas = 0;
        // One processor is left free; on a single-core machine Math.Max keeps the degree at 1
        // rather than 0.
        var opcoes = new ParallelOptions { CancellationToken = cancelar, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };

        try
        {
            // Results go into a ConcurrentBag, whose order is arbitrary; Ordem records the
            // generation index so sorting is repeatable.
            Parallel.For(0, variantes.Count, opcoes, i =>
            {
                (string desc, ProjetoDeGalpao proj) = variantes[i];
                Alternativa alt;
                try
                {
                    var calc = CalculoDoGalpao.Calcular(proj);
                    alt = new Alternativa(desc, proj, calc, Orcamento.Calcular(calc, custos), null);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failure in one variant becomes an Alternativa with Erro set and no
                    // Calculado, so the rest of the study still runs; cancellation is excluded so
                    // it can stop the loop.
                    alt = new Alternativa(desc, proj, null, null, ex.Message);
                }
                // The original project is only at index 0 when it passed Problema(); otherwise
                // index 0 is the first valid combination, so temOProjeto guards the flag.
                resultados.Add(alt with { Ordem = i, EhOProjeto = temOProjeto && i == 0 });
                // Interlocked gives each completed variant a distinct count even when several
                // finish at once; the reports may still arrive out of order.
                progresso?.Report(Interlocked.Increment(ref feitas));
            });
        }
        catch (OperationCanceledException) { /* desconectou: o que já foi calculado sai */ }

        // After cancellation the bag holds only the variants that finished, so the result may be
        // shorter than variantes and have gaps in Ordem.
        return Ordenar(resultados);
    }

    /// <summary>Recalcula o orçamento de cada alternativa com outro preçário, sem repetir o cálculo do projeto. O projeto continua o
    /// mesmo; trocar os preços do cliente reordena a tabela sem refazer os cálculos pesados.</summary>
    public static IReadOnlyList<Alternativa> Reorcar(IReadOnlyList<Alternativa> alternativas, TabelaDeCustos custos)
        => Ordenar(alternativas.Select(a => a.Calculado is null ? a : a with { Orcamento = Orcamento.Calcular(a.Calculado, custos) }));

    /// <summary>As alternativas que passam na verificação primeiro, depois a mais barata; empatado, a de menos aço e, por fim, a
    /// ordem de geração.</summary>
    public static IReadOnlyList<Alternativa> Ordenar(IEnumerable<Alternativa> alternativas)
        => alternativas
            .OrderBy(a => a.Passa ? 0 : 1)
            .ThenBy(a => a.Custo)
            .ThenBy(a => a.MassaDeAco)
            .ThenBy(a => a.Ordem)
            .ToList();

    /// <summary>
    /// Empty list means "keep the project's value": a single-element array with the current value.
    /// </summary>
    static IEnumerable<T> Opts<T>(IReadOnlyList<T> opcoes, T atual) => opcoes.Count > 0 ? opcoes : new[] { atual };
}
