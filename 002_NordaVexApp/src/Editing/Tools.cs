using System.Globalization;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing;

// Ferramentas de desenho: cada uma pinta um rastro no canvas enquanto se clica, e só muda
// o documento por meio de um comando.

/// <summary>
/// ELIPSE: o centro e a ponta de um eixo dão o primeiro semieixo, e o terceiro clique dá o
/// outro: a distância desse clique à reta do primeiro eixo.
/// </summary>
public class EllipseTool : Tool
{
    private Point2? _centro;
    private Point2? _pontaDoEixo;

    public EllipseTool(DrawingSession sessao) : base(sessao)
    {
    }

    public override string Prompt => _centro is null
        ? "ELIPSE: clique no centro (Esc cancela)"
        : _pontaDoEixo is null
            ? "ELIPSE: clique na ponta do primeiro eixo"
            : "ELIPSE: clique para definir a largura do outro eixo";

    public override Point2? ReferencePoint => _centro;

    public override void Click(Point2 ponto)
    {
        if (_centro is null)
        {
            _centro = ponto;
            return;
        }

        if (_pontaDoEixo is null)
        {
            // A tip on top of the centre would give no axis direction, so that click is ignored
            // and the tool keeps waiting for the tip.
            if (_centro.Value.DistanceTo(ponto) > 1e-9)
            {
                _pontaDoEixo = ponto;
            }

            return;
        }

        var elipse = ShapeBuilder.Elipse(_centro.Value, _pontaDoEixo.Value,
            DistanciaAoEixo(ponto), Session.ActiveLayer, 72);
        if (elipse is not null)
        {
            elipse.Color = Session.ActiveLayer.Color;
            Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(elipse) }, "Desenhar elipse"));
        }

        Finished = true;
    }

    /// <summary>Distância do ponto ao eixo que passa por centro e ponta.</summary>
    private double DistanciaAoEixo(Point2 ponto)
    {
        var centro = _centro!.Value;
        var ponta = _pontaDoEixo!.Value;
        var dx = ponta.X - centro.X;
        var dy = ponta.Y - centro.Y;
        var comprimento = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length axis has no direction for the normal, so the other semi-axis collapses to
        // 0. Click never stores a tip that coincides with the centre.
        if (comprimento < 1e-12)
        {
            return 0;
        }

        // A perpendicular unitária, e a projeção da distância na direção dela.
        return Math.Abs((ponto.X - centro.X) * (-dy / comprimento) +
                        (ponto.Y - centro.Y) * (dx / comprimento));
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        if (_centro is not { } centro)
        {
            return;
        }

        if (_pontaDoEixo is null)
        {
            // Enquanto se escolhe a ponta do eixo, só um traço do centro até o cursor.
            canvas.DrawLine((float)centro.X, (float)centro.Y, (float)Cursor.X, (float)Cursor.Y, traco);
            return;
        }

        var elipse = ShapeBuilder.Elipse(centro, _pontaDoEixo.Value, DistanciaAoEixo(Cursor),
            Session.ActiveLayer, 72);
        if (elipse is not null)
        {
            DocumentRenderer.DrawHighlighted(canvas, elipse, traco.Color, traco.StrokeWidth);
        }
    }
}

/// <summary>
/// POLÍGONO: os lados e se é inscrito ou circunscrito são decididos antes do primeiro clique,
/// então aqui só sobram o centro e o tamanho.
/// </summary>
public class PolygonTool : Tool
{
    private readonly int _lados;
    private readonly bool _inscrito;
    private Point2? _centro;

    public PolygonTool(DrawingSession sessao, int lados, bool inscrito) : base(sessao)
    {
        _lados = lados;
        _inscrito = inscrito;
    }

    public override string Prompt => _centro is null
        ? $"POLÍGONO de {_lados} lados: clique no centro (Esc cancela)"
        : "POLÍGONO: clique para definir o tamanho";

    public override Point2? ReferencePoint => _centro;

    public override void Click(Point2 ponto)
    {
        if (_centro is null)
        {
            _centro = ponto;
            return;
        }

        var poligono = ShapeBuilder.Poligono(_centro.Value, ponto, _lados, _inscrito, Session.ActiveLayer);
        if (poligono is not null)
        {
            poligono.Color = Session.ActiveLayer.Color;
            Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(poligono) },
                $"Desenhar polígono de {_lados} lados"));
        }

        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        if (_centro is not { } centro)
        {
            return;
        }

        var poligono = ShapeBuilder.Poligono(centro, Cursor, _lados, _inscrito, Session.ActiveLayer);
        if (poligono is not null)
        {
            DocumentRenderer.DrawHighlighted(canvas, poligono, traco.Color, traco.StrokeWidth);
        }
    }
}

/// <summary>
/// ÁREA: um clique, um rastreio do contorno e uma linha de texto. Não cria entidade nenhuma.
/// </summary>
public class AreaTool : Tool
{
    public AreaTool(DrawingSession sessao) : base(sessao)
    {
    }

    public override string Prompt => "ÁREA: clique dentro do ambiente fechado (Enter encerra)";

    public override void Click(Point2 ponto)
    {
        Mensagem = null;

        // The query box around the click is 400 click tolerances wide on each side. Only entities
        // inside this box are handed to the tracer, so a room larger than the box may not close.
        var tolerancia = Session.ToleranciaDeClique * 400;
        var busca = BoundingBox.Vazia;
        busca.Incluir(new Point2(ponto.X - tolerancia, ponto.Y - tolerancia));
        busca.Incluir(new Point2(ponto.X + tolerancia, ponto.Y + tolerancia));
        var candidatos = Session.Index.Query(busca).ToList();

        var contorno = BoundaryTracer.Trace(ponto, candidatos, tolerancia);
        if (contorno is null)
        {
            Mensagem = "ÁREA: não achei um contorno fechado em volta desse ponto.";
            return;
        }

        var area = AreaDoPoligono(contorno);
        var perimetro = PerimetroDoPoligono(contorno);
        // The culture is fixed instead of taken from the machine, so the decimal comma and the
        // grouping stay the same on every system.
        var cultura = CultureInfo.GetCultureInfo("pt-BR");

        // A unidade do desenho não é conhecida, então a mensagem dá também a leitura em cm.
        Mensagem = $"Área: {area.ToString("N2", cultura)} un² ({(area / 10_000).ToString("N2", cultura)} m² se o desenho estiver em cm)  •  " +
                   $"Perímetro: {perimetro.ToString("N2", cultura)} un ({(perimetro / 100).ToString("N2", cultura)} m)";
    }

    /// <summary>Área pela fórmula do cadarço.</summary>
    internal static double AreaDoPoligono(IReadOnlyList<Point2> contorno)
    {
        var soma = 0.0;
        for (var i = 0; i < contorno.Count; i++)
        {
            var a = contorno[i];
            var b = contorno[(i + 1) % contorno.Count];
            // This is the shoelace cross term. Summing it around the closed loop (the last vertex
            // pairs with the first through the modulo) gives twice the signed area. The square
            // (0,0),(10,0),(10,10),(0,10) sums to 200, which gives an area of 100.
            soma += a.X * b.Y - b.X * a.Y;
        }

        // The absolute value makes the result independent of the contour's winding direction.
        // Fewer than three points give 0, and an empty contour also gives 0.
        return Math.Abs(soma) / 2;
    }

    /// <summary>Perímetro do contorno: a soma dos lados.</summary>
    internal static double PerimetroDoPoligono(IReadOnlyList<Point2> contorno)
    {
        var total = 0.0;
        for (var i = 0; i < contorno.Count; i++)
        {
            total += contorno[i].DistanceTo(contorno[(i + 1) % contorno.Count]);
        }

        return total;
    }
}

/// <summary>
/// TEXTO: o clique põe o texto na camada ativa e já o pinta na cor dela.
/// </summary>
public class TextTool : Tool
{
    private readonly string _conteudo;
    private readonly double _altura;

    public TextTool(DrawingSession sessao, string conteudo, double altura) : base(sessao)
    {
        _conteudo = conteudo;
        _altura = altura;
    }

    public override string Prompt => $"TEXTO: clique onde começa \"{Resumir(_conteudo)}\"";

    public override void Click(Point2 ponto)
    {
        var texto = new TextEntity
        {
            Layer = Session.ActiveLayer,
            Color = Session.ActiveLayer.Color,
            Value = _conteudo,
            Position = ponto,
            Height = _altura,
            StyleName = Session.Document.TextStyles.Current,
        };

        Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(texto) },
            "Escrever texto"));

        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        // A altura do texto real depende da fonte; aqui basta mostrar onde vai começar.
        var aproximada = (float)(_conteudo.Length * _altura * 0.7);
        canvas.DrawRect(
            new SkiaSharp.SKRect((float)Cursor.X, (float)Cursor.Y,
                                 (float)Cursor.X + aproximada, (float)(Cursor.Y + _altura)),
            traco);
    }

    private static string Resumir(string texto) =>
        texto.Length <= 20 ? texto : texto[..20] + "…";
}

/// <summary>
/// COTA: três cliques — dois pontos a medir e a posição da linha de cota. Na cota não
/// alinhada, a posição da linha decide se ela sai horizontal ou vertical.
/// </summary>
public class DimensionTool : Tool
{
    private readonly bool _alinhada;
    private readonly double _alturaTexto;
    private Point2? _primeiro;
    private Point2? _segundo;

    public DimensionTool(DrawingSession sessao, bool alinhada, double alturaTexto) : base(sessao)
    {
        _alinhada = alinhada;
        _alturaTexto = alturaTexto;
    }

    private string Nome => _alinhada ? "COTA ALINHADA" : "COTA";

    public override string Prompt => _primeiro is null
        ? $"{Nome}: clique no primeiro ponto a medir (Esc cancela)"
        : _segundo is null
            ? $"{Nome}: clique no segundo ponto"
            : $"{Nome}: afaste e clique onde a linha de cota deve ficar";

    /// <summary>Guia o ORTO enquanto se define o segundo ponto.</summary>
    public override Point2? ReferencePoint => _primeiro is null || _segundo is not null
        ? null
        : _primeiro;

    public override void Click(Point2 ponto)
    {
        if (_primeiro is null)
        {
            _primeiro = ponto;
            return;
        }

        if (_segundo is null)
        {
            // A second point that coincides with the first would measure nothing, so that click is
            // ignored and the tool stays on the second-point step.
            if (_primeiro.Value.DistanceTo(ponto) < 1e-9)
            {
                return;
            }

            _segundo = ponto;
            return;
        }

        var cota = Montar(_primeiro.Value, _segundo.Value, ponto);
        Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(cota) }, "Cotar"));
        Mensagem = $"{Nome}: {cota.DisplayText} — comando concluído.";
        Finished = true;
    }

    private DimensionEntity Montar(Point2 a, Point2 b, Point2 posicaoDaLinha)
    {
        double ângulo;
        if (_alinhada)
        {
            ângulo = Math.Atan2(b.Y - a.Y, b.X - a.X);
        }
        else
        {
            // Horizontal ou vertical, conforme a direção em que a posição da linha mais se
            // afastou do ponto médio.
            var pontoMedio = a.MidPoint(b);
            var girar = posicaoDaLinha.X - pontoMedio.X;
            // The position's vertical distance from the midpoint is compared with its horizontal
            // distance. If it moved further up or down, the dimension is horizontal (angle 0);
            // otherwise it is vertical. A tie counts as horizontal. For example, midpoint (0,0)
            // and line position (1,5) give |5| >= |1|, so the angle is 0.
            ângulo = Math.Abs(posicaoDaLinha.Y - pontoMedio.Y) >= Math.Abs(girar)
                ? 0 : Math.PI / 2;
        }

        var estilo = Session.Document.DimensionStyles.Atual;
        return new DimensionEntity
        {
            Layer = Session.ActiveLayer,
            Color = Session.ActiveLayer.Color,
            First = a,
            Second = b,
            LinePosition = posicaoDaLinha,
            MeasurementAngle = ângulo,
            TextHeight = _alturaTexto,
            ArrowSize = estilo.SetaParaAltura(_alturaTexto),
            Style = estilo,
        };
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        if (_primeiro is not { } a)
        {
            return;
        }

        if (_segundo is not { } b)
        {
            // Um risco até o cursor mostra o que se está medindo antes de ter os dois pontos.
            canvas.DrawLine((float)a.X, (float)a.Y, (float)Cursor.X, (float)Cursor.Y, traco);
            return;
        }

        var cota = Montar(a, b, Cursor);
        DocumentRenderer.DrawHighlighted(canvas, cota, traco.Color, traco.StrokeWidth);
    }
}

/// <summary>
/// COTA CONTÍNUA e COTA A PARTIR DA BASE: a fiada que percorre as fachadas ou a pilha de
/// alturas que nasce todas do mesmo ponto de referência.
/// </summary>
public class ContinuousDimensionTool : Tool
{
    private readonly double _alturaTexto;
    private Point2 _partida;

    // Herdado da cota que iniciou a fiada: o ângulo, o afastamento e o estilo.
    private readonly double _angulo;
    private readonly double _afastamento;
    private readonly Point2 _origemDaFiada;
    private readonly DimensionStyle _estilo;
    private int _quantas;
    private readonly bool _daMesmaBase;
    private readonly double _degrau;

    private ContinuousDimensionTool(DrawingSession sessao, DimensionEntity baseDaFiada,
        double alturaTexto, bool daMesmaBase = false) : base(sessao)
    {
        _alturaTexto = alturaTexto;
        _daMesmaBase = daMesmaBase;
        // The stack's step is 1.5 times the text height, which keeps neighbouring numbers apart.
        _degrau = alturaTexto * 1.5;
        // A continued run starts at the anchor's second point and chains from there. A baseline
        // stack always measures from the anchor's first point, because Click never moves the start
        // point in that mode.
        _partida = daMesmaBase ? baseDaFiada.First : baseDaFiada.Second;
        _origemDaFiada = baseDaFiada.First;
        _angulo = baseDaFiada.MeasurementAngle;
        // An anchor with no style falls back to the document's current dimension style, so Montar
        // always has a style to size the arrows.
        _estilo = baseDaFiada.Style ?? sessao.Document.DimensionStyles.Atual;

        // A posição da linha de cota dita a que distância as seguintes ficam da fiada.
        var sentido = (-Math.Sin(_angulo), Math.Cos(_angulo));
        // This is the signed offset of the base dimension's line from its first point, measured
        // along the unit normal (-sin, cos) of the measuring angle. The sign records which side of
        // the run the line sits on, and every later dimension keeps that side. For angle 0 and a
        // line position 4 below First, the offset is -4.
        _afastamento = (baseDaFiada.LinePosition.X - baseDaFiada.First.X) * sentido.Item1 +
                       (baseDaFiada.LinePosition.Y - baseDaFiada.First.Y) * sentido.Item2;
    }

    /// <summary>
    /// Parte da última cota selecionada ou, sem nenhuma selecionada, da última cota do
    /// desenho. Sem cota nenhuma, devolve null.
    /// </summary>
    public static ContinuousDimensionTool? Criar(DrawingSession sessao, double alturaTexto)
    {
        // The most recently selected dimension takes priority. Without one, the last dimension in
        // the document is used. Null tells the caller that there is nothing to continue from.
        var âncora = sessao.Selection.OfType<DimensionEntity>().LastOrDefault()
              ?? sessao.Document.Entities.OfType<DimensionEntity>().LastOrDefault();
        return âncora is not null ? new ContinuousDimensionTool(sessao, âncora, alturaTexto) : null;
    }

    /// <summary>O mesmo, para cotas que partem todas do primeiro ponto da cota escolhida.</summary>
    public static ContinuousDimensionTool? CriarDaMesmaBase(DrawingSession sessao, double alturaTexto)
    {
        var âncora = sessao.Selection.OfType<DimensionEntity>().LastOrDefault()
              ?? sessao.Document.Entities.OfType<DimensionEntity>().LastOrDefault();
        return âncora is not null ? new ContinuousDimensionTool(sessao, âncora, alturaTexto, daMesmaBase: true) : null;
    }

    public override string Prompt => _daMesmaBase
        ? "COTA A PARTIR DA BASE: clique no ponto a cotar (Enter encerra)" +
          (_quantas > 0 ? $" — {_quantas} até agora" : "")
        : "COTA CONTÍNUA: clique no próximo ponto (Enter encerra)" +
          (_quantas > 0 ? $" — {_quantas} até agora" : "");

    /// <summary>
    /// A cota do ponto de partida até este, no ângulo e no afastamento da fiada.
    /// </summary>
    private DimensionEntity Montar(Point2 ponto)
    {
        var sentido = (-Math.Sin(_angulo), Math.Cos(_angulo));

        // Na forma a partir da base cada cota nova se afasta um degrau a mais, do mesmo lado,
        // para os números não se amontoarem.
        var afastamento = _daMesmaBase
            ? _afastamento + (_afastamento < 0 ? -1 : 1) * _degrau * (_quantas + 1) : _afastamento;
        // The offset is measured from the anchor's first point, so the line stays on the run's line.
        afastamento -= (_partida.X - _origemDaFiada.X) * sentido.Item1 +
                       (_partida.Y - _origemDaFiada.Y) * sentido.Item2;
        return new DimensionEntity
        {
            Layer = Session.ActiveLayer,
            Color = Session.ActiveLayer.Color,
            First = _partida,
            Second = ponto,
            LinePosition = new Point2(_partida.X + sentido.Item1 * afastamento,
                                      _partida.Y + sentido.Item2 * afastamento),
            MeasurementAngle = _angulo,
            TextHeight = _alturaTexto,
            ArrowSize = _estilo.SetaParaAltura(_alturaTexto),
            Style = _estilo,
        };
    }

    public override Point2? ReferencePoint => _partida;

    public override void Click(Point2 ponto)
    {
        // A click on the current start point would give a zero-length dimension. It is ignored and
        // the count is not advanced.
        if (_partida.DistanceTo(ponto) < 1e-9)
        {
            return;
        }

        var cota = Montar(ponto);
        Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(cota) },
            _daMesmaBase ? "Cota a partir da base" : "Cota contínua"));
        if (!_daMesmaBase)
        {
            // Only the continued run moves its start point to the last click, so each dimension
            // measures one segment. The baseline stack keeps measuring from the same point.
            _partida = ponto;
        }
        _quantas++;
        Mensagem = _daMesmaBase
            ? $"Cota a partir da base: {cota.DisplayText} ({_quantas} na pilha)."
            : $"Cota contínua: {cota.DisplayText} ({_quantas} na fiada).";
    }

    public override void Commit()
    {
        var nome = _daMesmaBase ? "Cota a partir da base" : "Cota contínua";
        // Enter always ends the tool. The message reports how many dimensions were added, zero
        // included.
        Mensagem = _quantas == 0 ? nome + ": nenhuma cota acrescentada." :
                                    $"{nome}: {_quantas} cota(s) acrescentada(s).";
        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        // Partida e cursor coincidentes não dão cota.
        if (_partida.DistanceTo(Cursor) < 1e-9)
        {
            return;
        }

        DocumentRenderer.DrawHighlighted(canvas, Montar(Cursor), traco.Color, traco.StrokeWidth);
    }
}

/// <summary>
/// BLOCO (BL): transforma a seleção em uma definição nomeada e a troca por uma inserção no
/// ponto do clique, que vira também o ponto base do bloco.
/// </summary>
public class CreateBlockTool : Tool
{
    private readonly string _nome;
    private readonly List<Entity> _alvos;

    public CreateBlockTool(DrawingSession sessao, string nome) : base(sessao)
    {
        _nome = nome;
        // The selection is copied now because Click clears the selection before replacing these
        // entities.
        _alvos = sessao.Selection.ToList();
        // With an empty selection there is nothing to make into a block, so the tool is finished
        // as soon as it is created.
        if (_alvos.Count == 0)
        {
            Finished = true;
        }
    }

    public override string Prompt =>
        $"BLOCO \"{_nome}\": clique no ponto de inserção ({_alvos.Count} objeto(s))";

    public override void Click(Point2 ponto)
    {
        var definicao = new Block { Name = _nome, BasePoint = ponto };
        foreach (var alvo in _alvos)
        {
            // The definition holds clones, so the originals can be removed by the replace command
            // while the block keeps its own copies.
            definicao.Entities.Add(alvo.CloneEntity());
        }

        // Assigning by name overwrites any existing definition with the same name.
        Session.Document.Blocks[_nome] = definicao;

        var insercao = new InsertEntity
        {
            Layer = Session.ActiveLayer,
            Color = Session.ActiveLayer.Color,
            Block = definicao,
            Position = ponto,
        };

        // The selection is cleared before the replace, because the replaced entities leave the
        // document. The new insert is then selected in their place.
        Session.Selection.Clear();
        Session.Run(new ReplaceEntitiesCommand(_alvos, new[] { insercao },
            "Criar bloco " + _nome));
        Session.Selection.Add(insercao);

        Mensagem = $"Bloco \"{_nome}\" criado com {_alvos.Count} objeto(s).";
        Finished = true;
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        var pixels = traco.StrokeWidth * 8f;
        canvas.DrawLine((float)Cursor.X - pixels, (float)Cursor.Y, (float)Cursor.X + pixels, (float)Cursor.Y, traco);
        canvas.DrawLine((float)Cursor.X, (float)Cursor.Y - pixels, (float)Cursor.X, (float)Cursor.Y + pixels, traco);
    }
}

/// <summary>
/// INSERIR (I): coloca quantas cópias o usuário quiser de um bloco nomeado, cada uma com
/// a escala, a rotação e os valores de atributo pedidos, até Enter encerrar. Cada cópia é
/// uma inserção que aponta a mesma definição.
/// </summary>
public class InsertBlockTool : Tool
{
    private readonly Block _bloco;
    private readonly double _escala;
    private readonly double _rotacao;
    private readonly IReadOnlyDictionary<string, string> _campos;
    private int _inseridos;

    /// <param name="rotacaoGraus">Rotação em graus.</param>
    public InsertBlockTool(DrawingSession sessao, Block bloco, double escala,
        double rotacaoGraus, IReadOnlyDictionary<string, string>? campos = null) : base(sessao)
    {
        _bloco = bloco;
        _escala = escala;
        // Degrees from the caller are stored as radians, which is what InsertEntity.Rotation
        // receives.
        _rotacao = rotacaoGraus * Math.PI / 180.0;
        // With no attribute values given, an empty map is used, and the inserts then carry no
        // attribute overrides.
        _campos = campos ?? new Dictionary<string, string>();
    }

    public override string Prompt =>
        $"INSERIR \"{_bloco.Name}\": clique onde colocar (Enter encerra)";

    public override void Click(Point2 ponto)
    {
        var ins = new InsertEntity
        {
            Layer = Session.ActiveLayer,
            Color = Session.ActiveLayer.Color,
            Block = _bloco,
            Position = ponto,
            ScaleX = _escala,
            ScaleY = _escala,
            Rotation = _rotacao,
        };
        foreach (var (tag, valor) in _campos)
        {
            ins.AttributeValues[tag] = valor;
        }

        Session.Run(new AddEntitiesCommand(
            new[] { ins }, "Inserir " + _bloco.Name));
        _inseridos++;
        Mensagem = $"INSERIR: {_inseridos} cópia(s) de \"{_bloco.Name}\" — Enter encerra.";
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        // The ghost is built the same way as the real insert, attributes included, so the preview
        // matches what a click will add.
        var fantasma = new InsertEntity
        {
            Layer = Session.ActiveLayer,
            Block = _bloco,
            Position = Cursor,
            ScaleX = _escala,
            ScaleY = _escala,
            Rotation = _rotacao,
        };
        foreach (var (tag, valor) in _campos)
        {
            fantasma.AttributeValues[tag] = valor;
        }

        DocumentRenderer.DrawHighlighted(canvas, fantasma, traco.Color, traco.StrokeWidth);
    }
}

/// <summary>
/// IMAGEM (IMG) e PDF (PDF): o arquivo já foi escolhido, e cada clique coloca uma cópia com
/// o canto inferior esquerdo no ponto do clique, na largura pedida.
/// </summary>
public class ImageTool : Tool
{
    private readonly ImageDefinition _definicao;
    private readonly double _largura;
    private int _colocadas;

    public ImageTool(DrawingSession sessao, ImageDefinition definicao, double largura) : base(sessao)
    {
        _definicao = definicao;
        _largura = largura;
    }

    public override string Prompt =>
        $"{(_definicao.IsPdf ? "PDF" : "IMAGEM")} \"{_definicao}\": " +
        "clique no canto inferior esquerdo (Enter encerra)";

    public override void Click(Point2 ponto)
    {
        var imagem = ImageEntity.Nova(_definicao, Session.ActiveLayer, ponto, _largura);
        var rotulo = _definicao.IsPdf ? "PDF" : "Imagem";

        Session.Run(new AddEntitiesCommand(new Entity[] { imagem }, rotulo + " " + _definicao.Name));
        _colocadas++;
        Mensagem = $"{rotulo.ToUpperInvariant()}: {_colocadas} cópia(s) colocada(s) — Enter encerra.";
    }

    public override void DrawPreview(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint traco)
    {
        var imagem = ImageEntity.Nova(_definicao, Session.ActiveLayer, Cursor, _largura);
        DocumentRenderer.DrawHighlighted(canvas, imagem, traco.Color, traco.StrokeWidth);
    }
}

/// <summary>
/// HACHURA (H): padrão ou sólida. O ponto clicado diz qual área fechada recebe a hachura,
/// achada pelo rastreio do contorno em volta dele.
/// </summary>
public class HatchPickTool : Tool
{
    private readonly string _padrao;
    private readonly double _escala;
    private int _areas;

    public HatchPickTool(DrawingSession sessao, string padrao, double escala) : base(sessao)
    {
        _padrao = padrao;
        _escala = escala;
    }

    // O padrão "SOLID" é o preenchimento sólido, como no DXF.
    private bool Solida => _padrao.Equals("SOLID", StringComparison.OrdinalIgnoreCase);

    public override string Prompt =>
        "HACHURAR (" + _padrao + "): clique dentro da área fechada (Enter encerra)";

    public override void Click(Point2 ponto)
    {
        Mensagem = null;
        // This uses the same search box and tracer as the area tool, so a room that the area tool
        // measures can also be hatched.
        var tolerancia = Session.ToleranciaDeClique * 400;
        var busca = BoundingBox.Vazia;
        busca.Incluir(new Point2(ponto.X - tolerancia, ponto.Y - tolerancia));
        busca.Incluir(new Point2(ponto.X + tolerancia, ponto.Y + tolerancia));
        var candidatos = Session.Index.Query(busca).ToList();

        var contorno = BoundaryTracer.Trace(ponto, candidatos, tolerancia);
        if (contorno is null)
        {
            Mensagem = "HACHURAR: não achei uma área fechada em volta desse ponto — " +
                       "confira se o contorno tem alguma abertura.";
            return;
        }

        var hachura = new HatchEntity
        {
            Layer = Session.ActiveLayer,
            Color = Session.ActiveLayer.Color,
            IsSolid = Solida,
            PatternName = Solida ? null : _padrao,
            PatternScale = _escala,
            IsModified = true,
        };
        hachura.Loops.Add(contorno);

        Session.Run(new AddEntitiesCommand(new[] { Session.Estampar(hachura) }, "Hachurar área"));
        _areas++;
        Mensagem = $"HACHURAR: {_areas} área(s) preenchida(s) — clique em outra ou tecle Enter.";
    }
}
