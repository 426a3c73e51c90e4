/*
 * Drives the project navigator tree, the "O que fazer" command search panel and the component
 * palette of the main window. A click in the tree arrives as a node whose kind picks an existing
 * route: floor plan, 3D view, framed generated view, layout sheet, model space or the new-layout
 * command. Each route leaves the 3D view or the active layout first as needed, then the tree is
 * refreshed. The search panel is built lazily once, filters commands as the user types, falls back
 * to the six most recent commands on empty text, and is driven by arrow, Enter and Esc keys. The
 * component palette lists the default type catalog once, each type with a thumbnail and a short
 * measurement string.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NordaVex.App.Editing;
using NordaVex.Core.Building;
using NordaVex.Core.Model;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Finds the layout whose name matches exactly (ordinal, case-sensitive) and runs the action on
    /// it; with no session or no match the action is silently skipped.
    /// </summary>
    private void ComPrancha(string nome, Action<Layout> acao)
    {
        if (_session?.Document.Layouts.FirstOrDefault(l => string.Equals(l.Name, nome, StringComparison.Ordinal)) is Layout prancha)
            acao(prancha);
    }

    /// <summary>
    /// Builds the visual for one tree node: a label, semibold for groups and for the current node,
    /// plus a smaller wrapped detail line only when Detalhe has at least one character.
    /// </summary>
    private UIElement MontarCabecalho(NordaVex.Core.Navigation.ProjectNode no)
    {
        var painel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 1, 0, 1) };
        var rotulo = new TextBlock
        {
            Text = no.Rotulo,
            FontWeight = no.Especie == NordaVex.Core.Navigation.ProjectNodeKind.Grupo || no.Atual
                ? FontWeights.SemiBold : FontWeights.Normal,
        };
        // A resource reference, not a one-time lookup, so the brush follows later theme changes; a
        // warning node gets the dimmed brush even when it is also current.
        rotulo.SetResourceReference(TextBlock.ForegroundProperty,
            no.Especie == NordaVex.Core.Navigation.ProjectNodeKind.Aviso ? "TextoApagado"
            : no.Atual ? "TextoDestaque" : "TextoNormal");
        painel.Children.Add(rotulo);
        if (no.Detalhe.Length > 0)
        {
            var detalhe = new TextBlock { Text = no.Detalhe, FontSize = 10, TextWrapping = TextWrapping.Wrap };
            detalhe.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
            painel.Children.Add(detalhe);
        }
        return painel;
    }

    private void NavegadorSelecionou(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selection changes raised while the tree is being rebuilt are ignored, so rebuilding
        // never reopens an item; only tree items tagged with a navigation node are handled.
        if (_remontandoNavegador || e.NewValue is not TreeViewItem { Tag: NordaVex.Core.Navigation.ProjectNode no }) return;
        AbrirNoNavegador(no);
    }

    /// <summary>O que o clique no navegador faz: cada tipo de item escolhe o seu caminho já existente.</summary>
    private void AbrirNoNavegador(NordaVex.Core.Navigation.ProjectNode no)
    {
        // Both the tab and the session must exist; the helpers below rely on this check and use
        // them without testing for null.
        if (_aba is null || _session is null) return;
        switch (no.Especie)
        {
            case NordaVex.Core.Navigation.ProjectNodeKind.Planta:
                AbrirPlanta(no.Chave);
                break;
            // Model space is restored first so that a layout is dropped before switching into 3D.
            case NordaVex.Core.Navigation.ProjectNodeKind.TresDimensoes:
                VoltarAoEspacoDoModelo();
                EntrarNaVista3D();
                break;
            case NordaVex.Core.Navigation.ProjectNodeKind.VistaGerada:
                AbrirVistaGerada(no);
                break;
            case NordaVex.Core.Navigation.ProjectNodeKind.Prancha:
                AbrirPrancha(no.Chave);
                break;
            case NordaVex.Core.Navigation.ProjectNodeKind.EspacoDoModelo:
                VoltarAoEspacoDoModelo();
                break;
            case NordaVex.Core.Navigation.ProjectNodeKind.NovaPrancha:
                ExecutarComando(AppCommand.NovoLayout);
                break;
            default:
                // Unknown kinds return here, so the tree is not refreshed for them.
                return;
        }
        // Rebuilds the tree so the highlight and bold text follow the place just opened.
        AtualizarNavegador();
    }

    /// <summary>
    /// Opens a floor by exact name: returns to model space, switches the current floor only when it
    /// differs, then zooms to extents; an unknown name stops after leaving any layout or 3D view,
    /// without zooming.
    /// </summary>
    private void AbrirPlanta(string pavimento)
    {
        VoltarAoEspacoDoModelo();
        var modelo = _aba.Modelo;
        if (modelo.Pavimentos.FirstOrDefault(p => string.Equals(p.Nome, pavimento, StringComparison.Ordinal)) is not { } alvo) return;
        if (!ReferenceEquals(modelo.PavimentoAtual, alvo))
        {
            // The floor change goes through AlterarModelo with a label, and the message is logged
            // only on a real change, so reselecting the current floor logs nothing.
            AlterarModelo("Pavimento " + alvo.Nome, () => modelo.PavimentoAtual = alvo, true);
            Registrar($"Planta do pavimento {alvo.Nome}.");
        }
        ZoomEstendido();
    }

    /// <summary>Enquadra uma vista gerada no lugar.</summary>
    private void AbrirVistaGerada(NordaVex.Core.Navigation.ProjectNode no)
    {
        VoltarAoEspacoDoModelo();
        // A node without a region still leaves the layout or 3D view, but nothing is framed.
        if (no.Trecho is not { } mundo) return;
        // ActualWidth is in DIPs, so it is scaled to pixels and then to 94% to keep a margin; for
        // a 1000 DIP wide canvas at 1.25 pixels per DIP the region fits into 1000 × 1.25 × 0.94 =
        // 1175 px.
        _viewport.ZoomExtents(mundo, CanvasView.ActualWidth * _pixelsPorDip * 0.94, CanvasView.ActualHeight * _pixelsPorDip * 0.94);
        CanvasView.InvalidateVisual();
        Registrar($"{no.Rotulo} — enquadrada no modelo.");
    }

    private void AbrirPrancha(string nome)
    {
        // A name with no matching layout leaves the view unchanged, including the 3D view.
        if (_session.Document.Layouts.FirstOrDefault(l => string.Equals(l.Name, nome, StringComparison.Ordinal)) is not { } prancha) return;
        if (_aba.Vista3D) SairDaVista3D();
        AtivarEspaco(prancha);
    }

    /// <summary>Voltar ao modelo, ao clicar em "Modelo" na árvore — saindo antes de qualquer prancha ou da vista 3D, se for o caso.</summary>
    private void VoltarAoEspacoDoModelo()
    {
        if (_aba is null || _session is null) return;
        // The 3D view is left before the layout is cleared; both steps are skipped when already in
        // that state, so calling this twice is harmless.
        if (_aba.Vista3D) SairDaVista3D();
        if (_session.Document.ActiveLayout is not null) AtivarEspaco(null);
    }

    /// <summary>
    /// A mesma troca do botão "2D/3D" da barra de cima — e por isso larga sempre a prancha:
    /// duas e três dimensões não se misturam na mesma tela.
    /// </summary>
    private void AlternarDuasOuTresDimensoes()
    {
        if (_session?.Document.ActiveLayout is not null) AtivarEspaco(null);
        AlternarVista3D();
        // Refreshes the tree because the current node changes from the layout or plan to the 3D
        // entry, or back.
        AtualizarNavegador();
    }

    /// <summary>A árvore exatamente como está na janela agora — para a rodada de testes perguntar em vez de adivinhar o código.</summary>
    internal List<NordaVex.Core.Navigation.ProjectNode> ArvoreDoNavegadorDeTeste()
    {
        // Rebuilds the tree from the same live state the window uses: the 3D flag, the active
        // layout name, and the current floor name only when the model has at least one floor,
        // otherwise null.
        var foco = new NordaVex.Core.Navigation.ProjectTree.Foco(
            _aba?.Vista3D == true,
            _session?.Document.ActiveLayout?.Name,
            _aba?.Modelo.Pavimentos.Count > 0 ? _aba.Modelo.PavimentoAtual.Nome : null);
        return NordaVex.Core.Navigation.ProjectTree.Montar(_aba?.Modelo, _session?.Document, VistasParaONavegador, foco);
    }

    internal void AbrirNoNavegadorDeTeste(NordaVex.Core.Navigation.ProjectNode no) => AbrirNoNavegador(no);

    /// <summary>O mesmo que o clique no cubo do canto de cima — para a rodada de testes saber se a vista 3D de fato entrou.</summary>
    internal void AlternarDuasOuTresDimensoesDeTeste() => AlternarDuasOuTresDimensoes();

    internal bool EmTresDimensoesDeTeste => _aba?.Vista3D == true;
    internal string? PranchaAtivaDeTeste => _session?.Document.ActiveLayout?.Name;

    /// <summary>Aberta ou não, sem ler a tela — para o teste das teclas saber o efeito sem adivinhar pelo texto de atalho.</summary>
    internal bool PaletaAbertaDeTeste(string chave) => PaletaAberta(chave);

    /// <summary>O que aparece na árvore agora, um a um — o teste lê os nomes sem buscar a árvore dentro da janela pelo código.</summary>
    internal IReadOnlyList<object> ItensDaArvoreDeTeste() => NavegadorArvore?.Items.Cast<object>().ToList() ?? [];
    /// <summary>
    /// Only Visible counts as open; Hidden and Collapsed both count as closed.
    /// </summary>
    internal bool OQueFazerAberto => PainelOQueFazer.Visibility == Visibility.Visible;

    /// <summary>
    /// Clearing the text does not raise TextChanged when the box is already empty, so the explicit
    /// refresh call is needed to show the recent list on every opening.
    /// </summary>
    private void AbrirOQueFazer()
    {
        MontarOQueFazer();
        PainelOQueFazer.Visibility = Visibility.Visible;
        _caixaOQueFazer.Text = "";
        AtualizarOQueFazer();
        // Both logical and keyboard focus go to the box, so typing lands there at once.
        _caixaOQueFazer.Focus();
        Keyboard.Focus(_caixaOQueFazer);
    }

    private void FecharOQueFazer()
    {
        // Closing twice is harmless, and focus returns to the canvas only if it was inside the box
        // or the list, so closing never steals focus from elsewhere.
        if (!OQueFazerAberto) return;
        PainelOQueFazer.Visibility = Visibility.Collapsed;
        if (_caixaOQueFazer?.IsKeyboardFocusWithin == true || _listaOQueFazer?.IsKeyboardFocusWithin == true) CanvasView.Focus();
    }

    private void MontarOQueFazer()
    {
        // Builds the controls only once; later openings reuse them, so the event handlers are
        // never attached twice.
        if (_caixaOQueFazer is not null) return;

        _caixaOQueFazer = new TextBox { FontSize = 15, Padding = new Thickness(6, 4, 6, 4), ToolTip = "Escreva o que quer fazer: o nome do comando, uma palavra, ou o nome do AutoCAD" };
        _caixaOQueFazer.TextChanged += (_, _) => AtualizarOQueFazer();
        _caixaOQueFazer.LostKeyboardFocus += (_, _) => FecharSeOFocoSaiu();

        // The list and its items are not focusable, so keyboard focus stays in the text box while
        // the arrow keys move the selection through TeclaNoOQueFazer.
        _listaOQueFazer = new ListBox
        {
            Margin = new Thickness(0, 6, 0, 0),
            MaxHeight = 420,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Focusable = false
        };
        // A lista cresce com o texto e o rolar lateral desliga.
        ScrollViewer.SetHorizontalScrollBarVisibility(_listaOQueFazer, ScrollBarVisibility.Disabled);
        // A mouse click on a row runs the selected command; selection has already moved on button
        // down, so the clicked row is the one run.
        _listaOQueFazer.MouseLeftButtonUp += (_, _) => ExecutarDoOQueFazer();
        _listaOQueFazer.LostKeyboardFocus += (_, _) => FecharSeOFocoSaiu();

        _rodapeOQueFazer = new TextBlock { Margin = new Thickness(2, 6, 0, 0), FontSize = 11, Foreground = (Brush)FindResource("TextoApagado"), TextWrapping = TextWrapping.Wrap };

        var painel = new StackPanel();
        painel.Children.Add(_caixaOQueFazer);
        painel.Children.Add(_listaOQueFazer);
        painel.Children.Add(_rodapeOQueFazer);
        PainelOQueFazer.Child = painel;
    }

    private void FecharSeOFocoSaiu()
    {
        // The check is deferred at Input priority because, while focus is being lost, it may be
        // moving to another element inside the panel; only if it ended up outside does the panel
        // close.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (OQueFazerAberto && !PainelOQueFazer.IsKeyboardFocusWithin) FecharOQueFazer();
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Filter handed to the search so it can tell which ribbon tabs are visible in the current mode
    /// and discipline.
    /// </summary>
    private bool AbaVisivelAgora(AbaDaFaixa aba) => aba.VisivelEm(EhProjeto, DisciplinaAtiva);

    private void AtualizarOQueFazer()
    {
        if (_caixaOQueFazer is null || _listaOQueFazer is null || _rodapeOQueFazer is null) return;
        var texto = _caixaOQueFazer.Text;
        // Blank or whitespace text shows the recent commands, dropping any that Descrever does not
        // turn into a result; otherwise the search returns at most 8 matches.
        _resultadosOQueFazer = texto.Trim().Length == 0
            ? _recentesOQueFazer.Select(BuscaDeComandos.Descrever).OfType<ResultadoDaBusca>().ToList()
            : BuscaDeComandos.Buscar(texto, AbaVisivelAgora, 8);
        _listaOQueFazer.Items.Clear();
        foreach (var r in _resultadosOQueFazer)
            _listaOQueFazer.Items.Add(new ListBoxItem { Content = ItemDoOQueFazer(r), Tag = r.Comando, Focusable = false });
        // The first row is preselected so Enter runs the top match at once.
        if (_listaOQueFazer.Items.Count > 0) _listaOQueFazer.SelectedIndex = 0;
        // Footer has three cases: text with no match suggests other words, an empty box with no
        // recents explains usage, and anything else shows only the key help.
        _rodapeOQueFazer.Text = texto.Trim().Length > 0 && _resultadosOQueFazer.Count == 0
            ? "Nenhum comando com esse nome. Tente outra palavra (\"apagar\", \"cota\", \"ERASE\") ou F1 para o guia."
            : texto.Trim().Length == 0 && _resultadosOQueFazer.Count == 0
                ? "Escreva o que quer fazer: parede, esticar, cota alinhada, LINE, TRIM…   ↑↓ escolhe · Enter executa · Esc fecha"
                : "↑↓ escolhe · Enter executa · Esc fecha";
    }

    private FrameworkElement ItemDoOQueFazer(ResultadoDaBusca r)
    {
        // Commands outside the user's rights stay listed and selectable but are drawn at 60%
        // opacity and marked; the license notice takes precedence over the other-program notice.
        var permitido = PlanosDosComandos.Permite(DireitosAtuais, r.Comando);
        var nome = new TextBlock { Text = r.Nome, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextoNormal") };
        var atalho = new TextBlock
        {
            Text = r.Atalho ?? "",
            FontSize = 11.5,
            FontFamily = new FontFamily("Consolas"),
            Foreground = (Brush)FindResource("TextoApagado"),
            Margin = new Thickness(10, 1, 0, 0)
        };
        var aviso = !permitido ? "  · fora da sua licença" : r.ForaDaVista ? "  · do outro programa" : "";
        var dica = new TextBlock
        {
            Text = r.Onde + aviso + " — " + r.Dica,
            FontSize = 11,
            Foreground = (Brush)FindResource("TextoApagado"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 490
        };
        var linha = new StackPanel { Orientation = Orientation.Horizontal };
        linha.Children.Add(nome);
        linha.Children.Add(atalho);
        var textos = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        textos.Children.Add(linha);
        textos.Children.Add(dica);
        var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2), Opacity = permitido ? 1 : 0.6 };
        // The icon is added only when the resource exists as a geometry; otherwise the row shows
        // text alone.
        if (TryFindResource(r.Icone) is System.Windows.Media.Geometry)
            item.Children.Add(Icone(r.Icone, 20));
        item.Children.Add(textos);
        return item;
    }

    /// <summary>
    /// Returns true when the key was consumed; it returns false when the panel is closed, so other
    /// keys and the closed state fall through to normal handling.
    /// </summary>
    private bool TeclaNoOQueFazer(Key tecla)
    {
        if (!OQueFazerAberto || _listaOQueFazer is null) return false;
        switch (tecla)
        {
            case Key.Escape:
                FecharOQueFazer();
                return true;
            case Key.Enter:
                ExecutarDoOQueFazer();
                return true;
            case Key.Down:
                if (_listaOQueFazer.Items.Count > 0)
                    _listaOQueFazer.SelectedIndex = Math.Min(_listaOQueFazer.SelectedIndex + 1, _listaOQueFazer.Items.Count - 1);
                _listaOQueFazer.ScrollIntoView(_listaOQueFazer.SelectedItem);
                return true;
            case Key.Up:
                if (_listaOQueFazer.Items.Count > 0)
                    _listaOQueFazer.SelectedIndex = Math.Max(_listaOQueFazer.SelectedIndex - 1, 0);
                _listaOQueFazer.ScrollIntoView(_listaOQueFazer.SelectedItem);
                return true;
            default:
                return false;
        }
    }

    private void ExecutarDoOQueFazer()
    {
        // Works only on a row tagged with a command; the panel is closed before the command runs,
        // so focus is back on the canvas.
        if (_listaOQueFazer?.SelectedItem is not ListBoxItem { Tag: AppCommand comando }) return;
        FecharOQueFazer();
        // Most-recent-first list without duplicates, capped at 6: recents A, B, C after running B
        // become B, A, C.
        _recentesOQueFazer.Remove(comando);
        _recentesOQueFazer.Insert(0, comando);
        if (_recentesOQueFazer.Count > 6) _recentesOQueFazer.RemoveAt(_recentesOQueFazer.Count - 1);
        ExecutarComando(comando);
    }

    internal IReadOnlyList<AppCommand> EscreverNoOQueFazerDeTeste(string texto)
    {
        if (!OQueFazerAberto) AbrirOQueFazer();
        // Setting the text raises TextChanged, which refreshes the results synchronously, so the
        // list returned already reflects this text.
        _caixaOQueFazer.Text = texto;
        return _resultadosOQueFazer.Select(r => r.Comando).ToList();
    }

    internal bool TeclaNoOQueFazerDeTeste(Key tecla) => TeclaNoOQueFazer(tecla);

    internal AppCommand? EscolhidoNoOQueFazerDeTeste =>
        _listaOQueFazer?.SelectedItem is ListBoxItem { Tag: AppCommand comando } ? comando : null;

    internal IReadOnlyList<string> LinhasDoOQueFazerDeTeste =>
        _listaOQueFazer?.Items.OfType<ListBoxItem>().Select(i => TextoDe(i.Content)).ToList() ?? [];

    /// <summary>
    /// Flattens a row recursively into one string, joining the texts in panel order and skipping
    /// empty parts such as an icon or a missing shortcut.
    /// </summary>
    private static string TextoDe(object o) => o switch
    {
        TextBlock t => t.Text,
        Panel p => string.Join(" ", p.Children.OfType<object>().Select(TextoDe).Where(s => s.Length > 0)),
        _ => ""
    };

    private void MontarPaletaDeComponentes()
    {
        // The flag is set before building, so the catalog is listed at most once per window.
        if (_componentesMontados) return;
        _componentesMontados = true;
        var itens = new List<ComponenteVm>();
        // O catálogo inteiro: cada tipo com a sua miniatura e as dimensões no curto.
        foreach (var tipo in ElementTypeCatalog.Padrao)
            itens.Add(new ComponenteVm
            {
                Tipo = tipo,
                Nome = tipo.Nome,
                Medidas = MedidasDe(tipo),
                Composicoes = tipo.Camadas.Count == 0
                    ? "(sem composição — sai sem preço)"
                    : string.Join(" + ", tipo.Camadas.Select(c => c.ComposicaoId)),
                Miniatura = Palettes.MiniaturaDeTipo.De(tipo, 92, _ui.FundoClaro)
            });
        ListaDeComponentes.ItemsSource = itens;
    }

    /// <summary>
    /// Meters are turned into centimeters (×100) or, for networks, millimeters (×1000); a wall 0.15
    /// m thick and 2.8 m high gives "parede · 15 cm · h 2.80 m".
    /// </summary>
    private static string MedidasDe(ElementType tipo) => tipo.Especie switch
    {
        ElementKind.Parede => $"parede · {tipo.EspessuraM * 100:0} cm · h {tipo.AlturaM:0.00} m",
        ElementKind.Esquadria => $"{(tipo.AlturaM > 1.9 ? "porta" : "janela")} · {tipo.LarguraM:0.00} × {tipo.AlturaM:0.00} m",
        ElementKind.Pilar or ElementKind.Viga or ElementKind.Fundacao or ElementKind.Terca
            => $"{Nome(tipo.Especie)} · {tipo.EspessuraM * 100:0} × {(tipo.LarguraM > 0 ? tipo.LarguraM : tipo.EspessuraM) * 100:0} cm",
        ElementKind.Tesoura => $"tesoura · vão até {tipo.LarguraM:0.##} m",
        ElementKind.Estaca => $"estaca · Ø{tipo.EspessuraM * 100:0} cm × {tipo.AlturaM:0.00} m",
        ElementKind.Ponto => InstallationSymbols.Descrever(tipo.Simbolo).ToLowerInvariant()
            + (tipo.AlturaM > 0 ? $" · h {tipo.AlturaM:0.00} m" : " · no teto")
            + (tipo.PotenciaVA > 0 ? $" · {tipo.PotenciaVA:0} VA" : ""),
        ElementKind.Rede => $"rede · Ø{tipo.EspessuraM * 1000:0} mm",
        _ => $"{Nome(tipo.Especie)} · {tipo.EspessuraM * 100:0} cm"
    };

    /// <summary>
    /// Any kind not listed, including Fundacao itself, falls through to "fundação".
    /// </summary>
    private static string Nome(ElementKind especie) => especie switch
    {
        ElementKind.Parede => "parede",
        ElementKind.Pilar => "pilar",
        ElementKind.Viga => "viga",
        ElementKind.Laje => "laje",
        ElementKind.Esquadria => "esquadria",
        ElementKind.Piso => "piso",
        ElementKind.Cobertura => "cobertura",
        ElementKind.Forro => "forro",
        ElementKind.Escada => "escada",
        ElementKind.Rampa => "rampa",
        ElementKind.Mobiliario => "mobiliário",
        ElementKind.Terreno => "terreno",
        ElementKind.Ambiente => "ambiente",
        ElementKind.Tesoura => "tesoura",
        ElementKind.Terca => "terça",
        ElementKind.Estaca => "estaca",
        ElementKind.Ponto => "ponto de instalação",
        ElementKind.Rede => "rede",
        _ => "fundação"
    };
}
