using NordaVex.Structural.Building;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Materials;
using Xunit;

namespace NordaVex.Tests.Structural;

/// <summary>O galpão de pórtico plano, do projeto ao galpão calculado, como a janela do galpão chama.</summary>
public class GalpaoTests
{
    private static readonly Lazy<GalpaoCalculado> PreMoldado = new(() => CalculoDoGalpao.Calcular(new ProjetoDeGalpao()));

    [Fact]
    public void Galpao_pre_moldado_sai_dimensionado_com_pilar_calice_ligacoes_e_lista_de_material()
    {
        var c = PreMoldado.Value;
        // Cada grupo de aço levou um perfil que passa; o pilar de concreto, a armadura, o cálice e as ligações.
        Assert.NotEmpty(c.PerfisPorGrupo);
        Assert.All(c.VerificacoesDoPortico.Values, v => Assert.True(v.Passa, v.ToString()));
        Assert.True(c.Terca.Passa && c.FlechaDaTerca.Passa);
        Assert.NotNull(c.Pilar);
        Assert.NotNull(c.SecaoDoPilar);
        Assert.True(c.SecaoDoPilar!.As > 0);
        Assert.NotNull(c.Calice);
        Assert.NotNull(c.Ligacoes);
        Assert.NotEmpty(c.Ligacoes!.Itens);
        Assert.True(c.MassaDeAco > 0 && c.AreaDePinturaM2 > 0);
        Assert.NotEmpty(c.QuadroDaFundacao);
        Assert.All(c.QuadroDaFundacao, l => Assert.True(double.IsFinite(l.N)));
    }

    [Fact]
    public void Galpao_de_pilar_metalico_dimensiona_a_chapa_de_base_e_a_ligacao_da_base()
    {
        var c = CalculoDoGalpao.Calcular(new ProjetoDeGalpao { TipoDePilar = TipoDePilar.Metalico, Ligacao = LigacaoTesouraPilar.Rigida });
        Assert.Null(c.Pilar);
        Assert.NotNull(c.ChapaDeBase);
        Assert.Contains(c.Ligacoes!.Itens, l => l.Tipo == TipoDeLigacao.BaseDoPilar);
        Assert.Contains(c.VerificacoesDoPortico.Values, v => v.Peca.StartsWith("Pilar", StringComparison.Ordinal));
    }
}
