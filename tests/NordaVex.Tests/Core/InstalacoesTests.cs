/*
 * Exercises the building-systems calculators: electrical load forecast, circuit division and
 * utility demand; water supply, drainage and rainwater; gas; the data network; and thermal load.
 * Each test builds its own BuildingModel, shares no state with the others, and places catalog
 * devices through Ponto. It then checks each calculator's numbers against the worked values in the
 * comments.
 */
using NordaVex.Core.Building;
using NordaVex.Core.Climatizacao;
using NordaVex.Core.Eletrica;
using NordaVex.Core.Gas;
using NordaVex.Core.Geometry;
using NordaVex.Core.Hidro;
using NordaVex.Core.Output;
using NordaVex.Core.Rede;
using Xunit;

namespace NordaVex.Tests.Core;

/// <summary>Elétrica (NBR 5410), hidrossanitário, gás (NBR 15526) e carga térmica.</summary>
public class InstalacoesTests
{
    /// <summary>
    /// Adds a device of the catalog type with the given code to the room at (x, y) and returns it,
    /// so a test can set further properties on it or compare it with model elements.
    /// </summary>
    private static DeviceElement Ponto(BuildingModel modelo, string tipo, string ambiente, double x, double y = 0) =>
        modelo.Acrescentar(new DeviceElement { Tipo = ElementTypeCatalog.Buscar(tipo)!, Ambiente = ambiente, Posicao = new Point2(x, y) });

    [Fact]
    public void Previsao_de_carga_conta_luz_e_tomadas_minimas_e_o_que_falta_lancar()
    {
        // The second argument maps a room name to the lights and general outlets already placed;
        // only Sala has any. Each room record holds area first, then perimeter.
        var previsao = PrevisaoEletrica.Prever(
            [new AmbienteParaPrevisao("Sala", 20, 18), new AmbienteParaPrevisao("Cozinha", 9, 12), new AmbienteParaPrevisao("Vazio", 0, 0)],
            nome => nome == "Sala" ? (2, 1) : (0, 0)); // (luzes, tomadas de uso geral) lançadas, como a janela conta

        Assert.Equal(2, previsao.Count); // ambiente sem área fica de fora
        var sala = previsao[0];
        Assert.Equal(AmbienteDeHabitacao.SalaOuDormitorio, sala.Tipo);
        // Sala has 20 m²: 100 VA covers the first 6 m², and the remaining 14 m² holds three whole
        // 4 m² steps of 60 VA.
        Assert.Equal(280, sala.IluminacaoVA);   // 100 VA + 3 × 60 VA
        // 18 m of perimeter / 5 = 3.6, rounded up to 4.
        Assert.Equal(4, sala.TomadasMinimas);   // uma a cada 5 m de perímetro
        Assert.Equal(400, sala.TomadasVA);      // 100 VA por ponto fora de cozinha e banheiro
        // Three outlets are missing: 4 minimum minus the 1 already placed.
        Assert.Equal((2, 1, 3), (sala.LuzesLancadas, sala.TomadasLancadas, sala.TomadasFaltam));
        Assert.False(sala.FaltaLuz);
        var cozinha = previsao[1];
        // 12 m / 3.5 = 3.43, rounded up to 4; using the 9 m² area instead would give 3.
        Assert.Equal(4, cozinha.TomadasMinimas); // uma a cada 3,5 m
        // In the kitchen, the first three outlets take 600 VA each and the fourth takes 100 VA.
        Assert.Equal(1900, cozinha.TomadasVA);   // 3 × 600 + 1 × 100
        // Cozinha has no lights placed, so FaltaLuz is set; Sala has two, so it is not.
        Assert.True(cozinha.FaltaLuz);
    }

    [Theory]
    [InlineData("Área de Serviço", AmbienteDeHabitacao.CozinhaCopaServicoLavanderia)]
    [InlineData("Suíte 1", AmbienteDeHabitacao.SalaOuDormitorio)]
    [InlineData("Lavabo", AmbienteDeHabitacao.Banheiro)]
    [InlineData("Garagem", AmbienteDeHabitacao.Outro)]
    public void Ambiente_e_classificado_pelo_nome(string nome, AmbienteDeHabitacao esperado)
        => Assert.Equal(esperado, PrevisaoEletrica.Classificar(nome));

    [Fact]
    public void Divisao_em_circuitos_separa_cozinha_e_tue_e_grava_no_modelo()
    {
        var modelo = new BuildingModel();
        for (int i = 0; i < 3; i++) Ponto(modelo, "ELE-LUZ-TETO", "Sala", i * 100);
        for (int i = 0; i < 2; i++) Ponto(modelo, "ELE-TOM-B", "Sala", i * 100, 300);
        for (int i = 0; i < 4; i++) Ponto(modelo, "ELE-TOM-B", "Cozinha", i * 100, 600);
        var chuveiro = Ponto(modelo, "ELE-TUE-CHUV", "Banheiro", 0, 900);
        // This is the only point expected to keep an empty circuit id after applying.
        var quadro = Ponto(modelo, "ELE-QDC-12", "Sala", 500); // o quadro não entra em circuito

        var divisao = DivisaoDeCircuitos.Propor(modelo);
        Assert.Equal(4, divisao.Circuitos.Count);
        var cozinha = Assert.Single(divisao.Circuitos, c => c.Nome == "TUG cozinha e serviço");
        Assert.Equal(1900, cozinha.PotenciaVA); // as tomadas sem potência recebem 600, 600, 600 e 100 VA
        // Each breaker rating is at least its circuit's current, and every circuit other than
        // lighting uses at least 2.5 mm².
        Assert.All(divisao.Circuitos, c => Assert.True(c.DisjuntorA >= c.CorrenteA));
        Assert.All(divisao.Circuitos.Where(c => c.Especie != CircuitKind.Iluminacao), c => Assert.True(c.SecaoMm2 >= 2.5));

        // Aplicar returns the number of circuits it wrote into the model.
        Assert.Equal(4, DivisaoDeCircuitos.Aplicar(modelo, divisao));
        Assert.Equal(4, modelo.Circuitos.Count);
        // Guid.Empty marks a device with no circuit, which must hold for the panel alone.
        Assert.All(modelo.Elementos.OfType<DeviceElement>(), d => Assert.Equal(d == quadro, d.CircuitoId == Guid.Empty));
        Assert.Equal(CircuitKind.TUE, modelo.BuscarCircuito(chuveiro.CircuitoId)!.Especie);
        // Proposing again on the applied model yields a warning as the first entry.
        Assert.Contains("Não há ponto", DivisaoDeCircuitos.Propor(modelo).Avisos[0]);
    }

    [Fact]
    public void Divisao_em_220_V_grava_os_circuitos_em_220_V()
    {
        var modelo = new BuildingModel();
        Ponto(modelo, "ELE-TOM-B", "Sala", 0);
        // The 220 V passed to Propor carries through Aplicar to the stored circuit.
        DivisaoDeCircuitos.Aplicar(modelo, DivisaoDeCircuitos.Propor(modelo, 220));
        Assert.Equal(220, Assert.Single(modelo.Circuitos).TensaoV);
    }

    [Fact]
    public void Demanda_de_hospital_toma_20_por_cento_acima_de_50_kW()
    {
        var demanda = DemandaDaConcessionaria.Calcular(
            [new CargaParaDemanda("Iluminação", GrupoDeDemanda.IluminacaoETomadas, 60000)], 127, UsoDaUnidade.Hospital);
        // 60 kW splits into the first 50 kW at 40 % (20 kW) and the other 10 kW at 20 % (2 kW).
        Assert.Equal(22, demanda.DemandaKW, 6); // 50 kW × 40 % + 10 kW × 20 % (Tabela 5)
    }

    [Fact]
    public void Hidrossanitario_levanta_aparelhos_dimensiona_agua_fria_e_pluvial()
    {
        var modelo = new BuildingModel();
        Ponto(modelo, "HID-BACIA", "Banheiro", 0);
        Ponto(modelo, "HID-LAV", "Banheiro", 100);
        Ponto(modelo, "HID-CHUV", "Banheiro", 200);
        Ponto(modelo, "HID-PIA", "Cozinha", 500);

        // The points fall in two named rooms, so two rooms are listed.
        var lev = Hidrossanitario.Levantar(modelo);
        Assert.Equal(2, lev.Ambientes.Count);
        var banheiro = Assert.Single(lev.Ambientes, a => a.Nome == "Banheiro");
        Assert.Equal(9, banheiro.UhcTotal);                  // bacia 6 + lavatório 1 + chuveiro 2
        Assert.Equal(100, banheiro.DnDoRamalDeDescargaMaior); // a bacia pede DN 100
        Assert.Equal(9, lev.UhcDoColetor, 6);                 // o maior aparelho de cada ambiente: 6 + 3

        // One branch results for each of the two rooms.
        var agua = AguaFriaDoModelo.Dimensionar(lev, new DadosDaAguaFria(4));
        Assert.Equal(800, agua.Reservatorio.ConsumoDiarioL);
        Assert.True(agua.Reservatorio.CapacidadeComercialL >= agua.Reservatorio.VolumeUtilL);
        Assert.Equal(2, agua.Ramais.Count);

        var cobertura = new AreaElement { Tipo = ElementTypeCatalog.PadraoDe(ElementKind.Cobertura) };
        // The contour is 1000 cm square in centimetre units, which is 10 m × 10 m = 100 m².
        cobertura.Contorno.AddRange([new(0, 0), new(1000, 0), new(1000, 1000), new(0, 1000)]);
        modelo.Acrescentar(cobertura);
        var pluvial = PluvialDoModelo.Levantar(modelo, DrawingUnit.Centimetro, 150, 5);
        Assert.Equal(100, pluvial.AreaTotalM2, 6);
        // 1 mm of rain on 1 m² is 1 L, so 150 × 100 = 15 000 L/h, or 250 L/min.
        Assert.Equal(250, pluvial.VazaoTotalLMin, 6); // 150 mm/h × 100 m² / 60
        // A gutter slope of 0.001 is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => PluvialDoModelo.Levantar(modelo, DrawingUnit.Centimetro, 150, 5, declividadeDaCalha: 0.001));
    }

    [Fact]
    public void Esgoto_tabela_dos_ramais_passa_ao_coletor_acima_do_limite()
    {
        Assert.Equal(40, Esgoto.DnDoRamalDeEsgoto(3));
        // A load beyond the branch table gives null.
        Assert.Null(Esgoto.DnDoRamalDeEsgoto(1000));
        Assert.Equal(0.02, Esgoto.DeclividadeMinima(75));
        // The minimum slope drops from 2 % at DN 75 to 1 % at DN 100.
        Assert.Equal(0.01, Esgoto.DeclividadeMinima(100));
    }

    [Fact]
    public void Gas_soma_as_potencias_e_dimensiona_a_rede_tracada()
    {
        var modelo = new BuildingModel();
        Ponto(modelo, "GAS-PT-FOGAO", "Cozinha", 0);
        Ponto(modelo, "GAS-PT-AQUEC", "Serviço", 500);
        Ponto(modelo, "GAS-MEDIDOR", "", 1000);
        var tubo = new NetworkElement { Tipo = ElementTypeCatalog.Buscar("GAS-TUBO-CU22")! };
        // The path runs 1000 cm along x, then 500 cm along y, for 15 m in all.
        tubo.Caminho.AddRange([new(0, 0), new(1000, 0), new(1000, 500)]);
        modelo.Acrescentar(tubo);

        var gas = GasDoModelo.Levantar(modelo, DrawingUnit.Centimetro);
        // The meter point is counted under Medidores, not as an appliance.
        Assert.Equal(2, gas.Aparelhos);
        Assert.Equal(9288 + 15000, gas.PotenciaKcalH);
        Assert.Equal(15, gas.ComprimentoTracadoM, 6);
        Assert.Equal(1, gas.Medidores);
        // One sizing is produced for each gas type, and each must be met with a positive diameter.
        Assert.Equal(2, gas.Dimensionamentos.Count); // gás natural e GLP
        Assert.All(gas.Dimensionamentos, d => Assert.True(d.Atende && d.DiametroMinimoMm > 0));

        var semTubo = new BuildingModel();
        Ponto(semTubo, "GAS-PT-FOGAO", "Cozinha", 0);
        // With no pipe drawn, nothing is sized, though the appliance still counts.
        Assert.Empty(GasDoModelo.Levantar(semTubo, DrawingUnit.Centimetro).Dimensionamentos);
    }

    [Fact]
    public void Rede_logica_levanta_so_os_ambientes_do_pavimento()
    {
        var modelo = new BuildingModel();
        Ponto(modelo, "RED-PT-DADOS", "Sala", 0);
        // Switching the current floor sends the next two points to "Superior".
        modelo.PavimentoAtual = modelo.GarantirPavimento("Superior", 3);
        Ponto(modelo, "RED-PT-DADOS", "Quarto", 0);
        Ponto(modelo, "RED-PT-DADOS", "Sala", 100);

        // The query for the Térreo floor sees only the first Sala point.
        var terreo = LogicaDoModelo.Levantar(modelo, [], 1, "Térreo");

        Assert.Equal([("Sala", 1)], terreo.Ambientes.Select(a => (a.Nome, a.Dados)));
    }

    [Fact]
    public void Carga_termica_pelo_ambiente_com_sol_da_tarde()
    {
        var modelo = new BuildingModel();
        // The returned device is flagged for afternoon sun before the survey runs.
        Ponto(modelo, "CLI-PT-AR-9K", "Quarto", 0).SolDaTarde = true;
        Ponto(modelo, "CLI-PT-AR-9K", "", 100);

        // Areas are looked up by room name, so the point with an empty room gets none and produces
        // the single warning.
        var lev = CargaTermicaDoModelo.Levantar(modelo, new Dictionary<string, double> { ["Quarto"] = 12 });
        var quarto = Assert.Single(lev.Ambientes);
        // 9600 BTU/h rounds up to the 12 000 BTU/h commercial unit.
        Assert.Equal(9600, quarto.Carga.BtuH, 6); // 12 m² × 800 BTU/h
        Assert.Equal(12000, quarto.Carga.CapacidadeComercialBtuH);
        Assert.Single(lev.Avisos); // o ponto sem ambiente não tem área

        // The same 12 m² with morning sun fits a 9000 BTU/h unit.
        Assert.Equal(9000, CargaTermica.Estimar(12, 2, 0, Insolacao.Manha).CapacidadeComercialBtuH);
        // For 200 m² with afternoon sun, no commercial capacity is given.
        Assert.Null(CargaTermica.Estimar(200, 2, 0, Insolacao.Tarde).CapacidadeComercialBtuH);
        // A zero area throws ArgumentException.
        Assert.Throws<ArgumentException>(() => CargaTermica.Estimar(0, 2, 0, Insolacao.Manha));
    }
}
