using System.Windows;
using System.Windows.Controls;

namespace NordaVex.App.Atualizacao;

/// <summary>
/// A janela das atualizações: a situação do <see cref="Atualizador"/>, o canal, a procura
/// sozinha, procurar agora e reiniciar agora; e, quando vem de uma atualização, as novidades.
/// </summary>
internal static class JanelaDeAtualizacoes
{
    public static void Mostrar(Window? dono, string? novidades)
    {
        var janela = Montar(novidades);
        if (dono is { IsLoaded: true })
        {
            janela.Owner = dono;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        janela.ShowDialog();
    }

    internal static Window Montar(string? novidades)
    {
        var janela = new Window
        {
            Title = "NordaVex — atualizações", Width = 520, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        var painel = new StackPanel { Margin = new Thickness(20) };
        var situacao = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        var barra = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 0, 0, 10) };
        var canal = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var c in Atualizador.Canais) canal.Items.Add(new ComboBoxItem { Content = Atualizador.NomeDoCanal(c), Tag = c });
        canal.SelectedIndex = Math.Max(0, Array.IndexOf(Atualizador.Canais, Atualizador.CanalEscolhido));
        var sozinho = new CheckBox { Content = "Procurar sozinho (a cada 6 horas)", IsChecked = Atualizador.LerPreferencias().ProcurarSozinho, Margin = new Thickness(0, 8, 0, 12) };
        var procurar = new Button { Content = "Procurar agora", Padding = new Thickness(10, 3, 10, 3) };
        var reiniciar = new Button { Content = "Reiniciar agora", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
        var resposta = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        resposta.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");

        void Atualizar()
        {
            situacao.Text = Atualizador.Situacao switch
            {
                SituacaoDaAtualizacao.SemAtualizacao => "Esta cópia não foi instalada pelo instalador: ela não se atualiza sozinha.",
                SituacaoDaAtualizacao.Procurando => "Procurando versão nova…",
                SituacaoDaAtualizacao.Baixando => $"Baixando a versão {Atualizador.Disponivel?.Versao}…",
                SituacaoDaAtualizacao.Pronta => $"A versão {Atualizador.Disponivel?.Versao} está baixada e entra quando você fechar o NordaVex.",
                SituacaoDaAtualizacao.Falhou => Atualizador.Erro,
                _ => "O NordaVex está em dia.",
            } + (Atualizador.UltimaProcura is { } quando ? $"\nÚltima procura: {quando:dd/MM/yyyy HH:mm}." : "");
            barra.Value = Atualizador.Progresso;
            barra.Visibility = Atualizador.Situacao == SituacaoDaAtualizacao.Baixando ? Visibility.Visible : Visibility.Collapsed;
            reiniciar.IsEnabled = Atualizador.Situacao == SituacaoDaAtualizacao.Pronta;
        }

        void AoMudar() { if (janela.Dispatcher.CheckAccess()) Atualizar(); else janela.Dispatcher.BeginInvoke(Atualizar); }
        Atualizador.Mudou += AoMudar;
        janela.Closed += (_, _) => Atualizador.Mudou -= AoMudar;

        void GravarEscolhas()
        {
            var p = Atualizador.LerPreferencias();
            p.Canal = (canal.SelectedItem as ComboBoxItem)?.Tag as string;
            p.ProcurarSozinho = sozinho.IsChecked == true;
            Atualizador.GravarPreferencias(p);
        }
        canal.SelectionChanged += (_, _) => GravarEscolhas();
        sozinho.Click += (_, _) => GravarEscolhas();
        procurar.Click += async (_, _) =>
        {
            procurar.IsEnabled = false;
            try { resposta.Text = await Atualizador.ProcurarEBaixarAsync(); }
            finally { procurar.IsEnabled = true; }
        };
        reiniciar.Click += (_, _) => resposta.Text = Atualizador.ReiniciarAgora() ?? "";

        painel.Children.Add(new TextBlock { Text = "Versão instalada: " + Atualizador.Fonte.VersaoAtual, Margin = new Thickness(0, 0, 0, 8) });
        painel.Children.Add(situacao);
        painel.Children.Add(barra);
        painel.Children.Add(new TextBlock { Text = "Canal", Margin = new Thickness(0, 0, 0, 3) });
        painel.Children.Add(canal);
        painel.Children.Add(sozinho);
        var botoes = new StackPanel { Orientation = Orientation.Horizontal };
        botoes.Children.Add(procurar);
        botoes.Children.Add(reiniciar);
        painel.Children.Add(botoes);
        painel.Children.Add(resposta);
        // As notas: as da versão que chegou, ou as da versão baixada esperando.
        var notas = novidades ?? Atualizador.Disponivel?.Notas;
        if (!string.IsNullOrWhiteSpace(notas))
        {
            painel.Children.Add(new TextBlock { Text = "O que há de novo", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });
            painel.Children.Add(new TextBox
            {
                Text = notas, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            });
        }
        Atualizar();
        janela.Content = painel;
        return janela;
    }
}
