/*
 * Builds small modal WPF dialogs in code that ask for text, one number, several numbers or a
 * choice from a list. Each public method fills a StackPanel with its controls and hands it to
 * MostrarPainel, which adds the buttons, shows the window over its owner and reports whether OK
 * was pressed. Input is read only after that. Numbers are displayed in pt-BR format and parsed
 * with commas turned into dots under the invariant culture, so "1,5" and "1.5" both give 1.5.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NordaVex.App.Dialogs;

namespace NordaVex.App;

/// <summary>Diálogos simples de pergunta.<br/>Cada um devolve null se o operador desistiu.</summary>
public static class PromptDialog
{
    public static string? PerguntarTexto(Window dono, string titulo, string rotulo, string valorInicial = "")
    {
        var caixa     = new System.Windows.Controls.TextBox { Text = valorInicial, Margin = new Thickness(0, 4, 0, 12), Padding = new Thickness(4), MinWidth = 320 };
        return Mostrar(dono, titulo, rotulo, caixa, () => caixa.Text);
    }

    public static double? PerguntarNumero(Window dono, string titulo, string rotulo, double valorInicial, double minimo = double.MinValue)
    {
        var caixa = new System.Windows.Controls.TextBox
            { Text = valorInicial.ToString("0.####", Ptbr), Margin = new Thickness(0, 4, 0, 12), Padding = new Thickness(4), MinWidth = 240 };
        var texto = Mostrar(dono, titulo, rotulo, caixa, () => caixa.Text);
        if (texto is null)
            return null;
        // A grouped entry such as "1.234,5" becomes "1.234.5" and is rejected.
        if (!double.TryParse(texto.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var numero))
        {
            Dialogos.Alertar(dono, $"\"{texto}\" não é um número válido.", "NordaVex");
            return null;
        }
        // A value equal to minimo is accepted; with the default double.MinValue every parsed
        // number passes.
        if (numero < minimo)
        {
            Dialogos.Alertar(dono, $"O valor precisa ser maior que {minimo.ToString("0.####", Ptbr)}.", "NordaVex");
            return null;
        }
        return numero;
    }

    /// <summary>
    /// At least one field is required, because the first box receives focus.
    /// </summary>
    public static double[]? PerguntarNumeros(Window dono, string titulo, params (string rotulo, double valorInicial, double minimo)[] campos)
    {
        var painel = new StackPanel { Margin = new Thickness(14), MinWidth = 300 };
        var caixas = new List<System.Windows.Controls.TextBox>(campos.Length);
        foreach (var (rotulo, valorInicial, _) in campos)
        {
            painel.Children.Add(new System.Windows.Controls.TextBlock { Text = rotulo, Margin = new Thickness(0, 6, 0, 2) });
            var caixa = new System.Windows.Controls.TextBox { Text = valorInicial.ToString("0.####", Ptbr), Padding = new Thickness(4) };
            caixas.Add(caixa);
            painel.Children.Add(caixa);
        }
        if (!MostrarPainel(dono, titulo, painel, caixas[0]))
            return null;
        var valores = new double[campos.Length];
        for (int i = 0; i < campos.Length; i++)
        {
            // The first field that fails to parse or falls below its minimum stops the loop, and
            // values already read are discarded.
            if (!double.TryParse(caixas[i].Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var numero)
                || numero < campos[i].minimo)
            {
                Dialogos.Alertar(dono, $"\"{caixas[i].Text}\" não serve para \"{campos[i].rotulo}\".", "NordaVex");
                return null;
            }
            valores[i] = numero;
        }
        return valores;
    }

    public static string? PerguntarEscolha(Window dono, string titulo, string rotulo, IEnumerable<string> opcoes, string? selecionada)
    {
        var combo = new System.Windows.Controls.ComboBox
            { ItemsSource = opcoes.ToList(), SelectedItem = selecionada,  Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(4), MinWidth = 280 };
        // When selecionada is null or not among the options, the first option is preselected.
        if (combo.SelectedItem is null && combo.Items.Count > 0) combo.SelectedIndex = 0;
        var painel = new StackPanel { Margin = new Thickness(14) };
        painel.Children.Add(new System.Windows.Controls.TextBlock { Text = rotulo, TextWrapping = TextWrapping.Wrap });
        painel.Children.Add(combo);
        // An empty list leaves SelectedItem null, so OK also returns null in that case.
        return MostrarPainel(dono, titulo, painel, combo) ? combo.SelectedItem as string : null;
    }

    private static string? Mostrar(Window dono, string titulo, string rotulo, TextBox caixa, Func<string> ler)
    {
        var painel = new StackPanel { Margin = new Thickness(14) };
        painel.Children.Add(new TextBlock { Text = rotulo, TextWrapping = TextWrapping.Wrap });
        painel.Children.Add(caixa);
        if (!MostrarPainel(dono, titulo, painel, caixa))
            return null;

        return ler();
    }

    /// <summary>
    /// The buttons are appended to painel itself, so every call needs a freshly built panel.
    /// </summary>
    private static bool MostrarPainel(Window dono, string titulo, StackPanel painel, Control focoInicial)
    {
        var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, 
                                      Margin = new Thickness(0, 14, 0, 0) };
        var ok     = new System.Windows.Controls.Button { Content = "OK", Width = 90, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        // IsCancel lets Esc or this button close the modal window with DialogResult false.
        var cancel = new System.Windows.Controls.Button { Content = "Cancelar", Width = 90, IsCancel = true };
        botoes.Children.Add(ok);
        botoes.Children.Add(cancel);
        painel.Children.Add(botoes);

        var janela = new Window
        {
            Title = titulo, Content = painel, Owner = dono, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        // IsDefault only makes Enter click OK; the dialog closes with true only because of this
        // assignment.
        ok.Click += (_, _) => janela.DialogResult = true;
        // Focus is set on Loaded, once the controls are in a live window, and SelectAll lets
        // typing replace the initial value.
        janela.Loaded += (_, _) =>
        {
            focoInicial.Focus();
            if (focoInicial is System.Windows.Controls.TextBox caixa)  caixa.SelectAll();
        };
        // Closing from the title bar leaves DialogResult false, which counts as a cancel.
        return janela.ShowDialog() == true;
    }

    private static readonly CultureInfo Ptbr = CultureInfo.GetCultureInfo("pt-BR");
}
