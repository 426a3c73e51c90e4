/*
 * Turns a document into printed output. ResolverArea chooses the world-space region to plot, and a
 * Pagina bundles the document, layout, settings and region. Pages are drawn either into a
 * multi-page PDF, measured in points, or into a bitmap, measured in pixels. Desenhar is the shared
 * drawing step: it maps world units onto the sheet through the PlotPlacement, clips to the plot
 * area and replays a recorded picture of the document. ComEspaco switches the document's active
 * layout for the duration of a call, and the watermark is painted over each finished page.
 */
using NordaVex.App.Licenca;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using SkiaSharp;

namespace NordaVex.App.Output;

public static class DrawingOutput
{
    /// <summary>
    /// 72 points per inch over 25.4 mm per inch, about 2.835 pt/mm, so a 210 mm wide sheet is about
    /// 595.3 pt.
    /// </summary>
    public const double PontosPorMilimetro = 72.0 / 25.4;

    /// <summary>
    /// Each explicit area kind falls back to the extents when its box is missing or empty, as does
    /// Prancha without a layout. Extents combine entities on visible, plottable layers with the
    /// page's layout active. If none count, the whole document's bounds are used.
    /// </summary>
    public static BoundingBox ResolverArea(Document doc, Layout? espaco, PlotConfiguration config,
        BoundingBox? vistaAtual = null, BoundingBox? selecao = null)
    {
        switch (config.Area)
        {
            case PlotAreaKind.Prancha:
                if (espaco != null)
                    return espaco.Papel;
                break;
            case PlotAreaKind.Janela:
                if (config.Janela is { TemConteudo: true } janela)
                    return janela;
                break;
            case PlotAreaKind.Vista:
                if (vistaAtual is { TemConteudo: true } vista)
                    return vista;
                break;
            case PlotAreaKind.Selecao:
                if (selecao is { TemConteudo: true } escolhido)
                    return escolhido;
                break;
        }
        return ComEspaco(doc, espaco, () =>
        {
            var area = BoundingBox.Vazia;
            foreach (var entidade in doc.Entities)
                if (entidade.Layer.IsVisible && entidade.Layer.IsPlottable)
                    entidade.ExpandBounds(ref area);
            return area.TemConteudo ? area : doc.CalculateBounds();
        });
    }

    public sealed record Pagina(Document Doc, Layout? Espaco, PlotConfiguration Config, BoundingBox Area,
        double MmPorUnidade)
    {
        /// <summary>
        /// Recomputed on every access, so callers read it once into a local.
        /// </summary>
        public PlotPlacement Posicao => PlotPlacement.Calcular(Config, Area, MmPorUnidade);
    }

    public static void ExportPdf(string caminho, IReadOnlyList<Pagina> paginas)
    {
        using var fluxo = new SKFileWStream(caminho);
        // Throws if the file stream cannot be opened or the PDF cannot be created.
        using var pdf = (fluxo.IsValid ? SKDocument.CreatePdf(fluxo) : null) ?? throw new InvalidOperationException("Não deu para criar o documento PDF.");
        foreach (var pagina in paginas)
        {
            var posicao = pagina.Posicao;
            float largura = (float)(posicao.LarguraFolhaMm * PontosPorMilimetro);
            float altura = (float)(posicao.AlturaFolhaMm * PontosPorMilimetro);
            var canvas = pdf.BeginPage(largura, altura);
            canvas.Clear(SKColors.White);
            // The page is sized in points, so points per millimetre is the unit passed to
            // Desenhar.
            Desenhar(canvas, pagina, PontosPorMilimetro, 0, 0);
            MarcaDagua.PintarSeLigada(canvas, largura, altura);
            pdf.EndPage();
        }
        pdf.Close();
    }

    public static SKBitmap RenderPage(Pagina pagina, double pixelsPorMm, bool comMarca = true)
    {
        var posicao = pagina.Posicao;
        // For example, 210 mm at 4 px/mm gives 840 px. The size is kept at least 1 so the bitmap
        // never has a zero dimension.
        int largura = Math.Max((int)Math.Round(posicao.LarguraFolhaMm * pixelsPorMm), 1);
        int altura = Math.Max((int)Math.Round(posicao.AlturaFolhaMm * pixelsPorMm), 1);
        var imagem = new SKBitmap(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(imagem);
        canvas.Clear(SKColors.White);
        Desenhar(canvas, pagina, pixelsPorMm, 0, 0, true);
        if (comMarca)
            MarcaDagua.PintarSeLigada(canvas, largura, altura);
        canvas.Flush();
        return imagem;
    }

    public static SKBitmap RenderSheetEncaixado(Document doc, int larguraPx, int alturaPx, BoundingBox regiao)
    {
        // At 96 dpi this is about 3.78 px/mm, and the paper is sized back from the pixel counts.
        // For example, 800 px becomes about 211.67 mm, which renders as 800 px again.
        const double pixelsPorMm = 96.0 / 25.4;
        var config = new PlotConfiguration
        {
            Papel = PaperSize.DeMedidas(larguraPx / pixelsPorMm, alturaPx / pixelsPorMm),
            Orientacao = larguraPx >= alturaPx ? PlotOrientation.Paisagem : PlotOrientation.Retrato,
            Area = PlotAreaKind.Janela,
            Janela = regiao,
            Escala = null,
        };
        return RenderPage(new Pagina(doc, doc.ActiveLayout, config, regiao, 1), pixelsPorMm, comMarca: false);
    }

    public static void Desenhar(SKCanvas canvas, Pagina pagina, double unidadesPorMm, float origemX, float origemY,
        bool alinharAoPixel = false)
    {
        var posicao = pagina.Posicao;
        if (!posicao.Area.TemConteudo)
            return;
        float porMilimetro = (float)unidadesPorMm;
        // Device units per world unit. For example, 0.5 mm per unit at 4 px/mm gives 2 px per
        // unit.
        float mundo = (float)(posicao.MmPorUnidade * unidadesPorMm);
        float folhaEsquerda = origemX + (float)posicao.OrigemXMm * porMilimetro;
        // Sheet Y is measured up from the bottom but canvas Y goes down. For example, a 297 mm
        // sheet with origin Y 10 mm at 4 px/mm puts the top at 1148.
        float folhaTopo = origemY + (float)(posicao.AlturaFolhaMm - posicao.OrigemYMm) * porMilimetro;
        if (alinharAoPixel)
        {
            folhaEsquerda = MathF.Round(folhaEsquerda);
            folhaTopo = MathF.Round(folhaTopo);
        }
        // Scales X by mundo and Y by minus mundo, then translates, so world Y-up becomes canvas
        // Y-down.
        var para = new SKMatrix(mundo, 0, folhaEsquerda, 0, -mundo, folhaTopo, 0, 0, 1);
        // Reciprocal of MmPorUnidade, forced to 0 when that is near zero to avoid dividing by it.
        // It feeds the line weight scale only when ImprimirEspessuras is set.
        double milimetrosPorUnidade = posicao.MmPorUnidade > 1e-12 ? 1.0 / posicao.MmPorUnidade : 0;
        double espessura = pagina.Config.ImprimirEspessuras ? milimetrosPorUnidade : 0.0;
        using var figura = ComEspaco(pagina.Doc, pagina.Espaco, () => DocumentRenderer.Record(
            pagina.Doc, fundoClaro: true, unidadesPorMilimetro: espessura, paraImpressao: true, realcarModelo: false,
            pagina.Config.Cor, apagada: null));
        canvas.Save();
        // PreConcat keeps any transform the caller already set and applies the world mapping
        // inside it.
        canvas.SetMatrix(canvas.TotalMatrix.PreConcat(para));
        var area = posicao.Area;
        // Set after the matrix, so the clip rectangle is given in world coordinates.
        canvas.ClipRect(new SKRect((float)area.MinX, (float)area.MinY, (float)area.MaxX, (float)area.MaxY),
            SKClipOperation.Intersect);
        canvas.DrawPicture(figura);
        canvas.Restore();
    }

    /// <summary>
    /// The finally block restores the previous layout even if the action throws.
    /// </summary>
    private static T ComEspaco<T>(Document doc, Layout? espaco, Func<T> acao)
    {
        var era = doc.ActiveLayout;
        doc.ActiveLayout = espaco;
        try
        {
            return acao();
        }
        finally
        {
            doc.ActiveLayout = era;
        }
    }
}
