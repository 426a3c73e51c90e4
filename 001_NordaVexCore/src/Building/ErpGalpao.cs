/*
 * Turns a shed's parameters into a fixed list of ERP takeoff lines, then checks those lines
 * against quantities measured from the model. Calcular looks up the column section and derives the
 * column, pile, socket, floor, roof and ridge quantities. Roof area always uses the fixed 10%
 * proposal slope. Conferir sums the model quantities by composition id, calls Calcular and pairs
 * each ERP line with its model counterpart in a comparison row. It adds a note where the shed's
 * slope differs from the proposal's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

public static class ErpGalpao
{
    /// <summary>
    /// A inclinação da proposta é única: 10%. Onde a inclinação do galpão for
    /// diferente, a linha do relatório avisa e o número certo é o do desenho.
    /// </summary>
    public const double InclinacaoDaProposta = 10;

    /// <summary>
    /// The radius feeds the pile concrete volume in Calcular; the depth only scales the embedment
    /// in EmbutimentoDaProposta.
    /// </summary>
    public const double RaioDaEstacaM = 0.25;
    public const double ProfundidadeDaEstacaM = 2.0;

    /// <summary>
    /// A cota de assentamento: a profundidade da estaca × h, arredondada para
    /// cima de 5 em 5 cm, com o piso de 0,40 m.
    /// </summary>
    public static double EmbutimentoDaProposta(double h) =>
        Math.Max(Math.Ceiling(ProfundidadeDaEstacaM * h * 20 - 1e-9) / 20, 0.4);

    /// <summary>
    /// O "Cálice de fundação" da proposta: uma cuba de concreto armado em
    /// volta da seção do pilar, com 0,1 m de folga em cada direção, paredes de
    /// no mínimo 0,15 m e fundo de 0,20 m. Por pilar.
    /// </summary>
    public static double VolumeDoCaliceDaProposta(double w, double d)
    {
        // The wall is a third of d with a 0.15 m floor, rounded up to whole centimetres; the 1e-9
        // keeps 0.15×100 (15.000000000000002) from rounding up to 0.16.
        var parede = Math.Ceiling(Math.Max(0.15, d / 3) * 100 - 1e-9) / 100;
        // The embedment takes d as h, so with the 2.0 depth factor a 0.30 m depth gives 0.60 m.
        var enterrado = EmbutimentoDaProposta(d);
        var W = w + 0.1;
        var D = d + 0.1;
        var We = W + 2 * parede;
        var De = D + 2 * parede;
        // For 20X30: wall 0.15, embedment 0.60, inner 0.30×0.40, outer 0.60×0.70; walls
        // (0.42−0.12)×0.60 = 0.18 plus base 0.42×0.20 = 0.084 gives 0.264 m³ per column.
        return (We * De - W * D) * enterrado + We * De * 0.20;
    }

    public static List<ItemDoErp> Calcular(GalpaoParametros p)
    {
        // A section key that is not in the table falls back to 20X30.
        var (w, d) = SecoesDePilar.GetValueOrDefault(p.SecaoDoPilar,
            SecoesDePilar["20X30"]);
        int n = p.NumeroDePilares;
        double area = p.LarguraM * p.ComprimentoM;
        double volPilares = n * w * d * p.PeDireitoM;
        // Each pile is a 0.50 m cylinder 2 m long, π×0.25²×2 ≈ 0.393 m³, one per column.
        double volEstacas = n * Math.PI * RaioDaEstacaM * RaioDaEstacaM * 2.0;
        double estacas = n * 2.0;
        // With the fixed 10%, √(1 + 0.1²) ≈ 1.005, so a 10 × 20 m shed gives about 201 m² for
        // every cob line.
        double k = Math.Sqrt(1 + Math.Pow(InclinacaoDaProposta / 100, 2));
        double cobertura = p.LarguraM * p.ComprimentoM * k;
        // Ridge length counts only when Aguas is 2; any other value gives 0.
        double cumeeira = p.Aguas == 2 ? p.ComprimentoM : 0;
        // All ten lines are returned even at zero quantity. The tiling line is cob4 for EPS and
        // cob2 otherwise, and the socket total is rounded to 3 decimals.
        return new List<ItemDoErp>
        {
            new("pit0", "Artefatos de concreto pré-fabricados (pilares)", "m³",
                volPilares),
            new("pit1", "Concretagem de estacas (Ø50 cm × 2 m)", "m³", volEstacas),
            new("pit2", "Instalação de artefatos pré-fabricados", "un", n),
            new("pit3", "Escavação de estaca — terceirizado", "m", estacas),
            new("pit4", "Cálice de fundação em concreto armado (paredes e fundo)", "m³",
                Math.Round(n * VolumeDoCaliceDaProposta(w, d), 3)),
            new("pip0", "Piso industrial polido com tela soldada", "m²",
                p.ComPisoIndustrial ? area : 0),
            new("cob0", "Fornecimento de estrutura metálica", "m²", cobertura),
            new("cob1", "Montagem e instalação da estrutura metálica", "m²", cobertura),
            p.Telha == TelhaDoGalpao.Eps
                ? new ItemDoErp("cob4", "Telhamento com telha metálica EPS", "m²", cobertura)
                : new ItemDoErp("cob2", "Telhamento com telha metálica zincada 0,43 mm", "m²",
                    cobertura),
            new("cob3", "Cumeeira metálica 0,50 mm", "m", cumeeira),
        };
    }

    public static int NumeroDeTesouras(GalpaoParametros p) => p.NumeroDePorticos;

    /// <summary>
    /// A conferência da proposta do galpão contra o que o modelo mediu.
    /// </summary>
    public static List<LinhaDaConferencia> Conferir(
        GalpaoParametros p, IEnumerable<QuantityItem> doModelo)
    {
        // Sums case-insensitively per id, so repeated ids add up (3 + 2 gives 5), and items with
        // an empty id are dropped.
        var medido = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in doModelo)
            if (item.ComposicaoId.Length > 0)
                medido[item.ComposicaoId] = medido.GetValueOrDefault(item.ComposicaoId) + item.Quantidade;

        var erp = Calcular(p);
        double Flex(string id) => medido.GetValueOrDefault(id);
        // An id missing from the ERP list reads as a zero-quantity line instead of null.
        ItemDoErp De(string id) => erp.FirstOrDefault(i => i.Id == id) ?? new ItemDoErp(id, "", "", 0);

        // Goes on the roof area and tiling rows because both use the fixed-slope cobertura: 15%
        // gets a note, and exactly 10% gets none.
        var divergeInclinacao = Math.Abs(p.InclinacaoPercentual - InclinacaoDaProposta) > 1e-9
            ? $"a proposta usa 10% fixo; este galpão tem {p.InclinacaoPercentual:0.#}%, " +
              $"e aqui o número certo é o do desenho"
            : null;

        // The assembly row is non-comparable, so its Bate is always true. Tiling repeats
        // Calcular's cob4/cob2 choice, paired with CO03 or CO01.
        return new List<LinhaDaConferencia>
        {
            new("Pilares pré-moldados", "pit0", De("pit0").Quantidade, "PLACAS-CF", Flex("PLACAS-CF"), "m³"),
            new("Instalação dos pilares", "pit2", De("pit2").Quantidade, "PLACAS-INST", Flex("PLACAS-INST"), "un"),
            new("Concreto das estacas", "pit1", De("pit1").Quantidade, "EST43", Flex("EST43"), "m³"),
            new("Perfuração das estacas", "pit3", De("pit3").Quantidade, "C5833222", Flex("C5833222"), "m"),
            new("Piso industrial", "pip0", De("pip0").Quantidade, "EST44", Flex("EST44"), "m²"),
            new("Área de cobertura", "cob0", De("cob0").Quantidade, "EM07", Flex("EM07"), "m²",
                Observacao: divergeInclinacao),
            new("Montagem da estrutura", "cob1", De("cob1").Quantidade, "EM09", Flex("EM09"), "m² × un",
                Comparavel: false, Observacao: "lá é serviço por m²; aqui é a instalação de cada tesoura"),
            new("Telhamento", p.Telha == TelhaDoGalpao.Eps ? "cob4" : "cob2",
                De(p.Telha == TelhaDoGalpao.Eps ? "cob4" : "cob2").Quantidade,
                p.Telha == TelhaDoGalpao.Eps ? "CO03" : "CO01",
                Flex(p.Telha == TelhaDoGalpao.Eps ? "CO03" : "CO01"), "m²",
                Observacao: divergeInclinacao),
            new("Cumeeira", "cob3", De("cob3").Quantidade, "CO04", Flex("CO04"), "m"),
            new("Tesouras", "(numTesouras)", NumeroDeTesouras(p), "TESOURA/C001",
                TotalDeTesouras(medido), "un")
        };
    }

    /// <summary>
    /// Adds every id starting with "TESOURA-" plus an exact "C001", for example 4 + 2 + 1 = 7.
    /// </summary>
    private static double TotalDeTesouras(Dictionary<string, double> medido) =>
        medido.Where(par => par.Key.StartsWith("TESOURA-", StringComparison.OrdinalIgnoreCase)
                         || par.Key.Equals("C001", StringComparison.OrdinalIgnoreCase))
              .Sum(par => par.Value);

    /// <summary>
    /// Keys match case-insensitively, so "20x30" finds the same pair; W×D is the column
    /// cross-section in Calcular.
    /// </summary>
    public static IReadOnlyDictionary<string, (double W, double D)> SecoesDePilar { get; } =
        new Dictionary<string, (double W, double D)>(StringComparer.OrdinalIgnoreCase)
        {
            ["15X30"] = (0.15, 0.30),
            ["20X30"] = (0.20, 0.30),
            ["20X35"] = (0.20, 0.35),
            ["25X35"] = (0.25, 0.35),
            ["25X40"] = (0.25, 0.40),
            ["30X40"] = (0.30, 0.40),
            ["30X50"] = (0.30, 0.50),
            ["40X60"] = (0.40, 0.60),
        };
}
