/*
 * Lets the user drag the grips of selected elements in the 2D plan and in the 3D view, showing a
 * preview during the drag and changing the model only on release. In 2D, IniciarAlcaDeElemento
 * stores the grip, MoverAlcaDeElemento updates the destination, and AplicarSolturaDaAlcaDeElemento
 * hands it to AplicarAlca once the drag threshold was passed. In 3D, the grips from
 * AlcasDeElementosDaSelecao are lifted to their level's elevation and projected through the tab
 * camera for hit testing and drawing. On each mouse move the cursor ray is intersected with that
 * elevation plane to get the plan-space destination. On release the code switches on the element
 * type and calls the matching editor inside AlterarModelo. The internal DeTeste methods drive the
 * same steps without capturing or releasing the mouse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Quantities;
using SkiaSharp;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pega a primeira alça de elemento da seleção ao alcance do cursor, numa tolerância
    /// de dez pixels. Devolve <c>false</c> se não há nada ali.
    /// </summary>
    private bool IniciarAlcaDeElemento(Point2 ponto)
    {
        // Converts the pixel tolerance into plan units: pixels times pixels per DIP, divided by
        // the viewport scale. The scale is floored at 1e-9 so a zero scale cannot divide by zero.
        // Example: tolerance 10, 1.5 pixels per DIP and scale 3 give 10 × 1.5 / 3 = 5 units.
        var tolerância = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
        // The first grip within tolerance wins, in the order AlcasDeElementosDaSelecao yields
        // them, not the nearest one.
        foreach (var (elemento, alca, ponto2) in AlcasDeElementosDaSelecao())
        {
            if (ponto.DistanceTo(ponto2) > tolerância)
            {
                continue;
            }
            // Destination and drag anchor both start on the grip itself, so the preview begins
            // exactly where the grip was.
            _alcaDeElemento = (elemento, alca, ponto2);
            _destinoDaAlcaDeElemento = ponto2;
            _ancoraDoArraste = ponto2;
            // The hint depends on the element type, and a beam also depends on whether the grip
            // moves the whole beam or one end.
            InfoText.Text = elemento switch
            {
                ColumnElement => "Arraste o pilar e solte no lugar (F8 trava a direção; Esc cancela).",
                BeamElement when EhAlcaDeMoverInteiro(alca) =>
                    "Arraste a viga inteira e solte no lugar (F8 trava; Esc cancela).",
                BeamElement => "Arraste a ponta da viga e solte no lugar (F8 trava; Esc cancela).",
                _ => "Arraste o vértice e solte no lugar (F8 trava; Esc cancela)."
            };
            return true;
        }
        return false;
    }

    private void MoverAlcaDeElemento(Point2 destino)
    {
        // Moves that arrive while no grip is held are ignored.
        if (_alcaDeElemento is null)
        {
            return;
        }
        // Only the destination is stored here, and the model is untouched until release; the
        // invalidate makes the canvas repaint the preview.
        _destinoDaAlcaDeElemento = destino;
        CanvasView.InvalidateVisual();
    }

    private void SoltarAlcaDeElemento()
    {
        // Applies the drop first and then gives the mouse capture back.
        AplicarSolturaDaAlcaDeElemento();
        CanvasView.ReleaseMouseCapture();
    }

    private void AplicarSolturaDaAlcaDeElemento()
    {
        if (_alcaDeElemento is null)
        {
            return;
        }
        var (elemento, alca, _) = _alcaDeElemento.Value;
        // The grip is cleared before anything else, so the drag counts as over even on the early
        // return below.
        _alcaDeElemento = null;
        if (!_arrastePassouDoLimiar)
        {
            // Soltar antes de andar não muda nada: não polui a pilha com uma alteração vazia.
            CanvasView.InvalidateVisual();
            return;
        }
        // Aplicada ao soltar, não durante.
        InfoText.Text = AplicarAlca(elemento, alca, _destinoDaAlcaDeElemento);
        // The properties palette is refreshed because the drop may have changed the selected
        // element's values.
        AtualizarPaletaDePropriedades();
        CanvasView.InvalidateVisual();
    }

    private void CancelarAlcaDeElemento()
    {
        if (_alcaDeElemento is null)
        {
            return;
        }
        // Cancelling drops the held grip without touching the model and frees the mouse.
        _alcaDeElemento = null;
        CanvasView.ReleaseMouseCapture();
        CanvasView.InvalidateVisual();
    }

    /// <summary>
    /// O pilar no tamanho e na direção a que ele vai, sem mexer nele: o fantasma que se arrasta na
    /// tela.
    /// </summary>
    private void PreviaDoPilarCom(SKCanvas canvas, SKPaint traco, Point2 centro, double rotacao, ElementType tipo)
    {
        // Half sizes are in drawing units. When LarguraM is zero or less the width falls back to
        // the thickness, so the outline is a square. Example: EspessuraM 0.2 with 100 units per
        // metre gives a half size of 10.
        var meiaEspessura = tipo.EspessuraM * UnidadesPorMetro / 2;
        var meiaLargura = (tipo.LarguraM > 0 ? tipo.LarguraM : tipo.EspessuraM) * UnidadesPorMetro / 2;
        var cos = Math.Cos(rotacao);
        var sen = Math.Sin(rotacao);
        // Rotates a local offset by rotacao in radians about the centre, then translates it.
        // Example: rotation π/2 and offset (10, 0) lands at (centro.X, centro.Y + 10).
        Point2 Canto(double x, double y) => new(centro.X + x * cos - y * sen, centro.Y + x * sen + y * cos);
        // The corners are listed in order around the rectangle, so the closed path does not cross
        // itself.
        var contorno = new[]
        {
            Canto(-meiaLargura, -meiaEspessura), Canto(meiaLargura, -meiaEspessura),
            Canto(meiaLargura, meiaEspessura), Canto(-meiaLargura, meiaEspessura)
        };
        var path = new SKPathBuilder();
        path.MoveTo((float)contorno[0].X, (float)contorno[0].Y);
        for (var i = 1; i < contorno.Length; i++)
        {
            path.LineTo((float)contorno[i].X, (float)contorno[i].Y);
        }
        path.Close();
        // SKPath é unmanaged: quem constrói é dono dele, como no resto do editor.
        using var previa = path.Detach();
        canvas.DrawPath(previa, traco);
    }

    /// <summary>
    /// Pega a alça de elemento como a GUI do usuário faria. Existe <b>só para o teste</b>.
    /// </summary>
    internal bool PegarAlcaDeElementoDeTeste(Point2 ponto) => IniciarAlcaDeElemento(ponto);

    /// <summary>
    /// Test helper: marks the threshold as passed so that the next release applies the change.
    /// </summary>
    internal void MoverAlcaDeElementoDeTeste(Point2 destino)
    {
        // No teste o arraste já conta como começado: soltar aplica.
        _arrastePassouDoLimiar = true;
        MoverAlcaDeElemento(destino);
    }

    internal void SoltarAlcaDeElementoDeTeste() => AplicarSolturaDaAlcaDeElemento();

    internal void CancelarAlcaDeElementoDeTeste()
    {
        // Test variant: clears the grip without releasing the capture, because the test never
        // takes it.
        _alcaDeElemento = null;
        CanvasView.InvalidateVisual();
    }

    /// <summary>
    /// Finds the element's level by a case-insensitive name match, and returns null when there is
    /// no model or no name matches.
    /// </summary>
    private Level? PavimentoDoElemento(BuildingElement elemento)
        => Modelo?.Pavimentos.FirstOrDefault(p => string.Equals(p.Nome, elemento.Pavimento,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// As alças dos vértices dos elementos da seleção, no 3D: a mesma coleta do 2D, só que cada
    /// vértice levanta até a cota do pavimento do próprio elemento — pilar e viga cada um agarra na
    /// sua altura. Com mais de duzentas alças, não se mostra nenhuma.
    /// </summary>
    private IEnumerable<(BuildingElement Elemento, object Alca, Point3 Origem)> AlcasDeElementosNoTresD()
    {
        if (Modelo is null)
        {
            // Without a model there are no 3D grips.
            yield break;
        }
        // Factor that converts plan units into metres, taken from the current unit.
        var metrosPorUnidade = MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        // Take(201) reads one past the limit, so counting stops early; if more than 200 grips
        // exist, none are yielded.
        var alcas = AlcasDeElementosDaSelecao().Take(201).ToList();
        if (alcas.Count > 200)
        {
            yield break;
        }
        foreach (var (elemento, alca, ponto2) in alcas)
        {
            var pavimento = PavimentoDoElemento(elemento);
            // Grips whose level is not found, or whose CotaM is null, are skipped. X and Y become
            // metres and Z is the elevation. Example: (250, 100) at 0.01 m per unit and elevation
            // 3 gives (2.5, 1.0, 3).
            if (pavimento is not null && AlcasNoEspaco.CotaM(elemento, pavimento) is { } cota)
            {
                yield return (elemento, alca, new Point3(ponto2.X * metrosPorUnidade, ponto2.Y * metrosPorUnidade, cota));
            }
        }
    }

    /// <summary>
    /// De qual alça se trata, se o cursor está em cima dela — pixels de tolerância sobre pixels.
    /// </summary>
    private (BuildingElement Elemento, object Alca)? AlcaDeElemento3DSobOCursor(Point pos)
    {
        // Without a 3D tab there is no camera, so nothing can be under the cursor.
        if (_aba is null)
        {
            return null;
        }
        // Works in physical pixels because the camera projects into a pixel-sized viewport. The
        // tolerance is in pixels too, so no scale conversion is needed here, unlike in 2D.
        var largura = CanvasView.ActualWidth * _pixelsPorDip;
        var altura = CanvasView.ActualHeight * _pixelsPorDip;
        var cursorX = pos.X * _pixelsPorDip;
        var cursorY = pos.Y * _pixelsPorDip;
        var tolerancia = TolerânciaPixels * _pixelsPorDip;
        foreach (var (elemento, alca, ponto3) in AlcasDeElementosNoTresD())
        {
            var tela = _aba.Camera.Projetar(ponto3, largura, altura);
            // A depth below 1e-6 means the point is at or behind the camera, so it has no usable
            // screen position.
            if (tela.Profundidade < 1e-6)
            {
                continue;
            }
            var dx = cursorX - tela.X;
            var dy = cursorY - tela.Y;
            // Uses Euclidean distance on screen, and the first grip within tolerance is returned.
            if (Math.Sqrt(dx * dx + dy * dy) <= tolerancia)
            {
                return (elemento, alca);
            }
        }
        return null;
    }

    private void DesenharAlcasDeElementos3D(SKCanvas canvas)
    {
        if (_aba is null)
        {
            return;
        }
        var largura = CanvasView.ActualWidth * _pixelsPorDip;
        var altura = CanvasView.ActualHeight * _pixelsPorDip;
        // The paints are created and disposed on every draw.
        using var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = CorAlcaDoModelo };
        using var bordaBranca = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = SKColors.White };
        // Normal grips have a radius of 5 DIPs and the hovered one 7, both scaled to physical
        // pixels.
        var raioComum = (float)(5 * _pixelsPorDip);
        var raioNoCursor = (float)(7 * _pixelsPorDip);
        foreach (var (elemento, alca, ponto3) in AlcasDeElementosNoTresD())
        {
            var tela = _aba.Camera.Projetar(ponto3, largura, altura);
            if (tela.Profundidade < 1e-6)
            {
                continue;
            }
            // The hovered grip is matched by element Id, and the grip by Equals rather than ==,
            // because it is held as object.
            var emFoco = _alcaDeElemento3DSobOCursor is { } sob && sob.Item1 == elemento.Id
                && Equals(sob.Item2, alca);
            var raio = emFoco ? raioNoCursor : raioComum;
            var x = (float)tela.X;
            var y = (float)tela.Y;
            // Whole-move grips are drawn as diamonds and the others as squares; each is filled and
            // then outlined in white.
            if (EhAlcaDeMoverInteiro(alca))
            {
                var path = new SKPathBuilder();
                path.MoveTo(x, y - raio);
                path.LineTo(x + raio, y);
                path.LineTo(x, y + raio);
                path.LineTo(x - raio, y);
                path.Close();
                using var losango = path.Detach();
                canvas.DrawPath(losango, fill);
                canvas.DrawPath(losango, bordaBranca);
            }
            else
            {
                var quadrado = new SKRect(x - raio, y - raio, x + raio, y + raio);
                canvas.DrawRect(quadrado, fill);
                canvas.DrawRect(quadrado, bordaBranca);
            }
        }
    }

    private void DesenharFantasmaDeElemento3D(SKCanvas canvas)
    {
        // The ghost is drawn only after the 3D drag passed its threshold and once the level and
        // elevation can be resolved.
        if (_alcaDeElemento3D is not { } alcaDeElemento3D || !_arrasteDeElemento3DPassouDoLimiar
            || _aba is null || PavimentoDoElemento(alcaDeElemento3D.Item1) is not { } pavimento
            || AlcasNoEspaco.CotaM(alcaDeElemento3D.Item1, pavimento) is not { } cota)
        {
            return;
        }
        var (elemento, alca) = alcaDeElemento3D;
        var metrosPorUnidade = MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        // The contour comes back in plan units; each vertex below is scaled to metres and placed
        // at the element's elevation.
        var contorno = ContornoPrevistoDeElemento(elemento, alca, _destinoDeElemento3D, metrosPorUnidade);
        // Fewer than two points, such as the empty list for a zero-length beam, means there is no
        // outline to draw.
        if (contorno.Count < 2)
        {
            return;
        }
        var largura = CanvasView.ActualWidth * _pixelsPorDip;
        var altura = CanvasView.ActualHeight * _pixelsPorDip;
        var path = new SKPathBuilder();
        for (var i = 0; i < contorno.Count; i++)
        {
            var tela = _aba.Camera.Projetar(new Point3(contorno[i].X * metrosPorUnidade,
                contorno[i].Y * metrosPorUnidade, cota), largura, altura);
            if (i == 0)
            {
                path.MoveTo((float)tela.X, (float)tela.Y);
            }
            else
            {
                path.LineTo((float)tela.X, (float)tela.Y);
            }
        }
        path.Close();
        using var previa = path.Detach();
        using var traco = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f * (float)_pixelsPorDip,
            Color = CorAlcaDoModelo,
            IsAntialias = true
        };
        canvas.DrawPath(previa, traco);
    }

    /// <summary>
    /// O contorno do elemento com a alça em <paramref name="destino"/>, todo vértice ao lado do
    /// outro, na ordem em que se anda em volta — devolvido em vez de desenhado, porque aqui a
    /// prévia anda pelo espaço e precisa projetar.
    /// </summary>
    private static List<Point2> ContornoPrevistoDeElemento(BuildingElement elemento, object alca, Point2 destino,
        double metrosPorUnidade)
    {
        switch (elemento)
        {
            case ColumnElement coluna:
            {
                var centro = ColumnEditor.Prever(coluna, (ColumnHandle)alca, destino);
                // Sizes in metres are divided by metres per unit to get plan units. Example:
                // EspessuraM 0.3 at 0.01 m per unit gives a half thickness of 15. A width of zero
                // falls back to the thickness.
                var meiaEspessura = coluna.Tipo.EspessuraM / 2 / metrosPorUnidade;
                var meiaLargura = (coluna.Tipo.LarguraM > 0 ? coluna.Tipo.LarguraM : coluna.Tipo.EspessuraM) / 2 / metrosPorUnidade;
                var cos = Math.Cos(coluna.Rotacao);
                var sen = Math.Sin(coluna.Rotacao);
                Point2 Canto(double x, double y) => new(centro.X + x * cos - y * sen, centro.Y + x * sen + y * cos);
                return
                [
                    Canto(-meiaLargura, -meiaEspessura), Canto(meiaLargura, -meiaEspessura),
                    Canto(meiaLargura, meiaEspessura), Canto(-meiaLargura, meiaEspessura)
                ];
            }
            case BeamElement viga:
            {
                // The beam editor predicts the new start and end for this grip and destination.
                var (comeco, fim) = BeamEditor.Prever(viga, (BeamHandle)alca, destino);
                var comprimento = comeco.DistanceTo(fim);
                // A zero-length beam would divide by zero when normalising, so it returns an empty
                // outline.
                if (comprimento < 1e-9)
                {
                    return [];
                }
                var meiaEspessura = viga.Tipo.EspessuraM / 2 / metrosPorUnidade;
                // The normal is (-dy, dx) over the length, times the half thickness. Example:
                // (0,0) to (10,0) with half thickness 1 gives normal (0,1) and corners (0,1),
                // (10,1), (10,-1), (0,-1).
                var normalX = -(fim.Y - comeco.Y) / comprimento * meiaEspessura;
                var normalY = (fim.X - comeco.X) / comprimento * meiaEspessura;
                return
                [
                    new Point2(comeco.X + normalX, comeco.Y + normalY), new Point2(fim.X + normalX, fim.Y + normalY),
                    new Point2(fim.X - normalX, fim.Y - normalY), new Point2(comeco.X - normalX, comeco.Y - normalY)
                ];
            }
            // For an area, the grip is an int vertex index, and AreaEditor returns the whole
            // predicted outline.
            case AreaElement area:
                return AreaEditor.Prever(area, (int)alca, destino);
            // Other element types have no preview.
            default:
                return [];
        }
    }

    private bool PegarAlcaDeElemento3D(Point pos)
    {
        if (!IniciarAlcaDeElemento3D(pos))
        {
            return false;
        }
        // The mouse is captured only when a grip was actually picked.
        CanvasView.CaptureMouse();
        return true;
    }

    private bool IniciarAlcaDeElemento3D(Point pos)
    {
        if (AlcaDeElemento3DSobOCursor(pos) is not { } achado)
        {
            return false;
        }
        _alcaDeElemento3D = achado;
        // The destination starts at the grip's plan position, looked up again by Id and Equals.
        // First throws if the grip is not found.
        _destinoDeElemento3D = AlcasDeElementosDaSelecao()
            .First(a => a.Item1.Id == achado.Elemento.Id && Equals(a.Item2, achado.Alca)).Item3;
        // The press position is kept in DIPs and measured against later moves for the drag
        // threshold.
        _pressaoDeElemento3D = pos;
        _arrasteDeElemento3DPassouDoLimiar = false;
        InfoText.Text = achado.Elemento switch
        {
            ColumnElement => "Arraste o pilar e solte no lugar (Esc cancela).",
            BeamElement when EhAlcaDeMoverInteiro(achado.Alca) => "Arraste a viga inteira e solte no lugar (Esc cancela).",
            BeamElement => "Arraste a ponta da viga e solte no lugar (Esc cancela).",
            _ => "Arraste o vértice e solte no lugar (Esc cancela)."
        };
        return true;
    }

    private void MoverAlcaDeElemento3D(Point pos)
    {
        if (_alcaDeElemento3D is not { } alcaDeElemento3D || _aba is null
            || PavimentoDoElemento(alcaDeElemento3D.Item1) is not { } pavimento
            || AlcasNoEspaco.CotaM(alcaDeElemento3D.Item1, pavimento) is not { } cota)
        {
            return;
        }
        var largura = CanvasView.ActualWidth * _pixelsPorDip;
        var altura = CanvasView.ActualHeight * _pixelsPorDip;
        // Casts a ray through the cursor pixel and intersects it with the horizontal plane at the
        // element's elevation. With no intersection, the previous destination stays.
        var raio = _aba.Camera.RaioDoPixel(pos.X * _pixelsPorDip, pos.Y * _pixelsPorDip, largura, altura);
        if (raio.InterseccaoComZ(cota) is not { } noPlano)
        {
            return;
        }
        var metrosPorUnidade = MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        // Converts the hit point from metres back into plan units.
        _destinoDeElemento3D = new Point2(noPlano.X / metrosPorUnidade, noPlano.Y / metrosPorUnidade);
        // The threshold is a Manhattan distance of 5 DIPs from the press. Example: a move of (3,
        // 3) sums to 6 and passes. Once set, the flag stays set until the next pick.
        if (!_arrasteDeElemento3DPassouDoLimiar
            && Math.Abs(pos.X - _pressaoDeElemento3D.X) + Math.Abs(pos.Y - _pressaoDeElemento3D.Y) >= 5)
        {
            _arrasteDeElemento3DPassouDoLimiar = true;
        }
        CanvasView.InvalidateVisual();
    }

    private void SoltarAlcaDeElemento3D()
    {
        AplicarSolturaDaAlcaDeElemento3D();
        CanvasView.ReleaseMouseCapture();
    }

    private void AplicarSolturaDaAlcaDeElemento3D()
    {
        if (_alcaDeElemento3D is not { } alcaDeElemento3D)
        {
            return;
        }
        // The grip is cleared first, so a click without drag also ends the 3D drag.
        _alcaDeElemento3D = null;
        if (!_arrasteDeElemento3DPassouDoLimiar)
        {
            CanvasView.InvalidateVisual();
            return;
        }
        var (elemento, alca) = alcaDeElemento3D;
        // The destination is copied into a local so the lambdas use this value.
        var destino = _destinoDeElemento3D;
        // deu stays false unless the editor lambda runs, and the message below is chosen from it.
        var deu = false;
        string mensagem;
        switch (elemento)
        {
            case ColumnElement coluna:
                AlterarModelo("Mover pilar", () => deu = ColumnEditor.Mover(coluna, (ColumnHandle)alca, destino));
                mensagem = deu ? "Pilar movido." : "Nada mudou.";
                break;
            case BeamElement viga:
                // The undo label depends on the grip: a whole-move grip moves the beam, an end
                // grip stretches it.
                AlterarModelo(EhAlcaDeMoverInteiro(alca) ? "Mover viga" : "Esticar viga",
                    () => deu = BeamEditor.Mover(viga, (BeamHandle)alca, destino));
                // On success the message reports the beam's new length, with the current unit's
                // abbreviation.
                mensagem = deu
                    ? $"Viga com {MeasurementUnits.Formatar(viga.Comprimento)} {MeasurementUnits.Sigla(_ultimaUnidade)}."
                    : "A viga ficaria sem comprimento — nada mudou.";
                break;
            case AreaElement area:
                AlterarModelo("Esticar contorno", () => deu = AreaEditor.Mover(area, (int)alca, destino));
                mensagem = deu ? "Contorno atualizado." : "O contorno ficaria degenerado ali — nada mudou.";
                break;
            default:
                // Unknown element types change nothing and leave an empty message.
                mensagem = "";
                break;
        }
        InfoText.Text = mensagem;
        AtualizarPaletaDePropriedades();
        CanvasView.InvalidateVisual();
    }

    private void CancelarAlcaDeElemento3D()
    {
        if (_alcaDeElemento3D is null)
        {
            return;
        }
        // Unlike the 2D cancel, this one also logs a message.
        _alcaDeElemento3D = null;
        CanvasView.ReleaseMouseCapture();
        CanvasView.InvalidateVisual();
        Registrar("Arraste cancelado.");
    }

    /// <summary>
    /// Pega a alça de elemento 3D como a GUI do usuário faria. Existe só para o teste.
    /// </summary>
    internal bool PegarAlcaDeElemento3DDeTeste(Point pos) => IniciarAlcaDeElemento3D(pos);

    internal void MoverAlcaDeElemento3DDeTeste(Point pos) => MoverAlcaDeElemento3D(pos);

    internal void SoltarAlcaDeElemento3DDeTeste() => AplicarSolturaDaAlcaDeElemento3D();

    internal void CancelarAlcaDeElemento3DDeTeste()
    {
        // Test variant: no capture to release, so it only clears the grip and repaints.
        _alcaDeElemento3D = null;
        CanvasView.InvalidateVisual();
    }

    /// <summary>
    /// Onde cada alça de elemento está <b>agora</b>, no 3D — para o teste pegar onde o usuário
    /// pegaria, se o mouse estivesse ali.
    /// </summary>
    internal Point? PosicaoDaAlcaDeElemento3DDeTeste(Guid elemento, object alca)
    {
        // Scans the same list the user would see, so it returns null for a grip that is not
        // exposed, for example past the 200 limit or without a level.
        foreach (var (elementoNaAlca, alcaNaAlca, ponto) in AlcasDeElementosNoTresD())
        {
            if (elementoNaAlca.Id == elemento && Equals(alcaNaAlca, alca))
            {
                return ProjetarParaTelaDeTeste(ponto);
            }
        }
        return null;
    }

    /// <summary>
    /// Quantas alças de elemento o 3D expõe agora.
    /// </summary>
    internal int AlcasDeElementos3DDeTeste() => AlcasDeElementosNoTresD().Count();

    /// <summary>Os elementos a que pertencem as entidades da seleção, sem repetir.</summary>
    private List<BuildingElement> ElementosDaSelecao()
    {
        var resultado = new List<BuildingElement>();
        // Returns an empty list when there is no session, no model, or the model is empty.
        if (_session is null || Modelo is null || Modelo.Vazio)
        {
            return resultado;
        }
        var ids = new HashSet<Guid>();
        foreach (var entity in _session.Selection)
        {
            // Skips entities with no owner element, and owners already seen: HashSet.Add returns
            // false on a repeat. The result keeps selection order.
            if (entity.OwnerElement is not { } id || !ids.Add(id))
            {
                continue;
            }
            // Ids that the model cannot find are skipped.
            if (Modelo.Buscar(id) is { } elemento)
            {
                resultado.Add(elemento);
            }
        }
        return resultado;
    }

    /// <summary>
    /// Keeps only the walls among the selected elements, in the same order.
    /// </summary>
    private List<WallElement> ParedesDaSelecao() => ElementosDaSelecao().OfType<WallElement>().ToList();
}
