using NordaVex.Core.Building;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Structural.Building;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Fabricacao;
using NordaVex.Tests.Structural;
using Xunit;

namespace NordaVex.Tests.StructuralLivre;

/// <summary>Do galpão calculado à fábrica e ao orçamento, como a janela do galpão faz.</summary>
public class GalpaoFabricacaoECustoTests
{
    [Fact]
    public void Fabricacao_do_galpao_da_pecas_e_pranchas()
    {
        var fab = Fabricacao.Montar(GalpaoTests.Calculado.Value);
        Assert.NotEmpty(fab.Pecas);
        Assert.Contains(fab.Pecas, p => p.Tipo == TipoDePeca.Terca);
        Assert.Contains("Marca;", SaidasDeFabricacao.PecasCsv(fab));

        // Com ponte rolante e pilar pré-moldado saem também as folhas do pilar e da viga de rolamento.
        var comPonte = Fabricacao.Montar(GalpaoTests.ComPonte.Value);
        var jogo = DesenhosDeFabricacao.Desenhar(comPonte, new Document(), new TitleBlockData());
        Assert.Contains(jogo.Pranchas, p => p.Titulo.StartsWith("Pilar", StringComparison.Ordinal));
        Assert.Contains(jogo.Pranchas, p => p.Titulo.StartsWith("Viga de rolamento", StringComparison.Ordinal));
        Assert.NotEmpty(jogo.Entidades);
    }

    [Fact]
    public void Orcamento_proposta_e_alternativas_do_galpao()
    {
        var c = GalpaoTests.Calculado.Value;
        var orcamento = Orcamento.Calcular(c, TabelaDeCustos.Padrao);
        // Uma tesoura por pórtico, 30 m / 5 m + 1 = 7, a R$ 426,69; o terçamento pela área inclinada, 10 × √(1 + 0,1²) × 30 m².
        Assert.Equal(7 * 426.69, orcamento.Itens.Single(i => i.Descricao == "Montagem das tesouras").Total, 6);
        Assert.Equal(10 * Math.Sqrt(1.01) * 30, orcamento.Itens.Single(i => i.Descricao.StartsWith("Montagem das terças", StringComparison.Ordinal)).Quantidade, 6);
        Assert.NotEmpty(PropostaDoGalpao.Montar(c, orcamento, TabelaDeCustos.Padrao, "Obra", "Cliente", "Eng.").Secoes);

        var alternativas = EstudoDeAlternativas.Comparar(c.Projeto,
            new VariacaoDoEstudo { Inclinacoes = [10, 15] }, TabelaDeCustos.Padrao);
        Assert.All(alternativas, a => Assert.Null(a.Erro));
        // Cada alternativa com a sua inclinação: 10 × √(1 + i²) × 30 m² de telhado, a 10% e a 15%.
        var areas = alternativas.OrderBy(a => a.Projeto.InclinacaoPercentual).Select(a => Orcamento.AreaDeCobertura(a.Calculado!)).ToList();
        Assert.Equal(2, areas.Count);
        Assert.Equal(10 * Math.Sqrt(1.01) * 30, areas[0], 6);
        Assert.Equal(10 * Math.Sqrt(1.0225) * 30, areas[1], 6);
        // A que passa vem antes da que não passa; as duas do mesmo lado, a mais barata antes.
        var (primeira, segunda) = (alternativas[0], alternativas[1]);
        Assert.True(primeira.Passa && !segunda.Passa || primeira.Passa == segunda.Passa && primeira.Custo <= segunda.Custo);
    }
}
