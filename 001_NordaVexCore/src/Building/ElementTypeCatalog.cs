/*
 * Holds a fixed, ordered list of the element types the model places. Each type carries its
 * dimensions, an optional symbol, an electrical load and a CamadaPropria name, plus the
 * measurement layers it adds to the budget. The list is built once when the class is first used.
 * Most entries come from small factory methods that stamp out families with shared codes and
 * rules: light points, sockets, network points, pipes by diameter, precast columns and trusses.
 * Every lookup scans that same list: by id ignoring case, by kind, by span, or by the
 * precast-column id prefix. Lookups return the first match, so the order of entries decides which
 * type is the default for each kind.
 */
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

/// <summary>
/// Catálogo dos tipos de elemento que você monta antes de esboçar: parede de
/// alvenaria, coluna de concreto, tesoura, estaca. Cada tipo carrega a receita
/// de composição — as camadas de medição que ele contribui ao orçamento — e os
/// parâmetros de modelagem (espessura, largura, altura) que herda ao ser
/// colocado no modelo.
/// </summary>
public static class ElementTypeCatalog
{
    private const double RebocoDoisLados = 0.05;

    /// <summary>
    /// Built once with the class, so every caller reads the same ElementType instances. Order
    /// matters because PadraoDe returns the first entry of a kind: a wall type placed ahead of
    /// PAR-ALV-9 would silently become the default wall. Each nested Camadas = { ... } adds to the
    /// collection the ElementType already holds instead of assigning a new one. In each layer, the
    /// trailing number is 2 where the comments speak of both wall faces or two anchors per piece.
    /// </summary>
    public static IReadOnlyList<ElementType> Padrao { get; } =
    [
        // Paredes de alvenaria, com chapisco e reboco medidos em cada face.
        new ElementType { Id = "PAR-ALV-9", Nome = "Alvenaria 9 cm, rebocada dois lados", Especie = ElementKind.Parede, EspessuraM = 0.14, AlturaM = 2.8, Camadas =
        {
            new("ALV-COM-9X19", "Alvenaria bloco cerâmico 9×19×19", "m²", MeasureRule.AreaLiquida, 1.0),
            new("CHAPISCO-INT", "Chapisco interno", "m²", MeasureRule.AreaDeFace, 2),
            new("REBOCO-SMP-P", "Reboco paulista", "m²", MeasureRule.AreaDeFace, 2),
        } },
        // Parede de fachada: a face interna termina no reboco interno, a face
        // externa leva chapisco e reboco de fachada.
        new ElementType { Id = "PAR-ALV-9-FAC", Nome = "Alvenaria 9 cm, fachada (externa)",
            Especie = ElementKind.Parede, EspessuraM = 0.14, AlturaM = 2.8, Camadas =
        {
            new("ALV-COM-9X19", "Alvenaria bloco cerâmico 9×19×19", "m²", MeasureRule.AreaLiquida, 1.0),
            new("CHAPISCO-INT", "Chapisco interno", "m²", MeasureRule.AreaDeFace, 1.0),
            new("REBOCO-SMP-P", "Reboco paulista (face interna)", "m²", MeasureRule.AreaDeFace, 1.0),
            new("CHAPISCO-FAC", "Chapisco de fachada", "m²", MeasureRule.AreaDeFace, 1.0),
            new("REBOCO-FAC-SV", "Reboco de fachada", "m²", MeasureRule.AreaDeFace, 1.0),
        } },
        new ElementType { Id = "PAR-ALV-14", Nome = "Alvenaria 14 cm, rebocada dois lados", Especie = ElementKind.Parede, EspessuraM = 0.19, AlturaM = 2.8, Camadas =
        {
            new("ALV-COM-9X19", "Alvenaria bloco cerâmico (14 cm)", "m²", MeasureRule.AreaLiquida, 1.0),
            new("CHAPISCO-INT", "Chapisco interno", "m²", MeasureRule.AreaDeFace, 2),
            new("REBOCO-SMP-P", "Reboco paulista", "m²", MeasureRule.AreaDeFace, 2),
        } },
        new ElementType { Id = "PAR-MURO-14", Nome = "Muro de alvenaria 14 cm, rebocado dois lados",
            Especie = ElementKind.Parede, EspessuraM = 0.19, AlturaM = 1.8, Camadas =
        {
            new("ALV-COM-9X19", "Alvenaria bloco cerâmico (14 cm)", "m²", MeasureRule.AreaLiquida, 1.0),
            new("CHAPISCO-FAC", "Chapisco de fachada", "m²", MeasureRule.AreaDeFace, 2),
            new("REBOCO-FAC-SV", "Reboco de fachada", "m²", MeasureRule.AreaDeFace, 2),
        } },

        // Pilares de concreto: in loco medido por volume; pré-moldados por
        // volume e por peça instalada.
        new ElementType { Id = "PIL-IL-20", Nome = "Pilar in loco 20×20", Especie = ElementKind.Pilar,
            EspessuraM = 0.20, LarguraM = 0.20, AlturaM = 2.8, Camadas =
        { new("PILAR-PD-SMP", "Pilar de concreto in loco", "m³", MeasureRule.Volume, 1.0) } },
        PilarPreMoldado("15X30", 0.15, 0.30),
        PilarPreMoldado("20X30", 0.20, 0.30),
        PilarPreMoldado("20X35", 0.20, 0.35),
        PilarPreMoldado("25X35", 0.25, 0.35),
        PilarPreMoldado("25X40", 0.25, 0.40),
        PilarPreMoldado("30X40", 0.30, 0.40),
        PilarPreMoldado("30X50", 0.30, 0.50),
        PilarPreMoldado("40X60", 0.40, 0.60),

        // Estaca Ø50 cm × 2,00 m: concreto por volume e perfuração terceirizada
        // por comprimento.
        new ElementType { Id = "EST-D50", Nome = "Estaca Ø50 cm × 2,00 m", Especie = ElementKind.Estaca,
            EspessuraM = 0.50, AlturaM = 2.0, Camadas =
        {
            new("EST43", "Concreto usinado da estaca", "m³", MeasureRule.Volume, 1),
            new("C5833222", "Perfuração de estaca — terceirizado", "m", MeasureRule.Comprimento, 1),
        } },

        // Tesouras metálicas por vão nominal.
        Tesoura("TES-MET-9M", "Tesoura metálica 9 m", 9, "TESOURA-9M"),
        Tesoura("TES-MET-10M", "Tesoura metálica 10 m", 10, "TESOURA-10M"),
        Tesoura("TES-MET-15M", "Tesoura metálica 15 m", 15, "TESOURA-15M"),
        Tesoura("TES-MET-20M", "Tesoura metálica 20 m", 20, "C001"),
        // Pórtico de alma cheia: instalação e chumbadores, sem composição
        // própria da peça.
        new ElementType { Id = IdDoPorticoDeAlmaCheia, Nome = "Pórtico metálico de alma cheia",
            Especie = ElementKind.Tesoura, Camadas =
        {
            new("EM09", "Instalação de pórtico metálico", "un", MeasureRule.Contagem, 1),
            new("EM19", "Chumbador metálico", "un", MeasureRule.Contagem, 2),
        } },
        // Terças metálicas da cobertura, sem camadas de medição próprias.
        new ElementType { Id = "TER-MET-C", Nome = "Terça metálica perfil C 100×50", Especie = ElementKind.Terca,
            EspessuraM = 0.10, LarguraM = 0.05 },

        // Viga in loco de concreto usinado, medida por volume.
        new ElementType { Id = "VIG-IL-12X30", Nome = "Viga in loco 12×30", Especie = ElementKind.Viga,
            EspessuraM = 0.12, LarguraM = 0.30, Camadas =
        { new("VIGA-USINADO", "Viga de concreto usinado", "m³", MeasureRule.Volume, 1) } },

        // Laje pré-moldada cerâmica H12, medida por área.
        new ElementType { Id = "LAJ-PRE-H12", Nome = "Laje pré-moldada cerâmica H12", Especie = ElementKind.Laje,
            EspessuraM = 0.12, Camadas =
        { new("101963", "Laje pré-moldada cerâmica H12", "m²", MeasureRule.AreaLiquida, 1) } },

        // Laje em balanço (marquise, sacada): concretagem medida por volume.
        new ElementType { Id = "LAJ-BAL-10", Nome = "Laje em balanço (marquise, sacada) 10 cm", Especie = ElementKind.Laje,
            EspessuraM = 0.10, Camadas =
        { new("103675", "Concretagem de vigas e lajes FCK=25MPa, uso de bomba", "m³", MeasureRule.Volume, 1) } },

        // Baldrame de concreto usinado 20×40 cm, medido por volume.
        new ElementType { Id = "FUN-BALDRAME", Nome = "Baldrame usinado 20×40", Especie = ElementKind.Fundacao,
            EspessuraM = 0.20, LarguraM = 0.40, Camadas =
        { new("BALDRAME-USIN", "Baldrame de concreto usinado", "m³", MeasureRule.Volume, 1.0) } },

        // Esquadrias.
        new ElementType { Id = "POR-80", Nome = "Porta 80 × 210", Especie = ElementKind.Esquadria,
            LarguraM = 0.8, AlturaM = 2.1, Camadas =
        {
            new("KIT-PORTA", "Kit porta de madeira com batente e ferragens", "m²", MeasureRule.AreaLiquida, 1),
            new("93197", "Verga e contraverga", "m", MeasureRule.Comprimento, 1),
        } },
        new ElementType { Id = "POR-90", Nome = "Porta 90 × 210", Especie = ElementKind.Esquadria,
            LarguraM = 0.9, AlturaM = 2.1, Camadas =
        {
            new("KIT-PORTA", "Kit porta de madeira com batente e ferragens", "m²", MeasureRule.AreaLiquida, 1),
            new("93197", "Verga e contraverga", "m", MeasureRule.Comprimento, 1),
        } },
        new ElementType { Id = "JAN-120X120", Nome = "Janela 120 × 120 (peitoril 1,10)", Especie = ElementKind.Esquadria,
            LarguraM = 1.2, AlturaM = 1.2, Camadas =
        {
            new("ESQUAD-ALU-GOLD", "Esquadria de alumínio", "m²", MeasureRule.AreaLiquida, 1),
            new("93197", "Verga e contraverga", "m", MeasureRule.Comprimento, 2),
        } },
        new ElementType { Id = "JAN-150X120", Nome = "Janela 150 × 120 (peitoril 1,10)", Especie = ElementKind.Esquadria,
            LarguraM = 1.5, AlturaM = 1.2, Camadas =
        {
            new("ESQUAD-ALU-GOLD", "Esquadria de alumínio", "m²", MeasureRule.AreaLiquida, 1),
            new("93197", "Verga e contraverga", "m", MeasureRule.Comprimento, 2),
        } },

        // Piso interno: contrapiso + revestimento cerâmico.
        new ElementType { Id = "PIS-CER", Nome = "Piso cerâmico sobre contrapiso", Especie = ElementKind.Piso,
            EspessuraM = 0.06, Camadas =
        {
            new("PISO-SMP-6CM", "Contrapiso 6 cm", "m²", MeasureRule.AreaLiquida, 1),
            new("CERAMICA", "Revestimento cerâmico de piso", "m²", MeasureRule.AreaLiquida, 1),
        } },

        // Cobertura cerâmica: telhamento + terçamento metálico.
        new ElementType { Id = "COB-CER", Nome = "Telhado cerâmico sobre estrutura", Especie = ElementKind.Cobertura,
            EspessuraM = 0.020, Camadas =
        {
            new("94446", "Telhamento cerâmico", "m²", MeasureRule.AreaLiquida, 1),
            new("EM07", "Terçamento metálico", "m²", MeasureRule.AreaLiquida, 1),
        } },

        // Cobertura metálica: mesmo esqueleto da cerâmica, com telha zincada e
        // cumeeira medida por comprimento.
        new ElementType { Id = "COB-MET", Nome = "Telha metálica zincada 0,43 mm", Especie = ElementKind.Cobertura,
            EspessuraM = 0.010, Camadas =
        {
            new("CO01", "Telhamento com telha metálica 0,43 mm", "m²", MeasureRule.AreaLiquida, 1),
            new("EM07", "Terçamento metálico", "m²", MeasureRule.AreaLiquida, 1),
            new("CO04", "Cumeeira metálica 0,50 mm", "m", MeasureRule.Cumeeira, 1),
        } },

        // Cobertura termoacústica: telha metálica sanduíche com EPS.
        new ElementType { Id = "COB-MET-EPS", Nome = "Telha metálica EPS (termoacústica)", Especie = ElementKind.Cobertura,
            EspessuraM = 0.050, Camadas =
        {
            new("CO03", "Telhamento com telha metálica EPS sanduíche", "m²", MeasureRule.AreaLiquida, 1),
            new("EM07", "Terçamento metálico", "m²", MeasureRule.AreaLiquida, 1),
            new("CO04", "Cumeeira metálica 0,50 mm", "m", MeasureRule.Cumeeira, 1),
        } },

        // Forro de gesso acartonado, medido por área.
        new ElementType { Id = "FOR-GESSO", Nome = "Forro de gesso acartonado", Especie = ElementKind.Forro,
            EspessuraM = 0.0125, Camadas = { new("FORRO-GESSO", "Forro de gesso acartonado", "m²", MeasureRule.AreaLiquida, 1) } },
        // Escada de concreto armado in loco, medida por volume.
        new ElementType { Id = "ESC-CONC", Nome = "Escada de concreto armado in loco", Especie = ElementKind.Escada,
            EspessuraM = 0.12, LarguraM = 1.0, Camadas =
        { new("102079", "Escada in loco (concreto, fôrma e armação)", "m³", MeasureRule.Volume, 1) } },

        // Patamar de escada: mesma composição da escada in loco.
        new ElementType { Id = "ESC-PATAMAR", Nome = "Patamar de escada de concreto armado", Especie = ElementKind.Piso,
            EspessuraM = 0.12, Camadas =
        {
            new("102079", "Escada in loco (concreto, fôrma e armação)", "m³", MeasureRule.Volume, 1),
        } },

        // Rampa de concreto com piso polido.
        new ElementType { Id = "RAMPA-CONC", Nome = "Rampa de concreto com piso polido", Especie = ElementKind.Rampa,
            EspessuraM = 0.1, LarguraM = 1.2, Camadas =
        {
            new("EST44", "Piso polido com malha 10 cm", "m²", MeasureRule.AreaLiquida, 1),
        } },
        // Piso industrial polido com tela soldada.
        new ElementType { Id = "PIS-IND", Nome = "Piso industrial polido com tela soldada", Especie = ElementKind.Piso,
            EspessuraM = 0.10, Camadas =
        {
            new("EST44", "Piso polido com malha 10 cm", "m²", MeasureRule.AreaLiquida, 1),
        } },

        // Pisos externos: bloquetes de concreto e concreto simples sem malha.
        new ElementType { Id = "PIS-CAL-BLQ", Nome = "Calçada em bloquetes de concreto", Especie = ElementKind.Piso,
            EspessuraM = 0.06, Camadas =
        {
            new("PISO-EXT-BLQ", "Piso externo em bloquetes de concreto", "m²", MeasureRule.AreaLiquida, 1),
        } },
        new ElementType { Id = "PIS-CAL-CONC", Nome = "Calçada em concreto 8 cm, sem malha", Especie = ElementKind.Piso,
            EspessuraM = 0.08, Camadas =
        {
            new("PISO-SMP-8CM", "Piso de concreto 8 cm sem malha", "m²", MeasureRule.AreaLiquida, 1),
        } },

        // Móveis, louças e eletrodomésticos: largura = X, profundidade = Y,
        // mais a altura; sem camadas de medição.
        Movel("MOV-CAMA-CASAL", "Cama de casal", 1.38, 1.88, 0.50),
        Movel("MOV-CAMA-SOLT", "Cama de solteiro", 0.88, 1.88, 0.50),
        Movel("MOV-SOFA-3", "Sofá de 3 lugares", 2.00, 0.90, 0.85),
        Movel("MOV-MESA-6", "Mesa de jantar de 6 lugares", 1.60, 0.90, 0.75),
        Movel("MOV-ARMARIO", "Guarda-roupa", 1.80, 0.55, 2.10),
        Movel("LOU-VASO", "Vaso sanitário", 0.40, 0.70, 0.40),
        Movel("LOU-LAV", "Lavatório com bancada", 0.55, 0.45, 0.85),
        Movel("LOU-PIA", "Pia de cozinha", 1.20, 0.55, 0.90),
        Movel("LOU-TANQUE", "Tanque de lavar roupas", 0.60, 0.55, 0.90),
        Movel("LOU-BOX", "Box de chuveiro", 0.90, 0.90, 2.10),
        Movel("ELD-FOGAO", "Fogão de 4 bocas", 0.55, 0.60, 0.90),
        Movel("ELD-GELADEIRA", "Geladeira", 0.70, 0.70, 1.80),
        Movel("ELD-MAQ-LAVAR", "Máquina de lavar roupas", 0.60, 0.60, 0.85),

        // Específicos (não viram parede/piso: Terreno fecha dentro do lote,
        // Ambiente é zona de acabamento e usa a malha sem esboçar).
        new ElementType { Id = "TER-NATURAL", Nome = "Terreno natural", Especie = ElementKind.Terreno },
        new ElementType { Id = "AMB-GERAL", Nome = "Ambiente", Especie = ElementKind.Ambiente },

        // Instalações elétricas: pontos contados por unidade.
        Luz("ELE-LUZ-TETO", "Ponto de luz no teto", SymbolKind.LuzTeto, 0.0, 100),
        Luz("ELE-LUZ-PAREDE", "Arandela", SymbolKind.LuzParede, 2.1, 60),
        Luz("ELE-SPOT", "Spot embutido", SymbolKind.Spot, 0.0, 50),
        Luz("ELE-LUM-FLUOR", "Luminária fluorescente 2×20 W", SymbolKind.LuminariaFluorescente, 0.0, 50),
        Comando("ELE-INT-S", "Interruptor simples", SymbolKind.InterruptorSimples, "ELE-PT-INT-S"),
        Comando("ELE-INT-D", "Interruptor 2 teclas", SymbolKind.InterruptorDuplo, "ELE-PT-INT-D"),
        Comando("ELE-INT-P", "Interruptor paralelo", SymbolKind.InterruptorParalelo, "ELE-PT-INT-P"),
        Tomada("ELE-TOM-B", "Tomada baixa (0,30 m)", SymbolKind.TomadaBaixa, 0.30, "ELE-PT-TOM-B", 100),
        Tomada("ELE-TOM-M", "Tomada média (1,10 m)", SymbolKind.TomadaMedia, 1.10, "ELE-PT-TOM-M", 100),
        Tomada("ELE-TOM-A", "Tomada alta (2,00 m)", SymbolKind.TomadaAlta, 2.00, "ELE-PT-TOM-A", 100),
        // TUE geral e de chuveiro: mesma instalação, potências diferentes.
        Tomada("ELE-TUE-2000", "TUE geral 2.000 VA", SymbolKind.TomadaEspecifica, 1.10, "ELE-PT-TUE", 2000),
        Tomada("ELE-TUE-CHUV", "TUE chuveiro 5.400 VA", SymbolKind.TomadaEspecifica, 2.20, "ELE-PT-TUE", 5400),
        // Quadro de distribuição padrão de 12 disjuntores.
        new ElementType { Id = "ELE-QDC-12", Nome = "Quadro de distribuição 12 disjuntores", Especie = ElementKind.Ponto,
            AlturaM = 1.6, Simbolo = SymbolKind.QuadroDeDistribuicao, Camadas =
        { new("ELE-QDC-12", "Quadro de distribuição 12 disjuntores", "un", MeasureRule.Contagem, 1) } },

        // Ar-condicionado: ponto elétrico + infraestrutura de split, em duas
        // potências.
        ArCondicionado("CLI-PT-AR-9K", "Ponto de ar 9.000 BTU (1.000 VA)", 1000),
        ArCondicionado("CLI-PT-AR-12K", "Ponto de ar 12.000 BTU (1.400 VA)", 1400),

        // Pontos de gás e medidor: um tipo por ponto, alturas diferentes.
        Gas("GAS-PT-FOGAO", "Ponto de gás — fogão", SymbolKind.PontoDeGas, 0.6),
        Gas("GAS-PT-AQUEC", "Ponto de gás — aquecedor", SymbolKind.PontoDeGas, 1.5),
        Gas("GAS-MEDIDOR", "Medidor de gás", SymbolKind.MedidorDeGas, 1.2),

        // Pontos hidráulicos: água fria + esgoto por aparelho.
        Aparelho("HID-BACIA", "Bacia sanitária", 0.20),
        Aparelho("HID-LAV", "Lavatório", 0.60),
        Aparelho("HID-CHUV", "Chuveiro", 2.10),
        Aparelho("HID-BANH", "Banheira", 0.55),
        Aparelho("HID-BIDE", "Bidê", 0.20),
        Aparelho("HID-PIA", "Pia de cozinha", 1.00),
        Aparelho("HID-TANQUE", "Tanque de lavar roupas", 0.90),
        Aparelho("HID-MAQ", "Máquina de lavar roupas", 0.90),
        // Dispositivos: tubo de queda e condutor pluvial ficam sem composição.
        Dispositivo("HID-CI", "Caixa de inspeção (esgoto)", 0, "HID-CI", "Caixa de inspeção"),
        Dispositivo("HID-CG", "Caixa de gordura", 0, "HID-CG", "Caixa de gordura"),
        Dispositivo("HID-TQ", "Tubo de queda de esgoto (prumada)", 0, null, ""),
        Dispositivo("HID-CP", "Condutor pluvial vertical (descida da calha)", 0, null, ""),
        Dispositivo("HID-CA", "Caixa de areia (pluvial)", 0, "HID-CA", "Caixa de areia"),

        // Infraestrutura de rede lógica e de serviços: o orçamento cobre o
        // ponto e a infraestrutura, não o dispositivo.
        RedeLogica("RED-PT-DADOS", "Ponto de dados RJ45 Cat6", SymbolKind.PontoDeDados, 0.30, "RED-PT-DADOS"),
        RedeLogica("RED-PT-TV", "Ponto de TV (coaxial)", SymbolKind.PontoDeTv, 0.30, "RED-PT-TV"),
        RedeLogica("RED-PT-WIFI", "Ponto de acesso Wi-Fi (infraestrutura)", SymbolKind.PontoWifi, 0.0, "RED-PT-WIFI"),
        RedeLogica("RED-RACK", "Rack de parede 6U com patch panel", SymbolKind.RackDeRede, 1.2, "RED-RACK"),
        RedeLogica("RED-PT-CFTV", "Ponto de câmera de CFTV (infraestrutura)", SymbolKind.CameraCftv, 0.0, "RED-PT-CFTV"),
        RedeLogica("RED-PT-INTERFONE", "Ponto de interfone (infraestrutura)", SymbolKind.Interfone, 1.30, "RED-PT-INTERFONE"),
        RedeLogica("RED-PT-ALARME", "Ponto de sensor de alarme (infraestrutura)", SymbolKind.SensorDeAlarme, 2.20, "RED-PT-ALARME"),

        // Automação.
        Automacao("AUT-MODULO", "Módulo de automação (relé / dimmer)", SymbolKind.ModuloDeAutomacao, 1.10, "AUT-MODULO"),
        Automacao("AUT-PRESENCA", "Sensor de presença", SymbolKind.SensorDePresenca, 0.0, "AUT-PRESENCA"),
        Automacao("AUT-CORTINA", "Ponto de motor de cortina (infraestrutura)", SymbolKind.MotorDeCortina, 2.20, "AUT-CORTINA"),
        Automacao("AUT-CENTRAL", "Central de automação (infraestrutura)", SymbolKind.CentralDeAutomacao, 1.50, "AUT-CENTRAL"),

        // Eletroduto corrugado por diâmetro.
        Duto(20), Duto(25), Duto(32),
        // Rede de gás por diâmetro.
        TuboDeGas(15), TuboDeGas(22),
        // Água fria por diâmetro.
        TuboAguaFria(25), TuboAguaFria(32), TuboAguaFria(40),
        // Esgoto por diâmetro.
        TuboEsgoto(40), TuboEsgoto(50), TuboEsgoto(75), TuboEsgoto(100),
        // Pluvial por diâmetro.
        TuboPluvial(75), TuboPluvial(100), TuboPluvial(150),
        // Cabos de rede por metro.
        CaboDeRede("RED-CABO-CAT6", "Cabo Cat6 UTP (dados, CFTV e Wi-Fi)", 6, "RED-CABO-CAT6"),
        CaboDeRede("RED-CABO-RG6", "Cabo RG6 coaxial (TV)", 7, "RED-CABO-RG6"),
    ];

    /// <summary>
    /// Every light type shares the ELE-PT-LUZ count composition, so a ceiling point, sconce, spot
    /// or fluorescent fixture each adds one unit under that same code. Only the height, the symbol
    /// and PotenciaVA tell them apart: 100, 60, 50 and 50 VA in the list above. A height of 0.0 is
    /// passed for the ceiling-mounted ones.
    /// </summary>
    private static ElementType Luz(string id, string nome, SymbolKind simbolo, double alturaM, double va)
        => new() { Id = id, Nome = nome, Especie = ElementKind.Ponto, AlturaM = alturaM, Simbolo = simbolo, PotenciaVA = va,
            Camadas = { new MeasureLayer("ELE-PT-LUZ", "Ponto de luz", "un", MeasureRule.Contagem, 1) } };

    /// <summary>
    /// Switches get a fixed 1.10 m height and no PotenciaVA. The composition code comes from the
    /// caller (ELE-PT-INT-S, -D or -P), and the layer reuses the type's own name as its
    /// description, so the layer text matches the catalog label.
    /// </summary>
    private static ElementType Comando(string id, string nome, SymbolKind simbolo, string composicao)
        => new() { Id = id, Nome = nome, Especie = ElementKind.Ponto, AlturaM = 1.10, Simbolo = simbolo,
            Camadas = { new MeasureLayer(composicao, nome, "un", MeasureRule.Contagem, 1) } };

    /// <summary>
    /// Sockets carry both a height and a load. Because the composition code is passed separately
    /// from the id, different types can share one code. Both TUE entries do this with ELE-PT-TUE
    /// while keeping their own loads (2000 and 5400 VA) and heights (1.10 and 2.20 m).
    /// </summary>
    private static ElementType Tomada(string id, string nome, SymbolKind simbolo, double alturaM, string composicao, double va)
        => new() { Id = id, Nome = nome, Especie = ElementKind.Ponto, AlturaM = alturaM, Simbolo = simbolo, PotenciaVA = va,
            Camadas = { new MeasureLayer(composicao, nome, "un", MeasureRule.Contagem, 1) } };

    /// <summary>
    /// Air-conditioning points sit at a fixed 2.20 m and go on the FLEX-CLIMATIZACAO layer. Each
    /// placed point counts two units: one ELE-PT-AR electrical point and one CLI-INFRA-SPLIT
    /// infrastructure item. Only the id, name and load change between the 1000 VA and 1400 VA
    /// variants.
    /// </summary>
    private static ElementType ArCondicionado(string id, string nome, double va)
        => new() { Id = id, Nome = nome, Especie = ElementKind.Ponto, AlturaM = 2.20, Simbolo = SymbolKind.PontoDeAr, PotenciaVA = va, CamadaPropria = "FLEX-CLIMATIZACAO",
            Camadas =
            {
                new MeasureLayer("ELE-PT-AR", "Ponto elétrico de ar-condicionado", "un", MeasureRule.Contagem, 1),
                new MeasureLayer("CLI-INFRA-SPLIT", "Infraestrutura frigorígena de split", "un", MeasureRule.Contagem, 1),
            } };

    /// <summary>
    /// Data, TV, Wi-Fi, rack, CCTV, intercom and alarm points all take this shape. Each has one
    /// count layer whose code is the caller's composicaoId and whose description is the type name,
    /// and each goes on FLEX-REDE. No PotenciaVA is set, so these points carry no electrical load
    /// of their own.
    /// </summary>
    private static ElementType RedeLogica(string id, string nome, SymbolKind simbolo, double alturaM, string composicaoId)
        => new() { Id = id, Nome = nome, Especie = ElementKind.Ponto, AlturaM = alturaM, Simbolo = simbolo, CamadaPropria = "FLEX-REDE",
            Camadas = { new MeasureLayer(composicaoId, nome, "un", MeasureRule.Contagem, 1) } };

    /// <summary>
    /// Same structure as RedeLogica but placed on FLEX-AUTOMACAO. Each module, presence sensor,
    /// curtain-motor point or central counts one unit of its own code, and none sets PotenciaVA.
    /// </summary>
    private static ElementType Automacao(string id, string nome, SymbolKind simbolo, double alturaM, string composicaoId)
        => new() { Id = id, Nome = nome, Especie = ElementKind.Ponto, AlturaM = alturaM, Simbolo = simbolo, CamadaPropria = "FLEX-AUTOMACAO",
            Camadas = { new MeasureLayer(composicaoId, nome, "un", MeasureRule.Contagem, 1) } };

    /// <summary>
    /// Cables are Rede-kind runs measured in metres. The diameter parameter is a double, so the
    /// division keeps its fraction: 6 gives an EspessuraM of 0.006 m for Cat6 and 7 gives 0.007 m
    /// for RG6. Both share the FLEX-REDE layer with the network points they serve.
    /// </summary>
    private static ElementType CaboDeRede(string id, string nome, double diametroMm, string composicaoId)
        => new() { Id = id, Nome = nome, Especie = ElementKind.Rede, EspessuraM = diametroMm / 1000, CamadaPropria = "FLEX-REDE",
            Camadas = { new MeasureLayer(composicaoId, nome, "m", MeasureRule.Comprimento, 1) } };

    /// <summary>
    /// The stove outlet, heater outlet and gas meter all count under the single GAS-PT code, so
    /// each placed one adds one unit to it. They differ only in symbol (PontoDeGas or MedidorDeGas)
    /// and height (0.6, 1.5 and 1.2 m).
    /// </summary>
    private static ElementType Gas(string id, string nome, SymbolKind simbolo, double alturaM)
        => new() { Id = id, Nome = nome, Especie = ElementKind.Ponto, AlturaM = alturaM, Simbolo = simbolo, CamadaPropria = "FLEX-GAS",
            Camadas = { new MeasureLayer("GAS-PT", "Ponto de gás", "un", MeasureRule.Contagem, 1) } };

    /// <summary>
    /// Furniture has no layers, so it adds nothing to the budget. Width goes into LarguraM and
    /// depth into EspessuraM; the double bed, for example, gets LarguraM 1.38, EspessuraM 1.88 and
    /// AlturaM 0.50.
    /// </summary>
    private static ElementType Movel(string id, string nome, double larguraM, double profundidadeM, double alturaM)
        => new() { Id = id, Nome = nome, Especie = ElementKind.Mobiliario, LarguraM = larguraM, EspessuraM = profundidadeM, AlturaM = alturaM };

    /// <summary>
    /// Each plumbing fixture counts one cold-water point (HID-PT-AF) and one sewer point
    /// (HID-PT-ES), so placing a shower and a sink adds two units to each code. Only the id, name
    /// and outlet height change between fixtures.
    /// </summary>
    private static ElementType Aparelho(string id, string nome, double alturaM)
        => new() { Id = id, Nome = nome, Especie = ElementKind.Ponto, AlturaM = alturaM, Simbolo = SymbolKind.PontoHidraulico, CamadaPropria = "FLEX-HIDRAULICA",
            Camadas =
            {
                new MeasureLayer("HID-PT-AF", "Ponto de água fria", "un", MeasureRule.Contagem, 1),
                new MeasureLayer("HID-PT-ES", "Ponto de esgoto", "un", MeasureRule.Contagem, 1),
            } };

    // Dispositivos hidráulicos/pluviais: camada de contagem só quando há
    // composição.
    private static ElementType Dispositivo(string id, string nome, double alturaM, string? composicao, string descricaoDaLinha) {
        // Unlike the expression-bodied factories, this one builds the type first so the count
        // layer can be added conditionally to its existing Camadas collection. Every device in the
        // list passes a height of 0.
        ElementType tipo = new() { Id = id, Nome = nome, Especie = ElementKind.Ponto, AlturaM = alturaM, Simbolo = SymbolKind.PontoHidraulico, CamadaPropria = "FLEX-HIDRAULICA" };
        // A null composition leaves Camadas empty, as for HID-TQ and HID-CP. Those devices still
        // carry the hydraulic symbol and the FLEX-HIDRAULICA layer but add nothing to the budget.
        if (composicao is not null) {
            // The row description is passed separately from the type name. The HID-CI layer
            // therefore reads Caixa de inspeção rather than the longer catalog name that ends in
            // (esgoto).
            tipo.Camadas.Add(new MeasureLayer(composicao, descricaoDaLinha, "un", MeasureRule.Contagem, 1));
        }
        return tipo;
    }

    // Pluvial PVC: tipo próprio por diâmetro, medido por metro.
    private static ElementType TuboPluvial(int dn)
        => new()
        {
            Id = InstallationCompositions.TuboPluvialId(dn),
            Nome = $"Tubo pluvial PVC DN {dn}",
            Especie = ElementKind.Rede,
            EspessuraM = dn / 1000.0,
            CamadaPropria = "FLEX-HIDRAULICA",
            Camadas = { new MeasureLayer(InstallationCompositions.TuboPluvialId(dn), $"Tubo PVC pluvial DN {dn}", "m", MeasureRule.Comprimento, 1) },
        };

    // Água fria PVC soldável: tipo próprio por diâmetro, medido por metro.
    private static ElementType TuboAguaFria(int diametroMm)
        => new()
        {
            Id = InstallationCompositions.TuboDeAguaFriaId(diametroMm),
            Nome = $"Tubo de água fria PVC Ø{diametroMm} mm",
            Especie = ElementKind.Rede,
            EspessuraM = diametroMm / 1000.0,
            CamadaPropria = "FLEX-HIDRAULICA",
            Camadas = { new MeasureLayer(InstallationCompositions.TuboDeAguaFriaId(diametroMm), $"Tubo PVC soldável Ø{diametroMm} mm", "m", MeasureRule.Comprimento, 1) },
        };

    // Esgoto PVC: tipo próprio por diâmetro, medido por metro.
    private static ElementType TuboEsgoto(int dn)
        => new()
        {
            Id = InstallationCompositions.TuboDeEsgotoId(dn),
            Nome = $"Tubo de esgoto PVC DN {dn}",
            Especie = ElementKind.Rede,
            EspessuraM = dn / 1000.0,
            CamadaPropria = "FLEX-HIDRAULICA",
            Camadas = { new MeasureLayer(InstallationCompositions.TuboDeEsgotoId(dn), $"Tubo PVC esgoto DN {dn}", "m", MeasureRule.Comprimento, 1) },
        };

    // Eletroduto corrugado: código por diâmetro, medido por metro.
    private static ElementType Duto(int diametroMm)
        => new()
        {
            Id = InstallationCompositions.DutoId(diametroMm),
            Nome = $"Eletroduto Ø{diametroMm} mm",
            Especie = ElementKind.Rede,
            EspessuraM = diametroMm / 1000.0,
            Camadas = { new MeasureLayer(InstallationCompositions.DutoId(diametroMm), $"Eletroduto corrugado Ø{diametroMm} mm", "m", MeasureRule.Comprimento, 1) },
        };

    // Rede de gás: tubo de cobre classe A, medido por metro.
    private static ElementType TuboDeGas(int diametroMm)
        => new()
        {
            Id = InstallationCompositions.TuboDeGasId(diametroMm),
            Nome = $"Tubo de gás Ø{diametroMm} mm",
            Especie = ElementKind.Rede,
            EspessuraM = diametroMm / 1000.0,
            CamadaPropria = "FLEX-GAS",
            Camadas = { new MeasureLayer(InstallationCompositions.TuboDeGasId(diametroMm), $"Tubo de cobre classe A Ø{diametroMm} mm", "m", MeasureRule.Comprimento, 1) },
        };

    // Pilar pré-moldado: volume de artefato + instalação por peça.
    private static ElementType PilarPreMoldado(string chave, double w, double d)
        => new()
        {
            Id = "PIL-PRE-" + chave,
            Nome = $"Pilar pré-moldado {w * 100:0}×{d * 100:0}",
            Especie = ElementKind.Pilar,
            EspessuraM = w, LarguraM = d,
            Camadas =
            {
                new MeasureLayer("PLACAS-CF", "Artefatos de concreto pré-fabricados", "m³", MeasureRule.Volume, 1),
                new MeasureLayer("PLACAS-INST", "Instalação de artefato pré-fabricado", "un", MeasureRule.Contagem, 1),
            },
        };

    /// <summary>
    /// Trusses keep their nominal span in LarguraM, which is the value TesouraParaVao sorts and
    /// compares. Each placed truss counts one unit of its own piece code, one EM09 installation and
    /// two EM19 anchors. The portal entry carries the same EM09 and EM19 layers but no piece code.
    /// </summary>
    private static ElementType Tesoura(string id, string nome, double vaoNominalM, string composicao)
        => new()
        {
            Id = id, Nome = nome, Especie = ElementKind.Tesoura, LarguraM = vaoNominalM,
            Camadas =
            {
                new MeasureLayer(composicao, nome, "un", MeasureRule.Contagem, 1),
                // Instalação da tesoura pronta e dois chumbadores por peça.
                new MeasureLayer("EM09", "Instalação de tesoura metálica", "un", MeasureRule.Contagem, 1),
                new MeasureLayer("EM19", "Chumbador metálico para tesouras", "un", MeasureRule.Contagem, 2),
            },
        };

    /// <summary>Menor tipo de tesoura que cobre o vão (compara o vão nominal).</summary>
    public static ElementType TesouraParaVao(double vaoM)
    {
        // The portal also has ElementKind.Tesoura but sets no LarguraM, so it is filtered out by
        // id and span queries only ever see the four span-rated trusses. Sorting ascending by
        // LarguraM makes the first match the smallest truss that fits. The filtered list is
        // rebuilt on every call.
        var tesouras = Padrao.Where(t => t.Especie == ElementKind.Tesoura && t.Id != IdDoPorticoDeAlmaCheia)
                             .OrderBy(t => t.LarguraM).ToList();
        // The 1e-9 slack lets a span that lands a hair above a nominal value still match it:
        // 10.0000000001 m becomes 9.9999999991 after subtracting, so the 10 m truss is chosen
        // instead of the 15 m one. A span of 9.5 m gives TES-MET-10M, 12 m gives TES-MET-15M, and
        // 0 or a negative span gives TES-MET-9M. Anything over 20 m falls back to tesouras[^1],
        // the 20 m truss, instead of returning null.
        return tesouras.FirstOrDefault(t => t.LarguraM >= vaoM - 1e-9) ?? tesouras[^1];
    }

    /// <summary>
    /// Used by the portal's catalog entry, by PorticoDeAlmaCheia and by the exclusion in
    /// TesouraParaVao, so all three stay in step. Being a const, it is available inside the Padrao
    /// initializer regardless of member order.
    /// </summary>
    public const string IdDoPorticoDeAlmaCheia = "POR-ALMA-CHEIA";

    /// <summary>
    /// Looks the portal up by its constant id on every access. The null-forgiving operator relies
    /// on Padrao holding an entry with that id; removing or renaming that entry would make this
    /// return null.
    /// </summary>
    public static ElementType PorticoDeAlmaCheia
        => Buscar(IdDoPorticoDeAlmaCheia)!;

    /// <summary>
    /// The ordinal, case-sensitive prefix match picks the eight PIL-PRE- entries in catalog order,
    /// from 15×30 up to 40×60, and leaves out the cast-in-place PIL-IL-20. The list is rebuilt on
    /// every read.
    /// </summary>
    public static IReadOnlyList<ElementType> PilaresPreMoldados
        => Padrao.Where(t => t.Id.StartsWith("PIL-PRE-", StringComparison.Ordinal)).ToList();

    /// <summary>
    /// Returns the first entry of the kind, so catalog order sets the default. Parede gives
    /// PAR-ALV-9, Pilar gives PIL-IL-20, Laje gives LAJ-PRE-H12, Piso gives PIS-CER, Cobertura
    /// gives COB-CER, Ponto gives ELE-LUZ-TETO and Rede gives the 20 mm conduit. First throws
    /// InvalidOperationException when no entry has that kind.
    /// </summary>
    public static ElementType PadraoDe(ElementKind especie)
        => Padrao.First(t => t.Especie == especie);

    /// <summary>
    /// Ids are compared with OrdinalIgnoreCase, so pil-pre-15x30 finds PIL-PRE-15X30. An unknown id
    /// returns null rather than throwing. The whole list is scanned linearly on each call, and the
    /// first match wins if two ids differ only in case.
    /// </summary>
    public static ElementType? Buscar(string id)
        => Padrao.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
}
