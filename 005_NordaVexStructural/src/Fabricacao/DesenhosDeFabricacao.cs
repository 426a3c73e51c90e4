using System.Globalization;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Fabricacao;

/// <summary>
/// Detalhe de fabricação em folhas impressas.
///
/// Cada prancha vira UMA planta do produto final do NordaVex — Block + SheetResult
/// + Entities — com escala e comprimento REAIS. Não há ladrilho que transborda:
/// o que não couber no papel vai para outra prancha.
///
/// A escala de cada vista sai de EscalaQueCabe() contra o espaço livre DENTRO do
/// quadrado, já descontado cota, número e armadura. Pranchas diferentes podem
/// ter escalas diferentes — cada uma declara a sua no carimbo.
/// </summary>
public static partial class DesenhosDeFabricacao
{
    private static readonly System.Globalization.CultureInfo Pt =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    // Escalas convencionais de fabricação metálica (NBR 6492). Pegamos a MAIOR
    // que CABE no quadrado — sem arredondar para cima.
    private static readonly double[] Escalas =
        { 5, 10, 15, 20, 25, 30, 40, 50, 75, 100, 125, 150, 200 };

    /// <summary>
    /// A maior escala que faz uma medida de papel (mm) caber num espaço de papel (mm).
    /// </summary>
    internal static double EscalaQueCabe(double medidaMm, double espacoNoPapelMm)
        => Escalas.FirstOrDefault(e => medidaMm / e <= espacoNoPapelMm + 1e-9, Escalas[^1]);

    /// <summary>
    /// Formats with pt-BR, so decimals use a comma.
    /// </summary>
    private static string N(double v, string formato = "0") => v.ToString(formato, Pt);

    /// <summary>Quantas ligações cabem, no máximo, em cada folha de ligações. É um
    /// limite de <b>papel</b> (um A1 para várias ligações fica ilegível), não de engenharia.</summary>
    public const int PorFolhaDeLigacoes = 16;

    /// <summary>
    /// As ligações que <b>ancoram no concreto</b>. O mesmo recorte serve para o desenho de cada
    /// uma (<see cref="DesenharAncoragem"/>) e para a contagem de pranchas, para a numeração não
    /// ficar para trás do que é desenhado.
    /// Ordenado por tipo e, dentro dele, pelo nome (ordinal).</summary>
    public static System.Collections.Generic.IReadOnlyList<NordaVex.Structural.Building.LigacaoProjetada> ComAncoragem(
        System.Collections.Generic.IEnumerable<NordaVex.Structural.Building.LigacaoProjetada> ligacoes)
        => ligacoes
            .Where(l => l.Ancoragem != null) // nula = ligação que não ancora no concreto
            .OrderBy(l => l.Tipo)
            .ThenBy(l => l.Nome, System.StringComparer.Ordinal)
            .ToList();

    /// <summary>Folha do detalhe de ancoragem aço × concreto de uma ligação, com vistas em medida real,
    /// materiais e notas.</summary>
    public static JogoDePranchas DesenharAncoragem(
        AncoragemVerificada a, Document documento, TitleBlockData carimbo)
    {
        var d = new Desenhista(documento, carimbo, 1);
        d.Ancoragem(DetalheDaAncoragem.Montar(a), a.Ligacao.Nome);
        return new JogoDePranchas(d.Entidades, d.Pranchas);
    }

    /// <summary>
    /// Todas as pranchas da fabricação de um galpão. Devolve as entidades e a
    /// lista de pranchas (carimbo, escala e posição de cada uma no papel).
    /// </summary>
    public static JogoDePranchas Desenhar(
        FabricacaoDoGalpao f, Document documento, TitleBlockData carimbo)
    {
        // Uses the same filter that Ancoragens applies, so the anchor term in the total matches
        // the sheets drawn.
        var ancoradas = ComAncoragem(f.Ligacoes);
        var temFundacao = f.Calculo.Fundacao != null;
        // F10 — a ferragem do galpão (armadura das barras e das bases) só entra se houver o que ferrar.
        FerragemDoGalpao? ferragem = FerragemDoGalpao.Montar(f);
        // This sum must mirror the calls below, one term per sheet each call opens: truss,
        // optional column, optional crane beam, 3 for plan/views/lists, connection sheets, anchor
        // sheets, foundation and rebar. Otherwise the nn/total number in the title block stops
        // matching the sheets emitted.
        var d = new Desenhista(documento, carimbo,
            1 + (f.Pilar == null ? 0 : 1) + (f.Calculo.VigaDeRolamento == null ? 0 : 1) + 3
            + (int)Math.Ceiling(f.Ligacoes.Count / (double)PorFolhaDeLigacoes) + ancoradas.Count + (temFundacao ? 1 : 0)
            + (ferragem == null ? 0 : 1));
        d.Tesoura(f);
        if (f.Pilar != null) d.Pilar(f);
        if (f.Calculo.VigaDeRolamento != null) d.Rolamento(f);
        d.Planta(f);
        d.Vistas(f);
        d.Listas(f);
        d.Ligacoes(f);
        d.Ancoragens(f.Ligacoes);
        if (temFundacao) d.Fundacao(f);
        if (ferragem != null) d.Ferragem(f, ferragem);
        return new JogoDePranchas(d.Entidades, d.Pranchas);
    }

    /// <summary>
    /// Cria, no mesmo Document (e na camada <c>FLEX-PRANCHA</c>), um <see cref="Layout"/> — uma folha de
    /// papel impressa — para cada prancha de fabricação, e já um <see cref="ViewportEntity"/> por folha,
    /// na MESMA escala que cada prancha calculou.
    /// </summary>
    public static IReadOnlyList<Layout> FolhasNoPapel(Document documento, JogoDePranchas jogo)
    {
        // Reuses an existing FLEX-PRANCHA regardless of case before creating it.
        var camada = documento.Layers.FirstOrDefault(l => l.Name.Equals("FLEX-PRANCHA", StringComparison.OrdinalIgnoreCase))
                     ?? LayerStandard.GarantirCamadaPorNome(documento, "FLEX-PRANCHA");
        var folhas = new List<Layout>();
        for (var i = 0; i < jogo.Pranchas.Count; i++)
        {
            var prancha = jogo.Pranchas[i];
            var largura = prancha.Papel.LarguraMm;
            var altura = prancha.Papel.AlturaMm;
            // The layout name takes the first word of the sheet title. If the name is already
            // taken (case-insensitive), a suffix (2), (3), … is added until it is unique.
            var nome = $"FAB-{i + 1:00} {prancha.Titulo.Split(' ')[0]}";
            var contador = 2;
            while (documento.Layouts.Any(l => l.Name.Equals(nome, StringComparison.OrdinalIgnoreCase)))
            {
                nome = $"FAB-{i + 1:00} {prancha.Titulo.Split(' ')[0]} ({contador})";
                contador++;
            }
            var layout = new Layout
            {
                Name = nome,
                PaperWidth = largura,
                PaperHeight = altura,
                TabOrder = documento.Layouts.Count + 1,
            };
            var viewport = new ViewportEntity
            {
                Layer = camada,
                Color = camada.Color,
                Width = largura,
                Height = altura,
                Center = new Point2(largura / 2, altura / 2),
                ViewCenter = new Point2(prancha.Canto.X + (largura * prancha.Escala) / 2, prancha.Canto.Y + (altura * prancha.Escala) / 2),
            };
            // Uses the same scale the sheet was drawn at, so the paper frame lines up with the
            // title block drawn in model space.
            viewport.DefinirEscala(DrawingUnit.Milimetro, prancha.Escala, 1);
            layout.Entities.Add(viewport);
            documento.Layouts.Add(layout);
            folhas.Add(layout);
        }
        return folhas;
    }

    /// <summary>
    /// Todas as pranchas da fabricação de uma estrutura livre: a estrutura, a lista com o plano,
    /// as folhas de ligações e as de ancoragem.
    /// </summary>
    public static JogoDePranchas DesenharLivre(
        FabricacaoDaEstruturaLivre f, Document documento, TitleBlockData carimbo)
    {
        // Conta antes de abrir o Desenhista, para o total de pranchas do carimbo bater com o que é emitido.
        var pranchasDeAncoragem = ComAncoragem(f.Ligacoes).Count;
        // A mesma divisão por folha do desenho das ligações.
        var pranchasDeLigacao = (f.Ligacoes.Count + PorFolhaDeLigacoes - 1) / PorFolhaDeLigacoes;
        // The 2 is one sheet each for Estrutura and ListaEPlanoLivre.
        var d = new Desenhista(documento, carimbo, 2 + pranchasDeLigacao + pranchasDeAncoragem);
        d.Estrutura(f);
        d.ListaEPlanoLivre(f);
        d.LigacoesLivre(f);
        d.Ancoragens(f.Ligacoes);
        return new JogoDePranchas(d.Entidades, d.Pranchas);
    }

    /// <summary>As vistas que MOSTRAM a estrutura: só os planos em que ela se
    /// estende (uma chapa, vista de perfil, é uma linha). Isométrica no papel — a planta nem sempre basta para entender.</summary>
    public static IReadOnlyList<VistaDeFabricacao> VistasDaEstruturaLivre { get; } = new[]
    {
        new VistaDeFabricacao("FRENTE (plano XZ)", v => new(v.X, v.Z)),
        new VistaDeFabricacao("LATERAL (plano YZ)", v => new(v.Y, v.Z)),
        new VistaDeFabricacao("PLANTA (plano XY)", v => new(v.X, v.Y), Elevacao: false),
        new VistaDeFabricacao("ISOMÉTRICA", v => new((v.X - v.Y) * Math.Cos(Math.PI / 6), (v.X + v.Y) * Math.Sin(Math.PI / 6) + v.Z), Cotada: false, Elevacao: false),
    };

    /// <summary>As vistas que ACRESCENTAM informação sobre a estrutura: as que têm extensão nos dois sentidos do papel.</summary>
    public static IReadOnlyList<VistaDeFabricacao> VistasUteis(ModeloLivre m)
    {
        // Os nós USADOS por alguma barra: um nó que virou algo de outro tipo (viga de concreto, apoio) fica no vetor e não é aço.
        var usados = m.Barras.SelectMany(b => new[] { b.A, b.B }).Distinct().Select(i => m.Nos[i].Posicao).ToList();
        // With no node in use there is nothing to project, and Max/Min below would throw on an
        // empty list.
        if (usados.Count == 0) return Array.Empty<VistaDeFabricacao>();
        // Descarta a vista em que a estrutura vira uma linha ou um ponto (extensão nula em X ou em Y do papel).
        return VistasDaEstruturaLivre
            .Where(v =>
            {
                var pts = usados.Select(v.Projetar).ToList();
                // A view is kept only if the projection spans more than 0.01 in both paper
                // directions.
                return pts.Max(p => p.X) - pts.Min(p => p.X) > 1e-2 && pts.Max(p => p.Y) - pts.Min(p => p.Y) > 1e-2;
            })
            .ToList();
    }

    /// <summary>
    /// Quem desenha as pranchas: abre cada folha com o seu carimbo e acumula as entidades.
    /// </summary>
    private sealed partial class Desenhista
    {
        private readonly Document _doc;
        private readonly TitleBlockData _carimbo;
        private readonly int _total;
        private double _proximoX;
        private readonly Layer _estrutura;
        private readonly Layer _texto;
        private readonly Layer _cota;
        private readonly Layer _eixo;
        private readonly Layer _prancha;
        private readonly Layer _armacao;
        private readonly Layer _forma;
        private const double CobrimentoDoBlocoMm = 50;
        private const double EmbutimentoDaEstacaNoBlocoMm = 50;

        public List<Entity> Entidades { get; } = new List<Entity>();

        public List<PranchaDeFabricacao> Pranchas { get; } = new List<PranchaDeFabricacao>();

        public Desenhista(Document doc, TitleBlockData carimbo, int total)
        {
            _doc = doc;
            _carimbo = carimbo;
            _total = total;
            _estrutura = LayerStandard.GarantirCamadaPorNome(doc, "FLEX-ESTRUTURA");
            _texto = LayerStandard.GarantirCamadaPorNome(doc, "FLEX-TEXTO");
            _cota = LayerStandard.GarantirCamadaPorNome(doc, "FLEX-COTA");
            _eixo = LayerStandard.GarantirCamadaPorNome(doc, "FLEX-EIXO");
            // These three layers get a colour only if the document did not have them yet.
            _prancha = Camada("FLEX-PRANCHA", new ColorRgb(255, 255, 255));
            _armacao = Camada("FLEX-ARMACAO", new ColorRgb(255, 64, 64));
            _forma = Camada("FLEX-FORMA", new ColorRgb(192, 192, 192));
        }

        /// <summary>Uma folha de detalhe para cada ligação que ancora no concreto.</summary>
        public void Ancoragens(IEnumerable<LigacaoProjetada> ligacoes)
        {
            // ComAncoragem keeps only connections with a non-null Ancoragem, so the dereference
            // holds.
            foreach (var l in ComAncoragem(ligacoes))
                Ancoragem(DetalheDaAncoragem.Montar(l.Ancoragem!), l.Nome);
        }

        /// <summary>
        /// Folha do detalhe aço × concreto: planta à esquerda, os dois cortes à direita dela,
        /// materiais e notas na coluna de texto.
        /// </summary>
        public void Ancoragem(DetalheDaAncoragem det, string nome)
        {
            var concreto = Camada("FLEX-CONCRETO", new ColorRgb(160, 160, 160));
            var aco = Camada("FLEX-LIGACAO", new ColorRgb(255, 160, 0));
            var chumbador = Camada("FLEX-CHUMBADOR", new ColorRgb(255, 64, 64));
            var cone = Camada("FLEX-CONE", new ColorRgb(0, 180, 220));
            var graute = Camada("FLEX-GRAUTE", new ColorRgb(120, 120, 120));
            var suspensao = Camada("FLEX-SUSPENSAO", new ColorRgb(40, 190, 90));

            // Caixa is read as (minX, minY, maxX, maxY): the width is Item3 − Item1 and the height
            // is Item4 − Item2.
            var medidas = new[] { det.Planta, det.CorteX, det.CorteY }
                .Select(v => (Largura: v.Caixa.Item3 - v.Caixa.Item1, Altura: v.Caixa.Item4 - v.Caixa.Item2))
                .ToArray();

            // O menor papel em que o detalhe sai a 1:20 ou mais perto; se nenhum chegar lá, fica o A1.
            var papel = PaperSize.A3;
            var escala = 0.0;
            foreach (var s in new[] { PaperSize.A3, PaperSize.A2, PaperSize.A1 })
            {
                // The width budget matches the layout below: 35 left margin, 30 between plan and
                // cuts, 20 before the text column, the 150 text column itself and a 25 right
                // margin.
                var porLargura = EscalaQueCabe(medidas[0].Largura + Math.Max(medidas[1].Largura, medidas[2].Largura),
                    s.LarguraMm - 35 - 30 - 20 - 150 - 25);
                // Vertical room for the plan after the top margin, the title band and the view
                // caption.
                var porPlanta = EscalaQueCabe(medidas[0].Altura, s.AlturaMm - 75);
                // The two cuts stack vertically, so their heights add and more space is reserved
                // for the gap between them.
                var porCortes = EscalaQueCabe(medidas[1].Altura + medidas[2].Altura, s.AlturaMm - 105);
                var necessaria = Math.Max(porLargura, Math.Max(porPlanta, porCortes));
                papel = s;
                escala = necessaria;
                // Stops at the first paper that reaches 1:20 or closer. If none does, the loop
                // ends on A1 with its own scale.
                if (necessaria <= 20 + 1e-9) break;
            }
            // Never closer than 1:5, the smallest scale in the list.
            escala = Math.Max(escala, 5);
            var f = Abrir("Ligação aço × concreto", papel, escala);

            void Vista(VistaDoDetalhe v, double xPapel, double yPapel)
            {
                var c = v.Caixa;
                // Maps a model point to paper: subtract the box minimum, divide by the scale, then
                // offset to the view's origin on the sheet.
                Point2 Em(Point2 ponto) => f.P(xPapel + (ponto.X - c.Item1) / escala, yPapel + (ponto.Y - c.Item2) / escala);

                foreach (var linha in v.Linhas)
                {
                    Linha(CamadaDe(linha.Traco), Em(linha.A), Em(linha.B));
                    Estilo(Entidades[^1], linha.Traco);
                }
                foreach (var circulo in v.Circulos)
                {
                    Circulo(CamadaDe(circulo.Traco), Em(circulo.Centro), circulo.Raio);
                    Estilo(Entidades[^1], circulo.Traco);
                }
                foreach (var poligono in v.Poligonos)
                {
                    var polilinha = new PolylineEntity
                    {
                        Layer = CamadaDe(poligono.Traco),
                        Color = CamadaDe(poligono.Traco).Color,
                        IsClosed = poligono.Fechado,
                    };
                    foreach (var p in poligono.Pontos)
                        polilinha.Vertices.Add(new PolylineVertex(Em(p), 0));
                    Entidades.Add(polilinha);
                    Estilo(polilinha, poligono.Traco);
                }
                foreach (var texto in v.Textos)
                {
                    if (texto.Centrado) TextoCentrado(f, texto.Texto, Em(texto.Posicao), texto.AlturaMm);
                    else Texto(f, texto.Texto, Em(texto.Posicao), texto.AlturaMm, 0);
                }
                foreach (var cota in v.Cotas)
                {
                    var a = Em(cota.A);
                    var b = Em(cota.B);
                    var angulo = Math.Atan2(b.Y - a.Y, b.X - a.X);
                    var afastamento = cota.Afastamento * f.Escala / escala;
                    // The dimension line sits at the segment midpoint, shifted along the normal
                    // (−sin, cos) by the offset, so it follows the segment's angle.
                    var posicao = new Point2((a.X + b.X) / 2 - Math.Sin(angulo) * afastamento,
                                             (a.Y + b.Y) / 2 + Math.Cos(angulo) * afastamento);
                    // An empty text is passed as null.
                    Cota(f, a, b, posicao, angulo, cota.Texto.Length > 0 ? cota.Texto : null);
                }
                // Each view's caption is centred under the view, 9 mm below its bottom edge.
                TextoCentrado(f, v.Titulo, f.P(xPapel + (c.Item3 - c.Item1) / escala / 2, yPapel - 9), 3.5);
            }

            var topo = papel.AlturaMm - 15;
            Texto(f, $"DETALHE DA LIGAÇÃO AÇO × CONCRETO — {nome.ToUpperInvariant()} — ESCALA 1:{escala:0}",
                f.P(32, topo - 8), 5, 0);

            var planta = det.Planta.Caixa;
            var xPlanta = 35.0;
            // All three views hang 30 mm below the title line, so their top edges align.
            var yPlanta = topo - 30 - (planta.Item4 - planta.Item2) / escala;
            var xCortes = xPlanta + (planta.Item3 - planta.Item1) / escala + 30;
            var corteX = det.CorteX.Caixa;
            var corteY = det.CorteY.Caixa;
            var yCorteX = topo - 30 - (corteX.Item4 - corteX.Item2) / escala;
            // CorteY sits under CorteX with a 25 mm gap.
            var yCorteY = yCorteX - 25 - (corteY.Item4 - corteY.Item2) / escala;
            Vista(det.Planta, xPlanta, yPlanta);
            Vista(det.CorteX, xCortes, yCorteX);
            Vista(det.CorteY, xCortes, yCorteY);

            // The text column starts 150 mm from the right margin, the same width as the budget
            // above.
            var xTexto = papel.LarguraMm - 25 - 150;
            Texto(f, "MATERIAIS", f.P(xTexto, topo - 20), 4, 0);
            Tabela(f, f.P(xTexto, topo - 25), DetalheDaAncoragem.CabecalhoDosMateriais, det.Materiais);
            // The table uses 6 mm per row plus one header row; the notes start 12 mm below it.
            var yNotas = topo - 25 - 6 * (det.Materiais.Count + 1) - 12;
            Texto(f, "NOTAS", f.P(xTexto, yNotas + 5), 4, 0);
            Notas(f, f.P(xTexto, yNotas), det.Notas.Select((n, i) => $"{i + 1}. {n}"), 150);

            Layer CamadaDe(TracoDoDetalhe traco) => traco switch
            {
                TracoDoDetalhe.Concreto or TracoDoDetalhe.Borda => concreto,
                TracoDoDetalhe.Aco or TracoDoDetalhe.Oculto => aco,
                TracoDoDetalhe.Chumbador => chumbador,
                TracoDoDetalhe.Cone => cone,
                TracoDoDetalhe.Armadura => suspensao,
                TracoDoDetalhe.Eixo => _eixo,
                _ => graute,
            };

            void Estilo(Entity entidade, TracoDoDetalhe traco)
            {
                // Hidden edges and cones are dashed and axes are dash-dot; concrete edges get a
                // thicker 0.5 mm line.
                if (traco is TracoDoDetalhe.Oculto or TracoDoDetalhe.Cone)
                    entidade.LineTypeName = "Tracejada";
                else if (traco == TracoDoDetalhe.Eixo)
                    entidade.LineTypeName = "TracoPonto";
                if (traco == TracoDoDetalhe.Borda)
                    entidade.LineWeightMm = 0.5;
            }
        }

        /// <summary>A camada pelo nome; a cor só é dada quando ela ainda não existia no documento.</summary>
        private Layer Camada(string nome, ColorRgb cor)
        {
            // The check has to run before GarantirCamadaPorNome, which creates the layer;
            // afterwards every layer would look existing and a user's colour would be overwritten.
            var nova = !_doc.Layers.Any(l => l.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
            var camada = LayerStandard.GarantirCamadaPorNome(_doc, nome);
            if (nova) camada.Color = cor;
            return camada;
        }

        /// <summary>
        /// Abre a próxima prancha à direita da anterior, com carimbo e numeração, e a registra.
        /// </summary>
        private Folha Abrir(string conteudo, PaperSize papel, double escala)
        {
            // Numbers come from the order sheets are opened, so the order of calls in Desenhar
            // fixes the numbering.
            var numero = Pranchas.Count + 1;
            var canto = new Point2(_proximoX, 0);
            var folha = new Folha(canto, escala, papel);
            var resultado = SheetBuilder.Build(papel, escala, DrawingUnit.Milimetro, canto, _prancha,
                _carimbo with { Conteudo = conteudo, Prancha = $"{numero:00}/{_total:00}" });
            // O bloco do carimbo é um só no documento: as folhas seguintes inserem o que já existe.
            if (_doc.Blocks.TryGetValue(resultado.Carimbo.Name, out var existente))
            {
                for (var i = 0; i < resultado.Entidades.Count; i++)
                {
                    if (resultado.Entidades[i] is InsertEntity insercao && ReferenceEquals(insercao.Block, resultado.Carimbo))
                    {
                        var nova = new InsertEntity
                        {
                            Layer = insercao.Layer,
                            Color = insercao.Color,
                            Block = existente,
                            Position = insercao.Position,
                            ScaleX = insercao.ScaleX,
                            ScaleY = insercao.ScaleY,
                            Rotation = insercao.Rotation,
                            IsModified = true,
                        };
                        foreach (var atributo in insercao.AttributeValues)
                            nova.AttributeValues[atributo.Key] = atributo.Value;
                        // Swaps the entry in place so entity order in the result is preserved.
                        resultado.Entidades[i] = nova;
                    }
                }
            }
            else
            {
                // The first sheet registers the block that later sheets will reference.
                _doc.Blocks[resultado.Carimbo.Name] = resultado.Carimbo;
            }
            Entidades.AddRange(resultado.Entidades);
            Pranchas.Add(new PranchaDeFabricacao(conteudo, papel, escala, canto));
            // The next sheet starts 10% of the drawing width to the right, so sheets in model
            // space never overlap.
            _proximoX += resultado.LarguraDesenho * 1.1;
            return folha;
        }

        private void Linha(Layer c, Point2 a, Point2 b)
        {
            Entidades.Add(new LineEntity { Layer = c, Color = c.Color, Start = a, End = b });
        }

        private void Circulo(Layer c, Point2 centro, double raio)
        {
            Entidades.Add(new CircleEntity { Layer = c, Color = c.Color, Center = centro, Radius = raio });
        }

        private void Retangulo(Layer c, double x0, double y0, double x1, double y1)
        {
            var retangulo = new PolylineEntity { Layer = c, Color = c.Color, IsClosed = true };
            retangulo.Vertices.Add(new PolylineVertex(new Point2(x0, y0), 0));
            retangulo.Vertices.Add(new PolylineVertex(new Point2(x1, y0), 0));
            retangulo.Vertices.Add(new PolylineVertex(new Point2(x1, y1), 0));
            retangulo.Vertices.Add(new PolylineVertex(new Point2(x0, y1), 0));
            Entidades.Add(retangulo);
        }
    }
}
