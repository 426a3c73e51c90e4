using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NordaVex.App.Structural.Formularios;

/// <summary>
/// As "máquinas" pequenas que todo subcomando de análise repete, escritas UMA vez:
/// "uma linha de número", "uma caixa de seleção", "o título da página" etc.
/// Nenhuma escreve a cor dos textos à mão: eles usam os pincéis do tema
/// (TextoDestaque / TextoNormal / ...) e mudam sozinhos quando o tema muda.
/// </summary>
internal sealed class CamposDoFormulario(Func<Panel> formulario)
{
    /// <summary>Cultura usada para escrever e ler os números — a vírgula é o separador decimal ("," brasileiro).</summary>
    public static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>O pincel de "campo inválido": um vermelho fixo, congelado uma vez só.</summary>
    public static readonly SolidColorBrush PincelDeErro = CriarPincel(0xD6, 0x45, 0x45);

    /// <summary>Escreve o número com até quatro casas decimais, no formato brasileiro.</summary>
    public static string Fmt(double v) => v.ToString("0.####", Pt);

    /// <summary>Lê um número que pode vir com vírgula OU ponto; falso se estiver vazio ou for lixo.</summary>
    public static bool LerNumero(string texto, out double valor) =>
        double.TryParse(texto.Trim().Replace('.', ','), NumberStyles.Float, Pt, out valor);

    /// <summary>
    /// Without an explicit panel each call asks the factory again, so the current form is used at
    /// the time of the call.
    /// </summary>
    private Panel Destino(Panel? onde) => onde ?? formulario();

    /// <summary>Pinta um texto com um pincel do tema, dito PELO NOME DA CHAVE — ponto único
    /// aqui para cada campo não repetir a mesma frase. NÃO se escreve cor à mão: o tema muda sozinho.</summary>
    private static T Tinta<T>(T elemento, string chave) where T : FrameworkElement
    {
        // Control and TextBlock each have their own Foreground property, so the target property
        // depends on the element type.
        var destino = elemento is Control ? Control.ForegroundProperty : (DependencyProperty)TextBlock.ForegroundProperty;
        // A resource reference, not a copied brush, so the colour follows a theme change.
        elemento.SetResourceReference(destino, chave);
        return elemento;
    }

    /// <summary>Um título de página (o que aparece no topo da área de trabalho).</summary>
    public void Titulo(string texto, Panel? onde = null)
    {
        var painel = Destino(onde);
        var t = Tinta(new TextBlock
        {
            Text = texto,
            FontSize = 17,
            Margin = new(0, painel.Children.Count == 0 ? 0 : 18, 0, 8),
        }, "TextoDestaque");
        t.SetResourceReference(TextBlock.FontFamilyProperty, "FonteDeTitulo");
        painel.Children.Add(t);
    }

    /// <summary>Um subtítulo dentro de uma página — pedacinho que separa "as cargas" de "os apoios" etc.</summary>
    public void Subtitulo(string texto, Panel? onde = null)
    {
        var painel = Destino(onde);
        var t = new TextBlock
        {
            Text = texto,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 3),
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextoDestaque");
        painel.Children.Add(t);
        // linha divisória logo abaixo do subtítulo, com o pincel do tema
        var divisa = new Border { Height = 1, Margin = new(0, 0, 0, 8) };
        divisa.SetResourceReference(Border.BackgroundProperty, "LinhaDivisoria");
        painel.Children.Add(divisa);
    }

    /// <summary>Texto explicativo apagado — cada tela abre com um.</summary>
    public TextBlock Explicacao(string texto, Panel? onde = null)
    {
        var t = Tinta(new TextBlock
        {
            Text = texto,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        }, "TextoApagado");
        Destino(onde).Children.Add(t);
        return t;
    }

    /// <summary>
    /// Avisos com as cores do tema: o grave usa o pincel "Destaque" em seminegrito,
    /// o leve usa o pincel de texto do corpo ("TextoNormal").
    /// </summary>
    public TextBlock Alerta(string texto, bool grave = true, Panel? onde = null)
    {
        var t = Tinta(new TextBlock
        {
            Text = texto,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = grave ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new(0, 4, 0, 10),
        }, grave ? "Destaque" : "TextoNormal");
        Destino(onde).Children.Add(t);
        return t;
    }

    /// <summary>Rótulo + campo + (dica apagada embaixo).</summary>
    public StackPanel Linha(string rotulo, FrameworkElement campo, string dica = "", Panel? onde = null)
    {
        var linha = new StackPanel { Margin = new(0, 0, 0, 9) };
        if (rotulo.Length > 0)
            linha.Children.Add(Tinta(new TextBlock { Text = rotulo, Margin = new(0, 0, 0, 3) }, "TextoNormal"));
        linha.Children.Add(campo);
        if (dica.Length > 0)
            linha.Children.Add(Tinta(new TextBlock
            {
                Text = dica, TextWrapping = TextWrapping.Wrap, FontSize = 11,
                Margin = new(0, 3, 0, 0),
            }, "TextoApagado"));
        Destino(onde).Children.Add(linha);
        return linha;
    }

    /// <summary>
    /// Uma caixa de número COM proteção contra o que uma caixa em branco deixa passar:
    ///  • campo vazio volta sozinho ao último valor bom (ou fica vazio de verdade, se aceitaVazio);
    ///  • número inválido (letra, duas vírgulas) também volta, e nada é aplicado;
    ///  • o recado de erro (o de aplicar, ou o da própria caixa) fica em vermelho (PincelDeErro)
    ///    debaixo da caixa, e a borda da caixa também fica vermelha;
    ///  • se veio número bom e ele mudou, aplica na hora e guarda como "o valor aceito".
    /// </summary>
    public TextBox Numero(string rotulo, double? valor, Func<double?, string?> aplicar,
        string dica = "", Panel? onde = null, double largura = 120, bool aceitaVazio = false,
        double? padrao = null)
    {
        var caixa = new TextBox { Text = valor is { } v ? Fmt(v) : "", Width = largura, HorizontalAlignment = HorizontalAlignment.Left };
        var aceito = caixa.Text;
        var erro = new TextBlock
        {
            Visibility = System.Windows.Visibility.Collapsed,  // enquanto tudo certo não ocupa uma linha
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11, Margin = new(0, 3, 0, 0),
            Foreground = PincelDeErro,
        };
        // The original border brush is kept so clearing an error restores the theme border and not
        // a fixed colour.
        var bordaNormal  = caixa.BorderBrush;
        Button? volta = null;
        void Mostrar(string? recado)
        {
            erro.Text = recado ?? "";
            erro.Visibility = recado == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            caixa.BorderBrush = recado == null ? bordaNormal : PincelDeErro;
            caixa.ToolTip = recado;
        }
        // botão "↺" ao lado da caixa (quando o campo TEM um valor padrão) — volta o campo ao padrão.
        // Fica invisível (não colapsado, para o layout não pular) quando o campo já está no padrão.
        void AtualizaVolta()
        {
            if (volta is null || padrao is not { } pd) return;
            // The reset button is Hidden, not Collapsed, so the row keeps its width; it reads the
            // accepted text, not the box, so a half-typed value does not hide it.
            volta.Visibility = LerNumero(aceito, out var cur) && Math.Abs(cur - pd) < 1e-9
                ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        }
        void Aplicar()
        {
            // The finally refreshes the reset button on every exit path, including the early
            // returns and an exception thrown by aplicar.
            try { AplicarOTexto(); }
            finally { AtualizaVolta(); }
        }
        void AplicarOTexto()
        {
            var veio = caixa.Text.Trim();
            if (veio.Length == 0)
            {
                // Empty stays empty: nothing is applied and any earlier message is cleared.
                if (aceito.Length == 0) { Mostrar(null); return; }      // vazio e vazio: nada mudou
                if (!aceitaVazio)
                {
                    // Without aceitaVazio an emptied box returns to the last good text and aplicar
                    // is not called.
                    caixa.Text = aceito;                                 // este campo TEM de ter número
                    Mostrar("O campo não pode ficar vazio — ele continua com " + aceito + ".");
                    return;
                }
                // With aceitaVazio an emptied box is applied as null, and whatever aplicar returns
                // is shown as the error text.
                aceito = ""; Mostrar(aplicar(null));
                return;
            }
            if (!LerNumero(veio, out var n))
            {
                // Bad input is thrown away and the box shows the accepted text again; if that was
                // empty the message says "o valor de antes".
                caixa.Text = aceito;
                Mostrar($"\"{veio}\" não é um número — o campo continua com " +
                    (aceito.Length > 0 ? aceito : "o valor de antes") + ". Use vírgula ou ponto: 5,5.");
                return;
            }
            // voltar ao MESMO número não é mudança: nada é aplicado
            if (aceito.Length > 0 && LerNumero(aceito, out var atual) && Math.Abs(n - atual) < 1e-12)
            { caixa.Text = aceito; Mostrar(null); return; }
            // The accepted text is stored already formatted, so later comparisons and messages use
            // the same form; 2.50000 becomes "2,5".
            aceito = Fmt(n);
            caixa.Text = aceito;
            Mostrar(aplicar(n));
        }
        caixa.LostFocus += (_, _) => Aplicar();
        // Enter is marked handled so the key does not also reach a default button or the parent.
        caixa.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Aplicar(); e.Handled = true; } };
        // com valor padrão, a caixa ganha ao lado o "↺" que volta a ele.
        FrameworkElement campo = caixa;
        if (padrao is { } pd)
        {
            volta = new Button
            {
                Content = "↺", Padding = new(6, 0, 6, 0), Margin = new(4, 0, 0, 0),
                ToolTip = "Volta ao padrão (" + Fmt(pd) + ")",
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The reset writes the default into the box and runs the same path as typing, so an
            // unchanged value is not applied twice.
            volta.Click += (_, _) => { caixa.Text = Fmt(pd); Aplicar(); };
            var linhaCx = new StackPanel { Orientation = Orientation.Horizontal };
            linhaCx.Children.Add(caixa);
            linhaCx.Children.Add(volta);
            campo = linhaCx;
            AtualizaVolta();
        }
        // The error text goes right after the field: index 2 when a label TextBlock comes first,
        // index 1 when it does not, so it sits above the hint.
        Linha(rotulo, campo, dica, onde).Children.Insert(rotulo.Length > 0 ? 2 : 1, erro);
        return caixa;
    }

    /// <summary>Combo de opções tipadas; a cada troca de seleção chama aplicar com a opção escolhida.</summary>
    public ComboBox Escolha<T>(string rotulo, IReadOnlyList<T> opcoes, object? atual,
        Func<T, string> nome, Action<T> aplicar, string dica = "",
        double largura = 240, Panel? onde = null, bool emBrancoSeNaoAchar = false)
    {
        var caixa = new ComboBox { Width = largura, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var o in opcoes) caixa.Items.Add(new ComboBoxItem { Content = nome(o), Tag = o });
        // The match uses Equals on the boxed option, so atual must be of the same type and value
        // to be found.
        var pos = opcoes.ToList().FindIndex(o => Equals(o, atual));
        // sem a opção atual na lista: a primeira opção, ou nenhuma se emBrancoSeNaoAchar
        caixa.SelectedIndex = pos >= 0 ? pos : (emBrancoSeNaoAchar ? -1 : 0);
        caixa.SelectionChanged += (_, _) => {
            // A cleared selection (-1) has no item and calls nothing.
            if (caixa.SelectedItem is ComboBoxItem { Tag: T o }) aplicar(o);
        };
        Linha(rotulo, caixa, dica, onde);
        return caixa;
    }

    /// <summary>Caixa de seleção (o sim/não), com dica apagada opcional embaixo.</summary>
    public CheckBox Marcar(string rotulo, bool? valor, Action<bool> aplicar, string dica = "", Panel? onde = null)
    {
        var caixa = new CheckBox
        {
            Content = rotulo, IsChecked = valor, IsThreeState = false,
            Margin = new(0, 4, 0, 4),
        };
        // Click fires only on user action, so setting IsChecked from code does not call aplicar.
        caixa.Click += (_, _) => aplicar(caixa.IsChecked == true);
        var painel = Destino(onde);
        painel.Children.Add(caixa);
        if (dica.Length > 0)
            painel.Children.Add(Tinta(new TextBlock
            {
                Text = dica, TextWrapping = TextWrapping.Wrap,
                Margin = new(22, 0, 0, 8), FontSize = 11,
            }, "TextoApagado"));
        return caixa;
    }

    /// <summary>Caixa de texto livre — aplica por Enter ou por saída da caixa, só se o texto mudou.</summary>
    public TextBox Texto(string rotulo, string valor, Action<string> aplicar,
        Panel? onde = null, double largura = 320)
    {
        var caixa = new TextBox { Text = valor, Width = largura, HorizontalAlignment = HorizontalAlignment.Left };
        var aceito = valor;
        void Aplicar()
        {
            // Only an actual change is applied, so leaving the box or pressing Enter repeatedly
            // calls aplicar once.
            if (caixa.Text == aceito) return;
            aceito = caixa.Text;
            aplicar(caixa.Text);
        }
        caixa.LostFocus += (_, _) => Aplicar();
        caixa.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Aplicar(); e.Handled = true; } };
        Linha(rotulo, caixa, "", onde);
        return caixa;
    }

    /// <summary>Botão — Padding/Margin/alinhamento são o MESMO para todos.</summary>
    public Button Botao(string rotulo, Action acao, string dica = "", Panel? onde = null)
    {
        var b = new Button
        {
            Content = rotulo, Padding = new(12, 4, 12, 4), Margin = new(0, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = dica.Length > 0 ? dica : null,
        };
        b.Click += (_, _) => acao();
        Destino(onde).Children.Add(b);
        return b;
    }

    private static SolidColorBrush CriarPincel(byte r, byte g, byte b)
    {
        var p = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen, so the shared static brush cannot be changed and can be used from any thread.
        p.Freeze();
        return p;
    }
}
