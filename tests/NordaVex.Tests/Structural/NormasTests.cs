/*
 * Unit tests for the rule-level routines that the structural calculations rest on: NBR 6123 wind
 * pressure, NBR 8681 load combinations, the Cb moment factor, the NBR 8800 steel bar check and the
 * localized-force resistances. Each test builds its own small input, either a fresh Frame2D with
 * load cases or plain numbers, and compares the result with closed-form values. The tests share no
 * state, so they can run in any order.
 */
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using Xunit;

namespace NordaVex.Tests.Structural;

/// <summary>As regras em que os cálculos se apoiam: vento, combinações e a verificação de barra de aço.</summary>
public class NormasTests
{
    [Fact]
    public void Vento_da_NBR_6123_cresce_com_a_altura_e_vale_0613_Vk2()
    {
        var v = new DadosDeVento { V0 = 40 };
        double vk = Nbr6123.Vk(v, 10);
        // The expected value is 0.613·Vk² in N/m², divided by 1000, so PressaoDinamica must return
        // kN/m² at the same height.
        Assert.Equal(0.613 * vk * vk / 1000, Nbr6123.PressaoDinamica(v, 10), 9);
        Assert.True(Nbr6123.PressaoDinamica(v, 20) > Nbr6123.PressaoDinamica(v, 5));
        // The tuple equality checks both internal coefficients at once: +0.2 for overpressure and
        // −0.3 for suction.
        Assert.Equal((0.2, -0.3), Nbr6123.CoeficientesInternos(PermeabilidadeDaEdificacao.DuasFacesOpostasPermeaveis));
    }

    [Fact]
    public void Combinacoes_da_NBR_8681_levam_cada_vento_como_principal_e_o_permanente_favoravel()
    {
        var m = new Frame2D();
        var g = m.Caso(TipoDeCarga.Permanente, "G");
        var q = m.Caso(TipoDeCarga.Sobrecarga, "Q");
        var v0 = m.Caso(TipoDeCarga.Vento0, "V0");
        var v90 = m.Caso(TipoDeCarga.Vento90, "V90");
        // Gerar reads every case registered through m.Caso, so the four cases above are its whole
        // input.
        var cs = Nbr8681.Gerar(m.Casos);
        var ultimas = cs.Where(c => c.Estado == EstadoLimite.Ultimo).ToList();
        // The two wind directions are mutually exclusive, so no combination may carry a nonzero
        // factor on both.
        Assert.All(cs, c => Assert.False(c.Fator(v0) != 0 && c.Fator(v90) != 0));
        // Wind as the principal variable action takes 1.4, while the permanent load, being
        // unfavourable here, takes more than 1.
        Assert.Contains(ultimas, c => c.Fator(v0) == 1.4 && c.Fator(g) > 1);
        // Com o vento de sucção, o permanente favorável entra com 1,0.
        Assert.Contains(ultimas, c => c.Fator(g) == 1.0 && c.Fator(v0) > 0);
        // Service combinations must come out of the same call as the ultimate ones.
        Assert.Contains(cs, c => c.Estado == EstadoLimite.Servico);
    }

    [Fact]
    public void Combinacoes_da_NBR_8681_usam_o_psi_proprio_do_vento_acompanhante()
    {
        var m = new Frame2D();
        m.Caso(TipoDeCarga.Permanente, "G");
        var q = m.Caso(TipoDeCarga.Sobrecarga, "Q");
        var v = m.Caso(TipoDeCarga.Vento0, "V");
        // With ψ set on the wind case itself, the accompanying wind factor becomes 1.4·0.5 = 0.7
        // in the ultimate combinations and 0.2 in service.
        v.Coeficientes = new FatoresPsi(0.5, 0.2, 0);
        var cs = Nbr8681.Gerar(m.Casos);
        Assert.Contains(cs, c => c.Estado == EstadoLimite.Ultimo && c.Principal == q && Math.Abs(c.Fator(v) - 1.4 * 0.5) < 1e-9);
        Assert.Contains(cs, c => c.Estado == EstadoLimite.Servico && c.Principal == q && Math.Abs(c.Fator(v) - 0.2) < 1e-9);
    }

    [Fact]
    public void Cb_do_diagrama_em_curvatura_dupla_passa_de_2()
    {
        // De −M a +M: |M| nos quartos vale M/2 e no meio 0, então Cb = 12,5/(2,5 + 1,5 + 0 + 1,5) ≈ 2,27.
        Assert.Equal(12.5 / 5.5, FatorCb.DoDiagrama([(0, -10), (4, 10)]), 6);
    }

    [Fact]
    public void Barra_de_aco_passa_na_carga_de_projeto_e_reprova_quando_sobrecarregada()
    {
        var m = new Frame2D();
        var a = m.AcrescentarNo(0, 0, Apoio.Fixo);
        // A fixed support and a roller support make a simply supported 3 m bar, loaded below by
        // axial force only.
        var b = m.AcrescentarNo(3, 0, Apoio.Movel);
        var perfil = ProfileCatalog.Candidatos(FamiliaDePerfil.PerfilI).First(p => p.P.Altura >= 0.2);
        var barra = m.AcrescentarBarra(a, b, perfil, PapelDaBarra.Viga);
        // Tensile yielding of the gross section: area × fy / 1.1. Half of it must pass and 1.2
        // times it must fail.
        double nRd = perfil.P.A * perfil.Aco.Fy / 1.1;
        Assert.True(SteelCheck.Verificar(barra, new EsforcosDeCalculo(0.5 * nRd, 0, 0, 0, 0)).Passa);
        var excesso = SteelCheck.Verificar(barra, new EsforcosDeCalculo(1.2 * nRd, 0, 0, 0, 0));
        Assert.False(excesso.Passa);
        // Critica is the governing check, and the first word of its name identifies it.
        Assert.Equal("Tração", excesso.Critica!.Nome.Split(' ')[0]);
    }

    [Fact]
    public void Forcas_localizadas_da_NBR_8800_caem_perto_da_extremidade_e_o_painel_com_a_normal()
    {
        // 5.7.2: 6,25·tf²·fy/γa1, pela metade a menos de 10·tf da ponta.
        Assert.Equal(6.25 * 0.01 * 0.01 * 250000 / 1.1, Nbr8800ForcasLocalizadas.FlexaoLocalDaMesa(0.01, 250000, 1), 6);
        // At 0.05 m from the end, closer than 10·tf = 0.1 m, the resistance halves.
        Assert.Equal(0.5 * 6.25 * 0.01 * 0.01 * 250000 / 1.1, Nbr8800ForcasLocalizadas.FlexaoLocalDaMesa(0.01, 250000, 0.05), 6);
        // 5.7.3: (5k + ln) longe da ponta, (2,5k + ln) perto.
        Assert.Equal(1.10 * (5 * 0.02 + 0.1) * 250000 * 0.008 / 1.1, Nbr8800ForcasLocalizadas.EscoamentoLocalDaAlma(0.02, 0.1, 0.008, 250000, 0.3, 1), 6);
        // Near the end the bearing length drops from 5k to 2.5k, so the resistance falls.
        Assert.True(Nbr8800ForcasLocalizadas.EscoamentoLocalDaAlma(0.02, 0.1, 0.008, 250000, 0.3, 0.01)
            < Nbr8800ForcasLocalizadas.EscoamentoLocalDaAlma(0.02, 0.1, 0.008, 250000, 0.3, 1));
        // Web crippling at 0.01 m from the end is also weaker than far from it.
        Assert.True(Nbr8800ForcasLocalizadas.EnrugamentoDaAlma(0.3, 0.008, 0.01, 0.1, 250000, 0.01)
            < Nbr8800ForcasLocalizadas.EnrugamentoDaAlma(0.3, 0.008, 0.01, 0.1, 250000, 1));
        // 5.7.7: acima de 0,4·Ny o painel perde (1,4 − N/Ny).
        double livre = Nbr8800ForcasLocalizadas.CisalhamentoDoPainel(0.3, 0.28, 0.008, 250000, 0, 1000);
        // N = 600 over Ny = 1000 is above 0.4, so the factor is 1.4 − 0.6 = 0.8.
        Assert.Equal(0.8 * livre, Nbr8800ForcasLocalizadas.CisalhamentoDoPainel(0.3, 0.28, 0.008, 250000, 600, 1000), 6);
        // Null means no stiffener problem is reported. In the next call only the second argument
        // changes, thinned from 8 to 4 mm, and that alone yields a problem.
        Assert.Null(Nbr8800ForcasLocalizadas.ProblemaDoEnrijecedor(0.08, 0.008, 0.008, 0.15, 0.012));
        Assert.NotNull(Nbr8800ForcasLocalizadas.ProblemaDoEnrijecedor(0.08, 0.004, 0.008, 0.15, 0.012));
    }
}
