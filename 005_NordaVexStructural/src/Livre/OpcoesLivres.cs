using NordaVex.Structural.Building;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre;

/// <summary>
/// As opções da análise da estrutura livre: o aço dos perfis dobrados, a segunda ordem, o
/// critério do fator crítico, a ligação dos nós e os dados da fundação.
/// </summary>
public sealed record OpcoesLivres
{
    /// <summary>O aço dos perfis de chapa dobrada da estrutura.</summary>
    public SteelGrade AcoDosDobrados { get; init; } = ProfileCatalog.AcoDosDobrados;

    /// <summary>Análise de segunda ordem na verificação de cada caso.</summary>
    public bool SegundaOrdem { get; init; }

    /// <summary>O fator crítico como critério de admissibilidade; ligado por padrão.</summary>
    public bool FatorCritico { get; init; } = true;

    /// <summary>A ligação dos nós da estrutura.</summary>
    public LigacaoDosNos LigacaoDosNos { get; init; } = LigacaoDosNos.Soldada;

    /// <summary>Os dados da fundação da estrutura.</summary>
    public DadosDaFundacaoLivre Fundacao { get; init; } = new();
}
