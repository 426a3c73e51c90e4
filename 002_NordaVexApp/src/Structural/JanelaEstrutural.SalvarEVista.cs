using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.App.Dialogs;
using NordaVex.Structural.Building;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Analysis;
using static NordaVex.Structural.Building.GalpaoEstrutural;
using NordaVex.Structural.Reporting;
using SkiaSharp;
using NordaVex.Structural.Livre;

namespace NordaVex.App.Structural;

public partial class JanelaEstrutural : Window
{
    // ---- Salvar e Abrir ----------------------------------------------------

    private bool Salvar(bool comOutroNome = false)
    {
        // When the gate refuses, the status bar shows its reason and the method returns false
        // before any dialog opens or anything is written.
        if (PortaoDoRaltaVik.Recusa("salvar") is { } recusa)
        {
            StatusText.Text = recusa;
            return false;
        }

        var caminho = _caminho;
        // A new name is asked for only when there is no path yet or Save As was requested
        // (Ctrl+Shift+S).
        if (caminho is null || comOutroNome)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Cálculo do RaltaVik (*.raltavik)|*.raltavik",
                DefaultExt = ".raltavik",
                FileName = string.IsNullOrWhiteSpace(_obra) ? "Galpão" : Limpar(_obra),
            };
            // Cancelling the dialog returns false and leaves _caminho untouched, so the save
            // counts as not done.
            if (dlg.ShowDialog(this) != true) { return false; }
            caminho = dlg.FileName;
        }
        return GravarEm(caminho);
    }

    private bool GravarEm(string caminho)
    {
        try
        {
            var arquivo = new CalculoGravado(_projeto, _obra, _cliente, _responsavel)
            {
                Revisoes = _revisoes,
            };
            ArquivoDoCalculo.Gravar(arquivo, caminho);
            // _caminho and _salvo change only after ArquivoDoCalculo.Gravar returns without
            // throwing. A failed write keeps the old path and the old saved snapshot.
            _caminho = caminho;
            // This records the project's full JSON as it was at the moment of saving.
            _salvo = JsonCompleto();
            AtualizarTitulo();
            StatusText.Text = "Cálculo salvo em " + caminho;
            AnotarRecente(caminho);
            // The Geometria stage is redrawn after a save; the other stages are left as they are.
            if (_etapa == EtapaDoCalculo.Geometria)
            {
                MostrarEtapa(_etapa);
            }
            return true;
        }
        catch (Exception ex)
        {
            var erro = "Não deu para salvar o cálculo: " + ex.Message;
            StatusText.Text = erro;
            // Under test the error goes to the status bar only, so no modal dialog blocks the run.
            if (!RodandoEmTeste) { Dialogos.Erro(this, erro, "RaltaVik"); }
            return false;
        }
    }
    /// <summary>Esquece o resultado calculado sem mexer no projeto — depois desta chamada, a etapa mostra a prévia, e o resumo diz que falta calcular.</summary>
    private void LimparResultado()
    {
        // The running study and the suggestions are cancelled before their fields are cleared.
        _estudoEmCurso?.Cancel();
        Interromper();
        _alternativas = null;
        _jsonDasAlternativas = null;
        _alternativaEscolhida = null;
        _variacao = null;
        _calculado = null;
        _calculoAnterior = null;
        _sugestoes = null;
        _sugestoesDe = null;
        _sugestoesRodando?.Cancel();
        _malhaColorida = null;
        _memorial = null;
        _calculadoDe = "";
        _desatualizado = false;
        _barraEscolhida = null;
        _aproveitamentos = null;
        _envoltoria = null;
        // This drops the truss editor and the cached preview, so the next paint or preview request
        // rebuilds from the current project.
        _editor = null;
        _previa = null;
        EsquecerFabricacao();
        EsquecerEspaco();
        ResumoText.Text = "";
        // _calculado is now null, so the combination selector is refilled. In effort modes it
        // becomes empty and is hidden.
        AtualizarCombinacoesDaVista();
    }

    // ---- A vista (desenho direto em código, não XAML) ----------------------

    /// <summary>
    /// Preenche o seletor de modos da Vista.
    /// </summary>
    private void MontarSeletoresDaVista()
    {
        foreach (ModoDeVista modo in Enum.GetValues<ModoDeVista>())
        {
            ModoDaVista.Items.Add(new ComboBoxItem { Content = NomeDaVista(modo), Tag = modo });
        }
        ModoDaVista.SelectedIndex = 0;
    }

    private static string NomeDaVista(ModoDeVista m) => m switch
    {
        ModoDeVista.Geometria => "Geometria",
        ModoDeVista.Aproveitamento => "Aproveitamento",
        ModoDeVista.Deformacao => "Deformação",
        ModoDeVista.Normal => "Esforço normal",
        ModoDeVista.Momento => "Momento fletor",
        ModoDeVista.Reacoes => "Reações",
        ModoDeVista.Vento => "Vento",
        _ => m.ToString(),
    };

    /// <summary>
    /// With no selection, or with an item whose Tag is not a ModoDeVista, the view falls back to
    /// Geometria.
    /// </summary>
    private ModoDeVista ModoAtual() => ModoDaVista.SelectedItem is ComboBoxItem { Tag: ModoDeVista m } ? m : ModoDeVista.Geometria;

    /// <summary>Escolhe o modo pedido, se estiver entre os que o seletor tem (os de <see cref="MontarSeletoresDaVista"/>).</summary>
    private void EscolherModo(ModoDeVista modo)
    {
        foreach (ComboBoxItem item in ModoDaVista.Items)
        {
            // A mode that is not in the selector leaves the current selection unchanged.
            if (item.Tag is ModoDeVista m && m == modo) { ModoDaVista.SelectedItem = item; return; }
        }
    }

    private void AoTrocarDeModo(object sender, SelectionChangedEventArgs e)
    {
        AtualizarCombinacoesDaVista();
        Desenho.InvalidateVisual();
    }

    /// <summary>Preenche o seletor de combinação: no modo Vento, os casos de vento do galpão; nos modos de esforço, com
    /// cálculo, as combinações do resultado — mais "Envoltória" na Normal e "A mais severa" no Momento.</summary>
    private void AtualizarCombinacoesDaVista()
    {
        // The list is rebuilt from scratch on every call. The first item is then selected, so
        // Normal opens on the envelope and Momento on "the most severe" before any single
        // combination.
        CombinacaoDaVista.Items.Clear();
        var modo = ModoAtual();
        if (modo == ModoDeVista.Vento)
        {
            var galpao = ModeloDeVisualizacao();
            if (galpao is not null)
            {
                foreach (var caso in galpao.Vento.Casos)
                {
                    CombinacaoDaVista.Items.Add(new ComboBoxItem { Content = caso.Nome, Tag = caso });
                }
            }
        }
        else if (_calculado is not null && modo != ModoDeVista.Geometria && modo != ModoDeVista.Aproveitamento)
        {
            if (modo == ModoDeVista.Normal)
            {
                // The Envoltoria tag is a marker and not a result. AoPintar turns it into a null
                // result plus the envelope.
                CombinacaoDaVista.Items.Add(new ComboBoxItem { Content = "Envoltória (todas as ELU)", Tag = Envoltoria });
            }
            if (modo == ModoDeVista.Momento)
            {
                CombinacaoDaVista.Items.Add(new ComboBoxItem { Content = "A mais severa (ELU)", Tag = MaisSevera });
            }
            foreach (var r in _calculado.Resultados)
            {
                CombinacaoDaVista.Items.Add(new ComboBoxItem { Content = $"{r.Combinacao.Nome} ({(r.Combinacao.Estado == NordaVex.Structural.Model.EstadoLimite.Ultimo ? "ELU" : "ELS")})", Tag = r });
            }
        }
        // Onde o modo não pede nenhuma combinação, não há o que escolher.
        CombinacaoDaVista.Visibility = CombinacaoDaVista.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (CombinacaoDaVista.Items.Count > 0) { CombinacaoDaVista.SelectedIndex = 0; }
    }

    private void AoTrocarDeVista(object sender, RoutedEventArgs e) => Desenho.InvalidateVisual();

    /// <summary>Clara com fundo branco; escura como a janela.</summary>
    private void AplicarTemaDoDesenho(bool fundoClaro)
    {
        _renderer.Fundo = fundoClaro ? SKColors.White : new SKColor(26, 31, 46);
        _renderer.Tinta = fundoClaro ? new SKColor(34, 38, 51) : new SKColor(230, 233, 240);
        _renderer.Apagado = fundoClaro ? new SKColor(153, 159, 176) : new SKColor(92, 100, 120);
    }
    private void AoPintar(object sender, SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        var area = new SKRect(0, 0, e.Info.Width, e.Info.Height);
        // Quantos pixels físicos valem um pixel da janela (1/96 polegada): a vista põe alguns números
        // na tela em pixels seus, e eles têm de sair do mesmo tamanho em qualquer monitor.
        if (Desenho.ActualWidth > 1) { _pixelsPorDip = (float)(e.Info.Width / Desenho.ActualWidth); }

        // Etapa da tesoura: o editor ao vivo, que pinta as barras com arrasto e teclado.
        if (_etapa == EtapaDoCalculo.EditarTesoura)
        {
            if (_editor is null)
            {
                canvas.Clear(_renderer.Fundo);
                LegendaDaVista.Text = "";
                return;
            }
            _editor.Desenhar(canvas, area, _renderer);
            LegendaDaVista.Text = $"{_editor.Geometria.Barras.Count} barras · {_editor.Geometria.Nos.Count} nós" + (_editor.Simetria ? " · simetria ligada" : "");
            return;
        }
        // Etapa de custo: o gráfico do estudo.
        if (_etapa == EtapaDoCalculo.Custo)
        {
            DesenharGraficoDeCusto(canvas, area);
            return;
        }
        // O galpão espacial.
        if (No3D) { DesenharEspaco(canvas, area); return; }
        // Etapa de ligações: o desenho da ligação.
        if (_etapa == EtapaDoCalculo.Ligacoes) { DesenharLigacao(canvas, area); return; }
        // Etapa de fabricação: a prévia.
        if (_etapa == EtapaDoCalculo.Fabricacao) { DesenharPreviaDaFabricacao(canvas, area); return; }

        // A forma do cálculo, colorida pelo modo pedido; sem cálculo (ou nos modos Geometria e Vento) o modelo é o da prévia.
        ModoDeVista modo = ModoAtual();
        // Geometria and Vento always draw the preview model, even when a calculation exists.
        bool parcial = modo == ModoDeVista.Geometria || modo == ModoDeVista.Vento;
        NordaVex.Structural.Analysis.ResultadoDaAnalise? resultado = null;
        ModeloDoGalpao? modelo;
        // These renderer fields are reset on every paint, so an envelope, band or utilisation from
        // an earlier paint never carries over.
        _renderer.Aproveitamentos = null;
        _renderer.EnvoltoriaNormal = null;
        _renderer.Faixa = null;
        if (!parcial && _calculado is not null)
        {
            modelo = _calculado.Modelo;
            _renderer.Aproveitamentos = AproveitamentosDoCalculo();
            object? escolhido = (CombinacaoDaVista.SelectedItem as ComboBoxItem)?.Tag;
            // The result is null when the Envoltoria marker is selected or nothing is selected.
            // The coloring then comes from EnvoltoriaNormal alone.
            resultado = escolhido is NordaVex.Structural.Analysis.ResultadoDaAnalise r ? r
                : escolhido is MaisSevera ? VistasDoCalculo.MaisSeveraEmMomento(_calculado)
                : null;
            if (modo == ModoDeVista.Normal && escolhido is Envoltoria)
            {
                _renderer.EnvoltoriaNormal = EnvoltoriaDoCalculo();
            }

            // The stale-result band shows only while a calculation is on screen.
            if (_desatualizado) { _renderer.Faixa = "resultado de antes da última mudança — calcule de novo (F5)"; }
        }
        else
        {
            // A prévia, que vale antes do Calcular.
            modelo = ModeloDeVisualizacao();
            if (!parcial)
            {
                // The mode is forced to Geometria for this paint only. The selector keeps what the
                // user picked.
                modo = ModoDeVista.Geometria;
                _renderer.Faixa = "ainda não há resultado — clique em Calcular (F5)";
            }
        }
        if (modelo is null)
        {
            canvas.Clear(_renderer.Fundo);
            // With no model, the legend shows the project's problem text, or nothing when there is
            // none.
            LegendaDaVista.Text = _projeto.Problema() ?? "";
            return;
        }
        _renderer.Galpao = modelo;
        // If no wind case is selected, the model's first case is used. The result is null when the
        // model has no cases.
        _renderer.CasoDoVento = modo == ModoDeVista.Vento
            ? (CombinacaoDaVista.SelectedItem as ComboBoxItem)?.Tag as NordaVex.Structural.Building.CasoDeVento ?? modelo.Vento.Casos.FirstOrDefault()
            : null;
        // Bar highlighting appears only in the Resultados stage.
        _renderer.BarraRealcada = _etapa == EtapaDoCalculo.Resultados ? _barraEscolhida : null;
        _renderer.MostrarNos = MostrarNos.IsChecked == true;
        _renderer.Desenhar(canvas, area, modelo.Portico, resultado, modo);
        LegendaDaVista.Text = _calculado is not null && !parcial ? $"{modelo.Portico.Barras.Count} barras · {modelo.Portico.Nos.Count} nós" : "prévia — clique em Calcular";
    }

    /// <summary>O aproveitamento por barra do cálculo atual, pedido à análise na primeira vista que o quer e guardado até o próximo, no lugar
    /// de redecompor milhares de matrizes esparsas a cada pintura da vista.</summary>
    private System.Collections.Generic.IReadOnlyDictionary<int, double>? AproveitamentosDoCalculo() =>
        _calculado is null ? null : _aproveitamentos ??= VistasDoCalculo.Aproveitamentos(_calculado);

    /// <summary>A envoltória da flexão do cálculo atual (o mínimo e o máximo por barra, entre as ELU), pedida à análise só quando um modo que a
    /// usa a pede.</summary>
    private System.Collections.Generic.IReadOnlyDictionary<int, (double Negativa, double Positiva)>? EnvoltoriaDoCalculo() =>
        _calculado is null ? null : _envoltoria ??= VistasDoCalculo.EnvoltoriaNormal(_calculado);

    /// <summary>A forma que a vista desenha — o modelo em cache enquanto o projeto não muda, ou o modelo montado do projeto corrente, para
    /// que a vista sirva desde cedo; <c>null</c> se o projeto ainda não permite, hora em que não há o que desenhar.</summary>
    private ModeloDoGalpao? ModeloDeVisualizacao()
    {
        // The cache is keyed on the identity of _projeto, so only a different project instance
        // misses it.
        if (_previa is { } previa && ReferenceEquals(previa.Projeto, _projeto))
        {
            return previa.Modelo;
        }

        ModeloDoGalpao? modelo = null;
        if (_projeto.Problema() is null)
        {
            try
            {
                modelo = NordaVex.Structural.Building.GalpaoEstrutural.Montar(_projeto, null, null);
            }
            catch { }            // Um projeto que não monta: a vista fica sem modelo.
        }
        // A null model is cached as well. A project that fails to build is not rebuilt on every
        // paint until _projeto is replaced.
        _previa = (_projeto, modelo);
        return modelo;
    }

    // ---- A vista direta: arrastar a vista (e empurrar um nó) ---------------

    private SKPoint PontoNaTela(MouseEventArgs e)
    {
        var p = e.GetPosition(Desenho);
        // Mouse positions come in DIPs and are scaled to the physical pixels the canvas draws in.
        return new SKPoint((float)(p.X * _pixelsPorDip), (float)(p.Y * _pixelsPorDip));
    }

    private void AoPressionarNoDesenho(object sender, MouseButtonEventArgs e)
    {
        Desenho.Focus();                    // para o teclado (desfazer, apagar, digitar comprimentos) valer aqui
        if (PressionarNoEspaco(e)) { return; }
        var ponto = PontoNaTela(e);
        if (_etapa == EtapaDoCalculo.EditarTesoura && _editor is not null)
        {
            // Ctrl takes precedence: with both Ctrl and Shift held, the press adds to the selection and
            // takes nothing from it.
            bool somar = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool tirar = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            _editor.PressionarPx(ponto.X, ponto.Y, somar, tirar && !somar);
            // Captura o mouse durante o arrasto (ReleaseMouseCapture no AoSoltarNoDesenho) para a edição não
            // se perder ao soltar fora da área do desenho.
            Desenho.CaptureMouse();
            e.Handled = true;
        }
        else if (_etapa == EtapaDoCalculo.Resultados && _calculado is not null)
        {
            // O clique escolhe a barra mais próxima do ponto do mouse.
            var barra = _renderer.BarraEm(_calculado.Modelo.Portico, ponto, 9f * _pixelsPorDip);
            // A click away from every bar passes a null id.
            EscolherBarra(barra?.Id);
            e.Handled = true;
        }
    }

    private void AoMoverNoDesenho(object sender, MouseEventArgs e)
    {
        if (MoverNoEspaco(e)) { return; }
        if (_etapa == EtapaDoCalculo.EditarTesoura && _editor is not null)
        {
            var ponto = PontoNaTela(e);
            // While a pan drag is active, the view moves by the offset since the last event, and
            // the origin then advances to the current point.
            if (_arrastoDoEditor is { } origem)
            {
                _editor.Livre.Vista.Deslocar(ponto.X - origem.X, ponto.Y - origem.Y);
                _arrastoDoEditor = ponto;
                Desenho.InvalidateVisual();
            }
            else
            {
                _editor.MoverPx(ponto.X, ponto.Y);
            }
        }
    }

    private void AoSoltarNoDesenho(object sender, MouseButtonEventArgs e)
    {
        SoltarNoEspaco(e);
        if (_etapa == EtapaDoCalculo.EditarTesoura && _editor is not null)
        {
            var ponto = PontoNaTela(e);
            _editor.SoltarPx(ponto.X, ponto.Y);
        }
        // Libera a captura que a edição liga ao pressionar.
        if (Desenho.IsMouseCaptured)
        {
            Desenho.ReleaseMouseCapture();
        }
    }

    private void AoSairDoDesenho(object sender, MouseEventArgs e)
    {
        // Ao sair sem captura, descarta o arrasto pendente para a edição não ficar pendurada se o soltar
        // acontecer fora da área do desenho; durante a captura o mouse continua sendo entregue aqui e a
        // edição segue normalmente.
        if (_etapa == EtapaDoCalculo.EditarTesoura && _editor is not null && !Desenho.IsMouseCaptured)
        {
            _editor.Sair();
        }
    }

    /// <summary>O caractere que uma tecla digita no campo de um comprimento — da linha de cima ou da numérica, mais a vírgula e o sinal de menos; <c>null</c> para as demais.</summary>
    internal static char? TeclaDoComprimento(Key k)
    {
        // The offset is taken from Key.D0. Key.D7, for example, gives '0' + 7, which is '7'. The
        // same holds for the numeric keypad below.
        if (k >= Key.D0 && k <= Key.D9) { return (char)('0' + (k - Key.D0)); }                  // da linha de cima
        if (k >= Key.NumPad0 && k <= Key.NumPad9) { return (char)('0' + (k - Key.NumPad0)); }   // do teclado numérico
        // The period is also mapped to a comma, so lengths always use the comma as the decimal
        // separator.
        if (k == Key.OemComma || k == Key.OemPeriod || k == Key.Decimal) { return ','; }        // a vírgula (ou o ponto)
        if (k == Key.OemMinus || k == Key.Subtract) { return '-'; }                             // o sinal de menos
        return null;
    }

    /// <summary>Se o foco está num campo de texto (ou numa caixa editável), onde as teclas de comando do editor não valem.</summary>
    private static bool DigitandoNumCampo()
    {
        var emFoco = Keyboard.FocusedElement;
        return emFoco is System.Windows.Controls.Primitives.TextBoxBase
            || (emFoco is ComboBox { IsEditable: true });
    }

    /// <summary>Os atalhos de teclado: os gerais valem em qualquer etapa; os do editor, só na tesoura.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // O F5 calcula.
        if (e.Key == Key.F5) { PedirCalculo(); e.Handled = true; return; }

        // Os atalhos de arquivo e de busca.
        if (ctrl && e.Key == Key.S) { Salvar(shift); e.Handled = true; return; }
        if (ctrl && e.Key == Key.O) { Abrir(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.N) { Novo(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.K) { AbrirBusca(); e.Handled = true; return; }

        // Fora do editor da tesoura, o Desfazer e o Refazer valem para o projeto.
        if (ctrl && !DigitandoNumCampo())
        {
            // Project undo and redo apply only when the truss editor is not active. Inside the
            // editor, the editor's own undo handles them further down.
            if (_etapa != EtapaDoCalculo.EditarTesoura || _editor is null)
            {
                // Redo is checked before undo, because Ctrl+Shift+Z would otherwise match the
                // plain Z test.
                if (e.Key == Key.Y || (e.Key == Key.Z && shift)) { RefazerProjeto(); e.Handled = true; return; }
                if (e.Key == Key.Z) { DesfazerProjeto(); e.Handled = true; return; }
            }
        }
        // Daqui em diante, só o editor da tesoura, e só fora de um campo de texto.
        if (_etapa != EtapaDoCalculo.EditarTesoura || _editor is null || DigitandoNumCampo()) { return; }
        // A digit is consumed only if the editor accepts it. A rejected key falls through to the
        // remaining shortcuts.
        if (!ctrl && TeclaDoComprimento(e.Key) is char digito && _editor.Livre.Digitar(digito)) { e.Handled = true; return; }
        // O comprimento digitado: o Backspace apaga um dígito, o Enter o confirma.
        if (_editor.Livre.Digitado.Length > 0 && e.Key == Key.Back) { _editor.Livre.ApagarDigito(); e.Handled = true; return; }
        if (_editor.Livre.Digitado.Length > 0 && e.Key == Key.Enter) { _editor.Livre.ConfirmarDigitado(); e.Handled = true; return; }
        if (ctrl && (e.Key == Key.Y || (e.Key == Key.Z && shift)))
        {
            _editor.Refazer();
            e.Handled = true; return;
        }
        if (ctrl && e.Key == Key.Z)
        {
            _editor.Desfazer();
            e.Handled = true; return;
        }
        // Ctrl+A selects the whole model of the free editor.
        if (ctrl && e.Key == Key.A) { _editor.Selecionar(NordaVex.Structural.Livre.EditorLivre.Tudo(_editor.Livre.Modelo)); e.Handled = true; return; }
        if (e.Key == Key.Delete) { _editor.Livre.ApagarSelecao(); e.Handled = true; return; }
        // O Esc cancela o gesto em curso, volta à ferramenta Mover ou limpa a seleção.
        if (e.Key == Key.Escape)
        {
            // Escape steps back one level per press: first the gesture in progress, then the tool,
            // then the selection.
            if (_editor.Livre.NoMeioDeUmGesto) { _editor.Cancelar(); }
            else if (_editor.Ferramenta != FerramentaDoEditor.Mover) { EscolherFerramenta(FerramentaDoEditor.Mover); }
            else { _editor.Selecionar(NordaVex.Structural.Livre.Selecao.Vazia); }
            e.Handled = true;
        }
    }

    // ---- Permissão de sair quando há alterações ao editar ------------------

    private void OnClosing(object sender, CancelEventArgs e)
    {
        // Em teste não pergunta nem grava as configurações.
        if (!RodandoEmTeste)
        {
            // A refused discard cancels the close, and nothing after it runs.
            if (!PodeDescartar())
            {
                e.Cancel = true;
                return;
            }
            // Interrompe o estudo em curso antes de fechar.
            _estudoEmCurso?.Cancel();
            // A failure to save the settings never blocks the window from closing.
            try { AppSettings.Carregar().Salvar(); } catch { }
        }
    }

    /// <summary>
    /// Background priority runs the action after pending input and rendering have been processed.
    /// </summary>
    private void Adiar(Action acao) => Dispatcher.BeginInvoke(acao, System.Windows.Threading.DispatcherPriority.Background);
}
