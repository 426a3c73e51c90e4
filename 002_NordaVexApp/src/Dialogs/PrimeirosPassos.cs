/*
 * Holds a fixed, numbered walkthrough for each of three programs and shows it in a non-modal WPF
 * window built entirely in code. Whether a program's walkthrough has already been shown is kept as
 * a list of enum names in ajuda.json under AppSettings.Pasta. Unrelated keys in that file are read
 * and written back untouched. NaPrimeiraVez checks and records that list before calling Mostrar;
 * Mostrar positions the window that Montar builds from the step arrays returned by De.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using NordaVex.App.Editing;

namespace NordaVex.App.Dialogs;

/// <summary>O roteiro de cada programa, em passos curtos, cada um com o comando
/// para experimentar. Abre uma janela ao lado do app, uma única vez, na primeira
/// abertura de cada programa, e fica disponível pelo menu (comando PRIMEIROSPASSOS)
/// e pela página Ajuda.</summary>
public static class PrimeirosPassos
{
    /// <summary>
    /// Any value that is neither Desenho nor Projeto is treated as RaltaVik, both here and in De.
    /// </summary>
    public static string Nome(ProgramaDosPassos p) => p switch
    {
        ProgramaDosPassos.Desenho => "NordaVex Desenho",
        ProgramaDosPassos.Projeto => "NordaVex Projeto",
        _ => "RaltaVik",
    };

    /// <summary>Os passos de um programa (para a página da Ajuda).</summary>
    public static IReadOnlyList<Passo> De(ProgramaDosPassos programa) => programa switch
    {
        ProgramaDosPassos.Desenho => Desenho,
        ProgramaDosPassos.Projeto => Projeto,
        _ => RaltaVik,
    };

    /// <summary>
    /// Array order is display order: Montar numbers the steps by their position, so reordering
    /// entries renumbers them on screen. De hands out this same array instance as the read-only
    /// list.
    /// </summary>
    private static readonly Passo[] Desenho =
    {
        new("Abra um desenho ou comece um novo",
            "Ctrl+O abre um DWG ou DXF de qualquer versão; Ctrl+N começa em branco. " +
            "Arrastar o arquivo para a janela também abre.", AppCommand.NovoDesenho),
        new("Desenhe uma linha",
            "Digite L e Enter (ou clique em Linha). Clique o primeiro ponto, aponte o " +
            "mouse para a direita, digite 300 e Enter: a linha sai com 300 de " +
            "comprimento. Esc encerra o comando.", AppCommand.Linha),
        new("Prenda nos pontos certos",
            "F3 liga os engates: o cursor procura a ponta, o meio, o centro e o " +
            "cruzamento das linhas. F8 (orto) trava na horizontal e na vertical.", AppCommand.Engates),
        new("Mova, copie e desfaça",
            "Clique num objeto para selecioná-lo, digite M (mover) e escolha o ponto " +
            "de base e o destino. Ctrl+Z desfaz o comando inteiro; Ctrl+Y refaz.", AppCommand.Mover),
        new("Organize em camadas",
            "Cada objeto mora numa camada (paredes, cotas, textos). A caixa de camada, " +
            "à esquerda da faixa, diz onde os objetos novos entram; o gerenciador " +
            "liga, desliga e muda a cor delas.", AppCommand.GerenciadorDeCamadas),
        new("Cote",
            "COTA: clique os dois pontos e depois por onde passa a linha da cota. O " +
            "tamanho do texto vem da escala do desenho (comando ESCALA).", AppCommand.Cota),
        new("Imprima ou gere o PDF",
            "Ctrl+P: impressora ou PDF, papel, área, escala e cores numa janela só, " +
            "com a prévia.", AppCommand.Imprimir),
        new("Salve em DWG",
            "Ctrl+S grava o DWG: ele abre em qualquer CAD. O NordaVex guarda uma cópia " +
            "de recuperação a cada cinco minutos.", AppCommand.Salvar),
        new("Quando tiver dúvida",
            "F1 abre o guia; no meio de um comando (ou com o mouse sobre um botão), " +
            "abre a página daquele comando: o que ele pergunta, em que ordem, e o atalho.", AppCommand.Guia),
    };

    /// <summary>
    /// Every entry except the disciplines step names a command. That step passes null, so Montar
    /// gives it no "Experimentar" button.
    /// </summary>
    private static readonly Passo[] Projeto =
    {
        new("Dados do escritório",
            "Antes do primeiro projeto: o nome, o logotipo, o responsável e o " +
            "CREA/CAU que saem no carimbo e nos documentos.", AppCommand.DadosDoEscritorio),
        new("Comece o projeto",
            "NOVOPROJETO escolhe o modelo (casa térrea, sobrado…), a escala e as " +
            "camadas. O pavimento atual aparece no alto.", AppCommand.NovoProjeto),
        new("Desenhe as paredes pelo eixo",
            "PAREDE: clique os cantos pelo meio da parede; F fecha o contorno. As " +
            "duas faces e os encontros em L e em T saem sozinhos, e a parede entra " +
            "no quantitativo.", AppCommand.Parede),
        new("Ponha portas e janelas",
            "PORTA (ou JANELA) e um clique em cima da parede: o vão abre no ponto " +
            "clicado. O tipo escolhe a largura e a altura.", AppCommand.Porta),
        new("Marque os ambientes",
            "AMBIENTES e um clique dentro de cada cômodo: nome e área. É dos " +
            "ambientes que saem as tomadas, os pontos de água e o quadro de acabamentos.", AppCommand.Ambientes),
        new("Veja em 3D",
            "3D mostra o modelo inteiro; o cubo no canto gira a vista. Volte à planta " +
            "pelo mesmo botão.", AppCommand.Vista3D),
        new("Corte e fachada",
            "CORTE: dois pontos cruzando o desenho e o lado que se olha. O corte se " +
            "refaz sozinho quando a parede muda.", AppCommand.Corte),
        new("As disciplinas",
            "As pílulas no alto (Arquitetura, Estrutura, Elétrica, Hidrossanitário…) " +
            "trocam as ferramentas da faixa e mostram só o que é daquela disciplina, " +
            "sobre a mesma planta.", null),
        new("Pranchas e quantitativo",
            "PRANCHADOPROJETO monta a prancha com o carimbo do escritório; QUANTIMODELO " +
            "soma o que foi modelado (com os seus preços, se a planilha estiver " +
            "importada no ESCRITORIO).", AppCommand.PranchaDoProjeto),
    };

    /// <summary>
    /// These entries are built with only a title and text.
    /// </summary>
    private static readonly Passo[] RaltaVik =
    {
        new("Comece pelo Início",
            "Responda às seis perguntas (largura, comprimento, altura, telha, cidade " +
            "e uso) ou parta de um modelo pronto. Tudo o que não foi perguntado fica " +
            "nos padrões do RaltaVik, que você muda depois."),
        new("Confira as etapas",
            "A coluna da esquerda é o projeto em etapas: geometria, perfis, cargas, " +
            "vento, fundação… Cada número tem a dica de onde vem e a norma."),
        new("Calcule",
            "F5 calcula. O desenho fica colorido pelo aproveitamento de cada peça: " +
            "verde folgado, vermelho não passa."),
        new("Leia os resultados",
            "Cada verificação diz a norma, a edição e a conta passo a passo. O que não " +
            "vem de norma conferida aparece marcado \"referência\"."),
        new("Custo e alternativas",
            "O custo direto pela tabela de custos (ponha os seus preços nela ou " +
            "importe a planilha) e o estudo que compara variações do galpão pelo preço."),
        new("Memorial, pranchas e fábrica",
            "O memorial de cálculo em PDF, o resumo para a proposta, as pranchas de " +
            "fabricação e os arquivos NC1 para a serra. Com o cálculo desatualizado, " +
            "nada disso sai — calcule de novo (F5)."),
        new("Dados do escritório",
            "No NordaVex, o comando ESCRITORIO põe o nome, o logotipo e o responsável " +
            "na capa do memorial e no carimbo."),
    };

    /// <summary>
    /// Shape of ajuda.json as seen by this class. Only the list of seen programs is typed;
    /// everything else passes through Extras.
    /// </summary>
    private sealed class Vistos
    {
        /// <summary>
        /// Maps the property to the snake_case key used in the shared file.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("primeiros_passos_vistos")]
        public List<string> PrimeirosPassos { get; set; } = new();

        /// <summary>
        /// System.Text.Json collects any JSON keys not matched by a property into this dictionary
        /// and writes them back on serialize. That lets MarcarVisto rewrite the file without
        /// dropping other settings stored there.
        /// </summary>
        [System.Text.Json.Serialization.JsonExtensionData]
        public Dictionary<string, JsonElement>? Extras { get; set; }
    }

    /// <summary>
    /// Recomputed on every access, so a change to AppSettings.Pasta is picked up by the next read
    /// or write.
    /// </summary>
    private static string Caminho => Path.Combine(AppSettings.Pasta, "ajuda.json");

    /// <summary>Lê e escreve só os próprios campos, preservando os do guia de cálculo.</summary>
    private static Vistos Ler()
    {
        // Any failure reading or parsing the file falls back to an empty record, so callers never
        // see an exception.
        try
        {
            // A missing file, or a file whose content deserializes to null (the JSON literal
            // null), also yields an empty record.
            return File.Exists(Caminho)
                ? JsonSerializer.Deserialize<Vistos>(File.ReadAllText(Caminho)) ?? new Vistos()
                : new Vistos();
        }
        catch (Exception)
        {
            // With an empty record the program counts as not yet seen, so the walkthrough would
            // open again.
            return new Vistos();
        }
    }

    /// <summary>
    /// Reads the file from disk on every call. Matching uses the enum member name, e.g. "Projeto",
    /// so renaming a member makes earlier saved entries stop matching.
    /// </summary>
    public static bool JaViu(ProgramaDosPassos p) => Ler().PrimeirosPassos.Contains(p.ToString());

    /// <summary>
    /// Records that program p's walkthrough was seen. Any IO or serialization error is swallowed.
    /// </summary>
    public static void MarcarVisto(ProgramaDosPassos p)
    {
        try
        {
            var v = Ler();
            // Returns early when the name is already present, which keeps the list free of
            // duplicates and avoids a needless write.
            if (v.PrimeirosPassos.Contains(p.ToString())) return;
            v.PrimeirosPassos.Add(p.ToString());
            // Creates the settings folder first, since File.WriteAllText fails when the directory
            // does not exist.
            Directory.CreateDirectory(AppSettings.Pasta);
            // Writes indented UTF-8 without a byte-order mark, replacing the whole file with the
            // typed list plus any preserved extra keys.
            File.WriteAllText(Caminho, JsonSerializer.Serialize(v,
                new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
        }
        catch (Exception) { }
    }

    /// <summary>A abertura automática, uma vez por programa.</summary>
    public static bool MostrarSozinho { get; set; } = true;

    /// <summary>
    /// Entry point for automatic opening. It shows nothing when MostrarSozinho is false or the
    /// program is already recorded as seen.
    /// </summary>
    public static void NaPrimeiraVez(Window dono, ProgramaDosPassos p, Action<AppCommand>? experimentar)
    {
        // The check runs before any write, so turning MostrarSozinho off leaves the seen list
        // unchanged.
        if (!MostrarSozinho || JaViu(p)) return;
        // Marking happens before the window opens, so the walkthrough does not reopen on the next
        // launch even if the user closes it at once.
        MarcarVisto(p);
        Mostrar(dono, p, experimentar);
    }

    /// <summary>Abre o roteiro. A janela não é modal: o app segue usável, e o botão
    /// "Experimentar" abre o comando de verdade.</summary>
    public static void Mostrar(Window dono, ProgramaDosPassos p, Action<AppCommand>? experimentar)
    {
        // The window comes back with CenterScreen placement. That placement is kept when there is
        // no loaded owner.
        var janela = Montar(p, experimentar);
        // ActualWidth and the owner's position are only meaningful once it has loaded, so an owner
        // that is not yet loaded is ignored.
        if (dono != null && dono.IsLoaded)
        {
            janela.Owner = dono;
            // Right-aligns the window 40 units inside the owner's right edge. With Left 100,
            // ActualWidth 1200 and Width 470, Left becomes 100 + 690 = 790. For an owner narrower
            // than 510 the difference is negative, so Math.Max clamps it to 0 and the window lines
            // up with the owner's left edge.
            janela.Left = dono.Left + Math.Max(0, dono.ActualWidth - janela.Width - 40);
            janela.Top = dono.Top + 120;
            // Manual placement is required for the Left and Top values above to be used instead of
            // centering on screen.
            janela.WindowStartupLocation = WindowStartupLocation.Manual;
        }
        // Show rather than ShowDialog keeps the owner usable while the steps are open.
        janela.Show();
    }

    /// <summary>
    /// Builds the window without showing it. Colours and title font come from resource keys
    /// resolved at runtime.
    /// </summary>
    internal static Window Montar(ProgramaDosPassos programa, Action<AppCommand>? experimentar)
    {
        var corpo = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };
        var titulo = new TextBlock
        {
            Text = "Primeiros passos — " + Nome(programa), FontSize = 19, Margin = new Thickness(0, 0, 0, 4)
        };
        // A resource reference follows later changes to the resource. If the key is absent, the
        // property keeps its default.
        titulo.SetResourceReference(TextBlock.FontFamilyProperty, "FonteDeTitulo");
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "TextoDestaque");
        corpo.Children.Add(titulo);
        var aviso = new TextBlock
        {
            Text = "Faça um passo de cada vez no desenho; esta janela fica ao lado. " +
                   "Para revê-la depois: menu ☰ → Ajuda → Primeiros passos (comando PRIMEIROSPASSOS).",
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 0, 0, 8)
        };
        aviso.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        corpo.Children.Add(aviso);

        // Incremented before use, so the first step is labelled "1.".
        int n = 0;
        foreach (var passo in De(programa))
        {
            n++;
            var bloco = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

            // With LastChildFill, the last child added takes the leftover width. The docked button
            // must therefore be added before the step title.
            var linha = new DockPanel { LastChildFill = true };
            // The button appears only when a command callback is given and the step has a command;
            // RaltaVik steps and the disciplines step never get one.
            if (experimentar != null && passo.Comando is { } comando)
            {
                var bt = new Button
                {
                    Content = "Experimentar", Padding = new Thickness(8, 1, 8, 1), FontSize = 11.5,
                    Tag = comando, ToolTip = "Abre o comando " + CommandRegistry.AtalhoDe(comando) + " no desenho"
                };
                // comando is scoped to this loop iteration, so each button invokes its own step's
                // command.
                bt.Click += (_, _) => experimentar(comando);
                DockPanel.SetDock(bt, Dock.Right);
                linha.Children.Add(bt);
            }
            var nomePasso = new TextBlock
            {
                Text = $"{n}. {passo.Titulo}", FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            nomePasso.SetResourceReference(TextBlock.ForegroundProperty, "TextoNormal");
            linha.Children.Add(nomePasso);
            bloco.Children.Add(linha);

            var texto = new TextBlock
            {
                Text = passo.Texto, TextWrapping = TextWrapping.Wrap, FontSize = 11.5,
                Margin = new Thickness(14, 2, 0, 0), LineHeight = 17
            };
            texto.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
            bloco.Children.Add(texto);
            corpo.Children.Add(bloco);
        }

        // IsCancel lets Esc activate this button, so Esc goes through the same Click handler that
        // closes the window.
        var fechar = new Button { Content = "Fechar", Padding = new Thickness(14, 3, 14, 3),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), IsCancel = true };
        corpo.Children.Add(fechar);

        // The ScrollViewer lets long step lists scroll inside the fixed 640-high window.
        // ShowInTaskbar false keeps it out of the taskbar as a side window.
        var janela = new Window
        {
            Title = "Primeiros passos — " + Nome(programa),
            Content = new ScrollViewer { Content = corpo, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Width = 470, Height = 640, MinWidth = 360, MinHeight = 300, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        // The handler is attached here because janela is only declared after the button exists.
        fechar.Click += (_, _) => janela.Close();
        return janela;
    }
}

/// <summary>Os programas que têm um roteiro de primeiros passos.</summary>
public enum ProgramaDosPassos { Desenho, Projeto, RaltaVik }
