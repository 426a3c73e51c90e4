using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Interop;
using NordaVex.Core.Model;
using SkiaSharp;
using NordaVex.App.Rendering3;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry3;
using NordaVex.App.Dialogs;
using Microsoft.Win32;
using NordaVex.Core.Quantities;
using NordaVex.Core.Output;

namespace NordaVex.App;

/// <summary>
/// A vista 3D: o MESMO arquivo em outro modo de exibição — uma malha de faces gerada na hora
/// (<see cref="SolidBuilder"/>) e pintada por <see cref="SceneRenderer3"/>.
///
/// <para>Orbita-se com o botão esquerdo, desloca-se com o do meio (ou Shift+esquerdo), aproxima-se
/// com a rodela; duplo clique do meio enquadra. Orbitar NÃO clica: clique solto do esquerdo, sem arrastar,
/// seleciona no 3D.
/// Os estilos, pelo comando <c>ESTILO3D</c>: sombreado, linha oculta e arame; mais a projeção, as vistas
/// prontas, o corte e a vista federada.
/// </para>
/// </summary>
public partial class MainWindow : Window {
    private System.Func<NordaVex.Core.Geometry3.Face3, SKColor?> CorDaVistaFederada(Mesh3 malha) {
        if (_aba is not { Federada: true }) return null;
        // a disciplina de cada elemento — calculada UMA vez por malha (só muda quando a malha muda).
        if (!ReferenceEquals(_malhaDoMapaFederado, malha) || _mapaFederado is null) {
            _mapaFederado = VistaFederada.Mapa(_aba.Modelo);
            _malhaDoMapaFederado = malha;
        }
        var mapa = _mapaFederado;
        // a disciplina EM FOCO: em projeto, a da faixa; em desenho avulso (sem disciplinas), nenhuma.
        Disciplina? foco = EhProjeto ? DisciplinaAtiva : (Disciplina?) null;
        // The map and focus are captured now, so the returned colouring stays consistent for the
        // whole paint even if the fields change.
        return face => { var (cr, cg, cb, ca) = VistaFederada.CorDaFace(face, mapa, foco);
            return (SKColor?) new SKColor(cr, cg, cb, ca); };
    }

    /// <summary>Se a aba está na vista federada.</summary>
    internal bool FederadaDeTeste => _aba?.Federada ?? false;
    internal Mesh3 MalhaDeTeste => _aba?.Malha;

    /// <summary>A cor que a vista federada daria a UMA face.</summary>
    internal SKColor? CorFederadaDeTeste(Face3 face) {
        var malha = _aba?.Malha; if (malha is null) return null;
        return CorDaVistaFederada(malha)?.Invoke(face); }

    private void MontarMalha3D() {
        if (_aba is null) return;
        _aba.Malha = SolidBuilder.Gerar(_aba.Modelo, new SolidOptions { Unidade = _ultimaUnidade, ComTerreno = true });
        // a câmera parte de um quadro que caiba a edificação — e só na primeira montagem: a vista, uma vez
        // escolhida, não sai do lugar quando se edita.
        if (!_aba.CameraEnquadrada) { _aba.Camera.PorEm(Camera3.Vista.Isometrica); _aba.Camera.Enquadrar(_aba.Malha.Caixa()); _aba.CameraEnquadrada = true; }
    }

    /// <summary>O modelo mudou: a malha antiga é descartada.</summary>
    private void InvalidarMalha3D() { if (_aba is null) return; _aba.Malha = null; if (_aba.Vista3D) CanvasView.InvalidateVisual(); }

    /// <summary>A vista 3D: a cena do prédio, o realce das seleções e o cubo de vistas no canto.</summary>
    private void DesenharCena3D(SKCanvas canvas) {
        if (_aba is null) return;
        if (_aba.Malha is null) MontarMalha3D();
        var malha = _aba.Malha; if (malha is null) return;
        // The cut is applied to a copy for display; the stored mesh stays whole so turning the
        // section off needs no rebuild.
        var cortada = _aba.Secao.Ativa ? _aba.Secao.Recortar(malha) : malha;
        var largura = (float) (CanvasView.ActualWidth * _pixelsPorDip);
        var altura = (float) (CanvasView.ActualHeight * _pixelsPorDip);
        SceneRenderer3.Desenhar(canvas, cortada, _aba.Camera, largura, altura, _aba.Modo3D, _ui.FundoClaro,
            _orbitando || _deslocando3D || _arrastandoSecao,
            _realce3D.Count > 0 ? _realce3D : null,
            CorDaVistaFederada(malha));
        // The handles and overlays are drawn after the scene so they sit on top of it; the view
        // cube goes last because it must cover everything.
        if (_aba.Secao.Ativa) DesenharAlcaDeSecao(canvas, largura, altura);
        DesenharAlcasDeParede3D(canvas);
        DesenharFantasmaDaAlcaDeParede3D(canvas);
        DesenharAlcasDeElementos3D(canvas);
        DesenharFantasmaDeElemento3D(canvas);
        // The legend counts faces of the displayed (cut) mesh but elements of the whole model.
        DesenharLegenda3D(canvas, cortada);
        DesenharCuboDeVistas(canvas);
    }

    /// <summary>A alça diamante do corte, na <see cref="SecaoAoVivo.Origem"/> do plano de seção.</summary>
    private void DesenharAlcaDeSecao(SKCanvas canvas, float largura, float altura) {
        var ponto = _aba.Camera.Projetar (_aba.Secao.Origem, largura, altura);
        // A point at or behind the eye has no meaningful screen position, so the handle is skipped
        // rather than drawn mirrored.
        if (ponto.Profundidade < 1e-6) return; // atrás (ou em cima) do olho: não há o que desenhar
        // 7 dips radius, scaled to device pixels, keeps the diamond the same visual size on any
        // display.
        var raio = (float) (7 * _pixelsPorDip);
        var caminho = new SKPathBuilder();
        caminho.MoveTo((float) ponto.X, (float) ponto.Y - raio);
        caminho.LineTo((float) ponto.X + raio, (float) ponto.Y);
        caminho.LineTo((float) ponto.X, (float) ponto.Y + raio);
        caminho.LineTo((float) ponto.X - raio, (float) ponto.Y);
        caminho.Close();
        using var forma = caminho.Detach();
        using var pincel = new SKPaint { Style = SKPaintStyle.Fill, Color = CorAlcaDoModelo, IsAntialias = true };
        canvas.DrawPath(forma, pincel);
    }

    private void DesenharLegenda3D(SKCanvas canvas, Mesh3 malha) {
        var modo = _aba.Modo3D switch { Modo3D.Sombreado => "sombreado", Modo3D.LinhaOculta => "linha oculta", _ => "arame" };
        var texto = $"3D · {modo}{(_aba.Federada ? " · federada" : "")} · {(_aba.Camera.Perspectiva ? "perspectiva" : "paralela")} · {malha.Faces.Count} faces · {_aba.Modelo.Elementos.Count} elementos";
        using var fonte = new SKFont (SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default, 12f, 1f, 0f) { Size = 12f * (float) _pixelsPorDip };
        using var pincel = new SKPaint { Color = _ui.FundoClaro ? new SKColor(68, 72, 85) : new SKColor(154, 162, 180), IsAntialias = true };
        canvas.DrawText(texto, 12 * (float) _pixelsPorDip, (float) (CanvasView.ActualHeight * _pixelsPorDip) - 12 * (float) _pixelsPorDip, SKTextAlign.Left, fonte, pincel);
    }

    private bool Mouse3DDown(MouseButtonEventArgs e, Point pos) {
        if (!Vista3DAtiva) return false;
        // o CLIQUE no cubo de vistas ganha antes de TUDO (ele está no canto da tela, em cima do desenho).
        if (e.ChangedButton == MouseButton.Left && CuboDeVistasClique(pos)) return true;
        // depois, as alças das paredes e dos elementos — ganham da alça do corte.
        if (e.ChangedButton == MouseButton.Left && PegarAlcaDeParede3D(pos)) return true;
        if (e.ChangedButton == MouseButton.Left && PegarAlcaDeElemento3D(pos)) return true;
        // a alça do plano do corte; fora dela, o orbitar de sempre.
        if (e.ChangedButton == MouseButton.Left && _aba.Secao.Ativa && AlcaDeSecaoSobOCursor(pos)) {
            _arrastandoSecao = true; _mouse3D = pos; CanvasView.CaptureMouse(); return true; }
        // A middle double click frames the model before the first click's pan state can take
        // effect.
        if (e.ChangedButton == MouseButton.Middle && e.ClickCount == 2) { EnquadrarVista3D(); return true; }
        // Shift turns a left drag into a pan, so the decision is taken before the button filter
        // below.
        var deslocar = e.ChangedButton == MouseButton.Middle || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Right and other buttons are swallowed here, so they never reach the 2D handlers while
        // the 3D view is active.
        if (e.ChangedButton is not (MouseButton.Left or MouseButton.Middle)) return true;
        // o botão esquerdo ORBITA *e marca o pressionamento*: quem então o SOLTA, sem ter arrastado,
        // SELECIONA no 3D — no SOLTAR, só depois de ver que foi clique e não arrasto.
        _orbitando = !deslocar; _deslocando3D = deslocar;
        _mouse3D = pos; _pressao3D = pos;
        CanvasView.CaptureMouse();
        return true;
    }

    private bool Mouse3DMove(Point pos) {
        if (!Vista3DAtiva) return false;
        if (_alca3D is not null) { MoverAlcaDeParede3D(pos); return true; }
        if (_alcaDeElemento3D is not null) { MoverAlcaDeElemento3D(pos); return true; }
        // sem arrasto, PASSEAR acende a célula do cubo de vistas sob o cursor e marca a alça (de parede ou de
        // elemento) sob o cursor — o cursor troca e a tela repinta só quando ela muda.
        if (!_orbitando && !_deslocando3D && !_arrastandoSecao) {
            CuboDeVistasSobOCursor(pos);
            var quemAlcaAntes = _alcaDeParede3DSobOCursor;
            _alcaDeParede3DSobOCursor = AlcaDeParede3DSobOCursor(pos) is var alcaDeParede && alcaDeParede is { } ? (alcaDeParede.Value.Item1.Id, alcaDeParede.Value.Item2) : null;
            var quemElementoAntes = _alcaDeElemento3DSobOCursor;
            _alcaDeElemento3DSobOCursor = AlcaDeElemento3DSobOCursor(pos) is var alcaDeElemento && alcaDeElemento is { } ? (alcaDeElemento.Value.Item1.Id, alcaDeElemento.Value.Item2) : null;
            // The cursor and repaint change only when the hovered handle changes, so plain mouse
            // movement does not redraw the scene on every event.
            if (quemAlcaAntes != _alcaDeParede3DSobOCursor || quemElementoAntes != _alcaDeElemento3DSobOCursor) {
                CanvasView.Cursor = _alcaDeParede3DSobOCursor != null || _alcaDeElemento3DSobOCursor != null ? Cursors.SizeAll : null;
                CanvasView.InvalidateVisual(); }
            return true; }
        // Deltas are converted from dips to device pixels, so orbit speed and pan distance follow
        // the physical pointer on high-DPI screens.
        var x = (pos.X - _mouse3D.X) * _pixelsPorDip;
        var y = (pos.Y - _mouse3D.Y) * _pixelsPorDip;
        // The anchor moves every event, so each step applies only the increment, not the total
        // since the press.
        _mouse3D = pos;
        // a alça do corte: o arrasto vertical sobe ou desce o plano.
        if (_arrastandoSecao) { AplicarArrastoDeSecao(y); CanvasView.InvalidateVisual(); return true; }
        // 0.008 per pixel is the orbit rate: a 100 px horizontal drag turns the camera by 0.8
        // (negated so dragging right turns the view the other way).
        if (_orbitando) _aba.Camera.Orbitar(-x * 0.008, y * 0.008);
        else _aba.Camera.Deslocar(x, y, CanvasView.ActualHeight * _pixelsPorDip);
        CanvasView.InvalidateVisual();
        return true;
    }

    private bool Mouse3DUp() {
        if (!Vista3DAtiva) return false;
        if (_alca3D is not null) { SoltarAlcaDeParede3D(); return true; }
        if (_alcaDeElemento3D is not null) { SoltarAlcaDeElemento3D(); return true; }
        if (_arrastandoSecao) { _arrastandoSecao = false; CanvasView.ReleaseMouseCapture(); CanvasView.InvalidateVisual(); return true; }
        if (_orbitando || _deslocando3D) {
            // Read before the flags are cleared, because the click test below needs to know the
            // gesture was an orbit.
            var comOrbita = _orbitando;
            _orbitando = _deslocando3D = false; CanvasView.ReleaseMouseCapture();
            // A release counts as a click only if the pointer moved under 5 dips in total (|dx| +
            // |dy|) since the press, e.g. 3 + 1 = 4 selects, 3 + 2 = 5 orbits only. Panning never
            // selects, even without movement.
            if (comOrbita && Math.Abs(_mouse3D.X - _pressao3D.X) + Math.Abs(_mouse3D.Y - _pressao3D.Y) < 5) SelecionarNoTresDimensoes(_pressao3D);
            CanvasView.InvalidateVisual();
        }
        return true;
    }

    private bool Mouse3DRoda(int delta) {
        if (!Vista3DAtiva) return false;
        // Each wheel notch zooms by 1.15 in or 1/1.15 out, so one notch in and one out return to
        // the same scale; only the sign of delta matters, not its size.
        _aba.Camera.Aproximar(delta > 0 ? 1.15 : 1 / 1.15);
        CanvasView.InvalidateVisual();
        return true;
    }

    /// <summary>O clique no 3D: o elemento da frente sob o ponto é realçado e as entidades dele são selecionadas
    /// no editor (o 2D mostra o que o 3D escolheu).</summary>
    private void SelecionarNoTresDimensoes(Point pos) {
        var malha = _aba?.Malha; if (malha is null || _session is null) return;
        var sob = Rendering3.SceneRenderer3.ElementoEm(malha, _aba.Camera, (float) (CanvasView.ActualWidth * _pixelsPorDip),
            (float) (CanvasView.ActualHeight * _pixelsPorDip), pos.X * _pixelsPorDip, pos.Y * _pixelsPorDip);
        // Both the editor selection and the 3D highlight are cleared first, so a click on empty
        // space deselects everything.
        _session.Selection.Clear(); _realce3D.Clear();
        if (sob is not { } elemento) { InfoText.Text = "Nada ali."; AtualizarPaletaDePropriedades(); CanvasView.InvalidateVisual(); return; }
        _realce3D.Add(elemento);
        // as entidades que o elemento tem por dono: fora do espaço de papel, pela sessão; no papel, as do
        // espaço do modelo.
        var entidades = !_session.Document.NoEspacoPapel
            ? _session.EntidadesDoDono(elemento)
            : _session.Document.ModelEntities . Where(e => e.OwnerElement == elemento);
        _session.Selection.AddRange (entidades);
        var box = Modelo?.Buscar(elemento);
        InfoText.Text = box is null ? "Elemento selecionado." : box.Resumo(MeasurementUnits.MetrosPorUnidade(_ultimaUnidade)) + " — veja a paleta Elemento do modelo (☰ → Exibir).";
        AtualizarPaletaDePropriedades();
        CanvasView.InvalidateVisual();
    }

    /// <summary>A vista 3D realça o que o EDITOR tem selecionado: cada entidade que
    /// carrega <c>OwnerElement</c>.</summary>
    private void SincronizarRealce3D() {
        _realce3D.Clear();
        if (_session is null) return;
        foreach (var entidade in _session.Selection)
            if (entidade.OwnerElement is { } dono) _realce3D.Add(dono);
    }

    /// <summary>Se o ponto (em dip de tela) está sobre a alça diamante do corte.</summary>
    private bool AlcaDeSecaoSobOCursor(Point pos) {
        if (_aba is null) return false;
        var ponto = _aba.Camera.Projetar(_aba.Secao.Origem, CanvasView.ActualWidth * _pixelsPorDip, CanvasView.ActualHeight * _pixelsPorDip);
        var dx = pos.X * _pixelsPorDip - ponto.X; var dy = pos.Y * _pixelsPorDip - ponto.Y;
        // The distance test uses device pixels on both sides, scaling the tolerance by the same
        // factor as the cursor.
        return Math.Sqrt(dx * dx + dy * dy) <= TolerânciaPixels * _pixelsPorDip;
    }

    /// <summary>O arrasto da alça: o plano sobe ou desce em Z, pelo <see cref="SecaoAoVivo.DeltaZ"/> do
    /// deslocamento vertical na tela.</summary>
    private void AplicarArrastoDeSecao(double dyPixelsTela) {
        if (_aba is null) return;
        var dz = SecaoAoVivo.DeltaZ(_aba.Camera, CanvasView.ActualWidth * _pixelsPorDip, CanvasView.ActualHeight * _pixelsPorDip,
            _aba.Secao.Origem, dyPixelsTela);
        // Only Z changes; the plane's X and Y origin stay where the section was started.
        _aba.Secao.Origem = new Point3(_aba.Secao.Origem.X, _aba.Secao.Origem.Y, _aba.Secao.Origem.Z + dz);
    }

    // — a superfície de TESTE da vista 3D. ─────────────────────────────────────────────────

    /// <summary>A malha COMO A TELA a recebe — com o corte da alça de seção aplicado.</summary>
    internal Mesh3 MalhaExibidaDeTeste {
        get { var m = _aba?.Malha; return m is null ? null : _aba.Secao.Ativa ? _aba.Secao.Recortar(m) : m; } }

    /// <summary>Leva a alça de seção do plano do corte <paramref name="dyPixelsTela"/> pixels (o mesmo cálculo da
    /// alça diamante).</summary>
    internal void ArrastarAlcaDeSecaoDeTeste(double dyPixelsTela) => AplicarArrastoDeSecao(dyPixelsTela);

    /// <summary>Se a vista 3D está cortando agora.</summary>
    internal bool SecaoAtivaDeTeste => _aba?.Secao.Ativa ?? false;

    /// <summary>A altura do plano do corte.</summary>
    internal double? AlturaDoCorteDeTeste => _aba?.Secao.Origem.Z;

    private void EnquadrarVista3D() { var malha = _aba?.Malha; if (malha is null) return; _aba.Camera.Enquadrar(malha.Caixa()); CanvasView.InvalidateVisual(); }

    private void ConfigurarVista3D() => ExecutarComandoInterativo("ESTILO3D", async ctx => {
        if (_aba is null) return "";
        // primeiro a vista: o estilo só vale com a aba em 3D.
        if (!_aba.Vista3D) { AlternarVista3D(); if (!_aba.Vista3D) return ""; }
        var op = await ctx.GetStringAsync(new StringPromptOptions("ESTILO3D") { Palavras = new KeywordCollection(new Keyword[] {
                new Keyword("Sombreado", "S"), new Keyword("Oculta", "O"), new Keyword("Arame", "A"),
                new Keyword("Projeção", "P"), new Keyword("Isométrica", "I"), new Keyword("Topo", "T"),
                new Keyword("Frente", "F"), new Keyword("Lado", "L"), new Keyword("Corte", "C"),
                new Keyword("Federada", "D") }), PermiteVazio = true });
        // An empty answer or cancel ends the command with no change and no message.
        if (op.Status != PromptStatus.Keyword) return null;
        switch (op.Keyword) {
            case "Sombreado": _aba.Modo3D = Modo3D.Sombreado; break;
            case "Oculta": _aba.Modo3D = Modo3D.LinhaOculta; break;
            case "Arame": _aba.Modo3D = Modo3D.Arame; break;
            case "Projeção": _aba.Camera.Perspectiva = !_aba.Camera.Perspectiva; break;
            case "Isométrica": _aba.Camera.PorEm(Camera3.Vista.Isometrica); break;
            case "Topo": _aba.Camera.PorEm(Camera3.Vista.Topo); break;
            case "Frente": _aba.Camera.PorEm(Camera3.Vista.Frente); break;
            case "Lado": _aba.Camera.PorEm(Camera3.Vista.Esquerda); break;
            case "Federada":
                _aba.Federada = !_aba.Federada;
                if (_aba.Federada) {
                    // Federated colouring forces shaded mode, since the translucent discipline
                    // colours need filled faces.
                    _aba.Modo3D = Modo3D.Sombreado;
                    Registrar(DisciplinaAtiva is { } emFoco && EhProjeto
                        ? "Vista federada: " + Disciplinas.Nome(emFoco) + " em foco; as outras disciplinas ficam translúcidas. Só arquitetura e estrutura têm volume — as instalações ficam na planta (COMPATIBILIZAR)."
                        : "Vista federada: cada disciplina com a sua cor. Escolha uma disciplina na faixa para pô-la em foco. Só arquitetura e estrutura têm volume — as instalações ficam na planta (COMPATIBILIZAR).");
                }
                CanvasView.InvalidateVisual();
                return "3D: federada " + (_aba.Federada ? "ligada" : "desligada") + ".";
            case "Corte":
                _aba.Secao.Ativa = !_aba.Secao.Ativa;
                // Starting the section places the plane over the mesh's bounding box; with no mesh
                // yet it turns on at its previous position.
                if (_aba.Secao.Ativa && _aba.Malha is { } malha) _aba.Secao.IniciarSobre(malha.Caixa());
                break; }
        CanvasView.InvalidateVisual();
        return "3D: " + op.Keyword + ".";
    });

    /// <summary>Grava o que o 3D está mostrando agora (<c>SaveFileDialog</c> + o mesmo rasterizador), como PNG.</summary>
    private void SalvarImagem3D() {
        if (_aba is null) return;
        if (!_aba.Vista3D) { AlternarVista3D(); if (!_aba.Vista3D) return; }
        if (_aba.Malha is null) MontarMalha3D();
        var malha = _aba.Malha; if (malha is null) return;
        var dialogo = new SaveFileDialog { Title = "Salvar a vista 3D", Filter = "Imagem PNG (*.png)|*.png",
            FileName = Path.GetFileNameWithoutExtension(_aba.Source.Caminho) + "-3d.png" };
        if (dialogo.ShowDialog(this) != true) return;
        // The export is rendered at twice the on-screen device size, clamped per side: a 500 × 200
        // px view gives 1000 × 480, a 3000 px wide view is capped at 4000.
        var largura = Math.Clamp((int) (CanvasView.ActualWidth * _pixelsPorDip) * 2, 640, 4000);
        var altura = Math.Clamp((int) (CanvasView.ActualHeight * _pixelsPorDip) * 2, 480, 4000);
        try {
            using var mapa = new SKBitmap(largura, altura, false);
            using (var tela = new SKCanvas(mapa)) { tela.Clear(SKColors.White);
                // The export always uses a light background, no drag state, no highlight and no
                // federated colours, and draws the uncut mesh, unlike the screen.
                SceneRenderer3.Desenhar(tela, malha, _aba.Camera, largura, altura, _aba.Modo3D, true, false, null, null); }
            // The quality value is ignored by the PNG encoder, which is lossless.
            using var imagem = mapa.Encode(SKEncodedImageFormat.Png, 95);
            using var stream = File.Create(dialogo.FileName); imagem.SaveTo(stream);
            Registrar($"Vista 3D salva em {Path.GetFileName(dialogo.FileName)} ({largura} × {altura}).");
        } catch (Exception ex) { Dialogos.Erro(this, $"Não consegui gravar a imagem.\n\n{ex.Message}", "Vista 3D"); }
    }

    /// <summary>As opções de vista do desenho: a unidade do último <c>SalvarProjeto</c> e a profundidade
    /// do corte.</summary>
    private ViewOptions OpcoesDeVista => new () { Unidade = _ultimaUnidade, ProfundidadeM = _profundidadeDoCorte };
}
