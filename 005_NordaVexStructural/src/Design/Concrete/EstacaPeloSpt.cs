namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Uma leitura de sondagem: a profundidade do ensaio, o número de golpes do índice de penetração e o solo do estrato.
/// </summary>
public sealed record LeituraSpt(double ProfundidadeM, int N, TipoDeSolo Solo);

/// <summary>
/// A capacidade de carga de uma estaca num método de cálculo, separada nas duas parcelas e na soma, em quilonewtons.
/// </summary>
public sealed record CapacidadeDaEstaca(string Metodo, double Ponta, double Lateral)
{
    public double Total => Ponta + Lateral;
}

/// <summary>
/// A capacidade de carga de uma estaca a partir da sondagem SPT, pelos métodos de Aoki-Velloso e de Décourt-Quaresma.
/// </summary>
/// <remarks>
/// Estimativa de projeto: a carga admissível é a menor capacidade dos dois métodos dividida pelo fator de segurança global.
/// </remarks>
public static class EstacaPeloSpt
{
    public const double FatorDeSeguranca = 2.0;

    /// <summary>
    /// Os coeficientes K, em quilopascal, e alfa de Aoki e Velloso para cada solo.
    /// </summary>
    public static (double K, double Alfa) AokiVelloso(TipoDeSolo s) => s switch
    {
        TipoDeSolo.Areia => (1000, 0.014),
        TipoDeSolo.AreiaSiltosa => (800, 0.020),
        TipoDeSolo.AreiaSiltoArgilosa => (700, 0.024),
        TipoDeSolo.AreiaArgilosa => (600, 0.030),
        TipoDeSolo.AreiaArgiloSiltosa => (500, 0.028),
        TipoDeSolo.Silte => (400, 0.030),
        TipoDeSolo.SilteArenoso => (550, 0.022),
        TipoDeSolo.SilteArenoArgiloso => (450, 0.028),
        TipoDeSolo.SilteArgiloso => (230, 0.034),
        TipoDeSolo.SilteArgiloArenoso => (250, 0.030),
        TipoDeSolo.Argila => (200, 0.060),
        TipoDeSolo.ArgilaArenosa => (350, 0.024),
        TipoDeSolo.ArgilaArenoSiltosa => (300, 0.028),
        TipoDeSolo.ArgilaSiltosa => (220, 0.040),
        _ => (330, 0.030),
    };

    /// <summary>
    /// O fator F1 de Aoki e Velloso pelo tipo de estaca: 2,5 para Franki, 1,75 para metálica, 1 + D/0,8 para pré-moldada,
    /// 3 para escavada e 2 nos demais casos.
    /// </summary>
    public static double F1(TipoDeEstaca t, double diametro) => t switch
    {
        TipoDeEstaca.Franki => 2.5,
        TipoDeEstaca.Metalica => 1.75,
        TipoDeEstaca.PreMoldada => 1 + diametro / 0.8,
        TipoDeEstaca.Escavada => 3.0,
        _ => 2.0,
    };

    /// <summary>
    /// The order of the members matches the ranges in GrupoDe, which depends on the declared order
    /// of TipoDeSolo.
    /// </summary>
    private enum Grupo { Argila, Intermediario, Areia }

    /// <summary>
    /// This relies on the enum order, with the sands declared contiguously from Areia to
    /// AreiaArgiloSiltosa and the clays from Argila to ArgilaSiltoArenosa. Anything else counts as
    /// intermediate, meaning silts.
    /// </summary>
    private static Grupo GrupoDe(TipoDeSolo s) =>
        s is >= TipoDeSolo.Areia and <= TipoDeSolo.AreiaArgiloSiltosa ? Grupo.Areia
        : s is >= TipoDeSolo.Argila and <= TipoDeSolo.ArgilaSiltoArenosa ? Grupo.Argila
        : Grupo.Intermediario;

    /// <summary>
    /// O C de Décourt-Quaresma, em quilonewtons por metro quadrado: 120 para as argilas, 250 para os siltes arenosos,
    /// 200 para os demais siltes e 400 para as areias.
    /// </summary>
    public static double C(TipoDeSolo s) => GrupoDe(s) switch
    {
        Grupo.Argila => 120,
        Grupo.Areia => 400,
        _ => s is TipoDeSolo.SilteArenoso or TipoDeSolo.SilteArenoArgiloso ? 250 : 200,
    };

    /// <summary>
    /// O alfa e o beta de Décourt-Quaresma pelo tipo de estaca e pelo solo: 1 e 1 para pré-moldada, metálica e Franki;
    /// 0,3 e 1 para hélice contínua; para raiz, alfa de 0,85 nas argilas, 0,6 nos intermediários e 0,5 nas areias, com beta 1,5;
    /// e nas demais, o mesmo alfa, com beta de 0,8, 0,6 e 0,5.
    /// </summary>
    public static (double Alfa, double Beta) AlfaBeta(TipoDeEstaca t, TipoDeSolo s)
    {
        Grupo g = GrupoDe(s);
        double Escavada() => g switch { Grupo.Argila => 0.85, Grupo.Intermediario => 0.6, _ => 0.5 };
        return t switch
        {
            TipoDeEstaca.PreMoldada or TipoDeEstaca.Metalica or TipoDeEstaca.Franki => (1.0, 1.0),
            TipoDeEstaca.HeliceContinua => (0.3, 1.0),
            TipoDeEstaca.Raiz => (g switch { Grupo.Argila => 0.85, Grupo.Intermediario => 0.6, _ => 0.5 }, 1.5),
            _ => (Escavada(), g switch { Grupo.Argila => 0.8, Grupo.Intermediario => 0.6, _ => 0.5 }),
        };
    }

    /// <summary>
    /// Returns the first reading at or below the given depth. A pile deeper than the whole borehole
    /// uses the deepest reading. An empty list makes MaxBy return null, so the caller fails.
    /// </summary>
    private static LeituraSpt Em(IReadOnlyList<LeituraSpt> spt, double profundidade) =>
        spt.OrderBy(l => l.ProfundidadeM).FirstOrDefault(l => l.ProfundidadeM >= profundidade - 1e-6)
        ?? spt.MaxBy(l => l.ProfundidadeM)!;

    /// <summary>
    /// A capacidade de carga pelo método de Aoki e Velloso, com a parcela de ponta no estrato da base e a lateral somada
    /// nos estratos percorridos pelo fuste.
    /// </summary>
    public static CapacidadeDaEstaca AokiVelloso(IReadOnlyList<LeituraSpt> spt, TipoDeEstaca tipo, double d, double l)
    {
        // Units are metres. The skin term uses F2 = 2·F1, with D in metres for the precast F1. For
        // example, D = 0.4 gives F1 = 1.5 and F2 = 3.
        double f = F1(tipo, d), f2 = 2 * f, area = Math.PI * d * d / 4, pi = Math.PI * d;
        LeituraSpt baseDaEstaca = Em(spt, l);
        // Gives the unit tip resistance in kPa. It is multiplied by the tip area only on return.
        double ponta = AokiVelloso(baseDaEstaca.Solo).K * baseDaEstaca.N / f;

        double lateral = 0, acima = 0;
        // Each reading is treated as covering the layer from the previous reading's depth down to
        // its own. The first layer starts at 0 m, and the last one is cut off at the pile length
        // l.
        foreach (LeituraSpt s in spt.OrderBy(x => x.ProfundidadeM))
        {
            if (acima >= l - 1e-9) break;
            double ate = Math.Min(s.ProfundidadeM, l);
            var (k, alfa) = AokiVelloso(s.Solo);
            // For example, with sand K = 1000, α = 0.014, N = 10, F2 = 3, D = 0.4 and a 1 m layer:
            // 0.014·1000·10/3·1.2566·1 ≈ 58.6 kN.
            lateral += alfa * k * s.N / f2 * pi * (ate - acima);
            acima = s.ProfundidadeM;
        }

        return new CapacidadeDaEstaca("Aoki-Velloso", ponta * area, lateral);
    }

    /// <summary>
    /// A capacidade de carga pelo método de Décourt-Quaresma, com a parcela de ponta pela média de N em torno da base
    /// e a lateral por beta vezes dez vezes (Nl/3 + 1) sobre a área do fuste.
    /// </summary>
    public static CapacidadeDaEstaca DecourtQuaresma(IReadOnlyList<LeituraSpt> spt, TipoDeEstaca tipo, double d, double l)
    {
        double area = Math.PI * d * d / 4, pi = Math.PI * d;
        List<LeituraSpt> p = spt.OrderBy(x => x.ProfundidadeM).ToList();
        // The base is the first reading at or below l. If every reading is shallower, the last one
        // is used.
        int ib = p.FindIndex(x => x.ProfundidadeM >= l - 1e-6);
        if (ib < 0) ib = p.Count - 1;
        // Np averages the readings just above, at and below the base, so three values. At the
        // first reading it averages only two, and fewer when the list ends early.
        double np = p.Skip(Math.Max(0, ib - 1)).Take(ib == 0 ? 2 : 3).ToList().Average(x => x.N);

        // Alfa, beta and C are all taken from the soil at the base.
        LeituraSpt baseRef = p[ib];
        var (alfa, beta) = AlfaBeta(tipo, baseRef.Solo);
        double ponta = alfa * C(baseRef.Solo) * np;

        // A média de N no fuste, com os valores cortados em 3 e 50.
        List<LeituraSpt> fuste = p.Take(Math.Max(0, ib - 1)).Where(x => x.ProfundidadeM <= l + 1e-6).ToList();
        // With no shaft readings, Nl falls back to the method's minimum of 3 and β falls back to
        // the base soil's value.
        double nl = fuste.Count > 0 ? fuste.Average(x => Math.Clamp(x.N, 3, 50)) : 3;
        double I = fuste.Count > 0 ? fuste.Average(x => AlfaBeta(tipo, x.Solo).Beta) : beta;
        // The unit skin friction is β·10·(Nl/3+1) kPa over the full length l. For example, β = 1,
        // Nl = 12, D = 0.4 and l = 10 gives 50·1.2566·10 ≈ 628 kN.
        double lateral = I * 10 * (nl / 3 + 1) * pi * l;

        return new CapacidadeDaEstaca("Décourt-Quaresma", ponta * area, lateral);
    }

    /// <summary>
    /// A carga admissível, pelo menor dos dois métodos dividido pelo fator de segurança, a parcela lateral admissível
    /// do mesmo modo e o resultado de cada método.
    /// </summary>
    public static (double CargaAdmissivel, double Lateral, CapacidadeDaEstaca AokiVelloso, CapacidadeDaEstaca DecourtQuaresma) Admissivel(
        IReadOnlyList<LeituraSpt> spt, TipoDeEstaca tipo, double d, double l)
    {
        // Each method is evaluated separately. The total and the shaft share are each the smaller
        // of the two, so they may come from different methods.
        CapacidadeDaEstaca av = AokiVelloso(spt, tipo, d, l), dq = DecourtQuaresma(spt, tipo, d, l);
        return (Math.Min(av.Total, dq.Total) / FatorDeSeguranca, Math.Min(av.Lateral, dq.Lateral) / FatorDeSeguranca, av, dq);
    }

    public static string Nome(TipoDeEstaca t) => t switch
    {
        TipoDeEstaca.HeliceContinua => "hélice contínua",
        TipoDeEstaca.PreMoldada => "pré-moldada",
        TipoDeEstaca.Raiz => "raiz",
        TipoDeEstaca.Metalica => "metálica",
        TipoDeEstaca.Franki => "Franki",
        _ => "escavada",
    };

    public static string Nome(TipoDeSolo s) => s switch
    {
        TipoDeSolo.AreiaSiltosa => "areia siltosa",
        TipoDeSolo.AreiaSiltoArgilosa => "areia silto-argilosa",
        TipoDeSolo.AreiaArgilosa => "areia argilosa",
        TipoDeSolo.AreiaArgiloSiltosa => "areia argilo-siltosa",
        TipoDeSolo.Silte => "silte",
        TipoDeSolo.SilteArenoso => "silte arenoso",
        TipoDeSolo.SilteArenoArgiloso => "silte areno-argiloso",
        TipoDeSolo.SilteArgiloso => "silte argiloso",
        TipoDeSolo.SilteArgiloArenoso => "silte argilo-arenoso",
        TipoDeSolo.Argila => "argila",
        TipoDeSolo.ArgilaArenosa => "argila arenosa",
        TipoDeSolo.ArgilaArenoSiltosa => "argila areno-siltosa",
        TipoDeSolo.ArgilaSiltosa => "argila siltosa",
        TipoDeSolo.ArgilaSiltoArenosa => "argila silto-arenosa",
        _ => "areia",
    };
}
