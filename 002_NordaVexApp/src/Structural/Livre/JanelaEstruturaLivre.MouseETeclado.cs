using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using static NordaVex.Structural.Livre.ModeloLivre;

namespace NordaVex.App.Structural.Livre;

/// <summary>
/// O editor de estrutura em desenho livre: o que o projetista desenha com o mouse vira as
/// barras e os nós do modelo.
/// </summary>
public partial class JanelaEstruturaLivre : Window
{
    /// <summary>
    /// The ratio is refreshed only when the control is wider than one DIP, so a collapsed or
    /// not-yet-measured control keeps the last good ratio instead of dividing by zero. Example: a
    /// 1500-pixel surface on a 1000-DIP control gives 1.5.
    /// </summary>
    private void AoPintar(object sender, SKPaintSurfaceEventArgs e)
    {
        // SKElement entrega em pixel físico e o mouse chega em DIP; a razão entre os dois
        // é guardada aqui para converter a posição do mouse.
        if (Desenho.ActualWidth > 1)
            _pixelsPorDip = (float)(e.Info.Width / Desenho.ActualWidth);

        _editor.Desenhar(e.Surface.Canvas, e.Info.Width, e.Info.Height, new CoresDoEditor(
            Fundo: _cores.Fundo, Tinta: _cores.Tinta, Apagado: _cores.Apagado,
            Destaque: _cores.Destaque));
    }

    /// <summary>
    /// Converts the mouse position, which WPF reports in DIPs, into the canvas's physical pixels
    /// using the ratio stored in AoPintar. Before the first paint that ratio keeps its initial
    /// value.
    /// </summary>
    private (double X, double Y) Pixel(MouseEventArgs e)
    {
        var p = e.GetPosition(Desenho);
        return (p.X * _pixelsPorDip, p.Y * _pixelsPorDip);
    }

    private void AoPressionarNoDesenho(object sender, MouseButtonEventArgs e)
    {
        Desenho.Focus();
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        // The middle and right buttons never reach the editor; they only start a view drag and
        // capture the mouse so the drag survives leaving the canvas.
        if (e.ChangedButton is MouseButton.Middle or MouseButton.Right)
        {
            // The right-button press position is noted so that the release can tell a click apart
            // from a drag.
            if (e.ChangedButton == MouseButton.Right)
                AnotarDireito(e.GetPosition(Desenho));
            _arrastoDaVista = e.GetPosition(Desenho);
            _botaoDaVista = e.ChangedButton;
            Desenho.CaptureMouse();
            e.Handled = true;
            return;
        }

        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // Com a caixa da distância aberta, o clique a confirma
        if (_editor.Pendente != null)
        {
            FecharCaixaDaDistancia(true);
            e.Handled = true;
            return;
        }

        _ultimoMouse = e.GetPosition(Desenho);
        var (sx, sy) = Pixel(e);
        // Shift counts only without Ctrl, so Ctrl+Shift reaches the editor as Ctrl alone.
        _editor.Pressionar(sx, sy, ctrl, shift && !ctrl);
        Desenho.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Com um botão da vista segurado, o mouse orbita ou desloca a vista; sem ele, o editor
    /// acompanha o cursor.
    /// </summary>
    private void AoMoverNoDesenho(object sender, MouseEventArgs e)
    {
        if (_arrastoDaVista is { } antes)
        {
            var agora = e.GetPosition(Desenho);

            // Com o botão da direita, a vista só se mexe depois que o arraste passou da folga;
            // antes disso ainda pode ser um clique.
            if (_botaoDaVista == MouseButton.Right)
            {
                AcompanharDireito(agora);
                if (!_direitoMoveu)
                    return;
            }

            // The drag delta is scaled to physical pixels, the same space the view uses for
            // drawing and zoom.
            var dx = (agora.X - antes.X) * _pixelsPorDip;
            var dy = (agora.Y - antes.Y) * _pixelsPorDip;
            // Orbiting is only possible in free-entry mode, through the right button or Shift;
            // every other drag pans.
            if (_editor.Vista.Modo == ModoDaVista.TresD
                && (_botaoDaVista == MouseButton.Right || (Keyboard.Modifiers & ModifierKeys.Shift) != 0))
                _editor.Vista.Orbitar(dx, dy);
            else
                _editor.Vista.Deslocar(dx, dy);
            // The anchor moves to the current point, so each event applies only the movement since
            // the previous one.
            _arrastoDaVista = agora;
            Desenho.InvalidateVisual();
            return;
        }
        _ultimoMouse = e.GetPosition(Desenho);
        var (sx, sy) = Pixel(e);
        _editor.Mover(sx, sy);
    }

    /// <summary>Solta o botão: encerra o arraste da vista ou entrega a soltura ao editor.</summary>
    private void AoSoltarNoDesenho(object sender, MouseButtonEventArgs e)
    {
        // Only the button that began the view drag ends it; releasing another button meanwhile
        // falls through to the ordinary release handling.
        if (_arrastoDaVista.HasValue && e.ChangedButton == _botaoDaVista)
        {
            _arrastoDaVista = null;
            if (Desenho.IsMouseCaptured) Desenho.ReleaseMouseCapture();
            // Ao soltar o botão da direita decide-se se foi clique ou arraste.
            if (e.ChangedButton == MouseButton.Right)
                SoltarDireito();
            return;
        }
        if (e.ChangedButton == MouseButton.Left)
        {
            var (sx, sy) = Pixel(e);
            _editor.Soltar(sx, sy);
        }
        // Capture is released for any button, including one the editor ignored, so the canvas
        // never keeps the mouse.
        if (Desenho.IsMouseCaptured) Desenho.ReleaseMouseCapture();
    }

    private void AoRolarNoDesenho(object sender, MouseWheelEventArgs e)
    {
        var (px, py) = Pixel(e);
        // Each wheel notch zooms by a factor of 1.15 about the cursor, and the reverse direction
        // uses 1/1.15, so one notch in and one out returns to the same scale.
        _editor.Vista.Zoom(e.Delta > 0 ? 1.15 : 1 / 1.15, px, py);
        Desenho.InvalidateVisual();
        e.Handled = true;
    }

    private void AoSairDoDesenho(object sender, MouseEventArgs e)
    {
        // While the mouse is captured a drag is in progress, so leaving the canvas must not end
        // the editor's hover state.
        if (!Desenho.IsMouseCaptured) _editor.Sair();
    }

    // ---------- o teclado ----------

    /// <summary>
    /// O caractere que uma tecla entrega ao comprimento digitado: os algarismos da linha de
    /// cima e do teclado numérico, a vírgula (também pelo ponto) e o sinal de menos.
    /// </summary>
    private static char? TeclaDoComprimento(Key k) => k switch
    {
        >= Key.D0 and <= Key.D9 => (char)('0' + (k - Key.D0)),
        >= Key.NumPad0 and <= Key.NumPad9 => (char)('0' + (k - Key.NumPad0)),
        Key.Decimal or Key.OemComma or Key.OemPeriod => ',',
        Key.Subtract or Key.OemMinus => '-',
        _ => null
    };

    /// <summary>Entrega uma tecla ao tratamento do teclado como se viesse dele, para os testes.</summary>
    internal void TeclaDeTeste(Key k)
    {
        // Raises the event through the same handler the window uses, with the routed event set, so
        // that e.Handled behaves as it does for a real key.
        var a = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, k)
                { RoutedEvent = PreviewKeyDownEvent };
        Desenho.Focus();
        OnPreviewKeyDown(this, a);
    }

    /// <summary>Digita o texto no editor, caractere por caractere, para os testes.</summary>
    internal void TextoDeTeste(string texto)
    {
        foreach (var ch in texto)
            _editor.Digitar(ch);
    }

    private void AoDigitarTexto(object sender, TextCompositionEventArgs e)
    {
        // Com um campo editável em foco, o texto é dele.
        if (DigitandoNumCampo() || e.Text.Length != 1)
            return;
        var c = e.Text[0];
        if ((c == ';' || c == '<' || c == '@') && _editor.Digitar(c))
            e.Handled = true;
    }

    /// <summary>Verdadeiro quando o foco está num campo de texto ou numa lista editável.</summary>
    private static bool DigitandoNumCampo() =>
        Keyboard.FocusedElement is TextBoxBase or ComboBox { IsEditable: true };

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        // F5 and the Ctrl shortcuts are checked before the focus test, so they work even while a
        // text field has focus.
        if (e.Key == Key.F5)
        {
            PedirCalculo();
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.S)
        {
            Salvar(shift);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.O)
        {
            Abrir();
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.N)
        {
            Novo();
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.K)
        {
            AbrirBusca();
            e.Handled = true;
            return;
        }

        // Com um campo editável em foco, as demais teclas são dele.
        if (DigitandoNumCampo())
            return;

        // A typed digit takes precedence over the tool letters further down, which are also gated
        // on the typed text being empty.
        if (!ctrl && !shift && TeclaDoComprimento(e.Key) is { } c && _editor.Digitar(c))
        {
            e.Handled = true;
            return;
        }
        // Backspace and Enter belong to the typed length only while it holds something; an empty
        // Enter goes on to confirm a link or a selection.
        if (_editor.Digitado.Length > 0 && e.Key == Key.Back)
        {
            _editor.ApagarDigito();
            e.Handled = true;
            return;
        }
        if (_editor.Digitado.Length > 0 && e.Key == Key.Enter)
        {
            _editor.ConfirmarDigitado();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter && (_editor.ConfirmarLigacao() || _editor.ConfirmarSelecao()))
        {
            e.Handled = true;
            return;
        }
        // R rotates the insertion only with the insert tool and no length being typed; otherwise R
        // is free to act as a tool letter.
        if (!ctrl && e.Key == Key.R && _editor.Ferramenta == FerramentaLivre.Inserir && _editor.Digitado.Length == 0)
        {
            _editor.GirarInsercao90();
            AgendarRemontar();
            e.Handled = true;
            return;
        }
        if (!ctrl && !shift && _editor.Digitado.Length == 0 && FerramentaDaTecla(e.Key) is { } ferramenta)
        {
            EscolherFerramenta(ferramenta);
            e.Handled = true;
            return;
        }
        // Ctrl+Shift+Z must be tested before plain Ctrl+Z, or it would undo instead of redo.
        if (ctrl && (e.Key == Key.Y || (e.Key == Key.Z && shift)))
        {
            _editor.Refazer();
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.Z)
        {
            _editor.Desfazer();
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.A)
        {
            // Ctrl+A selects only what is visible, so hidden elements are never caught by a delete
            // that follows.
            _editor.Selecionar(_editor.SoOVisivel(EditorLivre.Tudo(_editor.Modelo)));
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Delete)
        {
            _editor.ApagarSelecao();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            // Escape steps back one level per press: it cancels the current gesture, then returns
            // to the pick tool, then clears the selection.
            if (_editor.NoMeioDeUmGesto)
                _editor.Cancelar();
            else if (_editor.Ferramenta != FerramentaLivre.Escolher)
                EscolherFerramenta(FerramentaLivre.Escolher);
            else
                _editor.Selecionar(Selecao.Vazia);
            e.Handled = true;
        }
    }

    /// <summary>Se a unidade é a que a importação já usa.</summary>
    private bool EhAUnidadeAtual((string Nome, double Metros) u) =>
        System.Math.Abs(u.Metros - _opcoesDaImportacao.MetrosPorUnidade) < 1e-12;

    /// <summary>A unidade do desenho de fora, em metros por unidade.</summary>
    private void AoMudarUnidade((string Nome, double Metros) u) =>
        MudarImportacao(o => o with { MetrosPorUnidade = u.Metros });

    /// <summary>A tolerância, em milímetros, que junta as pontas próximas; só vale acima de zero.</summary>
    private void AoMudarTolerancia(double? v)
    {
        // Zero, negative or empty values are ignored, leaving the previous tolerance. The entry is
        // in millimetres and is stored in metres, so 5 mm becomes 0.005.
        if (v is { } mm && mm > 0)
            MudarImportacao(o => o with { ToleranciaM = mm / 1000d });
    }

    private void AoMudarPlano(PlanoDoDesenho p) =>
        MudarImportacao(o => o with { Plano = p });

    private void AoMudarApoio(ApoioDaImportacao a) =>
        MudarImportacao(o => o with { Apoio = a });

    private void AoMudarLevar(bool v) =>
        MudarImportacao(o => o with { LevarAOrigem = v });

    private void AoMudarColocalos(bool v)
    {
        // Changing this option reruns the import before the rebuild, so the preview reflects the
        // new choice.
        _inserirNaEstrutura = v;
        RefazerImportacao();
        AgendarRemontar();
    }

    private void AoAplicarImportacao() => AplicarImportacao();

    private void MudarFundacao(Func<DadosDaFundacaoLivre, DadosDaFundacaoLivre> mudanca) =>
        MudarModelo(x => x with { Opcoes = x.Opcoes with { Fundacao = mudanca(x.Opcoes.Fundacao) } });

    internal static string IconeDaFerramenta(FerramentaLivre f) => f switch
    {
        FerramentaLivre.Escolher => "IcEscolher",
        FerramentaLivre.Mover => "IcMover",
        FerramentaLivre.Copiar => "IcCopiar",
        FerramentaLivre.Apagar => "IcApagar",
        FerramentaLivre.No => "IcNoLivre",
        FerramentaLivre.GerarNos => "IcGerarNos",
        FerramentaLivre.Apoio => "IcApoioLivre",
        FerramentaLivre.Barra => "IcBarraLivre",
        FerramentaLivre.Dividir => "IcDividir",
        FerramentaLivre.Estender => "IcAlongar",
        FerramentaLivre.LigarNos => "IcLigarNos",
        FerramentaLivre.Trelica => "IcTesoura",
        FerramentaLivre.Medir => "IcMedir",
        _ => "IcEscolher"
    };

    /// <summary>O item escolhido na lista, ou nulo quando nada ou "(qualquer)" está escolhido.</summary>
    internal static string? EscolhaDoFiltro(ComboBox c) =>
        c.SelectedItem is string s && s != "(qualquer)" ? s : null;

    private void AoMudarGrupo(string g)
    {
        // A group equal to the role's default name is stored as "", so the bar follows the role
        // name rather than a fixed copy of it.
        _editor.Molde = _editor.Molde with { Grupo = g == ModeloLivre.NomeDoPapel(_editor.Molde.Papel) ? "" : g };
        AgendarRemontar();
    }

    private void AoMudarPapel(PapelLivre p)
    {
        // Diagonals, verticals, ties and bracing take the pinned template; other roles clear the
        // end releases. Only ties and bracing work in tension only.
        var rotulada = p is PapelLivre.Diagonal or PapelLivre.Montante
            or PapelLivre.Tirante or PapelLivre.Contraventamento;
        var molde = rotulada
            ? _editor.Molde.Rotulada()
            : _editor.Molde with { LiberacoesNoInicio = default, LiberacoesNoFim = default };
        _editor.Molde = molde with
        {
            Papel = p,
            SoTracao = p is PapelLivre.Tirante or PapelLivre.Contraventamento
        };
        AgendarRemontar();
    }

    private void AoMudarLeque(bool v)
    {
        _editor.LigarEmLeque = v;
        _editor.Ferramenta = FerramentaLivre.LigarNos;
        StatusText.Text = _editor.Recado;
        AgendarRemontar();
    }

    private void AoMudarPadraoDaTrelica(PadraoDaTrelica p)
    {
        _editor.PadraoDaTrelica = p;
        _editor.Ferramenta = FerramentaLivre.Trelica;
        StatusText.Text = _editor.Recado;
        AgendarRemontar();
    }

    private void AoEscolherApoio(string n)
    {
        // First throws if the name is not among the ready-made supports, so the name must come
        // from that same list.
        _editor.ApoioAtual = ApoiosProntos.First(a => a.Nome == n).Apoio;
    }

    private sealed record LinhaDeProduto(string Nome, ProdutoDeAncoragem Primeiro);
}
