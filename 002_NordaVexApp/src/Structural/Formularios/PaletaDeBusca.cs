using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace NordaVex.App.Structural.Formularios;

/// <summary>Uma página onde se chega pela busca — o título e a frase que a descreve.</summary>
/// <param name="Titulo">O nome da página.</param>
/// <param name="Detalhe">Uma frase curta com o que dá para fazer ali.</param>
/// <param name="Palavras">Sinônimos e jeitos de chamar que o título e o detalhe não cobrem.</param>
/// <param name="Fazer">O que executa a entrada escolhida: trocar de página, abrir, criar.</param>
internal sealed record EntradaDaBusca(string Titulo, string Detalhe, string Palavras, Action Fazer);

/// <summary>
/// A paleta de ir e fazer: uma caixa de busca que mostra o que dá para fazer no
/// formulário que está aberto, e faz na hora.
///
/// <para>
/// O catálogo não é montado aqui: quem o chama passa os itens a cada busca.
/// </para>
/// </summary>
internal sealed class PaletaDeBusca
{
    private readonly Func<IReadOnlyList<EntradaDaBusca>> _entradas;
    private readonly Popup _popup;
    private readonly TextBox _caixa;
    private readonly ListBox _lista;

    /// <param name="ancora">O elemento sobre o qual a paleta abre.</param>
    public PaletaDeBusca(UIElement ancora, Func<IReadOnlyList<EntradaDaBusca>> entradas)
    {
        _entradas = entradas;

        _caixa = new TextBox { Width = 460, FontSize = 14, Padding = new Thickness(6, 4, 6, 4) };
        _lista = new ListBox
        {
            Width = 460, MaxHeight = 360, BorderThickness = new Thickness(0)
        };

        // Coluna: o que pede a tarefa em cima, a caixa e a lista embaixo.
        var coluna = new StackPanel();
        var pede = new TextBlock
        {
            Text = "O que você quer fazer?  (Enter abre, Esc fecha)",
            FontSize = 11,
            Margin = new Thickness(2, 0, 0, 4)
        };
        pede.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");

        coluna.Children.Add(pede);
        coluna.Children.Add(_caixa);
        coluna.Children.Add(_lista);

        var borda = new Border
        {
            Padding = new Thickness(10), BorderThickness = new Thickness(1), Child = coluna
        };
        borda.SetResourceReference(Border.BackgroundProperty, "FundoDoPainel");
        borda.SetResourceReference(Border.BorderBrushProperty, "LinhaDivisoria");

        _popup = new Popup
        {
            Child = borda,
            PlacementTarget = ancora,
            Placement = PlacementMode.Center,
            StaysOpen = false,
            AllowsTransparency = true
        };

        // Every keystroke calls the catalogue delegate again, so entries always reflect the form's
        // current state.
        _caixa.TextChanged += (_, _) => Preencher();
        _caixa.PreviewKeyDown += AoTeclar;
        // A double-click closes and runs like Enter; a single click only selects.
        _lista.MouseDoubleClick += (_, _) => Executar();
    }

    public bool Aberta => _popup.IsOpen;

    /// <summary>Abre e começa mostrando tudo o que é possível fazer, na ordem do catálogo.</summary>
    public void Abrir()
    {
        _caixa.Text = "";
        Preencher();
        _popup.IsOpen = true;
        // Keyboard.Focus is called as well so the text box actually holds keyboard focus inside
        // the popup, and keys reach AoTeclar.
        _caixa.Focus();
        Keyboard.Focus(_caixa);
    }

    public void Fechar() => _popup.IsOpen = false;

    /// <summary>Executa a primeira entrada de uma busca qualquer — para teste de fumaça.</summary>
    public bool ExecutarPrimeira(string texto)
    {
        // Uses the whole filtered list with no 14-row limit, so it can run an entry the popup
        // would not show.
        EntradaDaBusca? primeira = Buscar(_entradas(), texto).FirstOrDefault();
        if (primeira is null)
            return false;

        primeira.Fazer();
        return true;
    }

    private void Preencher()
    {
        _lista.Items.Clear();
        // Only the first 14 matches are displayed; the rest are reachable only by typing more.
        foreach (EntradaDaBusca e in Buscar(_entradas(), _caixa.Text).Take(14))
        {
            var caixa = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            caixa.Children.Add(new TextBlock { Text = e.Titulo, FontWeight = FontWeights.SemiBold });

            var detalhe = new TextBlock { Text = "   " + e.Detalhe };
            detalhe.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
            caixa.Children.Add(detalhe);

            _lista.Items.Add(new ListBoxItem { Content = caixa, Tag = e, Padding = new Thickness(6, 4, 6, 4) });
        }

        // The first row is preselected so Enter runs the best match without the arrow keys.
        if (_lista.Items.Count > 0)
            _lista.SelectedIndex = 0;
    }

    private void AoTeclar(object sender, KeyEventArgs e)
    {
        // Handled in PreviewKeyDown so arrows and Enter never reach the TextBox; other keys still
        // type normally.
        switch (e.Key)
        {
            case Key.Down:
                if (_lista.SelectedIndex < _lista.Items.Count - 1)
                    _lista.SelectedIndex++;
                e.Handled = true;
                break;
            case Key.Up:
                if (_lista.SelectedIndex > 0)
                    _lista.SelectedIndex--;
                e.Handled = true;
                break;
            case Key.Enter:
                Executar();
                e.Handled = true;
                break;
            case Key.Escape:
                Fechar();
                e.Handled = true;
                break;
        }
    }

    private void Executar()
    {
        if (_lista.SelectedItem is not ListBoxItem { Tag: EntradaDaBusca entrada })
            return;

        // Closed before running, so an action that opens another screen or reopens the palette is
        // not followed by a Fechar.
        Fechar();
        entrada.Fazer();
    }

    /// <summary>
    /// Filtra e ordena: quem bate no título sobe; na mesma faixa, a ordem do fluxo.
    /// </summary>
    public static IReadOnlyList<EntradaDaBusca> Buscar(
        IReadOnlyList<EntradaDaBusca> entradas, string texto)
    {
        // Blank or space-only text yields no words and returns the catalogue unchanged and
        // unfiltered, in its own order.
        string[] palavras = Normalizar(texto).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (palavras.Length == 0)
            return entradas;

        return entradas
            .Select((e, ordem) =>
            {
                string titulo = Normalizar(e.Titulo);
                string tudo = titulo + " " + Normalizar(e.Detalhe) + " " + Normalizar(e.Palavras);

                // Every word must appear somewhere in title, detail or keywords, as a substring in
                // any order: "lajes conc" matches "Concreto das lajes".
                if (!palavras.All(tudo.Contains))
                    return (Entrada: e, Ordem: ordem, Faixa: -1);

                // Band 0 when the title starts with the first word, 1 when the title contains all
                // words, 2 when some word is only in detail or keywords. For "laj" the title
                // "Lajes" ranks above "Cargas de laje".
                int faixa = titulo.StartsWith(palavras[0], StringComparison.Ordinal) ? 0
                          : palavras.All(titulo.Contains) ? 1 : 2;
                return (Entrada: e, Ordem: ordem, Faixa: faixa);
            })
            .Where(x => x.Faixa >= 0)
            .OrderBy(x => x.Faixa)
            .ThenBy(x => x.Ordem)
            .Select(x => x.Entrada)
            .ToList();
    }

    /// <summary>Sem maiúsculas e sem acento, para digitar como se escreve.</summary>
    internal static string Normalizar(string s)
    {
        // FormD splits a letter from its accent, so "ção" becomes c, a, combining marks, and the
        // marks are dropped below; the result is lowercase and unaccented, "cao".
        string semAcento = s.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);

        var sb = new System.Text.StringBuilder(semAcento.Length);
        foreach (char c in semAcento)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

}
