using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using NordaVex.Core.Suporte;

namespace NordaVex.App.Suporte;

/// <summary>
/// A janela da Central de Ajuda. Ela sai de dois gatilhos: uma falha real (o diário de
/// erros, que vai junto por padrão) e o menu Ajuda → Falar com o suporte (texto livre,
/// anexo opcional). O texto <strong>que seria enviado</strong> aparece em tela o tempo
/// todo, num quadro só-leitura: quem confia no NordaVex tem o direito de ler antes.
/// </summary>
internal static class JanelaDeSuporte
{
    private const string EnderecoDaAjuda = "https://ajuda.example/nordavex_ajuda.php";

    /// <summary>
    /// Abre o pedido de ajuda sobre a janela dona. <paramref name="falha"/> vem preenchida
    /// quando a janela nasceu de um erro (em branco = pedido
    /// espontâneo do botão Ajuda); <paramref name="aposFechar"/> muda texto e conselho
    /// — após um travamento a janela principal não está mais de pé para acompanhar o
    /// envio, então o envio precisa ser autossuficiente.
    /// </summary>
    public static void MostrarFalha(Window dono, RelatorioDeSuporte falha, bool aposFechar)
    {
        var janela = Montar(falha, aposFechar);
        // The owner is set only while it is loaded and visible; after a crash the main window may
        // already be gone, and the dialog then opens centred on the screen instead.
        if (dono != null && dono.IsLoaded && dono.IsVisible)
        {
            janela.Owner = dono;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        janela.ShowDialog();
    }

    /// <summary>Pedido de ajuda do menu: janela não-modal (o programa segue utilizável).</summary>
    public static void MostrarPedido(Window dono)
    {
        var janela = Montar(null, false);
        // The menu request only checks IsLoaded, unlike the crash path, since the main window is
        // alive when its menu is used.
        if (dono != null && dono.IsLoaded)
        {
            janela.Owner = dono;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        janela.Show();
    }

    // ---- montagem ------------------------------------------------------------

    internal static Window Montar(RelatorioDeSuporte? falha, bool aposFechar)
    {
        bool deFalha = falha != null;
        // The last recorded crash is looked up only for a spontaneous request; when the window
        // comes from an error, that error is the report and nothing else is attached.
        var ultima = deFalha ? null : CentralDeSuporte.UltimaFalha();
        // A crash older than seven days is not offered as an attachment: at 8 days the checkbox
        // stays collapsed and unchecked.
        bool temUltima = ultima != null && (DateTime.Now - ultima.Quando).TotalDays <= 7;

        var raiz = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };

        var cabecalho = new TextBlock
        {
            Text = !deFalha ? "Falar com o suporte" : (aposFechar ? "O NordaVex fechou por um erro" : "Algo deu errado"),
            FontSize = 22,
            Margin = new Thickness(0, 0, 0, 6),
        };
        cabecalho.SetResourceReference(TextBlock.FontFamilyProperty, "FonteDeTitulo");
        cabecalho.SetResourceReference(Control.ForegroundProperty, "TextoDestaque");
        raiz.Children.Add(cabecalho);

        raiz.Children.Add(Explicacao(!deFalha
            ? "Conte o que aconteceu ou o que você precisa: a mensagem vai ao suporte da Brisa Software com a versão do programa e os últimos comandos usados. Dúvidas comuns já têm resposta nas perguntas frequentes."
            : (aposFechar
                ? "Da última vez o NordaVex fechou sozinho por um erro. Se o desenho não estava salvo, abra-o de novo: a cópia de recuperação (gravada a cada cinco minutos) é oferecida na hora. Mande o relatório — é com ele que o erro é corrigido na próxima versão."
                : "O NordaVex encontrou um erro e continuou aberto. Por garantia, salve o desenho com outro nome (Salvar como) antes de seguir. Mande o relatório — é com ele que o erro é corrigido na próxima versão.")));

        raiz.Children.Add(Titulo(deFalha ? "O que você estava fazendo?" : "Sua mensagem"));
        var descricao = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 90,
            Margin = new Thickness(0, 4, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Name = "Descricao",
            Padding = new Thickness(4, 2, 4, 2),
        };
        raiz.Children.Add(descricao);

        raiz.Children.Add(Titulo("Seu e-mail para a resposta (opcional)"));
        var email = new TextBox
        {
            Margin = new Thickness(0, 4, 0, 0),
            Name = "Email",
            Padding = new Thickness(4, 2, 4, 2),
        };
        raiz.Children.Add(email);

        var incluir = new CheckBox
        {
            Content = temUltima ? $"Incluir o último erro registrado ({ultima!.Quando:dd/MM HH:mm})" : "",
            IsChecked = temUltima,
            Margin = new Thickness(0, 8, 0, 0),
            Name = "IncluirErro",
            Visibility = temUltima ? Visibility.Visible : Visibility.Collapsed,
        };
        raiz.Children.Add(incluir);

        raiz.Children.Add(Titulo("O que vai ser enviado"));
        var previa = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 170,
            Margin = new Thickness(0, 4, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 11,
            Name = "Previa",
        };
        previa.SetResourceReference(Control.FontFamilyProperty, "FonteMono");
        raiz.Children.Add(previa);
        raiz.Children.Add(Explicacao("Não vai: o desenho, o nome e a pasta dos seus arquivos, o nome deste computador nem o seu usuário do Windows (eles saem trocados por <arquivo>, <pasta>, <computador>, <usuário>)."));

        var recado = Explicacao("");
        recado.Name = "Recado";
        recado.FontWeight = FontWeights.SemiBold;
        recado.SetResourceReference(Control.ForegroundProperty, "TextoNormal");
        raiz.Children.Add(recado);

        var linha = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        var enviar = new Button { Content = "Enviar ao suporte", Padding = new Thickness(12, 3, 12, 3), Name = "Enviar" };
        enviar.IsDefault = true;
        var copiar = new Button { Content = "Copiar", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0), Name = "Copiar" };
        var faq = new Button { Content = "Perguntas frequentes", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
        var fechar = new Button { Content = "Fechar", Padding = new Thickness(14, 3, 14, 3) };
        fechar.IsCancel = true;
        DockPanel.SetDock(enviar, Dock.Left);
        DockPanel.SetDock(copiar, Dock.Left);
        DockPanel.SetDock(faq, Dock.Left);
        DockPanel.SetDock(fechar, Dock.Right);
        linha.Children.Add(enviar); linha.Children.Add(copiar); linha.Children.Add(faq); linha.Children.Add(fechar);
        raiz.Children.Add(linha);

        var janela = new Window
        {
            Title = deFalha ? "NordaVex — erro" : "NordaVex — suporte",
            Width = 640, SizeToContent = SizeToContent.Height, MaxHeight = 860,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new ScrollViewer { Content = raiz, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };

        // Uma lógica só: qualquer mudança recalcula o quadro do que será enviado, para
        // ninguém mandar nada que não tenha lido na tela.
        RelatorioDeSuporte Atual()
        {
            // A spontaneous request starts from a fresh report with no failure; the with
            // expression copies the captured report so the original is never altered by edits in
            // the form.
            var r = (falha ?? CentralDeSuporte.Montar(null, "", "")) with
            {
                Descricao = Privacidade.Limpar(descricao.Text, Environment.UserName, Environment.MachineName),
                Email = email.Text.Trim(),
            };
            // Sem erro capturado, o que vai é o pedido do campo de texto — com um erro
            // embutido que não aconteceu justo agora, o suporte atribuiria uma falha que
            // não houve. O travamento é o anexo legítimo de uma pergunta.
            if (!deFalha && incluir.IsChecked == true && ultima != null)
                r = r with { Falha = ultima.Falha };
            return r;
        }
        void AtualizarPrevia() => previa.Text = Atual().ParaTexto();

        descricao.TextChanged += (_, _) => AtualizarPrevia();
        email.TextChanged += (_, _) => AtualizarPrevia();
        incluir.Click += (_, _) => AtualizarPrevia();
        // The preview is filled once before any event fires, so the window never opens with an
        // empty "what will be sent" box.
        AtualizarPrevia();

        enviar.Click += async (_, _) =>
        {
            // The report is rebuilt at click time from the same function as the preview, so what
            // is sent matches what is on screen.
            var atual = Atual();
            // A report with a failure may go without a description; a plain request needs some
            // non-blank text.
            if (!atual.TemFalha && atual.Descricao.Trim().Length == 0)
            { recado.Text = "Escreva a sua mensagem antes de enviar."; return; }
            // Only a missing '@' is rejected; an empty field is allowed because the e-mail is
            // optional.
            if (atual.Email.Length > 0 && !atual.Email.Contains('@'))
            { recado.Text = "O e-mail parece incompleto. Confira ou deixe em branco."; return; }

            // Sending is disabled during the await so a double click cannot submit the same report
            // twice.
            enviar.IsEnabled = false;
            recado.Text = "Enviando…";
            var (ok, msg) = await CentralDeSuporte.EnviarAsync(atual);
            recado.Text = msg;
            // After a successful send the button stays disabled; after a failure it comes back so
            // the user can retry.
            enviar.IsEnabled = !ok;
            // A failed send is saved locally with false, so the request is not lost when the
            // window closes.
            if (!ok) CentralDeSuporte.Guardar(atual, false); // pedido preso na mão
        };
        copiar.Click += (_, _) =>
        {
            // The clipboard can be held by another process and throw, so the failure is shown as a
            // hint instead of escaping the handler.
            try { Clipboard.SetText(previa.Text); recado.Text = "Copiado: dá para colar num e-mail ou no WhatsApp."; }
            catch (System.Exception) { recado.Text = "Não deu para copiar agora; selecione o texto e use Ctrl+C."; }
        };
        faq.Click += (_, _) =>
        {
            // UseShellExecute is required for a URL to open in the default browser; without it
            // Process.Start would try to run the address as a program.
            try { Process.Start(new ProcessStartInfo(EnderecoDaAjuda) { UseShellExecute = true }); }
            catch (System.Exception) { recado.Text = "Abra no navegador: " + EnderecoDaAjuda; }
        };
        fechar.Click += (_, _) => janela.Close();
        return janela;
    }

    private static TextBlock Titulo(string texto)
    {
        var bloco = new TextBlock
        {
            Text = texto.ToUpperInvariant(), FontSize = 11, Margin = new Thickness(0, 12, 0, 0),
        };
        bloco.SetResourceReference(Control.ForegroundProperty, "TextoDestaque");
        return bloco;
    }

    private static TextBlock Explicacao(string texto)
    {
        var bloco = new TextBlock
        {
            Text = texto, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0),
        };
        bloco.SetResourceReference(Control.ForegroundProperty, "TextoApagado");
        return bloco;
    }
}
