using System.Globalization;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Monta o modelo da tesoura a partir de um relato paramétrico.
/// É o que o painel da interface usa para desenhar; o fundo lê a lista de barras/nós para fazer os
/// cortes e o orçamento.
///
/// Convenção do desenho: y cresce para cima.
/// </summary>
public static class TrussBuilder
{
    /// <summary>Seção dos banzos e da viga, em metros.</summary>
    public const double SecaoDoBanzoM = 0.10;

    /// <summary>Seção das demais barras, em metros.</summary>
    public const double SecaoDaTravaM = 0.06;

    /// <summary>altura da barra/travessa da tesoura.</summary>
    public const double AlturaDaVigaM = 0.30;

    /// <summary>Vão abaixo do qual a tesoura sai vazia.</summary>
    private const double VaoMinimo = 0.10;

    /// <summary>Maior balanço em que uma telha aguenta ficar segurada pela borda, em metros.</summary>
    private const double MaiorBalancoDaTelhaM = 0.6;

    /// <summary>Seção da barra pela espécie: a do banzo nos banzos e na viga; a da trava nas demais.</summary>
    public static double SecaoDe(EspecieDeBarra especie)
        => especie is EspecieDeBarra.BanzoSuperior or EspecieDeBarra.BanzoInferior or EspecieDeBarra.Viga
            ? SecaoDoBanzoM
            : SecaoDaTravaM;

    /// <summary>Gera a geometria na escala do projeto: a tesoura no feitio do cartão, esticada para o vão do desenho.</summary>
    public static TrussGeometry Geometria(TrussElement tesoura, double metrosPorUnidade)
    {
        var vao = tesoura.Vao * metrosPorUnidade;
        if (vao < VaoMinimo) return TrussGeometry.Vazia;
        // A personalizada estica em x e conserva os nós de y — o corte, a flecha e a água seguem.
        if (tesoura.Personalizada is { EhVazia: false } propria) return propria.Esticar(vao);
        return Gerar(tesoura.Parametros with { VaoM = vao });
    }

    /// <summary>Altura do banzo superior no ponto x, para desenhar por baixo da telha (cotas e pontos de terça).</summary>
    public static double AlturaEm(double vaoM, int aguas, double inclinacaoPercentual, double alturaNoApoioM, double x)
    {
        if (vaoM < VaoMinimo) return alturaNoApoioM;
        var i = Math.Max(inclinacaoPercentual, 0) / 100.0;
        x = Math.Clamp(x, 0, vaoM);
        var subida = aguas >= 2 ? Math.Min(x, vaoM - x) * i : x * i;
        return alturaNoApoioM + subida;
    }

    public static double AlturaMaxima(double vaoM, int aguas, double inclinacaoPercentual, double alturaNoApoioM)
        => AlturaEm(vaoM, aguas, inclinacaoPercentual, alturaNoApoioM, aguas >= 2 ? vaoM / 2 : vaoM);

    /// <summary>Pontos de terça da tesoura comum, do apoio de uma ponta ao da outra.</summary>
    public static List<Point2> NosDoBanzoSuperior(double vaoM, int aguas, double inclinacaoPercentual,
        double alturaNoApoioM, double espacamentoM)
        => vaoM < VaoMinimo ? [] : Gerar(Trapezoidal(vaoM, aguas, inclinacaoPercentual, alturaNoApoioM, espacamentoM)).PontosDeTerca();

    /// <summary>As barras da tesoura comum (trapezoidal, diagonais Howe).</summary>
    public static List<BarraDaTesoura> Barras(double vaoM, int aguas, double inclinacaoPercentual, double alturaNoApoioM,
        double espacamentoM)
        => vaoM < VaoMinimo ? [] : Gerar(Trapezoidal(vaoM, aguas, inclinacaoPercentual, alturaNoApoioM, espacamentoM)).Segmentos();

    private static TrussParameters Trapezoidal(double vaoM, int aguas, double inclinacaoPercentual,
        double alturaNoApoioM, double espacamentoM)
        => new()
        {
            Forma = FormaDaTesoura.Trapezoidal, Padrao = PadraoDeDiagonais.Howe, VaoM = vaoM, Aguas = aguas,
            InclinacaoPercentual = inclinacaoPercentual, AlturaNoApoioM = alturaNoApoioM, EspacamentoDosNosM = espacamentoM,
        };

    // ---------------------------------------------------------------- o montador

    /// <summary>Tudo o que sai da tesoura: nós, barras, terças, apoios e os avisos.</summary>
    public static TrussGeometry Gerar(TrussParameters p)
    {
        if (p.VaoM < VaoMinimo) return TrussGeometry.Vazia;
        var m = new Montador();
        // Inverted diagonals are used only with the Automatico pattern, so the set stays empty for
        // every other pattern.
        if (p.Padrao == PadraoDeDiagonais.Automatico) m.Invertidas.UnionWith(p.DiagonaisInvertidas);
        // Node spacing is held between 0.2 and 50 m here and written back into p, so every later
        // division by EspacamentoDosNosM sees a nonzero value.
        var espacamento = Math.Clamp(p.EspacamentoDosNosM, 0.2, 50);
        p = p with { EspacamentoDosNosM = espacamento };

        var padrao = p.Padrao;

        // Um padrão que não serve à forma é trocado; o aviso só não sai na alma cheia, que não usa padrão.
        if (!TrussParameters.PadraoServe(p.Forma, padrao, p.AguasEfetivas))
        {
            // O lanternim cai em Pratt; as demais formas, em Howe.
            var saida = p.Forma switch
            {
                FormaDaTesoura.Lanternim => PadraoDeDiagonais.Pratt,
                FormaDaTesoura.AlmaCheia => PadraoDeDiagonais.Howe,
                _ => PadraoDeDiagonais.Howe,
            };
            if (p.Forma != FormaDaTesoura.AlmaCheia)
                m.Avisos.Add($"O padrão {TrussParameters.Nome(padrao)} não se aplica à forma " +
                             $"{TrussParameters.Nome(p.Forma).ToLowerInvariant()}" +
                             (p.AguasEfetivas < 2 && padrao == PadraoDeDiagonais.Fink ? " de uma água" : "") +
                             $"; saiu {TrussParameters.Nome(saida)}.");
            // From here on the replacement pattern is the one passed to every generator; p.Padrao
            // still holds the requested one.
            padrao = saida;
        }

        switch (p.Forma)
        {
            case FormaDaTesoura.Triangular:
                // Triangular forces zero height at the supports, so the top chord starts on the
                // bottom chord; the default case only forbids a negative height.
                GerarRetilinea(m, p with { AlturaNoApoioM = 0 }, padrao, paralelo: false);
                break;
            case FormaDaTesoura.BanzosParalelos:
                GerarRetilinea(m, p, padrao, paralelo: true);
                break;
            case FormaDaTesoura.Plana:
                GerarPlana(m, p, padrao);
                break;
            case FormaDaTesoura.Arco:
                GerarArco(m, p, padrao);
                break;
            case FormaDaTesoura.Shed:
                GerarShed(m, p, padrao);
                break;
            case FormaDaTesoura.Lanternim:
                GerarLanternim(m, p, padrao);
                break;
            case FormaDaTesoura.AlmaCheia:
                GerarAlmaCheia(m, p); // é uma viga, não uma treliça — os padrões de diagonal não se aplicam.
                break;
            default:
                GerarRetilinea(m, p with { AlturaNoApoioM = Math.Max(0, p.AlturaNoApoioM) }, padrao, paralelo: false);
                break;
        }

        // O beiral: não sai com cocho nas duas pontas nem no shed.
        if (p.BeiralM > 1e-9 && p.TemCocho && p.ProblemaDoCocho() is null && p.CochoLados == LadoDoCocho.Ambos)
            m.Avisos.Add("Com o cocho da calha nas duas pontas a tesoura sai sem beiral.");
        else if (p.BeiralM > 1e-9)
        {
            if (p.Forma == FormaDaTesoura.Shed)
                m.Avisos.Add("O shed sai sem beiral: a face envidraçada fica na ponta.");
            else if (!AcrescentarBeiral(m, p))
                m.Grade = null; // sem beiral, as terças voltam ao espaçamento comum.
        }

        // The order matters: the eave runs first because it adds chord nodes that the grid marking
        // and the purlin spacing have to see.
        if (m.Grade is { } g)
            MarcarAsTercasDaGrade(m, p, g);
        else
            m.EspacarTercas(p.TercasACadaNosEfetivo, p.VaoM, p.AguasEfetivas >= 2);

        // A dupla do bico: só na tesoura de duas águas com bico no banzo; plana, arco, shed e lanternim ficam de fora.
        bool terçaDupla = p.TercaDuplaNaCumeeira && p.AguasEfetivas >= 2 && p.Forma is not (FormaDaTesoura.Plana or FormaDaTesoura.Arco or FormaDaTesoura.Shed or FormaDaTesoura.Lanternim);
        if (terçaDupla)
            DividirATercaDaCumeeira(m, p.VaoM);

        // The spacing check runs last so that it measures the purlins as they stand after the
        // spacing and the ridge split.
        ConferirOEspacamentoDasTercas(m, p);

        return m.Terminar(p.VaoM);
    }

    /// <summary>Subida do banzo superior no ponto x (duas águas: sobe até a cumeeira e desce).</summary>
    private static double Subida(TrussParameters p, double x)
    {
        var i = Math.Max(p.InclinacaoPercentual, 0) / 100.0;
        x = Math.Clamp(x, 0, p.VaoM);
        return p.AguasEfetivas < 2 ? x * i : Math.Min(x, p.VaoM - x) * i;
    }

    /// <summary>
    /// Malha das terças de uma tesoura de duas águas com beiral: o comprimento inclinado do beiral mais o da
    /// água, dividido em um número inteiro de vãos de terça, cada um com o mesmo número de nós.
    /// </summary>
    private sealed record GradeDoBeiral(double Beiral, double Agua, int TercasNaAgua, int NosPorTerca, double Secante)
    {
        public const double MenorPainelM = 0.2;

        /// <summary>Vão entre terças ao longo da água, incluído o beiral.</summary>
        public double VaoDeTerca => (Beiral + Agua) / TercasNaAgua;

        /// <summary>Passo dos nós ao longo do banzo, no sentido do declive.</summary>
        public double Passo => VaoDeTerca / NosPorTerca;
    }

    /// <summary>
    /// Nós do banzo superior de cada água, do apoio esquerdo ao direito, em x e na altura da telha. Os pontos
    /// de quebra (cumeeira e <paramref name="quebras"/>) vão junto para o banzo não perder o bico. Com
    /// <paramref name="grade"/> e sem quebras, os nós seguem a malha do beiral.
    /// </summary>
    private static List<Point2> NosDasAguas(TrussParameters p, Func<double, double> yTopo, IEnumerable<double>? quebras = null,
        GradeDoBeiral? grade = null)
    {
        double Comprimento(double a, double b) => Math.Sqrt((b - a) * (b - a) + (yTopo(b) - yTopo(a)) * (yTopo(b) - yTopo(a)));

        // A grid is used only when there are no break points. Cocho and lanternim calls pass break
        // points and so always fall back to panels.
        if (grade is not null && quebras is null)
            return NosDaGrade(p, yTopo, grade);

        var pontos = new SortedSet<double> { 0, p.VaoM };
        if (p.AguasEfetivas >= 2) pontos.Add(p.VaoM / 2);
        if (quebras is not null)
            foreach (var x in quebras)
                if (x > 1e-6 && x < p.VaoM - 1e-6) pontos.Add(Math.Round(x, 9));
        var xs = pontos.ToArray();

        var nos = new List<Point2>();
        double meio = p.AguasEfetivas >= 2 ? p.VaoM / 2 : p.VaoM;
        for (int k = 0; k < xs.Length - 1; k++)
        {
            var a = xs[k];
            var b = xs[k + 1];
            var comprimento = Comprimento(a, b);
            // Os painéis por água valem sobre a água em que o trecho cai.
            var aguaDoTrecho = a < meio - 1e-9 ? Comprimento(0, meio) : Comprimento(meio, p.VaoM);
            // Each stretch between break points is divided on its own, so every break point stays
            // a node even when it falls between two regular panel points.
            var passos = Paineis(p, comprimento, aguaDoTrecho);
            for (int i = 0; i <= passos; i++)
            {
                var x = a + (b - a) * i / passos;
                // Neighbouring stretches share their end point; skipping a repeat of the last x
                // keeps the list strictly increasing with no duplicate node.
                if (nos.Count > 0 && Math.Abs(nos[^1].X - x) < 1e-9) continue;
                nos.Add(new Point2(x, yTopo(x)));
            }
        }
        return nos;
    }

    /// <summary>A malha do beiral; não há quando a tesoura não tem beiral, é de uma água ou tem painéis por água fixos.</summary>
    private static GradeDoBeiral? GradeDoBeiralDe(TrussParameters p)
    {
        // No grid when the panels per side are fixed, because the panel count then comes from
        // PaineisPorAgua and would not match the grid steps.
        if (p.BeiralM <= 1e-9 || p.AguasEfetivas < 2 || p.PaineisPorAgua > 0) return null;
        var i = Math.Max(p.InclinacaoPercentual, 0) / 100.0;
        var secante = Math.Sqrt(1 + i * i);
        var beiralInclinado = p.BeiralM * secante;
        var aguaInclinada = p.VaoM / 2 * secante;
        // Purlin spans needed to cover eave plus side, each no longer than the node spacing (and
        // never shorter than 0.2 m). The −1e-9 keeps an exact fit from adding an extra span.
        // Example: 0.66 + 5.5 = 6.16 m at 1.5 m gives 5 spans of 1.232 m.
        var tercasNaAgua = Math.Max(1, (int)Math.Ceiling((beiralInclinado + aguaInclinada) / Math.Max(p.EspacamentoDosNosM, GradeDoBeiral.MenorPainelM) - 1e-9));
        return new GradeDoBeiral(beiralInclinado, aguaInclinada, tercasNaAgua, Math.Max(1, p.TercasACadaNos), secante);
    }

    /// <summary>Os nós da água de uma tesoura com terças na malha do beiral (ver <see cref="GradeDoBeiralDe"/>).</summary>
    private static List<Point2> NosDaGrade(TrussParameters p, Func<double, double> yTopo, GradeDoBeiral g)
    {
        var xCumeeira = p.VaoM / 2;
        // escala turns slope length into horizontal span. Example: a 5 m half-span with a 5.5 m
        // sloped side gives about 0.909.
        var escala = xCumeeira / g.Agua; // metros de vão por metro ao longo da água
        // Os nós da água esquerda, do apoio à cumeeira, sem os que cairiam a menos de um painel mínimo de uma
        // das pontas; a água direita é o espelho.
        var coordenadas = new List<double> { 0 };
        // baixo = purlin spans × nodes per purlin, so j runs over every grid step measured from
        // the eave tip. Subtracting Beiral turns a step into a distance from the support along the
        // slope.
        int baixo = g.TercasNaAgua * g.NosPorTerca;
        for (int j = 1; j < baixo; j++)
        {
            var projecao = j * g.Passo - g.Beiral;
            // Steps that fall on the eave (projection ≤ 0.2) or within 0.2 m of the ridge are
            // dropped, so no panel between the support or ridge and its neighbour is shorter than
            // MenorPainelM.
            if (projecao > GradeDoBeiral.MenorPainelM && g.Agua - projecao > GradeDoBeiral.MenorPainelM)
                coordenadas.Add(projecao * escala);
        }
        coordenadas.Add(xCumeeira);
        var xs = new List<double>(coordenadas);
        // Mirror the left side, skipping its last entry (the ridge), so the ridge appears only
        // once and xs runs from 0 up to VaoM.
        for (int j = coordenadas.Count - 2; j >= 0; j--)
            xs.Add(p.VaoM - coordenadas[j]);
        return [.. xs.Select(x => new Point2(x, yTopo(x)))];
    }

    /// <summary>Número de painéis de um trecho: pelos painéis por água, se houver, ou pelo espaçamento dos nós.</summary>
    private static int Paineis(TrussParameters p, double comprimento, double agua)
    {
        // The negated comparison also sends a NaN side length to the spacing branch.
        if (p.PaineisPorAgua <= 0 || !(agua > 1e-9))
            return Math.Max(1, (int)Math.Ceiling(comprimento / p.EspacamentoDosNosM - 1e-9)) * Math.Max(1, p.TercasACadaNos);
        // With fixed panels per side, a stretch gets its share in proportion to its length,
        // rounded half away from zero and never below 1. Example: 6 panels, a 2 m stretch of a 5 m
        // side gives 2.4, so 2 panels.
        return Math.Max(1, (int)Math.Round(p.PaineisPorAgua * comprimento / agua, MidpointRounding.AwayFromZero));
    }

    // ------------------------------------------------------------------ treliça reta

    /// <summary>
    /// Treliça retilínea (trapezoidal, triangular ou de banzos paralelos): banzo superior nos nós das águas,
    /// banzo inferior reto (ou paralelo), montantes, diagonais do padrão e, se pedido, o cocho da calha.
    /// </summary>
    private static void GerarRetilinea(Montador m, TrussParameters p, PadraoDeDiagonais padrao, bool paralelo)
    {
        // Parallel chords use the truss depth, never below 5 cm, and the bottom chord follows the
        // same rise; otherwise the bottom chord stays at y = 0.
        var h = paralelo ? Math.Max(p.AlturaDaTrelicaM, 0.05) : p.AlturaNoApoioM;
        double Topo(double x) => h + Subida(p, x);
        double Baixo(double x) => paralelo ? Subida(p, x) : 0;

        // O cocho só sai com banzo inferior reto e quando os parâmetros dele fecham.
        bool comCocho = !paralelo && p.TemCocho;
        if (comCocho && p.ProblemaDoCocho() is { } motivo)
        {
            m.Avisos.Add($"{motivo} A tesoura saiu sem cocho.");
            comCocho = false;
        }

        // This test reads as (comCocho && padrao is Fink) or padrao is Belga: Belga enters even
        // without a cocho, and in that case it is reset to Pratt with a cocho warning.
        if (comCocho && padrao is PadraoDeDiagonais.Fink or PadraoDeDiagonais.Belga)
        {
            m.Avisos.Add($"O cocho da calha só sai com diagonais alinhadas; o padrão {TrussParameters.Nome(padrao)} saiu Pratt.");
            padrao = PadraoDeDiagonais.Pratt;
        }

        if (padrao == PadraoDeDiagonais.Fink && !paralelo && p.AguasEfetivas >= 2)
        {
            GerarFink(m, p, h);
            return;
        }

        double cochoEsq = comCocho && p.CochoLados != LadoDoCocho.Direita ? p.CochoLarguraM : 0;
        double cochoDir = comCocho && p.CochoLados != LadoDoCocho.Esquerda ? p.CochoLarguraM : 0;
        // Sem cocho e fora do Belga, as terças caem na malha do beiral.
        var grade = !comCocho && padrao != PadraoDeDiagonais.Belga ? GradeDoBeiralDe(p) : null;
        m.Grade = grade;
        // With a cocho, the cocho edges become break points and only the top nodes between the two
        // cocho edges are kept; the cocho's own top node then comes from Cocho.
        var topo = comCocho
            ? NosDasAguas(p, Topo, [cochoEsq, p.VaoM - cochoDir], null)
                .Where(q => q.X >= cochoEsq - 1e-6 && q.X <= p.VaoM - cochoDir + 1e-6).ToList()
            : NosDasAguas(p, Topo, null, grade);

        if (padrao == PadraoDeDiagonais.Belga && !paralelo)
        {
            foreach (var i in GerarBelga(m, p, topo))
                m.Terca(i);
            return;
        }

        IEnumerable<double> quebras = paralelo && p.AguasEfetivas >= 2 ? [p.VaoM / 2] : [];
        var nosDoTopo = padrao == PadraoDeDiagonais.Warren
            ? WarrenAlternada(m, topo, Baixo, quebras).Topo
            : Alinhada(m, topo, Baixo, padrao, p.VaoM / 2).Topo;
        foreach (var i in nosDoTopo)
            m.Terca(i);

        if (cochoEsq > 1e-9) Cocho(m, 0, cochoEsq, Topo(cochoEsq) - p.CochoAlturaM, Topo(cochoEsq));
        if (cochoDir > 1e-9) Cocho(m, p.VaoM, p.VaoM - cochoDir, Topo(p.VaoM - cochoDir) - p.CochoAlturaM, Topo(p.VaoM - cochoDir));

        m.Apoios.Add(m.No(0, Baixo(0)));
        m.Apoios.Add(m.No(p.VaoM, Baixo(p.VaoM)));
    }

    // ------------------------------------------------------------ cocho da calha de beiral

    /// <summary>
    /// Cocho da calha: no prumo de <paramref name="xTelha"/> o montante é partido no fundo do cocho
    /// (<paramref name="yFundo"/>); do apoio em <paramref name="xApoio"/> sobe um montante até o fundo, dali
    /// um banzo vai ao nó do fundo, e uma diagonal fecha o degrau com o banzo inferior.
    /// </summary>
    private static void Cocho(Montador m, double xApoio, double xTelha, double yFundo, double yTelha)
    {
        // Named nodes reuse existing ones: m.No returns the node already within 1e-6 of the point,
        // so the cocho attaches to the truss's own bottom and top nodes at xTelha.
        var apoio = m.No(xTelha, 0);
        var fundoDoCocho = m.No(xTelha, yFundo);
        var topoDoCocho = m.No(xTelha, yTelha);
        var interno = m.No(xApoio, 0);
        var degrau = m.No(xApoio, yFundo);

        // O montante inteiro do nó da telha dá lugar a dois, com o nó do fundo do cocho no meio.
        m.TirarBarra(apoio, topoDoCocho);
        m.Barra(apoio, fundoDoCocho, EspecieDeBarra.Montante);
        m.Barra(fundoDoCocho, topoDoCocho, EspecieDeBarra.Montante);
        m.Barra(interno, apoio, EspecieDeBarra.BanzoInferior);
        m.Barra(interno, degrau, EspecieDeBarra.Montante);
        m.Barra(degrau, fundoDoCocho, EspecieDeBarra.BanzoSuperior);
        m.Barra(degrau, apoio, EspecieDeBarra.Diagonal);
    }

    // ------------------------------------------------------------------ treliça plana

    /// <summary>Treliça horizontal de banzos paralelos, com número par de painéis.</summary>
    private static void GerarPlana(Montador m, TrussParameters p, PadraoDeDiagonais padrao)
    {
        var h = Math.Max(p.AlturaDaTrelicaM, 0.05);
        var paineis = Math.Max(2, Paineis(p, p.VaoM, p.VaoM / 2));
        // An even panel count puts a node at mid-span, where the pattern mirrors. Example: 5
        // panels becomes 6.
        if (paineis % 2 == 1) paineis++; // nó no meio
        var topo = Enumerable.Range(0, paineis + 1).Select(k => new Point2(p.VaoM * k / paineis, h)).ToList();
        var (nosDoTopo, _) = padrao == PadraoDeDiagonais.Warren
            ? WarrenAlternada(m, topo, _ => 0, Array.Empty<double>())
            : Alinhada(m, topo, _ => 0, padrao, p.VaoM / 2);
        foreach (var i in nosDoTopo)
            m.Terca(i);
        m.Apoios.Add(m.No(0, 0));
        m.Apoios.Add(m.No(p.VaoM, 0));
    }

    // ------------------------------------------------------------------ tesoura em arco

    // Arco circular de corda vão e flecha f: centro (vão/2, f − R) e
    //   R = (vão² / 4 + f²) / (2 f),  meio arco θ = asin(vão / 2 / R)
    private static (double R, double theta) Circulo(double vao, double f)
    {
        // The sag is held between span/400 and span/2: the lower bound keeps 2f away from zero,
        // and at span/2 the arc is a half circle (R = span/2, θ = π/2).
        f = Math.Clamp(f, vao / 400, vao / 2);
        // Example: span 10, sag 2 gives R = (25 + 4)/4 = 7.25 and θ = asin(5/7.25) ≈ 0.761 rad.
        var r = (vao * vao / 4 + f * f) / (2 * f);
        var theta = Math.Asin(Math.Clamp(vao / 2 / r, -1, 1));
        return (r, theta);
    }

    /// <summary>
    /// Tesoura em arco: banzo superior em arco circular, banzo inferior reto ou, com banzo inferior curvo,
    /// no mesmo arco; o arco é dividido em número par de painéis iguais.
    /// </summary>
    private static void GerarArco(Montador m, TrussParameters p, PadraoDeDiagonais padrao)
    {
        var vao = p.VaoM;
        var (r, theta) = Circulo(vao, p.FlechaEfetivaM);
        var centroX = vao / 2;
        // The same clamp as in Circulo, so that Dni comes out as 0 at both supports and as f at
        // mid-span.
        var f = Math.Clamp(p.FlechaEfetivaM, vao / 400, vao / 2);
        var curvo = p.BanzoInferiorCurvo;
        var yBase = curvo ? Math.Max(p.AlturaDaTrelicaM, 0.05) : Math.Max(p.AlturaNoApoioM, 0);

        // Altura do arco sobre a corda no ponto x.
        double Dni(double x)
        {
            var dx = x - vao / 2;
            var q = r * r - dx * dx;
            return q > 0 ? Math.Sqrt(q) - (r - f) : 0;
        }
        double YBaixo(double x) => curvo ? Dni(x) : 0;

        var comprimentoDoArco = 2 * r * theta;
        // Panels are counted along the arc length, and the division is by angle, so every panel
        // has the same arc length.
        var passos = Math.Max(2, Paineis(p, comprimentoDoArco, comprimentoDoArco / 2));
        if (passos % 2 == 1) passos++;
        var topo = new List<Point2>(passos + 1);
        for (int i = 0; i <= passos; i++)
        {
            var a = -theta + 2 * theta * i / passos;
            var x = centroX + r * Math.Sin(a);
            // Forcing the end points to exactly 0 and vao keeps rounding in sin from moving the
            // end nodes off the supports.
            if (i == 0) x = 0; // as pontas caem exatamente nos apoios
            if (i == passos) x = vao;
            topo.Add(new Point2(x, yBase + Dni(x)));
        }
        var (nosDoTopo, _) = padrao == PadraoDeDiagonais.Warren
            ? WarrenAlternada(m, topo, YBaixo, Array.Empty<double>())
            : Alinhada(m, topo, YBaixo, padrao, vao / 2); // montantes verticais, não radiais
        foreach (var i in nosDoTopo)
            m.Terca(i);
        m.Apoios.Add(m.No(0, 0));
        m.Apoios.Add(m.No(vao, 0));
    }

    // ------------------------------------------------------------------ shed

    /// <summary>Dentes de serra: cada dente tem a água inclinada e a face envidraçada, a prumo ou inclinada.</summary>
    private static void GerarShed(Montador m, TrussParameters p, PadraoDeDiagonais padrao)
    {
        if (padrao is not (PadraoDeDiagonais.Pratt or PadraoDeDiagonais.Howe or PadraoDeDiagonais.WarrenComMontantes))
        {
            m.Avisos.Add($"O shed sai com diagonais Pratt: o padrão {TrussParameters.Nome(padrao)} não fecha os dentes.");
            padrao = PadraoDeDiagonais.Pratt;
        }

        var dentes = Math.Clamp(p.DentesDoShed, 1, 12);
        var c = p.VaoM;
        var d = c / dentes;
        // The shed slope is never below 1 %, so every tooth has some height.
        var subida = Math.Max(p.InclinacaoPercentual, 1) / 100.0;

        // Altura do dente e recuo do pico pela inclinação da face envidraçada; a prumo, o pico fica no fim do dente.
        var incV = Math.Clamp(p.InclinacaoDoVidroGraus, 45, 90) * Math.PI / 180;
        // 89.99° and up counts as plumb, so the near-zero tangent of 90° never divides the height.
        var aPrumo = p.InclinacaoDoVidroGraus >= 89.99;
        // With a sloped glass face, the height is chosen so the roof rise and the glass run
        // together fill the tooth width. Example: tooth 4 m, 20 %, 60°: H = 0.8/(1 + 0.2/1.732) ≈
        // 0.717 m and the peak recedes 0.414 m.
        double H = aPrumo ? subida * d : subida * d / (1 + subida / Math.Tan(incV));
        double dente = aPrumo ? 0 : H / Math.Tan(incV);

        var h0 = Math.Max(p.AlturaNoApoioM, 0);

        void BarraNas(int de, int para, EspecieDeBarra como, bool envoltoria = false, string grupo = "", bool? inicio = null, bool? fim = null)
            => m.Barra(de, para, como, envoltoria, grupo, inicio, fim);

        int inicioDoBanzo = m.No(0, 0);
        int fimDoBanzo = m.No(c, 0);

        // Bottom chord x positions of every tooth are collected and rounded, so adjacent teeth
        // share one node and the chord is drawn once across the whole span.
        var xsDoBanzoInferior = new SortedSet<double> { 0, c };
        for (int k = 0; k < dentes; k++)
        {
            var xEsq = k * d;
            var pico = xEsq + (d - dente);
            var xDir = xEsq + d;
            var comprimentoDaAgua = Math.Sqrt((pico - xEsq) * (pico - xEsq) + H * H);
            var painéis = Paineis(p, comprimentoDaAgua, comprimentoDaAgua);
            var topo = Enumerable.Range(0, painéis + 1).Select(i =>
                new Point2(xEsq + (pico - xEsq) * i / painéis, h0 + H * i / painéis)).ToList();
            foreach (var t in topo) xsDoBanzoInferior.Add(Math.Round(t.X, 9));

            xsDoBanzoInferior.Add(Math.Round(xDir, 9));
            var nosDoTopo = topo.Select(q => m.No(q)).ToArray();
            var base_ = topo.Select(q => m.No(q.X, 0)).ToArray();
            for (int i = 0; i < nosDoTopo.Length - 1; i++)
                BarraNas(nosDoTopo[i], nosDoTopo[i + 1], EspecieDeBarra.BanzoSuperior, envoltoria: true);
            foreach (var i in nosDoTopo) m.Terca(i);

            // Montantes em cada nó da água e diagonais do padrão entre eles.
            for (int i = 0; i < nosDoTopo.Length; i++)
            {
                // With a plumb face, the last roof node is the peak, whose vertical is built as
                // the glass face below.
                if (aPrumo && i == nosDoTopo.Length - 1) continue; // a face a prumo fecha com o montante do fim do dente
                if (nosDoTopo[i] != base_[i])
                    BarraNas(nosDoTopo[i], base_[i], EspecieDeBarra.Montante);
            }
            for (int i = 0; i < nosDoTopo.Length - 1; i++)
            {
                var metade = (topo[i].X + topo[i + 1].X) / 2;
                // The pattern is mirrored at the centre of the whole span, not at each tooth.
                var (de, para) = Diagonal(padrao, esquerda: metade < c / 2, i, nosDoTopo.Length - 1, nosDoTopo, base_);
                m.Barra(de, para, EspecieDeBarra.Diagonal);
            }

            // A face envidraçada: do pico ao nó do fim do dente na altura do apoio e dali ao banzo inferior.
            int paredeTopo = m.No(xDir, h0);
            int paredeBase = m.No(xDir, 0);
            // With a plumb face, the glass wall runs from the peak down through the h0 node as one
            // continuous member; the hinge is left off at that middle joint.
            var viradoPraCumeeira = aPrumo && paredeTopo != paredeBase; // a prumo, a face é contínua no nó do meio
            BarraNas(nosDoTopo[^1], paredeTopo, EspecieDeBarra.Montante, envoltoria: true, inicio: true, fim: !viradoPraCumeeira);
            if (paredeTopo != paredeBase)
                BarraNas(paredeTopo, paredeBase, EspecieDeBarra.Montante, inicio: !viradoPraCumeeira, fim: true);
            if (!aPrumo)
            {
                var paredeTorta = m.No(pico, 0);
                if (paredeTopo != paredeBase)
                    BarraNas(paredeTorta, paredeTopo, EspecieDeBarra.Diagonal); // trava a face inclinada
            }
        }

        var xsDoBanzo = xsDoBanzoInferior.ToArray();
        for (int i = 0; i < xsDoBanzo.Length - 1; i++)
            BarraNas(m.No(xsDoBanzo[i], 0), m.No(xsDoBanzo[i + 1], 0), EspecieDeBarra.BanzoInferior);

        m.Apoios.Add(inicioDoBanzo);
        m.Apoios.Add(fimDoBanzo);
    }

    // ------------------------------------------------------------------ lanternim (centro erguido)

    /// <summary>Tesoura de duas águas com um lanternim elevado sobre o miolo.</summary>
    private static void GerarLanternim(Montador m, TrussParameters p, PadraoDeDiagonais padrao)
    {
        var vao = p.VaoM;
        // Lantern width is held between 0.2 m and half the span, so its edges stay inside the
        // ridge area.
        var l = Math.Clamp(p.LarguraEfetivaDoLanternimM, 0.2, vao / 2);
        var xEsq = vao / 2 - l / 2;
        var xDir = vao / 2 + l / 2;
        var h0 = Math.Max(p.AlturaNoApoioM, 0);
        var subida = Math.Max(p.InclinacaoPercentual, 0) / 100.0;

        // A tesoura de baixo é sempre de duas águas, com nós nas bordas do lanternim.
        var casca = p with { Aguas = 2 };
        double Dn(double x) => h0 + TrussBuilder.Subida(casca, x);

        var topo = NosDasAguas(casca, Dn, new double[] { xEsq, xDir });
        var extremos = padrao == PadraoDeDiagonais.Belga ? GerarBelga(m, casca, topo)
            : padrao == PadraoDeDiagonais.Warren ? WarrenAlternada(m, topo, _ => 0, Array.Empty<double>()).Topo
            : Alinhada(m, topo, _ => 0, padrao, vao / 2).Topo;
        // Sob o lanternim o banzo de baixo não leva terça nem faz parte do contorno.
        for (int k = 0; k < topo.Count; k++)
            if (!(topo[k].X > xEsq + 1e-6 && topo[k].X < xDir - 1e-6))
                m.Terca(extremos[k]);
        // Top chords whose midpoint lies under the lantern are taken off the envelope, so the eave
        // and the grid purlins ignore them.
        m.TirarEnvoltoria(i => m.Nos[m.Barras[i].A] is { } a && m.Nos[m.Barras[i].B] is { } b
            && (a.X + b.X) / 2 is var meio && m.Barras[i].Especie == EspecieDeBarra.BanzoSuperior && meio > xEsq && meio < xDir);
        int cantoTopoDeBaixo = m.No(xEsq, Dn(xEsq));
        int cantoTopoDeDentro = m.No(xDir, Dn(xDir));
        int cumeeira = m.No(vao / 2, Dn(vao / 2));
        var elevado = Math.Max(p.AlturaDoLanternimM, 0.1);

        int cantoElevadoDeBaixo = m.No(xEsq, Dn(xEsq) + elevado);
        int cantoElevadoDeDentro = m.No(xDir, Dn(xDir) + elevado);
        // The raised ridge rises from the edge height by the slope over half the lantern width,
        // parallel to the lower slopes.
        int cumeeiraElevada = m.No(vao / 2, Dn(xEsq) + elevado + subida * l / 2);

        m.Barra(cantoTopoDeBaixo, cantoElevadoDeBaixo, EspecieDeBarra.Montante, envoltoria: true);
        m.Barra(cantoTopoDeDentro, cantoElevadoDeDentro, EspecieDeBarra.Montante, envoltoria: true);
        m.Barra(cantoElevadoDeBaixo, cumeeiraElevada, EspecieDeBarra.BanzoSuperior, envoltoria: true);
        m.Barra(cumeeiraElevada, cantoElevadoDeDentro, EspecieDeBarra.BanzoSuperior, envoltoria: true);
        m.Barra(cumeeira, cumeeiraElevada, EspecieDeBarra.Montante);
        m.Barra(cantoElevadoDeBaixo, cumeeira, EspecieDeBarra.Diagonal);
        m.Barra(cantoElevadoDeDentro, cumeeira, EspecieDeBarra.Diagonal);
        m.Terca(cantoElevadoDeBaixo);
        m.Terca(cumeeiraElevada);
        m.Terca(cantoElevadoDeDentro);

        var metadeDaÁgua = Math.Sqrt(1 + subida * subida) * l / 2;
        // More than 2.5 m of raised slope with no middle node gets a warning, because this slope
        // has only its end purlins.
        if (metadeDaÁgua > 2.5)
            m.Avisos.Add($"O lanternim tem {metadeDaÁgua:0.##} m de água de cada lado sem nó " +
                "intermediário: confira a terça ou acrescente nós no editor.");

        // As extremidades do baixo são os apoios.
        m.Apoios.Add(m.No(0, 0));
        m.Apoios.Add(m.No(vao, 0));
    }

    // ------------------------------------------------------------------ tesoura de alma cheia

    /// <summary>
    /// Tesoura de alma cheia: uma viga que segue as águas, com trechos de mísula junto aos apoios e, em duas
    /// águas, junto à cumeeira; os apoios são as pontas da viga.
    /// </summary>
    private static void GerarAlmaCheia(Montador m, TrussParameters p)
    {
        var vao = p.VaoM;
        // Haunches are capped at a third of the span from each support and the ridge haunch at a
        // quarter on each side, so the ranges cannot cross.
        var mísula = Math.Clamp(p.MisulaEfetivaM, 0, vao / 3);
        var mísulaDoTopo = p.AguasEfetivas >= 2 ? Math.Clamp(p.ComprimentoDaMisulaDaCumeeiraM, 0, vao / 4) : 0;
        var topo = NosDasAguas(p, x => TrussBuilder.Subida(p, x));
        var internos = new List<double>();
        if (mísula > 1e-6) { internos.Add(mísula); internos.Add(vao - mísula); }
        if (mísulaDoTopo > 1e-6) { internos.Add(vao / 2 - mísulaDoTopo); internos.Add(vao / 2 + mísulaDoTopo); }
        var xs = new SortedSet<double>(topo.Select(q => Math.Round(q.X, 9)));
        foreach (var x in internos)
            if (x > 1e-6 && x < vao - 1e-6) xs.Add(Math.Round(x, 9));
        var topoOrdenado = xs.Select(x => new Point2(x, TrussBuilder.Subida(p, x))).ToList();
        var extremoDeCima = topoOrdenado.Select(q => m.No(q)).ToArray();

        for (int i = 0; i < extremoDeCima.Length - 1; i++)
        {
            var meio = (topoOrdenado[i].X + topoOrdenado[i + 1].X) / 2;
            // Segment groups follow each segment's midpoint, so a haunch boundary added as a node
            // splits the groups exactly there.
            var nome = mísula > 1e-6 && (meio < mísula || meio > vao - mísula) ? "Mísula"
                : mísulaDoTopo > 1e-6 && Math.Abs(meio - vao / 2) < mísulaDoTopo ? "Mísula da cumeeira"
                : "Viga";
            m.Barra(extremoDeCima[i], extremoDeCima[i + 1], EspecieDeBarra.Viga, envoltoria: true, grupo: nome);
        }

        // Purlins go only on the regular slope nodes; the haunch boundary nodes carry none.
        foreach (var q in topo)
            m.Terca(m.No(q));
        m.Apoios.Add(extremoDeCima[0]);
        m.Apoios.Add(extremoDeCima[^1]);
    }

    // ------------------------------------------------------------ numeração das diagonais

    /// <summary>
    /// Forma da diagonal de cada padrão: como ligar o nó i ao nó i + 1 entre o banzo superior
    /// (<paramref name="t"/>) e o inferior (<paramref name="b"/>), espelhada entre as duas águas.
    /// </summary>
    private static (int De, int Para) Diagonal(PadraoDeDiagonais padrao, bool esquerda, int i, int paineis, int[] t, int[] b) => padrao switch
    {
        PadraoDeDiagonais.Pratt or PadraoDeDiagonais.Automatico => esquerda ? (t[i], b[i + 1]) : (b[i], t[i + 1]),
        PadraoDeDiagonais.Warren or PadraoDeDiagonais.WarrenComMontantes
            => ((esquerda ? i : paineis - 1 - i) % 2 == 0) != esquerda ? (t[i], b[i + 1]) : (b[i], t[i + 1]),
        _ => esquerda ? (b[i], t[i + 1]) : (t[i], b[i + 1]),
    };

    /// <summary>
    /// Os nós das duas alturas casados na vertical, um montante por nó, e as diagonais da forma pedida
    /// (no Automatico, as marcadas como invertidas saem Howe). Devolve os nós por índice.
    /// </summary>
    private static (int[] Topo, int[] Base) Alinhada(Montador m, IReadOnlyList<Point2> topo, Func<double, double> yBaixo,
        PadraoDeDiagonais padrao, double xCentro)
    {
        var t = new int[topo.Count];
        var b = new int[topo.Count];
        for (int i = 0; i < topo.Count; i++)
        {
            t[i] = m.No(topo[i]);
            // A bottom node that coincides with the top node (zero height at a support) is the
            // same index, so the vertical is skipped and the diagonals collapse to -1.
            b[i] = m.No(topo[i].X, yBaixo(topo[i].X));
        }

        for (int i = 0; i < topo.Count - 1; i++)
        {
            m.Barra(t[i], t[i + 1], EspecieDeBarra.BanzoSuperior, envoltoria: true);
            m.Barra(b[i], b[i + 1], EspecieDeBarra.BanzoInferior);
        }

        for (int i = 0; i < topo.Count; i++)
            if (t[i] != b[i]) m.Barra(b[i], t[i], EspecieDeBarra.Montante);

        m.PaineisAlinhados = Math.Max(m.PaineisAlinhados, topo.Count - 1);
        for (int i = 0; i < topo.Count - 1; i++)
        {
            var meio = (topo[i].X + topo[i + 1].X) / 2;
            var esquerda = meio <= xCentro + 1e-9;
            var (de, para) = Diagonal(padrao, esquerda, i, topo.Count - 1, t, b);
            // Inverted indices are panel numbers counted over the whole top chord list, from the
            // left.
            if (padrao == PadraoDeDiagonais.Automatico && m.Invertidas.Contains(i))
                (de, para) = Diagonal(PadraoDeDiagonais.Howe, esquerda, i, topo.Count - 1, t, b);
            var indice = m.Barra(de, para, EspecieDeBarra.Diagonal);
            // Barra may return an existing bar of another type that joins the same nodes; only
            // real diagonals are recorded with their panel.
            if (indice >= 0 && m.Barras[indice].Especie == EspecieDeBarra.Diagonal)
                m.PainelDaDiagonal[indice] = i;
        }

        return (t, b);
    }

    /// <summary>
    /// Warren: de cada painel do banzo superior descem duas diagonais ao nó do banzo inferior no meio do
    /// painel. Montantes só nas pontas e nas <paramref name="quebras"/>.
    /// </summary>
    private static (int[] Topo, int[] Base) WarrenAlternada(Montador m, IReadOnlyList<Point2> topo, Func<double, double> yBaixo, IEnumerable<double> quebras)
    {
        var t = topo.Select(q => m.No(q)).ToArray();
        for (int i = 0; i < topo.Count - 1; i++)
            m.Barra(t[i], t[i + 1], EspecieDeBarra.BanzoSuperior, envoltoria: true);

        // Banzo inferior pelas pontas, pelos meios dos painéis e pelas quebras dentro do vão.
        var vertices = new SortedSet<double> { topo[0].X, topo[^1].X };
        var meios = new double[Math.Max(0, topo.Count - 1)];
        for (int i = 0; i < topo.Count - 1; i++)
        {
            meios[i] = Math.Round((topo[i].X + topo[i + 1].X) / 2, 9);
            vertices.Add(meios[i]);
        }
        foreach (var x in quebras)
            if (x > topo[0].X && x < topo[^1].X) vertices.Add(Math.Round(x, 9));
        // Bottom nodes are ordered by x: the ends, the panel midpoints and the break points share
        // one run.
        var baixo = vertices.ToArray().Select(x => m.No(x, yBaixo(x))).ToArray();
        for (int i = 0; i < baixo.Length - 1; i++)
            m.Barra(baixo[i], baixo[i + 1], EspecieDeBarra.BanzoInferior);

        for (int i = 0; i < topo.Count - 1; i++)
        {
            var metade = m.No(meios[i], yBaixo(meios[i]));
            m.Barra(t[i], metade, EspecieDeBarra.Diagonal);
            m.Barra(metade, t[i + 1], EspecieDeBarra.Diagonal);
        }

        // Montantes: nas pontas e nos nós das quebras.
        var fimDoApoio = m.No(topo[0].X, yBaixo(topo[0].X));
        var fimDoOutro = m.No(topo[^1].X, yBaixo(topo[^1].X));
        if (t[0] != fimDoApoio) m.Barra(t[0], fimDoApoio, EspecieDeBarra.Montante);
        if (t[^1] != fimDoOutro) m.Barra(t[^1], fimDoOutro, EspecieDeBarra.Montante);
        foreach (var x in quebras)
            for (int i = 0; i < topo.Count; i++)
                if (Math.Abs(topo[i].X - x) <= 1e-6)
                {
                    var caida = m.No(x, yBaixo(x));
                    if (t[i] != caida) m.Barra(t[i], caida, EspecieDeBarra.Montante);
                }

        return (t, baixo);
    }

    /// <summary>
    /// Belga: o banzo inferior reto em y = 0, com nós onde a normal de cada nó da água o corta; cada nó do
    /// banzo superior recebe duas diagonais. Devolve os nós do topo por índice, para as terças.
    /// </summary>
    private static int[] GerarBelga(Montador m, TrussParameters p, List<Point2> topo)
    {
        var vao = p.VaoM;
        var inicioDoBaixo = topo.Select(q => m.No(q)).ToArray();
        for (int i = 0; i < topo.Count - 1; i++)
            m.Barra(inicioDoBaixo[i], inicioDoBaixo[i + 1], EspecieDeBarra.BanzoSuperior, envoltoria: true);

        if (p.AguasEfetivas >= 2)
        {
            // Cada água vai do seu apoio até a cumeeira.
            var ic = topo.FindIndex(q => Math.Abs(q.X - vao / 2) < 1e-6);
            // Without a node at mid-span, the middle of the list is taken as the split point.
            if (ic < 0) ic = topo.Count / 2;
            LadoBelga(m, topo.Take(ic + 1).ToList(), +1);
            // The right side is reversed so LadoBelga always walks from support to ridge, and the
            // sign flips the normal.
            LadoBelga(m, Enumerable.Reverse(topo.Skip(ic)).ToList(), -1);
        }
        else LadoBelga(m, topo, +1);

        m.Apoios.Add(m.No(0, 0));
        m.Apoios.Add(m.No(vao, 0));
        return inicioDoBaixo;
    }

    private static void LadoBelga(Montador m, List<Point2> lado, int sentido)
    {
        var f = lado.Count - 1;
        if (f < 1) return;
        var baseDoApoio = m.No(lado[0].X, 0);
        var topoDoPolo = m.No(lado[0]);
        var clippingLine = lado[^1].X; // o x da ponta do lado, projetado no baixo
        var pontosDoBaixo = new List<int>();
        var ix = lado[0].X;
        for (int j = 1; j < f; j++)
        {
            var lado_ = lado[j];
            var dx = lado[j + 1].X - lado[j - 1].X;
            var dy = lado[j + 1].Y - lado[j - 1].Y;
            var comprimento = Math.Sqrt(dx * dx + dy * dy);
            var nx = sentido > 0 ? dy / comprimento : -dy / comprimento; // normal da água
            var ny = sentido > 0 ? -dx / comprimento : dx / comprimento;
            // x em que o banzo reto (y = 0) corta a normal do nó.
            var semNo = ny < -1e-9 ? lado_.X + nx * (lado_.Y / -ny) : lado_.X;
            // Bottom nodes must move at least 5 cm past the previous one and stay 5 cm short of
            // the side end; the first one that fails ends the list.
            bool cabe = sentido > 0 ? semNo > ix + 0.05 && semNo < clippingLine - 0.05
                                    : semNo < ix - 0.05 && semNo > clippingLine + 0.05;
            if (!cabe) break; // nós perto demais: os demais ficam no último
            pontosDoBaixo.Add(m.No(semNo, 0));
            ix = semNo;
        }
        var outraÁgua = m.No(clippingLine, 0);
        var pé = baseDoApoio;
        foreach (var x in pontosDoBaixo)
        {
            m.Barra(pé, x, EspecieDeBarra.BanzoInferior);
            pé = x;
        }
        m.Barra(pé, outraÁgua, EspecieDeBarra.BanzoInferior);
        if (topoDoPolo != baseDoApoio) // montante do apoio e a primeira diagonal
        {
            m.Barra(baseDoApoio, topoDoPolo, EspecieDeBarra.Montante);
            m.Barra(baseDoApoio, m.No(lado[System.Math.Min(1, f)]), EspecieDeBarra.Diagonal);
        }
        // Duas diagonais por nó do banzo superior; sem nó próprio no baixo, partem do último.
        int atual = pontosDoBaixo.Count > 0 ? pontosDoBaixo[^1] : baseDoApoio;
        for (int j = 1; j < f; j++)
        {
            var polo = m.No(lado[j]);
            var poloDaVez = m.No(lado[j + 1]);
            if (j - 1 < pontosDoBaixo.Count)
            {
                m.Barra(polo, pontosDoBaixo[j - 1], EspecieDeBarra.Diagonal);
                m.Barra(pontosDoBaixo[j - 1], poloDaVez, EspecieDeBarra.Diagonal);
            }
            else
            {
                // Top nodes without their own bottom node hang both diagonals from the last bottom
                // node, so the web still closes.
                m.Barra(atual, polo, EspecieDeBarra.Diagonal);
                m.Barra(atual, poloDaVez, EspecieDeBarra.Diagonal);
            }
        }
        var poloDaVezNoApoio = m.No(lado[^1]);
        if (poloDaVezNoApoio != outraÁgua) // montante da ponta do lado
            m.Barra(outraÁgua, poloDaVezNoApoio, EspecieDeBarra.Montante);
    }

    // ------------------------------------------------------------------ tesoura Fink

    /// <summary>
    /// Tesoura Fink de duas águas: cada água com dois ou quatro painéis iguais e diagonais em W até o banzo
    /// inferior reto; os dois lados se ligam pelo banzo inferior do meio.
    /// </summary>
    private static void GerarFink(Montador m, TrussParameters p, double h0)
    {
        var vao = p.VaoM;
        var subida = Math.Max(p.InclinacaoPercentual, 0) / 100.0;
        var cumeeira = new Point2(vao / 2, h0 + subida * vao / 2);
        // Dois painéis por água quando bastam; senão quatro, e o aviso diz se as terças ficam longe.
        var comprimentoDoBaixo = new Point2(0, h0).DistanceTo(cumeeira);
        var passos = Paineis(p, comprimentoDoBaixo, comprimentoDoBaixo);
        // Fink always uses 2 or 4 panels: up to 2 by spacing gives 2, and anything more gives 4,
        // with a warning only above 4.
        int paineis = passos <= 2 ? 2 : 4;
        if (passos > 4)
            m.Avisos.Add($"A tesoura Fink vai até quatro painéis por água: as terças ficaram a {comprimentoDoBaixo / paineis:0.##} m " +
                $"(o pedido era {p.EspacamentoDosNosM:0.##} m).");
        var esq = LadoFink(m, new Point2(0, h0), cumeeira, paineis, +1);
        var dir = LadoFink(m, new Point2(vao, h0), cumeeira, paineis, -1);
        m.Barra(esq, dir, EspecieDeBarra.BanzoInferior);
        m.Apoios.Add(m.No(0, 0));
        m.Apoios.Add(m.No(vao, 0));
    }

    /// <summary>Monta uma água da Fink, do apoio à cumeeira. Devolve o nó do banzo inferior mais perto do meio.</summary>
    private static int LadoFink(Montador m, Point2 apoioTopo, Point2 cumeeira, int paineis, int sentido)
    {
        var topos = new int[paineis + 1];
        var pontos = new Point2[paineis + 1];
        for (int i = 0; i <= paineis; i++)
        {
            pontos[i] = new Point2(apoioTopo.X + (cumeeira.X - apoioTopo.X) * i / paineis,
                                   apoioTopo.Y + (cumeeira.Y - apoioTopo.Y) * i / paineis);
            topos[i] = m.No(pontos[i]);
            m.Terca(topos[i]);
        }

        for (int i = 0; i < paineis; i++)
            m.Barra(topos[i], topos[i + 1], EspecieDeBarra.BanzoSuperior, envoltoria: true);

        // Normal da água, e o x em que ela corta o banzo inferior a partir de um nó.
        var dx = cumeeira.X - apoioTopo.X;
        var dy = cumeeira.Y - apoioTopo.Y;
        var comprimento = Math.Sqrt(dx * dx + dy * dy);
        var nx = sentido > 0 ? dy / comprimento : -dy / comprimento;
        var ny = sentido > 0 ? -dx / comprimento : dx / comprimento;
        double Xs(Point2 v, double min, double max)
        {
            double s = ny < -1e-9 ? v.X + nx * (v.Y / -ny) : v.X;
            // Afastado das pontas do intervalo.
            var menor = Math.Min(min, max);
            // The crossing is kept at least 8 % of the interval inside each end, so no bottom
            // panel shrinks to nothing.
            double limite = Math.Max(min, max), margem = 0.08 * Math.Abs(limite - menor);
            return Math.Clamp(s, menor + margem, limite - margem);
        }
        var xDoApoio = apoioTopo.X;
        var xDaCumeeira = cumeeira.X;
        var montAp = m.No(xDoApoio, 0);

        // O montante do apoio, com a diagonal do primeiro painel saindo do pé dele.
        if (topos[0] != montAp)
        {
            m.Barra(topos[0], montAp, EspecieDeBarra.Montante);
            m.Barra(montAp, topos[1], EspecieDeBarra.Diagonal);
        }

        if (paineis == 2)
        {
            int noDoBanzo = m.No(Xs(pontos[1], xDoApoio, xDaCumeeira), 0);
            m.Barra(montAp, noDoBanzo, EspecieDeBarra.BanzoInferior);
            m.Barra(topos[1], noDoBanzo, EspecieDeBarra.Diagonal);
            m.Barra(noDoBanzo, topos[2], EspecieDeBarra.Diagonal);
            return noDoBanzo;
        }

        // Quatro painéis: dois nós no banzo inferior e um nó interno entre o do meio e a cumeeira.
        var xDoMeio = Xs(pontos[2], xDoApoio, xDaCumeeira);
        int meio = m.No(xDoMeio, 0);
        int alto = m.No(Xs(pontos[1], xDoApoio, xDoMeio), 0);
        m.Barra(montAp, alto, EspecieDeBarra.BanzoInferior);
        m.Barra(alto, meio, EspecieDeBarra.BanzoInferior);
        m.Barra(topos[1], alto, EspecieDeBarra.Diagonal);
        m.Barra(alto, topos[2], EspecieDeBarra.Diagonal);
        m.Barra(topos[2], meio, EspecieDeBarra.Diagonal);

        // O nó interno: onde a reta do nó do meio à cumeeira cruza a normal da água pelo quarto nó do banzo.
        var ux = cumeeira.X - xDoMeio;
        var uy = cumeeira.Y;
        // Cross products solve for where the line from the middle node to the ridge meets the
        // normal through the fourth top node; a line parallel to the normal keeps s = 0.5.
        var tv = ux * ny - uy * nx;
        var s = 0.5;
        if (Math.Abs(tv) > 1e-12)
        {
            var ppx = pontos[3].X - xDoMeio;
            var ppy = pontos[3].Y;
            s = (ppx * ny - ppy * nx) / tv; // parâmetro sobre a reta do meio à cumeeira
        }
        // s stays between 0.2 and 0.8, so the inner node never reaches the middle node or the
        // ridge.
        s = Math.Clamp(s, 0.2, 0.8);
        var nóAgua = m.No(xDoMeio + ux * s, uy * s);
        m.Barra(meio, nóAgua, EspecieDeBarra.Diagonal);
        m.Barra(nóAgua, topos[4], EspecieDeBarra.Diagonal);
        m.Barra(topos[3], nóAgua, EspecieDeBarra.Diagonal);
        m.Barra(topos[2], nóAgua, EspecieDeBarra.Diagonal);

        return meio;
    }

    // ------------------------------------------------------------------ beiral aberto

    /// <summary>
    /// Prolonga o banzo superior de cada ponta para fora do apoio, na mesma inclinação, até cobrir o beiral
    /// na horizontal. Devolve falso quando algum lado não tem por onde saltar o banzo.
    /// </summary>
    private static bool AcrescentarBeiral(Montador m, TrussParameters p)
    {
        var feito = true;
        foreach (var ladoEsquerdo in new[] { true, false })
        {
            // A ponta do contorno daquele lado: o nó de menor (ou maior) x dos banzos de cima.
            int ponta = -1;
            // Starting at ±MaxValue lets the first chord node always win. The 1e-9 margin keeps
            // the first of two nodes with the same x instead of switching to the later one.
            double extremo = ladoEsquerdo ? double.MaxValue : double.MinValue;
            foreach (var b in m.Barras)
                if (b.Envoltoria && b.Especie is EspecieDeBarra.BanzoSuperior or EspecieDeBarra.Viga)
                    foreach (var i in new[] { b.A, b.B })
                    {
                        var x = m.Nos[i].X;
                        if (ladoEsquerdo ? x < extremo - 1e-9 : x > extremo + 1e-9) { extremo = x; ponta = i; }
                    }

            // No envelope top chord or beam at all on this side means there is nothing to extend;
            // the failure still lets the other side run.
            if (ponta < 0) { feito = false; continue; }

            // O banzo que chega na ponta dá a direção do balanço. Com grade, os nós do balanço caem na malha
            // dela; sem grade, pelo espaçamento dos nós.
            var banzo = m.Barras.FirstOrDefault(b => b.Toca(ponta) && b.Envoltoria
                && b.Especie is EspecieDeBarra.BanzoSuperior or EspecieDeBarra.Viga);
            if (banzo is null) { feito = false; continue; }
            var outra = banzo.A == ponta ? banzo.B : banzo.A;
            var p0 = m.Nos[ponta];
            var p1 = m.Nos[outra];
            var cx = p0.X - p1.X;
            var cy = p0.Y - p1.Y;
            var articuladoAntes = Math.Sqrt(cx * cx + cy * cy);
            // A zero-length or vertical end chord gives no horizontal run to extend along, so that
            // side is marked as failed and the caller drops the grid.
            if (articuladoAntes < 1e-9 || Math.Abs(cx) < 1e-9) { feito = false; continue; }

            // comprimento is the sloped length that covers BeiralM horizontally. Example: a chord
            // with cx 3 and length 3.2 gives 0.6 m / (3/3.2) = 0.64 m of sloped eave for a 0.6 m
            // eave.
            var comprimento = p.BeiralM / (Math.Abs(cx) / articuladoAntes);
            var naGroup = 1;
            List<double> distancias;
            if (m.Grade is { } grade)
            {
                naGroup = grade.NosPorTerca;
                distancias = [0];
                // Grid nodes stop before the last MenorPainelM (0.2 m) of the eave, so no panel
                // near the tip is shorter than that; the distance 0 in the list is the tip node.
                for (int k = 1; k * grade.Passo < comprimento - GradeDoBeiral.MenorPainelM; k++)
                    distancias.Add(k * grade.Passo);
            }
            else
            {
                // Without a grid, the eave is split into equal panels no longer than the node
                // spacing. The list holds comprimento·(1 − k/paineis) for k = 1..paineis, and its
                // last value, 0, is the tip itself.
                var paineis = Math.Max(1, (int)Math.Ceiling(comprimento / p.EspacamentoDosNosM - 1e-9));
                distancias = Enumerable.Range(1, paineis).Select(k => comprimento - comprimento * k / paineis).ToList();
            }
            // Sorting from largest to smallest distance makes the loop walk from the support out
            // to the tip, so each new bar starts at the node created just before it.
            distancias.Sort((x, y) => y.CompareTo(x)); // do canto para o apoio

            var topos = new List<int> { ponta };
            int topoDaBarra = ponta;
            foreach (var distancia in distancias)
            {
                // distancia is measured back from the eave tip. comprimento − distancia is the
                // distance out from the support end, and dividing by the chord length turns it
                // into a factor along (cx, cy), the direction pointing away from the truss.
                var pé = (comprimento - distancia) / articuladoAntes;
                var noDaVez = m.No(p0.X + cx * pé, p0.Y + cy * pé);
                m.Barra(topoDaBarra, noDaVez, banzo.Especie, envoltoria: true, grupo: banzo.Grupo == "Mísula" ? "Viga" : banzo.Grupo);
                topos.Add(noDaVez);
                topoDaBarra = noDaVez;
                // With a grid, a node gets a purlin only when its distance from the ridge end is a
                // whole multiple of Passo × NosPorTerca. Example: with Passo 0.5 and 2 nodes per
                // purlin, 1.0 gets one and 0.5 does not. IEEERemainder lies in [-0.5, 0.5], so the
                // absolute value tests closeness to a whole number from either side.
                if (m.Grade is null || Math.Abs(Math.IEEERemainder(distancia / (m.Grade.Passo * naGroup), 1)) < 1e-6)
                    m.Terca(noDaVez);
            }

            // A treliça por baixo do balanço, fora do arco e da alma cheia.
            if (p.Forma is not (FormaDaTesoura.Arco or FormaDaTesoura.AlmaCheia))
                AcrescentarBeiralDeBaixo(m, topos);
        }
        return feito;
    }

    /// <summary>Com as terças na malha do beiral, marca as terças nos nós do banzo superior que caem na malha.</summary>
    private static void MarcarAsTercasDaGrade(Montador m, TrussParameters p, GradeDoBeiral grade)
    {
        var nosDoBanzo = new HashSet<int>();
        foreach (var b in m.Barras)
            if (b.Envoltoria && b.Especie is EspecieDeBarra.BanzoSuperior or EspecieDeBarra.Viga)
            {
                nosDoBanzo.Add(b.A);
                nosDoBanzo.Add(b.B);
            }

        var meio = p.VaoM / 2;
        // The grid replaces every purlin marked by the generators, so the list is cleared first.
        // This runs after the eave, so the eave's grid purlins are rebuilt here as well.
        m.Tercas.Clear();
        foreach (var i in nosDoBanzo.OrderBy(i => m.Nos[i].X))
        {
            var x = m.Nos[i].X;
            // Number of purlin spans from the eave tip to this node along the slope: the
            // horizontal distance from the tip on that node's side, times the secant, divided by
            // the purlin span. A whole number means the node sits on a purlin. Example: with a 0.5
            // m eave, secant 1.1, purlin span 1.1 m and x = 1.5, (1.5 + 0.5)·1.1/1.1 = 2 spans.
            var vaos = (x <= meio + 1e-9 ? x + p.BeiralM : p.VaoM + p.BeiralM - x) * grade.Secante / grade.VaoDeTerca;
            if (Math.Abs(vaos - Math.Round(vaos)) < 1e-6)
                m.Terca(i);
        }
    }

    /// <summary>Troca a terça da cumeeira por duas, uma em cada água, a 15 cm do bico.</summary>
    private static void DividirATercaDaCumeeira(Montador m, double vao)
    {
        // Among the purlins on the centre line, the highest one is taken as the ridge;
        // DefaultIfEmpty(-1) turns "none" into -1, which the next line treats as nothing to do.
        var cumeeira = m.Tercas.Where(i => Math.Abs(m.Nos[i].X - vao / 2) < 1e-6).DefaultIfEmpty(-1)
            .MaxBy(i => i >= 0 ? m.Nos[i].Y : double.MinValue);
        if (cumeeira < 0) return;

        var banzos = Enumerable.Range(0, m.Barras.Count).Where(k => m.Barras[k].Toca(cumeeira) && m.Barras[k].Envoltoria
            && m.Barras[k].Especie is EspecieDeBarra.BanzoSuperior or EspecieDeBarra.Viga).ToList();
        // Exactly two envelope chords must meet at the ridge node; any other count (a lantern, a
        // missing side) leaves the single ridge purlin as it is.
        if (banzos.Count != 2) return;

        var metade = 0.15;
        var c = m.Nos[cumeeira];
        var vizinhos = new List<(Point2 No, double Distancia)>();
        foreach (var k in banzos)
        {
            var barra = m.Barras[k];
            var outro = m.Nos[barra.A == cumeeira ? barra.B : barra.A];
            var distancia = Math.Sqrt((outro.X - c.X) * (outro.X - c.X) + (outro.Y - c.Y) * (outro.Y - c.Y));
            // A neighbour closer than 0.45 m (three times the 0.15 m offset) leaves the ridge
            // purlin untouched, so the split never produces a piece shorter than 0.3 m beside the
            // bico.
            if (distancia < 3 * metade) return;
            vizinhos.Add((outro, distancia));
        }

        var novos = vizinhos.Select(q => m.No(c.X + (q.No.X - c.X) * metade / q.Distancia,
            c.Y + (q.No.Y - c.Y) * metade / q.Distancia)).ToList();
        for (int l = 0; l < 2; l++)
        {
            var k = banzos[l];
            var barra = m.Barras[k];
            // The bar keeps its record (species, group, envelope) and only loses its bico end; the
            // new short piece reuses the same record with both hinges cleared, so the chord stays
            // continuous through the ridge. Example: with the neighbour node 1.5 m away, the new
            // node sits 0.15 m along the bar, at one tenth of the offset.
            m.Barras[k] = barra.A != cumeeira ? barra with { B = novos[l] } : barra with { A = novos[l] };
            m.Barras.Add(barra with { A = novos[l], B = cumeeira, RotulaNoInicio = false, RotulaNoFim = false });
        }

        m.Tercas.Remove(cumeeira);
        foreach (var i in novos)
            m.Terca(i);
    }

    /// <summary>
    /// Treliça por baixo do balanço: do apoio no prumo da ponta sai um banzo inferior horizontal, com um
    /// montante e uma diagonal em cada nó do balanço, enquanto houver altura.
    /// </summary>
    private static void AcrescentarBeiralDeBaixo(Montador m, List<int> topos)
    {
        var ponta = topos[0];
        // The eave underframe needs a support straight below the tip, joined to it by a bar;
        // otherwise nothing is added.
        var apoio = m.Apoios.FirstOrDefault(i => Math.Abs(m.Nos[i].X - m.Nos[ponta].X) < 1e-6 && m.Nos[i].Y < m.Nos[ponta].Y - 1e-6, -1);
        if (apoio < 0 || !m.Barras.Any(b => b.Liga(apoio, ponta))) return;

        var yBanzo = m.Nos[apoio].Y;
        var atual = apoio;
        for (int i = 1; i < topos.Count; i++)
        {
            var alto = m.Nos[topos[i]];
            // It stops once the chord is less than 0.2 m above the bottom chord, so the rest of
            // the overhang carries only the top chord.
            if (alto.Y - yBanzo < 0.2) break;
            var noDeBaixo = m.No(alto.X, yBanzo);
            m.Barra(atual, noDeBaixo, EspecieDeBarra.BanzoInferior);
            m.Barra(noDeBaixo, topos[i], EspecieDeBarra.Montante);
            m.Barra(topos[i - 1], noDeBaixo, EspecieDeBarra.Diagonal);
            atual = noDeBaixo;
        }
    }

    /// <summary>Avisa quando a maior distância entre terças vizinhas passa do espaçamento pedido.</summary>
    private static void ConferirOEspacamentoDasTercas(Montador m, TrussParameters p)
    {
        if (p.Forma is FormaDaTesoura.Shed or FormaDaTesoura.Lanternim or FormaDaTesoura.AlmaCheia || m.Tercas.Count < 2)
            return;

        var pontos = m.Tercas.Select(i => m.Nos[i]).OrderBy(q => q.X).ToList();
        double maior = 0;
        for (int i = 0; i < pontos.Count - 1; i++)
            maior = Math.Max(maior, pontos[i].DistanceTo(pontos[i + 1]));

        var ptBr = CultureInfo.GetCultureInfo("pt-BR");
        if (maior > p.EspacamentoDosNosM * 1.02 + 1e-6)
            m.Avisos.Add($"As terças ficaram a até {maior.ToString("0.00", ptBr)} m uma da outra, mais que o " +
                $"espaçamento pedido ({p.EspacamentoDosNosM.ToString("0.00", ptBr)} m). " +
                "Aumente os painéis por água ou diminua a terça a cada quantos nós.");
    }

    // ------------------------------------------------------------------ acumulador da geometria

    private sealed class Montador
    {
        public int PaineisAlinhados;
        public GradeDoBeiral? Grade;

        public readonly List<Point2> Nos = new();
        public readonly List<TrussBar> Barras = new();
        public readonly List<int> Tercas = new();
        public readonly List<int> Apoios = new();
        public readonly List<string> Avisos = new();
        public readonly HashSet<int> Invertidas = new();
        public readonly Dictionary<int, int> PainelDaDiagonal = new();

        public int No(Point2 q) => No(q.X, q.Y);

        /// <summary>O índice do nó em (x, y), criando-o se ainda não houver.</summary>
        public int No(double x, double y)
        {
            // Nodes within 1e-6 on both axes merge, which is what joins bars built by different
            // generators. Each lookup is a linear search.
            for (int i = 0; i < Nos.Count; i++)
                if (Math.Abs(Nos[i].X - x) < 1e-6 && Math.Abs(Nos[i].Y - y) < 1e-6)
                    return i;
            Nos.Add(new Point2(x, y));
            return Nos.Count - 1;
        }

        /// <summary>
        /// A barra entre dois nós, criando-a se ainda não houver; -1 quando os nós coincidem. Montantes e
        /// diagonais saem rotulados, salvo pedido em contrário.
        /// </summary>
        public int Barra(int a, int b, EspecieDeBarra especie, bool envoltoria = false, string grupo = "", bool? rotulaA = null, bool? rotulaB = null)
        {
            // The same node at both ends returns -1, so a caller must check before indexing
            // Barras.
            if (a == b) return -1;
            for (int i = 0; i < Barras.Count; i++)
                if (Barras[i].Liga(a, b))
                    return i;
            var rotulada = especie is EspecieDeBarra.Montante or EspecieDeBarra.Diagonal;
            Barras.Add(new TrussBar(a, b, especie)
            {
                Grupo = grupo,
                RotulaNoInicio = rotulaA ?? rotulada,
                RotulaNoFim = rotulaB ?? rotulada,
                Envoltoria = envoltoria,
            });
            return Barras.Count - 1;
        }

        /// <summary>Remove a barra entre dois nós, puxando os índices das diagonais que vinham depois dela.</summary>
        public void TirarBarra(int a, int b)
        {
            var k = Barras.FindIndex(x => x.Liga(a, b));
            if (k < 0) return;
            // Only the first bar that joins the two nodes is removed; Barra never creates a second
            // bar between the same pair, so there is at most one.
            Barras.RemoveAt(k);
            // Keys of PainelDaDiagonal are bar indices; RemoveAt shifts every later bar down by
            // one, so the later keys move down by one too. The removal pass runs before the
            // reinsertion pass so a shifted key never overwrites one that is still waiting to
            // move.
            var depois = PainelDaDiagonal.Where(kv => kv.Key > k).ToList();
            foreach (var kv in depois)
                PainelDaDiagonal.Remove(kv.Key);
            foreach (var kv in depois)
                PainelDaDiagonal[kv.Key - 1] = kv.Value;
        }

        public void Terca(int i)
        {
            if (!Tercas.Contains(i))
                Tercas.Add(i);
        }

        /// <summary>Deixa uma terça a cada <paramref name="aCada"/> nós em cada água, contadas do apoio; a da cumeeira fica.</summary>
        public void EspacarTercas(int aCada, double vao, bool duasAguas)
        {
            // Counting from each support keeps the support node when k = 0. With one side, the
            // last node is kept too, because infinity puts every node on the left.
            if (aCada <= 1 || Tercas.Count < 3) return;
            var meio = duasAguas ? vao / 2 : double.PositiveInfinity;
            var esquerda = Tercas.Where(i => Nos[i].X < meio - 1e-6).OrderBy(i => Nos[i].X).ToList();
            var direita = Tercas.Where(i => Nos[i].X > meio + 1e-6).OrderByDescending(i => Nos[i].X).ToList();
            var ficam = new HashSet<int>(Tercas.Where(i => Math.Abs(Nos[i].X - meio) <= 1e-6));
            foreach (var lado in new[] { esquerda, direita })
            {
                for (int k = 0; k < lado.Count; k++)
                    if (k % aCada == 0)
                        ficam.Add(lado[k]);
                if (!duasAguas && lado.Count > 0)
                    ficam.Add(lado[^1]);
            }
            Tercas.RemoveAll(i => !ficam.Contains(i));
        }

        public void TirarEnvoltoria(Func<int, bool> onde)
        {
            for (int i = 0; i < Barras.Count; i++)
                if (onde(i))
                    Barras[i] = Barras[i] with { Envoltoria = false };
        }

        public TrussGeometry Terminar(double vao)
        {
            // Supports can be added twice (generator and helper), so duplicates are removed and
            // the rest are ordered by x.
            var apoios = Apoios.Distinct().OrderBy(i => Nos[i].X).ToList();
            return new TrussGeometry
            {
                Nos = [.. Nos],
                Barras = [.. Barras],
                Apoios = apoios,
                Tercas = Tercas.OrderBy(i => Nos[i].X).ThenBy(i => Nos[i].Y).ToList(),
                VaoM = vao,
                Avisos = [.. Avisos],
                PainelDaDiagonal = new Dictionary<int, int>(PainelDaDiagonal),
                PaineisAlinhados = PaineisAlinhados,
            };
        }
    }
}
