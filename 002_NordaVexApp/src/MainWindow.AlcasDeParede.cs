/*
 * Lets the user drag a handle of a selected wall in the 2D plan or in the 3D view. In the plan,
 * pressing stores the grabbed wall and handle in _alcaDoModelo. Each move only updates
 * _destinoDaAlcaDoModelo and repaints. Releasing applies the move only if _arrastePassouDoLimiar
 * is set. In 3D, the cursor becomes a ray that is intersected with the horizontal plane at the
 * wall's height, so _destino3D is kept in drawing units, the same as the plan destination. Both
 * paths share the handle list, DesenharAlca and AplicarAlcaDeParede, and the ghost line is
 * computed with WallEditor.Prever from the same destination that will be applied.
 */
using System.Windows;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using SkiaSharp;

namespace NordaVex.App;

// As alças das paredes selecionadas (início, meio, fim da linha de locação), na planta e no 3D:
// pegar, arrastar com o fantasma do novo eixo, soltar (WallEditor.Mover, desfazível pelo
// AlterarModelo) ou cancelar. Seguem o mesmo caminho das alças de elemento.
public partial class MainWindow : Window
{
    /// <summary>
    /// While a tool or command is running this yields nothing, so handles disappear from both
    /// drawing and hit-testing. Only the first 100 selected walls are considered.
    /// </summary>
    private IEnumerable<(WallElement Parede, WallHandle Alca, Point2 Posicao)> AlcasDasParedesDaSelecao()
    {
        if (_tool != null || _comandoRodando) yield break;
        foreach (var parede in ParedesDaSelecao().Take(100))
            foreach (var (alca, posicao) in WallEditor.Alcas(parede, MetrosPorUnidadeDoDesenho))
                yield return (parede, alca, posicao);
    }

    private (Guid, WallHandle)? AlcaDoModeloSobOCursor(Point2 mundo)
    {
        // Converts a radius in screen pixels into world units. Math.Max stops a zero scale from
        // dividing by zero. For example, with 6 px, _pixelsPorDip 1.5 and scale 2, the tolerance
        // is 4.5 units. The first handle within range wins, in enumeration order.
        double tolerancia = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
        foreach (var (parede, alca, posicao) in AlcasDasParedesDaSelecao())
            if (mundo.DistanceTo(posicao) <= tolerancia) return (parede.Id, alca);
        return null;
    }

    private bool PegarAlcaDoModelo(Point2 ponto)
    {
        // Handles can be grabbed here only in the plan; the 3D view uses PegarAlcaDeParede3D.
        if (Vista3DAtiva) return false;
        double tolerancia = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
        foreach (var (parede, alca, posicao) in AlcasDasParedesDaSelecao())
        {
            if (ponto.DistanceTo(posicao) > tolerancia) continue;
            _alcaDoModelo = (parede, alca, posicao);
            // The destination and the drag anchor both start at the handle itself, so a press with
            // no movement points at the current position.
            _destinoDaAlcaDoModelo = posicao;
            _ancoraDoArraste = posicao;
            InfoText.Text = alca == WallHandle.Meio
                ? "Arraste a parede inteira e solte no lugar (F8 trava a direção; Esc cancela)."
                : "Arraste a ponta da parede e solte no lugar (F8 trava; Esc cancela).";
            return true;
        }
        return false;
    }

    private void MoverAlcaDoModelo(Point2 destino)
    {
        // With nothing grabbed this does nothing. Only the destination and the repaint change; the
        // model is untouched until release.
        if (_alcaDoModelo is null) return;
        _destinoDaAlcaDoModelo = destino;
        CanvasView.InvalidateVisual();
    }

    private void SoltarAlcaDoModelo()
    {
        if (_alcaDoModelo is { } pega)
        {
            // The grab is cleared whether or not the move is applied, so a press and release below
            // the threshold leaves the wall as it was.
            _alcaDoModelo = null;
            _ancoraDoArraste = null;
            if (_arrastePassouDoLimiar && pega.Item1 is WallElement parede)
                AplicarAlcaDeParede(parede, pega.Item2, _destinoDaAlcaDoModelo);
        }
        // Capture is released and the canvas repainted even when nothing was grabbed.
        CanvasView.ReleaseMouseCapture();
        CanvasView.InvalidateVisual();
    }

    private void CancelarAlcaDoModelo()
    {
        _alcaDoModelo = null;
        _ancoraDoArraste = null;
        CanvasView.ReleaseMouseCapture();
        CanvasView.InvalidateVisual();
    }

    private void AplicarAlcaDeParede(WallElement parede, WallHandle alca, Point2 destino)
    {
        bool moveu = false;
        // Mover runs inside AlterarModelo, so the change is one undo step named "Mover parede".
        // Its boolean result leaves the lambda through the captured flag.
        AlterarModelo("Mover parede", () => moveu = WallEditor.Mover(parede, alca, destino, MetrosPorUnidadeDoDesenho));
        InfoText.Text = moveu ? "Parede movida." : "A parede ficaria sem comprimento: nada mudou.";
        AtualizarPaletaDePropriedades();
    }

    /// <summary>As alças, em tela: quadrados nas pontas, losango no meio.</summary>
    private void DesenharAlcasDoModelo(SKCanvas canvas)
    {
        if (Vista3DAtiva) return;
        using var preenchimento = new SKPaint { Style = SKPaintStyle.Fill, Color = CorAlcaDoModelo };
        using var contorno = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = SKColors.White };
        foreach (var (parede, alca, posicao) in AlcasDasParedesDaSelecao())
        {
            var (x, y) = MundoParaTela(posicao);
            // The hovered handle is matched by wall Id and handle kind. It is drawn with a
            // half-size of 7 DIPs instead of 5, converted to pixels.
            bool sob = _alcaDoModeloSobOCursor is { } s && s.Item1 == parede.Id && s.Item2 == alca;
            DesenharAlca(canvas, (float)x, (float)y, (float)((sob ? 7 : 5) * _pixelsPorDip), alca == WallHandle.Meio, preenchimento, contorno);
        }
    }

    private static void DesenharAlca(SKCanvas canvas, float x, float y, float meio, bool losango, SKPaint preenchimento, SKPaint contorno)
    {
        // meio is half the side: the square spans 2·meio and the diamond's corners lie meio from
        // the centre. The fill is drawn before the outline so the white border stays on top.
        if (!losango)
        {
            var quadrado = new SKRect(x - meio, y - meio, x + meio, y + meio);
            canvas.DrawRect(quadrado, preenchimento);
            canvas.DrawRect(quadrado, contorno);
            return;
        }
        using var caminho = new SKPath();
        caminho.MoveTo(x, y - meio);
        caminho.LineTo(x + meio, y);
        caminho.LineTo(x, y + meio);
        caminho.LineTo(x - meio, y);
        caminho.Close();
        canvas.DrawPath(caminho, preenchimento);
        canvas.DrawPath(caminho, contorno);
    }

    /// <summary>O novo eixo enquanto se arrasta, no mundo.</summary>
    private void DesenharFantasmaDaAlcaDoModelo(SKCanvas canvas)
    {
        // The ghost line appears only after the drag passes the threshold.
        if (_alcaDoModelo is not { } pega || !_arrastePassouDoLimiar || pega.Item1 is not WallElement parede) return;
        var (inicio, fim) = WallEditor.Prever(parede, pega.Item2, _destinoDaAlcaDoModelo, MetrosPorUnidadeDoDesenho);
        using var traco = new SKPaint
        {
            Style = SKPaintStyle.Stroke, Color = CorAlcaDoModelo, IsAntialias = true,
            StrokeWidth = (float)(parede.Tipo.EspessuraM / MetrosPorUnidadeDoDesenho),
        };
        canvas.DrawLine((float)inicio.X, (float)inicio.Y, (float)fim.X, (float)fim.Y, traco);
    }

    // ── No 3D ──────────────────────────────────────────────────────────────

    private IEnumerable<(WallElement Parede, WallHandle Alca, Point3 Origem)> AlcasDasParedesNoTresD()
    {
        // Walls with no level, or with no height from CotaM, are skipped. Plan positions are
        // scaled to metres, so (250, 400) at 0.01 m per unit becomes (2.5, 4.0, cota).
        foreach (var (parede, alca, posicao) in AlcasDasParedesDaSelecao())
            if (PavimentoDoElemento(parede) is { } pavimento && AlcasNoEspaco.CotaM(parede, pavimento) is { } cota)
                yield return (parede, alca, new Point3(posicao.X * MetrosPorUnidadeDoDesenho, posicao.Y * MetrosPorUnidadeDoDesenho, cota));
    }

    private (WallElement, WallHandle)? AlcaDeParede3DSobOCursor(Point pos)
    {
        if (_aba is null) return null;
        // The viewport size is in physical pixels, the same space that Projetar returns.
        double largura = CanvasView.ActualWidth * _pixelsPorDip, altura = CanvasView.ActualHeight * _pixelsPorDip;
        foreach (var (parede, alca, origem) in AlcasDasParedesNoTresD())
        {
            var tela = _aba.Camera.Projetar(origem, largura, altura);
            // Points with depth below 1e-6, at or behind the camera, have no usable screen
            // position and are skipped.
            if (tela.Profundidade < 1e-6) continue;
            // The cursor is converted from DIPs to pixels and compared on screen, so there is no
            // division by a scale as in the plan.
            if (Math.Sqrt(Math.Pow(pos.X * _pixelsPorDip - tela.X, 2) + Math.Pow(pos.Y * _pixelsPorDip - tela.Y, 2)) <= TolerânciaPixels * _pixelsPorDip)
                return (parede, alca);
        }
        return null;
    }

    private bool PegarAlcaDeParede3D(Point pos)
    {
        if (AlcaDeParede3DSobOCursor(pos) is not { } achada) return false;
        _alca3D = achada;
        // The destination starts at the grabbed handle's plan position, looked up by handle kind.
        _destino3D = WallEditor.Alcas(achada.Item1, MetrosPorUnidadeDoDesenho).First(a => a.Alca == achada.Item2).Posicao;
        // The press point is kept so that MoverAlcaDeParede3D can measure the drag threshold from
        // it.
        _pressaoAlca3D = pos;
        _arraste3DPassouDoLimiar = false;
        InfoText.Text = "Arraste a alça da parede e solte no lugar (Esc cancela).";
        // Capturing the mouse keeps move and release events arriving when the cursor leaves the
        // canvas.
        CanvasView.CaptureMouse();
        return true;
    }

    private void MoverAlcaDeParede3D(Point pos)
    {
        // If any piece is missing, the previous destination stays.
        if (_alca3D is not { } pega || _aba is null || PavimentoDoElemento(pega.Item1) is not { } pavimento
            || AlcasNoEspaco.CotaM(pega.Item1, pavimento) is not { } cota) return;
        double largura = CanvasView.ActualWidth * _pixelsPorDip, altura = CanvasView.ActualHeight * _pixelsPorDip;
        var raio = _aba.Camera.RaioDoPixel(pos.X * _pixelsPorDip, pos.Y * _pixelsPorDip, largura, altura);
        // If the ray has no intersection with the plane at the wall's height, the destination is
        // left unchanged.
        if (raio.InterseccaoComZ(cota) is not { } noPlano) return;
        // Dividing by MetrosPorUnidadeDoDesenho returns metres to drawing units, the inverse of
        // AlcasDasParedesNoTresD.
        _destino3D = new Point2(noPlano.X / MetrosPorUnidadeDoDesenho, noPlano.Y / MetrosPorUnidadeDoDesenho);
        // The threshold is a Manhattan distance in DIPs: moving 3 right and 2 down reaches 5. Once
        // set, the flag stays true until the next grab.
        if (Math.Abs(pos.X - _pressaoAlca3D.X) + Math.Abs(pos.Y - _pressaoAlca3D.Y) >= 5) _arraste3DPassouDoLimiar = true;
        CanvasView.InvalidateVisual();
    }

    private void SoltarAlcaDeParede3D()
    {
        if (_alca3D is { } pega)
        {
            _alca3D = null;
            if (_arraste3DPassouDoLimiar)
            {
                AplicarAlcaDeParede(pega.Item1, pega.Item2, _destino3D);
                // The 3D mesh is invalidated only when a move was attempted.
                InvalidarMalha3D();
            }
        }
        CanvasView.ReleaseMouseCapture();
        CanvasView.InvalidateVisual();
    }

    private void CancelarAlcaDeParede3D()
    {
        _alca3D = null;
        CanvasView.ReleaseMouseCapture();
        CanvasView.InvalidateVisual();
    }

    private void DesenharAlcasDeParede3D(SKCanvas canvas)
    {
        if (_aba is null) return;
        double largura = CanvasView.ActualWidth * _pixelsPorDip, altura = CanvasView.ActualHeight * _pixelsPorDip;
        using var preenchimento = new SKPaint { Style = SKPaintStyle.Fill, Color = CorAlcaDoModelo };
        using var contorno = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = SKColors.White };
        foreach (var (parede, alca, origem) in AlcasDasParedesNoTresD())
        {
            var tela = _aba.Camera.Projetar(origem, largura, altura);
            if (tela.Profundidade < 1e-6) continue;
            bool sob = _alcaDeParede3DSobOCursor is { } s && s.Item1 == parede.Id && s.Item2 == alca;
            DesenharAlca(canvas, (float)tela.X, (float)tela.Y, (float)((sob ? 7 : 5) * _pixelsPorDip), alca == WallHandle.Meio, preenchimento, contorno);
        }
    }

    /// <summary>O novo eixo da parede arrastada no 3D, na cota dela.</summary>
    private void DesenharFantasmaDaAlcaDeParede3D(SKCanvas canvas)
    {
        if (_alca3D is not { } pega || !_arraste3DPassouDoLimiar || _aba is null
            || PavimentoDoElemento(pega.Item1) is not { } pavimento || AlcasNoEspaco.CotaM(pega.Item1, pavimento) is not { } cota) return;
        // The predicted axis is projected at the wall's height. Its stroke is a fixed 3 DIPs
        // rather than the wall thickness.
        var (inicio, fim) = WallEditor.Prever(pega.Item1, pega.Item2, _destino3D, MetrosPorUnidadeDoDesenho);
        double largura = CanvasView.ActualWidth * _pixelsPorDip, altura = CanvasView.ActualHeight * _pixelsPorDip;
        var a = _aba.Camera.Projetar(new Point3(inicio.X * MetrosPorUnidadeDoDesenho, inicio.Y * MetrosPorUnidadeDoDesenho, cota), largura, altura);
        var b = _aba.Camera.Projetar(new Point3(fim.X * MetrosPorUnidadeDoDesenho, fim.Y * MetrosPorUnidadeDoDesenho, cota), largura, altura);
        // If either end is behind the camera, no line is drawn.
        if (a.Profundidade < 1e-6 || b.Profundidade < 1e-6) return;
        using var traco = new SKPaint { Style = SKPaintStyle.Stroke, Color = CorAlcaDoModelo, StrokeWidth = (float)(3 * _pixelsPorDip), IsAntialias = true };
        canvas.DrawLine((float)a.X, (float)a.Y, (float)b.X, (float)b.Y, traco);
    }
}

public partial class MainWindow
{
    /// <summary>Onde um ponto do 3D cai na tela, em DIPs (null atrás da câmera), para o teste clicar ali.</summary>
    private Point? ProjetarParaTelaDeTeste(Point3 ponto)
    {
        if (_aba is null) return null;
        var tela = _aba.Camera.Projetar(ponto, CanvasView.ActualWidth * _pixelsPorDip, CanvasView.ActualHeight * _pixelsPorDip);
        // Dividing by _pixelsPorDip turns the physical pixels back into DIPs.
        return tela.Profundidade < 1e-6 ? null : new Point(tela.X / _pixelsPorDip, tela.Y / _pixelsPorDip);
    }
}
