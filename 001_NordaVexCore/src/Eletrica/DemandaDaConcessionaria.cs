using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Core.Eletrica;

/// <summary>
/// A demanda que a concessionária usa para dimensionar o ramal, o padrão e o transformador:
/// da norma <b>Energisa NDU‑001, versão 7, item 9 (Tabelas 5–18)</b>. Feita para o instalador
/// ler e conferir: cada número sai da tabela, com o passo a passo, e as notas do rodapé viram
/// avisos.
/// <para>
/// Os valores das Tabelas 16 e 18 são <b>mínimos</b>: a proteção é a do limite de cima da faixa.
/// </para>
/// </summary>
public static class DemandaDaConcessionaria
{
    public const string Fonte = "Energisa NDU-001 versão 7.0 (nov/2024)";

    /// <summary>Fator de potência do item 9.1.</summary>
    public const double FatorDePotencia = 0.92;

    // ---------------------------------------------------------------
    // d1 — iluminação e tomadas (Tabela 5). Faixas ACUMULATIVAS: a
    // demanda do iluminação é a SOMA dos trechos, não o degrau único.
    // ---------------------------------------------------------------

    private static readonly (double Ate, double Fator)[] Residencia =
    [
        (1, 0.86), (2, 0.75), (3, 0.66), (4, 0.59), (5, 0.52),
        (6, 0.45), (7, 0.40), (8, 0.35), (9, 0.31), (10, 0.27),
        (75, 0.24),
    ];

    /// <summary>d1 da Tabela 5, pelo uso da unidade.</summary>
    public static double DemandaDeIluminacaoETomadas(double cargaKW, UsoDaUnidade uso)
    {
        // A zero or negative load gives zero demand for every use, so the bands never see a
        // negative width.
        if (cargaKW <= 0) return 0;

        // A use not listed here takes the whole load, with factor 1.
        return uso switch
        {
            UsoDaUnidade.Residencia => Faixas(cargaKW, Residencia),
            UsoDaUnidade.Comercio => cargaKW * 0.86,
            UsoDaUnidade.Escritorio => Faixas(cargaKW, [(20, 0.86), (double.MaxValue, 0.70)]),
            UsoDaUnidade.Escola => Faixas(cargaKW, [(12, 0.86), (double.MaxValue, 0.50)]),
            UsoDaUnidade.Hospital => Faixas(cargaKW, [(50, 0.40), (double.MaxValue, 0.20)]),
            UsoDaUnidade.Hotel => Faixas(cargaKW, [(20, 0.50), (100, 0.40), (double.MaxValue, 0.30)]),
            _ => cargaKW,
        };
    }

    /// <summary>
    /// Adds up band by band, not one step for the whole load. Bands must be in ascending order of
    /// Ate. Example for a residence with 3.5 kW: 1×0.86 + 1×0.75 + 1×0.66 + 0.5×0.59 = 2.565 kW.
    /// </summary>
    private static double Faixas(double carga, (double Ate, double Fator)[] faixas)
    {
        double acumulado = 0;
        double anterior = 0;

        foreach (var (ate, fator) in faixas)
        {
            // Stops once the load is used up. Load above the last Ate adds nothing, so a residence
            // beyond 75 kW counts only its first 75 kW.
            if (carga <= anterior) break;
            // Only the part of the load inside this band, from the previous Ate up to this Ate,
            // takes this band's factor.
            acumulado += (Math.Min(carga, ate) - anterior) * fator;
            anterior = ate;
        }

        return acumulado;
    }

    // ---------------------------------------------------------------
    // d2..d5 — os aparelhos, pelo fator do número de aparelhos
    // (Tabelas 6–11).
    // ---------------------------------------------------------------

    /// <summary>Tabela 6. Para mais de 24 aparelhos, 30 %.</summary>
    public static double FatorAquecimento(int n) => n switch
    {
        <= 0 => 0,
        24 => 0.31,
        _ => n > 24 ? 0.30 : (new[]
        {
            100, 75, 70, 66, 62, 59, 56, 53, 51, 49, 47, 45, 43, 41, 40, 39, 38, 37, 36, 35, 34, 33, 32, 31,
        })[n - 1] / 100.0,
    };

    /// <summary>Tabela 7.</summary>
    public static double FatorSecadoraEtc(int n) => n switch
    {
        <= 0 => 0,
        1 => 1.0,
        <= 4 => 0.70,
        <= 6 => 0.60,
        <= 9 => 0.50,
        _ => 0.45,
    };

    /// <summary>Tabela 8.</summary>
    public static double FatorFogao(int n) => n switch
    {
        <= 0 => 0,
        1 => 1.0,
        2 => 0.60,
        3 => 0.48,
        4 => 0.40,
        5 => 0.37,
        6 => 0.35,
        7 => 0.33,
        8 => 0.32,
        9 => 0.31,
        <= 11 => 0.30,
        <= 15 => 0.28,
        <= 20 => 0.27,
        <= 25 => 0.26,
        _ => 0.25,
    };

    /// <summary>
    /// Tabelas 10 (residencial) e 11 (comercial/serviços/industrial).
    /// </summary>
    public static double FatorArCondicionado(int n, bool residencial) => n <= 0 ? 0 : residencial
        ? n switch
        {
            1 => 1.00,
            2 => 0.88,
            3 => 0.82,
            4 => 0.78,
            5 => 0.76,
            6 => 0.74,
            7 => 0.72,
            8 => 0.71,
            <= 11 => 0.70,
            <= 14 => 0.68,
            <= 16 => 0.67,
            <= 22 => 0.66,
            <= 30 => 0.65,
            <= 50 => 0.64,
            _ => 0.62,
        }
        : n switch
        {
            <= 10 => 1.00,
            <= 20 => 0.90,
            <= 30 => 0.82,
            <= 40 => 0.80,
            <= 50 => 0.77,
            _ => 0.75,
        };

    // ---------------------------------------------------------------
    // d6 — motores (Tabelas 12 e 13): cada um entra na linha da
    // POTÊNCIA COMERCIAL, e eles se agrupam pelo número de motores.
    // ---------------------------------------------------------------

    private sealed record LinhaDeMotor(double Cv, double Kw, double Kva, double Cos, double Um, double Dois, double TresACinco, double MaisDeCinco);

    // Tabela 12 — monofásicos.
    private static readonly LinhaDeMotor[] Monofasicos =
    [
        new(1 / 3.0, 0.52, 0.74, 0.71, 0.74, 0.59, 0.51, 0.44),
        new(0.5, 0.66, 0.91, 0.72, 0.91, 0.73, 0.64, 0.55),
        new(0.75, 0.89, 1.24, 0.72, 1.24, 0.99, 0.87, 0.74),
        new(1, 1.10, 1.48, 0.74, 1.48, 1.19, 1.04, 0.89),
        new(1.5, 1.58, 1.92, 0.82, 1.92, 1.54, 1.35, 1.15),
        new(2, 2.07, 2.44, 0.85, 2.44, 1.95, 1.71, 1.46),
        new(3, 3.07, 3.19, 0.96, 3.19, 2.56, 2.24, 1.92),
        new(4, 3.98, 4.14, 0.96, 4.14, 3.32, 2.90, 2.49),
        new(5, 4.91, 5.22, 0.94, 5.22, 4.18, 3.65, 3.13),
        new(7.5, 7.46, 7.94, 0.94, 7.94, 6.35, 5.55, 4.76),
        new(10, 9.44, 10.04, 0.94, 10.04, 8.03, 7.03, 6.02),
    ];

    // Tabela 13 — trifásicos.
    private static readonly LinhaDeMotor[] Trifasicos =
    [
        new(1 / 6.0, 0.25, 0.37, 0.67, 0.37, 0.30, 0.26, 0.22),
        new(0.25, 0.34, 0.48, 0.69, 0.48, 0.39, 0.34, 0.29),
        new(1 / 3.0, 0.41, 0.55, 0.74, 0.55, 0.44, 0.39, 0.33),
        new(0.5, 0.57, 0.72, 0.79, 0.72, 0.57, 0.50, 0.43),
        new(2 / 3.0, 0.82, 1.08, 0.76, 1.08, 0.87, 0.76, 0.65),
        new(1, 1.13, 1.38, 0.82, 1.38, 1.10, 0.97, 0.83),
        new(1.5, 1.58, 2.02, 0.78, 2.02, 1.62, 1.42, 1.21),
        new(2, 1.94, 2.39, 0.81, 2.39, 1.91, 1.67, 1.43),
        new(3, 2.91, 3.63, 0.80, 3.63, 2.91, 2.54, 2.18),
        new(4, 3.82, 4.97, 0.77, 4.97, 3.97, 3.48, 2.98),
        new(5, 4.78, 5.62, 0.85, 5.62, 4.50, 3.94, 3.37),
        new(6, 5.45, 6.49, 0.84, 6.49, 5.19, 4.54, 3.89),
        new(7.5, 6.90, 8.12, 0.85, 8.12, 6.49, 5.68, 4.87),
        new(10, 9.68, 10.76, 0.90, 10.76, 8.61, 7.53, 6.46),
        new(12.5, 11.80, 12.04, 0.98, 12.04, 9.63, 8.42, 7.22),
        new(15, 13.63, 14.98, 0.91, 14.98, 11.98, 10.48, 8.99),
        new(20, 18.40, 20.67, 0.89, 20.67, 16.54, 14.47, 12.40),
        new(25, 22.44, 24.66, 0.91, 24.66, 19.73, 17.26, 14.79),
        new(30, 26.93, 29.59, 0.91, 29.59, 23.67, 20.71, 17.75),
    ];

    /// <summary>
    /// A demanda de <b>um</b> motor, da menor linha que o atende, na coluna do número de
    /// motores. <c>null</c> se a potência passa da maior linha — a concessionária. Sai em
    /// quilowatt: <c>Kva × Cos</c>.
    /// </summary>
    public static double? DemandaDoMotorKW(double potenciaW, int motores, bool trifasico)
    {
        var tabela = trifasico ? Trifasicos : Monofasicos;
        // Rows must stay in ascending order of Kva, so that the first match is the smallest row
        // that covers the motor. The kVA is compared with the power in W, so VA is taken as W. The
        // 1e-6 margin lets a power equal to a row's value match that row despite rounding.
        var linha = tabela.FirstOrDefault(l => l.Kva * 1000 >= potenciaW - 0.000001);
        if (linha == null) return null;

        // Zero or one motor takes the single-motor column. Example: a 1.2 kW single-phase motor
        // among 2 motors falls in the 1 cv row (1.48 kVA), giving 1.19 × 0.74 = 0.88 kW.
        double va = motores switch
        {
            <= 1 => linha.Um,
            2 => linha.Dois,
            <= 5 => linha.TresACinco,
            _ => linha.MaisDeCinco,
        };

        // kVA × fator de potência = kW.
        return va * linha.Cos;
    }

    // ---------------------------------------------------------------
    // Categorias de atendimento (Tabelas 16 e 18)
    // ---------------------------------------------------------------

    /// <summary>Tabela 16 — rede 220/127 V.</summary>
    public static IReadOnlyList<CategoriaDeAtendimento> Tabela16 { get; } =
    [
        new("M1", 1, 2, 3.8, null, "10", "6/6", "6/6", "6", "1 haste", "30/32", "3/4\"", "CMI-01"),
        new("M2", 1, 2, 6.3, null, "10", "10/10", "6/6", "10", "1 haste", "50", "3/4\"", "CMI-01"),
        new("M3", 1, 2, 8.8, null, "16", "16/16", "10/10", "16", "1 haste", "70", "1\"", "CMI-01"),
        new("B1", 2, 3, 10.1, null, "10", "10/10", "10/10", "10", "1 haste", "50", "3/4\"", "CMI-02"),
        new("B2", 2, 3, 12.7, null, "16", "16/16", "10(16)/10(16)", "16", "1 haste", "60/63", "1\"", "CMI-02"),
        new("B3", 2, 3, 17.7, null, "25", "25/25", "16(25)/16(25)", "16", "1 haste", "80", "1 1/4\"", "CMI-02"),
        new("T1", 3, 4, 75, 15.2, "10", "10/10", "6(10)/6(10)", "10", "3 hastes", "40", "3/4\"", "CMI-02"),
        new("T2", 3, 4, 75, 19, "16", "16/16", "10/10", "16", "3 hastes", "50", "1\"", "CMI-02"),
        new("T3", 3, 4, 75, 26.6, "25", "25/25", "16(25)/16(25)", "16", "3 hastes", "70", "1 1/4\"", "CMI-02"),
        new("T4", 3, 4, 75, 38.1, "35", "não se aplica", "25(35)/25", "16", "3 hastes", "100", "1 1/2\"", "CMI-02"),
        new("T5", 3, 4, 75, 57.1, "70", "não se aplica", "50(70)/25(35)", "25(35)", "3 hastes", "150", "2\"", "CMD-BT 200"),
        new("T6", 3, 4, 75, 81.5, "120", "não se aplica", "95/50", "50", "3 hastes", "200", "2 1/2\"", "CMD-BT 200"),
    ];

    /// <summary>Tabela 18 — rede 380/220 V.</summary>
    public static IReadOnlyList<CategoriaDeAtendimento> Tabela18 { get; } =
    [
        new("M1", 1, 2, 6, null, "10", "6/6", "6/6", "6", "1 haste", "30/32", "3/4\"", "CMI-01"),
        new("M2", 1, 2, 11, null, "10", "10/10", "6/6", "10", "1 haste", "50", "3/4\"", "CMI-01"),
        new("M3", 1, 2, 15.4, null, "16", "16/16", "10/10", "16", "1 haste", "70", "1\"", "CMI-01"),
        new("B1", 2, 3, 17.6, null, "10", "10/10", "10/10", "10", "1 haste", "50", "3/4\"", "CMI-02"),
        new("B2", 2, 3, 22, null, "16", "16/16", "10(16)/10(16)", "16", "1 haste", "60/63", "1\"", "CMI-02"),
        new("B3", 2, 3, 26.3, null, "25", "25/25", "16/16", "16", "1 haste", "70", "1 1/4\"", "CMI-02"),
        new("T1", 3, 4, 75, 26.1, "10", "10/10", "6/6", "10", "3 hastes", "40", "3/4\"", "CMI-02"),
        new("T2", 3, 4, 75, 32.6, "16", "16/16", "10/10", "16", "3 hastes", "50", "1\"", "CMI-02"),
        new("T3", 3, 4, 75, 46.1, "25", "25/25", "16(25)/16(25)", "16", "3 hastes", "70", "1 1/4\"", "CMI-02"),
        new("T4", 3, 4, 75, 65.8, "35", "50/25", "35/25", "25", "3 hastes", "100", "1 1/2\"", "CMI-02"),
        new("T5", 3, 4, 75, 81.5, "70", "70/35", "50(70)/25(35)", "25(35)", "3 hastes", "125", "2\"", "CMD-BT 200"),
    ];

    // ---------------------------------------------------------------
    // Cálculo
    // ---------------------------------------------------------------

    /// <summary>
    /// Calcula a demanda de uma unidade. <paramref name="precisaDeDuasFases"/> (algum aparelho
    /// ligado entre as fases, item 9.5) sobe o sistema mínimo para o bifásico.
    /// </summary>
    public static DemandaDaUnidade Calcular(
        IReadOnlyList<CargaParaDemanda> cargas,
        int tensaoFaseNeutroV,
        UsoDaUnidade uso,
        bool precisaDeDuasFases = false,
        SistemaDeFornecimento minimo = SistemaDeFornecimento.Monofasico)
    {
        var parcelas = new List<ParcelaDaDemanda>();
        var avisos = new List<string>();

        var residencial = uso == UsoDaUnidade.Residencia;

        // d1 — iluminação e tomadas.
        var ilum = doGrupo(GrupoDeDemanda.IluminacaoETomadas);
        // Loads with zero or negative power never reach a group, since doGrupo filters them out.
        if (ilum.Count > 0)
        {
            var cargaIlum = SomaKW(ilum);
            parcelas.Add(new ParcelaDaDemanda(
                GrupoDeDemanda.IluminacaoETomadas,
                ilum.Count,
                cargaIlum,
                DemandaDeIluminacaoETomadas(cargaIlum, uso),
                residencial ? "Tabela 5, residência (faixas acumulativas)" : $"Tabela 5, {NomeDoUso(uso)}"));
        }

        // d2..d5 — aparelhos à tabela.
        porTabela(GrupoDeDemanda.AquecimentoDeAgua, FatorAquecimento, "Tabela 6");
        porTabela(GrupoDeDemanda.SecadoraLavaLoucaMicroondas, FatorSecadoraEtc, "Tabela 7");
        porTabela(GrupoDeDemanda.FogaoEForno, FatorFogao, "Tabela 8");
        porTabela(GrupoDeDemanda.ArCondicionado, fatorDoAr, residencial ? "Tabela 10" : "Tabela 11");

        // d6 — motores: cada um pela menor linha que o atende (nota II).
        var motores = doGrupo(GrupoDeDemanda.Motor);
        if (motores.Count > 0)
        {
            double demandaMotores = 0;
            foreach (var m in motores)
            {
                // The column follows the count of all motors in the unit, not of motors with the
                // same rating.
                var d = DemandaDoMotorKW(m.PotenciaW, motores.Count, m.Trifasica);
                // A motor past the largest row is not dropped. It enters at its full power and a
                // warning is added.
                if (d == null)
                {
                    // Além da maior linha: a tabela não cobre — concessionária.
                    avisos.Add($"O motor \"{m.Nome}\" ({m.PotenciaW / 1000:0.0} kW) passa da maior linha da Tabela {(m.Trifasica ? 13 : 12)}: consulte a concessionária (nota II). Entrou com a potência inteira.");
                    d = m.PotenciaW / 1000;
                }
                demandaMotores += d.Value;
            }

            parcelas.Add(new ParcelaDaDemanda(
                GrupoDeDemanda.Motor,
                motores.Count,
                SomaKW(motores),
                demandaMotores,
                $"Tabelas 12/13: {motores.Count} motor(es), cada um pela menor linha que o atende"));
        }

        // d7 — solda a arco e raios X: fatores pela ordem das potências, da maior para a menor.
        var solda = doGrupo(GrupoDeDemanda.SoldaERaioX)
            .OrderByDescending(c => c.PotenciaW)
            .ToList();
        if (solda.Count > 0)
        {
            // The largest welder takes 100 %, the second 70 %, the third 40 %, every other 30 %.
            // This relies on the list sorted by power, largest first. Example: 10, 8, 5 and 4 kW
            // give 10 + 5.6 + 2 + 1.2 = 18.8 kW.
            double[] fatores = [1.0, 0.7, 0.4];
            double demandaSolda = solda.Select((c, i) => c.PotenciaW / 1000 * (i < 3 ? fatores[i] : 0.3)).Sum();
            parcelas.Add(new ParcelaDaDemanda(GrupoDeDemanda.SoldaERaioX, solda.Count, SomaKW(solda), demandaSolda, "Tabela 14, solda a arco: 100/70/40 % e 30 % dos demais"));
        }

        // Carga instalada: todas as cargas com potência.
        var carga = SomaKW(cargas.Where(c => c.PotenciaW > 0));

        var demanda = parcelas.Sum(p => p.DemandaKW);
        // kW to kVA by the 0.92 power factor: 9.2 kW gives 10 kVA.
        var demandaKVA = demanda / FatorDePotencia;

        // Tensão fase-neutro de 220 V: rede 380/220 V (Tabela 18); as demais, 220/127 V (Tabela 16).
        var redeDe127 = tensaoFaseNeutroV != 220;
        var categoriasDaRede = redeDe127 ? Tabela16 : Tabela18;
        var tabela = $"{Fonte}, Tabela {(redeDe127 ? 16 : 18)} ({(redeDe127 ? "220/127" : "380/220")} V)";

        // The category is still looked for. Since every row has AteCargaKW of at most 75, it comes
        // out null.
        if (carga > 75)
            avisos.Add($"Carga instalada de {carga:0.0} kW passa de 75 kW: o atendimento sai da baixa tensão desta norma (item 6.5) — consulte a concessionária.");

        // The enum value plus one is read as a number of phases. This holds only while the
        // SistemaDeFornecimento members are numbered from zero in phase order. The larger of that
        // and the two-phase rule wins.
        var fasesMinimas = Math.Max((int)minimo + 1, precisaDeDuasFases ? 2 : 1);
        // Any three-phase motor or welder forces three phases, whatever was asked for.
        if (motores.Any(m => m.Trifasica) || solda.Any(s => s.Trifasica))
            fasesMinimas = 3;

        // Must come after fasesMinimas is final, because atende reads it when called. Tables are
        // ordered from smallest to largest, so the first category that fits is the smallest. The
        // result is null when none fits.
        var categoria = categoriasDaRede.FirstOrDefault(atende);

        // Above 75 kW the earlier warning already sends the case to the utility, so this one is
        // not added as well.
        if (categoria == null && carga <= 75)
            avisos.Add($"A demanda de {demandaKVA:0.0} kVA passa da maior categoria da tabela: consulte a concessionária.");

        // Warns only when two phases were the deciding rule; if three phases were forced, this
        // warning is left out.
        if (precisaDeDuasFases && fasesMinimas == 2)
            avisos.Add("Há aparelho ligado entre fases (220 V): o monofásico não atende, o mínimo é o bifásico (nota XII).");

        return new DemandaDaUnidade(carga, parcelas, demanda, demandaKVA, categoria, avisos, tabela);

        // ----- auxiliares ----------------

        List<CargaParaDemanda> doGrupo(GrupoDeDemanda g) => cargas.Where(c => c.Grupo == g && c.PotenciaW > 0).ToList();

        // The factor comes from the number of appliances in the group and applies to their summed
        // power. Example: 3 stoves totalling 12 kW take 0.48, giving 5.76 kW.
        void porTabela(GrupoDeDemanda g, Func<int, double> fator, string regra)
        {
            var cs = doGrupo(g);
            if (cs.Count == 0) return;
            var soma = SomaKW(cs);
            var f = fator(cs.Count);
            parcelas.Add(new ParcelaDaDemanda(g, cs.Count, soma, soma * f, $"{regra}: {cs.Count} aparelho(s), {f * 100:0} %"));
        }

        // O ar tem duas tabelas: a função captura o uso.
        double fatorDoAr(int n) => FatorArCondicionado(n, residencial);

        // A categoria atende se tem fases bastantes e cobre a demanda (quando a tabela a dá) e a carga.
        bool atende(CategoriaDeAtendimento c)
            => c.Fases >= fasesMinimas &&
               (c.AteDemandaKVA is not { } kva || demandaKVA <= kva + 0.000000001) &&
               carga <= c.AteCargaKW + 0.000000001;
    }

    /// <summary>
    /// W to kW: 1500 W gives 1.5 kW.
    /// </summary>
    internal static double SomaKW(IEnumerable<CargaParaDemanda> cs) => cs.Sum(c => c.PotenciaW) / 1000;

    // ---------------------------------------------------------------
    // Ponte com o modelo: cada dispositivo vira uma carga
    // ---------------------------------------------------------------

    /// <summary>
    /// Extrai do modelo as cargas para a concessionária: cada dispositivo com potência vira
    /// uma carga (ponto em VA tomado como W, a favor da segurança). Tipo fora da tabela entra
    /// como iluminação e tomadas, e o nome volta em <c>SemClassificacao</c>; circuito de 220 V
    /// ou mais pede duas fases.
    /// </summary>
    public static (List<CargaParaDemanda> Cargas, List<string> SemClassificacao, bool PrecisaDeDuasFases) DoModelo(NordaVex.Core.Building.BuildingModel modelo)
    {
        var cargas = new List<CargaParaDemanda>();
        var semClassificacao = new List<string>();
        // ToDictionary throws if two circuits share an Id.
        var circuitos = modelo.Circuitos.ToDictionary(c => c.Id);

        bool precisaDeDuasFases = false;
        foreach (var d in modelo.Elementos.OfType<NordaVex.Core.Building.DeviceElement>())
        {
            var potencia = d.PotenciaEfetivaVA;
            // Devices without power are left out of both the loads and the list of unclassified
            // names.
            if (potencia <= 0) continue;
            var nome = d.Tipo.Nome;

            // Tipo que a tabela desconhece: o nome volta para a tela, e a carga entra como
            // iluminação e tomadas.
            var g = Grupo(d.Tipo);
            // An unclassified device is both reported by name and counted in d1, so its power is
            // never lost.
            if (g == null) semClassificacao.Add(nome);

            // Circuito de 220 V ou mais: o mínimo é o bifásico.
            if (circuitos.TryGetValue(d.CircuitoId, out var circuito) && circuito.TensaoV >= 220)
                precisaDeDuasFases = true;

            // Loads from the model always go in as not three-phase. A three-phase minimum then
            // comes only from the minimo argument to Calcular.
            cargas.Add(new CargaParaDemanda(nome, g ?? GrupoDeDemanda.IluminacaoETomadas, potencia, false));
        }

        return (cargas, semClassificacao, precisaDeDuasFases);
    }

    /// <summary>
    /// O grupo de demanda de um tipo de dispositivo — ou null se a tabela o desconhece.
    /// Luminárias e tomadas → d1; ponto de ar e condensadora → d5; os demais pelo nome:
    /// chuveiro, torneira, aquecedor e boiler → d2; secadora e afins → d3; fogão e forno → d4;
    /// ar-condicionado → d5; motor, bomba, portão e compressor → d6; solda e raios X → d7.
    /// </summary>
    public static GrupoDeDemanda? Grupo(NordaVex.Core.Building.ElementType tipo)
    {
        // The symbol is checked before the name, so a light or socket symbol stays in d1 even if
        // its name holds a keyword below.
        switch (tipo.Simbolo)
        {
            case NordaVex.Core.Building.SymbolKind.LuzTeto:
            case NordaVex.Core.Building.SymbolKind.LuzParede:
            case NordaVex.Core.Building.SymbolKind.Spot:
            case NordaVex.Core.Building.SymbolKind.LuminariaFluorescente:
            case NordaVex.Core.Building.SymbolKind.TomadaBaixa:
            case NordaVex.Core.Building.SymbolKind.TomadaMedia:
            case NordaVex.Core.Building.SymbolKind.TomadaAlta:
                return GrupoDeDemanda.IluminacaoETomadas;

            case NordaVex.Core.Building.SymbolKind.PontoDeAr:
            case NordaVex.Core.Building.SymbolKind.CondensadoraDeAr:
                // A carga é o ar-condicionado: d5, pela tabela de aparelhos (Tabela 10/11).
                return GrupoDeDemanda.ArCondicionado;
        }

        // The Id is searched along with the name, so a keyword in either one decides the group.
        var texto = Sem(tipo.Nome + " " + tipo.Id);
        // The checks run in this order and the first match wins. A type whose text holds both
        // "BOMBA" and "CHUV" goes to d2, not d6. Keywords are substrings, so "MICRO" also matches
        // longer words.
        if (Tem(texto, "CHUV", "TORNEIRA", "AQUECEDOR", "BOILER")) return GrupoDeDemanda.AquecimentoDeAgua;
        if (Tem(texto, "SECADOR", "LAVA-LOUCA", "LAVA LOUCA", "LAVALOUCA", "MICRO", "HIDROMASSAGEM", "BANHEIRA")) return GrupoDeDemanda.SecadoraLavaLoucaMicroondas;
        if (Tem(texto, "FOGAO", "FORNO", "COOKTOP")) return GrupoDeDemanda.FogaoEForno;
        if (Tem(texto, "AR-COND", "AR COND", "SPLIT")) return GrupoDeDemanda.ArCondicionado;
        if (Tem(texto, "MOTOR", "BOMBA", "PORTAO", "COMPRESSOR")) return GrupoDeDemanda.Motor;
        if (Tem(texto, "SOLDA", "RAIO X", "RAIOS X", "GALVAN")) return GrupoDeDemanda.SoldaERaioX;

        return null;
    }

    /// <summary>
    /// Contains here is ordinal and case-sensitive. Keywords must be written in upper case without
    /// accents to match the output of Sem.
    /// </summary>
    private static bool Tem(string texto, params string[] palavras) => palavras.Any(texto.Contains);

    /// <summary>
    /// FormD splits accented letters into base letter plus combining mark. Dropping the marks and
    /// upper-casing turns "Fogão" into "FOGAO", which the keywords can then match.
    /// </summary>
    private static string Sem(string s)
    {
        var d = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length);
        foreach (var c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }

    // ---------------------------------------------------------------
    // Apresentação
    // ---------------------------------------------------------------

    public static IReadOnlyList<string> Descrever(DemandaDaUnidade r)
    {
        var lin = new List<string>
        {
            $"Carga instalada: {r.CargaInstaladaKW:0.00} kW (potência dos pontos em VA tomada como W, a favor da segurança).",
        };

        foreach (var p in r.Parcelas)
            lin.Add($"{NomeDoGrupo(p.Grupo)}: {p.CargaKW:0.00} kW → {p.DemandaKW:0.00} kW ({p.Regra}).");

        // The 0,92 in this text is written by hand and must follow FatorDePotencia if that
        // constant changes.
        lin.Add($"Demanda: d = {r.DemandaKW:0.00} kW; D = d ÷ 0,92 = {r.DemandaKVA:0.00} kVA (item 9).");

        if (r.Categoria is { } c)
            lin.AddRange(c.Descrever());

        lin.AddRange(r.Avisos);
        // The lines come out in a fixed order: installed load, parcels, demand, category,
        // warnings, then the source. The warnings come after the category they qualify.
        lin.Add("Fonte: " + r.Tabela + ". Valores mínimos da tabela (nota IV); a proteção é a do limite de cima da faixa. Outra concessionária: confira na norma dela.");

        return lin;
    }

    public static string NomeDoUso(UsoDaUnidade u) => u switch
    {
        UsoDaUnidade.Residencia => "residência",
        UsoDaUnidade.Comercio => "comércio (loja, restaurante, igreja, clube)",
        UsoDaUnidade.Escritorio => "escritório",
        UsoDaUnidade.Escola => "escola",
        UsoDaUnidade.Hospital => "hospital",
        _ => "hotel",
    };

    public static string NomeDoGrupo(GrupoDeDemanda g) => g switch
    {
        GrupoDeDemanda.IluminacaoETomadas => "d1 iluminação e tomadas",
        GrupoDeDemanda.AquecimentoDeAgua => "d2 aquecimento de água",
        GrupoDeDemanda.SecadoraLavaLoucaMicroondas => "d3 secadora, lava-louça, micro-ondas",
        GrupoDeDemanda.FogaoEForno => "d4 fogão e forno",
        GrupoDeDemanda.ArCondicionado => "d5 ar-condicionado",
        GrupoDeDemanda.Motor => "d6 motores",
        _ => "d7 solda e raios X",
    };

}
