using NordaVex.Structural.Building;

namespace NordaVex.Structural.Custos;

/// <summary>Uma alternativa do estudo: um projeto variante, o que o cálculo diz dele e o quanto custa.</summary>
/// <param name="Descricao">As cotas da alternativa, em uma linha.</param>
/// <param name="Projeto">O projeto variante.</param>
/// <param name="Calculado">O cálculo do projeto variante; <c>null</c> quando o cálculo falhou.</param>
/// <param name="Orcamento">O que a estrutura variante custa, com o mesmo critério do projeto-base.</param>
/// <param name="Erro">Por que a alternativa não foi calculada (projeto incoerente, exceção); <c>null</c> quando houve cálculo.</param>
public sealed record Alternativa(
    string Descricao,
    ProjetoDeGalpao Projeto,
    GalpaoCalculado? Calculado,
    OrcamentoDoGalpao? Orcamento,
    string? Erro)
{
    /// <summary>A ordem em que a alternativa foi gerada; a ordenação final usa este número como último desempate.</summary>
    public int Ordem { get; init; }

    /// <summary>Se é o próprio projeto estudado, sem variação.</summary>
    public bool EhOProjeto { get; init; }

    /// <summary>A alternativa passa na verificação se foi calculada e o relatório dela fecha em atende.</summary>
    public bool Passa => Calculado?.Passa == true && Erro is null;

    /// <summary>O custo, para ordenar; alternativa sem cálculo não tem custo e vai para o fim.</summary>
    public double Custo => Orcamento?.Total ?? double.PositiveInfinity;

    /// <summary>A massa nominal de aço, para o desempate quando dois projetos passam e custam igual.</summary>
    public double MassaDeAco => Calculado?.MassaDeAco ?? double.PositiveInfinity;
}
