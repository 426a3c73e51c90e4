namespace NordaVex.Core.Eletrica;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Lighting design — the rating table of NBR ISO/CIE 8995-1:2013 plus lumen-method sizing
/// and a grid arrangement.
/// </summary>
public static class Luminotecnico
{
    /// <summary>Required maintained illuminance by activity (lux) — NBR ISO/CIE 8995-1:2013, Annex B.</summary>
    public static readonly IReadOnlyList<RequisitoDeIluminacao> Ambientes =
    [
        new("Saguão de entrada", 100, 22, 60),
        new("Sala de espera", 200, 22, 80),
        new("Áreas de circulação e corredores", 100, 28, 40,
            "Nas entradas e saídas, prever zona de transição."),
        new("Escadas", 150, 25, 40),
        new("Refeitório / cantina", 200, 22, 80),
        new("Salas de descanso", 100, 22, 80),
        new("Salas para exercícios físicos", 300, 22, 80),
        new("Vestiários, banheiros, toaletes", 200, 25, 80),
        new("Estufas, sala dos disjuntores", 200, 25, 60),
        new("Correios, quadros de distribuição", 500, 19, 80),
        new("Depósito, estoques, câmara fria", 100, 25, 60, "200 lux se continuamente ocupados."),
        new("Expedição", 300, 25, 60),
        new("Escritório — arquivamento, cópia, circulação", 300, 19, 80),
        new("Escritório — escrever, teclar, ler, processar dados", 500, 19, 80,
            "Para trabalho com VDT, ver 4.10 da norma."),
        new("Escritório — desenho técnico", 750, 16, 80),
        new("Escritório — estações de projeto assistido por computador", 500, 19, 80),
        new("Salas de reunião e conferência", 500, 19, 80, "Recomenda-se iluminação controlável."),
        new("Recepção", 300, 22, 80),
        new("Arquivos", 200, 25, 80),
        new("Varejo — área de vendas pequena", 300, 22, 80),
        new("Varejo — área de vendas grande", 500, 22, 80),
        new("Varejo — caixa registradora e mesa do empacotador", 500, 19, 80),
        new("Restaurante — cozinha", 500, 22, 80),
        new("Restaurante — sala de jantar", 200, 22, 80, "Recomenda-se ambiente íntimo."),
        new("Cimento e concreto — trabalhos em máquinas em geral", 300, 25, 80,
            "Para montagem alta, ver 4.6.2."),
        new("Cimento e concreto — formas brutas", 300, 25, 80),
        new("Cimento e concreto — preparação dos materiais, fornos e misturadores", 200, 28, 40),
    ];

    /// <summary>Fator de manutenção de referência quando o usuário não informa o seu.</summary>
    public const double FatorDeManutencaoDeReferencia = 0.8;
    /// <summary>Fator de utilização de referência; depende do rendimento da luminária.</summary>
    public const double FatorDeUtilizacaoDeReferencia = 0.6;

    /// <summary>Looks up a requirement by name (exact match, case-insensitive).</summary>
    public static RequisitoDeIluminacao? Requisito(string ambiente) =>
        Ambientes.FirstOrDefault(a => string.Equals(a.Ambiente, ambiente, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Room-cavity index K = C·L / (A_util·(C+L)) — lumen method.
    /// </summary>
    public static double IndiceDoLocal(double comprimentoM, double larguraM, double alturaUtilM)
    {
        // Zero or negative dimensions would give a zero denominator or a meaningless index, so
        // they are rejected before the division.
        if (comprimentoM <= 0d || larguraM <= 0d || alturaUtilM <= 0d)
            throw new ArgumentException("Dimensões têm de ser positivas.");
        // Example: a 10 × 5 m room with 2.5 m useful height gives K = 50 / (2.5 × 15) ≈ 1.33.
        return comprimentoM * larguraM / (alturaUtilM * (comprimentoM + larguraM));
    }

    /// <summary>
    /// Luminaire count by the lumen method: N = E·A / (ψlum·η·fator de manutenção).
    /// Never returns fewer than one luminaire.
    /// </summary>
    public static int NumeroDeLuminarias(
        double emLux, double areaM2, double fluxoPorLuminariaLm,
        double utilizacao, double manutencao)
    {
        // Only the denominator terms are checked. A zero illuminance or area gives a quotient of
        // 0, which the floor of one below turns into one fixture.
        if (fluxoPorLuminariaLm <= 0d || utilizacao <= 0d || manutencao <= 0d)
            throw new ArgumentException("Fluxo, utilização e manutenção têm de ser positivos.");
        // The 1e-9 stops a quotient that should be an exact integer, but lands a hair above it in
        // floating point, from rounding up to an extra fixture. Example: 500 lux × 20 m² / (3000 ×
        // 0.6 × 0.8) = 6.94, which gives 7.
        return Math.Max(1, (int)Math.Ceiling(emLux * areaM2 / (fluxoPorLuminariaLm * utilizacao * manutencao) - 1e-9));
    }

    /// <summary>
    /// Grid arrangement (columns × rows) for <paramref name="luminarias"/> fixtures on an
    /// area uniformly divided over the room. The pair with the fewest fixtures wins; spacing
    /// similarity breaks ties.
    /// </summary>
    public static (int Colunas, int Linhas) Grade(int luminarias, double comprimentoM, double larguraM)
    {
        // With zero or negative fixtures the loop never runs and this starting pair is returned as
        // is.
        var melhor = (Colunas: luminarias, Linhas: 1);
        var melhorDif = double.MaxValue;
        var melhorTotal = int.MaxValue;
        // Every row count is tried. Columns round up, so a grid may hold more fixtures than asked.
        // For 7 fixtures, 3 × 3 = 9 loses to 1 × 7 = 7.
        for (var linhas = 1; linhas <= luminarias; linhas++)
        {
            var colunas = (int)Math.Ceiling(luminarias / (double)linhas);
            var total = linhas * colunas;
            var dif = Math.Abs(comprimentoM / linhas - larguraM / colunas);
            // Example: 6 fixtures in a 10 × 5 m room. 1, 2, 3 and 6 rows all total 6. Three rows
            // give |10/3 − 5/2| ≈ 0.83, the smallest spacing difference, so that pair is kept.
            if (total < melhorTotal || (total == melhorTotal && dif < melhorDif))
            {
                melhor = (linhas, colunas);
                melhorTotal = total;
                melhorDif = dif;
            }
        }
        return melhor;
    }

    /// <summary>Fixture positions on the grid (centres of the cells), for plotting the layout.</summary>
    public static List<(double X, double Y)> Posicoes(int colunas, int linhas, double comprimentoM, double larguraM)
    {
        var lista = new List<(double, double)>();
        for (var r = 0; r < linhas; r++)
            for (var c = 0; c < colunas; c++)
                lista.Add(((c + 0.5) * comprimentoM / colunas, (r + 0.5) * larguraM / linhas));
        return lista;
    }

    /// <summary>
    /// Full lighting design: count, grid, achieved E_med and the notes a journeyman needs.
    /// </summary>
    public static ProjetoDeIluminacao Projetar(
        RequisitoDeIluminacao requisito, double comprimentoM, double larguraM, double alturaUtilM,
        double fluxoPorLuminariaLm, double potenciaPorLuminariaW,
        double utilizacao = FatorDeUtilizacaoDeReferencia, double manutencao = FatorDeManutencaoDeReferencia)
    {
        var area = comprimentoM * larguraM;
        // Called before anything else uses the dimensions, so invalid room sizes throw before any
        // fixture count is made.
        var indice = IndiceDoLocal(comprimentoM, larguraM, alturaUtilM);
        var n = NumeroDeLuminarias(requisito.EmLux, area, fluxoPorLuminariaLm, utilizacao, manutencao);
        var (colunas, linhas) = Grade(n, comprimentoM, larguraM);
        var total = colunas * linhas;
        // Uses the grid total rather than n, so the achieved illuminance can exceed the
        // requirement when the grid rounds the count up.
        var emAlcancado = total * fluxoPorLuminariaLm * utilizacao * manutencao / area;
        var espX = comprimentoM / colunas;
        var espY = larguraM / linhas;

        var notas = new List<string>();
        // The larger of the two spacings is tested against 1.5 × useful height. Example: 2.5 m
        // height gives a 3.75 m limit.
        if (Math.Max(espX, espY) > 1.5 * alturaUtilM)
            notas.Add($"Espaçamento de {Math.Max(espX, espY):0.0} m passa de 1,5 × a altura útil ({1.5 * alturaUtilM:0.0} m): confira a uniformidade na curva fotométrica.");
        if (requisito.Observacao.Length > 0) notas.Add(requisito.Observacao);
        // Exact comparison with the reference constants: any caller passing 0.6, explicitly or by
        // default, gets this note.
        if (utilizacao == FatorDeUtilizacaoDeReferencia)
            notas.Add("Fator de utilização de referência (0,60): use o da tabela do fabricante da luminária.");
        if (manutencao == FatorDeManutencaoDeReferencia)
            notas.Add("Fator de manutenção de referência (0,80): confirme pelo plano de manutenção.");
        // A requirement with UGRL 0 adds no glare or Ra note.
        if (requisito.Ugrl > 0)
            notas.Add($"Exigência da norma: UGRL ≤ {requisito.Ugrl} e Ra ≥ {requisito.Ra} — confira na ficha da luminária.");

        return new ProjetoDeIluminacao(indice, total, colunas, linhas, total * potenciaPorLuminariaW,
            emAlcancado, espX, espY, notas);
    }
}
