using NordaVex.Core.Building;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Structural.Building;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Fabricacao;
using Xunit;

namespace NordaVex.Tests.StructuralLivre;

/// <summary>Do galpão calculado à fábrica e ao orçamento, como a janela do galpão faz.</summary>
public class GalpaoFabricacaoECustoTests
{
    private static readonly Lazy<GalpaoCalculado> Calculado = new(() => CalculoDoGalpao.Calcular(new ProjetoDeGalpao()));

    [Fact]
    public void Fabricacao_do_galpao_da_pecas_plano_de_corte_e_pranchas()
    {
        var fab = Fabricacao.Montar(Calculado.Value);
        Assert.NotEmpty(fab.Pecas);
        Assert.Contains(fab.Pecas, p => p.Tipo == TipoDePeca.Terca);
        var corte = SaidasDeFabricacao.PlanoDeCorteCsv(fab);
        Assert.StartsWith("O QUE COMPRAR", corte);
        Assert.Contains("Marca;", SaidasDeFabricacao.PecasCsv(fab));

        // Com ponte rolante e pilar pré-moldado saem também as folhas do pilar e da viga de rolamento.
        var comPonte = Fabricacao.Montar(CalculoDoGalpao.Calcular(new ProjetoDeGalpao { Ponte = new DadosDaPonte() }));
        var jogo = DesenhosDeFabricacao.Desenhar(comPonte, new Document(), new TitleBlockData());
        Assert.Contains(jogo.Pranchas, p => p.Titulo.StartsWith("Pilar", StringComparison.Ordinal));
        Assert.Contains(jogo.Pranchas, p => p.Titulo.StartsWith("Viga de rolamento", StringComparison.Ordinal));
        Assert.NotEmpty(jogo.Entidades);
    }

    [Fact]
    public void Orcamento_proposta_e_alternativas_do_galpao()
    {
        var c = Calculado.Value;
        var orcamento = Orcamento.Calcular(c, TabelaDeCustos.Padrao);
        Assert.True(orcamento.Total > 0);
        Assert.NotEmpty(PropostaDoGalpao.Montar(c, orcamento, TabelaDeCustos.Padrao, "Obra", "Cliente", "Eng.").Secoes);

        var alternativas = EstudoDeAlternativas.Comparar(c.Projeto,
            new VariacaoDoEstudo { Inclinacoes = [c.Projeto.InclinacaoPercentual, c.Projeto.InclinacaoPercentual + 5] }, TabelaDeCustos.Padrao);
        Assert.Equal(2, alternativas.Count);
        Assert.All(alternativas, a => Assert.Null(a.Erro));
        // As que passam vêm primeiro, e entre elas a mais barata.
        var passam = alternativas.TakeWhile(a => a.Calculado!.Passa).ToList();
        Assert.Equal(passam.OrderBy(a => a.Orcamento!.Total).Select(a => a.Descricao), passam.Select(a => a.Descricao));
    }
}
