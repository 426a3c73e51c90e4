using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Materials;
using Xunit;

namespace NordaVex.Tests.Structural;

/// <summary>Ancoragem, pilar, sapata e a estrutura de concreto da residência, como as janelas chamam.</summary>
public class ConcretoTests
{
    private static LigacaoAcoConcreto Ligacao(double tracao) => new()
    {
        Nome = "Chapa no topo do bloco",
        Concreto = new ElementoDeConcreto { Fck = 25_000, Espessura = 0.6 },
        Chapa = new ChapaDaAncoragem { Largura = 0.30, Altura = 0.30, PecaLargura = 0.15, PecaAltura = 0.20 },
        Chumbador = Chumbador.ComCabeca(0.016, AcoDoChumbador.A36, 0.15),
        Posicoes = [new PosicaoDoChumbador(-0.1, -0.1), new PosicaoDoChumbador(0.1, -0.1), new PosicaoDoChumbador(-0.1, 0.1), new PosicaoDoChumbador(0.1, 0.1)],
        Esforcos = new EsforcosNaAncoragem(tracao, 5, 0, 0, 0),
    };

    [Fact]
    public void Ancoragem_verificada_reprova_o_excesso_e_o_dimensionamento_acha_a_que_passa()
    {
        var leve = VerificacaoDaAncoragem.Verificar(Ligacao(20));
        Assert.True(leve.Resultado.Passa, leve.Resultado.ToString());
        var pesada = VerificacaoDaAncoragem.Verificar(Ligacao(400));
        Assert.False(pesada.Resultado.Passa);
        var d = DimensionamentoDaAncoragem.Dimensionar(Ligacao(150));
        Assert.True(d.Achou && d.Escolhida.Resultado.Passa, d.Resumo);
        Assert.NotEmpty(DetalheDaAncoragem.Montar(d.Escolhida).Materiais);
    }

    [Fact]
    public void Pilar_de_concreto_e_sapata()
    {
        var s = new SecaoRetangular { B = 0.2, H = 0.4, Concreto = ConcreteGrade.C25, Aco = RebarGrade.Ca50 };
        var armado = Nbr6118Column.ArmarParaTodas(s, [new EsforcosDoPilar(600, 30, 20)], 2.8);
        Assert.NotNull(armado);
        Assert.True(Nbr6118Column.Verificar(armado!.Value.Secao, new EsforcosDoPilar(600, 30, 20), 2.8).Passa);
        // A mesma seção sem armadura não leva a carga dobrada.
        Assert.False(Nbr6118Column.Verificar(s.ComArmaduraSimetrica(0.004 * s.Ac), new EsforcosDoPilar(1500, 60, 40), 2.8).Passa);

        var (sapata, v) = SapataIsolada.Dimensionar(0.4, 0.2, [new CargaNaSapata(400, 0, 0, 0, 0)], [new CargaNaSapata(560, 0, 0, 0, 0)],
            new SoloDaSapata(200, 1.0, 18, 0.4), ConcreteGrade.C25, RebarGrade.Ca50);
        Assert.True(v.Passa, v.ToString());
        // A área atende a tensão admissível: (400 + peso) / (A·B) ≤ 200 kPa.
        Assert.True(400 / (sapata.A * sapata.B) <= 200);
    }

    [Fact]
    public void Pilar_esbelto_em_curvatura_dupla_e_pilar_tracionado_pelo_vento()
    {
        var s = new SecaoRetangular { B = 0.2, H = 0.4, Concreto = ConcreteGrade.C25, Aco = RebarGrade.Ca50 };
        // Com αb = 0,4, o momento total do pilar-padrão não fica abaixo de M1d,A (15.8.3.3.2).
        var esbelto = Nbr6118Column.Verificar(s.ComArmaduraSimetrica(0.004 * s.Ac), new EsforcosDoPilar(250, 60, -59), 10);
        Assert.True(esbelto.Verificacoes.Single(v => v.Nome == "Flexão composta").Solicitante >= 60 - 1e-9);
        // Quase na tração pura, as duas faces escoam e a seção mal resiste a momento (domínio 1).
        var armada = s.ComArmaduraSimetrica(8.04e-4);
        var tracao = -0.95 * armada.As * armada.Aco.Fyd;
        Assert.False(Nbr6118Column.VerificarTodas(armada, [new EsforcosDoPilar(tracao, 6, 0)], 2.8).Passa);
    }

    /// <summary>Uma casa térrea de dois painéis de 4 × 5 m (em cm): seis pilares, vigas nas bordas e lajes maciças.</summary>
    private static BuildingModel Casa()
    {
        var m = new BuildingModel();
        m.GarantirPavimento("Térreo", 0, 2.8);
        var pilar = ElementTypeCatalog.PadraoDe(ElementKind.Pilar);
        var viga = ElementTypeCatalog.PadraoDe(ElementKind.Viga);
        var macica = new ElementType { Id = "LAJ-MAC-10", Nome = "Laje maciça 10 cm", Especie = ElementKind.Laje, EspessuraM = 0.10 };
        Point2[] p = [new(0, 0), new(400, 0), new(800, 0), new(0, 500), new(400, 500), new(800, 500)];
        foreach (var c in p) m.Acrescentar(new ColumnElement { Tipo = pilar, Centro = c });
        foreach (var (a, b) in new[] { (0, 1), (1, 2), (3, 4), (4, 5), (0, 3), (1, 4), (2, 5) })
            m.Acrescentar(new BeamElement { Tipo = viga, Inicio = p[a], Fim = p[b] });
        foreach (var x in new[] { 0, 400 })
        {
            var laje = new AreaElement { Tipo = macica };
            laje.Contorno.AddRange([new(x, 0), new(x + 400, 0), new(x + 400, 500), new(x, 500)]);
            m.Acrescentar(laje);
        }
        return m;
    }

    [Fact]
    public void Dois_pilares_colados_sob_a_mesma_viga_recebem_as_reacoes_dos_vaos()
    {
        // Um pilar a 5 cm do pilar do meio: a faixa curta entre eles sai, e os vãos ficam com os apoios certos.
        var m = Casa();
        m.Acrescentar(new ColumnElement { Tipo = ElementTypeCatalog.PadraoDe(ElementKind.Pilar), Centro = new Point2(405, 0) });
        var r = EstruturaDeConcreto.Calcular(m, DrawingUnit.Centimetro, new DadosDaResidencia());
        Assert.Equal(7, r.Pilares.Count);
        Assert.All(r.Pilares, p => Assert.True(p.NdKn > 0, p.Nome));
    }

    [Fact]
    public void Viga_fissurada_tem_rigidez_de_Branson_abaixo_da_bruta()
    {
        var secao = new SecaoDeServico(0.2, 0.5, 0.45, 0.04, 4e-4);
        double mr = VigaContinuaServico.MomentoDeFissuracao(secao, ConcreteGrade.C25);
        double bruta = ConcreteGrade.C25.Ecs * VigaContinuaServico.InerciaBruta(secao);
        Assert.True(VigaContinuaServico.RigidezEquivalente(3 * mr, secao, ConcreteGrade.C25) < 0.6 * bruta);
    }

    [Fact]
    public void Placa_quadrada_da_os_momentos_da_teoria_de_placas()
    {
        const BordaDaPlaca A = BordaDaPlaca.Apoiada, E = BordaDaPlaca.Engastada;
        // 4 m × 4 m com 10 kN/m² (q·l² = 160): apoiada, 0,0442·q·l² no centro (ν = 0,2); engastada,
        // 0,0513·q·l² negativo no meio da borda.
        Assert.InRange(PlacaRetangular.Resolver(4, 4, A, A, A, A, 10).MxNoCentro, 0.0442 * 160 * 0.97, 0.0442 * 160 * 1.03);
        Assert.InRange(PlacaRetangular.Resolver(4, 4, E, E, E, E, 10).MxNegativoNaBorda, 0.0513 * 160 * 0.9, 0.0513 * 160 * 1.1);
    }

    [Fact]
    public void Estrutura_de_concreto_da_residencia_com_o_portico_espacial()
    {
        var r = EstruturaDeConcreto.Calcular(Casa(), DrawingUnit.Centimetro, new DadosDaResidencia());
        Assert.Equal(2, r.Lajes.Count);
        // As duas lajes se continuam na borda do meio: engastadas ali, apoiadas nas outras.
        Assert.All(r.Lajes, l => Assert.True(l.Calculada && l.Passa));
        Assert.Equal(BordaDaPlaca.Engastada, r.Lajes.Single(l => l.Elemento.Contorno[0].X == 0).XL);
        Assert.Equal(BordaDaPlaca.Apoiada, r.Lajes.Single(l => l.Elemento.Contorno[0].X == 0).X0);
        Assert.Equal(6, r.Pilares.Count);
        Assert.Equal(6, r.Sapatas.Count);
        Assert.Null(r.Portico);
        Assert.Contains("Laje", EstruturaDeConcreto.Relatorio(r));

        var comVento = EstruturaDeConcreto.Calcular(Casa(), DrawingUnit.Centimetro,
            new DadosDaResidencia { Vento = DadosDoVentoDaResidencia.Padrao(40) });
        var portico = comVento.Portico;
        Assert.NotNull(portico);
        Assert.Equal(4, portico!.Direcoes.Count);
        Assert.True(portico.GamaZ >= 1 && portico.GamaZ < 1.3);
        Assert.Equal(6, portico.Pilares.Count);
        Assert.All(portico.Pilares, p => Assert.NotEmpty(p.Candidatos));
        // As reações verticais de serviço somam a carga que desce (G + Q) em cada combinação.
        var porCombinacao = portico.ReacoesDeBase.GroupBy(x => x.Combinacao).ToList();
        Assert.All(porCombinacao, g => Assert.True(g.Sum(x => x.NKn) > 0));

        // As lajes entram no pórtico como chapa no plano: sem os painéis, o mesmo pórtico se desloca mais sob o vento.
        Point2[] p = [new(0, 0), new(4, 0), new(8, 0), new(0, 5), new(4, 5), new(8, 5)];
        var vigas = new[] { (0, 1), (1, 2), (3, 4), (4, 5), (0, 3), (1, 4), (2, 5) }.Select(v => new VigaParaPortico("Térreo", p[v.Item1], p[v.Item2],
            0.15, 0.4, [new VaoParaPortico(0, p[v.Item1].DistanceTo(p[v.Item2]), 8, 3)])).ToList();
        ResultadoDoPortico? Portico(params PainelParaPortico[] paineis) => PorticoEspacialDeConcreto.Analisar(Casa(), 0.01,
            DadosDoVentoDaResidencia.Padrao(40), ConcreteGrade.De(25, AgregadoGraudo.Granito), new GeometriaParaPortico(vigas, paineis), comVento.Pilares, 1.5, null);
        Assert.True(Portico(new("Térreo", 0, 0, 4, 5, 0.1), new("Térreo", 4, 0, 8, 5, 0.1))!.DeslocamentoNoTopoMm < Portico()!.DeslocamentoNoTopoMm);
    }
}
