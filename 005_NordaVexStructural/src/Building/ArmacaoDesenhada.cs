using System.Globalization;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Building;

/// <summary>O que os desenhistas devolvem: as entidades geradas, junto do tamanho do bloco em unidades do desenho.</summary>
/// <param name="Largura">A largura do bloco em unidades do desenho — usada para encaixar.</param>
public sealed record BlocoDeArmacao(List<Entity> Entidades, double Largura, double Altura);

/// <summary>
/// Detalhes de armadura desenhados direito no NordaVex — RF-04.
/// <para>
/// Desenhados em metros a partir da origem do bloco e convertidos para as unidades do desenho
/// na hora de gravar; assim o tamanho do desenho não depende de em que unidade o projeto trabalha.
/// Em todo detalhe a armadura é escrita em texto (“N1  4 ø12,5  C=850”) — é assim que ela aparece na
/// planta de verdade — o desenho é o que permite conferir ou corrigir no canvas.
/// </para>
/// </summary>
public static class ArmacaoDesenhada
{
    /// <summary>Cobrimento nominal entre a armadura e a face do concreto. Hipótese a conferir segundo a classe de agressividade do local.</summary>
    public const double Cobrimento = 0.03;

    /// <summary>Diâmetro dos estribos, em metros.</summary>
    private const double BitolaDoEstribo = 0.005;

    /// <summary>
    /// Em português: na cultura do projeto o decimal é vírgula — e a string padrão do C# devolveria o ponto,
    /// inventando um padrão de cota que não é o do desenho.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Formats with the pt-BR culture, so 12.5 prints as "12,5" and the default pattern "0.##"
    /// drops trailing zeros (0.30 becomes "0,3").
    /// </summary>
    private static string N(double v, string f = "0.##") => v.ToString(f, Br);

    /// <summary>
    /// Elevação de uma viga (ou viga de vários vãos): concreto de <paramref name="bw"/>×<paramref name="h"/>,
    /// estribos em todo o vão e as barras de cada tramo.
    /// </summary>
    public static BlocoDeArmacao Viga(string marca, double comprimentoM, int vaos, double bw, double h,
        double asPositivaCm2, double asNegativaCm2, double aswCm2PorM, ConcreteGrade concreto,
        Point2 origem, Layer camada, double metrosPorUnidade, double alturaDoTexto, string estilo = "")
    {
        var entidades = new List<Entity>();
        var d = new Desenhista(entidades, camada, metrosPorUnidade, alturaDoTexto, estilo, origem);

        // Zero or negative spans are treated as one, so that the span division cannot divide by
        // zero.
        vaos = Math.Max(1, vaos);
        var vao = comprimentoM / vaos;
        var cobrimento = Cobrimento;
        var utilInferior = h - 0.04;

        // Bitola, quantidade de barras e se precisam de duas camadas.
        var (b12, n12, duas12) = DetalhamentoDeAco.BarrasDeViga(asPositivaCm2, bw);   // barras inferiores
        var (b16, n16, duas16) = DetalhamentoDeAco.BarrasDeViga(asNegativaCm2, bw);   // barras de apoio

        var ancoragem = DetalhamentoDeAco.AncoragemComGancho(b12, concreto);
        var emendaApoio = DetalhamentoDeAco.AncoragemComGancho(b16, concreto);
        var espacamentoEstribos = DetalhamentoDeAco.EspacamentoDosEstribos(aswCm2PorM, h);
        // The count is taken over the whole length, not per span, and has one extra so that both
        // ends get a stirrup. For example, 6 m at 0.15 gives 40 + 1 = 41 marks.
        var estribosPorVao = (int)Math.Ceiling(comprimentoM / espacamentoEstribos) + 1;

        const double ladoDaCota = 0.035;
        d.Texto($"{marca}  {bw * 100:0}×{h * 100:0} cm  —  elevação (vãos de {N(vao, "0.00")} m)", 0, 0.45, 1.2);

        // ---- o bloco de concreto ----------------------------------------------------------------
        double topo = 0, bordo = -h;
        d.Retangulo(0, bordo, comprimentoM, h);
        // Os apoios: um pequeno quadro sob a viga em cada apoio.
        for (int i = 0; i <= vaos; i++)
        {
            var x = i * vao;
            d.Linha(x - 0.10, bordo, x - 0.10, bordo - 0.25);
            d.Linha(x + 0.10, bordo, x + 0.10, bordo - 0.25);
            d.Linha(x - 0.10, bordo - 0.25, x + 0.10, bordo - 0.25);
        }

        // ---- estribos, um traço para cada ---------------------------------------------------------
        for (int k = 0; k < estribosPorVao; k++)
        {
            // The last mark is held back from the right face by the cover, so rounding in the
            // count cannot push a stirrup beyond the end of the beam.
            double x = Math.Min(k * espacamentoEstribos, comprimentoM - cobrimento);
            d.Linha(x, bordo + cobrimento, x, topo - cobrimento);
        }

        // ---- N1: barras inferiores, uma por vão (com gancho nas pontas da viga) -----------------
        for (int i = 0; i < vaos; i++)
        {
            // Diameters are in mm, so b12/2000 gives the radius in metres.
            var y = bordo + ladoDaCota + b12 / 2000.0 + (i % 2) * (0.02);   // intercala de leve para a cota não colar na borda
            // The bar extends one anchorage length past each support but is cut off at the ends of
            // the beam. The hook at each end takes the place of the anchorage there.
            var x0 = Math.Max(0, i * vao - ancoragem);
            var x1 = Math.Min(comprimentoM, (i + 1) * vao + ancoragem);
            d.Linha(x0, y, x1, y);
            if (i == 0) d.Linha(x0, y, x0, y + 0.10);             // gancho na ponta esquerda
            if (i == vaos - 1) d.Linha(x1, y, x1, y + 0.10);      // gancho na ponta direita
            d.Texto("N1", i * vao + vao / 2, y - 0.14, 0.7);
        }

        // ---- N2: barras de apoio — em cima, em cada apoio interno -------------------------------
        var yApoio = topo - ladoDaCota - b16 / 2000.0;
        for (int i = 1; i < vaos; i++)
        {
            var x = i * vao;
            // Each leg reaches a quarter of the span plus h − 0.04 past the support. With a 5 m
            // span and h = 0.5, that is 1.25 + 0.46 = 1.71 m on each side.
            var pernas = 0.25 * vao + utilInferior;                // cada perna começa atrás do apoio e passa da emenda
            d.Linha(x - pernas, yApoio, x + pernas, yApoio);
            d.Texto("N2", x, yApoio + 0.05, 0.7);
        }
        d.Linha(0, yApoio, 0.2 * vao, yApoio);                     // a ponta esquerda, sobre o apoio A
        d.Linha(0, yApoio, 0, yApoio - 0.1);                       // gancho para baixo
        d.Linha(comprimentoM - 0.2 * vao, yApoio, comprimentoM, yApoio);
        d.Linha(comprimentoM, yApoio, comprimentoM, yApoio - 0.1);
        d.Texto("N3", 0.1 * vao, yApoio + 0.05, 0.7);
        d.Texto("N3", comprimentoM - 0.1 * vao, yApoio + 0.05, 0.7);

        // ---- N4: a superior, de ponta a ponta, em todo o vão --------------------------------
        var yCima = topo - ladoDaCota - 0.04;
        d.Linha(0, yCima - cobrimento, comprimentoM, yCima - cobrimento);
        d.Texto("N4", comprimentoM / 2, yCima + 0.04, 0.7);
        d.Texto($"N5  ø5 c/{espacamentoEstribos * 100:0}", 0.35, bordo + 0.12, 0.7);

        // ---- corte transversal ao lado ------------------------------------------------------
        double x0c = comprimentoM + 1;
        Secao(d, "Seção no vão", x0c, 0, bw, h, n12, b12, duas12, topoDeBarras: 2, diametroTopo: 5, camadasTopo: false);
        Secao(d, "Seção no apoio", x0c + bw + 1, 0, bw, h, n12, b12, duas12, n16, b16, duas16);

        // ---- quadro das barras: quantidade, bitola, comprimento ------------------------------
        var barras = DetalhamentoDeAco.ArmaduraDeViga(marca, comprimentoM, vaos, bw, h, asPositivaCm2, asNegativaCm2, aswCm2PorM, concreto);
        string[] nomes = ["N1", "N2", "N3", "N4", "N5"];

        var legenda = new List<string>();
        var linha = 0;
        foreach (var barra in barras)
        {
            // A single-span beam has no interior support, so its line is skipped. The naming on
            // the next line then shifts the later bars up by one, so the labels still match the
            // drawn N3, N4 and N5.
            if (barra.Descricao == "negativa de apoio interno" && vaos == 1) continue;     // viga de um só tramo não tem apoio interno
            var nomeDaLinha = vaos <= 1 && linha >= 1 ? nomes[Math.Min(linha + 1, 4)] : nomes[Math.Min(linha, 4)];
            legenda.Add($"{nomeDaLinha}  {barra.Quantidade} × ø{N(barra.DiametroMm, "0.#")} {barra.Aco}  C = {N(barra.ComprimentoUnitarioM, "0.00")} m  ({barra.Descricao})");
            linha++;
        }

        // The row height never goes below 0.55 m. A larger text height, converted to metres, with
        // a 1.8 spacing factor, pushes the rows further apart.
        var alturaLinha = Math.Max(0.55, alturaDoTexto * metrosPorUnidade * 1.8);         // em metros da camada, para os avanços do cursor
        var yTexto = bordo - 0.7;
        foreach (var l in legenda) { d.Texto(l, 0, yTexto, 0.8); yTexto -= alturaLinha; }
        d.Texto("Cobrimento 3 cm (CAA II — conferir). Ancoragem lb = ø/4·fyd/fbd, gancho 0,7·lb. Detalhamento de obra manda.", 0, yTexto, 0.65);

        // O bloco da viga cresce para o lado do texto: a inserção no layout precisa dessa dimensão.
        var bottomM = Math.Min(yTexto, bordo - 0.25) - alturaLinha;
        var largura = (x0c + 2 * bw + 1 + 0.5);
        // The size is returned in drawing units. The height is the positive depth below the
        // origin, because everything in the block is drawn downward from y = 0.
        return new BlocoDeArmacao(entidades, largura / metrosPorUnidade, -bottomM / metrosPorUnidade);
    }

    /// <summary>Uma seção transversal: as barras de baixo em uma ou duas fileiras, as de cima (ou duas camadas).</summary>
    private static void Secao(Desenhista d, string titulo, double x0, double y0, double bw, double h,
        int barrasDeBaixo, double diametroBaixo, bool camadasBaixo,
        int topoDeBarras, double diametroTopo, bool camadasTopo)
    {
        d.Texto(titulo, x0, y0 + 0.65, 0.8);
        d.Retangulo(x0, y0 - h, bw, h);
        var c = Cobrimento;
        d.Retangulo(x0 + c, y0 - h + c, bw - 2 * c, h - 2 * c);

        Fileiras(d, x0, y0 - h, bw, barrasDeBaixo, diametroBaixo, camadasBaixo, paraCima: true);
        Fileiras(d, x0, y0, bw, topoDeBarras, diametroTopo, camadasTopo, paraCima: false);
    }

    private static void Fileiras(Desenhista d, double x0, double yBordo, double bw, int n, double diametroMm,
        bool duasCamadas, bool paraCima)
    {
        var raio = diametroMm / 1000.0 / 2;
        var cobrimentoMaisEstribo = Cobrimento + BitolaDoEstribo;
        var espacamentoMin = Math.Max(0.02, diametroMm / 1000.0);
        void Linha(int quantas, double y)
        {
            for (int i = 0; i < quantas; i++)
            {
                // With more than one bar the first and last circles touch the stirrup on each
                // side, and the rest share the width evenly. A single bar goes to the centre,
                // which also avoids dividing by zero.
                var x = quantas == 1 ? x0 + bw / 2 : x0 + cobrimentoMaisEstribo + raio + i * (bw - 2 * (cobrimentoMaisEstribo + raio)) / (quantas - 1);
                d.Circulo(x, y, raio);
            }
        }
        // The first layer takes the rounded-up half. With 5 bars, 3 go nearer the face and 2 go in
        // the second layer.
        var primeira = duasCamadas ? (n + 1) / 2 : n;              // a primeira camada leva a metade arredondada para cima
        var segunda = n - primeira;
        var sinal = paraCima ? 1.0 : -1.0;
        Linha(primeira, yBordo + sinal * (cobrimentoMaisEstribo + raio));
        // The second layer sits one bar diameter plus a clear gap further in. The gap is at least
        // 2 cm, or the bar diameter if that is larger.
        if (segunda > 0) Linha(segunda, yBordo + sinal * (cobrimentoMaisEstribo + raio + diametroMm / 1000.0 + espacamentoMin));
    }

    /// <summary>Pilar transversal: concreto e o perímetro de barras — várias em cada face, nas esquinas e nas metades.</summary>
    public static BlocoDeArmacao Pilar(string marca, double dimX, double dimY, int barras, double diametroMm,
        double espacamentoDoEstribo, Point2 origem, Layer camada, double metrosPorUnidade, double alturaDoTexto,
        string estilo = "")
    {
        var entidades = new List<Entity>();
        var d = new Desenhista(entidades, camada, metrosPorUnidade, alturaDoTexto, estilo, origem);

        d.Texto($"{marca}  {dimX * 100:0}×{dimY * 100:0} cm", 0, 0.45, 1.0);
        d.Retangulo(0, -dimY, dimX, dimY);
        d.Retangulo(Cobrimento, -dimY + Cobrimento, dimX - 0.06, dimY - 0.06);

        var raioB = diametroMm / 1000.0 / 2;
        var cobrimentoMaisEstribo = Cobrimento + BitolaDoEstribo + raioB;          // barra no canto: a tangente ao estribo
        var xa = cobrimentoMaisEstribo; var xb = dimX - cobrimentoMaisEstribo;                    // a coluna das barras da esquerda e da direita
        var ya = -dimY + cobrimentoMaisEstribo; var yb = -cobrimentoMaisEstribo;                  // a fileira de baixo e a de cima

        // Quatro barras nas esquinas e as demais repartidas pelas faces.
        var posicoes = PosicoesDasBarras(Math.Max(barras, 4), xa, xb, ya, yb);

        foreach (var (x, y) in posicoes)
            d.Circulo(x, y, raioB);
        d.Texto($"{barras} ø{N(diametroMm, "0.#")} CA-50", 0, -dimY - 0.45, 0.7);
        d.Texto("estribos ø5 c/" + N(espacamentoDoEstribo * 100, "0"), 0, -dimY - 0.95, 0.7);
        // The height covers the title above the origin (0.45) and the two lines of text below the
        // section.
        return new BlocoDeArmacao(entidades, (dimX + 0.2) / metrosPorUnidade, (dimY + 1.4 + 0.45) / metrosPorUnidade);
    }

    /// <summary>
    /// Onde cada barra vai: quatro nos cantos e as demais distribuídas pelas quatro faces, repartidas
    /// entre as faces horizontais e verticais na proporção dos lados e igualmente espaçadas em cada face.
    /// </summary>
    internal static List<(double x, double y)> PosicoesDasBarras(int n, double xa, double xb, double ya, double yb)
    {
        var pontos = new List<(double, double)> { (xa, ya), (xb, ya), (xa, yb), (xb, yb) };
        var sobram = n - 4;
        // A count of 4 or fewer draws only the four corners. Pilar already raises the count to at
        // least 4, so a smaller number never leaves a corner empty.
        if (sobram <= 0) return pontos;

        var larg = xb - xa; var alt = yb - ya;

        // k barras igualmente espaçadas ao longo de uma face, entre os cantos.
        void Face(int k, bool horizontal, double fixo)
        {
            for (int i = 1; i <= k; i++)
            {
                // t = i/(k+1) puts the bars strictly between the corners. With k = 2 they land at
                // 1/3 and 2/3 of the side, never on top of a corner bar.
                var t = (double)i / (k + 1);
                pontos.Add(horizontal ? (xa + t * larg, fixo) : (fixo, ya + t * alt));
            }
        }
        // repartidas pelas faces proporcionalmente aos lados; a que sobrar de um número ímpar vai para a face de baixo.
        var paraCima = (int)Math.Round(sobram * larg / (2 * (larg + alt)));
        // The clamp keeps each horizontal face at no more than half the leftover bars, so deLado
        // never goes negative. For example, 6 leftover bars on a 0.5 × 0.3 section round to 2 per
        // horizontal face and leave 1 per vertical face.
        paraCima = Math.Clamp(paraCima, 0, sobram / 2);
        var deLado = sobram / 2 - paraCima;
        // This is 1 only when the leftover count is odd, because the integer division above drops
        // it. That bar goes to the bottom face, so the total always comes back to n.
        var sobraImpar = sobram - 2 * (paraCima + deLado);

        Face(paraCima + sobraImpar, horizontal: true, fixo: ya);
        Face(paraCima, horizontal: true, fixo: yb);
        Face(deLado, horizontal: false, fixo: xa);
        Face(deLado, horizontal: false, fixo: xb);
        return pontos;
    }

    /// <summary>Detalhe de sapata: planta, o pilar e as barras nas duas direções.</summary>
    public static BlocoDeArmacao Sapata(string marca, SapataDimensionada s, double pilarB, double pilarH,
        Point2 origem, Layer camada, double metrosPorUnidade, double alturaDoTexto, string estilo = "")
    {
        var entidades = new List<Entity>();
        var d = new Desenhista(entidades, camada, metrosPorUnidade, alturaDoTexto, estilo, origem);

        d.Texto($"Sapata de {marca}  {s.A * 100:0}×{s.B * 100:0}×{s.Altura * 100:0} cm", 0, 0.45, 1.0);
        d.Retangulo(0, -s.B, s.A, s.B);
        d.Retangulo((s.A - pilarB) / 2, -s.B + (s.B - pilarH) / 2, pilarB, pilarH);

        var cob = Cobrimento;
        // As barras ao longo de A, com ganchos nas pontas; as ao longo de B, retas.
        for (int i = 0; i < s.BarrasA; i++)
        {
            // One bar is centred. Otherwise the first and last bars sit on the cover line at each
            // edge.
            var y = -s.B + cob + (s.BarrasA == 1 ? (s.B - 2 * cob) / 2 : i * (s.B - 2 * cob) / (s.BarrasA - 1));
            d.Linha(cob, y, s.A - cob, y);
            d.Linha(cob, y, cob, y + 0.15);                        // ponta dobrada, para cima
            d.Linha(s.A - cob, y, s.A - cob, y + 0.15);
        }
        for (int i = 0; i < s.BarrasB; i++)
        {
            var x = cob + (s.BarrasB == 1 ? (s.A - 2 * cob) / 2 : i * (s.A - 2 * cob) / (s.BarrasB - 1));
            d.Linha(x, -s.B + cob, x, -cob);
        }
        d.Texto($"{s.BarrasA} ø{N(s.BitolaA.DiametroMm, "0.#")} c/{s.EspacamentoA * 100:0} ao longo de A", 0, -s.B - 0.5, 0.7);
        d.Texto($"{s.BarrasB} ø{N(s.BitolaB.DiametroMm, "0.#")} c/{s.EspacamentoB * 100:0} ao longo de B", 0, -s.B - 1.0, 0.7);

        d.Texto("Barras CA-50 com ganchos de 15 cm; cobrimento 3 cm (hipótese). Detalhamento de obra manda.", 0, -s.B - 1.5, 0.6);
        return new BlocoDeArmacao(entidades, (s.A + 0.4) / metrosPorUnidade, (s.B + 1.5 + 0.45) / metrosPorUnidade);
    }

    /// <summary>Converte os metros do detalhe para as unidades do desenho, a partir da origem do bloco.</summary>
    private sealed class Desenhista
    {
        private readonly List<Entity> _saida;
        private readonly Layer _camada;
        private readonly double _metrosPorUnidade;
        private readonly double _alturaDoTexto;
        private readonly string _estilo;
        private readonly Point2 _origem;

        public Desenhista(List<Entity> saida, Layer camada, double metrosPorUnidade, double alturaDoTexto,
            string estilo, Point2 origem)
        {
            _saida = saida; _camada = camada; _metrosPorUnidade = metrosPorUnidade;
            _alturaDoTexto = alturaDoTexto; _estilo = estilo; _origem = origem;
        }

        /// <summary>
        /// Converts metres to drawing units. It divides, so metrosPorUnidade cannot be zero.
        /// </summary>
        private double U(double m) => m / _metrosPorUnidade;

        public void Linha(double x1, double y1, double x2, double y2) => _saida.Add(new LineEntity
        {
            Layer = _camada,
            Color = _camada.Color,
            Start = new Point2(_origem.X + U(x1), _origem.Y + U(y1)),
            End = new Point2(_origem.X + U(x2), _origem.Y + U(y2)),
        });

        public void Retangulo(double x, double y, double largura, double altura)
        {
            Linha(x, y, x + largura, y);
            Linha(x + largura, y, x + largura, y + altura);
            Linha(x + largura, y + altura, x, y + altura);
            Linha(x, y + altura, x, y);
        }

        public void Circulo(double x, double y, double raio) => _saida.Add(new CircleEntity
        {
            Layer = _camada,
            Color = _camada.Color,
            Center = new Point2(_origem.X + U(x), _origem.Y + U(y)),
            Radius = Math.Max(U(raio), 1e-6),
        });

        public void Texto(string valor, double x, double y, double escala) => _saida.Add(new TextEntity
        {
            Layer = _camada,
            Color = _camada.Color,
            Value = valor,
            Height = _alturaDoTexto * escala,
            StyleName = _estilo,
            Position = new Point2(_origem.X + U(x), _origem.Y + U(y)),
        });
    }
}
