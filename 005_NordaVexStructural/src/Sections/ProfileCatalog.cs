using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Sections;

/// <summary>Catálogo de perfis que vêm prontos de fábrica  -  perfilados dobrados (U, Ue, Z), I laminados e soldados, cantoneiras, tubos e compostos.</summary>
public static class ProfileCatalog
{
    /// <summary>Espessuras de chapa que o fornecedor tem para os perfilados: 1,8; 2; 2,25; 2,65; 3 mm.</summary>
    private static readonly double[] EspessurasDoFornecedor = { 1.8, 2.0, 2.25, 2.65, 3.0 };

    /// <summary>U simples NBR 15253: (ma, ba, chapa) em mm.</summary>
    private static readonly double[][] UsSimples =
    [
        [50, 25, 1.8], [50, 25, 2.0], [50, 25, 2.25], [50, 25, 2.65],          // 50×25 não tem 3 mm
        [75, 40, 1.8], [75, 40, 2.0], [75, 40, 2.25], [75, 40, 2.65], [75, 40, 3.0],
        [100, 40, 1.8], [100, 40, 2.0], [100, 40, 2.25], [100, 40, 2.65], [100, 40, 3.0],
        [100, 50, 1.8], [100, 50, 2.0], [100, 50, 2.25], [100, 50, 2.65], [100, 50, 3.0],
        [127, 50, 1.8], [127, 50, 2.0], [127, 50, 2.25], [127, 50, 2.65], [127, 50, 3.0],
        [150, 50, 1.8], [150, 50, 2.0], [150, 50, 2.25], [150, 50, 2.65], [150, 50, 3.0],
        [200, 50, 1.8], [200, 50, 2.0], [200, 50, 2.25], [200, 50, 2.65], [200, 50, 3.0],
        [150, 60, 2.65], [150, 60, 3.0],                                            // 150×60
        [200, 75, 3.0], [200, 75, 4.75],                                            // 200×75
    ];

    /// <summary>U de encaixe (telescópico) NBR 15253: (ma, ba extraída, chapa), nas 5 espessuras do fornecedor.</summary>
    private static readonly double[][] UsDeEncaixe =
        new[] { (68.0, 30.0), (92.0, 30.0), (120.0, 40.0), (142.0, 40.0), (193.0, 50.0) }
            .SelectMany(s => EspessurasDoFornecedor.Select(t => new[] { s.Item1, s.Item2, t })).ToArray();

    /// <summary>Ue (U enrijecido) NBR 15253: (ma, ba, s, chapa) em mm.</summary>
    private static readonly double[][] UsEnrijecidos =
    [
        [75, 40, 15, 2], [100, 40, 17, 2], [100, 50, 17, 2.25], [127, 50, 17, 2.25],
        [127, 50, 17, 2.65], [150, 60, 20, 2.25], [150, 60, 20, 2.65], [150, 60, 20, 3],
        [200, 75, 20, 2.65], [200, 75, 25, 3], [250, 85, 25, 3], [250, 85, 25, 3.75],
        [300, 85, 25, 3.75], [300, 100, 25, 4.75],
    ];

    /// <summary>Z enrijecido NBR 15253: (ma, ba, s, chapa) em mm.</summary>
    private static readonly double[][] ZsEnrijecidos =
    [
        [150, 60, 20, 2.25], [150, 60, 20, 2.65],
        [200, 75, 20, 2.65], [200, 75, 25, 3],
        [250, 85, 25, 3], [300, 85, 25, 3.75],
    ];

    /// <summary>Perfis I laminados (W e HP): (nome, d, bf, tw, tf) em mm.</summary>
    private static readonly (string, double, double, double, double)[] PerfisI =
    {
        ("W 150x13,0", 148, 100, 4.3, 4.9), ("W 150x18,0", 153, 102, 5.8, 7.1), ("W 150x22,5", 152, 152, 5.8, 6.6),
        ("W 200x15,0", 200, 100, 4.3, 5.2), ("W 200x19,3", 203, 102, 5.8, 6.5), ("W 200x22,5", 206, 102, 6.2, 8.0),
        ("W 200x26,6", 207, 133, 5.8, 8.4), ("W 200x31,3", 210, 134, 6.4, 10.2),
        ("W 250x17,9", 251, 101, 4.8, 5.3), ("W 250x22,3", 254, 102, 5.8, 6.9), ("W 250x25,3", 257, 102, 6.1, 8.4),
        ("W 250x28,4", 260, 102, 6.4, 10.0), ("W 250x32,7", 258, 146, 6.1, 9.1), ("W 250x38,5", 262, 147, 6.6, 11.2),
        ("W 310x21,0", 303, 101, 5.1, 5.7), ("W 310x23,8", 305, 101, 5.6, 6.7), ("W 310x28,3", 309, 102, 6.0, 8.9),
        ("W 310x32,7", 313, 102, 6.6, 10.8), ("W 310x38,7", 310, 165, 5.8, 9.7), ("W 310x44,5", 313, 166, 6.6, 11.2),
        ("W 360x32,9", 349, 127, 5.8, 8.5), ("W 360x39,0", 353, 128, 6.5, 10.7), ("W 360x44,0", 352, 171, 6.9, 9.8),
        ("W 360x51,0", 355, 171, 7.2, 11.6),
        ("W 410x38,8", 399, 140, 6.4, 8.8), ("W 410x46,1", 403, 140, 7.0, 11.2), ("W 410x53,0", 403, 177, 7.5, 10.9),
        ("W 460x52,0", 450, 152, 7.6, 10.8), ("W 460x60,0", 455, 153, 8.0, 13.3),
        ("W 530x66,0", 525, 165, 8.9, 11.4), ("W 530x74,0", 529, 166, 9.7, 13.6),
        ("W 610x101,0", 603, 228, 10.5, 14.9),
        ("HP 200x53,0", 204, 207, 11.3, 11.3), ("HP 250x62,0", 246, 256, 10.5, 10.7), ("HP 310x79,0", 299, 306, 11.0, 11.0),
    };

    /// <summary>Cantoneiras de abas iguais laminadas: (abas, espessura) em mm.</summary>
    private static readonly double[][] Cantoneiras =
    [
        [25, 3], [32, 3], [38, 3.2], [38, 4.8], [50, 4.8], [50, 6.35],
        [63, 4.8], [63, 6.35], [76, 6.35], [76, 9.5], [89, 6.35], [89, 9.5],
        [102, 6.35], [102, 9.5], [102, 12.7],
    ];

    /// <summary>Tubos circulares NBR 5580 (série equivalente ISO): (D externo, espessura) em mm.</summary>
    private static readonly double[][] TubosCirculares =
    [
        [26.9, 2.0], [33.7, 2.0], [42.4, 2.0], [48.3, 2.0], [48.3, 3.0], [60.3, 2.0],
        [60.3, 3.0], [73.0, 3.0], [88.9, 3.0], [101.6, 3.0], [114.3, 3.75], [141.3, 4.0],
        [168.3, 4.75], [219.1, 6.35],
    ];

    /// <summary>Tubos retangulares/quadrados NBR 11009 (série equivalente): (a, b, espessura).</summary>
    private static readonly double[][] TubosRetangulares =
    [
        [30, 30, 2.0], [40, 40, 2.0], [50, 50, 2.0], [50, 50, 3.0], [60, 60, 2.0],
        [60, 60, 3.0], [70, 70, 3.0], [80, 80, 3.0], [100, 100, 3.0], [100, 100, 4.0],
        [120, 120, 4.0], [150, 150, 6.35],
        [50, 30, 2.0], [60, 40, 2.0], [80, 40, 3.0], [100, 50, 3.0], [110, 60, 3.0],
        [120, 60, 4.0], [150, 100, 4.0],
    ];

    /// <summary>Tubos retangulares para uso industrial (ABNT NBR 14147; série equivalente) em mm: (a, b, e).</summary>
    private static readonly double[][] TubosIndustriaisRetangulares =
    [
        [15, 15, 0.75], [15, 15, 0.9], [15, 15, 1.2], [20, 20, 0.75], [20, 20, 0.85],
        [20, 20, 0.9], [20, 20, 1.2], [25, 25, 0.9], [25, 25, 1.2], [30, 30, 0.9],
        [30, 30, 1.2], [40, 40, 1.2], [40, 40, 1.5], [50, 50, 1.2], [60, 60, 1.2],
        [70, 70, 2.0], [80, 80, 1.5], [80, 80, 2.0], [100, 100, 2.0],
        [30, 20, 0.75], [30, 20, 0.9], [30, 20, 1.2], [30, 20, 1.5], [40, 20, 0.9],
        [40, 20, 1.2], [40, 30, 0.9], [40, 30, 1.2], [50, 20, 1.2], [50, 30, 0.9],
        [50, 30, 1.2], [50, 30, 1.5], [60, 40, 1.2], [60, 40, 1.5], [70, 30, 1.2],
        [70, 30, 2.0], [80, 40, 1.2], [80, 40, 1.5], [80, 40, 2.0], [100, 40, 1.5],
        [100, 40, 2.0], [100, 50, 1.5], [100, 50, 2.25], [150, 50, 2.0], [150, 50, 2.25],
    ];

    /// <summary>Tubos redondos para uso industrial (ABNT NBR 14147; equivalente DIN 2440): (D, e) em mm.</summary>
    private static readonly double[][] TubosIndustriaisRedondos =
    [
        [12.7, 0.9], [15.87, 0.9], [15.87, 1.2], [19.05, 0.9], [19.05, 1.2],
        [19.05, 1.5], [22.22, 0.9], [22.22, 1.2], [22.22, 1.5], [25.4, 0.9],
        [25.4, 1.2], [25.4, 1.5], [25.4, 2.0], [31.75, 0.9], [31.75, 1.2],
        [31.75, 1.5], [31.75, 2.0], [31.75, 2.65], [38.1, 0.9], [38.1, 1.2],
        [38.1, 1.5], [38.1, 2.0], [44.45, 2.0], [50.8, 0.9], [50.8, 1.2],
        [50.8, 1.5], [50.8, 2.0], [50.8, 2.25], [50.8, 2.65], [63.5, 1.2],
        [63.5, 1.5], [63.5, 2.0], [76.2, 1.2], [76.2, 1.5], [76.2, 2.0],
        [76.2, 2.25], [76.2, 3.0], [76.2, 3.75], [101.6, 1.5], [101.6, 2.0],
        [101.6, 2.25], [101.6, 3.0], [101.6, 4.75], [203.2, 3.0],
    ];

    /// <summary>Cantoneiras de abas iguais conformadas a frio (ABNT NBR 6655; série preferida): (abas, espessura) em mm.</summary>
    private static readonly double[][] CantoneirasFrio =
    [
        [40, 2.0], [50, 2.0], [50, 2.65], [60, 2.65], [60, 3.0],
        [75, 3.0], [75, 3.75], [100, 3.0], [100, 4.75],
    ];

    private static IReadOnlyList<SteelProfile>? _todos;

    /// <summary>Todo o catálogo embarcado, montado uma vez.</summary>
    public static IReadOnlyList<SteelProfile> Todos => _todos ??= Montar();

    /// <summary>Aço dos perfilados de chapa dobrada: A36 (Fy 250 MPa). Os I laminados e soldados
    /// saem em A572 Gr.50.</summary>
    public static SteelGrade AcoDosDobrados => SteelGrade.A36;

    /// <summary>Espessura (mm) da chapa de ligação da dupla cantoneira, pelo tamanho da aba.</summary>
    private static double ChapaDaDupla(double aba) => aba switch
    {
        <= 38 => 4.75,
        <= 64 => 6.35,
        <= 76 => 8.0,
        _ => 9.5,
    };

    private static IEnumerable<(double d, double bf, double tw, double tf)> Soldados()
    {
        foreach (double d in new[] { 250.0, 300, 350, 400, 450, 500, 550, 600, 700 })
        {
            // Web thickness steps with height: 4.75 mm up to 350, 6.35 mm up to 500 and 8 mm above
            // that. The tf filter below therefore removes more flanges on the deeper sections. At
            // d = 550, tw is 8 and the 6.35 flange is skipped.
            double tw = d <= 350 ? 4.75 : d <= 500 ? 6.35 : 8.0;
            foreach (double bf in new[] { 120.0, 150, 200, 250 })
            {
                // Caps bf at two thirds of d. At d = 300 the cap is exactly 200, so 200 passes and
                // 250 does not.
                if (bf > d / 1.5) continue;               // mesa larga demais para a altura
                foreach (double tf in new[] { 6.35, 8.0, 9.5, 12.5 })
                {
                    // Keeps the flange at least as thick as the web.
                    if (tf < tw) continue;                // mesa mais fina que a alma é ruim de produzir
                    // Limits the half-flange slenderness to 13. For bf = 200, tf 6.35 gives 15.7
                    // and is dropped, while tf 8 gives 12.5 and is kept.
                    if (bf / (2 * tf) > 13) continue;     // mesa esbelta demais
                    yield return (d, bf, tw, tf);
                }
            }
        }
    }

    /// <summary>
    /// Insertion order matters. The industrial tubes are deduplicated against everything added
    /// before them, so an earlier entry keeps its name and grade.
    /// </summary>
    private static IReadOnlyList<SteelProfile> Montar()
    {
        var todos = new List<SteelProfile>();
        // Every simple U goes out in the cold-formed grade, including the 4.75 mm 200×75 entry.
        foreach (var s in UsSimples)
            todos.Add(SteelProfile.De(ColdFormedShape.UsimplesMm(s[0], s[1], s[2]), AcoDosDobrados));
        foreach (var s in UsDeEncaixe)
            todos.Add(SteelProfile.De(ColdFormedShape.UencaixeMm(s[0], s[1], s[2]), AcoDosDobrados));
        foreach (var s in UsEnrijecidos)
            todos.Add(SteelProfile.De(ColdFormedShape.UenrijecidoMm(s[0], s[1], s[2], s[3]), AcoDosDobrados));
        foreach (var s in ZsEnrijecidos)
            todos.Add(SteelProfile.De(ColdFormedShape.ZenrijecidoMm(s[0], s[1], s[2], s[3]), AcoDosDobrados));
        foreach (var (nome, d, bf, tw, tf) in PerfisI)
            todos.Add(SteelProfile.De(ISectionShape.Mm(nome, d, bf, tw, tf), SteelGrade.A572_50));
        foreach (var s in Cantoneiras)
            todos.Add(SteelProfile.De(AngleShape.IguaisMm(s[0], s[1]), SteelGrade.A36));
        foreach (var s in TubosCirculares)
            todos.Add(SteelProfile.De(TubularShape.CircularMm(s[0], s[1]), SteelGrade.A500B));
        foreach (var s in TubosRetangulares)
            todos.Add(SteelProfile.De(TubularShape.RetangularMm(s[0], s[1], s[2]), SteelGrade.A500B));

        // Tubos da ABNT NBR 14147 saem com o aço de tubo industrial. Nome que já existe no
        // catálogo sai uma vez (prevalece o que veio na frente): o QuickDim lista por nome.
        var vistos = new HashSet<string>(todos.Select(x => x.Nome), StringComparer.OrdinalIgnoreCase);
        // These rows are stored as (a, b, e), and the shape receives them in that order. The
        // generated name follows that argument order, and the duplicate check compares against
        // that name.
        foreach (var s in TubosIndustriaisRetangulares)
        {
            var p = SteelProfile.De(TubularShape.RetangularMm(s[0], s[1], s[2]), SteelGrade.TuboIndustrial);
            // Add returns false when the name is already in the set, compared without case. A tube
            // whose name matches a structural tube is then skipped, and the A500B entry stays.
            if (vistos.Add(p.Nome)) todos.Add(p);
        }
        foreach (var s in TubosIndustriaisRedondos)
        {
            var p = SteelProfile.De(TubularShape.CircularMm(s[0], s[1]), SteelGrade.TuboIndustrial);
            // Same rule as for the rectangular tubes. A round industrial tube that names the same
            // as a NBR 5580 tube is dropped.
            if (vistos.Add(p.Nome)) todos.Add(p);
        }

        // Cantoneiras conformadas a frio, no aço dos dobrados.
        foreach (var s in CantoneirasFrio)
            todos.Add(SteelProfile.De(ColdFormedShape.CantoneiraMm(s[0], s[1]), AcoDosDobrados));

        // Duplas cantoneiras, com a chapa de ligação escolhida pela aba.
        foreach (var s in Cantoneiras)
            todos.Add(SteelProfile.De(CompositeShape.DuplaCantoneiraMm(s[0], s[1], ChapaDaDupla(s[0])), SteelGrade.A36));
        // The connecting plate is chosen by leg size. A 50 mm leg gets 6.35 mm and a 100 mm leg
        // gets 9.5 mm.
        foreach (var s in CantoneirasFrio)
            todos.Add(SteelProfile.De(CompositeShape.DuplaCantoneiraFrioMm(s[0], s[1], ChapaDaDupla(s[0])), AcoDosDobrados));

        // As duplas em U (caixa e costas com costas) saem dos U simples e enrijecidos que já temos.
        foreach (var s in UsSimples)
        {
            // The single U is built again from the same row, so each pair matches a simple U
            // already in the list.
            var u = ColdFormedShape.UsimplesMm(s[0], s[1], s[2]);
            todos.Add(SteelProfile.De(CompositeShape.Caixa(u), AcoDosDobrados));
            todos.Add(SteelProfile.De(CompositeShape.CostasComCostas(u), AcoDosDobrados));
        }
        // Each stiffened U also yields one box pair and one back-to-back pair, both in the
        // cold-formed grade.
        foreach (var s in UsEnrijecidos)
        {
            var ue = ColdFormedShape.UenrijecidoMm(s[0], s[1], s[2], s[3]);
            todos.Add(SteelProfile.De(CompositeShape.Caixa(ue), AcoDosDobrados));
            todos.Add(SteelProfile.De(CompositeShape.CostasComCostas(ue), AcoDosDobrados));
        }

        // Soldados (PS d x bf x tw x tf).
        var cultura = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        foreach (var (d, bf, tw, tf) in Soldados())
        {
            // The pt-BR culture with "0.##" gives a comma decimal and drops trailing zeros. For
            // example, 250, 120, 4.75 and 6.35 become "PS 250x120x4,75x6,35". Changing the culture
            // would change names that Buscar and the name comparisons rely on.
            string nome = $"PS {d.ToString("0.##", cultura)}x{bf.ToString("0.##", cultura)}x{tw.ToString("0.##", cultura)}x{tf.ToString("0.##", cultura)}";
            // The name is built here instead of coming from a table. The shape is then marked as
            // welded through a with-copy, so it is told apart from the rolled W and HP sections
            // that share ISectionShape.
            todos.Add(SteelProfile.De(ISectionShape.Mm(nome, d, bf, tw, tf) with { Soldado = true }, SteelGrade.A572_50));
        }

        // Welded sections are added last. They are not checked against the name set.
        return todos;
    }

    /// <summary>Perfis de uma só família, já ordenados da mais leve para a mais pesada.</summary>
    public static IReadOnlyList<SteelProfile> Familia(FamiliaDePerfil familia) =>
        Todos.Where(p => p.Familia == familia).OrderBy(p => p.MassaPorMetro).ToList();

    /// <summary>
    /// Candidatos a um papel no QuickDim, já ordenados da mais leve. Sem argumentos vem tudo o que o
    /// catálogo tem.
    /// </summary>
    public static IReadOnlyList<SteelProfile> Candidatos(params FamiliaDePerfil[] familias) =>
        (familias.Length == 0 ? Todos : Todos.Where(p => familias.Contains(p.Familia)))
        .OrderBy(p => p.MassaPorMetro)
        .ThenBy(p => p.Nome, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Se a espessura nominal do perfil atende o mínimo para o papel (principal ou secundário).
    /// Barras redondas e perfis sem espessura declarada sempre atendem.
    /// </summary>
    public static bool AtendeEspessuraMinima(SteelProfile p, bool principal)
    {
        // Round bars are sized by diameter, so the wall-thickness limit does not apply to them.
        if (p.Familia == FamiliaDePerfil.BarraRedonda) return true;     // diâmetro, não usa este limite
        // Thickness here is in metres, since the limits are 0.0012 and 0.0009, which is 1.2 and
        // 0.9 mm. Zero, or anything within 1e-9 of it, means no thickness was declared.
        if (p.P.Espessura <= 1e-9) return true;                         // sem espessura nominal declarada
        // The 1e-9 tolerance lets a 1.2 mm wall stored as a value just under 0.0012 still count as
        // principal. Walls of 0.9 mm pass only as secondary, and 0.75 mm tubes pass neither.
        return p.P.Espessura >= (principal ? EspessuraMinimaPrincipal : EspessuraMinimaSecundaria) - 1e-9;
    }

    /// <summary>Espessura mínima para elemento principal.</summary>
    public const double EspessuraMinimaPrincipal = 0.0012;
    /// <summary>Espessura mínima para elemento secundário.</summary>
    public const double EspessuraMinimaSecundaria = 0.0009;

    /// <summary>Busca por nome, sem diferenciar maiúsculas.</summary>
    public static SteelProfile? Buscar(string nome) =>
        Todos.FirstOrDefault(p => string.Equals(p.Nome, nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>Os perfis do catálogo dos tipos pedidos, ordenados por massa e depois por nome.</summary>
    public static IReadOnlyList<SteelProfile> DosTipos(TiposDePerfil tipos) =>
        Todos.Where(p => (p.Tipo & tipos) != 0).OrderBy(p => p.MassaPorMetro).ThenBy(p => p.Nome, System.StringComparer.Ordinal).ToList();
}
