using NordaVex.App.Editing;
using NordaVex.Core.Licenca;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NordaVex.App.Dialogs;

/// <summary>
/// Primeira tela do programa: escolher <b>com o que se vai trabalhar</b>. Os cartões são
/// Desenho, Projeto e RaltaVik.
///
/// Os cartões falam na linguagem do usuário ("Desenho 2D, estilo AutoCAD", "Projeto por
/// disciplinas", "Cálculo estrutural"), não nos nomes internos dos módulos. Embaixo de cada
/// cartão aparece a <b>situação na sua licença</b>: "Incluído na sua licença", "Incluído ·
/// acesso antecipado", "Visualizador grátis · somente leitura" ou "Somente leitura". Essa linha
/// é refeita quando a janela da licença fecha.
///
/// Rodapé: <b>Minha licença…</b> com o resumo da licença à esquerda; <b>Atualizações…</b> e o
/// número da versão à direita.
///
/// Teclado: <b>Enter</b> entra no módulo padrão das configurações (cujo cartão começa focado) e
/// <b>Esc</b> fecha a tela sem escolher.
///
/// A escolha volta por callback (<see cref="Montar"/>); <see cref="Escolher"/> abre a tela como
/// diálogo e devolve o resultado.
/// </summary>
public static class SeletorDeModulo
{
    /// <summary>
    /// Abre a tela e devolve o módulo escolhido (<c>null</c> se o usuário fechou sem escolher, com
    /// Esc ou pela cruz da janela). Delega na <see cref="Montar"/>.
    /// </summary>
    public static ModuloDoPrograma? Escolher(AppSettings config)
    {
        // The callback writes here; it runs only when a card or Enter picks a module, so closing
        // with Esc or the window's cross leaves this null.
        ModuloDoPrograma? resultado = null;
        // ShowDialog blocks until the window closes, so the callback has already run, if it was
        // going to, when the value is returned.
        Montar(config, r => resultado = r).ShowDialog();
        return resultado;
    }

    /// <summary>
    /// Builds the window without showing it. The callback runs only on a choice, never on Esc or
    /// the cross. The window closes right after the callback returns.
    /// </summary>
    internal static Window Montar(AppSettings config, Action<ModuloDoPrograma?> responder)
    {
        var janela = new Window
        {
            Title = "NordaVex",
            Width = 1000,
            Height = 440,
            ResizeMode = ResizeMode.NoResize,
            // Janela inicial do programa: aparece na barra do Windows.
            ShowInTaskbar = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        // The top, the footer and then the cards must be added in this order. The DockPanel fills
        // the remaining space with its last child, so the cards take whatever height is left.
        var raiz = new DockPanel { Margin = new Thickness(0) };

        var topo = new StackPanel { Margin = new Thickness(28, 26, 28, 14) };
        topo.Children.Add(new TextBlock
        {
            Text = "NordaVex",
            FontFamily = (FontFamily)Application.Current.FindResource("FonteDeTitulo"),
            FontSize = 30,
            Foreground = (Brush)Application.Current.FindResource("TextoDestaque")
        });
        topo.Children.Add(new TextBlock
        {
            Text = "Escolha com o que você vai trabalhar agora.",
            Foreground = (Brush)Application.Current.FindResource("TextoApagado"),
            Margin = new Thickness(0, 2, 0, 0)
        });
        DockPanel.SetDock(topo, Dock.Top);
        raiz.Children.Add(topo);

        // Faixa inferior da tela de entrada:
        //   à esquerda: "Minha licença…" e, ao lado, o resumo da licença, em tom apagado;
        //   à direita:  número da versão e, antes dele, "Atualizações…".
        var rodape = new DockPanel { Margin = new Thickness(28, 0, 28, 14), LastChildFill = false };
        var btnLicenca = new Button { Content = "Minha licença…", Padding = new Thickness(12, 3, 12, 3) };
        var resumo = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        resumo.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        DockPanel.SetDock(btnLicenca, Dock.Left);
        DockPanel.SetDock(resumo, Dock.Left);
        rodape.Children.Add(btnLicenca);
        rodape.Children.Add(resumo);

        var btnAtualizacoes = new Button { Content = "Atualizações…", Padding = new Thickness(12, 3, 12, 3) };
        var versao = new TextBlock
        {
            Text = "Versão " + Licenca.Licenciamento.VersaoDoPrograma,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        versao.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        // Right-docked children stack inward in the order they are added. The updates button,
        // added first, sits at the edge, and the version sits to its left.
        DockPanel.SetDock(btnAtualizacoes, Dock.Right);
        DockPanel.SetDock(versao, Dock.Right);
        rodape.Children.Add(btnAtualizacoes);
        rodape.Children.Add(versao);
        DockPanel.SetDock(rodape, Dock.Bottom);
        raiz.Children.Add(rodape);

        var cartoes = new Grid { Margin = new Thickness(28, 0, 28, 10) };
        // The grid has five columns: the even ones share the width equally and hold the three
        // cards in columns 0, 2 and 4; the odd ones are fixed 14-unit gaps.
        for (var coluna = 0; coluna < 5; coluna++)
        {
            cartoes.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = coluna % 2 == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(14)
            });
        }

        // This stays null until the window is assigned further down. The closures read it only at
        // click or key time, when it is already set.
        Window? janelaRef = null;

        var desenho = Cartao("NordaVex Desenho", "Desenho 2D, estilo AutoCAD",
            "Abre e salva DWG/DXF: desenhar, modificar, cotar, blocos, referências, pranchas e " +
            "plotagem. Para o arquivo do cliente e o desenho do dia a dia.",
            "IcPolilinha", () => Entrar(ModuloDoPrograma.Desenho), out var situacaoDoDesenho);
        var projeto = Cartao("NordaVex Projeto", "Projeto por disciplinas",
            "O modelo da obra: arquitetura, estrutura, elétrica, ar-condicionado e gás, com 3D, " +
            "cortes, quantitativo e orçamento. O mesmo arquivo DWG.",
            "IcParede", () => Entrar(ModuloDoPrograma.Projeto), out var situacaoDoProjeto);
        var calculo = Cartao("RaltaVik", "Cálculo estrutural",
            "Galpão metálico e pilar pré-moldado: análise, dimensionamento pelas normas brasileiras, " +
            "memorial e lista de material.",
            "IcGalpao", () => Entrar(ModuloDoPrograma.Calculo), out var situacaoDoCalculo);

        // A situação de cada cartão sai da licença deste computador e é refeita quando a janela
        // da licença fecha.
            AtualizarSituacoes();

        btnLicenca.Click += (_, _) =>
        {
            NordaVex.App.Licenca.JanelaDaLicenca.Mostrar(janelaRef);
            // The license window may have changed the license. The status lines are read again
            // after it returns.
            AtualizarSituacoes();
        };
        btnAtualizacoes.Click += (_, _) =>
            NordaVex.App.Atualizacao.JanelaDeAtualizacoes.Mostrar(janelaRef, null);

        // Clique em cartão e Enter: a resposta volta no callback e a tela fecha.
        void EscolherModulo(ModuloDoPrograma modulo)
        {
            responder(modulo);
            janelaRef?.Close();
        }

        // Every card goes through this single route to the choice.
        void Entrar(ModuloDoPrograma modulo)
        {
            EscolherModulo(modulo);
        }

        // Lê a licença em tempo real e escreve a situação de cada cartão e o resumo do rodapé.
        void AtualizarSituacoes()
        {
            var direitos = Licenca.Licenciamento.Atual;
            situacaoDoDesenho.Text = Situacao(direitos, ModuloDeVenda.Desenho);
            situacaoDoProjeto.Text = Situacao(direitos, ModuloDeVenda.Projeto);
            situacaoDoCalculo.Text = Situacao(direitos, ModuloDeVenda.RaltaVik);
            resumo.Text = direitos.Resumo;
        }

        desenho.Tag = ModuloDoPrograma.Desenho;
        projeto.Tag = ModuloDoPrograma.Projeto;
        calculo.Tag = ModuloDoPrograma.Calculo;
        cartoes.Children.Add(desenho);
        Grid.SetColumn(desenho, 0);
        cartoes.Children.Add(projeto);
        Grid.SetColumn(projeto, 2);
        cartoes.Children.Add(calculo);
        Grid.SetColumn(calculo, 4);
        raiz.Children.Add(cartoes);
        janela.Content = raiz;
        janelaRef = janela;

        // O cartão do módulo padrão das configurações começa focado.
        var janelaESelectorDoPadrao = config.ModuloPadrao switch
        {
            1 => calculo,
            2 => projeto,
            _ => desenho
        };
        janelaESelectorDoPadrao.Focus();
        // PreviewKeyDown runs at the window before the focused button sees the key. Enter
        // therefore always opens the default module from the settings, even after focus moves to
        // another card.
        janela.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // Casts the setting value straight to the module enum. The card focus above
                    // maps the same number through its own switch.
                    EscolherModulo((ModuloDoPrograma)config.ModuloPadrao);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // Closes without calling the callback, which Escolher reads as "nothing
                    // chosen".
                    janela.Close();
                    e.Handled = true;
                    break;
            }
        };

        return janela;
    }

    // A linha de situação de cada cartão: o direito de uso da licença deste computador para
    // cada módulo de venda. "Incluído na sua licença" quando o plano libera o módulo,
    // "Incluído · acesso antecipado" quando o módulo está entre os de acesso antecipado e, quando
    // não libera, "Visualizador grátis · somente leitura" ou "Somente leitura". A leitura é a de
    // PlanosDosComandos.Libera.
    internal static string Situacao(Direitos direitos, ModuloDeVenda modulo)
    {
        // With an exception status, every card gets an empty status line.
        if (direitos.Situacao == SituacaoDaLicenca.Desenvolvimento)
        {
            return "";
        }

        // A module the plan does not grant is read-only. A trial license adds the note about the
        // free viewer.
        if (!PlanosDosComandos.Libera(direitos, modulo))
        {
            return direitos.Situacao == SituacaoDaLicenca.Teste
                ? "Visualizador grátis · somente leitura"
                : "Somente leitura";
        }

        // Early access is checked only for modules that are already granted.
        return direitos.Antecipado.Contains(modulo)
            ? "Incluído · acesso antecipado"
            : "Incluído na sua licença";
    }

    /// <summary>Cartão em botão: ícone, título, subtítulo, explicação e a linha de situação, todo clicável.</summary>
    private static Button Cartao(string titulo, string subtitulo, string explicacao,
        string chaveDoIcone, Action aoClicar, out TextBlock situacao)
    {
        var cartao = new StackPanel
        {
            Margin = new Thickness(18, 16, 18, 16)
        };

        // Ícone do app no início do cartão, tirado dos recursos como geometria. Sem o recurso,
        // nada aparece na frente do cartão.
        if (Application.Current.TryFindResource(chaveDoIcone) is Geometry geometria)
        {
            cartao.Children.Add(new Path
            {
                Data = geometria,
                Stroke = (Brush)Application.Current.FindResource("TintaIcone"),
                StrokeThickness = 1.6,
                Stretch = Stretch.Uniform,
                Width = 34,
                Height = 34,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 12)
            });
        }

        cartao.Children.Add(new TextBlock
        {
            Text = titulo,
            FontFamily = (FontFamily)Application.Current.FindResource("FonteDeTitulo"),
            FontSize = 22,
            Foreground = (Brush)Application.Current.FindResource("TextoNormal")
        });
        cartao.Children.Add(new TextBlock
        {
            Text = subtitulo,
            Foreground = (Brush)Application.Current.FindResource("TextoDestaque"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        cartao.Children.Add(new TextBlock
        {
            Text = explicacao,
            Foreground = (Brush)Application.Current.FindResource("TextoApagado"),
            TextWrapping = TextWrapping.Wrap
        });
        // Situação na sua licença: preenchida por quem monta a tela.
        situacao = new TextBlock
        {
            Foreground = (Brush)Application.Current.FindResource("TextoDestaque"),
            FontSize = 11,
            Margin = new Thickness(0, 10, 0, 0)
        };
        cartao.Children.Add(situacao);

        // Stretch makes the whole card area clickable and lets the text wrap to the column's
        // width. MinHeight keeps the three cards the same height when their descriptions are
        // short.
        var botao = new Button
        {
            Content = cartao,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            MinHeight = 190
        };
        botao.Click += (_, _) => aoClicar();
        return botao;
    }
}
