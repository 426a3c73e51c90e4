using NordaVex.Core.Building;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;

namespace NordaVex.Structural.Fabricacao;

/// <summary>
/// Uma encomenda à ferraria: a barra para cortar e dobrar
/// (Elemento | Posição | Descrição | Ø em mm | Aço | Quantidade por peça | Nº de peças | Corte em mm),
/// o cálculo da quantidade pedida, do comprimento total e da massa, e as dimensões da dobra (A, B e gancho).
/// </summary>
public sealed record BarraDeCorteEDobra(
    string Elemento,
    string Posicao,
    string Descricao,
    double DiametroMm,
    string Aco,
    int QuantidadePorPeca,
    int Pecas,
    double CorteMm,
    FormaDaBarra Forma,
    double AMm,
    double BMm = 0,
    double GanchoMm = 0,
    double EspacamentoMm = 0)
{
    /// <summary>Quantidade pedida: peças idênticas × barras por peça.</summary>
    public int Quantidade => QuantidadePorPeca * Pecas;
    /// <summary>
    /// The length is in metres. For example, 4 bars per piece × 10 pieces × 3000 mm = 120 m.
    /// </summary>
    public double ComprimentoTotalM => Quantidade * CorteMm / 1000.0;
    public double MassaKg => ComprimentoTotalM * RebarDetailing.MassaPorMetro(DiametroMm);
    /// <summary>Posição de referência (prática usual), não vinda do cálculo.</summary>
    public bool Referencia { get; init; }
}

/// <summary>
/// A <b>ferragem do galpão</b> — a lista do que vai para a ferraria cortar e dobrar: as posições do
/// pilar (longitudinais, estribos e grampos) e, quando há fundação, as do bloco e das estacas.
/// O tirante do bloco vem do cálculo (bielas e tirantes); a armadura superior e os estribos do bloco
/// e a gaiola da estaca são de PRÁTICA USUAL, marcados como referência.
/// </summary>
public sealed class FerragemDoGalpao
{
    public const double CobrimentoDoBlocoMm = 50;

    public required IReadOnlyList<BarraDeCorteEDobra> Barras { get; init; }
    public List<string> Avisos { get; } = new();

    /// <summary>
    /// This sums every line, reference positions included.
    /// </summary>
    public double MassaTotalKg => Barras.Sum(b => b.MassaKg);

    /// <summary>Resumo por bitola e aço: comprimento e massa (a conta da compra e do colocador).</summary>
    public IReadOnlyList<(double Bitola, string Aco, double ComprimentoM, double MassaKg)> PorBitola =>
        Barras.GroupBy(b => (b.DiametroMm, b.Aco))
            .OrderBy(g => g.Key.Aco).ThenBy(g => g.Key.DiametroMm)
            .Select(g => (g.Key.DiametroMm, g.Key.Aco, g.Sum(b => b.ComprimentoTotalM), g.Sum(b => b.MassaKg)))
            .ToList();

    public static FerragemDoGalpao? Montar(FabricacaoDoGalpao fab)
    {
        var c = fab.Calculo;
        var barras = new List<BarraDeCorteEDobra>();
        var avisos = new List<string>();
        if (fab.Pilar is { } pilar) DoPilar(pilar, barras);
        if (c.Fundacao is { } fp) DaFundacao(c, fp, barras, avisos);
        // With no column and no foundation lines, no order is returned (null) instead of an empty
        // one.
        if (barras.Count == 0) return null;
        var ferragem = new FerragemDoGalpao { Barras = barras };
        ferragem.Avisos.AddRange(avisos);
        return ferragem;
    }

    /// <summary>
    /// Aço por bitola: até 5 mm (fio) é CA-60, acima é CA-50 — para o resumo por bitola separar os aços.
    /// </summary>
    private static string AcoDe(double diametroMm) =>
        diametroMm <= 5.0 + 1e-9 ? "CA-60" : "CA-50";

    private static CategoriaDoVergalhao Categoria(double diametroMm) =>
        diametroMm <= 5.0 + 1e-9 ? CategoriaDoVergalhao.CA60 : CategoriaDoVergalhao.CA50;

    private static void DoPilar(ArmacaoDoPilar a, List<BarraDeCorteEDobra> barras)
    {
        // The column data come in metres and the order works in millimetres.
        double b = a.B * 1000, h = a.H * 1000, d = a.Cobrimento * 1000;
        foreach (var p in a.Posicoes)
        {
            double phi = p.DiametroMm;
            // The bar shape is picked from the start of the description text, so it must begin
            // exactly with "Estribo" or "Grampo". Everything else is treated as straight.
            if (p.Descricao.StartsWith("Estribo", StringComparison.Ordinal))
                barras.Add(new BarraDeCorteEDobra("Pilar", p.Posicao, p.Descricao, phi, AcoDe(phi), p.Quantidade, a.Quantidade,
                    p.ComprimentoMm, FormaDaBarra.Estribo, AMm: b - 2 * d, BMm: h - 2 * d,
                    GanchoMm: RebarDetailing.PontaRetaDoGanchoDoEstribo(phi), EspacamentoMm: p.EspacamentoMm));
            else if (p.Descricao.StartsWith("Grampo", StringComparison.Ordinal))
            {
                // o grampo tem a largura da face que atravessa (h na face B, b nas outras) menos 2·(d + φ)
                double larg = p.Descricao.Contains("face B", StringComparison.Ordinal) ? h : b;
                barras.Add(new BarraDeCorteEDobra("Pilar", p.Posicao, p.Descricao, phi, AcoDe(phi), p.Quantidade, a.Quantidade,
                    p.ComprimentoMm, FormaDaBarra.Grampo, AMm: larg - 2 * (d + phi), BMm: 0,
                    GanchoMm: RebarDetailing.PontaRetaDoGanchoDoEstribo(phi), EspacamentoMm: p.EspacamentoMm));
            }
            else
                barras.Add(new BarraDeCorteEDobra("Pilar", p.Posicao, p.Descricao, phi, AcoDe(phi), p.Quantidade, a.Quantidade,
                    p.ComprimentoMm, FormaDaBarra.Reta, AMm: p.ComprimentoMm));
        }
    }

    private static void DaFundacao(GalpaoCalculado c, FundacaoProjetada fp, List<BarraDeCorteEDobra> barras, List<string> avisos)
    {
        var nav = c.Projeto;
        BlocoDimensionado bloco = fp.Bloco;
        // This counts the columns. A twin-span (geminado) frame has one column per bay plus one,
        // and a single frame has two. Each column has its own pile cap, so this number multiplies
        // the cap lines.
        int pilares = nav.NumeroDePorticos * (nav.Geminado ? nav.Vaos.Count + 1 : 2);
        int estacasTotais = pilares * fp.Estacas;
        double compMm = bloco.Comprimento * 1000, largMm = bloco.Largura * 1000, altMm = bloco.Altura * 1000;
        double espMm = bloco.Espacamento * 1000, diamEstacaMm = fp.Diametro * 1000;
        // The 50 mm cover is used for every face of the cap, the top included.
        const double cobrimentoMm = CobrimentoDoBlocoMm; // blocos em contato com o solo: 50 mm
        double phi = bloco.Bitola.DiametroMm;

        // This radius runs to the bar's centreline: half the bend diameter plus φ/2. The cut
        // length and the leg B both use it.
        double raio = RebarDetailing.DiametroDeDobra(phi, CategoriaDoVergalhao.CA50, false) / 2 + phi / 2;
        // ancoragem necessária do tirante, com gancho
        double ancNecessaria = RebarDetailing.AncoragemNecessaria(phi,
            c.Projeto.ConcretoDoPilar.Fck / 1000.0, CategoriaDoVergalhao.CA50, true, 1.0, true, 1.4);
        // A ponta reta do gancho a 90° do tirante fica dentro da altura do bloco (menos os cobrimentos,
        // o raio da dobra e meio diâmetro): 15Ø, no mínimo a ponta reta do gancho a 90°, limitada por
        // essa margem (mas nunca abaixo de 8Ø); a margem curta é avisada.
        double margemTopo = altMm - 2 * cobrimentoMm - raio - phi / 2;
        // Math.Clamp keeps the tie's hook tip at 15φ, but never below the minimum 90° tip and
        // never above the space left in the cap height, with 8φ as the lowest upper bound. For
        // φ16, 15φ = 240 mm is kept when the margin allows it.
        double ponta = Math.Clamp(15 * phi, RebarDetailing.PontaRetaDoGancho(phi, GanchoDaBarra.Reto90),
            Math.Max(margemTopo, 8 * phi));
        // The warning uses the same minimum tip as the clamp, so a cap too shallow for the hook is
        // always reported.
        if (margemTopo < RebarDetailing.PontaRetaDoGancho(phi, GanchoDaBarra.Reto90))
            avisos.Add($"O bloco de {altMm:0} mm de altura é baixo para o gancho a 90° do tirante ø{phi:0.#} (ponta reta mínima de {RebarDetailing.PontaRetaDoGancho(phi, GanchoDaBarra.Reto90):0} mm): aumente a altura do bloco.");

        BarraDeCorteEDobra Fre(string posicao, string descricao, int quantidade, double A) =>
            new("Bloco", posicao, descricao, phi, "CA-50", quantidade, pilares,
                RebarDetailing.ArredondarCm(A - phi - 2 * raio + 2 * (Math.PI / 2 * raio + ponta)),
                FormaDaBarra.UComGanchos90, AMm: A, BMm: ponta + raio + phi / 2, GanchoMm: ponta);

        double distOk; // distância da face INTERNA da estaca até o fim da barra (gancho incluso)
        if (fp.Estacas == 2)
        {
            barras.Add(Fre("B1", "Tirante (entre as 2 estacas)", bloco.Barras, compMm - 2 * cobrimentoMm));
            // This is half of (clear length − pile spacing + pile diameter). For a 1500 mm cap,
            // 1000 mm spacing and a 400 mm pile: (1400 − 1000 + 400)/2 = 400 mm.
            distOk = (compMm - 2 * cobrimentoMm - espMm + diamEstacaMm) / 2; // da face de dentro da estaca até o fim da barra
        }
        else if (fp.Estacas == 4)
        {
            // duas linhas em cada sentido
            barras.Add(Fre("B1", "Tirante no sentido do comprimento (2 linhas)", 2 * bloco.Barras, compMm - 2 * cobrimentoMm));
            barras.Add(Fre("B2", "Tirante no sentido da largura (2 linhas)", 2 * bloco.Barras, largMm - 2 * cobrimentoMm));
            // With four piles the shorter side governs the anchorage. Both tie directions use the
            // same spacing.
            distOk = (Math.Min(compMm, largMm) - 2 * cobrimentoMm - espMm + diamEstacaMm) / 2;
        }
        else
        {
            barras.Add(Fre("B1", "Tirante nos 3 lados do triângulo de estacas", 3 * bloco.Barras,
                espMm + diamEstacaMm + 2 * cobrimentoMm) with { Referencia = true });
            // In the triangle the tie runs pile to pile, so only the cover and half the pile
            // diameter lie past the inner face.
            distOk = cobrimentoMm + diamEstacaMm / 2;
            avisos.Add("Bloco de 3 estacas: o tirante foi detalhado nos três lados do triângulo, de uma estaca à outra (referência) — conferir a ancoragem.");
        }
        // The hook tip is counted as part of the anchorage. The warning is only added when both
        // together fall short of the required hooked length.
        if (distOk + ponta < ancNecessaria)
            avisos.Add($"Ancoragem do tirante do bloco: da face interna da estaca à ponta da barra há {distOk:0} mm (mais a perna do gancho, {ponta:0} mm), e a ancoragem necessária com gancho é de {ancNecessaria:0} mm (NBR 6118:2014, 9.4.2.5) — aumente o bloco ou a bitola.");

        // Armadura superior construtiva (referência): 2 barras retas por bloco, na bitola comercial
        // que chega à metade da do tirante (10 mm se nenhuma), entre 8 e 12,5 mm.
        double pSup = Math.Max(8, Math.Min(12.5, RebarDetailing.BitolasComerciaisMm.FirstOrDefault(x => x >= phi / 2, 10.0)));
        // The "B" position number follows the count of every line already in the list, column
        // lines included.
        barras.Add(new BarraDeCorteEDobra("Bloco", $"B{barras.Count + 1}", "Armadura superior (construtiva)", pSup, "CA-50",
            2, pilares, RebarDetailing.ArredondarCm(compMm - 2 * cobrimentoMm), FormaDaBarra.Reta, AMm: compMm - 2 * cobrimentoMm) { Referencia = true });

        double AestreboMm = compMm - 2 * cobrimentoMm, BestreboMm = altMm - 2 * cobrimentoMm;
        // One stirrup every 200 mm across the clear width, plus the first one. A 1000 mm wide cap
        // gives ceil(900/200) + 1 = 6.
        int estribosBloco = (int)Math.Ceiling((largMm - 2 * cobrimentoMm) / 200.0) + 1; // de 20 em 20 cm ao longo da largura do bloco
        barras.Add(new BarraDeCorteEDobra("Bloco", $"B{barras.Count + 1}", "Estribo de cinta (ø6,3 c/20)", 6.3, "CA-50",
            estribosBloco, pilares, RebarDetailing.ComprimentoDoEstribo(compMm, altMm, cobrimentoMm, 6.3, CategoriaDoVergalhao.CA50), FormaDaBarra.Estribo,
            AMm: AestreboMm, BMm: BestreboMm,
            GanchoMm: RebarDetailing.PontaRetaDoGanchoDoEstribo(6.3), EspacamentoMm: 200.0) { Referencia = true });

        // Estaca: a gaiola (longitudinais e estribos circulares) é de PRÁTICA USUAL (referência)
        double tracao = fp.Comprimento * 1000.0;
        bool soTopo = fp.ReacaoMinima < 0; // tração: todo o fuste
        // A negative minimum reaction means the pile takes tension, so the whole shaft is
        // reinforced. Under compression only the top 3 m is.
        double armadoMm = soTopo ? tracao : Math.Min(tracao, 3000.0); // compressão: do topo até ~3 m
        // The bar is anchored into the cap by at least 500 mm or the required length, whichever is
        // larger. It is capped so it stays inside the cap height, less the cover and the bend
        // radius.
        double ancMm = Math.Min(altMm - cobrimentoMm - raio, Math.Max(RebarDetailing.AncoragemNecessaria(12.5,
            c.Projeto.ConcretoDoPilar.Fck / 1000.0, CategoriaDoVergalhao.CA50, true, 1.0, true, 1.4), 500.0));
        double pontaEst = RebarDetailing.PontaRetaDoGancho(12.5, GanchoDaBarra.Reto90);
        double compEst = armadoMm + ancMm;
        double raioEst = RebarDetailing.DiametroDeDobra(12.5, CategoriaDoVergalhao.CA50, false) / 2 + 12.5 / 2;
        barras.Add(new BarraDeCorteEDobra("Estaca", "E1", soTopo ? "Longitudinal em toda a estaca (há tração)" :
            "Longitudinal do topo + arranque no bloco", 12.5, "CA-50", 4, estacasTotais,
            RebarDetailing.ArredondarCm(compEst - raioEst - 12.5 / 2 + Math.PI / 2 * raioEst + pontaEst),
            FormaDaBarra.EmL, AMm: compEst, BMm: pontaEst + raioEst + 12.5 / 2, GanchoMm: pontaEst) { Referencia = true });
        // This is the clear diameter of the hoop: the pile diameter less both covers and the 5 mm
        // wire. A 400 mm pile gives 295 mm, and A adds the wire back to give the outer size.
        double diamCircMm = diamEstacaMm - 2 * cobrimentoMm - 5;
        double emendaMm = Math.Max(200.0, 200.0);
        // A 3000 mm reinforced length gives 3000/200 + 1 = 16 hoops per pile.
        int circulares = (int)Math.Ceiling(armadoMm / 200.0) + 1;
        barras.Add(new BarraDeCorteEDobra("Estaca", "E2", "Estribo circular (ø5 c/20)", 5, "CA-60", circulares, estacasTotais,
            RebarDetailing.ArredondarCm(Math.PI * diamCircMm + emendaMm), FormaDaBarra.EstriboCircular,
            AMm: diamCircMm + 5, GanchoMm: emendaMm, EspacamentoMm: 200.0) { Referencia = true });
        avisos.Add("Ferragem do bloco e da estaca: o tirante vem do cálculo (bielas e tirantes); a armadura superior, os estribos do bloco e a gaiola da estaca são de PRÁTICA USUAL (referência) — a armadura final é do projeto de fundações.");
    }
}
