/*
 * Builds a fixed catalogue of priced reference compositions for building installations once, and
 * offers lookup, id building and JSON export over it. The private Montar routine creates every
 * composition in order through a local helper. That helper stamps each one with the shared group,
 * source text and price-reference flag, and appends the Marca notice to its description. The
 * result is stored in Todas during static initialization. Components come from Produto and
 * Servico, plus small wrappers for recurring boxes, plates and consumables. The public id helpers
 * and CaboId reproduce the id formats hard-coded in Montar. Buscar and CamadaDeCabo therefore find
 * only compositions whose ids match those formats exactly, ignoring case.
 */
namespace NordaVex.Core.Quantities;

/// <summary>
/// Biblioteca de composições de referência para INSTALAÇÕES prediais (elétrica, hidráulica,
/// gás, climatização, rede e automação). Cada composição reúne materiais e mão de obra por
/// "un" (ponto) ou por "m" contínuo. Nos itens lineares a quantidade de material já inclui a
/// perda (+5% tubos e eletrodutos, +8% cabos elétricos, +10% cabos de rede). Os preços são
/// referência de mercado a CONFERIR e podem ser substituídos item a item.
/// </summary>
public static class InstallationCompositions
{
    /// <summary>
    /// Appended after a space to every composition description built in Montar, so each description
    /// ends with this reference-price notice.
    /// </summary>
    public const string Marca = "(preço de referência NordaVex — conferir)";
    /// <summary>
    /// Copied unchanged into the Fonte field of every composition in the catalogue.
    /// </summary>
    public const string Fonte = "referência de mercado, ago/2026 — substituir pelos seus preços";
    public const string Grupo = "Instalações (referência)";
    public const string NomeDoArquivo = "composicoes_instalacoes_nordavex.json";

    /// <summary>
    /// Item code shared by every labour component that Servico creates, whatever the composition.
    /// </summary>
    private const string MaoDeObra = "S014";
    /// <summary>
    /// Hourly rate used as the unit cost of every Servico item, so changing it reprices the labour
    /// of all compositions at once; for example Servico(1.2) carries 1.2 h at 45.00, which is 54.00
    /// of labour.
    /// </summary>
    private const double MaoDeObraHora = 45.00;

    /// <summary>
    /// Public ids of the point compositions and of some per-metre ones. Each string must stay
    /// identical to the id passed to the local helper in Montar, or Buscar with these constants
    /// returns null.
    /// </summary>
    public const string PontoDeLuz = "ELE-PT-LUZ";
    public const string InterruptorSimples = "ELE-PT-INT-S";
    public const string InterruptorDuplo = "ELE-PT-INT-D";
    public const string InterruptorParalelo = "ELE-PT-INT-P";
    public const string TomadaBaixa = "ELE-PT-TOM-B";
    public const string TomadaMedia = "ELE-PT-TOM-M";
    public const string TomadaAlta = "ELE-PT-TOM-A";
    public const string TomadaEspecifica = "ELE-PT-TUE";
    public const string PontoDeAr = "ELE-PT-AR";
    public const string QuadroDe12 = "ELE-QDC-12";
    public const string QuadroDe18 = "ELE-QDC-18";
    public const string PontoDeGas = "GAS-PT";
    public const string InfraDeSplit = "CLI-INFRA-SPLIT";
    public const string PontoDeAguaFria = "HID-PT-AF";
    public const string PontoDeEsgoto = "HID-PT-ES";
    public const string CaixaDeInspecao = "HID-CI";
    public const string CaixaDeGordura = "HID-CG";
    public const string CaixaDeAreia = "HID-CA";
    public const string PontoDeDados = "RED-PT-DADOS";
    public const string PontoDeTv = "RED-PT-TV";
    public const string PontoWifi = "RED-PT-WIFI";
    public const string Rack = "RED-RACK";
    public const string PontoDeCftv = "RED-PT-CFTV";
    public const string PontoDeInterfone = "RED-PT-INTERFONE";
    public const string PontoDeAlarme = "RED-PT-ALARME";
    public const string CaboCat6 = "RED-CABO-CAT6";
    public const string CaboCoaxial = "RED-CABO-RG6";
    public const string ModuloDeAutomacao = "AUT-MODULO";
    public const string SensorDePresenca = "AUT-PRESENCA";
    public const string PontoDeCortina = "AUT-CORTINA";
    public const string CentralDeAutomacao = "AUT-CENTRAL";

    /// <summary>
    /// Labour component whose quantity is the hours spent per unit of the composition (per point or
    /// per metre), priced at the single fixed hourly rate.
    /// </summary>
    private static CompositionItem Servico(double horas) => new()
    {
        Codigo = MaoDeObra,
        Tipo = "servico",
        Descricao = "Mão de obra instalação",
        Unidade = "h",
        CustoUnitario = MaoDeObraHora,
        Quantidade = horas
    };

    /// <summary>
    /// Material component whose quantity defaults to one per composition unit. In linear items a
    /// quantity above one carries the loss allowance, e.g. 1.05 m of pipe per metre installed.
    /// </summary>
    private static CompositionItem Produto(string codigo, string descricao, string unidade, double custo, double qtd = 1.0) => new()
    {
        Codigo = codigo,
        Tipo = "produto",
        Descricao = descricao,
        Unidade = unidade,
        CustoUnitario = custo,
        Quantidade = qtd
    };

    // Peças comuns a várias composições — cada chamada cria uma instância nova, nunca o mesmo
    // objeto compartilhado entre composições.
    private static CompositionItem CaixaOctogonal(double q = 1.0) => Produto("RF001", "Caixa de passagem octogonal 4x4\" PVC", "un", 3.20, q);
    private static CompositionItem Caixa4x2(double q = 1.0) => Produto("RF002", "Caixa de embutir 4x2\" PVC", "un", 2.60, q);
    private static CompositionItem Placa(double q = 1.0) => Produto("RF003", "Placa 4x2\" com suporte", "un", 6.50, q);
    private static CompositionItem Consumiveis(double q = 1.0) => Produto("RF030", "Fita isolante, abraçadeiras e consumíveis", "vb", 4.80, q);

    /// <summary>
    /// Builds the whole catalogue in declaration order, and Todas, the JSON output and Buscar's
    /// first-match scan all follow that order. Ids are expected to be distinct, because Buscar
    /// returns only the first composition with a matching id.
    /// </summary>
    private static List<Composition> Montar()
    {
        // Filled only through the local helper below; each call to it appends exactly one
        // composition.
        var lista = new List<Composition>();
        // Captures lista and wraps each call's components in a new Composition. The spread copies
        // the array into Componentes, so the array literal passed in is not kept as the collection
        // itself.
        void Tu(string id, string descricao, string unidade, CompositionItem[] itens) =>
            lista.Add(new Composition
            {
                Id = id,
                Grupo = Grupo,
                Descricao = $"{descricao} {Marca}",
                Unidade = unidade,
                PrecoDeReferencia = true,
                Fonte = Fonte,
                Componentes = [.. itens]
            });

        // --- Pontos de luz/interruptor/tomada/ar (elétrica de pontos) ---
        Tu(PontoDeLuz, "Ponto de luz no teto — caixa, soquete e conexões", "un",
        [
            CaixaOctogonal(),
            Produto("RF008", "Receptáculo/soquete E27", "un", 5.40),
            Produto("RF009", "Conector de emenda tipo borne 3 vias", "un", 1.90, 2),
            Consumiveis(),
            Servico(1.2)
        ]);
        Tu(InterruptorSimples, "Ponto de interruptor simples 10 A", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF004", "Módulo interruptor simples 10 A", "un", 9.80),
            Consumiveis(0.5),
            Servico(0.8)
        ]);
        // Two keys are priced as two single-switch modules (quantity 2 of RF004) in one box and
        // plate, with slightly more labour than the single switch.
        Tu(InterruptorDuplo, "Ponto de interruptor 2 teclas 10 A", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF004", "Módulo interruptor simples 10 A", "un", 9.80, 2),
            Consumiveis(0.5),
            Servico(0.9)
        ]);
        Tu(InterruptorParalelo, "Ponto de interruptor paralelo (three-way) 10 A", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF005", "Módulo interruptor paralelo 10 A", "un", 13.50),
            Consumiveis(0.5),
            Servico(1.0)
        ]);
        // The low, medium and high outlet compositions have identical components and labour; only
        // the mounting height in the description differs, so all three price the same.
        Tu(TomadaBaixa, "Ponto de tomada 2P+T 10 A — baixa (h = 0,30 m)", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF006", "Módulo tomada 2P+T 10 A", "un", 11.20),
            Consumiveis(0.5),
            Servico(0.8)
        ]);
        Tu(TomadaMedia, "Ponto de tomada 2P+T 10 A — média (h = 1,10 m)", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF006", "Módulo tomada 2P+T 10 A", "un", 11.20),
            Consumiveis(0.5),
            Servico(0.8)
        ]);
        Tu(TomadaAlta, "Ponto de tomada 2P+T 10 A — alta (h = 2,00 m)", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF006", "Módulo tomada 2P+T 10 A", "un", 11.20),
            Consumiveis(0.5),
            Servico(0.8)
        ]);
        Tu(TomadaEspecifica, "Ponto de tomada de uso específico 2P+T 20 A", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF007", "Módulo tomada 2P+T 20 A", "un", 16.90),
            Consumiveis(0.5),
            Servico(1.0)
        ]);
        // The drain tube here is a fixed 3 m per point, not a per-metre quantity with loss. The
        // same RF027 code and price also appear in the split infrastructure below, so a price
        // change has to be made in both places.
        Tu(PontoDeAr, "Ponto de ar-condicionado — tomada 20 A, dreno e passagem", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF007", "Módulo tomada 2P+T 20 A", "un", 16.90),
            Produto("RF027", "Tubo de dreno PVC 25 mm com isolamento", "m", 7.40, 3),
            Consumiveis(),
            Servico(2.5)
        ]);
        // Refrigerant pipe pair and drain are both fixed at 3 m per split unit, so longer runs are
        // not reflected in this per-unit composition.
        Tu(InfraDeSplit, "Infraestrutura frigorígena de split — par de tubos e suporte", "un",
        [
            Produto("RF028", "Par de tubos de cobre isolados 1/4\" + 3/8\"", "m", 58.00, 3),
            Produto("RF029", "Suporte metálico para condensadora", "un", 62.00),
            Produto("RF027", "Tubo de dreno PVC 25 mm com isolamento", "m", 7.40, 3),
            Consumiveis(),
            Servico(3.0)
        ]);

        // --- Elétrica geral — eletrodutos, cabos, quadros e disjuntores ---
        // Eletrodutos e cabos têm uma composição por diâmetro/seção, permitindo preço diferente
        // por bitola.
        Tu($"ELE-DUTO-20", "Eletroduto corrugado Ø20 mm embutido", "m",
        [
            Produto("RF010", "Eletroduto corrugado 20 mm", "m", 1.95, 1.05),
            Servico(0.15)
        ]);
        // This literal id has to keep the exact form DutoId builds, so that DutoId(25) yields this
        // string and Buscar finds it.
        Tu($"ELE-DUTO-25", "Eletroduto corrugado Ø25 mm embutido", "m",
        [
            Produto("P145", "Eletroduto corrugado amarelo 25mm", "m", 2.72, 1.05),
            Servico(0.15)
        ]);
        Tu($"ELE-DUTO-32", "Eletroduto corrugado Ø32 mm embutido", "m",
        [
            Produto("RF011", "Eletroduto corrugado 32 mm", "m", 4.60, 1.05),
            Servico(0.18)
        ]);
        // CaboId scales the section by ten, so 1.5 mm² becomes ELE-CABO-15 and 2.5 mm² becomes
        // ELE-CABO-25. The quantity 1.08 m per metre carries the 8% cable loss. Every section
        // declared here is also listed in SecoesDeCabo, which is what lets CamadaDeCabo return a
        // layer for it.
        Tu(CaboId(1.5), "Cabo flexível 750 V 1,5 mm²", "m",
        [
            Produto("RF012", "Cabo flexível 750V 1,5 mm²", "m", 1.35, 1.08),
            Servico(0.05)
        ]);
        Tu(CaboId(2.5), "Cabo flexível 750 V 2,5 mm²", "m",
        [
            Produto("RF013", "Cabo flexível 750V 2,5 mm²", "m", 2.15, 1.08),
            Servico(0.05)
        ]);
        Tu(CaboId(4), "Cabo flexível 750 V 4 mm²", "m",
        [
            Produto("RF014", "Cabo flexível 750V 4 mm²", "m", 3.40, 1.08),
            Servico(0.06)
        ]);
        Tu(CaboId(6), "Cabo flexível 750 V 6 mm²", "m",
        [
            Produto("RF015", "Cabo flexível 750V 6 mm²", "m", 5.10, 1.08),
            Servico(0.06)
        ]);
        Tu(CaboId(10), "Cabo flexível 750 V 10 mm²", "m",
        [
            Produto("RF016", "Cabo flexível 750V 10 mm²", "m", 8.60, 1.08),
            Servico(0.07)
        ]);
        Tu(QuadroDe12, "Quadro de distribuição de embutir — 12 disjuntores", "un",
        [
            Produto("RF017", "Quadro de distribuição embutir 12 disjuntores", "un", 168.00),
            Consumiveis(),
            Servico(3.0)
        ]);
        Tu(QuadroDe18, "Quadro de distribuição de embutir — 18 disjuntores", "un",
        [
            Produto("RF018", "Quadro de distribuição embutir 18 disjuntores", "un", 235.00),
            Consumiveis(),
            Servico(3.5)
        ]);
        // Breakers and protection devices are priced per unit with only the device and its labour,
        // without boxes or consumables.
        Tu("ELE-DISJ-UNI", "Disjuntor unipolar DIN 10 a 32 A", "un",
        [
            Produto("RF019", "Disjuntor unipolar DIN 10-32 A", "un", 14.50),
            Servico(0.3)
        ]);
        Tu("ELE-DISJ-BIP", "Disjuntor bipolar DIN 25 a 40 A", "un",
        [
            Produto("RF020", "Disjuntor bipolar DIN 25-40 A", "un", 42.00),
            Servico(0.4)
        ]);
        Tu("ELE-DISJ-DR", "Dispositivo DR bipolar 40 A / 30 mA", "un",
        [
            Produto("RF021", "Dispositivo DR bipolar 40 A 30 mA", "un", 118.00),
            Servico(0.5)
        ]);
        Tu("ELE-DPS", "Protetor de surto DPS classe II 275 V / 20 kA", "un",
        [
            Produto("RF022", "DPS classe II 275V 20kA", "un", 46.00),
            Servico(0.4)
        ]);

        // --- Gás ---
        Tu(PontoDeGas, "Ponto de gás — registro esfera e conexões", "un",
        [
            Produto("RF023", "Registro esfera para gás 1/2\"", "un", 38.00),
            Produto("RF026", "Conexões e solda para gás (por ponto)", "vb", 24.00),
            Servico(1.5)
        ]);
        // Gas tube ids follow TuboDeGasId, with the diameter appended directly after CU and no
        // separator, e.g. TuboDeGasId(15) gives GAS-TUBO-CU15.
        Tu($"GAS-TUBO-CU15", "Tubo de cobre classe A Ø15 mm para gás", "m",
        [
            Produto("RF024", "Tubo de cobre classe A 15 mm", "m", 42.00, 1.05),
            Servico(0.4)
        ]);
        Tu($"GAS-TUBO-CU22", "Tubo de cobre classe A Ø22 mm para gás", "m",
        [
            Produto("RF025", "Tubo de cobre classe A 22 mm", "m", 68.00, 1.05),
            Servico(0.5)
        ]);

        // --- Hidráulica ---
        Tu(PontoDeAguaFria, "Ponto de água fria — registro e conexões", "un",
        [
            Produto("RF031", "Registro, adaptadores e conexões de água fria (por ponto)", "vb", 46.00),
            Servico(1.2)
        ]);
        Tu(PontoDeEsgoto, "Ponto de esgoto — sifão, caixa/ralo e conexões", "un",
        [
            Produto("RF032", "Sifão, ralo e conexões de esgoto (por ponto)", "vb", 38.00),
            Servico(1.0)
        ]);
        // Cold-water pipe ids match TuboDeAguaFriaId; only 25, 32 and 40 mm exist, each with 1.05
        // m of pipe per metre for the 5% loss.
        Tu($"HID-AF-25", "Tubo PVC soldável Ø25 mm para água fria", "m",
        [
            Produto("RF033", "Tubo PVC soldável 25 mm", "m", 6.50, 1.05),
            Servico(0.3)
        ]);
        Tu($"HID-AF-32", "Tubo PVC soldável Ø32 mm para água fria", "m",
        [
            Produto("RF034", "Tubo PVC soldável 32 mm", "m", 9.80, 1.05),
            Servico(0.35)
        ]);
        Tu($"HID-AF-40", "Tubo PVC soldável Ø40 mm para água fria", "m",
        [
            Produto("RF035", "Tubo PVC soldável 40 mm", "m", 17.00, 1.05),
            Servico(0.4)
        ]);
        Tu($"HID-ES-40", "Tubo PVC esgoto DN 40", "m",
        [
            Produto("RF036", "Tubo PVC esgoto série normal DN 40", "m", 8.50, 1.05),
            Servico(0.3)
        ]);
        Tu($"HID-ES-50", "Tubo PVC esgoto DN 50", "m",
        [
            Produto("RF037", "Tubo PVC esgoto série normal DN 50", "m", 11.50, 1.05),
            Servico(0.35)
        ]);
        Tu($"HID-ES-100", "Tubo PVC esgoto DN 100", "m",
        [
            Produto("RF038", "Tubo PVC esgoto série normal DN 100", "m", 24.00, 1.05),
            Servico(0.5)
        ]);
        // DN 75 sewer pipe is declared after DN 100, so it appears after it in Todas and in the
        // JSON output; lookup by id is not affected by the position.
        Tu($"HID-ES-75", "Tubo PVC esgoto DN 75", "m",
        [
            Produto("RF056", "Tubo PVC esgoto série normal DN 75", "m", 16.50, 1.05),
            Servico(0.4)
        ]);
        // Inspection, grease and sand boxes are each priced as one lump product per box plus
        // labour, with no separate consumables.
        Tu(CaixaDeInspecao, "Caixa de inspeção 60 × 60 cm em alvenaria, com tampa", "un",
        [
            Produto("RF051", "Caixa de inspeção 60x60 cm em alvenaria, fundo, revestimento e tampa", "un", 185.00),
            Servico(3.0)
        ]);
        Tu(CaixaDeGordura, "Caixa de gordura simples (cilíndrica, ø 40 cm)", "un",
        [
            Produto("RF052", "Caixa de gordura simples em PVC ou concreto, com tampa", "un", 165.00),
            Servico(2.0)
        ]);
        Tu(CaixaDeAreia, "Caixa de areia 40 × 40 cm, com grelha", "un",
        [
            Produto("RF053", "Caixa de areia (pluvial) 40x40 cm em alvenaria, com grelha", "un", 120.00),
            Servico(2.5)
        ]);
        // Stormwater ids use the HID-PL prefix that TuboPluvialId builds. DN 75 and DN 100 have
        // the same material price as the sewer pipes of the same size but their own product codes.
        Tu($"HID-PL-75", "Tubo PVC pluvial DN 75", "m",
        [
            Produto("RF054", "Tubo PVC pluvial/esgoto série normal DN 75", "m", 16.50, 1.05),
            Servico(0.4)
        ]);
        Tu($"HID-PL-100", "Tubo PVC pluvial DN 100", "m",
        [
            Produto("RF055", "Tubo PVC pluvial/esgoto série normal DN 100", "m", 24.00, 1.05),
            Servico(0.5)
        ]);
        Tu($"HID-PL-150", "Tubo PVC pluvial DN 150", "m",
        [
            Produto("RF057", "Tubo PVC pluvial/esgoto série normal DN 150", "m", 58.00, 1.05),
            Servico(0.7)
        ]);

        // --- Rede/infraestrutura de TI ---
        Tu(PontoDeDados, "Ponto de dados RJ45 Cat6 — caixa, módulo e espelho", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF040", "Módulo tomada RJ45 Cat6 fêmea", "un", 19.50),
            Consumiveis(0.5),
            Servico(1.0)
        ]);
        Tu(PontoDeTv, "Ponto de TV — caixa, módulo coaxial e espelho", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF041", "Módulo tomada coaxial TV", "un", 12.80),
            Consumiveis(0.5),
            Servico(0.8)
        ]);
        // This and several points below exclude the device itself, as their descriptions state,
        // and price only the box, support or connectors and the labour.
        Tu(PontoWifi, "Ponto de acesso Wi-Fi — caixa de passagem e suporte (sem o equipamento)", "un",
        [
            CaixaOctogonal(),
            Produto("RF042", "Suporte de parede/teto para ponto de acesso", "un", 21.00),
            Consumiveis(0.5),
            Servico(1.0)
        ]);
        // The rack is a single per-unit composition; patch panel and power strip are fixed parts
        // of it, not separate compositions.
        Tu(Rack, "Rack de parede 6U com patch panel de 12 portas e organizador", "un",
        [
            Produto("RF043", "Rack de parede 6U com patch panel 12 portas", "un", 430.00),
            Produto("RF044", "Régua de tomadas para rack (6 tomadas)", "un", 68.00),
            Consumiveis(),
            Servico(3.0)
        ]);
        Tu(PontoDeCftv, "Ponto de câmera de CFTV — caixa e conectores (sem a câmera)", "un",
        [
            CaixaOctogonal(),
            Produto("RF045", "Conectores e fonte de alimentação do ponto de câmera", "vb", 34.00),
            Consumiveis(0.5),
            Servico(1.2)
        ]);
        // Intercom and alarm points have identical components and labour, so both price the same.
        Tu(PontoDeInterfone, "Ponto de interfone — caixa e espelho (sem o aparelho)", "un",
        [
            Caixa4x2(),
            Placa(),
            Consumiveis(0.5),
            Servico(0.8)
        ]);
        Tu(PontoDeAlarme, "Ponto de sensor de alarme — caixa e espelho (sem o sensor)", "un",
        [
            Caixa4x2(),
            Placa(),
            Consumiveis(0.5),
            Servico(0.8)
        ]);
        // Network cables carry 1.10 m of cable per metre installed, the 10% loss for network
        // cabling.
        Tu(CaboCat6, "Cabo UTP Cat6 4 pares", "m",
        [
            Produto("RF046", "Cabo UTP Cat6 4 pares", "m", 3.60, 1.10),
            Servico(0.05)
        ]);
        Tu(CaboCoaxial, "Cabo coaxial RG6", "m",
        [
            Produto("RF047", "Cabo coaxial RG6", "m", 2.90, 1.10),
            Servico(0.04)
        ]);

        // --- Automação ---
        Tu(ModuloDeAutomacao, "Módulo de automação (relé/dimmer) — caixa, módulo e espelho", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF048", "Módulo de automação 1 canal (relé ou dimmer)", "un", 96.00),
            Consumiveis(0.5),
            Servico(1.0)
        ]);
        Tu(SensorDePresenca, "Sensor de presença — caixa e sensor", "un",
        [
            CaixaOctogonal(),
            Produto("RF049", "Sensor de presença de teto", "un", 58.00),
            Consumiveis(0.5),
            Servico(0.8)
        ]);
        // Reuses the 10 A outlet module code and price from the outlet points, so changing that
        // module's price means editing it here as well.
        Tu(PontoDeCortina, "Ponto de motor de cortina — caixa, tomada e eletroduto (sem o motor)", "un",
        [
            Caixa4x2(),
            Placa(),
            Produto("RF006", "Módulo tomada 2P+T 10 A", "un", 11.20),
            Consumiveis(0.5),
            Servico(1.2)
        ]);
        // Priced as a single enclosure with power supply plus consumables and labour, without
        // boxes from the shared helpers.
        Tu(CentralDeAutomacao, "Central de automação — caixa e fonte (sem a central)", "un",
        [
            Produto("RF050", "Caixa de embutir 30x30 cm com fonte 12 V", "un", 145.00),
            Consumiveis(),
            Servico(2.0)
        ]);

        // Returned as built; Todas exposes it only through the read-only list interface.
        return lista;
    }

    /// <summary>Id da composição de eletroduto do diâmetro informado (mm).</summary>
    public static string DutoId(int diametroMm) => $"ELE-DUTO-{diametroMm}";
    /// <summary>
    /// These helpers only format ids. A size without a composition, such as TuboDeEsgotoId(60),
    /// still yields an id, and Buscar returns null for it.
    /// </summary>
    public static string TuboDeAguaFriaId(int diametroMm) => $"HID-AF-{diametroMm}";
    public static string TuboDeEsgotoId(int dn) => $"HID-ES-{dn}";
    public static string TuboPluvialId(int dn) => $"HID-PL-{dn}";
    public static string TuboDeGasId(int diametroMm) => $"GAS-TUBO-CU{diametroMm}";

    /// <summary>
    /// Rounds section × 10 to an integer with Math.Round's default midpoint-to-even rule, so 1.5
    /// gives 15 and 10 gives 100. Sections closer than 0.05 mm² to each other map to the same id.
    /// </summary>
    public static string CaboId(double secaoMm2) => $"ELE-CABO-{(int)Math.Round(secaoMm2 * 10)}";

    /// <summary>Seções de cabo (mm²) que têm composição nesta biblioteca.</summary>
    public static IReadOnlyList<double> SecoesDeCabo { get; } = [1.5, 2.5, 4, 6, 10];

    /// <summary>Camada de medição por comprimento do cabo flexível da seção informada —
    /// <see langword="null"/> quando a seção não consta em <see cref="SecoesDeCabo"/>.</summary>
    public static NordaVex.Core.Building.MeasureLayer? CamadaDeCabo(double secaoMm2)
    {
        // Matches within 1e-6, so a computed value like 1.5000000001 still finds 1.5. When nothing
        // matches, FirstOrDefault returns 0.0 instead of throwing.
        var secao = SecoesDeCabo.FirstOrDefault(s => Math.Abs(s - secaoMm2) < 1e-6);
        // Catches the 0.0 default from a missed match. Every listed section is positive, so a real
        // match never lands here.
        if (secao <= 0) return null;
        // The id comes from the listed section, not the caller's value. The name is formatted with
        // the current culture's decimal separator and no trailing zero, so 1.5 reads 1,5 or 1.5
        // depending on culture, and 10 reads 10.
        return new NordaVex.Core.Building.MeasureLayer(CaboId(secao), $"Cabo flexível {secao:0.#} mm²", "m",
            NordaVex.Core.Building.MeasureRule.Comprimento);
    }

    /// <summary>Todas as composições de instalação desta biblioteca (construídas uma vez).</summary>
    public static IReadOnlyList<Composition> Todas { get; } = Montar();

    /// <summary>Composição pelo id (case-insensitive), ou <see langword="null"/>.</summary>
    public static Composition? Buscar(string id) =>
        Todas.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Biblioteca inteira serializada como JSON indentado.</summary>
    public static string ParaJson() => System.Text.Json.JsonSerializer.Serialize(Todas,
        new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}
