using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using SkiaSharp;

namespace NordaVex.App;

public static class DocumentRenderer
{
    private static readonly SKTypeface Typeface = SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default;

    private static readonly SKColor CorDaFolha = new(252, 252, 250);
    private static readonly SKColor CorDaSombra = new(0, 0, 0, 60);
    private static readonly SKColor CorDaMargem = new(150, 150, 150);
    private static readonly SKColor CorDaMolduraDaJanela = new(120, 150, 190);

    /// <summary>cor do realce desenhado por cima dos objetos do modelo quando pedido — uma laranja firme,
    /// legível nos dois fundos.</summary>
    private static readonly SKColor CorDoRealceDoModelo = new(232, 80, 10);

    /// <summary>as imagens e os PDFs decodificados ficam guardados e, a partir do 25º, sai primeiro o
    /// que foi decodificado mais cedo.</summary>
    private const int MaximoDeImagensEmCache = 24;

    private static readonly Dictionary<string, SKTypeface> FontesEmCache = new();
    private static readonly Dictionary<string, SKImage?> ImagensEmCache = new();
    private static readonly List<string> OrdemDoCache = new();

    /// <summary>o estilo de texto de que as próximas entidades tiram a fonte. Um membro estático
    /// em vez de um parâmetro pelas dezenas de métodos encadeados.</summary>
    [ThreadStatic] private static TextStyleTable? _estilosDeTexto;

    private const byte AlfaPadrao = 70;

    /// <summary>padrões de hachura do desenho que está sendo feito. Como <see cref="_estilosDeTexto"/>,
    /// um membro estático por ser lido por toda a cadeia encadeada de <c>DrawEntity</c>.</summary>
    [ThreadStatic] private static HatchPatternTable _padroes = new();

    /// <summary>desenho de impressão: nada de molduras da tela.</summary>
    [ThreadStatic] private static bool _paraImpressao;

    /// <summary>os objetos do modelo que pertencem a um elemento são pintados na cor de realce.</summary>
    [ThreadStatic] private static bool _realcarModelo;

    /// <summary>o que o chamador mandou escurecer (por exemplo, objetos que não podem ser usados):
    /// sai em cinza em vez da cor própria.</summary>
    [ThreadStatic] private static Func<NordaVex.Core.Model.Entity, bool>? _apagada;

    /// <summary>o modo de cor da saída atual — <c>Atual</c> quando quem grava não pede outro.</summary>
    [ThreadStatic] private static NordaVex.Core.Output.PlotColorMode _modoDeCor;

    /// <summary>uma imagem grande é reduzida na decodificação — o limite é grande o bastante para a tela.</summary>
    private const int MaximoDePixels = 2048;

    /// <summary>Grava o documento inteiro numa cena. Se <paramref name="apagada"/> vier, as entidades que
    /// ela aponta saem em cinza.</summary>
    public static SKPicture Record(Document doc, bool fundoClaro,
        double unidadesPorMilimetro = 0,
        bool paraImpressao = false,
        bool realcarModelo = false,
        NordaVex.Core.Output.PlotColorMode modoDeCor = NordaVex.Core.Output.PlotColorMode.Cores,
        Func<Entity, bool>? apagada = null)
    {
        // The colour mode and the filter are reset in the finally block, so a caller that throws
        // does not leave black or grey output behind for the next recording on this thread.
        _modoDeCor = modoDeCor;
        _apagada = apagada;
        try { return RecordComModo(doc, fundoClaro, unidadesPorMilimetro, paraImpressao, realcarModelo); }
        finally { _modoDeCor = NordaVex.Core.Output.PlotColorMode.Cores; _apagada = null; }
    }

    /// <summary>Como <see cref="Record"/>, mas gravado em blocos reaproveitáveis (ver <see cref="CenaEmBlocos"/>).</summary>
    public static SKPicture RecordEmBlocos(Document doc, bool fundoClaro, double unidadesPorMilimetro,
        bool realcarModelo, Func<Entity, bool>? apagada, CenaEmBlocos blocos, IReadOnlyCollection<Entity>? mudaram)
    {
        // a prancha é sempre gravada inteira
        if (doc.ActiveLayout is not null)
        {
            blocos.Esquecer();
            return Record(doc, fundoClaro, unidadesPorMilimetro, paraImpressao: false, realcarModelo, apagada: apagada);
        }

        var limites = doc.CalculateBounds();
        var area = limites.TemConteudo
            ? new SKRect((float)limites.MinX, (float)limites.MinY, (float)limites.MaxX, (float)limites.MaxY)
            : new SKRect(-1000, -1000, 1000, 1000);
        // Scales the dashes to the drawing's size. For example, a model 5000 units wide gives 5000
        // / 1000 = 5. The value is held at 1e-6 or more so dash lengths never collapse to zero,
        // and an empty model uses 1.
        var escala = limites.TemConteudo ? Math.Max(Math.Max(limites.Largura, limites.Altura) / 1000, 1e-6) : 1;
        // tudo o que muda o resultado da gravação entra na chave: mudando qualquer um, os blocos guardados não valem mais
        var chaveDaCena = (doc, fundoClaro, unidadesPorMilimetro, realcarModelo, semApagada: apagada is null, escala, area);
        // sem nenhuma indicação do que andou, não há o que confiar.
        if (mudaram is null || !Equals(blocos.Chave, chaveDaCena))
            blocos.Esquecer();
        blocos.Chave = chaveDaCena;
        // o que mudou, por referência
        var mudouM = mudaram is null
            ? new HashSet<Entity>(ReferenceEqualityComparer.Instance)
            : new HashSet<Entity>(mudaram, ReferenceEqualityComparer.Instance);
        // These statics are read all the way down the DrawEntity chain, so they have to be set
        // before any recording. The colour mode is forced to Atual because the block cache key
        // does not include it.
        _modoDeCor = NordaVex.Core.Output.PlotColorMode.Cores;
        _apagada = apagada;
        _estilosDeTexto = doc.TextStyles;
        _padroes = doc.HatchPatterns;
        _paraImpressao = false;
        _realcarModelo = realcarModelo;

        using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0, IsAntialias = true, StrokeCap = SKStrokeCap.Round };
        using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
        using var font = new SKFont(Typeface, 12, 1, 0);

        var estilo = new EstiloDeTraco(doc, unidadesPorMilimetro, escala);
        var achados = new Dictionary<Entity, CenaEmBlocos.Bloco>(ReferenceEqualityComparer.Instance);
        var ordem = new List<SKPicture>();
        blocos.RegravadosNaUltima = 0;
        try
        {
            // blocos de entidades consecutivas, de no máximo 4096 entidades cada
            var objetos = doc.Entities;
            var inicio = 0;
            for (int i = 0; i < objetos.Count; i++)
            {
                // A block closes at the last entity, after any entity for which
                // CenaEmBlocos.FechaDepois says so, or once it holds 4096 entities. Block
                // boundaries therefore depend only on the entity order and those markers, which
                // lets an unchanged run line up with the block recorded last time.
                if (i == objetos.Count - 1 || CenaEmBlocos.FechaDepois(objetos[i]) || i - inicio + 1 >= 4096)
                {
                    var tamanho = i - inicio + 1;
                    var primeira = objetos[inicio];
                    var bloco = blocos.Achar(primeira, objetos, inicio, tamanho, mudouM);
                    if (bloco is null)
                    {
                        using var gravador = new SKPictureRecorder();
                        var c = gravador.BeginRecording(area);
                        var quais = new Entity[tamanho];
                        for (int j = 0; j < tamanho; j++)
                        {
                            var e = objetos[inicio + j];
                            quais[j] = e;
                            estilo.Aplicar(e, stroke);
                            DrawEntity(c, e, stroke, fill, font, fundoClaro);
                        }

                        bloco = new CenaEmBlocos.Bloco(quais, gravador.EndRecording());
                        blocos.RegravadosNaUltima++;
                    }
                    // Each block is registered under its first entity, compared by reference. If
                    // the same entity starts a second block, that block is kept as a separate
                    // Bloco instance and is not stored in achados, so the dictionary holds only
                    // one block per first entity.
                    if (!achados.TryAdd(primeira, bloco)) bloco = new CenaEmBlocos.Bloco(bloco.Objetos, bloco.Cena);
                    ordem.Add(bloco.Cena);
                    inicio = i + 1;
                }
            }
        }
        finally
        {
            // The statics are reset even when drawing throws, so a later Record does not inherit
            // the highlight, the filter or the text styles. The dash is cleared so it does not
            // carry over onto the next use of the stroke.
            _estilosDeTexto = null;
            _paraImpressao = false;
            _realcarModelo = false;
            _apagada = null;
            stroke.PathEffect = null;
        }

        // Blocks not found again in this pass are replaced here by the ones just found or
        // recorded. This only happens after the whole scene has been recorded without an
        // exception.
        blocos.Trocar(achados);
        blocos.BlocosNaUltima = ordem.Count;
        using var recorder = new SKPictureRecorder();
        var canvas = recorder.BeginRecording(area);
        // The final scene only replays the block pictures in document order. Blocks that were
        // reused are therefore not drawn again.
        foreach (var cena in ordem) canvas.DrawPicture(cena);
        var picture = recorder.EndRecording();
        // em modo de prova, a cena em blocos tem de pintar igual à gravada inteira
        if (NordaVex.Core.Spatial.SpatialIndex.ModoDeProva)
            using (var cheia = Record(doc, fundoClaro, unidadesPorMilimetro, paraImpressao: false, realcarModelo, apagada: apagada))
                if (!MesmaImagem(picture, cheia, area))
                    throw new InvalidOperationException("Modo de prova: a cena gravada em blocos não pinta igual à gravada inteira.");
        return picture;
    }

    /// <summary>as duas cenas pintadas numa imagem pequena e comparadas byte a byte.</summary>
    internal static bool MesmaImagem(SKPicture a, SKPicture b, SKRect area)
    {
        const int lado = 320;
        // The larger side of the area is mapped onto 320 pixels. A 2000-unit area gives a factor
        // of 0.16. The 1e-6 floor avoids a division by zero when the area is empty.
        var fator = lado / Math.Max(Math.Max(area.Width, area.Height), 1e-6f);
        var m = SKMatrix.CreateTranslation(-area.Left, -area.Top)
            .PostConcat(SKMatrix.CreateScale(fator, fator));
        return Foto(a, m).AsSpan().SequenceEqual(Foto(b, m));

        static byte[] Foto(SKPicture p, SKMatrix m)
        {
            using var bmp = new SKBitmap(new SKImageInfo(lado, lado, SKColorType.Rgba8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(bmp);
            // Both images start from the same opaque black, so any difference in the bytes comes
            // only from what the pictures paint.
            canvas.Clear(SKColors.Black);
            canvas.SetMatrix(m);
            canvas.DrawPicture(p);
            canvas.Flush();
            return bmp.Bytes;
        }
    }

    private static SKPicture RecordComModo(Document doc, bool fundoClaro,
        double unidadesPorMilimetro, bool paraImpressao, bool realcarModelo)
    {
        if (doc.ActiveLayout is { } prancha)
            return RecordLayout(doc, prancha, fundoClaro, unidadesPorMilimetro, paraImpressao);

        var limites = doc.CalculateBounds();
        var area = limites.TemConteudo
            ? new SKRect((float)limites.MinX, (float)limites.MinY, (float)limites.MaxX, (float)limites.MaxY)
            : new SKRect(-1000, -1000, 1000, 1000);

        using var recorder = new SKPictureRecorder();
        var canvas = recorder.BeginRecording(area);

        var escala = limites.TemConteudo ? Math.Max(Math.Max(limites.Largura, limites.Altura) / 1000, 1e-6) : 1;
        using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0, IsAntialias = true, StrokeCap = SKStrokeCap.Round };
        using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
        using var font = new SKFont(Typeface, 12, 1, 0);
        var estilo = new EstiloDeTraco(doc, unidadesPorMilimetro, escala);
        _estilosDeTexto = doc.TextStyles;
        _padroes = doc.HatchPatterns;
        _paraImpressao = paraImpressao;
        _realcarModelo = realcarModelo;
        try
        {
            foreach (var e in doc.Entities)
            {
                // na impressão, camadas não plotáveis ficam de fora
                if (paraImpressao && !e.Layer.IsPlottable) continue;
                estilo.Aplicar(e, stroke);
                DrawEntity(canvas, e, stroke, fill, font, fundoClaro);
            }
        }
        finally
        {
            _estilosDeTexto = null;
            _paraImpressao = false;
            _realcarModelo = false;
            // o tracejado não pode passar para os desenhos seguintes
            stroke.PathEffect = null;
        }

        return recorder.EndRecording();
    }

    /// <summary>A prancha: a folha de papel desenhada (com o limite de impressão) e, por cima, o que cada
    /// janela do espaço de papel enquadrou do modelo.</summary>
    private static SKPicture RecordLayout(Document doc, Layout prancha, bool fundoClaro,
        double unidadesPorMilimetro, bool paraImpressao)
    {
        // a folha é sempre clara
        fundoClaro = true;
        var limites = doc.CalculateBounds();
        // The recording bounds come from the active layout, which is this sheet: its paper and its
        // entities, with a 50-unit margin on each side. The model's entities are not used for them.
        var area = new SKRect(
            (float)limites.MinX - 50, (float)limites.MinY - 50,
            (float)limites.MaxX + 50, (float)limites.MaxY + 50);

        using var recorder = new SKPictureRecorder();
        var canvas = recorder.BeginRecording(area);
        using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0, IsAntialias = true, StrokeCap = SKStrokeCap.Round };
        using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
        using var font = new SKFont(Typeface, 12, 1, 0);
        _estilosDeTexto = doc.TextStyles;
        _padroes = doc.HatchPatterns;
        _paraImpressao = paraImpressao;
        try
        {
            if (!paraImpressao) DesenharFolha(canvas, prancha, fill, stroke);

            // On the sheet itself, line types are scaled at 1, because paper units are already the
            // unit of the layout.
            var estilo = new EstiloDeTraco(doc, unidadesPorMilimetro, 1);
            foreach (var entidade in prancha.Entities)
            {
                if (entidade is ViewportEntity janela)
                {
                    // Viewports are drawn in the order of the sheet's entities. Sheet geometry
                    // that comes later in that order paints over the model shown through earlier
                    // viewports.
                    DesenharJanela(canvas, doc, janela, fundoClaro, paraImpressao, unidadesPorMilimetro);
                    continue;
                }
                if (paraImpressao && !entidade.Layer.IsPlottable) continue;
                estilo.Aplicar(entidade, stroke);
                DrawEntity(canvas, entidade, stroke, fill, font, fundoClaro);
            }
        }
        finally
        {
            _estilosDeTexto = null;
            _paraImpressao = false;
            stroke.PathEffect = null;
        }
        return recorder.EndRecording();
    }

    /// <summary>O papel na tela: a folha com sombra, a borda e a faixa imprimível tracejada.</summary>
    private static void DesenharFolha(SKCanvas canvas, Layout prancha, SKPaint fill, SKPaint stroke)
    {
        var f = prancha.Papel;
        var r = new SKRect((float)f.MinX, (float)f.MinY, (float)f.MaxX, (float)f.MaxY);
        var deslocamento = (float)Math.Max(prancha.PaperWidth, prancha.PaperHeight) * 0.006f;
        fill.Color = CorDaSombra;
        // The shadow is shifted right and downward in Y-up drawing coordinates. For a 420-wide
        // sheet the offset is 420 × 0.006 ≈ 2.5 units.
        canvas.DrawRect(new SKRect(r.Left + deslocamento, r.Top - deslocamento, r.Right + deslocamento, r.Bottom - deslocamento), fill);
        fill.Color = CorDaFolha;
        canvas.DrawRect(r, fill);
        stroke.Color = CorDaMargem;
        stroke.StrokeWidth = 0;
        stroke.PathEffect = null;
        canvas.DrawRect(r, stroke);

        var imprimivel = prancha.AreaImprimivel;
        if (!imprimivel.TemConteudo) return;
        // The printable area is dashed in proportion to the paper width. For 420, that gives
        // dashes of about 4.7 units and gaps of 3 units.
        using var tracejado = SKPathEffect.CreateDash([(float)prancha.PaperWidth / 90, (float)prancha.PaperWidth / 140], 0);
        stroke.PathEffect = tracejado;
        canvas.DrawRect(new SKRect((float)imprimivel.MinX, (float)imprimivel.MinY, (float)imprimivel.MaxX, (float)imprimivel.MaxY), stroke);
        stroke.PathEffect = null;
    }

    /// <summary>Cada janela pinta o modelo na sua escala, girado e centrado na vista, recortado pelo
    /// próprio retângulo. Camadas congeladas na janela e o que fica fora do trecho do modelo não são
    /// desenhados. Fora da impressão, a moldura da janela sai por cima.</summary>
    private static void DesenharJanela(SKCanvas canvas, Document doc, ViewportEntity janela, bool fundoClaro,
        bool paraImpressao, double unidadesDePapelPorMilimetro)
    {
        var area = new SKRect((float)janela.MinX, (float)janela.MinY, (float)janela.MaxX, (float)janela.MaxY);
        if (janela.IsOn)
        {
            // Everything the viewport paints is clipped to its rectangle and undone by the Restore
            // below, so the viewport's transform never reaches later sheet entities.
            canvas.Save();
            canvas.ClipRect(area);
            var escala = (float)janela.Escala;
            canvas.Translate((float)janela.Center.X, (float)janela.Center.Y);
            canvas.Scale(escala, escala);
            // The canvas rotates by the negative of Giro, so the model appears turned the opposite
            // way on the sheet.
            if (janela.Giro != 0) canvas.RotateRadians((float)-janela.Giro);
            canvas.Translate((float)-janela.ViewCenter.X, (float)-janela.ViewCenter.Y);

            // a espessura e o tracejado são dados em unidades de papel: dentro da janela, divididos pela escala
            using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0, IsAntialias = true, StrokeCap = SKStrokeCap.Round };
            using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
            using var font = new SKFont(Typeface, 12, 1, 0);
            // Paper units per model unit. A scale of 0.02 gives 50, so the line widths and dashes,
            // which are given in paper units, keep their size on the sheet. A scale at or near
            // zero falls back to 1.
            var unidadesPorMm = escala > 1e-12 ? 1 / (double)escala : 1;
            var estilo = new EstiloDeTraco(doc, unidadesDePapelPorMilimetro * unidadesPorMm, unidadesPorMm);
            var congeladas = janela.CamadasCongeladas;
            var trecho = janela.TrechoDoModelo;
            foreach (var entidade in doc.ModelEntities)
            {
                if (paraImpressao && !entidade.Layer.IsPlottable) continue;
                // Frozen layers are compared by layer name. The Count check avoids the lookup when
                // nothing is frozen.
                if (congeladas.Count > 0 && congeladas.Contains(entidade.Layer.Name)) continue;
                if (ForaDoTrecho(entidade, trecho)) continue;
                estilo.Aplicar(entidade, stroke);
                DrawEntity(canvas, entidade, stroke, fill, font, fundoClaro);
            }
            stroke.PathEffect = null;
            canvas.Restore();
        }

        if (paraImpressao) return;
        using var moldura = new SKPaint { Style = SKPaintStyle.Stroke, Color = CorDaMolduraDaJanela, StrokeWidth = 0, IsAntialias = true };
        canvas.DrawRect(area, moldura);
    }

    /// <summary>O que claramente não toca o trecho do modelo visto pela janela. O que não tem caixa
    /// continua sendo desenhado; o clip da janela corta o excedente.</summary>
    private static bool ForaDoTrecho(Entity e, BoundingBox trecho)
    {
        // sem um trecho definido, todo o modelo sai
        if (!trecho.TemConteudo) return false;
        // Entities with no extent are never skipped here. The viewport clip still trims them.
        var caixa = BoundingBox.Vazia;
        e.ExpandBounds(ref caixa);
        if (!caixa.TemConteudo) return false;
        // Only a box that lies entirely on one side of the view excerpt is dropped. A box that
        // touches the edge still gets drawn.
        return caixa.MaxX < trecho.MinX || caixa.MinX > trecho.MaxX || caixa.MaxY < trecho.MinY || caixa.MinY > trecho.MaxY;
    }

    /// <summary>a fonte do estilo — vazia ou desconhecida é a padrão da tela</summary>
    private static SKTypeface ObterFonte(string nomeDoEstilo)
    {
        // An unknown style, or one without a render font, falls back to the default typeface.
        var nome = _estilosDeTexto?.Get(nomeDoEstilo)?.RenderFontName ?? "";
        if (string.IsNullOrWhiteSpace(nome)) return Typeface;

        lock (FontesEmCache)
        {
            if (FontesEmCache.TryGetValue(nome, out var tf)) return tf;
            // A family that cannot be resolved is also cached as the default typeface, so it is
            // not looked up again on every text.
            return FontesEmCache[nome] = SKTypeface.FromFamilyName(nome) ?? Typeface;
        }
    }

    private static TextStyle? EstiloDe(string nome) => _estilosDeTexto?.Get(nome);

    /// <summary>Cor de um objeto neste fundo: passa pelo contraste (ver <see cref="ColorRgb.ContrastAgainst"/>)
    /// e, conforme o modo de cor atual, vira preto ou tom de cinza.</summary>
    public static SKColor ResolveDisplayColor(ColorRgb cor, bool fundoClaro)
    {
        var visivel = cor.ContrastAgainst(fundoClaro);
        switch (_modoDeCor)
        {
            case PlotColorMode.PretoEBranco:
                return SKColors.Black;
            case PlotColorMode.TonsDeCinza:
                // Rec. 601 luma darkened by 20%. White gives 255 × 0.8 = 204, so nothing light
                // stays pure white on paper.
                var y = (byte)Math.Clamp((0.299 * visivel.R + 0.587 * visivel.G + 0.114 * visivel.B) * 0.8, 0, 255);
                return new SKColor(y, y, y);
            default:
                return new SKColor(visivel.R, visivel.G, visivel.B);
        }
    }

    /// <summary>
    /// Desenha uma entidade inteira numa só cor e espessura, por cima do que já está pintado
    /// (ver <see cref="DrawEntityComCor"/>), mesmo que a camada dela esteja escondida.
    /// </summary>
    public static void DrawHighlighted(SKCanvas canvas, Entity entidade, SKColor cor, float espessura)
    {
        using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = espessura, Color = cor, IsAntialias = true };
        using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true, Color = cor };
        using var font = new SKFont(Typeface, 12, 1, 0);

        // a camada é tornada visível só durante o desenho do realce
        bool visivelAntes = entidade.Layer.IsVisible;
        // The layer flag is changed on the shared layer object and restored in finally. During
        // this call, anything else reading IsVisible sees true.
        entidade.Layer.IsVisible = true;
        try { DrawEntityComCor(canvas, entidade, stroke, fill, font, cor); }
        finally { entidade.Layer.IsVisible = visivelAntes; }
    }

    /// <summary>Reta ilimitada (e semirreta), alargada até cobrir toda a área visível
    /// (ver <see cref="XLineEntity"/>).</summary>
    private static void DesenharRetaInfinita(SKCanvas c, XLineEntity x, SKPaint stroke)
    {
        var clip = c.LocalClipBounds;
        if (clip.IsEmpty) return;

        double cx = (clip.Left + clip.Right) / 2, cy = (clip.Top + clip.Bottom) / 2;
        double diagonal = Math.Sqrt(clip.Width * clip.Width + clip.Height * clip.Height);
        // The distance from the origin to the clip centre, plus the clip diagonal, puts both
        // endpoints outside the visible area wherever the origin lies. A ray starts at t = 0, so
        // it runs only forward along Direction.
        double distanciaParaLonge = Math.Sqrt((cx - x.Origin.X) * (cx - x.Origin.X) + (cy - x.Origin.Y) * (cy - x.Origin.Y)) + diagonal;

        double t0 = x.IsRay ? 0 : -distanciaParaLonge;
        double t1 = distanciaParaLonge;
        c.DrawLine((float)(x.Origin.X + x.Direction.X * t0), (float)(x.Origin.Y + x.Direction.Y * t0),
                   (float)(x.Origin.X + x.Direction.X * t1), (float)(x.Origin.Y + x.Direction.Y * t1), stroke);
    }

    /// <summary>Desenha a entidade toda numa só cor, sem passar pela camada nem pelo modo de cor.
    /// Os objetos de um bloco (ver <see cref="InsertEntity"/>) passam de novo por aqui; uma imagem sai só
    /// como a moldura.</summary>
    private static void DrawEntityComCor(SKCanvas c, Entity e, SKPaint stroke, SKPaint fill, SKFont font, SKColor cor)
    {
        switch (e)
        {
            case LineEntity l: c.DrawLine((float)l.Start.X, (float)l.Start.Y, (float)l.End.X, (float)l.End.Y, stroke); break;
            case CircleEntity cc: c.DrawCircle((float)cc.Center.X, (float)cc.Center.Y, (float)cc.Radius, stroke); break;
            case ArcEntity a: DrawArc(c, a, stroke); break;
            case PolylineEntity p: DrawPolyline(c, p, stroke); break;
            // A hatch in the highlight is filled at alpha 90 of 255, so what lies under it stays
            // visible.
            case HatchEntity h: DrawHatch(c, h, fill, cor.WithAlpha(90)); break;
            case ImageEntity im: DesenharMolduraDaImagem(c, im, stroke); break; // só a moldura da imagem
            case DimensionEntity d: DrawDimension(c, d, stroke, fill, font, cor); break;
            case RadialDimensionEntity r: DrawRadial(c, r, stroke, fill, font, cor); break;
            case AngularDimensionEntity a: DrawAngular(c, a, stroke, fill, font, cor); break;
            case LeaderEntity l: DrawLeader(c, l, stroke, fill, font, cor); break;
            case TextEntity t: DrawText(c, t, fill, font, cor); break;
            case PointEntity p: c.DrawPoint((float)p.Position.X, (float)p.Position.Y, stroke); break;
            case XLineEntity x: DesenharRetaInfinita(c, x, stroke); break;
            case ViewportEntity vp: c.DrawRect(new SKRect((float)vp.MinX, (float)vp.MinY, (float)vp.MaxX, (float)vp.MaxY), stroke); break;
            case InsertEntity ins: // os objetos do bloco na posição, giro e escala da inserção; os atributos com o valor preenchido
                c.Save();
                c.Translate((float)ins.Position.X, (float)ins.Position.Y);
                c.RotateDegrees((float)(ins.Rotation * 180 / Math.PI));
                c.Scale((float)ins.ScaleX, (float)ins.ScaleY);
                c.Translate((float)-ins.Block.BasePoint.X, (float)-ins.Block.BasePoint.Y);
                foreach (var filho in ins.Block.Entities)
                    if (filho is AttributeDefinitionEntity campo)
                        DesenharCampoDestacado(c, campo, ins.ValorDe(campo), fill, font, cor);
                    else
                        DrawEntityComCor(c, filho, stroke, fill, font, cor);
                c.Restore();
                break;
        }
    }

    private static void DrawEntity(SKCanvas c, Entity e, SKPaint stroke, SKPaint fill, SKFont font, bool fundoClaro)
    {
        // An entity on a hidden layer is skipped. Entities inside a block are checked against
        // their own layer when DrawInsert reaches them.
        if (!e.Layer.IsVisible) return;
        var visivel = ResolveDisplayColor(e.Color, fundoClaro);
        // o que o chamador mandou apagar sai em cinza, conforme o fundo
        var desligada = _apagada?.Invoke(e) ?? false;
        // A greyed-out entity overrides both the highlight and the colour mode: light grey on a
        // light background, dark grey on a dark one.
        var cor = desligada ? (fundoClaro ? new SKColor(180, 180, 180) : new SKColor(90, 94, 102))
            // objetos do modelo que pertencem a um elemento saem na cor de realce, quando pedido
            : _realcarModelo && e.OwnerElement.HasValue ? CorDoRealceDoModelo
            : visivel;
        stroke.Color = cor;

        switch (e)
        {
            case LineEntity l:
                c.DrawLine((float)l.Start.X, (float)l.Start.Y, (float)l.End.X, (float)l.End.Y, stroke);
                break;
            case CircleEntity cc:
                c.DrawCircle((float)cc.Center.X, (float)cc.Center.Y, (float)cc.Radius, stroke);
                break;
            case ArcEntity a: DrawArc(c, a, stroke); break;
            case PolylineEntity p: DrawPolyline(c, p, stroke); break;
            case HatchEntity h: DrawHatch(c, h, fill, cor); break;
            case DimensionEntity d: DrawDimension(c, d, stroke, fill, font, cor); break;
            case RadialDimensionEntity r: DrawRadial(c, r, stroke, fill, font, cor); break;
            case AngularDimensionEntity a: DrawAngular(c, a, stroke, fill, font, cor); break;
            case LeaderEntity l: DrawLeader(c, l, stroke, fill, font, cor); break;
            case TextEntity t: DrawText(c, t, fill, font, cor); break;
            case PointEntity p: c.DrawPoint((float)p.Position.X, (float)p.Position.Y, stroke); break;
            case XLineEntity x: DesenharRetaInfinita(c, x, stroke); break;
            case ImageEntity img: DrawImage(c, img, stroke, fill, font, cor); break;
            case ViewportEntity vp: c.DrawRect(new SKRect((float)vp.MinX, (float)vp.MinY, (float)vp.MaxX, (float)vp.MaxY), stroke); break;
            case InsertEntity ins: DrawInsert(c, ins, stroke, fill, font, fundoClaro); break;
        }
    }

    /// <summary>Cotação: as duas linhas de chamada, a linha de cota, as pontas e o texto calculado.</summary>
    private static void DrawDimension(SKCanvas c, DimensionEntity d, SKPaint stroke, SKPaint fill, SKFont font, SKColor cor)
    {
        var g = d.BuildGeometry();
        c.DrawLine((float)g.ChamadaUmInicio.X, (float)g.ChamadaUmInicio.Y, (float)g.ChamadaUmFim.X, (float)g.ChamadaUmFim.Y, stroke);
        c.DrawLine((float)g.ChamadaDoisInicio.X, (float)g.ChamadaDoisInicio.Y, (float)g.ChamadaDoisFim.X, (float)g.ChamadaDoisFim.Y, stroke);
        c.DrawLine((float)g.LinhaInicio.X, (float)g.LinhaInicio.Y, (float)g.LinhaFim.X, (float)g.LinhaFim.Y, stroke);

        fill.Color = cor;
        // ponta inclinada (ver ArrowStyle.Obliquo): um traço curto, mais grosso que o da cota
        var pincelDaFlecha = stroke;
        SKPaint? deFlecha = null;
        if (d.Arrow == ArrowStyle.Obliquo)
        {
            deFlecha = stroke.Clone();
            deFlecha.StrokeWidth = (float)Math.Max(stroke.StrokeWidth * 2.2, d.ArrowSize * 0.09);
            deFlecha.StrokeCap = SKStrokeCap.Round;
            pincelDaFlecha = deFlecha;
        }
        DrawArrow(c, g.LinhaInicio, g.LinhaFim, d.ArrowSize, fill, d.Arrow, pincelDaFlecha);
        DrawArrow(c, g.LinhaFim, g.LinhaInicio, d.ArrowSize, fill, d.Arrow, pincelDaFlecha);
        deFlecha?.Dispose();

        // o texto foi afastado à mão: um traço do meio da cota até perto do texto
        if (d.TextoManual is { } posicaoManual)
        {
            var noMeio = g.LinhaInicio.MidPoint(g.LinhaFim);
            var naCota = GeometryUtils.ClosestPointOnSegment(posicaoManual, g.LinhaInicio, g.LinhaFim);
            // The connecting line is drawn only when the text is more than 2.2 text heights away
            // from the dimension line. It stops 0.8 text heights short of the text, measured along
            // the line from the midpoint.
            if (posicaoManual.DistanceTo(naCota) > d.TextHeight * 2.2)
            {
                var dx = posicaoManual.X - noMeio.X;
                var dy = posicaoManual.Y - noMeio.Y;
                var tamanho = Math.Sqrt(dx * dx + dy * dy);
                var folga = d.TextHeight * 0.8;
                c.DrawLine((float)noMeio.X, (float)noMeio.Y,
                    (float)(posicaoManual.X - dx / tamanho * folga), (float)(posicaoManual.Y - dy / tamanho * folga), stroke);
            }
        }

        // Font size is 1.35 times the text height. The same factor is used for every text here, so
        // text heights in the drawing convert the same way everywhere.
        font.Size = (float)(d.TextHeight * 1.35);
        var texto = d.DisplayText;
        var largura = font.MeasureText(texto);
        c.Save();
        c.Translate((float)g.TextoPosicao.X, (float)g.TextoPosicao.Y);
        c.RotateDegrees((float)(g.TextoAngulo * 180 / Math.PI));
        c.Scale(1, -1); // pintado no eixo Y para cima
        // The text is centred on its position horizontally, and its baseline is offset half a text
        // height from it.
        c.DrawText(texto, -largura / 2f, (float)(d.TextHeight / 2), SKTextAlign.Left, font, fill);
        c.Restore();
    }

    // cota de raio (ver <see cref="RadialDimensionEntity"/>): um traço do ponto inicial até o texto,
    // uma seta na borda e o número
    private static void DrawRadial(SKCanvas c, RadialDimensionEntity r,
        SKPaint stroke, SKPaint fill, SKFont font, SKColor cor)
    {
        var g = r.PontoInicial;
        var borda = r.PontoNaBorda;
        var texto = r.PontoDoTexto;
        c.DrawLine((float)g.X, (float)g.Y, (float)texto.X, (float)texto.Y, stroke);
        fill.Color = cor;
        DrawArrow(c, borda, g, r.ArrowSize, fill);
        DesenharNumero(c, r.DisplayText, texto, r.TextHeight, r.Angle, fill, font);
    }

    // cota angular (ver <see cref="AngularDimensionEntity"/>): os dois raios do vértice + o arco (sempre o
    // menor dos dois ângulos) + o texto
    private static void DrawAngular(SKCanvas c, AngularDimensionEntity a,
        SKPaint stroke, SKPaint fill, SKFont font, SKColor cor)
    {
        var raioDosRaios = a.ArcRadius * 1.15;
        c.DrawLine((float)a.Vertex.X, (float)a.Vertex.Y,
                   (float)GeometryUtils.PointOnCircle(a.Vertex, raioDosRaios, a.StartAngle).X,
                   (float)GeometryUtils.PointOnCircle(a.Vertex, raioDosRaios, a.StartAngle).Y, stroke);
        c.DrawLine((float)a.Vertex.X, (float)a.Vertex.Y,
                   (float)GeometryUtils.PointOnCircle(a.Vertex, raioDosRaios, a.EndAngle).X,
                   (float)GeometryUtils.PointOnCircle(a.Vertex, raioDosRaios, a.EndAngle).Y, stroke);

        // o arco mede o menor dos dois ângulos
        var sweep = GeometryUtils.NormalizeAngle(a.EndAngle - a.StartAngle);
        var inicio = a.StartAngle;
        // Keeps the smaller angle. For example, a sweep of 300° becomes a 60° arc starting at
        // EndAngle.
        if (sweep > Math.PI) { inicio = a.EndAngle; sweep = (Math.PI * 2) - sweep; }

        var limites = new SKRect(
            (float)(a.Vertex.X - a.ArcRadius), (float)(a.Vertex.Y - a.ArcRadius),
            (float)(a.Vertex.X + a.ArcRadius), (float)(a.Vertex.Y + a.ArcRadius));
        var arco = new SKPathBuilder();
        arco.ArcTo(limites, (float)(inicio * 180 / Math.PI), (float)(sweep * 180 / Math.PI), true);
        using var path = arco.Detach();
        c.DrawPath(path, stroke);

        fill.Color = cor;
        DesenharNumero(c, a.DisplayText, a.PontoDoTexto, a.TextHeight, 0, fill, font);
    }

    private static void DrawLeader(SKCanvas c, LeaderEntity l, SKPaint stroke, SKPaint fill, SKFont font, SKColor cor)
    {
        if (l.Points.Count < 2) return;
        for (int i = 0; i < l.Points.Count - 1; i++)
            c.DrawLine((float)l.Points[i].X, (float)l.Points[i].Y, (float)l.Points[i + 1].X, (float)l.Points[i + 1].Y, stroke);
        fill.Color = cor;
        DrawArrow(c, l.Points[0], l.Points[1], l.ArrowSize, fill);
        if (!string.IsNullOrWhiteSpace(l.Text))
            DesenharNumero(c, l.Text, l.PontoDoTexto, l.TextHeight, 0, fill, font, centrado: false);
    }

    /// <summary>Um texto curto posicionado e girado, nunca de cabeça para baixo (pintado no eixo Y para
    /// cima, com <c>Scale(1, -1)</c>).</summary>
    /// <param name="centrado">
    /// <see langword="true"/> para um texto centrado no ponto (o número de uma cota);
    /// <c>false</c> para o texto da guia, que começa no ponto.
    /// </param>
    private static void DesenharNumero(SKCanvas c, string texto, NordaVex.Core.Geometry.Point2 posicao, double altura, double angulo,
        SKPaint fill, SKFont font, bool centrado = true)
    {
        if (string.IsNullOrWhiteSpace(texto)) return;
        font.Size = (float)(altura * 1.35);
        var largura = font.MeasureText(texto);
        var rotacao = Math.Atan2(Math.Sin(angulo), Math.Cos(angulo));
        // Angles that would read upside down are turned by 180°. For example, 120° becomes −60°,
        // so the text always runs left to right.
        if (rotacao > Math.PI / 2 || rotacao < -Math.PI / 2) rotacao = Math.Atan2(Math.Sin(rotacao + Math.PI), Math.Cos(rotacao + Math.PI));

        c.Save();
        c.Translate((float)posicao.X, (float)posicao.Y);
        c.RotateDegrees((float)(rotacao * 180 / Math.PI));
        c.Scale(1, -1);
        c.DrawText(texto, centrado ? -largura / 2 : 0, 0, SKTextAlign.Left, font, fill);
        c.Restore();
    }

    /// <summary>
    /// Ponta de cota/guia conforme <paramref name="estilo"/> (ver <see cref="ArrowStyle"/>): seta cheia,
    /// traço inclinado, ponto ou nada. Com <paramref name="tamanho"/> ≤ 0 ou pontos coincidentes, nenhuma ponta.
    /// </summary>
    private static void DrawArrow(SKCanvas c, Point2 ponta, Point2 oposta, double tamanho, SKPaint fill,
        ArrowStyle estilo = ArrowStyle.Fechada, SKPaint? stroke = null)
    {
        double dx = oposta.X - ponta.X, dy = oposta.Y - ponta.Y;
        double dist = Math.Sqrt(dx * dx + dy * dy);
        if (dist < 1e-12 || tamanho <= 0 || estilo == ArrowStyle.Nenhuma) return;
        double ux = dx / dist, uy = dy / dist;

        if (estilo == ArrowStyle.Obliquo)
        {
            // um traço a 45° da cota, do tamanho de uma seta, centrado na ponta
            double meio = tamanho * 0.5;
            // For a direction (1, 0), this gives (meio, −meio): a stroke at 45° across the end of
            // the line, with a total length of the arrow size × √2 / 2 on each side.
            double ex = (ux + uy) * meio, ey = (uy - ux) * meio;
            var pincel = stroke ?? fill;
            c.DrawLine((float)(ponta.X - ex), (float)(ponta.Y - ey), (float)(ponta.X + ex), (float)(ponta.Y + ey), pincel);
            return;
        }

        if (estilo == ArrowStyle.Ponto)
        {
            c.DrawCircle((float)ponta.X, (float)ponta.Y, (float)(tamanho * 0.28), fill);
            return;
        }

        // The arrowhead is a triangle with its tip at ponta and its base at one size along the
        // line toward oposta. The base is 0.56 × size wide.
        double meia = tamanho * 0.28;
        double px = -uy, py = ux; // vetor perpendicular unitário
        var seta = new SKPathBuilder();
        seta.MoveTo((float)ponta.X, (float)ponta.Y);
        seta.LineTo((float)(ponta.X + ux * tamanho + px * meia), (float)(ponta.Y + uy * tamanho + py * meia));
        seta.LineTo((float)(ponta.X + ux * tamanho - px * meia), (float)(ponta.Y + uy * tamanho - py * meia));
        seta.Close();
        using var path = seta.Detach();
        c.DrawPath(path, fill);
    }

    private static void DrawArc(SKCanvas c, ArcEntity a, SKPaint stroke)
    {
        var limites = new SKRect((float)(a.Center.X - a.Radius), (float)(a.Center.Y - a.Radius), (float)(a.Center.X + a.Radius), (float)(a.Center.Y + a.Radius));
        double sweepRad = a.EndAngle - a.StartAngle;
        // A sweep of zero or less has a full turn added, so equal start and end angles draw a full
        // circle.
        if (sweepRad <= 0) sweepRad += 2 * Math.PI;
        // um arco de volta inteira sai como círculo
        if (sweepRad >= 2 * Math.PI - 1e-9) { c.DrawCircle(limites.MidX, limites.MidY, (float)a.Radius, stroke); return; }
        var arco = new SKPathBuilder();
        arco.ArcTo(limites, (float)(a.StartAngle * 180 / Math.PI), (float)(sweepRad * 180 / Math.PI), true);
        using var path = arco.Detach();
        c.DrawPath(path, stroke);
    }

    private static void DrawPolyline(SKCanvas c, PolylineEntity p, SKPaint stroke)
    {
        if (p.Vertices.Count < 2) return;
        var path = new SKPathBuilder();
        path.MoveTo((float)p.Vertices[0].Point.X, (float)p.Vertices[0].Point.Y);
        // A closed polyline has one extra segment, from the last vertex back to the first, which
        // takes the bulge of the last vertex.
        int segmentos = p.IsClosed ? p.Vertices.Count : p.Vertices.Count - 1;
        for (int i = 0; i < segmentos; i++)
        {
            var a = p.Vertices[i];
            var b = p.Vertices[(i + 1) % p.Vertices.Count];
            if (Math.Abs(a.Bulge) < 1e-12) path.LineTo((float)b.Point.X, (float)b.Point.Y);
            else
            {
                // segmento em arco, definido pelo bulge do vértice inicial (ver <see cref="BulgeArc"/>)
                var arco = BulgeArc.From(a.Point, b.Point, a.Bulge);
                var limites = new SKRect((float)(arco.Center.X - arco.Radius), (float)(arco.Center.Y - arco.Radius), (float)(arco.Center.X + arco.Radius), (float)(arco.Center.Y + arco.Radius));
                path.ArcTo(limites, (float)(arco.StartAngle * 180 / Math.PI), (float)(arco.SweepAngle * 180 / Math.PI), false);
            }
        }
        using var pronto = path.Detach();
        c.DrawPath(pronto, stroke);
    }

    /// <summary>Hachura: sólida na <paramref name="cor"/>; com padrão, as linhas do padrão (do arquivo ou
    /// da tabela); sem linhas, um preenchimento translúcido (<see cref="AlfaPadrao"/>).</summary>
    private static void DrawHatch(SKCanvas c, HatchEntity h, SKPaint fill, SKColor cor)
    {
        var path = new SKPathBuilder();
        // Even-odd filling turns inner loops into holes without depending on their winding
        // direction.
        path.FillType = SKPathFillType.EvenOdd;
        foreach (var loop in h.Loops)
        {
            // Loops with fewer than three points enclose no area and are left out.
            if (loop.Count < 3) continue;
            path.MoveTo((float)loop[0].X, (float)loop[0].Y);
            for (int i = 1; i < loop.Count; i++) path.LineTo((float)loop[i].X, (float)loop[i].Y);
            path.Close();
        }
        using var limite = path.Detach();
        if (limite.IsEmpty) return;

        if (h.IsSolid)
        {
            fill.Color = cor;
            c.DrawPath(limite, fill);
            return;
        }

        List<(Point2, Point2)>? linhas = null;
        if (h.PatternName is not null || h.LinhasDoArquivo is { Count: > 0 })
        {
            if (h.LinhasDoArquivo is { Count: > 0 } soDoArquivo)
            {
                // Pattern lines read from the file are generated at scale 1 and angle 0, not at
                // the entity's PatternScale and PatternAngle.
                var doArquivo = new HatchPattern { Name = h.PatternName ?? "_ARQUIVO" };
                doArquivo.Lines.AddRange(soDoArquivo);
                linhas = HatchLineBuilder.Gerar(doArquivo, h.Loops, 1, 0);
            }
            else
            {
                linhas = HatchLineBuilder.Gerar((_padroes ??= new()).Get(h.PatternName), h.Loops, h.PatternScale, h.PatternAngle);
            }
        }
        if (linhas is { Count: > 0 })
        {
            // as linhas do padrão, já recortadas pelo contorno
            using var pincel = new SKPaint { Style = SKPaintStyle.Stroke, Color = cor, StrokeWidth = 0, IsAntialias = true };
            foreach (var (a, b) in linhas)
                c.DrawLine((float)a.X, (float)a.Y, (float)b.X, (float)b.Y, pincel);
            return;
        }

        // A hatch with no pattern lines, whether it has an unknown name or no name, falls back to
        // a translucent fill: 70 of 255.
        fill.Color = cor.WithAlpha(AlfaPadrao);
        c.DrawPath(limite, fill);
    }

    /// <summary>A imagem do disco, já decodificada e guardada pela chave do arquivo: <c>null</c> quando o
    /// arquivo sumiu ou não é o que diz ser (ver <see cref="DesenharImagemAusente"/>).</summary>
    private static SKImage? ObterImagem(ImageDefinition definicao)
    {
        if (definicao.ResolvedPath is not { } caminho) return null;
        var chave = definicao.ChaveDoArquivo;
        lock (ImagensEmCache)
        {
            // A file that failed to load is cached as null too, so it is not retried until the
            // cache is cleared.
            if (ImagensEmCache.TryGetValue(chave, out var jaDecodificada)) return jaDecodificada;

            var imagem = definicao.IsPdf ? PdfRaster.Rasterizar(caminho, definicao.PageNumber, MaximoDePixels) : CarregarImagem(caminho);
            // no teto do cache, sai primeiro o que foi decodificado mais cedo
            if (OrdemDoCache.Count >= MaximoDeImagensEmCache)
            {
                // Eviction is first in, first out. A cache hit does not move the key to the end,
                // so an image in frequent use is still evicted once 24 newer ones have been
                // decoded.
                var maisAntiga = OrdemDoCache[0];
                OrdemDoCache.RemoveAt(0);
                if (ImagensEmCache.Remove(maisAntiga, out var largada)) largada?.Dispose();
            }
            ImagensEmCache[chave] = imagem;
            OrdemDoCache.Add(chave);
            return imagem;
        }
    }

    /// <summary>Uma imagem do disco, reduzida na decodificação quando o maior lado passaria de
    /// <see cref="MaximoDePixels"/>. Nunca estoura: um arquivo que não é imagem devolve <c>null</c>.</summary>
    private static SKImage? CarregarImagem(string caminho)
    {
        try
        {
            using var bitmap = SKBitmap.Decode(caminho);
            if (bitmap is null) return null;
            var lado = Math.Max(bitmap.Width, bitmap.Height);
            if (lado <= MaximoDePixels) return SKImage.FromBitmap(bitmap);
            var fator = (double)MaximoDePixels / lado;
            // Both sides are reduced by the same factor. For example, 4096 × 3000 becomes 2048 ×
            // 1500, and each side is at least 1 pixel.
            using var reduzida = bitmap.Resize(new SKImageInfo(Math.Max(1, (int)(bitmap.Width * fator)), Math.Max(1, (int)(bitmap.Height * fator))), new SKSamplingOptions(SKFilterMode.Linear));
            return SKImage.FromBitmap(reduzida ?? bitmap);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Solta as imagens decodificadas do cache.</summary>
    public static void LimparCacheDeImagens()
    {
        lock (ImagensEmCache)
        {
            foreach (var imagem in ImagensEmCache.Values) imagem?.Dispose();
            ImagensEmCache.Clear();
            OrdemDoCache.Clear();
        }
    }

    /// <summary>A imagem de <paramref name="img"/> dentro da caixa dela, com o recorte e o
    /// brilho/contraste; a que não se acha vira o retângulo tracejado com o nome (fora da impressão).</summary>
    /// <param name="cor">a cor do objeto, usada no aviso de imagem ausente.</param>
    private static void DrawImage(SKCanvas c, ImageEntity img, SKPaint stroke, SKPaint fill, SKFont font, SKColor cor)
    {
        var imagem = img.ShowImage ? ObterImagem(img.Definition) : null;
        if (imagem is null)
        {
            if (!_paraImpressao) DesenharImagemAusente(c, img, stroke, fill, font, cor);
            return;
        }

        c.Save();
        try
        {
            // o recorte primeiro, no espaço do desenho
            if (img.IsClipped && img.ContornoDoRecorte() is { Count: >= 3 } contorno)
            {
                var recorte = new SKPathBuilder();
                recorte.MoveTo((float)contorno[0].X, (float)contorno[0].Y);
                for (int i = 1; i < contorno.Count; i++) recorte.LineTo((float)contorno[i].X, (float)contorno[i].Y);
                recorte.Close();
                using var path = recorte.Detach();
                c.ClipPath(path, SKClipOperation.Intersect, true);
            }

            var altura = (float)img.PixelHeight;
            // Maps image pixels onto the drawing. Pixel (0, 0), which is the top row, lands at
            // Position + V × PixelHeight, and rows run down along −V. This makes an image stored
            // top-down appear upright with Y pointing up.
            var matriz = new SKMatrix((float)img.U.X, -(float)img.V.X, (float)(img.Position.X + img.V.X * altura),
                (float)img.U.Y, -(float)img.V.Y, (float)(img.Position.Y + img.V.Y * altura), 0, 0, 1);
            c.Concat(ref matriz);

            using var pincel = new SKPaint { IsAntialias = true };
            AplicarBrilhoEContraste(img, pincel);
            c.DrawImage(imagem, new SKRect(0, 0, (float)img.PixelWidth, altura), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), pincel);
        }
        finally
        {
            c.Restore();
        }

        // a moldura não sai na impressão
        if (!_paraImpressao) DesenharMolduraDaImagem(c, img, stroke);
    }

    /// <summary>
    /// <see cref="ImageEntity.Fade"/> torna a imagem transparente; <see cref="ImageEntity.Brightness"/> e
    /// <see cref="ImageEntity.Contrast"/> viram uma função por canal (<c>x * a + b</c>) na matriz de cor.
    /// Os valores 50 são os neutros e não custam nada.
    /// </summary>
    private static void AplicarBrilhoEContraste(ImageEntity img, SKPaint pincel)
    {
        // Fade is a percentage that becomes the paint's alpha. For example, a fade of 40 gives 255
        // − 102 = 153.
        if (img.Fade > 0) pincel.Color = SKColors.Black.WithAlpha((byte)(255 - img.Fade * 255 / 100));
        if (img.Brightness == 50 && img.Contrast == 50) return;
        var escala = img.Contrast / 50f;
        var desvio = (img.Brightness - 50) / 50f;
        // Contrast scales each channel around mid-grey, and brightness shifts it. For a contrast
        // of 75 and a brightness of 50, the scale is 1.5 and the bias is −0.25 (offsets are in the
        // 0..1 range), so 128 maps to about 128 while the extremes spread apart.
        var bias = 0.5f - 0.5f * escala + desvio;
        pincel.ColorFilter = SKColorFilter.CreateColorMatrix(
        [
            escala, 0, 0, 0, bias,
            0, escala, 0, 0, bias,
            0, 0, escala, 0, bias,
            0, 0, 0, 1, 0,
        ]);
    }

    /// <summary>A moldura pelos quatro cantos da imagem (ver <see cref="ImageEntity.Cantos"/>).</summary>
    private static void DesenharMolduraDaImagem(SKCanvas c, ImageEntity img, SKPaint stroke)
    {
        var cantos = img.Cantos;
        var caixa = new SKPathBuilder();
        caixa.MoveTo((float)cantos[0].X, (float)cantos[0].Y);
        for (int i = 1; i < 4; i++) caixa.LineTo((float)cantos[i].X, (float)cantos[i].Y);
        caixa.Close();
        using var path = caixa.Detach();
        c.DrawPath(path, stroke);
    }

    /// <summary>A moldura da imagem em traçado tracejado, e o nome dentro dela: o que aparece no lugar de
    /// uma imagem que não pôde ser carregada.</summary>
    private static void DesenharImagemAusente(SKCanvas c, ImageEntity img, SKPaint stroke, SKPaint fill, SKFont font, SKColor cor)
    {
        // The caller's dash is put back before the name is drawn, so only the frame is dashed.
        var traçadoAntes = stroke.PathEffect;
        var maior = Math.Max(img.Largura, img.Altura);
        using (var tracejado = SKPathEffect.CreateDash([(float)(maior / 40), (float)(maior / 60)], 0))
        {
            stroke.PathEffect = tracejado;
            DesenharMolduraDaImagem(c, img, stroke);
            stroke.PathEffect = traçadoAntes;

            // sem altura não cabe o nome: sai só o tracejado
            if (img.Altura < 1e-9) return;
            var nome = new TextEntity
            {
                Layer = img.Layer,
                Color = img.Color,
                Value = img.Definition.Encontrada ? $"{img.Definition}" : (img.Definition.IsPdf ? "[PDF não encontrado] " : "[imagem não encontrada] ") + img.Definition.Name,
                Position = new Point2(img.Position.X + img.Altura * 0.06, img.Position.Y + img.Altura * 0.06),
                Height = img.Altura * 0.08,
            };
            DrawText(c, nome, fill, font, cor);
        }
    }

    private static void DrawText(SKCanvas c, TextEntity t, SKPaint fill, SKFont font, SKColor cor)
    {
        if (string.IsNullOrWhiteSpace(t.Value)) return;
        var estilo = EstiloDe(t.StyleName);
        fill.Color = cor;
        font.Typeface = ObterFonte(t.StyleName);
        font.Size = (float)(t.Height * 1.35);
        // o fator de largura e o ângulo oblíquo do estilo de texto deformam cada caractere
        font.ScaleX = (float)(estilo?.WidthFactor ?? 1);
        font.SkewX = estilo is not null && Math.Abs(estilo.ObliqueAngle) > 1e-9
            ? (float)(-Math.Tan(estilo.ObliqueAngle))
            : 0;
        c.Save();
        c.Translate((float)t.Position.X, (float)t.Position.Y);
        c.RotateDegrees((float)(t.Rotation * 180 / Math.PI));
        c.Scale(1, -1); // pintado no eixo Y para cima
        var linhas = t.Value.Split('\n');
        for (int i = 0; i < linhas.Length; i++)
            c.DrawText(linhas[i], 0, (float)(i * t.Height * 1.6), SKTextAlign.Left, font, fill);
        c.Restore();
        // The font is shared by every entity in the recording, so the stretch, slant and typeface
        // of this style are undone here.
        font.ScaleX = 1;
        font.SkewX = 0;
        font.Typeface = Typeface;
    }

    private static void DrawInsert(SKCanvas c, InsertEntity ins, SKPaint stroke, SKPaint fill, SKFont font, bool fundoClaro)
    {
        c.Save();
        c.Translate((float)ins.Position.X, (float)ins.Position.Y);
        c.RotateDegrees((float)(ins.Rotation * 180 / Math.PI));
        c.Scale((float)ins.ScaleX, (float)ins.ScaleY);
        c.Translate((float)-ins.Block.BasePoint.X, (float)-ins.Block.BasePoint.Y);
        foreach (var e in ins.Block.Entities)
            if (e is AttributeDefinitionEntity campo)
                DesenharCampoPreenchido(c, campo, ins.ValorDe(campo), fill, font, fundoClaro);
            else
                DrawEntity(c, e, stroke, fill, font, fundoClaro);
        c.Restore();
    }

    /// <summary>Um atributo no realce (ver <see cref="DrawHighlighted"/>), com o valor preenchido no lugar
    /// da definição e na cor do realce. Atributos invisíveis ou vazios não saem.</summary>
    private static void DesenharCampoDestacado(SKCanvas c, AttributeDefinitionEntity campo, string valor,
        SKPaint fill, SKFont font, SKColor cor)
    {
        // The highlight ignores whether the attribute's layer is hidden, just as the rest of the
        // highlight does.
        if (campo.IsInvisible || string.IsNullOrEmpty(valor)) return;
        var texto = new TextEntity { Layer = campo.Layer, Value = valor, Position = campo.Position, Height = campo.Height, Rotation = campo.Rotation };
        DrawText(c, texto, fill, font, cor);
    }

    /// <summary>Um atributo com o valor preenchido, na cor do campo pelo contraste do fundo
    /// (ver <see cref="ColorRgb.ContrastAgainst"/>).</summary>
    private static void DesenharCampoPreenchido(SKCanvas c, AttributeDefinitionEntity campo, string valor,
        SKPaint fill, SKFont font, bool fundoClaro)
    {
        if (campo.IsInvisible || string.IsNullOrEmpty(valor) || !campo.Layer.IsVisible) return;
        var texto = new TextEntity { Layer = campo.Layer, Color = campo.Color, Value = valor, Position = campo.Position, Height = campo.Height, Rotation = campo.Rotation };
        DrawText(c, texto, fill, font, ResolveDisplayColor(campo.Color, fundoClaro));
    }

    /// <summary>Espessura e tracejado de cada entidade: a espessura em milímetros de papel convertida para
    /// unidades de desenho, e o padrão do tipo de linha na escala do tracejado vezes a escala de tipo de
    /// linha do documento. Os tracejados ficam guardados por nome.</summary>
    private sealed class EstiloDeTraco(Document doc, double unidadesPorMilimetro, double escalaDoTracejado)
    {
        private readonly double _escalaDoTracejado = escalaDoTracejado * Math.Max(doc.LineTypeScale, 1e-6);
        private readonly Dictionary<string, SKPathEffect?> _tracejados = new();

        public void Aplicar(Entity e, SKPaint stroke)
        {
            // 0 em unidadesPorMilimetro deixa o traço fino
            stroke.StrokeWidth = unidadesPorMilimetro > 0 ? (float)(e.EspessuraEfetiva * unidadesPorMilimetro) : 0;
            stroke.PathEffect = ObterTracejado(e.TipoDeLinhaEfetivo);
        }

        private SKPathEffect? ObterTracejado(string nome)
        {
            if (_tracejados.TryGetValue(nome, out var jaCalculado)) return jaCalculado;

            var definicao = doc.LineTypes.Get(nome);
            if (definicao.IsContinuous) return _tracejados[nome] = null;

            // Each dash and gap is at least 1e-4 long, so a dot or a zero-length entry in the
            // pattern still yields a usable interval.
            var padrao = definicao.Pattern.Select(p => (float)Math.Max(Math.Abs(p) * _escalaDoTracejado, 1e-4)).ToList();
            // An odd-length pattern repeats its last length. For example, [5] becomes [5, 5].
            if (padrao.Count % 2 != 0) padrao.Add(padrao[^1]); // tamanho ímpar não vira alternância desenho/vazio
            var tracejado = SKPathEffect.CreateDash([.. padrao], 0);
            _tracejados[nome] = tracejado;
            return tracejado;
        }
    }
}
