/*
 * Draws an anchorage construction detail on a Skia canvas: a plan view on the left and two section
 * views stacked on the right, all at one shared pixel-per-model-unit scale. Desenhar derives that
 * scale from the three views' bounding boxes and the target rectangle, then calls DesenharVista
 * once per view with its top-left pixel corner. DesenharVista maps Y-up model points into Y-down
 * pixels relative to the view's box and paints concrete fills, strokes, lines, circles, texts,
 * dimensions and the title, in that order. Caminho and TracoSkia build the paths and paints it
 * uses. An optional coloured pass/fail line goes at the bottom.
 */
using System;
using System.Linq;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Core.Geometry;
using SkiaSharp;
using EspOp = NordaVex.Structural.Design.Ancoragem;

namespace NordaVex.App.Structural.Ancoragem;

/// <summary>Renderiza o detalhe construtivo da ancoragem com SkiaSharp na tela.
/// Todas as coordenadas chegam em Y-cima; convertemos para Y-baixo (Skia) ao mapear cada ponto.</summary>
internal static class DesenhoDaAncoragemSkia
{
    /// <summary>Desenha planta de cima + corte X + corte Y na área indicada (do tema claro/escuro).
    /// Se <paramref name="a"/> não for null, faixa o texto PASSA / NÃO PASSA no canto inferior esquerdo.</summary>
    public static void Desenhar(SKCanvas c, SKRect area, EspOp.DetalheDaAncoragem det, bool fundoClaro, EspOp.AncoragemVerificada? a = null)
    {
        // Escala única em todas as vistas = 1 unidade do modelo = k px no desenho. Assim a geometria
        // sai na mesma escala em cada quadro (sem auto-letterbox vista-a-vista).
        var caixaPlanta = det.Planta.Caixa; var caixaCX = det.CorteX.Caixa; var caixaCY = det.CorteY.Caixa;
        var wPlanta = (float)(caixaPlanta.XMax - caixaPlanta.XMin);
        var hPlanta = (float)(caixaPlanta.YMax - caixaPlanta.YMin);
        // The two sections share one column stacked vertically, so the column width is the wider
        // section and its height is the sum of both.
        var wCortes = (float)System.Math.Max(caixaCX.XMax - caixaCX.XMin, caixaCY.XMax - caixaCY.XMin);
        var hCortes = (float)((caixaCX.YMax - caixaCX.YMin) + (caixaCY.YMax - caixaCY.YMin));
        const float margem = 26, labelTop = 18, gapX = 20, gapY = 30;
        // Horizontal budget: three margins and two gaps are removed, and the rest is shared by
        // plan width plus section width; e.g. width 800 leaves 800-78-40=682 px, so a plan of 300
        // and sections of 400 give kW≈0.97.
        var kW = (area.Width - 3 * margem - 2 * gapX) / (wPlanta + wCortes);
        // The plan needs one title band and the section column two, one per section; the tighter
        // of the two limits wins.
        var kH = System.Math.Min((area.Height - 2 * margem - labelTop - 2 * gapX) / hPlanta, (area.Height - 2 * margem - 2 * labelTop - 2 * gapX) / hCortes);
        var k = System.Math.Min(kW, kH);                         // escala única
        // Degenerate boxes (zero size) produce infinite or NaN scales; `!(k > 0)` also rejects
        // NaN, so nothing is drawn in those cases.
        if (!(k > 0) || !float.IsFinite(k)) return;

        var esq = area.Left + margem + gapX;
        var topo = area.Top + margem + labelTop;
        DesenharVista(c, det.Planta, new SKPoint(esq, topo), k, fundoClaro);
        // The right column starts after the plan's scaled width plus another margin and gap.
        var dirX = esq + wPlanta * k + margem + gapX;
        var topoCorte = area.Top + margem + labelTop;
        DesenharVista(c, det.CorteX, new SKPoint(dirX, topoCorte), k, fundoClaro);
        var alturaCorteX = (float)(caixaCX.YMax - caixaCX.YMin) * k;
        // The second section goes below the first's scaled height, leaving room for its own title
        // band and gapY.
        var topoCorteY = topoCorte + alturaCorteX + labelTop + gapY;
        DesenharVista(c, det.CorteY, new SKPoint(dirX, topoCorteY), k, fundoClaro);

        // Status colorido in-line (verde PASSA / vermelho NÃO PASSA).
        if (a is not null)
        {
            using var fonte = new SKFont(SKTypeface.Default, 12, 1, 0);
            using var paint = new SKPaint
            {
                Color = a.Passa ? new SKColor(0x3C, 0xAA, 0x5A) : new SKColor(0xD6, 0x45, 0x45),
                IsAntialias = true,
            };
            // A null Critico yields an empty name; P0 prints the utilisation ratio as a whole
            // percentage.
            var msg = a.Passa ? $"PASSA — manda {a.Critico?.V.Nome} ({a.Aproveitamento:P0})" : $"NÃO PASSA — {a.Critico?.V.Nome} ({a.Aproveitamento:P0})";
            c.DrawText(msg, area.Left + 26, area.Bottom - 12, SKTextAlign.Left, fonte, paint);
        }
    }

    /// <summary>Desenha uma vista (planta/corte) deslocada pra (<paramref name="canto"/>)(esq-topo em px),
    /// com escala <paramref name="escala"/> (px por unidade do modelo) e estilo pelo tema (claro/escuro).</summary>
    public static void DesenharVista(SKCanvas c, VistaDoDetalhe v, SKPoint canto, float escala, bool fundoClaro)
    {
        // Only minX and maxY anchor the mapping; e.g. minX=0, maxY=100, escala=2 sends model point
        // (10,30) to (canto.X+20, canto.Y+140), flipping Y.
        var (minX, _, maxX, maxY) = v.Caixa;
        SKPoint Px(Point2 q) => new(canto.X + (float)(q.X - minX) * escala, canto.Y + (float)(maxY - q.Y) * escala);

        // Dash effects are created once per view and shared by every paint TracoSkia returns; they
        // outlive all drawing in this method.
        using var tracejado = SKPathEffect.CreateDash([6, 4], 0);
        using var tracoPonto = SKPathEffect.CreateDash([12, 3, 2, 3], 0);

        // Preenchimento do concreto primeiro (atrás das linhas).
        foreach (var pg in v.Poligonos.Where(x => x.Traco == TracoDoDetalhe.Concreto))
        {
            // Concrete polygons are filled in a separate pass so the outlines drawn next, concrete
            // included, sit on top.
            using var fill = new SKPaint { Color = fundoClaro ? new SKColor(0xD7, 0xD7, 0xD7) : new SKColor(0x46, 0x48, 0x4E), Style = SKPaintStyle.Fill };
            using var path = Caminho(pg, Px);
            c.DrawPath(path, fill);
        }
        foreach (var pg in v.Poligonos)
        {
            using var paint = TracoSkia(pg.Traco, fundoClaro, tracejado, tracoPonto);
            using var path = Caminho(pg, Px);
            c.DrawPath(path, paint);
        }
        foreach (var ln in v.Linhas)
        {
            using var paint = TracoSkia(ln.Traco, fundoClaro, tracejado, tracoPonto);
            c.DrawLine(Px(ln.A), Px(ln.B), paint);
        }
        foreach (var ci in v.Circulos)
        {
            using var paint = TracoSkia(ci.Traco, fundoClaro, tracejado, tracoPonto);
            // The radius uses the same scale as the points, so circles keep their model
            // proportions.
            c.DrawCircle(Px(ci.Centro), (float)ci.Raio * escala, paint);
        }

        var cor = fundoClaro ? new SKColor(0x1E, 0x1E, 0x1E) : new SKColor(0xE1, 0xE4, 0xEB);
        using var fonte = new SKFont(SKTypeface.Default, 10, 1, 0);
        using var paintTexto = new SKPaint { Color = cor, IsAntialias = true };
        foreach (var t in v.Textos)
            c.DrawText(t.Texto, Px(t.Posicao), t.Centrado ? SKTextAlign.Center : SKTextAlign.Left, fonte, paintTexto);

        // Cotas: linhas de auxílio azuis finas com marcas de traço nas pontas + valor.
        using var paintCota = new SKPaint { Color = fundoClaro ? new SKColor(0x3C, 0x6E, 0xA0) : new SKColor(0x78, 0xAA, 0xDC), IsAntialias = true, StrokeWidth = 0.8f, Style = SKPaintStyle.Stroke };
        using var paintCotaTexto = new SKPaint { Color = paintCota.Color, IsAntialias = true };
        using var fonteCota = new SKFont(SKTypeface.Default, 9.5f, 1, 0);
        foreach (var cota in v.Cotas)
        {
            // The dimension line is offset along the normal (-dy, dx) of A→B in model units; with
            // A(0,0), B(10,0), Afastamento 5 the line lies at y=5, above the segment once flipped.
            var dgx = cota.B.X - cota.A.X; var dgy = cota.B.Y - cota.A.Y;
            var len = System.Math.Sqrt(dgx * dgx + dgy * dgy);
            // Coincident endpoints are skipped to avoid dividing by a zero length.
            if (len < 1e-6) continue;
            var nx = (-dgy / len) * cota.Afastamento; var ny = (dgx / len) * cota.Afastamento;
            var a1 = new Point2(cota.A.X + nx, cota.A.Y + ny); var b1 = new Point2(cota.B.X + nx, cota.B.Y + ny);
            var pa = Px(a1); var pb = Px(b1);
            c.DrawLine(Px(cota.A), pa, paintCota);          // linha de auxílio 1
            c.DrawLine(Px(cota.B), pb, paintCota);          // linha de auxílio 2
            c.DrawLine(pa, pb, paintCota);                  // linha da cota
            // marcas-de-traço 45°
            foreach (var p in new[] { pa, pb })
                c.DrawLine(new SKPoint(p.X - 3, p.Y + 3), new SKPoint(p.X + 3, p.Y - 3), paintCota);
            // texto da cota, alinhado ao eixo da linha, centrado na metade.
            var txt = cota.Texto.Length > 0 ? cota.Texto : $"{len:0}";
            // Screen Y grows downward, so its difference is negated to get the usual
            // counter-clockwise angle.
            var ang = (float)(System.Math.Atan2(-(pb.Y - pa.Y), pb.X - pa.X) * 180 / System.Math.PI);
            // Angles past ±90° are turned by 180° so text never reads upside down; -135 becomes
            // 45.
            if (ang > 90 || ang < -90) ang += 180;
            c.Save();
            c.Translate((pa.X + pb.X) / 2f, (pa.Y + pb.Y) / 2f);
            // Rotating by -ang restores the line direction on the Y-down canvas; Save/Restore keep
            // the transform from leaking to later dimensions.
            c.RotateDegrees(-ang);
            c.DrawText(txt, 0, -3, SKTextAlign.Center, fonteCota, paintCotaTexto);
            c.Restore();
        }

        using var fonteTitulo = new SKFont(SKTypeface.Default, 12, 1, 0) { Embolden = true };
        // Every view's title is centred over that view's scaled width, 10 px above its corner.
        var larguraPlanta = (float)(maxX - minX) * escala;
        c.DrawText(v.Titulo, canto.X + larguraPlanta / 2f, canto.Y - 10, SKTextAlign.Center, fonteTitulo, paintTexto);
    }

    /// <summary>
    /// Moves to the first point and draws lines through the rest, closing if Fechado; an empty
    /// point list gives an empty path, which the caller disposes.
    /// </summary>
    private static SKPath Caminho(PoligonoDoDetalhe pg, Func<Point2, SKPoint> p)
    {
        var pb = new SKPathBuilder();
        for (var i = 0; i < pg.Pontos.Count; i++)
        {
            if (i == 0) pb.MoveTo(p(pg.Pontos[i])); else pb.LineTo(p(pg.Pontos[i]));
        }
        if (pg.Fechado) pb.Close();
        return pb.Detach();
    }

    /// <summary>
    /// Returns a new stroke paint the caller must dispose; the dash effects are borrowed, not
    /// owned. Unlisted kinds fall back to grey at 1 px.
    /// </summary>
    private static SKPaint TracoSkia(TracoDoDetalhe t, bool fundoClaro, SKPathEffect tracejado, SKPathEffect tracoPonto)
    {
        var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f };
        (SKColor cor, float espessura) via = t switch
        {
            TracoDoDetalhe.Concreto => (fundoClaro ? new SKColor(120, 125, 135) : new SKColor(150, 156, 168), 1.2f),
            TracoDoDetalhe.Aco => (fundoClaro ? new SKColor(40, 40, 40) : new SKColor(235, 235, 235), 2.6f),
            TracoDoDetalhe.Chumbador => (new SKColor(232, 80, 10), 1.8f),
            TracoDoDetalhe.Borda => (fundoClaro ? new SKColor(190, 30, 30) : new SKColor(255, 110, 90), 1.6f),
            TracoDoDetalhe.Oculto => (new SKColor(232, 80, 10, 170), 1f),       // tracejado
            TracoDoDetalhe.Cone => (new SKColor(0, 160, 210), 1f),
            TracoDoDetalhe.Armadura => (fundoClaro ? new SKColor(20, 130, 60) : new SKColor(90, 220, 130), 1.6f),              // verde pra leader line / cota
            TracoDoDetalhe.Eixo => (fundoClaro ? new SKColor(130, 130, 130) : new SKColor(120, 120, 130), 0.8f),     // linha cinza de eixo
            _ => (fundoClaro ? new SKColor(150, 150, 150) : new SKColor(110, 110, 118), 1f),
        };
        p.Color = via.cor; p.StrokeWidth = via.espessura;
        // Oculto and Cone get the plain dash, Eixo the dash-dot pattern; all others stay solid.
        if (t is TracoDoDetalhe.Oculto or TracoDoDetalhe.Cone) p.PathEffect = tracejado;
        if (t is TracoDoDetalhe.Eixo) p.PathEffect = tracoPonto;
        return p;
    }
}
