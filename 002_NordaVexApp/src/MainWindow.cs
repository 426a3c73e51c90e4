/*
 * Opens a DWG or DXF file into a new tab, opens files dropped on the drawing, shows a status-bar
 * label when an update is ready, and builds the active command's options bar. Opening imports the
 * file and records the scene on worker threads, then builds the tab, activates it and zooms on the
 * UI thread. The options bar is rebuilt from scratch each time the command, element kind or model
 * changes. While it is being built, `_montandoBarra` is set and the control handlers return at
 * once. Each handler writes through `AlterarModelo` or a setter and then calls
 * `AtualizarSuperficiesDoModelo`, which rebuilds the bar and the element palette and redraws the
 * canvas.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Io;

namespace NordaVex.App;

public partial class MainWindow
{
    // ----- abrir um arquivo direto -----

    /// <summary>
    ///     Importa o DWG numa aba nova, carrega o modelo, monta a cena e ativa a aba,
    ///     sem passar por diálogos.
    /// </summary>
    private async Task AbrirArquivoDireto(string caminho)
    {
        // The wait cursor is cleared in the outer finally, so it is restored even if the catch
        // block or its dialog throws.
        Mouse.OverrideCursor = Cursors.Wait;
        InfoText.Text = "Abrindo " + Path.GetFileName(caminho) + "…";
        try
        {
            ImportResult resultado;
            try
            {
                // The import runs on the thread pool so the window stays responsive. The await
                // resumes on the UI thread, so everything after it may touch controls.
                resultado = await Task.Run(() => new DwgImporter().Import(caminho));
                DocumentRenderer.LimparCacheDeImagens();
                // The tab keeps the raw imported source, the path, the types lost on save and the
                // imported handles alongside the editable session.
                var source = new Documents.CadSource(resultado.Source, caminho,
                    resultado.TypesLostOnSave, resultado.ImportedHandles);
                var aba = AcrescentarAba(new DrawingSession(resultado.Document), source);
                aba.VersaoDwg = resultado.Source.Header.Version;
                // The project model is loaded into the tab before the scene is recorded, so the
                // model warning and element count read below are already set.
                CarregarModelo(aba, caminho);
                // Seeds the last dimension height with the text height of the file's current
                // dimension style.
                _ultimaAlturaCota = resultado.Document.DimensionStyles.Atual.AlturaDoTexto;
                // The background flag, document and tab are copied into locals so the worker
                // lambda reads no window fields while it runs off the UI thread.
                var fundoClaro = _ui.FundoClaro;
                var doc = resultado.Document;
                var enviada = aba;
                // Recording the scene is the second heavy step, so it also runs off the UI thread.
                // The result is handed to the tab captured before the await.
                var cena = await Task.Run(() => DocumentRenderer.Record(doc, fundoClaro));
                enviada.DefinirCena(cena);
                AtivarAba(aba);
                InfoText.Text = MontarResumo(resultado);
                var aviso = aba.AvisoDoModelo;
                if (aviso != null) Registrar(aviso);
                // Only this edition (`EhProjeto` false) logs the hint, and only when the file
                // carries at least one model element.
                if (!EhProjeto && !aba.Modelo.Vazio)
                    Registrar(
                        $"Este desenho tem um modelo de projeto ({aba.Modelo.Elementos.Count} elemento(s)). " +
                        "Para editá-lo pelas abas (Arquitetura, Estrutura, Elétrica…), abra-o no NordaVex Projeto.");
                // Zoom extents comes last, once the tab is active and has its scene.
                ZoomEstendido();
            }
            catch (Exception ex)
            {
                // Any failure in import, recording or tab setup lands here. The status text and an
                // error dialog with the exception message replace the summary.
                InfoText.Text = "Falha ao abrir o arquivo.";
                Dialogs.Dialogos.Erro(this, "Não foi possível abrir o arquivo:\n" + ex.Message, "NordaVex");
            }
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    // ----------------- arrastar e soltar no desenho -----------------

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Returns unless the drop carries a non-empty array of file paths.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } caminhos) return;
        // Files are opened one after another, each awaited before the next. Only `.dwg` and `.dxf`
        // extensions are opened, compared case-insensitively; other files are skipped silently.
        foreach (var caminho in caminhos)
        {
            if (caminho.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ||
                caminho.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
                await AbrirArquivo(caminho);
        }
    }

    // ----------------- o texto que avisa que tem versão nova -----------------

    /// <summary>
    ///     Pendura a etiqueta na barra de estado e acompanha o que o atualizador
    ///     decidir. Se ele já decidiu antes de a janela nascer, aparece no primeiro
    ///     quadro.
    /// </summary>
    private void LigarAtualizacao()
    {
        // The updater's event is static, so the handler is removed when the window closes.
        // Otherwise the static event would keep the closed window reachable and keep calling into
        // it.
        Atualizacao.Atualizador.Mudou += AoMudarAAtualizacaoDeFora;
        Closed += (_, _) => Atualizacao.Atualizador.Mudou -= AoMudarAAtualizacaoDeFora;
        // Refreshing once right away covers a decision the updater made before this subscription
        // existed.
        AtualizarEtiquetaDaAtualizacao();
    }

    private void AoMudarAAtualizacaoDeFora()
    {
        // `Mudou` may be raised off the UI thread. On the UI thread the label is refreshed
        // directly; otherwise the refresh is queued on the dispatcher.
        if (Dispatcher.CheckAccess()) AtualizarEtiquetaDaAtualizacao();
        else Dispatcher.BeginInvoke(AtualizarEtiquetaDaAtualizacao);
    }

    private void AtualizarEtiquetaDaAtualizacao()
    {
        // The label is shown only when the state is `Pronta` and a version is available. In any
        // other case it is collapsed and its text is left untouched.
        var pronta = Atualizacao.Atualizador.Situacao == Atualizacao.SituacaoDaAtualizacao.Pronta &&
                     Atualizacao.Atualizador.Disponivel != null;
        AtualizacaoItem.Visibility = pronta ? Visibility.Visible : Visibility.Collapsed;
        if (!pronta) return;

        AtualizacaoTexto.Text = "Versão " + Atualizacao.Atualizador.Disponivel!.Versao + " pronta";
        AtualizacaoBotao.ToolTip = "A versão " + Atualizacao.Atualizador.Disponivel.Versao +
                                   " do NordaVex está baixada e entra quando você fechar o programa." +
                                   "\n\nClique para ver o que ela traz ou reiniciar agora.";
    }

    private void AtualizacaoClick(object sender, RoutedEventArgs e)
        => ExecutarComando(AppCommand.Atualizacoes);

    /// <summary>
    /// Returns an empty string while the label is hidden, so a stale text is never reported.
    /// </summary>
    internal string TextoDaEtiquetaDaAtualizacaoDeTeste
        => AtualizacaoItem.Visibility != Visibility.Visible ? "" : AtualizacaoTexto.Text;

    // ----------------- a barra de opções do comando -----------------

    private void MostrarBarraDoComando(string comando)
    {
        _barraComando = comando;
        // Clears the element kind and the door flag so a plain command never shows the selectors
        // of a previous model tool.
        _barraEspecie = null;
        _barraPorta = false;
        BarraDeOpcoes.Visibility = Visibility.Visible;
        MontarBarraDeOpcoes();
    }

    /// <summary>O comando de desenhar elemento de modelo, e o tipo escolhido na barra.</summary>
    private void MostrarBarraDoModelo(string comando, Core.Building.ElementKind especie, bool porta = false)
    {
        _barraComando = comando;
        _barraEspecie = especie;
        _barraPorta = porta;
        BarraDeOpcoes.Visibility = Visibility.Visible;
        // Unlike the plain command bar, the model bar also refreshes the element palette and the
        // canvas.
        AtualizarSuperficiesDoModelo();
    }

    private void EsconderBarraDeOpcoes()
    {
        // Returns early when no bar is showing, so repeated hide calls do not refresh the palette
        // again.
        if (_barraComando.Length == 0 && _barraEspecie is null) return;
        _barraEspecie = null;
        _barraComando = "";
        BarraDeOpcoes.Visibility = Visibility.Collapsed;
        ItensDaBarra.Children.Clear();
        AtualizarPaletaDoElemento();
    }

    /// <summary>
    ///     O tipo mudou, uma camada entrou ou saiu, o comando seguiu. As duas faixas e
    ///     a tela.
    /// </summary>
    private void AtualizarSuperficiesDoModelo()
    {
        MontarBarraDeOpcoes();
        AtualizarPaletaDoElemento();
        CanvasView.InvalidateVisual();
    }

    /// <summary>
    ///     As pastilhas do comando em curso. Só aparecem enquanto ele pergunta e para as
    ///     palavras que a barra ainda não diz.
    /// </summary>
    private IEnumerable<UIElement> PastilhasDasOpcoes()
    {
        // The iterator is lazy. It runs when `MontarBarraDeOpcoes` enumerates it, after the other
        // controls were added, so `RotulosJaNaBarra` sees the whole bar. No pills appear unless a
        // command context is waiting for input.
        if (_contexto is not { Aguardando: true }) yield break;
        var jaNaBarra = RotulosJaNaBarra();
        foreach (var palavra in _contexto.OpcoesAtuais.Todas)
        {
            var nome = TextNormalizer.Normalizar(palavra.Nome);
            // Skips an option whose normalized name is contained in any normalized bar label. For
            // example, an option "Cadeia" is hidden when the "Cadeia" checkbox is already on the
            // bar.
            if (jaNaBarra.Any(r => r.Contains(nome, StringComparison.Ordinal))) continue;
            yield return PastilhaDeOpcao(palavra);
        }
    }

    /// <summary>O que a barra já tem por conta própria, para não repetir na sua linha.</summary>
    private List<string> RotulosJaNaBarra()
    {
        var rotulos = new List<string>();
        foreach (UIElement filho in ItensDaBarra.Children)
        {
            // Collects the first `TextBlock` of each `Grupo` row, with the colon `Grupo` appended
            // removed, and the text of each checkbox. The command name is a bare `TextBlock` and
            // the pills are buttons, so neither is collected.
            if (filho is StackPanel { Children.Count: > 0 } g && g.Children[0] is TextBlock tb)
                rotulos.Add(TextNormalizer.Normalizar(tb.Text.TrimEnd(':')));
            else if (filho is CheckBox cb && cb.Content is string s)
                rotulos.Add(TextNormalizer.Normalizar(s));
        }
        return rotulos;
    }

    private UIElement PastilhaDeOpcao(Keyword palavra)
    {
        // `Tag` keeps the option name on the pill; the tooltip shows the trigger the user would
        // type.
        var botao = new Button
        {
            Content = ConteudoDaPastilha(palavra),
            Margin = new Thickness(0, 0, 5, 0),
            Padding = new Thickness(9, 2, 9, 2),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Mesmo que digitar " + palavra.Gatilho + " e Enter",
            Tag = palavra.Nome
        };
        botao.Click += (_, _) =>
        {
            // Clicking feeds the trigger to the context as if it had been typed. Focus then
            // returns to the canvas so keyboard input keeps going to the drawing.
            if (_montandoBarra || _contexto == null) return;
            _contexto.OnText(palavra.Gatilho);
            CanvasView.Focus(); // o foco volta para o desenho
        };
        return botao;
    }

    /// <summary>"L Língua" — o gatilho em destaque, que é o que o engenheiro digita.</summary>
    private static UIElement ConteudoDaPastilha(Keyword palavra)
    {
        var tb = new TextBlock();
        var gatilho = new Run(palavra.Gatilho) { FontWeight = FontWeights.Bold };
        // A resource reference, rather than a fixed brush, lets the highlight colour follow a
        // theme change.
        gatilho.SetResourceReference(TextElement.ForegroundProperty, "TextoDestaque");
        tb.Inlines.Add(gatilho);
        tb.Inlines.Add(new Run("  " + palavra.Nome));
        return tb;
    }

    private void MontarBarraDeOpcoes()
    {
        // The bar is cleared first. With no command it stays empty.
        ItensDaBarra.Children.Clear();
        if (_barraComando.Length == 0) return;
        // The flag is reset in the finally block, so an exception while building cannot leave
        // every bar handler disabled.
        _montandoBarra = true;
        try
        {
            // Order on the bar: command name, type, floor, the fields marked `NaBarra`, the tool's
            // own toggles, and then the pills.
            ItensDaBarra.Children.Add(NomeDoComandoNaBarra());
            // Without an element kind or a loaded model, only the name and the pills are shown.
            if (_barraEspecie is { } especie && Modelo != null)
            {
                // The prototype element for this kind and door flag is what every bar control
                // reads and writes.
                var proto = Proto(especie, _barraPorta);
                ItensDaBarra.Children.Add(SeletorDeTipoDaBarra(especie, proto));
                ItensDaBarra.Children.Add(SeletorDePavimentoDaBarra());
                foreach (var campo in CamposDoElemento.De(proto))
                {
                    if (!campo.NaBarra) continue;
                    ItensDaBarra.Children.Add(ControleDaBarra(campo, proto));
                }
                foreach (var extra in ExtrasDaBarra(especie))
                    ItensDaBarra.Children.Add(extra);
            }

            // As palavras que o engenheiro pode digitar: as que o comando ainda aguarda e que a
            // barra não mostra por conta própria.
            foreach (var pastilha in PastilhasDasOpcoes())
                ItensDaBarra.Children.Add(pastilha);
        }
        finally
        {
            _montandoBarra = false;
        }
    }

    /// <summary>O nome do comando, à frente da barra.</summary>
    private UIElement NomeDoComandoNaBarra()
    {
        var nome = new TextBlock
        {
            Text = _barraComando,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            FontSize = 13
        };
        nome.SetResourceReference(TextBlock.ForegroundProperty, "TextoDestaque");
        return nome;
    }

    /// <summary>
    ///     O tipo, primeiro de tudo: é o dono da espessura e da composição do orçamento.
    ///     O botão ao lado abre o editor de tipos.
    /// </summary>
    private UIElement SeletorDeTipoDaBarra(Core.Building.ElementKind especie, Core.Building.BuildingElement proto)
    {
        // The selected item is found by the prototype's type id. `TiposParaEscolher` puts that
        // type in the list even when the library lacks it.
        var escolha = TiposParaEscolher(especie, proto.Tipo);
        var combo = new ComboBox
        {
            ItemsSource = escolha,
            DisplayMemberPath = "Nome",
            SelectedItem = escolha.FirstOrDefault(t => t.Id == proto.Tipo.Id),
            MinWidth = 180,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "O tipo decide a espessura desenhada E a composição do orçamento."
        };
        combo.SelectionChanged += (_, _) =>
        {
            if (_montandoBarra || combo.SelectedItem is not Core.Building.ElementType tipo) return;
            AdotarTipo(especie, tipo);
        };
        var botaoDeTipos = new Button
        {
            Content = "…",
            Margin = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(7, 1, 7, 1),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Criar, duplicar ou editar tipos (o mesmo do TIPOELEMENTO)"
        };
        botaoDeTipos.Click += (_, _) =>
        {
            // The door flag is passed only for openings; other kinds get null.
            EscolherTipo(especie, especie == Core.Building.ElementKind.Esquadria ? _barraPorta : null);
            AtualizarSuperficiesDoModelo();
        };
        return Grupo("Tipo", combo, botaoDeTipos);
    }

    /// <summary>Os tipos que servem a esta ferramenta — janela não aparece num comando de porta.</summary>
    private List<Core.Building.ElementType> TiposParaEscolher(Core.Building.ElementKind especie,
        Core.Building.ElementType corrente)
    {
        // For openings, height splits doors from windows. A 2.10 m type shows only in a door
        // command, and a 1.20 m type only in a window command; exactly 1.9 m counts as a window.
        var servem = BibliotecaDeTipos.Todos(Modelo).Where(t => t.Especie == especie);
        // Acima de 1,9 m é porta; abaixo, janela.
        if (especie == Core.Building.ElementKind.Esquadria)
            servem = servem.Where(t => t.AlturaM > 1.9 == _barraPorta);
        // Duplicate ids, compared case-insensitively, keep their first occurrence. The list is
        // then sorted by name.
        var lista = servem.GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(t => t.Nome).ToList();
        // O que o vão traz, ainda que não esteja na biblioteca deste projeto.
        if (lista.All(t => !string.Equals(t.Id, corrente.Id, StringComparison.OrdinalIgnoreCase)))
            lista.Insert(0, corrente);
        return lista;
    }

    private UIElement SeletorDePavimentoDaBarra()
    {
        // Items are floor names. The handler maps a name back to a floor case-insensitively and
        // ignores a pick of the floor that is already current.
        var combo = new ComboBox
        {
            ItemsSource = Modelo.Pavimentos.Select(p => p.Nome).ToList(),
            SelectedItem = Modelo.PavimentoAtual.Nome,
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "O pavimento em que se está desenhando. A planta mostra um de cada vez."
        };
        combo.SelectionChanged += (_, _) =>
        {
            if (_montandoBarra || combo.SelectedItem is not string nome) return;
            var destino = Modelo.Pavimentos.FirstOrDefault(p =>
                string.Equals(p.Nome, nome, StringComparison.OrdinalIgnoreCase));
            if (destino is null || destino == Modelo.PavimentoAtual) return;
            AlterarModelo("Pavimento " + destino.Nome, () => Modelo.PavimentoAtual = destino, true);
            Registrar("Pavimento atual: " + destino.Nome + ".");
            AtualizarSuperficiesDoModelo();
        };
        return Grupo("Pavimento", combo);
    }

    /// <summary>Um campo do elemento, como número, escolha, texto ou caixa, na barra.</summary>
    private UIElement ControleDaBarra(CampoDeElemento campo, Core.Building.BuildingElement proto)
    {
        switch (campo)
        {
            case CampoNumerico n:
            {
                // Shown in Brazilian format with up to three decimals: 2.5 becomes "2,5" and
                // 1.23456 becomes "1,235".
                var caixa = new TextBox
                {
                    Text = n.Ler(proto).ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")),
                    Width = 62,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = n.Dica.Length > 0 ? n.Dica : null
                };
                caixa.LostFocus += (_, _) =>
                {
                    // A comma is turned into a dot and parsed invariantly, so "2,5" becomes 2.5.
                    // Text with thousands grouping such as "1.000,5" becomes "1.000.5", fails to
                    // parse and restores the old value. Zero and negative values are also rejected
                    // and restored.
                    if (!double.TryParse(caixa.Text.Replace(',', '.'),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var valor) || valor <= 0)
                    {
                        caixa.Text = n.Ler(proto).ToString("0.###",
                            System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
                        return;
                    }
                    // A difference below 1e-6 counts as no edit. Leaving the box without changing
                    // it therefore makes no model change.
                    if (_montandoBarra || Math.Abs(valor - n.Ler(proto)) < 1e-6) return;
                    AlterarModelo(n.Rotulo + " " + valor + " m", () => n.Aplicar(proto, valor));
                    AtualizarSuperficiesDoModelo();
                };
                return Grupo(RotuloCurto(n.Rotulo), caixa);
            }
            case CampoDeEscolha e:
            {
                var combo = new ComboBox
                {
                    ItemsSource = e.Opcoes, SelectedItem = e.Ler(proto), MinWidth = 118,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = e.Dica.Length > 0 ? e.Dica : null
                };
                combo.SelectionChanged += (_, _) =>
                {
                    if (_montandoBarra || combo.SelectedItem is not string escolha) return;
                    // Picking the value already stored makes no model change.
                    if (string.Equals(escolha, e.Ler(proto), StringComparison.Ordinal)) return;
                    AlterarModelo(e.Rotulo + ": " + escolha, () => e.Aplicar(proto, escolha));
                    AtualizarSuperficiesDoModelo();
                };
                return Grupo(RotuloCurto(e.Rotulo), combo);
            }
            case CampoDeTextoLivre t:
            {
                var caixa = new TextBox
                {
                    Text = t.Ler(proto), MinWidth = 90, VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = t.Dica.Length > 0 ? t.Dica : null
                };
                caixa.LostFocus += (_, _) =>
                {
                    // The text is written only on focus loss and only when it differs from the
                    // stored value.
                    if (_montandoBarra || string.Equals(caixa.Text, t.Ler(proto), StringComparison.Ordinal)) return;
                    AlterarModelo(t.Rotulo, () => t.Aplicar(proto, caixa.Text));
                };
                return Grupo(RotuloCurto(t.Rotulo), caixa);
            }
            default: // CampoMarcavel — o único que sobrou
            {
                // Every field that is not numeric, choice or free text is cast to `CampoMarcavel`.
                // Any other field type would throw `InvalidCastException` here.
                var marcavel = (CampoMarcavel)campo;
                var caixa = new CheckBox
                {
                    Content = marcavel.Rotulo, IsChecked = marcavel.Ler(proto),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                caixa.Click += (_, _) =>
                {
                    if (_montandoBarra) return;
                    marcavel.Aplicar(proto, caixa.IsChecked == true);
                    AtualizarSuperficiesDoModelo();
                };
                return caixa;
            }
        }
    }

    /// <summary>"Altura (m)" → "Altura" — corta o que vem a partir do parêntese.</summary>
    private static string RotuloCurto(string rotulo)
    {
        // Text from the first parenthesis on is cut off, so "Altura (m)" becomes "Altura". A label
        // with no parenthesis, or one starting with it, is returned unchanged.
        var colchete = rotulo.IndexOf('(');
        return colchete > 0 ? rotulo[..colchete].TrimEnd() : rotulo;
    }

    /// <summary>As marcações próprias da ferramenta: cadeia na parede, centralizar no vão.</summary>
    private IEnumerable<UIElement> ExtrasDaBarra(Core.Building.ElementKind especie)
    {
        // Walls get the chain toggle and openings get the centring toggle; other kinds get no
        // extras. Both toggles write window fields, not the model.
        if (especie == Core.Building.ElementKind.Parede)
            yield return Marcavel("Cadeia", _paredeEmCadeia,
                "Cada clique fecha um trecho e começa o seguinte. Desmarcado, cada parede sai de dois cliques.",
                v => _paredeEmCadeia = v);

        if (especie == Core.Building.ElementKind.Esquadria)
            yield return Marcavel("Centralizar", _centralizarVao,
                "O vão nasce no meio da parede clicada, em vez de sob o cursor.",
                v => _centralizarVao = v);
    }

    private CheckBox Marcavel(string texto, bool marcado, string dica, Action<bool> aplicar)
    {
        var caixa = new CheckBox
        {
            Content = texto,
            IsChecked = marcado,
            ToolTip = dica,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // Once the bar is built, a click hands the new state to the callback and then refreshes
        // the bar, palette and canvas.
        caixa.Click += (_, _) =>
        {
            if (_montandoBarra) return;
            aplicar(caixa.IsChecked == true);
            AtualizarSuperficiesDoModelo();
        };
        return caixa;
    }

    /// <summary>Um rótulo seguido dos controles, como "Tipo:" junto do combo.</summary>
    private static UIElement Grupo(string rotulo, params UIElement[] controles)
    {
        var linha = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // `RotulosJaNaBarra` relies on this label being the row's first child and on the colon
        // added here.
        var r = new TextBlock
        {
            Text = rotulo + ":",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        };
        r.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        linha.Children.Add(r);
        foreach (var c in controles) linha.Children.Add(c);
        return linha;
    }

    private SolidColorBrush PincelDaCamada(Core.Model.Layer camada)
    {
        // The layer colour is resolved against the current background. The brush is frozen, which
        // makes it immutable and lets it be shared across threads.
        var c = DocumentRenderer.ResolveDisplayColor(camada.Color, _ui.FundoClaro);
        var pincel = new SolidColorBrush(Color.FromRgb(c.Red, c.Green, c.Blue));
        pincel.Freeze();
        return pincel;
    }
}
