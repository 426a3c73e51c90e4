/*
 * Builds and shows, entirely in code, the modal dialog for the office data that documents carry:
 * seven identification fields, a logo row and price-sheet buttons, with Gravar and Cancelar in the
 * footer. Montar assembles the controls and wires every handler to local variables captured by the
 * lambdas; Mostrar adds an owner and opens the window modally. The logo choice lives only in the
 * locals logo and simbolo and reaches Escritorio only through Gravar, so Cancelar drops it.
 * Export, import and removal of the price sheet act on Escritorio at once, whatever button later
 * closes the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NordaVex.App.Licenca;
using NordaVex.Core.Output;
using static NordaVex.Core.Quantities.PlanilhaDePrecos;

namespace NordaVex.App.Dialogs;

/// <summary>Janela «Dados do escritório»: nome, responsável, registro e dados de contato que
/// saem no carimbo das pranchas e na capa dos memoriais e das propostas; o logotipo; e a
/// planilha de preços do orçamento.</summary>
internal static class JanelaDoEscritorio
{
    /// <summary>Abre a janela. <paramref name="itensDoDesenho"/>, quando dado, permite ao
    /// «Exportar planilha» gravar os itens do desenho aberto com uma planilha vazia ao lado
    /// deles, para se pôr o preço de cada um no Excel.</summary>
    public static void Mostrar(Window? dono, Func<IEnumerable<Linha>>? itensDoDesenho)
    {
        // Passing true lets the file dialogs open; with Montar's default of false, the
        // choose-image, export and import buttons return without doing anything.
        var janela = Montar(itensDoDesenho, true);
        // The owner is set only on a loaded window; otherwise the window keeps the CenterScreen
        // placement that Montar gives it.
        if (dono is not null && dono.IsLoaded)
        {
            janela.Owner = dono;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // Blocks until the window closes; the dialog result is ignored, because saving happens
        // inside the Gravar handler itself.
        janela.ShowDialog();
    }

    internal static Window Montar(Func<IEnumerable<Linha>>? itensDoDesenho, bool escolherArquivo = false)
    {
        // Working copies that the Escolher and Tirar handlers change; they are written back only
        // by Gravar, so closing any other way leaves the stored logo as it was.
        var logo = Escritorio.Atual.Logo;
        var simbolo = Escritorio.Atual.SimboloDaFlex;
        // This record is the base that Gravar copies with a with-expression, so any Escritorio
        // field this window does not edit keeps its stored value.
        var atual = Escritorio.Atual;
        var raiz = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };

        var titulo = new TextBlock { Text = "Dados do escritório", FontSize = 22, Margin = new Thickness(0, 0, 0, 6) };
        // Resource references resolve by key from the application resources, so the title follows
        // whichever theme supplies FonteDeTitulo and TextoDestaque.
        titulo.SetResourceReference(TextBlock.FontFamilyProperty, "FonteDeTitulo");
        titulo.SetResourceReference(Control.ForegroundProperty, "TextoDestaque");
        raiz.Children.Add(titulo);
        raiz.Children.Add(Explicacao(
            "Quem assina os documentos. O nome e o logotipo saem no carimbo das pranchas e na "
            + "capa dos memoriais e das propostas; o responsável com o registro preenche o campo "
            + "\"Responsável\" quando ele está vazio; tudo vale para esta máquina e para todos os "
            + "desenhos. Em branco, o documento sai sem nome de empresa."));

        raiz.Children.Add(Titulo("Identificação"));
        var grade = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        // Fixed 190-unit label column; the star column gives each text box the rest of the width.
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Campo is a local function declared below; each call appends one grid row, so the order
        // of these calls is the order of the fields on screen.
        var nomeDoEscritorio = Campo("Nome", "Escritório ou empresa", atual.Nome, "como vai no carimbo: ENGENHARIA SILVA LTDA");
        var responsavel = Campo("Responsavel", "Responsável técnico", atual.Responsavel, "quem assina: Eng. Civil Maria Silva");
        var registro = Campo("Registro", "Registro (CREA ou CAU)", atual.Registro, "CREA-MS 12345/D ou CAU A123456-7");
        var documento = Campo("Documento", "CNPJ ou CPF", atual.Documento, "");
        var endereco = Campo("Endereco", "Endereço", atual.Endereco, "rua, número, cidade/UF");
        var telefone = Campo("Telefone", "Telefone", atual.Telefone, "");
        var email = Campo("Email", "E-mail", atual.Email, "");
        raiz.Children.Add(grade);

        TextBox Campo(string nome, string rotulo, string valor, string dica)
        {
            // The new row's index is the row count before adding, so the first call lands in row 0
            // and the seventh in row 6.
            var linha = grade.RowDefinitions.Count;
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var r = new TextBlock { Text = rotulo, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 8, 3) };
            r.SetResourceReference(Control.ForegroundProperty, "TextoNormal");
            // The hint goes into the tooltip, and the box starts with the stored value.
            var texto = new TextBox { Text = valor, Name = nome, Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(4, 2, 4, 2), ToolTip = dica };
            Grid.SetRow(r, linha);
            Grid.SetRow(texto, linha);
            Grid.SetColumn(texto, 1);
            grade.Children.Add(r);
            grade.Children.Add(texto);
            return texto;
        }

        raiz.Children.Add(Titulo("Logotipo"));
        var linhaDaLogo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var previa = new Image { Height = 48, MaxWidth = 160, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 10, 0), Name = "Previa" };
        var estadoDoLogo = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), Name = "EstadoDoLogo" };
        estadoDoLogo.SetResourceReference(Control.ForegroundProperty, "TextoApagado");
        var escolher = new Button { Content = "Escolher imagem…", Padding = new Thickness(10, 3, 10, 3), Name = "EscolherLogo" };
        var tirarLogo = new Button { Content = "Tirar", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0), Name = "TirarLogo" };
        linhaDaLogo.Children.Add(previa);
        linhaDaLogo.Children.Add(estadoDoLogo);
        linhaDaLogo.Children.Add(escolher);
        linhaDaLogo.Children.Add(tirarLogo);
        raiz.Children.Add(linhaDaLogo);
        raiz.Children.Add(Explicacao(
            "PNG ou JPG; vai para a capa dos memoriais e das propostas, sobre um fundo branco. "
            + "O carimbo das pranchas (DWG) leva só o nome."));

        // One shared message line for warnings from the logo, the price sheet and Gravar; it is
        // created here so the handlers can capture it, but added to the panel only below the sheet
        // buttons.
        var recado = Explicacao("");
        recado.Name = "Recado";
        escolher.Click += (_, _) =>
        {
            if (!escolherArquivo)
                return;
            var dialogo = new Microsoft.Win32.OpenFileDialog { Filter = "Imagem (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
            if (dialogo.ShowDialog() != true)
                return;
            // On failure CopiarLogo returns a null path and a warning, and the previous logo
            // stays; on success the copied path replaces it and the symbol flag is cleared, so an
            // image always takes the symbol's place.
            var (caminho, aviso) = Escritorio.CopiarLogo(dialogo.FileName);
            if (caminho is null)
            {
                recado.Text = aviso ?? "";
                return;
            }
            logo = caminho;
            simbolo = false;
            MostrarLogo();
        };
        tirarLogo.Click += (_, _) =>
        {
            // Clears both the image path and the symbol, leaving the state "sem logotipo".
            logo = "";
            simbolo = false;
            MostrarLogo();
        };
        void MostrarLogo()
        {
            // Cleared first so an old preview never remains when the path is empty, the file is
            // missing or loading fails.
            previa.Source = null;
            // A non-empty path to a missing file shows no preview, yet the state text stays empty
            // because only the path length is checked below.
            if (logo.Length > 0 && File.Exists(logo))
            {
                try
                {
                    var imagem = new BitmapImage();
                    imagem.BeginInit();
                    imagem.CacheOption = BitmapCacheOption.OnLoad;   // solta o arquivo: o Gravar pode sobrepor
                    imagem.UriSource = new Uri(logo);
                    imagem.EndInit();
                    previa.Source = imagem;
                }
                catch (Exception)
                {
                    // imagem ilegível: a janela segue sem prévia
                }
            }
            // Three cases: with a path, the preview speaks for itself and the text is empty; with
            // no path but the symbol flag, it names the symbol; with neither, it says there is no
            // logo.
            estadoDoLogo.Text = logo.Length > 0 ? "" : (simbolo ? "o símbolo da Flex" : "sem logotipo");
            // Tirar is enabled only while there is something to remove.
            tirarLogo.IsEnabled = logo.Length > 0 || simbolo;
        }
        // Initial call so the window opens showing the stored logo state.
        MostrarLogo();

        raiz.Children.Add(Titulo("Planilha de preços do orçamento"));
        var estadoDaPlanilha = Explicacao("");
        estadoDaPlanilha.Name = "EstadoDaPlanilha";
        estadoDaPlanilha.FontWeight = FontWeights.SemiBold;
        estadoDaPlanilha.SetResourceReference(Control.ForegroundProperty, "TextoNormal");
        raiz.Children.Add(estadoDaPlanilha);
        // The extra sentence about management-system compositions is appended only under an
        // internal licence.
        raiz.Children.Add(Explicacao(
            "O quantitativo do modelo (QUANTIMODELO) põe preço nos itens com os SEUS preços: "
            + "\"Exportar planilha\" grava um arquivo que abre no Excel, com o código, a descrição e a "
            + "unidade dos itens do desenho aberto; preencha a coluna \"Preço (R$)\" e use "
            + "\"Importar planilha\". Importar de novo substitui a planilha anterior."
            + (Licenciamento.Atual.Interno ? " Licença interna da Flex: o orçamento usa as composições do sistema de gestão, e o preço da planilha vale por cima." : "")));
        var linhaDaPlanilha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var exportar = new Button { Content = "Exportar planilha…", Padding = new Thickness(10, 3, 10, 3), Name = "Exportar" };
        var importar = new Button { Content = "Importar planilha…", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0), Name = "Importar" };
        var remover = new Button { Content = "Remover planilha", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0), Name = "Remover" };
        linhaDaPlanilha.Children.Add(exportar);
        linhaDaPlanilha.Children.Add(importar);
        linhaDaPlanilha.Children.Add(remover);
        raiz.Children.Add(linhaDaPlanilha);
        raiz.Children.Add(recado);

        exportar.Click += (_, _) =>
        {
            if (!escolherArquivo)
                return;
            var dialogo = new Microsoft.Win32.SaveFileDialog { Filter = "Planilha (*.csv)|*.csv", FileName = "Planilha de preços.csv" };
            if (dialogo.ShowDialog() != true)
                return;
            // Without a provider, the sheet is exported with no items.
            var itens = itensDoDesenho?.Invoke() ?? Array.Empty<Linha>();
            var aviso = Escritorio.ExportarPlanilha(dialogo.FileName, itens);
            // A null warning means success, and the success message names the saved path.
            recado.Text = aviso ?? (@"Planilha gravada em " + dialogo.FileName + @". Preencha a coluna de preço no Excel e use ""Importar planilha"".");
        };
        importar.Click += (_, _) =>
        {
            if (!escolherArquivo)
                return;
            var dialogo = new Microsoft.Win32.OpenFileDialog { Filter = "Planilha (*.csv)|*.csv|Todos os arquivos (*.*)|*.*" };
            if (dialogo.ShowDialog() != true)
                return;
            var (quantos, aviso) = Escritorio.ImportarPlanilha(dialogo.FileName);
            // Whatever message the import returns is shown as is, and the status line is refreshed
            // afterward.
            recado.Text = aviso;
            AtualizarEstadoDaPlanilha();
        };
        // Unlike the other file actions, removal is not gated by escolherArquivo, and it takes
        // effect at once without waiting for Gravar.
        remover.Click += (_, _) =>
        {
            Escritorio.RemoverPlanilha();
            recado.Text = "Planilha removida: o quantitativo volta a sair sem preço.";
            AtualizarEstadoDaPlanilha();
        };
        // Recounts from the stored sheet: with 12 lines, 9 of them priced above zero, it reads "12
        // item(ns), 9 com preço", followed by the last-write date of the sheet file as dd/MM/yyyy.
        void AtualizarEstadoDaPlanilha()
        {
            var linhas = Escritorio.LinhasDaPlanilha();
            estadoDaPlanilha.Text = linhas.Count == 0
                ? "Nenhuma planilha importada: o quantitativo sai sem preço" + (Licenciamento.Atual.Interno ? " (fora as composições do sistema de gestão)." : ".")
                : $"{linhas.Count} item(ns), {linhas.Count(l => l.Preco > 0)} com preço — importada em {File.GetLastWriteTime(Escritorio.CaminhoDaPlanilha):dd/MM/yyyy}.";
            // Remover is enabled only while a sheet with lines exists.
            remover.IsEnabled = linhas.Count > 0;
        }
        AtualizarEstadoDaPlanilha();

        // LastChildFill is false so neither button stretches; both dock right, and since cancelar
        // is added first it sits rightmost, with gravar to its left.
        var rodape = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        var gravar = new Button { Content = "Gravar", Padding = new Thickness(16, 3, 16, 3), IsDefault = true, Name = "Gravar" };
        var cancelar = new Button { Content = "Cancelar", Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        DockPanel.SetDock(cancelar, Dock.Right);
        DockPanel.SetDock(gravar, Dock.Right);
        rodape.Children.Add(cancelar);
        rodape.Children.Add(gravar);
        raiz.Children.Add(rodape);

        // Fixed width, with height following the content up to 820; beyond that the ScrollViewer
        // scrolls the panel.
        var janela = new Window
        {
            Title = "NordaVex — Dados do escritório",
            Width = 640,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 820,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new ScrollViewer { Content = raiz, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        gravar.Click += (_, _) =>
        {
            // Text fields are trimmed before saving; a non-null warning from Gravar keeps the
            // window open with the message shown, and only a null result closes it.
            var aviso = Escritorio.Gravar(atual with
            {
                Nome = nomeDoEscritorio.Text.Trim(),
                Responsavel = responsavel.Text.Trim(),
                Registro = registro.Text.Trim(),
                Documento = documento.Text.Trim(),
                Endereco = endereco.Text.Trim(),
                Telefone = telefone.Text.Trim(),
                Email = email.Text.Trim(),
                Logo = logo,
                SimboloDaFlex = simbolo,
            });
            if (aviso is not null)
            {
                recado.Text = aviso;
                return;
            }
            janela.Close();
        };
        // IsCancel also maps Esc to this button; closing discards the edited fields and logo, but
        // not any price-sheet change already made.
        cancelar.Click += (_, _) => janela.Close();
        return janela;
    }

    /// <summary>
    /// Section header: the text is upper-cased, small and in the highlight colour.
    /// </summary>
    private static TextBlock Titulo(string texto)
    {
        var bloco = new TextBlock { Text = texto.ToUpperInvariant(), FontSize = 11, Margin = new Thickness(0, 14, 0, 0) };
        bloco.SetResourceReference(Control.ForegroundProperty, "TextoDestaque");
        return bloco;
    }

    /// <summary>
    /// Small, wrapping, muted paragraph; also used for the message and sheet-status lines, which
    /// later get their text or styling changed.
    /// </summary>
    private static TextBlock Explicacao(string texto)
    {
        var bloco = new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) };
        bloco.SetResourceReference(Control.ForegroundProperty, "TextoApagado");
        return bloco;
    }
}
