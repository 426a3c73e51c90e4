using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Design.Fire;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Reporting;
using NordaVex.Structural.Sections;
using Xunit;

namespace NordaVex.Tests.Structural;

/// <summary>O galpão de pórtico plano e o espacial, com os seus acréscimos, como a janela do galpão os chama.</summary>
public class GalpaoTests
{
    /// <summary>Um galpão de 10 m com pilar pré-moldado 30×50 que passa em tudo com os perfis da fábrica.</summary>
    private static readonly ProjetoDeGalpao Projeto = new() { LarguraM = 10, PilarBM = 0.3, PilarHM = 0.5, PeDireitoM = 4.5 };
    internal static readonly Lazy<GalpaoCalculado> Calculado = new(() => CalculoDoGalpao.Calcular(Projeto));
    /// <summary>O mesmo galpão, com 6 m de pé-direito, ponte rolante e mezanino.</summary>
    internal static readonly Lazy<GalpaoCalculado> ComPonte = new(() =>
        CalculoDoGalpao.Calcular(Projeto with { PeDireitoM = 6, Ponte = new DadosDaPonte(), Mezanino = new DadosDoMezanino() }));

    [Fact]
    public void Galpao_pre_moldado_sai_dimensionado_com_pilar_calice_fundacao_ligacoes_e_material()
    {
        var c = Calculado.Value;
        Assert.True(c.Passa, string.Join("; ", c.Todas().Where(v => !v.Passa)));
        // Cada grupo levou o perfil mais leve da lista que passa: o anterior da lista não passaria.
        var banzo = c.Modelo.Grupos["Banzo superior"];
        var lista = GalpaoEstrutural.Candidatos(c.Projeto, "Banzo superior").ToList();
        int i = lista.FindIndex(p => p.Nome == banzo[0].Perfil.Nome);
        Assert.True(i > 0 && !banzo.All(b => NordaVex.Structural.Design.SteelCheck.PassaEmTodas(b, lista[i - 1], c.Resultados)));
        Assert.True(c.SecaoDoPilar!.As > 0 && c.Calice is not null && c.FasesTransitorias is not null);
        // As reações verticais de cada combinação equilibram a carga: o quadro da fundação sai delas.
        Assert.NotEmpty(c.QuadroDaFundacao);
        Assert.Contains(c.Ligacoes!.Itens, l => l.Tipo == TipoDeLigacao.ApoioNoPilarDeConcreto);
        Assert.Contains(c.ListaDeMaterial, i => i.TipoDePeca == TipoDePeca.Terca && i.MassaTotal > 0);
        Assert.True(c.ConsumoPorM2 is > 3 and < 40, c.ConsumoPorM2.ToString());
        Assert.Equal(CategoriaDoAco.Dobrado, CalculoDoGalpao.CategoriaDe(c.PerfilDosBanzos));
        Assert.True(CalculoDoGalpao.PinturaPorMetro(c.PerfilDosBanzos) > 2 * c.PerfilDosBanzos.P.Altura);
        // A caixa de dois U pinta só por fora, como na massividade da NBR 14323: 2·(127 + 100) mm por metro.
        Assert.Equal(2 * (0.127 + 0.100), CalculoDoGalpao.PinturaPorMetro(ProfileCatalog.Buscar("2U 127x50x3 caixa")!), 9);
    }

    [Fact]
    public void Terca_em_flexao_obliqua_com_a_flecha_no_plano_do_telhado()
    {
        // A componente ao longo da água flete o eixo fraco entre as linhas de corrente: 5 m / (1 + 1) = 2,5 m, L/250 = 10 mm.
        var c = Calculado.Value;
        var v = c.Terca.Verificacoes;
        Assert.True(v.Single(x => x.Nome == "Flexão em y").Solicitante > 0);
        var noPlano = v.Single(x => x.Nome == "Flecha no plano do telhado");
        Assert.Equal(c.Projeto.EspacamentoRealM / (c.Projeto.LinhasDeCorrenteEfetivas + 1) / 250, noPlano.Resistente, 9);
        Assert.True(noPlano.Solicitante > 0 && c.FlechaDaTerca.Passa);
    }

    [Fact]
    public void Galpao_no_espaco_confere_o_plano_com_contraventamento()
    {
        var e = CalculoEspacial.Calcular(Calculado.Value);
        // 30 m / 5 m = 6 baias: 7 pórticos no espaço; o topo desloca até H/300 = 4,5 m / 300 = 15 mm.
        Assert.Equal(7, e.Modelo.Nos.Count);
        Assert.Equal(0.015, e.DeslocamentoTransversal.Resistente, 9);
        Assert.True(e.DeslocamentoTransversal.Passa && e.DeslocamentoLongitudinal.Passa);
        Assert.Equal(Calculado.Value.Terca.Aproveitamento, e.Comparacao.Single(g => g.Grupo == "Terças").Plano);

        // O memorial do galpão calculado, com a conferência espacial, como a janela o monta.
        var memorial = MemorialDoGalpao.Montar(Calculado.Value, "Obra", "Cliente", "Eng.", e);
        Assert.True(memorial.Passa);
        Assert.Contains(memorial.Secoes, s => s.Titulo.Contains("Análise espacial", StringComparison.Ordinal));
    }

    [Fact]
    public void Duas_rodas_no_meio_do_vao_fletem_como_uma_de_carga_dobrada()
    {
        // Duas rodas de P no meio do vão fletem como uma de 2·P: 2·P·L³/48EI.
        Assert.Equal(2 * PonteRolante.FlechaMaxima(100, 6, 6, 1, 1e4), PonteRolante.FlechaMaxima(100, 6, 0, 2, 1e4), 9);
    }

    [Fact]
    public void Ponte_rolante_mezanino_e_calhas_do_geminado()
    {
        var viga = PonteRolante.Dimensionar(Projeto, new DadosDaPonte());
        Assert.True(viga.Verificacao.Verificacoes.Count > 0 && viga.Perfil is not null);
        var concreto = PonteRolante.DimensionarDeConcreto(Projeto, new DadosDaPonte(), viga.Rodas, viga.VaoM);
        Assert.True(concreto.DeConcreto && concreto.Verificacao.Passa, concreto.Verificacao.ToString());
        // A de concreto confere a torção da transversal no topo do trilho, a flecha por Branson e a fadiga (23.5) dos estribos a 85 MPa.
        var v = concreto.Verificacao.Verificacoes;
        Assert.True(v.Single(x => x.Nome == "Torção").Solicitante > 0);
        Assert.Contains("Branson", v.Single(x => x.Nome == "Flecha das rodas").Detalhe);
        Assert.Equal(85, v.Single(x => x.Nome == "Fadiga dos estribos").Resistente);

        // No galpão, a ponte apoia em consolos do pilar e o mezanino no consolo dele, dimensionados pelas cargas do pórtico.
        var c = ComPonte.Value;
        Assert.NotNull(c.VigaDeRolamento);
        Assert.Contains(c.Todas(), v => ReferenceEquals(v, c.VigaDeRolamento!.Verificacao));
        Assert.True(c.DadosDoConsolo is not null && c.Consolo!.Passa, c.Consolo?.ToString());
        Assert.True(c.Mezanino!.Laje.VaoM > 0 && c.Mezanino.Pilares > 0 && c.ConsoloDoMezanino is not null);

        var calhas = CalhasDoGeminado.Dimensionar(Projeto with { Vaos = [10, 10] });
        Assert.NotEmpty(calhas.Calhas);
        Assert.All(calhas.Calhas, k => Assert.True(k.VazaoLMin > 0));
        // A calha do meio recebe as duas águas: a maior vazão.
        Assert.Equal(calhas.Calhas.Max(k => k.VazaoLMin), calhas.Critica!.VazaoLMin);
    }

    [Fact]
    public void Encaixe_leva_as_almas_para_a_serie_que_entra_no_banzo_e_a_escolha_fica_anotada()
    {
        // Banzos em U 127x50x3: vão interno 127 − 2·3 = 121 mm. A série de alma é a menor de 68, 92, 120, 142, 193 mm
        // que não fica mais de 10 mm abaixo dele (≥ 111 mm): a de 120 mm, com 1 mm de folga.
        var banzo = ProfileCatalog.Buscar("U 127x50x3")!;
        var c = CalculoDoGalpao.Calcular(Projeto with
        {
            PerfisFixos = new Dictionary<string, SteelProfile> { ["Banzo superior"] = banzo, ["Banzo inferior"] = banzo },
        });
        Assert.All(new[] { "Diagonais", "Montantes" }, g => Assert.Equal(0.120, c.PerfisPorGrupo[g].Frio!.Bw, 9));
        Assert.Contains("Encaixe: Montantes, Diagonais na série 120 mm, dentro do vão interno de 121 mm do banzo", c.EscolhasDaTesoura);
        // Os nós da tesoura com as almas encaixadas no U do banzo saem soldados sem chapa.
        Assert.Contains(c.Ligacoes!.Itens, l => l.Nome.StartsWith("Nó encaixado", StringComparison.Ordinal));
        // Terça e painéis no automático: o cálculo tentou a terça a cada 1, 2 e 3 nós e o projeto calculado leva a escolhida.
        Assert.StartsWith($"Terça a cada {c.Projeto.Tesoura.TercasACadaNos} ", c.EscolhasDaTesoura[0]);
        Assert.Contains(c.Projeto.Tesoura.TercasACadaNos, new[] { 1, 2, 3 });
    }

    [Fact]
    public void Mezanino_com_consolo_metalico_dimensiona_o_consolo_chumbado_no_pilar()
    {
        // Terça no automático: o consolo, que não depende da tesoura, é dimensionado uma vez para as três tentativas.
        var c = CalculoDoGalpao.Calcular(Projeto with
        {
            Mezanino = new DadosDoMezanino { ConsoloMetalico = true },
        });
        Assert.Null(c.DadosDoConsoloDoMezanino);
        var consolo = c.ConsoloDoMezaninoNoConcreto!;
        // A viga do mezanino apoia na cota do piso (3 m), a 0,15 m da face; o consolo vai 5 cm além da meia largura dela.
        Assert.Equal(3.0, consolo.CotaDoTopoM);
        Assert.Equal(0.15, consolo.Consolo.BracoM);
        Assert.Equal(0.15 + c.Mezanino!.Viga.Secao.Largura / 2 + 0.05, consolo.Consolo.ComprimentoM, 9);
        // Fd = 1,35·G + 1,5·Q das reações da viga no consolo (NBR 8681).
        Assert.Equal(1.35 * c.Mezanino.ReacaoG + 1.5 * c.Mezanino.ReacaoQ,
            c.ConsoloDoMezanino!.Verificacoes.Single(v => v.Nome == "Cortante").Solicitante, 6);
        // Um inserto por pórtico, 30 m / 5 m + 1 = 7, na lista das ligações.
        var inserto = c.Ligacoes!.Itens.Single(l => l.Nome == "Consolo metálico do mezanino");
        Assert.Equal(7, inserto.Quantidade);
        // Os pinos entram no material pelo comprimento em metros: um pino de alguns centímetros, não de centenas de metros.
        Assert.InRange(inserto.Parafusos.Single().Comprimento, 0.05, 0.5);
    }

    [Fact]
    public void Pilar_pre_moldado_com_le_de_2H_fluencia_do_projeto_e_direcao_do_comprimento()
    {
        // 7 m de pilar 30×50, paredes contraventadas: λ = 2·7·√12/0,5 = 97 no pórtico (M-N-1/r com a fluência de 15.8.4,
        // com o φ dado no projeto) e λ = 7·√12/0,3 = 81 na direção do comprimento.
        var c = CalculoDoGalpao.Calcular(Projeto with { PeDireitoM = 7, CoeficienteDeFluencia = 1.7 });
        var v = c.Pilar!.Verificacoes;
        Assert.Equal(14 * Math.Sqrt(12) / 0.5, v.Single(x => x.Nome == "Esbeltez").Solicitante, 6);
        Assert.Equal(7 * Math.Sqrt(12) / 0.3, v.Single(x => x.Nome == "Esbeltez (eixo fraco)").Solicitante, 6);
        Assert.Contains($"(fluência, φ = {1.7:0.##})", v.Single(x => x.Nome == "Flexão composta").Detalhe);
    }

    [Fact]
    public void Fundacao_em_estacas_pela_sondagem_e_cargas_na_fundacao()
    {
        var c = Calculado.Value;
        var linhas = CargasNaFundacao.Montar(c);
        Assert.Contains(linhas, l => l.Origem == OrigemDaCarga.CombinacaoUltima);
        Assert.StartsWith("Pilar;", CargasNaFundacao.ParaCsv(linhas));
        var spt = SondagensPadrao.Padrao;
        var fundacao = FundacaoDoGalpao.Dimensionar(spt, TipoDeEstaca.HeliceContinua, 0.3, ConcreteGrade.C25, RebarGrade.Ca50,
            [(300, 20)], [(420, 30)], 0.5, 0.3);
        // Duas estacas a 3·d = 0,9 m; o bloco, 25 kN/m³ × (0,9 + 0,3 + 0,3) × (0,3 + 0,3) × 0,8 m = 18 kN. A maior reação
        // de serviço: (300 + 18)/2 + 20·0,45/(2·0,45²) = 159 + 22,2 kN; a admissível, a menor das duas capacidades ÷ 2.
        Assert.Equal(2, fundacao!.Estacas);
        Assert.Equal(159 + 20 / 0.9, fundacao.ReacaoMaxima, 6);
        Assert.Equal(Math.Min(fundacao.Aoki.Total, fundacao.Decourt.Total) / 2, fundacao.AdmissivelCompressao, 6);
    }

    [Fact]
    public void Galpao_de_pilar_metalico_com_chapa_de_base_e_incendio_e_durabilidade_do_pre_moldado()
    {
        // Pilar metálico: chapa de base e ligação da base no lugar do pilar de concreto.
        var c = CalculoDoGalpao.Calcular(Projeto with { TipoDePilar = TipoDePilar.Metalico, Incendio = new DadosDeIncendio(TrrfDigitadoMin: 30) });
        Assert.Null(c.Pilar);
        Assert.NotNull(c.ChapaDeBase);
        Assert.Contains(c.Ligacoes!.Itens, l => l.Tipo == TipoDeLigacao.BaseDoPilar);
        Assert.Contains(c.Ligacoes.Itens, l => l.Tipo == TipoDeLigacao.ApoioNoPilarMetalico);
        Assert.Contains(c.VerificacoesDoPortico.Values, v => v.Peca.StartsWith("Pilar", StringComparison.Ordinal));
        // Com TRRF de 30 min: a verificação do pilar pela NBR 14323; sem concreto, sem durabilidade.
        Assert.Equal(30, c.Incendio!.Trrf.Minutos);
        Assert.NotNull(c.Incendio.Pilar);
        Assert.Null(c.Durabilidade);
        // O pré-moldado tem a durabilidade (cobrimentos da NBR 6118) e, sem dados de incêndio, não é verificado em incêndio.
        var d = Calculado.Value.Durabilidade;
        Assert.NotNull(d);
        Assert.Contains(d!.Verificacoes, v => v.Nome.Contains("obrimento", StringComparison.Ordinal));
        Assert.Null(Calculado.Value.Incendio);
    }

    [Fact]
    public void Faces_de_vento_do_shed_e_da_alma_cheia()
    {
        // O shed padrão tem 3 dentes com o vidro a prumo: cada vidro é uma face de fechamento, voltada para +x.
        var p = Projeto with { Tesoura = Projeto.Tesoura with { Forma = NordaVex.Core.Building.FormaDaTesoura.Shed } };
        var vidros = VentoDoGalpao.Montar(p, p.GeometriaDaTesoura).Faces.Where(f => f.Tipo == TipoDeFace.Fechamento).ToList();
        Assert.Equal(3, vidros.Count);
        Assert.All(vidros, f => Assert.True(f.Nome.StartsWith("Vidro", StringComparison.Ordinal) && f.NormalX > 0, f.Nome));
        // Na alma cheia, as vigas da envoltória são a cobertura: duas águas e nenhum fechamento.
        var alma = Projeto with { Tesoura = Projeto.Tesoura with { Forma = NordaVex.Core.Building.FormaDaTesoura.AlmaCheia } };
        var faces = VentoDoGalpao.Montar(alma, alma.GeometriaDaTesoura).Faces;
        Assert.Equal(2, faces.Count(f => f.Tipo == TipoDeFace.Cobertura));
        Assert.DoesNotContain(faces, f => f.Tipo == TipoDeFace.Fechamento);
    }

    [Fact]
    public void Chapas_de_no_ficam_do_lado_das_almas()
    {
        // Sem encaixe, cada nó da tesoura leva chapa. No banzo inferior (y = 4,5 m) as almas sobem, também onde a
        // diagonal pende para −x, e a chapa sobe com elas.
        var nos = CalculoDoGalpao.Calcular(Projeto with { EncaixeNoBanzo = false }).Ligacoes!.Itens
            .Where(l => l.Tipo == TipoDeLigacao.NoDaTesoura).ToList();
        var deBaixo = nos.Where(l => l.Nome.Contains($"y = {4.5:0.00} m", StringComparison.Ordinal)).ToList();
        Assert.NotEmpty(deBaixo);
        Assert.All(deBaixo, l => Assert.True(l.Chapas[0].Contorno.Max(q => q.Y) > 0.05, l.Nome));
        // No banzo superior, inclinado, as almas descem: a chapa desce com elas e tem área.
        Assert.All(nos.Except(deBaixo), l => Assert.True(l.Chapas[0].Contorno.Min(q => q.Y) < -0.05 && l.Chapas[0].Area > 0, l.Nome));
    }

    [Fact]
    public void Ligacoes_do_galpao_e_chapa_de_base()
    {
        var l = Calculado.Value.Ligacoes!;
        Assert.Contains(l.Itens, i => i.Tipo == TipoDeLigacao.NoDaTesoura);
        Assert.All(l.Itens, i => Assert.NotEmpty(i.Verificacao.Verificacoes));

        // Chapa de base à compressão pura: sem tração nos chumbadores; com momento grande, tração e chapa mais grossa.
        var (comprimida, v1) = Nbr8800Connections.DimensionarChapaDeBase(0.25, 0.12, 200, 0, 10, 0,
            ConcreteGrade.C25, SteelGrade.A36, ClasseDeParafuso.ChumbadorA36, "base");
        Assert.Equal(0, comprimida.TracaoPorChumbador);
        Assert.True(v1.Passa, v1.ToString());
        var (fletida, _) = Nbr8800Connections.DimensionarChapaDeBase(0.25, 0.12, 50, 0, 10, 40,
            ConcreteGrade.C25, SteelGrade.A36, ClasseDeParafuso.ChumbadorA36, "base");
        Assert.True(fletida.TracaoPorChumbador > 0 && fletida.Espessura >= comprimida.Espessura);
        // 6.3.3: 16 mm A325 — tração 0,75·Ab·fub/1,35 e corte 0,45·Ab·fub/1,35 com a rosca no plano (NBR 8800:2024).
        double ab = Math.PI * 0.016 * 0.016 / 4;
        Assert.Equal(0.75 * ab * 825000 / 1.35, Nbr8800Connections.TracaoDoParafuso(0.016, ClasseDeParafuso.A325), 6);
        Assert.Equal(0.45 * ab * 825000 / 1.35, Nbr8800Connections.CisalhamentoDoParafuso(0.016, ClasseDeParafuso.A325, true), 6);
        // 6.2.5.1: o filete de 5 mm resiste pelo menor de 0,60·(0,707·dw)·fw/γw2 e 0,60·dw·fu/γa2.
        Assert.Equal(Math.Min(0.6 * 0.707 * 0.005 * 485000 / 1.35, 0.6 * 0.005 * SteelGrade.A36.Fu / 1.35),
            Nbr8800Connections.FiletePorMetro(0.005, Eletrodo.E70, SteelGrade.A36).PorMetro, 6);
    }
}
