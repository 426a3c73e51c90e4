using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Building;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;
using NordaVex.Structural.Model;
using NordaVex.Structural.Reporting;
using NordaVex.Structural.Validacao;
using Xunit;

namespace NordaVex.Tests.StructuralLivre;

/// <summary>A estrutura livre como a janela e o copiloto a usam: editar, diagnosticar, calcular,
/// gravar, fabricar e orçar.</summary>
public class EstruturaLivreTests
{
    // Pórtico de 6 m × 3 m, pilares engastados, viga com 5 kN/m de sobrecarga e um caso permanente.
    internal static ModeloLivre Portico(double carga = 5, DadosDaFundacaoLivre? fundacao = null)
    {
        var pilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares" };
        var m = EditorLivre.Sequencia(new ModeloLivre(),
            [new Vetor3(0, 0, 0), new Vetor3(0, 0, 3), new Vetor3(6, 0, 3), new Vetor3(6, 0, 0)], pilar).Modelo;
        m = EditorLivre.AlterarBarras(m, [1], b => b with { Papel = PapelLivre.Viga, Grupo = "Viga" }).Modelo;
        m = EditorLivre.AlterarNos(m, [EditorLivre.NoEm(m, Vetor3.Zero), EditorLivre.NoEm(m, new Vetor3(6, 0, 0))],
            n => n with { Apoio = Apoio3D.Engaste }).Modelo;
        m = EditorLivre.AplicarCargas(m, "Telha", [new CargaNaBarra(1, new Vetor3(0, 0, -0.5), new Vetor3(0, 0, -0.5))]);
        m = EditorLivre.AplicarCargas(m, "Sobrecarga",
            [new CargaNaBarra(1, new Vetor3(0, 0, -carga), new Vetor3(0, 0, -carga))], TipoDeCarga.Sobrecarga);
        return fundacao is null ? m : m with { Opcoes = m.Opcoes with { Fundacao = fundacao } };
    }

    private static readonly Lazy<ModeloLivreCalculado> Calculado = new(() => CalculoLivre.Calcular(Portico()));

    [Fact]
    public void Segunda_ordem_deixa_sem_momento_a_ponta_rotulada()
    {
        // Barra de 4 m rotulada no engaste, apoiada na outra ponta, comprimida e com carga lateral.
        var m = new Frame3D();
        var a = m.AcrescentarNo(0, 0, 0, Apoio3D.Engaste);
        var b = m.AcrescentarNo(4, 0, 0, new Apoio3D(false, true, true, true, false, false));
        var barra = m.AcrescentarBarra(a, b, RigidezDaBarra.Retangular("20×30", 2e8, 0.2, 0.3));
        barra.LiberacoesNoInicio = Liberacao.Rotula;
        var caso = m.Caso(TipoDeCarga.Permanente, "G");
        caso.Nodal(b, new Vetor3(-2000, 0, 0));
        caso.Uniforme(barra, new Vetor3(0, 10, 10));
        var combinacao = new Combinacao { Nome = "G", Estado = EstadoLimite.Ultimo };
        combinacao.Fatores[caso.Caso] = 1.0;
        var inicio = StiffnessSolver3D.Resolver(m, combinacao, new OpcoesDaAnalise3D { SegundaOrdem = true, GeometricaConsistente = true }).Esforcos[barra.Id].Secoes[0];
        Assert.True(Math.Abs(inicio.My) < 1e-6 && Math.Abs(inicio.Mz) < 1e-6, $"My {inicio.My}, Mz {inicio.Mz}");
    }

    [Fact]
    public void Editor_monta_o_portico_e_o_calculo_equilibra_a_carga()
    {
        var m = Portico();
        Assert.Equal(4, m.Nos.Count);
        Assert.Equal(3, m.Barras.Count);
        Assert.DoesNotContain(DiagnosticoLivre.Diagnosticar(m), p => p.Gravidade == GravidadeDoProblema.Erro);

        var c = Calculado.Value;
        Assert.True(c.Passa);
        Assert.All(c.Barras, b => Assert.NotNull(b.Perfil));
        // Em serviço, as reações verticais somam as cargas da viga (0,5 + 5 kN/m × 6 m) e o peso das barras.
        var servico = c.Resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Servico)
            .Max(r => r.Reacoes.Sum(x => x.Forca.Z));
        Assert.InRange(servico, 33, 33 + c.MassaKg * 9.81e-3 + 0.5);

        Assert.True(MemorialDaEstruturaLivre.Montar(c, "Obra", "Cliente", "Eng.").Passa);
        var ifc = SaidasDaEstruturaLivre.Ifc(c, "Pórtico");
        Assert.Equal(3, ifc.Barras);
        Assert.StartsWith("ISO-10303-21", ifc.Texto);
    }

    [Fact]
    public void Calculo_reprova_o_perfil_fixo_pequeno_demais_a_sugestao_corrige_e_o_diagnostico_acusa_o_no_solto()
    {
        var m = Portico();
        m = m with { Grupos = [GrupoLivre.PadraoDo(PapelLivre.Viga, "Viga") with { PerfilFixo = CalculoLivre.Candidatos(m.GrupoDa(m.Barras[1]), m.Opcoes)[0].Nome }] };
        var reprovado = CalculoLivre.Calcular(m);
        Assert.False(reprovado.Passa);
        // A correção sugerida (o perfil automático, a base, ...) é testada e alguma passa.
        Assert.Contains(SugestoesDaEstruturaLivre.Testar(m, reprovado, TabelaDeCustos.Padrao), s => s.Passa);

        // Com permanente e sobrecarga mas sem vento, o aviso é o do vento; só com o peso próprio, o da falta de carga.
        Assert.Contains(DiagnosticoLivre.Diagnosticar(m), p => p.Texto.StartsWith("Sem caso de vento", StringComparison.Ordinal));
        Assert.Contains(DiagnosticoLivre.Diagnosticar(m with { Casos = [new CasoLivre("Peso próprio", TipoDeCarga.PesoProprio)] }),
            p => p.Texto.Contains("Permanente ou Operacional", StringComparison.Ordinal));

        var solto = EditorLivre.NovaBarra(Portico(), new Vetor3(10, 0, 0), new Vetor3(10, 0, 3), new BarraLivre(0, 0)).Modelo;
        Assert.Contains(DiagnosticoLivre.Diagnosticar(solto), p => p.Gravidade == GravidadeDoProblema.Erro);
    }

    [Fact]
    public void Arquivo_grava_e_le_a_mesma_estrutura()
    {
        var m = Portico(fundacao: new DadosDaFundacaoLivre { Tipo = TipoDeFundacaoLivre.Sapata });
        var lida = ArquivoLivre.DeJson(ArquivoLivre.ParaJson(new EstruturaGravada(m, "Obra", "Cliente", "Eng.")));
        Assert.Equal("Obra", lida.Obra);
        Assert.Equal(m.Nos.Select(n => n.Posicao), lida.Modelo.Nos.Select(n => n.Posicao));
        Assert.Equal(m.Nos.Select(n => n.Apoio), lida.Modelo.Nos.Select(n => n.Apoio));
        Assert.Equal(m.Barras.Select(b => (b.A, b.B, b.Grupo)), lida.Modelo.Barras.Select(b => (b.A, b.B, b.Grupo)));
        Assert.Equal(m.Casos.Select(c => (c.Nome, c.Tipo, c.Cargas.Count)), lida.Modelo.Casos.Select(c => (c.Nome, c.Tipo, c.Cargas.Count)));
        Assert.Equal(TipoDeFundacaoLivre.Sapata, lida.Modelo.Opcoes.Fundacao.Tipo);
        Assert.Equal(CalculoLivre.Calcular(m).MassaKg, CalculoLivre.Calcular(lida.Modelo).MassaKg, 6);
    }

    [Fact]
    public void Catalogo_gera_cada_modelo_pronto_sem_erro_e_o_pergolado_calcula()
    {
        foreach (var pronto in CatalogoDeModelos.Todos)
        {
            var m = pronto.Gerar();
            Assert.Equal(pronto.Chave, m.Origem);
            Assert.NotEmpty(m.Barras);
            Assert.DoesNotContain(DiagnosticoLivre.Diagnosticar(m, conferirEstabilidade: false), p => p.Gravidade == GravidadeDoProblema.Erro);
        }
        var pergolado = CatalogoDeModelos.Buscar("pergolado")!;
        Assert.True(CalculoLivre.Calcular(pergolado.Gerar(pergolado.Padroes)).Passa);
    }

    [Fact]
    public void Escada_pronta_nao_passa_do_espelho_maximo()
    {
        var escada = CatalogoDeModelos.Buscar("escada")!.Gerar();
        var z = escada.Nos.Select(n => Math.Round(n.Posicao.Z, 6)).Distinct().OrderBy(x => x).ToList();
        Assert.All(z.Zip(z.Skip(1)), p => Assert.True(p.Second - p.First <= 0.18 + 1e-6, $"espelho de {p.Second - p.First:0.###} m"));
    }

    [Fact]
    public void Espelhar_e_girar_sem_copia_levam_o_giro_das_barras_e_o_pano_de_carga()
    {
        // Espelhado pelo plano x = 3 sem cópia, o pórtico inteiro troca de lado e a viga girada 30° passa a −30°, como na cópia.
        var m = EditorLivre.AlterarBarras(Portico(), [1], b => b with { GiroGraus = 30 }).Modelo;
        var espelhado = EditorLivre.Espelhar(m, Selecao.DeBarras(0, 1, 2), new Vetor3(3, 0, 0), Vetor3.EixoX, false).Modelo;
        Assert.Equal(-30, espelhado.Barras.Single(b => b.GiroGraus != 0).GiroGraus, 9);

        // Girado 90° em torno de Z sem cópia, o pano de 4 m × 2 m que vencia o vão em x passa a vencê-lo em y.
        var laje = new ModeloLivre
        {
            Nos = [NoLivre.Em(Vetor3.Zero), NoLivre.Em(new Vetor3(4, 0, 0)), NoLivre.Em(new Vetor3(4, 2, 0)), NoLivre.Em(new Vetor3(0, 2, 0))],
            Barras = [new BarraLivre(0, 1), new BarraLivre(1, 2), new BarraLivre(2, 3), new BarraLivre(3, 0)],
            Casos = [new CasoLivre("Q", TipoDeCarga.Sobrecarga) { Cargas = [new PanoDeCarga([0, 1, 2, 3], 2) { Unidirecional = true }] }],
        };
        var girada = EditorLivre.Girar(laje, Selecao.DeBarras(0, 1, 2, 3), Vetor3.Zero, Vetor3.EixoZ, 90, false).Modelo;
        Assert.Equal(1, Assert.IsType<PanoDeCarga>(girada.Casos[0].Cargas.Single()).DirecaoDoVao.Y, 9);
    }

    [Fact]
    public void Barra_desenhada_ao_contrario_sobre_outra_leva_a_carga_orientada()
    {
        // A segunda barra vai de B a A sobre a primeira; a normalização junta as duas numa só, de A a B.
        var m = new ModeloLivre
        {
            Nos = [NoLivre.Em(Vetor3.Zero), NoLivre.Em(new Vetor3(4, 0, 0))],
            Barras = [new BarraLivre(0, 1), new BarraLivre(1, 0)],
            Casos = [new CasoLivre("Q", TipoDeCarga.Sobrecarga)
            {
                Cargas = [new CargaNaBarra(1, new Vetor3(0, 0, -2), new Vetor3(0, 0, -6)), new CargaPontual(1, 0.25, new Vetor3(0, 0, -1))],
            }],
        };
        var n = m.Normalizado().Normalizado;
        Assert.Single(n.Barras);
        var distribuida = Assert.IsType<CargaNaBarra>(n.Casos[0].Cargas[0]);
        Assert.Equal((-6.0, -2.0), (distribuida.WInicio.Z, distribuida.WFim.Z));
        Assert.Equal(0.75, Assert.IsType<CargaPontual>(n.Casos[0].Cargas[1]).Fracao, 9);
    }

    [Fact]
    public void Fundacao_da_estrutura_livre_dimensiona_a_sapata_e_embute_o_pilar_engastado()
    {
        var sapata = FundacaoDaEstruturaLivre.Dimensionar(CalculoLivre.Calcular(
            Portico(fundacao: new DadosDaFundacaoLivre { Tipo = TipoDeFundacaoLivre.Sapata })));
        var f = Assert.Single(sapata);
        Assert.Equal(2, f.Quantidade);
        Assert.True(f.Passa);
        Assert.NotNull(f.Sapata);

        var embutido = Assert.Single(FundacaoDaEstruturaLivre.Dimensionar(CalculoLivre.Calcular(
            Portico(fundacao: new DadosDaFundacaoLivre { Tipo = TipoDeFundacaoLivre.PilarEmbutido }))));
        Assert.NotNull(embutido.Embutimento);
        Assert.True(embutido.Sapata!.Altura >= embutido.Embutimento!.Adotado);
        Assert.Contains(embutido.Verificacao.Verificacoes, v => v.Nome == "Contato do pé do pilar com o concreto");
        Assert.Empty(FundacaoDaEstruturaLivre.Dimensionar(Calculado.Value));
    }

    [Fact]
    public void Ligacoes_da_estrutura_livre_passam_a_penetracao_total_recusam_a_fixacao_sem_grade_e_emendam_os_cantos()
    {
        // A viga fixa no menor perfil não cabe no filete: a solda direta passa à penetração total nas mesas.
        var m = Portico();
        m = m with { Grupos = [GrupoLivre.PadraoDo(PapelLivre.Viga, "Viga") with { PerfilFixo = CalculoLivre.Candidatos(m.GrupoDa(m.Barras[1]), m.Opcoes)[0].Nome }] };
        Assert.Contains(LigacoesDoGalpao.TodasDaEstruturaLivre(CalculoLivre.Calcular(m)).Itens.SelectMany(l => l.Verificacao.Verificacoes),
            v => v.Nome.EndsWith("(penetração total nas mesas)", StringComparison.Ordinal));

        // Com 1 chumbador numa direção a chapa não é dimensionada, e o problema da fixação vai aos avisos.
        var fixacao = new FixacaoEmConcreto { ChumbadoresEmX = 1 };
        var fixada = LigacoesDoGalpao.TodasDaEstruturaLivre(CalculoLivre.Calcular(
            EditorLivre.AlterarNos(Portico(), [0], n => n with { Fixacao = fixacao }).Modelo));
        Assert.DoesNotContain(fixada.Itens, l => l.Nome.StartsWith("Fixação", StringComparison.Ordinal));
        Assert.Contains(fixada.Avisos, a => a.EndsWith(fixacao.Problema()!, StringComparison.Ordinal));

        // As vigas do modelo pronto "porticos" que terminam juntas no mesmo nó viram emenda de canto.
        var porticos = CatalogoDeModelos.Buscar("porticos")!;
        Assert.Contains(LigacoesDoGalpao.TodasDaEstruturaLivre(CalculoLivre.Calcular(porticos.Gerar(porticos.Padroes))).Itens,
            l => l.Nome.StartsWith("Emenda de canto", StringComparison.Ordinal));
    }

    [Fact]
    public void Balanco_em_flexao_obliqua_sem_normal_reprova_na_interacao_e_na_solda_e_o_pilar_que_passa_nao_se_solda_em_si()
    {
        // Pilar W 250 contínuo de 0 a 6 m; a 3 m, viga W 150 em balanço de 3 m com 4 kN para baixo e 1,2 kN de lado na ponta.
        var m = EditorLivre.Sequencia(new ModeloLivre(), [new Vetor3(0, 0, 0), new Vetor3(0, 0, 3), new Vetor3(0, 0, 6)],
            new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares" }).Modelo;
        m = EditorLivre.NovaBarra(m, new Vetor3(0, 0, 3), new Vetor3(3, 0, 3), new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Viga" }).Modelo;
        m = EditorLivre.AlterarNos(m, [EditorLivre.NoEm(m, Vetor3.Zero)], n => n with { Apoio = Apoio3D.Engaste }).Modelo;
        m = m with { Grupos = [GrupoLivre.PadraoDo(PapelLivre.Viga, "Viga") with { PerfilFixo = "W 150x13,0" },
                               GrupoLivre.PadraoDo(PapelLivre.Pilar, "Pilares") with { PerfilFixo = "W 250x25,3" }] };
        m = EditorLivre.AplicarCargas(m, "Ponta", [new CargaNoNo(EditorLivre.NoEm(m, new Vetor3(3, 0, 3)), new Vetor3(0, 1.2, -4), Vetor3.Zero)]);
        var c = CalculoLivre.Calcular(m);

        // 5.5.1.2 sem normal: Mx/MxRd + My/MyRd.
        var viga = c.Barras.Single(b => b.Perfil.Nome == "W 150x13,0").Resistencia.Verificacoes;
        var composta = Assert.Single(viga, v => v.Nome == "Flexão composta");
        Assert.Equal(viga.Single(v => v.Nome == "Flexão em x").Aproveitamento + viga.Single(v => v.Nome == "Flexão em y").Aproveitamento,
            composta.Aproveitamento, 6);
        Assert.True(composta.Aproveitamento > 1);

        // Na penetração total cada momento vai contra o Mpl,Rd do seu eixo: N/NRd + Mx/Mpl,x,Rd + My/Mpl,y,Rd > 1.
        var ligacoes = LigacoesDoGalpao.TodasDaEstruturaLivre(c).Itens;
        Assert.Contains(ligacoes.SelectMany(l => l.Verificacao.Verificacoes),
            v => v.Nome.EndsWith("(penetração total nas mesas)", StringComparison.Ordinal) && v.Aproveitamento > 1);
        Assert.DoesNotContain(ligacoes, l => l.Nome.StartsWith("Pilar W 250x25,3 soldado no pilar", StringComparison.Ordinal));
    }

    [Fact]
    public void Fabricacao_sai_em_pecas_plano_de_corte_nc1_e_pranchas()
    {
        var fab = FabricacaoLivre.Montar(Calculado.Value);
        Assert.NotEmpty(fab.Pecas);
        var corte = SaidasDeFabricacao.PlanoDeCorteCsv(fab.PlanoDeCorte, fab.Opcoes);
        Assert.StartsWith("O QUE COMPRAR", corte);
        Assert.All(fab.Pecas, p => Assert.Contains(p.Marca, corte));
        Assert.Equal(fab.Pecas.Count + 3, SaidasDeFabricacao.PecasCsv(fab.Pecas).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);

        var nc1 = Dstv.Nc1(fab.Pecas[0], "Obra");
        Assert.StartsWith("ST\n", nc1);
        Assert.EndsWith("EN\n", nc1);
        Assert.EndsWith(".nc1", Dstv.NomeDoArquivo(fab.Pecas[0]));

        var jogo = DesenhosDeFabricacao.DesenharLivre(fab, new Document(), new TitleBlockData());
        Assert.True(jogo.Pranchas.Count >= 2);
        Assert.NotEmpty(jogo.Entidades);
    }

    [Fact]
    public void Custo_proposta_e_alternativas_da_estrutura_livre()
    {
        var c = Calculado.Value;
        var itens = OrcamentoDaEstruturaLivre.Calcular(c, TabelaDeCustos.Padrao);
        // O aço pelo kg: os dois pilares de 3 m e a viga de 6 m; o transporte leva esse aço e as chapas das ligações.
        double aco = 2 * 3 * c.Barras[0].Perfil.MassaPorMetro + 6 * c.Barras[1].Perfil.MassaPorMetro;
        Assert.Equal(aco, itens.Where(i => i.Descricao.StartsWith("Aço", StringComparison.Ordinal)).Sum(i => i.Quantidade), 6);
        Assert.Equal(aco + itens.Single(i => i.Descricao == "Chapas das ligações").Quantidade,
            itens.Single(i => i.Descricao == "Transporte").Quantidade, 6);
        var proposta = PropostaDaEstruturaLivre.Montar(c, TabelaDeCustos.Padrao, "Obra", "Cliente", "Eng.");
        Assert.NotEmpty(proposta.Secoes);

        // O pergolado de 4 m de largura contra o de 1 m: os dois passam, e o estreito, com menos aço, sai mais barato e vem antes.
        var pronto = CatalogoDeModelos.Buscar("pergolado")!;
        var partida = pronto.Gerar();
        var alternativas = EstudoDaEstruturaLivre.Comparar(pronto, partida,
            new Dictionary<string, IReadOnlyList<double>> { ["largura"] = [4, 1] }, TabelaDeCustos.Padrao);
        Assert.Equal([1.0, 4.0], alternativas.Select(a => a.Parametros["largura"]));
        Assert.True(alternativas[1].EhOProjeto && alternativas.All(a => a.Passa));
        Assert.True(alternativas[0].Custo < alternativas[1].Custo);
    }

    [Fact]
    public void Manual_de_validacao_roda_todos_os_casos_sem_erro()
    {
        var resultados = ManualDeValidacao.RodarTodos();
        Assert.NotEmpty(resultados);
        Assert.NotEmpty(ManualDeValidacao.ComoDocumento().Secoes);
        Assert.All(resultados, r => Assert.True(r.Erro.Length == 0 && r.Passa, r.Caso.Id + ": " + r.Erro + " obtido " + r.Obtido));
    }
}
