using System.Collections.Concurrent;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;

namespace NordaVex.Structural.Custos;

/// <summary>Uma alternativa do estudo: os parâmetros da estrutura, o cálculo dela, o que custa e o erro, se o cálculo falhou.</summary>
public sealed record AlternativaLivre(string Descricao, IReadOnlyDictionary<string, double> Parametros, ModeloLivreCalculado? Calculado, double Custo, string? Erro)
{
    public int Ordem { get; init; }
    public bool EhOProjeto { get; init; }
    /// <summary>Se a estrutura calculada passa e o cálculo não deu erro.</summary>
    public bool Passa => (Calculado?.Passa ?? false) && Erro is null;
    /// <summary>
    /// With no calculation, the mass is infinite, so any ordering by mass puts these last.
    /// </summary>
    public double MassaKg => Calculado?.MassaKg ?? double.PositiveInfinity;
}

/// <summary>Monta as alternativas do painel de custo partindo dos parâmetros do projeto: as combinações das medidas que valem a pena comparar, e o cálculo e o orçamento de cada uma.</summary>
public static class EstudoDaEstruturaLivre
{
    /// <summary>Número máximo de variantes comparadas, o projeto incluído.</summary>
    public const int MaximoDeCombinacoes = 200;

    /// <summary>As variantes dos modelos — o projeto mais todas as combinações dos valores pedidos para cada parâmetro, sem repetições.</summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, double>> Variantes(ModeloPronto mp, IReadOnlyDictionary<string, double> partida, IReadOnlyDictionary<string, IReadOnlyList<double>> variacoes)
    {
        // The project's own values always sit at index 0. Comparar relies on this to mark index 0
        // as EhOProjeto, and the cap below never drops it.
        var todas = new List<Dictionary<string, double>> { new(partida) };
        var produto = new List<Dictionary<string, double>> { new(partida) };
        foreach (var (chave, valores) in variacoes)
        {
            // A key is skipped when it has no values or when no parameter of the model uses it, so
            // stray keys never enter the combinations.
            if (valores.Count == 0 || mp.Parametros.All(p => p.Chave != chave)) continue;
            // This builds the cartesian product, one key at a time. For example, two keys with 3
            // and 2 distinct values give 3 × 2 = 6 dictionaries, each a copy of the starting
            // values with those keys overwritten.
            produto = produto.SelectMany(c => valores.Distinct().Select(v => new Dictionary<string, double>(c) { [chave] = v })).ToList();
        }
        foreach (var c in produto)
            if (!todas.Any(x => Igual(x, c))) todas.Add(c);
        // The cap applies after duplicates are removed, so later combinations in product order are
        // the ones cut.
        return todas.Take(MaximoDeCombinacoes).ToList();
    }

    private static bool Igual(IReadOnlyDictionary<string, double> a, IReadOnlyDictionary<string, double> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && Math.Abs(v - kv.Value) < 1e-9);

    public static string Descrever(ModeloPronto mp, IReadOnlyDictionary<string, double> partida, IReadOnlyDictionary<string, double> v)
    {
        // Only parameters whose value differs from the project by more than 1e-9, or that the
        // project lacks, are named. The label is cut at " (".
        var partes = mp.Parametros.Where(p => v.TryGetValue(p.Chave, out var a) && (!partida.TryGetValue(p.Chave, out var b) || Math.Abs(a - b) > 1e-9))
                                   .Select(p => p.Rotulo.Split(" (")[0] + " " + Valor(p, v[p.Chave]))
                                   .ToList();
        // The project itself, or any variant identical to it, gets this fixed text.
        return partes.Count > 0 ? string.Join("; ", partes) : "A estrutura de agora";
    }

    private static string Valor(ParametroDoModelo p, double v) => p.Opcoes is { Count: > 0 }
        ? p.Opcoes.FirstOrDefault(o => Math.Abs(o.Valor - v) < 1e-9).Rotulo ?? v.ToString("0.##", Pt)
        : v.ToString("0.##", Pt);

    /// <summary>Calcula todas as alternativas em paralelo e ordena: as que passam primeiro, mais baratas à frente, e em empate de custo na ordem em que foram geradas.</summary>
    public static IReadOnlyList<AlternativaLivre> Comparar(ModeloPronto mp, ModeloLivre partida,
        IReadOnlyDictionary<string, IReadOnlyList<double>> variacoes, TabelaDeCustos custos,
        IProgress<int>? progresso = null, CancellationToken cancelar = default)
    {
        var variantes = Variantes(mp, partida.ParametrosDaOrigem, variacoes);
        var resultados = new ConcurrentBag<AlternativaLivre>();
        int feitas = 0;

        // One processor is left free, but never fewer than one worker is used.
        var opcoes = new ParallelOptions { CancellationToken = cancelar, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
        try
        {
            Parallel.For(0, variantes.Count, opcoes, i =>
            {
                var v = variantes[i];
                var desc = Descrever(mp, partida.ParametrosDaOrigem, v);
                AlternativaLivre r;
                try
                {
                    var calc = CalculoLivre.Calcular(mp.Gerar(v) with { Opcoes = partida.Opcoes });
                    r = new AlternativaLivre(desc, v, calc, OrcamentoDaEstruturaLivre.Calcular(calc, custos).Sum(x => x.Total), null);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Uma combinação que falha fica na lista com o erro e custo infinito.
                    r = new AlternativaLivre(desc, v, null, double.PositiveInfinity, ex.Message);
                }
                // ConcurrentBag keeps no order, so the generation index is stored here. Ordenar
                // uses it to break cost ties the same way on every run.
                resultados.Add(r with { Ordem = i, EhOProjeto = i == 0 });
                progresso?.Report(Interlocked.Increment(ref feitas));
            });
        }
        catch (OperationCanceledException) { /* resultados até aqui */ }
        return Ordenar(resultados);
    }

    public static IReadOnlyList<AlternativaLivre> Ordenar(IEnumerable<AlternativaLivre> alternativas) =>
        alternativas.OrderBy(a => a.Passa ? 0 : 1).ThenBy(a => a.Custo).ThenBy(a => a.Ordem).ToList();

    public static IReadOnlyList<AlternativaLivre> Reorcar(IReadOnlyList<AlternativaLivre> alternativas, TabelaDeCustos custos) =>
        Ordenar(alternativas.Select(a => a.Calculado is null ? a : a with { Custo = OrcamentoDaEstruturaLivre.Calcular(a.Calculado, custos).Sum(x => x.Total) }));

    /// <summary>Valores separados por ponto e vírgula, espaço ou tabulação; os que não leem em número ficam de fora.</summary>
    public static IReadOnlyList<double> LerValores(string texto) =>
        texto.Split([';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
             .Select(x => double.TryParse(x.Replace('.', ','), System.Globalization.NumberStyles.Float, Pt, out var v) ? v : double.NaN)
             .Where(double.IsFinite).ToList();

    private static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}

/// <summary>Pesos, nomes e conversões das opções de telha e de fundação do estudo.</summary>
public static class OpcoesDoEstudo
{
    public static double PesoDaTelha(TelhaDoEstudo t) => t switch
    {
        TelhaDoEstudo.Sanduiche => 0.10,
        TelhaDoEstudo.Fibrocimento => 0.18,
        TelhaDoEstudo.Ceramica => 0.90,
        _ => 0.05,
    };

    public static string Nome(TelhaDoEstudo t) => t switch
    {
        TelhaDoEstudo.Sanduiche => "sanduíche EPS",
        TelhaDoEstudo.Fibrocimento => "fibrocimento",
        TelhaDoEstudo.Ceramica => "cerâmica",
        _ => "metálica",
    };

    public static TelhaDoEstudo TelhaDe(ProjetoDeGalpao p)
    {
        // The 0.05 is taken off before comparing, and each threshold sits a little below the
        // weight PesoDaTelha gives. For example, 0.18 + 0.05 = 0.23 leaves 0.18, which is at least
        // 0.16, so the result is Fibrocimento. Anything below 0.08 after the subtraction is
        // Metalica.
        var peso = p.PesoDaCoberturaKnM2 - 0.05;
        return peso >= 0.85 ? TelhaDoEstudo.Ceramica : peso >= 0.16 ? TelhaDoEstudo.Fibrocimento
             : peso >= 0.08 ? TelhaDoEstudo.Sanduiche : TelhaDoEstudo.Metalica;
    }

    /// <summary>
    /// Pile types not listed here map to Escavada.
    /// </summary>
    public static FundacaoDoEstudo FundacaoDe(ProjetoDeGalpao p) =>
        !p.ComEstacas ? FundacaoDoEstudo.SemEstacas : p.TipoDeEstaca switch
        {
            TipoDeEstaca.HeliceContinua => FundacaoDoEstudo.HeliceContinua,
            TipoDeEstaca.PreMoldada => FundacaoDoEstudo.PreMoldada,
            TipoDeEstaca.Raiz => FundacaoDoEstudo.Raiz,
            TipoDeEstaca.Metalica => FundacaoDoEstudo.Metalica,
            TipoDeEstaca.Franki => FundacaoDoEstudo.Franki,
            _ => FundacaoDoEstudo.Escavada,
        };

    public static string Nome(FundacaoDoEstudo f) => f switch
    {
        FundacaoDoEstudo.SemEstacas => "bloco sem estacas",
        FundacaoDoEstudo.HeliceContinua => "estacas hélice contínua",
        FundacaoDoEstudo.PreMoldada => "estacas pré-moldadas",
        FundacaoDoEstudo.Raiz => "estacas raiz",
        FundacaoDoEstudo.Metalica => "estacas metálicas",
        FundacaoDoEstudo.Franki => "estacas Franki",
        _ => "estacas escavadas",
    };

    /// <summary>
    /// When there are no piles, TipoDeEstaca is left as it was, and only ComEstacas changes.
    /// </summary>
    public static ProjetoDeGalpao ComFundacao(ProjetoDeGalpao p, FundacaoDoEstudo f) => f == FundacaoDoEstudo.SemEstacas
        ? p with { ComEstacas = false }
        : p with
        {
            ComEstacas = true,
            TipoDeEstaca = f switch
            {
                FundacaoDoEstudo.HeliceContinua => TipoDeEstaca.HeliceContinua,
                FundacaoDoEstudo.PreMoldada => TipoDeEstaca.PreMoldada,
                FundacaoDoEstudo.Raiz => TipoDeEstaca.Raiz,
                FundacaoDoEstudo.Metalica => TipoDeEstaca.Metalica,
                FundacaoDoEstudo.Franki => TipoDeEstaca.Franki,
                _ => TipoDeEstaca.Escavada,
            },
        };
}
