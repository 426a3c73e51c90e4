using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.App.Output;
using NordaVex.Io;
using SkiaSharp.Views.WPF;

namespace NordaVex.App.Dialogs;

/// <summary>
/// Tela de plotagem: escolhe a saída (PDF ou impressora), o papel, a área
/// (a prancha, tudo o que está desenhado, o que está na tela, a seleção ou uma
/// janela), a escala e a posição na folha, com pré-visualização da folha.
/// </summary>
public static partial class JanelaDePlotagem {
    /// <summary>A "escala" que deixa a prancha inteira dentro da folha.</summary>
    public const string TextoEncaixar = "Encaixar na folha";

    /// <summary>Escalas prontas do menu (1:n).</summary>
    public static readonly double[] Escalas = { 1, 2, 5, 10, 20, 25, 50, 75, 100, 125, 200, 250, 500, 1000 };

    /// <summary>
    /// An editable ComboBox has no TextChanged event of its own. Typing raises the bubbling
    /// TextBoxBase.TextChanged from its inner text box, and this routed event is what the handler
    /// on the combo listens for.
    /// </summary>
    private static readonly RoutedEvent TextBoxBaseTextChanged = TextBoxBase.TextChangedEvent;

    /// <summary>Pede o que plotar, em que papel e como, <i>e espera</i> a resposta.</summary>
    /// <param name="dono">Janela dona, para a tela nascer centralizada nela.</param>
    public static Resultado Mostrar(Window? dono, Contexto ctx, PlotConfiguration inicial) {
        // Starts as Cancelar with the initial settings, so closing with the title-bar X or with
        // Esc returns a cancel. Only the Plotar and Escolher janela buttons overwrite it.
        Resultado resposta = new Resultado(Acao.Cancelar, inicial, false);
        // The callback only writes the captured local. The buttons call it before Close, so the
        // value is settled by the time ShowDialog returns.
        var tela = Montar(ctx, inicial, escolha => resposta = escolha);
        // WPF throws if Owner is set to a window that has never been shown, so a dono that is not
        // loaded is left out and the screen-centred default stays.
        if (dono != null && dono.IsLoaded) {
            tela.Janela.Owner = dono;
            tela.Janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        tela.Janela.ShowDialog();   // quando a tela fecha, o resultado já é o escolhido
        return resposta;
    }

    /// <summary>Monta a tela (ligando os controles entre si) <i>sem mostrar</i>, para o teste.</summary>
    internal static Formulario Montar(Contexto ctx, PlotConfiguration inicial,
                                      Action<Resultado> responder) {
        // Only a layout has a sheet. This flag decides the sheet area, the hint text, the title
        // and whether saving to the sheet is offered.
        var emEspacDeLayout = ctx.Espaco != null;      // no Modelo não há prancha

        // Saída: o PDF sempre está aí; as impressoras, conforme o Windows as contar
        var saida = new ComboBox { MinWidth = 260 };
        saida.Items.Add("PDF (arquivo)");
        foreach (string i in ctx.Impressoras) {
            saida.Items.Add(i);
        }
        // Item 0 is always the PDF, so a printer's item index is its list index plus one. If the
        // saved printer is gone, IndexOf gives -1, the sum is 0, and the dialog falls back to the
        // PDF.
        int indiceDeSaida = inicial.Saida == "PDF"
            ? 0
            : Math.Max(0, ctx.Impressoras.ToList().IndexOf(inicial.Saida) + 1);
        saida.SelectedIndex = indiceDeSaida;

        // Papel: os padrões + o que a prancha pede (para o exato sempre estar lá)
        var papeis = PaperSize.Todos.ToList();
        // SelectedItem only takes an object that is among the Items, so the initial paper is added
        // if it is missing. Otherwise nothing would be selected.
        if (!papeis.Contains(inicial.Papel)) {
            papeis.Add(inicial.Papel);
        }
        var pranchaPedePapel = ctx.Espaco;
        if (pranchaPedePapel != null) {
            var daPrancha = PaperSize.DeMedidas(pranchaPedePapel.PaperWidthMm, pranchaPedePapel.PaperHeightMm);
            if (!papeis.Contains(daPrancha)) {
                papeis.Add(daPrancha);
            }
        }
        var papel = new ComboBox { MinWidth = 200, DisplayMemberPath = nameof(PaperSize.Descricao) };
        foreach (var tamanho in papeis) {
            papel.Items.Add(tamanho);
        }
        papel.SelectedItem = inicial.Papel;

        var orientacao = new ComboBox { MinWidth = 120 };
        orientacao.Items.Add("Automática");
        orientacao.Items.Add("Paisagem (deitada)");
        orientacao.Items.Add("Retrato (em pé)");
        // The item order must match the PlotOrientation values, because the index is cast to and
        // from the enum. The same holds for the colour items and PlotColorMode.
        orientacao.SelectedIndex = (int)inicial.Orientacao;

        // Área: a prancha inteira só existe no espaço de folha; a janela, sempre
        // (para dois cliques no desenho) e, junto dela, o que está na tela e o
        // que está selecionado (os que estiverem vazios não se oferecem)
        var area = new ComboBox { MinWidth = 200 };
        if (emEspacDeLayout) {
            area.Items.Add(new ItemDeArea(PlotAreaKind.Prancha, "A prancha (folha inteira)"));
        }
        area.Items.Add(new ItemDeArea(PlotAreaKind.Extensao, "Tudo o que está desenhado"));
        if (ctx.Vista is { TemConteudo: true }) {
            area.Items.Add(new ItemDeArea(PlotAreaKind.Vista, "O que está na tela"));
        }
        if (ctx.Selecao is { TemConteudo: true }) {
            area.Items.Add(new ItemDeArea(PlotAreaKind.Selecao, "Os objetos selecionados"));
        }
        area.Items.Add(new ItemDeArea(PlotAreaKind.Janela, "Janela (dois cliques)"));

        var areaInicial = inicial.Area;
        // A window area with no rectangle cannot be plotted as it stands. It falls back to the
        // sheet in a layout, or to the drawing's extents in the model.
        if (areaInicial == PlotAreaKind.Janela && inicial.Janela == null) {
            areaInicial = emEspacDeLayout ? PlotAreaKind.Prancha : PlotAreaKind.Extensao;
        }
        // If the wanted kind is not offered, Items[0] is used. This happens for the view or
        // selection when they are empty, or for the sheet in the model. Items[0] always exists,
        // because Extents and Window are always added.
        area.SelectedItem = area.Items.Cast<ItemDeArea>().FirstOrDefault(i => i.Area == areaInicial)
                            ?? area.Items[0];

        var escolherJanela = new Button {
            Content = "Escolher janela <",
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "Fecha esta janela, pede os dois cantos no desenho e volta"
        };

        // Escala: o padrão é encaixar; dá para digitar 1:50 ou 50, ou escolher
        var escala = new ComboBox { MinWidth = 160, IsEditable = true };
        escala.Items.Add(TextoEncaixar);
        foreach (double e in Escalas) {
            escala.Items.Add($"1:{e:0.##}");
        }
        // A saved scale is shown in the same 1:n or n:1 form that LerEscala reads back. No saved
        // scale means fit to sheet.
        escala.Text = inicial.Escala is { } passada
            ? DescreverDenominador(passada) : TextoEncaixar;

        var dica = new TextBlock {
            Text = emEspacDeLayout
                ? "A prancha está em milímetros de papel: 1:1 é o tamanho real da folha."
                : $"Unidade do desenho: {ctx.DescricaoDaUnidade} (mude com o comando UNIDADES).",
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // A resource reference rather than a fixed brush, so the colour follows the application's
        // theme resources.
        dica.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");

        var centralizar = new CheckBox { Content = "Centralizar na folha", IsChecked = inicial.Centralizar };
        var dx = new TextBox { Width = 64, Text = Num(inicial.DeslocamentoXMm) };
        var dy = new TextBox { Width = 64, Text = Num(inicial.DeslocamentoYMm) };

        var cor = new ComboBox { MinWidth = 160 };
        cor.Items.Add("Cores");
        cor.Items.Add("Preto e branco");
        cor.Items.Add("Tons de cinza");
        cor.SelectedIndex = (int)inicial.Cor;

        var espessuras = new CheckBox {
            Content = "Imprimir as espessuras de linha",
            IsChecked = inicial.ImprimirEspessuras,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Estilo de plotagem do arquivo: só é avisado, as cores dele não se aplicam
        var aviso = new TextBlock {
            Text = string.IsNullOrEmpty(inicial.EstiloDePlotagem)
                ? ""
                : "Estilo do arquivo: " + inicial.EstiloDePlotagem + " (as cores dele não são aplicadas; use Preto e branco)",
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340
        };
        aviso.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");

        // A stored copy count of zero or less is shown as 1.
        var copias = new TextBox { Width = 48, Text = Math.Max(1, inicial.Copias).ToString(CultureInfo.InvariantCulture) };

        var guardar = new CheckBox {
            Content = "Guardar estes ajustes na prancha (vão para o arquivo ao salvar)",
            IsChecked = false,
            // Só na prancha (num espaço de layout) há onde guardar
            Visibility = emEspacDeLayout ? Visibility.Visible : Visibility.Collapsed,
            Margin = new Thickness(0, 10, 0, 0)
        };

        // Pré-visualização da folha
        var previa = new Image {
            Stretch = Stretch.Uniform,
            Width = 380,
            Height = 380
        };
        // O "papel" da pré-visualização: uma folha que sobressai do fundo da janela
        var folha = new Border {
            Child = previa,
            Background = Brushes.Transparent,
            Margin = new Thickness(24, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Effect = new DropShadowEffect {
                BlurRadius = 10,
                ShadowDepth = 2,
                Opacity = 0.35
            }
        };
        var medida = new TextBlock {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380,
            Margin = new Thickness(24, 8, 0, 0)
        };

        // A linha da área leva o botão da janela logo à direita
        var linhaDeArea = (StackPanel)Linha("Área", area);
        linhaDeArea.Children.Add(escolherJanela);

        // Disposição em duas colunas: os controles à esquerda, a folha à direita,
        // e os botões no rodapé da janela inteira.
        var controles = new StackPanel {
            MinWidth = 360,
            Children = {
                Cabecalho("Saída"),
                Linha("Para", saida),
                Linha("Cópias", copias),
                Cabecalho("Folha", 14),
                Linha("Papel", papel),
                Linha("Orientação", orientacao),
                Cabecalho("O que plotar", 14),
                linhaDeArea,
                Cabecalho("Escala e posição", 14),
                Linha("Escala", escala), dica,
                new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = {
                        centralizar,
                        new TextBlock { Text = "   X (mm)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) },
                        dx,
                        new TextBlock { Text = "Y (mm)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) },
                        dy
                    }
                },
                Cabecalho("Traço e cor", 14),
                Linha("Cores", cor), espessuras, aviso,
                guardar
            }
        };

        // Coluna da direita: a folha e o texto de medidas embaixo dela.
        var coluna = new StackPanel {
            Children = { folha, medida }
        };

        var corpo = new StackPanel {
            Orientation = Orientation.Horizontal,
            Children = { controles, coluna }
        };

        var plotar = new Button { IsDefault = true, MinWidth = 110 };
        var cancelar = new Button { Content = "Cancelar", IsCancel = true, MinWidth = 84, Margin = new Thickness(8, 0, 0, 0) };
        var botoes = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
            Children = { plotar, cancelar }
        };

        var raiz = new DockPanel { Margin = new Thickness(20, 16, 20, 14) };
        DockPanel.SetDock(botoes, System.Windows.Controls.Dock.Bottom);
        raiz.Children.Add(botoes);
        raiz.Children.Add(corpo);

        var janela = new Window {
            Title = emEspacDeLayout ? $"Plotar — prancha {ctx.Espaco!.Name}" : "Plotar — espaço do modelo",
            Content = raiz,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        PlotConfiguration Ler() {
            // With nothing selected in the area menu, extents are plotted.
            var escolhida = (area.SelectedItem as ItemDeArea)?.Area ?? PlotAreaKind.Extensao;
            // The with expression copies the record, so inicial is left as it was.
            return inicial with {
                Saida = saida.SelectedIndex <= 0 ? "PDF" : ctx.Impressoras[saida.SelectedIndex - 1],
                Papel = papel.SelectedItem is PaperSize tamanho ? tamanho : inicial.Papel,
                Orientacao = (PlotOrientation)Math.Max(0, orientacao.SelectedIndex),
                Area = escolhida,
                Escala = LerEscala(escala.Text),
                Centralizar = centralizar.IsChecked == true,
                // A blank or unreadable offset counts as 0 mm.
                DeslocamentoXMm = LerNumero(dx.Text) ?? 0,
                DeslocamentoYMm = LerNumero(dy.Text) ?? 0,
                Cor = (PlotColorMode)Math.Max(0, cor.SelectedIndex),
                ImprimirEspessuras = espessuras.IsChecked == true,
                // Copies are kept between 1 and 99: "0", "-3" or "abc" give 1, and "150" gives 99.
                Copias = int.TryParse(copias.Text, out int quantas) && quantas > 0 ? Math.Min(quantas, 99) : 1,
            };
        }

        Formulario f = null!;
        f = new Formulario {
            Janela = janela,
            Saida = saida,
            Papel = papel,
            Orientacao = orientacao,
            Area = area,
            Escala = escala,
            Centralizar = centralizar,
            DeslocamentoX = dx,
            DeslocamentoY = dy,
            Cor = cor,
            Espessuras = espessuras,
            Copias = copias,
            GuardarNaPrancha = guardar,
            Medida = medida,
            Previa = previa,
            Plotar = plotar,
            EscolherJanela = escolherJanela,
            Ler = Ler,
            AtualizarAgora = () => Atualizar(f, ctx)
        };
        // The first paint happens at once, so the sheet is not blank for the first 220 ms. The
        // lambda for AtualizarAgora uses f only when called, after f has been assigned.
        Atualizar(f, ctx);

        // A pré-visualização recalcula a cada mexida, mas com pausa: cada mudança
        // reinicia o cronômetro e só se repinta quando o usuário para de mexer.
        var pausa = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        // Stop first so the timer fires once per burst of changes instead of every 220 ms.
        pausa.Tick += (_, _) => {
            pausa.Stop();
            Atualizar(f, ctx);
        };
        // Restarting on every change means typing "1:50" schedules a single repaint, 220 ms after
        // the last key.
        void PedirRepinte() {
            pausa.Stop();
            pausa.Start();
        }
        foreach (var combo in new[] { saida, papel, orientacao, area, cor }) {
            combo.SelectionChanged += (_, _) => PedirRepinte();
        }
        escala.SelectionChanged += (_, _) => PedirRepinte();
        // The editable combo needs both handlers: SelectionChanged for picks from the list, and
        // the routed text event for typing.
        escala.AddHandler(TextBoxBaseTextChanged, (TextChangedEventHandler)((_, _) => PedirRepinte()));
        foreach (var caixa in new[] { dx, dy, copias }) {
            caixa.TextChanged += (_, _) => PedirRepinte();
        }
        foreach (var marcar in new[] { centralizar, espessuras }) {
            marcar.Checked += (_, _) => PedirRepinte();
            marcar.Unchecked += (_, _) => PedirRepinte();
        }

        plotar.Click += (_, _) => {
            // Confirmation is asked only when the last preview paint marked the area as not
            // fitting.
            if (f.NaoCabe) {
                bool plotarMesmoAssim = Dialogos.Confirmar(janela,
                    "A área não cabe na folha nesta escala: o que passar da borda sai cortado.\n\n" +
                    "Plotar assim mesmo?", "Não cabe na folha", "Plotar assim mesmo", "Voltar");
                if (!plotarMesmoAssim) {
                    return;
                }
            }
            // The result is handed over before Close, so Mostrar reads it after ShowDialog.
            responder(new Resultado(Acao.Plotar, Ler(), guardar.IsChecked == true));
            janela.Close();
        };
        escolherJanela.Click += (_, _) => {
            responder(new Resultado(Acao.EscolherJanela, Ler(), guardar.IsChecked == true));
            janela.Close();
        };
        janela.Closed += (_, _) => pausa.Stop();   // nada de repintar uma tela já fechada
        // Esc closes without calling responder, so the result stays Cancelar.
        janela.PreviewKeyDown += (_, e) => {
            if (e.Key == Key.Escape) {
                janela.Close();
                e.Handled = true;
            }
        };

        return f;
    }

    /// <summary>Lê escala digitada: "1:50", "1/50", "50" ou a frase de encaixe.</summary>
    public static double? LerEscala(string? texto) {
        // The prefix match accepts the TextoEncaixar phrase and anything starting like it, so the
        // list item "Encaixar na folha" reads as fit.
        if (string.IsNullOrWhiteSpace(texto) || texto.StartsWith("Encaixar", StringComparison.OrdinalIgnoreCase)) {
            return null;                                  // em branco = encaixar, não "escala zero"
        }
        // Spaces are removed so "1 : 50" reads like "1:50".
        string limpo = texto.Trim().Replace(" ", "");
        // Exactly two parts are needed. "1:2:3" fails here, then fails as a plain number, and ends
        // as null.
        if (limpo.Split(':', '/') is { Length: 2 } par) {
            if (LerNumero(par[0]) is { } antecedente && LerNumero(par[1]) is { } consequente
                && antecedente > 0 && consequente > 0) {
                // The result is drawing units per paper unit: "1:50" and "1/50" give 50, and "2:1"
                // gives 0.5.
                return consequente / antecedente;         // 1:50 = 1 mm do papel por 50 do desenho
            }
        }
        // A zero or negative number is not a scale and falls through to null, which means fit.
        if (LerNumero(limpo) is { } nu && nu > 0) {
            return nu;                                    // "50" diz ser o denominador
        }
        return null;
    }

    /// <summary>
    /// A comma is taken as the decimal mark, so "12,5" reads as 12.5. Something like "1,000.5"
    /// becomes "1.000.5" and fails.
    /// </summary>
    private static double? LerNumero(string? texto) {
        return string.IsNullOrWhiteSpace(texto)
            || !double.TryParse(texto.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture,
                out double valor) ? null : valor;
    }

    /// <summary>1:50 ou 2:1 — como o número tem que aparecer na escala escolhida.</summary>
    public static string DescreverDenominador(double d) {
        // Denominators of 1 or more show as 1:n; smaller ones are inverted. For example, 50 gives
        // "1:50" and 0.5 gives "2:1".
        return d >= 1 ? $"1:{d:0.##}" : $"{1 / d:0.##}:1";
    }

    private static double DenominadorEquivalente(PlotPlacement pos, double mmPorUnidade) {
        // With 1 mm per unit in the drawing and a placement of 0.02 mm per unit, the equivalent is
        // 1:50. A near-zero placement returns 0 instead of dividing by it.
        return pos.MmPorUnidade > 1e-12 ? mmPorUnidade / pos.MmPorUnidade : 0;
    }

    /// <summary>
    /// Invariant culture with "0.##" writes 2.5 as "2.5", which LerNumero reads back the same.
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Um rótulo e o controle logo à direita.</summary>
    private static UIElement Linha(string rotulo, UIElement controle) {
        return new StackPanel {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 3, 0, 3),
            Children = {
                new TextBlock { Text = rotulo, Width = 82, VerticalAlignment = VerticalAlignment.Center },
                controle
            }
        };
    }

    private static TextBlock Cabecalho(string texto, double topo = 0) {
        var caixa = new TextBlock { Text = texto.ToUpperInvariant(), FontSize = 12, Margin = new Thickness(0, topo, 0, 6) };
        caixa.SetResourceReference(TextBlock.FontFamilyProperty, "FonteDeTitulo");
        caixa.SetResourceReference(TextBlock.ForegroundProperty, "Destaque");
        return caixa;
    }

    // -- Pedido e respectivo resultado ---------------------------------------

    /// <summary>O que o comando faz depois que a tela fecha.</summary>
    public enum Acao {
        /// <summary>Fechou no <b>Cancelar</b> (ou no ESC): nada mais a fazer.</summary>
        Cancelar,
        /// <summary>Plotar com o que pediu.</summary>
        Plotar,
        /// <summary>Fechar para pedir a janela no desenho (dois cliques) e reabrir depois.</summary>
        EscolherJanela
    }

    /// <summary>
    /// Repinta a pré-visualização da folha com a plotagem lida da tela e escreve as medidas; marca
    /// <see cref="Formulario.NaoCabe"/> quando a área passa da folha nessa escala.
    /// </summary>
    private static void Atualizar(Formulario f, Contexto ctx) {
        var config = f.Ler();
        var area = DrawingOutput.ResolverArea(ctx.Doc, ctx.Espaco, config, ctx.Vista, ctx.Selecao);
        var pagina = new DrawingOutput.Pagina(ctx.Doc, ctx.Espaco, config, area, ctx.MmPorUnidade);
        var pos = pagina.Posicao;
        f.NaoCabe = !pos.Cabe;
        // About 300 px on the longer side of the sheet.
        double pixelsPorMm = 300 / Math.Max(Math.Max(pos.LarguraFolhaMm, pos.AlturaFolhaMm), 1);
        using (var imagem = DrawingOutput.RenderPage(pagina, pixelsPorMm)) {
            f.Previa.Source = imagem.ToWriteableBitmap();
        }
        double denominador = DenominadorEquivalente(pos, ctx.MmPorUnidade);
        f.Medida.Text = $"Folha {Num(pos.LarguraFolhaMm)} × {Num(pos.AlturaFolhaMm)} mm · "
            + (area.TemConteudo ? $"desenho {Num(pos.LarguraNoPapelMm)} × {Num(pos.AlturaNoPapelMm)} mm no papel" : "área vazia")
            + (denominador > 0 ? $" · escala {DescreverDenominador(denominador)} ({ctx.DescricaoDaUnidade})" : "")
            + (f.NaoCabe ? " · não cabe na folha" : "");
    }

    /// <summary>O que a tela devolve ao fechar.</summary>
    public sealed record Resultado(Acao Acao, PlotConfiguration Config, bool GuardarNaPrancha);

    /// <summary>O que se plota, colhido do documento aberto pelo comando — a tela não abre nada sozinha.</summary>
    public sealed record Contexto(Document Doc, Layout? Espaco, double MmPorUnidade, string DescricaoDaUnidade,
        BoundingBox? Vista, BoundingBox? Selecao, IReadOnlyList<string> Impressoras);

    /// <summary>Um item do menu de área: o tipo e o texto mostrado.</summary>
    private sealed record ItemDeArea(PlotAreaKind Area, string Texto) {
        /// <summary>
        /// The area combo has no DisplayMemberPath, so it shows each item through ToString.
        /// </summary>
        public override string ToString() => Texto;
    }

    /// <summary>Os controles da tela, para o teste ligar e ler sem mostrar a janela.</summary>
    internal sealed class Formulario {
        /// <summary>A janela montada (ainda não mostrada).</summary>
        public required Window Janela { get; init; }
        public required ComboBox Saida { get; init; }
        public required ComboBox Papel { get; init; }
        public required ComboBox Orientacao { get; init; }
        public required ComboBox Area { get; init; }
        public required ComboBox Escala { get; init; }
        public required CheckBox Centralizar { get; init; }
        public required TextBox DeslocamentoX { get; init; }
        public required TextBox DeslocamentoY { get; init; }
        public required ComboBox Cor { get; init; }
        public required CheckBox Espessuras { get; init; }
        public required TextBox Copias { get; init; }
        public required CheckBox GuardarNaPrancha { get; init; }

        /// <summary>O texto de medidas embaixo da pré-visualização.</summary>
        public required TextBlock Medida { get; init; }
        /// <summary>A pré-visualização da folha.</summary>
        public required Image Previa { get; init; }
        /// <summary>O botão <b>Plotar</b>.</summary>
        public required Button Plotar { get; init; }
        /// <summary>O botão <b>Escolher janela &lt;</b>: fecha a tela para pegar a janela no desenho.</summary>
        public required Button EscolherJanela { get; init; }

        /// <summary>Lê a plotagem digitada — os mesmos valores que <b>Plotar</b> devolve.</summary>
        public required Func<PlotConfiguration> Ler { get; init; }

        /// <summary>Pinta a pré-visualização e as medidas na hora, sem esperar o cronômetro.</summary>
        public required Action AtualizarAgora { get; init; }

        /// <summary><see langword="true"/> quando a área da plotagem não cabe inteira na folha nessa escala.</summary>
        public bool NaoCabe { get; set; }
    }
}
