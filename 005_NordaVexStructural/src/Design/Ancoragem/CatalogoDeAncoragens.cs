/*
 * Builds the built-in anchor catalogue from data tables written in code and merges it with a JSON
 * catalogue the engineer keeps on disk. Each product family is assembled by its own builder, which
 * converts table rows (millimetres, kilogram-force, kgf·m) into ProdutoDeAncoragem records in
 * metres, kN and N·m. Each builder sits behind a Lazy, so it runs on first access to its public
 * list. DeFabrica concatenates every family into one list. Ler overlays the saved file on that
 * list by Id, and Gravar writes back only what differs from it; both use the same Formato options.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Catálogo de chumbadores: os produtos de fábrica gravados em código e a
/// leitura/gravação do catálogo do engenheiro (JSON em disco), que complementa
/// e sobrepõe os de fábrica.
/// </summary>
public static class CatalogoDeAncoragens
{
    #region Chumbador Parabolt (Indufix)

    /// <summary>
    /// Kilonewtons per kilogram-force: every load is multiplied by it. Torques use Kgf·1000, which
    /// gives N·m; for example, 0.7 kgf·m × 0.00980665 × 1000 ≈ 6.86 N·m.
    /// </summary>
    private const double Kgf = 0.00980665;

    /// <summary>Limite de escoamento das barras HBR A36 das fichas da Hard (MPa).</summary>
    private const double FykDaBarraHard = 250;

    /// <summary>Limite de ruptura das barras HBR A36 das fichas da Hard (MPa).</summary>
    private const double FukDaBarraHard = 520;

    /// <summary>
    /// Shared note prefix for the products built through TabelaDaIndufix. The chemical and sleeve
    /// builders each append a sentence specific to their own assumptions.
    /// </summary>
    private const string ObservacaoDaIndufix =
        "Cargas últimas médias de ensaio em concreto de 30 MPa (catálogo Chumbadores Indufix), " +
        "divididas pelo fator da pág. 33 pelo tipo de carga (estática 4, variável 7, choque 10, " +
        "dinâmica 15). Abaixo de 30 MPa a carga cai por √(fck/30) e a espessura mínima do " +
        "concreto é 2·hef (hipóteses do programa).";

    /// <summary>
    /// Built on first read of Parabolt, so the tables below cost nothing until the catalogue is
    /// used.
    /// </summary>
    private static readonly Lazy<List<ProdutoDeAncoragem>> _parabolt =
        new(MontarParabolt);

    /// <summary>Chumbadores Parabolt PB da Indufix.</summary>
    public static IReadOnlyList<ProdutoDeAncoragem> Parabolt => _parabolt.Value;

    /// <summary>
    /// Cargas últimas do ensaio, divididas pelo fator da pág. 33 do catálogo pelo
    /// tipo de carga (vide <see cref="FatoresDaIndufix"/>).
    /// </summary>
    private static List<ProdutoDeAncoragem> MontarParabolt()
    {
        // rosca, diâmetro em polegadas, broca mm, (furo, hef, espaçamento s, borda c em mm,
        // tração última em Kgf), corte último (Kgf), torque (Kgf·m), chave.
        var barras = new (string Bitola, double Polegadas, double Diametro, (double Furo, double Hef, double S, double C, double Nu)[] Lin, double Vu, double Torque, string Chave)[]
        {
            ("1/4\"",   0.25,   6.5, [(40, 35, 70, 53, 920), (55, 50, 100, 75, 1070)],
                795,   0.7, "7/16\""),
            ("5/16\"",  0.3125, 8.0, [(50, 40, 80, 60, 1610), (65, 55, 110, 83, 1840)],
                1195,  1.8, "1/2\""),
            ("3/8\"",   0.375,  9.5, [(60, 50, 100, 75, 2210), (75, 65, 130, 98, 2730)],
                1955,  3.0, "9/16\""),
            ("1/2\"",   0.5,    13,  [(75, 60, 120, 90, 3530), (95, 80, 160, 120, 4900)],
                3470,  6.0, "3/4\""),
            ("5/8\"",   0.625,  16,  [(85, 70, 140, 105, 5140), (135, 120, 240, 180, 6750)],
                4815,  12,  "15/16\""),
            ("3/4\"",   0.75,   19,  [(100, 80, 160, 120, 5830), (140, 120, 240, 180, 9460)],
                7630,  30,  "1.1/8\""),
            ("7/8\"",   0.875,  22,  [(120, 95, 190, 143, 9550), (160, 135, 270, 203, 12690)],
                8655,  35,  "1.5/16\""),
            ("1\"",     1,      26,  [(130, 100, 200, 150, 12345), (200, 170, 340, 255, 17690)],
                12300, 40,  "1.1/2\""),
        };

        // Each size yields one product per embedment row, so the eight sizes with two rows each
        // give sixteen products.
        var lista = new List<ProdutoDeAncoragem>();
        // b.Diametro is the drill size in mm, while b.Polegadas is the nominal thread size; the
        // two are converted separately.
        foreach (var b in barras)
        {
            // Spacing, edge distance and tension differ per embedment row, while shear, torque and
            // wrench are shared by the size.
            foreach (var l in b.Lin)
            {
                // The Id strips quotes and turns slashes into hyphens, so 1/4" with hef 35 ends in
                // "-1-4-hef35". The hole in the base plate is drill + 1.5 mm. The concrete
                // thickness is max(2·hef, 100 mm): hef 35 gives 100 mm, and hef 120 gives 240 mm.
                // The table holds one point at fck 30 MPa, valid over the band 0–100.
                lista.Add(new ProdutoDeAncoragem
                {
                    Id = $"parabolt-{b.Bitola.Replace("\"", "").Replace("/", "-")}-hef{l.Hef:0}",
                    Fabricante = "Indufix",
                    Linha = "Parabolt PB",
                    Modelo = $"{b.Bitola} hef {l.Hef:0}",
                    Tipo = TipoDeChumbador.Mecanico,
                    Diametro = b.Polegadas * 0.0254,
                    DiametroExterno = b.Diametro / 1000,
                    DiametroDaBroca = b.Diametro / 1000,
                    ProfundidadeDoFuro = l.Furo / 1000,
                    Hef = l.Hef / 1000,
                    FuroNaChapa = (b.Diametro + 1.5) / 1000,
                    EspessuraMinimaDoConcreto = Math.Max(2 * l.Hef, 100.0) / 1000,
                    EspacamentoMinimo = l.S / 1000,
                    BordaMinima = l.C / 1000,
                    GamaInst = 1.2,
                    SoNaoFissurado = true,
                    TorqueNm = b.Torque * Kgf * 1000,
                    Chave = b.Chave,
                    Observacao =
                        "Cargas últimas médias de ensaio em concreto de 30 MPa (ficha Indufix), " +
                        "divididas pelo fator da pág. 33 do catálogo pelo tipo de carga (estática 4, " +
                        "variável 7, choque 10, dinâmica 15). Espessura mínima do concreto 2·hef: " +
                        "hipótese do programa (a ficha não dá).",
                    DeFabrica = true,
                    Tabela = new TabelaDoFabricante
                    {
                        CargasUltimas = true,
                        CoeficienteDeSeguranca = 4,
                        CoeficientePorTipoDeCarga = FatoresDaIndufix,
                        CoeficienteDaFicha = true,
                        EscalarAbaixoDoMenorFck = true,
                        LimiteDaInteracao = 1,
                        InteracaoDaFicha = false,
                        Faixas = [
                            new FaixaDaTabela(0, 100, "", [
                                new PontoDaTabela(30, l.Nu * Kgf, b.Vu * Kgf)])
                        ],
                        Fonte = "Chumbador PB Parabolt, Indufix",
                    },
                });
            }
        }

        // Returned as a List but exposed only as IReadOnlyList through the public property.
        return lista;
    }

    #endregion

    #region Chumbador Hardbolt — fichas BT-10-45015 (aço carbono) e BT-10-45016 (inox)

    /// <summary>
    /// Carbon and stainless builders are kept in separate Lazy fields, so reading one list does not
    /// build the other.
    /// </summary>
    private static readonly Lazy<List<ProdutoDeAncoragem>> _carbono = new(MontarHardbolt);
    /// <summary>
    /// The stainless builder reads Distancias[8] directly, so size 8 must stay in that dictionary.
    /// </summary>
    private static readonly Lazy<List<ProdutoDeAncoragem>> _inox = new(MontarHardboltInox);

    /// <summary>Parafuso para concreto Hard, aço carbono — ficha BT-10-45015.</summary>
    public static IReadOnlyList<ProdutoDeAncoragem> HardboltCarbono => _carbono.Value;

    /// <summary>Parafuso para concreto Hard, aço inox — ficha BT-10-45016.</summary>
    public static IReadOnlyList<ProdutoDeAncoragem> HardboltInox => _inox.Value;

    /// <summary>Bitolas (mm) das colunas das tabelas de fatores das fichas.</summary>
    private static readonly int[] Bitolas = [6, 8, 10, 12, 16];

    /// <summary>Fatores de redução por distância (mm), uma coluna por bitola.</summary>
    private static readonly (double Mm, double[] V)[] Tab4EspacTracao =
    [
        (25, [0.50, double.NaN, double.NaN, double.NaN, double.NaN]),
        (35, [0.58, 0.50, double.NaN, double.NaN, double.NaN]),
        (40, [0.63, 0.54, 0.50, double.NaN, double.NaN]),
        (50, [0.75, 0.62, 0.58, 0.50, double.NaN]),
        (60, [0.88, 0.75, 0.67, 0.56, 0.50]),
        (75, [1.00, 0.83, 0.75, 0.63, 0.55]),
        (95, [double.NaN, 1.00, 0.87, 0.73, 0.64]),
        (110, [double.NaN, double.NaN, 1.00, 0.81, 0.70]),
        (125, [double.NaN, double.NaN, double.NaN, 0.88, 0.76]),
        (150, [double.NaN, double.NaN, double.NaN, 1.00, 0.85]),
        (185, [double.NaN, double.NaN, double.NaN, double.NaN, 1.00]),
    ];

    /// <summary>
    /// Shear reduction factors for anchor spacing, in the same layout as the tension spacing table:
    /// rows are distances in mm and columns follow Bitolas. Every column starts at 0.75 and reaches
    /// 1.00 at its largest valid distance; NaN marks distances outside that size's range.
    /// </summary>
    private static readonly (double Mm, double[] V)[] Tab5EspacCorte =
    [
        (25, [0.75, double.NaN, double.NaN, double.NaN, double.NaN]),
        (35, [0.79, 0.75, double.NaN, double.NaN, double.NaN]),
        (40, [0.81, 0.77, 0.75, double.NaN, double.NaN]),
        (50, [0.88, 0.81, 0.79, 0.75, double.NaN]),
        (60, [0.94, 0.88, 0.83, 0.78, 0.75]),
        (75, [1.00, 0.92, 0.88, 0.81, 0.78]),
        (95, [double.NaN, 1.00, 0.94, 0.87, 0.82]),
        (110, [double.NaN, double.NaN, 1.00, 0.91, 0.85]),
        (125, [double.NaN, double.NaN, double.NaN, 0.94, 0.88]),
        (150, [double.NaN, double.NaN, double.NaN, 1.00, 0.93]),
        (185, [double.NaN, double.NaN, double.NaN, double.NaN, 1.00]),
    ];

    /// <summary>
    /// Tension reduction factors for edge distance. Each size's column starts at 0.70 and ends at
    /// 1.00. Rows are not evenly spaced, and NaN cells are skipped by Coluna.
    /// </summary>
    private static readonly (double Mm, double[] V)[] Tab6BordaTracao =
    [
        (20, [0.70, double.NaN, double.NaN, double.NaN, double.NaN]),
        (25, [0.75, 0.70, double.NaN, double.NaN, double.NaN]),
        (30, [0.79, 0.74, 0.70, double.NaN, double.NaN]),
        (40, [0.88, 0.81, 0.76, 0.70, double.NaN]),
        (45, [0.97, 0.85, 0.82, 0.75, 0.70]),
        (50, [1.00, 0.89, 0.84, 0.76, 0.71]),
        (55, [double.NaN, 1.00, 0.88, 0.79, 0.74]),
        (65, [double.NaN, double.NaN, 0.94, 0.84, 0.78]),
        (75, [double.NaN, double.NaN, 1.00, 0.88, 0.81]),
        (95, [double.NaN, double.NaN, double.NaN, 0.95, 0.88]),
        (100, [double.NaN, double.NaN, double.NaN, 1.00, 0.90]),
        (150, [double.NaN, double.NaN, double.NaN, double.NaN, 1.00]),
    ];

    /// <summary>
    /// Shear reduction factors for edge distance. Every column starts at 0.15 and reaches 1.00, so
    /// shear near an edge is cut much harder than tension is.
    /// </summary>
    private static readonly (double Mm, double[] V)[] Tab7BordaCorte =
    [
        (20, [0.15, double.NaN, double.NaN, double.NaN, double.NaN]),
        (25, [0.22, 0.15, double.NaN, double.NaN, double.NaN]),
        (30, [0.29, 0.21, 0.15, double.NaN, double.NaN]),
        (40, [0.43, 0.33, 0.24, 0.15, double.NaN]),
        (45, [0.58, 0.39, 0.34, 0.22, 0.15]),
        (55, [0.72, 0.52, 0.43, 0.29, 0.21]),
        (60, [0.79, 0.58, 0.48, 0.33, 0.24]),
        (75, [1.00, 0.76, 0.62, 0.43, 0.32]),
        (95, [double.NaN, 1.00, 0.81, 0.60, 0.45]),
        (110, [double.NaN, double.NaN, 1.00, 0.72, 0.55]),
        (150, [double.NaN, double.NaN, double.NaN, 1.00, 0.77]),
        (185, [double.NaN, double.NaN, double.NaN, double.NaN, 1.00]),
    ];

    /// <summary>
    /// Distâncias (mm) por bitola: espaçamento mínimo, espaçamento crítico, borda
    /// crítica na tração, borda mínima e borda crítica no corte.
    /// </summary>
    private static readonly Dictionary<int, (double SMin, double Scr, double Ccr, double CMin, double CcrCorte)> Distancias = new()
    {
        [6] = (25, 75, 50, 20, 75),
        [8] = (35, 95, 65, 25, 95),
        [10] = (40, 110, 75, 30, 110),
        [12] = (50, 150, 100, 45, 150),
        [16] = (60, 185, 150, 55, 185),
    };

    /// <summary>Uma coluna da tabela da ficha (uma bitola), com a distância em metros.</summary>
    private static IReadOnlyList<PontoDeFator> Coluna(
        (double Mm, double[] V)[] tabela, int bitola)
    {
        // The column index comes from the position of the size in Bitolas. A size missing from
        // Bitolas gives -1, and indexing V with it throws. The tables therefore only work for 6,
        // 8, 10, 12 and 16.
        var i = Array.IndexOf(Bitolas, bitola);
        // NaN cells are dropped and distances go from mm to metres. For size 12 in the tension
        // spacing table, the 25–40 mm rows vanish and the column begins at (0.050, 0.50) and ends
        // at (0.150, 1.00).
        return tabela
            .Where(l => !double.IsNaN(l.V[i]))
            .Select(l => new PontoDeFator(l.Mm / 1000, l.V[i]))
            .ToList();
    }

    /// <summary>
    /// Tabela de cargas admissíveis de um Hardbolt, com os fatores de espaçamento e
    /// borda da bitola.
    /// </summary>
    private static TabelaDoFabricante TabelaHardbolt(int bitola,
        IReadOnlyList<FaixaDaTabela> faixas, string fonte)
    {
        // Indexing the dictionary throws KeyNotFoundException for a size it does not hold, so
        // callers must pass a listed size.
        var d = Distancias[bitola];
        // The sheet loads are allowable values (CargasUltimas false) with safety factor 4, and the
        // tension–shear interaction limit is 1.2. The critical spacing is the same for tension and
        // shear. The critical edge differs: Ccr for tension, CcrCorte for shear.
        return new TabelaDoFabricante
        {
            CargasUltimas = false,
            CoeficienteDeSeguranca = 4,
            CoeficienteDaFicha = true,
            EscalarAbaixoDoMenorFck = false,
            LimiteDaInteracao = 1.2,
            InteracaoDaFicha = true,
            Faixas = faixas,
            EspacamentoTracao = Coluna(Tab4EspacTracao, bitola),
            EspacamentoCorte = Coluna(Tab5EspacCorte, bitola),
            BordaTracao = Coluna(Tab6BordaTracao, bitola),
            BordaCorte = Coluna(Tab7BordaCorte, bitola),
            ScrTracao = d.Scr / 1000,
            ScrCorte = d.Scr / 1000,
            CcrTracao = d.Ccr / 1000,
            CcrCorte = d.CcrCorte / 1000,
            Fonte = fonte,
        };
    }

    /// <summary>Parafusos Hardbolt de aço carbono, com cargas admissíveis para fck 20, 30 e 40 MPa.</summary>
    private static List<ProdutoDeAncoragem> MontarHardbolt()
    {
        // Tuple fields, in order: name, size, D, Fura, plate hole, hef, length, maximum fixable
        // thickness. Only the size, plate hole, hef and fixable thickness reach the product.
        var barras = new (string Bitola, int Bit, double D, double Fura, double FuroNaChapa,
            double Hef, double Comprimento, double EspMax)[]
        {
            // rosca, bitola, furo na chapa mm, hef mm, comprimento mm, espessura máx. fixável mm
            ("M6x50",   6,  14.5,  4.7,  10, 45,  50,  5),
            ("M8x55",   8,  16.8,  6,    12, 50,  55,  5),
            ("M8x75",   8,  16.8,  6,    12, 70,  75,  5),
            ("M10x65",  10, 18.65, 7.2,  14, 60,  65,  5),
            ("M10x75",  10, 18.65, 7.2,  14, 70,  75,  5),
            ("M10x100", 10, 18.65, 7.2,  14, 70,  100, 30),
            ("M10x150", 10, 18.65, 7.2,  14, 100, 150, 50),
            ("M12x75",  12, 25.5,  8.1,  16, 70,  75,  5),
            ("M12x100", 12, 25.5,  8.1,  16, 70,  100, 30),
            ("M12x150", 12, 25.5,  8.1,  16, 125, 150, 25),
            ("M16x100", 16, 30.5,  10.5, 20, 95,  100, 5),
            ("M16x150", 16, 30.5,  10.5, 20, 125, 150, 25),
        };

        // Cargas admissíveis de tração e corte (Kgf) para fck 20, 30 e 40 MPa, por bitola e hef.
        var cargas = new Dictionary<(int Bitola, double Hef), (double T, double V)[]>
        {
            // Keys are (size, hef) in mm, and each array lists three (tension, shear) pairs in kgf
            // for fck 20, 30 and 40 in that order. The loop reads the pairs by position.
            [(6, 45)] = [(180, 230), (205, 245), (260, 280)],
            [(8, 50)] = [(360, 270), (415, 320), (525, 350)],
            [(8, 70)] = [(645, 370), (740, 380), (940, 490)],
            [(10, 60)] = [(535, 385), (615, 435), (785, 610)],
            [(10, 70)] = [(690, 435), (795, 475), (1005, 615)],
            [(10, 100)] = [(1090, 630), (1255, 665), (1595, 700)],
            [(12, 70)] = [(800, 725), (920, 800), (1165, 890)],
            [(12, 100)] = [(1105, 1015), (1275, 1055), (1615, 1095)],
            [(12, 125)] = [(1660, 1270), (1910, 1315), (2425, 1370)],
            [(16, 95)] = [(1155, 1110), (1330, 1230), (1690, 1330)],
            [(16, 125)] = [(1745, 1370), (2005, 1480), (2550, 1525)],
        };

        // Indexed by the size's position in Bitolas, like chaves. The factor Kgf·10 turns 450 into
        // about 44.1 N·m, so these values are a hundredth of kgf·m.
        var t08 = new[] { 450.0, 550.0, 600.0, 850.0, 1350.0 };
        // Wrench per size, in the same order as Bitolas.
        var chaves = new[] { "7/16\"", "1/2\"", "9/16\"", "3/4\"", "15/16\"" };

        // Several threads share one (size, hef) key: the 10×75 and 10×100 rows both use (10, 70),
        // so they get identical loads but different plate holes and fixable thicknesses.
        var lista = new List<ProdutoDeAncoragem>();
        // Products come out in the order of the barras rows.
        foreach (var b in barras)
        {
            // A row without a load entry is skipped rather than added with an empty table.
            if (!cargas.TryGetValue((b.Bit, b.Hef), out var linha)) continue;
            // di is the column index shared by t08, chaves and the factor tables; it would be -1
            // for a size outside Bitolas.
            var di = Array.IndexOf(Bitolas, b.Bit);
            // Minimum spacing and edge come from the size's distance tuple, not from the row.
            var dist = Distancias[b.Bit];
            // Pairs each fck with the load pair at the same index. For key (6, 45) this gives (20,
            // 180·Kgf, 230·Kgf), (30, 205·Kgf, 245·Kgf) and (40, 260·Kgf, 280·Kgf).
            var faixa = new[] { 20.0, 30.0, 40.0 }
                .Select((fck, i) => new PontoDaTabela(fck, linha[i].T * Kgf, linha[i].V * Kgf))
                .ToList();

            // The hole depth is hef + 25.4 mm, and the minimum concrete is 1.5·hef (45 mm hef
            // gives 67.5 mm). Drill, nominal and outer diameters are all the metric size. The
            // table band spans only fck 20–40, matching the three points.
            lista.Add(new ProdutoDeAncoragem
            {
                Id = $"hardbolt-{b.Bitola.ToLowerInvariant()}",
                Fabricante = "Hard",
                Linha = "Hardbolt aço carbono",
                Modelo = $"{b.Bitola} hv {b.Hef:0}",
                Tipo = TipoDeChumbador.Mecanico,
                Diametro = b.Bit / 1000.0,
                DiametroExterno = b.Bit / 1000.0,
                DiametroDaBroca = b.Bit / 1000.0,
                ProfundidadeDoFuro = (b.Hef + 25.4) / 1000.0,
                Hef = b.Hef / 1000.0,
                FuroNaChapa = b.FuroNaChapa / 1000.0,
                EspessuraMaximaFixavel = b.EspMax / 1000.0,
                EspessuraMinimaDoConcreto = 1.5 * b.Hef / 1000.0,
                EspacamentoMinimo = dist.SMin / 1000,
                BordaMinima = dist.CMin / 1000,
                GamaInst = 1.2,
                SoNaoFissurado = true, // a recomendação de instalação é em concreto
                                       // não fissurado / não infiltrado de água.
                TorqueNm = t08[di] * Kgf * 10,
                Chave = chaves[di],
                Observacao =
                    "Parafuso para concreto. Cargas admissíveis (CS 4,0) em concreto não " +
                    "fissurado, ficha BT-10-45015. fck até 40 MPa; furo perpendicular; não usar " +
                    "com infiltração nem em meio corrosivo.",
                DeFabrica = true,
                Tabela = TabelaHardbolt(b.Bit, [
                    new FaixaDaTabela(20, 40, "", faixa)],
                    "Hardbolt aço carbono, BT-10-45015"),
            });
        }

        // The result has one product per row of barras.
        return lista;
    }

    /// <summary>
    /// Parafuso inox M8, ficha BT-10-45016. Duas faixas de cargas: broca de 8 mm até
    /// fck 30 MPa e de 9 mm acima dele.
    /// </summary>
    private static List<ProdutoDeAncoragem> MontarHardboltInox()
    {
        // (rosca, embutimento, espessura máx. fixável, furo na chapa,
        //  [(hef, (T, V) com broca de 8 mm, (T, V) com broca de 9 mm) para fck 20 / 30 / 40 MPa]), em mm e Kgf.
        var barras = new (string Rosca, double Embutimento, double EspMax, double FuroNaChapa,
            (double Hef, (double T, double V)[] Fura8, (double T, double V)[] Fura9)[] Lin)[]
        {
            ("M8x75",  70,  5, 10,
                [(40, [(145, 150), (220, 220), (275, 220)], [(120, 150), (180, 220), (235, 220)]),
                 (60, [(250, 180), (380, 275), (500, 275)], [(180, 180), (250, 275), (360, 275)]),
                 (70, [(320, 200), (480, 300), (600, 300)], [(210, 200), (310, 300), (415, 300)])]),
            ("M8x100", 70, 30, 12,
                [(50, [(185, 165), (280, 250), (360, 250)], [(145, 165), (220, 250), (295, 250)]),
                 (70, [(320, 200), (480, 300), (600, 300)], [(210, 200), (310, 300), (415, 300)])]),
        };

        // Every stainless product is size 8, so the distance tuple is looked up once outside the
        // loop.
        var lista = new List<ProdutoDeAncoragem>();
        // These values feed both the product minimums and, through TabelaHardbolt(8, …), the
        // reduction factors.
        var dist = Distancias[8];
        // Each thread row carries several embedments, and each embedment becomes its own product.
        foreach (var p in barras)
        {
            // l.Fura8 and l.Fura9 each hold three (T, V) pairs in the order fck 20, 30 and 40.
            foreach (var l in p.Lin)
            {
                // Despite the names, faixaT collects the 8 mm drill points and faixaV the 9 mm
                // drill points, each with both tension and shear.
                var faixaT = new List<PontoDaTabela>();
                var faixaV = new List<PontoDaTabela>();
                // The loop runs to a fixed three, so every Fura8 and Fura9 array must have at
                // least three entries.
                for (int i = 0; i < 3; i++)
                {
                    // A new three-element array is created on every pass just to map i to its fck.
                    var fck = new[] { 20.0, 30.0, 40.0 }[i];
                    faixaT.Add(new PontoDaTabela(fck, l.Fura8[i].T * Kgf, l.Fura8[i].V * Kgf));
                    faixaV.Add(new PontoDaTabela(fck, l.Fura9[i].T * Kgf, l.Fura9[i].V * Kgf));
                }

                // The 70 mm embedment appears under both threads with the same loads, but its Ids
                // differ by thread. The second band begins at 30.0001 so that it does not share
                // the value 30 with the first band, which uses the 8 mm drill loads. The torque is
                // given directly in N·m, with no kgf conversion.
                lista.Add(new ProdutoDeAncoragem
                {
                    Id = $"hardbolt-inox-{p.Rosca.ToLowerInvariant()}-hef{l.Hef:0}",
                    Fabricante = "Hard",
                    Linha = "Hardbolt inox SS316",
                    Modelo = $"{p.Rosca} hef {l.Hef:0}",
                    Tipo = TipoDeChumbador.Mecanico,
                    Diametro = 0.008,
                    DiametroExterno = 0.008,
                    DiametroDaBroca = 0.008,
                    ProfundidadeDoFuro = (l.Hef + 25.4) / 1000.0,
                    Hef = l.Hef / 1000.0,
                    FuroNaChapa = p.FuroNaChapa / 1000.0,
                    EspessuraMaximaFixavel = p.EspMax / 1000.0,
                    EspessuraMinimaDoConcreto = 1.5 * l.Hef / 1000.0,
                    EspacamentoMinimo = dist.SMin / 1000,
                    BordaMinima = dist.CMin / 1000,
                    GamaInst = 1.2,
                    SoNaoFissurado = true,
                    TorqueNm = 50,
                    Chave = "7/16\"",
                    Observacao =
                        "Parafuso para concreto inox SS316, ficha BT-10-45016. " +
                        "Broca de 8 mm até fck 30 MPa; acima, 9 mm.",
                    DeFabrica = true,
                    Tabela = TabelaHardbolt(8,
                    [
                        new FaixaDaTabela(0, 30, "broca de 8 mm", faixaT),
                        new FaixaDaTabela(30.0001, 100, "broca de 9 mm", faixaV),
                    ], "Hardbolt inox, BT-10-45016"),
                });
            }
        }

        // The two threads give five products in all: three embedments on the first and two on the
        // second.
        return lista;
    }

    #endregion

    #region Hard Epóxi Pro, Hard EP-131 e Hard VI-1101 — químicos

    /// <summary>
    /// The bonded-anchor family with its own load table is built separately from the two lines that
    /// derive resistance from bond stress.
    /// </summary>
    private static readonly Lazy<List<ProdutoDeAncoragem>> _epoxiPro = new(MontarEpoxiPro);

    /// <summary>
    /// Both bond-stress lines share one builder and differ only in Id prefix, line name, τRk in MPa
    /// and the sheet text placed in the note.
    /// </summary>
    private static readonly Lazy<List<ProdutoDeAncoragem>> _vi1101 = new(() =>
        MontarQuimicoComEta("hard-vi1101", "Hard VI-1101", 12, "BT-10-45010 (ETA 13/0564)"));

    /// <summary>
    /// Same builder with τRk = 15 MPa. The Ids stay distinct only because the prefixes differ.
    /// </summary>
    private static readonly Lazy<List<ProdutoDeAncoragem>> _ep131 = new(() =>
        MontarQuimicoComEta("hard-ep131", "Hard EP-131", 15, "BT-10-45009 (ETA)"));

    /// <summary>Hard Epóxi Pro — tabela da ficha BT-10-45012, sem ETA.</summary>
    public static IReadOnlyList<ProdutoDeAncoragem> HardEpoxiPro => _epoxiPro.Value;

    /// <summary>Hard VI-1101 (resina viniléster), aprovado pelo ETA 13/0564.</summary>
    public static IReadOnlyList<ProdutoDeAncoragem> HardVi1101 => _vi1101.Value;

    /// <summary>Hard EP-131 (resina epóxi), aprovado pelo ETA.</summary>
    public static IReadOnlyList<ProdutoDeAncoragem> HardEp131 => _ep131.Value;

    /// <summary>Bitola em forma de Id: sem aspas, com barras e pontos trocados por hífens.</summary>
    private static string IdDaBarra(string nome) =>
        nome.Replace("\"", "").Replace("/", "-").Replace(".", "-");

    /// <summary>
    /// Barras roscadas HBR A36 com a Hard Epóxi Pro, ficha BT-10-45012: cargas de cálculo
    /// em concreto não fissurado C20 e C30.
    /// </summary>
    private static List<ProdutoDeAncoragem> MontarEpoxiPro()
    {
        // Each row holds one embedment per size, plus critical spacing and edge values. It also
        // carries design (not ultimate) loads for C20 and C30 in kgf, in tension and shear.
        var discos = new (string Bitola, double Polegadas, double Broca, double Hef,
            double S, double C, double Scr, double Ccr, double Torque,
            double N20, double V20, double N30, double V30)[]
        {
            // bitola, Ø polegadas, broca mm, hef mm, sₘᵢₙ, cₘᵢₙ, s crítico, c crítico (mm),
            // torque N·m, tração e corte de cálculo em C20 e em C30 (Kgf).
            ("3/8\"",   0.375, 12, 90,  50,  50,  268, 134, 20,
                1100, 2820,  1150, 2960),
            ("1/2\"",   0.5,   14, 110, 60,  60,  322, 161, 40,
                1600, 4110,  1670, 4310),
            ("5/8\"",   0.625, 18, 125, 80,  70,  375, 188, 60,
                2240, 5760,  2340, 6030),
            ("3/4\"",   0.75,  24, 170, 100, 100, 506, 253, 120,
                3550, 9120,  3710, 9560),
            ("7/8\"",   0.875, 25, 170, 110, 110, 536, 268, 130,
                3710, 9540,  3880, 9990),
            ("1\"",     1,     28, 210, 120, 120, 581, 291, 150,
                4880, 12540, 5110, 13140),
            ("1.1/4\"", 1.25,  35, 280, 160, 160, 676, 338, 250,
                7910, 20340, 8287, 21300),
        };

        // This builder produces one product per row and sets no wrench.
        var lista = new List<ProdutoDeAncoragem>();
        // The tuple variable is named d and holds one size.
        foreach (var d in discos)
        {
            // The nominal diameter in metres comes from inches (0.375″ gives 0.009525 m). It feeds
            // the plate hole and the thread area.
            var diametro = d.Polegadas * 0.0254;

            // The plate hole is diameter + 1.6 mm (9.525 gives 11.125 mm). The minimum concrete is
            // max(hef + 30, hef + 2·drill): for hef 90 with a 12 mm drill that is max(120, 114) =
            // 120 mm, and for hef 170 with a 24 mm drill it is 218 mm. Strengths ×1000 turn MPa
            // into kN/m². The table holds design loads with separate tension (2.25) and shear
            // (1.75) factors, and geometry reduction uses only the tension critical distances.
            lista.Add(new ProdutoDeAncoragem
            {
                Id = "hard-epoxi-pro-" + IdDaBarra(d.Bitola),
                Fabricante = "Hard",
                Linha = "Hard Epóxi Pro",
                Modelo = $"barra {d.Bitola} hef {d.Hef:0}",
                Tipo = TipoDeChumbador.Quimico,
                Diametro = diametro,
                DiametroExterno = diametro,
                DiametroDaBroca = d.Broca / 1000,
                ProfundidadeDoFuro = d.Hef / 1000,
                Hef = d.Hef / 1000,
                FuroNaChapa = (diametro * 1000 + 1.6) / 1000,
                EspessuraMinimaDoConcreto = Math.Max(d.Hef + 30, d.Hef + 2 * d.Broca) / 1000,
                EspacamentoMinimo = d.S / 1000,
                BordaMinima = d.C / 1000,
                ScrN = d.Scr / 1000,
                CcrN = d.Ccr / 1000,
                AreaResistente = Chumbador.AreaDaRosca(diametro),
                Fyk = FykDaBarraHard * 1000,
                Fuk = FukDaBarraHard * 1000,
                GamaInst = 1.2,
                SoNaoFissurado = true,
                TorqueNm = d.Torque,
                Observacao =
                    "Sem ETA. Cargas de cálculo recomendadas em concreto não fissurado C20 e C30, ficha " +
                    "BT-10-45012 (ruptura ÷ 2,25 na tração e ÷ 1,75 no corte; interação ≤ 1,2). " +
                    "Barra HBR A36 (fu ≥ 520 MPa, da ficha). " +
                    "Abaixo de C20 a ficha não dá carga; acima de C30 vale a de C30.",
                DeFabrica = true,
                Tabela = new TabelaDoFabricante
                {
                    CargasUltimas = false,
                    CargasDeCalculo = true,
                    CoeficienteDeSeguranca = 2.25,
                    CoeficienteDeSegurancaCorte = 1.75,
                    CoeficienteDaFicha = true,
                    EscalarAbaixoDoMenorFck = false,
                    LimiteDaInteracao = 1.2,
                    InteracaoDaFicha = true,
                    ReduzirPelaGeometria = true,
                    ScrTracao = d.Scr / 1000,
                    CcrTracao = d.Ccr / 1000,
                    Faixas = [
                        new FaixaDaTabela(0, 100, "", [
                            new PontoDaTabela(20, d.N20 * Kgf, d.V20 * Kgf),
                            new PontoDaTabela(30, d.N30 * Kgf, d.V30 * Kgf),
                        ])
                    ],
                    Fonte = "Hard Epóxi Pro, BT-10-45012",
                },
            });
        }

        // The result has seven products, one per size.
        return lista;
    }

    /// <summary>
    /// Barras roscadas HBR A36 com uma resina aprovada pelo ETA: várias profundidades por
    /// bitola, com a aderência τRk em concreto não fissurado.
    /// </summary>
    private static List<ProdutoDeAncoragem> MontarQuimicoComEta(string prefixo, string linha, double tauMPa, string ficha)
    {
        // bitola, Ø polegadas, broca mm, espaçamento e borda mínimos mm, torque N·m,
        // [(hef, espessura mínima do concreto) em mm]
        var barras = new (string Bitola, double Polegadas, double Broca, double Distancia, double Torque,
            (double Hef, double EspMin)[] Lin)[]
        {
            ("3/8\"", 0.375, 12, 50,  20,
                [(60, 100), (90, 120), (120, 150)]),
            ("1/2\"", 0.5,   14, 60,  40,
                [(70, 100), (110, 140), (145, 175)]),
            ("5/8\"", 0.625, 18, 80,  60,
                [(80, 112), (125, 157), (190, 222)]),
            ("3/4\"", 0.75,  24, 100, 120,
                [(90, 130), (170, 210), (230, 270)]),
            ("7/8\"", 0.875, 25, 110, 130,
                [(90, 130), (170, 220), (265, 305)]),
            ("1\"",   1,     28, 120, 150,
                [(100, 148), (210, 258), (280, 328)]),
            ("1.1/4\"", 1.25, 35, 150, 250,
                [(125, 185), (270, 330), (360, 420)]),
        };

        // These products carry no Tabela. Their resistance comes from TauRkNaoFissurado,
        // ExpoenteDoFck and the steel data, so the calculation must take the bond-stress path for
        // them.
        var lista = new List<ProdutoDeAncoragem>();
        // Spacing and edge both take the row's single Distancia value.
        foreach (var b in barras)
        {
            // Each size has three embedments, each with its own minimum concrete thickness, so
            // every call yields 21 products.
            foreach (var l in b.Lin)
            {
                // Recomputed for each embedment, although it depends only on the size.
                var diametro = b.Polegadas * 0.0254;

                // The Id joins prefix, size and hef, so 1.1/4" with hef 125 ends in
                // "-1-1-4-hef125". τRk goes from MPa to kN/m² (12 gives 12000). The cracked value
                // is 0, and SoNaoFissurado restricts the product to uncracked concrete. The note
                // text takes tauMPa with no decimals.
                lista.Add(new ProdutoDeAncoragem
                {
                    Id = $"{prefixo}-{IdDaBarra(b.Bitola)}-hef{l.Hef:0}",
                    Fabricante = "Hard",
                    Linha = linha,
                    Modelo = $"barra {b.Bitola} hef {l.Hef:0}",
                    Tipo = TipoDeChumbador.Quimico,
                    Diametro = diametro,
                    DiametroExterno = diametro,
                    DiametroDaBroca = b.Broca / 1000,
                    ProfundidadeDoFuro = l.Hef / 1000,
                    Hef = l.Hef / 1000,
                    FuroNaChapa = (diametro * 1000 + 1.6) / 1000,
                    EspessuraMinimaDoConcreto = l.EspMin / 1000,
                    EspacamentoMinimo = b.Distancia / 1000,
                    BordaMinima = b.Distancia / 1000,
                    AreaResistente = Chumbador.AreaDaRosca(diametro),
                    Fyk = FykDaBarraHard * 1000,
                    Fuk = FukDaBarraHard * 1000,
                    GamaInst = 1.2,
                    // O ETA dá τRk só em concreto não fissurado; o produto, então, não é
                    // calculado em fissurado (SoNaoFissurado).
                    TauRkNaoFissurado = tauMPa * 1000,
                    TauRkFissurado = 0,
                    ExpoenteDoFck = 0.115,
                    SoNaoFissurado = true,
                    TorqueNm = b.Torque,
                    Observacao =
                        $"Ficha {ficha}: cargas de cálculo do ETA em concreto NÃO fissurado " +
                        "(s ≥ 3·hef, c ≥ 1,5·hef). " +
                        $"τRk,ucr = {tauMPa:0} MPa (C20/25) e ψc com expoente 0,115 saem dessas cargas " +
                        "(característica = cálculo × 1,8); a ficha não dá τRk para concreto fissurado, " +
                        "e ali o produto não é calculado. " +
                        "Barra HBR A36 (fu ≥ 520 MPa, da ficha).",
                    DeFabrica = true,
                });
            }
        }

        // Both bond-stress lines get the same 21 rows and differ only in τRk and labels.
        return lista;
    }

    #endregion

    #region Chumbadores químicos Indufix

    /// <summary>
    /// Polyester, methacrylate and epoxy rows are built together, since they share one tuple layout
    /// and one table helper.
    /// </summary>
    private static readonly Lazy<List<ProdutoDeAncoragem>> _indufixQuimicos = new(MontarIndufixQuimicos);

    /// <summary>
    /// Chumbadores químicos Indufix: hastes rosqueadas com resina poliéster, metacrilato
    /// ou epóxi, com as cargas últimas de ensaio do catálogo.
    /// </summary>
    public static IReadOnlyList<ProdutoDeAncoragem> IndufixQuimicos => _indufixQuimicos.Value;

    /// <summary>
    /// Each row gives one product. The Id prefix separates the three resins, so equal sizes and
    /// embedments do not collide.
    /// </summary>
    private static List<ProdutoDeAncoragem> MontarIndufixQuimicos()
    {
        // resina, tag, bitola, Ø polegadas, broca d0 mm, hef mm, espaçamento s mm, borda c mm,
        // torque Kgf·m, chave, tração e corte últimos (Kgf)
        var parafusos = new (string Linha, string Prefixo, string Bitola, double Polegadas, double D0,
            double Hef, double S, double C, double Torque, string Chave, double Tracao, double Corte)[]
        {
            ("Poliéster",   "poliester",   "5/16\"",  0.3125, 10, 80,  120, 60,  1,    "1/2\"",    2510,  2020),
            ("Poliéster",   "poliester",   "3/8\"",   0.375,  12, 90,  135, 70,  2.4,  "9/16\"",   3530,  2985),
            ("Poliéster",   "poliester",   "1/2\"",   0.5,    14, 110, 165, 80,  4.2,  "3/4\"",    8020,  5275),
            ("Poliéster",   "poliester",   "5/8\"",   0.625,  18, 125, 190, 95,  10.4, "15/16\"",  10020, 8715),

            ("Metacrilato", "metacrilato", "5/16\"",  0.3125, 10, 64,  128, 64,  1.5,  "1/2\"",    2545,  2020),
            ("Metacrilato", "metacrilato", "5/16\"",  0.3125, 10, 96,  192, 96,  1.5,  "1/2\"",    3565,  2020),
            ("Metacrilato", "metacrilato", "3/8\"",   0.375,  12, 80,  160, 80,  2.4,  "9/16\"",   4425,  2985),
            ("Metacrilato", "metacrilato", "3/8\"",   0.375,  12, 120, 240, 120, 2.4,  "9/16\"",   4710,  2985),
            ("Metacrilato", "metacrilato", "1/2\"",   0.5,    14, 96,  192, 96,  4.2,  "3/4\"",    7210,  5275),
            ("Metacrilato", "metacrilato", "1/2\"",   0.5,    14, 144, 288, 144, 4.2,  "3/4\"",    8590,  5275),
            ("Metacrilato", "metacrilato", "5/8\"",   0.625,  18, 128, 256, 128, 10.4, "15/16\"",  9520,  8715),
            ("Metacrilato", "metacrilato", "5/8\"",   0.625,  18, 192, 384, 192, 10.4, "15/16\"",  17285, 8715),
            ("Metacrilato", "metacrilato", "3/4\"",   0.75,   22, 160, 320, 160, 20.7, "1.1/8\"",  11900, 13020),
            ("Metacrilato", "metacrilato", "3/4\"",   0.75,   22, 240, 480, 240, 20.7, "1.1/8\"",  20950, 13020),
            ("Metacrilato", "metacrilato", "7/8\"",   0.875,  25, 176, 352, 176, 24.2, "1.5/16\"", 17280, 17725),
            ("Metacrilato", "metacrilato", "7/8\"",   0.875,  25, 264, 528, 264, 24.2, "1.5/16\"", 23050, 17725),
            ("Metacrilato", "metacrilato", "1\"",     1,      28, 192, 384, 192, 32.5, "1.1/2\"",  21660, 23150),
            ("Metacrilato", "metacrilato", "1\"",     1,      28, 288, 576, 288, 32.5, "1.1/2\"",  23855, 23150),
            ("Metacrilato", "metacrilato", "1.1/4\"", 1.25,   35, 256, 512, 256, 55,   "1.7/8\"",  32100, 36830),
            ("Metacrilato", "metacrilato", "1.1/4\"", 1.25,   35, 384, 768, 384, 55,   "1.7/8\"",  55150, 36830),

            ("Epóxi",       "epoxi",       "5/16\"",  0.3125, 10, 64,  128, 64,  1.5,  "1/2\"",    3025,  2020),
            ("Epóxi",       "epoxi",       "5/16\"",  0.3125, 10, 96,  192, 96,  1.5,  "1/2\"",    3770,  2020),
            ("Epóxi",       "epoxi",       "3/8\"",   0.375,  12, 80,  160, 80,  2.4,  "9/16\"",   4910,  2985),
            ("Epóxi",       "epoxi",       "3/8\"",   0.375,  12, 120, 240, 120, 2.4,  "9/16\"",   5065,  2985),
            ("Epóxi",       "epoxi",       "1/2\"",   0.5,    14, 96,  192, 96,  4.2,  "3/4\"",    7670,  5275),
            ("Epóxi",       "epoxi",       "1/2\"",   0.5,    14, 144, 288, 144, 4.2,  "3/4\"",    8410,  5275),
            ("Epóxi",       "epoxi",       "5/8\"",   0.625,  18, 128, 256, 128, 10.4, "15/16\"",  12200, 8715),
            ("Epóxi",       "epoxi",       "5/8\"",   0.625,  18, 192, 384, 192, 10.4, "15/16\"",  13580, 8715),
            ("Epóxi",       "epoxi",       "3/4\"",   0.75,   22, 160, 320, 160, 20.7, "1.1/8\"",  18920, 13020),
            ("Epóxi",       "epoxi",       "3/4\"",   0.75,   22, 240, 480, 240, 20.7, "1.1/8\"",  20980, 13020),
            ("Epóxi",       "epoxi",       "7/8\"",   0.875,  25, 176, 352, 176, 24.2, "1.5/16\"", 21720, 17725),
            ("Epóxi",       "epoxi",       "7/8\"",   0.875,  25, 264, 528, 264, 24.2, "1.5/16\"", 29625, 17725),
            ("Epóxi",       "epoxi",       "1\"",     1,      28, 192, 384, 192, 32.5, "1.1/2\"",  28800, 23150),
            ("Epóxi",       "epoxi",       "1\"",     1,      28, 288, 576, 288, 32.5, "1.1/2\"",  31395, 23150),
            ("Epóxi",       "epoxi",       "1.1/4\"", 1.25,   35, 256, 512, 256, 55,   "1.7/8\"",  53490, 36830),
            ("Epóxi",       "epoxi",       "1.1/4\"", 1.25,   35, 384, 768, 384, 55,   "1.7/8\"",  66485, 36830),
        };

        // Shear and torque repeat across rows of the same size, because only tension depends on
        // the embedment and resin.
        var lista = new List<ProdutoDeAncoragem>();
        // Rows are processed in listed order: polyester first, then methacrylate and epoxy.
        foreach (var p in parafusos)
        {
            // Drill size D0 is kept apart from the nominal diameter; it sets the drill and the
            // concrete margin.
            double diametro = p.Polegadas * 0.0254;

            // The minimum concrete is hef + max(30, 2·d0): 80 mm hef with a 10 mm drill gives 110
            // mm, and 125 mm with an 18 mm drill gives 161 mm. The steel strengths come from the
            // AcoDoChumbador.A193B7 entry rather than the bar constants above. The torque 2.4
            // kgf·m becomes about 23.5 N·m. The loads enter as a single point through
            // TabelaDaIndufix.
            lista.Add(new ProdutoDeAncoragem
            {
                Id = $"indufix-{p.Prefixo}-{IdDaBarra(p.Bitola)}-hef{p.Hef:0}",
                Fabricante = "Indufix",
                Linha = "Indufix " + p.Linha,
                Modelo = $"haste {p.Bitola} hef {p.Hef:0}",
                Tipo = TipoDeChumbador.Quimico,
                Diametro = diametro,
                DiametroExterno = diametro,
                DiametroDaBroca = p.D0 / 1000,
                ProfundidadeDoFuro = p.Hef / 1000,
                Hef = p.Hef / 1000,
                FuroNaChapa = (diametro * 1000 + 1.6) / 1000,
                EspessuraMinimaDoConcreto = (p.Hef + Math.Max(30.0, 2.0 * p.D0)) / 1000,
                EspacamentoMinimo = p.S / 1000,
                BordaMinima = p.C / 1000,
                AreaResistente = Chumbador.AreaDaRosca(diametro),
                Fyk = AcoDoChumbador.A193B7.Fyk,
                Fuk = AcoDoChumbador.A193B7.Fuk,
                GamaInst = 1.2,
                SoNaoFissurado = true,
                TorqueNm = p.Torque * Kgf * 1000,
                Chave = p.Chave,
                Observacao = ObservacaoDaIndufix +
                    " Haste ASTM A193 B7 com porca A194 2H (as cargas da ficha são com ela). Sem τRk na ficha: a aderência é conferida pela tabela. Espessura mínima do concreto hef + 2·d0 (hipótese).",
                DeFabrica = true,
                Tabela = TabelaDaIndufix(p.Tracao, p.Corte, p.Linha + ", Indufix"),
            });
        }

        // Every row of parafusos produces one product, with none skipped.
        return lista;
    }

    #endregion

    #region Chumbadores Jaqueta Indufix

    /// <summary>
    /// Built lazily. When the builder runs, FatoresDaIndufix is already set, because type
    /// initialization finishes before any Lazy factory executes.
    /// </summary>
    private static readonly Lazy<List<ProdutoDeAncoragem>> _indufixJaqueta = new(MontarIndufixJaqueta);

    /// <summary>Chumbadores Jaqueta Indufix: CB com prisioneiro (com e sem prolongador), AF Alfa e OM Ômega.</summary>
    public static IReadOnlyList<ProdutoDeAncoragem> IndufixJaqueta => _indufixJaqueta.Value;

    /// <summary>
    /// Fatores pelos quais as cargas últimas de ensaio da Indufix são divididas, pelo
    /// tipo de carga (estática, variável, choque, dinâmica).
    /// </summary>
    public static IReadOnlyList<double> FatoresDaIndufix { get; } = [4, 7, 10, 15];

    /// <summary>
    /// Covers three sleeve families. The extended sleeve variants are separate rows marked by "
    /// prolong." in the size text.
    /// </summary>
    private static List<ProdutoDeAncoragem> MontarIndufixJaqueta()
    {
        // Tuple field Diametro is the drill size in mm and Furo the hole depth. The ultimate
        // tension and shear are in kgf.
        var itens = new (
            string TipoNome, string Prefixo, string Bitola,
            double Polegadas, double Diametro, double Furo, double S,
            double C, double EspMax, double Torque, string ChaveInst,
            double Tracao, double Corte)[]
        {
            // tipo, tag, bitola, Ø polegadas, broca mm, furo mm, espaçamento mm, borda mm,
            // espessura máx. fixável mm, torque Kgf·m, chave, tração e corte últimos (Kgf)
            ("CB com prisioneiro", "cb", "1/4\"",           0.25,   10, 46,  105, 53,  16, 1,   "7/16\"",  1200,  730),
            ("CB com prisioneiro", "cb", "1/4\" prolong.",  0.25,   10, 71,  180, 90,  20, 1,   "7/16\"",  1200,  730),
            ("CB com prisioneiro", "cb", "5/16\"",          0.3125, 13, 49,  114, 57,  22, 2.5, "1/2\"",   1840,  1205),
            ("CB com prisioneiro", "cb", "5/16\" prolong.", 0.3125, 13, 78,  198, 99,  25, 2.5, "1/2\"",   1950,  1205),
            ("CB com prisioneiro", "cb", "3/8\"",           0.375,  14, 52,  120, 60,  24, 5,   "9/16\"",  2150,  1780),
            ("CB com prisioneiro", "cb", "3/8\" prolong.",  0.375,  14, 81,  210, 105, 30, 5,   "9/16\"",  3070,  1780),
            ("CB com prisioneiro", "cb", "1/2\"",           0.5,    19, 65,  150, 75,  26, 8,   "3/4\"",   4450,  3310),
            ("CB com prisioneiro", "cb", "1/2\" prolong.",  0.5,    19, 104, 270, 135, 30, 8,   "3/4\"",   4630,  3310),
            ("CB com prisioneiro", "cb", "5/8\"",           0.625,  22, 75,  180, 90,  34, 15,  "15/16\"", 4800,  5255),
            ("CB com prisioneiro", "cb", "5/8\" prolong.",  0.625,  22, 125, 330, 165, 32, 15,  "15/16\"", 5520,  5255),
            ("CB com prisioneiro", "cb", "3/4\"",           0.75,   26, 97,  240, 120, 32, 38,  "1.1/8\"", 7500,  7775),
            ("CB com prisioneiro", "cb", "3/4\" prolong.",  0.75,   26, 167, 450, 225, 50, 38,  "1.1/8\"", 8230,  7775),
            ("CB com prisioneiro", "cb", "1\"",             1,      32, 123, 300, 150, 35, 50,  "1.1/2\"", 10020, 14075),
            ("CB com prisioneiro", "cb", "1\" prolong.",    1,      32, 209, 561, 281, 50, 50,  "1.1/2\"", 14420, 14075),

            ("AF Alfa", "af", "3/16\"", 0.1875, 6.5, 30, 90,  45, 23, 0.5, "5/16\"",  450,  450),
            ("AF Alfa", "af", "1/4\"",  0.25,   8,   35, 105, 53, 27, 1,   "7/16\"",  1085, 730),
            ("AF Alfa", "af", "5/16\"", 0.3125, 9.5, 45, 135, 68, 50, 3,   "1/2\"",   1550, 1205),
            ("AF Alfa", "af", "3/8\"",  0.375,  13,  47, 141, 71, 48, 5,   "9/16\"",  2450, 1780),
            ("AF Alfa", "af", "1/2\"",  0.5,    16,  50, 150, 75, 99, 8,   "3/4\"",   3020, 3310),
            ("AF Alfa", "af", "5/8\"",  0.625,  19,  55, 165, 83, 97, 10,  "15/16\"", 3840, 5265),

            ("OM Ômega", "om", "3/16\"", 0.1875, 6.5, 30, 90,  45, 23, 0.5, "5/16\"",  500,  450),
            ("OM Ômega", "om", "1/4\"",  0.25,   8,   35, 105, 53, 27, 1,   "7/16\"",  1085, 730),
            ("OM Ômega", "om", "5/16\"", 0.3125, 9.5, 45, 135, 68, 25, 3,   "1/2\"",   1550, 1205),
            ("OM Ômega", "om", "3/8\"",  0.375,  13,  47, 141, 71, 68, 5,   "9/16\"",  2450, 1780),
            ("OM Ômega", "om", "1/2\"",  0.5,    16,  50, 150, 75, 67, 8,   "3/4\"",   3020, 3310),
            ("OM Ômega", "om", "5/8\"",  0.625,  19,  55, 165, 83, 56, 10,  "15/16\"", 3840, 5265),
        };

        // One product per item; the embedment is derived rather than read from the table.
        var lista = new List<ProdutoDeAncoragem>();
        // Items are taken in table order, so each family's products stay grouped.
        foreach (var i in itens)
        {
            // O fabricante não publica o hef: tomado como 0,8 da profundidade do furo (hipótese).
            var hef = 0.8 * i.Furo;

            // Replacing " prolong." with "-prolong" before IdDaBarra keeps the space out of the
            // Id, so 1/4" prolong. gives "cb-1-4-prolong". With hef = 0.8 × 46 = 36.8 mm, the
            // minimum concrete is max(73.6, 100) = 100 mm; a 209 mm hole gives hef 167.2 and 334.4
            // mm.
            lista.Add(new ProdutoDeAncoragem
            {
                Id = "indufix-" + i.Prefixo + "-" + IdDaBarra(i.Bitola.Replace(" prolong.", "-prolong")),
                Fabricante = "Indufix",
                Linha = "Chumbador " + i.TipoNome,
                Modelo = $"{i.Bitola} (furo {i.Furo:0} mm)",
                Tipo = TipoDeChumbador.Mecanico,
                Diametro = i.Polegadas * 0.0254,
                DiametroExterno = i.Diametro / 1000,
                DiametroDaBroca = i.Diametro / 1000,
                ProfundidadeDoFuro = i.Furo / 1000,
                Hef = hef / 1000,
                FuroNaChapa = (i.Diametro + 1.5) / 1000,
                EspessuraMaximaFixavel = i.EspMax / 1000,
                EspessuraMinimaDoConcreto = Math.Max(2 * hef, 100.0) / 1000,
                EspacamentoMinimo = i.S / 1000,
                BordaMinima = i.C / 1000,
                GamaInst = 1.2,
                SoNaoFissurado = true,
                TorqueNm = i.Torque * Kgf * 1000,
                Chave = i.ChaveInst,
                Observacao = ObservacaoDaIndufix +
                    " A ficha não dá o hef: tomado como 0,8 da profundidade do furo (hipótese).",
                DeFabrica = true,
                Tabela = TabelaDaIndufix(i.Tracao, i.Corte, $"Chumbador {i.TipoNome}, Indufix"),
            });
        }

        // The result holds the CB, AF and OM rows in that order.
        return lista;
    }

    /// <summary>Tabela de um chumbador da Indufix: cargas últimas de ensaio em 30 MPa, em Kgf.</summary>
    private static TabelaDoFabricante TabelaDaIndufix(
        double tracaoKgf, double corteKgf, string fonte) => new()
    {
        CargasUltimas = true,
        CoeficienteDeSeguranca = 4,
        CoeficientePorTipoDeCarga = FatoresDaIndufix,
        CoeficienteDaFicha = true,
        EscalarAbaixoDoMenorFck = true,
        LimiteDaInteracao = 1,
        InteracaoDaFicha = false,
        Faixas = [
            new FaixaDaTabela(0, 100, "", [new PontoDaTabela(30, tracaoKgf * Kgf, corteKgf * Kgf)])],
        Fonte = fonte,
    };

    #endregion

    #region Parafuso Indufix PCE para concreto

    /// <summary>
    /// Loads are single test points at 30 MPa, scaled below it, as in the shared table helper.
    /// </summary>
    private static readonly Lazy<List<ProdutoDeAncoragem>> _indufixPce = new(MontarIndufixPce);

    /// <summary>Parafuso PCE para concreto Indufix, autoatarraxante de aço médio carbono temperado.
    /// Cargas últimas médias de ensaio em concreto de 30 MPa divididas pelo fator da pág. 33 pelo
    /// tipo de carga (vide <see cref="CatalogoDeAncoragens.FatoresDaIndufix"/>).
    /// </summary>
    public static IReadOnlyList<ProdutoDeAncoragem> IndufixPce => _indufixPce.Value;

    /// <summary>
    /// Both sizes share the four hef rows. N10/V10 are the 10 mm loads and N12/V12 the 12 mm loads,
    /// chosen by size in the loop below.
    /// </summary>
    private static List<ProdutoDeAncoragem> MontarIndufixPce()
    {
        // (embutimento hef, N10, V10, N12, V12 — Kgf); o furo é tomado 10 mm mais fundo que o embutimento.
        var hefs = new (double Hef, double N10, double V10, double N12, double V12)[]
        {
            (45, 1640, 1930, 1660, 2500),
            (65, 2760, 2840, 3180, 3110),
            (80, 4480, 3720, 4540, 4125),
            (95, 5750, 3900, 6728, 4860),
        };

        // Each of the two sizes is crossed with each of the four embedment rows, giving eight
        // products.
        var lista = new List<ProdutoDeAncoragem>();
        // bitola is a double, so the divisions by 1000 below stay fractional and the Id prints
        // "10" and "12".
        foreach (double bitola in new[] { 10, 12 })
        {
            // The same four embedments serve both sizes; the size only picks which load columns
            // are used.
            foreach (var l in hefs)
            {
                // Espaçamento e borda mínimos (mm) pelo embutimento.
                var (X, Y) = l.Hef switch
                {
                    <= 65 => (68.0, 45.0),
                    <= 80 => (90.0, 60.0),
                    _ => (128.0, 85.0),
                };

                // Minimum spacing and edge step up with embedment: hef 45 and 65 take (68, 45),
                // hef 80 takes (90, 60), and hef 95 takes (128, 85) mm. The hole is hef + 10 mm
                // and the plate hole is size + 2 mm. Torque is 7 or 9 kgf·m, about 68.6 or 88.3
                // N·m.
                lista.Add(new ProdutoDeAncoragem
                {
                    Id = $"indufix-pce{bitola}-hef{l.Hef:0}",
                    Fabricante = "Indufix",
                    Linha = "Parafuso PCE para concreto",
                    Modelo = $"PCE{bitola} embutimento {l.Hef:0}",
                    Tipo = TipoDeChumbador.Mecanico,
                    Diametro = bitola / 1000,
                    DiametroExterno = bitola / 1000,
                    DiametroDaBroca = bitola / 1000,
                    ProfundidadeDoFuro = (l.Hef + 10) / 1000,
                    Hef = l.Hef / 1000,
                    FuroNaChapa = (bitola + 2) / 1000,
                    EspessuraMinimaDoConcreto = Math.Max(2 * l.Hef, 100.0) / 1000,
                    EspacamentoMinimo = X / 1000,
                    BordaMinima = Y / 1000,
                    GamaInst = 1.2,
                    SoNaoFissurado = true,
                    TorqueNm = (bitola == 10 ? 7 : 9) * Kgf * 1000,
                    Chave = bitola == 10 ? "17 mm" : "19 mm",
                    Observacao =
                        "Cargas últimas médias de ensaio em concreto de 30 MPa (catálogo Chumbadores " +
                        "Indufix), divididas pelo fator da pág. 33 pelo tipo de carga (estática 4, " +
                        "variável 7, choque 10, dinâmica 15). Abaixo de 30 MPa a carga cai por " +
                        "√(fck/30) e a espessura mínima do concreto é 2·hef (hipóteses do programa). " +
                        "Parafuso autoatarraxante de aço médio carbono temperado; o furo é 10 mm mais " +
                        "fundo que o embutimento (hipótese, a ficha dá o furo por comprimento do parafuso).",
                    DeFabrica = true,
                    Tabela = TabelaDaIndufix(
                        bitola == 10 ? l.N10 : l.N12,
                        bitola == 10 ? l.V10 : l.V12,
                        $"Parafuso PCE, Indufix"),
                });
            }
        }

        // Products come out grouped by size, 10 first, then 12.
        return lista;
    }

    #endregion

    #region Cadastro (fábrica + catálogo do engenheiro)

    /// <summary>Todos os chumbadores de fábrica: Parabolt, Hardbolt, resinas Hard e Indufix.</summary>
    public static IReadOnlyList<ProdutoDeAncoragem> DeFabrica => _todos.Value;

    /// <summary>
    /// Reading any family list here also builds that family's own Lazy. Each family is therefore
    /// built once, whether it is reached directly or through this aggregate.
    /// </summary>
    private static readonly Lazy<List<ProdutoDeAncoragem>> _todos = new(() =>
    {
        // The concatenation order sets the order of Ler's result, since Ler walks this list first.
        var lista = new List<ProdutoDeAncoragem>();
        lista.AddRange(Parabolt);
        lista.AddRange(HardboltCarbono);
        lista.AddRange(HardboltInox);
        lista.AddRange(HardEpoxiPro);
        lista.AddRange(HardVi1101);
        lista.AddRange(HardEp131);
        lista.AddRange(IndufixJaqueta);
        lista.AddRange(IndufixPce);
        lista.AddRange(IndufixQuimicos);
        return lista;
    });

    /// <summary>
    /// Used for the file, for Iguais and for the single-product JSON calls alike, so a change here
    /// alters all of them together. Defaults are omitted on write, and enums travel as names. Named
    /// literals such as NaN are accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Formato = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// The file is an object with a version and a product list; Gravar writes version 1 and Ler
    /// does not check it.
    /// </summary>
    private sealed record ArquivoDto(int Versao, List<ProdutoDeAncoragem> Produtos);

    /// <summary>
    /// Lê o catálogo do engenheiro. Arquivo inexistente, corrompido ou
    /// inacessível resultam só nos de fábrica. Produtos do engenheiro com o
    /// mesmo Id sobrepõem os de fábrica.
    /// </summary>
    public static List<ProdutoDeAncoragem> Ler(string caminho)
    {
        // Starts empty, so a null path or a missing file leaves only the built-in products.
        var lidos = new List<ProdutoDeAncoragem>();
        // Only JSON, I/O, access and unsupported-path errors are swallowed; any other exception
        // reaches the caller.
        try
        {
            // A null path skips reading instead of passing null to File.Exists.
            if (caminho is not null && File.Exists(caminho))
            {
                // The whole file is read into memory before parsing.
                var texto = File.ReadAllText(caminho);
                // A file holding JSON null, or one without a product list, yields an empty list
                // instead of null.
                lidos = JsonSerializer.Deserialize<ArquivoDto>(texto, Formato)?.Produtos
                        ?? new List<ProdutoDeAncoragem>();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Anything partly read is discarded, so a bad file never mixes into the result.
            lidos = new List<ProdutoDeAncoragem>();
        }

        // Fábrica sobreposta pelo que o engenheiro gravou para o mesmo Id. Se ele
        // nunca gravou, vale o cadastro de fábrica.
        var resultado = new List<ProdutoDeAncoragem>();
        // Each built-in product keeps its position; only its content may be replaced.
        foreach (var fab in DeFabrica)
        {
            // If the file holds the same Id twice, the first occurrence wins.
            var lido = lidos.FirstOrDefault(u => u.Id == fab.Id);
            // A file entry replaces the built-in one but is forced back to DeFabrica = true, so
            // Gravar can later compare it against the built-in version.
            resultado.Add(lido is null ? fab : lido with { DeFabrica = true });
        }

        // Depois os do engenheiro com Id que não existe na fábrica.
        foreach (var u in lidos)
        {
            // Checking against the growing result drops file entries whose Id is a built-in one,
            // repeats an Id already taken, or is blank. For example, two file entries with Id "x"
            // add only the first, marked DeFabrica = false.
            if (resultado.All(p => p.Id != u.Id) && !string.IsNullOrWhiteSpace(u.Id))
                resultado.Add(u with { DeFabrica = false });
        }

        // The built-in products come first, in DeFabrica order, followed by the engineer's own
        // products in file order.
        return resultado;
    }

    /// <summary>
    /// Grava o catálogo. Produtos de fábrica sem edição ficam fora; os editados
    /// vão para o arquivo para sobrepor os de fábrica na leitura.
    /// </summary>
    public static void Gravar(string caminho, IEnumerable<ProdutoDeAncoragem> cadastro)
    {
        // Filters the given list: engineer products always pass, and built-in ones pass only when
        // edited.
        var aGravar = cadastro.Where(p =>
        {
            // Non-built-in products are written unconditionally, including any whose Id is blank,
            // which Ler will later drop.
            if (!p.DeFabrica) return true;
            // A product flagged as built-in whose Id no longer exists in DeFabrica is also kept,
            // because fab is null.
            var fab = DeFabrica.FirstOrDefault(f => f.Id == p.Id);
            // De fábrica sem edição nenhuma: nem registra no arquivo.
            return fab is null || !Iguais(fab, p);
        }).ToList();

        // Creates the target folder, if missing, before writing. Unlike Ler, this method lets I/O
        // and access errors propagate.
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        // The version is fixed at 1.
        var dto = new ArquivoDto(1, aGravar);
        // Overwrites the whole file. An unedited catalogue therefore produces a file with an empty
        // product list.
        File.WriteAllText(caminho, JsonSerializer.Serialize(dto, Formato));
    }

    /// <summary>
    /// Equality is byte-for-byte equality of the serialized JSON with the shared options. Any field
    /// change, including a floating-point difference in the last digit, counts as an edit.
    /// </summary>
    private static bool Iguais(ProdutoDeAncoragem a, ProdutoDeAncoragem b) =>
        JsonSerializer.Serialize(a, Formato) == JsonSerializer.Serialize(b, Formato);

    /// <summary>Serializa um chumbador para JSON, no formato do catálogo do engenheiro.</summary>
    public static string ParaJson(ProdutoDeAncoragem p) => JsonSerializer.Serialize(p, Formato);

    /// <summary>Lê um chumbador de JSON, no formato do catálogo do engenheiro.</summary>
    public static ProdutoDeAncoragem? DeJson(string json) =>
        JsonSerializer.Deserialize<ProdutoDeAncoragem>(json, Formato);

    /// <summary>Id que não colide com nenhum do cadastro.</summary>
    public static string IdLivre(IEnumerable<ProdutoDeAncoragem> cadastro, string base_)
    {
        // Built once, so each candidate is a set lookup instead of a scan.
        var ids = cadastro.Select(p => p.Id).ToHashSet();
        // The base itself is returned when it is free.
        var id = base_;
        // Suffixes start at 2: with "x" and "x-2" taken, the loop tries "x-2", then returns "x-3".
        for (int i = 2; ids.Contains(id); i++)
            id = $"{base_}-{i}";
        // The result differs from every Id in the given list, but is not reserved; two calls
        // before insertion can return the same value.
        return id;
    }

    #endregion
}
