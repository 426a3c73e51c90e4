using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Building;

/// <summary>
/// Detalhamento da armadura de um projeto de estruturas de concreto: <b>quanto de cada bitola</b>,
/// cortada em que comprimento, e com que massa. É a lista de corte do armador e a base do
/// orçamento da estrutura.
///
/// Construído a partir do que o calculista já produziu — vigas, lajes e pilares dimensionados —
/// para que detalhamento e dimensionamento <b>nunca discordem</b>: a armadura é a mesma do
/// cálculo, e a lista de aço e o relatório são a mesma verdade vista de dois lados.
/// </summary>
public sealed record DetalhamentoDeAco(IReadOnlyList<PosicaoDeAco> Posicoes)
{
    /// <summary>Massa total do aço, em kg.</summary>
    public double MassaTotalKg => Posicoes.Sum(Massa);

    /// <summary>
    /// A diameter of zero marks a lattice-truss position, whose mass per metre comes from the
    /// catalogue by name instead of from the bar size.
    /// </summary>
    private static double Massa(PosicaoDeAco p) =>
        p.DiametroMm > 0
            ? p.ComprimentoTotalM * new RebarSize(p.DiametroMm).MassaPorMetro
            : p.ComprimentoTotalM * MassaDaTrelica(p.Descricao);

    /// <summary>
    /// The descricao is matched by substring against each catalogue truss name and the first hit
    /// wins; with no match the mass falls back to 0.8 kg/m rather than failing.
    /// </summary>
    private static double MassaDaTrelica(string descricao) =>
        // Reconhece o nome da treliça pela descrição e toma a massa dela no catálogo.
        CatalogoDeLajesTrelicadas.Todas.FirstOrDefault(t => descricao.Contains(t.Trelica.Nome))?.Trelica.MassaKgM ?? 0.8;

    /// <summary>
    /// O código ERP de composição de uma bitola num dado aço. Devolve <c>null</c> para o que
    /// não tem código.
    /// </summary>
    private static string? ComposicaoErp(double mm, string aco)
    {
        // The diameter is keyed in tenths of a millimetre so that 4.2 and 12.5 compare as whole
        // numbers (42, 125) instead of as doubles.
        double cr = Math.Round(mm * 10);
        return (aco, cr) switch
        {
            ("CA-60", 42) => "92799",
            ("CA-60", 50) => "92800",
            ("CA-50", 80) => "92802",
            ("CA-50", 100) => "92803",
            _ => null,
        };
    }

    /// <summary>
    /// Agrupa por diâmetro e aço — o que o armador vai ao pátio pedir de uma vez. As barras
    /// já vêm agrupadas por peça e função; aqui se fecha o totalizador de bitola.
    /// </summary>
    public IReadOnlyList<AcoPorBitola> PorBitola() => Posicoes
        .GroupBy(p => (mm: p.DiametroMm, aco: p.Aco, nome: p.DiametroMm > 0 ? "" : p.Descricao))
        .OrderBy(g => g.Key.mm == 0 ? 1 : 0)         // as bitolas antes; as treliças ao fim
        .ThenBy(g => g.Key.aco)
        .ThenBy(g => g.Key.mm)
        .Select(g => new AcoPorBitola(
            g.Key.mm > 0 ? $"ø{g.Key.mm:0.#}" : g.Key.nome,
            g.Key.mm, g.Key.aco,
            g.Sum(p => p.ComprimentoTotalM), g.Sum(Massa),
            ComposicaoErp: g.Key.mm > 0 ? ComposicaoErp(g.Key.mm, g.Key.aco) : null))
        .ToList();

    /// <summary>
    /// Comprimento de ancoragem com gancho: a aderência de cálculo a partir de
    /// <c>fctk,inf/γc</c>, o comprimento reto básico que lhe serve de base, e o maior entre
    /// 0,7 dele, 10Ø e 10cm.
    /// </summary>
    internal static double AncoragemComGancho(double diametroMm, ConcreteGrade c)
    {
        double phi = diametroMm / 1000;
        double fbd = 2.25 * (c.FctkInf / 1.4);
        double basico = phi / 4 * Math.Min(RebarGrade.Ca50.Fyd, 435_000) / fbd;
        return Math.Max(Math.Max(0.7 * basico, 10 * phi), 0.10);
    }

    /// <summary>
    /// Transforma a área de aço de uma viga em barras inteiras: a menor bitola que cabe numa
    /// camada, ou, a partir de 16mm, em duas camadas.
    /// </summary>
    internal static (double Diametro, int Barras, bool DuasCamadas) BarrasDeViga(double asCm2, double bw)
    {
        // O arranjo de uma camada (7cm descontados da largura): até o seu limite responde;
        // acima, passam-se duas camadas, de até 2×n barras.
        double aDisposicao = bw - 0.07;
        foreach (double d in new[] { 8.0, 10.0, 12.5, 16.0, 20.0, 25.0 })
        {
            var r = new RebarSize(d);
            // The bar spacing in a layer is the largest of 2 cm, one diameter and 2.28 cm; for 25
            // mm it is 2.5 cm, below 22.8 mm it is 2.28 cm.
            double es = Math.Max(0.020, Math.Max(r.Diametro, 0.0228));
            // The count per layer fits n bars and n−1 gaps into the free width; e.g. bw = 0.20
            // gives 0.13 m free, and for ø10 (0.13+0.0228)/(0.01+0.0228) = 4.6, so 4 bars.
            int camada = Math.Max(2, (int)Math.Floor((aDisposicao + es) / (r.Diametro + es)));
            // The 1e-9 keeps an area that is an exact multiple of one bar from rounding up an
            // extra bar through float error; at least 2 bars are always returned.
            int n = Math.Max(2, (int)Math.Ceiling(asCm2 * 0.0001 / r.Area - 1e-9));
            if (n <= camada) return (d, n, false);
            // Two layers are only accepted from 16 mm upward; thinner bars that overflow one layer
            // move on to the next diameter instead.
            if (n <= 2 * camada && d >= 16.0) return (d, n, true);
        }
        // Past 25 mm the count is not checked against the width, so the result can hold more bars
        // than two layers fit.
        var top = new RebarSize(25);
        return (25, Math.Max(2, (int)Math.Ceiling(asCm2 * 0.0001 / top.Area)), true);
    }

    /// <summary>
    /// Armadura de uma viga: a positiva por vão (com margem de ancoragem), as negativas de
    /// apoio, o porta-estribo e os estribos pelo espaçamento que o cortante exigiu.
    /// </summary>
    internal static IEnumerable<PosicaoDeAco> ArmaduraDeViga(string peca, double L, int vaos, double bw, double h, double asPos, double asNeg, double aswCm2PorM, ConcreteGrade c)
    {
        // Zero or negative span counts are treated as one span, so the division below never by
        // zero.
        vaos = Math.Max(vaos, 1);
        double ls = L / vaos;
        double d = h - 0.04;

        var (dp, np, _) = BarrasDeViga(asPos, bw);
        double lbp = AncoragemComGancho(dp, c);
        // Each span gets its own positive bars, hooked at both ends: np bars per span times the
        // number of spans.
        yield return new PosicaoDeAco(peca, "positiva", dp, "CA-50", np * vaos, ls + 2 * lbp);

        var (dn, nn, _) = BarrasDeViga(asNeg, bw);
        double lbn = AncoragemComGancho(dn, c);
        if (vaos > 1)
        {
            // Interior supports number vaos − 1; each negative bar spans half a span plus 2d,
            // about a quarter span each side.
            yield return new PosicaoDeAco(peca, "negativa de apoio interno", dn, "CA-50", nn * (vaos - 1), 0.5 * ls + 2 * d);
        }
        // The two end supports always get negatives, even for a single span.
        yield return new PosicaoDeAco(peca, "negativa de apoio de ponta", dn, "CA-50", nn * 2, 0.2 * ls + lbn);

        yield return new PosicaoDeAco(peca, "porta-estribo", 5.0, "CA-60", 2, L);

        double espacamento = EspacamentoDosEstribos(aswCm2PorM, h);
        // One stirrup more than the intervals, so both ends of the beam carry one.
        int n2 = (int)Math.Ceiling(L / espacamento) + 1;
        // The stirrup is the section less 3 cm cover on every side, plus 16 cm for the two hooks;
        // e.g. 0.20×0.50 gives 2·(0.14+0.44)+0.16 = 1.32 m.
        double perimetro = 2 * (bw - 0.06 + (h - 0.06)) + 0.16;
        yield return new PosicaoDeAco(peca, $"estribo c/{espacamento * 100:0}", 5.0, "CA-60", n2, perimetro);
    }

    /// <summary>
    /// O espaçamento de um estribo vertical de ⌀5 e dois ramos, arredondado para baixo aos 5cm
    /// e limitado a <c>0,05..min(0,30;0,6·d)</c>.
    /// </summary>
    internal static double EspacamentoDosEstribos(double aswCm2PorM, double h)
    {
        double d = h - 0.04;
        double a5 = new RebarSize(5).Area * 1e4;                    // área do ramo, em cm²
        // Two legs of ø5 per stirrup; with no shear steel asked, 30 cm is taken as the starting
        // spacing before the limits.
        double s = aswCm2PorM > 1e-9 ? 2 * a5 / aswCm2PorM : 0.3;   // o máximo que o cortante admite
        // Rounding down to 5 cm steps keeps the spacing at or below what shear allows; e.g. 0.237
        // becomes 0.20.
        double degrau = Math.Floor(s * 20) / 20;                    // o redondo abaixo do máximo
        // The lower bound wins if 0.6·d falls under 5 cm, so very shallow beams still get 5 cm.
        return Math.Clamp(degrau, 0.05, Math.Min(0.30, 0.6 * d));
    }

    /// <summary>
    /// O diâmetro de uma barra, dito na bitola: o "6.3" em 6,3mm, o "12.5" em 12,5mm.
    /// Devolve 12,5 quando não há número legível na bitola.
    /// </summary>
    public static double DiametroDaBitola(string bitola)
    {
        // Only digits and separators are kept, so "ø12,5" and "12.5mm" both read 12.5; a name with
        // several numbers merges them into one string.
        string n = new(bitola.Where(ch => char.IsDigit(ch) || ch == '.' || ch == ',').ToArray());
        return double.TryParse(n.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double mm) ? mm : 12.5;
    }

    /// <summary>
    /// O espaçamento de um estribo de pilar: o menor entre o menor lado da seção, doze vezes
    /// o diâmetro da longitudinal e 20cm — arredondado para baixo aos 5cm, com mínimo de 5cm.
    /// </summary>
    public static double EspacamentoDosEstribosDoPilar(double b, double h, double diametroMm)
    {
        // With a 16 mm bar, 12Ø = 0.192 m, which rounds down to 0.15 m.
        double passo = Math.Min(0.20, Math.Min(Math.Min(b, h), 12 * diametroMm / 1000));
        return Math.Max(0.05, Math.Floor(passo * 20) / 20);
    }

    /// <summary>
    /// Armadura de um pilar dimensionado: as longitudinais na bitola que o cálculo indicou,
    /// pelo pé-direito mais a espera, e os estribos de ⌀5 pelo espaçamento do pilar.
    /// </summary>
    internal static IEnumerable<PosicaoDeAco> ArmaduraDePilar(string peca, PilarCalculado p, double peDireito)
    {
        if (p.Barras <= 0) yield break;
        double phi = DiametroDaBitola(p.Bitola);            // o mm que a nomenclatura identifica
        double espaco = EspacamentoDosEstribosDoPilar(p.B, p.H, phi);
        yield return new PosicaoDeAco(peca, "longitudinal", phi, "CA-50", p.Barras,
            peDireito + 40 * phi / 1000);                   // pé-direito mais 40Ø de espera
        yield return new PosicaoDeAco(peca, $"estribo c/{espaco * 100:0}", 5.0, "CA-60",
            (int)Math.Ceiling(peDireito / espaco) + 1, 2 * (p.B + p.H - 0.12) + 0.16);
    }

    /// <summary>
    /// Armadura de uma sapata: a malha nos dois sentidos, cada um com a sua bitola e
    /// quantidade de barras.
    /// </summary>
    internal static IEnumerable<PosicaoDeAco> ArmaduraDeSapata(string peca, NordaVex.Structural.Design.Concrete.SapataDimensionada s)
    {
        // Each mesh bar is the footing side less 10 cm of cover, plus 30 cm for the end bends.
        yield return new PosicaoDeAco(peca, "ao longo de A", s.BitolaA.DiametroMm, "CA-50", s.BarrasA, s.A - 0.10 + 0.30);
        yield return new PosicaoDeAco(peca, "ao longo de B", s.BitolaB.DiametroMm, "CA-50", s.BarrasB, s.B - 0.10 + 0.30);
    }

    // Barras de laje contadas pelo espaçamento que o cálculo pediu ao longo da largura dada.
    private static IEnumerable<PosicaoDeAco> BarrasEspacadas(string peca, string desc, BarrasDaLaje b, double larguraDeEspacamento, double comprimento)
    {
        if (b.EspacamentoCm <= 0) yield break;
        // The count covers the width at the requested spacing plus one bar to close the edge; a
        // zero or negative spacing yields no bars.
        int n = (int)Math.Ceiling(larguraDeEspacamento / (b.EspacamentoCm / 100)) + 1;
        // Bars of 5 mm or less are taken as CA-60, thicker ones as CA-50.
        yield return new PosicaoDeAco(peca, desc, b.DiametroMm, b.DiametroMm <= 5.0 ? "CA-60" : "CA-50", n, comprimento);
    }

    /// <summary>
    /// Armadura de uma laje maciça armada em duas direções: as positivas pelo espaçamento
    /// que o cálculo pediu, e as negativas sobre cada borda engastada.
    /// </summary>
    internal static IEnumerable<PosicaoDeAco> ArmaduraDeLajeMacica(string peca, LajeLancada l, double ladoX, double ladoY)
    {
        ResultadoDaLajeDuasDirecoes r = l.Resultado;
        double curto = Math.Min(ladoX, ladoY), longo = Math.Max(ladoX, ladoY);

        BarrasDaLaje? px = r.PositivaX;                     // a positiva na direção de X
        if (px is not null)
            foreach (var x in BarrasEspacadas(peca, "positiva no vão menor", px, longo, curto + 0.20)) yield return x;

        BarrasDaLaje? py = r.PositivaY;                     // a de Y
        if (py is not null)
            foreach (var x in BarrasEspacadas(peca, "positiva no vão maior", py, curto, longo + 0.20)) yield return x;

        // Quantas bordas engastadas há em cada direção.
        bool xEhCurto = ladoX <= ladoY;
        // The count of fixed edges per direction follows which of X and Y is shorter, so the
        // negatives land on the right span.
        int engCurto = xEhCurto ? (l.X0 == BordaDaPlaca.Engastada ? 1 : 0) + (l.XL == BordaDaPlaca.Engastada ? 1 : 0)
                                : (l.Y0 == BordaDaPlaca.Engastada ? 1 : 0) + (l.YL == BordaDaPlaca.Engastada ? 1 : 0);
        int engLongo = xEhCurto ? (l.Y0 == BordaDaPlaca.Engastada ? 1 : 0) + (l.YL == BordaDaPlaca.Engastada ? 1 : 0)
                                : (l.X0 == BordaDaPlaca.Engastada ? 1 : 0) + (l.XL == BordaDaPlaca.Engastada ? 1 : 0);

        BarrasDaLaje? nx = r.NegativaX;                     // a do engaste que corre na direção de X
        if (nx is not null && engCurto > 0)
            foreach (var x in BarrasEspacadas(peca, "negativa sobre apoio contínuo (vão menor)", nx, longo, 0.25 * curto + 0.15))
                yield return x with { Quantidade = x.Quantidade * engCurto };

        BarrasDaLaje? ny = r.NegativaY;
        if (ny is not null && engLongo > 0)
            foreach (var x in BarrasEspacadas(peca, "negativa sobre apoio contínuo (vão maior)", ny, curto, 0.25 * longo + 0.15))
                yield return x with { Quantidade = x.Quantidade * engLongo };
    }

    /// <summary>
    /// Armadura de uma laje treliçada: uma treliça por nervura ao longo da largura, a barra
    /// adicional que o cálculo pedir em cada nervura, e a negativa sobre apoio contínuo
    /// quando o cálculo a pede.
    /// </summary>
    internal static IEnumerable<PosicaoDeAco> ArmaduraDeLajeTrelicada(string peca, ResultadoDaLajeTrelicada t, double vao, double largura)
    {
        TipoDeLajeTrelicada tipo = t.Tipo;
        // Truss ribs counted by the axis spacing, plus one so both edges carry a rib.
        int nervuras = (int)Math.Floor(largura / tipo.IntereixoM) + 1;
        yield return new PosicaoDeAco(peca, "treliça " + tipo.Trelica.Nome, 0, "CA-60", nervuras, vao + 0.10);
        if (t.AdicionalBarras > 0)
            yield return new PosicaoDeAco(peca, "barra adicional da nervura", t.AdicionalMm, "CA-50", t.AdicionalBarras * nervuras, vao + 0.40);

        // A negativa sobre apoio contínuo, em ⌀8, só onde o cálculo a pede.
        if (t.AsNegativaCm2PorM > 0)
        {
            var ferro = new RebarSize(8);
            // The ø8 spacing meets the required area but is kept between 7 and 30 cm.
            double es = Math.Clamp(ferro.Area * 1e4 / t.AsNegativaCm2PorM, 0.07, 0.30);
            int nv = (int)Math.Ceiling(largura / es) + 1;
            yield return new PosicaoDeAco(peca, "negativa sobre apoio contínuo", 8,
                "CA-50", nv, 0.25 * vao + 0.15);
        }
    }
}
