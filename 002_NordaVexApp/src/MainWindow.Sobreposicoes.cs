using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace NordaVex.App;

public partial class MainWindow
{
    /// <summary>
    /// A dica PERTO DO CURSOR: a pergunta do comando aparece colada no cursor, em branco,
    /// numa caixa escura com a borda na cor de auxiliar, e as opções logo abaixo.
    /// </summary>
    private void DesenharDicaDoComando(SKCanvas canvas)
    {
        // Nothing is drawn unless the command supplies both a prompt line and an options list; an
        // empty list still shows the prompt alone.
        if (DicaDoComando() is not ({ } linha, { } opcoes))
            return;

        var (px, py) = MundoParaTela(AplicarRestricoes(_cursorMundo));
        // The box sits 18 px right of the cursor and AlturaDaCaixaJuntoAoCursor below it, clear of
        // the measurement box drawn above the cursor.
        float x = (float)px + 18, y = (float)py + AlturaDaCaixaJuntoAoCursor;
        using var fonte = new SKFont(SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default, 12)
        { Size = 12.5f * (float)_pixelsPorDip };

        // A pergunta principal em branco; as opções (quando há) com o gatilho na cor de
        // seleção e o nome em cinza claro.
        var linhas = new List<List<(string, SKColor)>>
        {
            new() { (linha, SKColors.White) },
        };
        if (opcoes.Count > 0)
        {
            var linhaDasOpcoes = new List<(string, SKColor)>();
            foreach (var opcao in opcoes)
            {
                linhaDasOpcoes.Add((opcao.Gatilho + " ", CorSelecao));
                linhaDasOpcoes.Add((opcao.Nome + "   ", new SKColor(0xC8, 0xC8, 0xC8)));
            }
            linhas.Add(linhaDasOpcoes);
        }

        float altura = fonte.Size * 1.45f;
        // Width is the widest row, each row being the sum of its measured segments, so coloured
        // pieces sit end to end.
        float largura = linhas.Select(l => l.Sum(p => fonte.MeasureText(p.Item1))).Max();

        using var fundo = new SKPaint { Style = SKPaintStyle.Fill, Color = new(0, 0, 0, 205) };
        using var traco = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = CorAuxiliar, IsAntialias = true };
        // Padding of 7 px sideways and 4 px vertically around all rows; height grows by one line
        // step per row.
        var caixa = new SKRect(x - 7, y - 4, x + largura + 7, y + altura * linhas.Count + 4);
        canvas.DrawRoundRect(caixa, 3, 3, fundo);
        canvas.DrawRoundRect(caixa, 3, 3, traco);

        using var paint = new SKPaint { IsAntialias = true };
        // Text is drawn on its baseline, so the first row starts one font size below the top.
        var yy = y + fonte.Size;
        foreach (var linhaPartes in linhas)
        {
            var posicao = x;
            foreach (var (texto, cor) in linhaPartes)
            {
                paint.Color = cor;
                canvas.DrawText(texto, posicao, yy, SKTextAlign.Left, fonte, paint);
                posicao += fonte.MeasureText(texto);
            }
            yy += altura;
        }
    }

    /// Entrada dinâmica: as medidas da ação em curso, no cursor. Sem comando, o rastreio
    /// da mira; com comando, o que se está digitando ou a distância e o ângulo desde o
    /// ponto de referência.
    private void DesenharEntradaDinamica(SKCanvas canvas)
    {
        if (!_ui.EntradaDinamica)
            return;

        // Without a running command only the tracking measure is shown, and only when its distance
        // is not effectively zero.
        if (_contexto is null || !_comandoRodando)
        {
            if (_rastreioAtual is { } resultado && resultado.Distancia > 1e-9)
                DesenharCaixaJuntoAoCursor(canvas,
                    $"{resultado.Distancia.ToString("N2", Ptbr)}  ∠{resultado.AnguloGraus.ToString("N1", Ptbr)}°", destaque: false);
            return;
        }

        // Typed text takes precedence over measurements and is drawn highlighted with a trailing
        // bar as the caret.
        string caixa = CommandBox.Text.Trim();
        if (caixa.Length > 0)
        {
            DesenharCaixaJuntoAoCursor(canvas, caixa + "|", destaque: true);
            return;
        }

        // A distância e o ângulo da ação — o último ponto da cadeia, ou o da mira enquanto
        // nenhum ponto foi dado ainda.
        NordaVex.Core.Geometry.Point2 origem;
        // A reference point from the command wins; without one, the tracking measure is shown
        // instead, and with neither nothing appears.
        if (_contexto.ReferencePoint is { } referencia)
            origem = referencia;
        else if (_rastreioAtual is { } mira && mira.Distancia > 1e-9)
        {
            DesenharCaixaJuntoAoCursor(canvas,
                $"{mira.Distancia.ToString("N2", Ptbr)}  ∠{mira.AnguloGraus.ToString("N1", Ptbr)}°", destaque: false);
            return;
        }
        else
            return;

        // The same constrained cursor point the command would receive is measured, so the box
        // matches the point that would be picked.
        var fim = AplicarRestricoes(_cursorMundo);
        double distancia = origem.DistanceTo(fim);
        if (distancia < 1e-9)
            return;

        // Atan2 yields -180..180 degrees; adding 360 to negatives maps to 0..360, e.g. -90 becomes
        // 270.
        double angulo = Math.Atan2(fim.Y - origem.Y, fim.X - origem.X) * 180 / Math.PI;
        if (angulo < 0)
            angulo += 360;
        DesenharCaixaJuntoAoCursor(canvas,
            $"{distancia.ToString("N2", Ptbr)}  ∠{angulo.ToString("N1", Ptbr)}°", destaque: false);
    }

    /// Uma caixa escura com o texto, logo junto ao cursor — a moldura de todos os
    /// rastreios (medidas da mira e do comando; o texto digitado em destaque).
    private void DesenharCaixaJuntoAoCursor(SKCanvas canvas, string texto, bool destaque)
    {
        var (mx, my) = MundoParaTela(AplicarRestricoes(_cursorMundo));
        float x = (float)mx + 18, y = (float)my - 14;

        using var fonte = new SKFont(SKTypeface.FromFamilyName("Consolas") ?? SKTypeface.Default, 12)
        { Size = 13 * (float)_pixelsPorDip };
        float largura = fonte.MeasureText(texto);
        float altura = fonte.Size * 1.6f;

        using var fundo = new SKPaint { Style = SKPaintStyle.Fill, Color = new(0, 0, 0, 190) };
        using var traco = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = destaque ? 2 : 1,
            Color = destaque ? CorSelecao : CorAuxiliar,
            IsAntialias = true,
        };
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };

        // The box spans from a line height above the baseline to 8 px below it, covering
        // descenders.
        var caixa = new SKRect(x - 6, y - altura + 4, x + largura + 6, y + 8);
        canvas.DrawRoundRect(caixa, 3, 3, fundo);
        canvas.DrawRoundRect(caixa, 3, 3, traco);
        canvas.DrawText(texto, x, y, SKTextAlign.Left, fonte, paint);
    }


    /// A grade no mundo: linhas finas, com uma mais grossa a cada cinco passos. O passo é
    /// escolhido para o espaçamento na tela ficar em no mínimo 12 px.
    private void DesenharGrade(SKCanvas canvas)
    {
        if (!_ui.MostrarGrade || _session is null)
            return;

        double largura = CanvasView.ActualWidth * _pixelsPorDip;
        double altura = CanvasView.ActualHeight * _pixelsPorDip;
        if (largura < 1 || altura < 1)
            return;

        // Screen spacing of at least 12 px converted to world units; the scale floor of 1e-12
        // keeps a zero scale from dividing by zero, and PassoDaGrade then returns 0 for an
        // infinite or non-positive minimum, so nothing is drawn.
        double passo = PassoDaGrade(12 / Math.Max(_viewport.Scale, 1e-12));
        if (passo <= 0)
            return;

        // World corners of the visible area in device pixels, so the grid covers exactly what is
        // on screen.
        var canto = _viewport.ScreenToWorld(0, altura);
        var oposto = _viewport.ScreenToWorld(largura, 0);
        using var fina = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Tema.GradeFina(_ui.FundoClaro) };
        using var grossa = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Tema.GradeGrossa(_ui.FundoClaro) };

        // Indices run from the floor of the left edge to the ceiling of the right edge so partial
        // steps at both borders still get a line; screen y is flipped, hence bottom-left from (0,
        // altura) and top-right from (largura, 0).
        int i0 = (int)Math.Floor(canto.X / passo), i1 = (int)Math.Ceiling(oposto.X / passo);
        for (int i = i0; i <= i1; i++)
        {
            float sx = (float)MundoParaTela(new NordaVex.Core.Geometry.Point2(i * passo, 0)).Item1;
            // Every fifth index is thick, counted from world zero, so thick lines stay fixed in
            // the world while panning; the modulo is also zero for negative multiples of five.
            canvas.DrawLine(sx, 0, sx, (float)altura, i % 5 == 0 ? grossa : fina);
        }

        int j0 = (int)Math.Floor(canto.Y / passo), j1 = (int)Math.Ceiling(oposto.Y / passo);
        for (int j = j0; j <= j1; j++)
        {
            float sy = (float)MundoParaTela(new NordaVex.Core.Geometry.Point2(0, j * passo)).Item2;
            canvas.DrawLine(0, sy, (float)largura, sy, j % 5 == 0 ? grossa : fina);
        }
    }

    /// O passo da grade na vista atual (o mesmo que o desenho usa).
    private double PassoDaGradeAtual() =>
        PassoDaGrade(12 / Math.Max(_viewport.Scale, 1e-12));

    /// Passos 1-2-5 (× 10ⁿ): o que cai em torno do mínimo pedido.
    private static double PassoDaGrade(double minimo)
    {
        if (minimo <= 0 || double.IsInfinity(minimo))
            return 0;
        // The power of ten at or below the minimum; e.g. minimo 37 gives grade 10, and the loop
        // then tries 10, 20, 50 and returns 50.
        double grade = Math.Pow(10, Math.Floor(Math.Log10(minimo)));
        foreach (double fator in new[] { 1d, 2d, 5d, 10d })
            if (grade * fator >= minimo)
                return grade * fator;
        // Only reached by rounding, since grade × 10 is always at least minimo; it keeps the step
        // on the 1-2-5 ladder.
        return grade * 10;
    }

    /// <summary>A mira: duas linhas finas atravessando a área de desenho inteira na posição
    /// do cursor, com a caixinha de seleção ao centro.</summary>
    private void DesenharMira(SKCanvas canvas)
    {
        // No crosshair while the cursor is outside the drawing or while panning.
        if (!_cursorNoDesenho || _panning)
            return;

        float x = (float)(_lastMouse.X * _pixelsPorDip);
        float y = (float)(_lastMouse.Y * _pixelsPorDip);
        float largura = (float)(CanvasView.ActualWidth * _pixelsPorDip);
        float altura = (float)(CanvasView.ActualHeight * _pixelsPorDip);
        using var mira = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Tema.Mira(_ui.FundoClaro) };

        canvas.DrawLine(0, y, largura, y, mira);
        canvas.DrawLine(x, 0, x, altura, mira);

        // The centre square is the pick tolerance in device pixels, halved because it extends both
        // ways from the cursor.
        float caixa = (float)(TolerânciaPixels * _pixelsPorDip) / 2;
        canvas.DrawRect(new SKRect(x - caixa, y - caixa, x + caixa, y + caixa), mira);
    }


    /// O contorno do objeto sob o cursor (quando ainda não está selecionado) na cor de
    /// realce — um traço de 2 px na tela.
    private void DesenharDestaqueDoCursor(SKCanvas canvas)
    {
        if (_sobOCursor is null || _session is null || _session.Selection.Contains(_sobOCursor))
            return;

        // Outline width is given in world units: 2 screen pixels divided by the scale, so it looks
        // the same at any zoom; the 1e-9 floor avoids division by zero.
        DocumentRenderer.DrawHighlighted(canvas, _sobOCursor, CorRealce, (float)(2 / Math.Max(_viewport.Scale, 1e-9)));
    }

    /// As alças dos objetos selecionados (quadradinhos de 8 px na cor de alça, com borda
    /// branca); a alça sob o cursor fica maior, na cor de auxiliar. Nada aparece com uma
    /// ferramenta ativa ou com seleção grande demais.
    private void DesenharAlcas(SKCanvas canvas)
    {
        if (_session is null || _session.Selection.Count == 0 || _tool is not null)
            return;

        // Above 40 selected objects grips are skipped entirely to keep the frame cheap.
        if (_session.Selection.Count > 40)
            return;

        using var quente = new SKPaint { Style = SKPaintStyle.Fill, Color = CorAlca };
        using var borda = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = SKColors.White };
        using var quenteForte = new SKPaint { Style = SKPaintStyle.Fill, Color = CorAuxiliar };

        float meio = (float)(4 * _pixelsPorDip);
        float meioForte = (float)(6 * _pixelsPorDip);

        foreach (var entidade in _session.Selection)
        {
            // Derived entities are outlined but never get grips of their own.
            if (entidade.Derivada)
                continue;

            foreach (var alca in entidade.GetGrips())
            {
                // Only the grip with the same entity instance and the same index is enlarged;
                // grips of another selected entity sharing that index stay normal.
                bool forte = _alcaSobOCursor is (var e, var i, _) && ReferenceEquals(e, entidade) && i == alca.Index;
                var (x, y) = MundoParaTela(alca.Point);
                float e2 = forte ? meioForte : meio;
                var rect = new SKRect((float)x - e2, (float)y - e2, (float)x + e2, (float)y + e2);
                canvas.DrawRect(rect, forte ? quenteForte : quente);
                canvas.DrawRect(rect, borda);
            }
        }
    }

    /// O destaque dos objetos selecionados: o contorno na cor de seleção, com 2 px na tela.
    private void DesenharSelecao(SKCanvas canvas)
    {
        if (_session is null)
            return;

        float espessura = (float)(2 / Math.Max(_viewport.Scale, 1e-9));
        foreach (var entidade in _session.Selection)
            DocumentRenderer.DrawHighlighted(canvas, entidade, CorSelecao, espessura);
    }

    /// O fantasma do arraste: a cópia do objeto cuja alça o mouse arrasta, ou os objetos
    /// selecionados deslocados — só depois de passado o limiar.
    private void DesenharFantasmaDoArraste(SKCanvas canvas)
    {
        if (_session is null)
            return;

        float espessura = (float)(1.5 / Math.Max(_viewport.Scale, 1e-9));
        if (_alcaArrastada is { } alca)
        {
            // A grip drag shows its copy only after the threshold, so a simple click on a grip
            // shows no ghost.
            if (_arrastePassouDoLimiar)
                DocumentRenderer.DrawHighlighted(canvas, alca.Item4, CorAuxiliar, espessura);
        }
        else if (_arrastePassouDoLimiar && _arrasteDaSelecao is { } lastro)
        {
            // The ghost is drawn through a translated canvas so the selection itself is not moved;
            // Save and Restore must stay paired or later layers inherit the offset.
            canvas.Save();
            canvas.Translate((float)_arrasteAcumulado.X, (float)_arrasteAcumulado.Y);
            DesenharFantasmas(canvas, _session.Selection, espessura);
            canvas.Restore();
        }
    }

    private void DesenharFantasmas(SKCanvas canvas, IReadOnlyList<Entity> alvos, float espessura)
    {
        // Up to MaximoDeFantasmas each entity is drawn; above that only one rectangle around them
        // all, which costs the same whatever the count.
        if (alvos.Count <= MaximoDeFantasmas)
        {
            foreach (var entidade in alvos)
                DocumentRenderer.DrawHighlighted(canvas, entidade, CorAuxiliar, espessura);
            return;
        }

        // Acima do teto, só a moldura do conjunto inteiro.
        var caixa = NordaVex.Core.Geometry.BoundingBox.Vazia;
        foreach (var entidade in alvos)
            entidade.ExpandBounds(ref caixa);
        // An empty bounding box (no entity contributed bounds) draws nothing rather than a
        // degenerate rectangle.
        if (!caixa.TemConteudo)
            return;
        using var traco = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = espessura,
            Color = CorAuxiliar,
            IsAntialias = true,
        };
        canvas.DrawRect(new SKRect((float)caixa.MinX, (float)caixa.MinY, (float)caixa.MaxX, (float)caixa.MaxY), traco);
    }

    /// O comando em curso mostra o resultado ao avançar: moldura, linha e todo resto que
    /// a ação pedir.
    private void DesenharPreviaDaFerramenta(SKCanvas canvas)
    {
        var preview = _contexto?.Preview;
        if (preview is null)
            return;

        using var traco = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)(1.5 / Math.Max(_viewport.Scale, 1e-9)),
            Color = CorAuxiliar,
            IsAntialias = true,
        };
        // The command's preview callback receives a stroke already sized to 1.5 screen pixels in
        // world units; the paint is disposed after the call, so the callback must not keep it.
        preview(canvas, traco);
    }

    /// A cota da guia do rastreio: a distância no meio da linha, na cor de auxiliar, sobre
    /// um fundo escuro. Some quando a linha é curta demais na tela.
    private void DesenharCotaDaGuia(SKCanvas canvas, TrackingResult atual)
    {
        if (atual.Distancia < 1e-9)
            return;

        var (x0, y0) = MundoParaTela(atual.Origem);
        var (x1, y1) = MundoParaTela(atual.Ponto);
        float x = (float)((x0 + x1) / 2), y = (float)((y0 + y1) / 2);
        // Manhattan length on screen under 34 px hides the label, since it would cover the short
        // guide line.
        if (Math.Abs(x1 - x0) + Math.Abs(y1 - y0) < 34)
            return;

        string texto = atual.Distancia.ToString("N2", Ptbr);
        using var fonte = new SKFont(SKTypeface.FromFamilyName("Consolas") ?? SKTypeface.Default, 12)
        { Size = (float)(12 * _pixelsPorDip) };
        float largura = fonte.MeasureText(texto);
        var caixa = new SKRect(x - largura / 2 - 4, y - 9, x + largura / 2 + 4, y + 7);
        using var fundo = new SKPaint { Color = new SKColor(0, 0, 0, 190), IsAntialias = true };
        using var paint = new SKPaint { Color = CorAuxiliar, IsAntialias = true };
        canvas.DrawRoundRect(caixa, 3, 3, fundo);
        canvas.DrawText(texto, x - largura / 2, y + 3, SKTextAlign.Left, fonte, paint);
    }

    /// O marcador do ponto de engate atual, com um símbolo para cada tipo de engate, na
    /// cor de auxiliar.
    private void DesenharEngate(SKCanvas canvas)
    {
        if (_engateAtual is not { } engate)
            return;

        var (x, y) = MundoParaTela(engate.Point);
        float px = (float)x, py = (float)y;
        using var traco = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2,
            Color = CorAuxiliar,
            IsAntialias = true,
        };

        switch (engate.Kind)
        {
            case NordaVex.Core.Geometry.SnapKind.Endpoint:
                canvas.DrawRect(new SKRect(px - 7, py - 7, px + 7, py + 7), traco);
                break;
            case NordaVex.Core.Geometry.SnapKind.Midpoint:
                DesenharTriangulo(canvas, px, py, 7, traco);
                break;
            case NordaVex.Core.Geometry.SnapKind.Center:
                canvas.DrawCircle(px, py, 7, traco);
                break;
            case NordaVex.Core.Geometry.SnapKind.Quadrant:
                DesenharLosango(canvas, px, py, 7, traco);
                break;
            case NordaVex.Core.Geometry.SnapKind.Intersection:
                canvas.DrawLine(px - 7, py - 7, px + 7, py + 7, traco);
                canvas.DrawLine(px - 7, py + 7, px + 7, py - 7, traco);
                break;
            case NordaVex.Core.Geometry.SnapKind.Perpendicular:
                canvas.DrawLine(px - 7, py - 7, px - 7, py + 7, traco);
                canvas.DrawLine(px - 7, py + 7, px + 7, py + 7, traco);
                canvas.DrawLine(px - 7, py, px, py, traco);
                canvas.DrawLine(px, py, px, py + 7, traco);
                break;
            case NordaVex.Core.Geometry.SnapKind.Tangent:
                canvas.DrawCircle(px, py, 7, traco);
                canvas.DrawLine(px - 7, py - 7, px + 7, py - 7, traco);
                break;
            case NordaVex.Core.Geometry.SnapKind.Node:
                canvas.DrawCircle(px, py, 7, traco);
                canvas.DrawLine(px - 7, py, px + 7, py, traco);
                canvas.DrawLine(px, py - 7, px, py + 7, traco);
                break;
            case NordaVex.Core.Geometry.SnapKind.Insertion:
                canvas.DrawRect(new SKRect(px - 7, py - 7, px, py), traco);
                canvas.DrawRect(new SKRect(px, py, px + 7, py + 7), traco);
                break;
            default:
                DesenharAmpulheta(canvas, px, py, 7, traco);
                break;
        }
    }

    private static void DesenharTriangulo(SKCanvas canvas, float x, float y, float r, SKPaint traco)
    {
        // Each marker path is closed and detached into an SKPath that is disposed after drawing.
        var path = new SKPathBuilder();
        path.MoveTo(x, y - r);
        path.LineTo(x + r, y + r);
        path.LineTo(x - r, y + r);
        path.Close();
        using var forma = path.Detach();
        canvas.DrawPath(forma, traco);
    }

    private static void DesenharLosango(SKCanvas canvas, float x, float y, float r, SKPaint traco)
    {
        var path = new SKPathBuilder();
        path.MoveTo(x, y - r);
        path.LineTo(x + r, y);
        path.LineTo(x, y + r);
        path.LineTo(x - r, y);
        path.Close();
        using var forma = path.Detach();
        canvas.DrawPath(forma, traco);
    }

    private static void DesenharAmpulheta(SKCanvas canvas, float x, float y, float r, SKPaint traco)
    {
        var path = new SKPathBuilder();
        // The hourglass crosses its own diagonals between the top and bottom edges, the fallback
        // marker for any other snap kind.
        path.MoveTo(x - r, y - r);
        path.LineTo(x + r, y - r);
        path.LineTo(x - r, y + r);
        path.LineTo(x + r, y + r);
        path.Close();
        using var forma = path.Detach();
        canvas.DrawPath(forma, traco);
    }

    /// A janela de escolha por arrasto: caixa de borda contínua da esquerda para a
    /// direita (só pega o que estiver totalmente dentro) e tracejada da direita para a
    /// esquerda (pega tudo que tocar).
    private void DesenharJanelaDeSelecao(SKCanvas canvas)
    {
        if (!_arrastandoSelecao)
            return;

        double x0 = _dragStart.X * _pixelsPorDip, y0 = _dragStart.Y * _pixelsPorDip;
        double x1 = _lastMouse.X * _pixelsPorDip, y1 = _lastMouse.Y * _pixelsPorDip;
        var rect = new SKRect((float)Math.Min(x0, x1), (float)Math.Min(y0, y1),
                              (float)Math.Max(x0, x1), (float)Math.Max(y0, y1));

        // Direction is judged from the horizontal component only: dragging rightward, even
        // straight up or down, gives the solid window.
        bool paraADireita = x1 >= x0;
        var cor = paraADireita ? Tema.JanelaInteira : Tema.JanelaCerca;
        using var fundo = new SKPaint { Style = SKPaintStyle.Fill, Color = cor.WithAlpha(40) };
        using var borda = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1,
            Color = cor,
            PathEffect = paraADireita ? null : SKPathEffect.CreateDash(new float[] { 6, 4 }, 0),
        };
        canvas.DrawRect(rect, fundo);
        canvas.DrawRect(rect, borda);
    }

    /// A medição em curso: a linha tracejada do ponto inicial ao atual, com um círculo em
    /// cada ponta.
    private void DesenharMedicao(SKCanvas canvas)
    {
        if (_medicaoInicio is not { } inicio)
            return;

        var (ax, ay) = MundoParaTela(inicio);
        var (bx, by) = MundoParaTela(_medicaoAtual);

        using var traco = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            Color = CorAuxiliar,
            IsAntialias = true,
            PathEffect = SKPathEffect.CreateDash(new float[] { 8, 5 }, 0),
        };
        canvas.DrawLine((float)ax, (float)ay, (float)bx, (float)by, traco);

        using var pontos = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, Color = CorAuxiliar, IsAntialias = true };
        // Circles and dash lengths are in screen pixels, as both ends are converted to screen
        // before drawing.
        canvas.DrawCircle((float)ax, (float)ay, 4, pontos);
        canvas.DrawCircle((float)bx, (float)by, 4, pontos);
    }
}
