/*
 * Builds the license window entirely in code and wires its buttons to the licensing layer. Montar
 * creates every control and stacks them in one panel inside a ScrollViewer. It also defines two
 * local functions that share the window's controls: Atualizar repaints text and visibility from
 * Licenciamento.Atual, and Feito runs an async license action while the main action buttons are
 * disabled. Mostrar and MostrarBoasVindas both build through Montar and show the result modally;
 * the welcome variant changes the titles, the close button text and whether the window appears in
 * the taskbar. Opening a web page always goes through the replaceable AbrirNoNavegador delegate.
 */
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using NordaVex.Core.Licenca;

namespace NordaVex.App.Licenca;

/// <summary>
/// A janela de “Minha licença”, que o Ajuda ▸ Minha licença abre:
/// <list type="bullet">
/// <item>mostra o que este computador tem (plano, somente leitura, o que inclui);</item>
/// <item>mostra o código desta máquina — o que a Trivena pede para emitir uma licença à mão;</item>
/// <item>ativa por código, por arquivo ou, sem internet, por pedido;</item>
/// <item>começa o teste grátis de 30 dias.</item>
/// </list>
///
/// <para>
/// <b>Tudo em código, de propósito:</b> é uma janela pequena, sem um <c>.xaml</c> à parte. O que ela
/// mostra é o que <see cref="Licenciamento"/> sabe ler.
/// </para>
/// </summary>
static class JanelaDaLicenca
{
    /// <summary>
    /// Como abrir um endereço — no navegador do usuário, nunca dentro de uma janela nossa. O padrão
    /// é o botão do sistema (<see cref="Process.Start(ProcessStartInfo)"/> com
    /// <see cref="ProcessStartInfo.UseShellExecute"/>).
    ///
    /// <para>
    /// Trocável, como <see cref="Licenciamento.Maquina"/> é: quem quer outro comportamento mexe aqui,
    /// não no botão.
    /// </para>
    /// </summary>
    internal static Action<string> AbrirNoNavegador { get; set; } = endereco =>
    {
        // With UseShellExecute set to true, the shell resolves the string through its registered
        // handler, such as the default browser for a web address; with false, Process.Start would
        // treat the string as a path to an executable.
        try { Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Ninguém registrou um navegador neste computador, ou o Windows recusou: nada a fazer.
        }
    };

    /// <summary>
    /// Shows the regular variant modally. The owner is attached only when a window is given and
    /// already loaded, so the dialog centers over it; otherwise the CenterScreen placement set in
    /// Montar stays.
    /// </summary>
    public static void Mostrar(Window? dono)
    {
        var janela = Montar(boasVindas: false);
        if (dono is { IsLoaded: true })
        {
            janela.Owner = dono;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // ShowDialog blocks until the window closes, so the caller resumes only after the user is
        // finished with it.
        janela.ShowDialog();
    }

    /// <summary>
    /// A de depois da instalação: a mesma janela de “Ajuda ▸ Minha licença”, com o título de
    /// boas-vindas, no centro da tela e na barra de tarefas. Marca as boas-vindas como já mostradas.
    /// </summary>
    public static void MostrarBoasVindas()
    {
        // The flag is set before the dialog opens, so it is already recorded even if the user
        // closes the window at once.
        Licenciamento.BoasVindasJaMostradas = true;
        Montar(boasVindas: true).ShowDialog();
    }

    internal static Window Montar(bool boasVindas)
    {
        // The machine identity is read once, when the window is built, and is not re-read by
        // Atualizar. An empty result shows a placeholder in the code box and disables the Copiar
        // button.
        var maquina = Licenciamento.Maquina();

        // ---- o que sai deste computador, e onde ir buscar —————————————————————————————

        var codigoDaMaquina = new TextBox
        {
            Text = maquina.Length > 0 ? NordaVex.Core.Licenca.IdentidadeDaMaquina.Curta(maquina) : "(não deu para ler)",
            IsReadOnly = true, Width = 200, Padding = new Thickness(4, 3, 4, 3),
            ToolTip = "O código deste computador. É ele que a Trivena pede para emitir uma licença à mão.",
        };
        var copiar = new Button
        {
            Content = "Copiar", Width = 80, Margin = new Thickness(8, 0, 0, 0),
            IsEnabled = maquina.Length > 0,
        };
        copiar.Click += (_, _) =>
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard;
            // in that case the copy simply does nothing.
            try { Clipboard.SetText(codigoDaMaquina.Text); } catch (ExternalException) { }
        };

        var conferir = new Button { Content = "Conferir agora", Padding = new Thickness(10, 3, 10, 3) };
        var liberar = new Button { Content = "Liberar este computador", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
        var areaDoCliente = new Button
        {
            Content = "Abrir minha área no site", Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(8, 0, 0, 0), Name = "AreaDoCliente",
            ToolTip = "a sua assinatura, o download do NordaVex e os computadores ativados — entra direto, sem o código",
        };
        var planosEPrecos = new Button
        {
            Content = "Planos e preços", Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(8, 0, 0, 0), Name = "PlanosEPrecos",
            ToolTip = "a página do NordaVex no site: o que cada plano inclui e como assinar",
        };

        // ---- ativar ——————————————————————————————————————————————————————————————

        var codigo = new TextBox { Width = 260, Padding = new Thickness(4, 3, 4, 3), ToolTip = "O código de ativação que a Trivena mandou na compra" };
        var ativar = new Button { Content = "Ativar", Width = 80, Margin = new Thickness(8, 0, 0, 0) };
        var ativarArquivo = new Button { Content = "Ativar com arquivo .flexlic…", Padding = new Thickness(10, 3, 10, 3) };
        var pedido = new Button { Content = "Pedido para ativar sem internet…", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };

        // ---- teste —————————————————————————————————————————————————————————————

        var nome = new TextBox { Width = 170, Padding = new Thickness(4, 3, 4, 3), ToolTip = "Seu nome ou o do escritório" };
        var email = new TextBox { Width = 190, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(8, 0, 0, 0), ToolTip = "Seu e-mail" };
        var testar = new Button { Content = "Começar o teste", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };

        var resumo = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Name = "Resumo" };
        // SetResourceReference looks the brush up as a dynamic resource by key, so the color
        // follows whatever the application's resources define at run time.
        resumo.SetResourceReference(Control.ForegroundProperty, "TextoNormal");

        // mensagem and inclui start empty; Atualizar fills them and collapses each one whenever
        // its text is empty.
        var mensagem = Explicacao("");
        var inclui = Explicacao("");

        // andamento is the single progress and result line that every button handler writes to.
        var andamento = Explicacao("");
        andamento.FontWeight = FontWeights.SemiBold;
        andamento.SetResourceReference(Control.ForegroundProperty, "TextoDestaque");

        var maquinaPainel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        maquinaPainel.Children.Add(codigoDaMaquina);
        maquinaPainel.Children.Add(copiar);

        var ativarPainel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        ativarPainel.Children.Add(codigo);
        ativarPainel.Children.Add(ativar);

        // Groups the two activation routes that do not use the code box directly: installing a
        // license file and saving an offline request.
        var limbo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        limbo.Children.Add(ativarArquivo);
        limbo.Children.Add(pedido);

        var blocoTeste = new StackPanel();
        blocoTeste.Children.Add(Titulo("Teste grátis de 30 dias"));
        blocoTeste.Children.Add(Explicacao(
            "Tudo liberado por 30 dias, salvando normalmente. Um teste por computador; " +
            "precisa de internet para começar."));
        var campoTeste = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        campoTeste.Children.Add(Rotulado("Nome", nome));
        campoTeste.Children.Add(Rotulado("E-mail", email));
        campoTeste.Children.Add(testar);
        // Bottom alignment lines the button up with the text boxes, which sit below their labels
        // inside the wrappers built by Rotulado.
        testar.VerticalAlignment = VerticalAlignment.Bottom;
        blocoTeste.Children.Add(campoTeste);

        var painel = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };
        // The heading has to be the first child, because the next two lines reach it by casting
        // Children[0].
        painel.Children.Add(new TextBlock
        {
            Text = boasVindas ? "Bem-vindo ao NordaVex" : "Minha licença",
            FontSize = 22, Margin = new Thickness(0, 0, 0, 6),
        });
        ((TextBlock)painel.Children[0]).SetResourceReference(TextBlock.FontFamilyProperty, "FonteDeTitulo");
        ((TextBlock)painel.Children[0]).SetResourceReference(Control.ForegroundProperty, "TextoDestaque");
        painel.Children.Add(resumo);
        painel.Children.Add(mensagem);
        painel.Children.Add(inclui);
        painel.Children.Add(Titulo("Este computador"));
        painel.Children.Add(maquinaPainel);
        painel.Children.Add(Titulo("Ativar uma licença"));
        painel.Children.Add(ativarPainel);
        painel.Children.Add(limbo);
        painel.Children.Add(blocoTeste);
        painel.Children.Add(Explicacao(
            "O que sai deste computador ao ativar, conferir ou pedir o teste: o código acima (um " +
            "resumo que não identifica a máquina), o nome do computador, a versão do NordaVex e, no " +
            "teste, o nome e o e-mail digitados. Nunca um desenho, um caminho de arquivo ou o que " +
            "está na tela.\n\n" +
            "Sem internet, a licença continua valendo até 30 dias depois da última conferência. " +
            "Sem assinatura, o NordaVex ainda abre, mede, mostra o 3D, imprime e exporta PDF, DWG e " +
            "IFC — os seus arquivos são DWG e abrem em qualquer CAD."));
        painel.Children.Add(andamento);

        // LastChildFill is false so the close button keeps its natural width at the right edge
        // instead of stretching over the free space.
        var acoes = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        var fechar = new Button { Content = boasVindas ? "Continuar como Visualizador grátis" : "Fechar", Padding = new Thickness(14, 3, 14, 3), IsCancel = true };
        DockPanel.SetDock(conferir, Dock.Left);
        DockPanel.SetDock(liberar, Dock.Left);
        DockPanel.SetDock(areaDoCliente, Dock.Left);
        DockPanel.SetDock(planosEPrecos, Dock.Left);
        DockPanel.SetDock(fechar, Dock.Right);
        acoes.Children.Add(conferir);
        acoes.Children.Add(liberar);
        acoes.Children.Add(areaDoCliente);
        acoes.Children.Add(planosEPrecos);
        acoes.Children.Add(fechar);
        painel.Children.Add(acoes);

        // Declared here so that the dialogs and the close handler can capture it; it is assigned
        // near the end of Montar, before the window is shown, so clicks only ever see the real
        // window.
        Window janela = null!;
        // Empty until the end of Montar. It holds the six buttons that Feito and the customer-area
        // handler disable during work; the offline request, plans, copy and close buttons stay
        // enabled.
        Button[] _acoes = [];

        // Re-reads Licenciamento.Atual on every call. It runs once while the window is being built
        // and again after each action, so the labels always reflect the latest state.
        void Atualizar()
        {
            var d = Licenciamento.Atual;
            resumo.Text = d.Resumo;
            mensagem.Text = d.Mensagem;
            mensagem.Visibility = d.Mensagem.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            var partes = new List<string>();
            // When the holder has no e-mail, the parenthesised part is dropped and the sentence
            // ends right after the name.
            if (d.Titular.Length > 0) partes.Add("Em nome de " + d.Titular + (d.Email.Length > 0 ? " (" + d.Email + ")" : "") + ".");
            if (!d.SomenteLeitura)
            {
                // Modules are ordered by their own value, named through ModulosDeVenda.Nome, and
                // any module found in Antecipado is tagged "(acesso antecipado)". For example, two
                // modules with the second marked early yield "Inclui: A, B (acesso antecipado)." A
                // read-only state skips the whole list.
                partes.Add("Inclui: " + string.Join(", ",
                    d.Modulos.OrderBy(m => m).Select(m => ModulosDeVenda.Nome(m) +
                        (d.Antecipado.Contains(m) ? " (acesso antecipado)" : ""))) + "." +
                    (d.Interno ? " Licença interna da Trivena (com o sistema de gestão)." : ""));
            }
            // The parts are joined with spaces; when there are none, the block collapses.
            inclui.Text = string.Join(" ", partes);
            inclui.Visibility = partes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Conferir and Liberar depend on a license file existing at CaminhoDaLicenca, not on
            // Situacao, and the file is checked on each refresh.
            var temArquivo = File.Exists(Licenciamento.CaminhoDaLicenca);
            conferir.Visibility = temArquivo ? Visibility.Visible : Visibility.Collapsed;
            liberar.Visibility = temArquivo ? Visibility.Visible : Visibility.Collapsed;

            // The trial block appears only in the SemLicenca situation. In every other
            // situation, including read-only ones, it stays hidden.
            blocoTeste.Visibility = d.Situacao == SituacaoDaLicenca.SemLicenca
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The close button text changes only in this direction; once it reads "Começar a
            // usar", later refreshes never set it back.
            if (boasVindas && !d.SomenteLeitura)
                fechar.Content = "Começar a usar";
        }

        // Disables the buttons, shows the progress text and awaits the action. A non-null result
        // is shown in place of the success text. The finally block re-enables the buttons and
        // refreshes even if the action throws, and the exception then continues out to the click
        // handler.
        async Task Feito(string fazendo, Func<Task<string?>> acao, string feito)
        {
            foreach (var b in _acoes)
                b.IsEnabled = false;
            andamento.Text = fazendo;
            try
            {
                var r = await acao();
                andamento.Text = r ?? feito;
            }
            finally
            {
                foreach (var b in _acoes)
                    b.IsEnabled = true;
                Atualizar();
            }
        }

        ativar.Click += async (_, _) =>
        {
            // Only an input that is blank after trimming is rejected here; the untrimmed text is
            // what gets passed on.
            if (codigo.Text.Trim().Length == 0)
            {
                andamento.Text = "Digite o código de ativação que a Trivena mandou.";
                return;
            }
            await Feito("Ativando…", () => Licenciamento.AtivarComCodigoAsync(codigo.Text),
                "Licença ativada neste computador.");
        };

        testar.Click += async (_, _) =>
        {
            // A light check only: the trimmed name needs at least two characters and the e-mail
            // needs just an '@', so a value like "a@" passes.
            if (nome.Text.Trim().Length < 2 || !email.Text.Contains('@'))
            {
                andamento.Text = "Para começar o teste, digite o seu nome e um e-mail válido.";
                return;
            }
            await Feito("Pedindo o teste…", () => Licenciamento.ComecarTesteAsync(nome.Text, email.Text),
                "Teste grátis ativado: 30 dias com tudo liberado.");
        };

        ativarArquivo.Click += (_, _) =>
        {
            var abrir = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Ativar com arquivo",
                Filter = "Licença do NordaVex (*.flexlic)|*.flexlic|Todos os arquivos|*.*",
            };
            // ShowDialog returns bool?, and comparing against true treats both cancel (false) and
            // null as "do nothing".
            if (abrir.ShowDialog(janela) != true)
                return;
            string? erro;
            // Instalar returns null on success and a message otherwise; a read failure becomes a
            // message of the same kind.
            try { erro = Licenciamento.Instalar(File.ReadAllText(abrir.FileName)); }
            catch (IOException ex) { erro = "Não deu para ler o arquivo: " + ex.Message; }
            // This path is synchronous, so it skips Feito and the button disabling and calls
            // Atualizar directly.
            andamento.Text = erro ?? "Licença instalada neste computador.";
            Atualizar();
        };

        pedido.Click += (_, _) =>
        {
            var gravar = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Gravar o pedido de ativação",
                Filter = "Pedido de ativação (*.txt)|*.txt",
                FileName = "pedido-de-ativacao-nordavex.txt",
            };
            if (gravar.ShowDialog(janela) != true)
                return;
            try
            {
                // The request is built from whatever is currently in the activation code box,
                // which may be empty.
                File.WriteAllText(gravar.FileName, Licenciamento.PedidoDeAtivacao(codigo.Text));
                andamento.Text =
                    "Pedido gravado. Leve o arquivo a um computador com internet e envie-o em " +
                    "portal-de-licencas.example/licenca_ativar (ou mande à Trivena): a resposta é um arquivo " +
                    ".flexlic, que se instala aqui em \"Ativar com arquivo\". Quando este computador " +
                    "tiver internet, ele renova sozinho.";
            }
            catch (IOException ex)
            {
                andamento.Text = "Não deu para gravar: " + ex.Message;
            }
        };

        // The method group is passed as the Func<Task<string?>> that Feito awaits.
        conferir.Click += async (_, _) =>
            await Feito("Conferindo com o servidor…", Licenciamento.ConferirAgoraAsync,
                "Licença conferida e renovada.");

        liberar.Click += async (_, _) =>
        {
            // With janela as owner the message box is modal over this window; any answer other
            // than Yes cancels.
            if (MessageBox.Show(janela,
                    "Tirar a licença deste computador? A vaga volta para a sua conta e pode ser usada " +
                    "em outro computador. Aqui, o NordaVex passa a abrir em modo leitura.",
                    "Liberar este computador", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            await Feito("Liberando…", Licenciamento.LiberarEsteComputadorAsync,
                "Computador liberado.");
        };

        // Disables and re-enables the same buttons as Feito but never calls Atualizar. The error
        // text, or null, replaces the progress line, and the returned address is handed to the
        // browser delegate.
        areaDoCliente.Click += async (_, _) =>
        {
            foreach (var b in _acoes)
                b.IsEnabled = false;
            andamento.Text = "Abrindo a área do cliente…";
            try
            {
                var (endereco, erro) = await Licenciamento.EnderecoDaAreaDoClienteAsync();
                andamento.Text = erro;
                JanelaDaLicenca.AbrirNoNavegador(endereco);
            }
            finally
            {
                foreach (var b in _acoes)
                    b.IsEnabled = true;
            }
        };

        // Runs synchronously and outside _acoes, so it stays clickable while other actions are in
        // progress.
        planosEPrecos.Click += (_, _) =>
            AbrirNoNavegador(ServidorDeLicencas.PaginaDoSite("nordavex.php") + "#planos");

        // fechar has IsCancel set, so pressing Esc triggers this same handler.
        fechar.Click += (_, _) => janela.Close();

        // Atualizar touches only the controls, so the panel is filled before the window exists and
        // can size itself to the content.
        Atualizar();
        // The height follows the content up to 760; anything taller scrolls inside the
        // ScrollViewer. Only the welcome variant shows in the taskbar.
        janela = new Window
        {
            Title = boasVindas ? "NordaVex — boas-vindas" : "NordaVex — Minha licença",
            Content = new ScrollViewer { Content = painel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Width = 640, SizeToContent = SizeToContent.Height, MaxHeight = 760,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = boasVindas,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        // Assigned after the window exists; no handler can run before the window is shown.
        _acoes = new[] { ativar, ativarArquivo, testar, conferir, liberar, areaDoCliente };

        return janela;
    }

    /// <summary>
    /// Moves the field's margin onto the wrapper and zeroes the field's own margin, so label and
    /// field align while spacing in the row is kept; the e-mail box's left margin of 8 becomes the
    /// wrapper's.
    /// </summary>
    private static StackPanel Rotulado(string rotulo, Control campo)
    {
        var painel = new StackPanel { Margin = campo.Margin };
        campo.Margin = new Thickness(0);
        var r = new TextBlock { Text = rotulo, FontSize = 11 };
        r.SetResourceReference(Control.ForegroundProperty, "TextoApagado");
        painel.Children.Add(r);
        painel.Children.Add(campo);
        return painel;
    }

    private static TextBlock Titulo(string texto)
    {
        // Uppercased with the invariant culture, so the result does not depend on the user's
        // regional settings.
        var t = new TextBlock { Text = texto.ToUpperInvariant(), FontSize = 11, Margin = new Thickness(0, 14, 0, 0) };
        t.SetResourceReference(Control.ForegroundProperty, "TextoDestaque");
        return t;
    }

    private static TextBlock Explicacao(string texto)
    {
        // Small wrapped text in the muted color. Calls with an empty string create slots whose
        // text Atualizar fills in later.
        var t = new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) };
        t.SetResourceReference(Control.ForegroundProperty, "TextoApagado");
        return t;
    }
}
