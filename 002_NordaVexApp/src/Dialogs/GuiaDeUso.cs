using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NordaVex.App.Editing;

namespace NordaVex.App.Dialogs;

/// <summary>
/// O guia de uso do NordaVex, mostrado com F1: um catálogo pesquisável de comandos, agrupado por
/// aba da faixa de opções. Cada comando aparece com o nome, o jeito de digitar e uma dica de uma
/// linha — digitar na busca filtra na hora, como o catálogo do Canva.
///
/// O conteúdo é gerado a partir do próprio registro de comandos e da própria faixa de botões (que
/// são do Editor e estão limpos de interface). Assim o guia acompanha o programa sozinho: comando
/// novo na faixa entra no guia sem mexer em uma linha aqui. As listas de atalhos dentro deste
/// arquivo são as únicas peças que precisam ser mantidas à mão.
/// </summary>
public static class GuiaDeUso
{
    /// <summary>Abre o guia como janela comum e espera fechar (use como diálogo).</summary>
    /// <param name="comando">
    /// O comando que estava aberto quando F1 foi pedido. Se ele tiver uma página própria (L, M,
    /// E, R…), o guia abre direto nela, com o que ele pergunta e como digitar; sem página
    /// própria, abre no catálogo inteiro. <c>null</c> é o F1 de antes do comando (ou
    /// sem ele aberto): catálogo inteiro.
    /// </param>
    public static void Mostrar(Window? dono, AppCommand? comando = null)
    {
        var janela = Montar(comando);

        // ShowInTaskbar=false para um guia de consulta. Se o dono já fechou (caso do F1 apertado
        // no instante em que o comando terminou), abrimos sem Owner: uma janela com Owner morto
        // lança ArgumentException, e F1 é precisamente a tecla de ajuda — não pode falhar.
        if (dono is not null && dono.IsLoaded)
        {
            // The Owner is set only when the owner is loaded. Setting it on a closed window
            // throws, and help must open anyway, centred on the screen.
            janela.Owner = dono;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // ShowDialog blocks until the guide closes, so the caller resumes only after Esc or the
        // close button.
        janela.ShowDialog();
    }

    /// <summary>Monta a janela sem abri-la.</summary>
    internal static Window Montar(AppCommand? comando = null)
    {
        var conteudo = new StackPanel { Margin = new Thickness(2, 0, 14, 16) };

        // A página do comando: o que ele pergunta, como digitar, quando abre uma janela. É o que
        // de fato responde à dúvida “carregou F1 com o mouse em cima do botão — onde está a ajuda
        // de verdade?”. Com busca escrita por cima (p.ex. o usuário apagou o que estava lá), o
        // catálogo filtrado é que manda: consultar é o gesto mais forte.
        AppCommand? pagina = comando is { } c && AjudaDosComandos.Pagina(c) is not null ? c : null;

        // busca e rolagem, declarados antes do Preencher porque o clique numa linha do catálogo
        // precisa redesenhar e voltar o topo.
        TextBox busca = null!;
        // `busca` and `rolagem` start as null! only so that Redesenhar and its click handler can
        // capture them. Both are assigned before the first call below. Calling Redesenhar earlier
        // would dereference null.
        ScrollViewer rolagem = null!;
        void Redesenhar()
        {
            // The lambda reads `pagina` when it runs, not when it was created. Each redraw
            // therefore uses the value set most recently by a row click or by the search box.
            Preencher(conteudo, busca.Text, pagina, c =>
            {
                // Clicar no comando troca a pergunta do topo por ele. Se havia texto na busca,
                // apagá-lo já cuida do redesenho; senão, redesenha aqui.
                pagina = c;
                // `pagina` is assigned before the box is cleared. Clearing raises TextChanged,
                // which leaves `pagina` alone when the text becomes empty and redraws with the new
                // page. Clearing first would draw the old one.
                if (busca.Text.Length > 0) busca.Text = "";
                else Redesenhar();
                rolagem.ScrollToTop();
            });
        }

        busca = new TextBox
        {
            Height = 30,
            Padding = new Thickness(8, 4, 8, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10),
        };

        var dica = new TextBlock
        {
            Text = "Digite para procurar um comando pelo nome, pela abreviação ou pelo que ele faz",
            Margin = new Thickness(2, 0, 0, 8),
            IsHitTestVisible = false,
        };
        dica.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");

        var conteudoRolavel = new ScrollViewer
        {
            Content = conteudo,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 6, 0),
        };
        rolagem = conteudoRolavel;

        busca.TextChanged += (_, _) =>
        {
            // The placeholder shows only while the box is empty. It has no hit-test, so clicks
            // pass through it to the layout behind.
            dica.Visibility = busca.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // O usuário começou a procurar: a página do comando sai de cena (o catálogo
            // filtrado é o que ele pediu). Apagar a busca não traz a página de volta —
            // quem abriu o guia pelo F1 está consultando um comando, não pesquisando.
            if (busca.Text.Length > 0) pagina = null;
            Redesenhar();
            rolagem.ScrollToTop();
        };

        // This is the first draw, with the box still empty. It shows the command page when one
        // exists, or else the Fundamentos and the full catalogue. No TextChanged has fired yet.
        Redesenhar();

        var raiz = new DockPanel { Margin = new Thickness(18, 16, 14, 14) };
        // The dock order matters. Search and hint dock to the top in the order they are added, and
        // the scroll viewer, added last, fills the remaining space.
        DockPanel.SetDock(busca, Dock.Top);
        DockPanel.SetDock(dica, Dock.Top);
        raiz.Children.Add(busca);
        raiz.Children.Add(dica);
        raiz.Children.Add(conteudoRolavel);

        var janela = new Window
        {
            Title = "NordaVex — guia de uso",
            Content = raiz,
            Width = 820,
            Height = 640,
            MinWidth = 520,
            MinHeight = 380,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        // Esc fecha o guia de qualquer ponto da janela, inclusive com o cursor na busca.
        janela.PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown tunnels from the window down to the focused element. Esc is therefore
            // seen here before the TextBox can consume it.
            if (e.Key == Key.Escape)
            {
                janela.Close();
                // Marking the key handled stops it from reaching the TextBox or any other handler
                // after the window has closed.
                e.Handled = true;
            }
        };

        // O cursor vai para a busca ao abrir: este catálogo só faz sentido digitando.
        janela.Loaded += (_, _) => busca.Focus();
        return janela;
    }

    /// <summary>
    /// Redesenha o conteúdo. O texto digitado é normalizado da mesma forma que os comandos são
    /// reconhecidos (maiúsculas, acentos), então “Inserir”, “inserir” e “INSERIR” casam iguais.
    /// </summary>
    private static void Preencher(Panel destino, string procurado, AppCommand? pagina, Action<AppCommand> abrirPagina)
    {
        // The panel is rebuilt from scratch on each call, so the old rows and their click handlers
        // are discarded with it.
        destino.Children.Clear();
        // An empty or whitespace-only search normalises to an empty key. This key both selects the
        // page or Fundamentos view and makes Casa accept every button.
        string chave = TextNormalizer.Normalizar(procurado);

        // Página do comando no lugar do guia — o que ele pergunta, como digitar, o plano. Só
        // com a busca vazia: pesquisando, quem manda é o catálogo filtrado.
        if (chave.Length == 0 && pagina is { } p && AjudaDosComandos.Pagina(p) is { } pgn)
        {
            // The page replaces the whole catalogue. The early return keeps the Fundamentos and
            // the tabs from being drawn below it.
            destino.Children.Add(PaginaDoComando(pgn));
            return;
        }

        // Fundamentos: as regras de conversar com o programa. São texto puro e não têm a ver
        // com nenhum botão, então ficam de fora da busca — quem a usa está procurando um
        // comando, e "como responder à linha de comando" não é a resposta.
        if (chave.Length == 0)
        {
            // Fundamentos appear only with an empty key. A search result never includes them,
            // because they are not tied to any button.
            foreach (var (titulo, linhas) in Fundamentos)
            {
                destino.Children.Add(Bloco(titulo, linhas));
            }
        }

        // A faixa de opções é a fonte dos comandos, na ordem em que as abas estão. As abas que
        // só existem no menu ☰ aparecem com essa indicação.
        foreach (var aba in FaixaDeOpcoes.Abas)
        {
            var bloco = new List<UIElement>();
            foreach (var grupo in aba.Grupos)
            {
                var botoes = grupo.Botoes.Where(b => Casa(b, chave)).ToList();
                // Groups with no matching button are left out entirely, including their subtitle.
                if (botoes.Count == 0) continue;
                bloco.Add(Subtitulo(grupo.Titulo));
                foreach (var botao in botoes) bloco.Add(LinhaDeComando(botao, abrirPagina));
            }
            // A tab with no matching group gets no title, so a search shows only the tabs that
            // actually contain hits.
            if (bloco.Count == 0) continue;

            // `SoNoMenu` tabs are labelled as living in the ☰ menu. The rest are labelled with
            // their tab name on the ribbon.
            destino.Children.Add(Titulo(aba.Titulo, aba.SoNoMenu ? "menu ☰" : $"faixa de opções → aba {aba.Titulo}"));
            foreach (var linha in bloco) destino.Children.Add(linha);
        }

        // This can be empty only when something was typed, since the Fundamentos always fill an
        // empty key. The message quotes the raw text, not the normalised key.
        if (destino.Children.Count == 0)
        {
            destino.Children.Add(new TextBlock
            {
                Text = $"Nenhum comando casa com “{procurado}”.",
                Margin = new Thickness(2, 14, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    /// <summary>
    /// Name and hint are normalised before the ordinal substring test. The alias string is compared
    /// as the registry returns it, and an unregistered command yields "", which only matches an
    /// empty key. For example, "mov" matches any button whose normalised name, hint or alias text
    /// contains "mov".
    /// </summary>
    private static bool Casa(BotaoDaFaixa b, string chave) =>
        chave.Length == 0
        || TextNormalizer.Normalizar(b.Rotulo).Contains(chave, StringComparison.Ordinal)
        || TextNormalizer.Normalizar(b.Dica).Contains(chave, StringComparison.Ordinal)
        || Apelidos(b.Comando).Contains(chave, StringComparison.Ordinal);

    /// <summary>Todos os jeitos de escrever o comando, como o registro de comandos os lista.</summary>
    private static string Apelidos(AppCommand comando) =>
        CommandRegistry.Listar().FirstOrDefault(x => x.Comando == comando).Apelidos ?? "";

    private static UIElement Titulo(string texto, string onde)
    {
        var pilha = new StackPanel { Margin = new Thickness(0, 18, 0, 6) };
        var nome = new TextBlock
        {
            Text = texto.ToUpperInvariant(),
            FontSize = 15,
        };
        nome.SetResourceReference(TextBlock.FontFamilyProperty, "FonteDeTitulo");
        nome.SetResourceReference(TextBlock.ForegroundProperty, "Destaque");
        pilha.Children.Add(nome);

        var lado = new TextBlock { Text = onde, FontSize = 11 };
        lado.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        pilha.Children.Add(lado);

        var linha = new Border { Height = 1, Margin = new Thickness(0, 5, 0, 0) };
        linha.SetResourceReference(Border.BackgroundProperty, "LinhaDivisoria");
        pilha.Children.Add(linha);
        return pilha;
    }

    /// <summary>Linha do grupo dentro de uma aba (Modificar, Visualizar, …).</summary>
    private static UIElement Subtitulo(string texto)
    {
        var bloco = new TextBlock { Text = texto, FontSize = 11.5, Margin = new Thickness(2, 10, 0, 3) };
        bloco.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        return bloco;
    }

    private static UIElement LinhaDeComando(BotaoDaFaixa b, Action<AppCommand> abrirPagina)
    {
        // Grid de três colunas: nome do comando, atalho de teclado, dica. As duas primeiras têm
        // largura fixa para as linhas ficarem alinhadas umas com as outras.
        var grade = new Grid { Margin = new Thickness(6, 2, 0, 2) };
        // Pintado de transparente para a linha inteira aceitar o clique: o Grid sozinho não
        // tem área de fundo e o clique só pegaria texto e ícone.
        grade.Background = Brushes.Transparent;
        grade.Cursor = Cursors.Hand;
        // Clicar na linha do catálogo abre a página do comando.
        grade.ToolTip = "Clique para ver a página do comando";
        grade.Tag = b.Comando;
        // The command is copied to a local so that the click handler keeps only the command and
        // not the whole button record.
        var comando = b.Comando;
        grade.MouseLeftButtonUp += (_, e) =>
        {
            abrirPagina(comando);
            // Handled stops the click from bubbling to parent elements after the page has been
            // swapped in.
            e.Handled = true;
        };
        // There are fixed widths of 210 and 120 for name and shortcut, and the hint takes the
        // rest. In an 820-wide window, the hint column gets what remains after the margins and
        // these 330 units.
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var nome = new TextBlock { Text = b.Rotulo, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(nome, 0);
        grade.Children.Add(nome);

        // Atalho de teclado do comando; a dica dele mostra todos os jeitos de digitá-lo.
        var atalho = new TextBlock
        {
            Text = CommandRegistry.AtalhoDe(b.Comando) ?? "",
            FontSize = 11.5,
            ToolTip = Apelidos(b.Comando),
        };
        atalho.SetResourceReference(TextBlock.FontFamilyProperty, "FonteMono");
        atalho.SetResourceReference(TextBlock.ForegroundProperty, "Destaque");
        Grid.SetColumn(atalho, 1);
        grade.Children.Add(atalho);

        var descricao = new TextBlock { Text = b.Dica, TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };
        descricao.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        Grid.SetColumn(descricao, 2);
        grade.Children.Add(descricao);
        return grade;
    }

    /// <summary>
    /// A página de um comando: o que ele pergunta, como digitar, se abre janela, o plano. Usa os
    /// mesmos blocos de título do guia — página e catálogo são o mesmo
    /// documento lido em momentos diferentes.
    /// </summary>
    private static UIElement PaginaDoComando(PaginaDeAjuda p)
    {
        // Name and Tag mark this element as the page of `p.Comando` inside the content panel.
        var pilha = new StackPanel { Margin = new Thickness(0, 0, 0, 4), Name = "PaginaDoComando", Tag = p.Comando };
        pilha.Children.Add(Titulo(p.Nome, p.Onde));

        Linha("O que faz", p.Dica);
        Linha("Digite", p.Digitar, mono: true);
        // The order of precedence is: listed prompts, then the window notice, then the generic
        // text about the prompts next to the command box. Exactly one of these is shown.
        Linha("Depois do comando", p.Perguntas.Length > 0 ? p.Perguntas
            : p.AbreJanela ? "abre uma janela: as escolhas são feitas nela."
            : "responda às perguntas que aparecem à esquerda da caixa de comando.");
        // The warning appears only when the command both asks prompts and opens a window. A
        // command that only opens a window already says so in the line above.
        if (p.AbreJanela && p.Perguntas.Length > 0)
            Linha("Atenção", "abre uma janela e espera você: não serve em roteiro (.scr) nem para o copiloto.");
        Linha("Plano", p.Plano);

        var dica = new TextBlock
        {
            Text = "Digite na busca acima para procurar outro comando, ou apague o que estiver lá para ver o guia inteiro.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Margin = new Thickness(6, 16, 0, 0),
        };
        dica.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        pilha.Children.Add(dica);

        // Grade em duas colunas: rótulo de largura fixa à esquerda, texto com quebra à direita.
        // Linhas sem texto ficam de fora.
        void Linha(string rotulo, string texto, bool mono = false)
        {
            // Whitespace-only texts are skipped like empty ones, so a page never shows a label
            // with nothing beside it.
            if (texto.Trim().Length == 0) return;

            var linha = new Grid { Margin = new Thickness(6, 6, 0, 0) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var rotuloTb = new TextBlock { Text = rotulo, FontSize = 11.5 };
            rotuloTb.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
            var textoTb = new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
            if (mono)
            {
                textoTb.SetResourceReference(TextBlock.FontFamilyProperty, "FonteMono");
                textoTb.SetResourceReference(TextBlock.ForegroundProperty, "Destaque");
            }
            Grid.SetColumn(textoTb, 1);

            linha.Children.Add(rotuloTb);
            linha.Children.Add(textoTb);
            pilha.Children.Add(linha);
        }
        return pilha;
    }

    private static UIElement Bloco(string titulo, IReadOnlyList<string> linhas)
    {
        var pilha = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        // Fundamentos blocks pass an empty location. Titulo still adds the second TextBlock, which
        // just stays blank.
        pilha.Children.Add(Titulo(titulo, ""));

        foreach (string linha in linhas)
        {
            var t = new TextBlock
            {
                Text = linha,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(6, 3, 0, 0),
                LineHeight = 18,
            };
            // Linhas que começam com espaços são a tabela de teclas: fonte de mono nelas.
            if (linha.StartsWith("  ", StringComparison.Ordinal))
            {
                // Lines starting with two spaces get a monospaced font, a smaller size and a
                // deeper indent. This keeps the padded key and mouse columns lined up. A single
                // leading space does not count.
                t.SetResourceReference(TextBlock.FontFamilyProperty, "FonteMono");
                t.FontSize = 11.5;
                t.Margin = new Thickness(16, 1, 0, 0);
            }
            pilha.Children.Add(t);
        }
        return pilha;
    }

    /// <summary>Lista plana, em texto, para quem prefere colar em algum lugar. Não é usada pela UI.</summary>
    public static string ListaDeComandos()
    {
        var s = new StringBuilder();
        s.AppendLine("Digite o comando na caixa embaixo e tecle Enter.");
        s.AppendLine("Funcionam os nomes em português, em inglês e as abreviações do AutoCAD.");
        s.AppendLine("Para aprender a usar o programa, veja o guia (F1).");
        s.AppendLine();
        foreach (var (comando, apelidos) in CommandRegistry.Listar())
        {
            // `-22` left-aligns the command name in 22 characters. Longer names push their aliases
            // further right instead of being cut.
            s.AppendLine($"{comando,-22} {apelidos}");
        }
        return s.ToString();
    }

    /// <summary>As regras de conversar com o programa, mostradas antes do catálogo.</summary>
    private static readonly (string Titulo, string[] Linhas)[] Fundamentos =
    {
        ("Como o programa conversa", new[]
        {
            "Digite o comando na caixa embaixo e tecle Enter. Valem o nome em português, o nome em inglês e as abreviações do AutoCAD — L para linha, M para mover.",
            "Depois disso ele pergunta, e você responde clicando no desenho ou digitando. A pergunta aparece à esquerda da caixa de comando, e é sempre a pergunta do momento: se ali não diz nada, nenhum comando está esperando você.",
            "As opções vêm entre colchetes — [Fechar/Desfazer] — e você digita a letra maiúscula. O que estiver entre <> é o que o Enter aceita sem digitar nada.",
            "Selecionar antes e selecionar depois valem os dois. MOVER com objetos já selecionados vai direto; sem nada selecionado, ele pergunta.",
            "Esc CONFIRMA o que já foi feito e encerra o comando — não descarta. Depois de dez aparos, Esc mantém os dez cortes, e um Ctrl+Z desfaz o comando inteiro. É como o AutoCAD se comporta.",
            "Medida digitada: a vírgula separa X de Y, então o decimal é o ponto. “100.5,200” é um ponto; “@300<45” é 300 a 45 graus a partir do último.",
            "O NordaVex grava uma cópia de recuperação a cada cinco minutos e a oferece ao reabrir o desenho, caso o programa feche sem salvar.",
        }),
        ("Mouse", new[]
        {
            "  botão esquerdo    seleciona, e responde às perguntas de ponto",
            "  botão do meio     arrasta a tela (segure)",
            "  roda              zoom no ponto onde o cursor está",
            "  botão direito     vale Enter; segurando, abre o menu de contexto",
            "  duplo clique      edita o objeto: texto, cota, campos do bloco, hachura",
            "Clicar de novo no mesmo lugar alterna entre objetos empilhados. Shift+clique tira da seleção.",
        }),
        ("Teclas", new[]
        {
            "  F1   este guia; no meio de um comando ou com o mouse sobre um botão, a página daquele comando",
            "  F2   janela de texto (histórico inteiro)",
            "  F3   liga/desliga os engates      F7   grade de fundo",
            "  F8   orto                         F9   grade magnética",
            "  F10  polar                        F11  rastreio pelos engates",
            "  F12  medida junto ao cursor",
            "  Ctrl+N novo      Ctrl+O abrir     Ctrl+S salvar     Ctrl+W fechar",
            "  Ctrl+P imprimir  Ctrl+E enquadrar Ctrl+T tudo       Ctrl+M medir",
            "  Ctrl+C/X/V copiar, recortar e colar      Ctrl+Z/Y desfazer e refazer",
            "  Ctrl+1 mostra e esconde as paletas       Ctrl+F1 muda o tamanho da faixa",
            "  Ctrl+Tab passa para o próximo desenho aberto",
            "  Setas empurram a seleção; com Shift, o passo é dez vezes maior.",
            "  Enter ou espaço, com nada em andamento, repetem o último comando.",
        }),
        ("Medidas digitadas", new[]
        {
            "Durante um comando de desenho, em vez de clicar, dá para digitar:",
            "  100         anda 100 na direção em que o mouse está apontando",
            "  250,180     vai para a coordenada X=250, Y=180",
            "  @100,50     anda 100 para a direita e 50 para cima",
            "  @100<45     anda 100 no ângulo de 45 graus",
            "A vírgula separa X de Y, então o decimal é o ponto: 100.5 e não 100,5. Nas janelas de valor (offset, raio, altura) a vírgula é decimal — ali não há ambiguidade.",
            "Com F8 ligado, aponte o mouse para o lado e digite só a medida. É o jeito mais rápido de desenhar uma parede.",
        }),
        ("Onde as coisas ficam", new[]
        {
            "A faixa de opções tem os comandos do dia a dia, agrupados por aba. O botão ☰, no canto esquerdo dela, abre este mesmo catálogo inteiro em texto — inclusive o que a faixa deixa de fora para não virar um paredão de ícones.",
            "A barra de baixo guarda o que se liga e desliga: ORTO, POLAR, ENGATE, RASTREIO, MEDIDA, ESPESSURA e GRADE. Eles também estão no ☰, em Precisão.",
            "A caixa de camada, à esquerda da faixa, é onde os objetos novos entram. Errar isso custa retrabalho, e por isso ela fica sempre à vista.",
            "A lista abaixo é o catálogo completo: em que aba cada comando mora, o que digitar para chamá-lo e o que ele faz.",
        }),
    };
}
